using System;

namespace Solrivio.Game
{
    /// <summary>Per-bot movement style: three scalars and a flag, drawn per bot so that bots differ by draw
    /// rather than by difficulty. Consumed only by the bot; the sim owns its actor speed.</summary>
    [Serializable]
    public struct BotPersonality
    {
        #region The personalities — what each one plays like, and why

        /// <summary>Bounds of the preferred-range scale.</summary>
        public const float RangeMin = 0.9f;
        public const float RangeMax = 1.1f;
        public float Aggression;

        /// <summary>Bounds of the aggression scale.</summary>
        public const float AggressionMin = 0.85f;
        public const float AggressionMax = 1.15f;
        public float PreferredRange;

        /// <summary>Bounds of the camping scale.</summary>
        public const float CampingMin = 0.7f;
        public const float CampingMax = 1.3f;
        public float Camping;

        /// <summary>Share of bots rolled as Laser.</summary>
        public const float LaserShare = 1f/3f;

        public bool Laser;

        /// <summary>The identity personality: every scale at 1.</summary>
        public static BotPersonality Neutral
        {
            get { return new BotPersonality { Aggression = 1f, PreferredRange = 1f, Camping = 1f }; }
        }
        #endregion

        #region Rolling — the seed, the draw, the segment bounds

        /// <summary>One seed per bot, xxHash32-finalised from the match seed and the combatant id,
        /// so consecutive combatants get unrelated personalities.</summary>
        public static int SeedFor(uint matchSeed, int combatantId)
        {
            unchecked
            {
                int h = ((int)matchSeed * (int)0x9E3779B1) ^ ((combatantId + 1) * 0x9E37);
                h = (h ^ (int)((uint)h >> 15)) * (int)0x85EBCA77;
                h = (h ^ (int)((uint)h >> 13)) * (int)0xC2B2AE3D;
                return (h ^ (int)((uint)h >> 16)) & int.MaxValue;
            }
        }

        /// <summary>Four consecutive draws — Aggression, PreferredRange and Camping, each uniform between its
        /// own fixed bounds, then the Laser flag.</summary>
        public static BotPersonality Roll(int seed)
        {
            var r = new System.Random(seed);
            var p = new BotPersonality();
            p.Aggression = Between(AggressionMin, AggressionMax, r.NextDouble());
            p.PreferredRange = Between(RangeMin, RangeMax, r.NextDouble());
            p.Camping = Between(CampingMin, CampingMax, r.NextDouble());
            p.Laser = r.NextDouble() < LaserShare;
            return p;
        }

        /// <summary>Clamps to the enforced bounds (Laser passes through), with a NaN or non-positive value read as the identity —
        /// a configuration is input, and a bad number must not reach the constructors.</summary>
        public BotPersonality Clamped()
        {
            var p = new BotPersonality();
            p.Aggression = Clamp(Aggression, AggressionMin, AggressionMax);
            p.PreferredRange = Clamp(PreferredRange, RangeMin, RangeMax);
            p.Camping = Clamp(Camping, CampingMin, CampingMax);
            p.Laser = Laser;
            return p;
        }

        /// <summary>A styled metre value scaled by the preferred range and divided by the aggression.</summary>
        public float ScaleRange(float styleMetres)
        {
            return styleMetres * PreferredRange / Aggression;
        }
        #endregion

        #region Private helpers

        private static float Between(float lo, float hi, double t)
        {
            return lo + (hi - lo) * (float)t;
        }

        private static float Clamp(float v, float lo, float hi)
        {
            if (float.IsNaN(v) || v <= 0f)
            {
                return 1f;
            }

            return v < lo ? lo : (v > hi ? hi : v);
        }
        #endregion
    }
}
