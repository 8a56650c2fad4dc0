/*
 * Turns the screen size, the tuning and the HUD mask rects into one reveal threshold and one dark
 * flag per square cell. NeedsBake compares those inputs with the copies the last Bake saved, so a
 * caller bakes again only when the screen, the tuning or the masks change. Each Bake moves Version
 * so that drawing code can tell. ThresholdOf and IsDark read the baked arrays and treat cells
 * outside the grid as never shown and not dark.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    /// The blood dress's cells: square blocks over the screen, BloodRows high. Each cell has the
    /// threshold of the step from which it shows: the corners first, then in along the edges to
    /// the inner ellipse, which stays clear; cells under the HUD's plates never show. A small
    /// fixed scatter keeps the front blocky rather than a smooth curve. Row 0 is the top.
    public sealed class BloodBlockGrid
    {
        /// <summary>
        /// Far above any step, so ShownAt never passes it: it marks out-of-grid lookups, the inner
        /// ellipse and masked cells.
        /// </summary>
        public const float Never = float.MaxValue;

        float[] _thresholds = new float[0];
        bool[] _dark = new bool[0];
        float _width = -1f, _height = -1f;
        int _rowsBaked = -1;
        float _innerBaked, _darkBaked, _biasBaked;
        readonly List<Rect> _masksBaked = new List<Rect>(8);

        public int Columns { get; private set; }
        public int Rows { get; private set; }
        public int Version { get; private set; }

        public float ThresholdOf(int col, int row)
        {
            if (col < 0 || row < 0 || col >= Columns || row >= Rows) return Never;
            return _thresholds[row * Columns + col];
        }

        public bool IsDark(int col, int row)
        {
            if (col < 0 || row < 0 || col >= Columns || row >= Rows) return false;
            return _dark[row * Columns + col];
        }

        public bool NeedsBake(float width, float height, IReadOnlyList<Rect> masks)
        {
            if (width != _width || height != _height) return true;
            if (_rowsBaked != HurtEffectsTuning.BloodRows || _innerBaked != HurtEffectsTuning.BloodInnerEllipse
                || _darkBaked != HurtEffectsTuning.BloodDarkShare || _biasBaked != HurtEffectsTuning.BloodCornerBias)
                return true;
            // A null mask list counts as empty, the same way Bake stores it.
            int n = masks != null ? masks.Count : 0;
            if (n != _masksBaked.Count) return true;
            for (int i = 0; i < n; i++)
                if (masks[i] != _masksBaked[i]) return true;
            return false;
        }

        public void Bake(float width, float height, IReadOnlyList<Rect> masks)
        {
            _width = width;
            _height = height;
            _rowsBaked = HurtEffectsTuning.BloodRows;
            _innerBaked = HurtEffectsTuning.BloodInnerEllipse;
            _darkBaked = HurtEffectsTuning.BloodDarkShare;
            _biasBaked = HurtEffectsTuning.BloodCornerBias;
            _masksBaked.Clear();
            if (masks != null) _masksBaked.AddRange(masks);

            Rows = Mathf.Max(1, _rowsBaked);
            float cell = height / Rows;
            // Cells are square, so the row count fixes their size: 1920 by 1080 with 27 rows gives
            // 40-unit cells and 48 columns. A height of zero leaves no columns and empty arrays.
            Columns = cell > 0f ? Mathf.Max(1, Mathf.RoundToInt(width / cell)) : 0;
            int n = Rows * Columns;
            // The arrays are reused when the cell count is unchanged, because the loop below
            // rewrites every entry.
            if (_thresholds.Length != n)
            {
                _thresholds = new float[n];
                _dark = new bool[n];
            }
            float cellW = Columns > 0 ? width / Columns : 0f;
            // Beyond the hold aspect the extra width counts as edge, so the ellipse keeps its shape.
            float halfW = 0.5f * Mathf.Min(width, height * HurtEffectsTuning.BloodWideHoldAspect);
            float halfH = 0.5f * height;
            float inner = Mathf.Clamp(_innerBaked, 0f, 1.4f);
            // The square root of two is the corner's distance when u and v both reach 1. On a
            // wider screen u passes 1, and outward is clamped there.
            float span = Mathf.Max(1e-3f, Mathf.Sqrt(2f) - inner);
            for (int row = 0; row < Rows; row++)
            {
                for (int col = 0; col < Columns; col++)
                {
                    int i = row * Columns + col;
                    float cx = (col + 0.5f) * cellW;
                    // Cell centres are measured with y up from the bottom, so row 0 sits at the
                    // top and the mask rects are tested in that same frame.
                    float cy = height - (row + 0.5f) * cell;
                    float u = (cx - 0.5f * width) / halfW;
                    float v = (cy - halfH) / halfH;
                    float e = Mathf.Sqrt(u * u + v * v);
                    _dark[i] = Scatter(col, row, 7) < _darkBaked;
                    if (e < inner || Masked(cx, cy))
                    {
                        _thresholds[i] = Never;
                        continue;
                    }
                    float outward = Mathf.Clamp01((e - inner) / span);
                    float corner = Mathf.Clamp01(Mathf.Min(Mathf.Abs(u), Mathf.Abs(v)));
                    float reach = Mathf.Clamp01(outward * (1f + _biasBaked * corner * corner));
                    // Full reach gives a threshold under 0.75, which shows from step 1. Zero reach
                    // gives 8 or more, which never shows because steps stop at 8. The corner bias
                    // raises reach where both |u| and |v| are large.
                    _thresholds[i] = (1f - reach) * BloodBlockRules.Steps + Scatter(col, row, 1) * 0.75f;
                }
            }
            Version++;
        }

        bool Masked(float x, float y)
        {
            for (int i = 0; i < _masksBaked.Count; i++)
                if (_masksBaked[i].Contains(new Vector2(x, y))) return true;
            return false;
        }

        /// A fixed value in [0, 1) per cell and salt.
        static float Scatter(int col, int row, int salt)
        {
            unchecked
            {
                // The two salts, 7 and 1, give each cell separate scatter values for its darkness
                // and its threshold jitter.
                uint h = (uint)(col * 73856093) ^ (uint)(row * 19349663) ^ (uint)(salt * 83492791);
                h ^= h >> 13;
                h *= 0x5bd1e995;
                h ^= h >> 15;
                // The low 24 bits divided by 2^24 give a value in [0, 1).
                return (h & 0xFFFFFF) / 16777216f;
            }
        }
    }
}
