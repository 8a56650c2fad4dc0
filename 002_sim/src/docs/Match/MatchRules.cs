/*
 * Decides each tick whether the match has ended and who won, and ranks combatants for leaders and
 * scoreboards. Update adds sim.Dt to the elapsed time, then runs the team checks or the
 * free-for-all checks depending on whether the mode's ModeRules has teams. Both paths finish
 * through End, which fills the winner fields of MatchState and appends a MatchEnded event, and
 * Update does nothing once Ended is set. Team totals are rebuilt every tick from TeamBanked plus
 * the live roster, and BankSeat is the only method here that adds to TeamBanked. The free-for-all
 * kill limit ranks by kills, while Leader and both scoreboards rank by score first through Better.
 */
using System;
using System.Collections.Generic;

namespace Solrivio.Sim
{
    /// <summary>
    /// Mutable per-match state read and written by MatchRules; a WinnerId or WinnerTeam of -1 means
    /// no winner.
    /// </summary>
    public sealed class MatchState
    {
        public MatchMode Mode;
        public float Elapsed;
        public bool Ended;
        public int WinnerId = -1;
        /// <summary>
        /// Holds the mode's team score, which is confirms rather than kills in kill-confirmed; it
        /// is overwritten every tick, so values written here from elsewhere do not persist.
        /// </summary>
        public readonly int[] TeamKills = new int[2];
        public int WinnerTeam = -1;
        /// <summary>
        /// Running per-team sum filled by BankSeat; each tick's TeamKills starts from these values.
        /// </summary>
        public readonly int[] TeamBanked = new int[2];
    }

    public static class MatchRules
    {
        public static void Update(Sim sim)
        {
            MatchState match = sim.Match;
            // After End, time stops accumulating and no second MatchEnded event can be raised;
            // with the match disabled, time does not advance at all.
            if (match.Ended || !sim.MatchEnabled)
            {
                return;
            }

            match.Elapsed += sim.Dt;
            ModeRules rules = ModeRules.For(match.Mode);
            if (rules.HasTeams)
            {
                UpdateTeamDeathmatch(sim, match, rules);
            }
            else
            {
                UpdateFreeForAll(sim, match);
            }
        }

        private static void UpdateFreeForAll(Sim sim, MatchState m)
        {
            int leader = KillLeader(sim.Combatants);
            // The leader >= 0 check covers a roster with no present combatants; the leader wins as
            // soon as its kills reach the limit, so equalling KillLimit is enough.
            if (leader >= 0 && sim.Combatants[leader].Kills >= sim.Config.KillLimit)
            {
                End(sim, m, sim.Combatants[leader].Id, -1);
                return;
            }

            // On time-out the winner comes from Leader, which ranks by score, so it can differ
            // from the kill leader checked above; with nobody present the winner id is -1.
            if (m.Elapsed >= sim.Config.TimeLimit)
            {
                End(sim, m, Leader(sim.Combatants), -1);
            }
        }

        /// <summary>
        /// Returns a list index, not an Id, ranking by most kills, then fewest deaths, then lowest
        /// Id; for example two players on 10 kills with 3 and 5 deaths resolve to the one with 3.
        /// </summary>
        private static int KillLeader(IReadOnlyList<CombatantState> combatants)
        {
            int best = -1;
            for (int i = 0; i < combatants.Count; i++)
            {
                CombatantState c = combatants[i];
                if (!c.Present)
                {
                    continue;
                }

                if (best < 0)
                {
                    best = i;
                    continue;
                }

                CombatantState b = combatants[best];
                if (c.Kills != b.Kills)
                {
                    if (c.Kills > b.Kills)
                    {
                        best = i;
                    }
                }
                else if (c.Deaths != b.Deaths)
                {
                    if (c.Deaths < b.Deaths)
                    {
                        best = i;
                    }
                }
                else if (c.Id < b.Id)
                {
                    best = i;
                }
            }

            return best;
        }

        private static void UpdateTeamDeathmatch(Sim sim, MatchState m, ModeRules rules)
        {
            // Resetting to the banked values before summing keeps totals from growing every tick;
            // without it the live scores would be added again on each update.
            m.TeamKills[0] = m.TeamBanked[0];
            m.TeamKills[1] = m.TeamBanked[1];
            for (int i = 0; i < sim.Combatants.Count; i++)
            {
                CombatantState c = sim.Combatants[i];
                // Combatants with any team other than 0 or 1 add nothing to either total.
                if (c.Team == 0 || c.Team == 1)
                {
                    m.TeamKills[c.Team] += rules.TeamScoreOf(c);
                }
            }

            // The limit comes from the mode, for example TeamKillLimit for team deathmatch and
            // ConfirmLimit for kill-confirmed.
            int scoreLimit = rules.ScoreLimit(sim.Config);
            bool reached = m.TeamKills[0] >= scoreLimit
                || m.TeamKills[1] >= scoreLimit;
            bool expired = m.Elapsed >= sim.Config.TimeLimit;
            if (!reached && !expired)
            {
                return;
            }

            // A tie leaves winner at -1, for example when time expires at 30 to 30 or both teams
            // cross the limit on the same tick with equal totals.
            int winner = -1;
            if (m.TeamKills[0] > m.TeamKills[1])
            {
                winner = 0;
            }
            else if (m.TeamKills[1] > m.TeamKills[0])
            {
                winner = 1;
            }

            // WinnerId is still the best individual across both teams by Better, not necessarily
            // on the winning team.
            End(sim, m, Leader(sim.Combatants), winner);
        }

        /// <summary>
        /// Ignores null, combatants outside teams 0 and 1, and modes without teams; the banked
        /// value is added on top of whatever that combatant still contributes through the roster.
        /// </summary>
        public static void BankSeat(MatchState m, CombatantState s)
        {
            if (s == null || (s.Team != 0 && s.Team != 1))
            {
                return;
            }

            ModeRules rules = ModeRules.For(m.Mode);
            if (!rules.HasTeams)
            {
                return;
            }

            m.TeamBanked[s.Team] += rules.TeamScoreOf(s);
        }

        private static void End(Sim sim, MatchState m, int winnerId, int winnerTeam)
        {
            m.Ended = true;
            m.WinnerId = winnerId;
            m.WinnerTeam = winnerTeam;
            // Actor carries the winner's Id, which is -1 when nobody was present.
            sim.Events.Add(new SimEvent
            {
                Kind = SimEventKind.MatchEnded,
                Actor = winnerId,
                Target = -1
            });
        }

        public static float TimeRemaining(Sim sim)
        {
            float remaining = sim.Config.TimeLimit - sim.Match.Elapsed;
            // Clamps to zero once the time limit has passed.
            return remaining < 0f ? 0f : remaining;
        }

        /// <summary>
        /// Unlike KillLeader, returns the Id of the best present combatant, or -1 when none is
        /// present.
        /// </summary>
        public static int Leader(IReadOnlyList<CombatantState> combatants)
        {
            int best = -1;
            for (int i = 0; i < combatants.Count; i++)
            {
                if (!combatants[i].Present)
                {
                    continue;
                }

                if (best < 0 || Better(combatants[i], combatants[best]))
                {
                    best = i;
                }
            }

            return best >= 0 ? combatants[best].Id : -1;
        }

        public static List<CombatantState> Scoreboard(IReadOnlyList<CombatantState> combatants)
        {
            var board = new List<CombatantState>(combatants.Count);
            for (int i = 0; i < combatants.Count; i++)
            {
                if (combatants[i].Present)
                {
                    board.Add(combatants[i]);
                }
            }

            // Better sorts descending into a total order because Id breaks every tie, so the order
            // does not depend on the instability of List.Sort unless two entries share an Id.
            board.Sort((a, b) => Better(a, b) ? -1 : (Better(b, a) ? 1 : 0));
            return board;
        }

        public static List<CombatantState> TeamScoreboard(IReadOnlyList<CombatantState> combatants, int team)
        {
            var board = new List<CombatantState>();
            for (int i = 0; i < combatants.Count; i++)
            {
                if (combatants[i].Present && combatants[i].Team == team)
                {
                    board.Add(combatants[i]);
                }
            }

            board.Sort((a, b) => Better(a, b) ? -1 : (Better(b, a) ? 1 : 0));
            return board;
        }

        /// <summary>
        /// Orders by higher score, then more kills, then fewer deaths, then lower Id; for example
        /// equal scores of 500 with 8 and 6 kills put the 8-kill player first.
        /// </summary>
        private static bool Better(CombatantState a, CombatantState b)
        {
            if (a.Score != b.Score)
            {
                return a.Score > b.Score;
            }

            if (a.Kills != b.Kills)
            {
                return a.Kills > b.Kills;
            }

            if (a.Deaths != b.Deaths)
            {
                return a.Deaths < b.Deaths;
            }

            return a.Id < b.Id;
        }
    }
}
