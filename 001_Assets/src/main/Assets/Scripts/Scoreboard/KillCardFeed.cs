/*
 * Turns simulation events and the local combatant's assist counter into score-card awards for one
 * frame. Read remembers the combatant object it last read and that combatant's assist count.
 * Seeing a different object re-baselines the count, so assists it already had are not credited. On
 * later calls, the rise in Assists becomes up to MaxAssistsPerTick assist awards, written after
 * any kill awards. TryKill narrows death events down to kills by me of anyone not on my team.
 */
using System;
using System.Collections.Generic;
using Solrivio.Sim;

namespace Solrivio.Game
{
    public sealed class KillCardFeed
    {
        public const int MaxAssistsPerTick = 4;

        private CombatantState _body;
        private int _lastAssists;

        public CombatantState Body { get { return _body; } }

        public void Reset()
        {
            _body = null;
            _lastAssists = 0;
        }

        /// <summary>
        /// Writes awards from index 0 and returns how many it wrote; once into is full, any
        /// remaining kills and assists are dropped.
        /// </summary>
        public int Read(IReadOnlyList<CombatantState> all,
                        IReadOnlyList<SimEvent> events,
                        int eventCount,
                        CombatantState me,
                        GameConfig cfg,
                        float now,
                        KillCardAward[] into)
        {
            if (me == null || into == null) return 0;

            bool fresh = me != _body;
            if (fresh)
            {
                _body = me;
                _lastAssists = me.Assists;
            }

            int count = 0;

            // Only the first eventCount entries are read, capped to the list size; a negative
            // count reads none.
            int n = events == null ? 0 : Math.Min(eventCount, events.Count);
            for (int i = 0; i < n && count < into.Length; i++)
            {
                SimEvent e = events[i];
                KillCardAward award;
                if (TryKill(in e, me, all, cfg, now, out award)) into[count++] = award;
            }

            if (!fresh)
            {
                // A drop in Assists gives a negative credit and no awards. A rise of 2 to 7 gives
                // 5, capped to 4.
                int credit = me.Assists - _lastAssists;
                if (credit > MaxAssistsPerTick) credit = MaxAssistsPerTick;
                for (int i = 0; i < credit && count < into.Length; i++)
                {
                    into[count++] = new KillCardAward
                    {
                        Points = ScoreTickerRules.PointsFor(cfg, KillCardReason.Assist),
                        Reason = KillCardReason.Assist,
                        Victim = -1,
                        Time = now,
                    };
                }
            }
            // The baseline always moves to the current count, so assists cut by the cap or by a
            // full buffer are not carried to the next call.
            _lastAssists = me.Assists;

            return count;
        }

        public static bool TryKill(in SimEvent e,
                                   CombatantState me,
                                   IReadOnlyList<CombatantState> all,
                                   GameConfig cfg,
                                   float now,
                                   out KillCardAward award)
        {
            award = default(KillCardAward);
            if (me == null) return false;

            if (e.Kind != SimEventKind.Death) return false;
            // Only deaths caused by me count; self-kills and negative targets are rejected.
            if (e.Actor != me.Id) return false;
            if (e.Target == me.Id) return false;
            if (e.Target < 0) return false;

            // The teammate check runs only when the target indexes into all; a negative team on me
            // disables it, so every such kill counts.
            if (all != null && e.Target < all.Count)
            {
                CombatantState body = all[e.Target];
                if (body != null && me.Team >= 0 && body.Team == me.Team) return false;
            }

            KillCardReason reason = ScoreTickerRules.ReasonOf(e.Slot, e.Headshot);
            award = new KillCardAward
            {
                Points = ScoreTickerRules.PointsFor(cfg, reason),
                Reason = reason,
                Victim = e.Target,
                Time = now,
            };
            return true;
        }
    }
}
