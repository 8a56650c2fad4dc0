using UnityEngine;
using Solrivio.Game;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Per-frame motion state every HUD element shares (ui-motion-beat §2-§4): sampling recipes by
    /// elapsed time, snapping when the motion settings say so, and writing redraw-only
    /// values through paths that skip no-op writes. The primitives stay plain structs -- embed one
    /// per animated value; no MonoBehaviours, no allocation, deterministic in elapsed game time.
    /// </summary>
    public static class HudAnim
    {
        /// <summary>Receivers should snap instead of animating.</summary>
        public static bool Settled => UiMotion.Instant;

        /// <summary>Elapsed-time clock the primitives sample against.</summary>
        public static float Now => FrameClock.Now;

        public static float Delta => FrameClock.Delta;

        /// <summary>
        /// Effective motion length for a recipe at a call site: falls back to the recipe length when
        /// <paramref name="seconds"/> is non-positive or infinite. Settled motion reports zero;
        /// reduced motion caps the length at 120 ms.
        /// </summary>
        public static float SecondsOf(UiRecipe recipe, float seconds)
        {
            if (!(seconds > 0f) || float.IsInfinity(seconds))
                return UiMotion.Seconds(recipe);
            if (Settled) return 0f;
            if (UiMotion.Reduced && seconds > 0.12f) return 0.12f;
            return seconds;
        }

        /// <summary>The recipe's motion curve with its overshoot amount resolved.</summary>
        public static float Ease(UiRecipe recipe, float t)
        {
            float backS = recipe != null ? recipe.BackS : 1.70158f;
            return UiMotion.Ease(UiMotion.EaseOf(recipe), t, backS);
        }

        /// <summary>
        /// Eased progress 0..1 of a move at <paramref name="age"/> seconds past its raw start, after
        /// an optional <paramref name="delay"/>. Settled -> 1 (snap completes immediately).
        /// </summary>
        public static float Progress(UiRecipe recipe, float seconds, float delay, float age)
        {
            if (Settled || float.IsNaN(age)) return 1f;
            float wait = (delay > 0f ? delay : 0f) + UiMotion.HoldSeconds(recipe);
            float duration = SecondsOf(recipe, seconds);
            if (age >= wait + duration) return 1f;
            if (age < wait) return 0f;
            return Ease(recipe, (age - wait) / duration);
        }

        /// <summary>True once a move has played through its curve (delay + recipe length elapsed).</summary>
        public static bool Done(UiRecipe recipe, float seconds, float delay, float age)
        {
            if (Settled || float.IsNaN(age)) return true;
            float wait = (delay > 0f ? delay : 0f) + UiMotion.HoldSeconds(recipe);
            return age >= wait + SecondsOf(recipe, seconds);
        }
    }

    /// <summary>
    /// A single animated scalar: <see cref="Begin"/> starts a move now, <see cref="Sample"/> reads
    /// its eased value by elapsed time. Settled motion returns the target the instant it begins.
    /// Kept deliberately tiny so the HUD can hold dozens without ceremony.
    /// </summary>
    public struct HudTween
    {
        public float From;
        public float To;
        public float Start;
        public float Delay;
        public float Seconds;
        public UiRecipe Recipe;

        /// <summary>Start a move from <paramref name="from"/> toward <paramref name="to"/> now.</summary>
        public static HudTween Begin(float from, float to, float now, UiRecipe recipe,
            float seconds = 0f, float delay = 0f) =>
            new HudTween { From = from, To = to, Start = now, Delay = delay,
                           Seconds = seconds, Recipe = recipe };

        /// <summary>Retarget mid-flight from the sampled value, so a new target never teleports.</summary>
        public void Retarget(float to, float now, UiRecipe recipe, float seconds = 0f, float delay = 0f)
        {
            float current = Sample(now);
            this = Begin(current, to, now, recipe, seconds, delay);
        }

        public float Sample(float now)
        {
            float age = now - Start;
            if (HudAnim.Done(Recipe, Seconds, Delay, age)) return To;
            float v = From + (To - From) * HudAnim.Progress(Recipe, Seconds, Delay, age);
            return float.IsNaN(v) ? To : v;
        }

        public bool IsDone(float now) => HudAnim.Done(Recipe, Seconds, Delay, now - Start);

        /// <summary>Snap to the target with no motion.</summary>
        public void Snap()
        {
            From = To;
            Recipe = null;
            Seconds = 0f;
            Delay = 0f;
        }
    }

    /// <summary>
    /// A transient pop: the scale of some element goes <see cref="Peak"/> -> 1 and eases
    /// out the whole way (ui-motion-beat §3). A <see cref="Fire"/> in the middle of a pop continues from
    /// the current scale so back-to-back events never snap to 1. One field per popping element in
    /// each receiver (money, each hotbar slot, reload ring) -- never shared across elements.
    /// </summary>
    public struct HudPop
    {
        /// <summary>Scale at rest; pops peak above it (receivers multiply their base scale by this).</summary>
        public const float Rest = 1f;

        public float Peak;
        public float Start;
        public float Seconds;
        public UiRecipe Recipe;

        /// <summary>
        /// Re-fire or start a pop with an explicit peak and length; restart policy is the caller's.
        /// </summary>
        public void Fire(float peak, float now, UiRecipe recipe, float seconds = 0f)
        {
            if (float.IsNaN(peak) || float.IsInfinity(peak)) peak = Rest;
            float current = Scale(now);
            Peak = peak > current ? peak : current;
            Start = now;
            Seconds = seconds;
            Recipe = recipe;
        }

        /// <summary>Fire using the recipe's own ScaleFrom as the peak.</summary>
        public void Fire(float now, UiRecipe recipe) => Fire(recipe != null ? recipe.ScaleFrom : Rest,
                                                             now, recipe, 0f);

        /// <summary>Current scale, Peak..Rest across the motion length. Reduced -> Rest always.</summary>
        public float Scale(float now)
        {
            if (Recipe == null || UiMotion.Reduced) return Rest;
            float age = now - Start;
            if (HudAnim.Done(Recipe, Seconds, 0f, age)) return Rest;
            return Peak + (Rest - Peak) * HudAnim.Progress(Recipe, Seconds, 0f, age);
        }

        /// <summary>The eased progress behind <see cref="Scale"/>: 0 at start, 1 when the pop has
        /// settled back to rest.</summary>
        public float Settle(float now)
        {
            if (Recipe == null || UiMotion.Reduced) return 1f;
            return HudAnim.Progress(Recipe, Seconds, 0f, now - Start);
        }

        /// <summary>True while the pop is mid-flight.</summary>
        public bool Showing(float now) =>
            Recipe != null && !UiMotion.Reduced && !HudAnim.Done(Recipe, Seconds, 0f, now - Start);

        public void Clear()
        {
            Peak = Rest;
            Recipe = null;
            Seconds = 0f;
        }
    }

    /// <summary>
    /// The single shared blink oscillator (ui-motion-beat §4): one function of elapsed time that
    /// every persistent blink reads, so a swap between two blinking things never resets the phase
    /// or stacks. Alpha only. Still motion -> every blink reads 1 (steady, nothing pulses).
    ///
    /// Tuning lives in static fields so one edit retunes every blink at once; the values below
    /// are the defaults.
    /// </summary>
    public static class HudBlink
    {
        /// <summary>Hard ceiling for any blink rate so a tuning slip can never read as a siren.</summary>
        public const float MaxHz = 3.5f;

        private const int KindCount = 4;

        /// <summary>Ammo "last round" blink rate.</summary>
        public static float LastHz = 2f;

        /// <summary>Ammo "last round" blink floor.</summary>
        public static float LastLow = 0.55f;

        /// <summary>Out-of-ammo blink rate (at the <see cref="MaxHz"/> ceiling).</summary>
        public static float EmptyHz = MaxHz;

        /// <summary>Out-of-ammo blink floor (deeper than the last-round floor).</summary>
        public static float EmptyLow = 0.4f;

        /// <summary>Health "near-death" breathe period in seconds.</summary>
        public static float BreatheSeconds = 1.1f;

        /// <summary>Health "near-death" breathe floor.</summary>
        public static float BreatheLow = 0.55f;

        public static void ResetTuning()
        {
            LastHz = 2f;
            LastLow = 0.55f;
            EmptyHz = MaxHz;
            EmptyLow = 0.4f;
            BreatheSeconds = 1.1f;
            BreatheLow = 0.55f;
        }

        /// <summary>
        /// Oscillator rate for a shared blink kind: low-ammo rates come from <see cref="LastHz"/> /
        /// <see cref="EmptyHz"/>, the health breathe rate is derived as <c>1 / BreatheSeconds</c>.
        /// Clamped to <see cref="MaxHz"/> (never faster) and zero for kinds that don't oscillate.
        /// </summary>
        public static float HzOf(HudBlinkKind kind)
        {
            float hz;
            switch (kind)
            {
                case HudBlinkKind.Last: hz = LastHz; break;
                case HudBlinkKind.Empty: hz = EmptyHz; break;
                case HudBlinkKind.Breathe: hz = BreatheSeconds > 0f ? 1f / BreatheSeconds : 0f; break;
                default: return 0f;
            }
            if (!(hz > 0f)) return 0f;
            return hz < MaxHz ? hz : MaxHz;
        }

        /// <summary>Sine floor for a shared blink kind (<see cref="LastLow"/> / <see cref="EmptyLow"/> / <see cref="BreatheLow"/>), clamped to 0..1.</summary>
        public static float LowOf(HudBlinkKind kind)
        {
            float low;
            switch (kind)
            {
                case HudBlinkKind.Last: low = LastLow; break;
                case HudBlinkKind.Empty: low = EmptyLow; break;
                case HudBlinkKind.Breathe: low = BreatheLow; break;
                default: return 1f;
            }
            return float.IsNaN(low) ? 1f : Mathf.Clamp01(low);
        }

        /// <summary>Alpha of a shared blink at <paramref name="secondsSinceEntered"/> seconds after the
        /// element entered the condition: always in 0..1, opacity only. Still motion or
        /// <see cref="HudBlinkKind.Steady"/> -> steady 1.</summary>
        public static float Alpha(HudBlinkKind kind, float secondsSinceEntered)
        {
            if (kind == HudBlinkKind.Steady || UiMotion.Still) return 1f;
            return Wave(secondsSinceEntered, HzOf(kind), LowOf(kind));
        }

        /// <summary>
        /// Raw blink wave in <paramref name="low"/>..1: a triangle phase (rising over the first half
        /// of the period, falling over the second) shaped through <see cref="UiMotion.Sine"/>.
        /// Starts at 1 at t = 0.
        /// </summary>
        public static float Wave(float seconds, float hz, float low)
        {
            if (!(hz > 0f)) return 1f;                     // zero/NaN rate -> steady, never a blink
            if (hz > MaxHz) hz = MaxHz;                    // never faster than the ceiling
            if (!(seconds > 0f) || float.IsInfinity(seconds)) seconds = 0f;
            float phase = seconds * hz - Mathf.Floor(seconds * hz);
            float tri = phase < 0.5f ? phase * 2f : 2f - phase * 2f;
            return 1f - (1f - low) * UiMotion.Sine(tri);
        }

        /// <summary>Blink kind for the ammo tiers: last round / empty / steady.</summary>
        public static HudBlinkKind KindFor(LowAmmoLevel level)
        {
            switch (level)
            {
                case LowAmmoLevel.Last: return HudBlinkKind.Last;
                case LowAmmoLevel.Empty: return HudBlinkKind.Empty;
                default: return HudBlinkKind.Steady;
            }
        }

        // Shared-oscillator clocks: one anchor per kind, so two elements reading the same kind in
        // one frame phase-lock instead of re-anchoring at sample time. A kind that hasn't been
        // sampled in the last frame re-anchors on its next sample.
        private static readonly float[] _anchor = new float[KindCount];
        private static readonly int[] _lastFrame = NewFrames();

        public static float Shared(HudBlinkKind kind) => Shared(kind, HudAnim.Now, UnityEngine.Time.frameCount);

        /// <summary>Alpha of a shared oscillator at <paramref name="now"/> (elapsed game time) for
        /// frame number <paramref name="frame"/>; <see cref="HudBlinkKind.Steady"/> -> 1 without
        /// advancing the clock.</summary>
        public static float Shared(HudBlinkKind kind, float now, int frame)
        {
            int i = (int)kind;
            if (i <= (int)HudBlinkKind.Steady || i >= KindCount) return 1f;
            int last = _lastFrame[i];
            if (last == int.MinValue || frame < last || frame - last > 1 || float.IsNaN(_anchor[i]) || now < _anchor[i])
            {
                _anchor[i] = now;
                _lastFrame[i] = frame;
            }
            else if (frame > last)
            {
                _lastFrame[i] = frame;
            }
            return Alpha(kind, now - _anchor[i]);
        }

        /// <summary>Seconds the shared oscillator has run continuously for <paramref name="kind"/>'s
        /// anchor at <paramref name="frame"/>, or -1 when the kind hasn't been sampled recently.</summary>
        public static float SharedAge(HudBlinkKind kind, float now, int frame)
        {
            int i = (int)kind;
            if (i <= (int)HudBlinkKind.Steady || i >= KindCount) return -1f;
            int last = _lastFrame[i];
            if (last == int.MinValue || frame < last || frame - last > 1) return -1f;
            return now - _anchor[i];
        }

        /// <summary>Reset the shared clocks.</summary>
        public static void ResetClock()
        {
            for (int i = 0; i < KindCount; i++) { _anchor[i] = 0f; _lastFrame[i] = int.MinValue; }
        }

        private static int[] NewFrames()
        {
            var a = new int[KindCount];
            for (int i = 0; i < KindCount; i++) a[i] = int.MinValue;
            return a;
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ResetClock();
        }
    }

    /// <summary>
    /// The gated HUD write paths for CanvasGroup alpha, Transform.localScale and anchored positions
    /// (ui-motion-beat §15): each one SKIPS the write when the value hasn't moved, so a HUD redrawn
    /// every frame is zero-alloc and no-op idempotent, and quantises first so animated values stop
    /// rebuilding on sub-visible changes.
    /// </summary>
    public static class HudWrite
    {
        /// <summary>CanvasGroup.alpha quantum (1/255): below eye + 8-bit display resolution.</summary>
        public const float AlphaStep = 1f / 255f;
        /// <summary>Transform scale quantum.</summary>
        public const float ScaleStep = 0.001f;
        /// <summary>Offset quantum (px).</summary>
        public const float OffsetStep = 0.25f;

        /// <summary>Quantise a CanvasGroup alpha: clamps to [0,1] (NaN -> 0) and snaps to 8-bit steps.</summary>
        public static float QuantiseAlpha(float a)
        {
            if (!(a > 0f)) return 0f;
            if (a >= 1f) return 1f;
            return Mathf.Round(a * 255f) / 255f;
        }

        public static float QuantiseScale(float s) => Mathf.Round(s * 1000f) / 1000f;

        public static float QuantiseOffset(float px) => Mathf.Round(px * 4f) / 4f;

        /// <summary>Set alpha only when it differs after quantisation. False when nothing was written.</summary>
        public static bool Alpha(CanvasGroup group, float alpha)
        {
            if (group == null || float.IsNaN(alpha)) return false;
            float q = QuantiseAlpha(alpha);
            if (group.alpha == q) return false;
            group.alpha = q;
            return true;
        }

        /// <summary>Set uniform scale only when it differs after quantisation. False when nothing was written.</summary>
        public static bool Scale(Transform t, float scale)
        {
            if (t == null || float.IsNaN(scale) || float.IsInfinity(scale)) return false;
            float q = QuantiseScale(scale);
            Vector3 cur = t.localScale;
            if (cur.x == q && cur.y == q) return false;
            t.localScale = new Vector3(q, q, cur.z);
            return true;
        }

        /// <summary>Set anchored position only when it differs after quantisation. False when nothing was written.</summary>
        public static bool Offset(RectTransform rt, Vector2 baseline, Vector2 offset)
        {
            if (rt == null || !Finite(offset.x) || !Finite(offset.y) ||
                !Finite(baseline.x) || !Finite(baseline.y)) return false;
            Vector2 anchored = new Vector2(baseline.x + QuantiseOffset(offset.x), baseline.y + QuantiseOffset(offset.y));
            Vector2 cur = rt.anchoredPosition;
            if (cur.x == anchored.x && cur.y == anchored.y) return false;
            rt.anchoredPosition = anchored;
            return true;
        }

        /// <summary>SetActive only when the state changes.</summary>
        public static bool Active(GameObject go, bool on)
        {
            if (go == null || go.activeSelf == on) return false;
            go.SetActive(on);
            return true;
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
