/*
 * Test harness that owns one sim and steps it tick by tick. Run builds one command per combatant
 * for the coming tick, steps the sim and appends that step's events to Log, which keeps growing
 * until a test clears it. Add creates and places a body. Count and Seconds read the log and
 * convert time to ticks for assertions.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Solrivio.Sim;

namespace Solrivio.Tests
{
    /// <summary>Steps a sim from per-seat commands and keeps every event it emitted.</summary>
    internal sealed class SimRunner
    {
        /// <summary>
        /// global:: is needed because, inside Solrivio.Tests, a bare Sim would resolve to the
        /// Solrivio.Sim namespace.
        /// </summary>
        public readonly global::Solrivio.Sim.Sim Sim;
        public readonly List<SimEvent> Log = new List<SimEvent>();
        readonly List<InputCommand> _cmds = new List<InputCommand>();

        public SimRunner(GameConfig cfg = null, MapLayout map = null, uint seed = 1, MatchMode mode = MatchMode.FreeForAll)
        {
            Sim = new global::Solrivio.Sim.Sim(cfg ?? new GameConfig(), map ?? ShipmentLayout.Build(), seed);
            // The mode is set after construction, over whatever the sim starts with.
            Sim.Match.Mode = mode;
        }

        public CombatantState Add(string name, Vector3 feet, float yaw, int team = -1, int classIndex = 0)
        {
            var s = Sim.AddCombatant(name, true, team, classIndex);
            Sim.PlaceAt(s.Id, feet, yaw);
            return s;
        }

        /// <summary>Step <paramref name="ticks"/> ticks; <paramref name="command"/> gives each seat's command
        /// (null: idle, holding its view).</summary>
        public void Run(int ticks, Func<CombatantState, InputCommand> command = null, Func<bool> until = null)
        {
            for (int t = 0; t < ticks; t++)
            {
                _cmds.Clear();
                foreach (var s in Sim.Combatants)
                {
                    // Every command is stamped with the next tick, so callers' lambdas need not
                    // set Tick themselves.
                    var c = command != null ? command(s) : InputCommand.Idle(Sim.Tick + 1, s.Yaw, s.Pitch);
                    c.Tick = Sim.Tick + 1;
                    _cmds.Add(c);
                }
                Sim.Step(_cmds);
                Log.AddRange(Sim.Events.Items);
                // until is checked after each step, so a run with at least one tick always steps
                // once before it can stop.
                if (until != null && until()) return;
            }
        }

        public int Count(SimEventKind kind) => Log.FindAll(e => e.Kind == kind).Count;

        /// <summary>
        /// Rounds up so a duration is never cut short. At a rate of 64, 0.3 s gives ceil(19.2) = 20
        /// ticks.
        /// </summary>
        public int Seconds(float s) => (int)MathF.Ceiling(s * Sim.Config.TickRate);
    }
}
