using System;
using System.Collections.Generic;

namespace Solrivio.Game
{
    /// <summary>
    /// Feature groups for the smart-bot ablation harness. When the launch flag is absent every group is on.
    /// </summary>
    [Flags]
    public enum BotFeature
    {
        None       = 0,
        Perception = 1 << 0,
        Targeting  = 1 << 1,
        Grenades   = 1 << 2,
        Cover      = 1 << 3,
        Roam       = 1 << 4,
        FireGate   = 1 << 5,
        Streaks    = 1 << 6,
        All        = Perception | Targeting | Grenades | Cover | Roam | FireGate | Streaks,
    }

    public static class BotFeatures
    {
        /// <summary>Launch with some smart-bot groups ablated off.
        /// `--bot-features=grenades,cover` enables only the named groups; `--bot-features=-grenades` enables all but.
        /// Comma separated, case-insensitive; group tokens are the names in <see cref="Names"/>, plus `all` and `none`.</summary>
        public const string FlagName = "--bot-features";

        static bool _loaded;
        static BotFeature _enabled = BotFeature.All;
        static string[] _unknown = new string[0]; // argv tokens the parser skipped (typos!)

        /// <summary>Single source of truth for the named set (token -> flag); the index is the bit position.</summary>
        public static readonly string[] Names = { "perception", "targeting", "grenades", "cover", "roam", "firegate", "streaks" };

        public static bool Has(BotFeature f)
        {
            if (!_loaded) Load();
            return (_enabled & f) == f;
        }

        /// <summary>Tokens the last <see cref="Load"/> skipped, so a typo like `--bot-features=granades` can be
        /// reported instead of silently ignored.</summary>
        public static string[] Unknown
        {
            get { if (!_loaded) Load(); return _unknown; }
        }

        /// <summary>Programmatic override (tests / future UI). Replaces the command-line value.</summary>
        public static void Set(BotFeature enabled)
        {
            _enabled = enabled & BotFeature.All;
            _unknown = new string[0]; // explicit value from tests/future UI — there is no typo path
            _loaded = true;
        }

        /// <summary>Forget the cached value (next Has() re-reads the command line). For tests.</summary>
        public static void Reset()
        {
            _loaded = false;
        }

        static void Load() // _loaded set last: a failure mid-Load must retry, not freeze on "all on"
        {
            string[] unknown;
            _enabled = Parse(Environment.GetCommandLineArgs(), out unknown);
            _unknown = unknown;
            _loaded = true;
        }

        /// <summary>Parse the `--bot-features=` / `--bot-features X` token. Absent flag → all on. An empty value
        /// (bare `--bot-features` at the end of argv, or `--bot-features=`) is reported as `&lt;empty&gt;` in
        /// `unknown` and leaves all on. Unrecognized tokens are returned in `unknown`.</summary>
        public static BotFeature Parse(string[] args, out string[] unknown)
        {
            unknown = new string[0];
            if (args == null) return BotFeature.All;
            // args are caller-order: LAST `--bot-features` token wins (`--bot-features=x --bot-features=y` -> y).
            string spec = null;
            for (int k = 0; k < args.Length; k++)
            {
                string a = args[k];
                if (a == null) continue;
                if (a == FlagName) spec = (k + 1 < args.Length ? args[k + 1] : "");
                else if (a.StartsWith(FlagName + "=", StringComparison.Ordinal)) spec = a.Substring(FlagName.Length + 1);
            }
            if (spec == null) return BotFeature.All;
            if (spec.Trim().Length == 0) { unknown = new[] { "<empty>" }; return BotFeature.All; } // `--bot-features=` is a typo, NOT "all off"
            string[] parts = spec.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var unknownList = new List<string>();
            BotFeature result = BotFeature.None;
            // a list starting with a removal (`--bot-features=-grenades`) means "all except"; otherwise it starts from none
            if (parts.Length > 0 && parts[0].Trim().StartsWith("-", StringComparison.Ordinal)) result = BotFeature.All;
            for (int i = 0; i < parts.Length; i++)
            {
                string tok = parts[i].Trim().ToLowerInvariant();
                if (tok.Length == 0) continue;
                bool negate = tok[0] == '-';
                if (negate) tok = tok.Substring(1);
                BotFeature bit;
                if (tok == "all") bit = BotFeature.All;
                else if (tok == "none") bit = BotFeature.None;
                else
                {
                    int idx = Array.IndexOf(Names, tok);
                    if (idx < 0) { unknownList.Add(parts[i].Trim()); continue; } // record for reporting
                    bit = (BotFeature)(1 << idx);
                }
                if (negate) result &= ~bit; else result |= bit;
            }
            unknown = unknownList.ToArray();
            return result;
        }
    }
}
