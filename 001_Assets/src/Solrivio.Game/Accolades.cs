using System;
using System.Collections.Generic;
using Solrivio.Sim;

namespace Solrivio.Game
{
/// <summary>One scoreboard data point: which player, and the stats they finished the match with.</summary>
public sealed class PlayerMatch
{
    public readonly int Id;
    public readonly MatchStats Stats;
    public PlayerMatch(int id, MatchStats stats) { Id = id; Stats = stats; }
}

/// <summary>
/// Post-match awards. The scoreboard already holds every number needed - each accolade is a
/// comparison across the fielded players, highest value first. This owns the award CATALOGUE
/// (what exists, how to find its number, what it wins). Presentation lives in the end-match
/// screens, which read these tables so the two never drift apart.
/// </summary>
public static class Accolades
{
    public const int Count = 7;

    /// <summary>A LONG SHOT is a real one - a "kill" from 3 m away is a point-blank tap, not a feat.</summary>
    public const float LongshotMinMetres = 15f;

    /// <summary>SHARPSHOOTER needs a real sample: one lucky pistol shot is not an accuracy leader.</summary>
    public const int MinAccuracyShots = 30;

    // FLASHY - at least two enemies flashed.
    public const int FlashyMin = 2;

    // HEADHUNTER - three headshot KILLS.
    public const int HeadhunterMin = 3;

    // ON A ROLL is three uninterrupted kills - the shape of a push, not a lucky angle.
    public const int OnARollMin = 3;

    // GRENADIER - at least two grenade kills.
    public const int GrenadierMin = 2;

    /// <summary>WINGMAN needs at least three assists.</summary>
    public const int WingmanMin = 3;

    static readonly string[] TitleTable =
    {
        "LONGSHOT", "SHARPSHOOTER", "FLASHY", "HEADHUNTER", "ON A ROLL", "GRENADIER", "WINGMAN",
    };

    static readonly string[] DescriptionTable =
    {
        "THE LONGEST KILL OF THE MATCH",
        "THE BEST ACCURACY OF THE MATCH",
        "THE MOST ENEMIES FLASHED",
        "THE MOST HEADSHOT KILLS",
        "THE LONGEST KILL STREAK",
        "THE MOST GRENADE KILLS",
        "THE MOST ASSISTS",
    };

    static readonly string[] ReasonTable =
    {
        "LONGEST KILL", "BEST ACCURACY", "ENEMIES FLASHED", "MOST HEADSHOTS",
        "BEST STREAK", "GRENADE KILLS", "MOST ASSISTS",
    };

    /// <summary>
    /// WHY THIS CARD EXISTS, in two words or one - the card's small caption. Empty for ids out of
    /// range, so a stale value can never index past the end.
    /// </summary>
    public static string Reason(AccoladeId id)
    {
        int i = (int)id;
        return i >= 0 && i < ReasonTable.Length ? ReasonTable[i] : "";
    }

    /// <summary>A title's full name. Empty for an id out of range.</summary>
    public static string Title(AccoladeId id)
    {
        int i = (int)id;
        return i >= 0 && i < TitleTable.Length ? TitleTable[i] : "";
    }

    /// <summary>A title's caption, e.g. "THE LONGEST KILL OF THE MATCH". Empty for an id out of range.</summary>
    public static string Description(AccoladeId id)
    {
        int i = (int)id;
        return i >= 0 && i < DescriptionTable.Length ? DescriptionTable[i] : "";
    }

    /// <summary>
    /// An accolade's number and whether it counts as something to shout about. A floor keeps a
    /// title from going to a player who did nothing of the kind (no headshots = no HEADHUNTER).
    /// </summary>
    public static bool TryMeasure(AccoladeId id, MatchStats s, out float value)
    {
        value = 0f;
        if (s == null) return false;
        switch (id)
        {
            case AccoladeId.Longshot:
                value = s.LongestKill;
                return !float.IsNaN(value) && value >= LongshotMinMetres;
            case AccoladeId.Sharpshooter:
                GunShots(s, out int fired, out int hit);
                if (fired < MinAccuracyShots) return false;
                value = (float)hit / fired;
                return true;
            case AccoladeId.Flashy:
                value = s.EnemiesFlashed;
                return s.EnemiesFlashed >= FlashyMin;
            case AccoladeId.Headhunter:
                value = s.Headshots;
                return s.Headshots >= HeadhunterMin;
            case AccoladeId.OnARoll:
                value = s.BestStreak;
                return s.BestStreak >= OnARollMin;
            case AccoladeId.Grenadier:
                value = s.GrenadeKills;
                return s.GrenadeKills >= GrenadierMin;
            case AccoladeId.Wingman:
                value = s.Assists;
                return s.Assists >= WingmanMin;
            default:
                return false;
        }
    }

    /// <summary>
    /// Whether <paramref name="playerId"/> won this accolade: their number qualifies, and nobody
    /// else's beats it. A tie does not take the award away - every tied player wins it.
    /// </summary>
    public static bool Wins(AccoladeId id, IReadOnlyList<PlayerMatch> field, int playerId)
    {
        if (field == null) return false;
        float mine = 0f;
        bool qualifies = false;
        for (int i = 0; i < field.Count; i++)
        {
            PlayerMatch p = field[i];
            if (p == null || p.Id != playerId) continue;
            qualifies = TryMeasure(id, p.Stats, out mine);
            break;
        }
        if (!qualifies) return false;
        for (int i = 0; i < field.Count; i++)
        {
            PlayerMatch p = field[i];
            if (p == null || p.Id == playerId) continue;
            if (TryMeasure(id, p.Stats, out float theirs) && theirs > mine) return false;
        }
        return true;
    }

    /// <summary>Every accolade this player won, in award order. Ordered because the end screen flips the cards down one at a time.</summary>
    public static List<AccoladeId> For(IReadOnlyList<PlayerMatch> field, int playerId)
    {
        var won = new List<AccoladeId>(Count);
        for (int i = 0; i < Count; i++)
        {
            AccoladeId id = (AccoladeId)i;
            if (Wins(id, field, playerId)) won.Add(id);
        }
        return won;
    }

    /// <summary>
    /// The player's shots with guns - the accuracy an accolade or the scoreboard quotes.
    /// Melee weapons are EXCLUDED.
    /// </summary>
    public static void GunShots(MatchStats s, out int fired, out int hit)
    {
        fired = 0;
        hit = 0;
        if (s == null || s.ByWeapon == null) return;
        for (int w = 0; w < s.ByWeapon.Length; w++)
        {
            if (ProfileBook.IsMelee(w)) continue;
            fired += Math.Max(0, s.ByWeapon[w].BulletsFired);
            hit += Math.Max(0, s.ByWeapon[w].BulletsHit);
        }
    }

    /// <summary>Hits over fired guns, in [0,1]. 0 with no shots - honest absence, not perfection.</summary>
    public static float GunAccuracy(MatchStats s)
    {
        GunShots(s, out int fired, out int hit);
        return fired > 0 ? Math.Min(1f, (float)hit / fired) : 0f;
    }

    /// <summary>
    /// The weapon behind most of this player's kills - a tie goes to the one fired most.
    /// -1 with no kills.
    /// </summary>
    public static int TopGun(MatchStats s)
    {
        if (s == null || s.ByWeapon == null) return -1;
        int best = -1;
        for (int w = 0; w < s.ByWeapon.Length; w++)
        {
            WeaponTally t = s.ByWeapon[w];
            if (t.Kills <= 0) continue;
            if (best < 0) best = w;
            else
            {
                WeaponTally b = s.ByWeapon[best];
                if (t.Kills > b.Kills || (t.Kills == b.Kills && t.BulletsFired > b.BulletsFired))
                    best = w;
            }
        }
        return best;
    }

}
}
