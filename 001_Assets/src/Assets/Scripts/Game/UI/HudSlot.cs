using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Where a HUD element sits: one anchor point, a pivot, an offset and a size. A scaling slot multiplies its
    /// offset and size by the HUD scale; a fixed one keeps them as they are.
    /// </summary>
    public readonly struct HudSlot
    {
        public readonly Vector2 Anchor;
        public readonly Vector2 Pivot;
        public readonly Vector2 Position;
        public readonly Vector2 Size;
        public readonly bool Scales;

        public HudSlot(Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size, bool scales)
        {
            Anchor = anchor;
            Pivot = pivot;
            Position = position;
            Size = size;
            Scales = scales;
        }

        public Vector2 PositionAt(float scale)
        {
            if (!Scales) return Position;
            return Position * scale;
        }

        public Vector2 SizeAt(float scale)
        {
            if (!Scales) return Size;
            return Size * scale;
        }

        public HudSlot WithWidth(float width)
        {
            return new HudSlot(Anchor, Pivot, Position, new Vector2(width, Size.y), Scales);
        }

        /// The same slot moved down by <paramref name="dy"/> and given a new height.
        public HudSlot Lowered(float dy, float height)
        {
            return new HudSlot(Anchor, Pivot, new Vector2(Position.x, Position.y - dy), new Vector2(Size.x, height), Scales);
        }

        public void ApplyTo(RectTransform rt)
        {
            if (rt == null) return;
            rt.anchorMin = Anchor;
            rt.anchorMax = Anchor;
            rt.pivot = Pivot;
            rt.anchoredPosition = Position;
            rt.sizeDelta = Size;
        }

        public Rect RectIn(Vector2 canvas, float scale)
        {
            return RectIn(canvas, scale, 0f);
        }

        /// The slot's rect on a canvas of the given size. A scaling slot anchors inside the canvas narrowed by
        /// <paramref name="sideInset"/> on each side.
        public Rect RectIn(Vector2 canvas, float scale, float sideInset)
        {
            float left = Scales ? sideInset : 0f;
            float width = Scales ? canvas.x - 2f * sideInset : canvas.x;
            Vector2 size = SizeAt(scale);
            Vector2 pivotAt = new Vector2(left + width * Anchor.x, canvas.y * Anchor.y) + PositionAt(scale);
            return new Rect(pivotAt.x - size.x * Pivot.x, pivotAt.y - size.y * Pivot.y, size.x, size.y);
        }
    }
}
