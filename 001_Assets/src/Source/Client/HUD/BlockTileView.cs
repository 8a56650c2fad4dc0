/*
 * Builds one HUD tile's node tree and then updates it frame by frame. Build creates and anchors
 * every node and returns the filled holder. PlaceKeycap seats the keycap holder by its top-left
 * corner, and HudTiles.PlaceKeycaps calls it again after a row-wide layout. LayCount and SetCount
 * cache their last inputs so text and chip geometry are recomputed only on change. DrawKeycap
 * hides the keycap, or fades and scales it, each frame.
 */
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// One 48 px tile: plate, bar strip, icon, an optional count with its backing chip, and the
    /// keycap that names its action. A plain holder; the HUD owns the nodes.
    /// </summary>
    public sealed class BlockTileView
    {
        public RectTransform Root;
        public BlockPlate Plate;
        public AmmoStripGraphic Bars;
        public BlockText Icon;
        public CanvasGroup IconGroup;
        public RectTransform CountRoot;
        public BlockPlate CountBacking;
        public BlockText Count;
        public RectTransform KeycapHolder;
        public CanvasGroup KeycapGroup;
        public BlockKeycap Keycap;

        private BlockIcon _icon;
        /// <summary>
        /// The int.MinValue sentinel makes the first SetCount write its text for any count except
        /// int.MinValue itself.
        /// </summary>
        private int _countShown = int.MinValue;
        /// <summary>
        /// Together with _backScale, these sentinels make the first LayCount compute the chip,
        /// because a real call rarely passes exactly these values.
        /// </summary>
        private int _backCount = int.MinValue;
        private float _backScale = -1f;

        public BlockIcon IconShown => _icon;

        /// <summary>
        /// Result of the last LayCount that computed; false before then.
        /// </summary>
        public bool CountBacked { get; private set; }

        /// <summary>
        /// The top-left corner last passed to PlaceKeycap, in tile space with y measured downward
        /// from the top edge.
        /// </summary>
        public float KeycapLeft { get; private set; }

        public float KeycapTop { get; private set; }

        public static BlockTileView Build(HudRoot hud, RectTransform parent, string name, float left, BlockIcon icon,
            string action, bool withCount, bool touch)
        {
            // A null count layer nests the count inside the tile's own root.
            return Build(hud, parent, name, left, icon, action, withCount, touch, null);
        }

        public static BlockTileView Build(HudRoot hud, RectTransform parent, string name, float left, BlockIcon icon,
            string action, bool withCount, bool touch, RectTransform countLayer)
        {
            var view = new BlockTileView();
            const float size = TileLayout.TileSize;

            view.Root = hud.CreateGroup(parent, name);
            // Anchored to the parent's bottom-left with a centered pivot, so a tile of size s sits
            // centered at (left + s/2, s/2). For example, left 0 and a 48-wide tile give (24, 24).
            HudRoot.Anchor(view.Root, Vector2.zero, new Vector2(0.5f, 0.5f),
                new Vector2(left + size * 0.5f, size * 0.5f), new Vector2(size, size));

            RectTransform plateRect = hud.CreateGroup(view.Root, "Plate");
            HudRoot.Stretch(plateRect);
            view.Plate = plateRect.gameObject.AddComponent<BlockPlate>();
            view.Plate.Set(BlockStyle.Slate, 3f, 3f);

            RectTransform barsRect = hud.CreateGroup(view.Root, "Bars");
            HudRoot.Stretch(barsRect);
            view.Bars = barsRect.gameObject.AddComponent<AmmoStripGraphic>();

            // With a count the icon sits bottom-left; without, bottom-center or in the corner.
            RectTransform iconRect = hud.CreateGroup(view.Root, "Icon");
            HudRoot.Stretch(iconRect);
            // With a count, the icon is inset 1 px at left and bottom; without one, it is lifted 5
            // px off the bottom edge.
            iconRect.offsetMin = withCount ? new Vector2(1f, 1f) : new Vector2(0f, 5f);
            bool corner = !withCount && TileLayout.IconInCorner(icon);
            iconRect.offsetMax = corner ? new Vector2(-0f, 0f) : Vector2.zero;
            view._icon = icon;
            view.Icon = iconRect.gameObject.AddComponent<BlockText>();
            view.Icon.Cell = BlockStyle.Micro;
            view.Icon.Alignment = withCount ? TextAnchor.LowerLeft : corner ? TextAnchor.LowerRight : TextAnchor.LowerCenter;
            view.Icon.SetIcon(icon);
            view.Icon.Swatch = TileRules.IconText;
            // A separate CanvasGroup lets HudTiles fade the icon on its own, through its IconGroup
            // alpha.
            view.IconGroup = iconRect.gameObject.AddComponent<CanvasGroup>();
            view.IconGroup.interactable = false;
            view.IconGroup.blocksRaycasts = false;

            float capSize = BlockKeycapLook.HudHeight;
            view.KeycapHolder = hud.CreateGroup(view.Root, "Keycap Holder");
            // A provisional square seat 3 px in from the top-left corner; PlaceKeycap overwrites
            // both its size and its position just below.
            HudRoot.Anchor(view.KeycapHolder, new Vector2(0f, 1f), new Vector2(0.5f, 0.5f),
                new Vector2(3f + capSize * 0.5f, -(3f + capSize * 0.5f)), new Vector2(capSize, capSize));
            view.KeycapGroup = view.KeycapHolder.gameObject.AddComponent<CanvasGroup>();
            view.KeycapGroup.interactable = false;
            view.KeycapGroup.blocksRaycasts = false;
            view.Keycap = BlockKeycap.ForAction(view.KeycapHolder, name, action, BlockKeycapSize.Hud);
            RectTransform capRect = view.Keycap.Rect;
            // The cap is centered in its holder, so moving or scaling the holder carries the cap
            // with it.
            capRect.anchorMin = new Vector2(0.5f, 0.5f);
            capRect.anchorMax = new Vector2(0.5f, 0.5f);
            capRect.pivot = new Vector2(0.5f, 0.5f);
            capRect.anchoredPosition = Vector2.zero;
            float growth = KeycapGrowthOf(view.Keycap);
            view.PlaceKeycap(TileLayout.KeycapRestLocal(view.Keycap.Width, growth), TileLayout.KeycapTopLocal(growth));
            if (touch)
            {
                // On touch the holder starts off, and DrawKeycap keeps it off.
                view.KeycapHolder.gameObject.SetActive(false);
            }

            if (withCount)
            {
                // On a separate count layer when given, so counts draw above every tile.
                if (countLayer != null)
                {
                    // The count root repeats the tile root's anchoring on the other layer, so it
                    // covers the same square while drawing above the tiles.
                    view.CountRoot = hud.CreateGroup(countLayer, name + " Count");
                    HudRoot.Anchor(view.CountRoot, Vector2.zero, new Vector2(0.5f, 0.5f),
                        new Vector2(left + size * 0.5f, size * 0.5f), new Vector2(size, size));
                }
                else
                {
                    view.CountRoot = hud.CreateGroup(view.Root, "Count Box");
                    HudRoot.Stretch(view.CountRoot);
                }

                RectTransform backingRect = hud.CreateGroup(view.CountRoot, "Count Backing");
                // Zero-sized and inactive until LayCount decides a chip is needed and fits it.
                HudRoot.Anchor(backingRect, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
                view.CountBacking = backingRect.gameObject.AddComponent<BlockPlate>();
                view.CountBacking.Set(TileRules.CountChip, 0f, 0f);
                backingRect.gameObject.SetActive(false);

                RectTransform countRect = hud.CreateGroup(view.CountRoot, "Count");
                // Anchored bottom-right and inset by CountInset, with right alignment, so longer
                // numbers grow leftward.
                HudRoot.Anchor(countRect, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-TileLayout.CountInset, TileLayout.CountInset),
                    new Vector2(33f, BlockStyle.Micro.GlyphHeight));
                view.Count = countRect.gameObject.AddComponent<BlockText>();
                view.Count.Cell = BlockStyle.Micro;
                view.Count.Alignment = TextAnchor.LowerRight;
                view.Count.Swatch = TileRules.IconText;
            }

            return view;
        }

        public static float KeycapGrowthOf(BlockKeycap cap)
        {
            // A missing cap contributes no growth.
            return cap != null ? TileLayout.KeycapGrowth(cap.Height, cap.Layout.Lift) : 0f;
        }

        public void PlaceKeycap(float left) => PlaceKeycap(left, TileLayout.KeycapInset);

        /// <summary>Seats the keycap by its top-left corner in tile space.</summary>
        public void PlaceKeycap(float left, float top)
        {
            // Does nothing on a tile without a keycap holder or keycap.
            if (KeycapHolder == null || Keycap == null)
            {
                return;
            }

            KeycapLeft = left;
            KeycapTop = top;
            float w = Keycap.Width;
            float h = Keycap.Height;
            KeycapHolder.sizeDelta = new Vector2(w, h);
            // The holder's pivot is centered and its y runs downward from the top, so the center
            // is (left + w/2, -(top + h/2)). For example, left 3, top 3 and a 20×20 cap give (13,
            // -13).
            KeycapHolder.anchoredPosition = new Vector2(left + w * 0.5f, -(top + h * 0.5f));
        }

        /// <summary>Shows and fits the count's backing chip when the count needs one; only on change.</summary>
        public bool LayCount(int count, float ppu)
        {
            // A tile built without a count never shows a chip.
            if (CountBacking == null)
            {
                return false;
            }

            // HudTiles calls this every frame. An unchanged count and pixel scale return the
            // previous decision without touching any node.
            if (count == _backCount && ppu == _backScale)
            {
                return CountBacked;
            }

            _backCount = count;
            _backScale = ppu;
            // Negative counts are measured as 0, the same clamp SetCount uses for display.
            string text = HudAmmoBlock.NumberText(count < 0 ? 0 : count);
            CountBacked = TileLayout.CountBacked(_icon, text, ppu);
            if (CountBacked)
            {
                Rect chip = TileLayout.CountBacking(text, ppu);
                // The chip rect comes from TileLayout in the count root's bottom-left space, and
                // it is refitted only when the chip is shown.
                HudRoot.Anchor(CountBacking.rectTransform, Vector2.zero, Vector2.zero, chip.min, chip.size);
            }

            HudWrite.Active(CountBacking.gameObject, CountBacked);
            return CountBacked;
        }

        public void SetCount(int count, BlockSwatch swatch)
        {
            if (Count == null)
            {
                return;
            }

            // The text is rebuilt only when the count changes. The swatch is written on every call
            // because it can change while the count stays the same.
            if (count != _countShown)
            {
                _countShown = count;
                Count.SetText(HudAmmoBlock.NumberText(count < 0 ? 0 : count));
            }

            Count.Swatch = swatch;
        }

        public void DrawKeycap(float alpha, float scale, bool touch)
        {
            // Any alpha below half of one 8-bit step (0.5/255) counts as invisible, so the holder
            // is deactivated instead of being drawn at near-zero alpha.
            bool live = !touch && alpha > 0.5f / 255f;
            HudWrite.Active(KeycapHolder.gameObject, live);
            if (!live)
            {
                return;
            }

            HudWrite.Alpha(KeycapGroup, alpha);
            HudWrite.Scale(KeycapHolder, scale);
        }
    }
}
