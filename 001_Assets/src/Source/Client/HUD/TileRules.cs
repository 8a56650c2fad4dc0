using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// What the tile row paints: each streak state's face and glyph, the equipment tiles by
    /// their count and cook, the threshold pips, the active streak's countdown, and the Ready
    /// tag's words and motion. Pure rules; HudTiles and HudStreaks draw them.
    /// </summary>
    public static class TileRules
    {
        public const float TileSize = 48f;
        public const int CountdownBlocks = 10;

        /// <summary>A glyph at rest: the text colour.</summary>
        public static readonly BlockSwatch IconText = BlockSwatch.From(BlockStyle.Text);

        /// <summary>The chip behind a count that would otherwise sit on its icon.</summary>
        public static readonly BlockSwatch CountChip = BlockStyle.Slate;

        /// <summary>A spent tile's glyph never rises above the dim floor.</summary>
        public static float IconLevel(float level, bool spent)
        {
            return spent ? Mathf.Min(level, TileTuning.DimIconFloor) : level;
        }

        public static bool Spent(int count) => count <= 0;

        public static BlockIcon IconOf(StreakKind kind)
        {
            switch (kind)
            {
                case StreakKind.Mortar: return BlockIcon.Mortar;
                case StreakKind.Airstrike: return BlockIcon.Airstrike;
                default: return BlockIcon.Uav;
            }
        }

        /// <summary>Locked and held tiles are slate; a ready or running streak wears the accent.</summary>
        public static BlockSwatch StreakFace(StreakTileState state)
        {
            return state == StreakTileState.Ready || state == StreakTileState.Active ? BlockStyle.Accent : BlockStyle.Slate;
        }

        public static BlockSwatch StreakIconSwatch(StreakTileState state)
        {
            switch (state)
            {
                case StreakTileState.Locked: return BlockSwatch.From(BlockStyle.TextDim);
                case StreakTileState.Held: return IconText;
                default: return BlockSwatch.From(BlockStyle.Ink);
            }
        }

        /// <summary>The active streak's time left as a stack of blocks up the tile, one per tenth.</summary>
        public static int FillCountdown(float shown, AmmoPipDraw[] into)
        {
            if (into == null) return 0;
            int blocks = Mathf.Min(CountdownBlocks, into.Length);
            int lit = Mathf.Clamp(Mathf.CeilToInt(Mathf.Clamp01(shown) * blocks - 1e-4f), 0, blocks);
            float pitch = TileSize / blocks;
            for (int i = 0; i < lit; i++)
                into[i] = AmmoPipDraw.At(0f, i * pitch, TileSize, pitch - 1f, BlockStyle.Ink, 0f, 0.35f);
            return lit;
        }

        /// <summary>A lit pip is text, a lit threshold accent; unlit, a threshold keeps a faint accent.</summary>
        public static Color PipColour(bool lit, bool threshold)
        {
            if (threshold)
            {
                Color c = BlockStyle.Accent.Face;
                if (!lit) c.a *= TileTuning.ThresholdPipAlpha;
                return c;
            }
            return lit ? BlockStyle.Text : BlockStyle.EmptyBlock;
        }

        public static string ReadyTagWords(StreakKind kind)
        {
            return StreakTray.NameText(kind) + " READY";
        }

        /// <summary>In, held for ReadyTagSeconds, then out; 0 before and after.</summary>
        public static float ReadyTagAlpha(float age)
        {
            if (!(age >= 0f)) return 0f;
            if (age < TileTuning.ReadyTagSeconds) return UiMotion.AlphaAt(TileTuning.ReadyTagIn, age);
            return UiMotion.AlphaAt(TileTuning.ReadyTagOut, age - TileTuning.ReadyTagSeconds);
        }

        public static float ReadyTagScale(float age)
        {
            return age >= 0f ? UiMotion.ScaleAt(TileTuning.ReadyTagIn, age) : 1f;
        }

        /// <summary>The cook bar's height up the tile for the share of the fuse burnt.</summary>
        public static int CookFillPixels(float cookFrac)
        {
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(cookFrac) * TileSize), 0, (int)TileSize);
        }

        public static bool OnFill(int fill) => fill > 0;

        /// <summary>A tile with grenades left is slate; an empty one goes hollow.</summary>
        public static BlockSwatch EquipmentFace(int count)
        {
            return count > 0 ? BlockStyle.Slate : BlockSwatch.From(BlockStyle.EmptyBlock);
        }

        /// <summary>The cook bar: accent, danger once the fuse is nearly out.</summary>
        public static Color CookFace(float cookLeft)
        {
            return cookLeft <= TileTuning.CookDangerSeconds ? BlockStyle.Danger.Face : BlockStyle.Accent.Face;
        }

        public static BlockSwatch EquipmentIconSwatch(int count, bool on)
        {
            if (on) return BlockSwatch.From(BlockStyle.Ink);
            return count > 0 ? IconText : BlockSwatch.From(BlockStyle.TextDim);
        }

        public static BlockSwatch CountSwatch(int count, bool on, bool backed)
        {
            if (on && !backed) return BlockSwatch.From(BlockStyle.Ink);
            return count > 0 ? IconText : BlockSwatch.From(BlockStyle.DangerText);
        }
    }
}
