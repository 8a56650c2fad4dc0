using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// A damage indicator's mesh as a UI graphic: the crescent about its own point. The mesh is rebuilt
    /// from the current degrees and tuning whenever the graphic repopulates.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class DamageWedgeGraphic : MaskableGraphic
    {
        private readonly List<Vector3> _verts = new(256);
        private readonly List<Color32> _colours = new(256);
        private readonly List<int> _tris = new(768);

        private float _degrees = 60f;
        private float _builtRadius = -1f;
        private float _builtThickness = -1f;
        private float _builtTaper = -1f;
        private float _builtRim = -1f;
        private float _builtRimAlpha = -1f;
        private float _builtScale = -1f;

        public float Degrees => _degrees;

        public IReadOnlyList<Vector3> Vertices => _verts;

        public IReadOnlyList<Color32> Colours => _colours;

        /// <summary>
        /// A different width is a different mesh, not a rescaled one: a change dirties the vertices.
        /// Returns whether anything changed.
        /// </summary>
        public bool SetDegrees(float degrees)
        {
            if (_degrees == degrees)
            {
                return false;
            }

            _degrees = degrees;
            SetVerticesDirty();
            return true;
        }

        /// <summary>
        /// Not a hit target: a Graphic is <c>raycastTarget</c> by default.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        /// <summary>
        /// Rebuild the mesh for the current <see cref="DamageWedgeTuning"/> numbers and the given render
        /// scale, remembering what it was built with.
        /// </summary>
        public void Rebuild(float realPerRef)
        {
            _builtRadius = DamageWedgeTuning.RingRadius;
            _builtThickness = DamageWedgeTuning.Thickness;
            _builtTaper = DamageWedgeTuning.TaperShare;
            _builtRimAlpha = DamageWedgeTuning.RimAlpha;
            _builtScale = realPerRef;
            _builtRim = DamageWedgeRules.RimWidthFor(realPerRef);
            BuildLive(_verts, _colours, _tris, _degrees, realPerRef);
        }

        /// <summary>
        /// The mesh a live wedge draws, into lists the caller brought: the current <see cref="DamageWedgeTuning"/>
        /// metrics and the current colours, evaluated at rebuild time.
        /// </summary>
        public static void BuildLive(
            List<Vector3> verts,
            List<Color32> colours,
            List<int> tris,
            float degrees,
            float realPerRef)
        {
            DamageWedgeMesh.Build(
                verts,
                colours,
                tris,
                degrees,
                DamageWedgeTuning.RingRadius,
                DamageWedgeTuning.Thickness,
                DamageWedgeTuning.TaperShare,
                DamageWedgeRules.RimWidthFor(realPerRef),
                DamageWedgeRules.FillColour,
                DamageWedgeRules.RimColour,
                DamageWedgeRules.LightRimWidthFor(realPerRef),
                DamageWedgeRules.LightRimColour);
        }

        /// <summary>
        /// The mesh, shifted down by the ring radius so the ring's middle at theta 0 sits at the graphic's
        /// origin; each vertex colour is tinted by the graphic's colour.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rebuild(PixelSnap.ScaleFor(this));
            var c = color;
            var radius = _builtRadius;
            for (var i = 0; i < _verts.Count; i++)
            {
                var v = _verts[i];
                Color32 vc = (Color)_colours[i] * c;
                vh.AddVert(new Vector3(v.x, v.y - radius, 0f), vc, Vector4.zero);
            }

            for (var i = 0; i + 2 < _tris.Count; i += 3)
            {
                vh.AddTriangle(_tris[i], _tris[i + 1], _tris[i + 2]);
            }
        }

        /// <summary>
        /// Once built, any tunable or the render scale moving dirties the vertices.
        /// </summary>
        private void LateUpdate()
        {
            if (_builtScale < 0f)
            {
                return;
            }

            if (_builtRadius != DamageWedgeTuning.RingRadius
                || _builtThickness != DamageWedgeTuning.Thickness
                || _builtTaper != DamageWedgeTuning.TaperShare
                || _builtRimAlpha != DamageWedgeTuning.RimAlpha
                || PixelSnap.ScaleFor(this) != _builtScale)
            {
                SetVerticesDirty();
            }
        }
    }
}
