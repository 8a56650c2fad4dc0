using UnityEngine;
using UnityEngine.Rendering;

namespace Solrivio.Game
{
    /// <summary>Shared looks for the shot and streak effects.</summary>
    public static class ShotEffects
    {
        /// <summary>A copy of <paramref name="source"/> that draws front faces only, so a
        /// see-through cube doesn't draw its far side through its near side.</summary>
        public static Material OneSided(Material source, string name)
        {
            if (source == null) return null;
            var m = new Material(source) { name = name };
            m.SetFloat("_Cull", (float)CullMode.Back);
            return m;
        }

        /// <summary>The culling mask of an effect light: the world, never the first-person gun,
        /// whose own lighting stays even.</summary>
        public static int EffectLightMask(int viewmodelLayer)
        {
            if (viewmodelLayer < 0 || viewmodelLayer > 31) return ~0;
            return ~(1 << viewmodelLayer);
        }
    }
}
