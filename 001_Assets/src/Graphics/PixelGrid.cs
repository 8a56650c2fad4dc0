using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The pixel grid a canvas draws its rectangles on: a rectangle's edges land on integer physical-pixel
    /// boundaries (<see cref="PixelSnap"/>). Its origin is the root canvas's physical lower-left corner and its
    /// step is the scale the canvas units are drawn at.
    /// </summary>
    public struct PixelGrid
    {
        /// <summary>Physical pixels per canvas unit.</summary>
        public float Scale;

        /// <summary>The root canvas's lower-left corner in physical pixels.</summary>
        public float OriginX, OriginY;

        public PixelGrid(float scale, float originX, float originY)
        {
            Scale = PixelSnap.SaneScale(scale);
            OriginX = (float.IsNaN(originX) || float.IsInfinity(originX)) ? 0f : originX;
            OriginY = (float.IsNaN(originY) || float.IsInfinity(originY)) ? 0f : originY;
        }

        /// <summary>The grid of a renderer with no canvas under it: one physical pixel per rectangle unit.</summary>
        public static PixelGrid Unit { get { return new PixelGrid(1f, 0f, 0f); } }

        public float ToPhysicalX(float localX) { return OriginX + localX * Scale; }
        public float ToPhysicalY(float localY) { return OriginY + localY * Scale; }
        public float ToLocalX(float physicalX) { return (physicalX - OriginX) / Scale; }
        public float ToLocalY(float physicalY) { return (physicalY - OriginY) / Scale; }

        public int SnapX(float localX) { return PixelSnap.Round(ToPhysicalX(localX)); }
        public int SnapY(float localY) { return PixelSnap.Round(ToPhysicalY(localY)); }

        public bool SameAs(PixelGrid o) { return Scale == o.Scale && OriginX == o.OriginX && OriginY == o.OriginY; }
    }

    /// <summary>
    /// Physical-pixel arithmetic. One physical pixel is the unit: a pixelated cell is a whole number of pixels
    /// a side, a drawn length is the nearest whole number of pixels, and a rectangle's edge comes from rounding
    /// on the same grid.
    /// </summary>
    public static class PixelSnap
    {
        /// <summary>The smallest pixelated game cell: at 2 a cell is 2x2 physical pixels.</summary>
        public const int MinCellPixels = 2;

        /// <summary>The seam between two cells is the cell size divided by this, at least one pixel.</summary>
        public const int SeamDivisor = 11;

        /// <summary>Nearest whole number. Halves go up; NaN gives zero.</summary>
        public static int Round(float v)
        {
            if (float.IsNaN(v)) return 0;
            return (int)Mathf.Floor(v + 0.5f);
        }

        public static float SaneScale(float scale)
        {
            return scale > 0f && !float.IsInfinity(scale) ? scale : 1f;
        }

        /// <summary>
        /// A pixelated game cell drawn at a canvas scale: its reference side times the scale, rounded to whole
        /// physical pixels, at least two. Zero for a reference that is not drawn at all.
        /// </summary>
        public static int CellPixels(int cellRef, float scale)
        {
            if (cellRef <= 0) return 0;
            int px = Round(cellRef * SaneScale(scale));
            return px >= MinCellPixels ? px : MinCellPixels;
        }

        /// <summary>A feature's pixels — a border, a stripe period — scaled from its reference cell's pixels to the cell's.</summary>
        public static int FeaturePixels(int featureRef, int cellRef, int cellPx)
        {
            if (featureRef <= 0 || cellRef <= 0 || cellPx <= 0) return 0;
            int px = Round((float)featureRef * cellPx / cellRef);
            return px >= 1 ? px : 1;
        }

        /// <summary>A free length drawn at a canvas scale: nearest whole number of physical pixels, never less than one.</summary>
        public static int LengthPixels(float lengthRef, float scale)
        {
            if (!(lengthRef > 0f)) return 0;
            int px = Round(lengthRef * SaneScale(scale));
            return px >= 1 ? px : 1;
        }

        public static int SeamPixels(int cellPx)
        {
            int px = cellPx / SeamDivisor;
            return px >= 1 ? px : 1;
        }

        /// <summary>
        /// The grid a graphic is drawn on, read from where its root canvas actually stands. Walks to the
        /// root canvas so a nested canvas draws on its root's grid.
        /// </summary>
        public static PixelGrid GridFor(Graphic g)
        {
            if (g == null) return PixelGrid.Unit;
            var canvas = g.canvas;
            if (canvas == null) return PixelGrid.Unit;
            var root = canvas.rootCanvas;
            if (root == null || root.renderMode == RenderMode.WorldSpace) return PixelGrid.Unit;
            var rt = root.transform as RectTransform;
            if (rt == null) return PixelGrid.Unit;
            float f = SaneScale(root.scaleFactor);
            Vector3 origin = rt.InverseTransformPoint(g.rectTransform.position);
            Rect r = rt.rect;
            return new PixelGrid(ScaleFor(g, rt, f), (origin.x - r.xMin) * f, (origin.y - r.yMin) * f);
        }

        /// <summary>
        /// Physical pixels per canvas unit for <paramref name="g"/>: the root's scaleFactor times the graphic's
        /// lossy scale relative to the root's. A degenerate ratio falls back to scaleFactor.
        /// </summary>
        public static float ScaleFor(Graphic g)
        {
            if (g == null) return 1f;
            var canvas = g.canvas;
            if (canvas == null) return 1f;
            var root = canvas.rootCanvas;
            if (root == null || root.renderMode == RenderMode.WorldSpace) return 1f;
            var rt = root.transform as RectTransform;
            if (rt == null) return 1f;
            return ScaleFor(g, rt, SaneScale(root.scaleFactor));
        }

        static float ScaleFor(Graphic g, RectTransform rootRt, float scaleFactor)
        {
            float rootScale = rootRt.lossyScale.x;
            float graphicScale = g.rectTransform.lossyScale.x;
            if (!(rootScale > 0f) || !(graphicScale > 0f)) return scaleFactor;
            return SaneScale(graphicScale / rootScale * scaleFactor);
        }
    }
}
