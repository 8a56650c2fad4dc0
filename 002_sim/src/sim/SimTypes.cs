using System;
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>Small float math helpers used by the simulation.</summary>
    public static class SimMath
    {
        public const float Deg2Rad = 0.01745329252f;
        public const float Rad2Deg = 57.295776f;

        public static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            float d = target - current;
            if (MathF.Abs(d) <= maxDelta) return target;
            return current + MathF.Sign(d) * maxDelta;
        }

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta)
        {
            Vector3 d = target - current;
            float len = d.Length();
            if (len <= maxDelta || len < 1e-6f) return target;
            return current + d * (maxDelta / len);
        }

        /// <summary>Wrap an angle in degrees to (-180, 180].</summary>
        public static float WrapAngle(float deg)
        {
            deg %= 360f;
            if (deg > 180f) deg -= 360f;
            else if (deg <= -180f) deg += 360f;
            return deg;
        }

        /// <summary>Unit forward direction from yaw/pitch degrees (+Z forward at yaw 0).</summary>
        public static Vector3 DirectionFromAngles(float yawDeg, float pitchDeg)
        {
            float y = yawDeg * Deg2Rad, p = pitchDeg * Deg2Rad;
            float cp = MathF.Cos(p);
            return new Vector3(MathF.Sin(y) * cp, MathF.Sin(p), MathF.Cos(y) * cp);
        }

        /// <summary>Yaw and pitch degrees from a forward direction (inverse of
        /// <see cref="DirectionFromAngles"/>). The input need not be normalized.</summary>
        public static void AnglesFromDirection(Vector3 dir, out float yawDeg, out float pitchDeg)
        {
            dir = Vector3.Normalize(dir);
            yawDeg = MathF.Atan2(dir.X, dir.Z) * Rad2Deg;
            pitchDeg = MathF.Asin(Clamp(dir.Y, -1f, 1f)) * Rad2Deg;
        }

        public static Vector3 RotateY(Vector3 v, float yawDeg)
        {
            float r = yawDeg * Deg2Rad;
            float c = MathF.Cos(r), s = MathF.Sin(r);
            return new Vector3(v.X * c + v.Z * s, v.Y, -v.X * s + v.Z * c);
        }

        /// <summary>Rotate a world-space vector/point by -yaw about Y (world -> yaw-local).</summary>
        public static Vector3 InverseRotateY(Vector3 v, float yawDeg) => RotateY(v, -yawDeg);

        public static Vector3 Flat(Vector3 v) => new Vector3(v.X, 0f, v.Z);
        public static float FlatLength(Vector3 v) => MathF.Sqrt(v.X * v.X + v.Z * v.Z);

        public static Vector3 SafeNormalize(Vector3 v)
        {
            float len = v.Length();
            return len < 1e-6f ? Vector3.Zero : v / len;
        }

        /// <summary>Convert a horizontal FOV (degrees) to a vertical FOV (degrees) for the given aspect = width/height.</summary>
        public static float HorizontalToVerticalFov(float horizontalDeg, float aspect)
        {
            float hRad = horizontalDeg * Deg2Rad;
            return 2f * MathF.Atan(MathF.Tan(hRad * 0.5f) / aspect) * Rad2Deg;
        }

        /// <summary>Convert a vertical FOV (degrees) to a horizontal FOV (degrees) for the given aspect = width/height.</summary>
        public static float VerticalToHorizontalFov(float verticalDeg, float aspect)
        {
            float vRad = verticalDeg * Deg2Rad;
            return 2f * MathF.Atan(MathF.Tan(vRad * 0.5f) * aspect) * Rad2Deg;
        }

        /// <summary>Return the sensitivity scale to multiply mouse yaw/pitch by so the on-screen motion matches the unzoomed view.
        /// Passing zoomedVerticalFovDeg == baseVerticalFovDeg returns 1.</summary>
        public static float RelativeSensitivityScale(float zoomedVerticalFovDeg, float baseVerticalFovDeg)
        {
            float zoomTan = MathF.Tan((zoomedVerticalFovDeg * 0.5f) * Deg2Rad);
            float baseTan = MathF.Tan((baseVerticalFovDeg * 0.5f) * Deg2Rad);
            return baseTan <= 0f ? 1f : zoomTan / baseTan;
        }
    }

}
