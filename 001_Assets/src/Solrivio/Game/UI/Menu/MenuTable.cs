using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// One table column: header text, width and cell alignment.
    /// </summary>
    public struct UiColumn
    {
        public string Header;
        public float Width;
        public TextAlignmentOptions Align;

        public UiColumn(string header, float width, TextAlignmentOptions align)
        {
            Header = header;
            Width = width;
            Align = align;
        }
    }

    /// <summary>
    /// A chromeless text table: header strip over equal-height rows, with a fixed pool of
    /// reusable rows of which only the first <see cref="RowCount"/> are shown.
    /// </summary>
    public sealed class MenuTable
    {
        // ===================================================================================
        // Content
        // ===================================================================================

        public RectTransform Rect;              // the widget root, anchored by its owner
        public UiColumn[] Columns;
        public TextMeshProUGUI[] Headers;       // one per column
        public RectTransform[] Rows;            // the reusable row capacity
        public TextMeshProUGUI[][] Cells;       // cells[row][column]
        public float HeaderHeight;
        public float RowHeight;
        public Image HeaderRule;                // the header strip's hairline
        public int RowCount;                    // rows with content; the rest are hidden

        /// <summary>How many reusable rows the table holds.</summary>
        public int RowCapacity
        {
            get { return Rows != null ? Rows.Length : 0; }
        }

        /// <summary>Total height for the current row count.</summary>
        public float Height
        {
            get { return HeaderHeight + RowCount * RowHeight; }
        }

        /// <summary>Shows the first <paramref name="count"/> rows and hides the rest.</summary>
        public void SetRowCount(int count)
        {
            RowCount = Mathf.Clamp(count, 0, RowCapacity);
            for (int i = 0; i < RowCapacity; i++)
            {
                if (Rows[i] != null && Rows[i].gameObject.activeSelf != (i < RowCount))
                {
                    Rows[i].gameObject.SetActive(i < RowCount);
                }
            }
        }

        /// <summary>Sets one cell's text (null clears it).</summary>
        public void SetCell(int row, int column, string text)
        {
            if (Cells == null || row < 0 || row >= Cells.Length)
            {
                return;
            }

            TextMeshProUGUI[] rowCells = Cells[row];
            if (rowCells == null || column < 0 || column >= rowCells.Length || rowCells[column] == null)
            {
                return;
            }

            rowCells[column].SetText(text ?? "");
        }
    }
}
