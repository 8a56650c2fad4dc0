/*
 * Per-frame HUD maths for the health bar, regeneration, ammo strip, placement labels, streak
 * pulse, match clock and numeral kick. BlockBar splits health into equal blocks. ChipBar keeps the
 * chunk just lost visible, then lets its blocks fall away top-first on a stagger. RegenWatch
 * infers regeneration from successive health samples. ChipBar and RegenWatch are mutable structs
 * fed by Observe, so they must be updated in place: a copy keeps its own state. Label tables are
 * built once on first use.
 */
using System.Collections.Generic;
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    public static class HudCoreMotion
    {
        public enum ClockState : byte
        {
            Normal = 0,
            LastMinute = 1,
            LastTen = 2,
        }

        public static class BlockBar
        {
            /// <summary>
            /// Returns 0 when max is non-positive or NaN or blocks is not positive; callers treat a
            /// zero size as nothing to fill.
            /// </summary>
            public static float PerBlock(float max, int blocks)
            {
                if (!(max > 0f) || blocks <= 0) return 0f;
                return max / blocks;
            }

            public static float Fill(float health, float max, int i)
            {
                return Fill(health, max, HudCoreTuning.HealthBlocks, i);
            }

            /// <summary>
            /// Gives the filled fraction of block i. With max 100 and 4 blocks (25 each), health 60
            /// fills blocks 0 and 1, block 2 to (60-50)/25 = 0.4, and block 3 not at all.
            /// </summary>
            public static float Fill(float health, float max, int blocks, int i)
            {
                if (i < 0 || i >= blocks) return 0f;
                float per = PerBlock(max, blocks);
                if (!(per > 0f) || !(health > 0f)) return 0f;
                float f = (health - i * per) / per;
                if (f <= 0f) return 0f;
                return f >= 1f ? 1f : f;
            }

            /// <summary>
            /// A partial block is held between 1 and blockPx-1 pixels, so it never looks empty or
            /// full. With f = 0.01 and 20 px, the rounded 0 is raised to 1.
            /// </summary>
            public static int FillPixels(float health, float max, int blocks, int i, int blockPx)
            {
                if (blockPx <= 0) return 0;
                float f = Fill(health, max, blocks, i);
                if (f <= 0f) return 0;
                if (f >= 1f) return blockPx;
                int px = Mathf.RoundToInt(f * blockPx);
                if (px < 1) px = 1;
                if (px > blockPx - 1) px = blockPx - 1;
                return px;
            }

            public static int FullBlocks(float health, float max, int blocks)
            {
                int n = 0;
                for (int i = 0; i < blocks; i++)
                    if (Fill(health, max, blocks, i) >= 1f) n++;
                return n;
            }

            /// <summary>
            /// Gives the highest block holding any health, or -1 for none. With 25 per block,
            /// health 60 gives ceil(2.4)-1 = 2, while exactly 50 gives 1. Health above max clamps
            /// to the last block.
            /// </summary>
            public static int TopBlock(float health, float max, int blocks)
            {
                float per = PerBlock(max, blocks);
                if (!(per > 0f) || !(health > 0f)) return -1;
                int top = Mathf.CeilToInt(health / per) - 1;
                if (top < 0) top = 0;
                return top < blocks ? top : blocks - 1;
            }
        }

        /// <summary>
        /// From and To bound the health just lost, and Start is when the latest hit happened.
        /// </summary>
        public struct ChipBar
        {
            public float From;
            public float To;
            public float Start;
            public bool Showing;

            private float _last;
            private bool _seen;

            /// <summary>
            /// VisibleTop returns this when no chip is on screen.
            /// </summary>
            public const float NothingVisible = -1f;

            /// <summary>
            /// Primes the bar with to as the last seen health; a chip shows only if health actually
            /// fell.
            /// </summary>
            public static ChipBar Staged(float from, float to, float hitTime)
            {
                var b = new ChipBar();
                b._last = to;
                b._seen = true;
                if (to < from)
                {
                    b.From = from;
                    b.To = to;
                    b.Start = hitTime;
                    b.Showing = true;
                }
                return b;
            }

            public void Clear()
            {
                From = 0f;
                To = 0f;
                Start = 0f;
                Showing = false;
                _seen = false;
                _last = 0f;
            }

            /// <summary>
            /// The first sample after a reset only primes. Death clears the bar, and a drop starts
            /// or extends a chip through Hit. A rise while showing ends the chip once health is
            /// back to From; otherwise it lifts To so the chip does not overlap refilled health.
            /// </summary>
            public void Observe(float health, bool alive, float now, float max, int blocks)
            {
                if (!alive)
                {
                    Clear();
                    return;
                }

                if (!_seen)
                {
                    _seen = true;
                    _last = health;
                    return;
                }

                if (health < _last)
                {
                    Hit(_last, health, now, max, blocks);
                }
                else if (health > _last && Showing)
                {
                    if (health >= From)
                    {
                        Showing = false;
                    }
                    else if (health > To)
                    {
                        To = health;
                    }
                }

                _last = health;
            }

            /// <summary>
            /// From takes the higher of the chip still on screen and the pre-hit health, so quick
            /// hits merge. A chip 80→60 still showing, then a hit 60→40, becomes 80→40 with Start
            /// reset.
            /// </summary>
            public void Hit(float before, float after, float now, float max, int blocks)
            {
                if (!(after < before)) return;
                float shown = VisibleTop(now, max, blocks);
                From = shown > before ? shown : before;
                To = after;
                Start = now;
                Showing = true;
            }

            /// <summary>
            /// During the hold the whole chip shows up to From. After that, it walks down from the
            /// top block, skipping empty blocks and blocks whose own age has passed hold plus fall,
            /// and returns the top edge of the first block still animating, capped at From.
            /// </summary>
            public float VisibleTop(float now, float max, int blocks)
            {
                if (!Showing) return NothingVisible;
                if (Holding(now)) return From;

                float per = BlockBar.PerBlock(max, blocks);
                if (!(per > 0f)) return NothingVisible;

                float gone = UiMotion.HoldSeconds(UiMotion.Chip)
                    + UiMotion.Seconds(UiMotion.Chip);

                for (int i = BlockBar.TopBlock(From, max, blocks); i >= 0; i--)
                {
                    if (Fill(max, blocks, i) <= 0f) continue;
                    if (BlockAge(i, now, max, blocks) >= gone) continue;
                    float top = (i + 1) * per;
                    return top < From ? top : From;
                }

                return NothingVisible;
            }

            /// <summary>
            /// Chip per block is From's fill minus To's fill. With 25 per block, From 80 and To 40,
            /// block 1 gets 1-0.6 = 0.4, block 2 gets 1 and block 3 gets 0.2.
            /// </summary>
            public float Fill(float max, int blocks, int i)
            {
                if (!Showing) return 0f;
                float f = BlockBar.Fill(From, max, blocks, i)
                    - BlockBar.Fill(To, max, blocks, i);
                return f > 0f ? f : 0f;
            }

            public int LostBlocks(float max, int blocks)
            {
                if (!Showing) return 0;
                int top = BlockBar.TopBlock(From, max, blocks);
                if (top < 0) return 0;
                int n = 0;
                for (int i = 0; i <= top; i++)
                    if (Fill(max, blocks, i) > 0f) n++;
                return n;
            }

            /// <summary>
            /// Counts down from From's top block, so the highest chip block starts first; indices
            /// above it get 0.
            /// </summary>
            public int StaggerIndex(int i, float max, int blocks)
            {
                int step = BlockBar.TopBlock(From, max, blocks) - i;
                return step < 0 ? 0 : step;
            }

            /// <summary>
            /// Time since this block's own staggered start, which is negative before it begins.
            /// </summary>
            public float BlockAge(int i, float now, float max, int blocks)
            {
                return now - Start
                    - UiMotion.StaggerDelay(UiMotion.Chip,
                        StaggerIndex(i, max, blocks));
            }

            public float BlockAlpha(int i, float now, float max, int blocks)
            {
                if (Fill(max, blocks, i) <= 0f) return 0f;
                return UiMotion.AlphaAt(UiMotion.Chip,
                    BlockAge(i, now, max, blocks));
            }

            public float BlockDrop(int i, float now, float max, int blocks)
            {
                return UiMotion.OffsetAt(UiMotion.Chip,
                    BlockAge(i, now, max, blocks)).y;
            }

            public bool Holding(float now)
            {
                return Showing && now - Start < UiMotion.HoldSeconds(UiMotion.Chip);
            }

            /// <summary>
            /// The chip blocks run contiguously down from the top block, so lost-1 is the stagger
            /// index of the lowest one. The chip is done after that block's delay plus hold and
            /// fall.
            /// </summary>
            public bool Done(float now, float max, int blocks)
            {
                if (!Showing) return true;
                int lost = LostBlocks(max, blocks);
                if (lost <= 0) return true;
                float span = UiMotion.StaggerDelay(UiMotion.Chip, lost - 1)
                    + UiMotion.HoldSeconds(UiMotion.Chip)
                    + UiMotion.Seconds(UiMotion.Chip);
                return now - Start >= span;
            }
        }

        /// <summary>
        /// Health per second that would refill 0 to max in regenTime, with regenTime floored at
        /// 0.01 to avoid dividing by zero; 100 over 5 s gives 20.
        /// </summary>
        public static float RegenRate(float maxHealth, float regenTime)
        {
            return maxHealth / Mathf.Max(regenTime, 0.01f);
        }

        /// <summary>
        /// Returns 0 when already at or above the target and infinity when rate is not positive; a
        /// gap of 40 at 20/s gives 2 s.
        /// </summary>
        public static float SecondsTo(float health, float target, float rate)
        {
            if (!(target > health)) return 0f;
            if (!(rate > 0f)) return float.PositiveInfinity;
            return (target - health) / rate;
        }

        public struct RegenWatch
        {
            /// <summary>
            /// Sentinel meaning no drop has been recorded.
            /// </summary>
            public const float NoDrop = -1000000f;

            private float _last;
            private bool _seen;
            private int _rises;
            private float _lastRiseTime;
            private float _lastDropTime;
            private bool _regenerating;

            public bool Regenerating => _regenerating;
            public int Rises => _rises;

            public float LastDropTime
            {
                get => _seen ? _lastDropTime : NoDrop;
            }

            public void Reset()
            {
                _last = 0f;
                _seen = false;
                _rises = 0;
                _lastRiseTime = 0f;
                _lastDropTime = NoDrop;
                _regenerating = false;
            }

            /// <summary>
            /// Changes within 0.0001 count as flat. A drop clears the rise count and stamps the
            /// drop time. A rise of at least RegenRespawnJump times max is not counted and clears
            /// the drop time. Smaller rises are counted, with the count restarting after a gap
            /// longer than RegenFlatGraceSeconds, and regeneration is reported once
            /// RegenRisingSteps (at least 1) is reached. A flat sample at full health or past the
            /// grace period stops it.
            /// </summary>
            public bool Observe(float health, bool alive, float max, float now)
            {
                if (!alive || float.IsNaN(health))
                {
                    Reset();
                    return false;
                }

                if (!_seen)
                {
                    _seen = true;
                    _last = health;
                    _rises = 0;
                    _regenerating = false;
                    _lastDropTime = NoDrop;
                    return false;
                }

                float next = health - _last;
                if (next < -0.0001f)
                {
                    _rises = 0;
                    _regenerating = false;
                    _lastDropTime = now;
                }
                else if (next > 0.0001f)
                {
                    float jump = max > 0f
                        ? HudCoreTuning.RegenRespawnJump * max
                        : float.PositiveInfinity;
                    if (next >= jump)
                    {
                        _rises = 0;
                        _regenerating = false;
                        _lastDropTime = NoDrop;
                    }
                    else
                    {
                        if (_rises > 0 && now - _lastRiseTime
                            > HudCoreTuning.RegenFlatGraceSeconds)
                        {
                            _rises = 0;
                        }
                        _rises++;
                        _lastRiseTime = now;
                        _regenerating = _rises >= Mathf.Max(1, HudCoreTuning.RegenRisingSteps);
                    }
                }
                else if ((max > 0f && health >= max - 0.0001f)
                    || (_rises > 0 && now - _lastRiseTime
                        > HudCoreTuning.RegenFlatGraceSeconds))
                {
                    _rises = 0;
                    _regenerating = false;
                }

                _last = health;
                return _regenerating;
            }

            /// <summary>
            /// Progress through the regen delay since the last drop. It is 1 with no drop recorded
            /// or a non-positive delay; a drop at 10 s with a 4 s delay gives 0.25 at 11 s.
            /// </summary>
            public float DelayFraction(float now, float regenDelay)
            {
                float t = LastDropTime;
                if (t <= NoDrop || !(regenDelay > 0f)) return 1f;
                float f = (now - t) / regenDelay;
                if (!(f > 0f)) return 0f;
                return f >= 1f ? 1f : f;
            }
        }

        /// <summary>
        /// Count pips cover the magazine and CapacityCount adds a chambered round; each pip can
        /// stand for RoundsPerPip rounds.
        /// </summary>
        public struct MagStripLayout
        {
            public int MagSize;
            public int Capacity;
            public int Count;
            public int CapacityCount;
            public int RoundsPerPip;
            public bool Shells;
            public float PipWidth;
            public float PipHeight;
            public float Gap;

            public float Pitch => PipWidth + Gap;
            public float Width => WidthOf(Count);
            public float CapacityWidth => WidthOf(CapacityCount);

            public float WidthOf(int pips)
            {
                return pips > 0 ? pips * PipWidth + (pips - 1) * Gap : 0f;
            }

            public float PipX(int i) { return i * Pitch; }

            /// <summary>
            /// Shows at least the magazine's pips and grows only while rounds exceed it, up to
            /// Capacity.
            /// </summary>
            public int CountFor(int rounds)
            {
                int r = rounds > MagSize ? rounds : MagSize;
                if (r > Capacity) r = Capacity;
                return PipsFor(r);
            }

            public int Lit(int rounds)
            {
                if (rounds <= 0) return 0;
                if (rounds > Capacity) rounds = Capacity;
                return PipsFor(rounds);
            }

            /// <summary>
            /// Ceiling division: 31 rounds at 2 per pip gives 16 pips.
            /// </summary>
            private int PipsFor(int rounds)
            {
                int per = RoundsPerPip > 0 ? RoundsPerPip : 1;
                return (rounds + per - 1) / per;
            }
        }

        public static class MagStrip
        {
            /// <summary>
            /// The fixed strip width less the inset on both sides.
            /// </summary>
            public static float MaxWidth
            {
                get { return 318f - 2f * HudCoreTuning.MagStripInset; }
            }

            public static MagStripLayout Layout(int magSize)
            {
                return Layout(magSize, magSize);
            }

            /// <summary>
            /// Small magazines use shell-width pips. RoundsPerPip then grows until the capacity's
            /// pips fit MaxWidth; if 50 pips fit, a 120-round capacity steps 1→2→3 (40 pips). The
            /// loop stops at one pip per full capacity, so at least one pip remains.
            /// </summary>
            public static MagStripLayout Layout(int magSize, int capacity)
            {
                var l = new MagStripLayout();
                if (magSize < 0) magSize = 0;
                if (capacity < magSize) capacity = magSize;
                l.MagSize = magSize;
                l.Capacity = capacity;
                l.Shells = magSize > 0 && magSize <= HudCoreTuning.ShellMaxMag;
                l.PipWidth = l.Shells ? HudCoreTuning.ShellPipWidth : HudCoreTuning.PipWidth;
                l.PipHeight = HudCoreTuning.PipHeight;
                l.Gap = HudCoreTuning.PipGap;
                l.RoundsPerPip = 1;
                if (magSize <= 0)
                {
                    l.Count = 0;
                    l.CapacityCount = 0;
                    return l;
                }

                float max = MaxWidth;
                while (l.RoundsPerPip < capacity
                    && l.WidthOf((capacity + l.RoundsPerPip - 1) / l.RoundsPerPip) > max)
                {
                    l.RoundsPerPip++;
                }

                l.Count = (magSize + l.RoundsPerPip - 1) / l.RoundsPerPip;
                l.CapacityCount = (capacity + l.RoundsPerPip - 1) / l.RoundsPerPip;
                return l;
            }

            /// <summary>
            /// One extra round for a weapon that chambers a round; 0 for a null weapon or one
            /// without a magazine.
            /// </summary>
            public static int Capacity(WeaponDef def)
            {
                return def == null || def.MagSize <= 0
                    ? 0
                    : def.MagSize + (def.ChambersRound ? 1 : 0);
            }

            /// <summary>
            /// Null or melee weapons get the empty layout.
            /// </summary>
            public static MagStripLayout For(WeaponDef def)
            {
                if (def == null || def.Mode == FireMode.Melee) return Layout(0);
                return Layout(def.MagSize, Capacity(def));
            }
        }

        public struct Place
        {
            public int Rank;
            public bool Tied;

            public Place(int rank, bool tied)
            {
                Rank = rank;
                Tied = tied;
            }

            public string Label => PlacementLabel(Rank, Tied);
            public string Caption => PlacementCaption(Rank, Tied);

            public override string ToString() => Label;
        }

        public const int PlacementLabelCap = 40;
        public const string TiedCaptionPrefix = "TIED ";

        private static string[] _places;
        private static string[] _tiedPlaces;

        /// <summary>
        /// Rank is one plus the number of strictly higher scores, and any equal score marks a tie.
        /// Others {30, 20, 20} against 20 gives rank 2, tied, shown as "T-2ND".
        /// </summary>
        public static Place Placement(int mine, int countAbove, int countEqual)
        {
            if (countAbove < 0) countAbove = 0;
            return new Place(1 + countAbove, countEqual > 0);
        }

        public static Place Placement(int mine, IReadOnlyList<int> others)
        {
            int above = 0;
            int equal = 0;
            if (others != null)
            {
                for (int i = 0; i < others.Count; i++)
                {
                    if (others[i] > mine) above++;
                    else if (others[i] == mine) equal++;
                }
            }
            return Placement(mine, above, equal);
        }

        /// <summary>
        /// Both tables are built once for indices up to the cap. _tiedPlaces is stored before
        /// _places because a non-null _places signals that both exist. Ranks clamp to 1..40, so any
        /// rank past 40 reads "40TH".
        /// </summary>
        public static string PlacementLabel(int rank, bool tied)
        {
            if (_places == null)
            {
                var plain = new string[PlacementLabelCap + 1];
                var sharedTied = new string[PlacementLabelCap + 1];
                for (int i = 0; i <= PlacementLabelCap; i++)
                {
                    plain[i] = Ordinal(i);
                    sharedTied[i] = "T-" + plain[i];
                }
                _tiedPlaces = sharedTied;
                _places = plain;
            }

            if (rank < 1) rank = 1;
            if (rank > PlacementLabelCap) rank = PlacementLabelCap;
            return tied ? _tiedPlaces[rank] : _places[rank];
        }

        public static class StreakPulse
        {
            public static float PingHz
            {
                get
                {
                    float seconds = HudCoreTuning.StreakPingSeconds;
                    return UiMotion.ClampHz(seconds > 0f ? 1f / seconds : 0f);
                }
            }

            public static float BreatheHz
            {
                get
                {
                    float seconds = HudCoreTuning.StreakBreatheSeconds;
                    return UiMotion.ClampHz(seconds > 0f ? 1f / seconds : 0f);
                }
            }

            /// <summary>
            /// Rounds the window up to whole ping cycles so breathing starts on a cycle boundary.
            /// The 1e-4 keeps an exact multiple from gaining an extra cycle: at 4 Hz, a raw 1.1 s
            /// becomes 5 × 0.25 = 1.25 s.
            /// </summary>
            public static float PingWindowSeconds
            {
                get
                {
                    float hz = PingHz;
                    if (!(hz > 0f)) return 0f;
                    float cycle = 1f / hz;
                    float raw = HudCoreTuning.StreakPingWindowSeconds;
                    if (!(raw > 0f)) return 0f;
                    return Mathf.Ceil(raw / cycle - 1e-4f) * cycle;
                }
            }

            public static bool Pinging(float readyAge)
            {
                return readyAge >= 0f && readyAge < PingWindowSeconds;
            }

            public static float Hz(float readyAge)
            {
                return Pinging(readyAge) ? PingHz : BreatheHz;
            }

            /// <summary>
            /// Zero until ready. It pulses at PingHz inside the window, then restarts the breathing
            /// phase from the window's end so the two join without a jump.
            /// </summary>
            public static float Level(float readyAge)
            {
                if (!(readyAge > 0f)) return 0f;
                if (Pinging(readyAge))
                    return UiMotion.Pulse(readyAge, PingHz, 0f, 1f);
                return UiMotion.Pulse(readyAge - PingWindowSeconds, BreatheHz, 0f, 1f);
            }

            public static float LevelLive(float readyAge)
            {
                return UiMotion.Still ? 0f : Level(readyAge);
            }

            /// <summary>
            /// Scales from 1 toward the current peak by the live level, so it stays at 1 when
            /// UiMotion.Still is set.
            /// </summary>
            public static float Scale(float readyAge)
            {
                float peak = Pinging(readyAge)
                    ? HudCoreTuning.StreakPingPeak
                    : HudCoreTuning.StreakBreathePeak;
                return 1f + (peak - 1f) * LevelLive(readyAge);
            }
        }

        /// <summary>
        /// Tied captions are built lazily from the plain labels with the prefix; index 0 borrows
        /// rank 1's label.
        /// </summary>
        public static string PlacementCaption(int rank, bool tied)
        {
            if (!tied) return PlacementLabel(rank, false);
            if (_tiedCaptions == null)
            {
                var c = new string[PlacementLabelCap + 1];
                for (int i = 0; i <= PlacementLabelCap; i++)
                    c[i] = TiedCaptionPrefix + PlacementLabel(i < 1 ? 1 : i, false);
                _tiedCaptions = c;
            }
            if (rank < 1) rank = 1;
            if (rank > PlacementLabelCap) rank = PlacementLabelCap;
            return _tiedCaptions[rank];
        }

        private static string[] _tiedCaptions;

        /// <summary>
        /// 11 to 13 in the last two digits take TH (111TH, 112TH); otherwise the last digit
        /// decides, as in 21ST, 22ND and 103RD. Digits are formatted with the invariant culture.
        /// </summary>
        public static string Ordinal(int n)
        {
            int v = n % 100;
            string suffix;
            if (v >= 11 && v <= 13) suffix = "TH";
            else
            {
                switch (n % 10)
                {
                    case 1: suffix = "ST"; break;
                    case 2: suffix = "ND"; break;
                    case 3: suffix = "RD"; break;
                    default: suffix = "TH"; break;
                }
            }
            return n.ToString(System.Globalization.CultureInfo.InvariantCulture) + suffix;
        }

        /// <summary>
        /// Rounds up so 1 still shows until time fully runs out: 9.2 shows 10, and zero, negative
        /// or NaN shows 0.
        /// </summary>
        public static int ClockShown(float remaining)
        {
            return !(remaining > 0f) ? 0 : Mathf.CeilToInt(remaining);
        }

        /// <summary>
        /// Range mode and NaN stay Normal. Both thresholds are strict, so exactly the last-ten
        /// value is still LastMinute.
        /// </summary>
        public static ClockState Clock(float remaining, bool isRange = false)
        {
            if (isRange || float.IsNaN(remaining)) return ClockState.Normal;
            if (remaining < HudCoreTuning.ClockLastTenSeconds) return ClockState.LastTen;
            if (remaining < HudCoreTuning.ClockLastMinuteSeconds) return ClockState.LastMinute;
            return ClockState.Normal;
        }

        /// <summary>
        /// Ticks only when the shown second drops into 1..floor(ClockLastTenSeconds). A negative
        /// previous value means no earlier sample, and reaching 0 or counting up never ticks.
        /// </summary>
        public static bool ClockTicks(int previousShown, int shown, bool isRange = false)
        {
            if (isRange || previousShown < 0) return false;
            if (shown >= previousShown) return false;
            return shown >= 1
                && shown <= Mathf.FloorToInt(HudCoreTuning.ClockLastTenSeconds);
        }

        /// <summary>
        /// Seconds between shots: 600 rpm gives 0.1 s, and a missing weapon or a non-positive rate
        /// gives 0.
        /// </summary>
        public static float FireInterval(WeaponDef def)
        {
            return def == null || !(def.Rpm > 0f) ? 0f : 60f / def.Rpm;
        }

        /// <summary>
        /// Starts at the kick scale and moves to 1 as the recipe's progress runs 0→1; the unclamped
        /// lerp carries any overshoot. Negative or NaN age gives 1.
        /// </summary>
        public static float NumeralKickScale(float fireInterval, float age)
        {
            float kick = UiMotion.NumeralKick(fireInterval);
            if (!(age >= 0f)) return 1f;
            float phase = UiMotion.Progress(UiMotion.NumeralKickRecipe, age);
            return Mathf.LerpUnclamped(kick, 1f, phase);
        }
    }
}
