using System.Collections.Generic;
using Solrivio.Sim;
using Solrivio.Sim.Net;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrivio.Game
{
    /// <summary>
    /// Draws the UAV recon drone and the airstrike jet, with the bombs the jet drops, from the
    /// simulation's state. The views only read the sim and never alter it. Every part is built
    /// up front from plain Unity primitives and tinted through one property block, so nothing
    /// is allocated per frame.
    ///
    /// A drone circles the map centre while a combatant's radar runs, or on a network client
    /// while the enemy radar signal is on. It grows in and fades out rather than popping, and
    /// the colour of its wing stripes shows its relation to the viewed player.
    ///
    /// One jet flies per active airstrike: it travels along the strike's bearing through the
    /// strike target, level above it. Each of its bombs falls to its landing point over the
    /// ticks before its impact and is hidden again once it lands.
    /// </summary>
    public sealed class StreakAirViews : MonoBehaviour
    {
        /// <summary>Height of the drone circle above the map floor, in metres.</summary>
        public const float DroneAltitude = 38f;
        /// <summary>Radius of the drone circle around the map centre, in metres.</summary>
        public const float DroneRadius = 22f;
        /// <summary>One revolution, in seconds.</summary>
        public const float DronePeriodSeconds = 20f;

        /// <summary>How long a drone takes to grow in or shrink away, in seconds.</summary>
        public const float DroneFadeSeconds = 0.75f;

        /// <summary>Height of the jet above its strike target, in metres.</summary>
        public const float JetAltitude = 30f;

        /// <summary>
        /// How far along its line, either side of the reference point, a jet is drawn. A jet
        /// whose strike has finished is retired once it passes this distance.
        /// </summary>
        public const float JetCullDistance = 140f;

        /// <summary>
        /// How long a dropped bomb takes to hit the floor, in seconds, before it is capped by
        /// the first impact tick.
        /// </summary>
        public const float BombFallSeconds = 0.9f;

        /// <summary>
        /// The jet's speed when the impact spacing or the per-drop length is not positive.
        /// </summary>
        public const float JetFallbackSpeed = 60f;

        /// <summary>The drone fleet's capacity.</summary>
        public const int DroneCapacity = 4;

        /// <summary>The airstrike fleet's capacity.</summary>
        public const int JetCapacity = 3;

        /// <summary>Bombs one jet will ever show, whatever its impact count.</summary>
        public const int MaxBombsPerJet = 16;

        /// <summary>
        /// Bomb meshes built up front. Bombs falling beyond this number are simply not shown
        /// rather than allocating a mesh at run time.
        /// </summary>
        public const int BombCapacity = 24;

        /// <summary>Palette rows used by the air models.</summary>
        private const int Red = 2;
        private const int Blue = 3;
        private const int Orange = 5;
        private const int NearBlack = 9;
        private const int White = 13;
        private const int Gunmetal = 14;
        /// <summary>The fuselage grey.</summary>
        private const int Grey = 1;

        /// <summary>
        /// The ledger key a client drone registers under when no team key applies.
        /// </summary>
        public const int EnemyFfaKey = 64;

        private GameRunner _runner;
        private Transform _root;
        private bool _ready;

        // The latest inspected tick, which the presentation interpolates from.
        private bool _haveTick;
        private int _tick;

        private MaterialPropertyBlock _block;

        // ----- the drone fleet -----
        private GameObject[] _droneObj;
        private Transform[] _droneTf;
        private Transform[] _dronePropPivot;
        // The two wing stripes of each drone, repainted when its relation changes.
        private MeshRenderer[][] _droneStripe;
        private DroneSlots _drones;
        // The relation each live drone's stripes are showing, so an unchanged relation
        // repaints nothing.
        private Relation[] _droneRel;

        // ----- the airstrike jets -----
        private GameObject[] _jetObj;
        private Transform[] _jetTf;
        private MeshRenderer[][] _jetStripe;
        private bool[] _jetLive;
        private bool[] _jetTouched;
        private bool[] _jetDone;
        private int[] _jetId;
        private int[] _jetCall;
        private int[] _jetOwner;
        private int[] _jetOwnerTeam;
        // How many bombs this jet drops — StrikeSim.ImpactCount, clamped to MaxBombsPerJet.
        private int[] _jetCount;
        private float[] _jetYaw;
        // The strike target in Unity space and the unit forward of the strike's yaw. The jet
        // flies along this one line.
        private Vector3[] _jetTarget;
        private Vector3[] _jetFwd;
        // Each bomb's landing point, resolved once when the jet starts.
        private Vector3[] _jetLand;
        // The relation the jet's stripes are showing, so an unchanged relation repaints nothing.
        private Relation[] _jetRel;

        // ----- the bombs -----
        // Built up front and shown only while a bomb is falling.
        private GameObject[] _bombObj;
        private Transform[] _bombTf;
        private int _bombsShown;

        /// <summary>
        /// The drone's pose at <paramref name="seconds"/>: a circle of <see cref="DroneRadius"/>
        /// around (<paramref name="cx"/>, <paramref name="cz"/>) at <see cref="DroneAltitude"/>
        /// above the floor, heading along the circle's tangent.
        /// </summary>
        public static void DronePose(float seconds, float phaseRadians,
            float cx, float cz, float floorY,
            out Vector3 position, out float headingDegrees)
        {
            float angle = phaseRadians + 2f * Mathf.PI * seconds / DronePeriodSeconds;
            position = new Vector3(
                cx + DroneRadius * Mathf.Cos(angle),
                floorY + DroneAltitude,
                cz + DroneRadius * Mathf.Sin(angle));
            float rollX = -Mathf.Sin(angle);
            float rollZ = Mathf.Cos(angle);
            headingDegrees = Mathf.Atan2(rollX, rollZ) * (180f / Mathf.PI);
        }

        /// <summary>
        /// The drone's starting angle: its key times the golden angle, so drones on
        /// different keys spread around the circle. Negative keys start at zero.
        /// </summary>
        public static float DronePhase(int key)
        {
            return (key < 0 ? 0 : key) * 2.399963f;
        }

        /// <summary>
        /// The drone's scale at a fractional tick: growing from zero over the fade after
        /// <paramref name="seenTick"/>, shrinking to zero over the fade before
        /// <paramref name="untilTick"/>. The fade is at least one tick long.
        /// </summary>
        public static float DroneScale(float tickF, int seenTick, int untilTick, float tickRate)
        {
            float fadeTicks = Mathf.Max(1f, DroneFadeSeconds * tickRate);
            float grow = Mathf.Clamp01((tickF - seenTick) / fadeTicks);
            float shrink = Mathf.Clamp01((untilTick - tickF) / fadeTicks);
            return Mathf.Min(grow, shrink);
        }

        /// <summary>
        /// The stripe's relation, and therefore its colour: friendly when there is a viewer
        /// and, in a team game, the owner's team is the viewer's (and is a real team), or, in
        /// a free-for-all, the owner is the viewer. Anything else is hostile.
        /// </summary>
        /// <param name="teams">Whether the match runs teams.</param>
        /// <param name="viewerId">-1 when there is no viewed player.</param>
        /// <param name="viewerTeam">The viewer's team, -1 when there is none.</param>
        /// <param name="ownerId">The owning entity's id, -1 where it is not known.</param>
        /// <param name="ownerTeam">The owner's team, -1 where there is none or nobody is known.</param>
        public static Relation RelationOf(bool teams, int viewerId, int viewerTeam,
            int ownerId, int ownerTeam)
        {
            if (viewerId >= 0 &&
                (teams ? (ownerTeam == viewerTeam && ownerTeam >= 0) : ownerId == viewerId))
            {
                return Relation.Friendly;
            }
            return teams ? Relation.EnemyTeam : Relation.EnemyFfa;
        }

        /// <summary>The palette row each relation is painted with.</summary>
        public static int StripeRow(Relation relation)
        {
            switch (relation)
            {
                case Relation.Friendly: return Blue;
                case Relation.EnemyTeam: return Orange;
                default: return Red;
            }
        }

        /// <summary>
        /// The jet's speed along its line: one drop length per interval between the first and
        /// second impacts, or <see cref="JetFallbackSpeed"/> when either is not positive.
        /// </summary>
        public static float JetSpeed(GameConfig cfg)
        {
            int count = Mathf.Max(1, cfg.AirstrikeBombs);
            float length = cfg.AirstrikeLength / count;
            int firstTick = StrikeSim.ImpactTick(cfg, StrikeKind.Airstrike, 1);
            int secondTick = StrikeSim.ImpactTick(cfg, StrikeKind.Airstrike, 0);
            int span = firstTick - secondTick;
            if (span <= 0 || length <= 0f)
            {
                return JetFallbackSpeed;
            }
            return length / (span / cfg.TickRate);
        }

        /// <summary>
        /// The jet's signed distance along its line past the strike target at
        /// <paramref name="tickF"/>: the first bomb's pattern offset at that bomb's impact
        /// tick, moved on by <see cref="JetSpeed"/> for the time since.
        /// </summary>
        public static float JetAlongLine(GameConfig cfg, int callTick, float tickF)
        {
            StrikeSim.PatternOffset(cfg, StrikeKind.Airstrike, 0, out _, out float perTick);
            int impactTick = callTick + StrikeSim.ImpactTick(cfg, StrikeKind.Airstrike, 0);
            return perTick + JetSpeed(cfg) * (tickF - impactTick) / cfg.TickRate;
        }

        /// <summary>
        /// How many ticks a bomb falls: <see cref="BombFallSeconds"/> rounded to ticks, capped
        /// at the first impact tick, and never less than one.
        /// </summary>
        public static int BombFallTicks(GameConfig cfg)
        {
            int runTicks = StrikeSim.ImpactTick(cfg, StrikeKind.Airstrike, 0);
            int fallTicks = Mathf.Max(1, Mathf.RoundToInt(BombFallSeconds * cfg.TickRate));
            return Mathf.Max(1, Mathf.Min(fallTicks, runTicks));
        }

        /// <summary>
        /// Bomb <paramref name="index"/>'s fall: 0 on the tick it is dropped, 1 on its impact
        /// tick <c>CallTick + ImpactTick(index)</c>; outside that range it is not falling.
        /// </summary>
        public static float BombProgress(GameConfig cfg, int callTick, int index, float tickF)
        {
            int fallTicks = BombFallTicks(cfg);
            float dropTick = callTick + StrikeSim.ImpactTick(cfg, StrikeKind.Airstrike, index) - fallTicks;
            return (tickF - dropTick) / fallTicks;
        }

        /// <summary>
        /// Where a falling bomb is at fall fraction <paramref name="u"/>: it leaves the jet's
        /// height behind its landing point along the jet's line, keeps the jet's forward speed
        /// and arrives exactly on its landing point. <paramref name="direction"/> points along
        /// its velocity, straight down when that is zero.
        /// </summary>
        public static void BombPose(Vector3 land, float jetY, Vector3 forward,
            float jetSpeed, float fallSeconds, float u,
            out Vector3 position, out Vector3 direction)
        {
            float behind = jetSpeed * fallSeconds * (1f - u);
            float rise = jetY - land.y;
            position = new Vector3(
                land.x - forward.x * behind,
                land.y + rise * (1f - u * u),
                land.z - forward.z * behind);

            float vertical = -rise * 2f * u / Mathf.Max(0.01f, fallSeconds);
            Vector3 movement = new Vector3(forward.x * jetSpeed, vertical, forward.z * jetSpeed);
            direction = movement.sqrMagnitude > 1e-6f ? movement.normalized : Vector3.down;
        }

        /// <summary>
        /// Which ledger entry a client drone uses and the team it is recorded under: the
        /// opposite team's key when the viewer is on team 0 or 1 in a team game, the
        /// free-for-all key otherwise.
        /// </summary>
        public static void ClientEnemyDrone(bool teams, int viewerTeam,
            out int key, out int keyTeam)
        {
            if (teams && (viewerTeam == 0 || viewerTeam == 1))
            {
                key = 1 - viewerTeam;
                keyTeam = key;
                return;
            }
            key = EnemyFfaKey;
            keyTeam = -1;
        }

        /// <summary>
        /// The drone slots, keyed so that no key ever holds two slots. Kept apart from the
        /// view so its rules can be checked without a simulation.
        /// </summary>
        public sealed class DroneSlots
        {
            /// <summary>
            /// The until-tick a client drone is registered under: a client's radar signal
            /// carries no end tick, so the drone lives until the signal stops.
            /// </summary>
            public const int OpenEnded = int.MaxValue;

            public readonly bool[] Live;
            public readonly int[] Key;
            public readonly int[] Seen;
            public readonly int[] Until;
            public readonly int[] KeyTeam;

            private readonly bool[] _touched;

            public DroneSlots(int capacity)
            {
                Live = new bool[capacity];
                Key = new int[capacity];
                Seen = new int[capacity];
                Until = new int[capacity];
                KeyTeam = new int[capacity];
                _touched = new bool[capacity];
            }

            /// <summary>
            /// One inspected tick. Every present combatant whose radar is still running touches
            /// the slot of its key (its team in a team game, its id otherwise); on a network
            /// client the enemy radar signal touches one more. Combatants are scanned in index
            /// order. Slots left untouched end within one fade, and are freed once their
            /// until-tick has passed.
            /// </summary>
            /// <param name="clientSignal">True on a network client.</param>
            /// <param name="enemyRadarOn">The client's enemy radar signal.</param>
            public void Track(int tick, float tickRate, bool teams,
                List<CombatantState> combatants, bool clientSignal, bool enemyRadarOn, int viewerTeam)
            {
                for (int i = 0; i < Live.Length; i++)
                {
                    _touched[i] = false;
                }

                if (combatants != null)
                {
                    for (int i = 0; i < combatants.Count; i++)
                    {
                        CombatantState c = combatants[i];
                        if (c == null || !c.Present || tick >= c.RadarUntilTick)
                        {
                            continue;
                        }
                        Touch(teams ? c.Team : c.Id, teams ? c.Team : -1,
                            c.RadarUntilTick, tick);
                    }
                }

                if (clientSignal && enemyRadarOn)
                {
                    ClientEnemyDrone(teams, viewerTeam, out int ffaKey, out int recordedTeam);
                    Touch(ffaKey, recordedTeam, OpenEnded, tick);
                }

                int fade = Mathf.Max(1, Mathf.CeilToInt(DroneFadeSeconds * tickRate));
                for (int i = 0; i < Live.Length; i++)
                {
                    if (!Live[i] || _touched[i])
                    {
                        continue;
                    }
                    if (tick >= Until[i])
                    {
                        Live[i] = false;
                        continue;
                    }
                    // Bring the end forward to one fade from now, never later than it was.
                    long grown = (long)tick + fade;
                    if (grown < Until[i])
                    {
                        Until[i] = (int)grown;
                    }
                }
            }

            /// <summary>
            /// Refreshes the slot holding <paramref name="key"/>, or claims a free one. The
            /// first touch of a tick sets the until-tick; later touches only extend it.
            /// </summary>
            private void Touch(int key, int keyTeam, int until, int tick)
            {
                int slot = -1;
                int free = -1;
                for (int i = 0; i < Live.Length; i++)
                {
                    if (Live[i] && Key[i] == key)
                    {
                        slot = i;
                        break;
                    }
                    if (!Live[i] && free < 0)
                    {
                        free = i;
                    }
                }

                if (slot < 0)
                {
                    if (free < 0)
                    {
                        return;   // Full: the extra drone is not shown.
                    }
                    slot = free;
                    Live[slot] = true;
                    Key[slot] = key;
                    Seen[slot] = tick;
                    Until[slot] = until;
                    KeyTeam[slot] = keyTeam;
                }
                else if (!_touched[slot] || until > Until[slot])
                {
                    Until[slot] = until;
                }
                _touched[slot] = true;
            }
        }

        /// <summary>
        /// The stripe's relation, and therefore its colour. The default value means no
        /// relation has been painted yet.
        /// </summary>
        public enum Relation
        {
            Friendly = 1,
            EnemyTeam = 2,
            EnemyFfa = 3
        }

        /// <summary>
        /// Adds the view to every runner as soon as it is created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r != null && r.GetComponent<StreakAirViews>() == null)
                {
                    r.gameObject.AddComponent<StreakAirViews>();
                }
            };
        }

        private void Start()
        {
            if (GameRunner.IsHeadless)   // a headless server has no renderer to draw the models
            {
                enabled = false;
                return;
            }

            GameRunner runner = GameRunner.Instance;
            if (runner == null)
            {
                enabled = false;
                return;
            }

            Material material = runner.BodyMaterial;
            if (material == null)
            {
                Debug.LogWarning("StreakAirViews: no body material on the runner; the UAV drone and the airstrike jet will be invisible.");
                enabled = false;
                return;
            }

            _block = new MaterialPropertyBlock();
            _root = new GameObject("Streak Air Views").transform;

            _droneObj = new GameObject[DroneCapacity];
            _droneTf = new Transform[DroneCapacity];
            _dronePropPivot = new Transform[DroneCapacity];
            _droneStripe = new MeshRenderer[DroneCapacity][];
            _drones = new DroneSlots(DroneCapacity);
            _droneRel = new Relation[DroneCapacity];
            for (int i = 0; i < DroneCapacity; i++)
            {
                _droneStripe[i] = new MeshRenderer[2];
                _droneObj[i] = BuildDrone(i, material);
                _droneTf[i] = _droneObj[i].transform;
                _droneObj[i].SetActive(false);
            }

            _jetObj = new GameObject[JetCapacity];
            _jetTf = new Transform[JetCapacity];
            _jetStripe = new MeshRenderer[JetCapacity][];
            _jetLive = new bool[JetCapacity];
            _jetTouched = new bool[JetCapacity];
            _jetDone = new bool[JetCapacity];
            _jetId = new int[JetCapacity];
            _jetCall = new int[JetCapacity];
            _jetOwner = new int[JetCapacity];
            _jetOwnerTeam = new int[JetCapacity];
            _jetCount = new int[JetCapacity];
            _jetYaw = new float[JetCapacity];
            _jetTarget = new Vector3[JetCapacity];
            _jetFwd = new Vector3[JetCapacity];
            _jetLand = new Vector3[JetCapacity * MaxBombsPerJet];
            _jetRel = new Relation[JetCapacity];
            for (int i = 0; i < JetCapacity; i++)
            {
                _jetStripe[i] = new MeshRenderer[3];
                _jetObj[i] = BuildJet(i, material);
                _jetTf[i] = _jetObj[i].transform;
                _jetObj[i].SetActive(false);
            }

            _bombObj = new GameObject[BombCapacity];
            _bombTf = new Transform[BombCapacity];
            for (int i = 0; i < BombCapacity; i++)
            {
                _bombObj[i] = BuildBomb(i, material);
                _bombTf[i] = _bombObj[i].transform;
                _bombObj[i].SetActive(false);
            }

            _runner = runner;
            _runner.OnTick += OnTick;
            _ready = true;
        }

        private void OnDestroy()
        {
            if (_runner != null)
            {
                _runner.OnTick -= OnTick;
            }
            if (_root != null)
            {
                Destroy(_root.gameObject);
            }
        }

        // ----- model building -----

        /// <summary>
        /// The drone's airframe: a fuselage long on its local Z with a nose block, hump and
        /// belly, a wing bar with a stripe near each tip, two canted tail surfaces and a
        /// propeller pivot at the nose spun about its own Z.
        /// </summary>
        private GameObject BuildDrone(int index, Material material)
        {
            GameObject group = NewGroup(_root, "UAV " + index);
            Transform t = group.transform;
            Color grey = Palette.Get(Grey);

            Box(t, "Fuselage", new Vector3(0f, 0f, 0f),
                new Vector3(0.3f, 0.3f, 1.6f), Quaternion.identity, grey, material);
            Box(t, "Nose", new Vector3(0f, 0f, 0.95f),
                new Vector3(0.22f, 0.22f, 0.3f), Quaternion.identity, Palette.Get(Gunmetal), material);
            Box(t, "Hump", new Vector3(0f, 0.2f, 0.1f),
                new Vector3(0.2f, 0.14f, 0.5f), Quaternion.identity, Palette.Get(Gunmetal), material);
            Box(t, "Belly", new Vector3(0f, -0.2f, 0.3f),
                new Vector3(0.18f, 0.14f, 0.3f), Quaternion.identity, Palette.Get(NearBlack), material);

            // The wings: one 4 m bar, with a relation stripe near each tip.
            Box(t, "Wing", new Vector3(0f, 0f, 0.1f),
                new Vector3(4f, 0.05f, 0.5f), Quaternion.identity, Palette.Get(Gunmetal), material);
            _droneStripe[index][0] = Box(t, "StripeL", new Vector3(-1.65f, 0f, 0.1f),
                new Vector3(0.7f, 0.06f, 0.52f), Quaternion.identity, Palette.Get(Red), material);
            _droneStripe[index][1] = Box(t, "StripeR", new Vector3(1.65f, 0f, 0.1f),
                new Vector3(0.7f, 0.06f, 0.52f), Quaternion.identity, Palette.Get(Red), material);

            // Tail surfaces, canted 35° each way.
            Box(t, "TailL", new Vector3(-0.12f, 0.22f, -0.8f),
                new Vector3(0.04f, 0.5f, 0.4f), Quaternion.Euler(0f, 0f, 35f), Palette.Get(Gunmetal), material);
            Box(t, "TailR", new Vector3(0.12f, 0.22f, -0.8f),
                new Vector3(0.04f, 0.5f, 0.4f), Quaternion.Euler(0f, 0f, -35f), Palette.Get(Gunmetal), material);

            // The propeller: a flat disc on a pivot at the nose, spun about the pivot's Z.
            GameObject pivot = NewGroup(t, "PropPivot");
            pivot.transform.localPosition = new Vector3(0f, 0f, 1.15f);
            _dronePropPivot[index] = pivot.transform;
            MeshRenderer prop = Primitive(PrimitiveType.Cylinder, pivot.transform, "Prop",
                Vector3.zero, new Vector3(0.9f, 0.02f, 0.9f), Quaternion.Euler(90f, 0f, 0f),
                Palette.Get(Gunmetal), material);
            prop.shadowCastingMode = ShadowCastingMode.Off;
            return group;
        }

        /// <summary>
        /// The jet: a fuselage, wings swept 30°, a fin with stabilisers, intakes, canopy and
        /// nozzle, and three relation stripes — one on each wing tip and one on the fin.
        /// </summary>
        private GameObject BuildJet(int index, Material material)
        {
            GameObject group = NewGroup(_root, "Airstrike jet " + index);
            Transform t = group.transform;
            Color grey = Palette.Get(Grey);
            Color gunmetal = Palette.Get(Gunmetal);
            Color nearBlack = Palette.Get(NearBlack);

            // Fuselage: 0.9 m wide, 0.8 tall, 8 m nose to tail.
            Box(t, "Fuselage", new Vector3(0f, 0f, 0f),
                new Vector3(0.9f, 0.8f, 8f), Quaternion.identity, grey, material);

            // Swept wings, 30° each way, with the tip stripes.
            Box(t, "WingL", new Vector3(-2.44f, 0f, -1.45f),
                new Vector3(4.6f, 0.1f, 2.6f), Quaternion.Euler(0f, -30f, 0f), gunmetal, material);
            Box(t, "WingR", new Vector3(2.44f, 0f, -1.45f),
                new Vector3(4.6f, 0.1f, 2.6f), Quaternion.Euler(0f, 30f, 0f), gunmetal, material);
            _jetStripe[index][0] = Box(t, "TipL", new Vector3(-4.17f, 0.01f, -2.45f),
                new Vector3(0.6f, 0.13f, 2.62f), Quaternion.Euler(0f, -30f, 0f), Palette.Get(Red), material);
            _jetStripe[index][1] = Box(t, "TipR", new Vector3(4.17f, 0.01f, -2.45f),
                new Vector3(0.6f, 0.13f, 2.62f), Quaternion.Euler(0f, 30f, 0f), Palette.Get(Red), material);

            // Vertical tail with its stripe, and the horizontal stabilisers.
            Box(t, "Fin", new Vector3(0f, 1.2f, -3.3f),
                new Vector3(0.12f, 1.7f, 1.9f), Quaternion.identity, gunmetal, material);
            _jetStripe[index][2] = Box(t, "FinStripe", new Vector3(0f, 1.75f, -3.45f),
                new Vector3(0.14f, 0.55f, 1.2f), Quaternion.identity, Palette.Get(Red), material);
            Box(t, "StabL", new Vector3(-1f, 0.2f, -3.8f),
                new Vector3(1.6f, 0.1f, 1.1f), Quaternion.identity, gunmetal, material);
            Box(t, "StabR", new Vector3(1f, 0.2f, -3.8f),
                new Vector3(1.6f, 0.1f, 1.1f), Quaternion.identity, gunmetal, material);

            // Twin intakes, canopy, exhaust.
            Box(t, "IntakeL", new Vector3(-0.7f, -0.1f, 1.2f),
                new Vector3(0.5f, 0.5f, 1.8f), Quaternion.identity, nearBlack, material);
            Box(t, "IntakeR", new Vector3(0.7f, -0.1f, 1.2f),
                new Vector3(0.5f, 0.5f, 1.8f), Quaternion.identity, nearBlack, material);
            Box(t, "Canopy", new Vector3(0f, 0.55f, 1.4f),
                new Vector3(0.6f, 0.45f, 2f), Quaternion.identity, nearBlack, material);
            Box(t, "Nozzle", new Vector3(0f, 0f, -4.1f),
                new Vector3(0.7f, 0.65f, 0.6f), Quaternion.identity, nearBlack, material);
            return group;
        }

        /// <summary>
        /// One bomb: a dark body with a light band near its tail. One group per potential
        /// bomb, hidden until <see cref="UpdateJets"/> shows it.
        /// </summary>
        private GameObject BuildBomb(int index, Material material)
        {
            GameObject group = NewGroup(_root, "Bomb " + index);
            Transform t = group.transform;
            Box(t, "Body", Vector3.zero,
                new Vector3(0.2f, 0.2f, 0.5f), Quaternion.identity, Palette.Get(NearBlack), material);
            Box(t, "Band", new Vector3(0f, 0f, -0.2f),
                new Vector3(0.22f, 0.22f, 0.08f), Quaternion.identity,
                Palette.Get(White) * 0.8f, material);
            return group;
        }

        private static GameObject NewGroup(Transform parent, string name)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            return g;
        }

        private MeshRenderer Box(Transform parent, string name, Vector3 center, Vector3 size,
            Quaternion rotation, Color color, Material material)
        {
            return Primitive(PrimitiveType.Cube, parent, name, center, size, rotation, color, material);
        }

        /// <summary>
        /// A collider-free primitive with the shared material, tinted opaque through the
        /// property block and casting and receiving no shadows.
        /// </summary>
        private MeshRenderer Primitive(PrimitiveType type, Transform parent, string name,
            Vector3 center, Vector3 size, Quaternion rotation, Color color, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            var collider = go.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localRotation = rotation;
            go.transform.localScale = size;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            color.a = 1f;
            Tint(mr, color);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        private void Tint(MeshRenderer mr, Color color)
        {
            _block.Clear();
            _block.SetColor("_BaseColor", color);
            mr.SetPropertyBlock(_block);
        }

        // ----- the sim tick -----

        private void OnTick(Solrivio.Sim.Sim sim)
        {
            if (!_ready || sim == null)
            {
                return;
            }
            _tick = sim.Tick;
            _haveTick = true;

            TrackDrones(sim);
            TrackJets(sim);
        }

        /// <summary>
        /// Updates the drone slots from the sim's combatants and, on a network client, from
        /// the enemy radar signal; hides every drone whose slot is no longer live.
        /// </summary>
        private void TrackDrones(Solrivio.Sim.Sim sim)
        {
            bool teams = ModeRules.For(sim.Match.Mode).HasTeams;
            NetClientCore client = _runner.IsNetClient ? Solrivio.Game.Net.NetSession.ClientCore : null;
            int viewerTeam = -1;
            if (client != null)
            {
                int viewerId = ViewTarget.ResolveId(_runner);
                if (viewerId >= 0 && viewerId < sim.Combatants.Count && sim.Combatants[viewerId] != null)
                {
                    viewerTeam = sim.Combatants[viewerId].Team;
                }
            }

            _drones.Track(sim.Tick, sim.Config.TickRate, teams, sim.Combatants,
                client != null, client != null && client.EnemyRadarOn, viewerTeam);

            for (int i = 0; i < DroneCapacity; i++)
            {
                if (!_drones.Live[i])
                {
                    if (_droneObj[i].activeSelf)
                    {
                        _droneObj[i].SetActive(false);
                    }
                    _droneRel[i] = default;
                }
            }
        }

        /// <summary>
        /// One jet per active airstrike, started the first tick the strike is seen. A jet whose
        /// strike disappears before its last impact is retired at once; one whose strike has
        /// finished is marked done and flies on until it leaves the cull distance.
        /// </summary>
        private void TrackJets(Solrivio.Sim.Sim sim)
        {
            GameConfig cfg = sim.Config;
            for (int i = 0; i < JetCapacity; i++)
            {
                _jetTouched[i] = false;
            }

            Strike[] strikes = sim.Strikes;
            for (int s = 0; s < strikes.Length; s++)
            {
                ref readonly Strike strike = ref strikes[s];
                if (!strike.Active || strike.Kind != StrikeKind.Airstrike)
                {
                    continue;
                }

                int slot = -1;
                int free = -1;
                for (int i = 0; i < JetCapacity; i++)
                {
                    if (_jetLive[i] && _jetId[i] == strike.Id && _jetCall[i] == strike.CallTick)
                    {
                        slot = i;
                        break;
                    }
                    if (!_jetLive[i] && free < 0)
                    {
                        free = i;
                    }
                }

                if (slot < 0)
                {
                    if (free < 0)
                    {
                        continue;   // Full: the extra jet is not shown.
                    }
                    slot = free;
                    StartJet(sim, cfg, slot, in strike);
                }
                _jetTouched[slot] = true;
                _jetDone[slot] = false;
            }

            for (int i = 0; i < JetCapacity; i++)
            {
                if (!_jetLive[i] || _jetTouched[i])
                {
                    continue;
                }
                // Untouched: a strike gone before its last impact removes the jet now; a
                // finished one lets the jet fly out to the cull distance.
                int lastTick = _jetCall[i] +
                    StrikeSim.ImpactTick(cfg, StrikeKind.Airstrike, Mathf.Max(0, _jetCount[i] - 1));
                if (sim.Tick < lastTick || sim.Tick < _jetCall[i])
                {
                    RetireJet(i);
                }
                else
                {
                    _jetDone[i] = true;
                }
            }
        }

        /// <summary>
        /// Fixes a jet's line, bearing, owner and bomb landing points from the strike the tick
        /// it starts.
        /// </summary>
        private void StartJet(Solrivio.Sim.Sim sim, GameConfig cfg, int slot, in Strike strike)
        {
            _jetLive[slot] = true;
            _jetDone[slot] = false;
            _jetId[slot] = strike.Id;
            _jetCall[slot] = strike.CallTick;
            _jetOwner[slot] = strike.Owner;
            _jetYaw[slot] = strike.Yaw;
            _jetTarget[slot] = SimConv.ToUnity(strike.Target);
            float rad = strike.Yaw * Mathf.Deg2Rad;
            _jetFwd[slot] = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));

            _jetOwnerTeam[slot] = strike.Owner >= 0 && strike.Owner < sim.Combatants.Count &&
                sim.Combatants[strike.Owner] != null
                ? sim.Combatants[strike.Owner].Team
                : -1;

            int count = Mathf.Min(StrikeSim.ImpactCount(cfg, StrikeKind.Airstrike), MaxBombsPerJet);
            _jetCount[slot] = count;
            for (int i = 0; i < count; i++)
            {
                System.Numerics.Vector3 column = StrikeSim.ImpactColumn(cfg, in strike, i);
                StrikeSim.LandingPoint(sim, column, out System.Numerics.Vector3 landing);
                _jetLand[slot * MaxBombsPerJet + i] = SimConv.ToUnity(landing);
            }

            _jetRel[slot] = default;
            _jetTf[slot].rotation = Quaternion.Euler(0f, strike.Yaw, 0f);
        }

        private void RetireJet(int j)
        {
            _jetLive[j] = false;
            _jetDone[j] = false;
            _jetObj[j].SetActive(false);
        }

        // ----- per-frame presentation, interpolated from the latest tick -----

        private void Update()
        {
            if (!_ready || _runner == null || !_haveTick)
            {
                return;
            }
            Solrivio.Sim.Sim sim = _runner.Sim;
            if (sim == null)
            {
                return;
            }

            GameConfig cfg = sim.Config;
            float rate = cfg.TickRate;
            float tickF = (_tick - 1) + _runner.Alpha;
            int viewed = ViewTarget.ResolveId(_runner);
            bool teams = ModeRules.For(sim.Match.Mode).HasTeams;
            int viewerTeam = viewed >= 0 && viewed < sim.Combatants.Count && sim.Combatants[viewed] != null
                ? sim.Combatants[viewed].Team
                : -1;

            UpdateDrones(sim, cfg, tickF, rate, teams, viewed, viewerTeam);
            int shown = UpdateJets(cfg, tickF, rate, teams, viewed, viewerTeam);
            ShowBombs(shown);
        }

        /// <summary>
        /// Moves every live drone along its circle around the map centre, scales it through
        /// its fade, spins its propeller and repaints its stripes when the relation changes.
        /// A drone too small to draw is hidden.
        /// </summary>
        private void UpdateDrones(Solrivio.Sim.Sim sim, GameConfig cfg, float tickF, float rate,
            bool teams, int viewed, int viewerTeam)
        {
            System.Numerics.Vector3 boundsMin = sim.Map.BoundsMin;
            System.Numerics.Vector3 boundsMax = sim.Map.BoundsMax;
            float cx = (boundsMin.X + boundsMax.X) * 0.5f;
            float cz = (boundsMin.Z + boundsMax.Z) * 0.5f;
            float seconds = tickF / rate;
            float dt = FrameClock.Delta;

            for (int i = 0; i < DroneCapacity; i++)
            {
                if (!_drones.Live[i])
                {
                    continue;
                }
                float scale = DroneScale(tickF, _drones.Seen[i], _drones.Until[i], rate);
                if (scale <= 0.001f)
                {
                    if (_droneObj[i].activeSelf) _droneObj[i].SetActive(false);
                    continue;
                }
                if (!_droneObj[i].activeSelf) _droneObj[i].SetActive(true);

                DronePose(seconds, DronePhase(_drones.Key[i]), cx, cz, boundsMin.Y,
                    out Vector3 position, out float heading);
                Transform t = _droneTf[i];
                t.position = position;
                t.rotation = Quaternion.Euler(0f, heading, 12f);
                t.localScale = new Vector3(scale, scale, scale);

                // The propeller spins at 1500 °/s.
                _dronePropPivot[i].Rotate(0f, 0f, 1500f * dt, Space.Self);

                Relation relation;
                if (teams)
                {
                    // The drone's owner is not known here, only the team its key was recorded under.
                    relation = RelationOf(true, viewed, viewerTeam, -1, _drones.KeyTeam[i]);
                }
                else
                {
                    relation = RelationOf(false, viewed, viewerTeam, _drones.Key[i], -1);
                }
                if (relation != _droneRel[i])
                {
                    _droneRel[i] = relation;
                    Color stripe = Palette.Get(StripeRow(relation));
                    for (int s = 0; s < _droneStripe[i].Length; s++)
                    {
                        Tint(_droneStripe[i][s], stripe);
                    }
                }
            }
        }

        /// <summary>
        /// Moves and repaints every live jet along its line, retires a finished one past the
        /// cull distance, and shows each bomb that is falling. Returns the number of bomb
        /// meshes shown; they fill the bomb array in order.
        /// </summary>
        private int UpdateJets(GameConfig cfg, float tickF, float rate,
            bool teams, int viewed, int viewerTeam)
        {
            int bomb = 0;
            float jetSpeed = JetSpeed(cfg);
            float fallSeconds = BombFallTicks(cfg) / rate;

            for (int j = 0; j < JetCapacity; j++)
            {
                if (!_jetLive[j])
                {
                    continue;
                }

                float along = JetAlongLine(cfg, _jetCall[j], tickF);
                bool inFlight = along >= -JetCullDistance && along <= JetCullDistance;
                if (_jetDone[j] && along > JetCullDistance)
                {
                    RetireJet(j);
                    continue;
                }

                if (_jetObj[j].activeSelf != inFlight)
                {
                    _jetObj[j].SetActive(inFlight);
                }

                Vector3 target = _jetTarget[j];
                float flyHeight = target.y + JetAltitude;
                if (inFlight)
                {
                    Vector3 forward = _jetFwd[j];
                    Vector3 position = target + forward * along;
                    position.y = flyHeight;   // Level flight at a fixed height over the target.
                    _jetTf[j].position = position;

                    Relation relation = RelationOf(teams, viewed, viewerTeam, _jetOwner[j], _jetOwnerTeam[j]);
                    if (relation != _jetRel[j])
                    {
                        _jetRel[j] = relation;
                        Color stripe = Palette.Get(StripeRow(relation));
                        for (int s = 0; s < _jetStripe[j].Length; s++)
                        {
                            Tint(_jetStripe[j][s], stripe);
                        }
                    }
                }

                // Every bomb of this jet that is still falling is shown, whether or not the
                // jet itself is drawn this frame.
                for (int i = 0; i < _jetCount[j]; i++)
                {
                    float u = BombProgress(cfg, _jetCall[j], i, tickF);
                    if (u < 0f || u >= 1f)
                    {
                        continue;   // Not yet dropped, or already landed.
                    }
                    if (bomb >= BombCapacity)
                    {
                        break;
                    }
                    BombPose(_jetLand[j * MaxBombsPerJet + i], flyHeight, _jetFwd[j], jetSpeed,
                        fallSeconds, u, out Vector3 position, out Vector3 direction);
                    Transform t = _bombTf[bomb];
                    t.position = position;
                    t.rotation = Quaternion.LookRotation(direction, Vector3.up);
                    if (!_bombObj[bomb].activeSelf)
                    {
                        _bombObj[bomb].SetActive(true);
                    }
                    bomb++;
                }
            }
            return bomb;
        }

        private void ShowBombs(int shown)
        {
            for (int b = shown; b < _bombsShown; b++)
            {
                if (_bombObj[b].activeSelf)
                {
                    _bombObj[b].SetActive(false);
                }
            }
            _bombsShown = shown;
        }
    }
}
