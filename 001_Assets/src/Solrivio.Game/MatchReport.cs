using System;
using System.Collections.Generic;
using Solrivio.Sim;

namespace Solrivio.Game
{
/// <summary>
/// The read-out at the end of a match: the player's own shooting numbers plus a line for whatever
/// they beat. Pure view-model, built once from things that already exist - the match's
/// tallies (<see cref="MatchStats"/>), the records COMPUTED before the match was added, and the
/// award field the results screen already maxes over. Nothing here writes to the profile: the old
/// records cannot be read back out afterwards, so the snapshot has to be taken BEFORE the save, by
/// the caller.
/// </summary>
public sealed class MatchReport
{
    /// <summary>False when no match stats exist - the screen draws nothing.</summary>
    public bool HasStats;

    /// <summary>False with nothing fired: accuracy is undefined, and a screen that says "0%" claims marksmanship.</summary>
    public bool HasShots;

    /// <summary>Hits over shots, clamp [0,1]. 0 when <see cref="HasShots"/> is false.</summary>
    public float Accuracy;

    /// <summary>Gun shots behind <see cref="Accuracy"/> only - melee excluded.</summary>
    public int GunShots;

    /// <summary>The longest run of kills with no death between them.</summary>
    public int BestStreak;

    /// <summary>Longest kill of the match, metres. 0 when there was no kill.</summary>
    public float LongestKill;

    /// <summary>Weapon index of the favourite gun, or -1 with no kills.</summary>
    public int TopGun = -1;

    /// <summary>That gun's kills this match - what it reads as next to the gun's name.</summary>
    public int TopGunKills;

    /// <summary>Accuracy beat the previously best recorded match. Always false with no history to beat.</summary>
    public bool AccuracyBest;

    /// <summary>The kill streak beat the previous best.</summary>
    public bool StreakBest;

    /// <summary>The longest kill beat the previous best.</summary>
    public bool LongestBest;

    /// <summary>True when any record fell this match.</summary>
    public bool AnyBest =>
        AccuracyBest || StreakBest || LongestBest;

    /// <summary>The local player's award-card titles this match, award order. Empty when they earned none.</summary>
    public List<AccoladeId> Accolades = new List<AccoladeId>();

    /// <summary>
    /// Medals and new mastery badges reached THIS match, as display names, medals first. Empty
    /// when nothing was reached - the end screen then draws no reward moment at all, which is the
    /// correct answer for most matches.
    /// </summary>
    public List<string> Earned = new List<string>();

    /// <summary>
    /// Fill the report. <paramref name="before"/> is <see cref="PersonalBests.From"/> taken BEFORE
    /// <see cref="PlayerStats.RecordMatch"/>; pass null for a player with no history (every
    /// comparison then reads false - a player's first match is not a personal best).
    /// <paramref name="after"/> is the profile after the match, used to find newly earned medals.
    /// </summary>
    public static MatchReport From(
        MatchStats stats, PersonalBests before, IReadOnlyList<PlayerMatch> field, int localId,
        ProfileData after = null)
    {
        var r = new MatchReport();
        if (stats == null) return r;
        r.HasStats = true;

        Solrivio.Game.Accolades.GunShots(stats, out int fired, out int hit);
        r.GunShots = fired;
        r.HasShots = fired > 0;
        r.Accuracy = fired > 0 ? Math.Min(1f, (float)hit / fired) : 0f;

        r.BestStreak = Math.Max(0, stats.BestStreak);
        r.LongestKill = float.IsNaN(stats.LongestKill) ? 0f : Math.Max(0f, stats.LongestKill);
        r.TopGun = Solrivio.Game.Accolades.TopGun(stats);
        r.TopGunKills = r.TopGun >= 0 ? stats.ByWeapon[r.TopGun].Kills : 0;

        // STRICTLY beat - equalling your best is not a record, and a first match has nothing to beat.
        if (before != null && before.HasHistory)
        {
            r.StreakBest = r.BestStreak > 0 && r.BestStreak > before.BestStreak;
            r.LongestBest = r.LongestKill > 0f && r.LongestKill > before.LongestKill;
            r.AccuracyBest = fired >= Solrivio.Game.Accolades.MinAccuracyShots && r.Accuracy > before.BestAccuracy;
        }

        r.Accolades = Solrivio.Game.Accolades.For(field, localId);

        // Diff the medal wall ONLY when both ends exist - without a post-match profile a diff
        // would announce medals from nothing at all.
        if (before != null && after != null)
            r.Earned = Mastery.NewlyEarned(before, after);
        return r;
    }
}
}
