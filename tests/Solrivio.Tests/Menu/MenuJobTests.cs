using System;
using System.IO;
using Solrivio.Game;
using Xunit;

namespace Solrivio.Tests.Menu
{
    /// <summary>The Menu scene as the program's first scene: MenuController built, its start page
    /// opened through the page stack, read back by the first-launch check, which then quits.</summary>
    public class MenuJobTests
    {
        [Fact]
        public void TheFirstSceneIsTheMenuOnItsStartPage()
        {
            string dir = Start.StartJobTests.TempDir();
            Start.StartJobTests.Run(FirstLaunchCheck.Flag + " " + dir + " " + FirstLaunchCheck.FixtureFlag
                + " tools/qa/fixtures/firstlaunch/empty.json", null, out int code);
            var report = UnityEngine.JsonUtility.FromJson<FirstLaunchReport>(File.ReadAllText(Path.Combine(dir, FirstLaunchCheck.ReportFile)));
            Assert.Equal("", report.refused);
            Assert.True(report.menuFound && report.startPageFound && report.namePromptShown);
            Assert.True(report.framesWaited >= 10);
            Assert.Empty(report.consoleErrors);
            Assert.Equal(0, code);
            Directory.Delete(dir, true);
        }
    }
}
