/*
 * Builds and caches an immediate-mode GUI skin for the Tuning screen, turning reference sizes at a
 * 1080-pixel-high screen into pixel sizes for the current scale. For(scale) either returns the
 * cached instance or releases it and builds a new one. Build makes small point-filtered textures
 * and the GUISkin and extra GUIStyle objects that draw with them. Every texture is recorded so
 * Release can destroy them together with the skin. The static hint and corner-line helpers place a
 * key cap in the screen's bottom-left corner from the screen height alone. They then draw it with
 * the shared cached instance, whose CapLabel, CapWord and Note font sizes they set just before
 * each use.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// A blocky IMGUI skin for the Tuning screen, built in code: square-cornered keys
    /// with a lip along the top, flat textures, and every size scaled to the screen.
    /// The skin is cached and rebuilt only when the needed scale changes.
    /// </summary>
    public sealed class TuningSkin
    {
        /// <summary>
        /// Hint offsets in reference pixels: HintLeft from the screen's left edge, HintBottom above
        /// its bottom edge, and HintGap between the cap's side face and its word.
        /// </summary>
        public const float HintLeft = 40f;
        public const float HintBottom = 5f;
        public const float HintGap = 6f;
        public const string HintWord = "TUNING";
        public const string CloseWord = "CLOSE";
        /// <summary>
        /// Put in front of every texture name in NewTexture, so all textures this class makes share
        /// one recognisable name prefix.
        /// </summary>
        public const string TexturePrefix = "TuningSkin ";
        /// <summary>
        /// A Resources path, loaded by LiberationFont only when neither the TMP default asset nor
        /// its fallback table yields an engine font.
        /// </summary>
        public const string FallbackFontResource = "Fonts & Materials/LiberationSans SDF - Fallback";

        // Every pixel dimension is given at scale 1 and multiplied by the scale.
        public static float TitlePx   = 18f;
        public static float HeaderPx  = 15f;
        public static float BodyPx    = 14f;
        public static float NotePx    = 12f;
        public static float ButtonPx  = 14f;

        // ===============================================================
        // The geometry
        // ===============================================================

        /// <summary>Window width at scale 1.</summary>
        public static float WindowWidth    = 530f;
        /// <summary>The window's greatest height at scale 1.</summary>
        public static float WindowMaxHeight = 720f;
        /// <summary>The margin kept between the window and the screen's edge.</summary>
        public static float WindowMargin   = 20f;
        /// <summary>The title band at the window's top.</summary>
        public static float TitleBand      = 34f;
        /// <summary>The padding around the content.</summary>
        public static float Padding        = 12f;
        /// <summary>Label column.</summary>
        public static float LabelColumn    = 220f;
        /// <summary>Value column.</summary>
        public static float ValueColumn    = 64f;
        /// <summary>Default column.</summary>
        public static float DefaultColumn  = 80f;
        /// <summary>The segmented yes/no track's width.</summary>
        public static float ToggleColumn   = 120f;

        /// <summary>The class keys wrap at this many per row.</summary>
        public static int   ClassKeysPerRow = 4;

        /// <summary>The step slider's travel and track.</summary>
        public static float SliderHeight   = 16f;
        /// <summary>
        /// Thumb width and the height of the drawn band inside the slider's travel, both in
        /// reference pixels.
        /// </summary>
        public static float ThumbWidth     = 10f;
        public static float TrackHeight    = 4f;
        /// <summary>The scroll bar's thickness.</summary>
        public static float ScrollbarWidth = 8f;

        /// <summary>A key's height and its side padding.</summary>
        public static float ButtonHeight   = 26f;
        /// <summary>
        /// The side padding goes on both the left and right of a key, so KeyCaptionNeed adds it
        /// twice.
        /// </summary>
        public static float ButtonPadX     = 10f;

        /// <summary>
        /// Set on the first LiberationFont read, whether or not a font was found, so a null result
        /// is cached and never looked up again.
        /// </summary>
        private static bool _fontLooked;
        private static Font _font;
        /// <summary>
        /// The single cached instance that For hands out; replacing it destroys the old instance's
        /// textures and skin.
        /// </summary>
        private static TuningSkin _current;

        /// <summary>
        /// The scale after PixelSnap.SaneScale, fixed at construction; For compares it exactly to
        /// decide whether to rebuild.
        /// </summary>
        public readonly float Scale;

        /// <summary>
        /// Kept as fields, not just in the skin, because DrawExtrusion and DrawCap paint them
        /// directly with GUI.DrawTexture.
        /// </summary>
        private Texture2D _sideRight;
        private Texture2D _sideBottom;
        private Texture2D _capFace;
        private Texture2D _capLip;
        private Texture2D _capRight;
        private Texture2D _capBottom;
        /// <summary>
        /// Every texture NewTexture creates, so Release can destroy them all in one pass.
        /// </summary>
        private readonly List<Texture2D> _textures = new List<Texture2D>();

        // ===============================================================
        // The surface
        // ===============================================================

        public static BlockSwatch WindowSwatch
        {
            get { return BlockStyle.Panel; }
        }

        public static BlockSwatch KeySwatch
        {
            get { return BlockStyle.SlateMenu; }
        }

        public static Color FocusLip
        {
            get { return UiTheme.Accent; }
        }

        public static Color PressedFace
        {
            get { return BlockStyle.Ink; }
        }

        public static Color OnFace
        {
            get { return UiTheme.Text; }
        }

        public static Color OnText
        {
            get { return BlockStyle.NumeralOn(UiTheme.Text); }
        }

        public static Color HintWordColour
        {
            get { return UiTheme.GhostText; }
        }

        /// <summary>The skin's scale for a screen height: never below 1.</summary>
        public static float ScaleFor(float screenHeight)
        {
            // Zero, negative, NaN and infinite heights all fail this test and fall back to scale
            // 1.
            if (!(screenHeight > 0f) || float.IsInfinity(screenHeight)) return 1f;
            // The 1080 reference height gives 2 for a 2160-pixel screen, while 720 clamps up to 1
            // rather than shrinking.
            return Mathf.Max(1f, screenHeight / 1080f);
        }

        public static int FontPx(float refPx, float scale)
        {
            // The result never goes below the text floor rounded up, so small reference sizes such
            // as NotePx stay readable at any scale.
            return Mathf.Max(Mathf.CeilToInt(UiTextFloor.FloorPixels), Mathf.RoundToInt(refPx * PixelSnap.SaneScale(scale)));
        }

        public static int Px(float refPx, float scale)
        {
            // Clamped to at least 1, so a tiny reference size or scale never yields a zero-sized
            // border, band or column.
            return Mathf.Max(1, Mathf.RoundToInt(refPx * PixelSnap.SaneScale(scale)));
        }

        /// <summary>TMP's default font as an engine font, for OnGUI. Every style in this
        /// file takes its font from this one property.</summary>
        public static Font LiberationFont
        {
            get
            {
                // The lookup below runs once per process, and every later read returns the cached
                // font or null.
                if (_fontLooked) return _font;
                _fontLooked = true;
                TMP_FontAsset def = TMP_Settings.defaultFontAsset;
                if (def != null && def.sourceFontFile != null) _font = def.sourceFontFile;
                // The default asset can have no engine source behind it; look in its fallback table.
                if (_font == null && def != null && def.fallbackFontAssetTable != null)
                {
                    List<TMP_FontAsset> fb = def.fallbackFontAssetTable;
                    // The loop stops at the first fallback entry that has an engine source font,
                    // so table order decides which font wins.
                    for (int i = 0; i < fb.Count && _font == null; i++)
                        if (fb[i] != null && fb[i].sourceFontFile != null) _font = fb[i].sourceFontFile;
                }
                // Last, the fallback font resource.
                if (_font == null)
                {
                    // Resources.Load returns null when no asset exists at that path, in which case
                    // _font stays null.
                    TMP_FontAsset fa = Resources.Load<TMP_FontAsset>(FallbackFontResource);
                    if (fa != null) _font = fa.sourceFontFile;
                }

                return _font;
            }
        }

        // ===============================================================
        // Style access
        // ===============================================================

        /// <summary>The built skin at a scale, cached. Rebuilt only when the needed scale
        /// changes.</summary>
        public static TuningSkin For(float scale)
        {
            // Sanitise first so the cache check compares the same value that the constructor
            // stores in Scale.
            float s = PixelSnap.SaneScale(scale);
            // Reuse only when the scale matches exactly and the skin has not been released; any
            // other scale rebuilds everything.
            if (_current != null && _current.Scale == s && _current.Skin != null) return _current;
            // The old instance's textures and skin are destroyed here, so anything still holding
            // it draws without backgrounds; callers should go through For each time.
            if (_current != null) _current.Release();
            _current = new TuningSkin(s);
            return _current;
        }

        public static void ReleaseCached()
        {
            // Clearing _current makes the next For build a fresh instance.
            if (_current != null) _current.Release();
            _current = null;
        }

        public GUISkin   Skin   { get; private set; }

        public GUIStyle Title   { get; private set; }   // the window's own label
        public GUIStyle Header  { get; private set; }
        public GUIStyle Note    { get; private set; }
        public GUIStyle Default { get; private set; }
        public GUIStyle Tab     { get; private set; }
        public GUIStyle TabOn   { get; private set; }
        public GUIStyle ToggleOff { get; private set; }   // the segmented track's two ends
        public GUIStyle ToggleOn  { get; private set; }
        public GUIStyle CapLabel  { get; private set; }   // the label on a key cap
        public GUIStyle CapWord   { get; private set; }   // the word beside a key cap

        public float WindowWidthPx
        {
            get { return Px(WindowWidth, Scale); }
        }

        public float WindowMaxHeightPx
        {
            get { return Px(WindowMaxHeight, Scale); }
        }

        public float WindowMarginPx
        {
            get { return Px(WindowMargin, Scale); }
        }

        public float TitleBandPx
        {
            get { return Px(TitleBand, Scale); }
        }

        public float LabelColumnPx
        {
            get { return Px(LabelColumn, Scale); }
        }

        public float ValueColumnPx
        {
            get { return Px(ValueColumn, Scale); }
        }

        public float DefaultColumnPx
        {
            get { return Px(DefaultColumn, Scale); }
        }

        public float ToggleColumnPx
        {
            get { return Px(ToggleColumn, Scale); }
        }

        public float ClassKeyWidthPx
        {
            get { return ClassKeyWidth(Scale); }
        }

        public static int ClassKeysPerRowSafe
        {
            // The public static ClassKeysPerRow could be set to zero or below; this clamp keeps
            // the division in ClassKeyWidth defined.
            get { return Mathf.Max(1, ClassKeysPerRow); }
        }

        /// <summary>Window width less the padding on both sides.</summary>
        public static float ContentWidth(float scale) { return Px(WindowWidth, scale) - 2f * Px(Padding, scale); }

        public static float ClassKeyWidth(float scale)
        {
            int per = ClassKeysPerRowSafe;
            float gap = Px(4f, scale);
            // Gaps sit before, between and after the keys, so there are per + 1 of them. At scale
            // 1 with the defaults: (506 − 5 × 4) / 4 = 121.5, floored to 121.
            return Mathf.Max(1f, Mathf.Floor((ContentWidth(scale) - (per + 1) * gap) / per));
        }

        public static float KeyCaptionNeed(string caption, float scale)
        {
            // The width a key needs for its caption: the label measured at the scaled button font
            // size, plus ButtonPadX on both sides.
            return BlockKeycapLook.MeasureLabel(caption, FontPx(ButtonPx, scale)) + 2f * Px(ButtonPadX, scale);
        }

        public float DepthPx
        {
            // Depth of the window's side faces, 6 reference pixels, used by DrawExtrusion for both
            // the right and bottom strips.
            get { return Px(6f, Scale); }
        }

        public IReadOnlyList<Texture2D> Textures
        {
            get { return _textures; }
        }

        // ===============================================================
        // Building
        // ===============================================================

        private TuningSkin(float scale)
        {
            // Scale must be set before Build, because every Px and FontPx call inside Build reads
            // it.
            Scale = scale;
            Build();
        }

        private void Build()
        {
            float s = Scale;
            // The lip height is shared by the textures and the style borders so that the
            // unstretched top border matches the lip rows exactly.
            int lip = Px(3f, s);
            Font font = LiberationFont;
            BlockSwatch win = WindowSwatch;
            BlockSwatch key = KeySwatch;

            // The window and key textures carry a lip along their top; hover swaps the lip colour
            // for the accent while keeping the key face.
            Texture2D windowTex = Block("window", win.Face, win.Lip, lip);
            Texture2D keyTex = Block("key", key.Face, key.Lip, lip);
            Texture2D keyHover = Block("key hover", key.Face, FocusLip, lip);
            Texture2D keyPressed = Flat("key pressed", PressedFace);
            // The toggle's on state uses its own face with a lifted lip, separate from the plain
            // key.
            Texture2D onTex = Block("on", OnFace, BlockSwatch.Lifted(OnFace), lip);
            // The track texture is as tall as the slider itself, with only a centred band
            // coloured, so the thin bar sits in the middle of the thumb's travel.
            Texture2D sliderTrack = Track("slider track", Px(SliderHeight, s), Px(TrackHeight, s), QuietBarLook.Track);
            Texture2D sliderThumb = Flat("slider thumb", QuietBarLook.Rest);
            Texture2D sliderThumbFocused = Flat("slider thumb focused", QuietBarLook.Focused);
            Texture2D scrollBar = Flat("scroll bar", QuietBarLook.Track);
            Texture2D scrollThumb = Flat("scroll thumb", BlockStyle.TextDim);
            _sideRight = Flat("side right", win.SideRight);
            _sideBottom = Flat("side bottom", win.SideBottom);
            // The cap textures come from the keycap look's own swatch rather than the window's, so
            // hint caps match keycaps drawn elsewhere.
            BlockSwatch cap = BlockKeycapLook.Swatch;
            _capFace = Flat("cap face", cap.Face);
            _capLip = Flat("cap lip", cap.Lip);
            _capRight = Flat("cap side right", cap.SideRight);
            _capBottom = Flat("cap side bottom", cap.SideBottom);

            int pad = Px(Padding, s);
            int band = Px(TitleBand, s);
            // A top border of lip rows keeps the lip at its pixel height while the face rows
            // stretch to fill the rest of the rect.
            RectOffset lipBorder = new RectOffset(0, 0, lip, 0);

            GUISkin skin = ScriptableObject.CreateInstance<GUISkin>();
            skin.name = "TuningSkin skin";
            // HideAndDontSave keeps the runtime skin out of the hierarchy and out of saved scenes,
            // so Release has to destroy it explicitly.
            skin.hideFlags = HideFlags.HideAndDontSave;
            // An empty array means no custom styles; the extra styles live on this object's
            // properties instead.
            skin.customStyles = new GUIStyle[0];
            skin.font = font;

            int titleSize = FontPx(TitlePx, s);
            int contentTop = band + Px(4f, s);
            // The padding pushes content below the title band, and the negative contentOffset
            // pulls the title back up to centre it in the band. With a band of 34 and a title size
            // of 18: contentTop 38, offset round(8) − 38 = −30.
            GUIStyle window = new GUIStyle
            {
                name = "window",
                font = font,
                fontSize = titleSize,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperLeft,
                border = lipBorder,
                padding = new RectOffset(pad, pad, contentTop, pad),
                contentOffset = new Vector2(0f, Mathf.Round((band - titleSize) * 0.5f) - contentTop),
                clipping = TextClipping.Clip
            };
            // Every state gets the same texture and colour, so the window never changes look on
            // hover or focus.
            SetAll(window, windowTex, UiTheme.Text);
            skin.window = window;

            skin.label = Text("label", font, BodyPx, FontStyle.Normal, UiTheme.Text, TextAnchor.MiddleLeft);
            skin.box = Text("box", font, BodyPx, FontStyle.Normal, UiTheme.Text, TextAnchor.MiddleLeft);
            // Buttons and toggles share the key textures; Key also copies the off states into the
            // on states.
            skin.button = Key("button", font, keyTex, keyHover, keyPressed, UiTheme.Text, UiTheme.Text);
            skin.toggle = Key("toggle", font, keyTex, keyHover, keyPressed, UiTheme.Text, UiTheme.Text);
            skin.textField = Text("textfield", font, BodyPx, FontStyle.Normal, UiTheme.Text, TextAnchor.MiddleLeft);
            skin.textArea = Text("textarea", font, BodyPx, FontStyle.Normal, UiTheme.Text, TextAnchor.UpperLeft);

            int sliderH = Px(SliderHeight, s);
            // fixedHeight equals the track texture's row count, so the centred band is drawn
            // without vertical stretching; the zero border lets the whole texture stretch
            // horizontally.
            GUIStyle slider = new GUIStyle
            {
                name = "horizontalslider",
                fixedHeight = sliderH,
                stretchWidth = true,
                margin = new RectOffset(Px(4f, s), Px(4f, s), Px(4f, s), Px(4f, s)),
                border = new RectOffset(0, 0, 0, 0)
            };
            slider.normal.background = sliderTrack;
            skin.horizontalSlider = slider;

            // The thumb's hover, active and focused states all use the focused texture; only the
            // resting state differs.
            GUIStyle thumb = new GUIStyle
            {
                name = "horizontalsliderthumb",
                fixedWidth = Px(ThumbWidth, s),
                fixedHeight = sliderH
            };
            thumb.normal.background = sliderThumb;
            thumb.hover.background = sliderThumbFocused;
            thumb.active.background = sliderThumbFocused;
            thumb.focused.background = sliderThumbFocused;
            skin.horizontalSliderThumb = thumb;

            int bar = Px(ScrollbarWidth, s);
            // The vertical bar and thumb get a fixed width and stretch in height, and the
            // horizontal ones the reverse.
            skin.verticalScrollbar = Bar("verticalscrollbar", scrollBar, bar, 0, false);
            skin.verticalScrollbarThumb = Bar("verticalscrollbarthumb", scrollThumb, bar, 0, false);
            // Arrow buttons get no texture and zero size, so they take up no room and the thumb
            // travels the full bar.
            skin.verticalScrollbarUpButton = Bar("verticalscrollbarupbutton", null, 0, 0, false);
            skin.verticalScrollbarDownButton = Bar("verticalscrollbardownbutton", null, 0, 0, false);
            skin.horizontalScrollbar = Bar("horizontalscrollbar", scrollBar, 0, bar, true);
            skin.horizontalScrollbarThumb = Bar("horizontalscrollbarthumb", scrollThumb, 0, bar, true);
            skin.horizontalScrollbarLeftButton = Bar("horizontalscrollbarleftbutton", null, 0, 0, true);
            skin.horizontalScrollbarRightButton = Bar("horizontalscrollbarrightbutton", null, 0, 0, true);
            // A left margin separates the vertical scroll bar from the content beside it.
            skin.verticalScrollbar.margin = new RectOffset(Px(4f, s), 0, 0, 0);
            skin.scrollView = new GUIStyle { name = "scrollview" };
            skin.verticalSlider = new GUIStyle { name = "verticalslider" };
            skin.verticalSliderThumb = new GUIStyle { name = "verticalsliderthumb" };
            Skin = skin;

            // These styles are not part of the GUISkin; the screen's code passes them explicitly.
            Title = Text("tuning title", font, TitlePx, FontStyle.Bold, UiTheme.Text, TextAnchor.MiddleLeft);
            Header = Text("tuning header", font, HeaderPx, FontStyle.Bold, UiTheme.Text, TextAnchor.MiddleLeft);
            Header.margin = new RectOffset(0, 0, Px(8f, s), Px(4f, s));
            Note = Text("tuning note", font, NotePx, FontStyle.Normal, UiTheme.TextDim, TextAnchor.MiddleLeft);
            Note.wordWrap = true;
            Default = Text("tuning default", font, NotePx, FontStyle.Normal, UiTheme.TextDim, TextAnchor.MiddleLeft);
            Tab = Key("tuning tab", font, keyTex, keyHover, keyPressed, UiTheme.TextDim, UiTheme.Text);
            // The selected tab rests on the hover texture, so it keeps the accent lip without
            // being hovered.
            TabOn = Key("tuning tab on", font, keyHover, keyHover, keyPressed, UiTheme.Text, UiTheme.Text);
            ToggleOff = Key("tuning toggle off", font, keyTex, keyHover, keyPressed, UiTheme.TextDim, UiTheme.Text);
            // The on toggle shows the same texture at rest and on hover, so hovering changes
            // nothing until it is pressed.
            ToggleOn = Key("tuning toggle on", font, onTex, onTex, keyPressed, OnText, OnText);
            ToggleOn.active.textColor = UiTheme.Text;
            CapLabel = Text("tuning cap", font, ButtonPx, FontStyle.Bold, BlockKeycapLook.LabelColour, TextAnchor.MiddleCenter);
            CapWord = Text("tuning cap word", font, ButtonPx, FontStyle.Bold, HintWordColour, TextAnchor.MiddleLeft);
        }

        private GUIStyle Text(string name, Font font, float refPx, FontStyle style, Color colour, TextAnchor anchor)
        {
            // Rich text and wrapping are off and overflow is clipped; Build turns wrapping back on
            // for Note alone.
            GUIStyle g = new GUIStyle
            {
                name = name,
                font = font,
                fontSize = FontPx(refPx, Scale),
                fontStyle = style,
                alignment = anchor,
                wordWrap = false,
                clipping = TextClipping.Clip,
                richText = false,
                padding = new RectOffset(0, Px(4f, Scale), Px(2f, Scale), Px(2f, Scale)),
                margin = new RectOffset(Px(4f, Scale), Px(4f, Scale), Px(2f, Scale), Px(2f, Scale))
            };
            // With a null background, only the text colour is set, and it is the same in every
            // state.
            SetAll(g, null, colour);
            return g;
        }

        private GUIStyle Key(string name, Font font, Texture2D rest, Texture2D hover, Texture2D pressed, Color text, Color hoverText)
        {
            // The same 3-reference-pixel lip as Build, so the border and top padding line up with
            // the rows of the Block textures passed in.
            int lip = Px(3f, Scale);
            GUIStyle g = new GUIStyle
            {
                name = name,
                font = font,
                fontSize = FontPx(ButtonPx, Scale),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(0, 0, lip, 0),
                padding = new RectOffset(Px(ButtonPadX, Scale), Px(ButtonPadX, Scale), lip, 0),
                margin = new RectOffset(Px(4f, Scale), Px(4f, Scale), Px(4f, Scale), Px(4f, Scale)),
                fixedHeight = Px(ButtonHeight, Scale),
                clipping = TextClipping.Clip,
                wordWrap = false
            };
            g.normal.background = rest;
            g.normal.textColor = text;
            g.hover.background = hover;
            g.hover.textColor = hoverText;
            g.focused.background = hover;
            g.focused.textColor = hoverText;
            g.active.background = pressed;
            g.active.textColor = UiTheme.Text;
            // The on states take the off states' look, so a key in its on state looks the same as
            // the off one.
            g.onNormal = g.normal;
            g.onHover = g.hover;
            g.onFocused = g.focused;
            g.onActive = g.active;
            return g;
        }

        /// <summary>
        /// A width or height of 0 leaves that dimension unfixed, so the stretch flag decides it;
        /// the horizontal flag picks which axis stretches.
        /// </summary>
        private static GUIStyle Bar(string name, Texture2D bg, int fixedWidth, int fixedHeight, bool horizontal)
        {
            GUIStyle g = new GUIStyle
            {
                name = name,
                fixedWidth = fixedWidth,
                fixedHeight = fixedHeight,
                stretchWidth = horizontal,
                stretchHeight = !horizontal
            };
            g.normal.background = bg;
            g.hover.background = bg;
            g.active.background = bg;
            return g;
        }

        private static void SetAll(GUIStyle g, Texture2D bg, Color text)
        {
            // Both the off and on sets of states are filled, because Text styles may be used for
            // toggled controls too.
            g.normal.background = bg;
            g.normal.textColor = text;
            g.hover.background = bg;
            g.hover.textColor = text;
            g.active.background = bg;
            g.active.textColor = text;
            g.focused.background = bg;
            g.focused.textColor = text;
            g.onNormal.background = bg;
            g.onNormal.textColor = text;
            g.onHover.background = bg;
            g.onHover.textColor = text;
            g.onActive.background = bg;
            g.onActive.textColor = text;
            g.onFocused.background = bg;
            g.onFocused.textColor = text;
        }

        // ===============================================================
        // Textures
        // ===============================================================

        private Texture2D NewTexture(string name, int w, int h)
        {
            // RGBA32 without mipmaps; each texture here is only 2 pixels wide and a few rows tall.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = TexturePrefix + name };
            // Point filtering and clamping keep the hard edge between lip and face instead of
            // blending them when the texture is stretched.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            // Hidden and unsaved like the skin, so Release is the only thing that destroys these
            // textures.
            tex.hideFlags = HideFlags.HideAndDontSave;
            // Recorded before returning, so every texture built here is freed by Release.
            _textures.Add(tex);
            return tex;
        }

        private Texture2D Flat(string name, Color c)
        {
            // A 2×2 texture in one colour, stretched by GUI to any rect.
            Texture2D tex = NewTexture(name, 2, 2);
            tex.SetPixels(new Color[] { c, c, c, c });
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>A face with a lip of <paramref name="lip"/> rows along its top.</summary>
        private Texture2D Block(string name, Color face, Color lipColour, int lip)
        {
            // Two face rows below the lip rows. Unity's pixel rows start at the bottom, so with
            // lip 3 there are 5 rows: rows 0–1 are face and rows 2–4 are lip, at the top.
            int rows = lip + 2;
            Texture2D tex = NewTexture(name, 2, rows);
            Color[] pixels = new Color[2 * rows];
            for (int y = 0; y < rows; y++)
            {
                // Both columns of a row get the same colour, which makes the texture vary only
                // vertically.
                Color c = y >= rows - lip ? lipColour : face;
                pixels[y * 2] = c;
                pixels[y * 2 + 1] = c;
            }
            tex.SetPixels(pixels);
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>A clear strip with a centred band of <paramref name="thickness"/> rows.</summary>
        private Texture2D Track(string name, int height, int thickness, Color c)
        {
            // Clamping gives at least one row and a band of 1 to rows thick. For height 16 and
            // thickness 4: start = (16 − 4) / 2 = 6, so rows 6–9 are coloured.
            int rows = Mathf.Max(1, height);
            int band = Mathf.Clamp(thickness, 1, rows);
            int start = (rows - band) / 2;
            Texture2D tex = NewTexture(name, 2, rows);
            Color[] pixels = new Color[2 * rows];
            for (int y = 0; y < rows; y++)
            {
                Color p = y >= start && y < start + band ? c : Color.clear;
                pixels[y * 2] = p;
                pixels[y * 2 + 1] = p;
            }
            tex.SetPixels(pixels);
            tex.Apply(false, false);
            return tex;
        }

        private void Release()
        {
            // Destroys every recorded texture before the skin, then empties the list, so calling
            // Release again frees nothing twice.
            for (int i = 0; i < _textures.Count; i++) Free(_textures[i]);
            _textures.Clear();
            // Skin becomes null afterwards, which is the signal For uses to treat this instance as
            // unusable.
            if (Skin != null) Free(Skin);
            Skin = null;
        }

        private static void Free(Object o)
        {
            if (o == null) return;
            // Object.Destroy cannot be used outside play mode, so the editor path destroys
            // immediately.
            if (Application.isPlaying) Object.Destroy(o);
            else Object.DestroyImmediate(o);
        }

        // ===============================================================
        // Drawing
        // ===============================================================

        /// <summary>The window's right and bottom sides, drawn below and beside it.</summary>
        public void DrawExtrusion(Rect window)
        {
            // Only paints during Repaint; other events such as layout or input draw nothing.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            float depth = DepthPx;
            // Each strip is shifted by the depth along the window's edge and extends past the
            // opposite corner by the same amount, giving a block cast down and to the right.
            GUI.DrawTexture(new Rect(window.xMax, window.y + depth, depth, window.height), _sideRight);
            GUI.DrawTexture(new Rect(window.x + depth, window.yMax, window.width, depth), _sideBottom);
        }

        /// <summary>
        /// Where the hint sits and at what scale, from the screen height only: a margin from
        /// the screen's bottom-left corner, the key cap and its word beside it.</summary>
        public static TuningHintLayout Hint(string keyLabel, float screenHeight)
        {
            // Uses h / 1080 directly, with no floor at 1 as in ScaleFor, so on a 720-pixel screen
            // the hint shrinks to 2/3.
            float h = screenHeight > 0f && !float.IsInfinity(screenHeight) ? screenHeight : 1080f;
            float scale = h / 1080f;
            BlockKeycapLayout at = BlockKeycapLook.Layout(keyLabel, BlockKeycapSize.Menu, scale);

            TuningHintLayout l = default(TuningHintLayout);
            l.FontPx = FontPx(at.LabelSize, scale);
            l.Depth = at.Depth * scale;
            l.Lip = at.Lip * scale;
            l.CapHeightRef = at.Height;

            float capW = at.Width * scale;
            float capH = at.Height * scale;
            // The cap is placed HintLeft reference pixels from the left. Its top is HintBottom
            // plus the cap height above the screen's bottom, rounded to whole pixels.
            float left = Mathf.Round(HintLeft * scale);
            float top = Mathf.Round(h - (HintBottom + at.Height) * scale);
            l.Cap = new Rect(left, top, Mathf.Round(capW), Mathf.Round(capH));

            // The word starts after the cap, the cap's depth (its side face) and HintGap, and is
            // as tall as the cap so both centre on one line.
            float wordX = l.Cap.xMax + Mathf.Round((at.Depth + HintGap) * scale);
            // Word width is the measured label plus the cap layout's side padding on both sides,
            // scaled and rounded up so the text is never clipped.
            float wordW = Mathf.Ceil((BlockKeycapLook.MeasureLabel(HintWord, at.LabelSize) + 2f * at.PadX) * scale);
            l.Word = new Rect(wordX, top, wordW, l.Cap.height);
            return l;
        }

        /// <summary>A key cap and its word at (x, y); returns the right edge of the word.</summary>
        public float DrawKeycapLine(float x, float y, string keyLabel, string word)
        {
            // The layout comes from the instance's Scale rather than the raw screen height, so
            // this line follows the window's scale.
            BlockKeycapLayout k = BlockKeycapLook.Layout(keyLabel, BlockKeycapSize.Menu, Scale);
            Rect capRect = new Rect(x, y, Mathf.Round(k.Width * Scale), Mathf.Round(k.Height * Scale));
            int size = FontPx(k.LabelSize, Scale);
            DrawCap(capRect, k.Lip * Scale, k.Depth * Scale, keyLabel, size);
            float wordX = capRect.xMax + Mathf.Round((k.Depth + HintGap) * Scale);
            // CapWord is shared, so its size is set before each label; the word uses the same
            // pixel size as the cap's numeral.
            CapWord.fontSize = size;
            float wordW = Mathf.Ceil((BlockKeycapLook.MeasureLabel(word, k.LabelSize) + 2f * k.PadX) * Scale);
            GUI.Label(new Rect(wordX, capRect.y, wordW, capRect.height), word, CapWord);
            return wordX + wordW;
        }

        /// <summary>The room a key cap and its word together take.</summary>
        public float KeycapLineWidth(string keyLabel, string word)
        {
            // The same arithmetic as DrawKeycapLine, without drawing; the two must stay in step
            // for the measured width to match the drawn one.
            BlockKeycapLayout k = BlockKeycapLook.Layout(keyLabel, BlockKeycapSize.Menu, Scale);
            float capW = Mathf.Round(k.Width * Scale);
            float gap = Mathf.Round((k.Depth + HintGap) * Scale);
            float wordW = Mathf.Ceil((BlockKeycapLook.MeasureLabel(word, k.LabelSize) + 2f * k.PadX) * Scale);
            return capW + gap + wordW;
        }

        private void DrawCap(Rect face, float lip, float depth, string label, int size)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint)
            {
                // Depth and lip are rounded and kept to at least one pixel, so the side faces and
                // lip stay visible at small scales.
                float d = Mathf.Max(1f, Mathf.Round(depth));
                float l = Mathf.Max(1f, Mathf.Round(lip));
                // The side faces go first and the face and lip over them, so the face covers where
                // the strips meet it.
                GUI.DrawTexture(new Rect(face.xMax, face.y + d, d, face.height), _capRight);
                GUI.DrawTexture(new Rect(face.x + d, face.yMax, face.width, d), _capBottom);
                GUI.DrawTexture(face, _capFace);
                GUI.DrawTexture(new Rect(face.x, face.y, face.width, l), _capLip);
            }
            // The label is drawn outside the Repaint check because GUI.Label handles its own event
            // types; the shared style's size is set first.
            CapLabel.fontSize = size;
            GUI.Label(face, label, CapLabel);
        }

        public static void DrawHint(string keyLabel)
        {
            // Position and sizes come from Hint's unfloored scale, while the textures and styles
            // come from the cached instance at ScaleFor's scale.
            TuningHintLayout l = Hint(keyLabel, Screen.height);
            // Going through For here can rebuild the cached skin if the screen height now needs a
            // different scale.
            TuningSkin skin = For(ScaleFor(Screen.height));
            skin.DrawCap(l.Cap, l.Lip, l.Depth, keyLabel, l.FontPx);
            // Set after DrawCap, which set CapLabel's size to the same value, so cap numeral and
            // word match.
            skin.CapWord.fontSize = l.FontPx;   // the same real size the cap's numeral uses
            GUI.Label(l.Word, TuningSkin.HintWord, skin.CapWord);
        }

        public static void DrawCornerLine(string text, string keyLabel)
        {
            TuningHintLayout l = Hint(keyLabel, Screen.height);
            GUIStyle st = For(ScaleFor(Screen.height)).Note;
            // The shared Note style is borrowed and its size and colour saved, so the window's
            // notes keep their own look after this call.
            int oldSize = st.fontSize;
            Color oldText = st.normal.textColor;
            st.fontSize = l.FontPx;
            st.normal.textColor = HintWordColour;
            st.wordWrap = false;
            // The text starts at the cap's spot and runs to the same margin from the right edge; a
            // screen narrower than twice the margin gives zero width.
            GUI.Label(new Rect(l.Cap.x, l.Cap.y, Mathf.Max(0f, Screen.width - 2f * l.Cap.x), l.Cap.height), text, st);
            // Restores the saved size and colour, and turns wrapping back on as Build set it for
            // Note.
            st.fontSize = oldSize;
            st.normal.textColor = oldText;
            st.wordWrap = true;
        }
    }
}
