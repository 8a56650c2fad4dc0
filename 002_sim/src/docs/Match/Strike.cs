using System.Numerics;

namespace Solrivio.Sim
{
    /// Which barrage a strike lays down.
    public enum StrikeKind : byte
    {
        Mortar,
        Airstrike,
    }

    /// A called barrage: a slot of `Sim.Strikes`, walked by `StrikeSim.Update`.
    public struct Strike
    {
        public bool Active;
        public int Id;
        public int Owner;
        public StrikeKind Kind;
        /// <summary>The caller's facing when called, degrees; orients the pattern.</summary>
        public float Yaw;
        public Vector3 Target;
        public int CallTick;
        /// <summary>Impacts already landed.</summary>
        public int Impacts;
    }
}
