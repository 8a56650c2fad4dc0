using System;
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game {
    /// <summary>
    /// The medal tiles: where each awarded medal stands at a given moment, and how it
    /// gets there. A pure motion/lifetime object: Render painting the sampled tiles,
    /// OnTick feeding it the award, and the replay scrub driving the clock is the whole
    /// contract, and no clock enters it; every time is handed in, so a scrubbed replay
    /// and a rebuilt photo-mode canvas show the identical strip. Nothing is a module
    /// field; a second strip is a second instance.
    ///
    /// The rows are THIS state object only. Their base placement is the lane
    /// (<see cref="HudLanes.Lane.Medals"/>); their ENTRANCE is the snap-to-rest scale
    /// pop; their ARRANGEMENT is the eviction and the repack. A new medal does not slide
    /// in: it lands on the slot it is born into.
    ///
    /// A kill with several awards holds them as an explicit arrival SEQUENCE, one per
    /// <see cref="MedalStripTuning.StaggerSeconds"/>. Inside that sequence nothing is
    /// immediate: each award appears, displaces one tile to the left, and returns to
    /// rest.
    ///
    /// HUD MOTION CONVENTION, holds for every instance of this object: ease only
    /// DISPLACEMENT, OPACITY and the bounded OVERSHOOT (scale); snap COLOUR and stacking
    /// ORDER on the first frame an item is valid. The primitives are UiMotion, and the
    /// names at the call sites say so.
    ///
    /// ONE LIFETIME, ONE OWNER: the whole strip is stamped at the newest appearance, held
    /// MedalStripTuning.HoldSeconds, faded UiMotion.FadeSeconds, then removed.
    /// </summary>
    public sealed class MedalStrip {
        /// <summary>Up to this many medals stand at once; the oldest steps off for a 4th.</summary>
        public const int MaxVisible = 3;
        /// <summary>Visible plus leaving, plus arrivals still standing in line behind it.</summary>
        public const int Capacity = 16;
        /// <summary>Tile instances in the pool, shared by standing and leaving medals.</summary>
        public const int TileCount = 6;
        public const float TileSize = 44f;
        public const float TileGap = 6f;
        public const float Step = TileSize + TileGap;

        struct Entry {
            public MedalId Medal;
            public int Index;
            public float AppearAt;
            public bool Appeared;
            public bool Leaving;
            public float LeftAt;
            public float FromX;
            public float ToX;
            /// <summary>When this entry began (or restarted) settling toward ToX.</summary>
            public float MoveAt;
            // The held tile instance; -1 while pending or after its tile was taken over.
            public int Tile;
        }

        readonly Entry[] _e = new Entry[Capacity];
        int _count;
        float _lastScheduled = float.NegativeInfinity;
        float _lastAppeared = float.NegativeInfinity;
        readonly bool[] _tileBusy = new bool[TileCount];

        public int Count => _count;

        /// <summary>When the newest medal appeared, the last start of the stack lifetime.</summary>
        public float LastAppearedAt => _lastAppeared;

        public void Clear() {
            _count = 0;
            _lastScheduled = float.NegativeInfinity;
            _lastAppeared = float.NegativeInfinity;
            for (int i = 0; i < _tileBusy.Length; i++) _tileBusy[i] = false;
        }

        /// <summary>
        /// When an arrival whose kill is at <paramref name="killTime"/> may appear: the
        /// first after the settle delay, the rest one stagger apart. Immediate while
        /// the HUD is settled. Every arrival this strip accepts goes through here.
        /// </summary>
        public float Schedule(float killTime, int index) {
            if (HudAnim.Settled) return killTime;
            float stagger = Mathf.Max(0f, MedalStripTuning.StaggerSeconds);
            float at = killTime + MedalStripTuning.FirstDelaySeconds + Mathf.Max(0, index) * stagger;
            float after = _lastScheduled + stagger;
            return at > after ? at : after;
        }

        /// <summary>
        /// Queue every medal of one award, each at its own scheduled time; returns how
        /// many were accepted.
        /// </summary>
        public int Add(in MedalAward award, float now) {
            int added = 0;
            int count = award.Count;
            for (int i = 0; i < count; i++) {
                if (!award.Nth(i, out MedalId m)) break;
                if (Push(m, i, Schedule(now, i))) added++;
            }
            return added;
        }

        /// <summary>
        /// Queue one arrival; true once it is standing in line (it appears when its time
        /// comes). Arrivals are kept non-decreasing in appear time, so whatever the caller
        /// hands us the strip keeps its reveal order and the repack is a pure function.
        /// </summary>
        public bool Push(MedalId medal, int index, float appearAt) {
            if (_count >= Capacity) return false;
            if (appearAt < _lastScheduled) appearAt = _lastScheduled;
            _e[_count++] = new Entry {
                Medal = medal, Index = index, AppearAt = appearAt, Tile = -1
            };
            _lastScheduled = appearAt;
            return true;
        }

        /// <summary>
        /// The clock. Every appearance whose time has come lands first, at its own
        /// appear time; leavers whose step-off is over are then removed and free their
        /// tile. Returns how many appeared this call.
        /// </summary>
        public int Advance(float now, bool emit, bool hold) {
            int appeared = 0;
            for (int i = 0; i < _count; i++) {
                if (_e[i].Appeared) continue;
                if (_e[i].AppearAt > now) continue;
                Appear(i, _e[i].AppearAt, emit);
                appeared++;
            }
            float leave = LeaveDuration();
            for (int i = _count - 1; i >= 0; i--) {
                if (!_e[i].Leaving) continue;
                if (now - _e[i].LeftAt < leave) continue;
                RemoveAt(i);
            }
            if (!hold && Expired(now)) Clear();
            return appeared;
        }

        /// <summary>Medals standing now (at rest or arriving), not counting leavers.</summary>
        public int VisibleCount {
            get { int n = 0; for (int i = 0; i < _count; i++) if (_e[i].Appeared && !_e[i].Leaving) n++; return n; }
        }

        /// <summary>Arrivals still queued.</summary>
        public int PendingCount {
            get { int n = 0; for (int i = 0; i < _count; i++) if (!_e[i].Appeared) n++; return n; }
        }

        public bool VisibleMedal(int i, out MedalId medal) {
            medal = MedalId.Headshot;
            int n = 0;
            for (int k = 0; k < _count; k++) {
                if (!_e[k].Appeared || _e[k].Leaving) continue;
                if (n == i) { medal = _e[k].Medal; return true; }
                n++;
            }
            return false;
        }

        /// <summary>The time entry <paramref name="i"/> appears (NaN out of range).</summary>
        public float AppearAt(int i) => i >= 0 && i < _count ? _e[i].AppearAt : float.NaN;

        /// <summary>
        /// Where visible entry <paramref name="i"/> is at time <paramref name="now"/>,
        /// from which tile it holds and how it is arriving. Only the arrival has scale
        /// and opacity; settled entries are opaque at unit scale.
        /// </summary>
        public bool Sample(int i, float now, out MedalTileState s) {
            s = default;
            if (i < 0 || i >= _count || !_e[i].Appeared) return false;
            ref readonly Entry e = ref _e[i];
            s.Medal = e.Medal;
            s.Index = e.Index;
            s.Tile = e.Tile;
            s.Leaving = e.Leaving;
            float age = now - e.MoveAt;
            s.X = e.ToX + ShiftOffset(age, e.FromX - e.ToX);
            bool moving = s.X != e.ToX;
            if (e.Leaving) {
                s.Scale = 1f;
                s.Alpha = LeaveAlpha(now - e.LeftAt);
                s.AtRest = false;
                return true;
            }
            float birth = now - e.AppearAt;
            s.Scale = PopScale(birth);
            s.Alpha = AlphaIn(birth);
            s.AtRest = !moving && s.Scale == 1f && s.Alpha >= 1f;
            return true;
        }

        /// <summary>
        /// Group opacity: off while nothing has appeared, full for the hold after the
        /// newest appearance, then eased over the fade. Holding keeps it full.
        /// </summary>
        public float StripAlpha(float now, bool hold) {
            bool any = false;
            for (int i = 0; i < _count; i++) if (_e[i].Appeared) { any = true; break; }
            if (!any) return 0f;
            if (hold) return 1f;
            float hold01 = Mathf.Max(0f, MedalStripTuning.HoldSeconds);
            float since = now - (_lastAppeared + hold01);
            if (since <= 0f) return 1f;
            float fade = UiMotion.FadeSeconds(MedalStripTuning.FadeSeconds);
            // A zero fade ends the strip at once.
            if (!(fade > 0f)) return 0f;
            return Mathf.Clamp01(1f - since / fade);
        }

        public bool Expired(float now) {
            if (_count == 0) return false;
            for (int i = 0; i < _count; i++) if (!_e[i].Appeared) return false;
            return StripAlpha(now, false) <= 0f;
        }

        // ---- Pure motion math (static for focused tests) ----

        /// <summary>
        /// Scale of an arrival <paramref name="age"/> seconds after it appeared: a short
        /// snap-to-rest pop around the live position. 1 once settled.
        /// </summary>
        public static float PopScale(float age) {
            // A settled reveal owes no scale transform (one motion system).
            if (HudAnim.Settled || UiMotion.Reduced) return 1f;
            float dur = MedalStripTuning.PopSeconds;
            if (!(dur > 0f)) return 1f;
            if (age >= dur) return 1f;
            if (age <= 0f) return 0f;
            return UiMotion.OutBack(age / dur, MedalStripTuning.PopBackS);
        }

        /// <summary>Opacity of an arrival <paramref name="age"/> seconds in: a short linear ramp.</summary>
        public static float AlphaIn(float age) {
            if (HudAnim.Settled) return 1f;
            // Reduced motion keeps one brief non-zero ramp.
            float dur = UiMotion.Reduced ? 0.12f : MedalStripTuning.AlphaInSeconds;
            if (!(dur > 0f)) return age >= 0f ? 1f : 0f;
            return Mathf.Clamp01(age / dur);
        }

        /// <summary>
        /// X displacement of a tile <paramref name="age"/> seconds after a move began,
        /// toward 0, eased out cubic so it decelerates into rest. Settled tiles do not move.
        /// </summary>
        public static float ShiftOffset(float age, float from) {
            if (from == 0f || HudAnim.Settled || UiMotion.Reduced) return 0f;
            float dur = MedalStripTuning.ShiftSeconds;
            if (!(dur > 0f)) return 0f;
            if (age >= dur) return 0f;
            if (age <= 0f) return from;
            return from * (1f - UiMotion.OutCubic(age / dur));
        }

        /// <summary>Opacity left at <paramref name="age"/> seconds into a step-off; 0 at the end.</summary>
        public static float LeaveAlpha(float age) {
            float dur = LeaveDuration();
            if (!(dur > 0f)) return 0f;
            return Mathf.Clamp01(1f - age / dur);
        }

        /// <summary>
        /// Step-off time. Reduced motion keeps one brief fade; a SETTLED reveal owes no
        /// overlap at all: the leaver leaves the tile in the very frame its successor is
        /// placed. The check is first so it wins even where the platform also reports
        /// reduced motion.
        /// </summary>
        static float LeaveDuration() {
            if (HudAnim.Settled) return 0f;
            float seconds = Mathf.Max(0f, MedalStripTuning.LeaveSeconds);
            return UiMotion.Reduced && seconds > 0.12f ? 0.12f : seconds;
        }

        /// <summary>The X of tile <paramref name="slot"/> when <paramref name="count"/> are
        /// packed: the newest always rests at <see cref="Step"/>, each older one a Step
        /// further left.</summary>
        public static float TileCentreX(int slot, int count) {
            if (count <= 0) return 0f;
            return Step - (count - 1 - slot) * Step;
        }

        // ---- Arrival ----

        void Appear(int i, float t, bool emit) {
            if (VisibleCount >= MaxVisible) {
                // Four coming: only the oldest medal steps off, to the left. An oldest
                // still settling in keeps the X it is on; only its target moves.
                for (int k = 0; k < _count; k++) {
                    if (!_e[k].Appeared || _e[k].Leaving) continue;
                    float x = CurrentX(k, t);
                    _e[k].Leaving = true;
                    _e[k].LeftAt = t;
                    _e[k].FromX = x;
                    _e[k].ToX = UiMotion.Reduced || HudAnim.Settled
                        ? x : x - Step;
                    _e[k].MoveAt = t;
                    break;
                }
            }
            _e[i].Appeared = true;
            _e[i].Tile = TakeTile();
            _lastAppeared = t;
            int count = VisibleCount;
            int slot = 0;
            for (int k = 0; k < _count; k++) {
                if (!_e[k].Appeared || _e[k].Leaving) continue;
                float target = TileCentreX(slot++, count);
                // The arrival takes the slot its neighbours close up to; they slide into
                // theirs. Continuity of motion: a tile settling toward a slot that just
                // moved re-aims from where it is, never from where it was aimed.
                float fromX = k == i ? target : CurrentX(k, t);
                _e[k].FromX = fromX;
                _e[k].ToX = target;
                _e[k].MoveAt = t;
            }
            if (emit) {
                // The rare placement is one sound no matter which medal, and only an
                // arriving one makes it; a snap-restored or scrub-applied board plays
                // nothing (emit is false off the tick path).
                if (MedalRules.IsRare(_e[i].Medal)) UiFeedback.Emit(UiCue.MedalRare, 0f);
                else UiFeedback.Emit(UiCue.Medal, _e[i].Index);
            }
        }

        float CurrentX(int k, float now) => _e[k].ToX + ShiftOffset(now - _e[k].MoveAt, _e[k].FromX - _e[k].ToX);

        int TakeTile() {
            for (int i = 0; i < _tileBusy.Length; i++) {
                if (_tileBusy[i]) continue;
                _tileBusy[i] = true;
                return i;
            }
            // Every tile held: take one over from a leaver rather than render nothing.
            for (int i = 0; i < _count; i++)
                if (_e[i].Leaving && _e[i].Tile >= 0) { int t = _e[i].Tile; _e[i].Tile = -1; return t; }
            return -1;
        }

        void RemoveAt(int i) {
            int tile = _e[i].Tile;
            if (tile >= 0 && tile < _tileBusy.Length) _tileBusy[tile] = false;
            for (int k = i; k < _count - 1; k++) _e[k] = _e[k + 1];
            _count--;
        }
    }
}
