using System;
using System.Collections.Generic;
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>The shooter's accuracy and damage on the range since the readout was last reset.</summary>
    public sealed class RangeAccuracy
    {
        public int PullsFired;
        public int PullsThatHit;
        public int PelletsFired;
        public int PelletsHit;
        public float DamageDealt;

        public float ByPulls => PullsFired > 0 ? (float)PullsThatHit / PullsFired : 0f;
        public float ByPellets => PelletsFired > 0 ? (float)PelletsHit / PelletsFired : 0f;
    }

    /// <summary>
    /// The lanes readout's book: reads the sim's events each tick, counts the shooter's pulls and hits, and
    /// measures each kill on a dummy from full health. A kill is clean when the dummy was at full health at the
    /// first hit and only the shooter's booked hits took it down.
    /// </summary>
    public sealed class RangeReadoutBook
    {
        /// <summary>One dummy's hits since it was last at full health.</summary>
        public sealed class TargetLog
        {
            internal readonly List<BodyPart> Parts = new List<BodyPart>();
            internal readonly List<float> Distances = new List<float>();
            internal int Pulls;
            internal int LastPull = -1;
            internal float FirstHitTime;
            internal bool StartedFull;
            internal bool Foreign;

            public bool HasKill { get; internal set; }
            public RangeKill LastKill { get; internal set; }

            internal void Clear()
            {
                Parts.Clear(); Distances.Clear();
                Pulls = 0; LastPull = -1; FirstHitTime = 0f; Foreign = false;
            }
        }

        readonly float _maxHealth;
        readonly Dictionary<int, TargetLog> _logs = new Dictionary<int, TargetLog>();
        int _pull;
        bool _pullHit;

        public RangeReadoutBook(int shooterId, float maxHealth)
        {
            ShooterId = shooterId;
            _maxHealth = maxHealth;
        }

        public int ShooterId { get; set; }
        public RangeAccuracy Accuracy { get; private set; } = new RangeAccuracy();
        public bool HasKill { get; private set; }
        public RangeKill LastKill { get; private set; }

        public void Reset()
        {
            Accuracy = new RangeAccuracy();
            HasKill = false;
            LastKill = default;
            foreach (var log in _logs.Values) { log.Clear(); log.StartedFull = false; log.HasKill = false; log.LastKill = default; }
            _pullHit = false;
        }

        public TargetLog LogFor(int target)
        {
            if (!_logs.TryGetValue(target, out var log)) { log = new TargetLog(); _logs[target] = log; }
            return log;
        }

        /// <summary>Books one tick's events: the shooter's pulls, their hits on dummies, and kills.</summary>
        public void Book(IReadOnlyList<SimEvent> events, float time, Vector3 shooterEye, Func<int, bool> isDummy, int kit = -1)
        {
            if (events == null) return;
            for (int i = 0; i < events.Count; i++)
            {
                var e = events[i];
                if (e.Kind == SimEventKind.ShotFired && e.Actor == ShooterId)
                {
                    _pull++;
                    _pullHit = false;
                    Accuracy.PullsFired++;
                    Accuracy.PelletsFired += e.Pellets > 1 ? e.Pellets : 1;
                    continue;
                }
                if (e.Kind != SimEventKind.Hit || e.Protected || isDummy == null || !isDummy(e.Target)) continue;
                var log = LogFor(e.Target);
                if (e.Actor != ShooterId || e.Slot != 0)
                {
                    log.Foreign = true;
                    continue;
                }
                if (!_pullHit) { _pullHit = true; Accuracy.PullsThatHit++; }
                Accuracy.PelletsHit++;
                Accuracy.DamageDealt += e.Damage;
                if (log.Parts.Count == 0) log.FirstHitTime = time;
                if (log.LastPull != _pull) { log.LastPull = _pull; log.Pulls++; }
                float distance = RangeScore.HitDistance(shooterEye, e.Point);
                log.Parts.Add(e.Part);
                log.Distances.Add(distance);
                if (!e.Killed) continue;
                var kill = new RangeKill
                {
                    Clean = log.StartedFull && !log.Foreign,
                    Hits = log.Parts.Count,
                    PullsThatHit = log.Pulls,
                    Seconds = time - log.FirstHitTime,
                    Distance = distance,
                    Part = e.Part,
                    Weapon = e.Weapon,
                    Kit = kit,
                    HitParts = log.Parts.ToArray(),
                    HitDistances = log.Distances.ToArray(),
                };
                log.HasKill = true;
                log.LastKill = kill;
                log.StartedFull = false;
                log.Clear();
                HasKill = true;
                LastKill = kill;
            }
        }

        /// <summary>A dummy's health after the tick: a dummy at full health with no hits booked starts a fresh measure.</summary>
        public void Observe(int target, float health)
        {
            var log = LogFor(target);
            if (health >= _maxHealth)
            {
                if (log.Parts.Count > 0 || log.Foreign) log.Clear();
                log.StartedFull = true;
            }
            else if (log.Parts.Count == 0)
            {
                log.StartedFull = false;
            }
        }
    }
}
