using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>How hard each damage cue reads; Default holds the starting values.</summary>
    [System.Serializable]
    public struct DamageEdgeSettings
    {
        /// <summary>Edge opacity at 0 HP. The rim is solid red at this, the middle stays clear.</summary>
        [Tooltip("Edge opacity at 0 HP. The rim is solid red at this, the middle stays clear. Range 0..1.")]
        public float MaxAlpha;
        /// <summary>The edge's cap under REDUCED, applied over whatever MaxAlpha says.</summary>
        [Tooltip("The edge's cap at 0 HP under DAMAGE EFFECTS REDUCED (never above MaxAlpha). Range 0..1.")]
        public float ReducedMaxAlpha;
        /// <summary>Fraction of health that must be missing before it is on, so a scratch does not tint the screen.</summary>
        [Tooltip("Fraction of health that must be missing before the edge shows, so a scratch does not tint the screen for five seconds. Range 0..0.5.")]
        public float StartMissing;
        /// <summary>Curve from StartMissing to 0 HP: above 1 keeps it faint while healthy and strong near death.</summary>
        [Tooltip("Curve from StartMissing to 0 HP: above 1 keeps it faint while healthy and strong near death. Range 0.5..3.")]
        public float Exponent;
        /// <summary>Where the edge starts, as a fraction of the HALF-SCREEN HEIGHT from the centre: the band is
        /// (1 - this) x 540 reference px wide at the sides, half that top and bottom, at every aspect. Set at
        /// Build.</summary>
        [Tooltip("Where the edge's band starts, as a fraction of the half-screen HEIGHT from the centre: the band is (1 - this) x 540 reference px wide at the sides and half that top and bottom, at every aspect (set at Build). Range 0.5..0.95.")]
        public float InnerRadius;
        /// <summary>Seconds the regen cue lasts: the edge breathes out and warms a little, in a shade nothing else alarming.</summary>
        [Tooltip("Seconds of the regen cue: a pale pulse of the edge when health starts climbing. Range 0.1..1.5.")]
        public float RegenCueSeconds;
        /// <summary>How much of the edge's opacity breathes out at the peak of the regen cue. Zero would read as silence.</summary>
        [Tooltip("How much of the edge's opacity breathes out at the peak of the regen cue. Range 0..1.")]
        public float RegenCueDip;
        /// <summary>How far the edge's colour goes toward white at the peak of the regen cue.</summary>
        [Tooltip("How far toward white the edge colour goes at the peak of the regen cue. Range 0..1.")]
        public float RegenCueTint;

        public const float DefaultMaxAlpha = 0.50f;
        public const float DefaultReducedMaxAlpha = 0.35f;
        public const float DefaultStartMissing = 0.10f;
        public const float DefaultExponent = 1.2f;
        public const float DefaultInnerRadius = 0.8f;
        public const float DefaultRegenCueSeconds = 0.5f;
        public const float DefaultRegenCueDip = 0.35f;
        public const float DefaultRegenCueTint = 0.6f;

        /// <summary>The band width in reference px, derived from InnerRadius: the half-screen HEIGHT is 540 px,
        /// so the band is the rest of it.</summary>
        public float BandPixels
        {
            get { return (1f - Mathf.Clamp(InnerRadius, 0.5f, 0.95f)) * 540f; }
        }

        public static DamageEdgeSettings Default
        {
            get
            {
                return new DamageEdgeSettings
                {
                    MaxAlpha = DefaultMaxAlpha, ReducedMaxAlpha = DefaultReducedMaxAlpha, StartMissing = DefaultStartMissing,
                    Exponent = DefaultExponent, InnerRadius = DefaultInnerRadius, RegenCueSeconds = DefaultRegenCueSeconds,
                    RegenCueDip = DefaultRegenCueDip, RegenCueTint = DefaultRegenCueTint
                };
            }
        }

        /// <summary>Under REDUCED the edge never reads stronger than its own reduced cap.</summary>
        public DamageEdgeSettings For(DamageEffectsMode mode)
        {
            if (mode != DamageEffectsMode.Reduced)
            {
                return this;
            }
            DamageEdgeSettings reduced = this;
            reduced.MaxAlpha = Mathf.Min(Mathf.Clamp01(MaxAlpha), Mathf.Clamp01(ReducedMaxAlpha));
            return reduced;
        }

        /// <summary>Opacity of the edge at a health value, pure for the geometry test. Dead shows nothing, which is
        /// true at every setting.</summary>
        public static float Alpha(float health, float maxHealth, bool alive, DamageEdgeSettings s)
        {
            if (!alive || maxHealth <= 0f)
            {
                return 0f;
            }
            float missing = 1f - Mathf.Clamp01(health / maxHealth);
            float floor = Mathf.Clamp(s.StartMissing, 0f, 0.99f);
            float t = Mathf.Clamp01((missing - floor) / (1f - floor));
            if (t <= 0f)
            {
                return 0f;
            }
            return Mathf.Clamp01(s.MaxAlpha) * Mathf.Pow(t, Mathf.Max(0.01f, s.Exponent));
        }

        /// <summary>The regen cue's rise-and-fall, 0 at both ends and 1 at the midpoint. Pure so the curve is
        /// testable; called with the seconds left on the clock.</summary>
        public static float CueBump(float remaining, float total)
        {
            if (total <= 0f || remaining <= 0f)
            {
                return 0f;
            }
            float linear = 1f - Mathf.Clamp01(remaining / total);
            return Mathf.Sin(linear * Mathf.PI);
        }
    }
}
