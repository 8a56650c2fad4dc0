/*
 * Draws, as a single mesh, every blood grid cell whose threshold falls in a band between lo and
 * hi. SetBand stores the grid, band and grid version and marks the vertices dirty only when one of
 * them differs. Unity's UI then calls OnPopulateMesh, which refills the reused lists through
 * BloodBlockMesh.Build and copies them into the VertexHelper, tinted by the graphic's color.
 */
using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// One draw for all shown cells, instead of one per cell. Rebuilds only on a band or grid change.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class BloodBlockGraphic : MaskableGraphic
    {
        BloodBlockGrid _grid;
        int _lo;
        int _hi;
        /// <summary>
        /// Starts at -1, which is also the version SetBand uses for a null grid, so SetBand(null,
        /// 0, 0) on a fresh graphic reports no change.
        /// </summary>
        int _builtVersion = -1;
        /// <summary>
        /// The capacity fits a 16 by 16 grid at four vertices per quad; it is a hint, and the lists
        /// are cleared and refilled on every rebuild.
        /// </summary>
        readonly List<Vector3> _verts = new List<Vector3>(16 * 16 * 4);
        readonly List<Color32> _colours = new List<Color32>(16 * 16 * 4);
        readonly List<int> _tris = new List<int>(16 * 16 * 6);

        public int Lo => _lo;
        public int Hi => _hi;
        public int Cells { get; private set; }
        /// <summary>
        /// Build merges runs of cells, so this counts quads, which can be fewer than Cells.
        /// </summary>
        public int Quads => _verts.Count / 4;
        public IReadOnlyList<Vector3> Vertices => _verts;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        /// Returns false when the band and grid are unchanged, so no mesh work and no flush.
        public bool SetBand(BloodBlockGrid grid, int lo, int hi)
        {
            // The version catches a grid rebaked in place, which keeps the same reference.
            int version = grid != null ? grid.Version : -1;
            if (ReferenceEquals(grid, _grid) && lo == _lo && hi == _hi && version == _builtVersion)
            {
                return false;
            }
            _grid = grid;
            _lo = lo;
            _hi = hi;
            _builtVersion = version;
            // This only schedules OnPopulateMesh; the mesh is built there.
            SetVerticesDirty();
            return true;
        }

        public void Rebuild()
        {
            Rect r = rectTransform.rect;
            Cells = BloodBlockMesh.Build(_verts, _colours, _tris, _grid, _lo, _hi,
                r.xMin, r.yMin, r.width, r.height);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rebuild();
            Color tint = color;
            for (int i = 0; i < _verts.Count; i++)
            {
                vh.AddVert(_verts[i], (Color32)((Color)_colours[i] * tint), Vector4.zero);
            }
            // The i + 2 bound keeps a trailing partial triangle from being read.
            for (int i = 0; i + 2 < _tris.Count; i += 3)
            {
                vh.AddTriangle(_tris[i], _tris[i + 1], _tris[i + 2]);
            }
        }
    }
}
