using Solrivio.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The <i>motion</i> a killstreak tile owes the screen: the earn pop, the keycap
    /// pulse while a streak is ready, the burst when a streak is freshly earned, and the
    /// countdown's drop-in when a streak goes active. Presentation only; the sim never
    /// reads it.
    /// </summary>
    public sealed class StreakTileMotion
    {
        /// <summary>Earn pop — fired on the tile's scale when a streak lands in the hand.</summary>
        public HudPop Earn;

        private bool _alive;
        private bool _fresh;

        /// <summary>What the tile is showing right now.</summary>
        public StreakTileState State { get; private set; }

        /// <summary>The active countdown's remaining share; -1 while not active.</summary>
        public float Fraction { get; private set; }

        /// <summary>When the current burst started.</summary>
        public float BurstStart { get; private set; }

        /// <summary>When the tile became ready.</summary>
        public float ReadyStart { get; private set; }

        /// <summary>When the tile became active.</summary>
        public float ActiveStart { get; private set; }

        /// <summary>When the tile's current state was entered.</summary>
        public float ChangedAt { get; private set; }

        /// <summary>Earns seen since the last reset.</summary>
        public int Earns { get; private set; }

        /// <summary>Bursts fired since the last reset.</summary>
        public int Bursts { get; private set; }

        public StreakTileMotion()
        {
            Reset();
        }

        public void Reset()
        {
            Earn.Clear();
            _alive = false;
            _fresh = false;
            State = StreakTileState.Locked;
            Fraction = -1f;
            BurstStart = float.NegativeInfinity;
            ReadyStart = float.NegativeInfinity;
            ActiveStart = float.NegativeInfinity;
            ChangedAt = float.NegativeInfinity;
            Earns = 0;
            Bursts = 0;
        }

        /// <summary>True for the states where the streak sits in the hand.</summary>
        public static bool IsHeld(StreakTileState state)
        {
            return state == StreakTileState.Held || state == StreakTileState.Ready;
        }

        /// <summary>Paint a state with no transition — no pop, no burst.</summary>
        public void Baseline(StreakTileState state, float fraction, bool alive, float now)
        {
            Reset();
            _alive = alive;
            State = state;
            Fraction = state == StreakTileState.Active ? fraction : -1f;
            if (state == StreakTileState.Ready)
            {
                ReadyStart = now;
            }
        }

        /// <summary>Feed one frame's truth. True when the state changed.</summary>
        public bool Observe(StreakTileState state, float fraction, bool alive, float now)
        {
            bool spawned = alive && !_alive;
            _alive = alive;
            if (!alive || spawned)
            {
                _fresh = false;
            }

            if (spawned && state == StreakTileState.Ready)
            {
                ReadyStart = now;
            }

            Fraction = state == StreakTileState.Active ? fraction : -1f;
            if (state == State)
            {
                return false;
            }

            bool wasHeld = IsHeld(State);
            bool held = IsHeld(state);
            if (held && !wasHeld && alive)
            {
                Earn.Fire(now, TileTuning.EarnPop);
                Earns++;
                _fresh = true;
            }

            if (!held)
            {
                _fresh = false;
                ReadyStart = float.NegativeInfinity;
            }

            if (state == StreakTileState.Ready)
            {
                if (_fresh)
                {
                    _fresh = false;
                    BurstStart = now;
                    Bursts++;
                    ReadyStart = now;
                }
                else if (float.IsNegativeInfinity(ReadyStart))
                {
                    ReadyStart = now;
                }
            }

            if (state == StreakTileState.Active)
            {
                ActiveStart = now;
            }

            State = state;
            ChangedAt = now;
            return true;
        }

        /// <summary>Install a state as if it had been entered <paramref name="momentAgo"/>
        /// seconds ago, with its pop, burst and start times.</summary>
        public void Stage(StreakTileState state, float fraction, float momentAgo, float now)
        {
            Baseline(state, fraction, true, now);
            float at = now - (momentAgo > 0f ? momentAgo : 0f);
            ChangedAt = at;
            if (IsHeld(state))
            {
                Earn.Fire(at, TileTuning.EarnPop);
                Earns = 1;
            }

            if (state == StreakTileState.Ready)
            {
                BurstStart = at;
                Bursts = 1;
                ReadyStart = at;
            }

            if (state == StreakTileState.Active)
            {
                ActiveStart = at;
            }
        }

        /// <summary>Seconds the tile has been ready; -1 when it is not.</summary>
        public float ReadyAge(float now)
        {
            if (State != StreakTileState.Ready || float.IsNegativeInfinity(ReadyStart))
            {
                return -1f;
            }

            float age = now - ReadyStart;
            if (!(age > 0f))
            {
                return 0f;
            }

            return age;
        }

        /// <summary>The keycap's pulse while ready; 1 otherwise.</summary>
        public float KeycapScale(float now)
        {
            float age = ReadyAge(now);
            if (!(age >= 0f))
            {
                return 1f;
            }

            return HudCoreMotion.StreakPulse.Scale(age);
        }

        public float TileScale(float now)
        {
            return Earn.Scale(now);
        }

        public bool Bursting(float now)
        {
            if (float.IsNegativeInfinity(BurstStart))
            {
                return false;
            }

            float age = now - BurstStart;
            return age >= 0f && !UiMotion.Done(TileTuning.Burst, age);
        }

        public float BurstAlpha(float now)
        {
            if (!Bursting(now))
            {
                return 0f;
            }

            return UiMotion.AlphaAt(TileTuning.Burst, now - BurstStart);
        }

        public float BurstScale(float now)
        {
            if (!Bursting(now))
            {
                return 1f;
            }

            return UiMotion.ScaleAt(TileTuning.Burst, now - BurstStart);
        }

        /// <summary>The countdown share to draw, eased in after the tile goes active; 0 when not active.</summary>
        public float CountdownShown(float now)
        {
            if (State != StreakTileState.Active)
            {
                return 0f;
            }

            float target = Mathf.Clamp01(Fraction);
            if (float.IsNegativeInfinity(ActiveStart))
            {
                return target;
            }

            float age = now - ActiveStart;
            if (UiMotion.Done(UiMotion.Drop, age))
            {
                return target;
            }

            return target * Mathf.Clamp01(UiMotion.Progress(UiMotion.Drop, age));
        }
    }
}
