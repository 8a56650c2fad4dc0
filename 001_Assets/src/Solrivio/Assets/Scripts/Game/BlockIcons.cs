/*
 * Keeps the pictograms as square grids of '#' and '.' strings keyed by BlockIcon, and answers size
 * and row-bit queries in the same bit layout that BlockGlyphs uses. Size is read from the row
 * count, and Width scales it by a cell side. An icon with no drawing reports size 0 and empty
 * rows, so it takes no room and fills nothing. ForPing maps a ping time to a bar icon, and Emblem
 * maps a medal to the icon it wears.
 */
using System.Collections.Generic;

namespace Solrivio.Game
{
    /// <summary>
    /// The block pictograms: square grids of cells (seven a side, nine for the medal emblems), drawn by
    /// the same mesh as the block type.
    /// </summary>
    public static class BlockIcons
    {
        /// <summary>
        /// Size reads the side from the number of rows, so each drawing is written square. Most
        /// drawings are 7 by 7, and the emblems from Longshot to CloseCall are 9 by 9. A row's
        /// string length is its column count, so rows and columns must agree.
        /// </summary>
        static readonly Dictionary<BlockIcon, string[]> Art = new Dictionary<BlockIcon, string[]>
        {
            { BlockIcon.Lock, new[] { "..###..", ".#...#.", ".#...#.", "#######", "###.###", "###.###", "#######" } },
            { BlockIcon.Warning, new[] { "...#...", "..###..", "..#.#..", ".##.##.", ".#####.", "###.###", "#######" } },
            { BlockIcon.Info, new[] { "...#...", ".......", "..##...", "...#...", "...#...", "...#...", "..###.." } },
            { BlockIcon.Gear, new[] { "..#.#..", ".#####.", "###.###", "##...##", "###.###", ".#####.", "..#.#.." } },
            { BlockIcon.Person, new[] { "..###..", "..###..", "...#...", ".#####.", "...#...", "..#.#..", ".#...#." } },
            { BlockIcon.Team, new[] { "##...##", "##...##", ".#...#.", "###.###", ".#...#.", "#.#.#.#", "#.#.#.#" } },
            { BlockIcon.Skull, new[] { ".#####.", "#######", "#..#..#", "#######", ".##.##.", "..###..", "..#.#.." } },
            { BlockIcon.Headshot, new[] { "..###..", ".#...#.", "#..#..#", "#.###.#", "#..#..#", ".#...#.", "..###.." } },
            { BlockIcon.Grenade, new[] { "..##...", "...##..", "..###..", ".#####.", ".#####.", ".#####.", "..###.." } },
            { BlockIcon.Flash, new[] { "...##..", "..##...", ".##....", "######.", "...##..", "..##...", ".##...." } },
            { BlockIcon.Knife, new[] { "......#", ".....##", "....##.", "...##..", "..##...", ".#.....", "#......" } },
            { BlockIcon.Target, new[] { "..###..", ".#...#.", "#.....#", "#..#..#", "#.....#", ".#...#.", "..###.." } },
            { BlockIcon.Clock, new[] { "..###..", ".#.#.#.", "#..#..#", "#..##.#", "#.....#", ".#...#.", "..###.." } },
            { BlockIcon.Ping1, new[] { ".......", ".......", ".......", ".......", ".......", "#......", "#......" } },
            { BlockIcon.Ping2, new[] { ".......", ".......", ".......", "...#...", "...#...", "#..#...", "#..#..." } },
            { BlockIcon.Ping3, new[] { "......#", "......#", "......#", "...#..#", "...#..#", "#..#..#", "#..#..#" } },
            { BlockIcon.Crown, new[] { ".......", "#..#..#", "##.#.##", "#######", "#######", "#######", "......." } },
            { BlockIcon.Star, new[] { "...#...", "...#...", "#######", ".#####.", "..###..", ".##.##.", "##...##" } },
            { BlockIcon.Medal, new[] { "#.....#", ".#...#.", "..#.#..", "..###..", ".#####.", ".#####.", "..###.." } },
            { BlockIcon.ArrowUp, new[] { "...#...", "..###..", ".#####.", "#######", "..###..", "..###..", "..###.." } },
            { BlockIcon.ArrowDown, new[] { "..###..", "..###..", "..###..", "#######", ".#####.", "..###..", "...#..." } },
            { BlockIcon.Speaker, new[] { "...#...", "..##.#.", "####..#", "####..#", "####..#", "..##.#.", "...#..." } },
            { BlockIcon.Check, new[] { "......#", ".....##", "....##.", "#..##..", "##.#...", ".###...", "..#...." } },
            { BlockIcon.Cross, new[] { "#.....#", ".#...#.", "..#.#..", "...#...", "..#.#..", ".#...#.", "#.....#" } },
            { BlockIcon.Uav, new[] { "...#...", "...#...", "#######", "...#...", "..###..", "...#...", "..###.." } },
            { BlockIcon.Mortar, new[] { "...##..", "..##...", "..#....", ".###...", ".###...", "#####..", "#######" } },
            { BlockIcon.Airstrike, new[] { "...#...", "..###..", ".#####.", "#######", "...#...", "..###..", ".#.#.#." } },
            { BlockIcon.ChevronLeft, new[] { "...#...", "..#....", ".#.....", "#......", ".#.....", "..#....", "...#..." } },
            { BlockIcon.ChevronRight, new[] { "...#...", "....#..", ".....#.", "......#", ".....#.", "....#..", "...#..." } },
            { BlockIcon.Longshot, new[] { "...###...", "..#...#..", ".#.....#.", "#...#...#", "#..###..#", "#...#...#", ".#.....#.", "..#...#..", "...###..." } },
            { BlockIcon.PointBlank, new[] { "#########", "#.......#", "#.#####.#", "#.#...#.#", "#.#.#.#.#", "#.#...#.#", "#.#####.#", "#.......#", "#########" } },
            { BlockIcon.Revenge, new[] { "....#....", "...###...", "..#####..", ".#######.", "....#....", "....#....", "#...#...#", ".#..#..#.", "..#####.." } },
            { BlockIcon.Buzzkill, new[] { "#.......#", ".#.....#.", "..#...#..", "...#.#...", "....#....", "...#.#...", "..#...#..", ".#.....#.", "#.......#" } },
            { BlockIcon.FirstBlood, new[] { "....#....", "....#....", "...###...", "...###...", "..#####..", ".#######.", ".#######.", "..#####..", "...###..." } },
            { BlockIcon.Afterlife, new[] { "..#####..", ".#.....#.", "..#####..", "...###...", "..#####..", ".##.#.##.", ".#######.", "..#####..", "..#.#.#.." } },
            { BlockIcon.CloseCall, new[] { "..#####..", ".#.....#.", "#...#...#", "#...#...#", "#...##..#", "#.......#", "#.......#", ".#.....#.", "..#####.." } },
        };

        /// <summary>Whether the icon has a drawing.</summary>
        public static bool IsDefined(BlockIcon icon)
        {
            // A BlockIcon value with no entry here has no drawing, and the methods below treat it
            // as empty.
            return Art.ContainsKey(icon);
        }

        /// <summary>Cells a side (0 for an icon with no drawing).</summary>
        public static int Size(BlockIcon icon)
        {
            string[] art;
            // The side is the row count. A missing drawing gives 0, so Width gives 0 for it as
            // well.
            return Art.TryGetValue(icon, out art) ? art.Length : 0;
        }

        /// <summary>The icon's width for a cell side, in the cell's units.</summary>
        public static float Width(BlockIcon icon, int cell)
        {
            // Example: Longshot at a cell side of 3 gives 9 × 3 = 27, and a seven-cell icon gives
            // 21.
            return (float)Size(icon) * cell;
        }

        /// <summary>One row of the icon, bit k set where column k is filled (row 0 is the top).</summary>
        public static int RowBits(BlockIcon icon, int row)
        {
            string[] art;
            // Unlike BlockGlyphs, the row bound is this drawing's own length, so a nine-row emblem
            // answers rows 0 to 8.
            if (!Art.TryGetValue(icon, out art) || row < 0 || row >= art.Length) return 0;
            string line = art[row];
            int bits = 0;
            // Column k maps to bit k, with the leftmost cell as bit 0. Example: Ping1 row 5
            // "#......" gives 1, and Ping3 row 6 "#..#..#" gives 1 + 8 + 64 = 73.
            for (int k = 0; k < line.Length; k++)
                if (line[k] == '#') bits |= 1 << k;
            return bits;
        }

        /// <summary>The bars a measured ping shows: three to 60 ms, two to 120 ms, one beyond.</summary>
        public static BlockIcon ForPing(int pingMs)
        {
            // The bounds are inclusive: 60 ms shows three bars, 61 and 120 show two, and 121 shows
            // one. Zero or a negative value also falls in this first branch and shows three bars.
            if (pingMs <= 60) return BlockIcon.Ping3;
            if (pingMs <= 120) return BlockIcon.Ping2;
            return BlockIcon.Ping1;
        }

        /// <summary>The emblem a medal wears.</summary>
        public static BlockIcon Emblem(BlockMedal medal)
        {
            // Headshot, Melee and Fragged wear seven-cell drawings (Headshot, Knife, Grenade). The
            // other listed medals wear the nine-cell emblems. Any medal not listed falls through
            // to the generic seven-cell Medal icon.
            switch (medal)
            {
                case BlockMedal.Headshot: return BlockIcon.Headshot;
                case BlockMedal.Longshot: return BlockIcon.Longshot;
                case BlockMedal.PointBlank: return BlockIcon.PointBlank;
                case BlockMedal.Melee: return BlockIcon.Knife;
                case BlockMedal.Fragged: return BlockIcon.Grenade;
                case BlockMedal.Revenge: return BlockIcon.Revenge;
                case BlockMedal.Buzzkill: return BlockIcon.Buzzkill;
                case BlockMedal.FirstBlood: return BlockIcon.FirstBlood;
                case BlockMedal.Afterlife: return BlockIcon.Afterlife;
                case BlockMedal.CloseCall: return BlockIcon.CloseCall;
                default: return BlockIcon.Medal;
            }
        }
    }
}
