using System.Globalization;

namespace Solrivio.Game {
  /// <summary>Cross-match rolling totals and stat formatting.</summary>
  public sealed class PlayerStatsCore {
    public const int ResultLoss = 0;
    public const int ResultWin = 1;
    public const int ResultDraw = 2;

    /// <summary>The recent-match slots kept.</summary>
    public const int RecentCount = 3;

    /// <summary>Matches booked to the card.</summary>
    public int Matches;
    public int Wins;
    public int Losses;
    public int Kills;
    public int Deaths;
    public int Assists;
    public int Headshots;
    /// <summary>Longest streak of any booked match.</summary>
    public int BestStreak;
    public float SecondsPlayed;

    int _recentFilled;
    readonly MatchRecord[] _recent = new MatchRecord[RecentCount];

    /// <summary>Slots of <see cref="Recent"/> that hold a record.</summary>
    public int RecentAvailable {
      get { return _recentFilled; }
    }

    /// <summary>One recent match, 0 newest; empty past <see cref="RecentAvailable"/>.</summary>
    public MatchRecord Recent(int index) {
      if (index < 0 || index >= _recentFilled) return new MatchRecord();
      return _recent[index];
    }

    public void Add(in MatchRecord m) {
      Matches++;
      if (m.Result == ResultWin) Wins++;
      else if (m.Result == ResultLoss) Losses++;
      Kills += m.Kills;
      Deaths += m.Deaths;
      Assists += m.Assists;
      Headshots += m.Headshots;
      if (m.BestStreak > BestStreak) BestStreak = m.BestStreak;
      if (m.Seconds > 0f) SecondsPlayed += m.Seconds;
      for (int i = RecentCount - 1; i > 0; i--) _recent[i] = _recent[i - 1];
      _recent[0] = m;
      if (_recentFilled < RecentCount) _recentFilled++;
    }

    public void Clear() {
      Matches = Wins = Losses = Kills = Deaths = Assists = 0;
      Headshots = BestStreak = 0;
      SecondsPlayed = 0f;
      for (int i = 0; i < RecentCount; i++) _recent[i] = new MatchRecord();
      _recentFilled = 0;
    }

    /// <summary>Place <paramref name="m"/> at the stored position <paramref name="index"/>
    /// without touching the totals. Positions at or past <see cref="RecentCount"/> are dropped.</summary>
    public void SetRecent(int index, in MatchRecord m) {
      if (index < 0 || index >= RecentCount) return;
      _recent[index] = m;
      if (index >= _recentFilled) _recentFilled = index + 1;
    }

    public float KillDeath { get { return Ratio(Kills, Deaths); } }

    /// <summary>Kills over deaths: 0 before any exchange, kills on a deathless card,
    /// otherwise the plain ratio.</summary>
    public static float Ratio(int kills, int deaths) {
      if (kills <= 0 && deaths <= 0) return 0f;
      if (deaths <= 0) return kills;
      return (float)kills / deaths;
    }

    public static string FormatRatio(float ratio) {
      return ratio.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>Played time as hours and minutes (h:mm, hours unpadded).</summary>
    public static string FormatTime(float seconds) {
      if (seconds < 0f) seconds = 0f;
      int total = (int)(seconds / 60f);
      int hours = total / 60;
      int remainder = total % 60;
      return hours.ToString(CultureInfo.InvariantCulture) + ":" +
             remainder.ToString("00", CultureInfo.InvariantCulture);
    }

    public static string ResultLabel(int result) {
      if (result == ResultWin) return "WIN";
      if (result == ResultDraw) return "DRAW";
      return "LOSS";
    }
  }
}
