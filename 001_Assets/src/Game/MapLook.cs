/*
 * Applies one map's look to the loaded scene. For picks a MapLookDef by map name, and Apply copies
 * its ambient colours, fog and ground kind into RenderSettings and Surfaces, then aims the first
 * directional light it finds. Apply then pushes occlusion strength, radius and on/off state into
 * every screen-space occlusion feature of the current URP asset. Strength and radius live in
 * private URP fields reached by reflection, resolved once and cached in static fields. Shipment
 * and Range start from the ClearDay baseline and override it, while Rust and Nuketown are written
 * out in full.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Solrivio.Game
{
    /// <summary>The per-map look and feel: light, sky, ambient, fog, surface, grade.</summary>
    public static class MapLook
    {
        public const string SkyShaderName = "Solrivio/Sky Gradient";

        /// <summary>The Range sun's yaw, in degrees.</summary>
        public const float RangeSunYaw = 305f;

        public const float RangeSunYawAlternative = 295f;

        /// <summary>
        /// NonPublic is needed because the settings field looked up below is private.
        /// </summary>
        const BindingFlags SsaoFieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Set before the lookup runs, so the reflection and its warning happen at most once per
        /// run, even when the lookup fails.
        /// </summary>
        static bool _ssaoReflected;
        /// <summary>
        /// The cached settings field doubles as the usable flag: null means per-map occlusion
        /// values are skipped.
        /// </summary>
        static FieldInfo _ssaoSettings;
        static FieldInfo _ssaoIntensity;
        static FieldInfo _ssaoRadius;

        /// <summary>The name of the look last applied.</summary>
        public static string Current { get; private set; }

        /// <summary>The player's ambient-occlusion setting; the browser never draws it.</summary>
        public static bool AmbientOcclusion { get; private set; } = true;

        /// <summary>
        /// Re-applies at once, so toggling the setting mid-match takes effect without reloading the
        /// map.
        /// </summary>
        public static void SetAmbientOcclusion(bool on)
        {
            AmbientOcclusion = on;
            ApplyAmbientOcclusion();
        }

        /// <summary>Apply <paramref name="mapName"/>'s look to the loaded scene.</summary>
        public static void Apply(string mapName)
        {
            // An unknown name falls back to Shipment's look, so Current then reads "Shipment", not
            // the requested name.
            var look = For(mapName);
            Current = look.Name;
            Surfaces.GroundKind = look.Ground;

            // Trilight makes the three ambient colours below the fill, blended sky to equator to
            // ground.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = look.AmbientSky;
            RenderSettings.ambientEquatorColor = look.AmbientEquator;
            RenderSettings.ambientGroundColor = look.AmbientGround;
            RenderSettings.ambientIntensity = 1f;

            // Linear fog reaches full strength at FogEnd; with Shipment's 20 to 130, a wall 75
            // units away is half fogged, since (130 - 75) / (130 - 20) = 0.5.
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = look.SkyHorizon;
            RenderSettings.fogStartDistance = look.FogStart;
            RenderSettings.fogEndDistance = look.FogEnd;

            // The first directional light in the scene is the sun.
            var lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            // The loop stops at the first directional light; with none in the scene the sun is
            // left untouched and nothing is reported.
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i].type == LightType.Directional)
                {
                    ApplySun(lights[i], in look);
                    break;
                }
            }

            // Strength and radius go to every occlusion feature, active or not, so one switched on
            // later still draws this map's values.
            ApplyOcclusionLook(in look);
            ApplyAmbientOcclusion();
        }

        /// <summary>
        /// Forces the light to directional with soft shadows; the rotation turns by yaw about the
        /// vertical axis and tilts the light down by pitch, e.g. Nuketown's 55 and 90.
        /// </summary>
        public static void ApplySun(Light sun, in MapLookDef look)
        {
            if (sun == null) return;
            sun.type = LightType.Directional;
            sun.color = SunColor(in look);
            sun.intensity = look.SunIntensity;
            sun.shadows = LightShadows.Soft;
            sun.transform.rotation = Quaternion.Euler(look.SunPitch, look.SunYaw, 0f);
        }

        /// <summary>
        /// Lower temperatures come out warmer, so Rust's 4400 K sun reads more orange than
        /// Shipment's 6200 K.
        /// </summary>
        public static Color SunColor(in MapLookDef look) => Mathf.CorrelatedColorTemperatureToRGB(look.SunKelvin);

        /// <summary>The look for a map; an unknown map gets Shipment's.</summary>
        public static MapLookDef For(string mapName)
        {
            // The comparisons are exact and case-sensitive: "rust" gets Shipment's look.
            if (mapName == "Rust") return Rust();
            if (mapName == "Range") return Range();
            if (mapName == "Nuketown") return Nuketown();
            return Shipment();
        }

        /// <summary>
        /// The baseline leaves every cloud-tuning and occlusion field at 0, so looks built on it
        /// use the Resolved fallbacks unless they set those fields.
        /// </summary>
        static MapLookDef ClearDay() => new MapLookDef
        {
            Name = "Shipment",
            SunDiscIntensity = 2f,
            SunHalo = 1f,
            SunKelvin = 6400f,
            SunIntensity = 1.05f,
            SunPitch = 35f,
            SunYaw = 280f,
            SkyTop = new Color(0.18f, 0.42f, 0.82f),
            SkyHorizon = new Color(0.74f, 0.81f, 0.89f),
            SkyGround = new Color(0.3f, 0.29f, 0.28f),
            SkyExposure = 1f,
            HorizonSharpness = 1.15f,
            CloudCoverage = 0.34f,
            AmbientSky = new Color(0.42f, 0.48f, 0.6f),
            AmbientEquator = new Color(0.43f, 0.45f, 0.47f),
            AmbientGround = new Color(0.24f, 0.23f, 0.22f),
            FogStart = 45f,
            FogEnd = 140f,
            Ground = SurfaceKind.Concrete,
            GradeFilter = new Color(1f, 0.99f, 0.97f),
            GradeContrast = 6f,
            GradeSaturation = 11f,
        };

        /// <summary>
        /// A disc and halo of 0 hide the sun body; occlusion is tightened to 0.8 strength and 0.15
        /// radius instead of the 1.2 and 0.3 defaults.
        /// </summary>
        public static MapLookDef Shipment()
        {
            var look = ClearDay();
            look.Name = "Shipment";
            look.SunKelvin = 6200f;
            look.SunIntensity = 1.1f;
            look.SunDiscIntensity = 0f;
            look.SunHalo = 0f;
            look.SkyTop = new Color(0.62f, 0.66f, 0.71f);
            look.SkyHorizon = new Color(0.66f, 0.71f, 0.76f);
            look.HorizonSharpness = 0.8f;
            look.CloudCoverage = 0.15f;
            look.AmbientSky = new Color(0.54f, 0.58f, 0.64f);
            look.AmbientEquator = new Color(0.52f, 0.53f, 0.54f);
            look.AmbientGround = new Color(0.22f, 0.22f, 0.22f);
            look.FogStart = 20f;
            look.FogEnd = 130f;
            look.GradeFilter = new Color(0.98f, 0.99f, 1f);
            look.GradeContrast = 8f;
            look.GradeSaturation = 4f;
            look.SsaoIntensity = 0.8f;
            look.SsaoRadius = 0.15f;
            return look;
        }

        /// <summary>
        /// Sets no occlusion fields, so the resolved strength and radius are 1.2 and 0.3;
        /// saturation 0 is the identity grade.
        /// </summary>
        public static MapLookDef Rust() => new MapLookDef
        {
            Name = "Rust",
            SunDiscIntensity = 2f,
            SunHalo = 1f,
            SunKelvin = 4400f,
            SunIntensity = 0.9f,
            SunPitch = 35f,
            SunYaw = 216f,
            SkyTop = new Color(0.6f, 0.62f, 0.63f),
            SkyHorizon = new Color(0.86f, 0.75f, 0.58f),
            SkyGround = new Color(0.86f, 0.75f, 0.58f),
            SkyExposure = 1f,
            HorizonSharpness = 0.7f,
            CloudCoverage = 0.6f,
            AmbientSky = new Color(0.56f, 0.54f, 0.5f),
            AmbientEquator = new Color(0.62f, 0.55f, 0.45f),
            AmbientGround = new Color(0.44f, 0.36f, 0.26f),
            FogStart = 16f,
            FogEnd = 140f,
            Ground = SurfaceKind.Sand,
            GradeFilter = new Color(1.03f, 0.99f, 0.92f),
            GradeContrast = 3f,
            GradeSaturation = 0f,
        };

        /// <summary>
        /// Built in full, not from ClearDay, and sets its own occlusion strength of 0.5 and radius
        /// of 0.2.
        /// </summary>
        public static MapLookDef Nuketown() => new MapLookDef
        {
            Name = "Nuketown",
            SunDiscIntensity = 2f,
            SunHalo = 1f,
            SunKelvin = 5400f,
            SunIntensity = 1.15f,
            SunPitch = 55f,
            SunYaw = 90f,
            SkyTop = new Color(0.4f, 0.62f, 0.88f),
            SkyHorizon = new Color(0.9f, 0.86f, 0.76f),
            SkyGround = new Color(0.66f, 0.58f, 0.46f),
            SkyExposure = 1f,
            HorizonSharpness = 1f,
            CloudCoverage = 0.62f,
            AmbientSky = new Color(0.5f, 0.56f, 0.66f),
            AmbientEquator = new Color(0.58f, 0.56f, 0.52f),
            AmbientGround = new Color(0.44f, 0.38f, 0.29f),
            FogStart = 60f,
            FogEnd = 220f,
            Ground = SurfaceKind.Sand,
            GradeFilter = new Color(1.03f, 1f, 0.95f),
            GradeContrast = 5f,
            GradeSaturation = 10f,
            SsaoIntensity = 0.5f,
            SsaoRadius = 0.2f,
        };

        /// <summary>
        /// The only look here that sets the cloud-tuning fields; every other map renders clouds
        /// with the shader defaults.
        /// </summary>
        public static MapLookDef Range()
        {
            var look = ClearDay();
            look.Name = "Range";
            look.SunKelvin = 5400f;
            look.SunIntensity = 1.15f;
            look.SunPitch = 40f;
            look.SunYaw = RangeSunYaw;
            look.SkyTop = new Color(0.16f, 0.4f, 0.8f);
            look.SkyHorizon = new Color(0.78f, 0.77f, 0.72f);
            look.SkyGround = new Color(0.36f, 0.33f, 0.28f);
            look.HorizonSharpness = 1.1f;
            look.CloudCoverage = 0.64f;
            look.CloudSoftness = 0.06f;
            look.CloudScale = 7f;
            look.CloudWhite = 0.85f;
            look.CloudBrightness = 1f;
            look.CloudHorizonFade = 0.25f;
            look.CloudShade = 0.35f;
            look.CloudHorizonCut = 0.2f;
            look.AmbientSky = new Color(0.46f, 0.52f, 0.64f);
            look.AmbientEquator = new Color(0.54f, 0.54f, 0.53f);
            look.AmbientGround = new Color(0.3f, 0.28f, 0.26f);
            look.FogStart = 70f;
            look.FogEnd = 260f;
            look.GradeFilter = new Color(1.02f, 1f, 0.96f);
            look.GradeContrast = 6f;
            look.GradeSaturation = 8f;
            return look;
        }

        /// <summary>
        /// Every occlusion change goes through here, so the browser check is always applied.
        /// </summary>
        static void ApplyAmbientOcclusion() =>
            ApplyAmbientOcclusionFor(Application.platform == RuntimePlatform.WebGLPlayer);

        /// <summary>Switch every screen-space occlusion feature to the player's setting
        /// (always off in the browser).</summary>
        public static void ApplyAmbientOcclusionFor(bool browser)
        {
            // The browser forces occlusion off whatever the player chose.
            bool on = AmbientOcclusion && !browser;
            // Under any pipeline that is not URP, or none, this returns without touching anything.
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (asset == null) return;

            var renderers = asset.rendererDataList;
            for (int r = 0; r < renderers.Length; r++)
            {
                var data = renderers[r];
                if (data == null) continue;
                var features = data.rendererFeatures;
                if (features == null) continue;

                // A renderer is marked dirty only when one of its features actually flipped.
                bool changed = false;
                for (int f = 0; f < features.Count; f++)
                {
                    var ssao = features[f] as ScreenSpaceAmbientOcclusion;
                    if (ssao != null && ssao.isActive != on)
                    {
                        ssao.SetActive(on);
                        changed = true;
                    }
                }
                if (changed) data.SetDirty();
            }
        }

        /// <summary>Push a look's occlusion strength and radius into every occlusion feature.</summary>
        public static void ApplyOcclusionLook(in MapLookDef look)
        {
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (asset == null) return;

            // Zero fields resolve to the defaults: Rust sets neither, so 1.2 and 0.3 are written.
            float intensity = look.ResolvedSsaoIntensity;
            float radius = look.ResolvedSsaoRadius;
            var renderers = asset.rendererDataList;
            for (int r = 0; r < renderers.Length; r++)
            {
                var data = renderers[r];
                if (data == null || data.rendererFeatures == null) continue;
                var features = data.rendererFeatures;
                for (int f = 0; f < features.Count; f++)
                {
                    var ssao = features[f] as ScreenSpaceAmbientOcclusion;
                    if (ssao != null) ApplyOcclusionTo(ssao, intensity, radius);
                }
            }
        }

        /// <summary>Look up URP's private SSAO settings once; false if their shape changed.</summary>
        static bool ReflectOcclusion()
        {
            if (!_ssaoReflected)
            {
                _ssaoReflected = true;
                _ssaoSettings = typeof(ScreenSpaceAmbientOcclusion).GetField("m_Settings", SsaoFieldFlags);
                if (_ssaoSettings != null)
                {
                    _ssaoIntensity = _ssaoSettings.FieldType.GetField("Intensity", SsaoFieldFlags);
                    _ssaoRadius = _ssaoSettings.FieldType.GetField("Radius", SsaoFieldFlags);
                }

                // The settings object must be a reference type, because reading a struct field by
                // reflection returns a boxed copy and writes to it would never reach the feature;
                // both values must be floats for the casts below.
                bool usable = _ssaoSettings != null
                    && !_ssaoSettings.FieldType.IsValueType
                    && _ssaoIntensity != null && _ssaoIntensity.FieldType == typeof(float)
                    && _ssaoRadius != null && _ssaoRadius.FieldType == typeof(float);
                if (!usable)
                {
                    // Clearing the field after the reflected flag is set makes the failure
                    // permanent for the run, with a single warning.
                    _ssaoSettings = null;
                    Debug.LogWarning("[Solrivio] URP's ScreenSpaceAmbientOcclusion no longer has m_Settings.Intensity / .Radius as expected; per-map occlusion (MapLookDef.SsaoIntensity / SsaoRadius) is ignored and every map draws the baked values.");
                }
            }
            return _ssaoSettings != null;
        }

        /// <summary>Set one feature's strength and radius; true if anything changed.</summary>
        public static bool ApplyOcclusionTo(ScreenSpaceAmbientOcclusion ssao, float intensity, float radius)
        {
            // False covers a null feature, unusable reflection and values already equal.
            if (ssao == null || !ReflectOcclusion()) return false;
            object settings = _ssaoSettings.GetValue(ssao);
            if (settings == null) return false;

            bool changed = false;
            // Exact float comparison: only a value that differs is written, so re-applying the
            // same look reports no change.
            if ((float)_ssaoIntensity.GetValue(settings) != intensity)
            {
                _ssaoIntensity.SetValue(settings, intensity);
                changed = true;
            }
            if ((float)_ssaoRadius.GetValue(settings) != radius)
            {
                _ssaoRadius.SetValue(settings, radius);
                changed = true;
            }
            return changed;
        }

        public static bool ReadOcclusion(ScreenSpaceAmbientOcclusion ssao, out float intensity, out float radius)
        {
            // The outputs are zeroed first so every failing return still leaves them defined.
            intensity = 0f;
            radius = 0f;
            if (ssao == null || !ReflectOcclusion()) return false;
            object settings = _ssaoSettings.GetValue(ssao);
            if (settings == null) return false;
            intensity = (float)_ssaoIntensity.GetValue(settings);
            radius = (float)_ssaoRadius.GetValue(settings);
            return true;
        }
    }
}
