using System;
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>
    /// One box of the map, possibly yawed. Stored in world space. Local geometry:
    /// unit cube in [-0.5, 0.5]^3, scaled by <see cref="Half"/> * 2, rotated by
    /// <see cref="YawDeg"/> about Y and placed at <see cref="Center"/>.
    /// </summary>
    public struct Box
    {
        public string Name;
        public Vector3 Center;
        /// <summary>Half-extents (so the full size is 2x this).</summary>
        public Vector3 Half;
        public float YawDeg;
        /// <summary>Local X tilt. 0 = upright.</summary>
        public float PitchDeg;
        /// <summary>Local Z tilt. 0 = upright.</summary>
        public float RollDeg;
        public BoxKind Kind;
        /// <summary>Color id for the render bucket (index into the map palette).
        /// Ignored by the sim.</summary>
        public int Color;
        /// <summary>Mantle exclusion: never auto-vaults this box.</summary>
        public bool NoMantle;
        /// <summary>Hidden box: not shown by the gameplay views.</summary>
        public bool Hidden;

        public float Top => Center.Y + Half.Y;
        public float Bottom => Center.Y - Half.Y;

        public static Box Solid(string name, Vector3 center, Vector3 size, float yawDeg = 0f, int color = 0,
                                bool noMantle = false, bool hidden = false)
            => new Box { Name = name, Center = center, Half = size * 0.5f, YawDeg = yawDeg,
                         Kind = BoxKind.Solid, Color = color, NoMantle = noMantle, Hidden = hidden };

        public static Box Decor(string name, Vector3 center, Vector3 size, float yawDeg = 0f, float pitchDeg = 0f,
                                float rollDeg = 0f, int color = 0)
            => new Box { Name = name, Center = center, Half = size * 0.5f, YawDeg = yawDeg,
                         PitchDeg = pitchDeg, RollDeg = rollDeg, Kind = BoxKind.Decor, Color = color };

        public static Box Ladder(string name, Vector3 center, Vector3 size, float yawDeg = 0f)
            => new Box { Name = name, Center = center, Half = size * 0.5f, YawDeg = yawDeg, Kind = BoxKind.Ladder, Color = 0 };

        /// <summary>World point -> this box's yaw-local coordinates (origin at center).</summary>
        public Vector3 ToLocal(Vector3 world) => SimMath.InverseRotateY(world - Center, YawDeg);
        /// <summary>Yaw-local point -> world.</summary>
        public Vector3 ToWorld(Vector3 local) => SimMath.RotateY(local, YawDeg) + Center;
        /// <summary>Yaw-local direction -> world (no translation applied).</summary>
        public Vector3 ToWorldDir(Vector3 localDir) => SimMath.RotateY(localDir, YawDeg);

        /// <summary>Is this world point inside the (yawed) box volume?</summary>
        public bool ContainsPoint(Vector3 world)
        {
            Vector3 l = ToLocal(world);
            return MathF.Abs(l.X) <= Half.X && MathF.Abs(l.Y) <= Half.Y && MathF.Abs(l.Z) <= Half.Z;
        }
    }
}
