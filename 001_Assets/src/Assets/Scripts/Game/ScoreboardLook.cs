using System.Collections.Generic;
using System.Globalization;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The scoreboard as a type rather than as pixels: the measures, colours, words, cached strings and
    /// open/close motion the board is drawn from, kept where a test can reach them.
    /// </summary>
    public static class ScoreboardLook
    {
        // ------------------------------------------------------------------ the atoms

        public const float TableWidth = 1180f;
        public const float BandHeight = 64f;
        public const float CaptionHeight = 44f;
        public const float RowPitch = 32f;
        public const float RowTextHeight = 26f;
        public const float RowTextTop = 3f;

        public const float RowsTop = 108f;
        public const float CaptionTop = 72f;
        public const float CaptionTextHeight = 26f;
        public const float CaptionRuleY = 100f;

        public const float BoardTop = 144f;

        public const float PageHalfHeight = 540f;

        public const int TdmRows = 13;

        public const float DeathRowRule = -217f;

        // The band above the rows: title and line on the left, the score in the centre, words on the right.
        public const float BandLeftX = 40f;
        public const float BandTitleWidth = 430f;
        public const float BandTitleSize = 24f;
        public const float BandTitleTop = 7f;
        public const float BandTitleHeight = 28f;
        public const float BandLineSize = 18f;
        public const float BandLineTop = 35f;
        public const float BandLineHeight = 22f;
        public const float BandCentreX = 590f;
        public const float BandScoreHalfGap = 60f;
        public const float BandLabelGap = 12f;
        public const float BandLabelSize = 18f;
        public const float BandLabelTracking = 4f;
        public const float BandLabelWidth = 80f;
        public const float BandLabelHeight = 22f;
        public const float BandNumberTop = 8f;
        public const float BandNumberHeight = 42f;
        public const float BandNumberWidth = 140f;
        public const float BandConfirmedSize = 14f;
        public const float BandConfirmedTop = 47f;
        public const float BandConfirmedHeight = 16f;
        public const float BandRightX = 1140f;
        public const float BandLeftWordWidth = 56f;
        public const float BandClockGap = 10f;
        public const float BandRuleY = 63f;
        public const float BandInset = 16f;

        // The rows.
        public const float YouBarX = 16f;
        public const float YouBarWidth = 4f;
        public const float SkullGap = 6f;
        public const float PingGap = 4f;
        public const float DividerTextSize = 18f;
        public const float DividerRuleY = 30f;

        // ------------------------------------------------------------------ the words

        public const string UsLabel = "US";
        public const string ThemLabel = "THEM";
        public const string ScoreDash = "-";
        public const string FieldFormat = "OF {0}";
        public const string LeftCaption = "LEFT";
        public const string EnemyFormat = "ENEMY  {0}";

        /// <summary>Gather's team value for "every team".</summary>
        public const int AnyTeam = int.MinValue;

        /// <summary>The side of an icon drawn at the micro cell size.</summary>
        public static float IconSide(BlockIcon icon)
        {
            return BlockIcons.Width(icon, BlockStyle.Micro.Cell);
        }

        /// <summary>The band and caption above the rows plus <paramref name="rows"/> rows.</summary>
        public static float TableHeight(int rows)
        {
            return RowsTop + RowPitch * (rows > 0 ? rows : 0);
        }

        /// <summary>
        /// The top of the row whose index is <paramref name="row"/>; negative rows count as row 0.
        /// </summary>
        public static float RowTop(int row)
        {
            return RowsTop + RowPitch * (row > 0 ? row : 0);
        }

        /// <summary>
        /// How far below the screen's top the table starts: at least <see cref="BoardTop"/>, and below the
        /// HUD's mode tag band at the given HUD scale.
        /// </summary>
        public static float TopBelowScreenTop(float hudScale)
        {
            float scale = hudScale > 0.01f && !float.IsInfinity(hudScale) ? hudScale : 1f;
            return Mathf.Max(BoardTop, HudLanes.ModeTagBand.Bottom * scale + BandLabelGap);
        }

        public static float TopPageY(float hudScale)
        {
            return PageHalfHeight - TopBelowScreenTop(hudScale);
        }

        /// <summary>
        /// The page y of the table's bottom edge for <paramref name="rows"/> rows drawn at <paramref name="fit"/>.
        /// </summary>
        public static float BottomPageY(int rows, float hudScale, float fit)
        {
            float scale = fit > 0f && !float.IsInfinity(fit) ? fit : 1f;
            return TopPageY(hudScale) - TableHeight(rows) * scale;
        }

        public enum RowBand : byte { None, Zebra, You }

        /// <summary>
        /// Which wash a row takes. Dividers never take one.
        /// </summary>
        public static RowBand BandFor(int row, bool you, bool divider)
        {
            if (divider) return RowBand.None;
            if (you) return RowBand.You;            // beats zebra
            return (row & 1) == 1 ? RowBand.Zebra : RowBand.None;
        }

        // ------------------------------------------------------------------ colour

        public static float ZebraLift = 0.03f;
        public static float YouBandAlpha = 0.16f;
        public static float DeadRowAlpha = 0.45f;
        public static float ClassAlpha = 0.6f;

        public static Color ZebraColour
        {
            get { return new Color(1f, 1f, 1f, ZebraLift); }
        }

        public static Color YouBandColour
        {
            get { Color c = BlockStyle.Accent.Face; c.a = YouBandAlpha; return c; }
        }

        public static Color YouBarColour { get { return BlockStyle.Accent.Face; } }

        public const BlockIcon DeadIcon = BlockIcon.Skull;

        public const BlockIcon PingGhostIcon = BlockIcon.Ping3;

        public static float RowAlpha(bool alive)
        {
            return alive ? 1f : DeadRowAlpha;
        }

        public static Color TeamText(int team)
        {
            Color red;
            if (team != 0 && team != 1) return BlockStyle.Text;
            if (ColourVision.TryRedGreenHudTint(team, out red)) return red;
            if (ColourVision.WarmSide(team)) return BlockStyle.EnemyHud;
            return HudContrast.TeamText(team);
        }

        /// <summary>Your own name and every name outside team modes are plain text; the rest take their team's.</summary>
        public static Color NameColour(bool you, bool teams, int team)
        {
            return you || !teams ? BlockStyle.Text : TeamText(team);
        }

        public static Color ClassColour(Color name)
        {
            name.a *= ClassAlpha;
            return name;
        }

        public static Color NumberColour { get { return BlockStyle.Text; } }

        public static Color Dim { get { return HudTextStyle.DimOnPlate; } }

        public static Color RuleColour { get { return UiTheme.StrokeStrong; } }

        // ------------------------------------------------------------------ ping

        public enum PingTier : byte { None, Good, Fair, Poor }

        public static PingTier TierOf(int pingMs)
        {
            if (pingMs <= 0) return PingTier.None;              // unmeasured, which is not perfect
            switch (BlockIcons.ForPing(pingMs))
            {
                case BlockIcon.Ping3: return PingTier.Good;
                case BlockIcon.Ping2: return PingTier.Fair;
                default: return PingTier.Poor;
            }
        }

        public static BlockIcon PingIcon(PingTier tier)
        {
            switch (tier)
            {
                case PingTier.Good: return BlockIcon.Ping3;
                case PingTier.Fair: return BlockIcon.Ping2;
                default: return BlockIcon.Ping1;
            }
        }

        /// <summary>The colour of the bars glyph's unlit cells.</summary>
        public static Color PingGhostColour { get { return BlockStyle.EmptyBlock; } }

        /// <summary>
        /// Unmeasured is dim, poor is the danger colour, the rest plain text.
        /// </summary>
        public static Color PingColour(PingTier tier)
        {
            switch (tier)
            {
                case PingTier.None: return Dim;
                case PingTier.Poor: return BlockStyle.DangerText;
                default: return BlockStyle.Text;
            }
        }

        // ------------------------------------------------------------------ score

        public struct TeamLine
        {
            public int Left;
            public int Right;
            public bool LeftLeads;
            public bool RightLeads;
            public Color LeftColour;
            public Color RightColour;
        }

        public static TeamLine Team(int us, int them)
        {
            TeamLine line;
            line.Left = us;
            line.Right = them;
            line.LeftLeads = us > them;
            line.RightLeads = them > us;
            line.LeftColour = line.RightLeads ? BlockStyle.TextDim : BlockStyle.Text;
            line.RightColour = line.LeftLeads ? BlockStyle.TextDim : BlockStyle.Text;
            return line;
        }

        public enum Gap : byte { Alone, Behind, Ahead, Tied }

        public struct FfaStanding
        {
            public HudCoreMotion.Place Place;
            public Gap Kind;
            public int Count;
            public int Field;            // opponents + oneself
        }

        public static FfaStanding Ffa(int mine, int best, int above, int equal, int opponents)
        {
            FfaStanding s;
            s.Place = HudCoreMotion.Placement(mine, above, equal);
            s.Field = (opponents > 0 ? opponents : 0) + 1;
            if (opponents <= 0) { s.Kind = Gap.Alone; s.Count = 0; }
            else if (best > mine) { s.Kind = Gap.Behind; s.Count = best - mine; }
            else if (best == mine) { s.Kind = Gap.Tied; s.Count = 0; }
            else { s.Kind = Gap.Ahead; s.Count = mine - best; }
            return s;
        }

        public static string GapFormat(Gap kind)
        {
            switch (kind)
            {
                case Gap.Behind: return "{0} BEHIND";
                case Gap.Ahead: return "{0} AHEAD";
                case Gap.Tied: return "TIED";
                default: return "";              // ALONE is not a claim
            }
        }

        public static string FfaLine(FfaStanding s)
        {
            string place = s.Place.Label;
            switch (s.Kind)
            {
                case Gap.Behind: return place + " · " + s.Count + " BEHIND";
                case Gap.Ahead: return place + " · " + s.Count + " AHEAD";
                case Gap.Tied: return place + " · TIED";
                default: return place;
            }
        }

        // ------------------------------------------------------------------ the band's words

        /// <summary>The caption under the team scores in a mode that uses tags; empty otherwise.</summary>
        public static string ScoreCaption(ModeRules rules)
        {
            if (rules == null || !rules.UsesTags) return "";
            return string.IsNullOrEmpty(rules.TeamScoreLabel) ? "CONFIRMED" : rules.TeamScoreLabel;
        }

        /// <summary>The mode's own name; with no match or mode, the map's.</summary>
        public static string Title(ModeRules rules, bool match, string mapTitle)
        {
            return match && rules != null ? rules.Title : (mapTitle ?? "");
        }

        public static string Subtitle(string mapTitle, ModeRules rules, int limit, bool match)
        {
            if (!match || rules == null) return "";
            string limitText = "FIRST TO " + limit.ToString(CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(mapTitle) ? limitText : mapTitle + " · " + limitText;
        }

        // ------------------------------------------------------------------ the clock

        public static Color ClockColour(HudCoreMotion.ClockState state)
        {
            return state == HudCoreMotion.ClockState.Normal ? BlockStyle.Text : BlockStyle.DangerText;
        }

        // ------------------------------------------------------------------ allocation

        /// <summary>
        /// Placement words for 1..40; past that the plain ordinal.
        /// </summary>
        public static string Ordinal(int n)
        {
            return n >= 1 && n <= 40
                ? HudCoreMotion.PlacementLabel(n, false)
                : HudCoreMotion.Ordinal(n);
        }

        public const int NumberCacheMax = 999;
        private static string[] _numbers;

        /// <summary>
        /// Allocation-free for 0..NumberCacheMax once the cache is built; other values are formatted each call.
        /// </summary>
        public static string Number(int n)
        {
            if (n < 0 || n > NumberCacheMax) return n.ToString(CultureInfo.InvariantCulture);
            if (_numbers == null)
            {
                string[] numbers = new string[NumberCacheMax + 1];
                for (int i = 0; i <= NumberCacheMax; i++)
                    numbers[i] = i.ToString(CultureInfo.InvariantCulture);
                _numbers = numbers;
            }
            return _numbers[n];
        }

        // The open and close motion, reset to their authored values by ResetLook.
        public static readonly UiRecipe Open = new UiRecipe("ScoreboardOpen");
        public static readonly UiRecipe Close = new UiRecipe("ScoreboardClose");

        static ScoreboardLook()
        {
            ResetLook();
        }

        /// <summary>Put the motion recipes and the tunable alphas back to their authored values.</summary>
        public static void ResetLook()
        {
            Open.CopyFrom(new UiRecipe("ScoreboardOpen"));
            Open.Seconds = 0.12f;
            Open.Ease = UiEase.OutCubic;
            Open.Offset = new Vector2(0f, 8f);
            Open.Fades = true;
            Close.CopyFrom(new UiRecipe("ScoreboardClose"));
            Close.Seconds = 0.09f;
            Close.Ease = UiEase.OutQuad;
            Close.Exit = true;
            Close.Fades = true;
            ZebraLift = 0.03f;
            YouBandAlpha = 0.16f;
            DeadRowAlpha = 0.45f;
            ClassAlpha = 0.6f;
        }

        /// <summary>
        /// The reveal's standing state for one owner.
        /// </summary>
        public struct OpenState
        {
            public bool Opening;
            public float Age;
            public float SlideAge;
            public float SlideFrom;
            public float Alpha;
            public float OffsetY;

            public bool Showing { get { return Alpha > 0.001f; } }
            /// <summary>The reveal is fully arrived and the drift is exactly zero.</summary>
            public bool AtRest { get { return Opening && Alpha >= 1f && OffsetY == 0f; } }
        }

        /// <param name="open">The reveal is being held. Closing from 80% settles from 80%, anywhere in the travel.</param>
        public static void Advance(ref OpenState f, bool open, float dt)
        {
            if (!(dt > 0f) || float.IsInfinity(dt)) dt = 0f;
            if (open != f.Opening)
            {
                f.Opening = open;
                if (open)
                {
                    f.Age = AgeFor(Open, f.Alpha);
                    f.SlideAge = 0f;
                    f.SlideFrom = f.Alpha <= 0.001f ? Open.Offset.y : f.OffsetY;
                }
                else f.Age = AgeFor(Close, f.Alpha);
            }
            f.Age += dt;
            if (f.Opening)
            {
                // The slide runs on its own age from where it stood, so a reopen mid-close does not jump.
                f.SlideAge += dt;
                f.Alpha = UiMotion.AlphaAt(Open, f.Age);
                f.OffsetY = UiMotion.OffsetAt(Open, f.SlideAge, new Vector2(0f, f.SlideFrom)).y;
            }
            else f.Alpha = UiMotion.AlphaAt(Close, f.Age);

            // Once closed and hidden, the drift is parked at zero.
            if (!f.Showing && !f.Opening) f.OffsetY = 0f;
        }

        /// <summary>
        /// Where a recipe stands at a shown alpha, found by bisection over the recipe's travel.
        /// A recipe with no travel can only have sat at its hold.
        /// </summary>
        public static float AgeFor(UiRecipe r, float alpha)
        {
            float hold = UiMotion.HoldSeconds(r);
            float travel = UiMotion.Seconds(r);
            if (!(travel > 0f)) return hold;
            float target = Mathf.Clamp01(float.IsNaN(alpha) ? 0f : alpha);
            // Monotone at every authored ease, so a fixed number of bisection steps rejoins the curve.
            float lo = hold, hi = hold + travel;
            bool rising = !r.Exit;
            for (int i = 0; i < 24; i++)
            {
                float mid = (lo + hi) * 0.5f;
                float a = UiMotion.AlphaAt(r, mid);
                if (rising ? a < target : a > target) lo = mid; else hi = mid;
            }
            return (lo + hi) * 0.5f;
        }

        // ------------------------------------------------------------------ the listing

        /// <summary>
        /// Score, then kills, then fewest deaths, then lowest id.
        /// </summary>
        public static bool Better(CombatantState a, CombatantState b)
        {
            if (a.Score != b.Score) return a.Score > b.Score;
            if (a.Kills != b.Kills) return a.Kills > b.Kills;
            if (a.Deaths != b.Deaths) return a.Deaths < b.Deaths;
            return a.Id < b.Id;
        }

        /// <summary>
        /// One team's present fighters (or every team's, with <see cref="AnyTeam"/>) in sorted order from
        /// <paramref name="start"/>: the best of them, up to <paramref name="cap"/>. Returns the new end.
        /// </summary>
        public static int Gather(IReadOnlyList<CombatantState> all, int team, CombatantState[] into, int start, int cap)
        {
            if (all == null || into == null) return start;
            if (cap > into.Length) cap = into.Length;       // never write past what the caller sized
            if (start >= cap) return start;
            int n = start;
            for (int i = 0; i < all.Count; i++)
            {
                CombatantState s = all[i];
                if (s == null || !s.Present || team != AnyTeam && s.Team != team) continue;
                int j;
                if (n < cap) j = n++;
                else if (Better(s, into[cap - 1])) j = cap - 1;   // full: it replaces the low end
                else continue;
                while (j > start && Better(s, into[j - 1])) { into[j] = into[j - 1]; j--; }
                into[j] = s;
            }
            return n;
        }

        // ------------------------------------------------------------------ clock cache

        public const int ClockCacheMax = 5999;
        private static string[] _clock = new string[0];

        /// <summary>
        /// Build the clock strings up to <paramref name="maxSeconds"/> (at most ClockCacheMax) ahead of use.
        /// </summary>
        public static void WarmClock(int maxSeconds)
        {
            if (maxSeconds < 0) maxSeconds = 0;
            if (maxSeconds > ClockCacheMax) maxSeconds = ClockCacheMax;
            if (_clock.Length > maxSeconds) return;
            string[] grown = new string[maxSeconds + 1];
            for (int i = 0; i < grown.Length; i++)
                grown[i] = i < _clock.Length ? _clock[i] : FormatClock(i);
            _clock = grown;
        }

        /// <summary>
        /// The m:ss string, served from the warmed table when it covers the value.
        /// </summary>
        public static string Clock(int seconds)
        {
            if (seconds < 0) seconds = 0;
            return seconds < _clock.Length ? _clock[seconds] : FormatClock(seconds);
        }

        public static string FormatClock(int seconds)
        {
            if (seconds < 0) seconds = 0;
            int m = seconds / 60, s = seconds % 60;
            return m.ToString(CultureInfo.InvariantCulture) + ":" + (s < 10 ? "0" : "")
                + s.ToString(CultureInfo.InvariantCulture);

        }
    }
}
