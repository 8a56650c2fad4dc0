using System.Numerics;

namespace Solrivio.Sim
{
    /// The grenades a combatant throws.
    public enum ProjectileKind : byte
    {
        Frag,
        Flash,
    }

    /// A grenade in the air or at rest: a slot of `Sim.Projectiles`.
    public struct Projectile
    {
        public bool Active;
        public int Id;
        public int Owner;
        public ProjectileKind Kind;
        public Vector3 Position;
        public Vector3 Velocity;
        /// <summary>Ticks left on the fuse.</summary>
        public int FuseTicks;
        public int SpawnTick;
        public bool Resting;
        public int Bounces;
    }
}
