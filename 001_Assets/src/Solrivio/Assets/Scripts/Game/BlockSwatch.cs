using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The four colours of one block: its face, the lit lip along its top edge, and the two shaded sides
    /// (right and bottom) that give it depth.
    /// </summary>
    public struct BlockSwatch
    {
        public Color Face;
        public Color Lip;
        public Color SideRight;
        public Color SideBottom;

        public BlockSwatch(Color face, Color lip, Color sideRight, Color sideBottom)
        {
            Face = face;
            Lip = lip;
            SideRight = sideRight;
            SideBottom = sideBottom;
        }

        /// <summary>A block of one face: the lip lifted from it, the sides shaded from it.</summary>
        public static BlockSwatch From(Color face)
        {
            return From(face, Lifted(face));
        }

        /// <summary>A block with its own lip; the sides are shaded from the face.</summary>
        public static BlockSwatch From(Color face, Color lip)
        {
            return new BlockSwatch(face, lip,
                Shade(face, BlockStyle.SideRightFactor),
                Shade(face, BlockStyle.SideBottomFactor));
        }

        /// <summary>The colour darkened by factor; alpha kept.</summary>
        public static Color Shade(Color c, float factor)
        {
            return new Color(c.r * factor, c.g * factor, c.b * factor, c.a);
        }

        /// <summary>The colour lifted toward white by <see cref="BlockStyle.LipLift"/>; alpha kept.</summary>
        public static Color Lifted(Color c)
        {
            float t = BlockStyle.LipLift;
            return new Color(c.r + (1f - c.r) * t, c.g + (1f - c.g) * t, c.b + (1f - c.b) * t, c.a);
        }

        /// <summary>The same block with every colour at this alpha.</summary>
        public BlockSwatch WithAlpha(float a)
        {
            return new BlockSwatch(Alpha(Face, a), Alpha(Lip, a), Alpha(SideRight, a), Alpha(SideBottom, a));
        }

        static Color Alpha(Color c, float a)
        {
            c.a = a;
            return c;
        }
    }

    /// <summary>
    /// One size of block type: the side of a glyph cell, the depth of its sides and the height of its lip,
    /// in reference canvas units.
    /// </summary>
    public struct BlockCell
    {
        public readonly string Name;
        public readonly int Cell;
        public readonly int Depth;
        public readonly int Lip;

        public BlockCell(string name, int cell, int depth, int lip)
        {
            Name = name;
            Cell = cell;
            Depth = depth;
            Lip = lip;
        }

        /// <summary>The height of a seven-row glyph in this cell.</summary>
        public float GlyphHeight
        {
            get { return BlockGlyphs.Rows * Cell; }
        }

        /// <summary>Cells large enough to show the seam between them.</summary>
        public bool Seams
        {
            get { return Cell >= BlockStyle.SeamMinCell; }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
