using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Solrivio.Tests.Start
{
    /// <summary>The program's start as the README runs it: the player process with Unity's and the
    /// game's flags, watched through the log lines the game writes.</summary>
    public class StartJobTests
    {
        static readonly object BuildLock = new object();
        static string _player;

        /// <summary>Runs the player until a line containing <paramref name="want"/> appears (returned)
        /// or the time runs out (null), then ends it.</summary>
        internal static string RunUntil(string args, string want, int seconds = 90)
        {
            string root = AppContext.BaseDirectory;
            while (root != null && !File.Exists(Path.Combine(root, "stubs", "UnityPlayer", "UnityPlayer.csproj")))
                root = Path.GetDirectoryName(root);
            Assert.NotNull(root);
            lock (BuildLock)
            {
                if (_player == null)
                {
                    var build = Process.Start(new ProcessStartInfo("dotnet", "build stubs/UnityPlayer -nologo -v q")
                        { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true });
                    build.StandardOutput.ReadToEnd();
                    build.WaitForExit();
                    Assert.Equal(0, build.ExitCode);
                    _player = Directory.GetFiles(Path.Combine(root, "stubs", "UnityPlayer", "bin"), "UnityPlayer.dll", SearchOption.AllDirectories)[0];
                }
            }
            var start = new ProcessStartInfo("dotnet", "\"" + _player + "\" -batchmode --prefs-namespace starttest " + args)
                { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(start))
            {
                string found = null;
                var done = new ManualResetEventSlim();
                p.OutputDataReceived += (_, e) =>
                {
                    if (e.Data == null) { done.Set(); return; }
                    if (found == null && e.Data.Contains(want)) { found = e.Data; done.Set(); }
                };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                done.Wait(TimeSpan.FromSeconds(seconds));
                if (!p.HasExited) p.Kill(true);
                return found;
            }
        }

        [Fact]
        public void AMapAskedForOnTheCommandLineStartsItsMatch()
        {
            string line = RunUntil("--map Shipment --bots 3 --mode TDM", "[Solrivio] runner: match scene live");
            Assert.Contains("map=Shipment mode=TDM bodies=4 headless=0 local_body=1", line);
        }

        [Fact]
        public void TheRangeStartsWithNoBots()
        {
            string line = RunUntil("--map range --bots 5", "[Solrivio] runner: match scene live");
            Assert.Contains("map=Range mode=FFA bodies=1 ", line);
        }

        [Fact]
        public void AnUnknownMapFallsBackToTheFirstArena()
        {
            string line = RunUntil("--map nowhere --bots 1", "[Solrivio] runner: match scene live");
            Assert.Contains("map=Shipment mode=FFA bodies=2 ", line);
        }
    }
}
