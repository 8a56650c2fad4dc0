/*
 * Shows the Range's top banner, on range runners only. When a HUD is built, the component is added
 * or reused and its plate is built once. Each frame Read picks one board (the sparring round
 * first, then the kill house, then the course) into a view, and Lines turns that view into a
 * label, a clock and a sub-line. Update writes only the lines that changed, and hides the plate
 * while no board is active. The static text helpers are public and need no instance.
 */
using System.Globalization;
using Solrivio.Sim;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The Range banner at the top of the HUD: the kill house's and the course's clock, the sparring round's
    /// clock and kills. It reads the range pieces into a <see cref="RangeTimerView"/> each frame and lays the
    /// words out with <see cref="RangeTimerLook"/>. Hidden while no board has anything to show.
    /// </summary>
    public sealed class HudRangeTimer : MonoBehaviour
    {
        /// <summary>Which clock the banner shows.</summary>
        public enum Board
        {
            /// <summary>
            /// None hides the plate, so Update never passes a None view to Lines.
            /// </summary>
            None,
            KillHouse,
            Course,
            Round,
        }

        /// <summary>Seconds as the banner's clock prints them: sss.cs.</summary>
        public static string Format(float seconds)
        {
            // For h = 1234 the clock reads 12, the point, then 34; the remainder is padded, so h =
            // 1205 ends in 05.
            int h = RangeTimerLook.Hundredths(seconds);
            return (h / 100).ToString(CultureInfo.InvariantCulture) + RangeTimerLook.Point
                + (h % 100).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>A finished kill-house run for the scoreboard: time, targets, then the best.</summary>
        public static string SummaryLine(int targetsDown, int targetCount, float seconds, float bestSeconds)
        {
            string line = Format(seconds) + " S  " + RangeTimerLook.CountWord(targetsDown, targetCount) + " TARGETS";
            // A best of zero or less counts as no best and is left off.
            if (bestSeconds > 0f) line += "  BEST " + Format(bestSeconds) + " S";
            return line;
        }

        /// <summary>The sparring round's sub-line: the kill target while live, the tally once decided.</summary>
        public static string RoundSubLine(RangeRoundState state, int roundsWon)
        {
            string wins = "WINS  " + roundsWon.ToString(CultureInfo.InvariantCulture);
            // Any state other than Live, such as a decided round, shows the tally.
            if (state == RangeRoundState.Live)
                return "FIRST TO " + RangeRound.KillTarget.ToString(CultureInfo.InvariantCulture) + "  " + wins;
            return "ROUND OVER  " + wins;
        }

        GameRunner _runner;
        RectTransform _plate;
        TextMeshProUGUI _label, _clock, _sub;
        /// <summary>
        /// A buffer reused every frame: the clock's slots are written into it and then joined.
        /// </summary>
        readonly string[] _slots = new string[RangeTimerLook.SlotCount];

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Removing the handler first keeps a single subscription if Register runs more than
            // once.
            HudRoot.Built -= OnHudBuilt;
            HudRoot.Built += OnHudBuilt;
        }

        static void OnHudBuilt(HudRoot hud, GameRunner runner)
        {
            // Only range runners get a banner.
            if (runner == null || !runner.IsRange) return;
            var timer = runner.GetComponent<HudRangeTimer>();
            if (timer == null) timer = runner.gameObject.AddComponent<HudRangeTimer>();
            timer.Build(hud, runner);
        }

        void Build(HudRoot hud, GameRunner runner)
        {
            _runner = runner;
            // The runner is rebound on every build, but the plate is made only once, and a later
            // HUD build reuses it.
            if (_plate != null) return;
            _plate = hud.CreateGroup(hud.SafeLayer(HudLayer.Top), "Range Timer");
            HudRoot.Anchor(_plate, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -8f), new Vector2(RangeTimerLook.PlateWidth, RangeTimerLook.PlateHeight));
            var back = hud.CreateImage(_plate, "Plate", hud.ColorPanel);
            HudRoot.Stretch(back.rectTransform);
            _label = hud.CreateText(_plate, "Label", RangeTimerLook.LabelSize, TextAlignmentOptions.Top, hud.ColorText, "");
            HudRoot.Stretch(_label.rectTransform);
            _clock = hud.CreateText(_plate, "Clock", RangeTimerLook.ArmedSize, TextAlignmentOptions.Center, hud.ColorText, "");
            HudRoot.Stretch(_clock.rectTransform);
            _sub = hud.CreateText(_plate, "Sub", RangeTimerLook.SubSize, TextAlignmentOptions.Bottom, hud.ColorText, "");
            HudRoot.Stretch(_sub.rectTransform);
            // Hidden until Update finds a board to show.
            _plate.gameObject.SetActive(false);
        }

        /// <summary>What the banner shows this frame, read from the kill house, the course and the round.</summary>
        public static RangeTimerView Read(Sim.Sim sim)
        {
            var v = RangeTimerView.None;
            var round = RangeRound.Current;
            // A round that is not idle wins over the kill house and the course, which are then not
            // read at all.
            if (round != null && round.State != RangeRoundState.Idle && sim != null)
            {
                v.Board = Board.Round;
                v.Phase = round.State == RangeRoundState.Live ? RangeTimerPhase.Running : RangeTimerPhase.Finished;
                // The round's clock is derived from the sim tick and tick rate, while the kill
                // house and course times come from sim time.
                v.Seconds = round.SecondsLeft(sim.Tick, sim.Config.TickRate);
                v.PlayerKills = round.PlayerKills;
                v.BotKills = round.BotKills;
                v.Result = round.Result;
                v.RoundsWon = RangeBots.RoundsWon;
                return v;
            }
            var house = RangeKillHouse.Instance;
            if (house != null && house.Run != null && house.Run.State != KillHouseState.Idle && sim != null)
            {
                var run = house.Run;
                v.Board = Board.KillHouse;
                // Armed and Running map directly; every other non-idle state reads as Finished.
                v.Phase = run.State == KillHouseState.Armed ? RangeTimerPhase.Armed
                    : run.State == KillHouseState.Running ? RangeTimerPhase.Running : RangeTimerPhase.Finished;
                v.Seconds = run.Elapsed(sim.Time);
                v.TargetsDown = run.TargetsDown;
                v.TargetCount = run.TargetCount;
                v.AwaitingFinish = run.AwaitingFinishPad;
                v.Best = PlayerStats.RangeBestSeconds;
                v.Tuned = house.LastRunTuned;
                v.NewBest = house.LastRunWasBest;
                // Seconds of sim time since the run finished.
                v.SinceFinish = sim.Time - house.FinishedAtSimTime;
                return v;
            }
            var course = RangeCourse.Instance;
            if (course != null && course.Timer != null && course.Timer.Run.State != CourseRunState.Idle && sim != null)
            {
                var run = course.Timer.Run;
                v.Board = Board.Course;
                v.Phase = run.State == CourseRunState.Armed ? RangeTimerPhase.Armed
                    : run.State == CourseRunState.Timing ? RangeTimerPhase.Running : RangeTimerPhase.Finished;
                // While timing, the course time is live sim time since the start; once stopped, it
                // shows the stored final time.
                v.Seconds = run.State == CourseRunState.Timing ? sim.Time - run.StartTime : run.FinalSeconds;
                v.CheckpointHit = course.Timer.CheckpointHit;
                v.Best = RangeCourseTimer.BestSeconds;
                v.Tuned = course.LastRunTuned;
                v.NewBest = course.LastRunWasBest;
                v.SinceFinish = sim.Time - course.FinishedAtSimTime;
            }
            // Stays None when nothing is active or the sim is null.
            return v;
        }

        /// <summary>The banner's three lines for a view: label, clock (or the armed words) and sub-line.</summary>
        public static string[] Lines(in RangeTimerView v, string[] slots)
        {
            string label = RangeTimerLook.LabelFor(v.Board);
            string clock;
            // A round never shows the armed words; it always prints its clock.
            if (v.Phase == RangeTimerPhase.Armed && v.Board != Board.Round) clock = RangeTimerLook.ArmedWords(v.Board);
            else
            {
                // The round clock uses whole seconds and the other boards use hundredths; both
                // fill the shared slots, which are then joined.
                if (v.Board == Board.Round) RangeTimerLook.RoundClockSlots(RangeTimerLook.RoundWholeSeconds(v.Seconds), slots);
                else RangeTimerLook.ClockSlots(RangeTimerLook.Hundredths(v.Seconds), slots);
                clock = string.Concat(slots);
            }
            string sub;
            bool finished = v.Phase == RangeTimerPhase.Finished;
            switch (v.Board)
            {
                case Board.Round:
                    sub = RangeTimerLook.RoundSubLines(finished, v.RoundsWon)[0];
                    break;
                case Board.Course:
                    sub = RangeTimerLook.CourseSubLine(v.Best, finished, v.Tuned, RangeCourseTimer.ParSeconds);
                    break;
                default:
                    // The default case serves the kill house (and a None view); the caption and
                    // target count are put in front only when the caption is not empty.
                    sub = RangeTimerLook.KillHouseSubLine(v.Best, null, finished && v.Tuned);
                    string caption = RangeTimerLook.InfoCaption(v);
                    if (caption.Length > 0) sub = caption + " " + RangeTimerLook.CountWord(v.TargetsDown, v.TargetCount) + "   " + sub;
                    break;
            }
            return new[] { label, clock, sub };
        }

        void Update()
        {
            if (_plate == null || _runner == null) return;
            var v = Read(_runner.Sim);
            bool show = v.Board != Board.None;
            if (_plate.gameObject.activeSelf != show) _plate.gameObject.SetActive(show);
            if (!show) return;
            var lines = Lines(v, _slots);
            // Each line is assigned only when it differs from what is already shown.
            if (_label.text != lines[0]) _label.text = lines[0];
            if (_clock.text != lines[1]) _clock.text = lines[1];
            if (_sub.text != lines[2]) _sub.text = lines[2];
        }
    }
}
