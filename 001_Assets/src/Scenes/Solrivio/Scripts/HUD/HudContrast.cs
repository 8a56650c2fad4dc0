using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Contrast arithmetic for HUD text: relative luminance and contrast ratio as the
    /// WCAG define them, compositing a translucent colour over what is behind it, and the
    /// lift a coloured word takes so that it still reads inside its halo over the brightest
    /// world the poses show.
    /// </summary>
    public static class HudContrast
    {
        /// <summary>Relative luminance of an sRGB colour, alpha ignored.</summary>
        public static float Luminance(Color c)
        {
            return 0.2126f * Linear(c.r) + 0.7152f * Linear(c.g) + 0.0722f * Linear(c.b);
        }

        /// <summary>Contrast ratio of two colours, from 1 (same) to 21 (black on white).</summary>
        public static float Ratio(Color a, Color b)
        {
            float la = Luminance(a);
            float lb = Luminance(b);
            return (Mathf.Max(la, lb) + 0.05f) / (Mathf.Min(la, lb) + 0.05f);
        }

        /// <summary><paramref name="top"/> composited over <paramref name="under"/>.</summary>
        public static Color Over(Color top, Color under)
        {
            float a = top.a + under.a * (1f - top.a);
            if (a <= 0f) return new Color(0f, 0f, 0f, 0f);
            float keep = under.a * (1f - top.a);
            return new Color((top.r * top.a + under.r * keep) / a,
                             (top.g * top.a + under.g * keep) / a,
                             (top.b * top.a + under.b * keep) / a, a);
        }

        /// <summary>
        /// The colour mixed toward white just as far as it must go to hold the secondary
        /// ratio inside the text halo over the brightest pose. A colour that already holds
        /// it comes back unchanged.
        /// </summary>
        public static Color Lift(Color c)
        {
            float target = HudTextStyle.SecondaryTargetRatio;
            float backdrop = HudTextStyle.BrightestPoseLuminance;
            if (HudTextStyle.RatioInsideHalo(c, backdrop) >= target) return c;
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 16; i++)
            {
                float mid = 0.5f * (lo + hi);
                if (HudTextStyle.RatioInsideHalo(Mix(c, mid), backdrop) >= target) hi = mid;
                else lo = mid;
            }
            return Mix(c, hi);
        }

        /// <summary>A team's words on the HUD: the team's plain hue, lifted to read.</summary>
        public static Color TeamText(int team)
        {
            return Lift(Palette.Team(team));
        }

        /// <summary>Gives the label its own material with a black outline of the given width.</summary>
        public static void Outline(TMP_Text label, float width)
        {
            if (label == null) return;
            var source = label.fontSharedMaterial;
            if (source == null) return;
            var m = new Material(source);
            m.name = source.name + " - Outline";
            if (m.HasProperty(ShaderUtilities.ID_OutlineWidth))
            {
                m.EnableKeyword(ShaderUtilities.Keyword_Outline);
                m.SetFloat(ShaderUtilities.ID_OutlineWidth, width);
                m.SetColor(ShaderUtilities.ID_OutlineColor, Color.black);
            }
            label.fontSharedMaterial = m;
            label.outlineColor = new Color32(0, 0, 0, 255);
        }

        private static Color Mix(Color c, float toWhite)
        {
            return new Color(Mathf.Lerp(c.r, 1f, toWhite), Mathf.Lerp(c.g, 1f, toWhite),
                             Mathf.Lerp(c.b, 1f, toWhite), c.a);
        }

        private static float Linear(float v)
        {
            v = Mathf.Clamp01(v);
            return v <= 0.04045f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f);
        }
    }
}
