/*
 * Shared HUD text settings. Builds and caches one halo material per font, computes text contrast
 * against a background darkened by that halo, and supplies the pixel-floor arithmetic HudTextFloor
 * relies on. Halo parameters are static fields, and Refresh rewrites cached materials after they
 * change. The floor math compares size times pixels-per-unit with a floor in pixels and applies
 * only when the scale is below 1.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    public static class HudTextStyle
    {
        public const string MaterialFolder = "Fonts & Materials/";
        public const string DropShadowSuffix = " - Drop Shadow";

        public static readonly Color DimOnWorld = new Color(0.8f, 0.81f, 0.83f, 1f);
        public const float DimOnPlateAlpha = 0.62f;
        public static Color HaloColour => new Color(0f, 0f, 0f, HaloAlpha);

        /// <summary>
        /// Plate text colour: UiTheme.Text with its alpha replaced by DimOnPlateAlpha.
        /// </summary>
        public static Color DimOnPlate
        {
            get
            {
                var c = UiTheme.Text;
                c.a = DimOnPlateAlpha;
                return c;
            }
        }

        public const float BrightestPoseLuminance = 0.87f;

        public const float PrimaryTargetRatio = 4.5f;
        public const float SecondaryTargetRatio = 3f;

        /// <summary>
        /// A black halo at HaloAlpha leaves (1 - alpha) of the background luminance; at 0.85 over
        /// 0.87 that gives 0.1305.
        /// </summary>
        public static float LuminanceInsideHalo(float backgroundLuminance)
        {
            return (1f - Mathf.Clamp01(HaloAlpha)) * Mathf.Clamp01(backgroundLuminance);
        }

        /// <summary>
        /// Contrast ratio (lighter + 0.05) / (darker + 0.05) between the text and the halo-darkened
        /// background.
        /// </summary>
        public static float RatioInsideHalo(Color text, float backgroundLuminance)
        {
            float lg = HudContrast.Luminance(text);
            float ld = LuminanceInsideHalo(backgroundLuminance);
            return (Mathf.Max(lg, ld) + 0.05f) / (Mathf.Min(lg, ld) + 0.05f);
        }

        public static bool Halo = true;
        public static float HaloAlpha = 0.85f;

        public static float HaloDilate = 0.3f;
        public static float HaloSoftness = 0.4f;

        public static float HaloOffsetX = 0.3f;
        public static float HaloOffsetY = -0.3f;

        public static float HaloOutlineWidth = 0.12f;

        static readonly Dictionary<TMP_FontAsset, Material> _halos = new Dictionary<TMP_FontAsset, Material>();

        /// <summary>
        /// Cloned from BaseFor's material. A cached entry whose material was destroyed is rebuilt,
        /// and DontSave keeps the runtime copy out of saved assets.
        /// </summary>
        public static Material HaloFor(TMP_FontAsset font)
        {
            if (font == null) return null;
            if (_halos.TryGetValue(font, out var m) && m != null) return m;
            var b = BaseFor(font);
            if (b == null) return null;
            m = new Material(b);
            m.name = font.name + " - HUD Halo";
            m.hideFlags = HideFlags.DontSave;
            Write(m);
            _halos[font] = m;
            return m;
        }

        /// <summary>
        /// Prefers a Drop Shadow material loaded from Resources by the font's name, and otherwise
        /// uses the font's own material.
        /// </summary>
        public static Material BaseFor(TMP_FontAsset font)
        {
            if (font == null) return null;
            var sdf = Resources.Load<Material>(MaterialFolder + font.name + DropShadowSuffix);
            return sdf != null ? sdf : font.material;
        }

        /// <summary>
        /// Falls back to the given material when halos are off or no halo material can be built.
        /// </summary>
        public static Material For(TMP_FontAsset font, Material legacy)
        {
            if (!Halo) return legacy;
            var m = HaloFor(font);
            return m != null ? m : legacy;
        }

        /// <summary>
        /// Call after changing the halo fields so cached materials pick up the new values.
        /// </summary>
        public static void Refresh()
        {
            foreach (var kv in _halos)
                if (kv.Value != null) Write(kv.Value);
        }

        /// <summary>
        /// Each block is written only if the shader has that property; UpdateShaderRatios then
        /// recomputes TMP's shader ratios for the new widths.
        /// </summary>
        static void Write(Material m)
        {
            if (m.HasProperty(ShaderUtilities.ID_UnderlayColor))
            {
                m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                m.SetColor(ShaderUtilities.ID_UnderlayColor, HaloColour);
                m.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, HaloOffsetX);
                m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, HaloOffsetY);
                m.SetFloat(ShaderUtilities.ID_UnderlayDilate, HaloDilate);
                m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, HaloSoftness);
            }
            if (m.HasProperty(ShaderUtilities.ID_OutlineWidth))
            {
                m.EnableKeyword(ShaderUtilities.Keyword_Outline);
                m.SetFloat(ShaderUtilities.ID_OutlineWidth, HaloOutlineWidth);
                m.SetColor(ShaderUtilities.ID_OutlineColor, new Color(0f, 0f, 0f, 1f));
            }
            ShaderUtilities.UpdateShaderRatios(m);
        }

        public static float FloorFor(float pixelsPerUnit)
        {
            return FloorFor(pixelsPerUnit, 12f);
        }

        /// <summary>
        /// Converts a pixel floor to layout units, e.g. 12 px at 0.75 is 16; returns 0 for a scale
        /// that is not positive.
        /// </summary>
        public static float FloorFor(float pixelsPerUnit, float floorPx)
        {
            if (pixelsPerUnit <= 0.0001f) return 0f;
            return floorPx / pixelsPerUnit;
        }

        public const float CapFloorPx = 14f;

        public const float CapFloorCapPx = 10f;

        public const float CapFloorScreenHeight = 900f;

        public static bool CapFloor = true;

        /// <summary>
        /// Small when rootPixelsPerUnit × 1080 falls under 900; for example, 0.8 gives 864. Always
        /// false while CapFloor is off.
        /// </summary>
        public static bool SmallScreen(float rootPixelsPerUnit)
        {
            return CapFloor && rootPixelsPerUnit > 0.0001f
                && rootPixelsPerUnit * 1080f < CapFloorScreenHeight - 0.01f;
        }

        public static float FloorPxFor(float rootPixelsPerUnit)
        {
            return SmallScreen(rootPixelsPerUnit) ? CapFloorPx : 12f;
        }

        /// <summary>
        /// Floor in layout units for the root scale, or 0 when no floor applies.
        /// </summary>
        public static float GameplayFloorFor(float rootPixelsPerUnit)
        {
            return FloorActive(rootPixelsPerUnit)
                ? FloorFor(rootPixelsPerUnit, FloorPxFor(rootPixelsPerUnit)) : 0f;
        }

        /// <summary>
        /// Floors apply only while the scale is strictly between 0 and 1.
        /// </summary>
        public static bool FloorActive(float pixelsPerUnit)
        {
            return pixelsPerUnit > 0.0001f && pixelsPerUnit < 0.9999f;
        }

        public static bool NeedsLift(float size, float pixelsPerUnit)
        {
            return NeedsLift(size, pixelsPerUnit, 12f);
        }

        /// <summary>
        /// Example: size 10 at 0.75 is 7.5 px, under 12, so it needs lifting. The 0.01 margin keeps
        /// an exact match from counting.
        /// </summary>
        public static bool NeedsLift(float size, float pixelsPerUnit, float floorPx)
        {
            return FloorActive(pixelsPerUnit) && size * pixelsPerUnit < floorPx - 0.01f;
        }

        public static float AutoSizeMinFor(float ownerMin, float pixelsPerUnit)
        {
            return AutoSizeMinFor(ownerMin, pixelsPerUnit, 12f);
        }

        /// <summary>
        /// Returns the owner's minimum unchanged when no floor is active; otherwise raises it to
        /// the floor in layout units.
        /// </summary>
        public static float AutoSizeMinFor(float ownerMin, float pixelsPerUnit, float floorPx)
        {
            if (!FloorActive(pixelsPerUnit)) return ownerMin;
            return Mathf.Max(ownerMin, FloorFor(pixelsPerUnit, floorPx));
        }
    }
}
