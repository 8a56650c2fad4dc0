using System;
using Solrivio.Game.Net;

namespace Solrivio.Game
{
    /// The bot options the menu keeps (grenades, aggression, which classes
    /// bots may pick) and their launch overrides: `--bot-grenades on|off`,
    /// `--bot-aggression cautious|normal|aggressive`, `--bot-classes MASK`, or
    /// the same names as URL parameters.
    public static class BotOptions
    {
        public enum Aggression { Cautious, Normal, Aggressive }

        /// Labels in Aggression order.
        public static readonly string[] AggressionLabels = { "CAUTIOUS", "NORMAL", "AGGRESSIVE" };

        /// Every class allowed.
        public const int AllClasses = 127;

        public static bool Grenades = true;
        public static Aggression BotAggression = Aggression.Normal;
        /// Bit i allows class i; 0 allows every class.
        public static byte ClassMask;

        /// A difficulty word in its canonical spelling; Normal for anything else.
        public static string Canonical(string difficulty)
        {
            return GameRunner.NormalizeDifficulty(difficulty) ?? "Normal";
        }

        /// Only the seven class bits survive.
        public static int SanitiseMask(int mask)
        {
            return mask & AllClasses;
        }

        public static bool? GrenadesFromArgs(string[] args, string url)
        {
            string v = Value(args, url, "bot-grenades");
            if (v == null) return null;
            v = v.Trim().ToLowerInvariant();
            if (v == "on" || v == "1" || v == "true") return true;
            if (v == "off" || v == "0" || v == "false") return false;
            return null;
        }

        public static Aggression? AggressionFromArgs(string[] args, string url)
        {
            string v = Value(args, url, "bot-aggression");
            if (v == null) return null;
            int i = Array.IndexOf(AggressionLabels, v.Trim().ToUpperInvariant());
            return i >= 0 ? (Aggression)i : (Aggression?)null;
        }

        public static byte? ClassMaskFromArgs(string[] args, string url)
        {
            string v = Value(args, url, "bot-classes");
            if (v == null || !int.TryParse(v.Trim(), out int mask)) return null;
            return (byte)SanitiseMask(mask);
        }

        /// `--NAME value` from the arguments, else `?NAME=` from the URL.
        static string Value(string[] args, string url, string name)
        {
            if (args != null)
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "--" + name) return args[i + 1];
            return string.IsNullOrEmpty(url) ? null : LaunchQuery.UrlValue(url, name);
        }
    }
}
