using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// A tile's inside border in white: TileTuning.RingWidth wide in device pixels, built as
    /// four snapped rects (bottom, top, left, right) that meet at the corners. A tile too small
    /// for the band gets one solid rect instead. Rebuilt whenever the pixel scale changes.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TileRing : MaskableGraphic
    {
        private readonly List<BlockQuad> _quads = new List<BlockQuad>(4);
        private PixelGrid _grid = PixelGrid.Unit;
        private float _builtScale = -1f;

        /// <summary>The ring's rects in grid pixels, as last built.</summary>
        public IReadOnlyList<BlockQuad> Quads => _quads;

        public void Rebuild(PixelGrid grid)
        {
            _grid = grid;
            _builtScale = grid.Scale;
            _quads.Clear();

            Rect r = rectTransform.rect;
            int l = grid.SnapX(r.xMin);
            int rr = grid.SnapX(r.xMax);
            int b = grid.SnapY(r.yMin);
            int t = grid.SnapY(r.yMax);

            // Band width in device pixels at this grid's scale.
            int band = PixelSnap.LengthPixels(TileTuning.RingWidth, grid.Scale);
            if (rr - l <= 2 * band || t - b <= 2 * band)
            {
                // Degenerate (zero-size tile): fall back to one solid rect rather than fighting a negative band.
                if (rr > l && t > b)
                {
                    _quads.Add(BlockQuad.Rect(l, b, rr, t, new Color32(255, 255, 255, 255), BlockPart.Face));
                }

                return;
            }

            Color32 c = new Color32(255, 255, 255, 255);
            _quads.Add(BlockQuad.Rect(l, b, rr, b + band, c, BlockPart.Face));
            _quads.Add(BlockQuad.Rect(l, t - band, rr, t, c, BlockPart.Face));
            _quads.Add(BlockQuad.Rect(l, b + band, l + band, t - band, c, BlockPart.Face));
            _quads.Add(BlockQuad.Rect(rr - band, b + band, rr, t - band, c, BlockPart.Face));
        }

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Rebuild(PixelSnap.GridFor(this));
            BlockQuads.Emit(vh, _quads, _grid, color);
        }

        private void LateUpdate()
        {
            if (_builtScale < 0f)
            {
                return;
            }

            if (PixelSnap.ScaleFor(this) != _builtScale)
            {
                SetVerticesDirty();
            }
        }
    }
}
