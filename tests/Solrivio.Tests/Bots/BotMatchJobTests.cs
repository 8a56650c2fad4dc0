using System;
using System.IO;
using Xunit;

namespace Solrivio.Tests.Bots
{
    /// <summary>Bot matches as the README starts them: the player in batch mode, ended by the game's own
    /// quitting (a QA script's end or the bench), watched through the lines BotManager writes.</summary>
    public class BotMatchJobTests
    {
        static string Run(string args)
        {
            return Start.StartJobTests.Run("--prefs-namespace bottest --map Shipment --bots 4 " + args, null, out _, 45);
        }

        /// <summary>The match script: kill limit 2 and a 30 s clock, waited out to the match's end, with shots fired.</summary>
        static string Match(string args)
        {
            return Run(args + " --script tests/Solrivio.Tests/Bots/qa/bots-match.json");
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
