using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Solrivio.Tests.Audio
{
    /// <summary>The audio jobs as the player runs them: --audio-demo through every sound, and
    /// --audio-probe's report of a running match's mix at the master volume the settings hold.</summary>
    public class AudioJobTests
    {
        /// <summary>Runs the player with the flags until it quits; returns the output and the exit code.</summary>
        static (string output, int code) Run(string args, int seconds)
        {
            string output = Start.StartJobTests.Run("--prefs-namespace audiotest " + args, null, out int code, seconds);
            return (output, code);
        }

        [Fact]
        public void TheDemoPlaysEveryRowLogsItAndQuitsClean()
        {
            var run = Run("--map Shipment --bots 1 --audio-demo --gap 0.02", 40);
            Assert.Equal(0, run.code);
            string log = Path.Combine(Start.StartJobTests.Root, "001_Assets", "bench", "shipment", "audio-demo.log");
            string[] lines = File.ReadAllLines(log);
            File.Delete(log);
            Assert.Equal(Solrivio.Game.SoundDefs.Count, lines.Count(l => l.EndsWith(" played")));
            Assert.Contains("audio demo end ok", lines);
        }

        [Fact]
        public void TheProbeReportsAMatchMixAtTheSetVolumeInsideTheGate()
        {
            string dir = Path.Combine(Path.GetTempPath(), "solrivio-audio-probe");
            var run = Run("--map Shipment --bots 3 --audio-probe --pref solrivio.volume=0.6 --bench 11 --bench-out " + dir, 40);
            Assert.Equal(0, run.code);
            Directory.Delete(dir, true);
            string line = run.output.Split('\n').FirstOrDefault(l => l.Contains("[Solrivio] audio_out"));
            Assert.NotNull(line);
            Assert.Contains("clipped_samples 0 ", line);
            Assert.Contains(" master 0.60 ", line);
            Assert.Contains("gate ok", line);
        }
    }
}
