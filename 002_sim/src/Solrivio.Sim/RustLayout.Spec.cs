/*
 * Fills a MapLayout it is given with the Rust scene: a square 60 m yard walled through
 * ShipmentLayout.AddWalls, a central tower whose deck height is TowerTop, and scattered pipes,
 * sheds and crates. The tower block, ladder, rail, deck cover point and both nav links are all
 * placed from TowerTop, so changing it keeps them aligned.
 */
using System.Numerics;

namespace Solrivio.Sim;

/// <summary>Rust: a walled desert yard around a climbable tower, with pipes and sheds for cover.</summary>
public static partial class RustLayout
{
    public const string SceneName = "Rust";

    public const float HalfSize = 30f;
    public const float TowerTop = 4f;

    public static void AddSpecObjects(MapLayout m)
    {
        m.Name = SceneName;
        m.BoundsMin = new Vector3(-HalfSize, -1f, -HalfSize);
        m.BoundsMax = new Vector3(HalfSize, 8f, HalfSize);
        m.AddSolid("ground", new Vector3(0f, -0.5f, 0f), new Vector3(HalfSize * 2f + 2f, 1f, HalfSize * 2f + 2f), 0f, ShipmentLayout.ColorBone);
        ShipmentLayout.AddWalls(m, HalfSize, 5f, ShipmentLayout.ColorRust);

        // the tower: a deck on a block, climbed by its ladder on the south face
        m.AddSolid("tower", new Vector3(0f, TowerTop * 0.5f, 0f), new Vector3(4f, TowerTop, 4f), 0f, ShipmentLayout.ColorRust);
        // The ladder is 0.4 m deep at z -2.2 and spans z -2.4 to -2.0, so its back touches the
        // tower's south face at z -2.
        m.AddLadder("tower.ladder", new Vector3(0f, TowerTop * 0.5f, -2.2f), new Vector3(1f, TowerTop, 0.4f));
        m.AddSolid("tower.rail.n", new Vector3(0f, TowerTop + 0.5f, 1.9f), new Vector3(4f, 1f, 0.2f), 0f, ShipmentLayout.ColorGunmetal);

        m.AddSolid("pipe.east", new Vector3(12f, 0.6f, 4f), new Vector3(1.2f, 1.2f, 14f), 0f, ShipmentLayout.ColorGunmetal);
        m.AddSolid("pipe.west", new Vector3(-12f, 0.6f, -4f), new Vector3(1.2f, 1.2f, 14f), 0f, ShipmentLayout.ColorGunmetal);
        m.AddSolid("shed.north", new Vector3(-8f, 1.5f, 15f), new Vector3(6f, 3f, 4f), 0f, ShipmentLayout.ColorWall);
        m.AddSolid("shed.south", new Vector3(8f, 1.5f, -15f), new Vector3(6f, 3f, 4f), 0f, ShipmentLayout.ColorWall);
        m.AddSolid("crate.ne", new Vector3(15f, 0.6f, 15f), new Vector3(1.2f, 1.2f, 1.2f), 0f, ShipmentLayout.ColorCrate);
        m.AddSolid("crate.sw", new Vector3(-15f, 0.6f, -15f), new Vector3(1.2f, 1.2f, 1.2f), 0f, ShipmentLayout.ColorCrate);

        m.AddSpawnFacingCenter(-20f, -20f);
        m.AddSpawnFacingCenter(20f, 20f);
        m.AddSpawnFacingCenter(20f, -20f);
        m.AddSpawnFacingCenter(-20f, 20f);
        m.AddSpawnFacingCenter(0f, -21f);
        m.AddSpawnFacingCenter(0f, 21f);

        m.AddPoi(PoiKind.Cover, 0f, TowerTop, 0f);
        m.AddPoi(PoiKind.Cover, 13.5f, 0f, 0f);
        m.AddPoi(PoiKind.Cover, -13.5f, 0f, 0f);
        // The climb link runs from the ground 0.6 m south of the ladder (z -2.8) to 0.8 m onto the
        // deck (z -1.2). The drop link leaves the deck at x 1.2 and lands at x 3, which is 1 m
        // beyond the tower's east face at x 2.
        m.AddNavLink("tower.climb", NavLinkKind.Jump, new Vector3(0f, 0f, -2.8f), new Vector3(0f, TowerTop, -1.2f));
        m.AddNavLink("tower.drop", NavLinkKind.Drop, new Vector3(1.2f, TowerTop, 0f), new Vector3(3f, 0f, 0f));
    }
}
