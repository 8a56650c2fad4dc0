using System;
using System.Collections.Generic;
using Solrivio.Game.Net;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// A two-state control: the cap's face shows the state and the value words it ("ON" / "OFF").
    /// </summary>
    public sealed class MenuToggle
    {
        public RectTransform Rect;
        /// <summary>The caption.</summary>
        public TextMeshProUGUI Label;
        /// <summary>The button behind the control — its hit target and its liveness.</summary>
        public MenuButton Switch;
        /// <summary>The state word at both stops ("ON" / "OFF").</summary>
        public TextMeshProUGUI Value;
        /// <summary>Current state; reads Off until built.</summary>
        public bool On;
        /// <summary>Fires after a state change; Set() raises it only when notify is true.</summary>
        public Action<bool> OnChange;
        /// <summary>Box and rule images; with a block plate they are hidden or made transparent.</summary>
        public Image Box;
        public Image BoxEdge;
        public Image Check;
        public Image Underline;

        // Stop labels: OffLabel shows while on, OnLabel while off.
        public TextMeshProUGUI OffLabel;
        public TextMeshProUGUI OnLabel;

        /// <summary>The box's inset from the cap's edges.</summary>
        public const float Inset = 2f;

        /// <summary>The block plate that paints the cap's face; null on a hand-assembled toggle.</summary>
        public BlockPlate BoxBlock;
        /// <summary>The box's slide indicator; null on a hand-assembled toggle.</summary>
        public UiSlideIndicator Slide;

        /// <summary>
        /// Set the state. notify raises OnChange (a user pick) — a programmatic Set(.., false)
        /// leaves it alone.
        /// </summary>
        public void Set(bool on, bool notify)
        {
            Choose(on, notify, false);
        }

        /// <summary>A player's pick of this toggle — Set plus the shared cue.</summary>
        private void Pick(bool on)
        {
            Choose(on, true, true);
        }

        /// <summary>
        /// The choice, with its motion passed in rather than carried on a flag.
        /// </summary>
        private void Choose(bool on, bool notify, bool player)
        {
            bool changed = on != On;
            On = on;
            if (Value != null) Value.SetText(on ? "ON" : "OFF");

            if (Box != null && Slide != null)
            {
                // Through the indicator: a notified change slides between the ends, a silent set snaps.
                var r = Box.rectTransform;
                r.anchorMin = new Vector2(r.anchorMin.x, 0f);
                r.anchorMax = new Vector2(r.anchorMax.x, 1f);
                r.offsetMin = new Vector2(r.offsetMin.x, Inset);
                r.offsetMax = new Vector2(r.offsetMax.x, -Inset);
                Slide.MoveTo(on ? 0.5f : 0f, on ? 1f : 0.5f, on ? 1f : Inset, on ? -Inset : -1f,
                             !notify);
            }
            else if (Box != null)
            {
                var r = Box.rectTransform;
                r.anchorMin = new Vector2(on ? 0.5f : 0f, 0f);
                r.anchorMax = new Vector2(on ? 1f : 0.5f, 1f);
                r.offsetMin = new Vector2(on ? 1f : Inset, Inset);
                r.offsetMax = new Vector2(on ? -Inset : -1f, -Inset);
            }
            if (OffLabel != null) OffLabel.gameObject.SetActive(on);
            if (OnLabel != null) OnLabel.gameObject.SetActive(!on);

            if (Check != null) Check.enabled = false;
            Paint();
            if (player && changed) UiFeedback.Emit(on ? UiCue.ToggleOn : UiCue.ToggleOff);
            if (notify && changed && OnChange != null) OnChange(on);
        }

        /// <summary>False while the control's button is not interactable.</summary>
        public bool Live
        {
            get { return Switch == null || Switch.Button == null || Switch.Button.IsInteractable(); }
        }

        /// <summary>Drive the control's liveness; Paint then renders the difference.</summary>
        public void SetInteractable(bool live)
        {
            if (Switch != null && Switch.Button != null) Switch.Button.interactable = live;
            Paint();
        }

        /// <summary>
        /// Paint the control for its liveness: dimmed while dead.
        /// </summary>
        public void Paint()
        {
            bool live = Live;
            if (Value != null) Value.color = live ? UiTheme.Text : UiTheme.TextMute;
            if (OffLabel != null) OffLabel.color = live ? UiTheme.TextDim : UiTheme.TextMute;
            if (OnLabel != null) OnLabel.color = live ? UiTheme.TextDim : UiTheme.TextMute;

            // With a block plate the plate carries the state; the box-drawn fill, edge and
            // underline are suppressed.
            if (BoxBlock != null)
            {
                if (Box != null) Box.color = new Color(1f, 1f, 1f, 0f);
                if (BoxEdge != null && BoxEdge.enabled) BoxEdge.enabled = false;
                if (Underline != null && Underline.enabled) Underline.enabled = false;
                BlockSwatch swatch = MenuUi.ToggleChosenSwatch;
                if (live) BoxBlock.Set(swatch, 6f, 3f);
                else BoxBlock.Set(swatch.WithAlpha(UiButton.DisabledFaceAlpha), 0f, 3f);
                PaintedLive = live;
                return;
            }

            if (Box != null) Box.color = live ? UiButton.SegmentChosenFill : Faded(UiButton.SegmentChosenFill, 0.5f);
            if (BoxEdge != null) BoxEdge.color = live ? UiTheme.StrokeStrong : new Color(1f, 1f, 1f, 0.04f);
            if (Underline != null) Underline.color = live ? UiTheme.Accent : Faded(UiTheme.Accent, 0.4f);
            PaintedLive = live;
        }

        private static Color Faded(Color c, float a)
        {
            c.a = a;
            return c;
        }

        /// <summary>
        /// Flip the state as a player's pick.
        /// </summary>
        public void Toggle()
        {
            Pick(!On);
        }

        /// <summary>The toggle's press: a real pointer tap picks the side under the pointer; anything
        /// else toggles.</summary>
        public void Press()
        {
            if (Switch != null && Switch.Button is UiButton gesture && gesture.IsPointerOver
                && Pointer.current != null && Pointer.current.press.wasReleasedThisFrame)
            {
                // A real tap: the side under the pointer takes the control. A synthesized press
                // carries no release and keeps the toggle.
                Canvas canvas = Switch.Rect.GetComponentInParent<Canvas>();
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera : null;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    Switch.Rect, Pointer.current.position.ReadValue(), cam, out Vector2 local))
                {
                    Pick(SideAt(local.x, Switch.Rect.rect));
                    return;
                }
            }
            Toggle();
        }

        /// <summary>
        /// The point's side, in the switch's own space: at or right of the centre is ON.
        /// </summary>
        public static bool SideAt(float localX, Rect switchRect)
        {
            return localX >= switchRect.center.x;
        }

        /// <summary>Liveness last painted — Live flipping flags a repaint.</summary>
        public bool PaintedLive { get; private set; } = true;
    }

    /// <summary>
    /// Repaints its toggle on LateUpdate whenever the toggle's liveness changed since its last paint.
    /// </summary>
    public sealed class MenuToggleLook : MonoBehaviour
    {
        [NonSerialized]
        public MenuToggle Toggle;

        private void LateUpdate()
        {
            Sync();
        }

        /// <summary>Repaint the toggle if its liveness changed since the last paint.</summary>
        public void Sync()
        {
            if (Toggle != null && Toggle.Live != Toggle.PaintedLive) Toggle.Paint();
        }
    }

    /// <summary>
    /// One user-pickable option laid flat: every choice on screen as a segment of one row.
    /// </summary>
    public sealed class MenuSegmented
    {
        public RectTransform Rect;
        public TextMeshProUGUI Label;
        /// <summary>Clicked and focused individually, in order.</summary>
        public MenuButton[] Segments;
        public string[] Options;
        public int Index = -1;
        /// <summary>Fires after a user pick; Set() raises it only when notify is true.</summary>
        public Action<int> OnChange;
        public Image Track;
        /// <summary>
        /// The indicator that tracks the selected segment; null on a hand-built picker.
        /// </summary>
        public UiSlideIndicator Indicator;

        /// <summary>
        /// Choose by index, clamped into the option set. notify: false seats the index without
        /// firing OnChange.
        /// </summary>
        public void Set(int index, bool notify)
        {
            Choose(index, notify, false);
        }

        /// <summary>A player's pick of a segment — Set's commit plus the cue at its 0..1 position.</summary>
        public void Pick(int index)
        {
            Choose(index, true, true);
        }

        /// <summary>The choice, with its motion passed in rather than carried on a flag; only a player's Pick cues.</summary>
        private void Choose(int index, bool notify, bool player)
        {
            if (Options == null || Options.Length == 0) return;
            int clamped = Mathf.Clamp(index, 0, Options.Length - 1);
            bool changed = clamped != Index;
            Index = clamped;
            if (Segments != null)
                for (int i = 0; i < Segments.Length; i++)
                    MenuUi.SetChosen(Segments[i], i == Index);
            // The indicator tracks the selected segment; a silent set snaps it.
            if (Indicator != null && Segments != null && Index < Segments.Length)
                Indicator.MoveToCentre((Index + 0.5f) / Segments.Length,
                                   MenuUi.IndicatorWidth(Segments[Index].Label), !notify);
            if (player && changed)
                UiFeedback.Emit(UiCue.TabSwitch, Options.Length > 1
                    ? (float)Index / (Options.Length - 1) : 0f);
            if (notify && changed && OnChange != null) OnChange(Index);
        }
    }

    /// <summary>One stat: a caption and its value on a slab.</summary>
    public sealed class MenuStatTile
    {
        public RectTransform Rect;
        public Image Slab;
        /// <summary>The slab's block plate; null on a hand-assembled tile.</summary>
        public BlockPlate Block;
        public TextMeshProUGUI Caption;
        public TextMeshProUGUI Value;

        public void Set(string value)
        {
            if (Value != null) Value.SetText(value ?? "");
        }
    }

    /// <summary>One key cap with the action it performs: the cap, the key, the label past it.</summary>
    public sealed class MenuKeycap
    {
        public RectTransform Rect;
        public Image Cap;
        public TextMeshProUGUI Key;
        public TextMeshProUGUI Label;
        /// <summary>The cap's block drawing.</summary>
        public BlockKeycap Block;
    }

    /// <summary>
    /// A small framed readout that names where: mode, arena, patch, link. Empty until the caller has
    /// something to say.
    /// </summary>
    public sealed class MenuChip
    {
        public RectTransform Rect;
        public Image Edge;
        public TextMeshProUGUI Label;

        public void Set(string text)
        {
            if (Label != null) Label.SetText(text ?? "");
        }

        /// <summary>The lozenge's width around its word, for a strip to seat it by: the word's measured
        /// width plus the frame's padding.</summary>
        public float PreferredWidth
        {
            get { return Label == null ? 0f : UiTextFloor.WidthAtFloor(Label, Label.text) + 16f; }
        }
    }

    /// <summary>
    /// The server-status readout: a coloured pip beside a status word.
    /// </summary>
    public sealed class MenuStatusChip
    {
        public RectTransform Rect;
        /// <summary>The pip — the state colour.</summary>
        public Image Dot;
        public TextMeshProUGUI Label;
        /// <summary>
        /// Weight: false = dim words, true = strong words for read-only data.
        /// </summary>
        public bool Strong;

        /// <summary>The pip's size and the gap between pip and word.</summary>
        public const float DotSize = 10f;
        public const float Gap = 8f;
        /// <summary>
        /// Line height over point size.
        /// </summary>
        public const float LineRatio = 1.25f;
        /// <summary>
        /// Subtracted before rounding the height up to whole pixels.
        /// </summary>
        public const float CeilSlack = 0.01f;

        /// <summary>The state last shown.</summary>
        public ServerState State { get; private set; }

        /// <summary>
        /// The chip's height floor for a point size: at least a 12-point line at the reference
        /// canvas scale.
        /// </summary>
        public static float MinHeightFor(float size)
        {
            float floor = 12f / MenuUi.ScaleFor(1024, 768, UiScaleRule.Expand);
            return Mathf.Ceil(Mathf.Max(size, floor) * LineRatio - CeilSlack);
        }

        public void Set(ServerState state, string words)
        {
            State = state;
            if (Dot != null) Dot.color = DotColour(state);
            if (Label != null)
            {
                Label.SetText(words ?? "");
                Label.color = WordsColour(state, Strong);
            }
        }

        public static Color DotColour(ServerState state)
        {
            switch (state)
            {
                case ServerState.Online:   return UiTheme.Good;
                case ServerState.Offline:  return UiTheme.Danger;   // red — down is down, not checking
                case ServerState.Problem:  return UiTheme.Danger;
                case ServerState.Checking: return UiTheme.TextDim;
                default:                   return UiTheme.TextMute;
            }
        }

        /// <summary>
        /// The word's colour for a weight — dim by default, strong for read-only data. Problem stays
        /// Danger at both weights.
        /// </summary>
        public static Color WordsColour(ServerState state)
        {
            return WordsColour(state, false);
        }

        public static Color WordsColour(ServerState state, bool strong)
        {
            if (state == ServerState.Problem) return UiTheme.Danger;
            if (!strong) return UiTheme.TextDim;
            return UiTheme.Text;
        }

        /// <summary>
        /// The chip's width around its word, for a strip to seat it by: the pip, the gap and the word.
        /// </summary>
        public float PreferredWidth
        {
            get { return Label == null ? DotSize : DotSize + Gap + UiTextFloor.WidthAtFloor(Label, Label.text); }
        }
    }

    /// <summary>
    /// The blocks of an equalizer bar: square cells left to right, the first <see cref="Filled"/>
    /// of them lit.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class UiBlockTrack : MaskableGraphic
    {
        /// <summary>The bar's cell count.</summary>
        public int Count = 20;

        /// <summary>The bar's look.</summary>
        public QuietBarLook.Bar Kind;

        /// <summary>
        /// The boost zone's fill colour.
        /// </summary>
        public static readonly Color BoostFace = UiTheme.AccentHot;

        /// <summary>
        /// The boost zone's alternating fill colour.
        /// </summary>
        public static readonly Color BoostFaceAlt = BlockSwatch.Shade(UiTheme.AccentHot, 0.8f);

        /// <summary>
        /// The boost zone's unlit cell.
        /// </summary>
        public static readonly Color BoostEmpty = new Color(UiTheme.Accent.r, UiTheme.Accent.g,
            UiTheme.Accent.b, 0.18f);

        /// <summary>
        /// How many cells are lit.
        /// </summary>
        public int Filled
        {
            get { return _filled; }
        }

        public bool Focused
        {
            get { return _focused; }
        }

        /// <summary>The first boost cell; -1 = no boost zone.</summary>
        public int BoostFrom
        {
            get { return _boostFrom; }
        }

        /// <summary>The quads of the last build.</summary>
        public IReadOnlyList<BlockQuad> Quads
        {
            get { return _quads; }
        }

        public void Set(int filled, bool focused, int boostFrom)
        {
            filled = Mathf.Clamp(filled, 0, Mathf.Max(0, Count));
            if (filled == _filled && focused == _focused && boostFrom == _boostFrom) return;
            _filled = filled;
            _focused = focused;
            _boostFrom = boostFrom;
            SetVerticesDirty();
        }

        /// <summary>
        /// How many of <paramref name="count"/> cells a 0..1 reading lights. nearest = false floors
        /// (with an epsilon so float rounding a hair below a cell still counts); true rounds.
        /// </summary>
        public static int FilledFor(float value01, int count, bool nearest)
        {
            if (count <= 0 || float.IsNaN(value01)) return 0;
            float cells = Mathf.Clamp01(value01) * count;
            return Mathf.Clamp(nearest ? Mathf.RoundToInt(cells) : Mathf.FloorToInt(cells + 0.001f), 0, count);
        }

        /// <summary>The cell's colour: inside the boost zone the boost colours alternate, elsewhere
        /// the bar's look for lit/unlit and focus.</summary>
        public Color FaceOf(int index)
        {
            bool lit = index < _filled;
            if (_boostFrom >= 0 && index >= _boostFrom && Kind == QuietBarLook.Bar.Slider)
            {
                if (!lit) return BoostEmpty;
                return (index - _boostFrom) % 2 == 0 ? BoostFace : BoostFaceAlt;
            }
            return QuietBarLook.Block(Kind, lit, _focused);
        }

        public void Rebuild(PixelGrid grid)
        {
            _builtScale = grid.Scale;
            _quads.Clear();
            int n = Mathf.Max(0, Count);
            Rect r = rectTransform.rect;
            if (n == 0 || r.width <= 0f || r.height <= 0f) return;
            float gap = BlockTrackGap();
            float cell = (r.width - gap * (n - 1)) / n;
            if (cell <= 0f) { gap = 0f; cell = r.width / n; }
            for (int i = 0; i < n; i++)
            {
                Rect one = new Rect(r.xMin + i * (cell + gap), r.yMin, cell, r.height);
                bool lit = i < _filled;
                // Every cell reads through one block plate look; lit cells are raised.
                BlockSwatch swatch = BlockSwatch.From(FaceOf(i));
                float depth = lit ? MenuUi.BlockTrackDepth : 0f;
                BlockPlateMesh.Build(_one, one, swatch, depth, 0f, Vector2.zero, grid);
                for (int k = 0; k < _one.Count; k++) _quads.Add(_one[k]);
            }
        }

        /// <summary>
        /// The gap between cells.
        /// </summary>
        private static float BlockTrackGap()
        {
            return MenuUi.BlockTrackGap;
        }

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;   // decoration — overlapping it must never steal input
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            PixelGrid grid = PixelSnap.GridFor(this);
            Rebuild(grid);
            BlockQuads.Emit(vh, _quads, grid, color);
        }

        private void LateUpdate()
        {
            // Rebuild when the pixel scale changed since the last build.
            if (_builtScale < 0f) return;
            if (PixelSnap.ScaleFor(this) != _builtScale) SetVerticesDirty();
        }

        private int _filled;
        private bool _focused;
        private int _boostFrom = -1;
        private readonly List<BlockQuad> _quads = new List<BlockQuad>(80);
        private readonly List<BlockQuad> _one = new List<BlockQuad>(4);
        private float _builtScale = -1f;
    }

    /// <summary>
    /// Animates a block track's fill from the value it shows toward a target. A move mid-flight
    /// retargets from wherever it is; an instant set, a dead control or snapped motion lands at once.
    /// </summary>
    public sealed class MenuBarFill : MonoBehaviour
    {
        /// <summary>The block track this fill paints.</summary>
        [NonSerialized]
        public UiBlockTrack Blocks;
        /// <summary>
        /// Row position in the stagger — 0 = the earliest-arriving bar.
        /// </summary>
        public int Order;

        /// <summary>The default fill motion.</summary>
        public static UiRecipe Shipped()
        {
            return new UiRecipe("BarFill") { Seconds = 0.36f, Ease = UiEase.OutCubic, Stagger = 0.03f };
        }

        /// <summary>
        /// The value actually presented (0..1) — interpolates while an animated move runs.
        /// </summary>
        public float Shown
        {
            get { return _shown; }
        }

        /// <summary>The value the animation is heading for (== Shown once it lands; 0 before the first fill).</summary>
        public float Target
        {
            get { return _running ? _to : _shown; }
        }

        public bool Running
        {
            get { return _running; }
        }

        /// <summary>Seconds this bar holds before its own motion starts.</summary>
        public float Delay
        {
            get { return UiMotion.StaggerDelay(Recipe, Order); }
        }

        public void FillTo(float value01, bool animate)
        {
            // A control not live in the hierarchy snaps; so does the first fill.
            float to = Mathf.Clamp01(float.IsNaN(value01) ? 0f : value01);
            if (Blocks == null || !Blocks.gameObject.activeInHierarchy) animate = false;
            if (!_has || !animate)
            {
                _has = true;
                _shown = to;
                _to = to;
                _running = false;     // reset mid-animation kills the motion
                enabled = false;
                Paint();
                return;
            }
            if (Mathf.Abs(to - Target) < 0.0001f) return;   // already presenting it
            _from = _shown;           // retarget from wherever it presents right now
            _to = to;
            _age = 0f;
            // With motion snapped the blocks land at once and the arrival cue still plays.
            if (UiButton.SnapMotion)
            {
                _shown = to;
                _running = false;
                enabled = false;
                Paint();
                UiFeedback.Emit(UiCue.BarFill, to);
                return;
            }
            _running = true;
            enabled = true;
            Paint();
        }

        /// <summary>
        /// Advance the motion by dt: holds through its stagger delay, eases toward the target and
        /// lands exactly on it with the arrival cue. Returns whether the motion is still going.
        /// </summary>
        public bool Step(float dt)
        {
            if (!_running) return false;
            _age += dt;
            float local = _age - Delay;
            if (local < 0f) return true;            // holding at From through its stagger, not yet moving
            if (UiMotion.Done(Recipe, local))
            {
                _shown = _to;
                _running = false;
                Paint();
                UiFeedback.Emit(UiCue.BarFill, _to);
                return false;
            }
            _shown = Mathf.Lerp(_from, _to, Mathf.Clamp01(UiMotion.Progress(Recipe, local)));
            Paint();
            return true;
        }

        private void Paint()
        {
            if (Blocks != null)
                Blocks.Set(UiBlockTrack.FilledFor(_shown, Blocks.Count, true), false, -1);
        }

        private void Update()
        {
            if (!Step(Time.unscaledDeltaTime)) enabled = false;
        }

        private float _shown;
        private float _from;
        private float _to;
        private float _age;
        private bool _has;
        private bool _running;

        /// <summary>
        /// The fill's motion.
        /// </summary>
        public static readonly UiRecipe Recipe = Shipped();
    }

    /// <summary>
    /// Tracks a slider row's press, hover and selection, repaints its blocks and cues each detent
    /// a pointer drag crosses.
    /// </summary>
    public sealed class MenuSliderDetents : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler,
        ISelectHandler, IDeselectHandler
    {
        [NonSerialized]
        public MenuSliderRow Row;
        /// <summary>
        /// The slider whose detents are tracked — the row's own slider once attached.
        /// </summary>
        [NonSerialized]
        public Slider Slider;

        /// <summary>True while a left press on the band is held.</summary>
        public bool Dragging
        {
            get { return _down; }
        }

        /// <summary>Pressed, hovered or selected.</summary>
        public bool Focused
        {
            get { return _down || _inside || _selected; }
        }

        public int LastDetent
        {
            get { return _last; }
        }

        /// <summary>
        /// Bind to a row's own slider, moving the value listener off any previous one.
        /// </summary>
        public void Attach(MenuSliderRow row)
        {
            if (Slider != null) Slider.onValueChanged.RemoveListener(OnValue);
            Row = row;
            Slider = row != null ? row.Slider : null;
            if (Slider == null) return;
            _last = DetentOf(Slider.value);
            Slider.onValueChanged.AddListener(OnValue);
        }

        /// <summary>The detent for a raw slider value — a whole-number slider returns the value
        /// itself; otherwise the value's fraction of its travel over the row's detents.</summary>
        public int DetentOf(float value)
        {
            if (Slider == null) return 0;
            if (Slider.wholeNumbers) return Mathf.RoundToInt(value);
            float span = Slider.maxValue - Slider.minValue;
            if (!(Mathf.Abs(span) > 0f)) return 0;
            int detents = Row != null && Row.Detents > 0 ? Row.Detents : 20;
            return Mathf.FloorToInt(Mathf.Clamp01((value - Slider.minValue) / span) * detents
                                    + 0.001f);
        }

        private void OnValue(float value)
        {
            int detent = DetentOf(value);
            // A detent crossing cues only while the pointer is held on the band; key steps stay silent.
            if ((_down || _inside && PointerHeld()) && !UiStepSlider.IsKeyStep(Slider) && detent != _last)
                UiFeedback.Emit(UiCue.SliderDetent, Slider.normalizedValue);
            _last = detent;
            if (Row != null) Row.PaintBlocks();
        }

        /// <summary>
        /// Whether the current pointer's press is held.
        /// </summary>
        private static bool PointerHeld()
        {
            var pointer = Pointer.current;
            return pointer != null && pointer.press.isPressed;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Only the primary button arms the drag.
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            _down = true;
            if (Slider != null)
            {
                int detent = DetentOf(Slider.value);
                if (detent != _last)
                {
                    UiFeedback.Emit(UiCue.SliderDetent, Slider.normalizedValue);
                    _last = detent;   // this crossing is done — the value event must not cue it again
                }
            }
            Repaint();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _down = false;
            Repaint();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _inside = true;
            Repaint();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _inside = false;
            Repaint();
        }

        public void OnSelect(BaseEventData eventData)
        {
            _selected = true;
            Repaint();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            _selected = false;
            Repaint();
        }

        private void OnDisable()
        {
            // A band switched off mid-gesture must not stay lit on reappearance.
            _down = false;
            _inside = false;
            _selected = false;
        }

        private void Repaint()
        {
            if (Row != null) Row.PaintBlocks();
        }

        private bool _down;
        private bool _inside;
        private bool _selected;

        /// <summary>The last detent reached. int.MinValue = nothing read yet, so the first move always cues.</summary>
        private int _last = int.MinValue;
    }

    /// <summary>
    /// A row's press: a label on a plate that dims when it has nowhere to go.
    /// </summary>
    public sealed class MenuButton
    {
        public RectTransform Rect;
        public Button Button;
        public TextMeshProUGUI Label;
        /// <summary>The row's rendered description; null when the builder was not asked for one.</summary>
        public TextMeshProUGUI Description;
        /// <summary>The plate the button paints; null when the button carries no plate.</summary>
        public Image Slab;
        /// <summary>The row's help line, shown when the player reaches it; null shows the standing help.</summary>
        public string Help;
        /// <summary>True once the row routes its press through a confirm dialog that resolves the cue itself.</summary>
        public bool Confirm;
        /// <summary>True once the row's action paints its own feedback, so the press cue is not stacked on top.</summary>
        public bool OwnCue;
        /// <summary>The cue a fresh press emits.</summary>
        public SoundId ClickSound = SoundId.UiClick;
    }

    /// <summary>
    /// A labelled slider with its value readout and an optional block equalizer.
    /// </summary>
    public sealed class MenuSliderRow
    {
        public RectTransform Rect;
        public Slider Slider;
        public TextMeshProUGUI Label;
        public TextMeshProUGUI Readout;
        /// <summary>The press/hover tracker that cues the detents — read by the blocks below.</summary>
        public MenuSliderDetents Detent;
        /// <summary>The equalizer blocks; null on a hand-assembled row.</summary>
        public UiBlockTrack Blocks;
        /// <summary>The thumb's plate, repainted for focus.</summary>
        public BlockPlate Thumb;

        /// <summary>
        /// Repaint the blocks — called wherever the value moves. The lit count derives from the
        /// value; the boost zone derives from Mark.
        /// </summary>
        public void PaintBlocks()
        {
            if (Blocks == null || Slider == null) return;
            bool focused = Detent != null && Detent.Focused;
            Blocks.Set(UiBlockTrack.FilledFor(Slider.normalizedValue, Blocks.Count, false), focused, BoostFrom());
            if (Thumb != null) Thumb.Swatch = MenuUi.ThumbSwatch(focused);
        }

        /// <summary>
        /// Block index at which the boost zone begins — Mark's fraction of the travel times the
        /// cell count, rounded up. -1 = no boost zone (no mark, or a mark at or past full).
        /// </summary>
        public int BoostFrom()
        {
            if (Blocks == null || Slider == null || float.IsNaN(Mark)) return -1;
            float span = Slider.maxValue - Slider.minValue;
            if (!(Mathf.Abs(span) > 0f)) return -1;
            int from = Mathf.CeilToInt(Mathf.Clamp01((Mark - Slider.minValue) / span) * Blocks.Count - 0.001f);
            return from >= Blocks.Count ? -1 : from;
        }

        /// <summary>
        /// How many detents the slider quantizes to — 20 unless the builder says otherwise.
        /// </summary>
        public int Detents = 20;

        /// <summary>
        /// The boost zone's start, as a slider value — NaN for "no mark".
        /// </summary>
        public float Mark = float.NaN;
    }

    /// <summary>
    /// A choice laid out as one: the current option with a step button either side.
    /// </summary>
    public sealed class MenuOptionRow
    {
        public RectTransform Rect;
        public TextMeshProUGUI Label;
        public TextMeshProUGUI Value;
        public MenuButton Prev;
        public MenuButton Next;
        public string[] Options;
        public int Index;
        /// <summary>Fires after a notified change only, not for a silent Set.</summary>
        public Action<int> OnChange;
        /// <summary>The rail beneath the current value — null on a pick-list.</summary>
        public Image Track;
        /// <summary>The left stepper chevron — null on a pick-list.</summary>
        public Image PrevChevron;
        /// <summary>The right stepper chevron — null on a pick-list.</summary>
        public Image NextChevron;
        /// <summary>
        /// The value's slide on a step; null when none was built.
        /// </summary>
        public UiValueSlide Slide;
        /// <summary>
        /// True when the row has stepper chevrons.
        /// </summary>
        public bool IsStepper
        {
            get { return PrevChevron != null || NextChevron != null; }
        }

        /// <summary>Step by delta, clamped.</summary>
        public void Step(int delta)
        {
            Choose(Index + delta, true, true);
        }

        /// <summary>
        /// Choose by index — the same choice the steppers make, for a caller with a known target.
        /// Clamped; notify raises OnChange only on a real move.
        /// </summary>
        public void Set(int index, bool notify)
        {
            Choose(index, notify, false);
        }

        /// <summary>The one choice everything above shares — with its motion passed in rather than carried on a flag.</summary>
        private void Choose(int index, bool notify, bool player)
        {
            if (Options == null || Options.Length == 0) return;
            int clamped = Mathf.Clamp(index, 0, Options.Length - 1);
            int from = Index;
            bool changed = clamped != Index;
            Index = clamped;
            Value.SetText(Options[Index]);
            Paint();
            if (notify && changed)
            {
                // The value slides in from the side of the move; a player's step cues at the
                // move's 0..1 position.
                int sign = clamped > from ? 1 : -1;
                if (Slide != null) Slide.Play(sign);
                float frac = Options.Length > 1 ? (float)Index / (Options.Length - 1) : 0f;
                if (player) UiFeedback.Emit(sign > 0 ? UiCue.StepNext : UiCue.StepPrev, frac);
            }
            if (notify && changed && OnChange != null) OnChange(Index);
        }

        /// <summary>Gate the whole row, as distinct from parking one end.</summary>
        public bool Enabled = true;

        public void SetEnabled(bool enabled)
        {
            Enabled = enabled;
            Paint();
        }

        private void Paint()
        {
            int last = Options == null ? 0 : Options.Length;
            PaintArrow(Prev, last > 0 && Index > 0);
            PaintArrow(Next, last > 0 && Index < last - 1);
            if (IsStepper && Value != null) Value.color = Enabled ? UiTheme.Text : UiTheme.TextMute;
        }

        /// <summary>
        /// An arrow dims by being non-interactable: it is live only while the row is enabled and
        /// there is somewhere to go.
        /// </summary>
        private void PaintArrow(MenuButton arrow, bool more)
        {
            if (arrow == null || arrow.Button == null) return;
            var sibling = arrow.Button as UiButton;
            if (sibling != null && IsStepper) sibling.EndStop = Enabled && !more;
            arrow.Button.interactable = Enabled && more;
            if (sibling != null) sibling.Refresh(false);
        }
    }

    /// <summary>
    /// A framed text field for free text.
    /// </summary>
    public sealed class MenuInputRow
    {
        public RectTransform Rect;
        public TMP_InputField Field;
        public TextMeshProUGUI Label;
        public TextMeshProUGUI Placeholder;

        public string Text
        {
            get { return Field != null && Field.text != null ? Field.text.Trim() : ""; }
        }

        public void Set(string value)
        {
            if (Field != null) Field.text = value ?? "";
        }
    }

    /// <summary>One bar: a name over its reading and fill.</summary>
    public sealed class MenuBarRow
    {
        public RectTransform Rect;
        public TextMeshProUGUI Label;
        public TextMeshProUGUI Readout;
        public Image Fill;
        /// <summary>The block overlay — when set, the blocks carry the 0..1 reading.</summary>
        public UiBlockTrack Blocks;
        /// <summary>The blocks' animated fill; null paints the blocks directly.</summary>
        public MenuBarFill Filler;

        public void Set(float value01, string readout)
        {
            Set(value01, readout, Blocks != null);
        }

        /// <summary>animate runs the fill's motion when a filler is attached.</summary>
        public void Set(float value01, string readout, bool animate)
        {
            if (Blocks != null)
            {
                float value = value01 < 0f ? 0f : (value01 > 1f ? 1f : value01);
                if (Filler != null)
                    Filler.FillTo(value, animate);
                else
                    Blocks.Set(UiBlockTrack.FilledFor(value, Blocks.Count, true), false, -1);
            }
            if (Fill != null)
            {
                float f = value01 < 0f ? 0f : (value01 > 1f ? 1f : value01);
                // The anchor takes f and the rect follows it.
                RectTransform fr = Fill.rectTransform;
                fr.anchorMax = new Vector2(f, fr.anchorMax.y);
                fr.offsetMin = Vector2.zero;
                fr.offsetMax = Vector2.zero;
            }
            if (readout != null && Readout != null) Readout.SetText(readout);
        }
    }
}
