/*
 * Checks that the Nuketown layout carries map-sign markers and that building from it yields the
 * welcome board, the population board and the clock-hand pivot, while the Shipment layout carries
 * no markers. The runner object is destroyed even when an assertion fails.
 */
using Solrivio.Game;
using Solrivio.Sim;
using UnityEngine;
using Xunit;

namespace Solrivio.Tests.Sweep
{
    public class MapSignsTests
    {
        [Fact]
        public void NuketownsLayoutBuildsItsBoardsAndClockHand()
        {
            var go = new GameObject("runner");
            try
            {
                var signs = go.AddComponent<MapSigns>();
                Assert.True(MapSigns.HasAnyMarker(NuketownLayout.Build()));
                Assert.True(signs.BuildFrom(go.transform, NuketownLayout.Build()));
                Assert.NotNull(signs.Welcome);
                Assert.NotNull(signs.Population);
                Assert.NotNull(signs.HandPivot);
                Assert.False(MapSigns.HasAnyMarker(ShipmentLayout.Build()));
            }
            finally { Object.DestroyImmediate(go); }
        }
    }
}
