/*
 * Holds the deploy card's layout, pulse, resume and exit-animation numbers as mutable static
 * fields that can be changed while running. Each value is written twice, once as a field
 * initializer and once in Reset. The static constructor runs Reset so the Leave recipe, built with
 * only its name, receives its timing before first use. A new field needs a matching line in Reset,
 * or Reset will leave an edited value in place.
 */
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The deploy card's live layout numbers; <see cref="Reset"/> restores the defaults.
    /// </summary>
    public static class DeployCardTuning
    {
        /// <summary>The card's width in canvas units.</summary>
        public static float CardWidth = 980f;
        /// <summary>Card centre's offset from the screen centre (+Y up).</summary>
        public static float CentreY = -44f;
        /// <summary>Count plate's offset from the screen centre (+Y up).</summary>
        public static float CountY = 150f;
        public static float CountGap = 2f;
        public static float SideMargin = 40f;
        public static float PadX = 30f;
        public static float Depth = 9f;
        public static float PadTopFull = 28f;
        public static float PadTopCompact = 18f;
        public static float TitleHeight = 42f;
        public static float TitleGoalGapFull = 14f;
        public static float TitleGoalGapCompact = 12f;
        public static float GoalHeight = 32f;
        public static float GoalStripGap = 26f;
        public static float StripCtaGap = 30f;
        public static float GoalCtaGapCompact = 16f;
        public static float CtaHeight = 42f;
        public static float PadBottomFull = 28f;
        public static float PadBottomCompact = 18f;
        public static float LineHeight = 24f;
        public static float LineGap = 10f;
        public static float CapGap = 3f;
        public static float LabelGap = 6f;
        public static float ItemGap = 24f;
        public static float DotSize = 4f;
        public static float MapSize = 22f;
        public static float GoalSize = 26f;
        /// <summary>The goal row's smallest size when it has to shrink to fit.</summary>
        public static float GoalMinSize = 20f;
        public static float LabelSize = 18f;
        public static float LineBoxFactor = 1.25f;
        public static float PulsePeriod = 1.2f;
        public static float PulseLow = 0.85f;
        /// <summary>
        /// PulseLowFloor is a constant, so Reset neither assigns nor restores it.
        /// </summary>
        public const float PulseLowFloor = 0.8f;
        /// <summary>
        /// Leave is readonly, so Reset edits its fields in place rather than replacing it, and any
        /// holder of the reference sees the restored values.
        /// </summary>
        public static readonly UiRecipe Leave = new UiRecipe("DeployLeave");

        /// <summary>How many showings carry the full card before the strip takes over.</summary>
        public static int FullStripMatches = 3;
        public static float ResumeWidth = 640f;
        public static float ResumeHeight = 84f;
        public static float ResumeFadeSeconds = 0.15f;

        static DeployCardTuning()
        {
            Reset();
        }

        public static void Reset()
        {
            // Each value here must equal its initializer above. The initializer covers first load,
            // and Reset covers every later restore, so a mismatch makes the defaults change after
            // the first Reset.
            CardWidth = 980f;
            CentreY = -44f;
            CountY = 150f;
            CountGap = 2f;
            SideMargin = 40f;
            PadX = 30f;
            Depth = 9f;
            PadTopFull = 28f;
            PadTopCompact = 18f;
            TitleHeight = 42f;
            TitleGoalGapFull = 14f;
            TitleGoalGapCompact = 12f;
            GoalHeight = 32f;
            GoalStripGap = 26f;
            StripCtaGap = 30f;
            GoalCtaGapCompact = 16f;
            CtaHeight = 42f;
            PadBottomFull = 28f;
            PadBottomCompact = 18f;
            LineHeight = 24f;
            LineGap = 10f;
            CapGap = 3f;
            LabelGap = 6f;
            ItemGap = 24f;
            DotSize = 4f;
            MapSize = 22f;
            GoalSize = 26f;
            GoalMinSize = 20f;
            LabelSize = 18f;
            LineBoxFactor = 1.25f;
            PulsePeriod = 1.2f;
            PulseLow = 0.85f;
            // With 3, DeployCardRules.ShowFullStrip is true for seen counts 0, 1 and 2, so the
            // first three counted showings get the full card and the fourth gets the strip.
            FullStripMatches = 3;
            ResumeWidth = 640f;
            ResumeHeight = 84f;
            ResumeFadeSeconds = 0.15f;
            // This block sets the shared exit recipe in place. Without it, Leave would keep
            // whatever its constructor gave it, because the static constructor reaches these
            // values only through Reset.
            Leave.Seconds = 0.12f;
            Leave.Ease = UiEase.OutCubic;
            Leave.Offset = new Vector2(0f, 12f);
            Leave.Exit = true;
            Leave.Fades = true;
            Leave.Hold = 0f;
            Leave.MaxSeconds = 0f;
        }
    }
}
