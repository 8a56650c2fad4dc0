using System;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// The player's own match options, written onto the config a local or
    /// hosted match runs with: the time limit, then the rules rows the menu
    /// keeps (MatchRulesChoice).
    public static class MatchOptions
    {
        public const string TimeLimitKey = "solrivio.opt.timelimit";

        static bool _rulesLoaded;

        /// The match length in seconds; the config's own default until the
        /// player picks another.
        public static float TimeLimitSeconds
        {
            get
            {
                float stored = Prefs.GetFloat(TimeLimitKey, GameConfig.Default().TimeLimit);
                return stored > 0f ? stored : GameConfig.Default().TimeLimit;
            }
            set { Prefs.SetFloat(TimeLimitKey, Mathf.Max(0f, value)); }
        }

        /// Only the limits: the match length.
        public static void ApplyLimits(GameConfig cfg)
        {
            if (cfg == null) return;
            cfg.TimeLimit = TimeLimitSeconds;
        }

        /// The limits, then every rules row the player chose.
        public static void Apply(GameConfig cfg)
        {
            if (cfg == null) return;
            ApplyLimits(cfg);
            if (!_rulesLoaded)
            {
                MatchRulesChoice.Load();
                _rulesLoaded = true;
            }
            MatchRulesChoice.ApplyTo(cfg);
        }
    }
}
