using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The surface kind of each block palette index, for the sounds and effects that depend on what a
    /// block is made of.
    /// </summary>
    public static class Surfaces
    {
        /// <summary>The surface of palette index 0.</summary>
        public static SurfaceKind GroundKind;

        /// <summary>
        /// One block's surface, by its palette index.
        /// </summary>
        public static SurfaceKind Of(int paletteIndex)
        {
            switch (paletteIndex)
            {
                case 0: return GroundKind;
                case 1: return SurfaceKind.Concrete;
                case 2:
                case 3:
                case 4:
                case 5:
                case 7:
                case 9:
                case 14:
                case 16: return SurfaceKind.Metal;
                case 6: return SurfaceKind.Wood;
                case 8: return SurfaceKind.Sand;
                case 13: return SurfaceKind.Concrete;
                case 21: return SurfaceKind.Concrete;
                case 17:
                case 18:
                case 19:
                case 22:
                case 25: return SurfaceKind.Wood;
                case 20: return SurfaceKind.Sand;
                case 23:
                case 24:
                case 26: return SurfaceKind.Metal;
                case 27: return SurfaceKind.Sand;     // Sand
                case 28: return SurfaceKind.Concrete; // Concrete (-Hazard)
                case 29: return SurfaceKind.Metal;    // Hazard Concrete (Concrete-Hazard)
                case 30: return SurfaceKind.Metal;    // Metal
                case 31: return SurfaceKind.Metal;    // Metal_Base
                case 32: return SurfaceKind.Metal;    // Metal_Base (Variant)
                case 33: return SurfaceKind.Concrete; // Concrete_Bright_Strip
                case 34: return SurfaceKind.Concrete; // Concrete_Base
                case 35: return SurfaceKind.Concrete; // Concrete_Base (Variant)
                case 36: return SurfaceKind.Metal;    // Metal_Lighting
                case 37: return SurfaceKind.Wood;     // Wood_Base
                case 38: return SurfaceKind.Concrete; // Concrete_Base_Light
                case 39: return SurfaceKind.Sand;     // Sand_Lighting
                case 40: return SurfaceKind.Concrete; // Concrete_Base_Badge
                case 41: return SurfaceKind.Metal;    // Metal_Shiny
                case 42: return SurfaceKind.Metal;    // Metal_Ventilator
                case 43: return SurfaceKind.Metal;    // Metal_LightStrip_Floor
                case 44: return SurfaceKind.Concrete; // Concrete_Pillar_Markers
                case 45: return SurfaceKind.Concrete; // Concrete_Cyan
                case 46: return SurfaceKind.Concrete; // Concrete_Sidewalk
                case 47: return SurfaceKind.Metal;    // Metal_Metallic
                case 48: return SurfaceKind.Metal;    // Metal_Railing
                case 49: return SurfaceKind.Metal;    // Metal_LightStrip
                case 50: return SurfaceKind.Metal;    // Metal_Ventilator_strip
                case 51: return SurfaceKind.Concrete; // VentStrip_Base_Small
                case 52: return SurfaceKind.Concrete; // VentStrip_Base_Large
                case 53: return SurfaceKind.Concrete; // VentStrip_Hazard_Small
                case 54: return SurfaceKind.Concrete; // VentStrip_Hazard_Large
                case 55: return SurfaceKind.Concrete; // VentStrip_Green_Large
                case 56: return SurfaceKind.Metal;    // Metal_Floor_Mesh
                case 57: return SurfaceKind.Concrete; // Concrete_Floor_Stairs
                case 58: return SurfaceKind.Metal;    // Metal_Green
                case 59: return SurfaceKind.Metal;    // Metal_Red
                case 60: return SurfaceKind.Metal;    // Metal_Yellow
                case 61: return SurfaceKind.Sand;     // Sand_Blue
                case 62: return SurfaceKind.Sand;     // Sand_Yellow
                case 63: return SurfaceKind.Concrete; // Concrete_Yellow
                case 64: return SurfaceKind.Concrete; // Concrete_Blue
                case 65: return SurfaceKind.Wood;     // WoodBlockop
                case 66: return SurfaceKind.Metal;    // Metal_Green_Large
                case 67: return SurfaceKind.Metal;    // Metal_Red_Large
                case 68: return SurfaceKind.Metal;    // Metal_Yellow_Large
                case 69: return SurfaceKind.Concrete; // Concrete_Bright_Strip_Red
                case 70: return SurfaceKind.Concrete; // Concrete_Bright_Strip_Yellow
                case 71: return SurfaceKind.Metal;    // Hazard_Billboard_Empty
                case 72: return SurfaceKind.Metal;    // Hazard_Billboard_Arrows
                case 73: return SurfaceKind.Concrete; // Concrete_Lighting
                default: return SurfaceKind.Metal;
            }
        }

        /// <summary>
        /// The surface under a point: the block that contains it (see
        /// <see cref="CollisionWorld.TryGetSurfaceColor"/>), else <c>SurfaceKind.Body</c>.
        /// </summary>
        public static SurfaceKind At(CollisionWorld world, Vector3 unityPoint)
        {
            if (world != null && world.TryGetSurfaceColor(SimConv.ToSim(unityPoint), out int idx))
            {
                return Of(idx);
            }
            return SurfaceKind.Body;
        }
    }
}
