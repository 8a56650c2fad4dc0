namespace Solrivio.Game;

/// <summary>Tunable thresholds for the connection watch (<see cref="NetStatusWatch"/>).</summary>
public static class NetStatusTuning
{
    public const float DefaultStaleAfterSeconds = 0.25f;
    public const float DefaultResyncHoldSeconds = 2f;

    /// <summary>Seconds without a snapshot before the link reads as stale.</summary>
    public static float StaleAfterSeconds = DefaultStaleAfterSeconds;
    /// <summary>Seconds the warning stays up after a resync.</summary>
    public static float ResyncHoldSeconds = DefaultResyncHoldSeconds;
    public static bool GhostBars = true;

    public static void ResetTuning()
    {
        StaleAfterSeconds = DefaultStaleAfterSeconds;
        ResyncHoldSeconds = DefaultResyncHoldSeconds;
        GhostBars = true;
    }
}
