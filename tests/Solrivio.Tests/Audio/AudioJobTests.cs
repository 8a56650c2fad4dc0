using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Solrivio.Tests.Audio
{
    /// <summary>The audio jobs as the player runs them: --audio-demo through every sound, and
    /// --audio-probe's report of a running match's mix at the master volume the settings hold.</summary>
    public class AudioJobTests
    {
        static readonly object BuildLock = new object();
        static string _root, _player;

        /// <summary>Runs the player with the flags until it quits; returns the output and the exit
        /// code (-1 when it was ended after <paramref name="seconds"/>).</summary>
        static (string output, int code) Run(string args, int seconds)
        {
            lock (BuildLock)
            {
                if (_player == null)
                {
                    _root = AppContext.BaseDirectory;
                    while (!File.Exists(Path.Combine(_root, "stubs", "UnityPlayer", "UnityPlayer.csproj")))
                        _root = Path.GetDirectoryName(_root);
                    var build = Process.Start(new ProcessStartInfo("dotnet", "build stubs/UnityPlayer -nologo -v q")
                        { WorkingDirectory = _root, UseShellExecute = false, RedirectStandardOutput = true });
                    build.StandardOutput.ReadToEnd();
                    build.WaitForExit();
                    Assert.Equal(0, build.ExitCode);
                    _player = Directory.GetFiles(Path.Combine(_root, "stubs", "UnityPlayer", "bin"), "UnityPlayer.dll", SearchOption.AllDirectories)[0];
                }
            }
            var output = new StringBuilder();
            var start = new ProcessStartInfo("dotnet", "\"" + _player + "\" -batchmode --prefs-namespace audiotest " + args)
                { WorkingDirectory = _root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(start))
            {
                p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.WaitForExit(seconds * 1000);
                int code = p.HasExited ? p.ExitCode : -1;
                if (!p.HasExited) p.Kill(true);
                p.WaitForExit();
                lock (output) return (output.ToString(), code);
            }
        }

        [Fact]
        public void TheDemoPlaysEveryRowLogsItAndQuitsClean()
        {
            var run = Run("--map Shipment --bots 1 --audio-demo --gap 0.02", 40);
            Assert.Equal(0, run.code);
            string log = Path.Combine(_root, "001_Assets", "bench", "shipment", "audio-demo.log");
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
