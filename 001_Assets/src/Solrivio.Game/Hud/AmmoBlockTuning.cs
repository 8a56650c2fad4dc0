namespace Solrivio.Game
{
    /// <summary>
    /// Tuning for the ammunition block: the reload row, the pips' bevel, the side
    /// silhouette, how close together pops may come, and its fades. Reset restores
    /// the defaults.
    /// </summary>
    public static class AmmoBlockTuning
    {
        public static int ReloadRowBlocks = 10;
        public static float PipDepth = 1f;
        public static float SilhouetteGap = 8f;
        public static float SilhouetteHeight = 24f;
        /// <summary>The least gap between two pops, as a share of the gun's fire interval.</summary>
        public static float PopMinGapFraction = 0.5f;
        public static float DeathFadeSeconds = 0.15f;
        public static float ReloadTailSeconds = 0.35f;
        public static float SwapSilhouettePeak = 1.12f;

        /// <summary>Restores every field to its default.</summary>
        public static void Reset()
        {
            ReloadRowBlocks = 10;
            PipDepth = 1f;
            SilhouetteGap = 8f;
            SilhouetteHeight = 24f;
            PopMinGapFraction = 0.5f;
            DeathFadeSeconds = 0.15f;
            ReloadTailSeconds = 0.35f;
            SwapSilhouettePeak = 1.12f;
        }
    }
}
