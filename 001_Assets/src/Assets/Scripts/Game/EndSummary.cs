using System.Collections.Generic;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// The end-of-match summary card's one input: everything the "did we win / how did we get
    /// here" read needs, captured in a single place. It is built FROM GameRunner + the sim, next to
    /// PauseContext -- plain data, not a component -- so the view only reads it to present.
    ///
    /// Value type: it is a per-match snapshot, computed once when the match ends. Without a sim
    /// the same shape is built with WinnerId = WinnerTeam = -1 and an empty roster.
    public struct EndSummary
    {
        /// The ruleset that just ended -- drives which headline and tally shape renders.
        public MatchMode Mode;

        /// End-state participant snapshot.
        public IReadOnlyList<CombatantState> Combatants;

        /// LOCAL player -- id and team index (0 or 1).
        public int LocalId;
        public int LocalTeam;

        /// The match's outcome, verbatim from MatchState: the winning combatant id / winning
        /// team, or -1 for none.
        public int WinnerId;
        public int WinnerTeam;

        /// Team kill counts from the local player's side and the other side.
        public int UsKills;
        public int ThemKills;

        /// The match's rules: the sim's config, else the runner's, else a shared default.
        public GameConfig Config;

        /// Match identity for the caption: the map title and the mode line
        /// ("FREE FOR ALL · FIRST TO 25" / "... · NO SCORE LIMIT").
        public string MapTitle;
        public string ModeLine;

        /// The match ended on the clock rather than by a reached score limit.
        public bool TimeUp;

        /// The host dropped during this match.
        public bool HostDropped;

        /// The map's scene name (read from the runner).
        public string MapScene;

        private static readonly CombatantState[] NoOne = new CombatantState[0];

        /// Shared fallback for a missing config.
        private static GameConfig _defaultConfig;

        public static EndSummary From(GameRunner runner, bool hostDropped)
        {
            var s = default(EndSummary); // baseline when there is no sim
            var pause = PauseContext.From(runner);
            s.MapTitle = pause.MapTitle;
            s.MapScene = runner != null ? runner.MapName : null;
            s.ModeLine = pause.ModeLine;
            s.HostDropped = hostDropped;
            s.LocalId = -1;
            s.WinnerId = -1;
            s.WinnerTeam = -1;
            s.Mode = MatchMode.FreeForAll;
            s.Combatants = NoOne;

            var sim = runner != null ? runner.Sim : null;
            s.Config = (sim != null && sim.Config != null) ? sim.Config
                     : (runner != null && runner.Config != null ? runner.Config : DefaultConfig);
            if (sim == null) return s; // no sim: the summary shell

            var m = sim.Match;
            var me = runner.LocalPlayer;
            s.Mode = m.Mode;
            s.Combatants = sim.Combatants;
            s.LocalId = me != null ? me.Id : -1;
            s.LocalTeam = me != null && me.Team == 1 ? 1 : 0;
            s.WinnerId = m.WinnerId;
            s.WinnerTeam = m.WinnerTeam;
            s.UsKills = m.TeamKills[s.LocalTeam];
            s.ThemKills = m.TeamKills[1 - s.LocalTeam];
            s.TimeUp = EndedOnTime(m, s.Config, sim.Combatants);
            // Rebuilt from the sim's mode and the resolved config.
            s.ModeLine = ModeLineFor(ModeRules.For(m.Mode), s.Config);
            return s;
        }

        /// "<TITLE> · FIRST TO n [label]" / "<TITLE> · NO SCORE LIMIT". Pure of (rules, cfg).
        public static string ModeLineFor(ModeRules rules, GameConfig cfg)
        {
            if (rules == null) rules = ModeRules.Default;
            int limit = rules.ScoreLimit(cfg);
            if (limit <= 0) return rules.Title + "  \u00B7  NO SCORE LIMIT";
            string line = rules.Title + "  \u00B7  FIRST TO " + limit.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (rules.UsesTags && !string.IsNullOrEmpty(rules.TeamScoreLabel)) line += " " + rules.TeamScoreLabel;
            return line;
        }

        /// True when the match ended on the clock rather than by a reached score limit: the time
        /// limit must have run out, and then for team modes neither team reached the limit (or
        /// there is none); otherwise no present combatant reached the kill limit.
        public static bool EndedOnTime(MatchState m, GameConfig cfg, IReadOnlyList<CombatantState> combatants)
        {
            if (m == null || cfg == null || cfg.TimeLimit <= 0f || m.Elapsed < cfg.TimeLimit) return false;
            var rules = ModeRules.For(m.Mode);
            int limit = rules.ScoreLimit(cfg);
            if (rules.HasTeams) return limit <= 0 || (m.TeamKills[0] < limit && m.TeamKills[1] < limit);
            if (combatants != null && limit > 0)
                for (int i = 0; i < combatants.Count; i++)
                    if (combatants[i] != null && combatants[i].Present && combatants[i].Kills >= limit)
                        return false; // a limit win, not a time-up
            return true;
        }

        private static GameConfig DefaultConfig
        {
            get { if (_defaultConfig == null) _defaultConfig = GameConfig.Default(); return _defaultConfig; }
        }
    }
}
