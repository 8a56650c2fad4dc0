/*
 * Holds a fixed table of match modes, each with flags, display text and two delegates: one reads a
 * combatant's contribution to its team score and one reads the score limit from GameConfig. For
 * looks up by MatchMode and falls back to the first row, while Has tells whether a row exists at
 * all. ForCode matches the exact code and returns null on a miss; ForWord trims and lowercases
 * free text and searches only the offered rows' alias words. The offered rows are built once from
 * Rows when the type initializes.
 */
using System;
using System.Collections.Generic;

namespace Solrivio.Sim
{
    public sealed class ModeRules
    {
        /// <summary>
        /// Per-combatant team contribution: zero in free-for-all, kills in team deathmatch,
        /// confirms in kill-confirmed.
        /// </summary>
        private readonly Func<CombatantState, int> _teamScore;
        private readonly Func<GameConfig, int> _scoreLimit;
        private readonly string[] _words;

        public MatchMode Mode { get; }

        public string Code { get; }
        public string Title { get; }
        public string ShortLabel { get; }
        public string Description { get; }
        public bool HasTeams { get; }
        public bool UsesTags { get; }
        public bool Offered { get; }
        public bool DropsWeapons { get; }
        public bool Respawns { get; }
        public string TeamScoreLabel { get; }

        private ModeRules(
            MatchMode mode,
            string code,
            string title,
            string shortLabel,
            string description,
            bool hasTeams,
            bool usesTags,
            bool dropsWeapons,
            bool respawns,
            string teamScoreLabel,
            Func<CombatantState, int> teamScore,
            Func<GameConfig, int> scoreLimit,
            string[] words,
            bool offered)
        {
            Mode = mode;
            Code = code;
            Title = title;
            ShortLabel = shortLabel;
            Description = description;
            HasTeams = hasTeams;
            UsesTags = usesTags;
            Offered = offered;
            DropsWeapons = dropsWeapons;
            Respawns = respawns;
            TeamScoreLabel = teamScoreLabel;
            _teamScore = teamScore;
            _scoreLimit = scoreLimit;
            _words = words;
        }

        /// <summary>
        /// A null combatant yields 0 without invoking the delegate.
        /// </summary>
        public int TeamScoreOf(CombatantState c)
        {
            return c != null ? _teamScore(c) : 0;
        }

        public int ScoreLimit(GameConfig cfg)
        {
            // A null config yields 0, which UpdateTeamDeathmatch would treat as a limit already
            // reached.
            return cfg != null ? _scoreLimit(cfg) : 0;
        }

        /// <summary>
        /// Exact ordinal comparison, so callers must fold case first as ForWord does.
        /// </summary>
        public bool IsCalled(string word)
        {
            for (int i = 0; i < _words.Length; i++)
            {
                if (_words[i] == word)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps the order of Rows, so ForWord checks modes in table order.
        /// </summary>
        private static ModeRules[] OfferedOf(ModeRules[] rows)
        {
            var offered = new List<ModeRules>();
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i].Offered)
                {
                    offered.Add(rows[i]);
                }
            }

            return offered.ToArray();
        }

        /// <summary>
        /// Order matters: Default is the first row and For falls back to it, and ForWord returns
        /// the first row whose words match.
        /// </summary>
        private static readonly ModeRules[] Rows =
        {
            new ModeRules(
                MatchMode.FreeForAll,
                code: "FFA",
                title: "FREE-FOR-ALL",
                shortLabel: "FFA",
                description: "Everyone for themselves. The first to the score limit wins, or the lead when time runs out.",
                hasTeams: false,
                usesTags: false,
                dropsWeapons: true,
                respawns: true,
                teamScoreLabel: "",
                teamScore: c => 0,
                scoreLimit: cfg => cfg.KillLimit,
                words: new[] { "ffa", "freeforall", "free-for-all" },
                offered: true),
            new ModeRules(
                MatchMode.TeamDeathmatch,
                code: "TDM",
                title: "TEAM DEATHMATCH",
                shortLabel: "TDM",
                description: "BLUE against ORANGE. The first team to the score limit wins, or the lead when time runs out.",
                hasTeams: true,
                usesTags: false,
                dropsWeapons: true,
                respawns: true,
                teamScoreLabel: "KILLS",
                teamScore: c => c.Kills,
                scoreLimit: cfg => cfg.TeamKillLimit,
                words: new[] { "tdm", "team", "teamdeathmatch" },
                offered: true),
            new ModeRules(
                MatchMode.KillConfirmed,
                code: "KC",
                title: "KILL CONFIRMED",
                shortLabel: "KC",
                description: "BLUE against ORANGE. Grab an enemy's tag to score the kill; grab a teammate's to deny it.",
                hasTeams: true,
                usesTags: true,
                dropsWeapons: true,
                respawns: true,
                teamScoreLabel: "CONFIRMED",
                teamScore: c => c.Confirms,
                scoreLimit: cfg => cfg.ConfirmLimit,
                words: new[] { "kc", "killconfirmed", "kill-confirmed" },
                offered: true),
        };

        /// <summary>
        /// Static initializers run in textual order, so Rows must be declared above this line for
        /// OfferedOf to see a filled array.
        /// </summary>
        private static readonly ModeRules[] OfferedRows = OfferedOf(Rows);

        public static IReadOnlyList<ModeRules> All => Rows;

        public static IReadOnlyList<ModeRules> OfferedModes => OfferedRows;

        public static ModeRules Default => Rows[0];

        /// <summary>
        /// An unknown mode silently gets free-for-all rules; use Has to detect that case.
        /// </summary>
        public static ModeRules For(MatchMode mode)
        {
            for (int i = 0; i < Rows.Length; i++)
            {
                if (Rows[i].Mode == mode)
                {
                    return Rows[i];
                }
            }

            return Default;
        }

        public static bool Has(MatchMode mode)
        {
            for (int i = 0; i < Rows.Length; i++)
            {
                if (Rows[i].Mode == mode)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matching is case-sensitive, so "ffa" does not match the code "FFA".
        /// </summary>
        public static ModeRules ForCode(string code)
        {
            if (code == null)
            {
                return null;
            }

            for (int i = 0; i < Rows.Length; i++)
            {
                if (Rows[i].Code == code)
                {
                    return Rows[i];
                }
            }

            return null;
        }

        public static ModeRules ForWord(string word)
        {
            if (string.IsNullOrEmpty(word))
            {
                return null;
            }

            // For example " TDM " folds to "tdm" and finds the team deathmatch row; a word whose
            // row is not offered is never found.
            string folded = word.Trim().ToLowerInvariant();
            for (int i = 0; i < OfferedRows.Length; i++)
            {
                if (OfferedRows[i].IsCalled(folded))
                {
                    return OfferedRows[i];
                }
            }

            return null;
        }
    }
}
