/*
 * Tallies, per opposing player id, the hits and damage the local player dealt during the current
 * life, and across lives how often each player has killed the local player. Observe is fed the
 * sim's events. OnLocalDeath then freezes the killer's figures into a DeathFactsLine once per
 * death, and OnLocalRespawn clears the per-life counts for the next life. The static helpers turn
 * that line into banner text, and turn the killer's health into a band and an alpha. Four parallel
 * arrays indexed by player id hold the tallies, and Fit grows them together.
 */
using System.Text;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// What the local player did to whoever is about to kill them, gathered over their life, and — when
    /// they die — the figures for the death banner's second line.
    ///
    /// The tally runs on pure events: <see cref="OnLocalRespawn"/> clears the per-life counts, and
    /// <see cref="Reset"/> also clears how often each player has killed the local one.
    /// </summary>
    public sealed class DeathFacts
    {
        /// <summary>
        /// OnLocalDeath counts the current kill before it builds the line, so a killer becomes a
        /// nemesis on the second time they kill the local player.
        /// </summary>
        public const int NemesisFrom   = 2;
        public const string Separator  = "  ·  ";
        public const string HitWords   = "YOU HIT HIM ";
        public const string HitTimes   = "x";
        public const string DamageWords = " DMG";
        public const string NemesisWords = "HE HAS KILLED YOU ";
        public const string NemesisTimes = " TIMES";

        const int StartCapacity = 16;

        /// <summary>
        /// Index is the player id. Fit keeps all four arrays the same length. _lastHitTick starts
        /// at int.MinValue so that the first hit on any tick counts.
        /// </summary>
        int[]   _hits = new int[StartCapacity];
        float[] _damage = new float[StartCapacity];
        int[]   _lastHitTick = NewTicks(StartCapacity);
        int[]   _killedMe = new int[StartCapacity];

        /// <summary>
        /// While set, further death reports return the stored line without counting the kill again.
        /// OnLocalRespawn clears it.
        /// </summary>
        bool            _dead;
        DeathFactsLine  _last = DeathFactsLine.None;

        /// <summary>Above this share of health the killer's bar is in the health band.</summary>
        public static float HealthAbove = 0.5f;

        /// <summary>Below this share of health the killer's bar is in the danger band.</summary>
        public static float DangerUnder = 0.25f;

        /// <summary>The bar's alpha when the killer died too.</summary>
        public static float DiedTooAlpha = 0.35f;

        /// <summary>Restores the shipped bands.</summary>
        public static void ResetTuning()
        {
            HealthAbove = 0.5f;
            DangerUnder = 0.25f;
            DiedTooAlpha = 0.35f;
        }

        public bool Dead => _dead;
        public DeathFactsLine Last => _last;

        /// <summary>
        /// Ids outside the arrays read as zero rather than throwing, because the arrays only grow
        /// when an id is hit or makes a kill.
        /// </summary>
        public int HitsOn(int id)
        {
            if (id < 0 || id >= _hits.Length)
            {
                return 0;
            }
            return _hits[id];
        }

        public float DamageOn(int id)
        {
            if (id < 0 || id >= _damage.Length)
            {
                return 0.0f;
            }
            return _damage[id];
        }

        public int KillsOnYouBy(int id)
        {
            if (id < 0 || id >= _killedMe.Length)
            {
                return 0;
            }
            return _killedMe[id];
        }

        /// <summary>
        /// Only the local player's damaging, unprotected hits on someone else count. Several Hit
        /// events on one target in the same tick add one hit but sum all their damage. For example,
        /// three 10-damage events on tick 40 give hits +1 and damage +30.
        /// </summary>
        public void Observe(in SimEvent e, int tick, int localId)
        {
            if (e.Kind != SimEventKind.Hit)
            {
                return;
            }
            if (localId < 0 || e.Actor != localId)
            {
                return;
            }

            int target = e.Target;
            if (target < 0 || target == localId)
            {
                return;
            }
            // The negated compare also rejects NaN damage.
            if (e.Protected || !(e.Damage > 0.0f))
            {
                return;
            }

            Fit(target);
            if (_lastHitTick[target] != tick)
            {
                _lastHitTick[target] = tick;
                _hits[target]++;
            }
            _damage[target] += e.Damage;
        }

        /// <summary>
        /// Returns the number of characters appended. That is 0 with no killer, or with no hits and
        /// no nemesis. For example, Hits 3, Damage 45 and TimesKilledYou 2 give "YOU HIT HIM 3x  ·
        /// 45 DMG  ·  HE HAS KILLED YOU 2 TIMES".
        /// </summary>
        public static int AppendFacts(StringBuilder sb, in DeathFactsLine f)
        {
            if (sb == null || !f.HasKiller)
            {
                return 0;
            }

            int before = sb.Length;

            if (f.Hits > 0)
            {
                sb.Append(HitWords).Append(f.Hits).Append(HitTimes);
                sb.Append(Separator).Append(f.Damage).Append(DamageWords);
            }

            if (f.Nemesis)
            {
                // A nemesis-only line gets no leading separator, because one is added only after
                // the hit part.
                if (sb.Length > before)
                {
                    sb.Append(Separator);
                }
                sb.Append(NemesisWords).Append(f.TimesKilledYou).Append(NemesisTimes);
            }

            return sb.Length - before;
        }

        /// <summary>
        /// With the default bands, 0.6 gives Health, while 0.5 and 0.25 give Dim because the bounds
        /// are strict above and inclusive below, and 0.2 gives Danger. NaN fails both compares and
        /// lands in Danger.
        /// </summary>
        public static KillerVitalsBand Band(float health01)
        {
            if (health01 >= DangerUnder)
            {
                if (health01 > HealthAbove)
                {
                    return KillerVitalsBand.Health;
                }
                return KillerVitalsBand.Dim;
            }

            return KillerVitalsBand.Danger;
        }

        public static float BarAlpha(bool diedToo)
        {
            return diedToo ? DiedTooAlpha : 1f;
        }

        /// <summary>
        /// Zero, negative or NaN inputs give 0, and the share is capped at 1. For example, 150 of
        /// 100 gives 1 and 30 of 120 gives 0.25.
        /// </summary>
        public static float Health01(float health, float maxHealth)
        {
            if (!(maxHealth > 0.0f) || !(health > 0.0f))
            {
                return 0.0f;
            }

            float hp = health / maxHealth;
            return hp >= 1.0f ? 1.0f : hp;
        }

        public DeathFactsLine OnLocalDeath(int killerId, int localId)
        {
            if (_dead)
            {
                return _last;
            }
            _dead = true;

            // A suicide or unknown killer still marks the player dead, but counts no kill.
            if (killerId < 0 || killerId == localId)
            {
                _last = DeathFactsLine.None;  // no killer, so no second line
                return _last;
            }

            // The killer may never have been hit, so the arrays must be grown before the
            // increment.
            Fit(killerId);
            _killedMe[killerId]++;

            _last = new DeathFactsLine
            {
                KillerId = killerId,
                Hits = _hits[killerId],
                Damage = RoundDamage(_damage[killerId]),
                TimesKilledYou = _killedMe[killerId],
            };
            return _last;
        }

        /// <summary>
        /// _killedMe and _last are left alone, so nemesis counts carry across lives and Last still
        /// reports the previous death.
        /// </summary>
        public void OnLocalRespawn()
        {
            _dead = false;

            for (int i = 0; i < _hits.Length; i++)
            {
                _hits[i] = 0;
                _damage[i] = 0.0f;
                _lastHitTick[i] = int.MinValue;
            }
        }

        public void Reset()
        {
            OnLocalRespawn();
            for (int i = 0; i < _killedMe.Length; i++)
            {
                _killedMe[i] = 0;
            }
            _last = DeathFactsLine.None;
        }

        /// <summary>
        /// 12.5 becomes 13 and 12.49 becomes 12. Zero, negative and NaN become 0.
        /// </summary>
        public static int RoundDamage(float damage)
        {
            if (!(damage > 0.0f))
            {
                return 0;
            }
            return (int)(damage + 0.5f);  // damage is non-negative, so this is round-half-up
        }

        /// <summary>
        /// Doubles from the current length until the id fits. For example, length 16 and id 40 go
        /// to 32, then 64. New count slots start at zero and new tick slots at int.MinValue.
        /// Callers pass only non-negative ids.
        /// </summary>
        void Fit(int id)
        {
            if (id < _hits.Length)
            {
                return;
            }

            int size = _hits.Length;
            while (size <= id)
            {
                size *= 2;
            }

            _hits = Grow(_hits, size);
            _damage = Grow(_damage, size);
            _killedMe = Grow(_killedMe, size);

            int[] ticks = NewTicks(size);
            System.Array.Copy(_lastHitTick, ticks, _lastHitTick.Length);
            _lastHitTick = ticks;
        }

        static int[] Grow(int[] a, int n)
        {
            int[] b = new int[n];
            System.Array.Copy(a, b, a.Length);
            return b;
        }

        static float[] Grow(float[] a, int n)
        {
            float[] b = new float[n];
            System.Array.Copy(a, b, a.Length);
            return b;
        }

        static int[] NewTicks(int n)
        {
            int[] t = new int[n];
            for (int i = 0; i < n; i++)
            {
                t[i] = int.MinValue;
            }
            return t;
        }
    }
}
