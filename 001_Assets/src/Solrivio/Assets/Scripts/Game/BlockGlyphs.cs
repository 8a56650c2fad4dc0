/*
 * Keeps the block type as a table from character to seven text rows, '#' for a filled cell and '.'
 * for an empty one, and answers every layout and drawing question from that table. It reports
 * whether text is covered, how many columns a glyph or a whole string spans with one-cell gaps,
 * the column where each glyph starts, and each glyph row as a bit mask. Width and Height scale
 * those column and row counts by a cell side. A character missing from the table is sized like a
 * space but fills no cells, since RowBits gives 0 for it.
 */
using System.Collections.Generic;

namespace Solrivio.Game
{
    /// <summary>
    /// The block type's glyphs: seven rows of cells, most glyphs five cells wide, narrow marks fewer, one
    /// empty cell between glyphs. Capitals, digits and the marks the game writes.
    /// </summary>
    public static class BlockGlyphs
    {
        /// <summary>
        /// Each drawing in Art is written with this many rows, and RowBits turns away any row
        /// outside 0 to Rows - 1.
        /// </summary>
        public const int Rows = 7;
        /// <summary>
        /// Blank columns between neighbouring glyphs, counted only between glyphs and never after
        /// the last one: Columns adds Gap × (length − 1).
        /// </summary>
        public const int Gap = 1;

        /// <summary>
        /// Each value holds one string per row, top row first, and the length of a row is the
        /// glyph's width in cells. Lookups match the exact char, so lowercase letters are not
        /// covered.
        /// </summary>
        static readonly Dictionary<char, string[]> Art = new Dictionary<char, string[]>
        {
            { 'A', new[] { ".###.", "#...#", "#...#", "#####", "#...#", "#...#", "#...#" } },
            { 'B', new[] { "####.", "#...#", "#...#", "####.", "#...#", "#...#", "####." } },
            { 'C', new[] { ".###.", "#...#", "#....", "#....", "#....", "#...#", ".###." } },
            { 'D', new[] { "####.", "#...#", "#...#", "#...#", "#...#", "#...#", "####." } },
            { 'E', new[] { "#####", "#....", "#....", "####.", "#....", "#....", "#####" } },
            { 'F', new[] { "#####", "#....", "#....", "####.", "#....", "#....", "#...." } },
            { 'G', new[] { ".###.", "#...#", "#....", "#.###", "#...#", "#...#", ".####" } },
            { 'H', new[] { "#...#", "#...#", "#...#", "#####", "#...#", "#...#", "#...#" } },
            { 'I', new[] { "###", ".#.", ".#.", ".#.", ".#.", ".#.", "###" } },
            { 'J', new[] { "..###", "...#.", "...#.", "...#.", "#..#.", "#..#.", ".##.." } },
            { 'K', new[] { "#...#", "#..#.", "#.#..", "##...", "#.#..", "#..#.", "#...#" } },
            { 'L', new[] { "#....", "#....", "#....", "#....", "#....", "#....", "#####" } },
            { 'M', new[] { "#...#", "##.##", "#.#.#", "#.#.#", "#...#", "#...#", "#...#" } },
            { 'N', new[] { "#...#", "##..#", "#.#.#", "#..##", "#...#", "#...#", "#...#" } },
            { 'O', new[] { ".###.", "#...#", "#...#", "#...#", "#...#", "#...#", ".###." } },
            { 'P', new[] { "####.", "#...#", "#...#", "####.", "#....", "#....", "#...." } },
            { 'Q', new[] { ".###.", "#...#", "#...#", "#...#", "#.#.#", "#..#.", ".##.#" } },
            { 'R', new[] { "####.", "#...#", "#...#", "####.", "#.#..", "#..#.", "#...#" } },
            { 'S', new[] { ".####", "#....", "#....", ".###.", "....#", "....#", "####." } },
            { 'T', new[] { "#####", "..#..", "..#..", "..#..", "..#..", "..#..", "..#.." } },
            { 'U', new[] { "#...#", "#...#", "#...#", "#...#", "#...#", "#...#", ".###." } },
            { 'V', new[] { "#...#", "#...#", "#...#", "#...#", "#...#", ".#.#.", "..#.." } },
            { 'W', new[] { "#...#", "#...#", "#...#", "#.#.#", "#.#.#", "#.#.#", ".#.#." } },
            { 'X', new[] { "#...#", "#...#", ".#.#.", "..#..", ".#.#.", "#...#", "#...#" } },
            { 'Y', new[] { "#...#", "#...#", ".#.#.", "..#..", "..#..", "..#..", "..#.." } },
            { 'Z', new[] { "#####", "....#", "...#.", "..#..", ".#...", "#....", "#####" } },
            { '0', new[] { ".###.", "#...#", "#..##", "#.#.#", "##..#", "#...#", ".###." } },
            { '1', new[] { "..#..", ".##..", "..#..", "..#..", "..#..", "..#..", ".###." } },
            { '2', new[] { ".###.", "#...#", "....#", "...#.", "..#..", ".#...", "#####" } },
            { '3', new[] { "####.", "....#", "....#", ".###.", "....#", "....#", "####." } },
            { '4', new[] { "...#.", "..##.", ".#.#.", "#..#.", "#####", "...#.", "...#." } },
            { '5', new[] { "#####", "#....", "####.", "....#", "....#", "#...#", ".###." } },
            { '6', new[] { "..##.", ".#...", "#....", "####.", "#...#", "#...#", ".###." } },
            { '7', new[] { "#####", "....#", "...#.", "..#..", ".#...", ".#...", ".#..." } },
            { '8', new[] { ".###.", "#...#", "#...#", ".###.", "#...#", "#...#", ".###." } },
            { '9', new[] { ".###.", "#...#", "#...#", ".####", "....#", "...#.", ".##.." } },
            { ' ', new[] { "...", "...", "...", "...", "...", "...", "..." } },
            { '.', new[] { ".", ".", ".", ".", ".", ".", "#" } },
            { ',', new[] { "..", "..", "..", "..", "..", ".#", "#." } },
            { ':', new[] { ".", ".", "#", ".", "#", ".", "." } },
            { '!', new[] { "#", "#", "#", "#", "#", ".", "#" } },
            { '\'', new[] { "#", "#", ".", ".", ".", ".", "." } },
            { '-', new[] { "....", "....", "....", "####", "....", "....", "...." } },
            { '+', new[] { ".....", "..#..", "..#..", "#####", "..#..", "..#..", "....." } },
            { '/', new[] { "....#", "....#", "...#.", "..#..", ".#...", "#....", "#...." } },
            { '%', new[] { "##..#", "##..#", "...#.", "..#..", ".#...", "#..##", "#..##" } },
            { '?', new[] { ".###.", "#...#", "....#", "...#.", "..#..", ".....", "..#.." } },
            { '#', new[] { ".#.#.", ".#.#.", "#####", ".#.#.", "#####", ".#.#.", ".#.#." } },
            { '(', new[] { ".#", "#.", "#.", "#.", "#.", "#.", ".#" } },
            { ')', new[] { "#.", ".#", ".#", ".#", ".#", ".#", "#." } },
            { '\u00B7', new[] { ".", ".", ".", "#", ".", ".", "." } },
            { '\u00D7', new[] { ".....", ".....", "#...#", ".#.#.", "..#..", ".#.#.", "#...#" } },
        };

        /// <summary>Whether the type has a glyph for the character.</summary>
        public static bool Covers(char c)
        {
            return Art.ContainsKey(c);
        }

        /// <summary>Whether the type has a glyph for every character of the text.</summary>
        public static bool Covers(string text)
        {
            // Null text counts as not covered. An empty string passes, because the loop never
            // runs.
            if (text == null) return false;
            for (int i = 0; i < text.Length; i++)
                if (!Art.ContainsKey(text[i])) return false;
            return true;
        }

        /// <summary>Cells across the character's glyph (an unknown character takes a space's room).</summary>
        public static int CellsWide(char c)
        {
            string[] art;
            // The width is read from the first row alone, so every row of a glyph is written the
            // same length. An unknown character takes the space's three cells.
            return Art.TryGetValue(c, out art) ? art[0].Length : Art[' '][0].Length;
        }

        /// <summary>Cells across the whole text: every glyph and the gaps between them.</summary>
        public static int Columns(string text)
        {
            // Null or empty text gives 0, which also keeps the gap term below from going to -1.
            if (string.IsNullOrEmpty(text)) return 0;
            int n = 0;
            for (int i = 0; i < text.Length; i++) n += CellsWide(text[i]);
            // Example: "A1" gives 5 + 5 glyph cells plus 1 gap = 11, and "I." gives 3 + 1 + 1 = 5.
            return n + Gap * (text.Length - 1);
        }

        /// <summary>The first column of the text's i-th glyph.</summary>
        public static int ColumnOf(string text, int index)
        {
            int n = 0;
            // Each earlier glyph adds its width plus one gap. For "AB", index 1 gives 5 + 1 = 6.
            // An index past the end stops at the text length, giving the column just after the
            // last glyph's trailing gap.
            for (int i = 0; i < index && i < text.Length; i++) n += CellsWide(text[i]) + Gap;
            return n;
        }

        /// <summary>One row of a glyph, bit k set where column k is filled (row 0 is the top).</summary>
        public static int RowBits(char c, int row)
        {
            string[] art;
            // An unknown character, including one that CellsWide sizes as a space, and a row
            // outside the seven give an empty row.
            if (!Art.TryGetValue(c, out art) || row < 0 || row >= Rows) return 0;
            string line = art[row];
            int bits = 0;
            // Column k maps to bit k, so the leftmost cell is the lowest bit. This is the mirror
            // of how the row reads as a binary literal. Example: 'A' row 0 ".###." sets bits 1, 2
            // and 3, giving 14.
            for (int k = 0; k < line.Length; k++)
                if (line[k] == '#') bits |= 1 << k;
            return bits;
        }

        /// <summary>The text's width for a cell side, in the cell's units.</summary>
        public static float Width(string text, int cell)
        {
            // Example: "AB" spans 11 columns, so at a cell side of 4 the width is 44.
            return (float)Columns(text) * cell;
        }

        /// <summary>A glyph's height for a cell side.</summary>
        public static float Height(int cell)
        {
            // Every glyph is the same height, so this depends only on the cell side: a cell of 4
            // gives 28.
            return (float)Rows * cell;
        }
    }
}
