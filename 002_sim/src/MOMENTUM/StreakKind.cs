namespace Solrivio.Sim
{
    /// The killstreaks, in earn order. Each holds one bit of `CombatantState.StreaksHeld`.
    public enum StreakKind : byte
    {
        Uav,
        Mortar,
        Airstrike,
    }

    /// Why a streak call was refused; None when it went ahead.
    public enum StreakRefusal : byte
    {
        None,
        StreaksOff,
        ResultFinal,
        NotPresent,
        NotAlive,
        NotHeld,
        Throwing,
        NoTarget,
        OutOfRange,
        AirspaceFull,
    }
}
