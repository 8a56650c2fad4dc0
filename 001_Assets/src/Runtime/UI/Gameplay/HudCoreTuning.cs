using UnityEngine;

namespace Solrivio.Game
{
    // Tuning knobs for the core HUD pieces. Reset restores the defaults, so two runs in one Unity
    // process start from identical values. The owners read the fields live.
    public static class HudCoreTuning
    {
        public static void Reset()
        {
            HealthBlocks = 10;
            RegenRisingSteps = 2;
            RegenFlatGraceSeconds = 0.25f;
            RegenRespawnJump = 0.5f;
            MagStripInset = 12f;
            PipWidth = 6f;
            ShellPipWidth = 18f;
            PipHeight = 15f;
            PipGap = 3f;
            ShellMaxMag = 12;
            ClockLastMinuteSeconds = 60f;
            ClockLastTenSeconds = 10f;
            StreakPingSeconds = 1.2f;
            StreakPingWindowSeconds = 8f;
            StreakPingPeak = 1.15f;
            StreakBreatheSeconds = 2.4f;
            StreakBreathePeak = 1.05f;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Reset();
        }

        // Health bar.
        public static int HealthBlocks = 10;             // The full bar's block count.
        public static int RegenRisingSteps = 2;
        public static float RegenFlatGraceSeconds = 0.25f;
        public static float RegenRespawnJump = 0.5f;     // Jumps at least this large (a respawn) relight whole at once.
        // Magazine strip.
        public static float MagStripInset = 12f;
        public static float PipWidth = 6f;               // Rifle/LMG pip: thin.
        public static float ShellPipWidth = 18f;         // Sniper/shotgun pip: short round, wide.
        public static float PipHeight = 15f;             // The pill's outer height.
        public static float PipGap = 3f;                 // Pitch minus width.
        public static int ShellMaxMag = 12;
        // Match clock cue lines.
        public static float ClockLastMinuteSeconds = 60f;
        public static float ClockLastTenSeconds = 10f;
        // Streak plate ping.
        public static float StreakPingSeconds = 1.2f;      // One outward radar ping.
        public static float StreakPingWindowSeconds = 8f;
        public static float StreakPingPeak = 1.15f;
        // Holding a ready streak breathes more calmly than the attention ping.
        public static float StreakBreatheSeconds = 2.4f;   // One full ready-plate breath.
        public static float StreakBreathePeak = 1.05f;
    }
}
