/*
 * Collects the score block's display rules: the block kind a readout maps to, each side's labels
 * and colours, the clock swatches and last-ten-seconds pulse, and when a layout change glides.
 * Clock texts and mode tags are cached in static arrays so repeated frames reuse the same strings.
 * FillProgress cuts a score into AmmoPipDraw quads using ProgressPixels.
 */
using System.Globalization;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    public static class ScoreBlockRules
    {
        public const string ClockReserveText = "10:00";
        /// <summary>
        /// ClockText clamps to 0..5999 and caches one string per second on first use, so the
        /// longest text is 99:59.
        /// </summary>
        public const int ClockTextCap = 6000;

        static string[] _clockTexts;

        public static BlockSwatch YouSwatch { get { return BlockStyle.Accent; } }

        public static ScoreBlockKind KindOf(in HudReadout r)
        {
            // Range wins over teams, so a range readout is Range even when HasTeams is set.
            if (r.IsRange) return ScoreBlockKind.Range;
            if (!r.HasTeams) return ScoreBlockKind.FreeForAll;
            return ScoreBlockKind.Teams;
        }

        public static int UsTeam(in HudReadout r) { return r.LocalTeam == 1 ? 1 : 0; }
        public static int LeftValue(in HudReadout r) { return r.Score; }
        public static int RightValue(in HudReadout r) { return r.RivalScore; }

        public static bool RightShows(in HudReadout r)
        {
            ScoreBlockKind kind = KindOf(in r);
            // Teams always show a right side, free-for-all only with at least one opponent, and
            // Range never does.
            return kind == ScoreBlockKind.Teams || (kind == ScoreBlockKind.FreeForAll && r.Opponents > 0);
        }

        public static BlockSwatch TeamPlateSwatch(int team, bool redGreen)
        {
            return redGreen ? BlockStyle.Slate : BlockStyle.TeamFace(team);
        }

        public static Color SideBarColour(int team)
        {
            return HudContrast.TeamText(team);
        }

        public static Color NumeralColour(BlockSwatch plate)
        {
            return BlockStyle.NumeralOn(plate.Face);
        }

        public static BlockSwatch ClockSwatch(HudCoreMotion.ClockState state)
        {
            switch (state)
            {
                // The last minute keeps the slate face with a nearly opaque danger-coloured lip;
                // the final ten seconds use the full danger swatch.
                case HudCoreMotion.ClockState.LastMinute:
                    {
                        BlockSwatch s = BlockStyle.Slate;
                        Color lip = BlockStyle.Danger.Face;
                        lip.a = 0.95f;
                        s.Lip = lip;
                        return s;
                    }
                case HudCoreMotion.ClockState.LastTen:
                    return BlockStyle.Danger;
            }
            return BlockStyle.Slate;
        }

        public static Color ClockDigitColour(HudCoreMotion.ClockState state)
        {
            return BlockStyle.NumeralOn(ClockSwatch(state).Face);
        }

        public static float SecondPhase(in HudReadout r)
        {
            // This is the fraction of the displayed second still left, so ClockShown 9 with
            // ClockSeconds 8.3 gives 0.7; values outside the open range 0..1 fall back to 0.
            float u = r.ClockShown - r.ClockSeconds;
            return u > 0f && u < 1f ? u : 0f;
        }

        public static float ClockPulse(in HudReadout r)
        {
            if (r.Clock != HudCoreMotion.ClockState.LastTen) return 1f;
            float hz = UiMotion.ClampHz(ScoreBlockTuning.ClockPulseHz);
            if (!(hz > 0f)) return 1f;
            return UiMotion.Pulse(SecondPhase(in r) + 0.5f / hz, hz, 1f, ScoreBlockTuning.ClockPulsePeak);
        }

        public static float ClockPulseLive(in HudReadout r)
        {
            return UiMotion.Still ? 1f : ClockPulse(in r);
        }

        public static float ReflowSeconds
        {
            // Still motion returns 0, and a negative tuning value is clamped to 0;
            // ScoreBlockReflow.Glide snaps on a zero duration.
            get { return UiMotion.Still ? 0f : Mathf.Max(0f, ScoreBlockTuning.ReflowSeconds); }
        }

        public static bool ReflowGlides(float clockWas, float leftWas, float rightWas,
                                        float clockW, float leftW, float rightW)
        {
            // A layout glides only when the clock width alone changed; if a side width also
            // changed, or nothing changed, it returns false.
            return clockW != clockWas && leftW == leftWas && rightW == rightWas;
        }

        public static float ClockLayoutWidth(float reserveWidth, float clockTextWidth)
        {
            // Negative widths count as 0, so the result is never below 0.
            return Mathf.Max(Mathf.Max(0f, reserveWidth), Mathf.Max(0f, clockTextWidth));
        }

        /// <summary>
        /// These arrays form a six-slot ring cache of mode tags keyed by mode and limit. On a miss,
        /// the slot at _tagNext is overwritten, so a seventh distinct tag replaces the oldest.
        /// </summary>
        static readonly MatchMode[] _tagMode = new MatchMode[TagSlots];
        static readonly int[] _tagLimit = new int[TagSlots];
        static readonly string[] _tag = new string[TagSlots];
        const int TagSlots = 6;
        static int _tagNext;

        public static Color ModeTagColour
        {
            get
            {
                Color c = BlockStyle.Text;
                c.a = Mathf.Clamp01(ScoreBlockTuning.ModeTagAlpha);
                return c;
            }
        }

        public static float TabWidth(float textWidth)
        {
            // An empty, negative or NaN width gives 0; otherwise, for example, 37.2 with TabPadX 4
            // gives 38 + 8 = 46.
            if (!(textWidth > 0f)) return 0f;
            return Mathf.Ceil(textWidth) + 2f * Mathf.Max(0f, ScoreBlockTuning.TabPadX);
        }

        public static string ClockText(int seconds)
        {
            // Out-of-range seconds are clamped, so -5 shows 0:00 and 7000 shows 99:59.
            if (seconds < 0) seconds = 0;
            if (seconds >= ClockTextCap) seconds = ClockTextCap - 1;
            if (_clockTexts == null) _clockTexts = new string[ClockTextCap];
            string text = _clockTexts[seconds];
            if (text == null)
            {
                int m = seconds / 60;
                int s = seconds % 60;
                // Seconds are zero-padded but minutes are not, so 65 becomes 1:05 and 600 becomes
                // 10:00.
                text = m.ToString(CultureInfo.InvariantCulture) + (s < 10 ? ":0" : ":")
                     + s.ToString(CultureInfo.InvariantCulture);
                _clockTexts[seconds] = text;
            }
            return text;
        }

        public static string ModeTag(ModeRules rules, int limit)
        {
            if (rules == null) rules = ModeRules.Default;
            for (int i = 0; i < TagSlots; i++)
                if (_tag[i] != null && _tagMode[i] == rules.Mode && _tagLimit[i] == limit) return _tag[i];
            string number = limit.ToString(CultureInfo.InvariantCulture);
            string label;
            if (rules.UsesTags)
            {
                // Tagged modes name the scored item and fall back to CONFIRMED when the rules give
                // no label.
                string feat = string.IsNullOrEmpty(rules.TeamScoreLabel) ? "CONFIRMED" : rules.TeamScoreLabel;
                label = rules.Code + " · " + number + " " + feat;
            }
            else
            {
                label = rules.Code + " · FIRST TO " + number;
            }
            int slot = _tagNext;
            _tagNext = (_tagNext + 1) % TagSlots;
            _tagMode[slot] = rules.Mode;
            _tagLimit[slot] = limit;
            _tag[slot] = label;
            return label;
        }

        public static string LeftLabel(in HudReadout r)
        {
            switch (KindOf(in r))
            {
                case ScoreBlockKind.FreeForAll: return r.Placement.Caption;
                case ScoreBlockKind.Teams: return "US";
            }
            return "";
        }

        public static string RightLabel(in HudReadout r)
        {
            switch (KindOf(in r))
            {
                case ScoreBlockKind.FreeForAll: return r.Opponents > 0 ? r.RivalPlacement.Caption : "";
                case ScoreBlockKind.Teams: return "THEM";
            }
            return "";
        }

        public static Color LabelColour(ScoreBlockKind kind, int team)
        {
            switch (kind)
            {
                case ScoreBlockKind.Teams: return HudContrast.TeamText(team);
                default: return BlockStyle.Text;
            }
        }

        public static readonly BlockSwatch ProgressBackingSwatch = BlockStyle.Slate;

        public static Color ProgressColour(ScoreBlockKind kind, bool left, int team, bool redGreen)
        {
            switch (kind)
            {
                case ScoreBlockKind.FreeForAll:
                    return left ? BlockStyle.Accent.Face : BlockStyle.Text;
            }
            // Teams and Range colour by team unless redGreen is set, which uses the plain text
            // colour.
            return redGreen ? BlockStyle.Text : HudContrast.TeamText(team);
        }

        public static Rect ProgressBackingRect(in ScoreBlockGeometry g, bool left)
        {
            float plateLeft = left ? g.LeftPlateX : g.RightPlateX;
            float detailLeft = left ? g.LeftProgressX : g.RightProgressX;
            float x1 = Mathf.Min(plateLeft, detailLeft);
            // The backing reaches from the further-left to the further-right of the team plate
            // (plus 3) and the progress strip.
            float x2 = Mathf.Max(plateLeft + g.TeamWidth + 3f, detailLeft + g.ProgressWidth);
            // MinMaxRect takes y2 as the minimum, giving a 9-unit band from -69 to -60.
            float y1 = -60f;
            float y2 = -69f;
            return Rect.MinMaxRect(x1, y2, x2, y1);
        }

        public static int ProgressPixels(int score, int limit, int blocks, int i, int blockPx)
        {
            // This guard returns 0 for a zero limit, a zero block count or a non-positive score,
            // so FillPixels never sees them.
            if (limit <= 0 || score <= 0 || blocks <= 0) return 0;
            return HudCoreMotion.BlockBar.FillPixels(score, limit, blocks, i, blockPx);
        }

        public static int FillProgress(int score, int limit, in ScoreBlockGeometry g, bool left,
                                       Color lit, AmmoPipDraw[] into)
        {
            if (into == null) return 0;
            int blocks = g.ProgressBlocks;
            int blockPx = Mathf.RoundToInt(g.ProgressBlockWidth);
            if (blocks <= 0 || blockPx <= 0) return 0;
            const float height = 6f;
            // Blocks sit blockPx plus ProgressGap apart, so 8 px blocks with a gap of 2 start at
            // 0, 10 and 20.
            float pitch = blockPx + g.ProgressGap;
            // When the left bar runs from the clock, block order is reversed and each partial fill
            // hugs the right edge of its block.
            bool runTime = left && ScoreBlockTuning.ProgressFromTheClock;
            int quads = 0;
            // The loop stops unless two quads still fit, because a partly filled block needs a
            // backing quad plus a fill quad; the count written is returned.
            for (int i = 0; i < blocks && quads + 2 <= into.Length; i++)
            {
                float x = runTime ? (blocks - 1 - i) * pitch : i * pitch;
                int px = ProgressPixels(score, limit, blocks, i, blockPx);
                // A full block is one lit quad; anything less draws the empty block first and
                // overlays the lit part.
                if (px >= blockPx)
                {
                    into[quads++] = AmmoPipDraw.At(x, 0f, blockPx, height, lit, 0f, 1f);
                    continue;
                }
                into[quads++] = AmmoPipDraw.At(x, 0f, blockPx, height, BlockStyle.EmptyBlock, 0f, 1f);
                if (px > 0) into[quads++] = AmmoPipDraw.At(runTime ? x + (blockPx - px) : x, 0f, px, height, lit, 0f, 1f);
            }
            return quads;
        }
    }
}
