using System.IO;
using Solrivio.Game;
using Solrivio.Tests.Start;
using Xunit;

namespace Solrivio.Tests.Weapons
{
    /// <summary>The first-person gun in a match as the player runs it: the viewmodel joins the
    /// runner, --animshots drives its animation layers through every pose, and --sightshots
    /// brings each sight and laser to the eye.</summary>
    public class WeaponJobTests
    {
        [Fact]
        public void EveryAnimationPoseIsDrawnOnTheMatchsViewmodel()
        {
            string dir = Path.Combine(Path.GetTempPath(), "solrivio-animshots");
            string line = StartJobTests.RunUntil("--map Shipment --bots 0 --animshots all --animshots-out " + dir, "animshots end", 40);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Assert.EndsWith("animshots end shot " + AnimShotPoses.All.Length + " failed 0", line);
        }

        [Fact]
        public void EverySightPoseOfTheMapIsAimedAndShot()
        {
            string dir = Path.Combine(Path.GetTempPath(), "solrivio-sightshots");
            string line = StartJobTests.RunUntil("--map Shipment --bots 1 --sightshots " + dir, "sightshots end", 40);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Assert.Contains(" failed 0 ", line);
            Assert.DoesNotContain(" shot 0 ", line);
        }
    }
}