using System;
using System.Collections.Generic;
using Solrivio.Game.Net;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
/// <summary>
/// Records exactly one finished match, for a human, the moment it ends.
///
/// One instance per runner, added when a runner is created so no single scene has to opt in.
/// The recorder rides the runner it serves - when the runner (and its match) die, there is
/// nothing left to be wrong about.
/// </summary>
public sealed class MatchStatsRecorder : MonoBehaviour
{
    readonly MatchStatsTracker _tracker = new MatchStatsTracker();
    GameRunner _runner;
    bool _hasAward;
    XpAward _award;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Register()
    {
        // MUST unsubscribe before subscribing. GameRunner.OnRunnerCreated is a static event, so it
        // can stay subscribed across a reload that re-runs this method. Without the removal each
        // reload would STACK another subscription, and every runner would get extra recorders' work.
        GameRunner.OnRunnerCreated -= Attach;
        GameRunner.OnRunnerCreated += Attach;
    }

    static void Attach(GameRunner runner)
    {
        if (!ShouldRecord(runner)) return;
        if (runner.GetComponent<MatchStatsRecorder>() == null)
            runner.gameObject.AddComponent<MatchStatsRecorder>();
    }

    /// <summary>
    /// May this runner's matches be written into the profile? What stays OUT
    /// (<see cref="IsUnattendedRun"/>) is anything that launched the game not to play it, which
    /// would otherwise write invented rounds into the player's save. Practice ranges never
    /// record - there are no rounds to count.
    /// </summary>
    public static bool ShouldRecord(GameRunner runner)
    {
        if (runner == null || runner.IsRange) return false;
        return !IsUnattendedRun();
    }

    /// <summary>True when the game was launched not to be played: batch mode, an unattended command
    /// line, a window mode forced on the command line, or a screenshot/laser capture requested through
    /// the launch URL.</summary>
    public static bool IsUnattendedRun()
    {
        if (Application.isBatchMode) return true;
        string[] args;
        try
        {
            args = Environment.GetCommandLineArgs();
        }
        catch (Exception)
        {
            args = new string[0];
        }
        return MatchStatsTracker.IsUnattended(args)
            || SettingsScreen.WindowModeForcedOnCommandLine()
            || SightShotArgs.FromUrl(Application.absoluteURL) != null
            || SightShotRunner.LasersAllAsked(null, Application.absoluteURL);
    }

    public MatchStatsTracker Tracker => _tracker;

    /// <summary>True once this match wrote its result - only then does <see cref="TryGetAward"/> mean it.</summary>
    public bool Recorded => _hasAward;

    /// <summary>The XP award that PlayerStats.RecordMatch wrote when this match was recorded.</summary>
    public bool TryGetAward(out XpAward award)
    {
        award = _award;
        return _hasAward;
    }

    void Awake()
    {
        _runner = GetComponent<GameRunner>();
        if (_runner == null) { enabled = false; return; }
        _runner.OnAuthoritativeEvents += OnEvents;
        _runner.OnTick += OnTick;
    }

    void OnDestroy()
    {
        if (_runner == null) return;
        _runner.OnAuthoritativeEvents -= OnEvents;
        _runner.OnTick -= OnTick;
    }

    void OnEvents(IReadOnlyList<SimEvent> events)
    {
        Solrivio.Sim.Sim sim = _runner.Sim;
        if (sim == null) return;
        // Replaying a recording is rehearsing a match already observed - it is not counted again.
        if (KillcamDirector.IsReplaying) return;
        _tracker.ObserveEvents(events, _runner.LocalPlayer, sim.Match, sim.MatchEnabled);
    }

    void OnTick(Solrivio.Sim.Sim sim)
    {
        if (sim == null) return;
        if (KillcamDirector.IsReplaying) return;
        if (!_tracker.ObserveTick(_runner.LocalPlayer, sim.Match, sim.MatchEnabled, sim.Dt, sim.Combatants))
            return;
        Record(sim);
    }

    void Record(Solrivio.Sim.Sim sim)
    {
        try
        {
            // A HOST that dropped ended the session - the match was not played out, so it writes nothing.
            if (NetSession.Active && NetSession.HostDropped) return;
            if (!_tracker.TryBuildSummary(_runner.MapName, MatchSettings.FromMatchMode(sim.Match.Mode),
                    System.DateTime.UtcNow.Ticks, NetSession.Active, out MatchSummary summary)) return;
            if (PlayerStats.RecordMatch(summary) && PlayerStats.TryGetLastAward(out _award))
            {
                _hasAward = true;
            }
        }
        catch (Exception e)
        {
            // Telemetry must never take the match down with it.
            Debug.LogException(e);
        }
    }
}
}
