using System;
using System.Collections.Generic;
using System.Numerics;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Watches the engine from the outside and remembers enough of the story to
    /// decide medals: every player's kill and death counters, their streaks,
    /// the streak each one had when they last died, and who last killed the
    /// local player.
    /// </summary>
    public sealed class MedalWatch
    {
        private int[] _kills = new int[16];
        private int[] _deaths = new int[16];
        private int[] _streak = new int[16];
        private int[] _ended = new int[16];
        private float[] _endedAt = NewTimes(16);
        private bool[] _known = new bool[16];

        private int _lastKiller = -1;

        // ---- the round's opening kill ------------------------------------

        /// <summary>Forgets every counter, streak and the remembered killer.</summary>
        public void Reset()
        {
            for (int i = 0; i < _known.Length; i++)
            {
                _known[i] = false;
                _kills[i] = 0;
                _deaths[i] = 0;
                _streak[i] = 0;
                _ended[i] = 0;
                _endedAt[i] = float.NegativeInfinity;
            }
            _seeded = false;
            _totalKills = 0;
            _lastKiller = -1;
        }

        public const float DeathEventWindowSeconds = 1f;

        private bool _seeded;
        private int _totalKills;

        /// <summary>
        /// Who killed us last, for the revenge medal — -1 until an enemy has
        /// killed us, and cleared again once we get revenge. A suicide or a
        /// team-kill is never remembered.
        /// </summary>
        public int LastKiller
        {
            get { return _lastKiller; }
        }

        // ---- counters ------------------------------------------------------

        /// <summary>The total the last <see cref="Look"/> reading added up to, or -1
        /// before the first one.</summary>
        public int TotalKills
        {
            get { return _seeded ? _totalKills : -1; }
        }

        public int Streak(int id)
        {
            if (id < 0 || id >= _streak.Length || !_known[id])
                return 0;
            return _streak[id];
        }

        /// <summary>
        /// What <paramref name="id"/>'s run was at the instant they last died,
        /// for the buzzkill check; once <see cref="DeathEventWindowSeconds"/>
        /// have passed it goes back to the live count.
        /// </summary>
        public int StreakAtDeath(int id, float now)
        {
            if (id < 0 || id >= _streak.Length || !_known[id])
                return 0;
            if (now - _endedAt[id] <= DeathEventWindowSeconds)
                return _ended[id];
            return _streak[id];
        }

        // ---- the whole reading ---------------------------------------------

        /// <summary>Folds in the counters and turns this reading's kills by
        /// <paramref name="me"/> into medal awards.</summary>
        /// <param name="all">Everyone in the match, indexed by id.</param>
        /// <param name="events">This reading's events.</param>
        /// <param name="eventCount">How many of <paramref name="events"/> to read.</param>
        /// <param name="me">The local player the medals are about.</param>
        /// <param name="maxHealth">The local player's full health.</param>
        /// <param name="isRange">On the range no medal is earned.</param>
        /// <param name="inMatch">Without a match running there is no first blood.</param>
        /// <param name="into">Room for the awards. An award that doesn't fit is
        /// <b>dropped</b>.</param>
        /// <returns>How many of <paramref name="into"/>'s slots now hold a real award.</returns>
        public int Look(
            IReadOnlyList<CombatantState> all,
            IReadOnlyList<SimEvent> events,
            int eventCount,
            CombatantState me,
            float maxHealth,
            bool isRange,
            bool inMatch,
            float now,
            MedalAward[] into)
        {
            if (all == null)
                return 0;

            // The kill total before this reading; -1 when nothing was seen yet.
            int enemiesBefore = _seeded ? _totalKills : -1;

            ObserveCounters(all, now);

            if (me == null || events == null || into == null)
                return 0;

            int placed = 0;
            int kills = 0;
            bool killedMyKiller = false;
            int reported = Math.Min(eventCount, events.Count);

            for (int i = 0; i < reported; i++)
            {
                SimEvent ev = events[i];
                if (ev.Kind != SimEventKind.Death)
                    continue;

                bool selfKill = ev.Actor == ev.Target;
                bool teamKill = !selfKill && SameTeam(all, ev.Actor, ev.Target);
                bool enemyKill = ev.Actor >= 0 && !selfKill && !teamKill;

                bool firstOfMatch = enemyKill
                    && inMatch
                    && enemiesBefore == 0 && kills == 0;

                if (enemyKill)
                    kills++;

                if (ev.Actor == me.Id && !selfKill && !teamKill && placed < into.Length)
                {
                    MedalKillFacts facts = new MedalKillFacts
                    {
                        Slot = ev.Slot,
                        Headshot = ev.Headshot,
                        FlatMetres = MedalRules.FlatMetres(ev.Origin, ev.Point),
                        TeamKill = false,
                        Suicide = false,
                        IsRange = isRange,
                        KilledMyKiller = _lastKiller >= 0 && ev.Target == _lastKiller,
                        // The streak at the instant of the death, not the live count:
                        // the same reading's death already cleared it.
                        VictimStreak = StreakAtDeath(ev.Target, now),
                        FirstOfMatch = firstOfMatch,
                        LocalAlive = me.Alive,
                        LocalHealth = me.Health,
                        LocalMaxHealth = maxHealth,
                    };

                    int bits = MedalRules.Evaluate(in facts);
                    if ((bits & MedalRules.Bit(MedalId.Revenge)) != 0)
                        killedMyKiller = true;

                    into[placed++] = new MedalAward
                    {
                        Victim = ev.Target,
                        Bits = bits,
                        Metres = facts.FlatMetres,
                        Time = now,
                    };
                }
            }

            // Revenge is spent the instant it is earned.
            if (killedMyKiller)
                _lastKiller = -1;

            // Read after the medal pass, so a killer who got us in this same
            // reading is remembered for next time. Suicides and team-kills are
            // not remembered.
            for (int i = 0; i < reported; i++)
            {
                SimEvent ev = events[i];
                if (ev.Kind == SimEventKind.Death
                    && ev.Target == me.Id
                    && ev.Actor >= 0
                    && ev.Actor != me.Id
                    && !SameTeam(all, ev.Actor, me.Id))
                {
                    _lastKiller = ev.Actor;
                }
            }

            return placed;
        }

        // ---- bookkeeping ---------------------------------------------------

        /// <summary>
        /// Kills and deaths are read as counters: a kill grows the streak, a
        /// death records the streak it ended and starts a new one. A row seen
        /// for the first time, or the first reading after a reset, only takes
        /// the counters in.
        /// </summary>
        private void ObserveCounters(IReadOnlyList<CombatantState> all, float now)
        {
            int count = all.Count;
            Fit(count);

            int total = 0;
            for (int i = 0; i < count; i++)
            {
                CombatantState c = all[i];
                if (c == null)
                    continue;
                total += c.Kills;

                if (!_known[i] || !_seeded)
                {
                    _kills[i] = c.Kills;
                    _deaths[i] = c.Deaths;
                    _streak[i] = 0;
                    _ended[i] = 0;
                    _endedAt[i] = float.NegativeInfinity;
                    _known[i] = true;
                }
                else
                {
                    if (c.Kills > _kills[i])
                        _streak[i] += c.Kills - _kills[i];

                    if (c.Deaths > _deaths[i])
                    {
                        _ended[i] = _streak[i];
                        _endedAt[i] = now;
                        _streak[i] = 0;
                    }

                    _kills[i] = c.Kills;
                    _deaths[i] = c.Deaths;
                }
            }

            _totalKills = total;
            _seeded = true;
        }

        private static bool SameTeam(IReadOnlyList<CombatantState> all, int a, int b)
        {
            if (a < 0 || b < 0 || a >= all.Count || b >= all.Count)
                return false;
            CombatantState x = all[a];
            CombatantState y = all[b];
            // A negative team means no team, so free-for-all never counts as one side.
            return x != null && y != null && x.Team >= 0 && x.Team == y.Team;
        }

        private void Fit(int count)
        {
            if (count <= _known.Length)
                return;
            int size = Math.Max(count, _known.Length * 2);
            Array.Resize(ref _kills, size);
            Array.Resize(ref _deaths, size);
            Array.Resize(ref _streak, size);
            Array.Resize(ref _ended, size);
            Array.Resize(ref _known, size);
            int was = _endedAt.Length;
            Array.Resize(ref _endedAt, size);
            for (int i = was; i < size; i++)
                _endedAt[i] = float.NegativeInfinity;
        }

        private static float[] NewTimes(int n)
        {
            float[] t = new float[n];
            for (int i = 0; i < n; i++)
                t[i] = float.NegativeInfinity;
            return t;
        }
    }
}
