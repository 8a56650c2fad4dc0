using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The named recipe catalog: one static readonly <see cref="UiRecipe"/> per
    /// motion. No surface constructs an inline motion; each references one
    /// of these.
    ///
    /// PanelStagger carries its cascade constants instead of a duration: each
    /// panel is offset by min(k, StaggerCap) * Stagger. These static fields are
    /// the quick-tuning points; the only player-side dial is
    /// <see cref="UiMotion.Reduced"/>.
    /// </summary>
    public static partial class UiMotion
    {
        /// <summary>Catalog recipe 1: 80 ms OutQuad, (-3, 3) px lift on hover/focus/selected.</summary>
        public static readonly UiRecipe Lift = Shipped("Lift");
        /// <summary>Catalog recipe 2: 50 ms Linear, (6, -6) px press down.</summary>
        public static readonly UiRecipe Press = Shipped("Press");
        /// <summary>Catalog recipe 3: 90 ms OutBack (s = 1.4), the same (6, -6) px offset as Press.</summary>
        public static readonly UiRecipe Spring = Shipped("Spring");
        /// <summary>Catalog recipe 4: 140 ms OutCubic, (0, 12) px fall and fade in.</summary>
        public static readonly UiRecipe Drop = Shipped("Drop");
        /// <summary>Catalog recipe 5: 140 ms OutBack (s = 1.6) over columns 8 ms apart (cap 150 ms); columns fall (0, 9) px while scaling 1.18 -> 1.0.</summary>
        public static readonly UiRecipe Stamp = Shipped("Stamp");
        /// <summary>Catalog recipe 6: 140 ms OutQuad, (0, 9) px exit and fade out.</summary>
        public static readonly UiRecipe Pop = Shipped("Pop");
        /// <summary>Catalog recipe 7: 80 ms OutQuad 1.08 -> 1.0; per-value numerals use <see cref="NumeralKickRecipe"/>.</summary>
        public static readonly UiRecipe Kick = Shipped("Kick");
        /// <summary>Catalog recipe 8: per-value numeral kick, 70 ms OutQuad 1.03 -> 1.0.</summary>
        public static readonly UiRecipe NumeralKickRecipe = Shipped("NumeralKick");
        /// <summary>The numeral kick's peak scales at the fast and slow fire intervals.</summary>
        public static System.Single NumeralKickFast = 1.03f;
        public static System.Single NumeralKickSlow = 1.06f;
        public static System.Single NumeralKickFastInterval = 0.06f;
        public static System.Single NumeralKickSlowInterval = 0.25f;
        /// <summary>Catalog recipe 9: 120 ms hold, then 160 ms InQuad, (0, -6) px exit and fade out, 20 ms stagger.</summary>
        public static readonly UiRecipe Chip = Shipped("Chip");
        /// <summary>Catalog recipe 10: 90 ms OutCubic, (0, 6) px and fade in.</summary>
        public static readonly UiRecipe Fill = Shipped("Fill");
        /// <summary>Catalog recipe 11: 1 s Sine loop at scale 1.0 -> 1.05, hz 1.0.</summary>
        public static readonly UiRecipe PulseRecipe = Shipped("Pulse");
        /// <summary>Catalog recipe 12: 100 ms Linear fade out, capped at 400 ms.</summary>
        public static readonly UiRecipe Fade = Shipped("Fade");
        /// <summary>Catalog recipe 13: 140 ms OutCubic (24, 0) px slide and fade in.</summary>
        public static readonly UiRecipe FeedEnter = Shipped("FeedEnter");
        /// <summary>Catalog recipe 14: 110 ms OutCubic, existing rows step down.</summary>
        public static readonly UiRecipe FeedShift = Shipped("FeedShift");
        /// <summary>Catalog recipe 15: 400 ms Linear (12, 0) px slide and fade out.</summary>
        public static readonly UiRecipe FeedExit = Shipped("FeedExit");
        /// <summary>Catalog recipe 17: 200 ms OutCubic horizontal slide and fade; push enters from the right at (24, 0) px and pop from the left.</summary>
        public static readonly UiRecipe PageSlide = Shipped("PageSlide");
        /// <summary>Catalog recipe 16: 30 ms per panel, capped at 6 panels.</summary>
        public static readonly UiRecipe PanelStagger = Shipped("PanelStagger");
        /// <summary>Catalog recipe 18: 180 ms OutCubic scale 0.96 -> 1.0 plus fade.</summary>
        public static readonly UiRecipe ModalIn = Shipped("ModalIn");
        /// <summary>Catalog recipe 19: 120 ms OutCubic fade plus scale 1.0 -> 0.96.</summary>
        public static readonly UiRecipe ModalOut = Shipped("ModalOut");
        /// <summary>Catalog recipe 20: 160 ms OutCubic (0, -16) px rise and fade in, plus a 240 ms fade-out.</summary>
        public static readonly UiRecipe Toast = Shipped("Toast");
        private static readonly UiRecipe[] _all = new UiRecipe[]
        {
            Lift, Press, Spring, Drop, Stamp, Pop, Kick, NumeralKickRecipe, Chip, Fill, PulseRecipe,
            Fade, FeedEnter, FeedShift, FeedExit,
            PageSlide, PanelStagger, ModalIn, ModalOut, Toast,
        };

        /// <summary>
        /// All twenty named recipes, in catalog order.
        /// </summary>
        public static UiRecipe[] All => (UiRecipe[])_all.Clone();

        /// <summary>
        /// The catalog recipe with this exact <see cref="UiRecipe.Name"/>, or null for
        /// something that is not in the catalog.
        /// </summary>
        public static UiRecipe Find(string name)
        {
            for (int i = 0; i < _all.Length; i++)
                if (_all[i].Name == name) return _all[i];
            return null;
        }

        /// <summary>
        /// Restore every recipe's fields, and the named tuning constants, to the
        /// shipped values. Tests only: a quick-tuning value left edited in a
        /// static would change every later motion test in the same process.
        /// </summary>
        public static void ResetRecipes()
        {
            for (int i = 0; i < _all.Length; i++)
                _all[i].CopyFrom(Shipped(_all[i].Name));
            NumeralKickFast = 1.03f;
            NumeralKickSlow = 1.06f;
            NumeralKickFastInterval = 0.06f;
            NumeralKickSlowInterval = 0.25f;
            StampFallSeconds = 0.06f;
            TickerBaseSeconds = 0.4f;
            TickerUnitsPerSecond = 2500f;
            TickerMinSeconds = 0.25f;
            TickerMaxSeconds = 0.9f;
            TickerMaxTicksPerSecond = 20;
        }

        /// <summary>
        /// The shipped catalog as fresh recipe values, rebuilt from constants
        /// rather than read back from the live instances, so
        /// <see cref="ResetRecipes"/> always restores the shipped values.
        /// </summary>
        public static UiRecipe Shipped(string name)
        {
            var r = new UiRecipe(name);
            switch (name)
            {
                case "Lift":
                    r.Seconds = 0.08f; r.Ease = UiEase.OutQuad;
                    r.Offset = new Vector2(-3f, 3f); r.Exit = true;
                    r.DepthFrom = 6f; r.DepthTo = 9f;
                    break;
                case "Press":
                    r.Seconds = 0.05f; r.Ease = UiEase.Linear;
                    r.Offset = new Vector2(6f, -6f); r.Exit = true;
                    r.DepthFrom = 9f; r.DepthTo = 0f;
                    break;
                case "Spring":
                    r.Seconds = 0.09f; r.Ease = UiEase.OutBack; r.BackS = 1.4f;
                    r.Offset = new Vector2(6f, -6f);
                    r.DepthFrom = 0f; r.DepthTo = 9f;
                    break;
                case "Drop":
                    r.Seconds = 0.14f; r.Ease = UiEase.OutCubic;
                    r.Offset = new Vector2(0f, 12f); r.Fades = true;
                    break;
                case "Stamp":
                    r.Seconds = 0.14f; r.Ease = UiEase.OutBack; r.BackS = 1.6f;
                    r.ScaleFrom = 1.18f; r.ScaleTo = 1f;
                    r.Offset = new Vector2(0f, 9f);
                    r.Stagger = 0.008f;
                    r.MaxSeconds = 0.15f;
                    break;
                case "Pop":
                    r.Seconds = 0.14f; r.Ease = UiEase.OutQuad;
                    r.Offset = new Vector2(0f, 9f); r.Exit = true; r.Fades = true;
                    break;
                case "Kick":
                    r.Seconds = 0.08f; r.Ease = UiEase.OutQuad;
                    r.ScaleFrom = 1.08f; r.ScaleTo = 1f;
                    break;
                case "NumeralKick":
                    r.Seconds = 0.07f; r.Ease = UiEase.OutQuad;
                    r.ScaleFrom = 1.03f; r.ScaleTo = 1f;
                    break;
                case "Chip":
                    r.Hold = ReducedFadeSeconds; r.Seconds = 0.16f; r.Ease = UiEase.InQuad;
                    r.Offset = new Vector2(0f, -6f); r.Exit = true; r.Fades = true;
                    r.Stagger = 0.02f;
                    break;
                case "Fill":
                    r.Seconds = 0.09f; r.Ease = UiEase.OutCubic;
                    r.Offset = new Vector2(0f, 6f); r.Fades = true;
                    break;
                case "Pulse":
                    r.Seconds = 1f; r.Ease = UiEase.Sine;
                    r.ScaleFrom = 1f; r.ScaleTo = 1.05f;
                    r.Hz = 1f;
                    break;
                case "Fade":
                    r.Seconds = 0.1f; r.MaxSeconds = 0.4f;
                    r.Ease = UiEase.Linear; r.Exit = true; r.Fades = true;
                    break;
                case "FeedEnter":
                    r.Seconds = 0.14f; r.Ease = UiEase.OutCubic;
                    r.Offset = new Vector2(24f, 0f); r.Fades = true;
                    break;
                case "FeedShift":
                    r.Seconds = 0.11f; r.Ease = UiEase.OutCubic;
                    break;
                case "FeedExit":
                    r.Seconds = 0.4f; r.Ease = UiEase.Linear;
                    r.Offset = new Vector2(12f, 0f); r.Exit = true; r.Fades = true;
                    break;
                case "PageSlide":
                    r.Seconds = 0.2f; r.Ease = UiEase.OutCubic;
                    r.Offset = new Vector2(24f, 0f); r.Fades = true;
                    break;
                case "PanelStagger":
                    r.Stagger = 0.03f; r.StaggerCap = 6;
                    break;
                case "ModalIn":
                    r.Seconds = 0.18f; r.Ease = UiEase.OutCubic;
                    r.ScaleFrom = 0.96f; r.ScaleTo = 1f; r.Fades = true;
                    break;
                case "ModalOut":
                    r.Seconds = 0.12f; r.Ease = UiEase.OutCubic;
                    r.ScaleFrom = 1f; r.ScaleTo = 0.96f;
                    r.Exit = true; r.Fades = true;
                    break;
                case "Toast":
                    r.Seconds = 0.16f; r.Ease = UiEase.OutCubic;
                    r.Offset = new Vector2(0f, -16f);
                    r.Fades = true;
                    r.OutSeconds = 0.24f;
                    break;
            }
            return r;
        }

        // --- the sample math: pure, clock-free ---

        /// <summary>Live seconds for a recipe: 0 while <see cref="Instant"/>;
        /// under Reduced the declared duration is never lengthened and is capped
        /// at <see cref="ReducedFadeSeconds"/>.</summary>
        public static float Seconds(UiRecipe r)
        {
            if (r == null || Instant) return 0f;
            var s = r.Seconds > 0f ? r.Seconds : 0f;
            return Reduced && s > ReducedFadeSeconds ? ReducedFadeSeconds : s;
        }

        /// <summary>
        /// Live hold before the shape may move (0 while <see cref="Instant"/>).
        /// Never shortened by Reduced the way <see cref="Seconds"/> is.
        /// </summary>
        public static float HoldSeconds(UiRecipe r)
        {
            if (r == null || Instant) return 0f;
            return r.Hold > 0f ? r.Hold : 0f;
        }

        /// <summary>The easing a recipe reads: under Reduced OutBack maps to
        /// OutCubic (no overshoot); every other curve reads unchanged.</summary>
        public static UiEase EaseOf(UiRecipe r)
        {
            if (r == null) return UiEase.Linear;
            return Reduced && r.Ease == UiEase.OutBack ? UiEase.OutCubic : r.Ease;
        }

        /// <summary>Eased progress at <paramref name="age"/> seconds since the
        /// cue: 0 through the hold, 1 once it plus <see cref="Seconds"/> has
        /// elapsed, the ease law's sample inside.</summary>
        public static float Progress(UiRecipe r, float age)
        {
            if (r == null) return 1f;
            var hold = HoldSeconds(r);
            var d = Seconds(r);
            if (float.IsNaN(age)) age = 0f;
            if (age < hold) return 0f;
            if (d <= 0f) return 1f;
            return Ease(EaseOf(r), (age - hold) / d, r.BackS);
        }

        /// <summary>True once the hold and the duration have fully elapsed at
        /// <paramref name="age"/> seconds since the cue.</summary>
        public static bool Done(UiRecipe r, float age) =>
            r == null || age >= HoldSeconds(r) + Seconds(r);

        /// <summary>Offset at <paramref name="age"/> for the recipe's own
        /// <see cref="UiRecipe.Offset"/> (Reduced reports zero).</summary>
        public static Vector2 OffsetAt(UiRecipe r, float age) =>
            r != null ? OffsetAt(r, age, r.Offset) : Vector2.zero;

        /// <summary>Offset at <paramref name="age"/> for a given
        /// <paramref name="from"/>: an exit recipe moves from zero to it, an
        /// enter recipe from it to zero (Reduced reports zero).</summary>
        public static Vector2 OffsetAt(UiRecipe r, float age, Vector2 from)
        {
            if (r == null || Reduced) return Vector2.zero;
            var p = Progress(r, age);
            return r.Exit ? from * p : from * (1f - p);
        }

        /// <summary>The recipe's scale between its two poses (Reduced
        /// reports <see cref="RestScale"/>).</summary>
        public static float ScaleAt(UiRecipe r, float age) =>
            r == null ? 1f
            : Reduced ? RestScale(r)
            : Mathf.LerpUnclamped(r.ScaleFrom, r.ScaleTo, Progress(r, age));

        /// <summary>
        /// The pose's resting scale: the start scale for exit and looping
        /// recipes, the end scale for everything else.
        /// </summary>
        public static float RestScale(UiRecipe r) =>
            r == null ? 1f
            : (r.Exit || r.Hz > 0f) ? r.ScaleFrom
            : r.ScaleTo;

        /// <summary>
        /// Where a hovered keycap rests: Lift's offset (zero under Reduced).
        /// </summary>
        public static Vector2 KeycapHoverOffset => Reduced ? Vector2.zero : Lift.Offset;

        /// <summary>
        /// Where a depressed keycap rests: Lift + Press = (3, -3) px.
        /// Zero under Reduced.
        /// </summary>
        public static Vector2 KeycapPressedOffset =>
            Reduced ? Vector2.zero : Lift.Offset + Press.Offset;

        /// <summary>
        /// Alpha at <paramref name="age"/>: 1 -> 0 for an exit recipe, 0 -> 1 for
        /// an enter; recipes that do not fade are 1.
        /// </summary>
        public static float AlphaAt(UiRecipe r, float age)
        {
            if (r == null || !r.Fades) return 1f;
            var p = Mathf.Clamp01(Progress(r, age));
            return r.Exit ? 1f - p : p;
        }

        /// <summary>The depth at <paramref name="age"/>, from
        /// <see cref="UiRecipe.DepthFrom"/> to <see cref="UiRecipe.DepthTo"/>
        /// (Lift 6 -> 9; Press 9 -> 0).</summary>
        public static float DepthAt(UiRecipe r, float age)
        {
            if (r == null) return 0f;
            return Mathf.Lerp(r.DepthFrom, r.DepthTo, Mathf.Clamp01(Progress(r, age)));
        }

        /// <summary>
        /// Seconds item <paramref name="index"/> starts behind the first, for a
        /// cascade recipe (<see cref="UiRecipe.Stagger"/> &gt; 0). The index is
        /// capped at the recipe's <see cref="UiRecipe.StaggerCap"/> when that is
        /// set. 0 for every other recipe and while <see cref="Instant"/>.
        /// </summary>
        public static float StaggerDelay(UiRecipe r, int index)
        {
            if (r == null || Instant || index <= 0) return 0f;
            if (!(r.Stagger > 0f)) return 0f;
            return (r.StaggerCap > 0 && index > r.StaggerCap ? r.StaggerCap : index) * r.Stagger;
        }

        /// <summary>
        /// The offset a new page enters from: <see cref="PageSlide"/>'s offset
        /// for a push, its negation for a pop. Zero under <see cref="Reduced"/>.
        /// </summary>
        public static Vector2 PageSlideFrom(bool push)
        {
            if (Reduced) return Vector2.zero;
            return push ? PageSlide.Offset : -PageSlide.Offset;
        }

        /// <summary>
        /// The live length of a fade for a wanted duration, clamped between
        /// Fade's duration and its cap, 120 ms at most under Reduced, 0 while
        /// Instant.
        /// </summary>
        public static float FadeSeconds(float wanted)
        {
            if (Instant) return 0f;
            var fade = Fade.Seconds;
            var cap = Fade.MaxSeconds > fade ? Fade.MaxSeconds : fade;
            var s = float.IsNaN(wanted) ? fade : Mathf.Clamp(wanted, fade, cap);
            return Reduced && s > ReducedFadeSeconds ? ReducedFadeSeconds : s;
        }

        /// <summary>
        /// The numeral kick's peak scale at a fire interval, from
        /// <see cref="NumeralKickFast"/> to <see cref="NumeralKickSlow"/>.
        /// 1 under Reduced.
        /// </summary>
        public static float NumeralKick(float fireInterval)
        {
            if (Reduced) return 1f;
            var denom = NumeralKickSlowInterval - NumeralKickFastInterval;
            var t = denom > 0f
                ? Mathf.Clamp01((fireInterval - NumeralKickFastInterval) / denom)
                : 1f;
            if (float.IsNaN(t)) t = 0f;
            return Mathf.Lerp(NumeralKickFast, NumeralKickSlow, t);
        }

        /// <summary>Each stamp column's fall time.</summary>
        public static float StampFallSeconds = 0.06f;

        /// <summary>
        /// The stamp stagger between columns over a bucket of
        /// <paramref name="columns"/> columns: Stamp's per-column stagger, capped
        /// so the last column still lands by <see cref="UiRecipe.MaxSeconds"/>.
        /// </summary>
        public static float StampColumnStagger(int columns)
        {
            if (columns <= 1) return 0f;
            var span = Stamp.MaxSeconds - StampFallSeconds;
            var cap = span > 0f ? span / (columns - 1) : 0f;
            return Stamp.Stagger < cap ? Stamp.Stagger : cap;
        }

        /// <summary>
        /// Total seconds from the first column's fall start to the last column's
        /// landing for a bucket of <paramref name="columns"/> columns. Zero for
        /// empty buckets and while <see cref="Instant"/>; 120 ms under Reduced.
        /// </summary>
        public static float StampAssemblySeconds(int columns)
        {
            if (Instant || columns <= 0) return 0f;
            if (Reduced) return ReducedFadeSeconds;
            return StampFallSeconds + StampColumnStagger(columns) * (columns - 1);
        }

        /// <summary>
        /// Column <paramref name="column"/>'s OutCubic reveal progress in [0,1] at
        /// <paramref name="age"/> seconds since the bucket's stamp: late columns
        /// are still at 0 while early ones are resolved. Instant 1; Reduced a
        /// plain 120 ms ramp.
        /// </summary>
        public static float StampColumnReveal(int column, int columns, float age)
        {
            if (Instant) return 1f;
            if (Reduced) return Mathf.Clamp01(age / ReducedFadeSeconds);
            var begin = StampColumnStagger(columns) * Mathf.Max(0, column);
            if (!(StampFallSeconds > 0f)) return age >= begin ? 1f : 0f;
            return OutCubic((age - begin) / StampFallSeconds);
        }

        /// <summary>
        /// The stamp column's drop at <paramref name="age"/>: <see cref="Stamp"/>'s
        /// vertical offset scaled by the part of the reveal still to go.
        /// Reduced/Instant 0.
        /// </summary>
        public static float StampColumnDrop(int column, int columns, float age)
        {
            if (Reduced || Instant) return 0f;
            return Stamp.Offset.y * (1f - StampColumnReveal(column, columns, age));
        }

        /// <summary>
        /// The stamp's scale: Stamp's start scale until every column has landed,
        /// then <see cref="ScaleAt"/> from that moment. Reduced/Instant rest at
        /// the end scale.
        /// </summary>
        public static float StampScale(int columns, float age)
        {
            if (Instant || Reduced) return Stamp.ScaleTo;
            var b = age - StampAssemblySeconds(columns);
            if (b <= 0f) return Stamp.ScaleFrom;
            return ScaleAt(Stamp, b);
        }

        // --- the value ticker ---

        /// <summary>
        /// Ticker duration: base seconds + |delta| / units per second, clamped
        /// to [min, max]. Instant 0, Reduced at most 120 ms; Reduced never
        /// lengthens a motion (same law as <see cref="Seconds"/>).
        /// </summary>
        public static float TickerSeconds(double delta)
        {
            if (Instant) return 0f;
            var d = delta < 0d ? -delta : delta;
            if (double.IsNaN(d) || double.IsInfinity(d)) d = 0d;
            var perUnit = TickerUnitsPerSecond > 0f
                ? 1f / TickerUnitsPerSecond
                : 0f;
            var s = Mathf.Clamp(
                TickerBaseSeconds + (float)d * perUnit,
                TickerMinSeconds, TickerMaxSeconds);
            return Reduced && s > ReducedFadeSeconds ? ReducedFadeSeconds : s;
        }

        /// <summary>Value units the ticker covers per second, and its base,
        /// minimum and maximum durations.</summary>
        public static float TickerUnitsPerSecond = 2500f;
        public static float TickerBaseSeconds = 0.4f;
        public static float TickerMinSeconds = 0.25f;
        public static float TickerMaxSeconds = 0.9f;

        /// <summary>
        /// The ticker's rate ceiling: at most this many ticks per second.
        /// </summary>
        public static int TickerMaxTicksPerSecond = 20;

        /// <summary>The ceiling as an interval in seconds (0 if the cap is mis-tuned).</summary>
        public static float TickerMinInterval =>
            TickerMaxTicksPerSecond > 0 ? 1f / TickerMaxTicksPerSecond : 0f;
    }
}
