namespace Solrivio.Sim
{
    public static partial class RangeLayout
    {
        public static bool InArenaFireMask(System.Numerics.Vector3 p) { return false; }
    }
}
