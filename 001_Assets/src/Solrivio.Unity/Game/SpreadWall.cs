/*
 * Gives the range a pattern board and records the local player's shots against it. A
 * runner-created hook adds the component to each GameRunner, and on a range runner Start builds a
 * pool of hole markers, the board face and a TextMeshPro label, then subscribes to the runner's
 * tick. Each tick the handler scans the sim's events for the local player's ShotFired entries,
 * pushes the current recoil offset into a ring buffer, and places a hole when a world hit lands on
 * the board. It then restarts or extends the owned RecoilReturnPath and recomputes group width,
 * average range and MOA. OnGUI draws the text readout and a trace box showing both trails, and
 * Backspace clears every buffer.
 */
using System;
using System.Globalization;
using Solrivio.Sim;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The pattern board on the range: spray at it from a fixed distance and read the group.
    ///
    /// Every landing point on the board becomes a hole, the group's widest spread is read
    /// in centimetres and MOA against the average shot distance, and the recoil offset at
    /// each shot is drawn as a trace on screen.
    ///
    /// Built at runtime from <see cref="GameRunner.UnlitMaterial"/>, so no scene file has
    /// to know it exists.
    /// </summary>
    public sealed class SpreadWall : MonoBehaviour
    {
        /// <summary>
        /// Roughly how much of a magazine anyone has shot at once. The oldest holes are
        /// reused first.
        /// </summary>
        public const int MaxDots = 30;

        /// <summary>
        /// Capacity of the recoil trace ring buffer; the 21st recorded shot overwrites the oldest
        /// entry.
        /// </summary>
        public const int MaxTrace = 20;

        /// <summary>
        /// The hole marker's width and height in metres.
        /// </summary>
        public const float DotSize = 0.06f;

        /// <summary>
        /// Distance RecordDot moves each hole from the hit point back along the line toward the
        /// shot's origin.
        /// </summary>
        public const float DotLift = 0.02f;

        /// <summary>
        /// How far from the board's plane a bullet may land and still count as a hole.
        /// </summary>
        public const float BoardPlaneTolerance = 0.05f;

        // The group label sits high on the board while no shot has landed and drops to
        // BoardTextY once the first hole appears.
        public static float BoardTextCentreY(int dots)
        {
            // Zero and negative counts both use the idle height.
            if (dots <= 0)
            {
                return IdleTextY;
            }

            return BoardTextY;
        }

        public static readonly Color BoardTextColor = new Color(0.08f, 0.08f, 0.1f);

        /// <summary>
        /// The label's centre height once at least one hole exists; width and height below become
        /// the label's RectTransform size in metres.
        /// </summary>
        public const float BoardTextY = 0.75f;
        public const float BoardTextWidth = 3.8f;
        public const float BoardTextHeight = 0.66f;
        public const float BoardTextLift = 0.015f;

        // Where the group label centres with no shot on the board.
        public const float IdleTextY = 1.6f;

        public const float BoardFaceLift = 0.004f;
        /// <summary>
        /// Used as the face cube's Z scale, so the face is this thick in metres.
        /// </summary>
        public const float BoardFaceThickness = 0.004f;

        // Trace box size in screen pixels.
        private const float TraceBoxSize = 200f;
        /// <summary>
        /// Hole pool plus two parallel arrays indexed the same way: a slot's landing point and its
        /// distance from the shot origin.
        /// </summary>
        private readonly Transform[] _dots = new Transform[MaxDots];
        private readonly Vector3[] _dotPoints = new Vector3[MaxDots];
        private readonly float[] _dotRanges = new float[MaxDots];
        /// <summary>
        /// Next slot to overwrite; wraps modulo MaxDots, while _dotCount stops growing at MaxDots.
        /// </summary>
        private int _dotNext;
        private int _dotCount;
        /// <summary>
        /// Recoil offsets as (yaw, pitch), written at _traceNext in a ring the same way as the
        /// holes.
        /// </summary>
        private readonly Vector2[] _trace = new Vector2[MaxTrace];
        private int _traceNext;
        private int _traceCount;
        private readonly RecoilReturnPath _return = new RecoilReturnPath();
        /// <summary>
        /// Text drawn by OnGUI, rewritten by Start, Recompute and ResetAll.
        /// </summary>
        private string _readout = "";
        /// <summary>
        /// Styles are built lazily inside OnGUI, since GUI.skin can only be read during a GUI call.
        /// </summary>
        private GUIStyle _label;
        private GUIStyle _small;
        /// <summary>
        /// Set only when Start passes its range check, so OnDestroy and OnGUI know the tick
        /// subscription and the built objects exist.
        /// </summary>
        private bool _active;
        private TextMeshPro _boardText;
        private Transform _boardFace;
        private const int WorldLayer = 8;

        public static Color BoardFaceColor
        {
            get
            {
                return Palette.Get(32);
            }
        }

        /// <summary>
        /// Distance from the optics firing position to the board's plane.
        /// </summary>
        public static float ReadDistance
        {
            get
            {
                // The board's plane is at Z 13 (the same value OnPatternBoard tests), so this is
                // that plane minus the firing position's Z.
                return 13f - RangeLayout.OpticsFiringPosition.Z;
            }
        }

        public static float ReadCapHeight
        {
            get
            {
                // Feeds RangeReadout.FontSizeForCap when the label's minimum font size is chosen.
                return RangeLayout.ReadoutCapHeight(ReadDistance);
            }
        }

        public static bool OnPatternBoard(System.Numerics.Vector3 point)
        {
            // Near the board's plane and inside the board's face.
            if (Mathf.Abs(point.Z - 13f) > BoardPlaneTolerance)
            {
                return false;
            }

            // These bounds match the face built in CreateBoardFace: 4 m wide centred on X -12.6
            // gives -14.6 to -10.6, and 2.4 m tall centred on Y 1.6 gives 0.4 to 2.8.
            return point.X >= -14.6f && point.X <= -10.6f && point.Y >= 0.4f && point.Y <= 2.8f;
        }

        // The text written on the board: a prompt while it is empty, otherwise the group
        // size, its MOA and the shot count at the average distance.
        public static string BoardText(int dots, float groupCentimetres,
            float groupDegrees, float rangeMetres)
        {
            if (dots <= 0)
            {
                // Shown before the first hole and after a clear.
                return "SPRAY AT THE BOARD\nBACKSPACE CLEARS IT";
            }

            CultureInfo inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps the decimal point a dot in every locale; degrees times 60
            // gives minutes of angle, so 0.5 degrees reads as 30 MOA.
            return "GROUP " + groupCentimetres.ToString("F0", inv) + " CM  "
                + (groupDegrees * 60f).ToString("F0", inv) + " MOA\n"
                + dots.ToString(inv) + (dots == 1 ? " SHOT AT " : " SHOTS AT ")
                + rangeMetres.ToString("F1", inv) + " M";
        }

        public RecoilReturnPath ReturnPath
        {
            get
            {
                return _return;
            }
        }

        public TextMeshPro BoardLabel
        {
            get
            {
                return _boardText;
            }
        }

        /// <summary>
        /// Both set only by Recompute and zeroed by ResetAll.
        /// </summary>
        public float GroupCentimetres { get; private set; }
        public float GroupDegrees { get; private set; }

        public int GroupSampleCount
        {
            get
            {
                return _dotCount;
            }
        }

        public float AverageRangeMetres { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Runs before the first scene loads, so every runner created afterwards gets the
            // component; the GetComponent check keeps a runner from receiving a second one.
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<SpreadWall>() == null)
                {
                    r.gameObject.AddComponent<SpreadWall>();
                }
            };
        }

        private void Start()
        {
            GameRunner runner = GameRunner.Instance;
            // Disabling stops Update and OnGUI from running, but OnDestroy still fires, which is
            // why it checks _active.
            if (runner == null || !runner.IsRange)
            {
                enabled = false;
                return;
            }

            _active = true;
            _readout = "no hits on the pattern board yet";

            // Only a warning: the pool and face are still built with whatever material is present.
            if (runner.UnlitMaterial == null)
            {
                Debug.LogWarning(
                    "[Solrivio] The scene has no unlit material, so bullet holes will draw"
                    + " untextured. Rebuild the scenes.");
            }

            BuildDotPool(runner.UnlitMaterial);
            _boardFace = CreateBoardFace(transform, runner.UnlitMaterial);
            _boardText = CreateBoardText(transform, BoardText(0, 0f, 0f, 0f));
            // The matching unsubscribe is in OnDestroy and runs only when _active was set here.
            runner.OnTick += OnTick;
        }

        /// <summary>
        /// The group label on its own, built in code so it can be made without a runner.
        /// </summary>
        public static TextMeshPro CreateBoardText(Transform parent, string text)
        {
            // A hole count of 0 places the label at the idle height.
            return CreateBoardText(parent, text, 0);
        }

        public static TextMeshPro CreateBoardText(Transform parent, string text, int dots)
        {
            GameObject labelObject = new GameObject(
                "Pattern Board Group", typeof(RectTransform));
            labelObject.transform.SetParent(parent, false);
            // Same X as the face's centre, so the label is centred on the board horizontally.
            const float BoardTextX = -12.6f;
            labelObject.transform.position = new Vector3(
                BoardTextX, BoardTextCentreY(dots), 12.985f);
            labelObject.transform.rotation = RangeStations.SignRotation(180f);

            TextMeshPro label = labelObject.AddComponent<TextMeshPro>();
            if (TMP_Settings.defaultFontAsset != null)
            {
                label.font = TMP_Settings.defaultFontAsset;
            }

            label.fontSharedMaterial = RangeStations.BackCulledFaceMaterial(
                label.fontSharedMaterial);
            label.color = BoardTextColor;
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Truncate;
            label.enableAutoSizing = true;
            // Auto-sizing may shrink the text no further than this size; a zero or negative result
            // falls back to 0.05.
            float minimum = RangeReadout.FontSizeForCap(
                label.font, ReadCapHeight);
            label.fontSizeMin = minimum > 0f ? minimum : 0.05f;
            label.fontSizeMax = 24f;
            ((RectTransform)labelObject.transform).sizeDelta =
                new Vector2(BoardTextWidth, BoardTextHeight);
            label.text = text;

            // The group label casts and receives no shadow.
            MeshRenderer labelRenderer = labelObject.GetComponent<MeshRenderer>();
            // Checked because the renderer is fetched rather than added here.
            if (labelRenderer != null)
            {
                labelRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                labelRenderer.receiveShadows = false;
            }
            return label;
        }

        // TMP rebuilds its layout on any assigned string, so the text is only written when
        // it changed; the placement follows the hole count every time.
        private void SetBoardText(string text)
        {
            if (_boardText == null)
            {
                return;
            }

            // Placement runs before the equality test, so the label still moves when the hole
            // count changes but the text does not.
            PlaceBoardText(_boardText, _dotCount);

            if (string.Equals(_boardText.text, text))
            {
                return;
            }

            _boardText.text = text;
        }

        /// <summary>
        /// Moves the group label to the height <see cref="BoardTextCentreY"/> gives for
        /// this hole count.
        /// </summary>
        public static void PlaceBoardText(TextMeshPro words, int dots)
        {
            if (words == null)
            {
                return;
            }

            Vector3 at = words.transform.position;
            float target = BoardTextCentreY(dots);
            // Skips the transform write when the label is already at the target height.
            if (Mathf.Approximately(at.y, target))
            {
                return;
            }
            words.transform.position = new Vector3(at.x, target, at.z);
        }

        public Transform BoardFace
        {
            get
            {
                return _boardFace;
            }
        }

        // The board's face: a thin cube without a collider, tinted through a property block.
        public static Transform CreateBoardFace(Transform parent, Material unlit)
        {
            // CreatePrimitive adds a collider; Destroy is deferred and only valid in play mode, so
            // DestroyImmediate handles edit-time builds.
            GameObject face = GameObject.CreatePrimitive(PrimitiveType.Cube);
            face.name = "Pattern Board Face";
            Collider collider = face.GetComponent<Collider>();
            if (collider != null)
            {
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(collider);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
            }

            face.layer = WorldLayer;
            face.transform.SetParent(parent, false);
            float faceX = -12.6f;
            // Centred at 1.6 m, the 2.4 m face spans Y 0.4 to 2.8, the same range OnPatternBoard
            // accepts.
            float faceY = IdleTextY;
            face.transform.position = new Vector3(
                faceX, faceY, 12.996f);
            face.transform.rotation = Quaternion.identity;
            face.transform.localScale = new Vector3(4f, 2.4f, BoardFaceThickness);

            MeshRenderer faceRenderer = face.GetComponent<MeshRenderer>();
            // With no unlit material the cube keeps the primitive's default material.
            if (unlit != null)
            {
                faceRenderer.sharedMaterial = unlit;
            }

            // A property block tints this renderer without making a per-renderer material copy, so
            // the shared material stays shared.
            MaterialPropertyBlock faceColor = new MaterialPropertyBlock();
            faceColor.SetColor("_BaseColor", BoardFaceColor);
            faceRenderer.SetPropertyBlock(faceColor);
            faceRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            faceRenderer.receiveShadows = false;
            return face.transform;
        }

        private void OnDestroy()
        {
            // Start returned early, so there is no tick handler to remove.
            if (!_active || GameRunner.Instance == null)
            {
                return;
            }

            GameRunner.Instance.OnTick -= OnTick;
        }

        private void BuildDotPool(Material unlit)
        {
            GameObject holder = new GameObject("Spread Wall Dots");
            holder.transform.SetParent(transform, false);

            MaterialPropertyBlock holeColor = new MaterialPropertyBlock();
            holeColor.SetColor("_BaseColor", new Color(0.42f, 0.04f, 0.05f));

            // All MaxDots markers are made up front and start hidden; RecordDot only repositions
            // and shows them.
            for (int i = 0; i < MaxDots; i++)
            {
                GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Cube);
                dot.name = "Hole " + i;
                UnityEngine.Object.Destroy(dot.GetComponent<Collider>());
                dot.layer = WorldLayer;
                dot.transform.SetParent(holder.transform, false);
                // Square of DotSize, 8 mm deep.
                dot.transform.localScale = new Vector3(DotSize, DotSize, 0.008f);

                MeshRenderer renderer = dot.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = unlit;
                renderer.SetPropertyBlock(holeColor);
                // Holes don't cast: many tiny shadow casters would cost more than
                // the holes are worth.
                renderer.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                dot.SetActive(false);
                _dots[i] = dot.transform;
            }
        }

        /// <summary>
        /// Records the local player's shots from this tick: the recoil trace, the return
        /// path and any hole on the pattern board.
        /// </summary>
        private void OnTick(Sim.Sim sim)
        {
            // Killcam replays re-simulate earlier shots; they are not live range shots.
            if (KillcamDirector.IsReplaying)
            {
                return;
            }

            GameRunner runner = GameRunner.Instance;
            CombatantState body = runner != null ? runner.LocalPlayer : null;
            if (body == null)
            {
                return;
            }

            // recordedDot alone gates the board text rewrite; the shot flags drive Recompute and
            // the choice between Shot and Tick.
            bool recorded = false;
            bool recordedDot = false;
            bool recordedShot = false;
            // Only ShotFired events whose actor is the local player count; everyone else's shots
            // are skipped.
            for (int i = 0; i < sim.Events.Count; i++)
            {
                SimEvent ev = sim.Events.Items[i];
                if (ev.Kind != SimEventKind.ShotFired || ev.Actor != body.Id)
                {
                    continue;
                }

                // The body's recoil is read as it stands after the tick, so several shots in one
                // tick record the same offset.
                RecordTrace(body.RecoilYaw, body.RecoilPitch);
                recorded = true;
                recordedShot = true;

                // Only a bullet that struck the world on the board leaves a hole.
                if (ev.HitWorld && OnPatternBoard(ev.Point))
                {
                    RecordDot(SimConv.ToUnity(ev.Origin), SimConv.ToUnity(ev.Point));
                    recordedDot = true;
                }
            }

            // A shot restarts the return path; every quiet tick extends it.
            if (recordedShot)
            {
                // Shot discards the previous path and starts a new one at the current offset.
                _return.Shot(body.RecoilYaw, body.RecoilPitch);
            }
            else
            {
                // Appends a sample while the path is still open; after it closes, this does
                // nothing.
                _return.Tick(sim.Dt, body.RecoilYaw, body.RecoilPitch);
            }

            if (recorded)
            {
                // Runs for any local shot, even one that missed the board, so the readout is
                // refreshed every time.
                Recompute();
            }

            if (recordedDot)
            {
                SetBoardText(BoardText(_dotCount, GroupCentimetres, GroupDegrees,
                    AverageRangeMetres));
            }
        }

        private void RecordDot(Vector3 origin, Vector3 point)
        {
            // Example: after 30 holes, the 31st writes slot 0 and the count stays at 30, so the
            // oldest hole is reused.
            int index = _dotNext;
            _dotNext = (_dotNext + 1) % MaxDots;
            if (_dotCount < MaxDots)
            {
                _dotCount++;
            }

            _dotPoints[index] = point;
            // The range is kept per hole so Recompute can average shots fired from different
            // spots.
            _dotRanges[index] = Vector3.Distance(origin, point);

            Vector3 fromShooter = origin - point;
            float distance = fromShooter.magnitude;
            // The 0.0001 guard avoids dividing by a zero distance when origin and point coincide;
            // the hole then stays at the hit point.
            Vector3 lifted = distance > 0.0001f
                ? point + fromShooter * (DotLift / distance)
                : point;

            Transform dot = _dots[index];
            dot.position = lifted;
            dot.gameObject.SetActive(true);
        }

        private void RecordTrace(float recoilYaw, float recoilPitch)
        {
            // Stored as (yaw, pitch) so DrawTrace can map X to yaw and Y to pitch.
            _trace[_traceNext] = new Vector2(recoilYaw, recoilPitch);
            _traceNext = (_traceNext + 1) % MaxTrace;
            if (_traceCount < MaxTrace)
            {
                _traceCount++;
            }
        }

        private void Recompute()
        {
            // Extreme spread: the largest distance between any two holes, checking every pair once
            // (at most 435 pairs for 30 holes); a single hole gives 0.
            float widest = 0f;
            for (int i = 0; i < _dotCount; i++)
            {
                for (int j = i + 1; j < _dotCount; j++)
                {
                    float between = Vector3.Distance(_dotPoints[i], _dotPoints[j]);
                    if (between > widest)
                    {
                        widest = between;
                    }
                }
            }

            float range = 0f;
            // Slots 0 to _dotCount minus 1 are all valid, because filling happens in order from 0
            // and once full every slot holds a hole.
            for (int i = 0; i < _dotCount; i++)
            {
                range += _dotRanges[i];
            }

            // Each shot was possibly fired at a different distance, so the group is read
            // against the average rather than the first bullet.
            AverageRangeMetres = _dotCount > 0 ? range / _dotCount : 0f;
            GroupCentimetres = widest * 100f;
            // The full angle subtended by the spread, e.g. 0.1 m at 10 m gives 2 × atan(0.05 / 10)
            // ≈ 0.573 degrees, about 34.4 MOA and 10 cm; an average under 0.01 m reports 0.
            GroupDegrees = AverageRangeMetres > 0.01f
                ? 2f * Mathf.Atan2(widest * 0.5f, AverageRangeMetres) * Mathf.Rad2Deg
                : 0f;

            _readout = _dotCount == 0
                ? "no hits on the pattern board yet"
                : string.Format(CultureInfo.InvariantCulture,
                    "group {0:F0} cm / {1:F0} MOA over {2} shots at {3:F1} m",
                    GroupCentimetres, GroupMinutes, _dotCount, AverageRangeMetres);
        }

        public float GroupMinutes
        {
            get
            {
                return GroupDegrees * 60f;
            }
        }

        public void ResetAll()
        {
            // Hides every marker without destroying it, so the pool is reused.
            for (int i = 0; i < MaxDots; i++)
            {
                if (_dots[i] != null)
                {
                    _dots[i].gameObject.SetActive(false);
                }
            }

            _dotNext = 0;
            _dotCount = 0;
            _traceNext = 0;
            _traceCount = 0;
            _return.Clear();

            GroupCentimetres = 0f;
            GroupDegrees = 0f;
            AverageRangeMetres = 0f;
            _readout = "cleared";
            // With _dotCount now 0, SetBoardText also moves the label back to the idle height.
            SetBoardText(BoardText(0, 0f, 0f, 0f));
        }

        private void Update()
        {
            UnityEngine.InputSystem.Keyboard kb = UnityEngine.InputSystem.Keyboard.current;
            // Keyboard.current is null when no keyboard is present, so the check guards the key
            // lookup.
            if (kb != null && kb[UnityEngine.InputSystem.Key.Backspace].wasPressedThisFrame)
            {
                ResetAll();
            }
        }

        private void OnGUI()
        {
            if (RangeReadout.Unattended())
            {
                return;
            }

            if (!_active)
            {
                return;
            }

            GameRunner runner = GameRunner.Instance;
            CombatantState body = runner != null ? runner.LocalPlayer : null;
            if (body == null || !RangeReadout.PanelVisible(body.Position, body.Alive, false))
            {
                return;
            }

            // Built once on the first GUI call and reused afterwards.
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15,
                    alignment = TextAnchor.UpperRight
                };
                _label.normal.textColor = Color.white;

                _small = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 11,
                    alignment = TextAnchor.UpperLeft
                };
                _small.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            }

            // The two text lines are right-aligned 12 px from the screen's right edge.
            float right = Screen.width - 12f;
            GUI.Label(new Rect(right - 420f, 12f, 420f, 22f), _readout, _label);
            GUI.Label(new Rect(right - 420f, 32f, 420f, 22f), "Backspace clears the wall", _label);
            // The 200 px trace box sits under the two text lines.
            DrawTrace(new Rect(right - TraceBoxSize, 58f,
                TraceBoxSize, TraceBoxSize));
        }

        private void DrawTrace(Rect box)
        {
            Fill(box, new Color(0f, 0f, 0f, 0.45f));
            GUI.Label(new Rect(box.x + 4f, box.y + 2f, box.width, 16f),
                "recoil trace (last " + _traceCount + ")", _small);

            float cx = box.x + box.width * 0.5f;
            float bottom = box.yMax - 10f;

            // Scale to whichever is larger, the recoil trail or the return trail, so
            // neither is drawn past the box's edge.
            float span = 2f;
            // The maximum does not depend on order, so raw slots are scanned here; ordering
            // matters only in the drawing loop.
            for (int i = 0; i < _traceCount; i++)
            {
                Vector2 t = _trace[i];
                if (Mathf.Abs(t.x) > span)
                {
                    span = Mathf.Abs(t.x);
                }

                if (Mathf.Abs(t.y) > span)
                {
                    span = Mathf.Abs(t.y);
                }
            }

            for (int i = 0; i < _return.Count; i++)
            {
                Vector2 kick = _return[i];
                if (Mathf.Abs(kick.x) > span)
                {
                    span = Mathf.Abs(kick.x);
                }

                if (Mathf.Abs(kick.y) > span)
                {
                    span = Mathf.Abs(kick.y);
                }
            }

            float scale = (box.width * 0.5f - 12f) / span;

            // The two axes: horizontal recoil moves along the baseline, vertical recoil
            // raises it.
            Fill(new Rect(cx - 0.5f, box.y + 16f, 1f, box.height - 22f),
                new Color(1f, 1f, 1f, 0.18f));
            Fill(new Rect(box.x + 6f, bottom, box.width - 12f, 1f),
                new Color(1f, 1f, 1f, 0.18f));

            Vector2 previous = Vector2.zero;
            bool havePrevious = false;
            for (int i = 0; i < _traceCount; i++)
            {
                // Oldest-first order: before the ring fills, slot i is the i-th shot; once full,
                // the oldest is at _traceNext, e.g. with _traceNext 5, i 0 reads slot 5.
                int index = _traceCount < MaxTrace ? i : (_traceNext + i) % MaxTrace;
                Vector2 kick = _trace[index];
                // GUI Y grows downward, so positive pitch is subtracted to rise above the
                // baseline.
                Vector2 current = new Vector2(
                    cx + kick.x * scale,
                    bottom - kick.y * scale);

                if (havePrevious)
                {
                    Line(previous, current, new Color(1f, 0.75f, 0.2f, 0.9f), 1.5f);
                }

                Fill(new Rect(current.x - 1.5f, current.y - 1.5f, 3f, 3f),
                    Color.white);
                previous = current;
                havePrevious = true;
            }

            DrawReturnPath(box.x, bottom, cx, scale);
        }

        private void DrawReturnPath(float boxX, float bottom, float cx,
            float scale)
        {
            // At least two samples are needed for a segment.
            if (_return.Count < 2)
            {
                return;
            }

            Color line = new Color(0.35f, 0.85f, 1f, 0.95f);

            Vector2 previous = ReturnPathToScreen(_return[0], cx, bottom, scale);
            for (int i = 1; i < _return.Count; i++)
            {
                Vector2 current = ReturnPathToScreen(_return[i], cx, bottom, scale);
                Line(previous, current, line, 1.5f);
                previous = current;
            }

            // The square marks the newest sample, where the offset currently stands.
            Fill(new Rect(previous.x - 2f, previous.y - 2f, 4f, 4f), line);

            GUI.Label(new Rect(boxX + 4f, bottom - 14f, 190f, 16f),
                "return " + _return.ElapsedSeconds.ToString("F2", CultureInfo.InvariantCulture)
                + " s, " + _return.RemainingDegrees.ToString("F2", CultureInfo.InvariantCulture)
                + " deg left", _small);
        }

        private static Vector2 ReturnPathToScreen(Vector2 kick, float cx, float bottom,
            float scale)
        {
            return new Vector2(
                cx + kick.x * scale,
                bottom - kick.y * scale);
        }

        private static void Fill(Rect r, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        // GUIUtility.RotateAroundPivot accumulates onto GUI.matrix, so the matrix is saved
        // and restored around the rotated draw.
        private static void Line(Vector2 from, Vector2 to, Color color, float width)
        {
            Matrix4x4 savedMatrix = GUI.matrix;
            Color previous = GUI.color;
            float length = Vector2.Distance(from, to);
            // Segments shorter than 0.01 px are skipped, leaving the GUI state untouched.
            if (length < 0.01f)
            {
                GUI.color = previous;
                return;
            }

            float angle = Mathf.Atan2(to.y - from.y, to.x - from.x) * Mathf.Rad2Deg;

            GUI.color = color;
            // Rotates about the segment's start, so the unrotated rectangle drawn from there along
            // +X ends up pointing at the target.
            GUIUtility.RotateAroundPivot(angle, from);

            GUI.DrawTexture(new Rect(from.x, from.y - width * 0.5f,
                length, width), Texture2D.whiteTexture);

            // Restoring the saved matrix undoes the rotation for every later GUI call.
            GUI.matrix = savedMatrix;
            GUI.color = previous;
        }
    }

    /// <summary>
    /// The recoil offset after the last shot, sampled every quiet tick until it returns
    /// home, the window runs out or the buffer is full.
    /// </summary>
    public sealed class RecoilReturnPath
    {
        /// <summary>
        /// The path stays open for at most 0.6 s of ticks, 160 samples, or until the offset's
        /// magnitude drops below HomeDegrees.
        /// </summary>
        public const float Seconds = 0.6f;
        public const int Capacity = 160;
        public const float HomeDegrees = 0.0005f;

        private readonly Vector2[] _points = new Vector2[Capacity];
        private int _count;
        private float _elapsed;
        /// <summary>
        /// Once closed, Tick ignores input until the next Shot or Clear.
        /// </summary>
        private bool _closed;

        public int Count { get { return _count; } }
        public float ElapsedSeconds { get { return _elapsed; } }
        public bool Recording { get { return _count > 0 && !_closed; } }

        public float RemainingDegrees
        {
            get
            {
                // Magnitude of the newest sample, combining yaw and pitch into one figure.
                return _count == 0 ? 0f : _points[_count - 1].magnitude;
            }
        }

        /// <summary>
        /// Valid indices are 0 to Count minus 1; callers loop below Count.
        /// </summary>
        public Vector2 this[int index] { get { return _points[index]; } }

        public void Clear()
        {
            _count = 0;
            _elapsed = 0f;
            _closed = false;
        }

        public void Shot(float yaw, float pitch)
        {
            // Overwrites slot 0, so any earlier path is discarded.
            _points[0] = new Vector2(yaw, pitch);
            _count = 1;
            _elapsed = 0f;
            _closed = false;
        }

        public void Tick(float dt, float yaw, float pitch)
        {
            if (_count == 0 || _closed)
            {
                return;
            }

            // The 0.0001 slack lets accumulated float steps land on 0.6 s and still record, e.g.
            // 36 steps of 1/60 s; the tick that would exceed the window or the buffer closes the
            // path without storing a sample.
            if (_elapsed + dt > Seconds + 0.0001f || _count >= Capacity)
            {
                _closed = true;
                return;
            }

            _elapsed += dt;
            _points[_count] = new Vector2(yaw, pitch);
            _count++;
            // Reaching home closes the path right after storing the sample that got there.
            if (_points[_count - 1].magnitude < HomeDegrees)
            {
                _closed = true;
            }
        }
    }
}
