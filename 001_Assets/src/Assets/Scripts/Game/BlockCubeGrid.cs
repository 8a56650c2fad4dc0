/*
 * Turns a string or an icon into a grid of filled and empty cube cells: 7 rows high for text and
 * square for icons. It also records, for each column, the index of the character that column came
 * from. FromText and FromIcon both call Reset first, which sizes and clears the shared buffers.
 * They then set cells from row bitmasks in which bit k is the k-th column of a glyph. Readers use
 * At and GlyphOfColumn, which answer false and -1 outside the grid, so neighbour tests at the
 * edges need no bounds checks.
 */
using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>The raster as cells. Every painter tests At() and paints a quad.</summary>
    public sealed class BlockCubeGrid
    {
        /// <summary>
        /// Both buffers are reused across builds and only ever grow, so they can be longer than
        /// Columns*Rows; indexing must use Columns as the stride, not the array length.
        /// </summary>
        bool[] _cells = new bool[224];
        int[] _glyphOfColumn = new int[32];

        public int Columns { get; private set; }

        public int Rows { get; private set; }

        public int Glyphs { get; private set; }

        public bool At(int col, int row)
        {
            if (col < 0 || row < 0 || col >= Columns || row >= Rows)
            {
                return false;
            }

            return _cells[row * Columns + col];
        }

        /// <summary>The index of the glyph a column belongs to, or -1 for a gap or a column
        /// outside the grid.</summary>
        public int GlyphOfColumn(int col)
        {
            return col < 0 || col >= Columns ? -1 : _glyphOfColumn[col];
        }

        public void FromText(string s)
        {
            if (s == null)
            {
                s = string.Empty;
            }

            // Glyphs counts every character, spaces included, so glyph indices match string
            // indices; a space is skipped below, so its columns keep the -1 that Reset wrote.
            Reset(BlockGlyphs.Columns(s), 7, s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == ' ')
                {
                    continue;
                }

                int column = BlockGlyphs.ColumnOf(s, i);
                int width = BlockGlyphs.CellsWide(c);
                for (int k = 0; k < width; k++)
                {
                    _glyphOfColumn[column + k] = i;
                    int bit = 1 << k;
                    for (int r = 0; r < 7; r++)
                    {
                        if ((BlockGlyphs.RowBits(c, r) & bit) != 0)
                        {
                            _cells[r * Columns + column + k] = true;
                        }
                    }
                }
            }
        }

        public void FromIcon(BlockIcon icon)
        {
            int side = BlockIcons.Size(icon);
            Reset(side, side, 1);
            for (int c = 0; c < side; c++)
            {
                _glyphOfColumn[c] = 0;
                int bit = 1 << c;
                for (int r = 0; r < side; r++)
                {
                    if ((BlockIcons.RowBits(icon, r) & bit) != 0)
                    {
                        _cells[r * Columns + c] = true;
                    }
                }
            }
        }

        void Reset(int columns, int rows, int glyphs)
        {
            Columns = columns;
            Rows = rows;
            Glyphs = glyphs;
            int need = columns * rows;
            if (_cells.Length < need)
            {
                // Growth goes to the next power of two. For example, 40 columns times 7 rows need
                // 280 cells, so 512 are allocated.
                _cells = new bool[Mathf.NextPowerOfTwo(need)];
            }

            if (_glyphOfColumn.Length < columns)
            {
                _glyphOfColumn = new int[Mathf.NextPowerOfTwo(columns)];
            }

            Array.Clear(_cells, 0, need);
            for (int i = 0; i < columns; i++)
            {
                _glyphOfColumn[i] = -1;
            }
        }
    }
}
