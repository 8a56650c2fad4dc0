using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Solrivio.Tests.Start
{
    /// <summary>The program's start as the README runs it: the player process with Unity's and the
    /// game's flags, watched through the log lines the game writes and ended by the game's own quit.</summary>
    public class StartJobTests
    {
        static readonly object BuildLock = new object();
        static string _player;
        static string _root;

        /// <summary>The player, built once; it runs from the repository root, <see cref="Root"/>.</summary>
        internal static string Player()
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
            return _player;
        }

        internal static string Root { get { Player(); return _root; } }

        /// <summary>Runs the player until it quits, a line containing <paramref name="stopAt"/> appears
        /// or the time runs out, ending it if it still runs. Returns what it wrote; <paramref name="code"/>
        /// is its exit code.</summary>
        internal static string Run(string args, string stopAt, out int code, int seconds = 30)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Player() + "\" -batchmode " + (args.Contains("--prefs-namespace") ? "" : "--prefs-namespace qa-starttest ") + args)
                { WorkingDirectory = _root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            var log = new StringBuilder();
            using (var p = Process.Start(start))
            {
                var done = new ManualResetEventSlim();
                p.OutputDataReceived += (_, e) =>
                {
                    lock (log) log.AppendLine(e.Data);
                    if (e.Data == null || stopAt != null && e.Data.Contains(stopAt)) done.Set();
                };
                p.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                done.Wait(TimeSpan.FromSeconds(seconds));
                if (!p.WaitForExit(stopAt == null ? 2000 : 0)) p.Kill(true);
                p.WaitForExit();
                code = p.ExitCode;
            }
            lock (log) return log.ToString();
        }

        /// <summary>The first line containing <paramref name="want"/>, the player ended once it appears.</summary>
        internal static string RunUntil(string args, string want, int seconds = 30)
        {
            foreach (string line in Run(args, want, out _, seconds).Split('\n'))
                if (line.Contains(want)) return line.TrimEnd();
            return null;
        }

        internal static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solrivio-start-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        [Fact]
        public void AMapAskedForOnTheCommandLineStartsItsMatch()
        {
            string dir = TempDir();
            string log = Run("--map Shipment --bots 3 --mode TDM --bench 1 --bench-out " + dir
                + " --flight-dump-at-tick 30 --flight-dir " + dir, null, out int code);
            Assert.Contains("runner: match scene live map=Shipment mode=TDM bodies=4 headless=0 local_body=1", log);
            Assert.Single(Directory.GetFiles(dir, "flight-*.json"));   // the sim stepped to tick 30
            Assert.Equal(0, code);                                     // the bench OnRunnerCreated added ended the match
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TheRangeStartsWithNoBots()
        {
            string dir = TempDir();
            string log = Run("--map range --bots 5 --bench 1 --bench-out " + dir, null, out int code);
            Assert.Contains("runner: match scene live map=Range mode=FFA bodies=1 ", log);
            Assert.Equal(0, code);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TwoPlayersWhoNeverPickedANameGoByTheirOwnCallsigns()
        {
            // Each a first launch of its own install; the bot's kill line names the local body.
            string a = RunUntil("--prefs-namespace qa-callsign-a --prefs-reset --map Shipment --bots 1 --difficulty veteran", "Bot 1 killed ", 45);
            string b = RunUntil("--prefs-namespace qa-callsign-b --prefs-reset --map Shipment --bots 1 --difficulty veteran", "Bot 1 killed ", 45);
            Assert.NotNull(a);
            Assert.NotNull(b);
            string nameA = a.Substring(a.IndexOf("killed ", StringComparison.Ordinal) + 7), nameB = b.Substring(b.IndexOf("killed ", StringComparison.Ordinal) + 7);
            Assert.NotEqual("Player", nameA);
            Assert.NotEqual(nameA, nameB);
        }

        [Fact]
        public void AnUnknownMapFallsBackToTheFirstArena()
        {
            string dir = TempDir();
            string log = Run("--map nowhere --bots 1 --bench 1 --bench-out " + dir, null, out int code);
            Assert.Contains("runner: match scene live map=Shipment mode=FFA bodies=2 ", log);
            Assert.Equal(0, code);
            Directory.Delete(dir, true);
        }
    }
}
