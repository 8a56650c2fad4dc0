using System.Collections.Generic;
using System.Globalization;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Solrivio.Game
{
    /// <summary>
    /// The deploy card's pure half — what it says, owning no object; the card component
    /// writes these answers through.
    /// </summary>
    public static class DeployCardRules
    {
        /// <summary>
        /// The preference key counting how often the full card has been seen.
        /// </summary>
        public const string SeenKey = "solrivio.deploy.seen";

        public const string PreviewKey = "deploy";

        public const string PoseFieldName = "Deploy";

        public const string HardcoreWord = "HARDCORE";

        public const string RangeTitle = "FIRING RANGE";
        public const string RangeGoal = "TRY EVERY GUN. NO SCORE.";
        public const string ClickToDeploy = "CLICK TO DEPLOY";
        public const string TapToDeploy = "TAP TO DEPLOY";
        public const string ClickToResume = "CLICK TO RESUME";
        public const string WordMove = "MOVE";
        public const string WordSprint = "SPRINT";
        public const string WordAim = "AIM";
        public const string WordReload = "RELOAD";
        public const string WordFrag = "FRAG";
        public const string WordFlash = "FLASH";
        public const string WordStreaks = "STREAKS";
        public const string WordGunsmith = "GUNSMITH";
        public const string WordTuning = "TUNING";
        public const string WordScores = "SCORES";
        public const string WordPause = "PAUSE";

        /// <summary>The card's title: the range's fixed title, else the mode's, else the default mode's.</summary>
        public static string Title(ModeRules rules, bool range)
        {
            if (range) return RangeTitle;
            return rules != null && !string.IsNullOrEmpty(rules.Title) ? rules.Title : ModeRules.Default.Title;
        }

        /// <summary>
        /// The map's word: upper-cased, empty for no map and for the range.
        /// </summary>
        public static string MapLabel(string mapName, bool range)
        {
            if (range || string.IsNullOrEmpty(mapName)) return string.Empty;
            return mapName.ToUpperInvariant();
        }

        /// <summary>
        /// The score goal, e.g. "FIRST TO 25 KILLS"; empty without rules or a positive limit.
        /// </summary>
        public static string Goal(ModeRules rules, int scoreLimit)
        {
            if (rules == null || scoreLimit <= 0) return string.Empty;
            string noun = rules.HasTeams && !string.IsNullOrEmpty(rules.TeamScoreLabel) ? rules.TeamScoreLabel : "KILLS";
            return (rules.HasTeams ? "FIRST TEAM TO " : "FIRST TO ") + scoreLimit.ToString(CultureInfo.InvariantCulture) + " " + noun;
        }

        /// <summary>
        /// The clock: whole minutes read "3 MIN", otherwise "m:ss"; empty with no time limit.
        /// </summary>
        public static string TimeWords(float timeLimitSeconds)
        {
            if (!(timeLimitSeconds > 0f)) return string.Empty;
            int seconds = Mathf.CeilToInt(timeLimitSeconds - 0.001f);
            if (seconds % 60 == 0) return (seconds / 60).ToString(CultureInfo.InvariantCulture) + " MIN";
            return (seconds / 60).ToString(CultureInfo.InvariantCulture) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The goal line from the mode's rules and the match config.
        /// </summary>
        public static string GoalLine(ModeRules rules, GameConfig cfg, bool hardcore)
        {
            if (rules == null) return string.Empty;
            return GoalLine(rules, rules.ScoreLimit(cfg), cfg != null ? cfg.TimeLimit : 0f, hardcore);
        }

        /// <summary>
        /// The goal line from explicit numbers: score goal, then clock, then the hardcore word.
        /// </summary>
        public static string GoalLine(ModeRules rules, int scoreLimit, float timeLimitSeconds, bool hardcore)
        {
            return Compose(rules, scoreLimit, timeLimitSeconds, hardcore ? HardcoreWord : null);
        }

        /// <summary>
        /// The goal line with the hardcore word coloured as danger text.
        /// </summary>
        public static string GoalLineRich(ModeRules rules, int scoreLimit, float timeLimitSeconds, bool hardcore)
        {
            return Compose(rules, scoreLimit, timeLimitSeconds, hardcore ? HardcoreRich() : null);
        }

        /// <summary>The goal row: the range's fixed goal, or the rich goal line.</summary>
        public static string GoalRow(ModeRules rules, int scoreLimit, float timeLimitSeconds,
                                     bool hardcore, bool range)
        {
            return range ? RangeGoal : GoalLineRich(rules, scoreLimit, timeLimitSeconds, hardcore);
        }

        private static string HardcoreRich()
        {
            return "<color=#" + ColorUtility.ToHtmlStringRGB(BlockStyle.DangerText) + ">HARDCORE</color>";
        }

        private static string Compose(ModeRules rules, int scoreLimit, float timeLimitSeconds, string hardcoreWords)
        {
            if (rules == null) return string.Empty;
            string line = Goal(rules, scoreLimit);
            string time = TimeWords(timeLimitSeconds);
            if (time.Length > 0) line = line.Length > 0 ? line + Separator + time : time;
            if (line.Length == 0) line = rules.Title ?? string.Empty;
            if (!string.IsNullOrEmpty(hardcoreWords)) line = line + Separator + hardcoreWords;
            return line;
        }

        /// <summary>
        /// A preview clock as a time limit: snapped to whole minutes when within five seconds
        /// of one, otherwise kept; 0 for no clock.
        /// </summary>
        public static float PoseTimeLimit(float clockSeconds)
        {
            if (!(clockSeconds > 0f)) return 0f;
            float whole = Mathf.Round(clockSeconds / 60f) * 60f;
            if (!(whole > 0f) || !(Mathf.Abs(whole - clockSeconds) <= 5f)) return clockSeconds;
            return whole;
        }

        /// <summary>
        /// The controls row as data. Touch carries no controls; streaks show outside the range
        /// only, and the range adds its gunsmith and tuning keys.
        /// </summary>
        public static int Controls(bool touch, bool range, bool streaks, bool web, List<DeployControl> into)
        {
            if (into == null) return 0;
            into.Clear();
            if (touch) return 0;
            into.Add(new DeployControl(WordMove, MoveKeys));
            into.Add(new DeployControl(WordSprint, SprintKeys));
            into.Add(new DeployControl(WordAim, AimKeys));
            into.Add(new DeployControl(WordReload, ReloadKeys));
            into.Add(new DeployControl(WordFrag, FragKeys));
            into.Add(new DeployControl(WordFlash, FlashKeys));
            if (streaks && !range) into.Add(new DeployControl(WordStreaks, StreakKeys));
            if (range)
            {
                into.Add(new DeployControl(WordGunsmith, GunsmithKeys));
                into.Add(new DeployControl(WordTuning, web ? TuningKeysWeb : TuningKeys));
            }
            into.Add(new DeployControl(WordScores, ScoreKeys));
            into.Add(new DeployControl(WordPause, PauseKeys));
            return into.Count;
        }

        /// <summary>The controls row as one line, entries joined by <see cref="Separator"/>.</summary>
        public static string ControlsLine(bool touch, bool range, bool streaks, bool web)
        {
            var list = new List<DeployControl>(12);
            Controls(touch, range, streaks, web, list);
            var line = string.Empty;
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) line += Separator;
                line += list[i].ToString();
            }
            return line;
        }

        /// <summary>Streaks outside the range, not web.</summary>
        public static string ControlsLine(bool touch, bool range)
        {
            return ControlsLine(touch, range, !range, false);
        }

        /// <summary>
        /// The call-to-action: tap on touch, click otherwise.
        /// </summary>
        public static string CallToAction(bool touch)
        {
            return touch ? TapToDeploy : ClickToDeploy;
        }

        /// <summary>
        /// The range plate's alpha: always 1 off the range; on it, the complement of the card's alpha.
        /// </summary>
        public static float RangePlateAlpha(bool range, float cardAlpha)
        {
            if (!range) return 1f;
            if (float.IsNaN(cardAlpha)) return 1f;
            return Mathf.Clamp01(1f - cardAlpha);
        }

        /// <summary>
        /// Whether the full card is still due after this many showings.
        /// </summary>
        public static bool ShowFullStrip(int seen)
        {
            return seen < DeployCardTuning.FullStripMatches;
        }

        /// <summary>
        /// Full card or strip: touch never, the range always, networked matches never,
        /// otherwise by the seen count.
        /// </summary>
        public static bool FullCard(int seen, bool range, bool touch, bool networked)
        {
            if (touch) return false;
            if (range) return true;
            if (networked) return false;
            return ShowFullStrip(seen);
        }

        /// <summary>
        /// Only an attended full showing outside the range, touch and networked play counts as seen.
        /// </summary>
        public static bool CountsAsSeen(bool full, bool range, bool touch, bool networked, bool unattended)
        {
            return full && !range && !touch && !networked && !unattended;
        }

        /// <summary>
        /// Every word the deploy card can show for these settings.
        /// </summary>
        public static List<string> AllWords(ModeRules rules, GameConfig cfg, string mapName,
                                            bool hardcore, bool range, bool touch, bool web)
        {
            var words = new List<string>();
            words.Add(Title(rules, range));
            words.Add(MapLabel(mapName, range));
            words.Add(range ? RangeGoal : GoalLine(rules, cfg, hardcore));
            words.Add(CallToAction(touch));
            var rows = new List<DeployControl>(12);
            Controls(touch, range, cfg == null || cfg.KillstreaksEnabled, web, rows);
            for (int i = 0; i < rows.Count; i++)
            {
                words.Add(rows[i].Word);
                for (int k = 0; k < rows[i].Keys.Length; k++) words.Add(rows[i].Keys[k].Label);
            }
            return words;
        }

        /// <summary>Two spaces each side of a middle dot.</summary>
        public static readonly string Separator = "  ·  ";

        private static readonly BlockKeycapBinding[] MoveKeys = { BlockKeycapBinding.ForAction("move.forward"), BlockKeycapBinding.ForAction("move.left"), BlockKeycapBinding.ForAction("move.back"), BlockKeycapBinding.ForAction("move.right") };
        private static readonly BlockKeycapBinding[] SprintKeys = { BlockKeycapBinding.ForAction("sprint") };
        private static readonly BlockKeycapBinding[] AimKeys = { BlockKeycapBinding.ForAction("aim") };
        private static readonly BlockKeycapBinding[] ReloadKeys = { BlockKeycapBinding.ForAction("reload") };
        private static readonly BlockKeycapBinding[] FragKeys = { BlockKeycapBinding.ForAction("frag") };
        private static readonly BlockKeycapBinding[] FlashKeys = { BlockKeycapBinding.ForAction("flash") };
        private static readonly BlockKeycapBinding[] StreakKeys = { BlockKeycapBinding.ForAction("streak.uav"), BlockKeycapBinding.ForAction("streak.mortar"), BlockKeycapBinding.ForAction("streak.airstrike") };
        private static readonly BlockKeycapBinding[] GunsmithKeys = { BlockKeycapBinding.ForAction("gunsmith") };
        private static readonly BlockKeycapBinding[] TuningKeys = { BlockKeycapBinding.ForAction("tuning") };
        private static readonly BlockKeycapBinding[] TuningKeysWeb = { BlockKeycapBinding.ForKey(Key.Backquote) };
        private static readonly BlockKeycapBinding[] ScoreKeys = { BlockKeycapBinding.ForAction("scoreboard") };
        private static readonly BlockKeycapBinding[] PauseKeys = { BlockKeycapBinding.ForAction("pause") };
    }
}
