using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>The low-health cue: greyscale plus a heartbeat pulse of the screen, 75 to 97.5 beats a
    /// minute, only while hurt. The pulse is a brightness beat and the grey is desaturation, neither carried
    /// by hue alone.</summary>
    public static class LowHealthRules
    {
        /// <summary>Below this health the cue runs, worsening as health falls; the fallback line when no audio
        /// settings provide one.</summary>
        public const float Threshold = 30f;

        /// <summary>The calm heart rate at the line; the worst cue runs 1.3 times this.</summary>
        public const float BaseBpm = 75f;

        /// <summary>Peak brightness gain over the calm HUD at the worst cue, scaled down for milder ones.</summary>
        public const float PulseDepth = 0.35f;
        /// <summary>The greyscale's ceiling.</summary>
        public const float GreyMax = 0.16f;

        /// <summary>0 above the line, rising to 1 at empty: severity for pitch and beat alike.</summary>
        public static float Severity(float health, bool alive, float below)
        {
            if (!alive || below <= 0f || health >= below)
            {
                return 0f;
            }
            return Mathf.Clamp01(1f - health / below);
        }

        /// <summary>Heartbeat rate in beats per minute for a severity (0 at the line, 1 at empty).</summary>
        public static float BeatsPerMinute(float severity)
        {
            return BaseBpm * Mathf.Lerp(1f, 1.3f, Mathf.Clamp01(severity));
        }

        /// <summary>The lub-dub beat over one cycle: a strong beat at the cycle's start and a weaker second at
        /// 0.3, then stillness, so a beating-heart shape rather than a smooth wave.</summary>
        public static float BeatShape(float phase)
        {
            float t = phase - Mathf.Floor(phase);
            float first = Bump(Mathf.Min(t, 1f - t), 0.12f);
            float second = 0.7f * Bump(Mathf.Abs(t - 0.3f), 0.12f);
            return Mathf.Max(first, second);
        }

        private static float Bump(float distance, float width)
        {
            float linear = Mathf.Clamp01(1f - distance / width);
            return linear * linear;
        }

        /// <summary>The brightness gain on the low-health overlay at a beat phase: 1 when calm,
        /// pulsing up (deeper at the worst cue) on each beat.</summary>
        public static float PulseMultiplier(float severity, float phase)
        {
            if (severity <= 0f)
            {
                return 1f;
            }
            float depth = Mathf.Lerp(0.45f, 1f, Mathf.Clamp01(severity));
            return 1f + PulseDepth * depth * BeatShape(phase);
        }

        /// <summary>The grey overlay's alpha: ramps later and stronger so light stays until near empty.</summary>
        public static float GreyAlpha(float severity)
        {
            float s = Mathf.Clamp01(severity);
            return GreyMax * s * s;
        }
    }
}
