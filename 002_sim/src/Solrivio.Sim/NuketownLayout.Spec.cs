/*
 * Fills a MapLayout it is given with the Nuketown scene. It names the layout, sets its bounds and
 * adds the ground, a perimeter wall, two houses, vehicles and fences as solids. It then adds named
 * markers, spawn points and points of interest. The walls, ground and edge markers are placed from
 * HalfX and HalfZ, so changing either constant moves them together.
 */
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>Nuketown: two houses facing each other across a street, a bus in the middle and fences.</summary>
    public static partial class NuketownLayout
    {
        public const string SceneName = "Nuketown";

        /// <summary>
        /// Half-extents of the playable street in metres, making the yard 48 m along X and 56 m
        /// along Z.
        /// </summary>
        public const float HalfX = 24f;
        public const float HalfZ = 28f;

        public static void AddSpecObjects(MapLayout m)
        {
            m.Name = SceneName;
            m.BoundsMin = new Vector3(-HalfX, -1f, -HalfZ);
            m.BoundsMax = new Vector3(HalfX, 8f, HalfZ);
            // The slab is 1 m thick and centred at y -0.5, so its top is at y 0; it is 2 m wider
            // than the yard, so it runs under the walls.
            m.AddSolid("ground", new Vector3(0f, -0.5f, 0f), new Vector3(HalfX * 2f + 2f, 1f, HalfZ * 2f + 2f), 0f, ShipmentLayout.ColorGround);
            float y = 2.5f;
            // Walls are written out here because ShipmentLayout.AddWalls takes one half-size for a
            // square yard, and this yard differs in X and Z; the 5 m height centred at y 2.5
            // matches what AddWalls would place.
            m.AddSolid("wall.north", new Vector3(0f, y, HalfZ + 0.5f), new Vector3(HalfX * 2f + 2f, 5f, 1f), 0f, ShipmentLayout.ColorWall);
            m.AddSolid("wall.south", new Vector3(0f, y, -HalfZ - 0.5f), new Vector3(HalfX * 2f + 2f, 5f, 1f), 0f, ShipmentLayout.ColorWall);
            m.AddSolid("wall.east", new Vector3(HalfX + 0.5f, y, 0f), new Vector3(1f, 5f, HalfZ * 2f + 2f), 0f, ShipmentLayout.ColorWall);
            m.AddSolid("wall.west", new Vector3(-HalfX - 0.5f, y, 0f), new Vector3(1f, 5f, HalfZ * 2f + 2f), 0f, ShipmentLayout.ColorWall);

            m.AddSolid("house.blue", new Vector3(-14f, 2.5f, 0f), new Vector3(8f, 5f, 12f), 0f, ShipmentLayout.ColorBlue);
            m.AddSolid("house.yellow", new Vector3(14f, 2.5f, 0f), new Vector3(8f, 5f, 12f), 0f, ShipmentLayout.ColorYellow);
            m.AddSolid("bus", new Vector3(0f, 1.5f, 0f), new Vector3(2.6f, 3f, 10f), 0f, ShipmentLayout.ColorYellow);
            m.AddSolid("truck", new Vector3(-4f, 1f, 12f), new Vector3(2.2f, 2f, 5f), 0f, ShipmentLayout.ColorRed);
            m.AddSolid("car", new Vector3(4f, 0.75f, -12f), new Vector3(2f, 1.5f, 4.5f), 0f, ShipmentLayout.ColorGreen);
            m.AddSolid("fence.blue", new Vector3(-9f, 0.6f, -10f), new Vector3(0.2f, 1.2f, 6f), 0f, ShipmentLayout.ColorBone);
            m.AddSolid("fence.yellow", new Vector3(9f, 0.6f, 10f), new Vector3(0.2f, 1.2f, 6f), 0f, ShipmentLayout.ColorBone);

            // Live landmarks: the welcome board, the population board and the Doomsday Clock's minute hand.
            m.AddMarker("sign.welcome", 0f, 2.5f, HalfZ - 0.1f, 180f);
            m.AddMarker("sign.population", 0f, 2.5f, -HalfZ + 0.1f, 0f);
            // x 9.9 is 0.1 m in front of the yellow house's west face, which spans x 10 to 18
            // (centre 14, width 8).
            m.AddMarker("clock.minute", 9.9f, 3.5f, 0f, -90f);

            m.AddSpawnFacingCenter(-6f, -24f);
            m.AddSpawnFacingCenter(6f, -24f);
            m.AddSpawnFacingCenter(0f, -25f);
            m.AddSpawnFacingCenter(-6f, 24f);
            m.AddSpawnFacingCenter(6f, 24f);
            m.AddSpawnFacingCenter(0f, 25f);

            m.AddPoi(PoiKind.Cover, 0f, 0f, 6f);
            m.AddPoi(PoiKind.Cover, 0f, 0f, -6f);
            m.AddPoi(PoiKind.Room, -14f, 0f, 7f);
            m.AddPoi(PoiKind.Room, 14f, 0f, -7f);
            m.AddPoi(PoiKind.Lane, 0f, 0f, 18f);
            m.AddPoi(PoiKind.Lane, 0f, 0f, -18f);
        }
    }
}
