namespace Solrivio.Game
{
    public sealed class ReloadCueEmitter
    {
        public SoundBank LeadBank;
        public void Update(Solrivio.Sim.CombatantState c, Solrivio.Sim.WeaponDef d, float t, bool ears, System.Numerics.Vector3 chest, GameAudio a) { }
    }
}
namespace Solrivio.Sim
{
    public static partial class RangeLayout
    {
        public static bool InArenaFireMask(System.Numerics.Vector3 p) { return false; }
    }
}
