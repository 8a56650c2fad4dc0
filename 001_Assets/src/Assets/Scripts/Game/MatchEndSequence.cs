using System;
using UnityEngine;

namespace Solrivio.Game
{
    // WHEN the between-rounds splash holds, how long, and the statics it is timed by.
    // The splash rides OVER the running gameplay for a fixed, skippable time
    // (SplashSeconds). The tuning panel writes these and ResetTuning restores them.
    public static class MatchEndSequence
    {
        // Set while an unattended run is being filmed, so its splash still plays.
        public static bool PlayInUnattendedRuns;

        // The splash's whole life, in wall-clock seconds.
        public static float SplashSeconds = 1.75f;

        // When the band and the word begin to leave.
        public static float ExitAt = 1.5f;

        public static float WordAt = 0.06f;           // 60 ms: the word stamps first
        public static float SubAt = 0.22f;            // the qualifier follows at +220 ms

        // The scrim's linger past the splash, and its strength.
        public static float ScrimLingerSeconds = 3f;
        public static float ScrimAlpha = 0.35f;

        // The score band.
        public static float BandHeight = 200f;
        public static float BandFillAlpha = 0.95f;

        public static float BandY = 60f;
        public static float RuleHeight = 3f;
        public static float SubSize = 26f;            // the qualifier row's design size
        public static float SubTracking = 6f;         // design pixels added per character gap
        public static float SubGap = 24f;

        // The recipes this choreography uses, exposed for the tuning panel's player:
        // the scrim's entry, band and rule entry, qualifier entry, word and band exit.
        public static readonly UiRecipe ScrimIn = Shipped("SplashScrimIn");
        public static readonly UiRecipe BandIn = Shipped("SplashBandIn");
        public static readonly UiRecipe RuleIn = Shipped("SplashRuleIn");
        public static readonly UiRecipe SubIn = Shipped("SplashSubIn");
        public static readonly UiRecipe WordOut = Shipped("SplashWordOut");
        public static readonly UiRecipe BandOut = Shipped("SplashBandOut");

        private static readonly UiRecipe[] Recipes = { ScrimIn, BandIn, RuleIn, SubIn, WordOut, BandOut };

        // The shipped values of each named recipe.
        public static UiRecipe Shipped(string name)
        {
            UiRecipe recipe = new UiRecipe(name);
            switch (name)
            {
                case "SplashScrimIn":
                    recipe.Seconds = 0.2f;
                    recipe.Ease = UiEase.OutQuad;
                    recipe.Fades = true;
                    break;
                case "SplashBandIn":
                    recipe.Seconds = 0.18f;
                    recipe.Ease = UiEase.OutQuart;
                    break;
                case "SplashRuleIn":
                    recipe.Seconds = 0.26f;
                    recipe.Ease = UiEase.OutCubic;
                    break;
                case "SplashSubIn":
                    recipe.Seconds = 0.2f;
                    recipe.Ease = UiEase.OutCubic;
                    recipe.Offset = new Vector2(0f, -8f);
                    recipe.Fades = true;
                    break;
                case "SplashWordOut":
                    recipe.Seconds = 0.25f;
                    recipe.Ease = UiEase.OutQuad;
                    recipe.Exit = true;
                    recipe.Fades = true;
                    recipe.ScaleFrom = 1f;
                    recipe.ScaleTo = 1.04f;
                    break;
                case "SplashBandOut":
                    recipe.Seconds = 0.2f;
                    recipe.Ease = UiEase.InCubic;
                    recipe.Exit = true;
                    break;
            }
            return recipe;
        }

        public static void ResetTuning()
        {
            SplashSeconds = 1.75f;
            ExitAt = 1.5f;
            WordAt = 0.06f;
            SubAt = 0.22f;
            ScrimLingerSeconds = 3f;
            ScrimAlpha = 0.35f;
            BandHeight = 200f;
            BandFillAlpha = 0.95f;
            BandY = 60f;
            RuleHeight = 3f;
            SubSize = 26f;
            SubTracking = 6f;
            SubGap = 24f;
            for (int i = 0; i < Recipes.Length; i++) { Recipes[i].CopyFrom(Shipped(Recipes[i].Name)); }
        }

        // ---- decisions, pure ----

        // Does a match-ending snapshot raise the splash? Never on the range, never on
        // a host-dropped end, never without a result; a shot frozen for capture always
        // does; otherwise attended runs, or unattended runs while filming.
        public static bool ShowsSplash(bool range, bool hostDropped, bool hasResult, bool unattended, bool filming, bool frozenForShot)
        {
            if (range || hostDropped || !hasResult) { return false; }
            if (frozenForShot) { return true; }
            return !unattended || filming;
        }

        // Does this round play its splash choreography at all? Never with instant
        // motion; attended runs always do, unattended ones only while filming.
        public static bool Choreographed(bool instant, bool unattended, bool filming)
        {
            if (instant) { return false; }
            return !unattended || filming;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { PlayInUnattendedRuns = false; }

        public static bool FilmingNow { get { return FrameClock.Fixed || PlayInUnattendedRuns; } }

        // ONE decision for every reader.
        public static bool ChoreographedNow
        {
            get { return Choreographed(UiMotion.Instant, VideoSettings.IsUnattendedRun, FilmingNow); }
        }

        public static MatchEndSplashFrame FrameAt(float age, int wordGlyphs)
        {
            MatchEndSplashFrame frame = new MatchEndSplashFrame();
            if (float.IsNaN(age)) { age = 0f; }
            bool reduced = UiMotion.Reduced;
            float exitAge = age - ExitAt;
            bool exiting = exitAge >= 0f;

            frame.Scrim = ScrimAlpha * UiMotion.AlphaAt(ScrimIn, age);

            float bandIn = Clamp01(UiMotion.Progress(BandIn, age));
            float bandOwnOut = exiting ? Clamp01(UiMotion.Progress(BandOut, exitAge)) : 0f;
            if (reduced)
            {
                frame.Band = 1f;
                frame.BandAlpha = Mathf.Min(bandIn, 1f - bandOwnOut);
                frame.Rule = 1f;
            }
            else
            {
                frame.Band = bandIn * (1f - bandOwnOut);
                frame.BandAlpha = 1f;
                frame.Rule = Clamp01(UiMotion.Progress(RuleIn, age)) * (1f - bandOwnOut);
            }

            float wordAge = age - WordAt;
            float wordOwnOut = exiting ? Clamp01(UiMotion.Progress(WordOut, exitAge)) : 0f;
            frame.WordStampAge = wordAge;
            frame.WordAlpha = 1f - wordOwnOut;
            frame.WordScale = (wordAge > 0f ? UiMotion.StampScale(wordGlyphs, wordAge) : UiMotion.Stamp.ScaleTo) * (exiting ? UiMotion.ScaleAt(WordOut, exitAge) : 1f);

            float subAge = age - SubAt;
            if (subAge >= 0f)
            {
                frame.SubAlpha = UiMotion.AlphaAt(SubIn, subAge) * (1f - wordOwnOut);
                frame.SubOffset = UiMotion.OffsetAt(SubIn, subAge).y;
            }
            else
            {
                frame.SubAlpha = 0f;
                frame.SubOffset = reduced ? 0f : SubIn.Offset.y;
            }

            frame.Holds = age < SplashSeconds;
            return frame;
        }

        // A NaN input settles to 0.
        private static float Clamp01(float v)
        {
            return !(v > 0f) ? 0f : (v >= 1f ? 1f : v);
        }
    }

    // Exactly-once guard, shared by both result surfaces: the first ended, live
    // frame fires it; every later call finds the latch fired and no-ops.
    public sealed class MatchEndLatch
    {
        public bool Fired { get; private set; }

        public bool Step(bool ended, bool replaying)
        {
            if (Fired || !ended || replaying) { return false; }
            Fired = true;
            return true;
        }

        public void Reset() { Fired = false; }
    }
}
