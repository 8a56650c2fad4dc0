using Solrivio.Game.Net;
using Solrivio.Sim;

namespace Solrivio.Game;

/// <summary>The pause menu's match description, gathered once per menu build.</summary>
public struct PauseContext
{
    public string MapTitle;
    /// <summary>The ruleset's line for the match's target, or <see cref="RangeLine"/> on the range.</summary>
    public string ModeLine;
    public bool Range;
    public NetRole Role;
    public bool OnServer;
    /// <summary>Whether the dedicated server's invite row is offered.</summary>
    public bool InviteOffered;

    public const string Dot = "  ·  ";
    /// <summary>The range's pause line.</summary>
    public const string RangeLine = $"PRACTICE{Dot}NO SCORE, NO CLOCK";
    private static GameConfig _limits;

    public bool Networked => Role != NetRole.None;

    public static PauseContext Describe(string mapScene, string mode,
        bool range, NetRole role, GameConfig cfg)
    {
        return new PauseContext
        {
            Range = range, Role = role,
            MapTitle = range ? "FIRING RANGE" : MapCatalog.TitleOf(mapScene),
            ModeLine = range ? RangeLine : EndSummary.ModeLineFor(MatchSettings.RulesFor(mode), cfg),
        };
    }

    /// <summary>Describe with a shared config carrying the given kill limits.</summary>
    public static PauseContext Describe(string mapScene, string mode, bool range, NetRole role, int killLimit, int teamKillLimit)
    {
        _limits ??= GameConfig.Default();
        _limits.KillLimit = killLimit;
        _limits.TeamKillLimit = teamKillLimit;
        return Describe(mapScene, mode, range, role, _limits);
    }

    /// <summary>Gather the role, the map, the rules and the config from the running match, or from
    /// the match settings when there is no runner.</summary>
    public static PauseContext From(GameRunner runner)
    {
        if (runner == null)
            return Describe(MatchSettings.Map, MatchSettings.Mode, false, NetSession.Role, GameConfig.Default());
        GameConfig cfg = runner.Sim?.Config ?? runner.Config ?? GameConfig.Default();
        var ctx = Describe(runner.MapName, runner.Mode, runner.IsRange, NetSession.Role, cfg);
        // The running match's own mode, when there is one.
        if (!ctx.Range && runner.Sim?.Match != null)
            ctx.ModeLine = EndSummary.ModeLineFor(ModeRules.For(runner.Sim.Match.Mode), cfg);
        ctx.OnServer = OnDedicatedServer();
        ctx.InviteOffered = ctx.OnServer && OnlineMenu.InviteFitsThisMatch();
        return ctx;
    }

    public static bool OnDedicatedServer()
        => NetSession.Role == NetRole.Client && NetSession.ClientCore != null && NetSession.ClientCore.HostIsDedicated;
}
