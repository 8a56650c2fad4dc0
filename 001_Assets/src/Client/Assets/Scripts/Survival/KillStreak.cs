namespace Solrivio.Game {
  /// <summary>Per-life kill streak. It is read from running kill and death counts. The streak
  /// resets on death, and the longest one seen is kept.</summary>
  public sealed class KillStreak {
    public int Current { get; private set; }
    public int Best { get; private set; }
    int _kills, _deaths;
    bool _seeded;

    public void Reset() {
      _kills = _deaths = 0;
      _seeded = false;
      Current = 0;
      Best = 0;
    }

    public void Observe(int kills, int deaths) {
      if (!_seeded) {
        _kills = kills;
        _deaths = deaths;
        _seeded = true;
        return;
      }
      if (kills > _kills) {
        Current += kills - _kills;
        if (Current > Best) Best = Current;
      }
      if (deaths > _deaths) Current = 0;
      _kills = kills;
      _deaths = deaths;
    }
  }
}
