/*
 * Builds the town's welcome board, population board and clock minute hand at runtime from named
 * markers on the runner's map layout, then keeps the population count and the hand's angle in step
 * with the sim. Register adds the component to a new runner only when its layout holds at least
 * one of the markers. Start builds once through BuildFrom and disables the component when nothing
 * was built; Update then feeds the sim's combatants and match clock into Refresh. Refresh touches
 * text or rotation only when the value to show has changed, against cached values that start at -1
 * and NaN so the first call always applies.
 */
using System.Collections.Generic;
using System.Globalization;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrivio.Game
{
    // Nuketown's welcome board, population board and Doomsday Clock minute hand. All
    // three are markers on the map layout (layout.py), so the sim, the editor and the
    // game agree, and every instance is built from the layout at runtime rather than
    // serialised into the scene.
    // The hand is ONE GameObject set to an absolute angle worked out from the match
    // clock (12 o'clock at the finish and whenever no countdown runs): no accumulated
    // delta, so the sim's time cannot drift away from the rendered hand.
    public sealed class MapSigns : MonoBehaviour
    {
        // Marker names on the sim's layout (kept in step with layout.py).
        public const string WelcomeMarker = "sign.welcome";
        public const string PopulationMarker = "sign.population";
        public const string ClockHandMarker = "clock.minute";

        // Each board's fallback text when its marker carries none.
        public const string DefaultWelcomeText = "WELCOME TO NUKETOWN";
        public const string DefaultPopulationWord = "POPULATION";

        // The hand's proportions, as shares of its length.
        public const float HandReachShare = 0.8f;
        /// <summary>
        /// Used only when the clock marker lies on no holder face; otherwise the length is 0.4
        /// times the face's shorter side.
        /// </summary>
        public const float DefaultHandLength = 0.9f;
        public const float HandWidthShare = 0.08f;
        /// <summary>
        /// The part of the hand that reaches behind the pivot; for example, a 0.9 m hand has a
        /// 0.135 m tail.
        /// </summary>
        public const float HandTailShare = 0.15f;
        public const float HandThickness = 0.03f;

        // The population board shows two digits.
        public const int MaxPopulation = 99;

        /// <summary>
        /// Parent of every built object. Once set, BuildFrom returns early, so a second call never
        /// builds duplicates.
        /// </summary>
        private Transform _root;
        /// <summary>
        /// The clock marker's yaw, kept so each Refresh can compose an absolute rotation from the
        /// face yaw and the clock angle.
        /// </summary>
        private float _handYaw;
        /// <summary>
        /// Index n holds the board's text for a count of n, from 0 to MaxPopulation, so no string
        /// is built per frame.
        /// </summary>
        private string[] _populationLines;
        private GameRunner _runner;

        public WorldSign Welcome { get; private set; }
        public WorldSign Population { get; private set; }
        public Transform HandPivot { get; private set; }
        public float HandLength { get; private set; }
        public int ShownPopulation { get { return _shownPopulation; } }
        public float ShownHandAngle { get { return _shownAngle; } }
        /// <summary>
        /// True when any one piece exists, so a layout with only some of the markers still counts
        /// as built.
        /// </summary>
        public bool Built { get { return Welcome != null || Population != null || HandPivot != null; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Runs for every created runner: a null runner or a layout with none of the markers
            // gets nothing, and a runner that already has MapSigns is not given a second one.
            GameRunner.OnRunnerCreated += r =>
            {
                if (r == null || !HasAnyMarker(r.Layout))
                {
                    return;
                }
                if (r.GetComponent<MapSigns>() == null)
                {
                    r.gameObject.AddComponent<MapSigns>();
                }
            };
        }

        /// <summary>
        /// Returns true as soon as one name in Markers resolves on the layout; a null layout yields
        /// false.
        /// </summary>
        public static bool HasAnyMarker(MapLayout layout)
        {
            if (layout == null)
            {
                return false;
            }
            Marker marker;
            for (int i = 0; i < Markers.Length; i++)
            {
                if (layout.TryGetMarker(Markers[i], out marker))
                {
                    return true;
                }
            }
            return false;
        }

        private void Start()
        {
            _runner = GetComponent<GameRunner>();
            // Disabling the component stops Update, so Refresh never runs without a runner or
            // without any built piece.
            if (_runner == null || !BuildFrom(transform, _runner.Layout))
            {
                enabled = false;
            }
        }

        private void Update()
        {
            // With no sim yet, the frame is skipped and the boards keep their last shown values.
            Solrivio.Sim.Sim sim = _runner != null ? _runner.Sim : null;
            if (sim == null)
            {
                return;
            }
            Refresh(sim.Combatants, sim.Match.Elapsed, sim.Config.TimeLimit, sim.Match.Ended);
        }

        public bool BuildFrom(Transform parent, MapLayout layout)
        {
            if (_root != null)
            {
                return Built;
            }
            if (!HasAnyMarker(layout))
            {
                return false;
            }
            Marker missing;
            // Each missing marker logs a warning, but the pieces whose markers exist are still
            // built.
            for (int i = 0; i < Markers.Length; i++)
            {
                if (!layout.TryGetMarker(Markers[i], out missing))
                {
                    Debug.LogWarning("[Solrivio] MapSigns: '" + layout.Name + "' has no marker named '" + Markers[i]
                        + "'; that part of the sign or clock is not built (layout.py, LIVE LANDMARKS).");
                }
            }

            _root = new GameObject("Map Signs").transform;
            _root.SetParent(parent, false);

            Marker welcome;
            if (layout.TryGetMarker(WelcomeMarker, out welcome))
            {
                // A marker with null or empty text falls back to the default welcome line.
                Welcome = BuildLine(layout, welcome, string.IsNullOrEmpty(welcome.Text) ? DefaultWelcomeText : welcome.Text, WelcomeSignMetres);
            }

            Marker population;
            if (layout.TryGetMarker(PopulationMarker, out population))
            {
                string word = string.IsNullOrEmpty(population.Text) ? DefaultPopulationWord : population.Text;
                // One entry for each count from 0 through 99, so 100 strings.
                _populationLines = new string[MaxPopulation + 1];
                for (int n = 0; n <= MaxPopulation; n++)
                {
                    _populationLines[n] = PopulationLine(word, n);
                }
                // Sized on the widest reading, then frozen so the count never resizes the text.
                Population = BuildLine(layout, population, PopulationLine(word, 88), PopulationSignMetres);
                if (Population != null)
                {
                    // Both faces are frozen, so front and back keep matching sizes as the count
                    // changes.
                    Freeze(Population.Front);
                    Freeze(Population.Back);
                }
            }

            Marker clock;
            if (layout.TryGetMarker(ClockHandMarker, out clock))
            {
                BuildHand(layout, clock);
            }
            return Built;
        }

        public static string PopulationLine(string word, int count)
        {
            // The count is clamped to 0..99 and written with two digits: ("POPULATION", 7) gives
            // "POPULATION 07", 150 gives "POPULATION 99", and -3 gives "POPULATION 00".
            int shown = Mathf.Clamp(count, 0, MaxPopulation);
            return word + " " + shown.ToString("00", CultureInfo.InvariantCulture);
        }

        private WorldSign BuildLine(MapLayout layout, Marker m, string text, Vector2 design)
        {
            Vector2 size = design;
            Box holder;
            Vector2 face;
            // When the marker sits on a holder box, the design size is fitted to that face;
            // otherwise the design metres are used as given.
            if (RangeStations.TryFindHolder(layout, m, out holder, out face))
            {
                size = RangeStations.FitToHolder(design, face);
            }
            float faceOffset, backOffset;
            RangeStations.FaceOffsetFor(layout, m, out faceOffset, out backOffset);
            WorldSign sign = RangeStations.CreateSign(_root, m.Name, text, SimConv.ToUnity(m.Position), m.YawDeg, size, size.x, SignPlaqueColor, faceOffset, backOffset);
            // CreateSign can return null; in that case no lettering colour is applied and the
            // caller gets null.
            if (sign == null)
            {
                return null;
            }
            sign.Front.color = LetteringColor;
            sign.Back.color = LetteringColor;
            return sign;
        }

        private static void Freeze(TextMeshPro t)
        {
            if (t == null)
            {
                return;
            }
            // Forcing the mesh update runs auto-sizing now, so fontSize holds the fitted size.
            // Turning auto-sizing off and writing that size back pins it, so later text changes
            // cannot resize the lettering.
            t.ForceMeshUpdate();
            float size = t.fontSize;
            t.enableAutoSizing = false;
            t.fontSize = size;
        }

        private void BuildHand(MapLayout layout, Marker m)
        {
            float length = DefaultHandLength;
            Box holder;
            Vector2 face;
            if (RangeStations.TryFindHolder(layout, m, out holder, out face))
            {
                // For example, a 1.2 × 0.8 face gives a 0.32 m hand.
                length = 0.4f * Mathf.Min(face.x, face.y);
            }
            else
            {
                Debug.LogWarning("[Solrivio] MapSigns: the clock marker '" + m.Name + "' is on no face board; the hand is "
                    + DefaultHandLength.ToString() + " m by default (layout.py, LIVE LANDMARKS).");
            }
            HandLength = length;
            _handYaw = m.YawDeg;

            float faceOffset, backOffset;
            RangeStations.FaceOffsetFor(layout, m, out faceOffset, out backOffset);
            Vector3 outward = SimConv.Yaw(m.YawDeg) * Vector3.forward;

            GameObject pivot = new GameObject("Doomsday Clock minute hand");
            pivot.transform.SetParent(_root, false);
            // The pivot sits out from the marker along the face's outward direction, by the face
            // offset plus a small extra gap.
            pivot.transform.position = SimConv.ToUnity(m.Position) + outward * (faceOffset + 0.015f);
            // Starts at angle 0. Refresh sets the real angle on its first call because _shownAngle
            // begins as NaN.
            pivot.transform.rotation = HandRotation(_handYaw, 0f);
            HandPivot = pivot.transform;

            GameObject hand = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hand.name = "Hand";
            // The collider is removed so the hand has no physics presence. Destroy is deferred and
            // is not allowed outside play mode, so DestroyImmediate covers the editor case.
            Collider col = hand.GetComponent<Collider>();
            if (col != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(col);
                }
                else
                {
                    DestroyImmediate(col);
                }
            }
            hand.transform.SetParent(pivot.transform, false);
            float tail = HandTailShare * length;
            // The cube is centred at half of (length − tail) and is length + tail tall, so it
            // spans from −tail to +length along the pivot's local Y axis. With length 0.9 and tail
            // 0.135, the centre is at 0.3825, the height is 1.035, and the cube spans −0.135 to
            // 0.9.
            hand.transform.localPosition = new Vector3(0f, 0.5f * (length - tail), 0f);
            hand.transform.localRotation = Quaternion.identity;
            hand.transform.localScale = new Vector3(HandWidthShare * length, length + tail, HandThickness);

            MeshRenderer r = hand.GetComponent<MeshRenderer>();
            if (r != null)
            {
                GameRunner runner = GameRunner.Instance;
                // The unlit material is applied only when the runner supplies one. The colour goes
                // through a property block, so the shared material itself is left unchanged.
                // Shadows are switched off either way.
                if (runner != null && runner.UnlitMaterial != null)
                {
                    r.sharedMaterial = runner.UnlitMaterial;
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    block.SetColor("_BaseColor", HandColor);
                    r.SetPropertyBlock(block);
                }
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
        }

        public void Refresh(IReadOnlyList<CombatantState> combatants, float elapsed, float timeLimit, bool ended)
        {
            if (Population != null)
            {
                // Clamping to 99 keeps the index inside _populationLines, and LiveCount is never
                // negative.
                int live = Mathf.Min(LiveCount(combatants), MaxPopulation);
                if (live != _shownPopulation)
                {
                    _shownPopulation = live;
                    string line = _populationLines[live];
                    Population.Front.text = line;
                    Population.Back.text = line;
                }
            }
            if (HandPivot != null)
            {
                float angle = HandAngleDeg(elapsed, timeLimit, ended);
                // This is an exact float comparison: while the clock counts down the angle changes
                // almost every frame, and when it stops the angle stays at 0 and the rotation is
                // not rewritten.
                if (angle != _shownAngle)
                {
                    _shownAngle = angle;
                    HandPivot.rotation = HandRotation(_handYaw, angle);
                }
            }
        }

        public static int LiveCount(IReadOnlyList<CombatantState> combatants)
        {
            if (combatants == null)
            {
                return 0;
            }
            int live = 0;
            for (int i = 0; i < combatants.Count; i++)
            {
                CombatantState c = combatants[i];
                // Only non-null combatants that are both Alive and Present are counted.
                if (c != null && c.Alive && c.Present)
                {
                    live++;
                }
            }
            return live;
        }

        // Minutes left read as minutes to midnight: 6 degrees each, 0 at the finish
        // and whenever the clock is not counting down.
        public static float HandAngleDeg(float elapsed, float timeLimit, bool ended)
        {
            // Writing !(timeLimit > 0f) also rejects a NaN limit.
            if (ended || !(timeLimit > 0f))
            {
                return 0f;
            }
            float minutesLeft = (timeLimit - elapsed) / 60f;
            if (!(minutesLeft > 0f) || minutesLeft >= 60f)
            {
                return 0f;
            }
            // For example, a 600 s limit with 150 s elapsed leaves 7.5 minutes, and 360 − 45 gives
            // 315°. When minutesLeft is so small that the product rounds to 360, the check below
            // returns 0 instead.
            float angle = 360f - 6f * minutesLeft;
            return angle >= 360f ? 0f : angle;
        }

        public static Quaternion HandRotation(float faceYawDeg, float angleDeg)
        {
            // The face yaw is applied first, then the clock angle about the face's local Z axis,
            // so the hand turns in the board's plane.
            return SimConv.Yaw(faceYawDeg) * Quaternion.AngleAxis(angleDeg, Vector3.forward);
        }

        private int _shownPopulation = -1;
        private float _shownAngle = float.NaN;

        /// <summary>
        /// This order drives both HasAnyMarker and the missing-marker warnings.
        /// </summary>
        public static readonly string[] Markers = { WelcomeMarker, PopulationMarker, ClockHandMarker };
        public static readonly Vector2 WelcomeSignMetres = new Vector2(3f, 0.5f);
        public static readonly Vector2 PopulationSignMetres = new Vector2(2.2f, 0.4f);
        public static readonly Color LetteringColor = new Color(0.96f, 0.92f, 0.8f, 1f);
        public static readonly Color SignPlaqueColor = new Color(0.42f, 0.1f, 0.11f, 1f);
        public static readonly Color HandColor = new Color(0.07f, 0.07f, 0.08f, 1f);
    }
}
