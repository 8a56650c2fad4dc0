using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>The firing range: the compound's ground, its hub with the firing counter and the spawn.</summary>
    public static partial class RangeLayout
    {
        public const string SceneName = "Range";

        public static MapLayout Build()
        {
            var m = new MapLayout
            {
                Name = SceneName,
                BoundsMin = new Vector3(CompoundMinX, -1f, CompoundMinZ),
                BoundsMax = new Vector3(CompoundMaxX, CompoundTopY, CompoundMaxZ),
            };
            float sx = CompoundMaxX - CompoundMinX, sz = CompoundMaxZ - CompoundMinZ;
            m.AddSolid("ground", new Vector3((CompoundMinX + CompoundMaxX) * 0.5f, -0.5f, (CompoundMinZ + CompoundMaxZ) * 0.5f),
                new Vector3(sx + 2f, 1f, sz + 2f));
            m.AddSolid("wall.north", new Vector3(0f, 2f, CompoundMaxZ + 0.5f), new Vector3(sx + 2f, 4f, 1f));
            m.AddSolid("wall.south", new Vector3(0f, 2f, CompoundMinZ - 0.5f), new Vector3(sx + 2f, 4f, 1f));
            m.AddSolid("wall.east", new Vector3(CompoundMaxX + 0.5f, 2f, (CompoundMinZ + CompoundMaxZ) * 0.5f), new Vector3(1f, 4f, sz + 2f));
            m.AddSolid("wall.west", new Vector3(CompoundMinX - 0.5f, 2f, (CompoundMinZ + CompoundMaxZ) * 0.5f), new Vector3(1f, 4f, sz + 2f));
            m.AddSolid("counter", new Vector3(0f, CounterTop * 0.5f, (CounterMinZ + CounterMaxZ) * 0.5f),
                new Vector3(LaneMaxX - LaneMinX, CounterTop, CounterMaxZ - CounterMinZ));
            m.AddSolid("berm", new Vector3(0f, BermHeight * 0.5f, (BermMinZ + CompoundMaxZ) * 0.5f),
                new Vector3(sx, BermHeight, CompoundMaxZ - BermMinZ));
            m.AddSpawn(0f, SpawnZ, 0f);
            return m;
        }
    }
}
