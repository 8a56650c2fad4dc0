namespace Solrivio.Sim
{
    /// Where a kill-house run stands.
    public enum KillHouseState
    {
        Idle,
        Armed,
        Running,
        Finished,
    }
}
