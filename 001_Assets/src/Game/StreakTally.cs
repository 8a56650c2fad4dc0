/*
 * Counts killstreak activity from the sim's current event list: streaks earned, called and refused
 * by tracked bots, kills made with strikes, and what became of tracked bots caught under a strike.
 * A bot is tracked when the id-to-tier table given at construction holds a non-negative tier for
 * it, and that tier indexes the four-entry per-tier counters. Each Observe call folds the events
 * in, opens threat records through NoteCall when a non-zero streak slot is called, and then
 * resolves records whose strike has ended. AppendTokens writes the totals out as text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Killstreak tally for a soak match: streaks earned, called and refused, streak kills,
    /// and how bots threatened by a strike fared. Purely an observer: <see cref="Observe"/>
    /// only reads the sim.
    /// </summary>
    public sealed class StreakTally
    {
        /// <summary>Threat memory bound: slots are recycled once resolved.</summary>
        public const int ThreatCap = 64;

        /// <summary>A ceiling this close above a bot's eye counts as a roof.</summary>
        public const float RoofReach = 60f;

        /// <summary>
        /// _tier maps a combatant id to a tier, and a negative entry marks a combatant this tally
        /// ignores. _ids bounds every id lookup.
        /// </summary>
        readonly int[] _tier;
        readonly int _ids;

        public int Refused { get; private set; }
        public int Kills { get; private set; }
        public int StreakKills { get; private set; }
        public int SelfStreakKills { get; private set; }
        public int TeamStreakKills { get; private set; }
        public int ThreatsDropped { get; private set; }
        public int ThreatsOverflow { get; private set; }

        /// <summary>
        /// Earned and Called are indexed by streak slot 0 to 2, written as U, M and A. The other
        /// three arrays are indexed by tier 0 to 3.
        /// </summary>
        public readonly int[] Earned = new int[3];
        public readonly int[] Called = new int[3];
        public readonly int[] Threats = new int[4];
        public readonly int[] Escapes = new int[4];
        public readonly int[] StrikeDeaths = new int[4];

        /// <summary>
        /// Four parallel arrays form a fixed pool of threat records. Slot r holds the strike id,
        /// the bot id and whether that bot died to the strike, and is live only while _thUsed[r] is
        /// set.
        /// </summary>
        readonly int[] _thStrike = new int[ThreatCap];
        readonly int[] _thBot = new int[ThreatCap];
        readonly bool[] _thDied = new bool[ThreatCap];
        readonly bool[] _thUsed = new bool[ThreatCap];

        public StreakTally(int[] tierOfId)
        {
            // A null table behaves as empty, so no id counts as ours.
            _tier = tierOfId ?? Array.Empty<int>();
            _ids = _tier.Length;
        }

        public bool Ours(int id)
        {
            return id >= 0 && id < _ids && _tier[id] >= 0;
        }

        public int Pending
        {
            get
            {
                int n = 0;
                for (int i = 0; i < ThreatCap; i++)
                {
                    if (_thUsed[i])
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        /// <summary>Fold one frame's events in and judge the threat records. Plain reads only.</summary>
        public void Observe(Sim.Sim sim)
        {
            if (sim == null)
            {
                return;
            }
            IReadOnlyList<SimEvent> evs = sim.Events.Items;
            int n = sim.Events.Count;
            IReadOnlyList<CombatantState> combatants = sim.Combatants;
            bool teams = ModeRules.For(sim.Match.Mode).HasTeams;
            // Holds the projectile id of the latest StrikeImpact seen earlier in these events. A
            // strike death only marks threat records of that strike, and before any impact,
            // int.MinValue matches none.
            int hitStrike = int.MinValue;
            for (int i = 0; i < n; i++)
            {
                SimEvent e = evs[i];
                switch (e.Kind)
                {
                    case SimEventKind.StreakEarned:
                        if (Ours(e.Actor) && e.Slot >= 0 && e.Slot < Earned.Length)
                        {
                            Earned[e.Slot]++;
                        }
                        break;
                    case SimEventKind.StreakCalled:
                        if (e.Slot >= 0 && e.Slot < Called.Length)
                        {
                            if (Ours(e.Actor))
                            {
                                Called[e.Slot]++;
                            }
                            // A call on slot 0 opens no threat records. Other slots do so whoever
                            // called, because NoteCall filters the bots, not the caller.
                            if (e.Slot != 0)
                            {
                                NoteCall(sim, e.Projectile);
                            }
                        }
                        break;
                    case SimEventKind.StreakRefused:
                        if (!Ours(e.Actor))
                        {
                            break;
                        }
                        Refused++;
                        break;
                    case SimEventKind.StrikeImpact:
                        hitStrike = e.Projectile;
                        break;
                    case SimEventKind.Death:
                        // Deaths that lack either an actor or a target are skipped entirely.
                        if (e.Actor < 0 || e.Target < 0)
                        {
                            break;
                        }
                        bool fromStrike = StrikeSim.IsStrikeTag(e.Slot);
                        // Self-kills are counted only when a strike caused them and never enter
                        // Kills, so streak_kill_pct covers kills of others only.
                        if (e.Actor == e.Target)
                        {
                            if (fromStrike)
                            {
                                SelfStreakKills++;
                            }
                            break;
                        }
                        Kills++;
                        if (fromStrike)
                        {
                            StreakKills++;
                            // Team kills count only in team modes and only when both ids fall
                            // inside the combatant list.
                            if (teams && e.Actor < combatants.Count
                                    && e.Target < combatants.Count
                                    && combatants[e.Actor].Team == combatants[e.Target].Team)
                            {
                                TeamStreakKills++;
                            }
                            for (int r = 0; r < ThreatCap; r++)
                            {
                                if (_thUsed[r] && _thStrike[r] == hitStrike && _thBot[r] == e.Target)
                                {
                                    _thDied[r] = true;
                                }
                            }
                        }
                        break;
                }
            }
            // Resolving after the event loop lets a death and its strike's end in the same call
            // count as a strike death rather than a drop.
            Resolve(sim);
        }

        /// <summary>
        /// A call just started. Records every live bot of ours, other than the caller and its
        /// friends, that stands inside the strike's footprint, unless a roof keeps the strike's
        /// damage there below its health.
        /// </summary>
        public void NoteCall(Sim.Sim sim, int strikeId)
        {
            // Returns without a record when no active strike carries the id.
            Strike[] strikes = sim.Strikes;
            int idx = -1;
            for (int s = 0; s < strikes.Length; s++)
            {
                if (strikes[s].Active && strikes[s].Id == strikeId)
                {
                    idx = s;
                    break;
                }
            }
            if (idx < 0)
            {
                return;
            }
            Strike strike = strikes[idx];
            GameConfig cfg = sim.Config;
            IReadOnlyList<CombatantState> combatants = sim.Combatants;
            // An owner id outside the list leaves owner null, which skips the friendly check, so
            // every tracked bot other than the owner index stays a candidate.
            CombatantState owner = strike.Owner >= 0 && strike.Owner < combatants.Count
                ? combatants[strike.Owner]
                : null;
            for (int i = 0; i < combatants.Count && i < _ids; i++)
            {
                if (!Ours(i) || i == strike.Owner)
                {
                    continue;
                }
                CombatantState bot = combatants[i];
                if (bot == null || !bot.Alive)
                {
                    continue;
                }
                if (owner != null && Damage.IsFriendly(cfg, owner, bot))
                {
                    continue;
                }
                if (!BotBrain.StrikeFootprintHolds(cfg, strike, bot.Position, bot.Health))
                {
                    continue;
                }
                // The roof test casts straight up from the eye for RoofReach units. A bot under
                // cover is left out only if StrikeDamageHere is below its health, so a roof that
                // still lets a lethal hit through keeps the record.
                bool lowRoof = sim.World.Raycast(bot.EyePosition(cfg),
                    new System.Numerics.Vector3(0f, 1f, 0f), RoofReach);
                if (lowRoof && BotBrain.StrikeDamageHere(bot, sim, cfg) < bot.Health)
                {
                    continue;
                }
                // Takes the lowest free slot. When all ThreatCap slots are live, the bot is
                // counted in ThreatsOverflow and not tracked.
                int r = -1;
                for (int k = 0; k < ThreatCap; k++)
                {
                    if (!_thUsed[k])
                    {
                        r = k;
                        break;
                    }
                }
                if (r < 0)
                {
                    ThreatsOverflow++;
                    continue;
                }
                _thUsed[r] = true;
                _thStrike[r] = strikeId;
                _thBot[r] = i;
                _thDied[r] = false;
                Threats[_tier[i]]++;
            }
        }

        /// <summary>A record resolves once its call is gone: still alive is an escape.</summary>
        void Resolve(Sim.Sim sim)
        {
            Strike[] strikes = sim.Strikes;
            IReadOnlyList<CombatantState> combatants = sim.Combatants;
            for (int r = 0; r < ThreatCap; r++)
            {
                if (!_thUsed[r])
                {
                    continue;
                }
                // A record stays open while its strike id is still active in the sim's strike
                // array.
                bool alive = false;
                for (int s = 0; s < strikes.Length; s++)
                {
                    if (strikes[s].Active && strikes[s].Id == _thStrike[r])
                    {
                        alive = true;
                        break;
                    }
                }
                if (alive)
                {
                    continue;
                }
                _thUsed[r] = false;
                int bot = _thBot[r];
                int tier = _tier[bot];
                // Once the strike is gone, a death marked during Observe counts as a strike death
                // and a bot still alive counts as an escape. A bot that is dead or missing for any
                // other reason counts as a drop.
                if (_thDied[r])
                {
                    StrikeDeaths[tier]++;
                }
                else if (bot < combatants.Count && combatants[bot] != null && combatants[bot].Alive)
                {
                    Escapes[tier]++;
                }
                else
                {
                    ThreatsDropped++;
                }
            }
        }

        /// <summary>Percent of a tier's resolved threats that escaped: NaN when none resolved.</summary>
        public float EscapePercent(int tier)
        {
            // Drops are left out of the ratio, so 3 escapes and 1 strike death give 75.
            int threats = Escapes[tier] + StrikeDeaths[tier];
            return threats <= 0 ? float.NaN : Escapes[tier] * 100f / threats;
        }

        /// <summary>Appends the tally as space-separated key/value tokens.</summary>
        public void AppendTokens(StringBuilder sb, int presses, int plans,
            int fallbacks, int giveUps, int radarLeads, int flees)
        {
            // Slot tokens come out as " key U:n M:n A:n". Presses, plans, fallbacks, give-ups,
            // radar leads and flees are supplied by the caller and only written here.
            sb.Append(" streak_earned U:").Append(Earned[0]).Append(" M:").Append(Earned[1])
                .Append(" A:").Append(Earned[2]);
            sb.Append(" streak_called U:").Append(Called[0]).Append(" M:").Append(Called[1])
                .Append(" A:").Append(Called[2]);
            // streak_kill_pct prints na instead of dividing when there were no kills.
            sb.Append(" streak_refused ").Append(Refused)
                .Append(" streak_presses ").Append(presses)
                .Append(" strike_plans ").Append(plans)
                .Append(" strike_fallbacks ").Append(fallbacks)
                .Append(" strike_aim_giveups ").Append(giveUps)
                .Append(" radar_leads ").Append(radarLeads)
                .Append(" streak_kills ").Append(StreakKills)
                .Append(" streak_kill_pct ")
                .Append(Kills > 0 ? SoakTally.Num(StreakKills * 100f / Kills, "F1") : "na")
                .Append(" streak_self_kills ").Append(SelfStreakKills)
                .Append(" streak_team_kills ").Append(TeamStreakKills);
            AppendPerTier(sb, "strike_threats", Threats);
            AppendPerTier(sb, "strike_escapes", Escapes);
            AppendPerTier(sb, "strike_deaths", StrikeDeaths);
            sb.Append(" strike_escape_pct");
            for (int t = 0; t < 4; t++)
            {
                sb.Append(' ').Append(SoakTally.TierLetters[t]).Append(':')
                    .Append(SoakTally.Num(EscapePercent(t), "F1"));
            }
            sb.Append(" strike_flees ").Append(flees)
                .Append(" strike_threats_dropped ").Append(ThreatsDropped);
            // The overflow token appears only when some threat went untracked, so its absence
            // means none overflowed.
            if (ThreatsOverflow > 0)
            {
                sb.Append(" strike_threats_overflow ").Append(ThreatsOverflow);
            }
        }

        /// <summary>
        /// Writes one key followed by four entries, each a tier letter, a colon and that tier's
        /// count.
        /// </summary>
        static void AppendPerTier(StringBuilder sb, string key, int[] values)
        {
            sb.Append(' ').Append(key);
            for (int t = 0; t < 4; t++)
            {
                sb.Append(' ').Append(SoakTally.TierLetters[t]).Append(':').Append(values[t]);
            }
        }
    }
}
