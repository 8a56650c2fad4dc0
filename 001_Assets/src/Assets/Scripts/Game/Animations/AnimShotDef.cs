using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>One pose the animation shots take: its number and file name, the class and slot
    /// that hold its gun, the layer it shows, the moment in that layer, and how the frame gets
    /// there.</summary>
    public sealed class AnimShotDef
    {
        public int Number;
        public string Name;
        public string ClassWord;
        public int ClassIndex;
        public int Slot;
        public WeaponId Gun;
        public WeaponAnimLayer Layer;
        public AnimShotTime TimeKind;
        public float Time;
        public AnimShotLeadIn LeadIn;
        public string About;
    }

    /// <summary>The animation shots' defaults and thresholds.</summary>
    public static class AnimShotTuning
    {
        /// <summary>The picture size when no --res is given.</summary>
        public const int DefaultWidth = 1920;
        public const int DefaultHeight = 1080;

        /// <summary>The sprint weight from which the carry counts as at a full sprint.</summary>
        public const float SprintWeightMin = 0.95f;

        /// <summary>The cook raise from which the off hand counts as up.</summary>
        public const float CookRaisedMin = 0.9f;
    }
}
