using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Where the tile row's parts sit, in the row's space (origin at its bottom-left): the
    /// three streak tiles, then after a wider gap FRAG and FLASH; the keycaps on each tile's
    /// top-left corner, moved right where a wide cap would overlap the one before; the count's
    /// backing chip; the Ready tag under the tile it announces; the streak pips' chip.
    /// </summary>
    public static class TileLayout
    {
        public const float TileSize = 48f;
        public const float TileGap = 6f;
        public const float TilePitch = TileSize + TileGap;
        public const float KeycapInset = 3f;
        public const float KeycapGap = 2f;
        public const float CountInset = 4f;
        public const float CountPad = 2f;
        public const float ReadyTagPadX = 9f;
        public const float ReadyTagHeight = 30f;
        public const float ReadyTagDrop = 6f;

        /// <summary>The equipment pair's left edge: after the streak tiles and the row's cluster gap.</summary>
        public static readonly float EquipmentLeft = 3f * TilePitch - TileGap + HudLanes.TileRowGap;

        public static float TileLeft(int tile)
        {
            return tile < 3 ? tile * TilePitch : EquipmentLeft + (tile - 3) * TilePitch;
        }

        /// <summary>The row and the pips live in the bottom layer's safe frame, touch or not.</summary>
        public static HudLayer LayerFor(bool touch) => HudLayer.Bottom;

        /// <summary>Over the ammo plate on desktop; on touch the right thumb owns that corner, so
        /// the row moves to the top of the frame, under the kill feed's lane.</summary>
        public static HudSlot RowSlot(bool touch)
        {
            HudSlot desk = HudLanes.Slot(HudLanes.Lane.TileRow);
            if (!touch) return desk;
            return new HudSlot(new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, HudLanes.Frame),
                desk.Size, desk.Scales);
        }

        public static HudSlot PipsSlot(bool touch)
        {
            HudSlot desk = HudLanes.Slot(HudLanes.Lane.StreakPips);
            if (!touch) return desk;
            HudSlot row = RowSlot(true);
            return new HudSlot(row.Anchor, row.Pivot,
                new Vector2(row.Position.x, row.Position.y + row.Size.y + HudLanes.StreakPipsGap), desk.Size, desk.Scales);
        }

        /// <summary>The width of the lit pips' run: 6 px pips on a 9 px pitch.</summary>
        public static float PipsWidth(int active)
        {
            int n = Mathf.Max(0, active);
            return n == 0 ? 0f : n * HudLanes.StreakPipSize + (n - 1) * 3f;
        }

        /// <summary>An icon too wide to share the bottom centre with the keycap goes to the corner.</summary>
        public static bool IconInCorner(BlockIcon icon)
        {
            return BlockIcons.Width(icon, BlockStyle.Micro.Cell) > TileSize * 0.5f;
        }

        /// <summary>How much taller than its base the keycap's lift made it.</summary>
        public static float KeycapGrowth(float height, float lift)
        {
            return lift > 1f && height > 0f ? height - height / lift : 0f;
        }

        /// <summary>The keycap's top in tile space: the inset, raised by its growth.</summary>
        public static float KeycapTopLocal(float growth)
        {
            return KeycapInset - Mathf.Max(0f, growth);
        }

        /// <summary>The keycap's left in tile space at rest: the inset, or centred when wider than the tile allows.</summary>
        public static float KeycapRestLocal(float width, float growth)
        {
            float room = TileSize - 2f * KeycapInset;
            return width > room ? (TileSize - width) * 0.5f : KeycapInset;
        }

        /// <summary>
        /// Every keycap's left edge in row space, in one pass: each at its tile's inset, pushed
        /// right past the cap before it, rounded to whole pixels at the scale.
        /// </summary>
        public static void PlaceKeycaps(float[] widths, float[] growths, float scale, float[] lefts)
        {
            if (widths == null || lefts == null) return;
            float s = scale > 0.0001f ? scale : 1f;
            float after = float.NegativeInfinity;
            for (int i = 0; i < lefts.Length && i < widths.Length; i++)
            {
                float growth = growths != null && i < growths.Length ? growths[i] : 0f;
                float x = TileLeft(i) + KeycapRestLocal(widths[i], growth);
                if (x < after) x = after;
                x = Mathf.Round(x * s) / s;
                lefts[i] = x;
                after = x + widths[i] + KeycapGap;
            }
        }

        /// <summary>Whether the count, right-aligned on the tile, would reach over its icon.</summary>
        public static bool CountBacked(BlockIcon icon, string text, float ppu)
        {
            float iconRight = 1f + BlockIcons.Width(icon, BlockStyle.Micro.Cell);
            float countLeft = TileSize - CountInset - CountWidth(text);
            return countLeft < iconRight + CountPad;
        }

        /// <summary>The chip behind a count, in tile space, snapped to the pixel scale.</summary>
        public static Rect CountBacking(string text, float ppu)
        {
            float s = ppu > 0.0001f ? ppu : 1f;
            float w = CountWidth(text) + 2f * CountPad;
            float h = BlockStyle.Micro.GlyphHeight + 2f * CountPad;
            float x = TileSize - CountInset - CountWidth(text) - CountPad;
            float y = CountInset - CountPad;
            return new Rect(Mathf.Round(x * s) / s, Mathf.Round(y * s) / s, Mathf.Round(w * s) / s, Mathf.Round(h * s) / s);
        }

        public static float ReadyTagWidth(float contentWidth)
        {
            return Mathf.Max(TileSize, Mathf.Ceil(Mathf.Max(0f, contentWidth)) + 2f * ReadyTagPadX);
        }

        /// <summary>The Ready tag under the tile it announces, kept inside the row's span.</summary>
        public static Rect ReadyTagRect(int slot, float width)
        {
            float rowRight = TileLeft(4) + TileSize;
            float centre = TileLeft(Mathf.Clamp(slot, 0, 2)) + TileSize * 0.5f;
            float half = width * 0.5f;
            centre = Mathf.Clamp(centre, half, Mathf.Max(half, rowRight - half));
            return new Rect(centre - half, -ReadyTagDrop - ReadyTagHeight, width, ReadyTagHeight);
        }

        static float CountWidth(string text)
        {
            return string.IsNullOrEmpty(text) ? 0f : BlockGlyphs.Width(text, BlockStyle.Micro.Cell);
        }
    }
}
