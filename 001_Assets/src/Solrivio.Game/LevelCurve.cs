using System;

namespace Solrivio.Game
{
/// <summary>XP, level and rank: 55 levels gated into 11 titles of 5, stretching from 1,000 XP (L2) to 411,750 XP (L55).</summary>
public static class LevelCurve
{
    public const int MaxLevel = 55;
    public const int LevelsPerRank = 5;
    public const int RankCount = 11;

    /// <summary>
    /// The rank names, lowest first - RECRUIT at level 1 through LEGEND at the top five levels.
    /// </summary>
    public static readonly string[] RankTitles =
        { "RECRUIT", "PRIVATE", "CORPORAL", "SERGEANT", "LIEUTENANT", "CAPTAIN",
          "MAJOR", "COLONEL", "BRIGADIER", "GENERAL", "LEGEND" };

    /// <summary>
    /// Cumulative XP needed to BE <paramref name="level"/>: 1,000 per level plus 125 for every
    /// pair of levels already climbed, so every threshold is one exact number.
    /// </summary>
    public static int CumulativeXp(int level)
    {
        long k = System.Math.Max(1, System.Math.Min(MaxLevel, level)) - 1;
        return (int)(1000L * k + 125L * k * (k - 1));
    }

    /// <summary>Level for a total XP value, clamped to 1..<see cref="MaxLevel"/> - the exact inverse of <see cref="CumulativeXp"/>.</summary>
    public static int LevelFor(int xp)
    {
        if (xp <= 0) return 1;
        // Closed form first: the quadratic's root, then walked exactly by the DEFINITION of the
        // curve so floating-point rounding can never read a level without its threshold met in full.
        double guess = 1 + System.Math.Floor((-875d + System.Math.Sqrt(765625d + 500d * xp)) / 250d);
        int level = (int)System.Math.Max(1, System.Math.Min(MaxLevel, guess));
        while (level < MaxLevel && CumulativeXp(level + 1) <= xp) level++;
        while (level > 1 && CumulativeXp(level) > xp) level--;
        return level;
    }

    /// <summary>
    /// Where <paramref name="xp"/> sits: its level, and the XP earned INSIDE that level over the way
    /// to the next (<see cref="LevelProgress.IntoLevel"/> / <see cref="LevelProgress.LevelSpan"/>).
    /// </summary>
    public static LevelProgress Progress(int xp)
    {
        var p = default(LevelProgress);
        p.Xp = System.Math.Max(0, xp);
        p.Level = LevelFor(p.Xp);
        p.IsMax = p.Level >= MaxLevel;
        int floor = CumulativeXp(p.Level);
        p.IntoLevel = p.Xp - floor;
        p.LevelSpan = p.IsMax ? 0 : CumulativeXp(p.Level + 1) - floor;
        return p;
    }

    /// <summary>Index into <see cref="RankTitles"/> for a level - 0..<see cref="RankCount"/>-1, safe for out-of-range input.</summary>
    public static int RankIndex(int level) =>
        (System.Math.Max(1, System.Math.Min(MaxLevel, level)) - 1) / LevelsPerRank;

    public static string RankTitle(int level) => RankTitles[RankIndex(level)];

    /// <summary>Rank title for a raw XP total.</summary>
    public static string RankTitleForXp(int xp) => RankTitle(LevelFor(xp));
}
}
