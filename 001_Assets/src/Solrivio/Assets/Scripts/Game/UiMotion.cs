using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The motion vocabulary: one recipe per UI phenomenon, every recipe instant
    /// under <see cref="Instant"/>.
    ///
    /// What belongs here: the easing curves with their exact constants, the
    /// recipe catalog, and the pure sample math that turns (recipe, age) into an
    /// offset, a scale, an alpha, a depth. Unity objects do not belong here.
    ///
    /// <see cref="OutBack"/> legitimately overshoots past 1; its peak is given by
    /// <see cref="OutBackPeak"/>.
    /// </summary>
    public static partial class UiMotion
    {
        /// <summary>
        /// The default OutBack overshoot constant used by <see cref="Ease"/>.
        /// </summary>
        public const float BackOvershoot = 1.70158f;

        /// <summary>
        /// The Pulse rate ceiling: at most 2 Hz, well under the 3 Hz flash
        /// threshold. Higher requests are clamped in <see cref="ClampHz"/>.</summary>
        public const float MaxPulseHz = 2f;

        /// <summary>The longest a recipe may run while <see cref="Reduced"/> is on
        /// (120 ms).</summary>
        public const float ReducedFadeSeconds = 0.12f;

        /// <summary>
        /// The value ticker's named curve: out-quart, no bounce.
        /// </summary>
        public const UiEase TickerEase = UiEase.OutQuart;

        /// <summary>
        /// The reduced-motion preference. Under Reduced every offset is zero,
        /// every scale rests at its resting pose, and no recipe runs longer than
        /// <see cref="ReducedFadeSeconds"/> (120 ms).
        /// </summary>
        public static bool Reduced { get; set; }

        /// <summary>True while instant transitions or photo mode are on: every
        /// recipe finishes at once.</summary>
        public static bool Instant => UiTheme.InstantTransitions || BenchRunner.PhotoMode;

        /// <summary>True when no animation may be seen: Reduced or
        /// Instant. Looping recipes rest at their endpoint under either.</summary>
        public static bool Still => Reduced || Instant;

        // --- the easing laws; curve endpoints exact in every mode ---

        public static float Linear(float t) => Clamp(t);
        public static float InQuad(float t) { t = Clamp(t); return t * t; }
        public static float OutQuad(float t) { t = Clamp(t); return 1f - (1f - t) * (1f - t); }
        public static float InCubic(float t) { t = Clamp(t); return t * t * t; }
        public static float OutCubic(float t) { t = Clamp(t); var a = 1f - t; return 1f - a * a * a; }

        public static float InOutCubic(float t)
        {
            t = Clamp(t);
            if (t < 0.5f) return 4f * t * t * t;
            var a = -2f * t + 2f;
            return 1f - a * a * a / 2f;
        }

        public static float OutQuart(float t) { t = Clamp(t); var a = 1f - t; return 1f - a * a * a * a; }
        public static float OutQuint(float t) { t = Clamp(t); var a = 1f - t; return 1f - a * a * a * a * a; }

        public static float InOutQuad(float t)
        {
            t = Clamp(t);
            if (t < 0.5f) return 2f * t * t;
            var a = -2f * t + 2f;
            return 1f - a * a / 2f;
        }

        /// <summary>
        /// Back-out with overshoot constant s: 0 at t=0, 1 at t=1, overshooting
        /// past 1 in between when s&gt;0. Negative or NaN s is treated as 0.
        /// </summary>
        public static float OutBack(float t, float s)
        {
            t = Clamp(t);
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            if (s < 0f || float.IsNaN(s)) s = 0f;
            var a = t - 1f;
            return 1f + (s + 1f) * a * a * a + s * a * a;
        }

        /// <summary>Peak overshoot above 1 for OutBack(t, s): 4s^3/(27 (s+1)^2),
        /// attained at t = 1 - 2s/(3(s+1)); 0 unless s &gt; 0.</summary>
        public static float OutBackPeak(float s) =>
            !(s > 0f) ? 0f : 4f * s * s * s / (27f * (s + 1f) * (s + 1f));

        public static float Step(float t) => Clamp(t) >= 1f ? 1f : 0f;

        /// <summary>The single smooth oscillation: 0.5 - 0.5 cos(pi t), zero velocity
        /// at both ends.</summary>
        public static float Sine(float t) =>
            0.5f - 0.5f * Mathf.Cos(Mathf.PI * Clamp(t));

        /// <summary>The looping law: a cosine swing at ClampHz(hz) Hz from lo to hi
        /// and back. Hz is clamped to <see cref="MaxPulseHz"/> by this function.
        /// seconds=0 is lo exactly.</summary>
        public static float Pulse(float seconds, float hz, float lo, float hi)
        {
            if (float.IsNaN(seconds) || float.IsInfinity(seconds)) seconds = 0f;
            var rate = ClampHz(hz);
            var s = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * rate * seconds);
            return lo + (hi - lo) * s;
        }

        /// <summary>The live sample for a looping surface: while
        /// <see cref="Still"/> it rests at lo, otherwise <see cref="Pulse"/>.</summary>
        public static float PulseLive(float seconds, float hz, float lo, float hi) =>
            Still ? lo : Pulse(seconds, hz, lo, hi);

        /// <summary>Hz as used by <see cref="Pulse"/>: 0 at or below zero requests
        /// (static rest), otherwise Min(hz, <see cref="MaxPulseHz"/>), NaN as 0.</summary>
        public static float ClampHz(float hz)
        {
            if (!(hz > 0f)) return 0f;
            return hz > MaxPulseHz ? MaxPulseHz : hz;
        }

        /// <summary>The damped sinusoid
        /// Exp(-decayPerSecond * seconds) * sin(2*pi*hz*seconds); 0 unless
        /// seconds &gt; 0.
        /// </summary>
        public static float Shake(float seconds, float hz, float decayPerSecond)
        {
            if (!(seconds > 0f)) return 0f;
            return Mathf.Exp(-decayPerSecond * seconds) * Mathf.Sin(2f * Mathf.PI * hz * seconds);
        }

        /// <summary>
        /// <see cref="Shake"/>'s live face: 0 while <see cref="Still"/>,
        /// otherwise the damped sinusoid.
        /// </summary>
        public static float ShakeLive(float seconds, float hz, float decayPerSecond) =>
            Still ? 0f : Shake(seconds, hz, decayPerSecond);

        /// <summary>The recipe-driven sample every other entry point here reduces
        /// to: dispatch on the ease, OutBack only carrying s.</summary>
        public static float Ease(UiEase e, float t, float s = BackOvershoot)
        {
            switch (e)
            {
                case UiEase.InQuad: return InQuad(t);
                case UiEase.OutQuad: return OutQuad(t);
                case UiEase.InCubic: return InCubic(t);
                case UiEase.OutCubic: return OutCubic(t);
                case UiEase.InOutCubic: return InOutCubic(t);
                case UiEase.OutQuart: return OutQuart(t);
                case UiEase.OutQuint: return OutQuint(t);
                case UiEase.OutBack: return OutBack(t, s);
                case UiEase.Step: return Step(t);
                case UiEase.Sine: return Sine(t);
                case UiEase.InOutQuad: return InOutQuad(t);
                default: return Linear(t);
            }
        }

        private static float Clamp(float t) => !(t > 0f) ? 0f : (t >= 1f ? 1f : t);
    }
}
