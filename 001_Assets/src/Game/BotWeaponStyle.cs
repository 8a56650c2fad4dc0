using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// How a bot fights with a class of weapon: engagement ranges, aim slack, sidearm swaps
    /// and burst lengths. Classes share behaviour and differ only in these numbers.
    /// </summary>
    [System.Serializable]
    public sealed class BotWeaponStyle
    {
        /// <summary>Beyond this, close the gap.</summary>
        public float AdvanceBeyond = 25f;

        /// <summary>Inside this, give ground.</summary>
        public float BackUpInside = 3f;

        /// <summary>Point-blank range for this class.</summary>
        public float PointBlank = 8f;

        /// <summary>Extra arc allowed before a shot is not worth spending.</summary>
        public float FireConeSlack = 2.5f;

        /// <summary>Beyond this the bot aims down sights; negative never.</summary>
        public float AdsBeyond = -1f;

        /// <summary>Range at which the pistol swap is considered.</summary>
        public float PistolSwapRange = 12f;

        /// <summary>Inside this the holstered gun is the quicker close-quarters answer.</summary>
        public float SidearmInside;

        /// <summary>Beyond this the holstered gun is the one that still reaches.</summary>
        public float SidearmBeyond;

        /// <summary>Shortest burst.</summary>
        public float BurstMin = 4f;

        public float BurstMax = 8f;

        public bool FlashesCorners;

        public static BotWeaponStyle Rifle() => new BotWeaponStyle
        {
            AdvanceBeyond = 25f, BackUpInside = 3f, PointBlank = 8f,
            FireConeSlack = 2.5f, AdsBeyond = -1f, PistolSwapRange = 12f,
            BurstMin = 4f, BurstMax = 8f,
        };

        public static BotWeaponStyle Smg() => new BotWeaponStyle
        {
            AdvanceBeyond = 8f, BackUpInside = 1.5f, PointBlank = 10f,
            FireConeSlack = 3f, AdsBeyond = 18f, PistolSwapRange = 12f,
            BurstMin = 6f, BurstMax = 12f, FlashesCorners = true,
        };

        public static BotWeaponStyle Sniper() => new BotWeaponStyle
        {
            AdvanceBeyond = 45f, BackUpInside = 12f, PointBlank = 0f,
            FireConeSlack = 1f, AdsBeyond = 6f, PistolSwapRange = 8f,
            SidearmInside = 8f,
            BurstMin = 1f, BurstMax = 1f,
        };

        public static BotWeaponStyle Shotgun() => new BotWeaponStyle
        {
            AdvanceBeyond = 4f, BackUpInside = 0f, PointBlank = 12f,
            FireConeSlack = 3.5f, AdsBeyond = 999f, PistolSwapRange = 16f,
            SidearmBeyond = 16f,
            BurstMin = 1f, BurstMax = 2f, FlashesCorners = true,
        };

        public static BotWeaponStyle Pistol() => new BotWeaponStyle
        {
            AdvanceBeyond = 20f, BackUpInside = 2.5f, PointBlank = 8f,
            FireConeSlack = 2.5f, AdsBeyond = -1f, PistolSwapRange = 12f,
            BurstMin = 3f, BurstMax = 5f,
        };

        public static BotWeaponStyle Knife() => new BotWeaponStyle
        {
            AdvanceBeyond = 2f, BackUpInside = 0f, PointBlank = 3f,
            FireConeSlack = 3f, AdsBeyond = 999f, PistolSwapRange = 12f,
            BurstMin = 1f, BurstMax = 1f,
        };
        /// <summary>
        /// The movement speed the ranges above were set against.
        /// </summary>
        public static float RefSpeed => 4.6f;

        /// <summary>
        /// The advance distance scaled by RefSpeed over the bot's actual speed: unchanged at
        /// 4.6, shorter for a faster bot. A non-positive speed leaves it unchanged.
        /// </summary>
        public static float AdvanceForSpeed(float advance, float moveSpeed)
        {
            return moveSpeed > 0f ? advance * RefSpeed / moveSpeed : advance;
        }


        /// <summary>
        /// Styles indexed by weapon kind; an out-of-range kind falls back to the rifle.
        /// </summary>
        static readonly BotWeaponStyle[] Styles = new BotWeaponStyle[]
        {
            Rifle(),
            Smg(),
            Sniper(),
            Shotgun(),
            Pistol(),
            Knife(),
        };

        public static BotWeaponStyle For(WeaponKind kind)
        {
            int i = (int)kind;
            return i < 0 || i >= Styles.Length ? Styles[0] : Styles[i];
        }

    }
}
