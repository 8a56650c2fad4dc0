using UnityEngine;
using Solrivio.Game;
using TMPro;

namespace Solrivio.Game
{
    /// <summary>
    /// Callout banner tuning knobs (design-spec §1, §3a). One file, not scattered literals.
    /// </summary>
    public static class CalloutBannerTuning
    {
        /// <summary>Horizontal breathing room around the painted label before the block clamps (px).</summary>
        public static float PadX = 48f;

        /// <summary>Floor for the block's horizontal pad so it never shrink-wraps the text.</summary>
        public static float MinPadX = 12f;

        /// <summary>Slack allowed past the safe-frame width before the text steps down a tier (px).</summary>
        public static float PopMargin = 6f;

        /// <summary>Whole-block fade-out length.</summary>
        public static float FadeOutSeconds = 0.4f;

        /// <summary>YOUR-TURN quiet-intro fade-in length.</summary>
        public static float QuietFadeInSeconds = 0.16f;

        /// <summary>Quiet-intro text alpha.</summary>
        public const float QuietTextAlpha = 0.66f;

        /// <summary>
        /// YOUR-TURN word face under the quiet floor: the text colour at <paramref name="textAlpha"/>
        /// composited over the opaque slate chip face, so it never reads as a near-white tint.
        /// </summary>
        public static Color QuietWordFaceFor(float textAlpha)
        {
            Color text = BlockStyle.Text;
            text.a = Mathf.Clamp01(textAlpha);
            Color face = BlockStyle.Slate.Face;
            face.a = 1f;                                   // projects over the OPAQUE chip: stored colour IS the composite
            return Solrivio.Game.HudContrast.Over(text, face);
        }

        public static Color QuietWordFace = QuietWordFaceFor(QuietTextAlpha);

        /// <summary>Shake amplitude (px), duration and frequency.</summary>
        public static float ShakePx = 3f;
        public static float ShakeSeconds = 0.18f;
        public static float ShakeHz = 16.666666f;

        /// <summary>Shake magnitude big hits settle toward (px).</summary>
        public static float ShakeDecay = 6f;

        /// <summary>Cube burst: cube count, lifetime and per-cube parameter ranges.</summary>
        public static int BurstCubes = 10;
        public static float BurstSeconds = 0.3f;
        public static float BurstMinPx = 6f;
        public static float BurstMaxPx = 10f;
        public static float BurstMinDistance = 40f;
        public static float BurstMaxDistance = 60f;

        /// <summary>Half-angle of the horizontal fan the burst sprays into.</summary>
        public static float BurstSpreadDegrees = 70f;

        /// <summary>Share of the block height the burst originates below its bottom edge.</summary>
        public static float BurstOriginShare = 0.85f;

        /// <summary>Border-glow peak alpha, length and rise time.</summary>
        public static float GlowPeak = 0.12f;
        public static float GlowSeconds = 0.4f;
        public static float GlowRiseSeconds = 0.04f;

        /// <summary>Width of the glow band (px).</summary>
        public static float GlowBand = 12f;

        /// <summary>Does the HARDCORE beat play its celebrate build (block + ring + particles)?</summary>
        public static bool HardcoreCelebrates = false;

        /// <summary>Hazard band cap width (px).</summary>
        public static float HazardCapWidth = 18f;

        /// <summary>Hazard band: the diagonal-stripe width (px).</summary>
        public static float HazardStripe = 6f;

        /// <summary>Hazard band: the step each end slant is cut into (px).</summary>
        public static float HazardStep = 3f;

        /// <summary>Subtitle tuning: size, alpha and tracking.</summary>
        public static float SubSize = 18f;
        public static float SubAlpha = 0.8f;
        public static float SubTracking = 2f;

        /// <summary>Subtitle tuning: gap, strip height and side padding (px).</summary>
        public static float SubGap = 6f;
        public static float SubHeight = 26f;
        public static float SubPadX = 10f;

        /// <summary>The intro block's exit scale.</summary>
        public static float IntroExitScale = 0.85f;

        /// <summary>The intro block's exit duration (200 ms).</summary>
        public static float IntroExitSeconds = 0.2f;

        /// <summary>Goal text target size/tracking (design-spec §3a).</summary>
        public static float GoalSize = 22f;
        public static float GoalTracking = 3f;

        public static void Reset()
        {
            PadX = 48f;
            MinPadX = 12f;
            PopMargin = 6f;
            FadeOutSeconds = 0.4f;
            QuietFadeInSeconds = 0.16f;
            QuietWordFace = QuietWordFaceFor(QuietTextAlpha);
            ShakePx = 3f;
            ShakeSeconds = 0.18f;
            ShakeHz = 16.666666f;
            ShakeDecay = 6f;
            BurstCubes = 10;
            BurstSeconds = 0.3f;
            BurstMinPx = 6f;
            BurstMaxPx = 10f;
            BurstMinDistance = 40f;
            BurstMaxDistance = 60f;
            BurstSpreadDegrees = 70f;
            BurstOriginShare = 0.85f;
            GlowPeak = 0.12f;
            GlowSeconds = 0.4f;
            GlowRiseSeconds = 0.04f;
            GlowBand = 12f;
            HardcoreCelebrates = false;
            HazardCapWidth = 18f;
            HazardStripe = 6f;
            HazardStep = 3f;
            SubSize = 18f;
            SubAlpha = 0.8f;
            SubTracking = 2f;
            SubGap = 6f;
            SubHeight = 26f;
            SubPadX = 10f;
            IntroExitScale = 0.85f;
            IntroExitSeconds = 0.2f;
            GoalSize = 22f;
            GoalTracking = 3f;
        }
    }
}
