using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// A reflex or tube optic's shape: window, frame or tube walls, mount, and how large its window
    /// should look from the eye when aimed (<see cref="GlassTarget"/>).
    /// </summary>
    public struct OpticSpec
    {
        public OpticStyle Style;
        public float MountHeight;
        public float WindowWidth;
        public float WindowHeight;
        public float FrameDepth;
        public float FrameSide;
        public float FrameBottom;
        public float FrameTop;
        public float TubeWall;
        public float TubeLength;
        public float BaseWidth;
        public float BaseLength;
        /// <summary>How far the emitter nub sits behind the frame; 0 for none.</summary>
        public float NubBehind;
        /// <summary>Half the window's height over its distance from the eye when aimed.</summary>
        public float GlassTarget;
        /// <summary>The eye-to-lens distance older builds aimed at.</summary>
        public float EyeToLensLegacy;
        /// <summary>The ADS depth older builds aimed at.</summary>
        public float AdsZLegacy;
        public bool HasAimedMountColor;
        public Color AimedMountColor;

        public static readonly Vector3 NubSize = new Vector3(0.006f, 0.005f, 0.006f);
        public static readonly Color NubColor = new Color(0.08f, 0.08f, 0.08f);

        /// <summary>Open reflex: a thin frame round the window on a low base.</summary>
        public static OpticSpec OpenReflex(float mountHeight, float eyeToLens, float adsZ)
        {
            var s = new OpticSpec
            {
                Style = OpticStyle.OpenReflex,
                MountHeight = mountHeight,
                WindowWidth = 0.026f,
                WindowHeight = 0.02f,
                FrameDepth = 0.006f,
                FrameSide = 0.0025f,
                FrameBottom = 0.003f,
                FrameTop = 0.0025f,
                BaseWidth = 0.022f,
                BaseLength = 0.03f,
                NubBehind = 0.012f,
                EyeToLensLegacy = eyeToLens,
                AdsZLegacy = adsZ,
            };
            s.GlassTarget = s.WindowHeight * 0.5f / eyeToLens;
            return s;
        }

        /// <summary>Tube reflex: a round window inside tube walls.</summary>
        public static OpticSpec Tube(float mountHeight, float eyeToLens, float adsZ)
        {
            var s = new OpticSpec
            {
                Style = OpticStyle.Tube,
                MountHeight = mountHeight,
                WindowWidth = 0.03f,
                WindowHeight = 0.03f,
                FrameDepth = 0.012f,
                TubeWall = 0.003f,
                TubeLength = 0.06f,
                EyeToLensLegacy = eyeToLens,
                AdsZLegacy = adsZ,
            };
            s.FrameSide = s.FrameBottom = s.FrameTop = s.TubeWall;
            s.GlassTarget = s.WindowHeight * 0.5f / eyeToLens;
            return s;
        }

        /// <summary>The mount is drawn in <paramref name="color"/> instead of the palette's black.</summary>
        public void SetAimedMountColor(Color color)
        {
            HasAimedMountColor = true;
            AimedMountColor = color;
        }

        /// <summary>Height of the window's centre for a rail whose top is at <paramref name="railTopY"/>.</summary>
        public float SightHeightOn(float railTopY)
        {
            float below = Style == OpticStyle.Tube ? TubeWall : FrameBottom;
            return railTopY + MountHeight + below + WindowHeight * 0.5f;
        }

        /// <summary>Z of the front face the eye looks through, for an optic centred at <paramref name="z"/>.</summary>
        public float ClearApertureZ(float z)
        {
            return z + (Style == OpticStyle.Tube ? TubeLength : FrameDepth) * 0.5f;
        }

        /// <summary>Z of the lens: the frame's centre, or the centre of a tube's front ring.</summary>
        public float LensZ(float z)
        {
            if (Style != OpticStyle.Tube) return z;
            return ClearApertureZ(z) - Mathf.Min(FrameDepth, TubeLength) * 0.5f;
        }
    }

    /// <summary>A holographic sight: window frame, rear hood, body under the window and base.</summary>
    public struct HoloSpec
    {
        public float MountHeight;
        public float WindowWidth;
        public float WindowHeight;
        public float FrameDepth;
        public float FrameSide;
        public float FrameBottom;
        public float FrameTop;
        public float HoodRearDepth;
        public float BodyWidth;
        public float BodyHeight;
        public float BodyLength;
        public float BaseWidth;
        public float BaseLength;
        public float GlassTarget;
        public bool HasAimedMountColor;
        public Color AimedMountColor;

        public static readonly Vector3 ButtonSize = new Vector3(0.006f, 0.004f, 0.003f);
        public static readonly Vector3 QdLeverSize = new Vector3(0.004f, 0.008f, 0.014f);

        /// <summary>Width across the frame.</summary>
        public float OuterWidth => WindowWidth + 2f * FrameSide;

        /// <summary>A holo whose window centre sits at <paramref name="sightHeight"/> on this rail,
        /// looking as large from the eye as a lens <paramref name="eyeToLens"/> away.</summary>
        public static HoloSpec ForSightHeight(float sightHeight, float railTopY, float eyeToLens, float adsZ)
        {
            var s = new HoloSpec
            {
                WindowWidth = 0.034f,
                WindowHeight = 0.026f,
                FrameDepth = 0.008f,
                FrameSide = 0.003f,
                FrameBottom = 0.004f,
                FrameTop = 0.003f,
                HoodRearDepth = 0.02f,
                BodyWidth = 0.03f,
                BodyHeight = 0.012f,
                BodyLength = 0.06f,
                BaseWidth = 0.022f,
                BaseLength = 0.05f,
            };
            s.MountHeight = Mathf.Max(0f, sightHeight - railTopY - s.FrameBottom - s.WindowHeight * 0.5f);
            s.GlassTarget = s.WindowHeight * 0.5f / eyeToLens;
            return s;
        }

        public void SetAimedMountColor(Color color)
        {
            HasAimedMountColor = true;
            AimedMountColor = color;
        }

        public float SightHeightOn(float railTopY)
        {
            return railTopY + MountHeight + FrameBottom + WindowHeight * 0.5f;
        }

        /// <summary>ADS depth that shows the window at its glass target, for a holo centred at <paramref name="z"/>.</summary>
        public float AdsZ(float z)
        {
            return OpticAds.Z(WindowHeight * 0.5f, z + FrameDepth * 0.5f, GlassTarget);
        }

        /// <summary>The same window as an open-frame optic spec.</summary>
        public OpticSpec ToOpticSpec()
        {
            return new OpticSpec
            {
                Style = OpticStyle.Holo,
                MountHeight = MountHeight,
                WindowWidth = WindowWidth,
                WindowHeight = WindowHeight,
                FrameDepth = FrameDepth,
                FrameSide = FrameSide,
                FrameBottom = FrameBottom,
                FrameTop = FrameTop,
                BaseWidth = BaseWidth,
                BaseLength = BaseLength,
                GlassTarget = GlassTarget,
                HasAimedMountColor = HasAimedMountColor,
                AimedMountColor = AimedMountColor,
            };
        }
    }

    /// <summary>Eye distances in the aimed pose: the gun root sits <c>adsZ</c> in front of the eye.</summary>
    public static class OpticAds
    {
        /// <summary>Distance from the eye to a point at <paramref name="z"/> along the gun.</summary>
        public static float EyeToLens(float adsZ, float z)
        {
            return adsZ + z;
        }

        /// <summary>The ADS depth at which a window of half height <paramref name="halfWindow"/>,
        /// whose clear face is at <paramref name="clearZ"/>, looks <paramref name="glassTarget"/> tall.</summary>
        public static float Z(float halfWindow, float clearZ, float glassTarget)
        {
            return halfWindow / glassTarget - clearZ;
        }
    }
}
