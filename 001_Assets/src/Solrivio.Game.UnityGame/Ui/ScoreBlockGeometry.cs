/*
 * Computes the horizontal layout of a score block: a centered clock plate, a team plate on each
 * side, and rows of progress blocks. ScoreBlockTuning holds mutable tuning values that are reset
 * to their defaults at subsystem registration. Solve turns measured text widths into a geometry
 * that fits the faces budget, giving up team width first, then team padding, then clock padding,
 * and flags Overflow when even that fails. Lerp blends two geometries for an animated reflow, and
 * the struct's properties give x positions relative to the block's center.
 */
using System;
using UnityEngine;

namespace Solrivio.Game
{
    public static class ScoreBlockTuning
    {
        public static float PlateGap      = 6f;
        public static float TeamMinWidth  = 132f;
        public static float TeamPad       = 12f;
        public static float TeamPadMin    = 4f;
        public static float ClockPad      = 24f;
        public static float ClockPadMin   = 12f;

        public static int   ProgressBlocks        = 10;
        public static float ProgressBlockWidth    = 9f;
        public static float ProgressGap           = 3f;
        public static bool  ProgressFromTheClock  = true;

        public static float SideBarWidth        = 6f;
        public static float LabelSize           = 16f;
        public static float LabelTracking       = 2f;
        public static float ModeTagSize         = 16f;
        public static float ModeTagTracking     = 2f;
        public static float ModeTagAlpha        = 0.8f;
        public static float TabPadX             = 4f;
        public static float RangeLabelSize      = 30f;
        public static float RangeLabelTracking  = 4f;

        public static float ClockPulsePeak    = 1.06f;
        public static float ClockPulseHz      = 1.0f;
        public static float ReflowSeconds     = 0.16f;

        /// <summary>
        /// These values must match the field initializers so that Reset and a fresh load agree.
        /// </summary>
        public static void Reset()
        {
            PlateGap      = 6f;
            TeamMinWidth  = 132f;
            TeamPad       = 12f;
            TeamPadMin    = 4f;
            ClockPad      = 24f;
            ClockPadMin   = 12f;

            ProgressBlocks       = 10;
            ProgressBlockWidth   = 9f;
            ProgressGap          = 3f;
            ProgressFromTheClock = true;

            SideBarWidth       = 6f;
            LabelSize          = 16f;
            LabelTracking      = 2f;
            ModeTagSize        = 16f;
            ModeTagTracking    = 2f;
            ModeTagAlpha       = 0.8f;
            TabPadX            = 4f;
            RangeLabelSize     = 30f;
            RangeLabelTracking = 4f;

            ClockPulsePeak  = 1.06f;
            ClockPulseHz    = 1.0f;
            ReflowSeconds   = 0.16f;
        }

        /// <summary>
        /// Runs at subsystem registration so each play session starts from the defaults, not from
        /// values edited during an earlier session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Reset();
        }
    }

    public struct ScoreBlockGeometry
    {
        public ScoreBlockKind Kind;
        public float ClockWidth;
        public float ClockPad;
        public float TeamWidth;
        public float TeamPad;
        public float Gap;
        public int   ProgressBlocks;
        public float ProgressBlockWidth;
        public float ProgressGap;
        public bool  Overflow;

        public bool HasTeams => TeamWidth > 0f;
        /// <summary>
        /// X positions are measured from the clock's center. For example, ClockWidth 100, Gap 6 and
        /// TeamWidth 132 give LeftPlateX -188, RightPlateX 56 and FacesWidth 376.
        /// </summary>
        public float LeftPlateX  => -ClockWidth * 0.5f - Gap - TeamWidth;
        public float RightPlateX =>  ClockWidth * 0.5f + Gap;
        public float FacesWidth   => HasTeams ? ClockWidth + 2f * (Gap + TeamWidth) : ClockWidth;
        public float FacesLeft    => -FacesWidth * 0.5f;
        public float FacesRight   =>  FacesWidth * 0.5f;
        /// <summary>
        /// With the defaults this is 10*9 + 9*3 = 117, and it is 0 when there are no blocks.
        /// </summary>
        public float ProgressWidth =>
            ProgressBlocks > 0 ? ProgressBlocks * ProgressBlockWidth + (ProgressBlocks - 1) * ProgressGap : 0f;

        /// <summary>
        /// The left row ends at the gap beside the clock, mirroring the right row, which starts
        /// where the right plate does.
        /// </summary>
        public float LeftProgressX  => -ClockWidth * 0.5f - Gap - ProgressWidth;
        public float RightProgressX =>  RightPlateX;
    }

    public static class ScoreBlockLayout
    {
        public const float Width        = 400f;
        public const float Height       = 69f;
        public const float PlateHeight  = 60f;
        public const float ProgressTop  = 63f;
        public const float ProgressHeight = 6f;

        public static float FacesBudget => Width - 2f * 3f;

        /// <summary>
        /// Clock width is the text width plus padding. Range blocks have no teams, so TeamWidth and
        /// ProgressBlocks stay 0. For example, clock text 80 gives a clock of 104 and room
        /// floor((394-104-12)/2) = 139. Numerals of 100 need max(132, 124) = 132, which fits.
        /// Numerals of 130 need 154, so the team width is cut to 139 and the padding to max(4,
        /// floor(4.5)) = 4, which gives 138.
        /// </summary>
        public static ScoreBlockGeometry Solve(ScoreBlockKind kind,
            float clockTextWidth, float leftNumW, float rightNumW)
        {
            var g = new ScoreBlockGeometry();
            g.Kind     = kind;
            g.Gap      = ScoreBlockTuning.PlateGap;
            g.ClockPad = ScoreBlockTuning.ClockPad;
            g.ClockWidth = Mathf.Max(0f, clockTextWidth) + g.ClockPad;
            g.ProgressGap = ScoreBlockTuning.ProgressGap;

            float w = FacesBudget;

            if (kind == ScoreBlockKind.Range)
            {
                if (g.ClockWidth > w) g.ClockWidth = w;
                return g;
            }

            float numMax = Mathf.Max(Mathf.Max(0f, leftNumW), Mathf.Max(0f, rightNumW));

            float pad = ScoreBlockTuning.TeamPad;
            float room = Room(w, g.ClockWidth, g.Gap);
            float teamWidth = Mathf.Max(ScoreBlockTuning.TeamMinWidth, numMax + 2f * pad);

            if (teamWidth > room)
            {
                teamWidth = room;
                if (numMax + 2f * pad > room)
                {
                    pad = Mathf.Max(ScoreBlockTuning.TeamPadMin, Mathf.Floor((room - numMax) * 0.5f));
                    if (numMax + 2f * pad > room)
                    {
                        // Takes the smaller of the two clock paddings (12 with the defaults),
                        // which frees room for the teams.
                        g.ClockPad = Mathf.Min(ScoreBlockTuning.ClockPad, ScoreBlockTuning.ClockPadMin);
                        g.ClockWidth = Mathf.Max(0f, clockTextWidth) + g.ClockPad;
                        room = Room(w, g.ClockWidth, g.Gap);
                        teamWidth = room;
                        pad = Mathf.Max(ScoreBlockTuning.TeamPadMin,
                            Mathf.Min(ScoreBlockTuning.TeamPad, Mathf.Floor((room - numMax) * 0.5f)));
                        if (numMax + 2f * pad > room)
                        {
                            // The team width grows past the room, so the faces exceed the budget.
                            // Callers see this through Overflow.
                            teamWidth = numMax + 2f * pad;
                            g.Overflow = true;
                        }
                    }
                }
            }

            g.TeamWidth = teamWidth;
            g.TeamPad   = pad;

            int n = ScoreBlockTuning.ProgressBlocks;
            if (n < 1) n = 1;
            g.ProgressBlocks = n;
            // Block width is floored so that n blocks plus their gaps fit the team width, then
            // clamped between 1 and the tuned width. For example, a team width of 132 gives
            // floor(105/10) = 10, clamped to 9.
            float allow = Mathf.Floor((teamWidth - (n - 1) * g.ProgressGap) / n);
            g.ProgressBlockWidth = Mathf.Clamp(allow, 1f,
                ScoreBlockTuning.ProgressBlockWidth);

            return g;
        }

        /// <summary>
        /// Returns half of what the budget leaves after the clock and two gaps, floored and never
        /// negative.
        /// </summary>
        private static float Room(float budget, float clockWidth, float gap)
        {
            return Mathf.Max(0f, Mathf.Floor((budget - clockWidth - 2f * gap) * 0.5f));
        }

        /// <summary>
        /// A t that is not greater than 0, including NaN, returns a. A different kind or block
        /// count snaps straight to b. ClockWidth is rounded to an even number so its half-width
        /// stays whole. Team width is derived from the blended faces width, so the outer edges move
        /// smoothly. If either side has no teams, b's team values are kept.
        /// </summary>
        public static ScoreBlockGeometry Lerp(in ScoreBlockGeometry a, in ScoreBlockGeometry b, float t)
        {
            if (!(t > 0f)) return a;
            if (t >= 1f || a.Kind != b.Kind || a.ProgressBlocks != b.ProgressBlocks) return b;

            var g = b;
            g.Gap = Mathf.Round(Mathf.Lerp(a.Gap, b.Gap, t));
            g.ClockPad = Mathf.Lerp(a.ClockPad, b.ClockPad, t);
            g.ClockWidth = 2f * Mathf.Round(Mathf.Lerp(a.ClockWidth, b.ClockWidth, t) * 0.5f);
            if (!g.HasTeams || !a.HasTeams) return g;

            float faces = Mathf.Lerp(a.FacesWidth, b.FacesWidth, t);
            g.TeamWidth = Mathf.Max(0f, Mathf.Floor((faces - g.ClockWidth - 2f * g.Gap) * 0.5f));
            g.TeamPad = Mathf.Round(Mathf.Lerp(a.TeamPad, b.TeamPad, t));
            g.ProgressGap = Mathf.Round(Mathf.Lerp(a.ProgressGap, b.ProgressGap, t));
            int n = g.ProgressBlocks;
            float blockAllow = n > 0 ? Mathf.Floor((g.TeamWidth - (n - 1) * g.ProgressGap) / n) : 0f;
            g.ProgressBlockWidth = Mathf.Max(1f, Mathf.Min(
                Mathf.Round(Mathf.Lerp(a.ProgressBlockWidth, b.ProgressBlockWidth, t)), blockAllow));
            return g;
        }

        /// <summary>
        /// This is the team width minus the team padding and TeamPadMin, never negative. With the
        /// defaults, 132 - 12 - 4 = 116.
        /// </summary>
        public static float NumeralBox(in ScoreBlockGeometry g)
        {
            return Mathf.Max(0f, g.TeamWidth - g.TeamPad - ScoreBlockTuning.TeamPadMin);
        }
    }
}
