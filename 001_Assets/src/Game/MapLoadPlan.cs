namespace Solrivio.Game
{
    /// <summary>
    /// The loading page's phases and progress bar, free of Unity so it can be stepped in
    /// tests: warming (shaders + streaming, up to 80%), activating (85%), settling until
    /// the match clock starts (90% → 100%), done.
    /// </summary>
    public sealed class MapLoadPlan
    {
        /// <summary>Where an async scene load stops while activation is held back.</summary>
        public const float StreamedProgress = 0.9f;
        public const float SettleTimeoutSeconds = 8f;
        public const float WarmTimeoutSeconds = 30f;

        public float WarmingSeconds { get; private set; }
        public bool WarmTimedOut { get; private set; }
        public MapLoadPhase Phase { get; private set; }
        public float Progress { get; private set; }
        public float SettlingSeconds { get; private set; }

        public void Advance(in MapLoadInputs i)
        {
            switch (Phase)
            {
                case MapLoadPhase.Warming:
                    Progress = 0.8f * (0.5f * Clamp01(i.WarmProgress) + 0.5f * Clamp01(i.LoadProgress / StreamedProgress));
                    WarmingSeconds += i.Dt > 0f ? i.Dt : 0f;
                    if (!i.WarmDone && WarmingSeconds >= WarmTimeoutSeconds) WarmTimedOut = true;
                    if ((i.WarmDone || WarmTimedOut) && i.LoadProgress >= StreamedProgress - 0.0001f)
                        Phase = MapLoadPhase.Activating;
                    break;

                case MapLoadPhase.Activating:
                    Progress = 0.85f;
                    if (i.SceneActive) Phase = MapLoadPhase.Settling;
                    break;

                case MapLoadPhase.Settling:
                    SettlingSeconds += i.Dt > 0f ? i.Dt : 0f;
                    Progress = StreamedProgress + 0.1f * Clamp01(SettlingSeconds / 0.5f);
                    if (!i.HasRunner || i.ClockStarted || SettlingSeconds >= SettleTimeoutSeconds)
                    {
                        Phase = MapLoadPhase.Done;
                        Progress = 1f;
                    }
                    break;
            }
        }

        static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    }
}
