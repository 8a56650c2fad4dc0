/*
 * Builds the Shipment scene from scratch and returns it, whereas the Nuketown and Rust classes
 * fill a MapLayout passed to them. AddWalls is shared with RustLayout, which calls it for its own
 * square yard. The bounds top out at WallHeight. The containers and spawns are laid out in pairs
 * mirrored through the yard centre.
 */
using System.Numerics;

namespace Solrivio.Sim;

/// <summary>Shipment: a walled 40 m yard of shipping containers and crates.</summary>
public static partial class ShipmentLayout
{
    public const string SceneName = "Shipment";

    public const float HalfSize = 20f;
    public const float WallHeight = 6f;

    public static MapLayout Build()
    {
        var m = new MapLayout
        {
            Name = SceneName,
            BoundsMin = new Vector3(-HalfSize, -1f, -HalfSize),
            BoundsMax = new Vector3(HalfSize, WallHeight, HalfSize),
        };
        m.AddSolid("ground", new Vector3(0f, -0.5f, 0f), new Vector3(HalfSize * 2f + 2f, 1f, HalfSize * 2f + 2f), 0f, ColorGround);
        AddWalls(m, HalfSize, WallHeight, ColorWall);

        // containers: two rings of four, alternately turned, with lanes between them
        m.AddSolid("container.nw", new Vector3(-8f, 1.3f, 8f), new Vector3(6f, 2.6f, 2.4f), 0f, ColorRed);
        m.AddSolid("container.ne", new Vector3(8f, 1.3f, 8f), new Vector3(2.4f, 2.6f, 6f), 0f, ColorBlue);
        m.AddSolid("container.se", new Vector3(8f, 1.3f, -8f), new Vector3(6f, 2.6f, 2.4f), 0f, ColorGreen);
        m.AddSolid("container.sw", new Vector3(-8f, 1.3f, -8f), new Vector3(2.4f, 2.6f, 6f), 0f, ColorOrange);
        m.AddSolid("container.n", new Vector3(0f, 1.3f, 12f), new Vector3(2.4f, 2.6f, 5f), 0f, ColorContainerSlate);
        m.AddSolid("container.s", new Vector3(0f, 1.3f, -12f), new Vector3(2.4f, 2.6f, 5f), 0f, ColorContainerSlate);
        m.AddSolid("container.e", new Vector3(12f, 1.3f, 0f), new Vector3(5f, 2.6f, 2.4f), 0f, ColorRust);
        m.AddSolid("container.w", new Vector3(-12f, 1.3f, 0f), new Vector3(5f, 2.6f, 2.4f), 0f, ColorRust);
        // crates: low cover, one a step up onto another
        m.AddSolid("crate.centre", new Vector3(0f, 0.6f, 0f), new Vector3(1.2f, 1.2f, 1.2f), 0f, ColorCrate);
        // The step spans x 0.6 to 1.8, so it abuts the centre crate's east face at x 0.6. At 0.4 m
        // high it sits partway up that crate's 1.2 m side.
        m.AddSolid("crate.step", new Vector3(1.2f, 0.2f, 0f), new Vector3(1.2f, 0.4f, 1.2f), 0f, ColorCrate);
        m.AddSolid("crate.east", new Vector3(4f, 0.5f, 3f), new Vector3(1f, 1f, 1f), 0f, ColorCrate);
        m.AddSolid("crate.west", new Vector3(-4f, 0.5f, -3f), new Vector3(1f, 1f, 1f), 0f, ColorCrate);

        // Eight spawns: four at the corners, 4 m in from both walls, and four at the mid-edges, 3
        // m in from one wall.
        m.AddSpawnFacingCenter(-16f, -16f);
        m.AddSpawnFacingCenter(16f, 16f);
        m.AddSpawnFacingCenter(16f, -16f);
        m.AddSpawnFacingCenter(-16f, 16f);
        m.AddSpawnFacingCenter(0f, -17f);
        m.AddSpawnFacingCenter(0f, 17f);
        m.AddSpawnFacingCenter(-17f, 0f);
        m.AddSpawnFacingCenter(17f, 0f);

        m.AddPoi(PoiKind.Cover, 0f, 0f, 2f);
        m.AddPoi(PoiKind.Cover, -8f, 0f, 5.5f);
        m.AddPoi(PoiKind.Cover, 8f, 0f, -5.5f);
        m.AddPoi(PoiKind.Lane, 0f, 0f, 6f);
        m.AddPoi(PoiKind.Lane, 0f, 0f, -6f);
        return m;
    }

    /// <summary>Four walls closing a square yard of half-size <paramref name="half"/>.</summary>
    internal static void AddWalls(MapLayout m, float half, float height, int color)
    {
        // span is the full yard width plus 2 m, so each 1 m thick wall overruns both ends by 1 m
        // and closes the corners. With half = 20, the walls sit at ±20.5 with inner faces at ±20,
        // and each runs 42 m.
        float y = height * 0.5f, span = half * 2f + 2f;
        m.AddSolid("wall.north", new Vector3(0f, y, half + 0.5f), new Vector3(span, height, 1f), 0f, color);
        m.AddSolid("wall.south", new Vector3(0f, y, -half - 0.5f), new Vector3(span, height, 1f), 0f, color);
        m.AddSolid("wall.east", new Vector3(half + 0.5f, y, 0f), new Vector3(1f, height, span), 0f, color);
        m.AddSolid("wall.west", new Vector3(-half - 0.5f, y, 0f), new Vector3(1f, height, span), 0f, color);
    }
}
