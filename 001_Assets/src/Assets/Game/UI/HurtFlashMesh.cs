using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    /// The rim's mesh: rings from the screen's edge in to the clear centre's edge, each ring
    /// a loop of Samples points clockwise from the top-left corner (a quarter per edge). A
    /// vertex's alpha is the falloff profile at its depth times the flash's shape at its sample.
    public static class HurtFlashMesh
    {
        public const int Samples = 48;
        public const int PerEdge = Samples / 4;
        public const int Rings = 9;

        /// The sample at an edge's middle.
        public static int Midpoint(HurtEdge edge)
        {
            return (int)edge * PerEdge + PerEdge / 2;
        }

        /// A sample's point on the centred square, u right and v up, each in [-1, 1].
        public static Vector2 SquarePoint(int k)
        {
            k = ((k % Samples) + Samples) % Samples;
            float s = 2f * (k % PerEdge) / PerEdge;
            switch (k / PerEdge)
            {
                case 0: return new Vector2(-1f + s, 1f);    // top, left to right
                case 1: return new Vector2(1f, 1f - s);     // right, top to bottom
                case 2: return new Vector2(1f - s, -1f);    // bottom, right to left
                default: return new Vector2(-1f, -1f + s);  // left, bottom to top
            }
        }

        /// Fills the shape: each sample's glow from the flash's live hits.
        public static void ShapeOf(HurtFlash flash, float[] shape)
        {
            if (shape == null) return;
            for (int k = 0; k < shape.Length; k++)
            {
                Vector2 p = SquarePoint(k);
                shape[k] = flash != null ? flash.WeightAt(HurtFlashRules.Bearing(p.x, p.y)) : 0f;
            }
        }

        public static void Build(List<Vector3> verts, List<Color32> colours, List<int> tris,
            float xMin, float yMin, float width, float height, float clearCentre, Color colour, float[] shape)
        {
            verts.Clear();
            colours.Clear();
            tris.Clear();
            if (!(width > 0f) || !(height > 0f)) return;
            float clear = Mathf.Clamp01(clearCentre);
            for (int r = 0; r < Rings; r++)
            {
                float depth = (float)r / (Rings - 1);
                float reach = 1f - depth * (1f - clear);
                float profile = HurtFlashRules.Profile(depth);
                for (int k = 0; k < Samples; k++)
                {
                    Vector2 p = SquarePoint(k) * reach;
                    verts.Add(new Vector3(xMin + (0.5f + 0.5f * p.x) * width, yMin + (0.5f + 0.5f * p.y) * height, 0f));
                    Color c = colour;
                    float s = shape != null && k < shape.Length ? shape[k] : 0f;
                    c.a = Mathf.Clamp01(colour.a * profile * s);
                    colours.Add(c);
                }
            }
            for (int r = 0; r + 1 < Rings; r++)
            {
                int outer = r * Samples, inner = (r + 1) * Samples;
                for (int k = 0; k < Samples; k++)
                {
                    int k1 = (k + 1) % Samples;
                    tris.Add(outer + k); tris.Add(outer + k1); tris.Add(inner + k1);
                    tris.Add(inner + k1); tris.Add(inner + k); tris.Add(outer + k);
                }
            }
        }
    }
}
