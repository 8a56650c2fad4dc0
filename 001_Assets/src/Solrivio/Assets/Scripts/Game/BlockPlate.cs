using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// A raised block plate filling its rect: face, lip and shaded sides, snapped to whole physical pixels.
    /// A cap pose (offset and depth) moves the face while the sides still reach the base.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class BlockPlate : MaskableGraphic
    {
        BlockSwatch _swatch = BlockStyle.SlateMenu;
        float _depth = BlockStyle.PanelDepth;
        float _lip = BlockStyle.PlateLip;
        Vector2 _offset;
        float _builtScale = -1f;
        readonly List<BlockQuad> _quads = new List<BlockQuad>(4);

        /// <summary>The plate's colours; setting a new one repaints.</summary>
        public BlockSwatch Swatch
        {
            get { return _swatch; }
            set
            {
                if (Same(value, _swatch)) return;
                _swatch = value;
                SetVerticesDirty();
            }
        }

        public float Depth
        {
            get { return _depth; }
        }

        public float Lip
        {
            get { return _lip; }
        }

        public IReadOnlyList<BlockQuad> Quads
        {
            get { return _quads; }
        }

        /// <summary>Colours, depth and lip at once.</summary>
        public void Set(BlockSwatch swatch, float depth, float lip)
        {
            _swatch = swatch;
            _depth = depth;
            _lip = lip;
            SetVerticesDirty();
        }

        /// <summary>The cap's pose: the face's offset from rest and the depth it stands at.</summary>
        public void SetPose(Vector2 offset, float depth)
        {
            if (offset == _offset && depth == _depth) return;
            _offset = offset;
            _depth = depth;
            SetVerticesDirty();
        }

        /// <summary>Rebuild against the pixel grid where the plate now stands (after it moved).</summary>
        public void Resnap()
        {
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            PixelGrid grid = PixelSnap.GridFor(this);
            _builtScale = grid.Scale;
            BlockPlateMesh.Build(_quads, rectTransform.rect, _swatch, _depth, _lip, _offset, grid);
            BlockQuads.Emit(vh, _quads, grid, color);
        }

        void LateUpdate()
        {
            if (_builtScale < 0f) return;
            if (PixelSnap.ScaleFor(this) != _builtScale) SetVerticesDirty();
        }

        static bool Same(BlockSwatch a, BlockSwatch b)
        {
            return a.Face == b.Face && a.Lip == b.Lip && a.SideRight == b.SideRight && a.SideBottom == b.SideBottom;
        }
    }
}
