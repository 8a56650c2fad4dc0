// Stand-in for Unity's render and quality settings, frame timing and shader variant collections:
// values are kept; there is no graphics device, so no GPU timing is ever reported and nothing is
// compiled.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int globalTextureMipmapLimit { get; set; }
    }

    public struct FrameTiming
    {
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }

        /// <summary>No GPU: no timings are ever available.</summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0u;
    }

    /// <summary>Nothing to compile without a graphics device: warming up finishes at once.</summary>
    public sealed class ShaderVariantCollection : Object
    {
        public int variantCount { get; private set; }
        public int warmedUpVariantCount { get; private set; }
        public bool isWarmedUp => warmedUpVariantCount >= variantCount;

        public void WarmUp() => warmedUpVariantCount = variantCount;

        public bool WarmUpProgressively(int variantCount)
        {
            warmedUpVariantCount = Math.Min(this.variantCount, warmedUpVariantCount + Math.Max(0, variantCount));
            return isWarmedUp;
        }
    }
}
