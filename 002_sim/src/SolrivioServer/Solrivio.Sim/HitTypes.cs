using System.Numerics;

namespace Solrivio.Sim;

/// <summary>The body regions a hit can land on; each has a damage multiplier in the weapon def.</summary>
public enum BodyPart : byte
{
    Head,
    UpperTorso,
    LowerTorso,
    Arm,
    Leg,
}

/// <summary>A body's pose at one tick: what its hitboxes are built from.</summary>
public struct Pose
{
    public int Tick;
    public Vector3 Feet;
    public float Yaw;
    /// <summary>Height over stand height (1 standing, less crouched).</summary>
    public float HeightScale;
    public bool Alive;
}

/// <summary>One world-space hitbox and the region it stands for.</summary>
public struct Hitbox
{
    public BodyPart Part;
    public Box Box;
}

/// <summary>What one <see cref="Damage.Apply"/> did.</summary>
public struct HitResult
{
    /// <summary>Damage the hit dealt before armor (0 when it was blocked).</summary>
    public float RawDamage;
    public bool Killed;
}
