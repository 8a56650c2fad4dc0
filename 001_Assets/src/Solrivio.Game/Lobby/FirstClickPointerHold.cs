namespace Solrivio.Game;

/// <summary>Keeps the cursor free after a local match's play entry until the pointer is locked or
/// touch is used; once released, it stays released.</summary>
public sealed class FirstClickHold
{
    /// <summary>True once the pointer was locked or touch was used; stays true.</summary>
    public bool Released { get; private set; }

    public bool Holding { get; private set; }

    /// <summary>Frames the cursor was held.</summary>
    public int HeldFrames { get; private set; }

    /// <summary>Step once per frame. Returns <see cref="Holding"/>.</summary>
    public bool Step(in FirstClickHoldInputs i)
    {
        if (i.PointerLocked || i.Touch) Released = true;
        Holding = !Released && Wants(in i);
        if (Holding) HeldFrames++;
        return Holding;
    }

    public static bool Wants(in FirstClickHoldInputs i)
    {
        if (i.Networked) return false;
        if (i.Touch) return false;
        if (!i.HasPlayer) return false;
        if (PauseMenu.StandsAsideFor(i.Bench, i.NetSmoke, i.Script, i.UiTest) || i.OtherUnattended)
            return false;
        if (!i.ClockStarted || i.MatchOver) return false;
        if (i.TuningOpen || i.MenuShown) return false;
        return !i.PointerLocked;
    }
}
