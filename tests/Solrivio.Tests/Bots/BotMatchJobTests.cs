using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Solrivio.Tests.Bots
{
    /// <summary>Bot matches as the README starts them: the player in batch mode, ended by the game's own
    /// quitting (a QA script's end or the bench), watched through the lines BotManager writes.</summary>
    public class BotMatchJobTests
    {
        static readonly object BuildLock = new object();
        static string _player;

        static string Root()
        {
            string root = AppContext.BaseDirectory;
            while (root != null && !File.Exists(Path.Combine(root, "stubs", "UnityPlayer", "UnityPlayer.csproj")))
                root = Path.GetDirectoryName(root);
            Assert.NotNull(root);
            return root;
        }

        static string Run(string args)
        {
            string root = Root();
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
            var start = new ProcessStartInfo("dotnet", "\"" + _player + "\" -batchmode --prefs-namespace bottest --map Shipment --bots 4 " + args)
                { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(start))
            {
                p.ErrorDataReceived += (_, e) => { };
                p.BeginErrorReadLine();
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(28000)) p.Kill(true);
                return output.Result;
            }
        }

        /// <summary>The match script: kill limit 2 and a 16 s clock, waited out to the match's end, with shots fired.</summary>
        static string Match(string args)
        {
            return Run(args + " --script \"" + Path.Combine(Root(), "tests", "Solrivio.Tests", "Bots", "qa", "bots-match.json") + "\"");
        }

        [Fact]
        public void FourBotsFightAnFfaMatchToItsEnd()
        {
            string log = Match("");
            Assert.Contains("[Solrivio] bots: 4 brains difficulty=Normal", log);
            Assert.Contains("[Solrivio] bots: Bot ", log);
            Assert.Contains("[Solrivio] bots: match over", log);
            Assert.Contains("script end ok name=bots-match", log);
        }

        [Fact]
        public void BotsFightATeamMatchToItsEnd()
        {
            string log = Match("--mode TDM");
            Assert.Contains("bots: 5 brains", log);
            Assert.Contains("mode=TDM", log);
            Assert.Contains("[Solrivio] bots: match over", log);
            Assert.Contains("script end ok name=bots-match", log);
        }

        [Fact]
        public void AMixedMatchDealsEveryTierToTheBots()
        {
            string log = Run("--difficulty mixed --bench 0.5 --bench-out \"" + Path.Combine(Path.GetTempPath(), "solrivio-bots-bench") + "\"");
            string line = log.Substring(log.IndexOf("[Solrivio] bots: 4 brains difficulty=Mixed", StringComparison.Ordinal));
            foreach (string tier in new[] { "Easy", "Normal", "Hard", "Veteran" }) Assert.Contains(tier, line.Substring(0, line.IndexOf('\n')));
            Assert.Contains("[Solrivio] bench: ", log);
        }
    }
}
