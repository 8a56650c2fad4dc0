namespace Solrivio.Sim
{
    /// The match's rule set (`ModeRules`).
    public enum MatchMode : byte
    {
        FreeForAll,
        TeamDeathmatch,
        KillConfirmed,
    }
}
