using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Every number the action tile reads, with the shipped values as defaults.
    /// </summary>
    public static class TileTuning
    {
        /// <summary>The shipped recipe under its routed name.</summary>
        public static UiRecipe Shipped(string name)
        {
            UiRecipe r = new UiRecipe(name);
            switch (name)
            {
                case "TileWake": r.Seconds = 0.08f; r.Ease = UiEase.OutCubic; break;
                case "TileSettle": r.Seconds = 0.40f; r.Ease = UiEase.InOutCubic; break;
                case "TileEarn":
                    r.Seconds = 0.15f; r.Ease = UiEase.OutBack; r.BackS = 1.6f;
                    r.ScaleFrom = 1.3f; r.ScaleTo = 1f;
                    break;
                case "TileBurst":
                    r.Seconds = 0.45f; r.Ease = UiEase.OutCubic;
                    r.ScaleFrom = 1f; r.ScaleTo = 1.6f;
                    r.Exit = true; r.Fades = true;
                    break;
                case "TileReadyTagIn":
                    r.Seconds = 0.15f; r.Ease = UiEase.OutBack; r.BackS = 1.6f;
                    r.ScaleFrom = 1.2f; r.ScaleTo = 1f;
                    r.Fades = true;
                    break;
                case "TileReadyTagOut":
                    r.Seconds = 0.25f; r.Ease = UiEase.OutCubic;
                    r.Exit = true; r.Fades = true;
                    break;
            }
            return r;
        }

        /// <summary>Back to the shipped tile: numbers and motions.</summary>
        public static void Reset()
        {
            DimIconFloor = 0.40f;
            ReadyTagSeconds = 2.5f;
            CookDangerSeconds = 1f;
            IdleSeconds = 4f;
            SettledAlpha = 0.45f;
            KeycapLifeSeconds = 30f;
            KeycapChangeSeconds = 3f;
            ThresholdPipAlpha = 0.35f;
            PipDepth = 1f;
            LabelSize = 18f;
            LabelTracking = 2f;
            RingWidth = 3f;
            Wake.CopyFrom(Shipped(Wake.Name));
            Settle.CopyFrom(Shipped(Settle.Name));
            EarnPop.CopyFrom(Shipped(EarnPop.Name));
            Burst.CopyFrom(Shipped(Burst.Name));
            ReadyTagIn.CopyFrom(Shipped(ReadyTagIn.Name));
            ReadyTagOut.CopyFrom(Shipped(ReadyTagOut.Name));
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Reset();
        }

        // The glyph from dim floor to overbright, 0..1.
        public static float DimIconFloor = 0.40f;

        // How long the Ready tag holds before it goes.
        public static float ReadyTagSeconds = 2.5f;

        // How long the cook colour is held after the loss of line of sight.
        public static float CookDangerSeconds = 1f;

        // Idle fade delay.
        public static float IdleSeconds = 4f;

        // Settled tile alpha.
        public static float SettledAlpha = 0.45f;

        // A loaded keycap changes from this long before its hold ends.
        public static float KeycapLifeSeconds = 30f;

        // How long that change holds.
        public static float KeycapChangeSeconds = 3f;

        // Threshold pip rest alpha, the overflow pip on top.
        public static float ThresholdPipAlpha = 0.35f;

        // Pip threshold depth, 0 = lifted nub, 1 = sunk thin.
        public static float PipDepth = 1f;

        // Lane label size in pixels (bottom-anchored under the row).
        public static float LabelSize = 18f;
        public static float LabelTracking = 2f;

        // The reload-line overshoot stroke width; the trough is the ~2 px recess.
        public static float RingWidth = 3f;

        // The motions, one recipe each: Seconds, Easing, Out-back, Scale start/end, exit and fades.

        // The glyph revealing from dim to overbright under the sweep.
        public static readonly UiRecipe Wake = Shipped("TileWake");

        // Overbright back down to the settled level, or to unlit when the zero ports in.
        public static readonly UiRecipe Settle = Shipped("TileSettle");

        // The earn pop.
        public static readonly UiRecipe EarnPop = Shipped("TileEarn");

        // A grenade at release: what actually left is what the tile shows.
        public static readonly UiRecipe Burst = Shipped("TileBurst");

        // A loaded magazine, or a whole grenade reserve.
        public static readonly UiRecipe ReadyTagIn = Shipped("TileReadyTagIn");

        // The next draw ripping off.
        public static readonly UiRecipe ReadyTagOut = Shipped("TileReadyTagOut");
    }
}
