using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The numbers and words of the settings previews: the fov box against the widest view, the 50 cm pad,
    /// the preset table's rows and values, and the crosshair's breathing gap.
    /// </summary>
    public static class PreviewLook
    {
        /// <summary>The fov card: its size, and the view the whole card stands for.</summary>
        public const float FovCardWidth = 440f;
        public const float FovCardHeight = 248f;
        public const float FovFull = 120f;
        public const float FovScrimAlpha = 0.55f;
        public static readonly string FovFullLabel = FovText(FovFull);

        /// <summary>The pad the sensitivity preview draws, in centimetres.</summary>
        public const float PadCm = 50f;

        /// <summary>The aimed preview's example sight: how much it magnifies.</summary>
        public const float AimedZoom = 1.5f;

        public static readonly string[] PresetRows =
            { "SHADOWS", "ANTI-ALIASING", "RENDER SCALE", "AMBIENT OCCLUSION", "POST PROCESSING", "TEXTURES" };
        /// <summary>The preset table's fixed rows above the settings: padding, the bar, the headers.</summary>
        public const float PresetHead = 12f + 3f + 28f;
        public const float PresetFoot = 12f;
        public const float PresetPitch = 50f;
        public static readonly float PresetFrameHeight = PresetHead + PresetFoot + 6 * PresetPitch;

        /// <summary>The crosshair's gap at size 1, and its breath.</summary>
        public const float CrosshairGap = 8f;
        public const float BreatheAmount = 0.25f;
        public const float BreatheSeconds = 2f;

        static readonly string[] ShadowWords = { "OFF", "LOW", "HIGH" };
        static readonly string[] TextureWords = { "FULL", "HALF", "QUARTER" };

        public static string FovText(float fov)
        {
            return fov.ToString("0", CultureInfo.InvariantCulture) + "°";
        }

        public static string FovLabel(float fov)
        {
            return FovText(fov);
        }

        /// <summary>How much of the widest view a field of view shows, as a share of the card's sides.</summary>
        static float FovShare(float fov)
        {
            float full = Mathf.Tan(FovFull * 0.5f * Mathf.Deg2Rad);
            float f = Mathf.Tan(Mathf.Clamp(fov, 1f, FovFull) * 0.5f * Mathf.Deg2Rad);
            return full > 0f ? Mathf.Clamp01(f / full) : 1f;
        }

        public static float FovInnerWidth(float fov)
        {
            return Mathf.Round(FovCardWidth * FovShare(fov));
        }

        public static float FovInnerHeight(float fov)
        {
            return Mathf.Round(FovCardHeight * FovShare(fov));
        }

        /// <summary>Where a distance lands on the pad's bar of the given span.</summary>
        public static float MarkerX(float cm, float span)
        {
            return Mathf.Clamp01(cm / PadCm) * span;
        }

        public static string CmText(float cm)
        {
            return cm.ToString("0", CultureInfo.InvariantCulture) + " CM";
        }

        /// <summary>
        /// Centimetres of pad one aimed turn takes through the example sight: the hip turn, over the aim
        /// multiplier and the field-of-view match the player chose.
        /// </summary>
        public static float AimedCmPer360(float sens, float adsMultiplier, int matchReference, float defaultFov)
        {
            float hipV = VerticalOf(defaultFov);
            float zoomV = 2f * Mathf.Atan(Mathf.Tan(hipV * 0.5f * Mathf.Deg2Rad) / AimedZoom) * Mathf.Rad2Deg;
            float scale = CameraFeel.AdsSensitivityScale(zoomV, hipV, SettingsCatalog.AdsSensMatchCoefficient(matchReference));
            float effective = sens * Mathf.Max(0.01f, adsMultiplier) * Mathf.Max(0.0001f, scale);
            return SettingsCatalog.CmPer360(effective);
        }

        public static string AimedCaption(float defaultFov)
        {
            return "ONE AIMED TURN THROUGH A " + AimedZoom.ToString("0.0#", CultureInfo.InvariantCulture)
                + "X SIGHT AT " + FovText(defaultFov);
        }

        /// <summary>The vertical view of a 16:9 screen with this horizontal view.</summary>
        static float VerticalOf(float horizontalFov)
        {
            return 2f * Mathf.Atan(Mathf.Tan(horizontalFov * 0.5f * Mathf.Deg2Rad) * 9f / 16f) * Mathf.Rad2Deg;
        }

        public static float PaneHeight(float frameHeight)
        {
            return frameHeight + PreviewArt.CaptionGap + PreviewArt.CaptionHeight;
        }

        /// <summary>The preset table's frame within a slot: its full height, or what the slot leaves.</summary>
        public static float PresetFrameHeightFor(float slotHeight)
        {
            float room = slotHeight - PreviewArt.CaptionGap - PreviewArt.CaptionHeight;
            return room > 0f ? Mathf.Min(PresetFrameHeight, room) : PresetFrameHeight;
        }

        /// <summary>One setting row's pitch when the table fits a frame.</summary>
        public static float PresetRowPitch(float frameHeight)
        {
            return Mathf.Max(1f, (frameHeight - PresetHead - PresetFoot) / PresetRows.Length);
        }

        /// <summary>The tier whose column the live rows match; -1 is custom.</summary>
        public static int PresetColumn(int storedTier, QualityTiers.TierRows rows)
        {
            return QualityTiers.MatchingTier(storedTier, rows);
        }

        /// <summary>What a tier sets a row to.</summary>
        public static string PresetValue(int row, int tier)
        {
            QualityTiers.TierRows t = QualityTiers.Def(tier).Rows;
            switch (row)
            {
                case 0: return ShadowWords[Mathf.Clamp(t.Shadows, 0, ShadowWords.Length - 1)];
                case 1: return t.Msaa <= 1 ? "OFF" : t.Msaa + "X";
                case 2: return Mathf.RoundToInt(t.RenderScale * 100f) + "%";
                case 3: return t.AmbientOcclusion ? "ON" : "OFF";
                case 4: return t.PostProcessing ? "ON" : "OFF";
                default: return TextureWords[Mathf.Clamp(t.Textures, 0, TextureWords.Length - 1)];
            }
        }

        public static float StaticGap(float sizeFactor)
        {
            return CrosshairGap * Mathf.Max(0.1f, sizeFactor);
        }

        /// <summary>The dynamic crosshair's gap, opening and closing as if the player were moving.</summary>
        public static float BreatheGap(float sizeFactor, float seconds)
        {
            float phase = 0.5f - 0.5f * Mathf.Cos(seconds * 2f * Mathf.PI / BreatheSeconds);
            return StaticGap(sizeFactor) * (1f + BreatheAmount * phase);
        }
    }

    /// <summary>The crosshair preview: the four strokes (or the dot) on a map card, in the player's colour.</summary>
    public sealed class CrosshairArt
    {
        public const float FrameHeight = 248f;
        public const float StrokeLength = 10f;
        public const float StrokeWidth = 2f;

        public PreviewPane Pane;
        public RawImage Card;
        public readonly Image[] Strokes = new Image[4];
        public Image Dot;
        public RectTransform Centre;

        public CrosshairStyle Style { get; private set; }
        public float SizeFactor { get; private set; } = 1f;
        public float Gap { get; private set; } = -1f;

        public static CrosshairArt Build(MenuUi ui, RectTransform parent)
        {
            var a = new CrosshairArt();
            a.Pane = PreviewArt.MakePane(ui, parent, "Crosshair", FrameHeight, "");
            a.Card = PreviewArt.MakeCard(ui, a.Pane.Frame, false);
            a.Centre = ui.MakeGroup(a.Pane.Frame, "Centre");
            MenuUi.At(a.Centre, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            for (int i = 0; i < 4; i++) a.Strokes[i] = ui.MakeImage(a.Centre, "Stroke " + i, Color.white, false);
            a.Dot = ui.MakeImage(a.Centre, "Dot", Color.white, false);
            a.Dot.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            a.Dot.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            a.Dot.rectTransform.sizeDelta = new Vector2(4f, 4f);
            return a;
        }

        public void Paint(CrosshairStyle style, Color colour, float sizeFactor, string note)
        {
            Style = style;
            SizeFactor = sizeFactor;
            bool strokes = style == CrosshairStyle.Dynamic || style == CrosshairStyle.Static;
            for (int i = 0; i < Strokes.Length; i++)
            {
                Strokes[i].color = colour;
                Strokes[i].enabled = strokes;
            }
            Dot.color = colour;
            Dot.enabled = style == CrosshairStyle.Dot;
            Pane.Caption.SetText(note ?? CrosshairLook.StyleNames[Mathf.Clamp((int)style, 0, CrosshairLook.StyleNames.Length - 1)]);
            Gap = -1f;
        }

        /// <summary>Place the strokes at a gap from the centre, at the painted size.</summary>
        public void PlaceGap(float gap)
        {
            if (Mathf.Abs(gap - Gap) < 0.01f) return;
            Gap = gap;
            float len = StrokeLength * Mathf.Max(0.1f, SizeFactor);
            float reach = gap + len * 0.5f;
            Vector2[] at = { new Vector2(0f, reach), new Vector2(0f, -reach), new Vector2(-reach, 0f), new Vector2(reach, 0f) };
            for (int i = 0; i < Strokes.Length; i++)
            {
                RectTransform rt = Strokes[i].rectTransform;
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = i < 2 ? new Vector2(StrokeWidth, len) : new Vector2(len, StrokeWidth);
                rt.anchoredPosition = at[i];
            }
        }
    }

    /// <summary>The reticle colour preview: every sight's reticle side by side in the chosen colour.</summary>
    public sealed class ReticleArt
    {
        public const float FrameHeight = 160f;

        public PreviewPane Pane;
        public RawImage[] Reticles;
        public Image[] Grounds;
        ReticleSwatch _swatch;

        public int Index { get; private set; } = -1;

        public static ReticleArt Build(MenuUi ui, RectTransform parent)
        {
            var a = new ReticleArt();
            a.Pane = PreviewArt.MakePane(ui, parent, "Reticle", FrameHeight, "THE SAME COLOUR IN EVERY SIGHT");
            a._swatch = new ReticleSwatch(ReticleSwatch.PreviewSide);
            SightKind[] sights = ReticleSwatch.Sights();
            a.Reticles = new RawImage[sights.Length];
            a.Grounds = new Image[sights.Length];
            float cell = 440f / Mathf.Max(1, sights.Length);
            for (int i = 0; i < sights.Length; i++)
            {
                a.Grounds[i] = ui.MakeImage(a.Pane.Frame, "Ground " + sights[i], ReticleSwatch.Ground, false);
                PreviewArt.Place(a.Grounds[i].rectTransform, i * cell + 4f, 12f, cell - 8f, FrameHeight - 24f);
                var go = new GameObject("Reticle " + sights[i], typeof(RectTransform));
                var rt = (RectTransform)go.transform;
                rt.SetParent(a.Grounds[i].rectTransform, false);
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                a.Reticles[i] = go.AddComponent<RawImage>();
                a.Reticles[i].raycastTarget = false;
            }
            return a;
        }

        public void Paint(int colourIndex, bool live)
        {
            Index = colourIndex;
            SightKind[] sights = ReticleSwatch.Sights();
            for (int i = 0; i < Reticles.Length && i < sights.Length; i++)
                _swatch.Apply(Reticles[i], sights[i], colourIndex, live, Grounds[i]);
        }

        /// <summary>Let go of the painted textures.</summary>
        public void Release()
        {
            if (_swatch != null) _swatch.Release();
        }
    }
}
