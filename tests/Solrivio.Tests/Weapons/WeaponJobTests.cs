using System.IO;
using Solrivio.Game;
using Solrivio.Tests.Start;
using Xunit;

namespace Solrivio.Tests
{
    /// <summary>The first-person gun in a match as the player runs it: the viewmodel joins the
    /// runner, and --animshots drives its animation layers through every pose.</summary>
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
    }
}
