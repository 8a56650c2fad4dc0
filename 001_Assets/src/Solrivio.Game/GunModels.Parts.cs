using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The finishes, part sizes, part-name lists and caches the other GunModels parts use.
    /// </summary>
    public static partial class GunModels
    {
        // --- AK-47 ---
        private static readonly Color AkBluedSteel = new Color(0.16f, 0.17f, 0.19f);
        private static readonly Color AkSteelDark = new Color(0.11f, 0.11f, 0.12f);
        private static readonly Color AkWoodStock = new Color(0.52f, 0.30f, 0.16f);
        private static readonly Color AkWoodFurniture = new Color(0.58f, 0.34f, 0.18f);
        private static readonly Color AkBakelite = new Color(0.42f, 0.18f, 0.10f);

        /// <summary>AK parts under the dot's window, hidden while aimed through it.</summary>
        private static readonly string[] AkDotAimedHidden =
            { "DustCover", "RearSightBlock", "FrontSightBlock", "FrontSightEarLeft", "FrontSightEarRight", "GasTube" };

        /// <summary>Further AK parts the taller holo window looks over.</summary>
        private static readonly string[] AkHoloAimedHiddenExtra = { "UpperHandguard", "GasBlock" };

        // --- AR-15 ---
        private static readonly Color ArPhosphate = new Color(0.20f, 0.21f, 0.20f);
        private static readonly Color ArAnodised = new Color(0.15f, 0.15f, 0.16f);
        private static readonly Color ArPolymer = new Color(0.12f, 0.12f, 0.12f);
        private static readonly Color ArMagAluminium = new Color(0.30f, 0.30f, 0.28f);
        private static readonly Color ArRailLit = new Color(0.27f, 0.27f, 0.28f);
        private static readonly Color ArUpperLit = new Color(0.24f, 0.24f, 0.25f);
        private static readonly Color ArChargingHandleLit = new Color(0.26f, 0.26f, 0.27f);
        private static readonly Color ArEndPlateLit = new Color(0.23f, 0.23f, 0.24f);
        private static readonly Color ArTubeLit = new Color(0.25f, 0.25f, 0.26f);

        /// <summary>Suppressor parts that get an aimed stand-in under the AR's window.</summary>
        private static readonly string[] ArCanParts = { "SuppressorRearMount", "SuppressorBody", "SuppressorFrontCap" };

        /// <summary>The tube optic's front ring walls the own-view ring replaces.</summary>
        private static readonly string[] ArTubeRingWalls = { "SightRingTop", "SightRingBottom", "SightRingLeft", "SightRingRight" };

        // --- AWP ---
        private static readonly Color AwpChassis = new Color(0.33f, 0.40f, 0.27f);
        private static readonly Color AwpPolymer = new Color(0.14f, 0.14f, 0.13f);
        private static readonly Color AwpBlued = new Color(0.13f, 0.14f, 0.16f);
        private static readonly Color AwpScope = new Color(0.10f, 0.10f, 0.11f);
        private static readonly Color AwpLensCoat = new Color(0.20f, 0.42f, 0.46f);

        // --- M870 ---
        private static readonly Color M870Parkerized = new Color(0.19f, 0.20f, 0.19f);
        private static readonly Color M870Walnut = new Color(0.45f, 0.26f, 0.14f);
        private static readonly Color M870ShellRed = new Color(0.66f, 0.12f, 0.10f);
        private static readonly Color M870ShellBrass = new Color(0.78f, 0.62f, 0.30f);

        // --- SMGs ---
        private static readonly Color Mp5Steel = new Color(0.14f, 0.14f, 0.15f);
        private static readonly Color Mp5Polymer = new Color(0.10f, 0.10f, 0.10f);
        private static readonly Color Mp5EdgeLight = new Color(0.24f, 0.24f, 0.25f);
        private static readonly Color Mp5GrooveShadow = new Color(0.06f, 0.06f, 0.06f);
        private static readonly Color Mp5MagSteel = new Color(0.17f, 0.17f, 0.18f);
        private static readonly Color Mp5Markings = new Color(0.82f, 0.80f, 0.74f);
        private static readonly Color Mp5SkirtShade = new Color(0.08f, 0.08f, 0.08f);
        private static readonly Color Mac10Steel = new Color(0.18f, 0.18f, 0.19f);
        private static readonly Color Mac10Polymer = new Color(0.11f, 0.11f, 0.11f);
        private static readonly Color Mac10EdgeLight = new Color(0.27f, 0.27f, 0.28f);
        private static readonly Color Mac10GrooveShadow = new Color(0.07f, 0.07f, 0.07f);
        private static readonly Color Mac10SlotShadow = new Color(0.05f, 0.05f, 0.05f);
        private static readonly Color Mac10WireSteel = new Color(0.34f, 0.34f, 0.35f);
        private static readonly Color SmgMagFloorplate = new Color(0.09f, 0.09f, 0.09f);

        // --- Pistols ---
        private static readonly Color GlockFrameColor = new Color(0.12f, 0.12f, 0.12f);
        private static readonly Color GlockSlideColor = new Color(0.16f, 0.16f, 0.17f);
        private static readonly Color GlockSlideGrooveColor = new Color(0.07f, 0.07f, 0.07f);
        private static readonly Color GlockPortColor = new Color(0.05f, 0.05f, 0.05f);
        private static readonly Color GlockMagazineColor = new Color(0.10f, 0.10f, 0.10f);
        private static readonly Color UspFrameColor = new Color(0.13f, 0.13f, 0.12f);
        private static readonly Color UspFrameGrooveColor = new Color(0.07f, 0.07f, 0.07f);
        private static readonly Color UspSlideColor = new Color(0.18f, 0.18f, 0.19f);
        private static readonly Color UspSlideRibColor = new Color(0.09f, 0.09f, 0.10f);
        private static readonly Color UspMagazineColor = new Color(0.11f, 0.11f, 0.11f);
        private static readonly Color UspSafetyRedColor = new Color(0.74f, 0.12f, 0.10f);
        private static readonly Color DeagleFrameColor = new Color(0.36f, 0.37f, 0.38f);
        private static readonly Color DeagleSlideColor = new Color(0.42f, 0.43f, 0.44f);
        private static readonly Color DeagleBarrelColor = new Color(0.30f, 0.31f, 0.32f);
        private static readonly Color DeagleRailColor = new Color(0.33f, 0.34f, 0.35f);
        private static readonly Color DeagleSerrationColor = new Color(0.22f, 0.22f, 0.23f);
        private static readonly Color DeagleGripPanelColor = new Color(0.09f, 0.09f, 0.09f);
        private static readonly Color DeagleMagazineColor = new Color(0.25f, 0.25f, 0.26f);
        private static readonly Color PistolTriggerColor = new Color(0.08f, 0.08f, 0.08f);
        private static readonly Color PistolTriggerSafetyColor = new Color(0.14f, 0.14f, 0.14f);
        private static readonly Color PistolSightDotColor = new Color(0.92f, 0.92f, 0.88f);

        // --- Lasers ---
        private static readonly Color PistolLaserHousingColor = new Color(0.10f, 0.10f, 0.11f);
        private static readonly Color LaserLensColor = new Color(0.85f, 0.10f, 0.08f);
        private static readonly Vector3 LaserModuleSize = new Vector3(0.022f, 0.022f, 0.05f);
        private static readonly Vector3 PistolLaserModuleSize = new Vector3(0.02f, 0.018f, 0.034f);
        private static readonly Vector3 LaserLensFaceSize = new Vector3(0.008f, 0.008f, 0.0015f);
        private const float PistolLaserOffsetX = 0f;

        // --- 2.5x scope ---
        private static readonly Vector3 MidScopeBodySize = new Vector3(0.03f, 0.03f, 0.11f);
        private static readonly Vector3 MidScopeObjectiveSize = new Vector3(0.038f, 0.038f, 0.03f);
        private static readonly Vector3 MidScopeEyepieceSize = new Vector3(0.036f, 0.036f, 0.028f);
        private static readonly Vector3 MidScopeEyepieceLensSize = new Vector3(0.026f, 0.026f, 0.0012f);
        private static readonly Vector3 MidScopeFibreHousingSize = new Vector3(0.008f, 0.005f, 0.03f);
        private static readonly Vector3 MidScopeFibreStripSize = new Vector3(0.003f, 0.0012f, 0.026f);

        /// <summary>How far the eyepiece lens's half height reaches up the view, as a tangent.</summary>
        private const float MidScopeEyepieceGlassTarget = 0.036f;

        // --- Caches ---
        private static readonly List<TintSet> _tintSets = new List<TintSet>();
        private static readonly Dictionary<Material, Color> _tintOf = new Dictionary<Material, Color>();
        private static readonly List<Color> _deadTints = new List<Color>();
        private static readonly Dictionary<int, List<CombinedMesh>> _combinedMeshes = new Dictionary<int, List<CombinedMesh>>();
    }

    /// <summary>Every tint made from one source material, by colour.</summary>
    public sealed class TintSet
    {
        public Material Source;
        public readonly Dictionary<Color, Material> ByColor = new Dictionary<Color, Material>();
    }

    /// <summary>The renderers one owner welds into one mesh: each part's mesh, its matrix in the
    /// owner's space and the submesh of its material.</summary>
    public sealed class PartGroup
    {
        public readonly Transform Owner;
        public readonly List<MeshRenderer> Renderers = new List<MeshRenderer>();
        public readonly List<Material> Materials = new List<Material>();
        public readonly List<int> SubMesh = new List<int>();
        public readonly List<Mesh> Source = new List<Mesh>();
        public readonly List<Matrix4x4> Matrix = new List<Matrix4x4>();

        public PartGroup(Transform owner)
        {
            Owner = owner;
        }

        public void Add(MeshRenderer renderer, Mesh mesh, Matrix4x4 matrix)
        {
            int slot = Materials.IndexOf(renderer.sharedMaterial);
            if (slot < 0)
            {
                slot = Materials.Count;
                Materials.Add(renderer.sharedMaterial);
            }
            Renderers.Add(renderer);
            SubMesh.Add(slot);
            Source.Add(mesh);
            Matrix.Add(matrix);
        }
    }

    /// <summary>A baked mesh with the inputs it was baked from.</summary>
    public sealed class CombinedMesh
    {
        public Mesh Mesh;
        public int SubMeshCount;
        public int[] SubMesh;
        public Mesh[] Source;
        public Matrix4x4[] Matrix;
    }

    /// <summary>Finishes only the MP9 build reaches.</summary>
    public static class Pal
    {
        public static readonly Color Mp9Polymer = new Color(0.11f, 0.11f, 0.11f);
        public static readonly Color Mp9EdgeLight = new Color(0.25f, 0.25f, 0.26f);
        public static readonly Color Mp9RailSteel = new Color(0.17f, 0.17f, 0.18f);
        public static readonly Color Mp9RailShadow = new Color(0.06f, 0.06f, 0.06f);
        public static readonly Color Mp9PortSteel = new Color(0.20f, 0.20f, 0.21f);
        public static readonly Color Mp9MagGrey = new Color(0.22f, 0.22f, 0.22f);
    }

    /// <summary>Sizes only the MP9 build reaches.</summary>
    public static class Dim
    {
        public static readonly Vector3 GripSize = new Vector3(0.0186f, 0.0464f, 0.022f);
    }
}
