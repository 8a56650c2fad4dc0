/*
 * Draws a key label on a block-shaped cap sized to the label at the canvas's pixel scale.
 * BlockKeycapBinding names either an action, whose label comes from KeyBindings, or a fixed key.
 * BlockKeycapLook holds the tunable metrics and pure layout math: it measures labels from a
 * per-character advance table and rounds sizes up to whole device pixels. BlockKeycap builds a
 * root with a plate and a TextMeshPro label, then calls SyncScale in every LateUpdate, which
 * re-lays the cap only when the label or scale changed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// A non-null Action takes precedence everywhere, and Key is only read when Action is null.
    /// </summary>
    public struct BlockKeycapBinding
    {
        public readonly string Action;
        public readonly Key Key;

        BlockKeycapBinding(string action, Key key)
        {
            Action = action;
            Key = key;
        }

        public static BlockKeycapBinding ForAction(string actionId) => new BlockKeycapBinding(actionId, Key.None);

        public static BlockKeycapBinding ForKey(Key key) => new BlockKeycapBinding(null, key);

        /// <summary>
        /// Out-of-range digits give an empty binding; 0 maps to Digit0, and 3 maps to Key.Digit1 +
        /// 2.
        /// </summary>
        public static BlockKeycapBinding ForDigit(int digit)
        {
            if (digit < 0 || digit > 9)
            {
                return new BlockKeycapBinding(null, Key.None);
            }

            return ForKey(digit == 0 ? Key.Digit0 : Key.Digit1 + (digit - 1));
        }

        /// <summary>
        /// An action binding is empty when KeyBindings does not know the action; a key binding is
        /// empty when its key is None.
        /// </summary>
        public bool IsEmpty => Action == null ? Key == Key.None : !KeyBindings.Knows(Action);

        public bool FollowsRebinds => Action != null && KeyBindings.IsRebindable(Action);

        public string Label => Action == null ? KeyBindings.LabelFor(Key) : KeyBindings.Label(Action);

        public override string ToString() => Action == null ? "key " + Key : "action " + Action;
    }

    public static class BlockKeycapLook
    {
        public const FontStyles LabelStyle = FontStyles.Bold | FontStyles.UpperCase;
        public const TextAlignmentOptions LabelAlignment = TextAlignmentOptions.Midline;
        public const float BoldSpacingEm = 0.07f;
        public const float CapHeightEm = 0.716f;
        public const float UnknownAdvanceEm = 1f;
        public const float AtlasPointSize = 86f;
        public const float GlyphFitSlack = 0.05f;

        /// <summary>
        /// Rebuilt from BlockStyle.Ink on every access, and the label colour is derived from its
        /// face.
        /// </summary>
        public static BlockSwatch Swatch => BlockSwatch.From(BlockStyle.Ink);

        public static Color LabelColourOn(Color face) => BlockStyle.NumeralOn(face);

        public static Color LabelColour => LabelColourOn(Swatch.Face);

        /// <summary>
        /// Sums each character's advance in em plus the bold spacing, then scales by font size.
        /// Characters outside 32..126 count as 1 em, so two such characters at size 10 measure (1 +
        /// 0.07) × 2 × 10 = 21.4.
        /// </summary>
        public static float MeasureLabel(string label, float fontSize)
        {
            if (string.IsNullOrEmpty(label) || !(fontSize > 0f))
            {
                return 0f;
            }

            float em = 0f;
            for (int i = 0; i < label.Length; i++)
            {
                int c = label[i];
                float advance = c >= FirstCharacter && c <= LastCharacter
                    ? Advances[c - FirstCharacter] / AtlasPointSize
                    : UnknownAdvanceEm;
                em += advance + BoldSpacingEm;
            }

            return em * fontSize;
        }

        /// <summary>
        /// Both factors pass through SaneScale, and hudScale only applies inside the HUD frame.
        /// </summary>
        public static float LayoutScale(float rootScaleFactor, bool inHudFrame, float hudScale)
        {
            float scale = PixelSnap.SaneScale(rootScaleFactor);
            if (!inHudFrame)
            {
                return scale;
            }

            return scale * PixelSnap.SaneScale(hudScale);
        }

        /// <summary>
        /// Menu and Strip are matched explicitly, and any other size uses the HUD metrics.
        /// </summary>
        public static float BaseHeight(BlockKeycapSize size)
        {
            if (size == BlockKeycapSize.Menu)
            {
                return MenuHeight;
            }

            return size == BlockKeycapSize.Strip ? StripHeight : HudHeight;
        }

        public static float BaseLabelSize(BlockKeycapSize size)
        {
            if (size == BlockKeycapSize.Menu)
            {
                return MenuLabelSize;
            }

            return size == BlockKeycapSize.Strip ? StripLabelSize : HudLabelSize;
        }

        public static float LabelSizeFor(BlockKeycapSize size, float pixelsPerUnit)
            => LabelSizeFor(size, pixelsPerUnit, 12f);

        /// <summary>
        /// Converts a device-pixel floor of at least 12 into reference units. HUD at scale 0.5
        /// gives max(14, 12 / 0.5) = 24, while at scale 2 the floor is 6, so 14 wins.
        /// </summary>
        public static float LabelSizeFor(BlockKeycapSize size, float pixelsPerUnit, float floorPx)
        {
            float scale = PixelSnap.SaneScale(pixelsPerUnit);
            return Mathf.Max(BaseLabelSize(size), Mathf.Max(12f, floorPx) / scale);
        }

        public static BlockKeycapLayout Layout(string label, BlockKeycapSize size, float pixelsPerUnit)
            => Layout(label, size, pixelsPerUnit, 12f);

        public static BlockKeycapLayout Layout(string label, BlockKeycapSize size, float pixelsPerUnit, float floorPx)
        {
            float scale = PixelSnap.SaneScale(pixelsPerUnit);

            BlockKeycapLayout layout = default;
            layout.LabelSize = LabelSizeFor(size, scale);
            // Lift is how much the label grew past its base, and the body grows by the same ratio:
            // a label of 24 over 14 lifts the HUD height of 18 to about 30.9.
            layout.Lift = layout.LabelSize / BaseLabelSize(size);
            bool wordKey = label != null && label.Length > 1;
            layout.Lip = Lip;
            layout.Depth = Depth;

            float bodyHeight = BaseHeight(size) * layout.Lift;

            // Single-character labels on non-menu caps may be enlarged to the size that fills the
            // body.
            if (size != BlockKeycapSize.Menu && !wordKey && !string.IsNullOrEmpty(label))
            {
                layout.LabelSize = Mathf.Max(layout.LabelSize, GlyphLabelSize(label, bodyHeight, scale));
            }

            // Only Strip caps honour a floor above the default 12 px.
            if (size == BlockKeycapSize.Strip && floorPx > 12f && !string.IsNullOrEmpty(label))
            {
                layout.LabelSize = Mathf.Max(layout.LabelSize, LabelSizeFor(size, scale, floorPx));
            }

            layout.LabelWidth = MeasureLabel(label, layout.LabelSize);
            layout.PadX = (wordKey ? WordPadEm : GlyphPadEm) * layout.LabelSize;

            float refHeight = bodyHeight;
            // Width never drops below height, so short labels still give a square cap.
            float refWidth = Mathf.Max(refHeight, layout.LabelWidth + 2f * layout.PadX);

            // A height of 30.9 at scale 0.5 becomes 15.4 device px, rounds up to 16, and ends as
            // 32 reference units.
            layout.Height = WholePixelsUp(refHeight, scale);
            layout.Width = WholePixelsUp(refWidth, scale);
            return layout;
        }

        /// <summary>
        /// Takes the smallest of three sizes. The natural size is HudGlyphLabelSize, raised if
        /// needed so the cap height reaches HudGlyphMinCapPx device pixels. The fit size lets the
        /// padded glyph width fit the height minus the slack. The seat size keeps the cap height
        /// plus padding above the lip.
        /// </summary>
        public static float GlyphLabelSize(string glyph, float height, float pixelsPerUnit)
        {
            float scale = PixelSnap.SaneScale(pixelsPerUnit);
            float natural = Mathf.Max(HudGlyphLabelSize, HudGlyphMinCapPx / CapHeightEm / scale);
            float glyphWidth = MeasureLabel(glyph, 1f) + 2f * GlyphPadEm;
            // An empty glyph measures zero width, so the fit limit falls back to the natural size.
            float toFit = glyphWidth > 0f ? (height - GlyphFitSlack) / glyphWidth : natural;
            float toSeat = (height - Lip) / (CapHeightEm + 2f * GlyphPadEm);
            return Mathf.Min(natural, Mathf.Min(toFit, toSeat));
        }

        public static float WholePixelsUp(float refPx, float pixelsPerUnit)
        {
            float scale = PixelSnap.SaneScale(pixelsPerUnit);
            // The 0.001 shave stops float error from bumping an exact size up a pixel, so 20 at
            // scale 1 stays 20 instead of 21.
            return Mathf.Ceil(refPx * scale - 0.001f) / scale;
        }

        /// <summary>
        /// These are mutable reference-unit metrics, and a change applies to layouts computed
        /// afterwards.
        /// </summary>
        public static float HudHeight = 18f;
        public static float HudLabelSize = 14f;
        public static float HudGlyphLabelSize = 17f;
        public static float HudGlyphMinCapPx = 10f;
        public static float StripHeight = 20f;
        public static float StripLabelSize = 16f;
        public static float MenuHeight = 24f;
        public static float MenuLabelSize = 18f;
        public static float GlyphPadEm = 0.1f;
        public static float WordPadEm = 0.3f;
        public static float Lip = 2f;
        public static float Depth = 3f;

        const int FirstCharacter = 32;
        const int LastCharacter = 126;

        /// <summary>
        /// One advance per character code from FirstCharacter to LastCharacter, in units at
        /// AtlasPointSize.
        /// </summary>
        static readonly byte[] Advances = new byte[]
        {
            24, 28, 31, 48, 48, 76, 57, 16, 29, 29, 33, 50, 24, 29, 24, 24, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 24,
            24, 50, 50, 50, 48, 87, 57, 57, 62, 62, 57, 53, 67, 62, 24, 43, 57, 48, 71, 62, 67, 57, 67, 62, 57, 52, 62,
            57, 85, 58, 56, 53, 24, 24, 24, 38, 48, 29, 57, 57, 62, 62, 57, 53, 67, 62, 24, 43, 57, 48, 71, 62, 67, 57,
            67, 62, 57, 52, 62, 57, 85, 58, 56, 53, 29, 22, 29, 50
        };
    }
}

namespace Solrivio.Game
{
    /// <summary>
    /// One key drawn as a block cap with its key's name on it. A cap bound to an action follows the
    /// player's rebinds; every cap sizes itself to its label at the canvas's pixel scale and says so
    /// through <see cref="Resized"/>.
    /// </summary>
    public sealed class BlockKeycap : MonoBehaviour
    {
        public RectTransform Rect { get; private set; }
        public BlockPlate Plate { get; private set; }
        public TextMeshProUGUI Text { get; private set; }
        public BlockKeycapBinding Binding { get; private set; }
        public BlockKeycapSize Size { get; private set; }
        public BlockKeycapLayout Layout { get; private set; }

        /// <summary>Raised after the cap's width or height changed.</summary>
        public event System.Action<BlockKeycap> Resized;

        public float Width
        {
            get { return Layout.Width; }
        }

        public float Height
        {
            get { return Layout.Height; }
        }

        string _label;
        /// <summary>
        /// _label starts null and the label read in SyncScale is never null, so the first call
        /// always lays the cap out.
        /// </summary>
        float _scale = -1f;

        /// <summary>A cap showing whatever key the action is bound to.</summary>
        public static BlockKeycap ForAction(RectTransform parent, string name, string actionId, BlockKeycapSize size)
        {
            return Create(parent, name, BlockKeycapBinding.ForAction(actionId), size);
        }

        /// <summary>
        /// The root is centred on its parent, and the plate and label stretch to fill it without
        /// taking raycasts. SyncScale runs at the end to give the first size; it may raise Resized,
        /// but no handler can be attached yet.
        /// </summary>
        public static BlockKeycap Create(RectTransform parent, string name, BlockKeycapBinding binding, BlockKeycapSize size)
        {
            var go = new GameObject(name + " Keycap", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            var cap = go.AddComponent<BlockKeycap>();
            cap.Rect = rt;
            cap.Binding = binding;
            cap.Size = size;

            var plateGo = new GameObject("Cap", typeof(RectTransform));
            var plateRt = (RectTransform)plateGo.transform;
            plateRt.SetParent(rt, false);
            plateRt.anchorMin = Vector2.zero;
            plateRt.anchorMax = Vector2.one;
            plateRt.offsetMin = Vector2.zero;
            plateRt.offsetMax = Vector2.zero;
            cap.Plate = plateGo.AddComponent<BlockPlate>();
            cap.Plate.raycastTarget = false;
            // Default depth and lip are set here, and SyncScale later replaces them with the
            // layout's values.
            cap.Plate.Set(BlockKeycapLook.Swatch, BlockKeycapLook.Depth, BlockKeycapLook.Lip);

            var textGo = new GameObject("Label", typeof(RectTransform));
            var textRt = (RectTransform)textGo.transform;
            textRt.SetParent(rt, false);
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = Vector2.zero;
            textRt.offsetMax = Vector2.zero;
            cap.Text = textGo.AddComponent<TextMeshProUGUI>();
            cap.Text.raycastTarget = false;
            cap.Text.fontStyle = BlockKeycapLook.LabelStyle;
            cap.Text.alignment = BlockKeycapLook.LabelAlignment;
            cap.Text.color = BlockKeycapLook.LabelColour;
            // No wrapping keeps word labels on one line, matching the single-line width from
            // MeasureLabel.
            cap.Text.textWrappingMode = TextWrappingModes.NoWrap;

            cap.SyncScale();
            return cap;
        }

        /// <summary>Re-read the label and the canvas scale; re-lay the cap when either changed.</summary>
        public bool SyncScale()
        {
            string label = Binding.Label ?? "";
            Canvas canvas = Rect != null ? Rect.GetComponentInParent<Canvas>() : null;
            // Uses the root canvas's scale factor when there is one, and 1 when no canvas is
            // found.
            float scale = canvas != null ? PixelSnap.SaneScale(canvas.rootCanvas != null ? canvas.rootCanvas.scaleFactor : canvas.scaleFactor) : 1f;
            // Exact comparison with the previous pass makes the per-frame call return early when
            // nothing changed.
            if (label == _label && scale == _scale) return false;
            _label = label;
            _scale = scale;
            BlockKeycapLayout before = Layout;
            Layout = BlockKeycapLook.Layout(label, Size, scale);
            Text.SetText(label);
            Text.fontSize = Layout.LabelSize;
            Rect.sizeDelta = new Vector2(Layout.Width, Layout.Height);
            Plate.Set(BlockKeycapLook.Swatch, Layout.Depth, Layout.Lip);
            // A label change that keeps the same width and height does not raise Resized.
            bool resized = before.Width != Layout.Width || before.Height != Layout.Height;
            if (resized && Resized != null) Resized(this);
            return resized;
        }

        /// <summary>
        /// Polling every frame picks up rebinds and canvas rescaling without any other
        /// notification.
        /// </summary>
        void LateUpdate()
        {
            if (Rect != null) SyncScale();
        }
    }
}
