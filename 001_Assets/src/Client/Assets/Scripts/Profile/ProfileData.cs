using System;
using System.Collections.Generic;
using Solrivio.Sim;

namespace Solrivio.Game {
  /// <summary>The v2 profile payload: career totals plus weapon, map-mode, class and
  /// recent-match rows. Weapon and class rows are kept by stable name so additions and
  /// reordering cannot corrupt history.</summary>
  [Serializable]
  public sealed class ProfileData {
    public const int RecentCap = 10;

    public const string FragRow = "Frag";
    public const string UnattributedRow = "Unattributed";

    /// <summary>1 for saves copied in from an older build.</summary>
    public int MigratedFrom;
    public int CareerScore;
    public int Wins;
    public int Losses;
    public int Draws;
    public int Kills;
    public int Deaths;
    public int Assists;
    public int Headshots;
    public int GrenadeKills;
    public int MeleeKills;
    public int Shots;
    public float Hits;
    public int BestStreak;
    public float LongestKill;
    public float Seconds;
    /// <summary>Best accuracy of a qualifying match, 0..1.</summary>
    public float BestAccuracy;
    public int Confirms;
    public int Denies;
    /// <summary>How many recorded matches ran in a tag-scored mode.</summary>
    public int TagMatches;

    public MapModeRow Legacy = new MapModeRow();
    public MatchRow BestMatch = new MatchRow();
    public List<WeaponRow> Weapons = new List<WeaponRow>();
    public List<MapModeRow> MapModes = new List<MapModeRow>();
    public List<ClassRow> Classes = new List<ClassRow>();
    public List<MatchRow> Recent = new List<MatchRow>();
    public int SchemaVersion = 2;

    /// <summary>Matches ever recorded.</summary>
    public int Matches { get { return Wins + Losses + Draws; } }
    public float KillDeath { get { return PlayerStatsCore.Ratio(Kills, Deaths); } }
    public float Accuracy { get { return Shots > 0 ? Hits / Shots : 0f; } }

    /// <summary>Headshot share of all kills, 0..1.</summary>
    public float HeadshotRate { get { return Kills > 0 ? (float)Headshots / Kills : 0f; } }
    public float WinRate { get { return Matches > 0 ? (float)Wins / Matches : 0f; } }

    /// <summary>Level progress from the career score.</summary>
    public LevelProgress Level { get { return LevelCurve.Progress(CareerScore); } }
    public string RankTitle { get { return LevelCurve.RankTitleForXp(CareerScore); } }

    public bool HasBestMatch { get { return BestMatch != null && !string.IsNullOrEmpty(BestMatch.Map); } }

    /// <summary>The most used weapon. It is chosen by kills, then by shots, then by catalogue
    /// order. Frag kills and the unattributed remainder are not weapons and stay out.</summary>
    public WeaponRow FavouriteWeapon {
      get {
        WeaponRow bestRow = null;
        int bestIndex = int.MaxValue;
        for (int i = 0; i < Weapons.Count; i++) {
          WeaponRow row = Weapons[i];
          if (row == null || row.Name == ProfileData.FragRow || row.Name == ProfileData.UnattributedRow) continue;
          if (row.Kills <= 0 && row.Shots <= 0) continue;
          int index = ProfileBook.WeaponIndex(row.Name);
          if (index < 0) index = int.MaxValue - 1;
          if (bestRow == null || row.Kills > bestRow.Kills ||
              (row.Kills == bestRow.Kills && (row.Shots > bestRow.Shots ||
               (row.Shots == bestRow.Shots && index < bestIndex)))) {
            bestRow = row;
            bestIndex = index;
          }
        }

        return bestRow;
      }
    }

    /// <summary>The class played longest. Ties go to most kills, then catalogue order. Rows are
    /// keyed by stable class name.</summary>
    public ClassRow FavouriteClass {
      get {
        ClassRow best = null;
        int bestIndex = int.MaxValue;
        for (int i = 0; i < Classes.Count; i++) {
          ClassRow row = Classes[i];
          if (row == null || row.Seconds <= 0f) continue;
          int index = ProfileBook.ClassIndex(row.Name);
          if (index < 0) index = int.MaxValue - 1;
          if (best == null || row.Seconds > best.Seconds ||
              (row.Seconds == best.Seconds && (row.Kills > best.Kills ||
               (row.Kills == best.Kills && index < bestIndex)))) {
            best = row;
            bestIndex = index;
          }
        }

        return best;
      }
    }

    public WeaponRow Weapon(string name, bool create) {
      for (int i = 0; i < Weapons.Count; i++) {
        if (Weapons[i].Name == name) return Weapons[i];
      }

      if (!create) return null;
      WeaponRow row = new WeaponRow { Name = name };
      Weapons.Add(row);
      return row;
    }

    public MapModeRow MapMode(string map, string mode, bool create) {
      for (int i = 0; i < MapModes.Count; i++) {
        if (MapModes[i].Map == map && MapModes[i].Mode == mode) return MapModes[i];
      }

      if (!create) return null;
      MapModeRow row = new MapModeRow { Map = map, Mode = mode };
      MapModes.Add(row);
      return row;
    }

    public ClassRow Class(string name, bool create) {
      for (int i = 0; i < Classes.Count; i++) {
        if (Classes[i].Name == name) return Classes[i];
      }

      if (!create) return null;
      ClassRow row = new ClassRow { Name = name };
      Classes.Add(row);
      return row;
    }

    /// <summary>Put the newest match first and keep the last <see cref="RecentCap"/>.</summary>
    public void PushRecent(MatchRow row) {
      if (row == null) return;
      Recent.Insert(0, row);
      if (Recent.Count > RecentCap) Recent.RemoveRange(RecentCap, Recent.Count - RecentCap);
    }
  }

  [Serializable]
  public sealed class WeaponRow {
    public string Name = "";
    public int Kills;
    public int Headshots;
    public int Shots;
    public float Hits;
    public float LongestKill;

    public float Accuracy { get { return Shots > 0 ? Hits / Shots : 0f; } }
    public float HeadshotRate { get { return Kills > 0 ? (float)Headshots / Kills : 0f; } }
  }

  [Serializable]
  public sealed class MapModeRow {
    public string Map = "";
    public string Mode = "";
    public int Wins;
    public int Losses;
    public int Draws;
    public int Kills;
    public int Deaths;
    public int Score;
    public float Seconds;

    public int Matches { get { return Wins + Losses + Draws; } }
  }

  [Serializable]
  public sealed class ClassRow {
    public string Name = "";
    public float Seconds;
    public int Kills;
    public int Deaths;
  }

  [Serializable]
  public sealed class MatchRow {
    public long UtcTicks;
    public string Map = "";
    public string Mode = "";
    public int Result;
    public int Kills;
    public int Deaths;
    public int Assists;
    /// <summary>This match's own score.</summary>
    public int Score;
    public int Confirms;
    public int Denies;
    public int Shots;
    public float Hits;
    public float Seconds;
    public string Class = "";

    public float Accuracy { get { return Shots > 0 ? Hits / Shots : 0f; } }
  }
}
