/*
 * Gathers end-of-match statistics for one local combatant. MatchStatsCollector is fed each tick's
 * SimEvent list through Observe and the combatant's own state through ObserveBody: events drive
 * shot, hit, grenade, flash, suicide and per-weapon kill counts, while changes in the body's kills
 * and deaths drive kill streaks. Finish takes one last body sample and copies everything into a
 * new MatchStats, adding the combatant's own totals from its state. Rebind clears all accumulated
 * state so the collector can follow a different id. Weapon numbers outside the catalogue still
 * count toward totals but not toward any per-weapon tally.
 */
using System;
using System.Collections.Generic;

namespace Solrivio.Sim
{
    /// <summary>
    /// Per-weapon totals, one entry per catalogue weapon number.
    /// </summary>
    public struct WeaponTally
    {
        public int Kills;
        public int Headshots;
        public int BulletsFired;
        public int BulletsHit;
        public float LongestKill;
        public float KillDistanceSum;

        /// <summary>
        /// For example 40 pellets fired and 10 hits give 0.25; zero fired gives 0 rather than
        /// dividing by zero.
        /// </summary>
        public float Accuracy => BulletsFired > 0 ? (float)BulletsHit / BulletsFired : 0f;
        /// <summary>
        /// The sum only includes kills whose weapon number fell inside the catalogue, so this is
        /// the mean over exactly those kills.
        /// </summary>
        public float AverageKillDistance => Kills > 0 ? KillDistanceSum / Kills : 0f;
    }

    public sealed class MatchStats
    {
        public readonly WeaponTally[] ByWeapon;
        public int FragsThrown;
        public int FlashesThrown;
        public int EnemiesFlashed;
        public int BulletsFired;
        public int BulletsHit;
        public int Suicides;
        public int BestStreak;
        public float LongestKill;
        public int Kills;
        public int Deaths;
        public int Assists;

        public int Headshots;

        public int GrenadeKills;

        public int Score;

        /// <summary>
        /// Kills on the combatant's state beyond the kill events the collector saw, never negative.
        /// </summary>
        public int UnattributedKills;

        public MatchStats(int weaponCount)
        {
            if (weaponCount < 0)
            {
                // A negative count becomes zero, giving an empty per-weapon array rather than an
                // exception.
                weaponCount = 0;
            }

            ByWeapon = new WeaponTally[weaponCount];
        }

        public float Accuracy => BulletsFired > 0 ? (float)BulletsHit / BulletsFired : 0f;
    }

    public sealed class MatchStatsCollector
    {
        private int _localId;
        private int _fragsThrown;
        private int _flashesThrown;
        private int _enemiesFlashed;
        private int _bulletsFired;
        private int _bulletsHit;
        private int _suicides;
        private float _longestKill;
        /// <summary>
        /// Counts death events credited to the local player, including ones with no weapon, and is
        /// compared with the state's kills in Finish.
        /// </summary>
        private int _killEvents;
        private int _lastKills;
        private int _lastDeaths;
        /// <summary>
        /// Cleared until the first body sample, which only records a baseline so that kills made
        /// before observation began never start a streak.
        /// </summary>
        private bool _seeded;
        private int _currentStreak;
        private int _bestStreak;
        /// <summary>
        /// Sized to WeaponDefs.CatalogueCount; Index rejects any weapon number at or past this
        /// length.
        /// </summary>
        private readonly WeaponTally[] _byWeapon = new WeaponTally[WeaponDefs.CatalogueCount];

        public MatchStatsCollector(int localId)
        {
            _localId = localId;
        }

        public int LocalId => _localId;
        public int CurrentStreak => _currentStreak;
        public int BestStreak => _bestStreak;

        /// <summary>
        /// Also clears _seeded, so the next ObserveBody records a fresh baseline instead of
        /// counting the old player's kills as a streak.
        /// </summary>
        public void Rebind(int localId)
        {
            _localId = localId;
            for (int i = 0; i < _byWeapon.Length; i++)
            {
                _byWeapon[i] = default;
            }

            _fragsThrown = 0;
            _flashesThrown = 0;
            _enemiesFlashed = 0;
            _bulletsFired = 0;
            _bulletsHit = 0;
            _suicides = 0;
            _longestKill = 0f;
            _killEvents = 0;
            _lastKills = 0;
            _lastDeaths = 0;
            _seeded = false;
            _currentStreak = 0;
            _bestStreak = 0;
        }

        public void Observe(IReadOnlyList<SimEvent> events)
        {
            // A negative local id turns off event counting entirely, though ObserveBody still
            // runs.
            if (events == null || _localId < 0)
            {
                return;
            }

            for (int i = 0; i < events.Count; i++)
            {
                SimEvent e = events[i];
                switch (e.Kind)
                {
                    case SimEventKind.ShotFired:
                        if (e.Actor != _localId || e.Weapon < 0)
                        {
                            break;
                        }

                        // Adds every pellet of the shot, while each Hit event adds one, so a shot
                        // of 8 pellets with 3 Hit events gives 3 of 8.
                        _bulletsFired += e.Pellets;
                        int fired = Index(e.Weapon);
                        if (fired >= 0)
                        {
                            _byWeapon[fired].BulletsFired += e.Pellets;
                        }

                        break;
                    case SimEventKind.Hit:
                        // Hits on protected targets, hits with no damage, self-hits and hits on
                        // teammates are not counted toward accuracy.
                        if (e.Actor != _localId || e.Weapon < 0 || e.Protected
                            || e.Damage <= 0f || e.Target == e.Actor || e.Teammate)
                        {
                            break;
                        }

                        _bulletsHit++;
                        int hit = Index(e.Weapon);
                        if (hit >= 0)
                        {
                            _byWeapon[hit].BulletsHit++;
                        }

                        break;
                    case SimEventKind.Death:
                        ObserveDeath(e);
                        break;
                    case SimEventKind.GrenadeThrown:
                        if (e.Actor != _localId)
                        {
                            break;
                        }

                        // Only the lethal and tactical slot tags are counted; any other slot is
                        // ignored.
                        if (e.Slot == WeaponDefs.LethalTag)
                        {
                            _fragsThrown++;
                        }
                        else if (e.Slot == WeaponDefs.TacticalTag)
                        {
                            _flashesThrown++;
                        }

                        break;
                    case SimEventKind.Flashed:
                        // Flashing yourself is excluded.
                        if (e.Actor == _localId && e.Target != _localId)
                        {
                            _enemiesFlashed++;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// With a local id set, samples of other combatants are ignored; with a negative id any
        /// combatant is accepted.
        /// </summary>
        public void ObserveBody(CombatantState me)
        {
            if (me == null || (_localId >= 0 && me.Id != _localId))
            {
                return;
            }

            if (!_seeded)
            {
                _lastKills = me.Kills;
                _lastDeaths = me.Deaths;
                _seeded = true;
                return;
            }

            if (me.Kills > _lastKills)
            {
                // Adds the difference, so going from 3 to 5 kills between samples extends the
                // streak by 2.
                _currentStreak += me.Kills - _lastKills;
                if (_currentStreak > _bestStreak)
                {
                    _bestStreak = _currentStreak;
                }
            }

            // Any death since the last sample resets the streak after the kills above are
            // credited, so kills and a death in one interval still count toward the best streak.
            if (me.Deaths > _lastDeaths)
            {
                _currentStreak = 0;
            }

            _lastKills = me.Kills;
            _lastDeaths = me.Deaths;
        }

        public MatchStats Finish(CombatantState me)
        {
            // A final sample makes kills made since the last ObserveBody count toward the best
            // streak.
            ObserveBody(me);
            var s = new MatchStats(_byWeapon.Length);
            for (int i = 0; i < _byWeapon.Length; i++)
            {
                s.ByWeapon[i] = _byWeapon[i];
            }

            s.FragsThrown = _fragsThrown;
            s.FlashesThrown = _flashesThrown;
            s.EnemiesFlashed = _enemiesFlashed;
            s.BulletsFired = _bulletsFired;
            s.BulletsHit = _bulletsHit;
            s.Suicides = _suicides;
            s.LongestKill = _longestKill;
            s.BestStreak = _bestStreak;
            if (me != null && (_localId < 0 || me.Id == _localId))
            {
                s.Kills = me.Kills;
                s.Deaths = me.Deaths;
                s.Assists = me.Assists;
                s.Headshots = me.HeadshotKills;
                s.GrenadeKills = me.GrenadeKills;
                s.Score = me.Score;
                // For example 12 kills on the state with 10 observed kill events gives 2.
                int unattributed = me.Kills - _killEvents;
                s.UnattributedKills = unattributed > 0 ? unattributed : 0;
            }

            return s;
        }

        /// <summary>
        /// When the local player dies to themselves or to no actor (-1), the death counts as a
        /// suicide; otherwise only non-teammate kills by the local player are counted.
        /// </summary>
        private void ObserveDeath(in SimEvent e)
        {
            if (e.Target == _localId)
            {
                if (e.Actor == _localId || e.Actor < 0)
                {
                    _suicides++;
                }

                return;
            }

            if (e.Actor != _localId || e.Teammate)
            {
                return;
            }

            _killEvents++;
            // Kills without a weapon count in _killEvents but add nothing to distances or
            // per-weapon tallies.
            if (e.Weapon < 0)
            {
                return;
            }

            // Distance is horizontal only, between the event's Origin and Point.
            float distance = FlatRange(e.Origin, e.Point);
            if (distance > _longestKill)
            {
                _longestKill = distance;
            }

            int w = Index(e.Weapon);
            if (w < 0)
            {
                return;
            }

            _byWeapon[w].Kills++;
            if (e.Headshot)
            {
                _byWeapon[w].Headshots++;
            }

            _byWeapon[w].KillDistanceSum += distance;
            if (distance > _byWeapon[w].LongestKill)
            {
                _byWeapon[w].LongestKill = distance;
            }
        }

        /// <summary>
        /// Ignores height: from (0,0,0) to (3,10,4) the result is 5.
        /// </summary>
        private static float FlatRange(System.Numerics.Vector3 from, System.Numerics.Vector3 to)
        {
            float dx = to.X - from.X;
            float dz = to.Z - from.Z;
            return MathF.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// The weapon number is used directly as the array index once it is inside the bounds.
        /// </summary>
        private int Index(int weapon)
        {
            return weapon < 0 || weapon >= _byWeapon.Length ? -1 : weapon;
        }
    }
}
