using System;

namespace Solrivio.Game
{
    /// <summary>
    /// The killcam's clocks: how long each piece of the show takes, how deep
    /// the pre-replay dip is at a tick, and how slow the replay runs around
    /// the kill. Pure numbers, so the schedule and the director agree.
    /// </summary>
    public static class KillcamTiming
    {
        /// <summary>The dip into black before the replay starts.</summary>
        const float DipInSeconds = 0.35f;
        /// <summary>The black lifting off the first replayed frames.</summary>
        public const float DipOutSeconds = 0.3f;
        /// <summary>The letterbox bars sliding in, and out at the close.</summary>
        public const float BarsInSeconds = 0.35f;
        public const float BarsOutSeconds = 0.25f;
        /// <summary>The card rising into place once the bars are in.</summary>
        public const float CardSeconds = 0.3f;
        /// <summary>The skip hint fading in once input may land.</summary>
        public const float HintInSeconds = 0.25f;
        /// <summary>The kill beat's strike settling.</summary>
        public const float StrikeSeconds = 0.2f;
        /// <summary>The black the end of the film fades to.</summary>
        public const float EndFadeSeconds = 0.5f;

        /// <summary>Each letterbox bar's height, in reference canvas units (1080 high).</summary>
        public const float BarHeight = 112f;
        /// <summary>How far below its rest the card starts.</summary>
        public const float CardRise = 24f;

        /// <summary>The replay's slowest rate, held across the kill.</summary>
        const float SlowRate = 0.35f;
        /// <summary>Seconds before the kill the slowing starts, and where it is full.</summary>
        const float SlowFromSeconds = -0.8f;
        const float SlowFullSeconds = -0.15f;
        /// <summary>Seconds after the kill the slow holds, and where it has eased back to 1.</summary>
        const float SlowHoldSeconds = 0.35f;
        const float SlowEndSeconds = 1f;

        /// <summary>Whole ticks the dip takes at this step; at least one.</summary>
        public static int DipTicks(float dt)
        {
            if (!(dt > 0f)) return 1;
            return Math.Max(1, (int)Math.Ceiling(DipInSeconds / dt - 1e-4f));
        }

        /// <summary>
        /// The dip's blackness at a (fractional) tick, reaching 1 at the cut:
        /// 0 before the last <see cref="DipInSeconds"/>, eased between.
        /// </summary>
        public static float DipAt(float tick, int cutTick, float dt)
        {
            float left = (cutTick - tick) * (dt > 0f ? dt : 0f);
            if (!(left > 0f)) return 1f;
            if (left >= DipInSeconds) return 0f;
            return UiMotion.InOutQuad(1f - left / DipInSeconds);
        }

        /// <summary>How far the replay stands from its first tick to its end, 0..1.</summary>
        public static float Progress(int fromTick, int tick, int endTick)
        {
            if (endTick <= fromTick) return 1f;
            float p = (float)(tick - fromTick) / (endTick - fromTick);
            return p < 0f ? 0f : p > 1f ? 1f : p;
        }

        /// <summary>
        /// The replay's rate at a time relative to the kill (negative before
        /// it): 1, easing down to <see cref="SlowRate"/> into the kill, held a
        /// moment after it, easing back to 1. A freeze asked for (0..1) stops
        /// the clock once the progress reaches it.
        /// </summary>
        public static float ClockRate(float secondsFromKill, float progress, float freezeAtProgress)
        {
            if (freezeAtProgress >= 0f && progress >= freezeAtProgress) return 0f;
            return SlowAt(secondsFromKill);
        }

        /// <summary>The rate for a replayed tick, with no freeze.</summary>
        public static float RateAtTick(int tick, int killTick, float dt)
        {
            return SlowAt((tick - killTick) * dt);
        }

        /// <summary>
        /// Whether the replay from <paramref name="tick"/> to <paramref name="endTick"/>,
        /// played at its slowed rate, takes no more than <paramref name="seconds"/>
        /// of real time.
        /// </summary>
        public static bool RealSecondsLeftAtMost(int tick, int endTick, int killTick, float dt, float seconds)
        {
            if (!(dt > 0f)) return true;
            float real = 0f;
            for (int t = tick; t < endTick; t++)
            {
                real += dt / RateAtTick(t, killTick, dt);
                if (real > seconds) return false;
            }
            return true;
        }

        /// <summary>
        /// Escape always cuts the replay; any other skip input only once the
        /// cut's grace has passed.
        /// </summary>
        public static bool Skips(bool escape, bool cut, bool skipLive)
        {
            return escape || (cut && skipLive);
        }

        /// <summary>Skip input may land once the cut is this old.</summary>
        public static bool SkipLive(float cutAge)
        {
            return cutAge >= KillcamDirector.SkipGraceSeconds;
        }

        static float SlowAt(float s)
        {
            if (s <= SlowFromSeconds || s >= SlowEndSeconds) return 1f;
            if (s < SlowFullSeconds)
            {
                float k = UiMotion.InOutQuad((s - SlowFromSeconds) / (SlowFullSeconds - SlowFromSeconds));
                return 1f + (SlowRate - 1f) * k;
            }
            if (s <= SlowHoldSeconds) return SlowRate;
            float back = UiMotion.InOutQuad((s - SlowHoldSeconds) / (SlowEndSeconds - SlowHoldSeconds));
            return SlowRate + (1f - SlowRate) * back;
        }
    }
}
