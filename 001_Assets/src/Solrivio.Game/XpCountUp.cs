using System;

namespace Solrivio.Game
{
    /// <summary>
    /// The experience bar's count after a match: the bar fills and, when the player earned
    /// enough to pass a level, empties and fills again while the level number ticks up.
    ///
    /// <para>This type is the MOTION, and nothing else. It owns time, the delay, the tick
    /// sound and its throttle; it computes a <see cref="XpCountFrame"/> per age through
    /// <see cref="FrameAt"/>, which is the same path <see cref="Advance"/> takes, so what
    /// the player sees at any point of the count can be checked without a scene or a
    /// clock.</para>
    /// </summary>
    public sealed class XpCountUp
    {
        /// <summary>The bar's ink squares; 0.7 reads as 14 of them.</summary>
        public const int Blocks = 20;

        // ---- tuning ------------------------------------------------------

        /// <summary>Seconds the debrief waits before the count starts. Not motion itself; parked here with the timings.</summary>
        public static float DelaySeconds = 0.45f;

        /// <summary>The count's fixed head.</summary>
        public static float BaseSeconds = 0.6f;

        /// <summary>Game XP the bar crosses per second of travel.</summary>
        public static float UnitsPerSecond = 4000f;

        /// <summary>No award reads as a snap, whatever the pace.</summary>
        public static float MinSeconds = 0.8f;

        /// <summary>No award reads as a sleep either.</summary>
        public static float MaxSeconds = 2.2f;

        /// <summary>The most tick sounds the count may play per second.</summary>
        public static int MaxTicksPerSecond = 22;

        /// <summary>How often the painted numbers are allowed to change, per second of travel. <c>0</c> = every frame.</summary>
        public static float TextHz = 30f;

        /// <summary>Puts the signed-off timing back in force. Tests tune, then call this.</summary>
        public static void ResetTuning()
        {
            DelaySeconds = 0.45f;
            BaseSeconds = 0.6f;
            UnitsPerSecond = 4000f;
            MinSeconds = 0.8f;
            MaxSeconds = 2.2f;
            MaxTicksPerSecond = 22;
            TextHz = 30f;
        }

        // ---- arithmetic --------------------------------------------------

        /// <summary>
        /// How long a count of <paramref name="gained"/> game XP travels. Grows with the
        /// award, clamped both ways; zero for nothing to count, so nothing owns the clock.
        /// </summary>
        public static float DurationFor(int gained)
        {
            if (gained <= 0) return 0f;
            var perUnit = UnitsPerSecond > 0f ? 1f / UnitsPerSecond : 0f;
            var d = BaseSeconds + gained * perUnit;
            if (d < MinSeconds) d = MinSeconds;
            if (d > MaxSeconds) d = MaxSeconds;
            return d;
        }

        /// <summary>
        /// The ease-out that gives it its weight: quick at first, settling at the end.
        /// Delegates to <see cref="UiMotion.OutCubic"/>, the one shared curve.
        /// </summary>
        public static float Ease(float u) => UiMotion.OutCubic(u);

        /// <summary>
        /// How many of the bar's <see cref="Blocks"/> squares a 0..1 fill has inked. Floors,
        /// so the bar never shows more than the exact fraction — a blockful must be EARNED.
        /// <c>NaN</c> inks none; a fill at or past 1 inks all of them.
        /// </summary>
        public static int BlocksDone(float fill)
        {
            if (!(fill > 0f)) return 0;
            if (fill >= 1f) return Blocks;
            // The epsilon keeps an exact fraction from landing an ulp short of its block.
            var dones = (int)Math.Floor(fill * Blocks + 1e-4);
            return dones > Blocks ? Blocks : dones;
        }

        /// <summary>
        /// One frame of the count: the pure half the tests read, the painter reads, and
        /// <see cref="Advance"/> computes. The level and the bar come from the same XP, so
        /// they can never disagree.
        /// </summary>
        /// <param name="award">The point deltas and the before/after progress.</param>
        /// <param name="u">The count's 0..1 progress. NaN reads as the start.</param>
        /// <param name="seconds">The whole count's length; positive, as <see cref="DurationFor"/> returns it.</param>
        public static XpCountFrame FrameAt(XpAward award, float u, float seconds)
        {
            var gained = Math.Max(0, award.Gained);
            var f = new XpCountFrame();
            var before = award.Before;
            // NaN compares <c>false</c> both ways, so it is pinned to the start here rather
            // than relying on every caller upstream to have filtered it.
            if (float.IsNaN(u)) u = 0f;
            var done = u >= 1f || gained == 0;
            var easeNow = done ? 1f : Ease(u);
            var xpShown = done ? gained : (int)Math.Floor((double)gained * easeNow);

            // The painted numbers change at most TextHz times a second. The bar still moves
            // every frame: it is the thing the player is watching, and the squares could
            // not otherwise ink one at a time.
            int gainedShown;
            if (done)
            {
                gainedShown = gained;
            }
            else
            {
                var steps = seconds > 0f && TextHz > 0f ? seconds * TextHz : 0f;
                var quantised = steps >= 1f ? (float)Math.Floor(u * steps) / steps : u;
                gainedShown = (int)Math.Floor((double)gained * Ease(quantised));
            }

            f.Xp = award.XpBefore + xpShown;
            f.GainedShown = gainedShown;
            // A finished count has travelled exactly <c>gained</c> XP, so it lands on the
            // true level and fraction.
            var p = LevelCurve.Progress(f.Xp);
            f.Level = p.Level;
            // The level the painted numbers stand for, following the quantised text.
            f.TextLevel = LevelCurve.LevelFor(award.XpBefore + gainedShown);
            f.LevelsCrossed = p.Level - before.Level;
            f.Fill = p.Fraction;

            // Where the bar opens: on what the player already had — unless this count
            // carries her past a level, in which case it opens empty.
            f.Kept = f.LevelsCrossed > 0 ? 0f : Math.Min(before.Fraction, f.Fill);

            f.Progress = easeNow;
            f.Done = done;
            return f;
        }

        // ---- the live count ----------------------------------------------

        /// <summary>The award this drives.</summary>
        public XpAward Award { get; private set; }

        /// <summary>The current frame: the painter reads the player, bar and level from it.</summary>
        public XpCountFrame Frame { get; private set; }

        /// <summary>How long the count takes, once it begins.</summary>
        public float Seconds { get; private set; }

        /// <summary>Seconds the debrief waits before the count begins.</summary>
        public float Delay { get; private set; }

        /// <summary>Whether the count still owns the clock.</summary>
        public bool Running { get; private set; }

        /// <summary>Whether the bar is where the player is to leave it.</summary>
        public bool Done => _done;

        /// <summary>The age at which the count finishes — after the delay it waits through.</summary>
        public float EndsAt => Delay + Seconds;

        /// <summary>Tick sounds played across this run. Always <c>0</c> when the award had nothing to count: no award, no sound.</summary>
        public int Ticks { get; private set; }

        /// <summary>Level-up stings played across this run.</summary>
        public int Stings { get; private set; }

        /// <summary>Whether the player skipped the count to its end.</summary>
        public bool Skipped { get; private set; }

        /// <summary>Announced the instant the bar crosses a level — the debrief's level-up moment.</summary>
        public event Action<int> LevelCrossed;

        /// <summary>
        /// Start, against the count's own clock (the one this starts at is the one
        /// <see cref="Advance"/> is fed). <paramref name="instant"/> settles the bar at once
        /// and plays nothing. An award with nothing to count is settled too, whatever was
        /// asked: no reward, no sound, no clock.
        /// </summary>
        public void Begin(XpAward award, float delay, bool instant)
        {
            Award = award;
            Delay = float.IsNaN(delay) || delay < 0f ? 0f : delay;
            var gained = Math.Max(0, award.Gained);
            Seconds = instant ? 0f : DurationFor(gained);
            // What has already been announced, so a repeated Begin can never replay a number.
            _levelSounded = award.Before.Level;
            _blockMark = BlocksDone(award.Before.Fraction);
            _lastTick = float.NegativeInfinity;
            Ticks = 0;
            Stings = 0;
            Skipped = false;

            if (instant || gained == 0)
            {
                Frame = FrameAt(award, 1f, 0f);
                // A settled award has no count to witness a crossing: no sting is owed.
                _levelSounded = Frame.Level;
                Running = false;
                _done = true;
                return;
            }

            Frame = FrameAt(award, 0f, Seconds);
            Running = true;
            _done = false;
        }

        /// <summary>
        /// Move to <paramref name="age"/> seconds on the count's own clock: sets
        /// <see cref="Frame"/>, plays whatever sounds the progress has earned, and
        /// finishes when the progress reaches 1. Only this and <see cref="Skip"/> sound
        /// the debrief, so the clock stopping stops the sound.
        /// </summary>
        public XpCountFrame Advance(float age)
        {
            if (!Running) return Frame;

            if (float.IsNaN(age) || age < Delay) return Frame;

            var u = Seconds > 0f ? (age - Delay) / Seconds : 1f;
            var next = FrameAt(Award, u, Seconds);
            Sound(next, age);
            Frame = next;

            if (next.Done)
            {
                Running = false;
                _done = true;
            }

            return Frame;
        }

        /// <summary>
        /// The player's way down to the settled frame. The only other way to make a sound;
        /// <c>Skipped</c> says it ended the count.
        /// </summary>
        public void Skip()
        {
            if (!Running) return;
            var settled = FrameAt(Award, 1f, Seconds);
            var from = _levelSounded;
            Running = false;
            _done = true;
            Skipped = true;
            Frame = settled;

            // Only the crossings nobody heard: a level already announced is not replayed.
            if (settled.Level > from)
            {
                var promoted = false;
                for (var level = from + 1; level <= settled.Level; level++)
                {
                    if (LevelCurve.RankIndex(level) > LevelCurve.RankIndex(level - 1))
                        promoted = true;
                }
                _levelSounded = settled.Level;
                Stings++;
                // One sting per skip, however many levels it passed.
                UiFeedback.Emit(promoted ? UiCue.RankUp : UiCue.LevelUp, settled.Level / (float)LevelCurve.MaxLevel);
                LevelCrossed?.Invoke(settled.Level);
            }
            else UiFeedback.Emit(UiCue.TickerLand, 1f);
            _blockMark = (settled.Level - Award.Before.Level) * Blocks + BlocksDone(settled.Fill);
        }

        // ---- sound -------------------------------------------------------

        private bool _done = true;
        private float _lastTick = float.NegativeInfinity;
        private int _levelSounded;
        private int _blockMark;

        /// <summary>
        /// Announces every crossing this frame records, then the bar's new ink if it sounds
        /// its own block — and the throttle gates only the tick, so a crossing always plays.
        /// </summary>
        private void Sound(XpCountFrame f, float age)
        {
            var stung = false;
            while (_levelSounded < f.Level)
            {
                _levelSounded++;
                // A crossing that also changes rank gets the bigger cue.
                var promoted = LevelCurve.RankIndex(_levelSounded) > LevelCurve.RankIndex(_levelSounded - 1);
                Stings++;
                stung = true;
                // Pitch climbs with the level.
                UiFeedback.Emit(promoted ? UiCue.RankUp : UiCue.LevelUp, _levelSounded / (float)LevelCurve.MaxLevel);
                LevelCrossed?.Invoke(_levelSounded);
            }

            var mark = (f.Level - Award.Before.Level) * Blocks + BlocksDone(f.Fill);
            if (mark <= _blockMark) return;
            _blockMark = mark;
            if (stung) return; // the level cue owns this frame

            var gap = MaxTicksPerSecond > 0 ? 1f / MaxTicksPerSecond : 0f;
            if (age - _lastTick < gap) return;
            _lastTick = age;
            Ticks++;
            // The tick rides the bar: Progress is the count's eased 0..1, so each tick
            // lands at a fixed fraction of the whole fill regardless of how long the count took.
            UiFeedback.Emit(UiCue.XpTick, f.Progress);
        }
    }
}
