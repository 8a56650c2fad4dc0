using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// One soldier's damage indicators: four slots, one wedge each, keyed by source, each with its
    /// own start, peak, width and source point.
    /// </summary>
    public sealed class DamageWedgeSet
    {
        private readonly int[] _key = new int[4];
        private readonly bool[] _active = new bool[4];
        private readonly float[] _start = new float[4];
        private readonly float[] _peak = new float[4];
        private readonly float[] _x = new float[4];
        private readonly float[] _z = new float[4];
        private readonly float[] _degrees = new float[4];
        private readonly float[] _hitAt = new float[4];
        private readonly float[] _hitDamage = new float[4];
        private readonly bool[] _hitPellet = new bool[4];
        private bool _lifeKnown;
        private bool _alive;
        private CombatantState _body;

        public int SlotCount => _key.Length;

        public int ActiveCount
        {
            get
            {
                var n = 0;
                for (var i = 0; i < _active.Length; i++)
                {
                    if (_active[i])
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        public bool IsActive(int slot) => InRange(slot) && _active[slot];

        public int KeyOf(int slot) => InRange(slot) ? _key[slot] : 0;

        public float PeakOf(int slot) => InRange(slot) ? _peak[slot] : 0f;

        public float DegreesOf(int slot) => InRange(slot) ? _degrees[slot] : 0f;

        public float StartOf(int slot) => InRange(slot) ? _start[slot] : 0f;

        public Vector2 SourceOf(int slot) => InRange(slot) ? new Vector2(_x[slot], _z[slot]) : Vector2.zero;

        public int SlotOf(int key)
        {
            for (var i = 0; i < _key.Length; i++)
            {
                if (_active[i] && _key[i] == key)
                {
                    return i;
                }
            }

            return -1;
        }

        private bool InRange(int slot) => slot >= 0 && slot < _key.Length;

        public void Clear()
        {
            for (var i = 0; i < _active.Length; i++)
            {
                _active[i] = false;
            }
        }

        /// <summary>
        /// Coming back to life clears; no record of life yet doesn't.
        /// </summary>
        public bool TrackLife(bool alive)
        {
            var respawned = _lifeKnown && alive && !_alive;
            if (respawned)
            {
                Clear();
            }

            _lifeKnown = true;
            _alive = alive;
            return respawned;
        }

        public void ForgetLife() => _lifeKnown = false;

        /// <summary>
        /// Raise or refresh the wedge for a source; not a pellet.
        /// </summary>
        public int Raise(int key, float x, float z, float damage, float now) => Raise(key, x, z, damage, now, false);

        /// <summary>
        /// Raise or refresh the wedge for a source. Pellets of one shot landing at the same clock on the
        /// same wedge sum their damage before the peak and width are taken.
        /// </summary>
        public int Raise(int key, float x, float z, float damage, float now, bool pellet)
        {
            if (!(damage > 0f) || float.IsInfinity(damage))
            {
                damage = 0f;
            }

            var slot = DamageWedgeRules.PickSlot(_key, _active, _start, key);
            var fold = _active[slot] && _key[slot] == key && now - _start[slot] < DamageWedgeRules.LifeSeconds;
            var total = pellet && fold && _hitPellet[slot] && _hitAt[slot] == now
                ? _hitDamage[slot] + damage
                : damage;
            _hitAt[slot] = now;
            _hitDamage[slot] = total;
            _hitPellet[slot] = pellet;
            var peak = DamageWedgeRules.PeakAlpha(total);
            var width = DamageWedgeRules.WidthFor(total);
            if (fold)
            {
                // A wedge still arriving keeps its clock and only grows its peak; one past its
                // arrival restarts at the end of the arrival, from its faded peak or the new one,
                // whichever is higher. The width only widens while arriving or holding.
                var age = now - _start[slot];
                var grow = Mathf.Max(0f, DamageWedgeTuning.ArriveSeconds);
                var arriving = age < grow + Mathf.Max(0f, DamageWedgeTuning.HoldSeconds);
                if (age < grow)
                {
                    _peak[slot] = Mathf.Max(peak, _peak[slot]);
                }
                else
                {
                    _peak[slot] = Mathf.Max(peak, _peak[slot] * DamageWedgeRules.Envelope(age));
                    _start[slot] = now - grow;
                }

                _degrees[slot] = arriving ? Mathf.Max(_degrees[slot], width) : width;
            }
            else
            {
                _key[slot] = key;
                _peak[slot] = peak;
                _degrees[slot] = width;
                _start[slot] = now;
                _active[slot] = true;
            }

            _x[slot] = x;
            _z[slot] = z;
            return slot;
        }

        /// <summary>
        /// Drop the expired, without consulting the viewer.
        /// </summary>
        public void Advance(float now)
        {
            var life = DamageWedgeRules.LifeSeconds;
            for (var i = 0; i < _active.Length; i++)
            {
                if (_active[i] && !(now - _start[i] < life))
                {
                    _active[i] = false;
                }
            }
        }

        /// <summary>
        /// What the wedge reads as at this clock, for a viewer at (px, pz) looking along yaw; false when the
        /// slot is empty or its life has run.
        /// </summary>
        public bool Sample(int slot, float now, float px, float pz, float yaw, out DamageWedgeState s)
        {
            s = default;
            if (!IsActive(slot))
            {
                return false;
            }

            var age = now - _start[slot];
            if (!(age < DamageWedgeRules.LifeSeconds))
            {
                return false;
            }

            if (age < 0f)
            {
                age = 0f;
            }

            var relative = DamageWedgeRules.RelativeDegrees(_x[slot], _z[slot], px, pz, yaw);
            s.Relative = relative;
            s.Rotation = DamageWedgeRules.RotationFor(relative);
            s.Radius = DamageWedgeRules.RadiusAt(age);
            s.Alpha = _peak[slot] * DamageWedgeRules.DirectionWeight(relative) * DamageWedgeRules.Envelope(age);
            s.Degrees = _degrees[slot];
            s.Age = age;
            return true;
        }

        /// <summary>
        /// Take a tick's events with the shipped weapon catalogue for the pellet rule.
        /// </summary>
        public int Take(IReadOnlyList<SimEvent> events, int count, IReadOnlyList<CombatantState> roster, int localId, float now)
        {
            return Take(events, count, roster, localId, now, DamageWedgeRules.ShippedCatalogue);
        }

        /// <summary>
        /// Take a tick's events straight from the sim, with its roster and its own catalogue.
        /// </summary>
        public int Take(Solrivio.Sim.Sim sim, int localId, float now)
        {
            return sim == null
                ? 0
                : Take(sim.Events.Items, sim.Events.Count, sim.Combatants, localId, now, DamageWedgeRules.CatalogueOf(sim.Config));
        }

        /// <summary>
        /// The local seat's whole damage-indicator cycle in one call: a different body clears the
        /// wedges and forgets the life record; no body takes nothing.
        /// </summary>
        public int TakeLocal(Solrivio.Sim.Sim sim, CombatantState me, float now)
        {
            if (sim == null)
            {
                return 0;
            }

            if (!ReferenceEquals(me, _body))
            {
                // A different soldier: nothing drawn for the body it replaces.
                _body = me;
                Clear();
                ForgetLife();
            }

            if (me == null)
            {
                return 0;
            }

            TrackLife(me.Alive);
            return Take(sim, me.Id, now);
        }

        /// <summary>
        /// Take a tick's events: unprotected damage to the local soldier with a known source raises a
        /// wedge; the local soldier's death clears them all.
        /// </summary>
        public int Take(
            IReadOnlyList<SimEvent> events,
            int count,
            IReadOnlyList<CombatantState> roster,
            int localId,
            float now,
            IReadOnlyList<WeaponDef> weapons)
        {
            if (events == null || localId < 0)
            {
                return 0;
            }

            var n = count < events.Count ? count : events.Count;
            var raised = 0;
            for (var i = 0; i < n; i++)
            {
                var e = events[i];
                if (e.Kind == SimEventKind.Death)
                {
                    // The local soldier's death takes their open wedges with them.
                    if (e.Target == localId)
                    {
                        Clear();
                    }
                }
                else if (e.Kind == SimEventKind.Hit && e.Target == localId && !e.Protected
                    && DamageWedgeRules.SourcePoint(events, n, i, roster, out var p, out var owner))
                {
                    Raise(owner, p.x, p.z, e.Damage, now, DamageWedgeRules.IsPellet(in e, weapons));
                    raised++;
                }
            }

            return raised;
        }
    }
}
