/*
 * Drives a FlightRecorder exactly as a game loop would: BeforeStep with the tick's commands, the
 * sim step, then AfterStep. The first test checks the JSON dump's keyframe and frame count. The
 * second checks a requested fault and a dump with no directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Solrivio.Game;
using Solrivio.Sim;
using Xunit;

namespace Solrivio.Tests.Start
{
    /// <summary>The crash flight recorder as GameRunner drives it: before and after every step, and a
    /// dump when asked for.</summary>
    public class FlightRecorderTests
    {
        [Fact]
        public void ADumpHoldsTheKeyframeAndEveryTickSinceIt()
        {
            // A unique temp directory keeps parallel or repeated runs from finding each other's
            // dumps.
            string dir = Path.Combine(Path.GetTempPath(), "solrivio-flight-" + Guid.NewGuid().ToString("N"));
            var sim = new global::Solrivio.Sim.Sim(new GameConfig(), ShipmentLayout.Build(), 7);
            sim.AddCombatant("A", true, -1, 0);
            var options = new FlightOptions { Directory = dir, DumpAtTick = 5 };
            var recorder = new FlightRecorder(sim, 7, "Shipment", options);
            // One slot for the single combatant, overwritten each tick with an idle command
            // stamped for the next tick.
            var commands = new List<InputCommand> { default };
            string written = null;
            // Five steps run ticks 1 to 5. DumpAtTick 5 then writes one file whose keyframe is
            // tick 1 and which holds five frames.
            for (int i = 0; i < 5; i++)
            {
                commands[0] = InputCommand.Idle(sim.Tick + 1, 0f, 0f);
                recorder.BeforeStep(commands);
                sim.Step(commands);
                recorder.AfterStep();
            }
            // The directory is removed even when an assertion fails.
            try
            {
                Assert.Null(recorder.LastProblem);
                string[] files = Directory.GetFiles(dir, "flight-*.json");
                Assert.Single(files);
                written = File.ReadAllText(files[0]);
                var dump = (Dictionary<string, object>)FlightJson.Parse(written);
                // FlightJson returns whole numbers as long, hence 5L.
                Assert.Equal(5L, dump["tick"]);
                Assert.Equal(1L, ((Dictionary<string, object>)dump["keyframe"])["tick"]);
                Assert.Equal(5, ((List<object>)dump["frames"]).Count);
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AFaultAskedForIsRaisedBeforeItsTickRuns()
        {
            var sim = new global::Solrivio.Sim.Sim(new GameConfig(), ShipmentLayout.Build(), 7);
            var recorder = new FlightRecorder(sim, 7, "Shipment", new FlightOptions { FaultAtTick = 1 });
            // With FaultAtTick 1 the throw happens in BeforeStep, so the sim never steps and its
            // tick stays at 0.
            Assert.Throws<InvalidOperationException>(() => recorder.BeforeStep(new List<InputCommand>()));
            Assert.Equal(0, sim.Tick);
            // Without a Directory option, DumpNow writes nothing, returns null and records the
            // reason in LastProblem.
            Assert.Null(recorder.DumpNow("no directory", null));
            Assert.Equal("no flight directory", recorder.LastProblem);
        }
    }
}
