/*
 * Works out how far HUD content is kept in from each canvas edge. It adds the device safe area,
 * converted from screen pixels to canvas units, to the side margins of a chosen HudBoundsMode.
 * Each axis is then capped so its two insets total at most half the canvas.
 */
using UnityEngine;

namespace Solrivio.Game
{
    public struct HudInsets
    {
        public float Left, Right, Top, Bottom;

        public HudInsets(float left, float right, float top, float bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }

        public bool IsZero => Left == 0f && Right == 0f && Top == 0f && Bottom == 0f;

        public static HudInsets operator +(HudInsets a, HudInsets b)
            => new HudInsets(a.Left + b.Left, a.Right + b.Right, a.Top + b.Top, a.Bottom + b.Bottom);

        public override string ToString()
            => $"L {Left:0.##} R {Right:0.##} T {Top:0.##} B {Bottom:0.##}";
    }

    public static class HudBounds
    {
        public const float SixteenByNineWidth = 1920f;
        public const float P95Fraction = 0.025f;
        public const float P90Fraction = 0.05f;

        public static float SideInset(HudBoundsMode mode, float canvasWidth)
        {
            // Non-positive or NaN widths give no inset.
            if (!(canvasWidth > 0f)) return 0f;
            switch (mode)
            {
                // P95 and P90 trim 2.5% and 5% of the width from each side, leaving 95% or 90% of
                // it.
                case HudBoundsMode.P95: return canvasWidth * P95Fraction;
                case HudBoundsMode.P90: return canvasWidth * P90Fraction;
                case HudBoundsMode.W16x9:
                    if (canvasWidth <= SixteenByNineWidth) return 0f;
                    // Centres a 1920-wide column: a 2560 canvas gets 320 on each side, and
                    // narrower canvases get none.
                    return (canvasWidth - SixteenByNineWidth) * 0.5f;
                default: return 0f;
            }
        }

        public static HudInsets BoundsInsets(HudBoundsMode mode, Vector2 canvas)
        {
            float side = SideInset(mode, canvas.x);
            return new HudInsets(side, side, 0f, 0f);
        }

        /// <summary>
        /// Any non-positive or NaN size returns all-zero insets. Each edge's gap to the screen edge
        /// is clamped to the screen size and scaled per axis. Example: a 2400x1080 screen on a
        /// 1920x864 canvas (scale 0.8) with safe xMin 120 and xMax 2280 gives 96 left and 96 right.
        /// </summary>
        public static HudInsets SafeAreaInsets(Rect safeArea, Vector2 screenPx, Vector2 canvas)
        {
            if (!(screenPx.x > 0f) || !(screenPx.y > 0f) || !(canvas.x > 0f) || !(canvas.y > 0f))
                return default;
            if (!(safeArea.width > 0f) || !(safeArea.height > 0f)) return default;

            float sx = canvas.x / screenPx.x;
            float sy = canvas.y / screenPx.y;
            float left = Mathf.Clamp(safeArea.xMin, 0f, screenPx.x) * sx;
            float right = Mathf.Clamp(screenPx.x - safeArea.xMax, 0f, screenPx.x) * sx;
            float bottom = Mathf.Clamp(safeArea.yMin, 0f, screenPx.y) * sy;
            float top = Mathf.Clamp(screenPx.y - safeArea.yMax, 0f, screenPx.y) * sy;
            return new HudInsets(left, right, top, bottom);
        }

        public static HudInsets Total(HudBoundsMode mode, Rect safeArea, Vector2 screenPx, Vector2 canvas)
        {
            HudInsets total = SafeAreaInsets(safeArea, screenPx, canvas) + BoundsInsets(mode, canvas);
            CapAxis(ref total.Left, ref total.Right, canvas.x);
            CapAxis(ref total.Bottom, ref total.Top, canvas.y);
            return total;
        }

        /// <summary>
        /// Clamps negatives to zero, then scales both sides down proportionally so together they
        /// fill at most half the axis. With size 1000, left 400 and right 200 become about 333.3
        /// and 166.7. A non-positive size forces both to zero.
        /// </summary>
        private static void CapAxis(ref float a, ref float b, float size)
        {
            if (a < 0f) a = 0f;
            if (b < 0f) b = 0f;
            float limit = size > 0f ? size * 0.5f : 0f;
            float sum = a + b;
            if (sum <= limit || sum <= 0f) return;
            float scale = limit / sum;
            a *= scale;
            b *= scale;
        }
    }
}
