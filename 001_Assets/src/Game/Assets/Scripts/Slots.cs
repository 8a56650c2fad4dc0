using System;

namespace Solrivio.Game
{
    /// What a weapon row's Strength says about where the gun came from: a
    /// pickup that swapped the held gun for one lying on the floor carries at
    /// least Floor (the sim's swap strength); an ammo pickup carries 0.
    public static class Slots
    {
        public const float Floor = 1f;
    }
}
