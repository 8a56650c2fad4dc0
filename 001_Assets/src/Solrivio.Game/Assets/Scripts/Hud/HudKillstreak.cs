using System.Runtime.CompilerServices;
using Solrivio.Sim;
using Solrivio.Game.Net;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Readout logic for the streak tray. Which kill clears which reward is sim
    /// business (<see cref="Killstreaks"/>); this only asks what each state <i>is</i>.
    /// </summary>
    public static class StreakView
    {
        /// <summary>
        /// True when the radar earned by me is running, as the sim's killstreak rules see it.
        /// </summary>
        public static bool MyRadarOn(Sim.Sim sim, CombatantState me)
        {
            return Killstreaks.RadarOn(sim, me);
        }

        /// <summary>
        /// True when the enemy's UAV is showing for <i>me</i>. On a client that is the
        /// client core's replicated flag; without a client core the local sim derives it.
        /// </summary>
        public static bool EnemyRadarOn(Sim.Sim sim, CombatantState me)
        {
            return EnemyRadarOn(sim, me, NetSession.ClientCore);
        }

        /// <summary>
        /// Seam form — production passes the process's client core; a test can pass its
        /// own, or null to read the local sim.
        /// </summary>
        public static bool EnemyRadarOn(Sim.Sim sim, CombatantState me, Sim.Net.NetClientCore client)
        {
            if (sim == null || me == null)
            {
                return false;
            }

            if (client != null)
            {
                return client.EnemyRadarOn;
            }

            return Killstreaks.EnemyRadarOn(sim, me);
        }

        /// <summary>
        /// Whose reward counts as mine? Me, in a mode without teams; anyone on my team
        /// in a team mode.
        /// </summary>
        public static bool IsFriendlyOwner(Sim.Sim sim, CombatantState me, int ownerId)
        {
            if (sim == null || me == null)
            {
                return false;
            }

            if (ownerId == me.Id)
            {
                return true;
            }

            if (!ModeRules.For(sim.Match.Mode).HasTeams)
            {
                return false;
            }

            if (ownerId < 0 || ownerId >= sim.Combatants.Count)
            {
                return false;
            }

            CombatantState owner = sim.Combatants[ownerId];
            return owner != null && owner.Team == me.Team;
        }
    }
}
