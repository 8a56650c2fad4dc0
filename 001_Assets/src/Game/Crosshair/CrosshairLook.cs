using System;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The crosshair the player picked (style and colour rows, read by VideoSettings) and the
    /// numbers the HUD draws it with: stroke size, gap, outline, and how the strokes and the
    /// centre dot fade as the gun comes up to aim. A match with a MINIMAL HUD draws no crosshair.
    /// </summary>
    public static class CrosshairLook
    {
        /// <summary>Row words, in CrosshairStyle order.</summary>
        public static readonly string[] StyleNames = { "DYNAMIC", "STATIC", "DOT", "OFF" };

        /// <summary>Row words, one per entry of Colours.</summary>
        public static readonly string[] ColourNames = { "WHITE", "GREEN", "YELLOW", "CYAN", "PINK", "RED" };

        static readonly Color[] Colours =
        {
            new Color(1f, 1f, 1f, 1f),
            new Color(0.3f, 1f, 0.35f, 1f),
            new Color(1f, 0.9f, 0.2f, 1f),
            new Color(0.2f, 0.9f, 1f, 1f),
            new Color(1f, 0.4f, 0.85f, 1f),
            new Color(1f, 0.25f, 0.2f, 1f),
        };

        /// <summary>The dark edge every stroke and the dot carry, so they read on sky and sand.</summary>
        public static readonly Color OutlineColour = new Color(0f, 0f, 0f, 0.75f);

        /// <summary>Stroke length, in canvas units, at size 1.</summary>
        public const float BaseStrokeLength = 10f;
        /// <summary>Stroke thickness and outline, in screen pixels.</summary>
        public const float StrokePixels = 2f;
        public const float OutlinePixels = 1f;
        /// <summary>How far the strokes slide outwards as they fade while aiming, in canvas units.</summary>
        public const float AimSpread = 8f;

        static int _style;
        static int _colour;

        public static int StyleIndex => _style;
        public static int ColourIndex => _colour;

        public static void SetStyle(int index) => _style = Mathf.Clamp(index, 0, StyleNames.Length - 1);

        public static void SetColour(int index) => _colour = Mathf.Clamp(index, 0, ColourNames.Length - 1);

        public static CrosshairStyle StyleFor(int index) => (CrosshairStyle)Mathf.Clamp(index, 0, StyleNames.Length - 1);

        /// <summary>A colour row's colour; white out of range.</summary>
        public static Color ColourFor(int index) => index >= 0 && index < Colours.Length ? Colours[index] : Colours[0];

        /// <summary>True while the running match's HUD is MINIMAL.</summary>
        public static bool HiddenByMatch
        {
            get
            {
                var runner = GameRunner.Instance;
                return runner != null && runner.Config != null && runner.Config.HardcoreHud;
            }
        }

        /// <summary>The style the HUD draws: the player's, or OFF in a MINIMAL match.</summary>
        public static CrosshairStyle Effective => HiddenByMatch ? CrosshairStyle.Off : StyleFor(_style);

        public static bool StyleRowLive() => !HiddenByMatch;

        /// <summary>The colour row edits something only while a crosshair is drawn.</summary>
        public static bool ColourRowLive(int style) => !HiddenByMatch && StyleFor(style) != CrosshairStyle.Off;

        public static string StyleRowOffReason() =>
            HiddenByMatch ? "This match's HUD is MINIMAL: no crosshair until it ends." : null;

        public static string ColourRowOffReason() =>
            HiddenByMatch ? "This match's HUD is MINIMAL: no crosshair until it ends." : "Set CROSSHAIR to a shape to pick its colour.";

        /// <summary>The size preference as a factor, kept to half to double.</summary>
        public static float SizeFactor(float value) => float.IsNaN(value) ? 1f : Mathf.Clamp(value, 0.5f, 2f);

        public static float RestGap(float baseGap, float size) => baseGap * size;

        public static float StrokeLength(float size) => BaseStrokeLength * size;

        /// <summary>Whole screen pixels whatever the canvas scale.</summary>
        public static float StrokeThickness(float pixelsPerUnit) => StrokePixels / Mathf.Max(0.01f, pixelsPerUnit);

        public static float OutlineDistance(float pixelsPerUnit) => OutlinePixels / Mathf.Max(0.01f, pixelsPerUnit);

        /// <summary>How far a body has the gun up to aim, 0..1; 0 for no body or a dead one.</summary>
        public static float OpticAds(CombatantState subject) =>
            subject != null && subject.Alive ? Mathf.Clamp01(subject.AdsBlend) : 0f;

        /// <summary>The strokes fade out over the first half of the raise.</summary>
        public static float StrokeAlpha(float ads) => 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(ads * 2f));

        public static float StrokeSpread(float ads) => AimSpread * Mathf.Clamp01(ads);

        /// <summary>
        /// Whether the centre dot shows: never with the crosshair off or a scope picture up;
        /// always for the dot style; for the stroke styles only while aiming a sight without its
        /// own glass reticle, and only where the sight tuning asks for it.
        /// </summary>
        public static bool DotShown(CrosshairStyle style, SightKind sight, bool scopedGun, float ads)
        {
            if (style == CrosshairStyle.Off) return false;
            if (scopedGun && ads > 0.5f) return false;
            if (style == CrosshairStyle.Dot) return true;
            return ads > 0f && !SightDefs.HasGlassReticle(sight) && SightDefs.AimedReticleHasHudDot(style);
        }

        /// <summary>A sight with its own glass reticle takes over from the HUD dot as it comes up.</summary>
        public static float AimedDotAlpha(bool glassReticle, float ads) => glassReticle ? 1f - Mathf.Clamp01(ads) : 1f;

        /// <summary>The reflex sight's own dot lights over the last part of the raise.</summary>
        public static float ReflexDotAlpha(float ads) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.9f, ads));

        /// <summary>Whether a gun wears a reflex optic: the kit's optic bit, or the gun's default kit.</summary>
        public static bool HasReflexOptic(WeaponDef def, int kit = -1)
        {
            if (def == null || def.ScopeOverlay) return false;
            int mask = kit >= 0 ? kit : AttachmentDefs.DefaultMask(def.Id);
            return (mask & AttachmentDefs.AllowMask(def.Id) & 1) != 0;
        }
    }
}
