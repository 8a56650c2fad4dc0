using System;
using System.Collections.Generic;
using System.Globalization;

namespace Solrivio.Game
{
/// <summary>
/// Mastery + medals: the lifetime record turned into collectibles, computed from the profile's
/// EXISTING counters (kills, wins, matches, headshots, streaks, bests) - nothing new is stored, and
/// recording a match earns a medal simply because its counter went past the target.
///
/// Medals, fixed order: the kill ladder, a matches-WON ladder and a matches-FINISHED ladder, the
/// headshot ladder, the streak ladder, a 35 m and a 60 m kill, assists, grenade kills, knife kills,
/// landed hits, one kill with EVERY weapon, gold mastery on any gun, and time served. Each progress
/// line reads "current / target", with a unit when the medal is about distance or time.
///
/// MASTERY is per weapon in ProfileBook.WeaponKeys - its kill count earns a growing badge (Tiers).
/// </summary>
public static class Mastery
{
    public const int NoTier = 0;
    public const string EarnedLabel = "EARNED";

    // The kill counts for each mastery badge, lowest first.
    public static readonly int[] TierKills = new int[] { 25, 100, 250, 500 };
    public static readonly string[] TierTitles = new string[] { "BRONZE", "SILVER", "GOLD", "DIAMOND" };
    public static int MaxTier { get { return TierKills.Length; } }

    // THE EMPTY BADGE: shown for a row that has no mastery.
    static readonly string Dash = "—";

    public static readonly MedalDef[] Medals = new MedalDef[]
    {
        new MedalDef("FIRST BLOOD", "YOUR FIRST KILL", 1, MedalUnit.Count, p => p.Kills),
        new MedalDef("HUNDRED CLUB", "100 KILLS", 100, MedalUnit.Count, p => p.Kills),
        new MedalDef("THOUSAND CLUB", "1,000 KILLS", 1000, MedalUnit.Count, p => p.Kills),
        new MedalDef("WAR MACHINE", "5,000 KILLS", 5000, MedalUnit.Count, p => p.Kills),
        new MedalDef("FIRST WIN", "WIN A MATCH", 1, MedalUnit.Count, p => p.Wins),
        new MedalDef("VICTOR", "WIN 25 MATCHES", 25, MedalUnit.Count, p => p.Wins),
        new MedalDef("CHAMPION", "WIN 100 MATCHES", 100, MedalUnit.Count, p => p.Wins),
        new MedalDef("REGULAR", "FINISH 25 MATCHES", 25, MedalUnit.Count, p => p.Matches),
        new MedalDef("DIE-HARD", "FINISH 100 MATCHES", 100, MedalUnit.Count, p => p.Matches),
        new MedalDef("DEADEYE", "100 HEADSHOT KILLS", 100, MedalUnit.Count, p => p.Headshots),
        new MedalDef("SKULL COLLECTOR", "1,000 HEADSHOT KILLS", 1000, MedalUnit.Count, p => p.Headshots),
        new MedalDef("ON FIRE", "A 5 KILL STREAK", 5, MedalUnit.Count, p => p.BestStreak),
        new MedalDef("UNSTOPPABLE", "A 10 KILL STREAK", 10, MedalUnit.Count, p => p.BestStreak),
        new MedalDef("LONG ARM", "A GUN KILL FROM 35 M", 35, MedalUnit.Metres, p => p.LongestKill),
        new MedalDef("EAGLE EYE", "A GUN KILL FROM 60 M", 60, MedalUnit.Metres, p => p.LongestKill),
        new MedalDef("TEAM PLAYER", "100 ASSISTS", 100, MedalUnit.Count, p => p.Assists),
        new MedalDef("FRAG MASTER", "50 GRENADE KILLS", 50, MedalUnit.Count, p => p.GrenadeKills),
        new MedalDef("CUTTHROAT", "25 KNIFE KILLS", 25, MedalUnit.Count, p => p.MeleeKills),
        new MedalDef("STEADY AIM", "LAND 10,000 HITS", 10000, MedalUnit.Count, p => Math.Floor(p.Hits)),
        new MedalDef("ARSENAL", "A KILL WITH EVERY WEAPON", ProfileBook.WeaponKeys.Length, MedalUnit.Count,
            GunsWithAKill),
        new MedalDef("MASTER GUNNER", "GOLD MASTERY ON ANY GUN", TierKills[2], MedalUnit.Count,
            MostKillsWithOneGun),
        new MedalDef("TIME SERVED", "10 HOURS IN MATCHES", 10, MedalUnit.Hours, p => Math.Floor(p.Seconds / 3600d)),
    };

    /// <summary>
    /// The highest badge a kill count earns - the LAST threshold it reaches (100 earns SILVER,
    /// one off earns BRONZE). 0 = NoTier.
    /// </summary>
    public static int TierFor(int kills)
    {
        int tier = 0;
        for (int i = 0; i < TierKills.Length; i++)
        {
            if (kills >= TierKills[i]) tier = i + 1;
        }
        return tier;
    }

    /// <summary>Badge name for a tier (1-based). Empty for NoTier or out of range - never throws.</summary>
    public static string TierTitle(int tier)
    {
        if (tier < 1 || tier > TierTitles.Length) return "";
        return TierTitles[tier - 1];
    }

    /// <summary>The kill count of the next badge above <paramref name="kills"/>, or -1 when already
    /// at the top badge.</summary>
    public static int NextTierKills(int kills)
    {
        for (int i = 0; i < TierKills.Length; i++)
        {
            if (kills < TierKills[i]) return TierKills[i];
        }
        return -1;
    }

    /// <summary>True for the ProfileBook.WeaponKeys entries, false for any other row name - so the UI
    /// only badges the weapon rows, and <see cref="MostKillsWithOneGun"/> only weighs real weapons.</summary>
    public static bool HasMastery(string rowName)
    {
        return ProfileBook.WeaponIndex(rowName) >= 0;
    }

    /// <summary>
    /// The badge text for a weapon row: the earned tier's name, or "kills / first threshold" before
    /// the first badge. A dash for a null row or a row without mastery.
    /// </summary>
    public static string Badge(WeaponRow row)
    {
        if (row == null || !HasMastery(row.Name)) return Dash;
        int kills = Math.Max(0, row.Kills);
        int tier = TierFor(kills);
        if (tier > 0) return TierTitle(tier);
        return Count(kills) + " / " + Count(TierKills[0]);
    }

    /// <summary>
    /// A player's badge tier for every weapon, index-parallel to <see cref="ProfileBook.WeaponKeys"/>.
    /// Null-safe total.
    /// </summary>
    public static int[] Tiers(ProfileData p)
    {
        var tiers = new int[ProfileBook.WeaponKeys.Length];
        if (p == null || p.Weapons == null) return tiers;
        for (int i = 0; i < tiers.Length; i++)
        {
            WeaponRow row = p.Weapon(ProfileBook.WeaponKeys[i], false);
            tiers[i] = row != null ? TierFor(row.Kills) : NoTier;
        }
        return tiers;
    }
    // ---- medals -------------------------------------------------------

    /// <summary>True once the medal's counter has reached its target. False for a null medal - never throws.</summary>
    public static bool Earned(MedalDef m, ProfileData p)
    {
        return m != null && m.Measure(p) >= m.Target;
    }

    /// <summary> EARNED-flag array index-parallel to <see cref="Medals"/> - one <c>Earned</c> call
    /// per medal, so compute once per draw and pass it down.</summary>
    public static bool[] EarnedFlags(ProfileData p)
    {
        var flags = new bool[Medals.Length];
        for (int i = 0; i < Medals.Length; i++) flags[i] = Earned(Medals[i], p);
        return flags;
    }

    public static int EarnedCount(ProfileData p)
    {
        int n = 0;
        for (int i = 0; i < Medals.Length; i++)
        {
            if (Earned(Medals[i], p)) n++;
        }
        return n;
    }

    /// <summary>EARNED once hit, else "current / target [unit]" on the medal's own unit - current
    /// floored for display only. Empty for a null medal.</summary>
    public static string Progress(MedalDef m, ProfileData p)
    {
        if (m == null) return "";
        if (Earned(m, p)) return EarnedLabel;
        string cur = Count((int)Math.Min(int.MaxValue, Math.Floor(m.Measure(p))));
        string target = Count((int)Math.Min(int.MaxValue, m.Target));
        switch (m.Unit)
        {
            case MedalUnit.Metres: return cur + " / " + target + " M";
            case MedalUnit.Hours: return cur + " / " + target + " H";
            default: return cur + " / " + target;
        }
    }

    /// <summary>
    /// Medal titles and new weapon badges reached since <paramref name="before"/> was taken, medals
    /// first. Empty when either end is missing.
    /// </summary>
    public static List<string> NewlyEarned(PersonalBests before, ProfileData after)
    {
        var earned = new List<string>();
        if (before == null || after == null) return earned;
        for (int i = 0; i < Medals.Length; i++)
        {
            bool had = before.Medals != null && i < before.Medals.Length && before.Medals[i];
            if (!had && Earned(Medals[i], after)) earned.Add(Medals[i].Title);
        }
        int[] tiers = Tiers(after);
        for (int w = 0; w < tiers.Length; w++)
        {
            int was = before.Tiers != null && w < before.Tiers.Length ? before.Tiers[w] : NoTier;
            if (tiers[w] > was) earned.Add(ClassCatalog.WeaponTitle(w) + " " + TierTitle(tiers[w]));
        }
        return earned;
    }

    /// <summary>How many weapons have at least one kill.</summary>
    public static double GunsWithAKill(ProfileData p)
    {
        if (p == null || p.Weapons == null) return 0d;
        int n = 0;
        for (int i = 0; i < ProfileBook.WeaponKeys.Length; i++)
        {
            WeaponRow row = p.Weapon(ProfileBook.WeaponKeys[i], false);
            if (row != null && row.Kills > 0) n++;
        }
        return n;
    }

    /// <summary>The highest kill count on any single weapon with mastery.</summary>
    public static double MostKillsWithOneGun(ProfileData p)
    {
        if (p == null || p.Weapons == null) return 0d;
        int most = 0;
        for (int i = 0; i < p.Weapons.Count; i++)
        {
            WeaponRow row = p.Weapons[i];
            if (row != null && HasMastery(row.Name) && row.Kills > most) most = row.Kills;
        }
        return most;
    }

    static string Count(int n)
    {
        return n.ToString("N0", CultureInfo.InvariantCulture);
    }
}
}
