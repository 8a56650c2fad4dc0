using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// The hit flash the rim draws: the local player's recent hits, each with the direction it
    /// came from (or none), its peak and when it landed. The level is the strongest live hit's
    /// envelope; the shape is where around the rim the live hits glow. Version moves whenever
    /// the shape does, so the rim rebuilds only then.
    public sealed class HurtFlash
    {
        struct Hit
        {
            public bool Sourced;
            public float Degrees;
            public float Peak;
            public float At;
            public float X, Z;
        }

        const int Capacity = 8;
        readonly Hit[] _hits = new Hit[Capacity];
        int _count;
        bool _lifeKnown;
        bool _wasAlive;
        bool _hasLast;
        Hit _last;

        public int Version { get; private set; }

        public int Count => _count;

        /// Clears the live hits (the last hit's source stays for LastHit).
        public void Clear()
        {
            if (_count == 0) return;
            _count = 0;
            Version++;
        }

        /// Forgets the life being followed, so the next TrackLife starts afresh.
        public void ForgetLife()
        {
            _lifeKnown = false;
            _hasLast = false;
        }

        /// A death or a respawn ends the flash of the life before it.
        public void TrackLife(bool alive)
        {
            if (_lifeKnown && alive != _wasAlive)
            {
                Clear();
                _hasLast = false;
            }
            _lifeKnown = true;
            _wasAlive = alive;
        }

        /// Takes this tick's hits on the player: each raises the flash from its source's
        /// direction, or all round when its source is unknown. Returns the hits taken.
        public int Take(IReadOnlyList<SimEvent> events, int count, IReadOnlyList<CombatantState> roster,
            int meId, float now, float myX, float myZ, float yaw, DamageEffectsMode mode)
        {
            if (events == null || meId < 0) return 0;
            int n = count < events.Count ? count : events.Count;
            int taken = 0;
            for (int i = 0; i < n; i++)
            {
                SimEvent e = events[i];
                if (e.Kind != SimEventKind.Hit || e.Target != meId || e.Protected || !(e.Damage > 0f)) continue;
                bool sourced = DamageWedgeRules.SourcePoint(events, n, i, roster, out Vector3 p, out int _);
                float degrees = sourced ? DamageWedgeRules.RelativeDegrees(p.x, p.z, myX, myZ, yaw) : 0f;
                Add(new Hit
                {
                    Sourced = sourced, Degrees = degrees, Peak = HurtFlashRules.Peak(sourced, mode), At = now,
                    X = p.x, Z = p.z,
                });
                taken++;
            }
            return taken;
        }

        /// Raises a sourced flash from a direction relative to facing, landing at the given time.
        public void RaiseFrom(float relativeDegrees, float peak, float at)
        {
            Add(new Hit { Sourced = true, Degrees = relativeDegrees, Peak = peak, At = at });
        }

        /// The flash's level now: the strongest live hit through the envelope. Hits that have
        /// faded out are dropped.
        public float CapLevel(float now)
        {
            float level = 0f;
            int kept = 0;
            for (int i = 0; i < _count; i++)
            {
                float a = _hits[i].Peak * HurtFlashRules.Envelope(now - _hits[i].At);
                bool live = a > 0f || now < _hits[i].At;
                if (!live) continue;
                _hits[kept++] = _hits[i];
                if (a > level) level = a;
            }
            if (kept != _count)
            {
                _count = kept;
                Version++;
            }
            return Mathf.Clamp01(level);
        }

        /// The last hit taken: whether its source was known, and where the source stood.
        public bool LastHit(out bool sourced, out float x, out float z)
        {
            sourced = _hasLast && _last.Sourced;
            x = _hasLast ? _last.X : 0f;
            z = _hasLast ? _last.Z : 0f;
            return _hasLast;
        }

        /// How strongly the live hits glow at a bearing (clockwise from ahead), 0..1.
        public float WeightAt(float bearing)
        {
            float w = 0f;
            for (int i = 0; i < _count; i++)
            {
                float h = _hits[i].Sourced
                    ? Mathf.Max(0f, Mathf.Cos(Mathf.DeltaAngle(bearing, _hits[i].Degrees) * Mathf.Deg2Rad))
                    : 1f;
                if (h > w) w = h;
            }
            return w;
        }

        void Add(Hit h)
        {
            if (_count == Capacity)
            {
                // The oldest hit makes room.
                for (int i = 1; i < _count; i++) _hits[i - 1] = _hits[i];
                _count--;
            }
            _hits[_count++] = h;
            _last = h;
            _hasLast = true;
            Version++;
        }
    }
}
