// Stand-in for Unity's Universal Render Pipeline (UnityEngine.Rendering.Universal): the pipeline
// asset, its renderer data and features, the per-camera and per-light data and the post-process
// overrides. They keep the values the game sets; nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public enum RenderingMode { Forward = 0, ForwardPlus = 2, Deferred = 1, DeferredPlus = 3 }

    public enum CameraRenderType { Base = 0, Overlay = 1 }

    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }

    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2, Custom = 3 }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        ScriptableRendererData[] _rendererData = Array.Empty<ScriptableRendererData>();
        ScriptableRenderer[] _renderers = Array.Empty<ScriptableRenderer>();

        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;
        public float shadowDistance { get; set; } = 50f;
        public int maxAdditionalLightsCount { get; set; } = 4;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public int shadowCascadeCount { get; set; } = 1;

        public ReadOnlySpan<ScriptableRendererData> rendererDataList => _rendererData;

        /// <summary>
        /// Any index out of range, -1 included, gives renderer 0 here, or null when the asset has
        /// no renderer; URP instead sends -1 to the asset's default renderer index.
        /// </summary>
        public ScriptableRenderer GetRenderer(int index)
        {
            if (index < 0 || index >= _renderers.Length) index = 0;
            return _renderers.Length > 0 ? _renderers[index] : null;
        }

        /// <summary>The project's asset: one forward renderer with post-processing and a
        /// screen-space ambient occlusion feature.</summary>
        internal static UniversalRenderPipelineAsset ProjectDefault()
        {
            var data = new UniversalRendererData { name = "Forward Renderer", postProcessData = new PostProcessData() };
            data.rendererFeatures.Add(new ScreenSpaceAmbientOcclusion { name = "Screen Space Ambient Occlusion" });
            return new UniversalRenderPipelineAsset
            {
                name = "Universal Render Pipeline Asset",
                _rendererData = new ScriptableRendererData[] { data },
                _renderers = new[] { new ScriptableRenderer() },
            };
        }
    }

    public class ScriptableRenderer
    {
    }

    public abstract class ScriptableRendererData : ScriptableObject
    {
        public readonly List<ScriptableRendererFeature> rendererFeatures = new List<ScriptableRendererFeature>();

        /// <summary>
        /// Does nothing here; in URP it marks the data as changed so that its renderer is created
        /// anew.
        /// </summary>
        public void SetDirty() { }
    }

    public sealed class UniversalRendererData : ScriptableRendererData
    {
        public RenderingMode renderingMode { get; set; } = RenderingMode.Forward;
        public PostProcessData postProcessData { get; set; }
    }

    public sealed class PostProcessData : ScriptableObject
    {
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;

        public void SetActive(bool active) => isActive = active;
    }

    public sealed class ScreenSpaceAmbientOcclusion : ScriptableRendererFeature
    {
        // the settings object the game tunes per map by reflection
        sealed class ScreenSpaceAmbientOcclusionSettings
        {
            internal float Intensity = 0.5f;
            internal float Radius = 0.25f;
        }

        /// <summary>
        /// Only intensity and radius are kept here; URP's settings object holds further fields as
        /// well.
        /// </summary>
        ScreenSpaceAmbientOcclusionSettings m_Settings = new ScreenSpaceAmbientOcclusionSettings();
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        int _rendererIndex = -1;

        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public bool requiresDepthTexture { get; set; }
        public bool requiresColorTexture { get; set; }

        /// <summary>The overlay cameras drawn over this base camera, in order.</summary>
        public List<Camera> cameraStack { get; } = new List<Camera>();

        public void SetRenderer(int index) => _rendererIndex = index;

        public ScriptableRenderer scriptableRenderer =>
            (GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset)?.GetRenderer(_rendererIndex);
    }

    public class UniversalAdditionalLightData : MonoBehaviour
    {
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's pipeline data, added to its GameObject on first ask.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public static class LightExtensions
    {
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this Light light)
        {
            var data = light.gameObject.GetComponent<UniversalAdditionalLightData>();
            return data != null ? data : light.gameObject.AddComponent<UniversalAdditionalLightData>();
        }
    }

    public sealed class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>(TonemappingMode.None);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new VolumeParameter<float>(0f);
        public VolumeParameter<float> contrast = new VolumeParameter<float>(0f);
        public VolumeParameter<float> saturation = new VolumeParameter<float>(0f);
        public VolumeParameter<float> hueShift = new VolumeParameter<float>(0f);
        public VolumeParameter<Color> colorFilter = new VolumeParameter<Color>(Color.white);
    }
}
