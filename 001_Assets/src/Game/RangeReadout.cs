/*
 * Runs the firing-range readout: a world-space text board per lane and per moving track, and a HUD
 * panel with accuracy, last kill and damage totals. Start builds the boards, then subscribes to
 * the runner's tick. Each tick feeds the sim events into a RangeReadoutBook, records hits on
 * dummies onto their boards, and redraws a board only when its drawn state changed. Update runs
 * each frame: it shows the cap over the lane the local player stands in, builds the HUD panel the
 * first time it is wanted, and rebuilds the panel text only after a tick or a visibility change
 * has marked it dirty. Board font sizes are fitted once at build time and then held fixed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using SolrivioSim = Solrivio.Sim.Sim;

namespace Solrivio.Game
{
    public sealed class RangeReadout : MonoBehaviour
    {
        /// <summary>
        /// HUD panel rectangle in pixels, measured from the top-left corner because BuildPanel
        /// anchors at (0,1) and offsets by -PanelY; the font bounds limit the panel text's
        /// auto-sizing.
        /// </summary>
        public const float PanelX = 40f, PanelY = 291f, PanelWidth = 420f, PanelHeight = 200f;
        const float PanelPadding = 12f, PanelFontMax = 18f, PanelFontMin = 11f;
        public const float DefaultKilledHoldSeconds = 2f;
        /// <summary>
        /// Subtracted from the board size in TextRect to get the text area.
        /// </summary>
        public const float BoardMarginX = 0.12f, BoardMarginY = 0.12f;
        /// <summary>
        /// Fraction of the layout's cap height that becomes the smallest font size auto-sizing may
        /// choose while fitting a board.
        /// </summary>
        public const float BoardCapFloor = 0.78f;
        public const string WidestDistanceLine = "88 M";
        public const string MovingBoardA = "moving.board.a";
        public const string MovingBoardB = "moving.board.b";

        GameRunner _runner;
        RangeDummies _dummies;
        Solrivio.Sim.RangeReadoutBook _book;
        Func<int, bool> _isDummy;
        Func<int, float> _healthOf;
        bool _subscribed;
        /// <summary>
        /// Indexed by lane 0..5; an entry stays null when the map has no board marker for that
        /// lane.
        /// </summary>
        readonly ReadoutBoard[] _laneBoards = new ReadoutBoard[6];
        /// <summary>
        /// Index 0 is the track with marker MovingBoardA, index 1 the track with MovingBoardB.
        /// </summary>
        readonly ReadoutBoard[] _trackBoards = new ReadoutBoard[2];
        Transform _boardParent;
        /// <summary>
        /// Both start at -1 so the first tick only records the weapon and kit; later changes reset
        /// the readout.
        /// </summary>
        int _heldWeapon = -1, _heldKit = -1;
        /// <summary>
        /// int.MinValue differs from every StallLane result, including -1, so the first Update
        /// always applies ShowOwnBoard.
        /// </summary>
        int _ownLane = int.MinValue;
        /// <summary>
        /// Longest lane distance among the built boards; PanelText passes it to RangeNote.
        /// </summary>
        float _farthestLane;
        bool _warnedOverOne;

        /// <summary>
        /// Static, so every board and instance shares one hold time for the KILLED text.
        /// </summary>
        [Header("Readout")] public static float KilledHoldSeconds = DefaultKilledHoldSeconds;
        /// <summary>
        /// Returns 0 for a null font or a font with no usable point size.
        /// </summary>
        public static float CapHeight(TMP_FontAsset font, float fontSize)
            => fontSize * CapPerFontSize(font);
        /// <summary>
        /// Inverse of CapHeight; returns 0 when the factor is unknown, and BuildBoard then falls
        /// back to 0.05.
        /// </summary>
        public static float FontSizeForCap(TMP_FontAsset font, float capHeight)
        {
            float k = CapPerFontSize(font);
            return k > 0f ? capHeight / k : 0f;
        }
        /// <summary>
        /// The cap height as a share of the em is capLine / pointSize, or 0.70 when capLine is
        /// missing, then scaled by faceInfo.scale and 0.1. Example: capLine 70, pointSize 100,
        /// scale 1 gives 0.07, so a font size of 10 yields a cap height of 0.7.
        /// </summary>
        static float CapPerFontSize(TMP_FontAsset font)
        {
            if (font == null) return 0f;
            var fi = font.faceInfo;
            if (fi.pointSize <= 0f) return 0f;
            float capOverEm = fi.capLine > 0f ? fi.capLine / fi.pointSize : 0.70f;
            return 0.1f * fi.scale * capOverEm;
        }
        public static RangeReadout Instance { get; private set; }
        /// <summary>
        /// Lane 3 gives "lane.board.3".
        /// </summary>
        public static string LaneBoardMarker(int lane) => "lane.board." + lane;

        /// <summary>
        /// True for any lane or moving board marker name, matched by ordinal prefix; false for null
        /// or empty.
        /// </summary>
        public static bool DrawsMarker(string markerName)
        {
            if (string.IsNullOrEmpty(markerName)) return false;
            return markerName.StartsWith("lane.board.", StringComparison.Ordinal)
                || markerName.StartsWith("moving.board.", StringComparison.Ordinal);
        }

        public Solrivio.Sim.RangeReadoutBook Book => _book;
        public IReadOnlyList<ReadoutBoard> LaneBoards => _laneBoards;
        public IReadOnlyList<ReadoutBoard> TrackBoards => _trackBoards;
        public bool PanelShown => _panelOn;
        /// <summary>
        /// Disables the component unless the runner is in range mode with a sim and config. The
        /// book and lookups are created before BuildBoards and before the tick subscription, so the
        /// first OnTick finds them ready.
        /// </summary>
        void Start()
        {
            var r = GameRunner.Instance;
            if (r == null || !r.IsRange || r.Sim == null || r.Config == null) { enabled = false; return; }
            _runner = r; Instance = this;
            _dummies = r.GetComponent<RangeDummies>();
            // Starts with shooter -1; OnTick sets ShooterId to the local player on every tick.
            _book = new Solrivio.Sim.RangeReadoutBook(-1, r.Config.MaxHealth);
            _isDummy = id => _dummies != null && _dummies.IsDummy(id);
            // Health is 0 for ids outside the combatant list.
            _healthOf = id => id >= 0 && id < _runner.Sim.Combatants.Count ? _runner.Sim.Combatants[id].Health : 0f;
            BuildBoards(r.Layout, r.Config);
            r.OnTick += OnTick;
            _subscribed = true;
        }
        void OnDestroy()
        {
            // Unsubscribes only if Start subscribed, and clears Instance only when it still points
            // at this object.
            if (_subscribed && _runner != null) _runner.OnTick -= OnTick;
            _subscribed = false; if (Instance == this) Instance = null;
        }
        /// <summary>
        /// Clears the book and every board, and marks the panel for a rebuild.
        /// </summary>
        public void ResetReadout()
        {
            _book?.Reset(); ResetBoards(_laneBoards); ResetBoards(_trackBoards);
            _panelDirty = true;
        }
        /// <summary>
        /// Line1 goes back to the marker text because moving boards overwrite it with a hit
        /// distance; clearing DrawnValid makes the next UpdateBoards redraw every board.
        /// </summary>
        static void ResetBoards(ReadoutBoard[] boards)
        {
            for (int i = 0; i < boards.Length; i++)
            {
                var b = boards[i];
                if (b == null) continue;
                b.HasHit = false; b.KilledUntil = -1f; b.KillLine = null; b.Line1 = b.StaticLine1; b.DrawnValid = false;
            }
        }

        /// <summary>
        /// Lane distance is the flat distance from the fire marker to the target marker, using
        /// RangeLayout defaults when a marker is missing. A track's distance is measured from the
        /// moving fire position to the middle of the track. Board size follows the target's Z.
        /// </summary>
        void BuildBoards(Solrivio.Sim.MapLayout map, Solrivio.Sim.GameConfig cfg)
        {
            if (map == null) return;
            _boardParent = new GameObject("Range Readout Boards").transform;
            _boardParent.SetParent(transform, false);
            var lines = FitLines(cfg);
            for (int lane = 0; lane < 6; lane++)
            {
                if (!RangeMarkers.TryGet(map, LaneBoardMarker(lane), out var m)) continue;
                Solrivio.Sim.Marker fm, tm;
                var fire = RangeMarkers.TryGet(map, "lane.fire." + lane, out fm) ? fm.Position : Solrivio.Sim.RangeLayout.LaneFiringPositions()[lane];
                var targ = RangeMarkers.TryGet(map, "lane.target." + lane, out tm) ? tm.Position : Solrivio.Sim.RangeLayout.LaneTargetPositions()[lane];
                _laneBoards[lane] = BuildBoard(_boardParent, m, targ.Z, Flat(fire, targ), lines);
                _farthestLane = Mathf.Max(_farthestLane, _laneBoards[lane].Distance);
                BuildOwnCue(_laneBoards[lane], targ.Z, _runner != null ? _runner.UnlitMaterial : null);
                BuildBoardPlate(_laneBoards[lane], targ.Z, _runner != null ? _runner.UnlitMaterial : null);
            }
            // Lane -1 matches no index, so all own-lane cues start hidden.
            ShowOwnBoard(_laneBoards, -1);
            var movingFire = Solrivio.Sim.RangeLayout.MovingFiringPosition;
            if (RangeMarkers.TryGet(map, "moving.fire", out var fireMarker)) movingFire = fireMarker.Position;
            for (int tr = 0; tr < 2; tr++)
            {
                if (!RangeMarkers.TryGet(map, tr == 0 ? MovingBoardA : MovingBoardB, out var bm)) continue;
                // Gives the track's X extent and its Z; the board measures to the midpoint of that
                // extent.
                RangeDummies.TrackEnds(map, tr, out float lo, out float hi, out float z);
                var mid = new System.Numerics.Vector3((lo + hi) * 0.5f, 0f, z);
                _trackBoards[tr] = BuildBoard(_boardParent, bm, z, Flat(movingFire, mid), lines);
                BuildBoardPlate(_trackBoards[tr], z, _runner != null ? _runner.UnlitMaterial : null);
            }
        }
        /// <summary>
        /// Horizontal distance that ignores height: (0,0,0) to (3,5,-4) gives 5.
        /// </summary>
        static float Flat(System.Numerics.Vector3 a, System.Numerics.Vector3 b)
        { float dx = a.X - b.X, dz = a.Z - b.Z; return Mathf.Sqrt(dx * dx + dz * dz); }

        /// <summary>
        /// A 1.0 by 0.5 board gives a 0.88 by 0.38 text area.
        /// </summary>
        public static Vector2 TextRect(float sizeDistance)
        {
            var s = Solrivio.Sim.RangeLayout.ReadoutBoardSize(sizeDistance);
            return new Vector2(s.X - BoardMarginX, s.Y - BoardMarginY);
        }
        /// <summary>
        /// Horizontal squash applied to board text; values outside (0.05, 1] fall back to 1, so no
        /// squash.
        /// </summary>
        public static float GlyphWidth(float sizeDistance)
        {
            float w = Solrivio.Sim.RangeLayout.ReadoutGlyphWidth(sizeDistance);
            return w > 0.05f && w <= 1f ? w : 1f;
        }

        /// <summary>
        /// Creates a world-space TextMeshPro at the marker and fixes one font size that fits every
        /// line the board can show. Auto-sizing runs on each candidate second line and on each
        /// KILLED text, and the smallest result is kept. The size is then locked, so the text keeps
        /// one size as its content changes.
        /// </summary>
        public static ReadoutBoard BuildBoard(Transform parent, Solrivio.Sim.Marker marker, float sizeDistance,
            float laneDistance, IList<string> line2Candidates)
        {
            var go = new GameObject(marker.Name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.transform.position = RangeMarkers.Unity(in marker);
            go.transform.rotation = RangeStations.SignRotation(marker.YawDeg);
            var tmp = go.AddComponent<TextMeshPro>();
            if (TMP_Settings.defaultFontAsset != null) tmp.font = TMP_Settings.defaultFontAsset;
            tmp.fontSharedMaterial = RangeStations.BackCulledFaceMaterial(tmp.fontSharedMaterial);
            tmp.color = UiTheme.Text; tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.NoWrap; tmp.overflowMode = TextOverflowModes.Truncate;
            tmp.richText = true;
            var rect = TextRect(sizeDistance);
            float gw = GlyphWidth(sizeDistance);
            // X scale is the glyph width and the rect width is divided by it, so the world width
            // still matches the text rect. Example: gw 0.8 with width 0.88 gives sizeDelta 1.1,
            // which is 0.88 in the world.
            go.transform.localScale = new Vector3(gw, 1f, 1f);
            ((RectTransform)go.transform).sizeDelta = new Vector2(rect.x / gw, rect.y);
            string line1 = string.IsNullOrEmpty(marker.Text) ? "" : marker.Text;
            string fitline1 = line1.Length >= WidestDistanceLine.Length ? line1 : WidestDistanceLine;
            tmp.enableAutoSizing = true;
            float capFloor = FontSizeForCap(tmp.font,
                BoardCapFloor * Solrivio.Sim.RangeLayout.ReadoutCapHeight(sizeDistance));
            // Auto-sizing may not go below the cap floor; 0.05 applies when the font gives no
            // factor.
            tmp.fontSizeMin = capFloor > 0f ? capFloor : 0.05f;
            tmp.fontSizeMax = 24f;
            float fit = float.PositiveInfinity;
            int n = line2Candidates?.Count ?? 0;
            // Runs n+1 times; the extra pass, i == n, fits TOO FAR.
            for (int i = 0; i <= n; i++)
            {
                tmp.text = BoardText(fitline1, i < n ? line2Candidates[i] : TooFarWord, head: false);
                tmp.ForceMeshUpdate();
                if (tmp.fontSize < fit) fit = tmp.fontSize;
            }
            for (int i = 0; i < KillFitLines.Length; i++)
            {
                tmp.text = BoardText(KilledWord, KillFitLines[i], head: false);
                tmp.ForceMeshUpdate();
                if (tmp.fontSize < fit) fit = tmp.fontSize;
            }
            tmp.enableAutoSizing = false;
            tmp.fontSize = fit;
            var mr = go.GetComponent<MeshRenderer>();
            if (mr != null) { mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false; }
            var board = new ReadoutBoard { Marker = marker.Name, Text = tmp, Rect = rect, Distance = laneDistance,
                StaticLine1 = line1, Line1 = line1 };
            // Starts with the marker text and a blank second line, which BoardText turns into a
            // space.
            Apply(board, BoardText(line1, "", head: false));
            return board;
        }
        public const float OwnCueMargin = 0.01f;
        /// <summary>
        /// The cap sits above the board's top edge by this gap, and its centre sits half the cap
        /// height above that.
        /// </summary>
        public const float OwnCueCapGap = 0.02f;
        public const float OwnCueCapHeight = 0.12f;
        public const float OwnCueBoardDepth = 0.18f;
        public const float OwnCueTextOffset = 0.02f;
        public static Color OwnCueColor => Palette.Get(31);

        /// <summary>
        /// Returns -1 when feet are outside Z in [-3.5, 0]. The half pitch is half the gap between
        /// the first two lane centres, or 0.6 with a single lane. Lane i covers [centre-pitch,
        /// centre+pitch), the lower edge included. Example: centres -1.2, 0, 1.2 give a pitch of
        /// 0.6, so X 0.5 is lane 1 and X 0.6 is lane 2.
        /// </summary>
        public static int StallLane(System.Numerics.Vector3 feet)
        {
            if (feet.Z < -3.5f || feet.Z > 0f) return -1;
            var centres = Solrivio.Sim.RangeLayout.LaneCentreX;
            if (centres == null || centres.Length == 0) return -1;
            float pitch = centres.Length > 1 ? 0.5f * Mathf.Abs(centres[1] - centres[0]) : 0.6f;

            for (int i = 0; i < centres.Length; i++)
                if (feet.X >= centres[i] - pitch && feet.X < centres[i] + pitch) return i;
            return -1;
        }

        /// <summary>
        /// Adds a coloured cube above the board, parented to the text so it moves with it. The
        /// collider is removed with Destroy in play mode and DestroyImmediate in the editor. X
        /// scale is divided by the glyph width to cancel the parent's squash. The cube starts
        /// inactive, and ShowOwnBoard switches it.
        /// </summary>
        public static Transform BuildOwnCue(ReadoutBoard b, float sizeDistance, Material unlit)
        {
            if (b == null || b.Text == null) return null;
            var size = Solrivio.Sim.RangeLayout.ReadoutBoardSize(sizeDistance);
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Your Board Cap";
            var col = go.GetComponent<Collider>();
            if (col != null)
            {
                if (Application.isPlaying) Destroy(col);
                else DestroyImmediate(col);
            }
            go.transform.SetParent(b.Text.transform, false);
            go.transform.localPosition = new Vector3(0f, 0.5f * size.Y + OwnCueCapGap + 0.5f * OwnCueCapHeight,
                0.11f);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = new Vector3((size.X + 0.02f) / GlyphWidth(sizeDistance),
                0.14f, 0.2f);
            var mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                if (unlit != null) mr.sharedMaterial = unlit;
                // A property block sets the colour per renderer without creating a material
                // instance.
                var block = new MaterialPropertyBlock();
                block.SetColor("_BaseColor", OwnCueColor);
                mr.SetPropertyBlock(block);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            go.SetActive(false);
            b.OwnCue = go.transform;
            return go.transform;
        }

        /// <summary>
        /// Plate sizes as shares of the board height: 0.5 gives a top lip of 0.0375, a left lip of
        /// 0.02 and a side depth of 0.045.
        /// </summary>
        public const float PlateLipShare = 0.075f;
        public const float PlateLeftLipShare = 0.040f;
        public const float PlateDepthShare = 0.090f;
        public const float PlateThickness = 0.004f;
        public const float PlateOffFace = 0.0015f;
        public static readonly Color PlateFaceColor = new Color(0.19f, 0.22f, 0.27f, 1f);
        public static readonly Color PlateLipColor = new Color(0.50f, 0.54f, 0.60f, 1f);
        public static readonly Color PlateSideColor = new Color(0.07f, 0.08f, 0.10f, 1f);
        public const string PlateName = "Board Plate";

        /// <summary>
        /// Builds a backing plate from five cubes under a root scaled by 1/gw, so the children work
        /// in unsquashed board units. The face spans z 0.0145 to 0.0185. The lips sit at slightly
        /// lower z than the face. The right and bottom sides are offset by depth and run from z
        /// 0.030 to 0.19.
        /// </summary>
        public static Transform BuildBoardPlate(ReadoutBoard b, float sizeDistance, Material unlit)
        {
            if (b == null || b.Text == null) return null;
            var size = Solrivio.Sim.RangeLayout.ReadoutBoardSize(sizeDistance);
            float W = size.X, H = size.Y;
            float gw = GlyphWidth(sizeDistance);
            var root = new GameObject(PlateName);
            root.transform.SetParent(b.Text.transform, false);
            root.transform.localScale = new Vector3(1f / gw, 1f, 1f);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            float z1 = 0.0185f;
            float z0 = z1 - PlateThickness;
            float lip = PlateLipShare * H, leftLip = PlateLeftLipShare * H, depth = PlateDepthShare * H;
            float x0 = -0.5f * W, x1 = 0.5f * W, y0 = -0.5f * H, y1 = 0.5f * H;
            PlatePart(root.transform, "face",
                new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), unlit, PlateFaceColor);
            PlatePart(root.transform, "lip top",
                new Vector3(x0, y1 - lip, z0 - 0.002f), new Vector3(x1, y1, z0 - 0.0005f), unlit, PlateLipColor);
            PlatePart(root.transform, "lip left",
                new Vector3(x0, y0, z0 - 0.002f), new Vector3(x0 + leftLip, y1 - lip, z0 - 0.0005f), unlit, PlateLipColor);
            float cutAt = 0.030f, zBack = 0.19f;
            PlatePart(root.transform, "side right",
                new Vector3(x1, y0 - depth, cutAt), new Vector3(x1 + depth, y1 - depth, zBack), unlit, PlateSideColor);
            PlatePart(root.transform, "side bottom",
                new Vector3(x0 + depth, y0 - depth, cutAt), new Vector3(x1, y0, zBack), unlit, PlateSideColor);
            return root.transform;
        }
        /// <summary>
        /// Places a cube on the box between two corners given in any order; each axis is at least
        /// 1e-4, so a flat part never gets zero scale.
        /// </summary>
        static void PlatePart(Transform parent, string part, Vector3 a, Vector3 c, Material unlit, Color color)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Board Plate " + part;
            var col = go.GetComponent<Collider>();
            if (col != null)
            {
                if (Application.isPlaying) Destroy(col);
                else DestroyImmediate(col);
            }
            go.transform.SetParent(parent, false);
            var lo = Vector3.Min(a, c); var hi = Vector3.Max(a, c);
            go.transform.localPosition = 0.5f * (lo + hi);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = new Vector3(Mathf.Max(1e-4f, hi.x - lo.x),
                Mathf.Max(1e-4f, hi.y - lo.y), Mathf.Max(1e-4f, hi.z - lo.z));
            var mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                if (unlit != null) mr.sharedMaterial = unlit;
                var block = new MaterialPropertyBlock();
                block.SetColor("_BaseColor", color);
                mr.SetPropertyBlock(block);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
        }

        /// <summary>
        /// Only the cue at index lane stays active, and -1 hides them all; SetActive runs only when
        /// the state changes.
        /// </summary>
        public static void ShowOwnBoard(ReadoutBoard[] laneBoards, int lane)
        {
            if (laneBoards == null) return;
            for (int i = 0; i < laneBoards.Length; i++)
            {
                var b = laneBoards[i];
                if (b == null || b.OwnCue == null) continue;
                bool on = i == lane;
                if (b.OwnCue.gameObject.activeSelf != on) b.OwnCue.gameObject.SetActive(on);
            }
        }

        /// <summary>
        /// Identical text is skipped, so TextMeshPro does not regenerate an unchanged board.
        /// </summary>
        static void Apply(ReadoutBoard b, string text)
        {
            if (b == null || b.Text == null) return;
            if (string.Equals(b.Shown, text, StringComparison.Ordinal)) return;
            b.Shown = text; b.Text.text = text;
        }
        /// <summary>
        /// An empty second line becomes a space, so the text always has two lines; head wraps it in
        /// the accent colour.
        /// </summary>
        public static string BoardText(string line1, string line2, bool head)
        {
            string l2 = string.IsNullOrEmpty(line2) ? " " : line2;
            if (head) l2 = "<color=#" + ColorUtility.ToHtmlStringRGB(UiTheme.Accent) + ">" + l2 + "</color>";
            return line1 + "\n" + l2;
        }

        /// <summary>
        /// Any part not listed, Leg included, reads "LEG".
        /// </summary>
        public static string BoardPart(Solrivio.Sim.BodyPart part) => part switch
        {
            Solrivio.Sim.BodyPart.Head => "HEAD", Solrivio.Sim.BodyPart.UpperTorso => "CHEST", Solrivio.Sim.BodyPart.LowerTorso => "BELLY",
            Solrivio.Sim.BodyPart.Arm => "ARM", _ => "LEG",
        };
        /// <summary>
        /// 27.6 damage to the upper torso gives "28 CHEST".
        /// </summary>
        public static string BoardHitLine(float damage, Solrivio.Sim.BodyPart part)
            => Mathf.RoundToInt(damage).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + BoardPart(part);
        /// <summary>
        /// PARTIAL for an unclean kill, ONE SHOT when at most one pull hit, otherwise the kill
        /// time.
        /// </summary>
        public static string BoardKillLine(Solrivio.Sim.RangeKill kill)
        {
            if (!kill.Clean) return PartialWord;
            if (kill.PullsThatHit <= 1) return "ONE SHOT";
            return KillTimeText(kill.Seconds);
        }
        /// <summary>
        /// Negative times clamp to 0, and fewer decimals are shown as the value grows: 3.456 gives
        /// "3.46 S", 12.34 gives "12.3 S", 123.4 gives "123 S". The 9.995 bound sends 9.996 to
        /// "10.0 S" rather than "10.00 S".
        /// </summary>
        public static string KillTimeText(float seconds)
        {
            float s = seconds > 0f ? seconds : 0f;
            string fmt = s < 9.995f ? "F2" : s < 99.95f ? "F1" : "F0";
            return s.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture) + " S";
        }
        public static string BoardKillText(string killLine) => BoardText(KilledWord, killLine, head: false);
        /// <summary>
        /// A kill holds the KILLED text until now + KilledHoldSeconds; a later non-kill hit clears
        /// the hold at once.
        /// </summary>
        public static void NoteBoardHit(ReadoutBoard b, float damage, Solrivio.Sim.BodyPart part, bool killed, string killLine, float now)
        {
            if (b == null) return;
            b.HasHit = true; b.HitDamage = damage; b.HitPart = part;
            if (killed) { b.KilledUntil = now + KilledHoldSeconds; b.KillLine = killLine ?? ""; }
            else b.KilledUntil = -1f;
        }
        public static string BoardLine2(bool killedShowing, bool tooFar, bool hasHit, float damage, Solrivio.Sim.BodyPart part)
            => BoardLine2(killedShowing, tooFar, hasHit, damage, part, "");
        /// <summary>
        /// Priority order: KILLED, then TOO FAR, then the last hit, then restLine; a null restLine
        /// becomes empty.
        /// </summary>
        public static string BoardLine2(bool killedShowing, bool tooFar, bool hasHit, float damage, Solrivio.Sim.BodyPart part, string restLine)
        {
            if (killedShowing) return KilledWord;
            if (tooFar) return TooFarWord;
            if (hasHit) return BoardHitLine(damage, part);
            return restLine ?? "";
        }
        /// <summary>
        /// Paper figures for an upper-torso hit at the board's distance; empty for melee or when
        /// the weapon or config is missing.
        /// </summary>
        public static string RestLine(Solrivio.Sim.WeaponDef held, Solrivio.Sim.GameConfig cfg, float distance)
        {
            if (held == null || cfg == null || held.Mode == Solrivio.Sim.FireMode.Melee) return "";
            return RestLine(Solrivio.Sim.RangeScore.Paper(held, cfg, distance, Solrivio.Sim.BodyPart.UpperTorso));
        }
        /// <summary>
        /// Counts pulls when BestCase, otherwise hits, and is blank outside 1..99. Examples: 4 hits
        /// gives "4 TO KILL", 12 hits gives "12 HITS", 3 best-case pulls gives "3 PULLS".
        /// </summary>
        public static string RestLine(Solrivio.Sim.RangePaper p)
        {
            if (p.OutOfRange) return "";
            int n = p.BestCase ? p.Pulls : p.Hits;
            if (n <= 0 || n > 99) return "";
            if (n == 1) return "ONE SHOT";
            string num = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (p.BestCase) return num + " PULLS";
            if (n > MaxToKillCount) return num + " HITS";
            return num + ToKillWords;
        }
        public const string KilledWord = "KILLED", TooFarWord = "TOO FAR", PartialWord = "PARTIAL";
        public const string ToKillWords = " TO KILL";
        /// <summary>
        /// Sample texts used only in BuildBoard's font fit, one for each shape a kill line or rest
        /// line can take.
        /// </summary>
        public static readonly string[] KillFitLines = { "9.99 S", "88.8 S", "ONE SHOT", PartialWord };
        public static readonly string[] RestFitLines = { "ONE SHOT", "8" + ToKillWords, "88 HITS", "88 PULLS" };
        /// <summary>
        /// Hit counts above this read "N HITS" in place of "N TO KILL".
        /// </summary>
        public const int MaxToKillCount = 9;

        /// <summary>
        /// Integer summary of what RestLine shows, used for change detection; the 1000 offset
        /// separates best-case pulls from a hit count of the same size. Out of range gives 0, the
        /// same as no weapon.
        /// </summary>
        static int RestKey(Solrivio.Sim.RangePaper p) => p.OutOfRange ? 0 : (p.BestCase ? 1000 : 0) + (p.BestCase ? p.Pulls : p.Hits);
        /// <summary>
        /// Longest of TOO FAR, KILLED and every hit line; on a tie the earlier line is kept.
        /// </summary>
        public static string LongestLine2(Solrivio.Sim.GameConfig cfg)
        {
            string best = TooFarWord.Length >= KilledWord.Length ? TooFarWord : KilledWord;
            foreach (var l in AllHitLines(cfg)) if (l.Length > best.Length) best = l;
            return best;
        }
        /// <summary>
        /// Tries KILLED, TOO FAR, the hit lines no more than one character shorter than the
        /// longest, and the rest samples, without duplicates. With a longest line of 9 characters,
        /// hit lines of 8 or 9 characters are tried.
        /// </summary>
        public static List<string> FitLines(Solrivio.Sim.GameConfig cfg)
        {
            int w = LongestLine2(cfg).Length;
            var list = new List<string> { KilledWord, TooFarWord };
            foreach (var l in AllHitLines(cfg)) if (l.Length >= w - 1 && !list.Contains(l)) list.Add(l);
            foreach (var l in RestFitLines) if (!list.Contains(l)) list.Add(l);
            return list;
        }
        /// <summary>
        /// For each non-melee weapon, damage per hit at distance 0 for body part codes 0 to 4;
        /// parts with no damage are left out, and equal lines from different weapons can repeat.
        /// </summary>
        public static List<string> AllHitLines(Solrivio.Sim.GameConfig cfg)
        {
            var list = new List<string>();
            if (cfg == null || cfg.Weapons == null) return list;
            for (int w = 0; w < cfg.Weapons.Length; w++)
            {
                var def = cfg.Weapons[w];
                if (def == null || def.Mode == Solrivio.Sim.FireMode.Melee) continue;
                for (int pcode = 0; pcode < 5; pcode++)
                {
                    float d = Solrivio.Sim.RangeScore.DamagePerHit(def, cfg, 0f, (Solrivio.Sim.BodyPart)pcode);
                    if (d > 0f) list.Add(BoardHitLine(d, (Solrivio.Sim.BodyPart)pcode));
                }
            }
            return list;
        }
        /// <summary>
        /// Books the tick's events first, then reports each dummy's current health to the book.
        /// </summary>
        public static void BookTick(Solrivio.Sim.RangeReadoutBook book, IReadOnlyList<Solrivio.Sim.SimEvent> events,
            float time, System.Numerics.Vector3 shooterEye, Func<int, bool> isDummy, IReadOnlyList<int> dummyIds,
            Func<int, float> healthOf, int kit = -1)
        {
            if (book == null) return;
            book.Book(events, time, shooterEye, isDummy, kit);
            if (dummyIds == null || healthOf == null) return;
            for (int i = 0; i < dummyIds.Count; i++) book.Observe(dummyIds[i], healthOf(dummyIds[i]));
        }
        /// <summary>
        /// Origin of the shooter's first ShotFired this tick, or the fallback when there is none.
        /// </summary>
        public static System.Numerics.Vector3 ShotEye(IReadOnlyList<Solrivio.Sim.SimEvent> events, int shooterId,
            System.Numerics.Vector3 fallback)
        {
            if (events == null) return fallback;
            for (int i = 0; i < events.Count; i++)
                if (events[i].Kind == Solrivio.Sim.SimEventKind.ShotFired && events[i].Actor == shooterId) return events[i].Origin;
            return fallback;
        }
        /// <summary>
        /// Set by ticks and by visibility changes, and cleared in Update once the panel text is
        /// rebuilt.
        /// </summary>
        bool _panelDirty = true;
        /// <summary>
        /// Does nothing during killcam replay. A weapon change resets the readout only when a
        /// weapon was already held; a kit change always resets it. BookTick runs before the hit
        /// loop, so NoteHit can read this tick's kill from the book.
        /// </summary>
        void OnTick(SolrivioSim sim)
        {
            if (KillcamDirector.IsReplaying) return;
            var me = _runner.LocalPlayer;
            if (me == null || _book == null) return;
            var cfg = sim.Config;
            _book.ShooterId = me.Id;
            int held = me.Loadout[me.CurrentSlot];
            // _heldKit is updated here before BookTick passes it to the book.
            if (held != _heldWeapon) { if (_heldWeapon >= 0) ResetReadout(); _heldWeapon = held; _heldKit = me.Attach[me.CurrentSlot]; _panelDirty = true; }
            else if (me.Attach[me.CurrentSlot] != _heldKit) { _heldKit = me.Attach[me.CurrentSlot]; ResetReadout(); }
            var events = sim.Events.Items;
            var shotEye = ShotEye(events, me.Id, me.EyePosition(cfg));
            BookTick(_book, events, sim.Time, shotEye, _isDummy,
                _dummies != null ? _dummies.DummyIds : null, _healthOf, _heldKit);
            RangeDamageNumbers.Report(events, me.Id, sim.Tick);
            // Only events by the local player mark the panel dirty or reach the boards.
            for (int i = 0; i < events.Count; i++)
            {
                var e = events[i];
                if (e.Actor != me.Id) continue;
                if (e.Kind == Solrivio.Sim.SimEventKind.ShotFired) _panelDirty = true;
                else if (e.Kind == Solrivio.Sim.SimEventKind.Hit) { _panelDirty = true; NoteHit(e, sim.Time, shotEye); }
            }
            var def = HeldDef(cfg, me);
            UpdateBoards(_laneBoards, def, cfg, sim.Time);
            UpdateBoards(_trackBoards, def, cfg, sim.Time);
            // Logged once per component, even if the ratio stays above 1.
            if (_book.Accuracy.ByPellets > 1f && !_warnedOverOne)
            {
                _warnedOverOne = true;
                Debug.LogWarning("[Solrivio] Range readout: accuracy by pellets is over 100 % (" + _book.Accuracy.PelletsHit
                    + " hits, " + _book.Accuracy.PelletsFired + " fired). Hits were booked without shots.");
            }
        }
        void NoteHit(Solrivio.Sim.SimEvent e, float now, System.Numerics.Vector3 eye)
        {
            if (_dummies == null) return;
            if (e.Slot == -2 || e.Slot == -3) return;
            // Bounds check before casting the index to a weapon id.
            if (e.Weapon >= 0 && e.Weapon < 11
                && Solrivio.Sim.WeaponDefs.KindOf((Solrivio.Sim.WeaponId)e.Weapon) == Solrivio.Sim.WeaponKind.Knife) return;
            if (e.Protected || (e.Damage <= 0f && !e.Killed)) return;
            if (!_dummies.TryGetRole(e.Target, out var role, out var idx) || idx < 0) return;
            ReadoutBoard b = null;
            if (role == RangeDummyRole.Lane && idx < _laneBoards.Length) b = _laneBoards[idx];
            else if (role == RangeDummyRole.Moving && idx < _trackBoards.Length) b = _trackBoards[idx];
            if (b == null) return;
            string killLine = null;
            if (e.Killed && _book != null)
            {
                var log = _book.LogFor(e.Target);
                if (log.HasKill) killLine = BoardKillLine(log.LastKill);
            }
            NoteBoardHit(b, e.Damage, e.Part, e.Killed, killLine, now);
            if (role == RangeDummyRole.Moving)
                b.Line1 = Mathf.RoundToInt(Solrivio.Sim.RangeScore.HitDistance(eye, e.Point))
                             .ToString(System.Globalization.CultureInfo.InvariantCulture) + " M";
        }

        /// <summary>
        /// Works out each board's current state, then compares it with the Drawn snapshot and
        /// rebuilds text only on a difference. KILLED is derived from the time, so it clears on the
        /// first tick after the hold ends. Line1 and KillLine are compared by reference, so a new
        /// string counts as a change even when its text is equal; Apply then skips the identical
        /// text.
        /// </summary>
        public static void UpdateBoards(ReadoutBoard[] boards, Solrivio.Sim.WeaponDef held, Solrivio.Sim.GameConfig cfg, float now)
        {
            for (int i = 0; i < boards.Length; i++)
            {
                var b = boards[i]; if (b == null) continue;
                bool hasWeapon = held != null && held.Mode != Solrivio.Sim.FireMode.Melee;
                var paper = hasWeapon ? Solrivio.Sim.RangeScore.Paper(held, cfg, b.Distance, Solrivio.Sim.BodyPart.UpperTorso) : default;
                b.TooFar = hasWeapon && paper.OutOfRange;
                int rest = hasWeapon ? RestKey(paper) : 0;
                bool killed = b.KilledUntil >= 0 && now <= b.KilledUntil;
                int dInt = Mathf.RoundToInt(b.HitDamage);
                if (!b.DrawnValid || b.DrawnKilled != killed || b.DrawnTooFar != b.TooFar || b.DrawnHasHit != b.HasHit
                    || b.DrawnDamage != dInt || b.DrawnPart != b.HitPart || !ReferenceEquals(b.DrawnLine1, b.Line1)
                    || b.DrawnRest != rest || !ReferenceEquals(b.DrawnKillLine, b.KillLine))
                {
                    b.DrawnValid = true;
                    b.DrawnKilled = killed; b.DrawnTooFar = b.TooFar; b.DrawnHasHit = b.HasHit; b.DrawnDamage = dInt; b.DrawnPart = b.HitPart;
                    b.DrawnLine1 = b.Line1; b.DrawnRest = rest; b.DrawnKillLine = b.KillLine;
                    if (killed) Apply(b, BoardKillText(b.KillLine));
                    else
                    {
                        string line2 = BoardLine2(false, b.TooFar, b.HasHit, b.HitDamage, b.HitPart, hasWeapon ? RestLine(paper) : "");
                        // Only a head hit, when not too far, gets the accent colour.
                        bool headline = !b.TooFar && b.HasHit && b.HitPart == Solrivio.Sim.BodyPart.Head;
                        Apply(b, BoardText(b.Line1, line2, headline));
                    }
                }
            }
        }
        /// <summary>
        /// Null for a missing config or player, an index outside the weapon list, or an empty
        /// entry; otherwise the weapon as modified by the slot's attachment.
        /// </summary>
        static Solrivio.Sim.WeaponDef HeldDef(Solrivio.Sim.GameConfig cfg, Solrivio.Sim.CombatantState me)
        {
            if (cfg == null || cfg.Weapons == null || me == null) return null;
            int held = me.Loadout[me.CurrentSlot];
            if (held < 0 || held >= cfg.Weapons.Length) return null;
            return cfg.Weapons[held] != null ? cfg.Effective(held, me.Attach[me.CurrentSlot]) : null;
        }

        public static bool PanelVisible(System.Numerics.Vector3 feet, bool alive, bool unattended)
            => alive && !unattended && Solrivio.Sim.RangeLayout.InReadoutRect(feet);
        public static bool Unattended()
            => VideoSettings.IsUnattendedRun || BenchRunner.PhotoMode || FilmRunner.Filming;
        /// <summary>
        /// Falls back to GameRunner.Instance, so it also works before Start has set _runner.
        /// </summary>
        public bool PanelWanted()
        {
            var r = _runner != null ? _runner : GameRunner.Instance;
            var me = r != null ? r.LocalPlayer : null;
            if (me == null) return false;
            return PanelVisible(me.Position, me.Alive, Unattended());
        }

        /// <summary>
        /// The own-lane cue updates only when the lane changes. The panel is built the first time
        /// it is wanted, and if no HudRoot exists yet, the whole Update returns and tries again
        /// next frame. Text is rebuilt only when dirty and assigned only when it differs.
        /// </summary>
        void Update()
        {
            if (_runner == null) return;
            var me = _runner.LocalPlayer;
            int lane = me != null && me.Alive ? StallLane(me.Position) : -1;
            if (lane != _ownLane)
            {
                _ownLane = lane;
                ShowOwnBoard(_laneBoards, lane);
            }
            bool want = PanelWanted();
            if (want && !_panelBuilt)
            {
                if (HudRoot.Instance == null) return;
                BuildPanel(HudRoot.Instance);
            }
            if (!_panelBuilt) return;
            if (want != _panelOn)
            {
                _panelOn = want;
                _panel.gameObject.SetActive(want);
                if (want) _panelDirty = true;
            }
            if (!want || !_panelDirty) return;
            _panelDirty = false;
            var mine = _runner.LocalPlayer;
            string s = PanelText(HeldDef(_runner.Config, mine), _runner.Config, _book, _farthestLane);
            if (string.Equals(s, _panelShown, StringComparison.Ordinal)) return;
            _panelShown = s;
            _panelText.text = s;
        }

        RectTransform _panel;
        TextMeshProUGUI _panelText;
        bool _panelBuilt, _panelOn;
        string _panelShown;
        /// <summary>
        /// Anchors at the top-left and stretches the text inside a padded plate. Setting on and
        /// dirty lets the same Update pass fill the text at once.
        /// </summary>
        void BuildPanel(HudRoot hud)
        {
            _panelBuilt = true;
            _panel = hud.CreateGroup(hud.SafeLayer(HudLayer.Top), "Range Readout");
            HudRoot.Anchor(_panel, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(PanelX, -PanelY), new Vector2(PanelWidth, PanelHeight));
            var plate = hud.CreateImage(_panel, "Plate", hud.ColorPanel);
            HudRoot.Stretch(plate.rectTransform);
            HudKillFeed.AddPlateEdge(hud, plate.rectTransform);
            _panelText = hud.CreateText(_panel, "Readout", PanelFontMax, TextAlignmentOptions.TopLeft, hud.ColorText, "");
            _panelText.richText = true;
            _panelText.enableAutoSizing = true;
            _panelText.fontSizeMax = PanelFontMax;
            _panelText.fontSizeMin = PanelFontMin;
            _panelText.overflowMode = TextOverflowModes.Truncate;
            var rt = _panelText.rectTransform;
            HudRoot.Stretch(rt);
            rt.offsetMin = new Vector2(PanelPadding, PanelPadding);
            rt.offsetMax = new Vector2(-PanelPadding, -PanelPadding);
            _panelOn = true;
            _panelDirty = true;
        }
        /// <summary>
        /// Lists the weapon name at 120 % size, an optional range note, accuracy, the last kill
        /// lines or a dash, any check warning in the danger colour, and the total damage.
        /// </summary>
        public static string PanelText(Solrivio.Sim.WeaponDef held, Solrivio.Sim.GameConfig cfg,
            Solrivio.Sim.RangeReadoutBook book, float farthestLane)
        {
            var sb = new StringBuilder(256);
            string wname = held != null && !string.IsNullOrEmpty(held.Name) ? held.Name.ToUpperInvariant() : "NO GUN";
            sb.Append("<size=120%>").Append(wname).Append("</size>");
            string note = RangeNote(held, farthestLane);
            if (note != null) sb.Append('\n').Append(note);
            int pellets = held != null && held.Pellets > 1 ? held.Pellets : 1;
            sb.Append('\n').Append(AccuracyLine(book != null ? book.Accuracy : null, pellets));
            if (book == null || !book.HasKill) sb.Append("\nLAST KILL  -");
            else
            {
                var kill = book.LastKill;
                string warning;
                var kl = KillLines(Solrivio.Sim.RangeScore.KillDef(cfg, kill, held), cfg, kill, out warning);
                for (int i = 0; i < kl.Count; i++) sb.Append('\n').Append(kl[i]);
                if (warning != null)
                    sb.Append("\n<color=#").Append(ColorUtility.ToHtmlStringRGB(HudContrast.Lift(UiTheme.Danger)))
                      .Append('>').Append(warning).Append("</color>");
            }
            float damage = book != null ? book.Accuracy.DamageDealt : 0f;
            sb.Append("\nDAMAGE  ").Append(Mathf.RoundToInt(damage).ToString(System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }
        /// <summary>
        /// Returns a note only when the range is below the farthest lane; the negated comparison
        /// also returns null for NaN. Range 40 with a farthest lane of 50 gives "OUT OF RANGE PAST
        /// 40 M".
        /// </summary>
        public static string RangeNote(Solrivio.Sim.WeaponDef held, float farthestLane)
        {
            if (held == null || held.Mode == Solrivio.Sim.FireMode.Melee) return null;
            if (!(held.Range < farthestLane)) return null;
            return "OUT OF RANGE PAST " + held.Range.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " M";
        }
        /// <summary>
        /// A dash until a pull has been fired; multi-pellet weapons show accuracy by pellets and by
        /// pulls, and a ratio of 0.75 reads "75 %".
        /// </summary>
        public static string AccuracyLine(Solrivio.Sim.RangeAccuracy acc, int pellets)
        {
            if (acc == null || acc.PullsFired == 0) return "ACCURACY  -";
            string a = Percent(acc.ByPellets);
            string line = pellets > 1
                ? "ACCURACY  " + a + " PELLETS  " + Percent(acc.ByPulls) + " PULLS"
                : "ACCURACY  " + a;
            if (acc.ByPellets > 1f) line += "  (OVER 100: HITS WITHOUT SHOTS)";
            return line;
        }
        static string Percent(float ratio)
            => Mathf.RoundToInt(ratio * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture) + " %";
        /// <summary>
        /// An unclean kill gives a single PARTIAL line. Otherwise a header with hits, seconds and,
        /// for multi-pellet weapons, pulls is followed by the paper comparison. The mixed case adds
        /// the replay, the mix label and a best-case pull count rounded up: 17 hits with 8 pellets
        /// gives (17+7)/8 = 3 pulls. A warning is set when the check disagrees.
        /// </summary>
        public static List<string> KillLines(Solrivio.Sim.WeaponDef def, Solrivio.Sim.GameConfig cfg,
            Solrivio.Sim.RangeKill kill, out string warning)
        {
            warning = null;
            var lines = new List<string>(4);
            int pellets = def != null && def.Pellets > 1 ? def.Pellets : 1;
            if (!kill.Clean)
            {
                lines.Add("LAST KILL  " + HitsText(kill.Hits) + "  PARTIAL");
                return lines;
            }
            var check = Solrivio.Sim.RangeScore.Check(def, cfg, kill);
            string head = "LAST KILL  " + HitsText(kill.Hits) + "  " + SecondsText(kill.Seconds);
            if (pellets > 1) head += "  " + PullsText(kill.PullsThatHit);
            lines.Add(head);
            if (check.Mixed)
            {
                lines.Add(check.ReplayHits > 0
                    ? "ON PAPER  " + HitsText(check.ReplayHits) + "  " + SecondsText(check.ReplaySeconds)
                    : "ON PAPER  NO KILL");
                lines.Add("MIXED  " + Solrivio.Sim.RangeScore.MixLabel(kill));
                if (pellets > 1 && check.ReplayHits > 0)
                    lines.Add("BEST CASE " + PullsText((check.ReplayHits + pellets - 1) / pellets));
            }
            else if (check.Paper.OutOfRange) lines.Add("ON PAPER  OUT OF RANGE");
            else
            {
                lines.Add("ON PAPER  " + HitsText(check.Paper.Hits) + "  " + SecondsText(check.Paper.Seconds)
                    + "  " + Solrivio.Sim.RangeScore.PartLabel(kill.Part) + " AT "
                    + kill.Distance.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " M");
                if (check.Paper.BestCase) lines.Add("BEST CASE " + PullsText(check.Paper.Pulls));
            }
            if (!check.Agrees)
                warning = "CHECK: MEASURED " + HitsText(kill.Hits) + ", PAPER "
                    + (check.ReplayHits > 0 ? HitsText(check.ReplayHits) : "NO KILL");
            return lines;
        }
        /// <summary>
        /// Singular for exactly 1, plural otherwise, including 0.
        /// </summary>
        static string HitsText(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture) + (n == 1 ? " HIT" : " HITS");
        static string PullsText(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture) + (n == 1 ? " PULL" : " PULLS");
        /// <summary>
        /// Always two decimals, unlike KillTimeText.
        /// </summary>
        static string SecondsText(float s) => s.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " S";
    }

}
