namespace Solrivio.Sim
{
    /// The bars of a weapon's stat card.
    public enum WeaponStatBar
    {
        Damage,
        FireRate,
        Range,
        Accuracy,
        Mobility,
    }
}
