using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Pure presentation math for the Range banner's timer: plate and zone widths,
    /// the clock's slot layout, sub-line candidates, result chips, kill pips and
    /// the deterministic review pose. Holds no Unity objects and builds nothing.
    /// </summary>
    public static class RangeTimerLook
    {
        /// <summary>Banner plate width ceiling.</summary>
        public const float PlateWidth = 600f;

        /// <summary>Margin every line keeps from the side of its zone.</summary>
        public const float Pad = 12f;

        /// <summary>Horizontal gap between the centred clock and the text zones.</summary>
        public const float ZoneGap = 12f;

        /// <summary>Width reserved for the centred clock core.</summary>
        public const float TimeSlotWidth = 150f;

        public const float LabelSize = 15f, LabelTracking = 4f;
        public const float SubSize = 18f, SubMinSize = 13f, SubTracking = 1f;
        public const float SubAlpha = 0.8f;

        /// <summary>Sub-line fit-to-zone print ceiling.</summary>
        public const float SubFitSize = 15f;

        /// <summary>Armed-phase print sizes.</summary>
        public const float ArmedSize = 22f;
        public const float ArmedMinSize = 15f;
        public const float ArmedTracking = 2f;

        public const float LabelTop = 8f, LabelHeight = 20f;
        public const float SubTop = 31f, SubHeight = 25f;

        /// <summary>Chip padding around its word.</summary>
        public const float ChipPadX = 9f, ChipPadY = 6f;
        public const float ChipDepth = 3f;

        /// <summary>Kill pips: 6px squares, 3px gaps.</summary>
        public const float PipSize = 6f, PipGap = 3f;

        public const float PipRowYou = 22f, PipRowBots = 44f;
        public const float PipCaptionGap = 9f;
        public const HudBlinkKind ArmedBlink = HudBlinkKind.Breathe;

        /// <summary>Display ceiling in hundredths (999.99s).</summary>
        public const int MaxHundredths = 99999;

        public const string Point = ".";
        public const string Colon = ":";
        public const int SlotCount = 6;
        public const int CoreFirstSlot = 1;
        public const string NewBestWords = "NEW BEST";
        public const string TowerWord = "TOWER";
        public const string FinishWord = "FINISH";

        public const float PoseRunSeconds = 12.47f;
        public const float PoseBest = 13.44f;
        public const float PoseNewBest = 13.01f;
        public const float PoseOverBest = 14.64f;

        /// <summary>Seconds the frozen run time holds before the NEW BEST chip shows.</summary>
        public static float NewBestDelaySeconds = 0.36f;

        public static float PipPopPeak = 1.4f, PipPopSeconds = 0.16f;
        public static float HideFadeSeconds = 0.2f;

        public static readonly string[] DigitStrings =
        { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };

        /// <summary>Per-slot widths in cell units.</summary>
        static readonly int[] RunSlotCells = { 5, 5, 5, 1, 5, 5 };
        static readonly int[] RoundSlotCells = { 5, 5, 1, 5, 5, 0 };

        /// <summary>Live face: slate face and sides with the accent colour.</summary>
        public static readonly BlockSwatch SlateLive = new BlockSwatch(
            BlockStyle.Slate.Face, UiTheme.Accent,
            BlockStyle.Slate.SideRight, BlockStyle.Slate.SideBottom);

        /// <summary>Sub-line arms in width order (longest first).</summary>
        public static readonly string[] TunedLines =
        { "TUNED  -  NOT SAVED", "TUNED: NOT SAVED", "NOT SAVED" };
        public static readonly string[] NoBestLines = { "NO BEST TIME YET", "NO BEST YET" };

        public static float PlateHeight
        {
            get { return HudLanes.BannerBand.Height; }
        }

        public static BlockCell ClockCell { get { return BlockStyle.Num; } }

        public static BlockCell SmallCell { get { return BlockStyle.Micro; } }

        /// <summary>The clock's top edge, centred on the plate on a whole pixel.</summary>
        public static float ClockTop
        {
            get { return Mathf.Round((PlateHeight - BlockGlyphs.Height(ClockCell.Cell)) * 0.5f); }
        }

        public static void ResetTuning()
        {
            NewBestDelaySeconds = 0.36f;
            PipPopPeak = 1.4f;
            PipPopSeconds = 0.16f;
            HideFadeSeconds = 0.2f;
        }

        /// <summary>The plate width for a banner lane: the ceiling, clamped into
        /// the lane with a 420px floor.</summary>
        public static float PlateWidthFor(float bannerWidth)
        {
            if (!(bannerWidth > 0f) || float.IsInfinity(bannerWidth))   // no bounds: full width
            {
                return PlateWidth;
            }

            return Mathf.Min(PlateWidth, Mathf.Max(420f, bannerWidth));
        }

        /// <summary>Left zone's right and right zone's left edge on this plate
        /// width: the centred clock core plus a ZoneGap gutter on each side.</summary>
        public static float LeftZoneRight(float width) { return width * 0.5f - TimeSlotWidth * 0.5f - ZoneGap; }
        public static float RightZoneLeft(float width) { return width * 0.5f + TimeSlotWidth * 0.5f + ZoneGap; }
        public static float ZoneWidth(float width) { return Mathf.Max(0f, LeftZoneRight(width) - Pad); }

        public static float ResultWordWidth(RangeRoundResult result)
        {
            return BlockGlyphs.Width(ResultWord(result), ClockCell.Cell);
        }

        /// <summary>Sub-line room: the whole zone, or on a finished round the
        /// space left of the result word.</summary>
        public static float SubRoom(float width, bool decidedRound, RangeRoundResult result)
        {
            float zone = ZoneWidth(width);
            if (!decidedRound)
            {
                return zone;
            }

            float wordLeft = width * 0.5f - ResultWordWidth(result) * 0.5f;
            return Mathf.Max(0f, Mathf.Min(zone, wordLeft - ZoneGap - Pad));
        }

        /// <summary>Width of one clock cell unit at a UI scale.</summary>
        public static float ClockUnit(float scale)
        {
            return PixelSnap.CellPixels(ClockCell.Cell, scale) / PixelSnap.SaneScale(scale);
        }

        /// <summary>Left edge of the centred clock core.</summary>
        public static float ClockLeft(float width, bool round, float unit)
        {
            return Mathf.Round(width * 0.5f - CoreCells(round) * unit * 0.5f);
        }

        /// <summary>The core's leading slot for this face and time: slot 0 only
        /// opens from 10:00 on the round clock and from 100.00s on the run clock.</summary>
        public static int FirstClockSlot(bool round, float seconds)
        {
            if (round)
            {
                return RoundWholeSeconds(seconds) < 600 ? 1 : 0;
            }

            return Hundredths(seconds) < 10000 ? CoreFirstSlot : 0;
        }

        /// <summary>Sub-line room left of the clock's first drawn slot.</summary>
        public static float SubRoomBesideClock(float width, bool round, int firstSlot, float unit)
        {
            float clockLeft = ClockLeft(width, round, unit) + SlotColumn(round, firstSlot) * unit;
            return Mathf.Max(0f, Mathf.Min(ZoneWidth(width), clockLeft - ZoneGap - Pad));
        }

        public static float SubRoomFor(in RangeTimerView v, float width, float unit)
        {
            bool round = v.Board == HudRangeTimer.Board.Round;
            bool finished = v.Phase == RangeTimerPhase.Finished;
            if (round && finished)
            {
                return SubRoom(width, true, v.Result);
            }

            if (!round && v.Phase == RangeTimerPhase.Armed)
            {
                return ZoneWidth(width);
            }

            return SubRoomBesideClock(width, round, FirstClockSlot(round, v.Seconds), unit);
        }

        /// <summary>Seconds to displayed hundredths, rounded half away from zero
        /// and capped at the display ceiling.</summary>
        public static int Hundredths(float seconds)
        {
            if (!(seconds > 0f))
            {
                return 0;
            }

            double hundredths = Math.Round(seconds * 100d, MidpointRounding.AwayFromZero);
            if (hundredths > 99999d)
            {
                return MaxHundredths;
            }

            return (int)hundredths;
        }

        /// <summary>Write sss.cs into <paramref name="into"/>, one string per slot;
        /// leading digits that are not needed stay empty.</summary>
        public static void ClockSlots(int hundredths, string[] into)
        {
            if (into == null || into.Length < SlotCount)
            {
                return;
            }

            int tim = hundredths < 0 ? 0 : (hundredths > MaxHundredths ? MaxHundredths : hundredths);
            into[0] = tim >= 10000 ? DigitStrings[tim / 10000 % 10] : "";
            into[1] = tim >= 1000 ? DigitStrings[tim / 1000 % 10] : "";
            into[2] = DigitStrings[tim / 100 % 10];
            into[3] = Point;
            into[4] = DigitStrings[tim / 10 % 10];
            into[5] = DigitStrings[tim % 10];
        }

        /// <summary>Write m:ss / mm:ss into the slots (slot 5 empty), minutes
        /// capped at 99.</summary>
        public static void RoundClockSlots(int wholeSeconds, string[] into)
        {
            if (into == null || into.Length < SlotCount)
            {
                return;
            }

            int totalSeconds = wholeSeconds < 0 ? 0 : wholeSeconds;
            int minutes = totalSeconds / 60;
            if (minutes > 99)
            {
                minutes = 99;
            }

            int seconds = totalSeconds % 60;
            into[0] = minutes >= 10 ? DigitStrings[minutes / 10] : "";
            into[1] = DigitStrings[minutes % 10];
            into[2] = Colon;
            into[3] = DigitStrings[seconds / 10];
            into[4] = DigitStrings[seconds % 10];
            into[5] = "";
        }

        /// <summary>Round time left → displayed whole seconds, rounded up: the
        /// round clock counts time left, so a fractional second reads as the next
        /// whole second. Capped at 5999.</summary>
        public static int RoundWholeSeconds(float secondsLeft)
        {
            if (!(secondsLeft > 0f))
            {
                return 0;
            }

            double wholeDown = Math.Ceiling(secondsLeft);
            return wholeDown > 5999d ? 5999 : (int)wholeDown;
        }

        /// <summary>Slot k's column in cell units relative to slot 1: the sum of
        /// slot widths plus one-cell gaps.</summary>
        public static int SlotColumn(bool round, int slot)
        {
            int[] widths = round ? RoundSlotCells : RunSlotCells;
            if (slot < 0 || slot >= widths.Length)
            {
                return 0;
            }

            int column = 0;
            if (slot >= CoreFirstSlot)
            {
                for (int i = CoreFirstSlot; i < slot; i++)
                {
                    column += widths[i] + 1;
                }

                return column;
            }

            for (int i = slot; i < CoreFirstSlot; i++)
            {
                column -= widths[i] + 1;
            }

            return column;
        }

        /// <summary>One slot's width in cell units (0 out of range).</summary>
        public static int SlotCells(bool round, int slot)
        {
            int[] widths = round ? RoundSlotCells : RunSlotCells;
            if (slot < 0 || slot >= widths.Length)
            {
                return 0;
            }

            return widths[slot];
        }

        /// <summary>The core's width in cell units from slot 1 to its last drawn slot.</summary>
        public static int CoreCells(bool round)
        {
            int[] widths = round ? RoundSlotCells : RunSlotCells;
            int lastSlot = round ? 4 : 5;
            return SlotColumn(round, lastSlot) + widths[lastSlot];
        }

        public static int DeltaHundredths(float seconds, float bestBefore)
        {
            return Hundredths(seconds) - Hundredths(bestBefore);
        }

        /// <summary>Signed delta text ("-4.38", "+0.06"), "0.00" on a tie.</summary>
        public static string DeltaText(int deltaHundredths)
        {
            if (deltaHundredths == 0)
            {
                return "0.00";
            }

            int mag = deltaHundredths < 0 ? -deltaHundredths : deltaHundredths;
            if (mag > MaxHundredths)
            {
                mag = MaxHundredths;
            }

            return (deltaHundredths < 0 ? "-" : "+") + (mag / 100).ToString() + Point
                + DigitStrings[mag / 10 % 10] + DigitStrings[mag % 10];
        }

        /// <summary>Delta chip face: faster = health, slower = danger.</summary>
        public static BlockSwatch DeltaFace(int deltaHundredths)
        {
            if (deltaHundredths < 0)
            {
                return BlockStyle.Health;
            }

            if (deltaHundredths > 0)
            {
                return BlockStyle.Danger;
            }

            // Tie: neutral slate.
            return BlockStyle.Slate;
        }

        public static UnityEngine.Color ChipInk(BlockSwatch face)
        {
            return BlockStyle.NumeralOn(face.Face);
        }

        /// <summary>The chip a finish raises: none while not finished or tuned,
        /// NEW BEST after the delay on a fresh best, none on a first finish,
        /// else the delta.</summary>
        public static RangeChip ChipFor(RangeTimerPhase phase, bool tuned,
            bool newBest, float bestBefore, float sinceFinish)
        {
            if (phase != RangeTimerPhase.Finished || tuned)
            {
                return RangeChip.None;
            }

            if (newBest && sinceFinish >= Mathf.Max(0f, NewBestDelaySeconds))
            {
                return RangeChip.NewBest;
            }

            if (!(bestBefore > 0f))
            {
                return RangeChip.None;
            }

            return RangeChip.Delta;
        }

        /// <summary>Chip for a view: kill-house and course boards only.</summary>
        public static RangeChip ChipFor(in RangeTimerView v)
        {
            if (v.Board != HudRangeTimer.Board.KillHouse
                && v.Board != HudRangeTimer.Board.Course)
            {
                return RangeChip.None;
            }

            return ChipFor(v.Phase, v.Tuned, v.NewBest, v.BestBefore, v.SinceFinish);
        }

        /// <summary>Seconds since the NEW BEST chip appeared.</summary>
        public static float StampAge(float sinceFinish)
        {
            return sinceFinish - Mathf.Max(0f, NewBestDelaySeconds);
        }

        /// <summary>Kill pips per row; lit = kills taken.</summary>
        public static int PipCount { get { return 10; } }
        public static int PipsLit(int kills) { return Mathf.Clamp(kills, 0, PipCount); }

        public static float PipRowWidth { get { return PipCount * PipSize + (PipCount - 1) * PipGap; } }
        public static float PipX(int i) { return i * (PipSize + PipGap); }

        /// <summary>Lit pips: accent for yours, danger for the bots'; unlit pips
        /// use <see cref="BlockStyle.EmptyBlock"/>.</summary>
        public static Color PipColour(bool yours, bool lit)
        {
            if (!lit)
            {
                return BlockStyle.EmptyBlock;
            }

            return yours ? UiTheme.Accent : UiTheme.Danger;
        }

        public static string LabelFor(HudRangeTimer.Board board)
        {
            switch (board)
            {
                case HudRangeTimer.Board.KillHouse: return "KILL HOUSE";
                case HudRangeTimer.Board.Course: return "COURSE";
                case HudRangeTimer.Board.Round: return "SPARRING";
                default: return "";
            }
        }

        /// <summary>The armed phase's cue words.</summary>
        public static string ArmedWords(HudRangeTimer.Board board)
        {
            return board == HudRangeTimer.Board.Course ? "GO WHEN READY" : "STEP ON THE START PAD";
        }

        /// <summary>Kill-house sub-line arms in width order (longest first).</summary>
        public static string[] KillHouseSubLines(float best, string gunName, bool finishedTuned)
        {
            if (finishedTuned)
            {
                return TunedLines;
            }

            if (!(best > 0f))
            {
                return NoBestLines;
            }

            string bestBase = "BEST  " + HudRangeTimer.Format(best);
            if (string.IsNullOrEmpty(gunName))
            {
                return new[] { bestBase };
            }

            // With the gun name first, the bare best line as the fallback.
            return new[] { bestBase + "  " + gunName, bestBase };
        }

        /// <summary>Course sub-line arms in width order (longest first).</summary>
        public static string[] CourseSubLines(float best, bool finished, bool tuned, float parSeconds)
        {
            if (finished && tuned)
            {
                return TunedLines;
            }

            bool parKnown = parSeconds > 0f;
            if (!(best > 0f))
            {
                if (!parKnown)
                {
                    return NoBestLines;
                }

                return new[] { "PAR  " + HudRangeTimer.Format(parSeconds) };
            }

            string bestText = "BEST  " + HudRangeTimer.Format(best);
            if (!parKnown)
            {
                return new[] { bestText };
            }

            // With PAR first, the bare best line as the fallback.
            return new[] { bestText + "  PAR  " + HudRangeTimer.Format(parSeconds), bestText };
        }

        public static string[] RoundSubLines(bool decided, int roundsWon)
        {
            if (!decided)
            {
                return new[] { HudRangeTimer.RoundSubLine(RangeRoundState.Live, roundsWon) };
            }

            // A decided round offers a shorter fallback arm.
            return new[]
            {
                HudRangeTimer.RoundSubLine(RangeRoundState.Ended, roundsWon),
                "WINS  " + roundsWon
            };
        }

        /// <summary>Single-arm conveniences: the longest arm.</summary>
        public static string KillHouseSubLine(float best, string gunName, bool finishedTuned)
        {
            return KillHouseSubLines(best, gunName, finishedTuned)[0];
        }

        public static string CourseSubLine(float best, bool finished, bool tuned, float parSeconds)
        {
            return CourseSubLines(best, finished, tuned, parSeconds)[0];
        }

        /// <summary>Zone-fit print size: capped at <see cref="SubFitSize"/>,
        /// never below the floor.</summary>
        public static float FitSize(float min, float max)
        {
            return Mathf.Max(min, Mathf.Min(SubFitSize, max));
        }

        /// <summary>The first arm whose width fits the room wins, else the last
        /// arm; -1 with no arms.</summary>
        public static int PickLine(string[] lines, Func<string, float> widthAtFit, float room)
        {
            if (lines == null || lines.Length == 0)
            {
                return -1;
            }

            if (widthAtFit == null)
            {
                return 0;
            }

            for (int a = 0; a < lines.Length - 1; a++)
            {
                if (widthAtFit(lines[a]) <= room)
                {
                    return a;
                }
            }

            return lines.Length - 1;
        }

        /// <summary>The caption word beside the objective count.</summary>
        public static string InfoCaption(in RangeTimerView v)
        {
            switch (v.Board)
            {
                case HudRangeTimer.Board.KillHouse:
                    if (v.Phase == RangeTimerPhase.Running && v.AwaitingFinish)
                    {
                        return "RUN TO THE";
                    }

                    if (v.Phase != RangeTimerPhase.Armed)
                    {
                        return "TARGETS";
                    }

                    return "";
                case HudRangeTimer.Board.Course:
                    if (v.Phase != RangeTimerPhase.Running)
                    {
                        return "";
                    }

                    return "NEXT";
                default:
                    return "";
            }
        }

        public static string CountWord(int down, int count)
        {
            return down.ToString() + "/" + count.ToString();
        }

        public static string ResultWord(RangeRoundResult result)
        {
            switch (result)
            {
                case RangeRoundResult.Won: return "WON";
                case RangeRoundResult.Lost: return "LOST";
                case RangeRoundResult.TimedOut: return "TIME UP";
                default: return "";
            }
        }

        public static Color ResultColour(RangeRoundResult result)
        {
            switch (result)
            {
                case RangeRoundResult.Won: return UiTheme.Good;
                case RangeRoundResult.Lost: return UiTheme.Danger;
                default: return BlockStyle.Text;
            }
        }

        public static bool LipLive(in RangeTimerView v)
        {
            return v.Board != HudRangeTimer.Board.None && v.Phase == RangeTimerPhase.Running;
        }

        /// <summary>The deterministic timer view for a review pose.</summary>
        public static RangeTimerView PoseView(in HudPose pose, float tSeconds)
        {
            RangeTimerView view = RangeTimerView.None;
            if (!pose.IsRange)
            {
                return view;
            }

            if (pose.Deploy)
            {
                return view;
            }

            view.BestWeapon = 0;
            view.Best = PoseBest;
            view.BestBefore = PoseBest;
            switch (pose.Result)
            {
                case HudPoseResult.Victory:
                    view.Board = HudRangeTimer.Board.KillHouse;
                    view.Phase = RangeTimerPhase.Finished;
                    view.Seconds = PoseNewBest;
                    view.Best = PoseNewBest;
                    view.TargetsDown = view.TargetCount = 12;
                    view.NewBest = true;
                    view.SinceFinish = Mathf.Max(0f, NewBestDelaySeconds) + Mathf.Max(0f, tSeconds);
                    return view;
                case HudPoseResult.Defeat:
                    view.Board = HudRangeTimer.Board.KillHouse;
                    view.Phase = RangeTimerPhase.Finished;
                    view.Seconds = PoseOverBest;
                    view.TargetsDown = view.TargetCount = 12;
                    view.SinceFinish = Mathf.Max(0f, tSeconds);
                    return view;
                case HudPoseResult.Draw:
                    view.Board = HudRangeTimer.Board.Round;
                    view.Phase = RangeTimerPhase.Running;
                    view.Seconds = Mathf.Clamp(pose.ClockSeconds, 0f, 300f);
                    view.PlayerKills = PipsLit(pose.Score);
                    view.BotKills = PipsLit(pose.LeaderScore);
                    return view;
                default:
                    view.Board = HudRangeTimer.Board.KillHouse;
                    view.Phase = RangeTimerPhase.Running;
                    view.Seconds = PoseRunSeconds;
                    view.TargetsDown = 7;
                    view.TargetCount = 12;
                    return view;
            }
        }
    }
}
