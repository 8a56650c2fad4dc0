using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// One flat four-cornered piece of a block drawing, in physical pixels on its canvas's
    /// <see cref="PixelGrid"/>, with its colour and the part of the block it paints.
    /// </summary>
    public struct BlockQuad
    {
        public int X0, Y0, X1, Y1, X2, Y2, X3, Y3;
        public Color32 Colour;
        public BlockPart Part;

        /// <summary>An axis-aligned rectangle, left-bottom to right-top.</summary>
        public static BlockQuad Rect(int left, int bottom, int right, int top, Color32 colour, BlockPart part)
        {
            return Corners(left, bottom, left, top, right, top, right, bottom, colour, part);
        }

        /// <summary>Any four corners, in winding order.</summary>
        public static BlockQuad Corners(int x0, int y0, int x1, int y1, int x2, int y2, int x3, int y3,
            Color32 colour, BlockPart part)
        {
            return new BlockQuad
            {
                X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, X3 = x3, Y3 = y3,
                Colour = colour, Part = part,
            };
        }
    }

    /// <summary>Writing block quads into a graphic's mesh.</summary>
    public static class BlockQuads
    {
        /// <summary>The colour with its alpha scaled by a.</summary>
        public static Color32 Fade(Color32 c, float a)
        {
            if (a >= 1f) return c;
            c.a = (byte)Mathf.Clamp(Mathf.RoundToInt(c.a * Mathf.Clamp01(a)), 0, 255);
            return c;
        }

        /// <summary>
        /// Add the quads to the mesh, back from physical pixels to the graphic's local units, each colour
        /// tinted by the graphic's colour.
        /// </summary>
        public static void Emit(VertexHelper vh, IReadOnlyList<BlockQuad> quads, PixelGrid grid, Color tint)
        {
            vh.Clear();
            if (quads == null) return;
            for (int i = 0; i < quads.Count; i++)
            {
                BlockQuad q = quads[i];
                Color32 c = (Color32)((Color)q.Colour * tint);
                int start = vh.currentVertCount;
                vh.AddVert(new Vector3(grid.ToLocalX(q.X0), grid.ToLocalY(q.Y0), 0f), c, Vector4.zero);
                vh.AddVert(new Vector3(grid.ToLocalX(q.X1), grid.ToLocalY(q.Y1), 0f), c, Vector4.zero);
                vh.AddVert(new Vector3(grid.ToLocalX(q.X2), grid.ToLocalY(q.Y2), 0f), c, Vector4.zero);
                vh.AddVert(new Vector3(grid.ToLocalX(q.X3), grid.ToLocalY(q.Y3), 0f), c, Vector4.zero);
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start, start + 2, start + 3);
            }
        }
    }

    /// <summary>
    /// One raised plate as quads: the two shaded sides dropped down-right by its depth, the face, and a lip
    /// along the face's top edge. Every edge lands on a whole physical pixel.
    /// </summary>
    public static class BlockPlateMesh
    {
        /// <summary>Whether the swatch's lip differs from its face (otherwise no lip is drawn).</summary>
        public static bool HasLip(BlockSwatch swatch)
        {
            return swatch.Lip != swatch.Face && swatch.Lip.a > 0.001f;
        }

        /// <summary>
        /// Build the plate covering rect (local units) into quads, cleared first. depth and lip are in
        /// local units; offset moves the face (a pressed or lifted cap) while the sides still reach the base.
        /// </summary>
        public static void Build(List<BlockQuad> quads, Rect rect, BlockSwatch swatch, float depth, float lip,
            Vector2 offset, PixelGrid grid)
        {
            quads.Clear();
            if (!(rect.width > 0f) || !(rect.height > 0f)) return;
            int l = grid.SnapX(rect.xMin + offset.x);
            int r = grid.SnapX(rect.xMax + offset.x);
            int b = grid.SnapY(rect.yMin + offset.y);
            int t = grid.SnapY(rect.yMax + offset.y);
            if (r <= l || t <= b) return;
            int d = depth > 0f ? PixelSnap.LengthPixels(depth, grid.Scale) : 0;
            if (d > 0)
            {
                quads.Add(BlockQuad.Corners(l + d, b - d, l, b, r, b, r + d, b - d,
                    (Color32)swatch.SideBottom, BlockPart.SideBottom));
                quads.Add(BlockQuad.Corners(r, b, r, t, r + d, t - d, r + d, b - d,
                    (Color32)swatch.SideRight, BlockPart.SideRight));
            }
            quads.Add(BlockQuad.Rect(l, b, r, t, (Color32)swatch.Face, BlockPart.Face));
            int lp = lip > 0f && HasLip(swatch) ? PixelSnap.LengthPixels(lip, grid.Scale) : 0;
            if (lp > t - b) lp = t - b;
            if (lp > 0)
                quads.Add(BlockQuad.Rect(l, t - lp, r, t, (Color32)swatch.Lip, BlockPart.Lip));
        }
    }
}
