using System;
using System.Collections.Generic;
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>
    /// Killstreaks: a UAV, a mortar and an airstrike, each earned at its own kill count within one LIFE,
    /// held as bits on the combatant and spent through weapon call slots 4-6. Every gate reads sim state
    /// only, so the same calls work on the server and the replay; predicted copies are skipped.
    /// </summary>
    public static class Killstreaks
    {
        public const int Capacity = 2;

        /// <summary>Weapon slots that call a streak.</summary>
        public const int CallSlotUav = 4;
        public const int CallSlotMortar = 5;
        public const int CallSlotAirstrike = 6;

        [ThreadStatic] static bool t_blastFromEarlierLife;

        public static int UavTicks(GameConfig cfg) =>
            Math.Max(1, (int)MathF.Round(cfg.UavSeconds * cfg.TickRate));

        public static int SweepTicks(GameConfig cfg) =>
            Math.Max(1, (int)MathF.Round(cfg.UavSweepSeconds * cfg.TickRate));

        /// <summary>The radar sweep marks every SweepTicks-th tick on the global tick clock.</summary>
        public static bool IsSweepTick(GameConfig cfg, int tick) => tick % SweepTicks(cfg) == 0;

        /// <summary>True while the combatant's radar is up.</summary>
        public static bool RadarOn(Sim sim, CombatantState s) =>
            sim != null && s != null && sim.Tick < s.RadarUntilTick;

        /// <summary>True while any ENEMY holds a live radar; without teams every other present combatant
        /// counts as an enemy.</summary>
        public static bool EnemyRadarOn(Sim sim, CombatantState s)
        {
            if (sim == null || s == null) return false;
            bool hasTeams = ModeRules.For(sim.Match.Mode).HasTeams;
            for (int i = 0; i < sim.Combatants.Count; i++)
            {
                CombatantState other = sim.Combatants[i];
                if (other == null || other.Id == s.Id || !other.Present) continue;
                if (hasTeams && other.Team == s.Team) continue;
                if (sim.Tick < other.RadarUntilTick) return true;
            }
            return false;
        }

        /// <summary>
        /// A UAV call: the caller and its present teammates get the radar for the grant's life — the caller
        /// alone without teams.
        /// </summary>
        static void GrantRadar(Sim sim, CombatantState caller)
        {
            int until = sim.Tick + UavTicks(sim.Config);
            if (!ModeRules.For(sim.Match.Mode).HasTeams)
            {
                if (caller.RadarUntilTick < until) caller.RadarUntilTick = until;
                return;
            }
            for (int i = 0; i < sim.Combatants.Count; i++)
            {
                CombatantState s = sim.Combatants[i];
                if (s != null && (s.Id == caller.Id || (s.Present && s.Team == caller.Team)) &&
                    s.RadarUntilTick < until)
                    s.RadarUntilTick = until;
            }
        }

        /// <summary>
        /// On a sweep tick every present combatant with a live radar raises one sweep event.
        /// </summary>
        static void UpdateRadar(Sim sim)
        {
            if (!IsSweepTick(sim.Config, sim.Tick)) return;
            for (int i = 0; i < sim.Combatants.Count; i++)
            {
                CombatantState s = sim.Combatants[i];
                if (s == null || !s.Present || sim.Tick >= s.RadarUntilTick) continue;
                sim.Events.Add(new SimEvent
                {
                    Kind = SimEventKind.UavSweep, Actor = s.Id, Target = -1
                });
            }
        }

        /// <summary>The held bit for one streak kind.</summary>
        public static byte BitOf(StreakKind kind) => (byte)(1 << (byte)kind);

        /// <summary>
        /// The damage slot a streak kind stamps on its kills: the negated call slot, which no real seat holds.
        /// </summary>
        public static int TagOf(StreakKind kind)
        {
            switch (kind)
            {
                case StreakKind.Mortar:    return -CallSlotMortar;
                case StreakKind.Airstrike: return -CallSlotAirstrike;
                default:                   return -CallSlotUav;
            }
        }

        /// <summary>Streaks run only when the config enables them and the match is on.</summary>
        public static bool On(Sim sim) => sim != null && sim.Config.KillstreaksEnabled && sim.MatchEnabled;

        /// <summary>Maps weapon slot 4/5/6 to a streak kind (UAV/Mortar/Airstrike); any other slot -> false + UAV.</summary>
        public static bool KindOfCallSlot(int weaponSlot, out StreakKind kind)
        {
            switch (weaponSlot)
            {
                case CallSlotUav:        kind = StreakKind.Uav;        return true;
                case CallSlotMortar:     kind = StreakKind.Mortar;     return true;
                case CallSlotAirstrike:  kind = StreakKind.Airstrike;  return true;
                default:                    kind = StreakKind.Uav;        return false;
            }
        }

        /// <summary>
        /// True for a streak kind's own damage slot (UAV -4, Mortar -5, Airstrike -6), never a real damager seat.
        /// </summary>
        public static bool IsStreakTag(int slot) =>
            slot == -CallSlotUav || slot == -CallSlotMortar || slot == -CallSlotAirstrike;

        /// <summary>
        /// Whether a kill with this damage slot counts toward the killer's streaks: always, unless it was a
        /// streak's own kill and cfg.StreakKillsCountTowardStreaks is off.
        /// </summary>
        public static bool CountsTowardStreak(GameConfig cfg, int deathSlot)
        {
            if (!IsStreakTag(deathSlot)) return true;
            return cfg != null && cfg.StreakKillsCountTowardStreaks;
        }

        /// <summary>True when the combatant HOLDS this streak (its held bits).</summary>
        public static bool Holds(CombatantState s, StreakKind kind) =>
            s != null && (s.StreaksHeld & BitOf(kind)) != 0;

        /// <summary>Set while a blast resolves for an earlier life; its kills then count toward no streak.</summary>
        internal static bool BlastFromEarlierLife { get => t_blastFromEarlierLife; set => t_blastFromEarlierLife = value; }

        internal static void CountKill(Sim sim, CombatantState attacker, CombatantState victim, int deathSlot)
        {
            if (sim == null || attacker == null || victim == null) return;
            if (sim.PredictOnlyId >= 0 || !On(sim) || sim.ResultFinal) return;
            if (attacker.Id == victim.Id || Damage.AreTeammates(attacker, victim)) return;
            // Only a living, present attacker can earn.
            if (!attacker.Alive || !attacker.Present) return;
            if (BlastFromEarlierLife) return;
            GameConfig cfg = sim.Config;
            if (!CountsTowardStreak(cfg, deathSlot)) return;
            int count = ++attacker.LifeKills;
            if (count == cfg.UavKills) Earn(sim, attacker, StreakKind.Uav);
            if (count == cfg.MortarKills) Earn(sim, attacker, StreakKind.Mortar);
            if (count == cfg.AirstrikeKills) Earn(sim, attacker, StreakKind.Airstrike);
        }

        static void Earn(Sim sim, CombatantState s, StreakKind kind)
        {
            byte bit = BitOf(kind);
            if ((s.StreaksHeld & bit) != 0) return;
            // Earning fills the streak's own held bit — spending it is the kind's call.
            s.StreaksHeld = (byte)(s.StreaksHeld | bit);
            sim.Events.Add(new SimEvent
            {
                Kind = SimEventKind.StreakEarned, Actor = s.Id, Target = -1, Slot = (byte)kind
            });
        }

        public static void Update(Sim sim)
        {
            Update(sim, null);
        }

        public static void Update(Sim sim, IReadOnlyList<InputCommand> commands)
        {
            if (sim == null || sim.PredictOnlyId >= 0) return;
            if (sim.ResultFinal)
            {
                // A final result clears every held streak and live radar.
                for (int i = 0; i < sim.Combatants.Count; i++)
                {
                    CombatantState z = sim.Combatants[i];
                    if (z != null && z.StreaksHeld != 0) z.StreaksHeld = 0;
                    if (z != null && z.RadarUntilTick != 0) z.RadarUntilTick = 0;
                }
            }
            if (commands != null)
            {
                for (int i = 0; i < sim.Combatants.Count; i++)
                {
                    CombatantState s = sim.Combatants[i];
                    if (s == null || s.Id >= commands.Count) continue;
                    // slot 4 = UAV, 5 = Mortar, 6 = Airstrike.
                    if (KindOfCallSlot(commands[s.Id].WeaponSlot, out StreakKind call)) Call(sim, s, call);
                }
            }
            UpdateRadar(sim);
            UpdateStrikes(sim);
        }

        /// <summary>Why a call of this kind cannot go ahead right now, or None.</summary>
        public static StreakRefusal CommonRefusal(Sim sim, CombatantState s, StreakKind kind)
        {
            if (!On(sim)) return StreakRefusal.StreaksOff;
            if (sim.ResultFinal) return StreakRefusal.ResultFinal;
            if (s == null || !s.Present) return StreakRefusal.NotPresent;
            if (!s.Alive) return StreakRefusal.NotAlive;
            if (!Holds(s, kind)) return StreakRefusal.NotHeld;
            if (s.Phase == WeaponPhase.Throwing || s.CookStart >= 0f) return StreakRefusal.Throwing;
            return StreakRefusal.None;
        }

        /// <summary>
        /// A streak CALL: a refusal spends nothing and says why; otherwise the held bit clears, the radar or
        /// strike goes out and one event says it.
        /// </summary>
        internal static StreakRefusal Call(Sim sim, CombatantState s, StreakKind kind)
        {
            StreakRefusal refused = CommonRefusal(sim, s, kind);
            Vector3 at = s?.Position ?? default;
            int strikeId = 0;
            if (refused == StreakRefusal.None)
            {
                if (kind == StreakKind.Uav)
                    GrantRadar(sim, s);
                else
                {
                    refused = StreakRefusal.NoTarget;
                    StrikeKind by = kind == StreakKind.Mortar
                        ? StrikeKind.Mortar : StrikeKind.Airstrike;
                    CallStrike(sim, s, by, ref refused, ref strikeId, ref at);
                }
            }
            if (refused != StreakRefusal.None)
            {
                // a refusal USES NOTHING and keeps the streak held
                sim.Events.Add(new SimEvent
                {
                    Kind = SimEventKind.StreakRefused, Actor = s?.Id ?? -1, Target = -1,
                    Slot = (byte)kind, Pellets = (byte)refused
                });
                return refused;
            }
            s.StreaksHeld &= (byte)~BitOf(kind);
            if (kind != StreakKind.Uav) s.FiredSinceSpawn = true;
            // Strength carries the caller's facing yaw as a fraction of a turn.
            sim.Events.Add(new SimEvent
            {
                Kind = SimEventKind.StreakCalled, Actor = s.Id, Target = -1, Slot = (byte)kind,
                Point = at, Strength = YawFraction(s.Yaw), Projectile = strikeId
            });
            return StreakRefusal.None;
        }

        /// <summary>Facing yaw as a [0,1) turn fraction.</summary>
        public static float YawFraction(float yawDeg)
        {
            float frac = yawDeg % 360f;
            if (frac < 0f) frac += 360f;
            float unit = frac / 360f;
            return unit >= 1f ? 0f : unit;
        }

        /// <summary>
        /// Hands a mortar or airstrike to the strike sim; on success returns its id and target point,
        /// otherwise its refusal.
        /// </summary>
        static void CallStrike(Sim sim, CombatantState caller, StrikeKind kind,
                               ref StreakRefusal refusal, ref int strikeId, ref Vector3 target)
        {
            refusal = StrikeSim.Call(sim, caller, kind, out Vector3 atPoint, out int id);
            if (refusal != StreakRefusal.None) return;
            strikeId = id;
            target = atPoint;
        }

        /// <summary>Strike housekeeping, once per tick.</summary>
        static void UpdateStrikes(Sim sim)
        {
            StrikeSim.Update(sim);
        }
    }
}
