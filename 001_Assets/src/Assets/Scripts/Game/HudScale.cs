using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Pure math behind the HUD scale control. Visual zoom only: the layout
    /// rectangles stay full size while the content group is transformed,
    /// so pixel placement never becomes fractional.
    /// </summary>
    public static class HudScale
    {
        public const float MinScale = 0.8f;
        public const float MaxScale = 1.3f;

        /// <summary>
        /// Up-zoom is allowed only as far as the frame is wider than this width; at or below it
        /// the effective scale never exceeds 1, whatever percentage the preference saved.
        /// </summary>
        public static float MinFrameWidth = 1080f;

        public static float Effective(float wanted, float frameWidth)
        {
            if (float.IsNaN(wanted) || float.IsInfinity(wanted))
            {
                return 1f;
            }

            float clamped = Mathf.Clamp(wanted, MinScale, MaxScale);
            if (clamped <= 1f)
            {
                return clamped;
            }

            if (!(frameWidth > 0f) || !(MinFrameWidth > 0f))
            {
                return clamped;
            }

            float wideness = Mathf.Max(1f, frameWidth / MinFrameWidth);
            return Mathf.Min(clamped, wideness);
        }

        /// <summary>
        /// Anchors and sizeDelta for a content frame zoomed by scale. Owners set the result as
        /// their rect's anchorMin/Max/sizeDelta, so a scaled subtree keeps full layout rectangles.
        /// </summary>
        public static HudFrame Frame(
            Vector2 canvas,
            HudInsets insets,
            float scale)
        {
            if (!(scale > 0f) || float.IsInfinity(scale))
            {
                scale = 1f;
            }

            HudFrame frame;
            frame.Scale = scale;

            if (!(canvas.x > 0f) || !(canvas.y > 0f))
            {
                // No reading yet: full-size, never fractional fallback geometry.
                frame.AnchorMin = Vector2.zero;
                frame.AnchorMax = Vector2.one;
                frame.SizeDelta = Vector2.zero;
                return frame;
            }

            frame.AnchorMin = new Vector2(
                insets.Left / canvas.x,
                insets.Bottom / canvas.y);
            frame.AnchorMax = new Vector2(
                1f - insets.Right / canvas.x,
                1f - insets.Top / canvas.y);

            Vector2 window = new Vector2(
                canvas.x - insets.Left - insets.Right,
                canvas.y - insets.Bottom - insets.Top);

            // The rect grows to window / scale, so sizeDelta = window * (1 / scale - 1).
            float k = 1f / scale - 1f;
            frame.SizeDelta = scale == 1f
                ? Vector2.zero
                : new Vector2(window.x * k, window.y * k);

            return frame;
        }

        /// <summary>The content frame's real rect size: what aspect-fit and row shifts
        /// must fit against. Derived from canvas and insets, never Rect.width, so a
        /// hidden/unlaid rect still answers its true shape.</summary>
        public static Vector2 FrameSize(Vector2 canvas, HudInsets insets, float scale)
        {
            if (!(scale > 0f))
            {
                scale = 1f;
            }

            float w = Mathf.Max(0f, canvas.x - insets.Left - insets.Right);
            float h = Mathf.Max(0f, canvas.y - insets.Bottom - insets.Top);
            return new Vector2(w / scale, h / scale);
        }

        public static float Opacity(int percent)
        {
            return PlayerUiPrefs.SnapPercent(percent, 40, 100, 10, 100) / 100f;
        }
    }
}
