// Stand-in for Unity's Shader, Material and MaterialPropertyBlock: shaders are found by name and
// declare their usual properties; materials and blocks keep every value set on them. Nothing draws.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>(StringComparer.Ordinal);

        // the render pipeline's surface properties, and the text shaders' face/outline/underlay ones
        static readonly string[] SurfaceProperties =
        {
            "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Surface", "_Blend", "_SrcBlend", "_DstBlend",
            "_SrcBlendAlpha", "_DstBlendAlpha", "_ZWrite", "_Cull", "_AlphaClip", "_Cutoff", "_Smoothness",
            "_Metallic", "_EmissionColor", "_QueueOffset",
        };
        static readonly string[] TextProperties =
        {
            "_FaceColor", "_FaceDilate", "_MainTex", "_OutlineColor", "_OutlineWidth", "_OutlineSoftness",
            "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness",
            "_GlowColor", "_GlowPower", "_GradientScale", "_ScaleRatioA", "_ScaleRatioB", "_ScaleRatioC",
            "_WeightNormal", "_WeightBold", "_TextureWidth", "_TextureHeight", "_Sharpness", "_StencilComp",
            "_Stencil", "_ColorMask", "_CullMode", "_ClipRect", "_Color",
        };

        internal readonly HashSet<int> Properties = new HashSet<int>();

        Shader(string shaderName)
        {
            name = shaderName;
            bool text = shaderName.IndexOf("TextMeshPro", StringComparison.OrdinalIgnoreCase) >= 0;
            // Properties come from one of two fixed lists, chosen by whether the name contains
            // TextMeshPro, and not from a real shader's declarations.
            foreach (string p in text ? TextProperties : SurfaceProperties) Properties.Add(PropertyToID(p));
        }

        /// <summary>
        /// Any non-empty name gives a shader here, made on first request and reused after that,
        /// whereas Unity's Shader.Find returns null for a shader it does not include.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Found.TryGetValue(name, out Shader shader) || shader == null)
                Found[name] = shader = new Shader(name);
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                    Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        readonly HashSet<string> _keywords = new HashSet<string>(StringComparer.Ordinal);
        int _renderQueue = -1;

        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
            _renderQueue = source._renderQueue;
        }

        public Shader shader { get; set; }

        /// <summary>-1 (the shader's own queue, 2000 for opaque) until set.</summary>
        public int renderQueue
        {
            // While unset, this reports 2000 whatever the shader, whereas Unity reports the
            // shader's own queue, such as 3000 for a transparent one.
            get => _renderQueue >= 0 ? _renderQueue : 2000;
            set => _renderQueue = value;
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTexId);
            set => SetTexture(MainTexId, value);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        /// <summary>
        /// Also true for any ID set on this material, whereas Unity's answer depends on the shader
        /// alone.
        /// </summary>
        public bool HasProperty(int nameID) =>
            (shader != null && shader.Properties.Contains(nameID))
            || _floats.ContainsKey(nameID) || _colors.ContainsKey(nameID) || _textures.ContainsKey(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color v) ? v : new Color(0f, 0f, 0f, 0f);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
        Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture v) ? v : null;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Colors[nameID] = value;
        public Color GetColor(int nameID) => Colors.TryGetValue(nameID, out Color v) ? v : new Color(0f, 0f, 0f, 0f);
        public void Clear() => Colors.Clear();
    }
}
