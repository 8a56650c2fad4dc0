namespace Solrivio.Sim
{
    /// The stage of a shell-by-shell reload; None for a magazine reload.
    public enum ReloadStage : byte
    {
        None,
        Open,
        Insert,
        Close,
        Pump,
    }
}
