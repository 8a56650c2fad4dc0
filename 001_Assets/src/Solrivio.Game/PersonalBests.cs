using System;

namespace Solrivio.Game
{
/// <summary>
/// A snapshot of a player's records, taken BEFORE a match is added to them. Beating a record only
/// means something against the number it beat, so the payoff screen needs the old one in hand.
///
/// Computed rather than stored: the records come from the profile's own counters, and the accuracy
/// best also reads the recent-match strip. A second record that can fall out of step is a bug
/// waiting for a save.
///
/// SHOT-BACKED: a recent match's accuracy only counts from 30 shots up. 1-for-8 is 12%, and a
/// screen that can crown that a personal best does nothing for anyone but the number it crowns.
/// </summary>
public sealed class PersonalBests
{
    public bool HasHistory;
    public int BestStreak;
    public float LongestKill;
    public float BestAccuracy;

    public static PersonalBests From(ProfileData p)
    {
        var b = new PersonalBests();
        if (p == null)
        {
            b.Medals = new bool[Mastery.Medals.Length];
            b.Tiers = new int[ProfileBook.WeaponKeys.Length];
            return b;
        }
        b.HasHistory = p.Matches > 0;
        b.BestStreak = Math.Max(0, p.BestStreak);
        b.LongestKill = float.IsNaN(p.LongestKill) ? 0f : Math.Max(0f, p.LongestKill);

        float best = float.IsNaN(p.BestAccuracy) ? 0f : Math.Max(0f, p.BestAccuracy);
        if (p.Recent != null)
        {
            for (int i = 0; i < p.Recent.Count; i++)
            {
                MatchRow m = p.Recent[i];
                if (m != null && m.Shots >= Accolades.MinAccuracyShots && m.Accuracy > best)
                    best = m.Accuracy;
            }
        }
        b.BestAccuracy = best;

        b.Medals = Mastery.EarnedFlags(p);
        b.Tiers = Mastery.Tiers(p);
        return b;
    }

    /// <summary>
    /// Which medals this player had EARNED before the match. "Reaching" a medal you already held is
    /// not news - the end screen's job is to say something happened that had not happened before.
    /// </summary>
    public bool[] Medals = new bool[0];

    /// <summary>
    /// Each weapon's badge tier before the match, in <see cref="ProfileBook.WeaponKeys"/> order.
    /// Any tier ABOVE its snapshot value is a badge this match earned.
    /// </summary>
    public int[] Tiers = new int[0];
}
}
