using System;
using System.Numerics;

namespace Solrivio.Sim.Net
{
    // The wire's fixed-point forms. Positions are whole centimetres in an int16, so a body's
    // quantisation error is at most half a centimetre an axis (under 0.01 m in all).
    public static class Quantize
    {
        // Wire units per metre.
        public const float PositionScale = 100f;
        public const float MinPosition = short.MinValue / PositionScale;
        public const float MaxPosition = short.MaxValue / PositionScale;

        // Angle codes per degree: a full turn in 16 bits.
        const float AngleScale = 65536f / 360f;

        public static short Position(float metres)
        {
            if (float.IsNaN(metres)) return 0;
            float code = MathF.Round(metres * PositionScale);
            return code <= short.MinValue ? short.MinValue : code >= short.MaxValue ? short.MaxValue : (short)code;
        }

        public static float Position(short code) => code / PositionScale;

        public static bool InWireRange(float metres) => metres >= MinPosition && metres <= MaxPosition;

        // The grid point the wire carries for a coordinate.
        public static float OnGrid(float metres) => Position(Position(metres));

        // The grid point at or above a height, so a body pinned to it never sinks into the floor.
        // A small dead band keeps float noise just above a grid line from lifting it a step.
        public static float OnGridUp(float metres)
        {
            if (float.IsNaN(metres)) return 0f;
            float code = MathF.Ceiling(metres * PositionScale - 0.001f);
            if (code < short.MinValue) code = short.MinValue;
            if (code > short.MaxValue) code = short.MaxValue;
            return Position((short)code);
        }

        // The point nearest to a value that still quantises to the given code.
        public static float IntoCell(float value, short code)
        {
            if (Position(value) == code) return value;
            float centre = Position(code);
            float half = 0.49f / PositionScale;
            float v = value < centre - half ? centre - half : value > centre + half ? centre + half : value;
            return Position(v) == code ? v : centre;
        }

        // Ends a ray where it leaves the wire's range, so the point keeps the ray's direction.
        public static Vector3 ClipRay(Vector3 origin, Vector3 point)
        {
            if (InWireRange(point.X) && InWireRange(point.Y) && InWireRange(point.Z)) return point;
            float t = 1f;
            t = Clip(t, origin.X, point.X);
            t = Clip(t, origin.Y, point.Y);
            t = Clip(t, origin.Z, point.Z);
            Vector3 q = origin + (point - origin) * t;
            return new Vector3(Clamp(q.X), Clamp(q.Y), Clamp(q.Z));
        }

        static float Clip(float t, float o, float p)
        {
            if (p > MaxPosition && o < MaxPosition) return MathF.Min(t, (MaxPosition - o) / (p - o));
            if (p < MinPosition && o > MinPosition) return MathF.Min(t, (MinPosition - o) / (p - o));
            return t;
        }

        static float Clamp(float v)
            => float.IsNaN(v) ? 0f : v < MinPosition ? MinPosition : v > MaxPosition ? MaxPosition : v;

        // Yaw in degrees, any turn, as a code for [0, 360).
        public static ushort Yaw(float degrees)
        {
            if (float.IsNaN(degrees) || float.IsInfinity(degrees)) return 0;
            float n = degrees % 360f;
            if (n < 0f) n += 360f;
            return (ushort)((int)MathF.Round(n * AngleScale) & 0xFFFF);
        }

        public static float Yaw(ushort code) => code / AngleScale;

        // Pitch in degrees, signed, at the yaw's resolution.
        public static short Pitch(float degrees)
        {
            if (float.IsNaN(degrees)) return 0;
            float code = MathF.Round(degrees * AngleScale);
            return code <= short.MinValue ? short.MinValue : code >= short.MaxValue ? short.MaxValue : (short)code;
        }

        public static float Pitch(short code) => code / AngleScale;

        // A move axis in -1..1.
        public static sbyte Axis(float v)
        {
            if (float.IsNaN(v)) return 0;
            if (v > 1f) v = 1f;
            if (v < -1f) v = -1f;
            return (sbyte)MathF.Round(v * 127f);
        }

        public static float Axis(sbyte code) => (code < -127 ? -127 : code) / 127f;

        // A strength in 0..1.
        public static byte Unit(float v)
        {
            if (!(v > 0f)) return 0;
            if (v >= 1f) return 255;
            return (byte)MathF.Round(v * 255f);
        }

        public static float Unit(byte code) => code / 255f;
    }
}
