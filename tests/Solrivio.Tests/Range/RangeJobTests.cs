using System;
using Xunit;

namespace Solrivio.Tests.Range
{
    /// <summary>Each range job as the player runs it from `--map Range`: a QA script drives the local body
    /// through the station and its own checks decide; the player ends with the script's verdict.</summary>
    public class RangeJobTests
    {
        static string RunScript(string script)
        {
            // The player runs from the repository root.
            return Start.StartJobTests.Run("--prefs-namespace rangetest-" + script + " --map Range --script tests/Solrivio.Tests/Range/qa/" + script + ".json", "script end", out _, 120);
        }

        [Theory]
        [InlineData("lanes")]
        [InlineData("course")]
        [InlineData("killhouse")]
        [InlineData("stations")]
        [InlineData("gunrack")]
        [InlineData("grenades")]
        [InlineData("arena")]
        public void TheStationsJobRunsFromTheRange(string script)
        {
            string output = RunScript(script);
            int fail = output.IndexOf("script fail", StringComparison.Ordinal);
            Assert.True(output.Contains("script end ok name=" + script), fail >= 0 ? output.Substring(fail) : output);
        }
    }
}
