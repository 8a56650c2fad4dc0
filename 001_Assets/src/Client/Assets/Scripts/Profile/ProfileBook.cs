using System;
using Solrivio.Sim;

namespace Solrivio.Game {
  /// <summary>The pure rules behind the v2 profile. It covers stable keys for catalogue rows,
  /// folding a finished match into the totals, and the one-time v1 to v2 migration.</summary>
  public static class ProfileBook {
    public const int V1ScoreKill = 100;
    public const int V1ScoreHeadshot = 25;
    public const int V1ScoreAssist = V1ScoreKill / 2;
    public static readonly string[] WeaponKeys = BuildWeaponKeys();

    public static readonly string[] ClassKeys = BuildClassKeys();
    static string[] BuildWeaponKeys() {
      string[] keys = new string[11];
      for (int i = 0; i < keys.Length; i++) keys[i] = ((WeaponId)i).ToString();
      return keys;
    }

    static string[] BuildClassKeys() {
      ClassDef[] classes = ClassDefs.Default();
      string[] keys = new string[classes.Length];
      for (int i = 0; i < keys.Length; i++) keys[i] = classes[i] != null ? classes[i].Name ?? "" : "";
      return keys;
    }

    /// <summary>Stable primary key for a catalogue weapon index: its WeaponId name.
    /// Null outside the catalogue.</summary>
    public static string WeaponKey(int catalogueIndex) {
      return catalogueIndex >= 0 && catalogueIndex < WeaponKeys.Length ? WeaponKeys[catalogueIndex] : null;
    }

    /// <summary>The reverse of <see cref="WeaponKey"/>; -1 for unknowns.</summary>
    public static int WeaponIndex(string key) {
      if (string.IsNullOrEmpty(key)) return -1;
      for (int i = 0; i < WeaponKeys.Length; i++) {
        if (WeaponKeys[i] == key) return i;
      }

      return -1;
    }

    /// <summary>Stable class key, falling back to the first class out of range.</summary>
    public static string ClassKey(int classIndex) {
      if (ClassKeys.Length == 0) return "";
      return ClassKeys[classIndex >= 0 && classIndex < ClassKeys.Length ? classIndex : 0];
    }

    public static int ClassIndex(string key) {
      if (string.IsNullOrEmpty(key)) return -1;
      for (int i = 0; i < ClassKeys.Length; i++) {
        if (ClassKeys[i] == key) return i;
      }

      return -1;
    }

    /// <summary>True for a catalogue weapon of the melee kind.</summary>
    public static bool IsMelee(int catalogueIndex) {
      return catalogueIndex >= 0 && catalogueIndex < 11 &&
        WeaponDefs.KindOf((WeaponId)catalogueIndex) == WeaponKind.Knife;
    }

    public static bool IsRecordable(in MatchSummary s) {
      return s.Stats != null && s.Map != "Range";
    }

    /// <summary>Book one finished match. A summary without stats, or one played on the range,
    /// is ignored.</summary>
    public static void Fold(ProfileData p, in MatchSummary s) {
      if (p == null || !IsRecordable(in s)) return;
      MatchStats st = s.Stats;
      string map = s.Map ?? "";
      string mode = s.Mode ?? "";
      float seconds = NonNegative(s.Seconds);
      // The match's own score, clamped at zero like every add below.
      int score = Math.Max(0, st.Score);
      CountResult(ref p.Wins, ref p.Losses, ref p.Draws, s.Result);
      p.CareerScore = Add(p.CareerScore, score);
      p.Kills = Add(p.Kills, st.Kills);
      p.Deaths = Add(p.Deaths, st.Deaths);
      p.Assists = Add(p.Assists, st.Assists);
      p.Headshots = Add(p.Headshots, st.Headshots);
      p.GrenadeKills = Add(p.GrenadeKills, st.GrenadeKills);
      if (st.BestStreak > p.BestStreak) p.BestStreak = st.BestStreak;
      if (st.LongestKill > p.LongestKill && !float.IsNaN(st.LongestKill)) p.LongestKill = st.LongestKill;
      p.Seconds += seconds;
      p.Confirms = Add(p.Confirms, s.Confirms);
      p.Denies = Add(p.Denies, s.Denies);
      if (UsesTags(mode)) p.TagMatches = Add(p.TagMatches, 1);
      FoldWeapons(p, st, out int shots, out int hits);
      p.Shots = Add(p.Shots, shots);
      p.Hits += hits;
      // A lucky two-shot kill is not a place on the top-accuracy card.
      if (shots >= 30) {
        float accuracy = Math.Min(1f, (float)hits / shots);
        if (accuracy > p.BestAccuracy || float.IsNaN(p.BestAccuracy)) p.BestAccuracy = accuracy;
      }
      MapModeRow row = p.MapMode(map, mode, create: true);
      CountResult(ref row.Wins, ref row.Losses, ref row.Draws, s.Result);
      row.Kills = Add(row.Kills, st.Kills);
      row.Deaths = Add(row.Deaths, st.Deaths);
      row.Score = Add(row.Score, score);
      row.Seconds += seconds;
      FoldClasses(p, in s);
      MatchRow match = RowFor(in s, shots, hits);
      p.PushRecent(match);
      if (!p.HasBestMatch || match.Score > p.BestMatch.Score) p.BestMatch = Copy(match);
    }

    public static MatchRow RowFor(in MatchSummary s) {
      int shots = 0, hits = 0;
      if (s.Stats != null) {
        for (int i = 0; i < s.Stats.ByWeapon.Length; i++) {
          if (IsMelee(i)) continue;
          shots += Math.Max(0, s.Stats.ByWeapon[i].BulletsFired);
          hits += Math.Max(0, s.Stats.ByWeapon[i].BulletsHit);
        }
      }

      return RowFor(in s, shots, hits);
    }

    static MatchRow RowFor(in MatchSummary s, int shots, int hits) {
      MatchStats st = s.Stats;
      return new MatchRow {
        UtcTicks = s.UtcTicks,
        Map = s.Map ?? "",
        Mode = s.Mode ?? "",
        Result = ResultOrDraw(s.Result),
        Kills = st != null ? Math.Max(0, st.Kills) : 0,
        Deaths = st != null ? Math.Max(0, st.Deaths) : 0,
        Assists = st != null ? Math.Max(0, st.Assists) : 0,
        Score = st != null ? Math.Max(0, st.Score) : 0,
        Shots = shots,
        Hits = hits,
        Seconds = NonNegative(s.Seconds),
        Class = ClassKey(s.ClassIndex),
        Confirms = Math.Max(0, s.Confirms),
        Denies = Math.Max(0, s.Denies)
      };
    }

    public static bool UsesTags(string mode) {
      if (string.IsNullOrEmpty(mode)) return false;
      ModeRules rules = ModeRules.ForCode(mode);
      return rules != null && rules.UsesTags;
    }

    /// <summary>Fold the per-weapon breakdown into weapon rows. It reports the shot and hit totals
    /// that accuracy depends on. Melee leaves the accuracy pools alone but still counts its kills.
    /// Any kills beyond those on the weapon rows and the frag row count as the unattributed
    /// remainder. Each per-weapon total is clamped once before it is added, so the two accuracy
    /// pools always describe exactly the rows they sum.</summary>
    static void FoldWeapons(ProfileData p, MatchStats st, out int shots, out int hits) {
      shots = 0;
      hits = 0;
      int attributed = 0, melee = 0;
      for (int i = 0; i < st.ByWeapon.Length; i++) {
        WeaponTally tally = st.ByWeapon[i];
        bool isMelee = IsMelee(i);
        int rowShots = isMelee ? 0 : Math.Max(0, tally.BulletsFired);
        int rowHits = isMelee ? 0 : Math.Max(0, tally.BulletsHit);
        int rowKills = Math.Max(0, tally.Kills);
        if (rowKills == 0 && rowShots == 0 && rowHits == 0) continue;
        string key = WeaponKey(i);
        if (key == null) continue;
        WeaponRow row = p.Weapon(key, create: true);
        row.Kills = Add(row.Kills, rowKills);
        int rowHeads = Math.Max(0, tally.Headshots);
        row.Headshots = Add(row.Headshots, rowHeads);
        row.Shots = Add(row.Shots, rowShots);
        row.Hits += rowHits;
        if (tally.LongestKill > row.LongestKill && !float.IsNaN(tally.LongestKill)) row.LongestKill = tally.LongestKill;
        shots += rowShots;
        hits += rowHits;
        attributed += rowKills;
        if (isMelee) melee += rowKills;
      }

      p.MeleeKills = Add(p.MeleeKills, melee);
      int grenades = Math.Max(0, st.GrenadeKills);
      if (grenades > 0) {
        WeaponRow fragRow = p.Weapon(ProfileData.FragRow, create: true);
        fragRow.Kills = Add(fragRow.Kills, grenades);
      }

      int unattributed = Math.Max(0, st.Kills) - attributed - grenades;
      if (unattributed > 0) {
        WeaponRow rest = p.Weapon(ProfileData.UnattributedRow, create: true);
        rest.Kills = Add(rest.Kills, unattributed);
      }
    }

    /// <summary>Fold the per-class seconds, kills and deaths into class rows. Kills, deaths and
    /// seconds are independent. A class with none of them is skipped.</summary>
    static void FoldClasses(ProfileData p, in MatchSummary s) {
      int count = ClassKeys.Length;
      for (int i = 0; i < count; i++) {
        float seconds = s.ClassSeconds != null && i < s.ClassSeconds.Length ? NonNegative(s.ClassSeconds[i]) : 0f;
        int kills = s.ClassKills != null && i < s.ClassKills.Length ? Math.Max(0, s.ClassKills[i]) : 0;
        int deaths = s.ClassDeaths != null && i < s.ClassDeaths.Length ? Math.Max(0, s.ClassDeaths[i]) : 0;
        if (seconds <= 0f && kills == 0 && deaths == 0) continue;
        ClassRow row = p.Class(ClassKeys[i], create: true);
        row.Seconds += seconds;
        row.Kills = Add(row.Kills, kills);
        row.Deaths = Add(row.Deaths, deaths);
      }
    }

    /// <summary>The v1 formula for one match: 100 per kill, 25 per headshot, 50 per assist,
    /// capped at int.MaxValue.</summary>
    public static int V1Score(int kills, int headshots, int assists) {
      long score = Math.Max(0, kills) * (long)V1ScoreKill + Math.Max(0, headshots) * (long)V1ScoreHeadshot +
                   Math.Max(0, assists) * (long)V1ScoreAssist;
      return score <= int.MaxValue ? (int)score : int.MaxValue;
    }

    /// <summary>One-time legacy migration. The v1 totals go into the all-maps row and the
    /// headline. The career score is rebuilt with <see cref="V1Score"/>, and the recent matches
    /// are copied without shots, hits or class.</summary>
    public static ProfileData FromV1(PlayerStatsCore v1) {
      ProfileData p = new ProfileData();
      p.MigratedFrom = 1;
      if (v1 == null) return p;
      p.Wins = Math.Max(0, v1.Wins);
      p.Losses = Math.Max(0, v1.Losses);
      p.Draws = Math.Max(0, v1.Matches - p.Wins - p.Losses);
      p.Kills = Math.Max(0, v1.Kills);
      p.Deaths = Math.Max(0, v1.Deaths);
      p.Assists = Math.Max(0, v1.Assists);
      p.Headshots = Math.Max(0, v1.Headshots);
      p.BestStreak = Math.Max(0, v1.BestStreak);
      p.Seconds = NonNegative(v1.SecondsPlayed);
      p.CareerScore = V1Score(p.Kills, p.Headshots, p.Assists);
      p.Legacy = new MapModeRow {
        Map = "",
        Mode = "",
        Wins = p.Wins,
        Losses = p.Losses,
        Draws = p.Draws,
        Kills = p.Kills,
        Deaths = p.Deaths,
        Score = p.CareerScore,
        Seconds = p.Seconds
      };
      for (int i = 0; i < v1.RecentAvailable && p.Recent.Count < ProfileData.RecentCap; i++) {
        MatchRecord r = v1.Recent(i);
        MatchRow row = new MatchRow {
          UtcTicks = 0,
          Map = r.Map ?? "",
          Mode = r.Mode ?? "",
          Result = ResultOrDraw(r.Result),
          Kills = Math.Max(0, r.Kills),
          Deaths = Math.Max(0, r.Deaths),
          Assists = Math.Max(0, r.Assists),
          Score = V1Score(r.Kills, r.Headshots, r.Assists),
          Shots = 0,
          Hits = 0f,
          Seconds = NonNegative(r.Seconds),
          Class = ""
        };
        p.Recent.Add(row);
        if (!p.HasBestMatch || row.Score > p.BestMatch.Score) p.BestMatch = Copy(row);
      }

      return p;
    }

    public static int ResultOrDraw(int result) {
      return result == PlayerStatsCore.ResultWin || result == PlayerStatsCore.ResultLoss
        ? result
        : PlayerStatsCore.ResultDraw;
    }

    static void CountResult(ref int wins, ref int losses, ref int draws, int result) {
      int clean = ResultOrDraw(result);
      if (clean == PlayerStatsCore.ResultWin) wins++;
      else if (clean == PlayerStatsCore.ResultLoss) losses++;
      else draws++;
    }

    static int Add(int total, int amount) {
      long sum = (long)total + Math.Max(0, amount);
      return sum <= int.MaxValue ? (int)sum : int.MaxValue;
    }

    static float NonNegative(float v) {
      return float.IsNaN(v) || v < 0f ? 0f : v;
    }

    static MatchRow Copy(MatchRow r) {
      return new MatchRow {
        UtcTicks = r.UtcTicks,
        Map = r.Map,
        Mode = r.Mode,
        Result = r.Result,
        Kills = r.Kills,
        Deaths = r.Deaths,
        Assists = r.Assists,
        Score = r.Score,
        Shots = r.Shots,
        Hits = r.Hits,
        Seconds = r.Seconds,
        Class = r.Class,
        Confirms = r.Confirms,
        Denies = r.Denies
      };
    }
  }
}
