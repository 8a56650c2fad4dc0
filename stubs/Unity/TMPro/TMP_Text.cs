// Stand-in for TextMesh Pro (TMPro): text components keep their text and settings and lay the
// text out plainly for the measurements the code reads: every glyph advances half an em (plus
// the character spacing), lines are 1.2 em apart, words wrap to the rect's width, auto-size picks
// the largest size that fits, and alignment places the lines in the rect less its margins.
// TextMeshPro (in the world) measures in tenths, as TMP's world text does. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class TMP_Text : MaskableGraphic
    {
        private const float AdvanceEm = 0.5f;
        private const float LineEm = 1.2f;
        private const float AscentEm = 0.8f;
        private const float DescentEm = 0.2f;

        private string _text = "";
        private TMP_FontAsset _font;
        private Material _sharedMaterial;
        private float _fontSize = 36f;
        private float _fontSizeMin = 18f, _fontSizeMax = 72f;
        private bool _autoSize;
        private FontStyles _style;
        private TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;
        private TextWrappingModes _wrapping = TextWrappingModes.Normal;
        private TextOverflowModes _overflow;
        private float _characterSpacing, _lineSpacing;
        private Vector4 _margin;
        private bool _richText = true;
        private int _maxVisible = int.MaxValue;

        private TMP_TextInfo _info = new TMP_TextInfo();
        private bool _dirty = true;
        private bool _truncated;
        private Rect _laidOutRect;

        // World text measures in tenths of the UI text's units.
        internal virtual float UnitScale => 1f;

        // The rect a new text gets in place of a new RectTransform's, as TMP does.
        internal abstract Vector2 DefaultSize { get; }

        protected override void Awake()
        {
            base.Awake();
            RectTransform rt = rectTransform;
            if (rt != null && rt.sizeDelta == new Vector2(100f, 100f)) rt.sizeDelta = DefaultSize;
        }

        public virtual string text
        {
            get { return _text; }
            set
            {
                value = value ?? "";
                if (_text == value) return;
                _text = value;
                Changed();
            }
        }

        public void SetText(string sourceText) { text = sourceText; }
        public void SetText(StringBuilder sourceText) { text = sourceText != null ? sourceText.ToString() : ""; }

        // TMP's format: {N} or {N:D}, D the decimal places (none by default); {N:00} pads the whole
        // part to as many digits as it has zeros, and {N:0.00} adds that many decimals.
        public void SetText(string sourceText, float arg0) { SetText(sourceText, arg0, 0f, 0f); }
        public void SetText(string sourceText, float arg0, float arg1) { SetText(sourceText, arg0, arg1, 0f); }

        public void SetText(string sourceText, float arg0, float arg1, float arg2)
        {
            if (sourceText == null) { text = ""; return; }
            float[] args = { arg0, arg1, arg2 };
            var sb = new StringBuilder();
            for (int i = 0; i < sourceText.Length; i++)
            {
                char c = sourceText[i];
                int close = c == '{' ? sourceText.IndexOf('}', i) : -1;
                if (close > i + 1 && sourceText[i + 1] >= '0' && sourceText[i + 1] <= '2')
                {
                    int arg = sourceText[i + 1] - '0';
                    int decimals = 0;
                    string spec = sourceText.Substring(i + 2, close - i - 2);
                    string zeros = spec.StartsWith(":0") ? spec.Substring(1) : null;
                    if (zeros == null && spec.StartsWith(":")) int.TryParse(spec.Substring(1), out decimals);
                    sb.Append(args[arg].ToString(zeros ?? "F" + decimals, CultureInfo.InvariantCulture));
                    i = close;
                    continue;
                }
                sb.Append(c);
            }
            text = sb.ToString();
        }

        public TMP_FontAsset font
        {
            get { return _font ?? (_font = TMP_Settings.defaultFontAsset); }
            set
            {
                if (_font == value) return;
                _font = value;
                fontSharedMaterial = null;
                Changed();
            }
        }

        // World text's renderer draws with it.
        public Material fontSharedMaterial
        {
            get { return _sharedMaterial ?? (font != null ? font.material : null); }
            set
            {
                _sharedMaterial = value;
                MeshRenderer r = GetComponent<MeshRenderer>();
                if (r != null) r.sharedMaterial = fontSharedMaterial;
            }
        }

        public override Material material
        {
            get { return fontSharedMaterial; }
            set { fontSharedMaterial = value; }
        }

        public float fontSize { get { return _fontSize; } set { _fontSize = value; Changed(); } }
        public float fontSizeMin { get { return _fontSizeMin; } set { _fontSizeMin = value; Changed(); } }
        public float fontSizeMax { get { return _fontSizeMax; } set { _fontSizeMax = value; Changed(); } }
        public bool enableAutoSizing { get { return _autoSize; } set { _autoSize = value; Changed(); } }
        public FontStyles fontStyle { get { return _style; } set { _style = value; Changed(); } }
        public TextAlignmentOptions alignment { get { return _alignment; } set { _alignment = value; Changed(); } }
        public TextWrappingModes textWrappingMode { get { return _wrapping; } set { _wrapping = value; Changed(); } }
        public TextOverflowModes overflowMode { get { return _overflow; } set { _overflow = value; Changed(); } }
        public float characterSpacing { get { return _characterSpacing; } set { _characterSpacing = value; Changed(); } }
        public float lineSpacing { get { return _lineSpacing; } set { _lineSpacing = value; Changed(); } }
        public Vector4 margin { get { return _margin; } set { _margin = value; Changed(); } }
        public bool richText { get { return _richText; } set { _richText = value; Changed(); } }
        public int maxVisibleCharacters { get { return _maxVisible; } set { _maxVisible = value; Changed(); } }

        /// <summary>
        /// The colour is only stored here; TMP also writes it to the outline colour of the text's
        /// material.
        /// </summary>
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        public float alpha
        {
            get { return color.a; }
            set { Color c = color; c.a = value; color = c; }
        }

        private void Changed()
        {
            _dirty = true;
            SetVerticesDirty();
        }

        // The last layout hid lines that did not fit (Truncate or Ellipsis).
        public bool isTextTruncated
        {
            get
            {
                LayOutIfChanged();
                return _truncated;
            }
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                LayOutIfChanged();
                return _info;
            }
        }

        // The box of the visible characters, in the rect's space.
        public Bounds textBounds
        {
            get
            {
                LayOutIfChanged();
                bool any = false;
                Vector3 min = Vector3.zero, max = Vector3.zero;
                for (int i = 0; i < _info.characterCount; i++)
                {
                    TMP_CharacterInfo ch = _info.characterInfo[i];
                    if (!ch.isVisible) continue;
                    min = any ? Vector3.Min(min, ch.bottomLeft) : ch.bottomLeft;
                    max = any ? Vector3.Max(max, ch.topRight) : ch.topRight;
                    any = true;
                }
                Bounds b = new Bounds();
                b.SetMinMax(min, max);
                return b;
            }
        }

        public float preferredWidth => GetPreferredValues(_text, float.PositiveInfinity, float.PositiveInfinity).x;

        public float preferredHeight
        {
            get
            {
                RectTransform rt = rectTransform;
                float w = rt != null ? rt.rect.width : float.PositiveInfinity;
                return GetPreferredValues(_text, w, float.PositiveInfinity).y;
            }
        }

        public Vector2 GetPreferredValues() { return GetPreferredValues(_text, float.PositiveInfinity, float.PositiveInfinity); }
        public Vector2 GetPreferredValues(float width, float height) { return GetPreferredValues(_text, width, height); }
        public Vector2 GetPreferredValues(string text) { return GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity); }

        // The size the text needs: its widest line and its lines' height, wrapped to the width
        // given (less the margins), at the font size (the largest one when auto-sizing).
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float size = _autoSize ? _fontSizeMax : _fontSize;
            bool wrap = _wrapping == TextWrappingModes.Normal || _wrapping == TextWrappingModes.PreserveWhitespace;
            float innerWidth = wrap && !float.IsInfinity(width) ? width - _margin.x - _margin.z : float.PositiveInfinity;
            Layout layout = Lay(text ?? "", size, innerWidth);
            return new Vector2(layout.Width + _margin.x + _margin.z, layout.Height + _margin.y + _margin.w);
        }

        /// <summary>
        /// Both arguments are ignored here and layout always runs, even on an inactive object,
        /// which TMP skips unless ignoreActiveState is true.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            _dirty = true;
            LayOutIfChanged();
        }

        /// <summary>
        /// Does nothing here; TMP recomputes the mesh padding from the material's outline and
        /// underlay settings.
        /// </summary>
        public void UpdateMeshPadding() { }

        public override void Rebuild() { ForceMeshUpdate(); }

        protected override void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }

        // ---- layout ----

        private struct Glyph
        {
            public char Character;
            public int Link;
        }

        private struct Line
        {
            public int First, Count;
            public float Width;
        }

        private sealed class Layout
        {
            public List<Glyph> Glyphs;
            public List<Line> Lines = new List<Line>();
            public List<TMP_LinkInfo> Links;
            public float Size, Scale, Advance, LineHeight, Width, Height;
        }

        private void LayOutIfChanged()
        {
            RectTransform rt = rectTransform;
            Rect r = rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
            if (!_dirty && r == _laidOutRect) return;
            _dirty = false;
            _laidOutRect = r;
            LayOut(r);
        }

        private void LayOut(Rect r)
        {
            float innerW = Mathf.Max(0f, r.width - _margin.x - _margin.z);
            float innerH = Mathf.Max(0f, r.height - _margin.y - _margin.w);
            bool wrap = _wrapping == TextWrappingModes.Normal || _wrapping == TextWrappingModes.PreserveWhitespace;
            float wrapWidth = wrap ? innerW : float.PositiveInfinity;

            float size = _fontSize;
            if (_autoSize)
            {
                // The largest size between the bounds whose layout fits the rect.
                float lo = Mathf.Min(_fontSizeMin, _fontSizeMax), hi = Mathf.Max(_fontSizeMin, _fontSizeMax);
                size = lo;
                if (Fits(Lay(_text, hi, wrapWidth), innerW, innerH)) size = hi;
                else
                {
                    for (int i = 0; i < 12; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Fits(Lay(_text, mid, wrapWidth), innerW, innerH)) lo = size = mid;
                        else hi = mid;
                    }
                }
                _fontSize = size;
            }
            Layout layout = Lay(_text, size, wrapWidth);
            Fill(layout, r, innerH);
        }

        private static bool Fits(Layout l, float w, float h)
        {
            return l.Width <= w + 0.001f && l.Height <= h + 0.001f;
        }

        private Layout Lay(string source, float size, float wrapWidth)
        {
            var layout = new Layout { Links = new List<TMP_LinkInfo>() };
            layout.Glyphs = Parse(source, layout.Links);
            FaceInfoOf(out float pointSize, out float faceScale);
            layout.Size = size;
            layout.Scale = size / pointSize * faceScale * UnitScale;
            float em = size * UnitScale;
            layout.Advance = em * AdvanceEm + _characterSpacing * 0.01f * em;
            layout.LineHeight = em * LineEm + _lineSpacing * 0.01f * em;

            List<Glyph> g = layout.Glyphs;
            int start = 0;
            while (start <= g.Count)
            {
                int end = start;
                int lastSpace = -1;
                bool broke = false;
                while (end < g.Count && g[end].Character != '\n')
                {
                    if (g[end].Character == ' ') lastSpace = end;
                    float w = (end - start + 1) * layout.Advance;
                    if (w > wrapWidth && end > start && g[end].Character != ' ')
                    {
                        // Wrap at the last space of the line, else mid-word.
                        int cut = lastSpace > start ? lastSpace : end;
                        AddLine(layout, start, cut - start);
                        start = lastSpace > start ? lastSpace + 1 : end;
                        broke = true;
                        break;
                    }
                    end++;
                }
                if (broke) continue;
                AddLine(layout, start, end - start);
                start = end + 1;
                if (end >= g.Count) break;
            }
            float em2 = size * UnitScale;
            layout.Height = layout.Lines.Count == 0 ? 0f
                : (layout.Lines.Count - 1) * layout.LineHeight + em2 * (AscentEm + DescentEm);
            return layout;
        }

        private static void AddLine(Layout layout, int first, int count)
        {
            int visibleEnd = count;
            while (visibleEnd > 0 && layout.Glyphs[first + visibleEnd - 1].Character == ' ') visibleEnd--;
            float width = visibleEnd * layout.Advance;
            layout.Lines.Add(new Line { First = first, Count = count, Width = width });
            layout.Width = Mathf.Max(layout.Width, width);
        }

        private void FaceInfoOf(out float pointSize, out float faceScale)
        {
            TMP_FontAsset f = font;
            pointSize = f != null && f.faceInfo.pointSize > 0 ? f.faceInfo.pointSize : 90f;
            faceScale = f != null && f.faceInfo.scale > 0f ? f.faceInfo.scale : 1f;
        }

        // The characters shown: rich-text tags removed (links kept as spans), case styles applied.
        private List<Glyph> Parse(string source, List<TMP_LinkInfo> links)
        {
            var glyphs = new List<Glyph>(source.Length);
            int openLink = -1;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '<' && _richText)
                {
                    int close = source.IndexOf('>', i);
                    if (close > i)
                    {
                        string tag = source.Substring(i + 1, close - i - 1);
                        // A noparse tag is only dropped here, and the tags after it are still
                        // parsed; TMP shows them as text until the closing noparse. A sprite tag
                        // adds no glyph here, where TMP draws one.
                        if (IsTag(tag))
                        {
                            string lower = tag.ToLowerInvariant();
                            if (lower.StartsWith("link"))
                            {
                                string id = tag.Length > 5 ? tag.Substring(5).Trim('"', '\'') : "";
                                links.Add(new TMP_LinkInfo { linkId = id, linkTextfirstCharacterIndex = glyphs.Count });
                                openLink = links.Count - 1;
                            }
                            else if (lower == "/link" && openLink >= 0)
                            {
                                TMP_LinkInfo l = links[openLink];
                                l.linkTextLength = glyphs.Count - l.linkTextfirstCharacterIndex;
                                links[openLink] = l;
                                openLink = -1;
                            }
                            else if (lower == "br")
                            {
                                glyphs.Add(new Glyph { Character = '\n', Link = openLink });
                            }
                            i = close;
                            continue;
                        }
                    }
                }
                if (c == '\r') continue;
                // Small caps become capitals at full size here; TMP draws the lowercase letters as
                // smaller capitals.
                if ((_style & (FontStyles.UpperCase | FontStyles.SmallCaps)) != 0) c = char.ToUpperInvariant(c);
                else if ((_style & FontStyles.LowerCase) != 0) c = char.ToLowerInvariant(c);
                glyphs.Add(new Glyph { Character = c, Link = openLink });
            }
            return glyphs;
        }

        private static readonly string[] s_tags =
        {
            "b", "i", "u", "s", "color", "size", "link", "br", "sup", "sub", "mark", "alpha", "font", "material",
            "sprite", "voffset", "space", "cspace", "mspace", "nobr", "noparse", "lowercase", "uppercase",
            "smallcaps", "align", "indent", "line-height", "line-indent", "margin", "pos", "width", "style",
            "rotate", "allcaps", "strikethrough", "underline", "gradient",
        };

        private static bool IsTag(string tag)
        {
            string t = tag.StartsWith("/") ? tag.Substring(1) : tag;
            if (t.StartsWith("#")) return true;
            int end = 0;
            while (end < t.Length && (char.IsLetter(t[end]) || t[end] == '-')) end++;
            string name = t.Substring(0, end).ToLowerInvariant();
            return Array.IndexOf(s_tags, name) >= 0;
        }

        private void Fill(Layout layout, Rect r, float innerH)
        {
            int h = (int)_alignment & 0xFF;
            int v = (int)_alignment & 0xFF00;
            float em = layout.Size * UnitScale;
            float left = r.xMin + _margin.x, right = r.xMax - _margin.z;
            float top = r.yMax - _margin.y, bottom = r.yMin + _margin.w;

            // The first line's baseline.
            float firstBase;
            // Baseline, Midline and Capline alignments are placed as Middle here; TMP sets them by
            // lines of the text, for example putting the baseline at the rect's middle for
            // Baseline.
            if (v == 256) firstBase = top - em * AscentEm;
            else if (v == 1024) firstBase = bottom + em * DescentEm + (layout.Lines.Count - 1) * layout.LineHeight;
            else firstBase = (top + bottom) * 0.5f + layout.Height * 0.5f - em * AscentEm;

            int count = layout.Glyphs.Count;
            var info = new TMP_TextInfo
            {
                characterCount = count,
                characterInfo = new TMP_CharacterInfo[Math.Max(8, count)],
                lineCount = layout.Lines.Count,
                linkCount = layout.Links.Count,
                linkInfo = layout.Links.ToArray(),
            };
            // Ellipsis hides whole lines here, just as Truncate does; TMP also ends the last line
            // shown with an ellipsis character.
            bool cut = _overflow == TextOverflowModes.Truncate || _overflow == TextOverflowModes.Ellipsis;
            _truncated = false;
            for (int li = 0; li < layout.Lines.Count; li++)
            {
                Line line = layout.Lines[li];
                float baseLine = firstBase - li * layout.LineHeight;
                // Justified and flush lines start at the left edge here; TMP spreads their words
                // over the width.
                float x = (h & 2) != 0 ? (left + right - line.Width) * 0.5f
                    : (h & 4) != 0 ? right - line.Width
                    : left;
                bool lineShown = !cut || li == 0 || baseLine - em * DescentEm >= bottom - 0.001f;
                _truncated |= !lineShown;
                int end = Math.Min(count, line.First + line.Count + 1);
                for (int i = line.First; i < end; i++)
                {
                    char c = layout.Glyphs[i].Character;
                    bool inLine = i < line.First + line.Count;
                    float asc = baseLine + em * AscentEm, desc = baseLine - em * DescentEm;
                    info.characterInfo[i] = new TMP_CharacterInfo
                    {
                        character = c,
                        index = i,
                        lineNumber = li,
                        isVisible = inLine && lineShown && !char.IsWhiteSpace(c) && i < _maxVisible,
                        pointSize = layout.Size,
                        scale = layout.Scale,
                        origin = x,
                        xAdvance = x + layout.Advance,
                        baseLine = baseLine,
                        ascender = asc,
                        descender = desc,
                        bottomLeft = new Vector3(x, desc, 0f),
                        topLeft = new Vector3(x, asc, 0f),
                        topRight = new Vector3(x + layout.Advance, asc, 0f),
                        bottomRight = new Vector3(x + layout.Advance, desc, 0f),
                    };
                    if (inLine) x += layout.Advance;
                }
            }
            _info = info;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        internal override Vector2 DefaultSize => new Vector2(200f, 50f);
    }

    // World-space text, drawn by its MeshRenderer (with the font's material); TMP measures it in
    // tenths of the UI text's units.
    [RequireComponent(typeof(MeshRenderer))]
    [RequireComponent(typeof(MeshFilter))]
    public class TextMeshPro : TMP_Text
    {
        internal override float UnitScale => 0.1f;
        internal override Vector2 DefaultSize => new Vector2(20f, 5f);

        protected override void Awake()
        {
            base.Awake();
            fontSharedMaterial = fontSharedMaterial;
        }
    }
}
