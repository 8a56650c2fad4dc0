// Stand-in for Unity's UnityEngine.Rendering types: enums, the active pipeline asset, post-process
// volumes and the pipeline-state trace. They keep their values; nothing is rendered or compiled.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public enum CullMode { Off = 0, Front = 1, Back = 2 }

    public enum BlendMode
    {
        Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5,
        OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10,
    }

    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }

    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset _current;

        /// <summary>The project's pipeline: a Universal asset with one forward renderer, as the
        /// game's project settings hold.</summary>
        public static RenderPipelineAsset currentRenderPipeline
        {
            // Unity exposes currentRenderPipeline as read-only, but this stub also accepts a set;
            // assigning null makes the next read build the default asset again through the ??=.
            get => _current ??= Universal.UniversalRenderPipelineAsset.ProjectDefault();
            set => _current = value;
        }
    }

    /// <summary>A trace of pipeline states. With no graphics device nothing is ever traced, so a
    /// trace saves and loads its (empty) counts for the device it was recorded on.</summary>
    public sealed class GraphicsStateCollection : Object
    {
        public GraphicsStateCollection()
        {
            graphicsDeviceType = SystemInfo.graphicsDeviceType;
        }

        public GraphicsStateCollection(string filePath)
        {
            string[] lines = File.ReadAllLines(filePath);
            if (lines.Length < 3 || !Enum.TryParse(lines[0], out GraphicsDeviceType api))
                throw new InvalidDataException("not a graphics state collection: " + filePath);
            graphicsDeviceType = api;
            variantCount = int.Parse(lines[1], CultureInfo.InvariantCulture);
            totalGraphicsStateCount = int.Parse(lines[2], CultureInfo.InvariantCulture);
        }

        public GraphicsDeviceType graphicsDeviceType { get; private set; }
        public int variantCount { get; private set; }
        public int totalGraphicsStateCount { get; private set; }
        public int completedWarmupCount { get; private set; }
        public bool isWarmedUp => completedWarmupCount >= totalGraphicsStateCount;
        public void BeginTrace() { }
        public void EndTrace() { }

        public bool SaveToFile(string filePath)
        {
            // Writes three plain text lines (device type, variant count, state count), which the
            // file constructor parses back; Unity saves the traced states themselves, and here
            // there are none to save.
            File.WriteAllLines(filePath, new[]
            {
                graphicsDeviceType.ToString(),
                variantCount.ToString(CultureInfo.InvariantCulture),
                totalGraphicsStateCount.ToString(CultureInfo.InvariantCulture),
            });
            return true;
        }

        public Unity.Jobs.JobHandle WarmUp(Unity.Jobs.JobHandle dependency = default)
        {
            // The dependency handle is ignored and no job is scheduled: every state counts as
            // warmed up at once and a default handle is returned, while Unity runs the warm-up as
            // a job after dependency.
            completedWarmupCount = totalGraphicsStateCount;
            return default;
        }

        public Unity.Jobs.JobHandle WarmUpProgressively(int count, Unity.Jobs.JobHandle dependency = default)
        {
            completedWarmupCount = Math.Min(totalGraphicsStateCount, completedWarmupCount + Math.Max(0, count));
            return default;
        }
    }

    public abstract class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    /// <summary>A post-process setting; Override sets the value and marks it overridden.</summary>
    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;

        public VolumeParameter(T value) { this.value = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] is T found)
                {
                    component = found;
                    return true;
                }
            }
            component = null;
            return false;
        }

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (TryGet(out T _)) throw new InvalidOperationException("Component already exists in the volume");
            var component = (T)Activator.CreateInstance(typeof(T));
            component.name = typeof(T).Name;
            if (overrides)
            {
                foreach (var field in typeof(T).GetFields())
                {
                    var flag = field.FieldType.GetField("overrideState");
                    object parameter = field.GetValue(component);
                    if (flag != null && parameter != null) flag.SetValue(parameter, true);
                }
            }
            components.Add(component);
            return component;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;
    }
}
