/*
 * Builds the quads that draw a BlockCubeGrid as extruded cubes in device pixels, and skips all
 * work when called again with identical inputs. Build and BuildIcon both go through one private
 * Build. It normalises reveal, checks every input against the stored copy in Same, and only on a
 * difference refills the grid and calls Lay. Lay places the glyph box from the rect and anchor,
 * then appends bottom sides, right sides, faces, seams and lip runs. Reveal gates and shifts each
 * run for the per-glyph stamp animation. WidthOf and HeightOf compute the same box size in layout
 * units without building.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Quads in the shape of BlockCubeGrid. Memoized on its inputs, so a caption that does not
    /// change does no per-frame work.
    /// </summary>
    public sealed class BlockTextMesh
    {
        readonly List<BlockQuad> _quads = new List<BlockQuad>(64);
        readonly BlockCubeGrid _grid = new BlockCubeGrid();

        /// <summary>
        /// Until the first build the stored inputs are only defaults, so this flag keeps them from
        /// ever counting as a match.
        /// </summary>
        bool _built;
        string _text;
        bool _hasIcon;
        BlockIcon _icon;
        BlockCell _cell;
        BlockSwatch _swatch;
        bool _onWorld;
        TextAnchor _anchor;
        Rect _rect;
        PixelGrid _pixels;

        float _reveal;

        public List<BlockQuad> Quads { get { return _quads; } }

        public int Rebuilds { get; private set; }

        /// <summary>The integer cube side the last build laid the glyphs at.</summary>
        public int CellPixels { get; private set; }

        public PixelGrid Pixels { get { return _pixels; } }

        /// <summary>The glyph box's own origin in device pixels - column zero of the grid.</summary>
        public int BoxLeft { get; private set; }

        public int BoxTop { get; private set; }

        public int BoxWidth { get; private set; }

        public int BoxHeight { get; private set; }

        public bool Build(string text, BlockCell cell, BlockSwatch swatch, bool onWorld,
            TextAnchor anchor, Rect rect, PixelGrid pixels, float reveal)
        {
            // Null text becomes empty here, so the memo compares empty strings rather than null;
            // the icon argument is not compared on this path because Same skips it when hasIcon is
            // false.
            return Build(text ?? string.Empty, false, BlockIcon.Lock, cell, swatch, onWorld, anchor, rect, pixels, reveal);
        }

        public bool BuildIcon(BlockIcon icon, BlockCell cell, BlockSwatch swatch, bool onWorld,
            TextAnchor anchor, Rect rect, PixelGrid pixels, float reveal)
        {
            return Build(null, true, icon, cell, swatch, onWorld, anchor, rect, pixels, reveal);
        }

        bool Build(string text, bool hasIcon, BlockIcon icon, BlockCell cell, BlockSwatch swatch, bool onWorld,
            TextAnchor anchor, Rect rect, PixelGrid pixels, float reveal)
        {
            // Clamp01 passes NaN through unchanged, and NaN fails every == test in Same, which
            // would force a rebuild on each call; so NaN is taken as fully revealed before
            // clamping.
            if (float.IsNaN(reveal))
            {
                reveal = 1f;
            }

            reveal = Mathf.Clamp01(reveal);

            // Returning false tells the caller that Quads still holds the previous build
            // unchanged.
            if (_built && Same(text, hasIcon, icon, cell, swatch, onWorld, anchor, rect, pixels, reveal))
            {
                return false;
            }

            _built = true;
            _text = text;
            _hasIcon = hasIcon;
            _icon = icon;
            _cell = cell;
            _swatch = swatch;
            _onWorld = onWorld;
            _anchor = anchor;
            _rect = rect;
            _pixels = pixels;
            _reveal = reveal;
            Rebuilds++;
            if (hasIcon)
            {
                _grid.FromIcon(icon);
            }
            else
            {
                _grid.FromText(text);
            }

            Lay();
            return true;
        }

        bool Same(string text, bool hasIcon, BlockIcon icon, BlockCell cell, BlockSwatch swatch, bool onWorld,
            TextAnchor anchor, Rect rect, PixelGrid pixels, float reveal)
        {
            if (hasIcon != _hasIcon)
            {
                return false;
            }

            if (hasIcon)
            {
                if (icon != _icon)
                {
                    return false;
                }
            }
            else if (!string.Equals(text, _text))
            {
                return false;
            }

            // Cell and swatch are compared field by field, and pixels through its own SameAs. Any
            // difference, including a moved rect or a new reveal step, causes a full rebuild.
            return cell.Cell == _cell.Cell
                && cell.Depth == _cell.Depth
                && cell.Lip == _cell.Lip
                && swatch.Face == _swatch.Face
                && swatch.Lip == _swatch.Lip
                && swatch.SideRight == _swatch.SideRight
                && swatch.SideBottom == _swatch.SideBottom
                && onWorld == _onWorld
                && anchor == _anchor
                && rect == _rect
                && pixels.SameAs(_pixels)
                && reveal == _reveal;
        }

        /// <summary>
        /// Width in layout units is columns times the integer cube side, divided by the pixel
        /// scale. For example, 10 columns at a 12 px side and scale 2 give 120 / 2 = 60.
        /// </summary>
        public static float WidthOf(string text, BlockCell cell, PixelGrid pixels)
        {
            int side = PixelSnap.CellPixels(cell.Cell, pixels.Scale);
            return BlockGlyphs.Columns(text) * side / pixels.Scale;
        }

        public static float WidthOf(BlockIcon icon, BlockCell cell, PixelGrid pixels)
        {
            int side = PixelSnap.CellPixels(cell.Cell, pixels.Scale);
            return BlockIcons.Size(icon) * side / pixels.Scale;
        }

        public static float HeightOf(BlockCell cell, PixelGrid pixels)
        {
            int side = PixelSnap.CellPixels(cell.Cell, pixels.Scale);
            return 7 * side / pixels.Scale;
        }

        void Lay()
        {
            _quads.Clear();
            BlockCubeGrid g = _grid;
            // c is the cube side in whole device pixels; every coordinate below is left or top
            // plus a multiple of c, so all cube edges fall on pixel boundaries.
            int c = PixelSnap.CellPixels(_cell.Cell, _pixels.Scale);
            CellPixels = c;
            int boxW = g.Columns * c;
            int boxH = g.Rows * c;
            BoxWidth = boxW;
            BoxHeight = boxH;
            int left;
            int top;
            switch (_anchor)
            {
                case TextAnchor.UpperRight:
                case TextAnchor.MiddleRight:
                case TextAnchor.LowerRight:
                    // Right anchors put the box's right edge on the snapped rect edge. For
                    // example, xMax snapped to 200 with 3 columns of 6 px gives left = 200 - 18 =
                    // 182.
                    left = _pixels.SnapX(_rect.xMax) - boxW;
                    break;
                case TextAnchor.UpperCenter:
                case TextAnchor.MiddleCenter:
                case TextAnchor.LowerCenter:
                    // The centre is converted to device pixels, half the box is subtracted, and
                    // the result is rounded once, so an odd-width box still starts on a whole
                    // pixel. For example, centre 50 and width 18 give left 41.
                    left = PixelSnap.Round(_pixels.ToPhysicalX(_rect.center.x) - boxW * 0.5f);
                    break;
                default:
                    left = _pixels.SnapX(_rect.xMin);
                    break;
            }

            switch (_anchor)
            {
                case TextAnchor.UpperLeft:
                case TextAnchor.UpperCenter:
                case TextAnchor.UpperRight:
                    // y grows upward here: top is the box's upper edge and each row steps down
                    // from it by c.
                    top = _pixels.SnapY(_rect.yMax);
                    break;
                case TextAnchor.LowerLeft:
                case TextAnchor.LowerCenter:
                case TextAnchor.LowerRight:
                    // Lower anchors rest the box's bottom on yMin, so its top is boxH above that
                    // edge; middle anchors put half the box above the centre.
                    top = _pixels.SnapY(_rect.yMin) + boxH;
                    break;
                default:
                    top = PixelSnap.Round(_pixels.ToPhysicalY(_rect.center.y) + boxH * 0.5f);
                    break;
            }

            // The box origin and size are set before the early return, so they stay valid for an
            // empty or hidden build.
            BoxLeft = left;
            BoxTop = top;

            // Nothing is drawn when the text is fully hidden, when the grid has no columns, or
            // when the cube side is zero; Quads is then left empty.
            if (_reveal <= 0f || g.Columns == 0 || c <= 0)
            {
                return;
            }

            int d = PixelSnap.FeaturePixels(_cell.Depth, _cell.Cell, c);
            // Depth and lip are sized in proportion to the cube side. The lip exists only when the
            // swatch has one, and it is capped at one cube so the strip stays inside the top
            // cube's face.
            int lip = BlockPlateMesh.HasLip(_swatch) ? PixelSnap.FeaturePixels(_cell.Lip, _cell.Cell, c) : 0;
            if (lip > c)
            {
                lip = c;
            }

            // A seam as wide as a cube would cover the whole face, so any seam of c or more is
            // dropped.
            int seam = _cell.Seams ? PixelSnap.SeamPixels(c) : 0;
            if (seam >= c)
            {
                seam = 0;
            }

            Color32 face = (Color32)_swatch.Face;
            Color32 lipColor = (Color32)_swatch.Lip;
            Color32 seamColor = (Color32)BlockSwatch.Shade(_swatch.Face, BlockStyle.SeamFactor);
            Color32 bottom = _onWorld ? (Color32)BlockStyle.InkDrop : (Color32)_swatch.SideBottom;
            Color32 right = _onWorld ? (Color32)BlockStyle.InkDrop : (Color32)_swatch.SideRight;

            bool all = _reveal >= 1f;
            // age is the point in the stamp animation that the reveal fraction reaches: for
            // example, reveal 0.5 of a 1.2 s assembly is 0.6 s. When everything is revealed, age
            // is unused because Reveal returns early.
            float age = all ? 0f : _reveal * UiMotion.StampAssemblySeconds(g.Glyphs);

            if (d > 0)
            {
                for (int row = 0; row < g.Rows; row++)
                {
                    for (int c0 = 0; c0 < g.Columns;)
                    {
                        // A bottom side is needed only under a filled cell whose cell below is
                        // empty; At is false past the last row, so the bottom row always
                        // qualifies.
                        if (!g.At(c0, row) || g.At(c0, row + 1))
                        {
                            c0++;
                            continue;
                        }

                        int start = c0;
                        // Cells are merged sideways into one quad, but a run stops at a glyph
                        // boundary so each glyph's side can reveal and drop on its own.
                        while (c0 < g.Columns && g.At(c0, row) && !g.At(c0, row + 1)
                               && g.GlyphOfColumn(c0) == g.GlyphOfColumn(start))
                        {
                            c0++;
                        }

                        float shaded;
                        int drop;
                        if (!Reveal(g, start, all, age, out shaded, out drop))
                        {
                            continue;
                        }

                        int x0 = left + start * c;
                        int x1 = left + c0 * c;
                        int y1 = top - (row + 1) * c + drop;
                        // The quad lies along the run's bottom edge, and its far edge is shifted d
                        // right and d down, forming the underside of the extrusion.
                        _quads.Add(BlockQuad.Corners(
                            x0 + d, y1 - d,
                            x0, y1,
                            x1, y1,
                            x1 + d, y1 - d,
                            BlockQuads.Fade(bottom, shaded), BlockPart.SideBottom));
                    }
                }

                for (int c0 = 0; c0 < g.Columns; c0++)
                {
                    for (int row = 0; row < g.Rows;)
                    {
                        // Right sides repeat the bottom pass turned sideways: a run of filled
                        // cells in one column whose right neighbour is empty. A column belongs to
                        // one glyph, so no glyph check is needed.
                        if (!g.At(c0, row) || g.At(c0 + 1, row))
                        {
                            row++;
                            continue;
                        }

                        int start = row;
                        while (row < g.Rows && g.At(c0, row) && !g.At(c0 + 1, row))
                        {
                            row++;
                        }

                        float shaded;
                        int drop;
                        if (!Reveal(g, c0, all, age, out shaded, out drop))
                        {
                            continue;
                        }

                        // x0 is the column's right edge, and y0 and y1 are the run's top and
                        // bottom; the far edge gets the same d-right, d-down offset as the bottom
                        // sides.
                        int x0 = left + (c0 + 1) * c;
                        int y0 = top - start * c + drop;
                        int y1 = top - row * c + drop;
                        _quads.Add(BlockQuad.Corners(
                            x0, y1,
                            x0, y0,
                            x0 + d, y0 - d,
                            x0 + d, y1 - d,
                            BlockQuads.Fade(right, shaded), BlockPart.SideRight));
                    }
                }
            }

            // Faces cover every filled cell, merged per row but split at glyph boundaries for the
            // per-glyph reveal; they are appended after all sides.
            for (int row = 0; row < g.Rows; row++)
            {
                for (int c0 = 0; c0 < g.Columns;)
                {
                    if (!g.At(c0, row))
                    {
                        c0++;
                        continue;
                    }

                    int start = c0;
                    while (c0 < g.Columns && g.At(c0, row) && g.GlyphOfColumn(c0) == g.GlyphOfColumn(start))
                    {
                        c0++;
                    }

                    float shaded;
                    int drop;
                    if (!Reveal(g, start, all, age, out shaded, out drop))
                    {
                        continue;
                    }

                    int y1 = top - row * c + drop;
                    _quads.Add(BlockQuad.Rect(left + start * c, y1 - c, left + c0 * c, y1,
                        BlockQuads.Fade(face, shaded), BlockPart.Face));
                }
            }

            // Seams are thin strips in the face colour darkened by SeamFactor, drawn where two
            // filled cells touch, and appended after the faces.
            if (seam > 0)
            {
                // Vertical seams sit on the left edge of column c0, between it and c0 - 1, so they
                // start at column 1. They are not split by glyph, so two touching glyphs also get
                // a seam, timed with the right-hand glyph.
                for (int c0 = 1; c0 < g.Columns; c0++)
                {
                    for (int row = 0; row < g.Rows;)
                    {
                        if (!g.At(c0, row) || !g.At(c0 - 1, row))
                        {
                            row++;
                            continue;
                        }

                        int start = row;
                        while (row < g.Rows && g.At(c0, row) && g.At(c0 - 1, row))
                        {
                            row++;
                        }

                        float shaded;
                        int drop;
                        if (!Reveal(g, c0, all, age, out shaded, out drop))
                        {
                            continue;
                        }

                        int x = left + c0 * c;
                        _quads.Add(BlockQuad.Rect(x, top - row * c + drop, x + seam, top - start * c + drop,
                            BlockQuads.Fade(seamColor, shaded), BlockPart.Seam));
                    }
                }

                // Horizontal seams lie on the top edge of row, between it and row - 1, and reach
                // seam pixels down into the lower cube.
                for (int row = 1; row < g.Rows; row++)
                {
                    for (int c0 = 0; c0 < g.Columns;)
                    {
                        if (!g.At(c0, row) || !g.At(c0, row - 1))
                        {
                            c0++;
                            continue;
                        }

                        int start = c0;
                        while (c0 < g.Columns && g.At(c0, row) && g.At(c0, row - 1)
                               && g.GlyphOfColumn(c0) == g.GlyphOfColumn(start))
                        {
                            c0++;
                        }

                        float shaded;
                        int drop;
                        if (!Reveal(g, start, all, age, out shaded, out drop))
                        {
                            continue;
                        }

                        int y = top - row * c + drop;
                        _quads.Add(BlockQuad.Rect(left + start * c, y - seam, left + c0 * c, y,
                            BlockQuads.Fade(seamColor, shaded), BlockPart.Seam));
                    }
                }
            }

            // The lip rides at the face plane only, along the top edge of each run.
            if (lip > 0)
            {
                for (int row = 0; row < g.Rows; row++)
                {
                    for (int c0 = 0; c0 < g.Columns;)
                    {
                        // A top edge qualifies when the cell above is empty; At(c0, -1) is false,
                        // so row 0 always gets a lip.
                        if (!g.At(c0, row) || g.At(c0, row - 1))
                        {
                            c0++;
                            continue;
                        }

                        int start = c0;
                        while (c0 < g.Columns && g.At(c0, row) && !g.At(c0, row - 1)
                               && g.GlyphOfColumn(c0) == g.GlyphOfColumn(start))
                        {
                            c0++;
                        }

                        float shaded;
                        int drop;
                        if (!Reveal(g, start, all, age, out shaded, out drop))
                        {
                            continue;
                        }

                        int y = top - row * c + drop;
                        _quads.Add(BlockQuad.Rect(left + start * c, y - lip, left + c0 * c, y,
                            BlockQuads.Fade(lipColor, shaded), BlockPart.Lip));
                    }
                }
            }
        }

        /// <summary>Whether a glyph's columns are drawn this frame, and how far out of its slot
        /// (plus how faded) they sit while the stamp is still in the air. A glyph carries one age,
        /// so its columns reveal and drop together.</summary>
        bool Reveal(BlockCubeGrid g, int col, bool all, float age, out float k, out int drop)
        {
            k = 1f;
            drop = 0;
            if (all)
            {
                return true;
            }

            int glyph = g.GlyphOfColumn(col);
            if (glyph < 0)
            {
                // Gap columns carry -1; they are timed as glyph 0 instead of passing a negative
                // index on.
                glyph = 0;
            }

            k = UiMotion.StampColumnReveal(glyph, g.Glyphs, age);
            // The test is written as !(k > 0) so a NaN reveal also hides the run.
            if (!(k > 0f))
            {
                return false;
            }

            // The drop is multiplied by the pixel scale and rounded, so a glyph that is still
            // dropping sits on whole device pixels.
            drop = PixelSnap.Round(UiMotion.StampColumnDrop(glyph, g.Glyphs, age) * _pixels.Scale);
            return true;
        }
    }
}
