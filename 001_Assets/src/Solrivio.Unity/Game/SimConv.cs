using SimVec = System.Numerics.Vector3;
using UVec = UnityEngine.Vector3;
using UQuat = UnityEngine.Quaternion;

namespace Solrivio.Game
{
    /// <summary>
    /// Axis conventions: sim is X right, Y up, Z forward, positive yaw turning right,
    /// pitch positive looking up. Unity matches all of that.
    /// </summary>
    public static class SimConv
    {
        public static UVec ToUnity(this SimVec v)
        {
            return new UVec(v.X, v.Y, v.Z);
        }

        public static SimVec ToSim(this UVec v)
        {
            return new SimVec(v.x, v.y, v.z);
        }

        public static UQuat Look(float yawDeg, float pitchDeg)
        {
            return UQuat.Euler(-pitchDeg, yawDeg, 0f);
        }

        public static UQuat Yaw(float yawDeg)
        {
            return UQuat.Euler(0f, yawDeg, 0f);
        }

        /// <summary>Shortest-arc angle interpolation, wrap-safe.</summary>
        public static float LerpAngle(float a, float b, float t)
        {
            return UnityEngine.Mathf.LerpAngle(a, b, t);
        }
    }
}
