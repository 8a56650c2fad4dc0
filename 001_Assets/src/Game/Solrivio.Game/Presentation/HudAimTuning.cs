namespace Solrivio.Game
{
    /// <summary>The aim overlays' tunables: how long the mid scope's hand-drawn glass takes
    /// to come in once the gun is ready behind it.</summary>
    public static class HudAimTuning
    {
        public static float ScopeHandFadeSeconds = 0.12f;
    }
}
