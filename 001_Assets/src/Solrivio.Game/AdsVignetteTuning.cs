namespace Solrivio.Game
{
    /// <summary>The ADS vignette's tunables: on or off, the clear share of the screen's
    /// half-diagonal, and how dark the corners get through glass and over irons.</summary>
    public static class AdsVignetteTuning
    {
        public static bool Enabled = true;
        public static float ClearFraction = 0.55f;
        public static float OpticAlpha = 0.35f;
        public static float IronsAlpha = 0.2f;
    }
}
