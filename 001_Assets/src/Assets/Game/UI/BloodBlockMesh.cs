/*
 * Turns a band of grid cells into coloured quads in a caller's reused lists. A cell is in the band
 * when its threshold is shown at hi but not at lo, so raising lo removes cells from the bottom of
 * the band. Each row is scanned left to right, and neighbouring shown cells of the same shade
 * merge into one quad coloured Red or DarkRed. Row 0 lies at the top of the rect. The return value
 * counts cells, not quads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    public static class BloodBlockMesh
    {
        public static int Build(List<Vector3> verts, List<Color32> colours, List<int> tris,
            BloodBlockGrid grid, int lo, int hi, float xMin, float yMin, float width, float height)
        {
            verts.Clear();
            colours.Clear();
            tris.Clear();
            // The !(x > 0f) form also rejects NaN sizes, and hi <= lo makes the band empty.
            if (grid == null || grid.Columns <= 0 || grid.Rows <= 0 || hi <= lo || !(width > 0f) || !(height > 0f))
            {
                return 0;
            }
            float cellW = width / grid.Columns;
            float cellH = height / grid.Rows;
            // UI y grows upward, so row r spans from yTop - r * cellH down to one cell lower.
            float yTop = yMin + height;
            int cells = 0;
            for (int row = 0; row < grid.Rows; row++)
            {
                float top = yTop - row * cellH;
                float bottom = yTop - (row + 1) * cellH;
                int runStart = -1;
                bool runDark = false;
                // The loop goes one past the last column; that extra column is never shown, so a
                // run still open at the row's end is closed. For example, with 4 columns and
                // columns 1 to 3 shown in one shade, col 4 emits a quad from xMin + cellW to xMin
                // + 4 * cellW.
                for (int col = 0; col <= grid.Columns; col++)
                {
                    bool shown = false;
                    if (col < grid.Columns)
                    {
                        float t = grid.ThresholdOf(col, row);
                        shown = BloodBlockRules.ShownAt(t, hi) && !BloodBlockRules.ShownAt(t, lo);
                    }
                    bool dark = shown && grid.IsDark(col, row);
                    // A run ends at the row edge, at a hidden cell, or where the shade changes.
                    if (runStart >= 0 && (!shown || dark != runDark))
                    {
                        // The quad's right edge is col's left edge, which is the right edge of the
                        // run's last cell.
                        Quad(verts, colours, tris, xMin + runStart * cellW, bottom,
                            xMin + col * cellW, top, runDark ? BloodBlockRules.DarkRed : BloodBlockRules.Red);
                        runStart = -1;
                    }
                    if (shown)
                    {
                        cells++;
                        // On a shade change the old run was just closed above, so a new run opens
                        // at this same column.
                        if (runStart < 0) { runStart = col; runDark = dark; }
                    }
                }
            }
            return cells;
        }

        static void Quad(List<Vector3> verts, List<Color32> colours, List<int> tris,
            float x0, float y0, float x1, float y1, Color32 col)
        {
            // The vertices go bottom-left, top-left, top-right, bottom-right, and the two
            // triangles share the top-right to bottom-left diagonal.
            int first = verts.Count;
            verts.Add(new Vector3(x0, y0, 0f));
            verts.Add(new Vector3(x0, y1, 0f));
            verts.Add(new Vector3(x1, y1, 0f));
            verts.Add(new Vector3(x1, y0, 0f));
            colours.Add(col); colours.Add(col); colours.Add(col); colours.Add(col);
            tris.Add(first); tris.Add(first + 1); tris.Add(first + 2);
            tris.Add(first + 2); tris.Add(first + 3); tris.Add(first);
        }
    }
}
