using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;
using Object = UnityEngine.Object;
using Vector3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    /// <summary>Spawns and keeps the target dummies on a range: the lane
    /// targets, the two moving tracks with their sleds, the optics dummy and the
    /// grenade bunker and booth dummies.
    ///
    /// <para>Dummies that raise themselves carry NoAutoRespawn, so
    /// <see cref="RangePopUps"/> can put them back up on its own clock instead
    /// of the runner's.</para>
    /// </summary>
    public sealed class RangeDummies : MonoBehaviour
    {
        /// <summary>Body colour every dummy wears, marking it as a target.</summary>
        public static readonly Color DummyBodyColor = new Color(0.04f, 0.065f, 0.40f, 1f);

        /// <summary>Yaw a dummy takes when its marker is missing: facing the
        /// firing line.</summary>
        public const float FacingFiringLineYaw = 180f;

        public const int RangeTeam = 1;
        public const int LaneCount = 6;
        public const int TrackCount = 2;
        public const int BunkerCount = 3;
        public const int BoothCount = 2;

        /// <summary>Marker of the speed console.</summary>
        public const string SpeedConsoleMarker = "moving.console";

        /// <summary>How near the console the local player must stand to use it.</summary>
        public const float ConsoleReach = 1.5f;

        public const RangeTrackSpeed StartSpeed = RangeTrackSpeed.Run;

        public int DummyCount => _dummyIds.Count;
        public IReadOnlyList<int> DummyIds => _dummyIds;

        private readonly List<int> _dummyIds = new List<int>();
        private readonly List<Vector3> _homes = new List<Vector3>();
        private readonly List<float> _yaws = new List<float>();
        private readonly List<RangeDummyRole> _roles = new List<RangeDummyRole>();
        private readonly List<int> _roleIndex = new List<int>();

        private readonly RangeTrackDummy[] _tracks = new RangeTrackDummy[TrackCount];
        private readonly int[] _trackIds = { -1, -1 };
        /// <summary>Tag of each track in its marker and box names, as in
        /// "moving.track.a.0".</summary>
        public static readonly string[] TrackTags = { "a", "b" };

        private readonly Transform[] _sleds = new Transform[TrackCount];
        private readonly float[] _sledMinX = new float[TrackCount];
        private readonly float[] _sledMaxX = new float[TrackCount];

        private Vector3 _console;
        private bool _haveConsole;
        public RangeTrackSpeed Speed { get; private set; }
        private GameRunner _runner;
        private bool _active;
        private bool _photoHeld;

        private readonly RangePopUps _popUps = new RangePopUps();
        private readonly List<int> _raising = new List<int>();

        /// <summary>Adds the dummies to every new runner, and the readout to
        /// range runners. The dummies switch themselves off away from a range,
        /// so the test is IsRange, not the map's name.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += runner =>
            {
                if (runner.GetComponent<RangeDummies>() == null)
                {
                    runner.gameObject.AddComponent<RangeDummies>();
                }

                if (runner.IsRange && runner.GetComponent<RangeReadout>() == null)
                {
                    runner.gameObject.AddComponent<RangeReadout>();
                }
            };
        }

        private void Start()
        {
            GameRunner runner = GameRunner.Instance;
            if (runner == null || !runner.IsRange || runner.Sim == null)
            {
                enabled = false;
                return;
            }

            _runner = runner;
            _active = true;
            Speed = RangeTrackSpeed.Run;

            List<RangeDummyHome> homes = PlanHomes(runner.Layout);
            for (int i = 0; i < homes.Count; i++)
            {
                AddDummy(runner, homes[i]);
            }

            if (!TryMarkerFeet(runner.Layout, SpeedConsoleMarker, out Vector3 marked, out _))
            {
                marked = RangeLayout.MovingConsole;
            }
            _console = marked;
            _haveConsole = true;

            runner.OnTick += OnTick;
        }

        /// <summary>Seed of the track jiggle.</summary>
        public const uint JiggleSeed = 20260926u;

        /// <summary>How far off the line "off" parks the dummies.</summary>
        public const float ParkOffset = 2.5f;

        private void OnDestroy()
        {
            if (_active && _runner != null)
            {
                _runner.OnTick -= OnTick;
            }
            _active = false;
        }

        /// <summary>Half the span of each track sled box on X, and the gap kept
        /// between a sled and a stop column.</summary>
        public const float SledHalfSpan = 0.55f;

        public const float SledStopGap = 0.01f;

        private void AddDummy(GameRunner runner, RangeDummyHome home)
        {
            GameRunner.ICommandSource source;
            RangeTrackDummy track = null;
            if (home.Role == RangeDummyRole.Moving)
            {
                track = MakeTrack(runner.Layout, home.Index, home.Yaw);
                track.SetSpeed(Speed, runner.Sim.Tick);
                source = track;
            }
            else
            {
                source = new StandingDummy(home.Yaw);
            }

            CombatantState state = runner.AddCombatant(home.Name, isBot: true, source,
                team: RangeTeam);
            if (state.Id >= 0 && state.Id < runner.Views.Count)
            {
                WearDummyColor(runner.Views[state.Id]);
            }

            int slot = Adopt(state, home.Feet, home.Yaw);
            _roles[slot] = home.Role;
            _roleIndex[slot] = home.Index;

            if (RaisesItself(home.Role))
            {
                state.NoAutoRespawn = true;
                _popUps.Watch(state.Id);
            }

            if (track != null)
            {
                _tracks[home.Index] = track;
                _trackIds[home.Index] = state.Id;
                AddSled(runner, home.Index, state.Position.Y, home.Feet.Z, state.Position.X);
            }
        }

        /// <summary>Puts a created combatant on a stand and remembers where it
        /// came from.</summary>
        private int Adopt(CombatantState s, Vector3 home, float yaw)
        {
            s.NoDrop = true;

            _dummyIds.Add(s.Id);
            _homes.Add(home);
            _yaws.Add(yaw);
            _roles.Add(RangeDummyRole.Lane);
            _roleIndex.Add(-1);

            PlaceHome(s, home, yaw);
            return _dummyIds.Count - 1;
        }

        /// <summary>Every dummy's stand, from the map's markers where it has
        /// them and from the registered range coordinates where it does not.</summary>
        public static List<RangeDummyHome> PlanHomes(MapLayout map)
        {
            List<RangeDummyHome> homes = new List<RangeDummyHome>();

            Vector3[] lanes = RangeLayout.LaneTargetPositions();
            for (int lane = 0; lane < LaneCount; lane++)
            {
                if (!TryMarkerFeet(map, "lane.target." + lane, out Vector3 feet, out float yaw))
                {
                    feet = lanes[lane];
                    yaw = FacingFiringLineYaw;
                }
                homes.Add(new RangeDummyHome
                {
                    Role = RangeDummyRole.Lane,
                    Index = lane,
                    Name = feet.Z.ToString("F0") + "m",
                    Feet = feet,
                    Yaw = yaw,
                });
            }

            for (int track = 0; track < TrackCount; track++)
            {
                TrackEnds(map, track, out float minX, out float maxX, out float lineZ);
                homes.Add(new RangeDummyHome
                {
                    Role = RangeDummyRole.Moving,
                    Index = track,
                    Name = "Track " + TrackTags[track].ToUpperInvariant(),
                    Feet = new Vector3(TrackStartDirection(track) > 0 ? minX : maxX, 0f, lineZ),
                    Yaw = FacingFiringLineYaw,
                });
            }

            if (!TryMarkerFeet(map, "optics.dummy", out Vector3 optics, out float opticsYaw))
            {
                optics = RangeLayout.OpticsDummy;
                opticsYaw = YawToward(optics, RangeLayout.OpticsFiringPosition);
            }
            homes.Add(new RangeDummyHome
            {
                Role = RangeDummyRole.Optics,
                Index = 0,
                Name = "Optics",
                Feet = optics,
                Yaw = opticsYaw,
            });

            for (int i = 0; i < BunkerCount; i++)
            {
                if (!TryMarkerFeet(map, "grenade.bunker.dummy." + i, out Vector3 feet, out float yaw))
                {
                    feet = RangeLayout.BunkerDummies[i];
                    yaw = YawToward(feet, RangeLayout.GrenadeStance);
                }
                homes.Add(new RangeDummyHome
                {
                    Role = RangeDummyRole.Bunker,
                    Index = i,
                    Name = "Bunker " + (i + 1),
                    Feet = feet,
                    Yaw = yaw,
                });
            }

            for (int i = 0; i < BoothCount; i++)
            {
                if (!TryMarkerFeet(map, "grenade.booth.dummy." + i, out Vector3 feet, out float yaw))
                {
                    feet = RangeLayout.BoothDummies[i];
                    yaw = YawToward(feet, RangeLayout.GrenadeStance);
                }
                homes.Add(new RangeDummyHome
                {
                    Role = RangeDummyRole.Booth,
                    Index = i,
                    Name = "Booth " + (i + 1),
                    Feet = feet,
                    Yaw = yaw,
                });
            }

            return homes;
        }

        /// <summary>The two ends of a track and the Z of its line: from the
        /// track's two markers, or the range's fixed defaults.</summary>
        public static void TrackEnds(MapLayout map, int track, out float minX, out float maxX, out float z)
        {
            string tag = TrackTags[track];
            if (TryMarkerFeet(map, "moving.track." + tag + ".0", out Vector3 a, out _)
                && TryMarkerFeet(map, "moving.track." + tag + ".1", out Vector3 b, out _))
            {
                minX = Mathf.Min(a.X, b.X);
                maxX = Mathf.Max(a.X, b.X);
                z = a.Z;
                return;
            }
            minX = 11f;
            maxX = 21f;
            z = track == 0 ? 15f : 30f;
        }

        /// <summary>Which end a track's dummy starts at: even tracks at the low
        /// X end, odd tracks at the high end, so the two do not run as a pair.</summary>
        public static int TrackStartDirection(int track)
        {
            return track % 2 == 0 ? 1 : -1;
        }

        /// <summary>Feet and facing from the map's design markers, when present.</summary>
        private static bool TryMarkerFeet(MapLayout map, string name, out Vector3 feet, out float yaw)
        {
            if (RangeMarkers.TryGet(map, name, out Marker marker))
            {
                feet = marker.Position;
                yaw = marker.YawDeg;
                return true;
            }
            feet = Vector3.Zero;
            yaw = 0f;
            return false;
        }

        /// <summary>The yaw that faces a point, in the game's forward vector
        /// terms: fwd = (sin(yaw), 0, cos(yaw)), so yaw 0 is down +Z and 90 is +X.</summary>
        public static float YawToward(Vector3 from, Vector3 to)
        {
            float dx = to.X - from.X;
            float dz = to.Z - from.Z;
            float yaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
            return yaw < 0f ? yaw + 360f : yaw;
        }

        // ---- Lifecycle ------------------------------------------------------

        private void OnTick(Sim.Sim sim)
        {
            // Nothing is moved while the killcam replays.
            if (KillcamDirector.IsReplaying)
            {
                return;
            }

            if (!_photoHeld && BenchRunner.PhotoMode)
            {
                HoldForPhoto(sim);
            }

            _popUps.NoteDeaths(sim);

            // A dummy that respawned goes back to its stand.
            for (int i = 0; i < sim.Events.Count; i++)
            {
                SimEvent ev = sim.Events.Items[i];
                if (ev.Kind != SimEventKind.Respawn)
                {
                    continue;
                }
                int slot = IndexOfDummy(ev.Actor);
                if (slot >= 0)
                {
                    CombatantState state = sim.Combatants[ev.Actor];
                    PlaceHome(state, StandFeet(slot, sim), _yaws[slot]);
                    PopUpView(state);
                }
            }

            RaiseDue(sim);
            HandleConsole(sim);
        }

        /// <summary>Where a dummy stands when it comes back. A moving dummy is
        /// put back on its track: held for a photo, parked, or mirrored on its
        /// partner; the other roles stand on their home.</summary>
        private Vector3 StandFeet(int slot, Sim.Sim sim)
        {
            if (_roles[slot] != RangeDummyRole.Moving)
            {
                return _homes[slot];
            }
            int track = _roleIndex[slot];
            if (_tracks[track] != null && _tracks[track].Held)
            {
                return PhotoFeet(_homes[slot], _tracks[track]);
            }
            int partnerId = _trackIds[PartnerTrack(track)];
            CombatantState partner = partnerId >= 0 && partnerId < sim.Combatants.Count
                ? sim.Combatants[partnerId] : null;
            return MovingRespawnFeet(Speed, _homes[slot], _tracks[track],
                _tracks[PartnerTrack(track)], partner, sim.Tick);
        }

        private void RaiseDue(Sim.Sim sim)
        {
            if (_popUps.TakeDue(sim, _raising) == 0)
            {
                return;
            }
            for (int i = 0; i < _raising.Count; i++)
            {
                int slot = IndexOfDummy(_raising[i]);
                if (slot < 0)
                {
                    continue;
                }
                CombatantState state = RangePopUps.Raise(sim, _raising[i], StandFeet(slot, sim), _yaws[slot]);
                if (state == null)
                {
                    continue;
                }

                // Snap the view to the raised body, then play its rise.
                GameRunner view = GameRunner.Instance;
                if (view != null && state.Id >= 0 && state.Id < view.Views.Count)
                {
                    view.Views[state.Id].Snap(state, view.Config);
                }
                PopUpView(state);
            }
        }

        /// <summary>Plays the pop-up rise on the view of a dummy that just
        /// stood up.</summary>
        private static void PopUpView(CombatantState s)
        {
            GameRunner runner = GameRunner.Instance;
            if (runner == null || s.Id < 0 || s.Id >= runner.Views.Count || runner.Views[s.Id] == null)
            {
                return;
            }
            runner.Views[s.Id].PopUp(CombatantView.PopUpRise.Seconds);
        }

        /// <summary>One box of a track sled, in the sled's local space, with
        /// its palette row.</summary>
        public struct SledPiece
        {
            public string Name;
            public UnityEngine.Vector3 Centre;
            public UnityEngine.Vector3 Size;
            public int ColorRow;
        }

        public static readonly SledPiece[] SledPieces =
        {
            new SledPiece { Name = "Sled Deck", Centre = new UnityEngine.Vector3(0f, 0.0575f, -0.005f),
                Size = new UnityEngine.Vector3(1f, 0.025f, 0.55f), ColorRow = 36 },
            new SledPiece { Name = "Sled Riser", Centre = new UnityEngine.Vector3(0f, 0.085f, 0.29f),
                Size = new UnityEngine.Vector3(1f, 0.08f, 0.04f), ColorRow = 36 },
            new SledPiece { Name = "Sled Carriage", Centre = new UnityEngine.Vector3(0f, 0.30f, 0.62f),
                Size = new UnityEngine.Vector3(1f, 0.35f, 0.70f), ColorRow = 36 },
            new SledPiece { Name = "Sled Stripe", Centre = new UnityEngine.Vector3(0f, 0.45f, 0.265f),
                Size = new UnityEngine.Vector3(1f, 0.05f, 0.01f), ColorRow = 11 },
            new SledPiece { Name = "Sled Upright", Centre = new UnityEngine.Vector3(0f, 0.70f, 0.31f),
                Size = new UnityEngine.Vector3(0.10f, 0.45f, 0.08f), ColorRow = 36 },
            new SledPiece { Name = "Sled Bumper W", Centre = new UnityEngine.Vector3(-0.525f, 0.275f, 0.42f),
                Size = new UnityEngine.Vector3(0.05f, 0.25f, 0.30f), ColorRow = 31 },
            new SledPiece { Name = "Sled Bumper E", Centre = new UnityEngine.Vector3(0.525f, 0.275f, 0.42f),
                Size = new UnityEngine.Vector3(0.05f, 0.25f, 0.30f), ColorRow = 31 },
        };

        /// <summary>Builds a track sled out of cube pieces under a parent. The
        /// colliders are removed, so the sled is only drawn; every piece takes
        /// the given material and its own palette colour.</summary>
        public static Transform BuildSled(Transform parent, string name, Material material)
        {
            GameObject root = new GameObject(string.IsNullOrEmpty(name) ? "Track Sled" : name);
            if (parent != null)
            {
                root.transform.SetParent(parent, false);
            }

            for (int i = 0; i < SledPieces.Length; i++)
            {
                SledPiece piece = SledPieces[i];
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = piece.Name;

                Collider col = go.GetComponent<Collider>();
                if (col != null)
                {
                    if (Application.isPlaying)
                    {
                        Object.Destroy(col);
                    }
                    else
                    {
                        Object.DestroyImmediate(col);
                    }
                }

                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = piece.Centre;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = piece.Size;

                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    if (material != null)
                    {
                        mr.sharedMaterial = material;
                    }
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    block.SetColor("_BaseColor", Palette.Get(piece.ColorRow));
                    mr.SetPropertyBlock(block);
                }
            }
            return root.transform;
        }

        /// <summary>How far a track's sled may travel on X: the track's ends,
        /// pulled in so the sled clears the stop columns the map puts beyond
        /// them.</summary>
        public static void SledTravel(MapLayout map, int track, out float minX, out float maxX)
        {
            TrackEnds(map, track, out minX, out maxX, out _);
            if (map == null)
            {
                return;
            }

            string stopPrefix = "lanes moving track " + TrackTags[track] + " stop ";
            for (int i = 0; i < map.Boxes.Count; i++)
            {
                Box box = map.Boxes[i];
                if (box.Name == null || !box.Name.StartsWith(stopPrefix, System.StringComparison.Ordinal))
                {
                    continue;
                }
                float half = Mathf.Abs(box.Half.X);
                if (box.Center.X < minX)
                {
                    minX = Mathf.Max(minX, box.Center.X + half + SledHalfSpan + SledStopGap);
                }
                else if (box.Center.X > maxX)
                {
                    maxX = Mathf.Min(maxX, box.Center.X - half - SledHalfSpan - SledStopGap);
                }
            }

            if (maxX < minX)
            {
                float mid = 0.5f * (minX + maxX);
                minX = mid;
                maxX = mid;
            }
        }

        private void AddSled(GameRunner runner, int track, float groundY, float lineZ, float dummyX)
        {
            SledTravel(runner.Layout, track, out float minSled, out float maxSled);
            Transform sled = BuildSled(transform, "Track " + TrackTags[track].ToUpperInvariant() + " Sled",
                runner.BodyMaterial);
            sled.position = new UnityEngine.Vector3(SledX(dummyX, minSled, maxSled), groundY, lineZ);
            sled.rotation = Quaternion.identity;
            _sleds[track] = sled;
            _sledMinX[track] = minSled;
            _sledMaxX[track] = maxSled;
        }

        /// <summary>The sled's X given its dummy's. Clamped to the padded
        /// travel, so the far box always clears the stop column.</summary>
        public static float SledX(float dummyX, float minX, float maxX)
        {
            return Mathf.Clamp(dummyX, minX, maxX);
        }

        /// <summary>Moves a sled along X under its dummy, within its travel,
        /// while the dummy is drawn.</summary>
        public static void FollowDummy(Transform sled, Transform dummy, bool drawn, float minX, float maxX)
        {
            if (sled == null || dummy == null || !drawn)
            {
                return;
            }
            UnityEngine.Vector3 p = sled.position;
            p.x = SledX(dummy.position.x, minX, maxX);
            sled.position = p;
        }

        /// <summary>Keeps each track's sled under its dummy once the views have
        /// moved, clamped so the sled stays between its stop columns.</summary>
        private void LateUpdate()
        {
            if (!_active || _runner == null)
            {
                return;
            }
            for (int track = 0; track < TrackCount; track++)
            {
                int id = _trackIds[track];
                if (_sleds[track] == null || id < 0 || id >= _runner.Views.Count)
                {
                    continue;
                }
                CombatantView view = _runner.Views[id];
                if (view == null)
                {
                    continue;
                }
                FollowDummy(_sleds[track], view.transform, view.gameObject.activeSelf,
                    _sledMinX[track], _sledMaxX[track]);
            }
        }

        /// <summary>The line the console prints while a visitor stands at it.
        /// The bare key (empty) is spelled F, the range's default binding, so the
        /// sign never prints a blank where the key should be.</summary>
        public static string SpeedPrompt(string key, RangeTrackSpeed speed)
        {
            string k = string.IsNullOrEmpty(key) ? "F" : key.ToUpperInvariant();
            return "SPEED: " + SpeedLabel(speed) + "  -  PRESS " + k + " TO CHANGE";
        }

        /// <summary>The speed console's sign text. Empty reads as F, as on the
        /// live prompt.</summary>
        public static string SpeedSignText(RangeTrackSpeed speed, string key)
        {
            string k = string.IsNullOrEmpty(key) ? "F" : key.ToUpperInvariant();
            return "SPEED: " + SpeedLabel(speed) + "\n" + k + " TO CHANGE";
        }

        /// <summary>The sign's name for a track speed.</summary>
        public static string SpeedLabel(RangeTrackSpeed speed)
        {
            switch (speed)
            {
                case RangeTrackSpeed.Run:    return "RUN";
                case RangeTrackSpeed.Sprint: return "SPRINT";
                case RangeTrackSpeed.Crouch: return "CROUCH";
                case RangeTrackSpeed.Jiggle: return "JIGGLE";
                default:                     return "OFF";
            }
        }

        private void HandleConsole(Sim.Sim sim)
        {
            if (!_haveConsole || _runner == null)
            {
                return;
            }

            CombatantState local = _runner.LocalPlayer;
            if (local == null || !local.Alive)
            {
                return;
            }

            if (FlatSq(local.Position, _console) > ConsoleReach * ConsoleReach)
            {
                return;
            }

            if (!_runner.LastLocalCommand.WasPressed(Buttons.Interact))
            {
                return;
            }

            SetSpeed(NextSpeed(Speed), sim);
        }

        /// <summary>Offers the speed prompt while the live local player stands
        /// within reach of the console.</summary>
        private void Update()
        {
            if (!_haveConsole || _runner == null)
            {
                return;
            }

            CombatantState local = _runner.LocalPlayer;
            if (local == null || !local.Alive)
            {
                return;
            }

            float dist = FlatSq(local.Position, _console);
            if (dist > ConsoleReach * ConsoleReach)
            {
                return;
            }

            RangePrompt.Offer(SpeedPrompt(HudPickupPrompt.PickupKey(), Speed), dist);
        }

        /// <summary>Sets pace and applies it now, so the console responds the tick
        /// it is used rather than at the next lap.</summary>
        public void SetSpeed(RangeTrackSpeed speed, Sim.Sim sim)
        {
            Speed = speed;

            for (int track = 0; track < TrackCount; track++)
            {
                RangeTrackDummy dummy = _tracks[track];
                if (dummy == null)
                {
                    continue;
                }
                dummy.SetSpeed(speed, sim.Tick);

                // Off also moves a live track dummy to its parking spot.
                if (speed == RangeTrackSpeed.Off)
                {
                    int id = _trackIds[track];
                    if (id >= 0 && id < sim.Combatants.Count && sim.Combatants[id].Alive)
                    {
                        int slot = IndexOfDummy(id);
                        PlaceHome(sim.Combatants[id], ParkedFeet(_homes[slot], dummy), _yaws[slot]);
                    }
                }
            }
        }

        /// <summary>A track dummy's parking spot: its track's park X on its
        /// home line.</summary>
        private static Vector3 ParkedFeet(Vector3 home, RangeTrackDummy track)
        {
            return track == null ? home : new Vector3(track.ParkX, home.Y, home.Z);
        }

        /// <summary>Where a track dummy stands while held for a photo.</summary>
        public static Vector3 PhotoFeet(Vector3 home, RangeTrackDummy track)
        {
            return ParkedFeet(home, track);
        }

        public static RangeTrackSpeed NextSpeed(RangeTrackSpeed speed)
        {
            switch (speed)
            {
                case RangeTrackSpeed.Run: return RangeTrackSpeed.Sprint;
                case RangeTrackSpeed.Sprint: return RangeTrackSpeed.Crouch;
                case RangeTrackSpeed.Crouch: return RangeTrackSpeed.Jiggle;
                case RangeTrackSpeed.Jiggle: return RangeTrackSpeed.Off;
                default: return RangeTrackSpeed.Run;
            }
        }

        // ---- Held -----------------------------------------------------------

        /// <summary>Holds the track dummies still at their photo spot once
        /// photo mode is on.</summary>
        private void HoldForPhoto(Sim.Sim sim)
        {
            _photoHeld = true;

            for (int track = 0; track < TrackCount; track++)
            {
                RangeTrackDummy dummy = _tracks[track];
                if (dummy == null)
                {
                    continue;
                }
                dummy.Held = true;
                int id = _trackIds[track];
                if (id >= 0 && id < sim.Combatants.Count && sim.Combatants[id].Alive)
                {
                    int slot = IndexOfDummy(id);
                    PlaceHome(sim.Combatants[id], PhotoFeet(_homes[slot], dummy), _yaws[slot]);
                }
            }
        }

        /// <summary>Paints a dummy's body in the dummy colour.</summary>
        public static void WearDummyColor(CombatantView view)
        {
            if (view == null)
            {
                return;
            }
            view.SetBodyColor(DummyBodyColor);
        }

        // ---- Movement -------------------------------------------------------

        /// <summary>Puts a dummy at a stand on the ground, standing still and
        /// facing its yaw.
        ///
        /// <para>The spawn time is set back past the spawn-protection window,
        /// so the dummy can be hit at once.</para>
        /// </summary>
        private static void PlaceHome(CombatantState s, Vector3 home, float yaw)
        {
            GameRunner runner = GameRunner.Instance;
            GameConfig config = runner.Config;

            // A marker that floats a few centimetres above its floor must not
            // start the dummy falling; nor one buried in it pop it through.
            Vector3 feet = home;
            runner.Sim.World.SnapToGround(ref feet, config.Radius, config.StandHeight, 0.5f);

            s.Position = feet;
            s.Velocity = Vector3.Zero;
            s.Yaw = yaw;
            s.Pitch = 0f;
            s.Grounded = true;
            s.LastSpawnTime = runner.Sim.Time - config.SpawnProtection - SledStopGap;

            if (s.Id >= 0 && s.Id < runner.Views.Count)
            {
                runner.Views[s.Id].Snap(s, config);
            }

            RangeRound.ReportMove(runner.Sim.Tick, s.Id, feet, yaw);
        }

        private static float FlatSq(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return dx * dx + dz * dz;
        }

        /// <summary>Where a moving dummy should stand after a respawn.
        ///
        /// <para>With a live partner its track takes up the mirror of the
        /// partner's and the dummy re-enters mirrored on X; otherwise the track
        /// restarts and the dummy stands on its home. At speed Off it is parked
        /// either way.</para>
        /// </summary>
        public static Vector3 MovingRespawnFeet(RangeTrackSpeed speed, Vector3 home,
            RangeTrackDummy track, RangeTrackDummy partnerTrack, CombatantState partner, int tick)
        {
            if (track == null)
            {
                return home;
            }

            bool mirror = partnerTrack != null && partner != null && partner.Alive;
            if (mirror)
            {
                track.MirrorOf(partnerTrack);
            }
            else
            {
                track.Reset(tick);
            }

            if (speed == RangeTrackSpeed.Off)
            {
                return ParkedFeet(home, track);
            }

            if (!mirror)
            {
                return home;
            }

            return new Vector3(track.MirrorX(partnerTrack, partner.Position.X), home.Y, home.Z);
        }

        /// <summary>The mover for one track, running between the track's ends
        /// and starting at its own end.</summary>
        public static RangeTrackDummy MakeTrack(MapLayout map, int track, float yaw)
        {
            TrackEnds(map, track, out float minX, out float maxX, out _);
            return new RangeTrackDummy(minX, maxX, yaw, JiggleSeed, TrackStartDirection(track));
        }

        /// <summary>The other track of the pair: track 0's partner is track 1.</summary>
        public static int PartnerTrack(int track)
        {
            return track == 0 ? 1 : 0;
        }

        private int IndexOfDummy(int combatantId)
        {
            for (int i = 0; i < _dummyIds.Count; i++)
            {
                if (_dummyIds[i] == combatantId)
                {
                    return i;
                }
            }
            return -1;
        }

        public bool IsDummy(int combatantId)
        {
            return IndexOfDummy(combatantId) >= 0;
        }

        /// <summary>Lane, moving and optics dummies raise themselves. The
        /// bunker and booth dummies respawn through the match flow.</summary>
        public static bool RaisesItself(RangeDummyRole role)
        {
            return role == RangeDummyRole.Lane || role == RangeDummyRole.Moving
                || role == RangeDummyRole.Optics;
        }

        public bool TryGetRole(int combatantId, out RangeDummyRole role, out int index)
        {
            int slot = IndexOfDummy(combatantId);
            if (slot < 0)
            {
                role = RangeDummyRole.Lane;
                index = -1;
                return false;
            }
            role = _roles[slot];
            index = _roleIndex[slot];
            return true;
        }

        /// <summary>The live dummy for a slot, or -1 if the scene did not build
        /// that many.</summary>
        public int IdOf(RangeDummyRole role, int index)
        {
            for (int i = 0; i < _dummyIds.Count; i++)
            {
                if (_roles[i] == role && _roleIndex[i] == index)
                {
                    return _dummyIds[i];
                }
            }
            return -1;
        }

        /// <summary>Stands still: an idle command facing its yaw.</summary>
        private sealed class StandingDummy : GameRunner.ICommandSource
        {
            private readonly float _yaw;

            public StandingDummy(float yaw)
            {
                _yaw = yaw;
            }

            public InputCommand Take(int tick, CombatantState self, Sim.Sim sim)
            {
                return InputCommand.Idle(tick, _yaw, 0f);
            }
        }
    }

    /// <summary>Raise clocks for the dummies that stand themselves back up.
    ///
    /// <para>A kill of a watched dummy arms its clock; once the clock runs out
    /// and the dummy is still down, it is due to be raised.</para>
    /// </summary>
    public sealed class RangePopUps
    {
        /// <summary>Default time a dummy stays down.</summary>
        public const float DefaultRaiseSeconds = 1.6f;

        /// <summary>How long a dummy stays down before it stands back up. Read at
        /// each kill, so a knob change takes effect on the next one. The live tick
        /// rate is what turns these seconds into ticks.</summary>
        public static float RaiseSeconds = DefaultRaiseSeconds;

        public static void ResetKnobs()
        {
            RaiseSeconds = DefaultRaiseSeconds;
        }

        public static int RaiseTicks(float tickRate)
        {
            float rate = tickRate > 0f ? tickRate : 128f;
            int ticks = Mathf.RoundToInt((RaiseSeconds > 0f ? RaiseSeconds : 0f) * rate);
            return ticks >= 1 ? ticks : 1;
        }

        public int Count => _ids.Count;

        public void Watch(int id)
        {
            if (IndexOf(id) >= 0)
            {
                return;
            }
            _ids.Add(id);
            _due.Add(-1);
        }

        public bool Watches(int id)
        {
            return IndexOf(id) >= 0;
        }

        /// <summary>The tick the dummy is due to stand up, or -1 if no raise is
        /// pending for it.</summary>
        public int DueTick(int id)
        {
            int slot = IndexOf(id);
            return slot < 0 ? -1 : _due[slot];
        }

        /// <summary>Arms the raise clock for every watched dummy killed in the
        /// sim's buffered events, whoever dealt the kill.</summary>
        public void NoteDeaths(Sim.Sim sim)
        {
            if (sim == null || _ids.Count == 0)
            {
                return;
            }

            int delay = RaiseTicks(sim.Config != null ? sim.Config.TickRate : 0f);
            int count = sim.Events.Count;
            for (int i = 0; i < count; i++)
            {
                SimEvent ev = sim.Events.Items[i];
                if (ev.Kind != SimEventKind.Death)
                {
                    continue;
                }
                int slot = IndexOf(ev.Target);
                if (slot >= 0)
                {
                    _due[slot] = sim.Tick + delay;
                }
            }
        }

        /// <summary>The watched dummies due to stand up this tick, into a buffer
        /// the caller reuses. Only dummies actually down are taken: a due dummy
        /// already on its feet just has its clock cleared.</summary>
        public int TakeDue(Sim.Sim sim, List<int> into)
        {
            into.Clear();
            if (sim == null)
            {
                return 0;
            }

            for (int i = 0; i < _ids.Count; i++)
            {
                if (_due[i] < 0 || sim.Tick < _due[i])
                {
                    continue;
                }
                _due[i] = -1;
                int id = _ids[i];
                if (id >= 0 && id < sim.Combatants.Count && !sim.Combatants[id].Alive)
                {
                    into.Add(id);
                }
            }
            return into.Count;
        }

        /// <summary>Stands a dummy up on the ground at its stand, facing its
        /// yaw, and reports the move.</summary>
        public static CombatantState Raise(Sim.Sim sim, int id, Vector3 home, float yaw)
        {
            if (sim == null)
            {
                return null;
            }
            GameConfig config = sim.Config;
            Vector3 feet = home;
            sim.World.SnapToGround(ref feet, config.Radius, config.StandHeight, 0.5f);

            CombatantState state = sim.PlaceAt(id, feet, yaw);
            if (state == null)
            {
                return null;
            }

            RangeRound.ReportMove(sim.Tick, state.Id, state.Position, state.Yaw);
            return state;
        }

        private int IndexOf(int id)
        {
            for (int i = 0; i < _ids.Count; i++)
            {
                if (_ids[i] == id)
                {
                    return i;
                }
            }
            return -1;
        }

        private readonly List<int> _ids = new List<int>();
        private readonly List<int> _due = new List<int>();
    }
}
