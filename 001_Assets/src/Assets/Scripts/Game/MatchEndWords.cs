/*
 * Turns end-of-match results into the splash's headline word, a subline and a tone, either from a
 * full EndSummary or from a carried HUD pose. Team modes give VICTORY, DEFEAT or DRAW with a team
 * score. Free-for-all gives VICTORY with a kill count, a draw level at the top, or an ordinal
 * placement never above second. The tone then selects the result cue, its value and both colours,
 * so those cannot disagree. With nothing to report, a neutral line comes back: empty word, empty
 * subline and tone None.
 */
using System;
using System.Globalization;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    // The end-of-match splash's words, as PURE mappings: the sim's results already
    // exist (the mode, winner ids, team tallies and every final row), so the words
    // are a presentation of data that shipped.
    public static class MatchEndWords
    {
        // The spelling for each shape -- strings a smoke pins.
        public const string Victory = "VICTORY";
        public const string Defeat = "DEFEAT";
        public const string Draw = "DRAW";
        public const string YourTeamWins = "YOUR TEAM WINS";
        public const string EnemyTeamWins = "ENEMY TEAM WINS";
        public const string TimeUp = "TIME UP";
        public const string Level = "LEVEL";
        public const string LevelAtTheTop = "LEVEL AT THE TOP";
        public const string Dot = "  ·  ";
        public const string ScoreDash = " – ";

        // The verdict's four faces: win, lose, draw, and a free-for-all placement.
        public static MatchEndLine For(EndSummary s)
        {
            MatchEndLine neutral = new MatchEndLine();
            neutral.Word = "";
            neutral.Sub = "";
            neutral.Tone = MatchEndTone.None;
            // A host drop, an empty roster or a local id not found in the roster all yield the
            // neutral line.
            if (s.HostDropped || s.Combatants == null || s.Combatants.Count == 0) { return neutral; }
            CombatantState me = ById(s.Combatants, s.LocalId);
            if (me == null) { return neutral; }

            // A MatchState is rebuilt from the summary's mode and winner fields only. In team
            // modes, 1 reads as a win, 0 as a loss and anything else as a draw; in free-for-all, 2
            // is a draw, 1 is a win and anything else is a placement.
            int result = MatchStatsTracker.ResultFor(
                new MatchState { Mode = s.Mode, WinnerId = s.WinnerId, WinnerTeam = s.WinnerTeam },
                me, s.Combatants);
            ModeRules rules = ModeRules.For(s.Mode);

            MatchEndLine line = new MatchEndLine();
            if (rules.HasTeams)
            {
                string score = TeamScoreWords(rules, s.UsKills, s.ThemKills);
                if (result == 1)
                {
                    line.Word = Victory; line.Tone = MatchEndTone.Win;
                    line.Sub = YourTeamWins + Dot + score;
                }
                else if (result == 0)
                {
                    line.Word = Defeat; line.Tone = MatchEndTone.Lose;
                    line.Sub = EnemyTeamWins + Dot + score;
                }
                else
                {
                    line.Word = Draw; line.Tone = MatchEndTone.Draw;
                    // For example, a timed-out draw at 3–3 reads "TIME UP  ·  3 – 3".
                    line.Sub = (s.TimeUp ? TimeUp : Level) + Dot + score;
                }
                return line;
            }

            int field;
            bool clockOut;
            int mine = EndScreen.PlaceIn(s.Combatants, me, false, out field, out clockOut);
            // The field size comes from PlaceIn's out parameter and is always written into the
            // subline.
            string fieldText = " OF " + field.ToString(CultureInfo.InvariantCulture);

            if (result == 2)
            {
                line.Word = Draw;
                line.Tone = MatchEndTone.Draw;
                line.Sub = LevelAtTheTop;
                return line;
            }
            if (result == 1)
            {
                line.Word = Victory;
                line.Tone = MatchEndTone.Win;
                // For example, with a field of 8 and 5 kills, the line is the ordinal for 1, then
                // " OF 8", the dot separator and "5 KILLS".
                line.Sub = ScoreboardLook.Ordinal(1) + fieldText + Dot + KillsWords(me.Kills);
                return line;
            }

            // Not the winner: never placed above second.
            if (mine < 2) { mine = 2; }

            CombatantState winner = ById(s.Combatants, s.WinnerId);
            // The winner's name is cleaned and upper-cased. When no winner is found, the "WINS"
            // part is dropped and the subline starts at "YOU".
            string winnerName = winner != null ? PlayerNameText.Clean(winner.Name ?? "").ToUpperInvariant() : "";
            line.Word = ScoreboardLook.Ordinal(mine);
            line.Tone = MatchEndTone.Placement;
            line.Sub = (winnerName.Length > 0
                ? winnerName + " WINS" + Dot
                : "") + "YOU " + ScoreboardLook.Ordinal(mine) + fieldText;
            return line;
        }

        // The same four faces read off the carried HUD pose.
        public static MatchEndLine ForPose(in HudPose pose, int field)
        {
            MatchEndLine neutral = new MatchEndLine();
            neutral.Word = "";
            neutral.Sub = "";
            neutral.Tone = MatchEndTone.None;
            if (pose.Result == HudPoseResult.None) { return neutral; }

            ModeRules rules = ModeRules.For(pose.Mode);
            MatchEndLine line = new MatchEndLine();
            if (rules.HasTeams)
            {
                // A local team of 1 reads TeamScore1 as ours; any other value treats team 0 as
                // ours.
                bool us = pose.LocalTeam == 1;
                int mine = us ? pose.TeamScore1 : pose.TeamScore0;
                int theirs = us ? pose.TeamScore0 : pose.TeamScore1;
                string score = TeamScoreWords(rules, mine, theirs);
                switch (pose.Result)
                {
                    case HudPoseResult.Victory:
                        line.Word = Victory; line.Tone = MatchEndTone.Win;
                        line.Sub = YourTeamWins + Dot + score; break;
                    case HudPoseResult.Defeat:
                        line.Word = Defeat; line.Tone = MatchEndTone.Lose;
                        line.Sub = EnemyTeamWins + Dot + score; break;
                    default:
                        line.Word = Draw; line.Tone = MatchEndTone.Draw;
                        // A clock at or below zero is read as time up.
                        line.Sub = (pose.ClockSeconds <= 0f ? TimeUp : Level) + Dot + score; break;
                }
                return line;
            }

            // A field of 0 or less omits the " OF n" part entirely.
            string fieldText = field > 0
                ? " OF " + field.ToString(CultureInfo.InvariantCulture)
                : "";
            switch (pose.Result)
            {
                case HudPoseResult.Victory:
                    line.Word = Victory; line.Tone = MatchEndTone.Win;
                    line.Sub = ScoreboardLook.Ordinal(1) + fieldText + Dot + KillsWords(pose.Score); break;
                case HudPoseResult.Draw:
                    line.Word = Draw; line.Tone = MatchEndTone.Draw;
                    line.Sub = LevelAtTheTop; break;
                default:
                    // As in For, a non-winner's placement below 2 is raised to 2.
                    int mine = pose.Placement < 2 ? 2 : pose.Placement;
                    line.Word = ScoreboardLook.Ordinal(mine); line.Tone = MatchEndTone.Placement;
                    line.Sub = "YOU " + ScoreboardLook.Ordinal(mine) + fieldText; break;
            }
            return line;
        }

        // How many combatants are still in the match.
        public static int PresentCount(System.Collections.Generic.IReadOnlyList<CombatantState> all)
        {
            if (all == null) { return 0; }
            int p = 0;
            // Presence alone counts here; dead combatants that are still present are included.
            for (int i = 0; i < all.Count; i++) { if (all[i] != null && all[i].Present) { p++; } }
            return p;
        }

        // Singular-aware: "1 KILL", never "1 KILLS".
        public static string KillsWords(int kills)
        {
            // For example, 1 gives "1 KILL", and 0 gives "0 KILLS".
            return kills.ToString(CultureInfo.InvariantCulture) + (kills == 1 ? " KILL" : " KILLS");
        }

        private static string TeamScoreWords(ModeRules rules, int us, int them)
        {
            string score = us.ToString(CultureInfo.InvariantCulture)
                + ScoreDash + them.ToString(CultureInfo.InvariantCulture);
            // The label prefixes the score only when the mode uses tags and has a non-empty label;
            // otherwise us 3, them 1 reads "3 – 1".
            if (rules.UsesTags && !string.IsNullOrEmpty(rules.TeamScoreLabel))
            {
                score = rules.TeamScoreLabel + " " + score;
            }
            return score;
        }

        // ---- the underline's cue ----

        public static UiCue CueFor(MatchEndTone tone)
        {
            // Every tone other than Win and Lose, including Placement and None, falls to the draw
            // cue.
            switch (tone)
            {
                case MatchEndTone.Win: return UiCue.MatchResultWin;
                case MatchEndTone.Lose: return UiCue.MatchResultLose;
                default: return UiCue.MatchResultDraw;
            }
        }

        public static float CueValue(MatchEndTone tone)
        {
            switch (tone)
            {
                // These values follow the same grouping as CueFor: 1 for a win, 0 for a loss, 0.5
                // for everything else.
                case MatchEndTone.Win: return 1f;
                case MatchEndTone.Lose: return 0f;
                default: return 0.5f;
            }
        }

        // ---- the two colours, so the row and the rule cannot fork ----

        // The word's ink: the accent for a win, plain text otherwise.
        public static Color WordColour(MatchEndTone tone) { return tone == MatchEndTone.Win ? UiTheme.Accent : UiTheme.Text; }

        // The underline's own ink: accent for a win, danger for a loss, dim otherwise.
        public static Color RuleColour(MatchEndTone tone)
        {
            switch (tone)
            {
                case MatchEndTone.Win: return UiTheme.Accent;
                case MatchEndTone.Lose: return UiTheme.Danger;
                default: return UiTheme.TextDim;
            }
        }

        private static CombatantState ById(System.Collections.Generic.IReadOnlyList<CombatantState> all, int id)
        {
            // A negative id returns null without scanning, and the first matching combatant wins.
            if (all == null || id < 0) { return null; }
            for (int i = 0; i < all.Count; i++) { if (all[i] != null && all[i].Id == id) { return all[i]; } }
            return null;
        }
    }
}
