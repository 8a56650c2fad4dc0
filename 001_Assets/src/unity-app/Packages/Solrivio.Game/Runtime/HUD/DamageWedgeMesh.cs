using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The wedge: a crescent, an arc-fan ring.
    /// </summary>
    public static class DamageWedgeMesh
    {
        /// <summary>
        /// The fan's cadence: one segment per this many degrees.
        /// </summary>
        public const float DegreesPerSegment = 1.5f;

        /// <summary>
        /// The fewest segments any fan gets, so small wedges keep a round arc.
        /// </summary>
        public const int MinSegments = 12;

        /// <summary>
        /// A tapered ring's thickness share at theta (degrees off mid): a smoothstep (3x^2 - 2x^3,
        /// x = clamp01((degrees/2 - |theta|) / (taperShare * degrees))) — full in the middle, falling to a
        /// point at the ends.
        /// </summary>
        public static float Taper(float theta, float degrees, float taperShare)
        {
            var fromEnd = (degrees * 0.5f) - Mathf.Abs(theta);
            var across = Mathf.Max(0.0001f, taperShare * degrees);
            var x = Mathf.Clamp01(fromEnd / across);
            return x * x * (3f - (2f * x));
        }

        /// <summary>
        /// Segments for a fan of <paramref name="degrees"/>: one per <see cref="DegreesPerSegment"/>, never
        /// fewer than <see cref="MinSegments"/>.
        /// </summary>
        public static int SegmentsFor(float degrees)
        {
            return Mathf.Max(MinSegments, Mathf.CeilToInt(Mathf.Max(0f, degrees) / DegreesPerSegment));
        }

        /// <summary>
        /// Build the ring into the lists: vertices about the centre (+y up, degrees off mid turning right),
        /// quad triangles fan-wise (<see cref="SegmentsFor"/> segments). With a rim, the inner and outer rim
        /// strips come first, each with its own vertices, then the tapered fill. Rim 0 is the plain ring.
        /// </summary>
        public static void Build(
            List<Vector3> verts,
            List<Color32> colours,
            List<int> tris,
            float degrees,
            float radius,
            float thickness,
            float taperShare,
            float rim,
            Color fill,
            Color rimColour)
        {
            Build(verts, colours, tris, degrees, radius, thickness, taperShare, rim, fill, rimColour, 0f, Color.clear);
        }

        /// <summary>
        /// <see cref="Build(List{Vector3},List{Color32},List{int},float,float,float,float,float,Color,Color)"/>
        /// plus bright strips along the inside of both tapered edges. `light` 0 (the default overload) is
        /// the undressed wedge.
        /// </summary>
        public static void Build(
            List<Vector3> verts,
            List<Color32> colours,
            List<int> tris,
            float degrees,
            float radius,
            float thickness,
            float taperShare,
            float rim,
            Color fill,
            Color rimColour,
            float light,
            Color lightColour)
        {
            verts.Clear();
            colours.Clear();
            tris.Clear();
            if (!(degrees > 0f) || !(radius > 0f))
            {
                return;
            }

            var segments = SegmentsFor(degrees);
            var half = Mathf.Max(0f, thickness) * 0.5f;
            var rimStep = Mathf.Max(0f, rim);
            Color32 fillColour = fill;
            Color32 rimColour32 = rimColour;
            if (rimStep > 0f)
            {
                Strip(verts, colours, tris, degrees, segments, taperShare, radius, half, -1f, -rimStep, rimColour32);
                Strip(verts, colours, tris, degrees, segments, taperShare, radius, half, 1f, rimStep, rimColour32);
            }

            Strip(verts, colours, tris, degrees, segments, taperShare, radius, half, 0f, 0f, fillColour);
            var lightStep = Mathf.Max(0f, light);
            if (lightStep > 0f)
            {
                Color32 lc = lightColour;
                LightStrip(verts, colours, tris, degrees, segments, taperShare, radius, half, -1f, lightStep, lc);
                LightStrip(verts, colours, tris, degrees, segments, taperShare, radius, half, 1f, lightStep, lc);
            }
        }

        /// <summary>
        /// A bright strip along a tapered edge's inner side: from the fill's edge inward by
        /// <paramref name="light"/>, following the taper. Same vertex discipline as <see cref="Strip"/>.
        /// </summary>
        private static void LightStrip(
            List<Vector3> verts,
            List<Color32> colours,
            List<int> tris,
            float degrees,
            int segments,
            float taperShare,
            float radius,
            float half,
            float side,
            float light,
            Color32 c)
        {
            var baseIndex = verts.Count;
            for (var i = 0; i <= segments; i++)
            {
                var theta = (-degrees * 0.5f) + (degrees * i / segments);
                var width = half * Taper(theta, degrees, taperShare);
                // The radial sliver at this angle, from the fill's edge inward, clamped at zero where
                // the taper reaches its point.
                var inner = Mathf.Max(0f, width - light);
                var radiusA = side < 0f ? radius - width : radius + inner;
                var radiusB = side < 0f ? radius - inner : radius + width;
                var radians = theta * Mathf.Deg2Rad;
                var sin = Mathf.Sin(radians);
                var cos = Mathf.Cos(radians);
                verts.Add(new Vector3(sin * radiusA, cos * radiusA, 0f));
                verts.Add(new Vector3(sin * radiusB, cos * radiusB, 0f));
                colours.Add(c);
                colours.Add(c);
            }

            for (var i = 0; i < segments; i++)
            {
                var a = baseIndex + (2 * i);
                tris.Add(a);
                tris.Add(a + 1);
                tris.Add(a + 3);
                tris.Add(a + 3);
                tris.Add(a + 2);
                tris.Add(a);
            }
        }

        /// <summary>
        /// One quad strip: the fill between radius -+ the tapered half width (side 0), or a rim of
        /// <paramref name="rim"/> outside the inner (side -1) or outer (side +1) edge.
        /// </summary>
        private static void Strip(
            List<Vector3> verts,
            List<Color32> colours,
            List<int> tris,
            float degrees,
            int segments,
            float taperShare,
            float radius,
            float half,
            float side,
            float rim,
            Color32 c)
        {
            var baseIndex = verts.Count;
            for (var i = 0; i <= segments; i++)
            {
                var theta = (-degrees * 0.5f) + (degrees * i / segments);
                var width = half * Taper(theta, degrees, taperShare);
                float radiusA;
                float radiusB;
                if (side < 0f)
                {
                    radiusA = radius - width + rim;
                    radiusB = radius - width;
                }
                else if (side > 0f)
                {
                    radiusA = radius + width;
                    radiusB = radius + width + rim;
                }
                else
                {
                    radiusA = radius - width;
                    radiusB = radius + width;
                }

                var radians = theta * Mathf.Deg2Rad;
                var sin = Mathf.Sin(radians);
                var cos = Mathf.Cos(radians);
                verts.Add(new Vector3(sin * radiusA, cos * radiusA, 0f));
                verts.Add(new Vector3(sin * radiusB, cos * radiusB, 0f));
                colours.Add(c);
                colours.Add(c);
            }

            for (var i = 0; i < segments; i++)
            {
                var a = baseIndex + (2 * i);
                tris.Add(a);
                tris.Add(a + 1);
                tris.Add(a + 3);
                tris.Add(a + 3);
                tris.Add(a + 2);
                tris.Add(a);
            }
        }
    }
}
