/*
 * Static fields, not constants, so any code can change these join-banner values at runtime, and
 * every later read sees the change.
 */
namespace Solrivio.Game
{
    public static class JoinBannerTuning
    {
        public static float PadX = 20f;
        public static float MaxWaitSeconds = 4f;
        public static float FadeOutSeconds = 0.4f;
        public static float DetailAlpha = 0.8f;
        public static float HeadlineTracking = 2f;
        public static float DetailTracking = 0f;
        public static float MinFitScale = 0.75f;
    }
}
