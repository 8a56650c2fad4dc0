using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The tile row's motion state, pumped from the readout like the other HUD models. The row
    /// shows while the body lives; each half (streaks, equipment) wakes to full on a change of
    /// what it shows and, IdleSeconds after the last change, settles to SettledAlpha (on touch
    /// the row never settles: it sits under the thumb). A spawn wakes both. The equipment
    /// keycaps name their keys through the first KeycapLifeSeconds of a life; a streak's
    /// keycap shows while it is ready. The Ready tag announces a streak for ReadyTagSeconds
    /// after it readies.
    /// </summary>
    public sealed class TileRowModel
    {
        public const int Tiles = 5;

        public StreakTrayModel Streaks { get; } = new StreakTrayModel();

        public float Visibility { get; private set; }

        bool _seen;
        int _bodyId = int.MinValue;
        bool _alive;
        bool _touch;
        float _lastNow;
        float _lifeStart = float.NegativeInfinity;
        int _frags = int.MinValue, _flashes = int.MinValue;
        bool _cooking;
        int _toastSerial;
        float _equipChanged = float.NegativeInfinity;
        float _equipFrom = 1f;
        float _streakChanged = float.NegativeInfinity;
        float _streakFrom = 1f;

        public TileRowModel() => Reset();

        public void Reset()
        {
            Streaks.Reset();
            Visibility = 0f;
            _seen = false;
            _bodyId = int.MinValue;
            _alive = false;
            _lastNow = 0f;
            _lifeStart = float.NegativeInfinity;
            _frags = _flashes = int.MinValue;
            _cooking = false;
            _toastSerial = 0;
            _equipChanged = _streakChanged = float.NegativeInfinity;
            _equipFrom = _streakFrom = 1f;
        }

        /// <summary>Fold one readout in. A first readout, a new body or a spawn wakes the row.</summary>
        public void Observe(in HudReadout r, bool touch, bool toastShowing, int toastSerial)
        {
            _touch = touch;
            float now = r.Now;
            if (!r.Valid) { Reset(); return; }
            bool wanted = AmmoBlockModel.Wanted(in r);
            if (!_seen || r.BodyId != _bodyId)
            {
                Reset();
                _seen = true;
                _bodyId = r.BodyId;
                _lastNow = now;
                Visibility = wanted ? 1f : 0f;
                Streaks.Baseline(in r);
                TakeEquipment(in r);
                _toastSerial = toastSerial;
                _alive = r.Alive;
                if (r.Alive) Spawn(now);
                return;
            }

            float dt = now - _lastNow;
            if (!(dt > 0f)) dt = 0f;
            if (dt > 0.1f) dt = 0.1f;
            _lastNow = now;
            float fade = UiMotion.FadeSeconds(AmmoBlockTuning.DeathFadeSeconds);
            Visibility = fade > 0f ? Mathf.MoveTowards(Visibility, wanted ? 1f : 0f, dt / fade) : (wanted ? 1f : 0f);

            if (r.Alive && !_alive) Spawn(now);
            _alive = r.Alive;

            if (TakeEquipment(in r)) WakeEquipment(now);
            bool streaks = Streaks.Observe(in r);
            if (toastSerial != _toastSerial)
            {
                _toastSerial = toastSerial;
                if (toastShowing) streaks = true;
            }
            if (streaks) WakeStreaks(now);
        }

        /// <summary>Show a readout as if it had settled tSeconds ago: awake, the streaks staged.</summary>
        public void Stage(in HudReadout r, float tSeconds, bool touch)
        {
            Reset();
            _touch = touch;
            if (!r.Valid) return;
            float at = r.Now - Mathf.Max(0f, tSeconds);
            _seen = true;
            _bodyId = r.BodyId;
            _alive = r.Alive;
            _lastNow = r.Now;
            Visibility = AmmoBlockModel.Wanted(in r) ? 1f : 0f;
            Streaks.Stage(in r, Mathf.Max(0f, tSeconds));
            TakeEquipment(in r);
            _lifeStart = at;
            _equipChanged = _streakChanged = at;
        }

        bool TakeEquipment(in HudReadout r)
        {
            bool changed = r.Frags != _frags || r.Flashes != _flashes || r.Cooking != _cooking;
            _frags = r.Frags;
            _flashes = r.Flashes;
            _cooking = r.Cooking;
            return changed;
        }

        void Spawn(float now)
        {
            _lifeStart = now;
            WakeEquipment(now);
            WakeStreaks(now);
        }

        void WakeEquipment(float now)
        {
            _equipFrom = Level(_equipChanged, _equipFrom, now);
            _equipChanged = now;
        }

        void WakeStreaks(float now)
        {
            _streakFrom = Level(_streakChanged, _streakFrom, now);
            _streakChanged = now;
        }

        /// <summary>Up from where it stood over the wake, held, then down over the settle.</summary>
        float Level(float changedAt, float from, float now)
        {
            if (_touch) return 1f;
            if (float.IsNegativeInfinity(changedAt)) return TileTuning.SettledAlpha;
            float age = now - changedAt;
            if (age < TileTuning.IdleSeconds)
                return Mathf.Lerp(from, 1f, UiMotion.Progress(TileTuning.Wake, age));
            return Mathf.Lerp(1f, TileTuning.SettledAlpha, UiMotion.Progress(TileTuning.Settle, age - TileTuning.IdleSeconds));
        }

        /// <summary>The glyph's reveal: from the dim floor up to full over the wake.</summary>
        float IconLevel(float changedAt, float now)
        {
            if (_touch || float.IsNegativeInfinity(changedAt)) return 1f;
            return Mathf.Lerp(TileTuning.DimIconFloor, 1f, UiMotion.Progress(TileTuning.Wake, now - changedAt));
        }

        public float EquipmentLevel(float now) => Level(_equipChanged, _equipFrom, now);

        public float EquipmentIconLevel(float now) => IconLevel(_equipChanged, now);

        /// <summary>The streak half never settles while a streak is ready or running.</summary>
        public float StreakLevel(float now) => Streaks.AnyReadyOrActive ? 1f : Level(_streakChanged, _streakFrom, now);

        public float StreakIconLevel(float now) => IconLevel(_streakChanged, now);

        /// <summary>A tile's keycap alpha: a streak's while it is ready; FRAG's and FLASH's
        /// while the life is young, fading out over the last KeycapChangeSeconds.</summary>
        public float KeycapAlpha(int tile, float now)
        {
            if (_touch || tile < 0 || tile >= Tiles || !_alive) return 0f;
            if (tile < 3) return Streaks.Tile(tile).State == StreakTileState.Ready ? 1f : 0f;
            if (float.IsNegativeInfinity(_lifeStart)) return 0f;
            float left = TileTuning.KeycapLifeSeconds - (now - _lifeStart);
            if (!(left > 0f)) return 0f;
            float change = TileTuning.KeycapChangeSeconds;
            return change > 0f && left < change ? left / change : 1f;
        }

        /// <summary>The streak the Ready tag announces now: the latest to ready, while its tag
        /// has not run its course; -1 for none.</summary>
        public int ReadyTagSlot(float now)
        {
            int best = -1;
            float bestAge = float.PositiveInfinity;
            float span = TileTuning.ReadyTagSeconds + UiMotion.Seconds(TileTuning.ReadyTagOut);
            for (int s = 0; s < 3; s++)
            {
                float age = Streaks.Tile(s).ReadyAge(now);
                if (age < 0f || age >= span) continue;
                if (age < bestAge) { bestAge = age; best = s; }
            }
            return best;
        }

        public float ReadyTagAge(int slot, float now)
        {
            return slot >= 0 && slot < 3 ? Streaks.Tile(slot).ReadyAge(now) : -1f;
        }
    }
}
