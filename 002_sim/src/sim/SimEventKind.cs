namespace Solrivio.Sim
{
    /// What a <see cref="SimEvent"/> reports. Sent as one byte on the wire.
    public enum SimEventKind : byte
    {
        ShotFired,
        Hit,
        Death,
        Respawn,
        DryFire,
        MeleeSwing,
        WeaponSwapped,
        ReloadStarted,
        ShellInserted,
        GrenadeThrown,
        GrenadeBounced,
        GrenadeExploded,
        Flashed,
        WeaponPickedUp,
        TagDropped,
        TagCollected,
        StreakEarned,
        StreakCalled,
        StreakRefused,
        UavSweep,
        StrikeImpact,
        MatchEnded,
    }
}
