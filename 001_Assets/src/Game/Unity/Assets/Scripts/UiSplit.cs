using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Splits a parent into n children, each either of a declared size or flexible.
    /// </summary>
    public static class UiSplit
    {
        /// <summary>
        /// Row of <paramref name="widths"/>.Length regions, left to right. A width of 0 makes the
        /// column flexible: flexible columns share what the sized ones and the gutters leave over.
        /// </summary>
        public static RectTransform[] Columns(MenuUi ui, RectTransform parent, float gutter, params float[] widths)
        {
            return Split(ui, parent, gutter, widths, columns: true);
        }

        /// <summary>
        /// Column of <paramref name="heights"/>.Length bands, top to bottom across the parent's full
        /// width — the same split math with the sizes on the other axis.
        /// </summary>
        public static RectTransform[] Rows(MenuUi ui, RectTransform parent, float gutter, params float[] heights)
        {
            return Split(ui, parent, gutter, heights, columns: false);
        }

        private static RectTransform[] Split(MenuUi ui, RectTransform parent, float gutter, float[] sizes, bool columns)
        {
            int n = sizes == null ? 0 : sizes.Length;
            var result = new RectTransform[n];
            float total = gutter * Mathf.Max(0, n - 1);
            int flexible = 0;
            for (int i = 0; i < n; i++)
            {
                if (sizes[i] > 0f) total += sizes[i];
                else flexible++;
            }
            float shareEach = flexible > 0 ? 1f / flexible : 0f;
            float gutterEach = flexible > 0 ? -total / flexible : 0f;
            float far = 0f, pad = 0f; // far = leading/lower edge as a 0..1 fraction; pad = pixel insets
            for (int i = 0; i < n; i++)
            {
                float originalFar = far, originalPad = pad;
                if (sizes[i] > 0f) originalPad += sizes[i];
                else { originalFar += shareEach; originalPad += gutterEach; }
                var child = ui.MakeGroup(parent, (columns ? "Column " : "Row ") + i);
                child.pivot = new Vector2(0.5f, 0.5f);
                if (columns)
                {
                    child.anchorMin = new Vector2(far, 0f);
                    child.anchorMax = new Vector2(originalFar, 1f);
                    child.offsetMin = new Vector2(pad, 0f);
                    child.offsetMax = new Vector2(originalPad, 0f);
                }
                else
                {
                    child.anchorMin = new Vector2(0f, 1f - originalFar);
                    child.anchorMax = new Vector2(1f, 1f - far);
                    child.offsetMin = new Vector2(0f, -originalPad);
                    child.offsetMax = new Vector2(0f, -pad);
                }
                result[i] = child;
                far = originalFar;
                pad = originalPad + gutter; // far is NOT advanced by the gutter
            }
            return result;
        }
    }
}
