/*
 * Draws the hurt-flash rim as one UI mesh. SetShape fills a 48-entry shape array from a HurtFlash
 * through HurtFlashMesh.ShapeOf and marks the vertices dirty. OnPopulateMesh then rebuilds through
 * HurtFlashMesh.Build, using the rect, the clear-centre tuning, the flash colour and that shape,
 * and copies the result into the VertexHelper. Rebuild records the tuning it was built with, so
 * Stale reports when the live tuning has moved and the owner can dirty the mesh.
 */
using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class HurtFlashGraphic : MaskableGraphic
    {
        readonly List<Vector3> _verts = new List<Vector3>(16 * 27);
        readonly List<Color32> _colours = new List<Color32>(16 * 27);
        readonly List<int> _tris = new List<int>(48 * 48);
        /// Written by the renderer whenever the flash changes.
        readonly float[] _shape = new float[48];
        float _builtClear;
        float _builtPower;
        /// <summary>
        /// Stays false until the first build, so Stale is false before any mesh exists.
        /// </summary>
        bool _built;

        public IReadOnlyList<Vector3> Vertices => _verts;
        public IReadOnlyList<Color32> Colours => _colours;

        public float ShapeAt(int k) => k >= 0 && k < _shape.Length ? _shape[k] : 0f;

        public void SetShape(HurtFlash flash)
        {
            HurtFlashMesh.ShapeOf(flash, _shape);
            SetVerticesDirty();
        }

        public void Rebuild()
        {
            Rect r = rectTransform.rect;
            // The tuning is recorded as it is read, so Stale compares against the values this
            // build used.
            _built = true;
            _builtClear = HurtEffectsTuning.ClearCentre;
            _builtPower = HurtEffectsTuning.FlashFalloffPower;
            HurtFlashMesh.Build(_verts, _colours, _tris, r.xMin, r.yMin, r.width, r.height,
                HurtEffectsTuning.ClearCentre, HurtFlashRules.Colour, _shape);
        }

        /// The live tuning no longer matches the baked mesh.
        public bool Stale => _built && (_builtClear != HurtEffectsTuning.ClearCentre
            || _builtPower != HurtEffectsTuning.FlashFalloffPower);

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rebuild();
            // The graphic's tint is multiplied into every vertex colour.
            Color tint = color;
            for (int i = 0; i < _verts.Count; i++)
            {
                vh.AddVert(_verts[i], (Color32)((Color)_colours[i] * tint), Vector4.zero);
            }
            // The i + 2 bound skips any trailing indices that do not form a whole triangle.
            for (int i = 0; i + 2 < _tris.Count; i += 3)
            {
                vh.AddTriangle(_tris[i], _tris[i + 1], _tris[i + 2]);
            }
        }
    }
}
