/*
 * Runs a soak test of the bots during a bench match, but only when both --soak and the bench flag
 * are on the command line. Register then hooks GameRunner creation and adds this component to each
 * new runner. Once the match clock runs, every sim tick counts the soak bots' lethal grenade
 * throws and their clumping. Every half second of sim time, it also samples each bot's position
 * and alive state. Every ten seconds, it judges each bot's movement window. Receipt is added to
 * BenchRunner.ExtraStats when the component starts and removed when it is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The bench soak, `--bench SECONDS --soak [--tiers Easy,Normal,...]`: while the bench plays its
    /// match, every bot's movement is judged in <see cref="WindowSeconds"/> windows through
    /// <see cref="StuckWindowTally"/> (sampled every <see cref="SampleSeconds"/> of sim time) and the
    /// fights, frags and clumping go through <see cref="SoakTally"/>; the tiers are handed to the bots
    /// in turn from --tiers (Normal when none). The on-screen meter shows the stuck windows so far,
    /// and the receipt is one "soak" line of the bench's stats report.
    /// </summary>
    public sealed class BotSoak : MonoBehaviour
    {
        public const string Flag = "--soak";
        public const string TiersFlag = "--tiers";
        public const float SampleSeconds = 0.5f;
        public const float WindowSeconds = 10f;

        private GameRunner _runner;
        private SoakTally _tally;
        private StuckWindowTally _stuck;
        private int[] _botIds;
        private float _nextSample, _windowEnd;
        private int _windows, _moved, _stuckWindows, _coverHolds, _fragsThrown;
        private Func<string> _line;

        private static string[] _dealt;

        /// <summary>The tier word the soak hands the <paramref name="bot"/>-th bot (in seat
        /// order), or null when no soak runs.</summary>
        public static string TierFor(int bot)
        {
            // The tier list wraps around by bot index. With "--tiers Easy,Hard", bots 0, 1 and 2
            // get Easy, Hard and Easy. Trim drops spaces written after the commas.
            return _dealt == null ? null : _dealt[bot % _dealt.Length].Trim();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Cleared first, so a run without both flags leaves TierFor returning null.
            _dealt = null;
            string[] args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, Flag) < 0 || Array.IndexOf(args, BenchRunner.BenchFlag) < 0) return;
            int t = Array.IndexOf(args, TiersFlag);
            // If --tiers is the last argument, with no list after it, the soak falls back to
            // Normal.
            _dealt = t >= 0 && t + 1 < args.Length ? args[t + 1].Split(',') : new[] { "Normal" };
            GameRunner.OnRunnerCreated += r =>
            {
                // Skips a runner that already has the component, so the soak is never added twice.
                if (r == null || r.GetComponent<BotSoak>() != null) return;
                r.gameObject.AddComponent<BotSoak>();
            };
        }

        private void Start()
        {
            _runner = GetComponent<GameRunner>();
            if (_runner == null) { enabled = false; return; }
            _runner.OnTick += OnTick;
            // The delegate is kept in a field so that OnDestroy removes the same instance it
            // added.
            _line = Receipt;
            BenchRunner.ExtraStats.Add(_line);
        }

        private void OnDestroy()
        {
            if (_runner != null) _runner.OnTick -= OnTick;
            if (_line != null) BenchRunner.ExtraStats.Remove(_line);
        }

        private void Begin(Sim.Sim sim)
        {
            List<CombatantState> all = sim.Combatants;
            var tierOf = new int[all.Count];
            var bots = new List<int>();
            for (int i = 0; i < all.Count; i++)
            {
                // Non-bot seats get -1. A bot's tier comes from bots.Count before it is added,
                // which is its index among the bots only.
                tierOf[i] = -1;
                if (!all[i].IsBot) continue;
                tierOf[i] = SoakTally.TierIndex(TierFor(bots.Count));
                bots.Add(i);
            }
            _botIds = bots.ToArray();
            _tally = new SoakTally(tierOf, _botIds.Length);
            _stuck = new StuckWindowTally(_botIds.Length);
            // Setting the first sample to now means the first tick takes a sample straight away.
            _nextSample = sim.Time;
            _windowEnd = sim.Time + WindowSeconds;
        }

        private void OnTick(Sim.Sim sim)
        {
            if (!_runner.ClockStarted) return;
            // Setup waits for the first tick after the clock starts, so the combatant list it
            // reads is the one the match plays with.
            if (_tally == null) Begin(sim);
            _tally.ScanEvents(sim);
            for (int e = 0; e < sim.Events.Count; e++)
            {
                SimEvent ev = sim.Events.Items[e];
                if (ev.Kind == SimEventKind.GrenadeThrown && ev.Slot == WeaponDefs.LethalTag && _tally.Ours(ev.Actor)) _fragsThrown++;
            }
            _tally.NoteClump(sim.Combatants, _botIds, _botIds.Length);
            if (sim.Time < _nextSample) return;
            // Adding the period, rather than restarting from sim.Time, keeps the samples on a
            // fixed cadence. After a long tick, each following tick takes one catch-up sample.
            _nextSample += SampleSeconds;
            // A window is only judged on a sampling tick. It closes at the first sample at or
            // after _windowEnd.
            bool judge = sim.Time >= _windowEnd;
            for (int b = 0; b < _botIds.Length; b++)
            {
                CombatantState c = sim.Combatants[_botIds[b]];
                _stuck.Observe(b, c.Alive, c.Position, false);
                if (!judge) continue;
                switch (_stuck.Judge(b))
                {
                    case StuckWindowTally.Verdict.Moved: _moved++; break;
                    case StuckWindowTally.Verdict.Stuck: _stuckWindows++; break;
                    case StuckWindowTally.Verdict.CoverHold: _coverHolds++; break;
                }
                // Each bot's window restarts from its current position and alive state once it has
                // been judged.
                _stuck.Reset(b, c.Alive, c.Position);
            }
            if (judge) { _windows++; _windowEnd += WindowSeconds; }
        }

        private string Receipt()
        {
            // This is reached when the receipt is asked for before any tick ran with the clock
            // started.
            if (_tally == null) return "soak never started (the match clock did not run)";
            var sb = new StringBuilder("soak");
            sb.Append(" bots ").Append(_botIds.Length).Append(" windows ").Append(_windows)
                .Append(" moved ").Append(_moved).Append(" stuck ").Append(_stuckWindows).Append(" cover_holds ").Append(_coverHolds);
            _tally.AppendFightTokens(sb);
            int deaths = 0;
            // Deaths are read from the runner's sim at the moment the receipt is built.
            for (int b = 0; b < _botIds.Length; b++) deaths += _runner.Sim.Combatants[_botIds[b]].Deaths;
            _tally.AppendDangerTokens(sb, _fragsThrown, deaths, _botIds.Length);
            _tally.AppendClumpToken(sb);
            return sb.ToString();
        }

        private void OnGUI()
        {
            if (_tally == null) return;
            GUI.Label(new Rect(10f, 10f, 420f, 24f), "soak " + _windows.ToString(CultureInfo.InvariantCulture) + " window(s): "
                + _stuckWindows + " stuck, " + _coverHolds + " cover hold(s), " + _moved + " moved");
        }
    }
}
