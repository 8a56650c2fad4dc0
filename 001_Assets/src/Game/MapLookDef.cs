using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Solrivio.Game
{
    /// <summary>The per-map look: a handful of numbers, all tunable in a minute.</summary>
    public struct MapLookDef
    {
        // SUN — the key light, as Kelvin + intensity (no colour picker: temperature is
        // the right knob) and the direction it shines FROM.
        public string Name;

        public float SunKelvin;            // day whites 5200-6500
        public float SunIntensity;         // the directional light's intensity
        public float SunPitch, SunYaw;     // degrees; the sun sits at (pitch, yaw)

        // SKY — three bands for the skybox gradient.
        public Color SkyTop, SkyHorizon, SkyGround;

        public float SkyExposure;          // skybox brightness
        public float HorizonSharpness;
        public float CloudCoverage;
        // Cloud tuning — 0 = "shader default" (see the Resolved* twins below): shaders
        // keep their defaults unless a look opts in explicitly.
        public float CloudSoftness;        // 0=crisp bands, 1=low-frequency drift
        public float CloudScale;           // UV scale; larger = broader cells

        public const float ShaderDefaultCloudSoftness = 0.3f;
        public const float ShaderDefaultCloudScale = 1.4f;
        public float CloudWhite;           // 0-1 (shader 0.55)
        public float CloudBrightness;      // intensity above the white floor (shader 0.9)
        public float CloudHorizonFade;     // 0=hard edge, 1=soft fade (shader 0.6)
        public float CloudShade;           // 0-1 underside occlusion (shader 0)
        public const float ShaderDefaultCloudWhite = 0.55f;
        public const float ShaderDefaultCloudBrightness = 0.9f;
        public const float ShaderDefaultCloudHorizonFade = 0.6f;
        public const float ShaderDefaultCloudShade = 0f;
        // 0 = "shader default" (0).
        public float CloudHorizonCut;
        public const float ShaderDefaultCloudHorizonCut = 0f;

        // SUN OBJECTS — the celestial body and the warm glow around it.
        public float SunDiscIntensity;     // additive disc, HDR single digits (0 = no disc)
        public float SunHalo;              // halo strength at the sun (0 = none)

        // AMBIENT — the trilight fill: sky, equator and ground colours.
        public Color AmbientSky, AmbientEquator, AmbientGround;

        // FOG — atmospheric perspective; colour = SkyHorizon so fog reads as horizon haze.
        public float FogStart, FogEnd;

        // SURFACE — what the floor physically is (ISurface; see Surfaces.cs).
        public SurfaceKind Ground;

        // GRADE — a per-map white tint, contrast and saturation. Identity = white filter,
        // 0 contrast, 0 saturation.
        public Color GradeFilter;          // white = no tint
        public float GradeContrast;        // shader units (0 = identity)
        public float GradeSaturation;      // shader units (0 = identity)

        // AMBIENT OCCLUSION look — the per-map strength and radius of the screen-space
        // occlusion feature; 0 keeps the defaults below.
        public float SsaoIntensity;        // > 0 = overrides the feature's 1.2 default
        public float SsaoRadius;           // world units, > 0 = overrides 0.3
        public const float DefaultSsaoIntensity = 1.2f;
        public const float DefaultSsaoRadius = 0.3f;

        /// <summary>The <see cref="CloudSoftness"/> a map actually renders with: this
        /// twin's 0 falls back to <see cref="ShaderDefaultCloudSoftness"/>, so shaders
        /// can adopt new sampler axes without touching a single map.</summary>
        public float ResolvedCloudSoftness => CloudSoftness > 0f ? CloudSoftness : ShaderDefaultCloudSoftness;
        public float ResolvedCloudScale => CloudScale > 0f ? CloudScale : ShaderDefaultCloudScale;
        public float ResolvedCloudWhite => CloudWhite > 0f ? CloudWhite : ShaderDefaultCloudWhite;
        public float ResolvedCloudBrightness => CloudBrightness > 0f ? CloudBrightness : ShaderDefaultCloudBrightness;
        public float ResolvedCloudHorizonFade => CloudHorizonFade > 0f ? CloudHorizonFade : ShaderDefaultCloudHorizonFade;
        public float ResolvedCloudShade => CloudShade > 0f ? CloudShade : 0f;
        public float ResolvedCloudHorizonCut => CloudHorizonCut > 0f ? CloudHorizonCut : 0f;
        public float ResolvedSsaoIntensity => SsaoIntensity > 0f ? SsaoIntensity : DefaultSsaoIntensity;
        public float ResolvedSsaoRadius => SsaoRadius > 0f ? SsaoRadius : DefaultSsaoRadius;
    }
}
