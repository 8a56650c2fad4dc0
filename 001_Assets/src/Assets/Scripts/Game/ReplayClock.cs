using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// A display clock for the killcam. While a replay is on screen, anything that runs on unscaled time
    /// multiplies its frame interval by <see cref="FrameScale"/>, so it slows down together with the replay.
    /// </summary>
    public static class ReplayClock
    {
        public static bool Replaying;               // a killcam is on screen
        public static float Rate = 1f;              // its authored timeScale; 1 otherwise

        /// <summary>The frame interval to beat: the replay's rate while replaying, 1 otherwise.</summary>
        public static float FrameScale =>
            Replaying ? (Rate > 0f ? Rate : 0f) : 1f;

        /// <param name="rate">
        /// The cut's timeScale. A replay may only slow down, so the rate is held between 0 and 1.
        /// </param>
        public static void Begin(float rate = 1f)
        {
            Replaying = true;
            Rate = rate > 0f ? (rate < 1f ? rate : 1f) : 0f;
        }

        public static void End()
        {
            Replaying = false;
            Rate = 1f;
        }

        // The editor's enter-play-mode-without-scene-reload leaves this true across the boundary; reset it
        // on subsystem registration so a stale slowed clock can't follow the player into the next match.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad() { End(); }
    }
}
