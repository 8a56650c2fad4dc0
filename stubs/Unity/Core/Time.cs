// Stand-in for Unity: UnityEngine.Time. The player advances it by a fixed step each frame
// (1 / Application.targetFrameRate, else 1/60 s); the real-time clock is the machine's.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Started on first use of the class and not restarted by Reset, whereas Unity counts
        /// realtimeSinceStartup from the start of the application.
        /// </summary>
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_Time, s_UnscaledTime, s_FixedTime;
        static float s_DeltaTime, s_UnscaledDeltaTime;
        static float s_TimeScale = 1f;
        internal static bool s_InFixedStep;

        public static float time { get { return (float)timeAsDouble; } }
        public static double timeAsDouble { get { return s_InFixedStep ? s_FixedTime : s_Time; } }
        public static float unscaledTime { get { return (float)s_UnscaledTime; } }
        public static float deltaTime { get { return s_InFixedStep ? fixedDeltaTime : s_DeltaTime; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set
            {
                if (value < 0f) throw new ArgumentException("Time.timeScale can't be negative");
                s_TimeScale = value;
            }
        }

        public static float realtimeSinceStartup { get { return (float)s_Clock.Elapsed.TotalSeconds; } }
        public static double realtimeSinceStartupAsDouble { get { return s_Clock.Elapsed.TotalSeconds; } }

        /// <summary>The step one frame advances the clock by.</summary>
        internal static float FrameStep
        {
            get
            {
                // Unity times each frame's real duration; here every frame lasts
                // 1/targetFrameRate, or 1/60 s when targetFrameRate is zero or below.
                int fps = Application.targetFrameRate;
                return fps > 0 ? 1f / fps : 1f / 60f;
            }
        }

        internal static void Reset()
        {
            s_Time = s_UnscaledTime = s_FixedTime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = 0f;
            s_TimeScale = 1f;
            s_InFixedStep = false;
            frameCount = 0;
        }

        /// <summary>Start of a frame: move the clocks on by one step.</summary>
        internal static void BeginFrame(float step)
        {
            frameCount++;
            s_UnscaledDeltaTime = step;
            s_DeltaTime = step * s_TimeScale;
            s_UnscaledTime += step;
            s_Time += s_DeltaTime;
        }

        /// <summary>Whether a FixedUpdate step is due; if so, enters it.</summary>
        internal static bool NextFixedStep()
        {
            if (fixedDeltaTime <= 0f || s_FixedTime + fixedDeltaTime > s_Time + 1e-9) return false;
            s_FixedTime += fixedDeltaTime;
            s_InFixedStep = true;
            return true;
        }

        internal static void EndFixedStep() { s_InFixedStep = false; }
    }
}
