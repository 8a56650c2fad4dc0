/*
 * Stores a bot's grenade use and aggression level, and turns the level into a multiplier. Ranges
 * and camping chances are divided by it, while chase values are multiplied.
 */
using System;

namespace Solrivio.Game
{
    [Serializable]
    public struct BotBehaviour
    {
        /// <summary>
        /// With the cautious scale a 10 m range becomes about 14.3 m; with the aggressive scale it
        /// becomes about 7.1 m.
        /// </summary>
        public const float CautiousScale = 0.7f;
        public const float AggressiveScale = 1.4f;

        public bool Grenades;
        public BotOptions.Aggression Aggression;

        public static BotBehaviour Default => new BotBehaviour
        {
            Grenades = true,
            Aggression = BotOptions.Aggression.Normal,
        };

        public static BotBehaviour From(bool grenades, BotOptions.Aggression aggression)
        {
            return new BotBehaviour
            {
                Grenades = grenades,
                Aggression = aggression,
            };
        }

        /// <summary>
        /// Any level other than Cautious or Aggressive, Normal included, gives 1, so scaled values
        /// pass unchanged; no case returns zero.
        /// </summary>
        public float AggressionScale
        {
            get
            {
                switch (Aggression)
                {
                    case BotOptions.Aggression.Cautious:
                        return CautiousScale;
                    case BotOptions.Aggression.Aggressive:
                        return AggressiveScale;
                    default:
                        return 1f;
                }
            }
        }

        /// <summary>
        /// Used as an on/off multiplier rather than a graded weight.
        /// </summary>
        public float GrenadeScale => Grenades ? 1f : 0f;

        public float ScaleRange(float metres)
        {
            return metres / AggressionScale;
        }

        /// <summary>
        /// A 0.5 camping chance becomes about 0.36 when aggressive and about 0.71 when cautious.
        /// </summary>
        public float ScaleCamping(float chance)
        {
            return chance / AggressionScale;
        }

        /// <summary>
        /// Multiplied rather than divided, so aggressive bots get larger chase values.
        /// </summary>
        public float ScaleChase(float value)
        {
            return value * AggressionScale;
        }
    }
}
