using System;

namespace Solrivio.Game
{
/// <summary>
/// What a recorded match added to a player's XP, and what that did to their level.
/// </summary>
public struct XpAward
{
    public int XpBefore;
    public int XpAfter;

    /// <summary>XP the match added.</summary>
    public int Gained => XpAfter - XpBefore;

    public LevelProgress Before => LevelCurve.Progress(XpBefore);
    public LevelProgress After => LevelCurve.Progress(XpAfter);

    /// <summary>True when the match carried the player across a level line.</summary>
    public bool LevelledUp => After.Level > Before.Level;
}

/// <summary>Where an XP total sits on the ladder; <see cref="Fraction"/> feeds the bars' width.</summary>
public struct LevelProgress
{
    public int Level;
    public int Xp;

    /// <summary>XP earned INSIDE this level, counting up from 0.</summary>
    public int IntoLevel;

    /// <summary>Width of this level - the XP from reaching it to reaching the next. 0 at max level.</summary>
    public int LevelSpan;

    /// <summary>True at <see cref="LevelCurve.MaxLevel"/> - there is no next level, and the bar reads as full.</summary>
    public bool IsMax;

    /// <summary>
    /// <see cref="IntoLevel"/> / <see cref="LevelSpan"/>, clamped to [0,1]. 1 at max level.
    /// </summary>
    public float Fraction =>
        IsMax || LevelSpan <= 0 ? 1f : Math.Min(1f, Math.Max(0f, (float)IntoLevel / LevelSpan));
}
}
