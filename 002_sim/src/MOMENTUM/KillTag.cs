using System.Numerics;

namespace Solrivio.Sim
{
    /// A kill tag lying where a victim fell (kill confirmed): a pool slot of `Sim.Tags`.
    public struct KillTag
    {
        public bool Active;
        public int Id;
        public sbyte VictimTeam;
        public int Killer;
        public int Victim;
        public Vector3 Position;
        public int DropTick;
    }
}
