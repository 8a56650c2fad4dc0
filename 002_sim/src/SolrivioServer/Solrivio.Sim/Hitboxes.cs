using System;
using System.Numerics;

namespace Solrivio.Sim;

/// <summary>Builds a body's world-space hitboxes from a pose. Local layout: feet at the origin,
/// x right.</summary>
public static class Hitboxes
{
    public const int Count = 7;
    // Parts, centres and half-extents share one index so they cannot drift apart.
    private static readonly BodyPart[] Parts =
    {
        BodyPart.Head, BodyPart.UpperTorso, BodyPart.LowerTorso, BodyPart.Arm, BodyPart.Arm,
        BodyPart.Leg, BodyPart.Leg,
    };
    private static readonly Vector3[] Centers =
    {
        new(0f, 1.62f, 0f),     new(0f, 1.27f, 0f),     new(0f, 0.93f, 0f),
        new(-0.31f, 1.22f, 0f), new(0.31f, 1.22f, 0f),
        new(-0.12f, 0.38f, 0f), new(0.12f, 0.38f, 0f),
    };
    private static readonly Vector3[] Halves =
    {
        new(0.12f, 0.12f, 0.12f), new(0.22f, 0.17f, 0.13f), new(0.20f, 0.17f, 0.12f),
        new(0.08f, 0.30f, 0.09f), new(0.08f, 0.30f, 0.09f),
        new(0.11f, 0.38f, 0.12f), new(0.11f, 0.38f, 0.12f),
    };

    public static Hitbox[] Create() => new Hitbox[Count];

    public static BodyPart PartAt(int index) => Parts[index];
    public static Vector3 LocalCenter(int index) => Centers[index];
    public static Vector3 LocalHalf(int index) => Halves[index];

    public static void Fill(in Pose pose, Hitbox[] dest)
    {
        for (int i = 0; i < Count; i++)
        {
            Vector3 c = Centers[i];
            Vector3 h = Halves[i];
            // Posture folds into the local space BEFORE the yaw rotation: crouching lowers the
            // boxes in place.
            Vector3 localC = new(c.X, c.Y * pose.HeightScale, c.Z);
            Vector3 localH = new(h.X, h.Y * pose.HeightScale, h.Z);
            Vector3 world = SimMath.RotateY(localC, pose.Yaw) + pose.Feet;
            dest[i] = new Hitbox
            {
                Part = Parts[i],
                Box = new Box
                {
                    Name = Parts[i].ToString(),
                    Center = world,
                    Half = localH,
                    YawDeg = pose.Yaw,
                    Kind = BoxKind.Solid,
                },
            };
        }
    }

    /// <summary>Current pose of a body.</summary>
    public static Pose PoseOf(CombatantState s, GameConfig cfg, int tick) => new()
    {
        Tick = tick,
        Feet = s.Position,
        Yaw = s.Yaw,
        HeightScale = s.HeightScale(cfg),
        Alive = s.Alive,
    };
}
