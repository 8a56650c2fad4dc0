using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The reusable fading-scrollbar view of a <c>ScrollRect</c>: a scrollbar + faded top/bottom
    /// edges around a named <c>viewport</c>/<c>content</c> pair.
    ///
    /// The bar hides itself when the whole list fits, and each fade only appears where there
    /// is something off-screen beyond it.
    /// </summary>
    public sealed class MenuScroll
    {
        // ===================================================================================
        // Content
        // ===================================================================================

        public RectTransform Rect;        // the whole widget (background + bar + fades)
        public ScrollRect ScrollRect;
        public RectTransform Viewport;    // the clip region
        public RectTransform Content;     // scrolls inside the viewport
        public Scrollbar Scrollbar;       // null when no bar is wanted
        public Image FadeTop;             // null when no fades are wanted
        public Image FadeBottom;

        // ---------------------------------------------------------------------- //
        // Constants
        // ---------------------------------------------------------------------- //

        /// <summary>Breathing room between the content's edges and the card.</summary>
        public const float Gutter = 40f;

        /// <summary>Width of the scrollbar.</summary>
        public const float BarWidth = 8f;

        /// <summary>Gap between the content's right edge and its scrollbar.</summary>
        public const float BarInset = 4f;

        /// <summary>Height of each fading band.</summary>
        public const float FadeHeight = 48f;

        // ===================================================================================
        // State
        // ===================================================================================

        private float _height;

        /// <summary>Full (unclipped) height of the content column, remembered by
        /// <see cref="SetContentHeight"/>.</summary>
        public float ContentHeight
        {
            get { return _height; }
        }

        /// <summary>How far the content can travel before it has shown everything.</summary>
        public float MaxOffset
        {
            get { return Viewport == null ? 0f : Mathf.Max(0f, _height - Viewport.rect.height); }
        }

        /// <summary>Current scroll offset.</summary>
        public float Offset
        {
            get { return Content == null ? 0f : Content.anchoredPosition.y; }
        }

        /// <summary>
        /// Sets the height of the content column and refreshes the bar, the scroll position
        /// and the fades.
        /// </summary>
        public void SetContentHeight(float height)
        {
            if (Content == null)
            {
                return;
            }

            _height = Mathf.Max(0f, height);
            Content.sizeDelta = new Vector2(Content.sizeDelta.x, _height);
            Refresh();
        }

        /// <summary>
        /// Keeps every rule true: the scroll offset stays within range; the bar hides when
        /// everything fits; the fades show only where there is something off-screen. Call it
        /// whenever laying out, resizing or scrolling.
        /// </summary>
        public void Refresh()
        {
            if (Content == null || Viewport == null)
            {
                return;
            }

            float max = MaxOffset;
            bool scrollable = max > 0.5f;

            if (Scrollbar != null && Scrollbar.gameObject.activeSelf != scrollable)
            {
                Scrollbar.gameObject.SetActive(scrollable);
            }

            Vector2 position = Content.anchoredPosition;
            float clamped = Mathf.Clamp(position.y, 0f, max);
            if (!Mathf.Approximately(clamped, position.y))
            {
                Content.anchoredPosition = new Vector2(position.x, clamped);
            }

            UpdateFades();
        }

        /// <summary>Shows each fade band only while something is clipped beyond it.</summary>
        public void UpdateFades()
        {
            float max = MaxOffset;
            float offset = Offset;

            if (FadeTop != null)
            {
                FadeTop.enabled = offset > 0.5f;
            }

            if (FadeBottom != null)
            {
                FadeBottom.enabled = max - offset > 0.5f;
            }
        }

        /// <summary>
        /// Re-tints both fade bands with the surface they blend into (fully opaque).
        /// </summary>
        public void SetFadeColor(Color ground)
        {
            ground.a = 1f;

            if (FadeTop != null)
            {
                FadeTop.color = ground;
            }

            if (FadeBottom != null)
            {
                FadeBottom.color = ground;
            }
        }

        /// <summary>Jumps the scroll position back to the top (e.g. after a tab change).</summary>
        public void ScrollToTop()
        {
            if (Content == null)
            {
                return;
            }

            Content.anchoredPosition = new Vector2(Content.anchoredPosition.x, 0f);

            if (ScrollRect != null)
            {
                ScrollRect.StopMovement();
            }

            UpdateFades();
        }

        /// <summary>
        /// How much the viewport's bottom edge has been pulled up to land on a full row
        /// (positive = shorter).
        /// </summary>
        public float BottomTrim { get; private set; }

        /// <summary>
        /// Pulls the viewport's bottom edge up so the list ends between whole rows instead of
        /// cutting one in half: the edge lands halfway between the lowest row that fits inside
        /// the viewport and the top of the next row below it. <paramref name="minRowHeight"/> is
        /// the height a genuine row occupies, used to tell a spacer cell from a real row. When
        /// nothing is cut, or the trim would exceed a quarter of the viewport, the trim is reset.
        /// </summary>
        public float EndOnWholeRow(float minRowHeight)
        {
            if (Content == null || Viewport == null)
            {
                return 0f;
            }

            // Height of the viewport without our own trim.
            float viewportHeight = Viewport.rect.height + BottomTrim;
            if (viewportHeight <= 1f || _height <= viewportHeight + 0.5f)
            {
                return SetBottomTrim(0f);
            }

            int count = Content.childCount;
            float[] tops = new float[count];
            float[] bottoms = new float[count];
            int rows = 0;
            Vector3[] corners = CornerBuffer;

            for (int i = 0; i < count; i++)
            {
                RectTransform row = Content.GetChild(i) as RectTransform;
                if (row == null || !row.gameObject.activeSelf)
                {
                    continue;
                }

                row.GetWorldCorners(corners);

                float top = float.MaxValue;
                float bottom = float.MinValue;
                for (int c = 0; c < 4; c++)
                {
                    // Measured from the content's top edge: 0 at the very top, growing down
                    // the column.
                    float fromTop = -Content.InverseTransformPoint(corners[c]).y;
                    top = Mathf.Min(top, fromTop);
                    bottom = Mathf.Max(bottom, fromTop);
                }

                tops[rows] = top;
                bottoms[rows] = bottom;
                rows++;
            }

            System.Array.Sort(tops, bottoms, 0, rows);

            // The lowest row bottom that still fits inside the viewport.
            float candidate = -1f;
            bool cut = false;
            for (int i = 0; i < rows; i++)
            {
                if (bottoms[i] <= viewportHeight + 0.5f)
                {
                    bool isCell = bottoms[i] - tops[i] < minRowHeight - 0.5f;
                    bool hasRowBelow = i + 1 < rows && bottoms[i + 1] > viewportHeight + 0.5f;

                    // A blank spacer cell directly above a row that is cut does not count as
                    // an end point; it only marks that something is cut.
                    if (!(isCell && hasRowBelow))
                    {
                        candidate = Mathf.Max(candidate, bottoms[i]);
                    }
                    else
                    {
                        cut = true;
                    }
                }
                else if (tops[i] < viewportHeight - 0.5f)
                {
                    cut = true; // this row is visibly cut by the bottom edge
                }
            }

            if (!cut || candidate <= 0f)
            {
                return SetBottomTrim(0f);
            }

            // The top edge of the nearest row below the candidate, capped at the viewport edge.
            float lower = viewportHeight;
            for (int i = 0; i < rows; i++)
            {
                if (tops[i] > candidate + 0.5f)
                {
                    lower = Mathf.Min(lower, tops[i]);
                }
            }

            // Land in the middle of the gap between the candidate and the row below.
            float edge = Mathf.Min(viewportHeight, (candidate + lower) * 0.5f);
            if (viewportHeight - edge > viewportHeight * 0.25f)
            {
                return SetBottomTrim(0f);
            }

            return SetBottomTrim(viewportHeight - edge);
        }

        /// <summary>Lifts the viewport's bottom edge (and the bar's) by <paramref name="trim"/>.</summary>
        private float SetBottomTrim(float trim)
        {
            BottomTrim = trim;
            if (Viewport != null)
            {
                Viewport.offsetMin = new Vector2(Viewport.offsetMin.x, trim);
            }

            RectTransform track = Scrollbar == null ? null : Scrollbar.transform as RectTransform;
            if (track != null)
            {
                track.offsetMin = new Vector2(track.offsetMin.x, trim);
            }

            Refresh();
            return trim;
        }

        /// <summary>
        /// Scrolls the content so <paramref name="target"/> is fully visible (the minimum
        /// movement rule). Safe to call any time after layout.
        /// </summary>
        public void ScrollIntoView(RectTransform target, float margin = 8f)
        {
            if (Content == null || Viewport == null || target == null)
            {
                return;
            }

            Vector3[] corners = CornerBuffer;
            target.GetWorldCorners(corners);

            // Measured from the content's top edge: 0 at the very top of the column, growing
            // downwards.
            float top = float.MaxValue;
            float bottom = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                float fromTop = -Content.InverseTransformPoint(corners[i]).y;
                top = Mathf.Min(top, fromTop);
                bottom = Mathf.Max(bottom, fromTop);
            }

            float viewportHeight = Viewport.rect.height;
            float offset = Offset;

            if (top - margin < offset)
            {
                // Above the visible window — align it to the top.
                offset = top - margin;
            }
            else if (bottom + margin > offset + viewportHeight)
            {
                // Below it — align it to the bottom.
                offset = bottom + margin - viewportHeight;
            }

            offset = Mathf.Clamp(offset, 0f, MaxOffset);
            Content.anchoredPosition = new Vector2(Content.anchoredPosition.x, offset);

            if (ScrollRect != null)
            {
                ScrollRect.StopMovement();
            }

            UpdateFades();
        }

        private static readonly Vector3[] CornerBuffer = new Vector3[4];
    }
}
