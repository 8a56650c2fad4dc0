// Stand-in for TextMesh Pro (TMPro): font assets with their face metrics (a default face of TMP's
// LiberationSans proportions), TMP's settings and its shader property names. No glyphs are drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
        public int pointSize { get; set; }
        public float scale { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float capLine { get; set; }
        public float meanLine { get; set; }
        public float baseline { get; set; }
        public float descentLine { get; set; }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public FaceInfo faceInfo { get; set; }
        public Material material { get; set; }
        public float boldSpacing { get; set; } = 7f;
        public Font sourceFontFile { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        // The face of TMP's default font: 90 point sampling, ascent 0.8 em, cap 0.7 em,
        // descent 0.2 em, line 1.2 em.
        internal static TMP_FontAsset CreateDefault(string fontName)
        {
            var asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
            asset.name = fontName;
            asset.faceInfo = new FaceInfo
            {
                familyName = "Liberation Sans",
                pointSize = 90,
                scale = 1f,
                lineHeight = 108f,
                ascentLine = 72f,
                capLine = 63f,
                meanLine = 45f,
                baseline = 0f,
                descentLine = -18f,
            };
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = fontName + " Material" };
            asset.sourceFontFile = new Font("LiberationSans");
            return asset;
        }
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset s_default;

        public static TMP_FontAsset defaultFontAsset
        {
            // The font asset is built here on the first read and the same one is returned
            // afterwards; TMP loads its default font asset from its settings asset instead.
            get { return s_default ?? (s_default = TMP_FontAsset.CreateDefault("LiberationSans SDF")); }
        }
    }

    public static class ShaderUtilities
    {
        public static int ID_FaceDilate => Shader.PropertyToID("_FaceDilate");
        public static int ID_OutlineColor => Shader.PropertyToID("_OutlineColor");
        public static int ID_OutlineWidth => Shader.PropertyToID("_OutlineWidth");
        public static int ID_UnderlayColor => Shader.PropertyToID("_UnderlayColor");
        public static int ID_UnderlayOffsetX => Shader.PropertyToID("_UnderlayOffsetX");
        public static int ID_UnderlayOffsetY => Shader.PropertyToID("_UnderlayOffsetY");
        public static int ID_UnderlayDilate => Shader.PropertyToID("_UnderlayDilate");
        public static int ID_UnderlaySoftness => Shader.PropertyToID("_UnderlaySoftness");
        public static string Keyword_Underlay => "UNDERLAY_ON";
        public static string Keyword_Outline => "OUTLINE_ON";

        // The ratios only steer the distance-field shader, which never runs here.
        public static void UpdateShaderRatios(Material mat) { }
    }
}
