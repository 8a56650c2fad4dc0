using System.Collections.Generic;
using System.Globalization;
using Solrivio.Sim;
using UnityEngine;
using TMPro;
using SimVector3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    /// <summary>
    /// One reading-out per trap, held for six seconds after the event that produced it, so the player
    /// sees the number the simulation produced rather than a stopwatch the view estimates.
    /// </summary>
    public struct GrenadeReadout
    {
        public bool Active;
        public string Text;
        public SimVector3 Anchor;
        public float ShownAt;
        /// <summary>Bounce distance for the bounce line; damage for a bunker line; blinding strength for a booth line.</summary>
        public float Value;
        /// <summary>Distance from the blast for a bunker line, held flash seconds for a booth line.</summary>
        public float Detail;
    }

    /// <summary>
    /// The grenade practice book: where each kind of throw comes from and the reading-out that comes
    /// back.
    ///
    /// Every line is written from a recorded <see cref="SimEvent"/> — a bounce, a detonation, or the
    /// blast or blinding that detonation produced — and never from what the player steered or pressed.
    /// Arcs differ with every throw, so the only number worth showing is the one that landed.
    /// </summary>
    public sealed class RangeGrenadeBook
    {
        /// <summary>How long a reading-out stays on the wall, in seconds of the run's own time.</summary>
        public const float HoldSeconds = 6f;

        /// <summary>How close a hit's feet must be to a bunker or booth dummy to read that dummy out.</summary>
        public const float DummyMatchRadius = 1f;

        /// <summary>Heights of the bunker and booth labels above their dummies.</summary>
        public const float BunkerReadoutY = 2.25f, BoothReadoutY = 1.95f;

        /// <summary>The smallest size a readout's auto-sized text may shrink to.</summary>
        public const float ReadoutTextHeight = 0.2f;
        public const float BoothWindowHeadY = 2.1f;

        /// <summary>Height of the bounce label above the bounce point.</summary>
        public const float BounceReadoutY = 0.35f;

        /// <summary>The range's own field; throws from outside it are not tracked.</summary>
        public const float FieldMinX = 18, FieldMaxX = 48, FieldMinZ = -38, FieldMaxZ = -8;

        /// <summary>The event slot a frag detonation and its damage carry.</summary>
        private const int FragSlot = -2;

        public readonly GrenadeReadout[] Bunker;
        public readonly GrenadeReadout[] Booth;
        public GrenadeReadout FirstBounce;

        private readonly SimVector3 _stance;
        private readonly SimVector3[] _bunkerDummies, _boothDummies;
        private readonly List<int> _tracked = new List<int>(4);

        public RangeGrenadeBook(SimVector3 stance, SimVector3[] bunkerDummies, SimVector3[] boothDummies)
        {
            _stance = stance;
            _bunkerDummies = bunkerDummies ?? new SimVector3[0];
            _boothDummies = boothDummies ?? new SimVector3[0];
            Bunker = new GrenadeReadout[_bunkerDummies.Length];
            Booth = new GrenadeReadout[_boothDummies.Length];
        }

        /// <summary>The book the shipped contract lays out, at its own coordinates.</summary>
        public static RangeGrenadeBook FromContract()
        {
            return new RangeGrenadeBook(RangeLayout.GrenadeStance,
                RangeLayout.BunkerDummies, RangeLayout.BoothDummies);
        }

        /// <summary>Whether a point lies on the range's own field.</summary>
        public static bool InField(SimVector3 p)
        {
            return p.X >= FieldMinX && p.X <= FieldMaxX && p.Z >= FieldMinZ && p.Z <= FieldMaxZ;
        }

        /// <summary>
        /// Reads a step's events. Only the local player's throws are tracked, so another bot's
        /// grenade bouncing through the stall cannot put a line on the player's wall.
        /// </summary>
        public void Read(IReadOnlyList<SimEvent> events, int count, float time,
                         GameConfig cfg, IReadOnlyList<CombatantState> roster, int localId)
        {
            bool fragBurst = false;
            SimVector3 fragPoint = default(SimVector3);
            float lift = cfg != null ? cfg.FragBlastLift : 0f;
            float flashSeconds = cfg != null ? cfg.FlashDuration : 0f;

            for (int i = 0; i < count; i++)
            {
                SimEvent e = events[i];
                switch (e.Kind)
                {
                    case SimEventKind.GrenadeThrown:
                        if (e.Actor != localId || localId < 0) break;
                        if (!InField(e.Origin) || _tracked.Contains(e.Projectile)) break;
                        _tracked.Add(e.Projectile);
                        break;

                    case SimEventKind.GrenadeBounced:
                    {
                        if (!_tracked.Remove(e.Projectile)) break;
                        float metres = Flat(e.Point, _stance);
                        FirstBounce = new GrenadeReadout
                        {
                            Active = true,
                            Text = BounceText(metres),
                            // Drawn just above the bounce point.
                            Anchor = new SimVector3(e.Point.X, e.Point.Y + BounceReadoutY, e.Point.Z),
                            ShownAt = time, Value = metres,
                        };
                        break;
                    }

                    case SimEventKind.GrenadeExploded:
                        _tracked.Remove(e.Projectile);
                        if (e.Slot != FragSlot) break;
                        // Damage is measured from the blast point, lifted by the config's blast lift.
                        fragBurst = true;
                        fragPoint = new SimVector3(e.Point.X, e.Point.Y + lift, e.Point.Z);
                        break;

                    case SimEventKind.Hit:
                        if (e.Slot != FragSlot || !fragBurst) break;
                        {
                            int i0 = DummyAt(_bunkerDummies, Feet(roster, e.Target));
                            if (i0 < 0) break;
                            float metres = SimVector3.Distance(fragPoint, e.Point);
                            SimVector3 d = _bunkerDummies[i0];
                            Bunker[i0] = new GrenadeReadout
                            {
                                Active = true,
                                Text = BunkerText(e.Damage, metres),
                                Anchor = new SimVector3(d.X, d.Y + BunkerReadoutY, d.Z),
                                ShownAt = time,
                                Value = e.Damage, Detail = metres,
                            };
                            break;
                        }

                    case SimEventKind.Flashed:
                    {
                        // The held time is the config's flash duration scaled by the strength.
                        int i1 = DummyAt(_boothDummies, Feet(roster, e.Target));
                        if (i1 < 0) break;
                        float seconds = flashSeconds * e.Strength;
                        SimVector3 d = _boothDummies[i1];
                        Booth[i1] = new GrenadeReadout
                        {
                            Active = true,
                            Text = FlashText(e.Strength, seconds),
                            Anchor = new SimVector3(d.X, d.Y + BoothReadoutY, d.Z),
                            ShownAt = time,
                            Value = e.Strength, Detail = seconds,
                        };
                        break;
                    }
                }
            }
        }

        public void Expire(float time)
        {
            if (FirstBounce.Active && time - FirstBounce.ShownAt > HoldSeconds) FirstBounce.Active = false;
            for (int i = 0; i < Bunker.Length; i++)
                if (Bunker[i].Active && time - Bunker[i].ShownAt > HoldSeconds) Bunker[i].Active = false;
            for (int i = 0; i < Booth.Length; i++)
                if (Booth[i].Active && time - Booth[i].ShownAt > HoldSeconds) Booth[i].Active = false;
        }

        public static string BounceText(float metres)
            => "FIRST BOUNCE " + metres.ToString("0.0", CultureInfo.InvariantCulture) + " M";

        public static string BunkerText(float damage, float metres)
            => damage.ToString("0", CultureInfo.InvariantCulture)
               + " AT " + metres.ToString("0.0", CultureInfo.InvariantCulture) + " M";

        public static string FlashText(float strength, float seconds)
            => "FLASHED " + (strength * 100f).ToString("0", CultureInfo.InvariantCulture) + " %  "
               + seconds.ToString("0.0", CultureInfo.InvariantCulture) + " S";

        private static SimVector3 Feet(IReadOnlyList<CombatantState> roster, int id)
        {
            if (roster == null || id < 0 || id >= roster.Count || roster[id] == null)
                return new SimVector3(float.MaxValue, 0f, float.MaxValue);
            return roster[id].Position;
        }

        /// <summary>
        /// Which of a cluster's dummies was struck, or -1: the first whose ground point the hit's
        /// feet sit within <see cref="DummyMatchRadius"/> of.
        /// </summary>
        public static int DummyAt(SimVector3[] dummies, SimVector3 feet)
        {
            for (int i = 0; i < dummies.Length; i++)
                if (Flat(dummies[i], feet) <= DummyMatchRadius) return i;
            return -1;
        }

        private static float Flat(SimVector3 a, SimVector3 b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return (float)System.Math.Sqrt(dx * dx + dz * dz);
        }
    }

    /// <summary>
    /// Shows the grenade book's readouts on the range.
    ///
    /// Its <see cref="RangeGrenadeBook"/> holds the numbers and can run headlessly; this component
    /// only places each label at its anchor and turns it to face the camera.
    /// </summary>
    public sealed class RangeGrenades : MonoBehaviour
    {
        public static readonly Vector2 BunkerLabelMetres = new Vector2(1.8f, 0.3f);
        public static readonly Vector2 BoothLabelMetres  = new Vector2(1.6f, 0.2f);
        public static readonly Vector2 BounceLabelMetres = new Vector2(2.2f, 0.3f);

        private GameRunner _runner;
        private bool _subscribed;
        private TextMeshPro _bounce;
        private TextMeshPro[] _bunker;
        private TextMeshPro[] _booth;
        private readonly Dictionary<TextMeshPro, string> _shown = new Dictionary<TextMeshPro, string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r == null || !r.IsRange) return;
                if (r.GetComponent<RangeGrenades>() == null) r.gameObject.AddComponent<RangeGrenades>();
            };
        }

        public RangeGrenadeBook Book { get; private set; }

        private void Start()
        {
            GameRunner runner = GameRunner.Instance;
            if (runner == null || !runner.IsRange || runner.Sim == null || runner.Layout == null)
            { enabled = false; return; }
            _runner = runner;

            MapLayout map = runner.Layout;
            SimVector3 stance = MarkerOr(map, "grenade.stance", RangeLayout.GrenadeStance);
            var bunkerD = new SimVector3[RangeLayout.BunkerDummies.Length];
            for (int i = 0; i < bunkerD.Length; i++)
                bunkerD[i] = MarkerOr(map, "grenade.bunker.dummy." + i, RangeLayout.BunkerDummies[i]);
            var boothD = new SimVector3[RangeLayout.BoothDummies.Length];
            for (int i = 0; i < boothD.Length; i++)
                boothD[i] = MarkerOr(map, "grenade.booth.dummy." + i, RangeLayout.BoothDummies[i]);

            Book = new RangeGrenadeBook(stance, bunkerD, boothD);

            Transform root = new GameObject("Range Grenade Readouts").transform;
            root.SetParent(transform, false);
            _bounce = Label(root, "First Bounce", BounceLabelMetres);
            _bunker = new TextMeshPro[bunkerD.Length];
            for (int i = 0; i < _bunker.Length; i++)
                _bunker[i] = Label(root, "Bunker Readout " + i, BunkerLabelMetres);
            _booth = new TextMeshPro[boothD.Length];
            for (int i = 0; i < _booth.Length; i++)
                _booth[i] = Label(root, "Booth Readout " + i, BoothLabelMetres);

            runner.OnTick += OnTick;
            _subscribed = true;
        }

        private void OnDestroy()
        {
            if (_subscribed && _runner != null) _runner.OnTick -= OnTick;
            _subscribed = false;
        }

        private static SimVector3 MarkerOr(MapLayout map, string name, SimVector3 fallback)
        {
            Marker m;
            return map.TryGetMarker(name, out m) ? m.Position : fallback;
        }

        // ---- simulation side (engine coordinates, no transform) ----

        /// <summary>
        /// Reads each live step's events into the book. Killcam replays are skipped so they cannot
        /// write readouts of their own.
        /// </summary>
        private void OnTick(Sim.Sim sim)
        {
            if (KillcamDirector.IsReplaying) return;
            CombatantState me = _runner.LocalPlayer;
            Book.Read(sim.Events.Items, sim.Events.Count, sim.Time, _runner.Config,
                      sim.Combatants, me != null ? me.Id : -1);
            Book.Expire(sim.Time);
        }

        // ---- view side ----

        private void LateUpdate()
        {
            if (Book == null) return;
            Transform cam = Camera.main != null ? Camera.main.transform : null;

            Show(_bounce, Book.FirstBounce, cam);
            for (int i = 0; i < _bunker.Length; i++) Show(_bunker[i], Book.Bunker[i], cam);
            for (int i = 0; i < _booth.Length; i++) Show(_booth[i], Book.Booth[i], cam);
        }

        private void Show(TextMeshPro label, GrenadeReadout r, Transform cam)
        {
            bool active = r.Active;
            if (label.gameObject.activeSelf != active) label.gameObject.SetActive(active);
            if (!active) return;

            string shown;
            if (!_shown.TryGetValue(label, out shown) || !string.Equals(shown, r.Text))
            {
                _shown[label] = r.Text;
                label.SetText(r.Text);
            }

            Vector3 anchor = SimConv.ToUnity(r.Anchor);
            label.transform.position = anchor;
            if (cam != null)
            {
                Vector3 toCam = anchor - cam.position;
                toCam.y = 0f;
                if (toCam.sqrMagnitude > 1e-4f)
                    label.transform.rotation = Quaternion.LookRotation(toCam, Vector3.up);
            }
        }

        private static TextMeshPro Label(Transform parent, string name, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshPro label = go.AddComponent<TextMeshPro>();
            if (TMP_Settings.defaultFontAsset != null) label.font = TMP_Settings.defaultFontAsset;
            label.color = UiTheme.Text;
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Truncate;
            label.enableAutoSizing = true;
            label.fontSizeMin = RangeGrenadeBook.ReadoutTextHeight;
            label.fontSizeMax = 24f;
            ((RectTransform)go.transform).sizeDelta = size;
            go.SetActive(false);
            return label;
        }
    }
}
