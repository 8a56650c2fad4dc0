using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Parent-relative grid cell placement. Each cell's <c>anchorMin.x = column / cols</c> and
    /// <c>anchorMax.x = (column + 1) / cols</c> span exactly one column of the parent, whatever its width;
    /// both vertical anchors are <c>1</c>, so every cell is pinned to the parent's top.
    /// </summary>
    public struct UiGrid
    {
        private RectTransform _parent;
        private int _cols;
        private float _cellH, _gapX, _gapY;

        private int _count;

        public static UiGrid Begin(RectTransform parent, int cols, float cellH, float gapX, float gapY)
        {
            return new UiGrid
            {
                _parent = parent,
                _cols = Mathf.Max(1, cols),
                _cellH = cellH,
                _gapX = gapX,
                _gapY = gapY
            };
        }

        /// <summary>Rows the cells added so far occupy — the caller's exact <c>preferredHeight</c>.</summary>
        public float Height
        {
            get
            {
                int rows = (_count + _cols - 1) / _cols;
                return rows == 0 ? 0f : rows * _cellH + (rows - 1) * _gapY;
            }
        }

        /// <summary>
        /// Place the next child into the next cell, left to right, top to bottom, and return it
        /// (null for an absent slot, which still takes up its cell). <c>offsetMin.x = gapX * column / cols</c>
        /// and <c>offsetMax.x = gapX * (column + 1 - cols) / cols</c>; row <c>r</c> sits at top offset
        /// <c>-(r * (cellH + gapY))</c> and is <c>cellH</c> high.
        /// </summary>
        public RectTransform Add(RectTransform child)
        {
            int col = _count % _cols;
            int row = _count / _cols;
            _count++;
            if (child == null) return null;
            child.anchorMin = new Vector2((float)col / _cols, 1f);
            child.anchorMax = new Vector2((float)(col + 1) / _cols, 1f);
            child.pivot = new Vector2(0.5f, 1f);
            child.offsetMin = new Vector2(_gapX * col / _cols, -((float)row * (_cellH + _gapY) + _cellH));
            child.offsetMax = new Vector2(_gapX * (col + 1 - _cols) / _cols, -((float)row * (_cellH + _gapY)));
            return child;
        }
    }
}
