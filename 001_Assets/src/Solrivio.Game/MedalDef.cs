using System;

namespace Solrivio.Game
{
/// <summary>How <see cref="Mastery.Progress"/> reads a medal's count: a plain count, or one with a unit suffix.</summary>
public enum MedalUnit { Count, Metres, Hours }

/// <summary>
/// One medal: a fixed display name (the badge), a one-line requirement telling the player what to do
/// to earn it, and how to measure their progress from a <see cref="ProfileData"/>. Immutable value -
/// built once and shared (never mutated), so there is nothing here that can drift or need resetting.
/// </summary>
public sealed class MedalDef
{
    /// <summary>The medal's badge text.</summary>
    public readonly string Title;

    /// <summary>The medal's condition in plain words, eg WIN 100 MATCHES.</summary>
    public readonly string Requirement;

    /// <summary>What <see cref="Mastery.Progress"/> appends after the numbers.</summary>
    public readonly MedalUnit Unit;

    /// <summary>
    /// The number that earns the medal, measured in <see cref="Measure"/>'s units - the counter
    /// itself, or metres / hours when <see cref="Unit"/> says so.
    /// </summary>
    public readonly double Target;

    /// <summary>Reads this medal's progress from a profile.</summary>
    readonly Func<ProfileData, double> _measure;

    public MedalDef(string title, string requirement, double target, MedalUnit unit,
        Func<ProfileData, double> measure)
    {
        Title = title;
        Requirement = requirement;
        Target = target;
        Unit = unit;
        _measure = measure;
     }

    /// <summary>The player's current count toward this medal, in <see cref="Unit"/>'s units. 0 for a null profile, a null measure, or a NaN/negative result.</summary>
    public double Measure(ProfileData p)
    {
        if (p == null || _measure == null) return 0d;
        double v = _measure(p);
        return double.IsNaN(v) || v < 0d ? 0d : v;
    }
}
}
