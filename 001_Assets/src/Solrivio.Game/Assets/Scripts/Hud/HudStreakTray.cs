using Solrivio.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// Streak tray — the three reward tiles on keys 4/5/6. Labels, pip counts, tile
    /// state and refusal wording, all read from the sim and cached where they are text.
    /// </summary>
    public static class StreakTray
    {
        public const int Slots = 3;
        /// <summary>Most pips a streak row draws.</summary>
        public const int MaxPips = 12;

        /// <summary>
        /// Highest kill count with its own label; anything past it reads "STREAK 30+".
        /// </summary>
        public const int LabelCap = 30;

        private static string[] BuildLabels()
        {
            string[] labels = new string[LabelCap + 1];
            for (int i = 0; i < LabelCap; i++)
            {
                labels[i] = "STREAK " + i;
            }

            labels[LabelCap] = "STREAK " + LabelCap + "+";
            return labels;
        }

        /// <summary>The kill-tally tag for a life's kill count, from the cached table.</summary>
        public static string StreakLabel(int lifeKills)
        {
            if (lifeKills < 0)
            {
                lifeKills = 0;
            }

            if (lifeKills > LabelCap)
            {
                lifeKills = LabelCap;
            }

            return Labels[lifeKills];
        }

        private static string[][] BuildNextLabels()
        {
            string[][] table = new string[MaxPips + 1][];
            for (int total = 1; total <= MaxPips; total++)
            {
                table[total] = new string[total + 1];
                for (int lit = 0; lit <= total; lit++)
                {
                    table[total][lit] = "NEXT " + lit + "/" + total;
                }
            }

            return table;
        }

        /// <summary>
        /// "NEXT lit/total" from the cached table, so no string is built per frame. Both
        /// numbers are clamped: total to 1..<see cref="MaxPips"/>, kills to 0..total.
        /// </summary>
        public static string NextLabel(int lifeKills, int total)
        {
            if (total < 1)
            {
                total = 1;
            }

            if (total > MaxPips)
            {
                total = MaxPips;
            }

            if (lifeKills < 0)
            {
                lifeKills = 0;
            }

            if (lifeKills > total)
            {
                lifeKills = total;
            }

            return NextLabels[total][lifeKills];
        }

        /// <summary>The keycap label behind a kind — the tile's face.</summary>
        public static string KeyText(StreakKind kind)
        {
            return Keys[(int)kind];
        }

        /// <summary>The hand slot a kind is called from.</summary>
        public static int CallSlotOf(StreakKind kind)
        {
            return 4 + (int)kind;
        }

        /// <summary>The display name behind a kind.</summary>
        public static string NameText(StreakKind kind)
        {
            return Names[(int)kind];
        }

        /// <summary>Life kills to earn a kind in this mode.</summary>
        public static int KillsFor(GameConfig cfg, StreakKind kind)
        {
            switch (kind)
            {
                case StreakKind.Mortar:
                    return cfg.MortarKills;
                case StreakKind.Airstrike:
                    return cfg.AirstrikeKills;
                default:
                    return cfg.UavKills;
            }
        }

        /// <summary>Pips in the streak row: the highest threshold, clamped to 1..<see cref="MaxPips"/>.</summary>
        public static int PipCount(GameConfig cfg)
        {
            return Mathf.Clamp(Mathf.Max(cfg.UavKills, Mathf.Max(cfg.MortarKills, cfg.AirstrikeKills)), 1, MaxPips);
        }

        /// <summary>True when the pip is where a reward is earned.</summary>
        public static bool IsThreshold(GameConfig cfg, int pip)
        {
            return pip == cfg.UavKills || pip == cfg.MortarKills || pip == cfg.AirstrikeKills;
        }

        /// <summary>Visible only while there is a local player and streaks are on.</summary>
        public static bool Visible(Sim.Sim sim, CombatantState me)
        {
            return me != null && Killstreaks.On(sim);
        }

        /// <summary>A tile's state: held (in the hand but refused right now), ready,
        /// active (running, with <c>fraction</c> its remaining share) or locked.
        /// <c>fraction</c> is -1 in every state but active.</summary>
        public static StreakTileState StateOf(Sim.Sim sim, CombatantState me,
            StreakKind kind, out float fraction)
        {
            fraction = -1f;
            if (sim == null || me == null)
            {
                return StreakTileState.Locked;
            }

            if (Killstreaks.Holds(me, kind))
            {
                if (Killstreaks.CommonRefusal(sim, me, kind) != StreakRefusal.None)
                {
                    return StreakTileState.Held;
                }

                return StreakTileState.Ready;
            }

            Strike strike;
            if (kind == StreakKind.Uav)
            {
                if (!Killstreaks.RadarOn(sim, me))
                {
                    return StreakTileState.Locked;
                }

                int full = Killstreaks.UavTicks(sim.Config);
                int remaining = me.RadarUntilTick - sim.Tick;
                fraction = Mathf.Clamp01((float)remaining / full);
                return StreakTileState.Active;
            }

            if (OwnStrike(sim, me.Id, kind, out strike))
            {
                fraction = StrikeFraction(sim.Config, strike, sim.Tick);
                return StreakTileState.Active;
            }

            return StreakTileState.Locked;
        }

        /// <summary>My own strike in the air, if any — the first match is the answer.</summary>
        public static bool OwnStrike(Sim.Sim sim, int ownerId, StreakKind kind, out Strike found)
        {
            found = default(Strike);
            if (sim == null || kind == StreakKind.Uav)
            {
                return false;
            }

            StrikeKind wire = kind == StreakKind.Mortar ? StrikeKind.Mortar : StrikeKind.Airstrike;
            Strike[] strikes = sim.Strikes;
            for (int i = 0; i < strikes.Length; i++)
            {
                if (strikes[i].Active && strikes[i].Owner == ownerId && strikes[i].Kind == wire)
                {
                    found = strikes[i];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The strike's own drain, full at the call to empty at the last impact.
        /// </summary>
        public static float StrikeFraction(GameConfig cfg, in Strike s, int tick)
        {
            int count = StrikeSim.ImpactCount(cfg, s.Kind);
            int last = Mathf.Max(1, StrikeSim.ImpactTick(cfg, s.Kind, Mathf.Max(0, count - 1)));
            return Mathf.Clamp01(1f - (float)(tick - s.CallTick) / last);
        }

        /// <summary>The toast for a refused call; null for reasons that get none.</summary>
        public static string RefusalText(StreakRefusal reason)
        {
            switch (reason)
            {
                case StreakRefusal.NoTarget:
                    return "NO TARGET";
                case StreakRefusal.OutOfRange:
                    return "OUT OF RANGE";
                case StreakRefusal.AirspaceFull:
                    return "AIRSPACE FULL";
                case StreakRefusal.Throwing:
                    return "HANDS BUSY";
                default:
                    return null;
            }
        }

        /// <summary>The toast for an event, if it is the local player's refused call.</summary>
        public static string ToastFor(in SimEvent e, int localId)
        {
            if (e.Kind != SimEventKind.StreakRefused || localId < 0 || e.Actor != localId)
            {
                return null;
            }

            return RefusalText((StreakRefusal)e.Pellets);
        }

        private static readonly string[] Labels = BuildLabels();
        private static readonly string[] Keys = { "4", "5", "6" };
        private static readonly string[] Names = { "UAV", "MORTAR", "AIRSTRIKE" };
        private static readonly string[][] NextLabels = BuildNextLabels();
    }
}
