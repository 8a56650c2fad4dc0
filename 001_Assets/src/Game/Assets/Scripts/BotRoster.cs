using System;

namespace Solrivio.Game
{
    /// Which class each bot plays and which tuning profile it follows.
    public static class BotRoster
    {
        /// The class of bot botIndex: the allowed classes (bits of mask below
        /// classCount; none allowed means all) dealt round-robin.
        public static int ClassFor(int botIndex, byte mask, int classCount)
        {
            if (classCount <= 0) return 0;
            int all = classCount >= 31 ? int.MaxValue : (1 << classCount) - 1;
            int allowed = mask & all;
            if (allowed == 0) allowed = all;
            int count = 0;
            for (int c = 0; c < classCount; c++)
                if ((allowed & (1 << c)) != 0) count++;
            int pick = (botIndex < 0 ? 0 : botIndex) % count;
            for (int c = 0; c < classCount; c++)
            {
                if ((allowed & (1 << c)) == 0) continue;
                if (pick-- == 0) return c;
            }
            return 0;
        }

        /// The profile tier a bot follows: its own tier in a Mixed match, else
        /// the tier in play.
        public static string ProfileTierFor(string tierInPlay, string botTier)
        {
            if (tierInPlay == "Mixed" && !string.IsNullOrEmpty(botTier)) return botTier;
            return tierInPlay;
        }
    }
}
