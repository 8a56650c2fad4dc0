using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    // ---- FovArt: two boxes inside each other, at the real fov ratio ----

    /// <summary>
    /// The fov preview is the whole screen as a box and the shrunken view inside it, with the area
    /// outside the view dimmed by scrims and the degrees written in the view's corner.
    /// </summary>
    public sealed class FovArt
    {
        public PreviewPane Pane;
        public RawImage Card;
        public readonly Image[] Scrims = new Image[4];
        public RectTransform Inner;
        public Image InnerEdge;
        public TextMeshProUGUI Label;

        public TextMeshProUGUI Full;

        /// <summary>The last fov painted, so a held slider key is not a rebuild a frame.</summary>
        public float Fov { get; private set; } = -1f;

        /// <summary>The last scrim alpha painted.</summary>
        public float ScrimAlpha { get; private set; } = -1f;

        public static FovArt Build(MenuUi ui, RectTransform parent)
        {
            FovArt a = new FovArt();
            a.Pane = PreviewArt.MakePane(ui, parent, "Fov", 248f, "16:9 SCREEN; WIDER SCREENS SEE MORE AT THE SIDES");
            a.Card = PreviewArt.MakeCard(ui, a.Pane.Frame, false);
            for (int i = 0; i < 4; i++)
            {
                a.Scrims[i] = ui.MakeImage(a.Pane.Frame, "Scrim " + i, UiTheme.BackdropScrim, false);
            }
            a.Inner = ui.MakeGroup(a.Pane.Frame, "View");
            a.InnerEdge = ui.MakeImage(a.Inner, "Edge", UiTheme.Text, false);
            UiSprites.Apply(a.InnerEdge, UiSprites.RoundedOutline(2f, 2f));
            MenuUi.Stretch(a.InnerEdge.rectTransform);
            a.Label = ui.MakeText(a.Pane.Frame, "Degrees", 22f, TextAlignmentOptions.TopLeft, UiTheme.Text, "");
            a.Full = ui.MakeText(a.Pane.Frame, "Full", 18f, TextAlignmentOptions.TopRight, UiTheme.TextMute, PreviewLook.FovFullLabel);
            PreviewArt.Place(a.Full.rectTransform, 352f, 4f, 80f, 24f);
            return a;
        }

        /// <summary>
        /// Show the box at this fov.
        /// </summary>
        public void Paint(float fov)
        {
            float al = Mathf.Clamp01(PreviewLook.FovScrimAlpha);
            if (Mathf.Abs(al - ScrimAlpha) >= 0.0001f)
            {
                ScrimAlpha = al;
                Color c = UiTheme.BackdropScrim;
                c.a = al;
                for (int i = 0; i < Scrims.Length; i++)
                {
                    Scrims[i].color = c;
                }
            }
            if (Mathf.Abs(fov - Fov) < 0.001f)
            {
                return;
            }
            Fov = fov;
            float cw = 440f;
            float ch = 248f;
            float iw = PreviewLook.FovInnerWidth(fov);
            float ih = PreviewLook.FovInnerHeight(fov);
            float left = (cw - iw) * 0.5f;
            float bottom = (ch - ih) * 0.5f;
            PreviewArt.Place(Inner, left, bottom, iw, ih);
            PreviewArt.Place(Scrims[0].rectTransform, 0, 0, cw, bottom);
            PreviewArt.Place(Scrims[1].rectTransform, 0, bottom + ih, cw, bottom);
            PreviewArt.Place(Scrims[2].rectTransform, 0, bottom, left, ih);
            PreviewArt.Place(Scrims[3].rectTransform, left + iw, bottom, left, ih);
            PreviewArt.Place(Label.rectTransform, left + 8, bottom + 4, Mathf.Max(0, iw - 16), 30);
            Label.SetText(PreviewLook.FovLabel(fov));
        }
    }

    // ---- SensitivityArt: a pad ------------------------------------------------

    /// <summary>
    /// The sensitivity preview: a 50 cm pad with a marker at the distance one turn takes, the
    /// number above it and the hip setting's marker beside it while aimed.
    /// </summary>
    public sealed class SensitivityArt
    {
        public PreviewPane Pane;
        public TextMeshProUGUI Number, Line;
        public Image Track;
        public Image[] Ticks;
        public Image Marker;

        public Image HipMarker;

        public TextMeshProUGUI Zero, End;

        public float Cm { get; private set; }
        public float HipCm { get; private set; }
        public bool Aimed { get; private set; }

        // The card's rows, in the card's own downward space.
        const float NumberY = 20f;
        const float LineY = 80f;
        const float TrackY = 146f;
        const float EndsY = 182f;

        public static SensitivityArt Build(MenuUi ui, RectTransform parent)
        {
            SensitivityArt a = new SensitivityArt();
            a.Pane = PreviewArt.MakePane(ui, parent, "Sensitivity", 248f, "THE BAR IS 50 CM OF MOUSEPAD");
            float span = 392f;
            float left = 24f;
            a.Number = ui.MakeText(a.Pane.Frame, "Number", 48f, TextAlignmentOptions.TopLeft, UiTheme.Text, "");
            PreviewArt.Place(a.Number.rectTransform, left, NumberY, span, 56f);
            a.Line = ui.MakeText(a.Pane.Frame, "Line", 18f, TextAlignmentOptions.TopLeft, UiTheme.TextDim, "ONE FULL TURN AT 800 DPI");
            a.Line.characterSpacing = 8f;
            PreviewArt.Place(a.Line.rectTransform, left, LineY, span, 26f);

            // The pad: 50 cm across the span.
            a.Track = ui.MakeImage(a.Pane.Frame, "Pad", UiTheme.StrokeStrong, false);
            PreviewArt.Place(a.Track.rectTransform, left, TrackY, span, 24f);

            // Ten-centimetre ticks under the pad.
            int ticks = Mathf.RoundToInt(50f / 10f) + 1;
            a.Ticks = new Image[ticks];
            for (int t = 0; t < ticks; t++)
            {
                float x = left + PreviewLook.MarkerX(t * 10f, span) - 1f;
                a.Ticks[t] = ui.MakeImage(a.Pane.Frame, "Tick " + t, UiTheme.TextMute, false);
                PreviewArt.Place(a.Ticks[t].rectTransform, x, 160f, 2f, 10f);
            }
            float markY = TrackY - 6f;
            a.HipMarker = ui.MakeImage(a.Pane.Frame, "Hip", UiTheme.TextDim, false);
            PreviewArt.Place(a.HipMarker.rectTransform, left, markY, 4f, 36f);
            a.Marker = ui.MakeImage(a.Pane.Frame, "Mark", UiTheme.Accent, false);
            PreviewArt.Place(a.Marker.rectTransform, left, markY, 4f, 36f);
            a.Zero = ui.MakeText(a.Pane.Frame, "Zero", 18f, TextAlignmentOptions.TopLeft, UiTheme.TextMute, "0");
            PreviewArt.Place(a.Zero.rectTransform, left, EndsY, 80f, 24f);
            a.End = ui.MakeText(a.Pane.Frame, "End", 18f, TextAlignmentOptions.TopRight, UiTheme.TextMute, PreviewLook.CmText(50f));
            PreviewArt.Place(a.End.rectTransform, left + span - 120f, EndsY, 120f, 24f);
            return a;
        }

        /// <summary>The marker's x on the bar, measured from the bar's left end.</summary>
        public float MarkerOnBar
        {
            get
            {
                float left = 24f;
                return Marker.rectTransform.anchoredPosition.x + 2f - left;
            }
        }

        public void Paint(float hipCm, float cm, bool aimed, string caption)
        {
            HipCm = hipCm;
            Cm = cm;
            Aimed = aimed;
            float left = 24f;
            SetText(Number, PreviewLook.CmText(cm));
            SetText(Line, aimed ? "ONE AIMED TURN AT 800 DPI" : "ONE FULL TURN AT 800 DPI");
            Vector2 p = Marker.rectTransform.anchoredPosition;
            Marker.rectTransform.anchoredPosition = new Vector2(left + PreviewLook.MarkerX(cm, 392f) - 2f, p.y);
            // Where the hip setting is, shown only while the aimed setting is painted.
            Vector2 h = HipMarker.rectTransform.anchoredPosition;
            HipMarker.rectTransform.anchoredPosition = new Vector2(left + PreviewLook.MarkerX(hipCm, 392f) - 2f, h.y);
            if (HipMarker.gameObject.activeSelf != aimed)
            {
                HipMarker.gameObject.SetActive(aimed);
            }
            SetText(Pane.Caption, caption ?? "THE BAR IS 50 CM OF MOUSEPAD");
        }

        static void SetText(TMP_Text t, string text)
        {
            if (t != null && t.text != text)
            {
                t.SetText(text);
            }
        }
    }

    /// <summary>
    /// The preset preview: a table, one column per tier and one row per setting it sets.
    /// The values are what each tier writes, not the live option values.
    /// </summary>
    public sealed class PresetArt
    {
        public PreviewPane Pane;
        public Image Bar;
        public TextMeshProUGUI[] Headers;
        public TextMeshProUGUI[] RowLabels;
        public TextMeshProUGUI[,] Values;

        /// <summary>The row pitch the table was built at.</summary>
        public float RowPitch { get; private set; }

        /// <summary>The coloured column the preset currently sets.</summary>
        public int Column { get; private set; } = -2;

        /// <summary>Width of one column.</summary>
        public static float ColumnWidth => 416f / QualityTiers.Count;

        /// <summary>Left edge of a column, in the frame's own space.</summary>
        public static float ColumnX(int tier) => 12f + tier * ColumnWidth;

        public static PresetArt Build(MenuUi ui, RectTransform parent)
        {
            return Build(ui, parent, PreviewLook.PresetFrameHeight);
        }

        /// <summary>
        /// The table, with its rows scaled to fit the given frame height.
        /// </summary>
        public static PresetArt Build(MenuUi ui, RectTransform parent, float frameHeight)
        {
            PresetArt a = new PresetArt();
            a.Pane = PreviewArt.MakePane(ui, parent, "Preset", frameHeight, "WHAT EACH PRESET SETS");
            int tiers = QualityTiers.Count;
            int rows = PreviewLook.PresetRows.Length;
            float rowPitch = PreviewLook.PresetRowPitch(frameHeight);
            float scale = rowPitch / 50f;
            float rowHeight = 22f * scale;
            float valueHeight = 26f * scale;
            float gap = 2f * scale;
            a.RowPitch = rowPitch;
            float colW = ColumnWidth;
            float y = 12f;

            a.Bar = ui.MakeImage(a.Pane.Frame, "Saved", UiTheme.Accent, false);
            PreviewArt.Place(a.Bar.rectTransform, ColumnX(0) + 8f, y, colW - 8f * 2, 3f);
            y += 3f;

            a.Headers = new TextMeshProUGUI[tiers];
            for (int c = 0; c < tiers; c++)
            {
                a.Headers[c] = ui.MakeText(a.Pane.Frame, "Tier " + QualityTiers.Names[c], 18f, TextAlignmentOptions.Center, UiTheme.TextDim, QualityTiers.Names[c]);
                PreviewArt.Place(a.Headers[c].rectTransform, ColumnX(c), y, colW, 28f);
            }
            y += 28f;

            a.RowLabels = new TextMeshProUGUI[rows];
            a.Values = new TextMeshProUGUI[rows, tiers];
            float labelWidth = 416f;
            for (int r = 0; r < rows; r++)
            {
                TextMeshProUGUI lab = ui.MakeText(a.Pane.Frame, "Row " + PreviewLook.PresetRows[r], 18f, TextAlignmentOptions.BottomLeft, UiTheme.TextMute, PreviewLook.PresetRows[r]);
                lab.characterSpacing = 8f;
                PreviewArt.Place(lab.rectTransform, 12f, y, labelWidth, rowHeight);
                a.RowLabels[r] = lab;
                y += rowHeight;
                for (int c = 0; c < tiers; c++)
                {
                    TextMeshProUGUI v = ui.MakeText(a.Pane.Frame, "Value " + r + " " + c, 22f, TextAlignmentOptions.Center, UiTheme.TextDim, PreviewLook.PresetValue(r, c));
                    PreviewArt.Place(v.rectTransform, ColumnX(c), y, colW, valueHeight);
                    a.Values[r, c] = v;
                }
                y += valueHeight + gap;
            }
            return a;
        }

        public void Paint(int column)
        {
            if (column == Column)
            {
                return;
            }
            Column = column;
            // A column outside the tiers (Custom) has no bar.
            bool on = column >= 0 && column < Headers.Length;
            if (Bar.gameObject.activeSelf != on)
            {
                Bar.gameObject.SetActive(on);
            }
            if (on)
            {
                Vector2 p = Bar.rectTransform.anchoredPosition;
                Bar.rectTransform.anchoredPosition = new Vector2(ColumnX(column) + 8f, p.y);
            }
            for (int c = 0; c < Headers.Length; c++)
            {
                Color col = c == column ? UiTheme.Text : UiTheme.TextDim;
                Headers[c].color = col;
                for (int r = 0; r < RowLabels.Length; r++)
                {
                    Values[r, c].color = col;
                }
            }
            // Custom has no column, so the caption says why.
            Pane.Caption.SetText(on ? "WHAT EACH PRESET SETS" : "CUSTOM: A ROW BELOW WAS CHANGED");
        }
    }

    // ---- SettingDef, SettingSwatches: what the shelf is ----

    /// <summary>
    /// Everything the generated settings card needs to draw a row and act on it. A card is data and
    /// this is the type the data is made of.
    /// </summary>
    public sealed class SettingDef
    {
        public string Key;
        public SettingsTab Tab;
        public string Section;
        public string Label;
        public string Help;
        public SettingKind Kind;
        public float Min, Max, Step, Default;

        /// <summary>One keyboard or pad step on a slider, when the author gives one.</summary>
        public float KeyStep;

        /// <summary>
        /// How many steps a numeric range is cut into when the author did not give a KeyStep.
        /// </summary>
        public const float KeyStepsPerRange = 20f;

        public string[] Choices;

        /// <summary>
        /// The stored number beside each Choice, when the two differ, or null for the plain
        /// index-valued choice.
        /// </summary>
        public float[] ChoiceValues;

        /// <summary>
        /// A row whose words are probed at runtime rather than written. Null is an ordinary row,
        /// which reads <see cref="Choices"/>.
        /// </summary>
        public Func<string[]> ChoicesSource;
        public Func<float> Read;
        public Action<float> Write;
        public Func<float, string> Format;
        public Func<bool> Enabled;

        /// <summary>Which platforms' builds offer this row.</summary>
        public SettingPlatforms Platforms = SettingPlatforms.All;

        public bool AvailableOn(SettingPlatforms platform) { return (Platforms & platform) != 0; }
        public bool IsEnabled { get { return Enabled == null || Enabled(); } }

        /// <summary>The row's words this instant: the probed list, or <see cref="Choices"/>.</summary>
        public string[] CurrentChoices => ChoicesSource != null ? (ChoicesSource() ?? new string[0]) : (Choices ?? new string[0]);

        public float Sanitise(float value)
        {
            if (Kind == SettingKind.Choice)
            {
                return ChoiceValue(ChoiceIndexOf(value));
            }
            if (Kind == SettingKind.Toggle)
            {
                return value >= 0.5f ? 1f : 0f;
            }
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                value = Default;
            }

            float clamped = Mathf.Clamp(value, Min, Max);
            if (Step > 0f)
            {
                clamped = Mathf.Clamp(Min + Mathf.Round((clamped - Min) / Step) * Step, Min, Max);
            }
            return clamped;
        }

        /// <summary>
        /// One keyboard or pad press on a slider row: KeyStep where the author gave one, otherwise a
        /// nice fraction of the range, either of them snapped to the author's Step. Zero for rows
        /// that are not sliders or have no range.
        /// </summary>
        public float KeyStepOrDefault
        {
            get
            {
                if (Kind != SettingKind.Slider)
                {
                    return 0f;
                }
                float range = Max - Min;
                if (!(range > 0f) || float.IsInfinity(range))
                {
                    return 0f;
                }
                // The author's own number, when they have one.
                if (KeyStep > 0f && !float.IsInfinity(KeyStep))
                {
                    return SnapToStep(KeyStep, Step);
                }
                return NiceStep(range / KeyStepsPerRange, Step);
            }
        }

        /// <summary>
        /// The 1, 2, 5 or 10 times a power of ten nearest <paramref name="raw"/>: a nice number to
        /// step by, snapped to the author's Step.
        /// </summary>
        public static float NiceStep(float raw) { return NiceStep(raw, 0f); }

        static readonly double[] NiceMantissas = { 1d, 2d, 5d, 10d };

        public static float NiceStep(float raw, float step)
        {
            if (!(raw > 0f) || float.IsInfinity(raw))
            {
                return step > 0f && !float.IsInfinity(step) ? step : 0f;
            }
            double r = raw;
            double order = Math.Pow(10d, Math.Floor(Math.Log10(r)));
            double best = order;
            double bestDist = double.MaxValue;
            for (int i = 0; i < NiceMantissas.Length; i++)
            {
                double candidate = NiceMantissas[i] * order;
                double dist = Math.Abs(Math.Log(candidate / r));
                if (dist < bestDist)
                {
                    best = candidate;
                    bestDist = dist;
                }
            }
            return SnapToStep((float)best, step);
        }

        static float SnapToStep(float value, float step)
        {
            if (!(step > 0f) || float.IsInfinity(step))
            {
                return value;
            }
            // Rounded onto the author's ladder, never below one Step; a value already on the
            // step is returned untouched.
            double snapped = Math.Max(1d, Math.Round(value / (double)step)) * step;
            if (Math.Abs(snapped - value) <= step * 0.0001d)
            {
                return value;
            }
            return (float)snapped;
        }

        /// <summary>
        /// Index into Choices, resolving a stored number that came from ChoiceValues or from an
        /// index-valued save.
        /// </summary>
        public int ChoiceIndexOf(float value)
        {
            if (ChoiceValues == null || ChoiceValues.Length == 0)
            {
                int n = CurrentChoices.Length;
                return n == 0 ? 0 : Mathf.Clamp(Mathf.RoundToInt(value), 0, n - 1);
            }
            int best = 0;
            float bestDist = float.MaxValue;
            for (int i = 0; i < ChoiceValues.Length; i++)
            {
                float d = Mathf.Abs(ChoiceValues[i] - value);
                if (d < bestDist)
                {
                    best = i;
                    bestDist = d;
                }
            }
            return best;
        }

        /// <summary>The stored number that choice <paramref name="index"/> is kept under.</summary>
        public float ChoiceValue(int index)
        {
            if (ChoiceValues == null || ChoiceValues.Length == 0)
            {
                int n = CurrentChoices.Length;
                return n == 0 ? 0f : Mathf.Clamp(index, 0, n - 1);
            }
            return ChoiceValues[Mathf.Clamp(index, 0, ChoiceValues.Length - 1)];
        }

        /// <summary>The words a row is saying this instant, from its Format if it has one.</summary>
        public string Display(float value) { return Format != null ? Format(value) : DefaultFormat(value); }

        public string DefaultFormat(float value)
        {
            if (Kind == SettingKind.Toggle)
            {
                return value >= 0.5f ? "ON" : "OFF";
            }
            if (Kind == SettingKind.Choice)
            {
                string[] ch = CurrentChoices;
                int i = ChoiceIndexOf(value);
                return i >= 0 && i < ch.Length ? ch[i] : "";
            }
            return value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Which settings make a swatch, and the swatch under the value: the crosshair colour and the
    /// reticle.
    /// </summary>
    public static class SettingSwatches
    {
        /// <summary>The swatch's outline, so a colour near the panel does not vanish into it.</summary>
        public static Color Outline => CrosshairLook.OutlineColour;

        public const float OutlineWidth = 1f;

        /// <summary>How faded a swatch is once its row is disabled: still legible, plainly off.</summary>
        public const float DisabledAlpha = 0.38f;

        /// <summary>Side of the chip.</summary>
        public static float Size = 18f;

        /// <summary>Space between the chip and the word.</summary>
        public static float Gap = 10f;

        /// <summary>Corner radius of the chip on kits that round their corners.</summary>
        public static float Radius = 2f;

        /// <summary>Half the room the chip and its gap take, which the word gives way by.</summary>
        public static float WordShift => (Size + Gap) * 0.5f;

        /// <summary>The chip's centre x, left of a centred word of this width.</summary>
        public static float ChipCentreX(float wordWidth)
        {
            return -(Size + Gap + Mathf.Max(0f, wordWidth)) * 0.5f + Size * 0.5f;
        }

        /// <summary>True for a setting that shows its value as a colour.</summary>
        public static bool Has(string key) { return key == "solrivio.crosshair.colour" || key == "solrivio.reticle.v1"; }

        /// <summary>The colour <paramref name="index"/> stands for under a key, or false when none does.</summary>
        public static bool For(string key, int index, out Color c)
        {
            if (key == "solrivio.crosshair.colour")
            {
                c = CrosshairLook.ColourFor(index);
                return true;
            }
            if (key == "solrivio.reticle.v1")
            {
                c = ReticleSwatch.Tint(index, true);
                return true;
            }
            c = Color.clear;
            return false;
        }

        /// <summary>
        /// The colour actually drawn: the real one when the row works, the same one faded when it
        /// does not.
        /// </summary>
        public static Color Drawn(Color c, bool live)
        {
            if (!live)
            {
                c.a *= DisabledAlpha;
            }
            return c;
        }
    }

    /// <summary>
    /// A settings row's value, shown as the colour it stands for beside its word.
    /// </summary>
    public sealed class SettingSwatch
    {
        public Image Fill, Edge;
        public TextMeshProUGUI Word;
        public string Key;

        /// <summary>The colour the chip is drawn at right now.</summary>
        public Color Painted { get; private set; }

        /// <summary>True when the row is live, false when the colour is drawn faded.</summary>
        public bool PaintedLive { get; private set; }

        public static SettingSwatch Build(MenuUi ui, MenuOptionRow option, string key)
        {
            if (ui == null || option == null || option.Value == null || !SettingSwatches.Has(key))
            {
                return null;
            }
            SettingSwatch w = new SettingSwatch();
            w.Key = key;
            w.Word = option.Value;
            RectTransform parent = w.Word.rectTransform;
            float r = UiTheme.Kit == KitStyle.Block ? 0f : SettingSwatches.Radius;
            w.Edge = ui.MakeImage(parent, "Swatch Edge", SettingSwatches.Outline, false);
            UiSprites.Apply(w.Edge, UiSprites.Rounded(r > 0f ? r + 1f : 0f));
            w.Fill = ui.MakeImage(w.Edge.rectTransform, "Swatch", Color.white, false);
            UiSprites.Apply(w.Fill, UiSprites.Rounded(r));
            RectTransform rt = w.Fill.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(SettingSwatches.OutlineWidth, SettingSwatches.OutlineWidth);
            rt.offsetMax = new Vector2(-SettingSwatches.OutlineWidth, -SettingSwatches.OutlineWidth);
            w.Edge.raycastTarget = false;
            w.Fill.raycastTarget = false;
            return w;
        }

        public void Paint(int index, bool live)
        {
            Color c;
            if (!SettingSwatches.For(Key, index, out c))
            {
                return;
            }
            Painted = c;
            PaintedLive = live;
            if (Fill != null)
            {
                Fill.color = SettingSwatches.Drawn(c, live);
            }
            if (Edge != null)
            {
                Edge.color = SettingSwatches.Drawn(SettingSwatches.Outline, live);
            }
            Place();
        }

        /// <summary>
        /// Shift the word by its left margin and put the chip in the room that leaves, left of the
        /// word; see <see cref="SettingSwatches.ChipCentreX"/>.
        /// </summary>
        public void Place()
        {
            if (Word == null || Edge == null)
            {
                return;
            }
            float shift = SettingSwatches.WordShift;
            Vector4 m = Word.margin;
            float want = 2f * shift;
            if (m.x != want)
            {
                Word.margin = new Vector4(want, m.y, m.z, m.w);
            }
            // The word's own width, which decides where its left edge is.
            float width = string.IsNullOrEmpty(Word.text) ? 0f : Word.GetPreferredValues(Word.text).x;
            if (float.IsNaN(width) || width < 0f)
            {
                width = 0f;
            }
            float size = SettingSwatches.Size;
            RectTransform rt = Edge.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = new Vector2(SettingSwatches.ChipCentreX(width), 0f);
        }
    }

    // ---- SettingsBusPreview: a volume slider's sound ----

    /// <summary>
    /// A volume slider's sound. A change made by a press plays when the press is released; a change
    /// made otherwise plays once the value has stayed put for <see cref="KeyDelay"/>. Sounds are
    /// kept at least <see cref="Cooldown"/> apart, a sound inside it being deferred rather than
    /// dropped.
    /// </summary>
    public sealed class SettingsBusPreview : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler
    {
        /// <summary>The clock the preview reads, so a test can hold it still.</summary>
        public static Func<float> ClockForTests;
        static float Now => ClockForTests != null ? ClockForTests() : Time.unscaledTime;

        [NonSerialized] public SettingDef Def;
        [NonSerialized] public Slider Slider;

        /// <summary>How many preview sounds have played.</summary>
        public static int PlayedCount { get; private set; }

        /// <summary>How long a value must stay put before its sound plays.</summary>
        public static float KeyDelay = 0.35f;

        /// <summary>The least time between two preview sounds.</summary>
        public static float Cooldown = 0.25f;

        bool _down, _pressChanged;
        bool _armed, _deferred;
        float _armedAt;

        public bool Armed { get { return _armed; } }
        public bool Deferred { get { return _armed && _deferred; } }

        /// <summary>
        /// The sound a volume row previews with, or false for a key that has none.
        /// </summary>
        public static bool SoundFor(string key, out SoundId id)
        {
            switch (key)
            {
                case "solrivio.volume": id = SoundId.GunRifleClose; return true;
                case "solrivio.vol.owngun": id = SoundId.GunRifleClose; return true;
                case "solrivio.vol.remotegun": id = SoundId.GunRifleFar; return true;
                case "solrivio.vol.impact": id = SoundId.FragNear; return true;
                case "solrivio.vol.footstep": id = SoundId.StepConcrete; return true;
                case "solrivio.vol.ui": id = SoundId.UiHit; return true;
                default: id = SoundId.GunRifleClose; return false;
            }
        }

        /// <summary>True for the volume sliders this preview belongs to.</summary>
        public static bool IsVolumeRow(string key)
        {
            return key == "solrivio.volume" || key == "solrivio.vol.owngun"
                || key == "solrivio.vol.remotegun" || key == "solrivio.vol.impact" || key == "solrivio.vol.footstep" || key == "solrivio.vol.ui"
                || key == "solrivio.vol.ambience";
        }

        /// <summary>
        /// Put the preview on this row's slider, or null where the row is not a volume row.
        /// </summary>
        public static SettingsBusPreview Attach(MenuSliderRow row, SettingDef def)
        {
            if (row == null || row.Slider == null || def == null || !IsVolumeRow(def.Key))
            {
                return null;
            }
            SettingsBusPreview p = row.Slider.GetComponent<SettingsBusPreview>();
            if (p == null)
            {
                p = row.Slider.gameObject.AddComponent<SettingsBusPreview>();
            }
            if (p.Slider != null)
            {
                p.Slider.onValueChanged.RemoveListener(p.OnValue);
            }
            p.Def = def;
            p.Slider = row.Slider;
            p.Slider.onValueChanged.AddListener(p.OnValue);

            return p;
        }

        public void OnValue(float value)
        {
            if (_down)
            {
                _pressChanged = true;
                return;
            }
            _armed = true;
            _deferred = false;
            _armedAt = Now;
        }

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (eventData != null && eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left)
            {
                return;
            }
            // A change still waiting to sound is taken over by this press and answered at its
            // release.
            _pressChanged = _armed;
            _armed = false;
            _deferred = false;
            _down = true;
        }

        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (eventData != null && eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left)
            {
                return;
            }
            if (!_down)
            {
                return;
            }
            _down = false;
            bool pressed = _pressChanged;
            _pressChanged = false;
            // A press that changed the value sounds now; Play defers it while the cooldown runs.
            if (pressed)
            {
                Play(Now);
            }
        }

        void Update()
        {
            if (!_armed)
            {
                return;
            }
            Tick(Now);
        }

        /// <summary>
        /// One clock reading: play a waiting sound once its value has stayed put for
        /// <see cref="KeyDelay"/>, and never while a press is held.
        /// </summary>
        public void Tick(float now)
        {
            if (!_armed || _down)
            {
                return;
            }
            if (now - _armedAt + 0.0001f < KeyDelay)
            {
                return;
            }
            _armed = false;
            _deferred = false;
            Play(now);
        }

        void OnDisable()
        {
            // A window that closes while a slider is held or waiting never gets the up, so the
            // waiting sound is dropped.
            _down = false;
            _pressChanged = false;
            _armed = false;
            _deferred = false;
        }

        /// <summary>Whether a volume change at <paramref name="now"/> would be heard, and the sound.</summary>
        public bool CanPlay(float now, out SoundId id)
        {
            if (Def == null || !SoundFor(Def.Key, out id))
            {
                id = SoundId.GunRifleClose;
                return false;
            }
            if (_lastPlayed != float.NegativeInfinity && now - _lastPlayed + 0.0001f < Cooldown)
            {
                return false;
            }
            if (UiAudio.Muted || BenchRunner.PhotoMode)
            {
                return false;
            }
            if (!((Def.Read != null ? Def.Read() : 1f) > 0f))
            {
                return false;
            }
            // A silent master silences every other slider's preview.
            if (Def.Key != "solrivio.volume" && !(SoundMixer.MasterVolume > 0f))
            {
                return false;
            }
            return true;
        }

        float _lastPlayed = float.NegativeInfinity;

        /// <summary>True while the last preview sound is inside the cooldown.</summary>
        public bool CoolingDown(float now) { return now - _lastPlayed + 0.0001f < Cooldown; }

        /// <summary>
        /// Play this preview's sound now if it should, and say whether it did. Inside the cooldown the
        /// sound is deferred to the cooldown's end instead.
        /// </summary>
        public bool Play(float now)
        {
            SoundId id;
            // Within the cooldown, stay armed so that Tick plays it once the cooldown has lapsed.
            if (Def != null && SoundFor(Def.Key, out id) && now - _lastPlayed + 0.0001f < Cooldown)
            {
                _armed = true;
                _deferred = true;
                _armedAt = _lastPlayed + Cooldown - KeyDelay;
                return false;
            }
            if (!CanPlay(now, out id))
            {
                return false;
            }
            _lastPlayed = now;
            PlayedCount++;
            UiAudio.Play(id, 1f, 0f, 0f);
            return true;
        }
    }

    /// <summary>
    /// A command a card can carry in place of a choice or a number.
    /// </summary>
    public sealed class SettingAction
    {
        public readonly string Section;
        public readonly string Label;

        /// <summary>
        /// The words on the button, kept apart from the row's own <see cref="Label"/>.
        /// </summary>
        public readonly string ButtonLabel;
        public readonly string Help;
        public readonly Action Run;

        /// <summary>
        /// True where running the command leaves the game; false where the card is a prompt over a
        /// live match.
        /// </summary>
        public readonly bool LeavesTheGame;

        /// <summary>A command that leaves the game when run.</summary>
        public SettingAction(string section, string label, string buttonLabel, string help, Action run) : this(section, label, buttonLabel, help, run, true) { }

        public SettingAction(string section, string label, string buttonLabel, string help, Action run, bool leavesTheGame)
        {
            Section = section;
            Label = label;
            ButtonLabel = buttonLabel;
            Help = help;
            Run = run;
            LeavesTheGame = leavesTheGame;
        }
    }
}

namespace Solrivio.Game
{
    /// <summary>One preview pane in the settings help column: its caption over the framed drawing.</summary>
    public sealed class PreviewPane
    {
        public RectTransform Root;
        /// <summary>The drawing's frame; its art is placed from the frame's top-left corner.</summary>
        public RectTransform Frame;
        public TextMeshProUGUI Caption;
    }

    /// <summary>The shared pieces of the settings previews.</summary>
    public static class PreviewArt
    {
        public const float CaptionHeight = 32f;
        public const float CaptionGap = 8f;
        /// <summary>Where the preview cards come from, under a Resources folder.</summary>
        public const string CardResource = "MapCards/Shipment_0";

        /// <summary>A pane at the top of its parent: the frame of the given height, its caption under it.</summary>
        public static PreviewPane MakePane(MenuUi ui, RectTransform parent, string name, float frameHeight, string caption)
        {
            var pane = new PreviewPane();
            pane.Root = ui.MakeGroup(parent, "Preview " + name);
            MenuUi.Row(pane.Root, 0f, frameHeight + CaptionGap + CaptionHeight);
            pane.Frame = ui.MakeGroup(pane.Root, "Frame");
            MenuUi.Row(pane.Frame, 0f, frameHeight);
            Image ground = ui.MakeImage(pane.Frame, "Ground", UiTheme.Bg0, false);
            MenuUi.Stretch(ground.rectTransform);
            pane.Caption = ui.MakeText(pane.Root, "Caption", 18f, TextAlignmentOptions.TopLeft, UiTheme.TextDim, caption ?? "");
            pane.Caption.textWrappingMode = TextWrappingModes.Normal;
            MenuUi.Row(pane.Caption.rectTransform, frameHeight + CaptionGap, CaptionHeight);
            return pane;
        }

        /// <summary>A map picture filling the frame, behind whatever the preview draws over it.</summary>
        public static RawImage MakeCard(MenuUi ui, RectTransform frame, bool raycast)
        {
            var go = new GameObject("Card", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(frame, false);
            MenuUi.Stretch(rt);
            var card = go.AddComponent<RawImage>();
            card.raycastTarget = raycast;
            Sprite sprite = Resources.Load<Sprite>(CardResource);
            card.texture = sprite != null ? sprite.texture : null;
            card.color = sprite != null ? Color.white : UiTheme.PanelRaised;
            return card;
        }

        /// <summary>Place a rect by its top-left corner in its frame.</summary>
        public static void Place(RectTransform rt, float x, float y, float width, float height)
        {
            MenuUi.At(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(width, height));
        }
    }
}
