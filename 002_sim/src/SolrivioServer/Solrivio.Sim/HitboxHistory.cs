namespace Solrivio.Sim;

/// <summary>
/// Lag compensation: each body's pose over the last <see cref="Capacity"/> ticks, so a shot can be judged
/// against where its target stood on the shooter's screen. One ring per combatant id, indexed by tick.
/// </summary>
public sealed class HitboxHistory
{
    private Pose[][] _rings = new Pose[0][];

    public int Capacity { get; }

    public HitboxHistory(int capacity)
    {
        Capacity = capacity < 1 ? 1 : capacity;
    }

    /// <summary>Store the pose of combatant <paramref name="id"/> at <see cref="Pose.Tick"/>.</summary>
    public void Record(int id, in Pose pose)
    {
        if (id < 0) return;
        if (id >= _rings.Length)
        {
            var grown = new Pose[id + 1][];
            System.Array.Copy(_rings, grown, _rings.Length);
            _rings = grown;
        }
        var ring = _rings[id] ??= NewRing(Capacity);
        ring[Slot(pose.Tick)] = pose;
    }

    /// <summary>The pose recorded for <paramref name="id"/> at exactly <paramref name="tick"/>.</summary>
    public bool TryGet(int id, int tick, out Pose pose)
    {
        pose = default;
        if (id < 0 || id >= _rings.Length || _rings[id] == null) return false;
        Pose p = _rings[id][Slot(tick)];
        if (p.Tick != tick) return false;
        pose = p;
        return true;
    }

    /// <summary>Forget every pose recorded after <paramref name="tick"/> (a rollback rewrote them).</summary>
    public void Truncate(int tick)
    {
        for (int i = 0; i < _rings.Length; i++)
        {
            var ring = _rings[i];
            if (ring == null) continue;
            for (int k = 0; k < ring.Length; k++)
                if (ring[k].Tick > tick) ring[k].Tick = int.MinValue;
        }
    }

    private int Slot(int tick) => (int)((uint)tick % (uint)Capacity);

    private static Pose[] NewRing(int capacity)
    {
        var ring = new Pose[capacity];
        for (int i = 0; i < ring.Length; i++) ring[i].Tick = int.MinValue;
        return ring;
    }
}
