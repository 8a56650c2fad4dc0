namespace Solrivio.Game
{
    /// <summary>
    /// Teammate marker tuning: one static field per value so it can be changed in play to
    /// experiment.
    /// </summary>
    public static class TeammateMarkerTuning
    {
        /// <summary>Reset the tuning to its design values.</summary>
        public static void ResetTuning()
        {
            DiamondSize = 12f;
            FarDiamondSize = 8f;
            ShrinkFromMetres = 25f;
            MaxMetres = 60f;
            NameFullMetres = 15f;
            NameGoneMetres = 25f;
            OccludedAlpha = 0.5f;
            HeadClearance = 0.35f;
            NameGap = 2f;
            StepGap = 4f;
            FadeSeconds = 0.15f;
            StepSeconds = 0.12f;
        }

        /// <summary>
        /// The diamond's outer tip-to-tip size in canvas units at the near distance (design 12).
        /// </summary>
        public static float DiamondSize = 12f;

        /// <summary>
        /// The diamond's outer tip-to-tip size in canvas units at max range (design 8): the size
        /// ramps linearly from the near size to here between the two ramp distances.
        /// </summary>
        public static float FarDiamondSize = 8f;

        /// <summary>
        /// Distance in metres where the diamond starts shrinking toward its far size (design 25).
        /// </summary>
        public static float ShrinkFromMetres = 25f;

        /// <summary>
        /// Max marker range in metres (design 60): a teammate beyond this shows no marker.
        /// </summary>
        public static float MaxMetres = 60f;

        /// <summary>
        /// Distance in metres up to which the name shows at full alpha (design 15).
        /// </summary>
        public static float NameFullMetres = 15f;

        /// <summary>
        /// Distance in metres where the name has faded out (design 25).
        /// </summary>
        public static float NameGoneMetres = 25f;

        /// <summary>
        /// Diamond alpha for a blocked sight probe, 0..1 (design 0.5): a dimmed marker still
        /// shows a teammate through the wall. Values outside 0..1 clamp; clear sight gives 1.
        /// </summary>
        public static float OccludedAlpha = 0.5f;

        /// <summary>
        /// Head clearance in metres (design 0.35).
        /// </summary>
        public static float HeadClearance = 0.35f;

        /// <summary>
        /// The name's gap in canvas units (design 2).
        /// </summary>
        public static float NameGap = 2f;

        /// <summary>
        /// The gap in canvas units kept when the diamond steps above the name box (design 4).
        /// </summary>
        public static float StepGap = 4f;

        /// <summary>
        /// Marker fade duration in seconds (design 0.15).
        /// </summary>
        public static float FadeSeconds = 0.15f;

        /// <summary>
        /// The step's ease duration in seconds (design 0.12).
        /// </summary>
        public static float StepSeconds = 0.12f;
    }
}
