using System;
using System.Collections.Generic;
using Solrivio.Sim;

namespace Solrivio.Game {
  /// <summary>Follows the local combatant through one match. It records the seconds, kills and
  /// deaths for each class, and the match stats of the local player and of every other present
  /// combatant. It then works out the result. If the local body turns into a different combatant,
  /// the match is abandoned and books nothing.</summary>
  public sealed class MatchStatsTracker {
    /// <summary>Command-line flags of automated runs, matched whole or as <c>flag=value</c>.</summary>
    public static readonly string[] UnattendedFlags = {
      "-batchmode", "-nographics", "-screen-fullscreen", "--bench", "--photo", "--netsmoke",
      "--uitest", "--menu-shot", "--film", "--adshots", "--sightshots", "--lasers-all"
    };

    static readonly PlayerMatch[] NoField = new PlayerMatch[0];

    readonly float[] _classSeconds;
    readonly int[] _classKills;
    readonly int[] _classDeaths;
    readonly MatchStatsCollector _collector = new MatchStatsCollector(-1);
    readonly Dictionary<int, MatchStatsCollector> _others = new Dictionary<int, MatchStatsCollector>();
    readonly Dictionary<int, CombatantState> _otherBodies = new Dictionary<int, CombatantState>();
    readonly List<int> _otherOrder = new List<int>();
    bool _started;
    bool _finished;
    bool _abandoned;
    float _seconds;
    int _classAtEnd;
    int _result;
    int _confirms;
    int _denies;
    MatchStats _stats;
    List<PlayerMatch> _field;
    CombatantState _body;

    public MatchStatsTracker() : this(ClassDefs.Count) {
    }

    public MatchStatsTracker(int classCount) {
      if (classCount < 1) classCount = 1;
      _classSeconds = new float[classCount];
      _classKills = new int[classCount];
      _classDeaths = new int[classCount];
    }

    public bool Started { get { return _started; } }
    public bool Finished { get { return _finished; } }
    public bool Abandoned { get { return _abandoned; } }

    /// <summary>The tracked combatant's id; -1 before the match started.</summary>
    public int LocalId { get { return _started ? _collector.LocalId : -1; } }

    public float Seconds { get { return _seconds; } }

    /// <summary>The local player's stats once the match finished; null before or when abandoned.</summary>
    public MatchStats Stats {
      get {
        if (!_finished || _abandoned) return null;
        return _stats;
      }
    }

    /// <summary>Every tracked combatant's stats, the local player first; empty until finished.</summary>
    public IReadOnlyList<PlayerMatch> Field {
      get {
        if (!_finished || _abandoned || _field == null) return NoField;
        return _field;
      }
    }

    public static bool IsLive(MatchState match, bool matchEnabled) {
      return matchEnabled && match != null && !match.Ended;
    }

    public void ObserveEvents(IReadOnlyList<SimEvent> events, CombatantState me, MatchState match, bool matchEnabled) {
      if (_finished || events == null) return;
      if (!TryStart(me, match, matchEnabled)) return;
      if (!StillOurs(me)) return;
      _collector.Observe(events);
      for (int i = 0; i < _otherOrder.Count; i++) _others[_otherOrder[i]].Observe(events);
      int localId = _collector.LocalId;
      int slot = ClassSlot(me ?? _body);
      for (int i = 0; i < events.Count; i++) {
        SimEvent e = events[i];
        if (e.Kind != SimEventKind.Death) continue;
        // A class kill is an enemy felled by the local player, never itself or a teammate.
        if (e.Actor == localId && e.Target != localId && !e.Teammate) _classKills[slot]++;
        if (e.Target == localId) _classDeaths[slot]++;
      }
    }

    /// <summary>Advance one tick; true on the tick the match ended and the stats were finished.</summary>
    public bool ObserveTick(CombatantState me, MatchState match, bool matchEnabled, float dt,
                            IReadOnlyList<CombatantState> roster = null) {
      if (_finished) return false;
      if (!TryStart(me, match, matchEnabled)) return false;
      if (!StillOurs(me)) return false;
      if (me != null) {
        if (dt > 0f && !float.IsNaN(dt) && !float.IsInfinity(dt)) {
          _seconds += dt;
          _classSeconds[ClassSlot(me)] += dt;
        }
        _collector.ObserveBody(me);
      }
      ObserveOthers(roster);
      if (match == null || !match.Ended) return false;
      CombatantState body = me ?? _body;
      _finished = true;
      _stats = _collector.Finish(body);
      _confirms = body != null ? body.Confirms : 0;
      _denies = body != null ? body.Denies : 0;
      _classAtEnd = ClassSlot(body);
      _result = ResultFor(match, body, roster);
      _field = FinishField();
      return true;
    }

    /// <summary>Other combatants get a collector once seen present and keep it afterwards.</summary>
    void ObserveOthers(IReadOnlyList<CombatantState> roster) {
      if (roster == null) return;
      int localId = _collector.LocalId;
      for (int i = 0; i < roster.Count; i++) {
        CombatantState other = roster[i];
        if (other == null || other.Id < 0 || other.Id == localId) continue;
        MatchStatsCollector collector;
        if (!_others.TryGetValue(other.Id, out collector)) {
          if (!other.Present) continue;
          collector = new MatchStatsCollector(other.Id);
          _others.Add(other.Id, collector);
          _otherOrder.Add(other.Id);
        }
        _otherBodies[other.Id] = other;
        collector.ObserveBody(other);
      }
    }

    List<PlayerMatch> FinishField() {
      List<PlayerMatch> field = new List<PlayerMatch>(_otherOrder.Count + 1);
      field.Add(new PlayerMatch(_collector.LocalId, _stats));
      for (int i = 0; i < _otherOrder.Count; i++) {
        int id = _otherOrder[i];
        CombatantState body;
        _otherBodies.TryGetValue(id, out body);
        field.Add(new PlayerMatch(id, _others[id].Finish(body)));
      }
      return field;
    }

    public bool TryBuildSummary(string map, string mode, long utcTicks, bool networked, out MatchSummary summary) {
      summary = default(MatchSummary);
      if (!_finished || _abandoned || _stats == null) return false;
      summary = new MatchSummary {
        Map = map ?? "",
        Mode = mode ?? "",
        Result = _result,
        Seconds = _seconds,
        UtcTicks = utcTicks,
        ClassIndex = _classAtEnd,
        Networked = networked,
        Stats = _stats,
        ClassSeconds = (float[])_classSeconds.Clone(),
        ClassKills = (int[])_classKills.Clone(),
        ClassDeaths = (int[])_classDeaths.Clone(),
        Confirms = _confirms,
        Denies = _denies
      };
      return true;
    }

    bool TryStart(CombatantState me, MatchState match, bool matchEnabled) {
      if (_started) return true;
      if (me == null || me.Id < 0 || !IsLive(match, matchEnabled)) return false;
      _collector.Rebind(me.Id);
      _body = me;
      _started = true;
      return true;
    }

    /// <summary>A missing body keeps the match; a body with another id abandons it.</summary>
    bool StillOurs(CombatantState me) {
      if (me == null) return true;
      if (me.Id == _collector.LocalId) {
        _body = me;
        return true;
      }
      _abandoned = true;
      _finished = true;
      return false;
    }

    int ClassSlot(CombatantState me) {
      int index = me != null ? me.ClassIndex : 0;
      if (index < 0 || index >= _classSeconds.Length) return 0;
      return index;
    }

    /// <summary>Win, loss or draw for <paramref name="me"/>: by winner id in free-for-all modes,
    /// by winning team otherwise; no match, no team or no winning team is a draw.</summary>
    public static int ResultFor(MatchState m, CombatantState me, IReadOnlyList<CombatantState> roster = null) {
      if (m == null) return PlayerStatsCore.ResultDraw;
      if (!ModeRules.For(m.Mode).HasTeams) {
        if (roster != null && EndScreen.IsFreeForAllDraw(roster, m.WinnerId)) return PlayerStatsCore.ResultDraw;
        if (me == null || m.WinnerId != me.Id) return PlayerStatsCore.ResultLoss;
        return PlayerStatsCore.ResultWin;
      }
      int team = me != null ? me.Team : -1;
      if (team != 0 && team != 1) return PlayerStatsCore.ResultDraw;
      int winner = m.WinnerTeam;
      if (winner < 0) return PlayerStatsCore.ResultDraw;
      return winner == team ? PlayerStatsCore.ResultWin : PlayerStatsCore.ResultLoss;
    }

    /// <summary>True when the command line carries one of <see cref="UnattendedFlags"/>.</summary>
    public static bool IsUnattended(string[] args) {
      if (args == null) return false;
      for (int i = 0; i < args.Length; i++) {
        string arg = args[i];
        if (string.IsNullOrEmpty(arg)) continue;
        for (int j = 0; j < UnattendedFlags.Length; j++) {
          string flag = UnattendedFlags[j];
          if (arg == flag) return true;
          if (arg.Length > flag.Length && arg[flag.Length] == '=' &&
              arg.StartsWith(flag, StringComparison.Ordinal)) return true;
        }
      }
      return false;
    }
  }
}
