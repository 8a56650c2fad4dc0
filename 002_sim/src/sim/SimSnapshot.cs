/*
 * Holds one tick's match clock, mode, result and team tallies, plus every entity pool's slots and
 * its next-id counter, so a tick can be rebuilt from it. All arrays are sized once, either from
 * the pools' capacities or from the constructor's counts.
 */
namespace Solrivio.Sim
{
    /// <summary>The rollback-relevant state of a <see cref="Sim"/> at one tick (<see cref="Sim.Capture"/>,
    /// <see cref="Sim.Restore"/>). Allocated once by <see cref="Sim.NewSnapshot"/> and reused.</summary>
    public sealed class SimSnapshot
    {
        public int Tick;
        public float Time;
        public MatchMode Mode;
        public float MatchElapsed;
        public bool MatchEnded;
        public int WinnerId = -1;
        public int WinnerTeam = -1;
        public readonly int[] TeamKills = new int[2];
        public readonly int[] TeamBanked = new int[2];

        public int NextProjectileId;
        /// <summary>
        /// Every pool slot is kept, inactive ones included, so slot indices line up with the live
        /// pool's.
        /// </summary>
        public readonly Projectile[] Projectiles = new Projectile[ProjectileSim.Capacity];
        public int NextDropId;
        public readonly DroppedWeapon[] Drops = new DroppedWeapon[20];
        public int NextTagId;
        public readonly KillTag[] Tags = new KillTag[KillTags.Capacity];
        public int NextStrikeId;
        public readonly Strike[] Strikes = new Strike[Killstreaks.Capacity];

        public int CombatantCount;
        /// <summary>
        /// The array length is the capacity and CombatantCount is stored apart from it.
        /// </summary>
        public readonly CombatantState[] Combatants;
        public readonly float[] SpawnLastUsed;

        public SimSnapshot(int combatantCapacity, int spawnCount)
        {
            // A negative count gives an empty array rather than throwing.
            Combatants = new CombatantState[combatantCapacity < 0 ? 0 : combatantCapacity];
            for (int i = 0; i < Combatants.Length; i++)
                Combatants[i] = new CombatantState { Rng = new DeterministicRng(0u) };
            SpawnLastUsed = new float[spawnCount < 0 ? 0 : spawnCount];
        }
    }
}
