using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>The damage cue's shape and colour, pure: which way the lobe points for where the hit came from,
    /// how strongly a rim vertex is weighted by it, and what colour the rim is, blended from the bruise toward
    /// the image's red as the rim strengthens.</summary>
    public static class DamageEdgeShape
    {
        public const float DefaultLobePower = 4f;
        public const float DefaultFacingGain = 3f;
        public const float DefaultLowFloor = 0.45f;
        /// <summary>How far the image colour is darkened for the red end of the rim.</summary>
        public const float Deepen = 0.74f;
        /// <summary>The strongest a rim vertex gets once its lobe weight is applied.</summary>
        public const float MaxRimAlpha = 0.92f;
        /// <summary>The rim stays bruise up to RedFrom and is fully red from RedFull.</summary>
        public const float RedFrom = 0.35f;
        public const float RedFull = 0.60f;

        public static float LobePower = DefaultLobePower;
        public static float FacingGain = DefaultFacingGain;
        public static float LowFloor = DefaultLowFloor;
        /// <summary>The colour the rim shows at low levels.</summary>
        public static readonly Color Bruise = BlockStyle.HurtBruise;

        public static void Reset()
        {
            LobePower = DefaultLobePower;
            FacingGain = DefaultFacingGain;
            LowFloor = DefaultLowFloor;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Reset(); }

        /// <summary>0..1 around the ring for a bearing in play-screen degrees against the last hit's: 1 from the
        /// source, 0 from the opposite side. cos of the signed difference, then a power so the lobe is a sector
        /// and not a hemisphere.</summary>
        public static float Lobe(float bearingDegrees, float sourceDegrees)
        {
            if (float.IsNaN(bearingDegrees) || float.IsNaN(sourceDegrees) || float.IsInfinity(sourceDegrees))
            {
                return 0f;
            }
            float near = Mathf.Cos(Mathf.DeltaAngle(sourceDegrees, bearingDegrees) * Mathf.Deg2Rad);
            if (near <= 1e-5f)
            {
                return 0f;
            }
            return Mathf.Pow(Mathf.Min(1f, near), Mathf.Max(0.01f, LobePower));
        }

        /// <summary>The directional floor for a severity: 0 with none, rising with its square root, capped by
        /// LowFloor.</summary>
        public static float FloorFor(float severity)
        {
            float s = Mathf.Clamp01(severity);
            return s > 0f ? Mathf.Clamp01(LowFloor) * Mathf.Sqrt(s) : 0f;
        }

        /// <summary>0 where the bruise shows, 1 where the rim is fully red, smoothstepped between.</summary>
        public static float RedShare(float alpha)
        {
            if (!(alpha > RedFrom))
            {
                return 0f;
            }
            if (alpha >= RedFull)
            {
                return 1f;
            }
            float t = (alpha - RedFrom) / (RedFull - RedFrom);
            return t * t * (3f - 2f * t);
        }

        /// <summary>The colour of a rim vertex whose level is alpha: the deepened image colour blended from the
        /// bruise by RedShare, carrying alpha as its opacity.</summary>
        public static Color RimColour(Color image, float alpha)
        {
            Color bruise = image * Deepen;
            bruise.a = 1f;
            Color c = Color.Lerp(Bruise, bruise, RedShare(alpha));
            c.a = alpha;
            return c;
        }

        /// <summary>The multiplier on a rim vertex's level, from the lobe at its bearing. An unsourced
        /// call returns 1, so damage with no hit vector paints the whole ring evenly.</summary>
        public static float Weight(bool sourced, float bearingDegrees, float sourceDegrees, float floor)
        {
            if (!sourced)
            {
                return 1f;
            }
            float f = Mathf.Clamp01(floor);
            return Mathf.Max(1f, FacingGain) * (f + (1f - f) * Lobe(bearingDegrees, sourceDegrees));
        }

        /// <summary>A rim vertex's painted alpha: its level times its lobe weight, capped at MaxRimAlpha.</summary>
        public static float VertexAlpha(float level, float weight)
        {
            if (!(level > 0f) || !(weight > 0f))
            {
                return 0f;
            }
            return Mathf.Min(MaxRimAlpha, level * weight);
        }
    }
}
