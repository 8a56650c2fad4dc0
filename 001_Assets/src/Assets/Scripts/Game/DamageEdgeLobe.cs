using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>The damage rim's lobe: each triangle of the rim's mesh is cut into a grid of smaller ones so
    /// the lobe toward the hit can shade across it.
    /// A paint effect: it rewrites colour and alpha and keeps the rim's outline, so the rim's size and
    /// the geometry test on it keep their meaning.</summary>
    [RequireComponent(typeof(Graphic))]
    public sealed class DamageEdgeLobe : BaseMeshEffect
    {
        /// <summary>Cuts along each side of a source triangle.</summary>
        public const int Cuts = 8;
        /// <summary>The bearing may drift this far before the mesh is redone: a cut must not chase a flick.</summary>
        public const float ReaimDegrees = 2f;
        /// <summary>The floor may drift this far before the mesh is redone.</summary>
        public const float FloorStep = 0.01f;

        private bool _sourced;
        private float _source;
        private float _floor;
        private readonly List<UIVertex> _in = new List<UIVertex>(64);
        private readonly List<UIVertex> _out = new List<UIVertex>(12288);

        /// <summary>Whether a hit vector is showing, so the geometry can be tested alone.</summary>
        public bool Sourced
        {
            get { return _sourced; }
        }

        public float SourceDegrees
        {
            get { return _source; }
        }

        public float Floor
        {
            get { return _floor; }
        }

        /// <summary>Ordinary hits re-send every damaging frame, so this returns whether anything moved and only
        /// then marks the vertices dirty.</summary>
        public bool SetSource(bool sourced, float degrees, float floor)
        {
            floor = Mathf.Clamp01(floor);
            if (float.IsNaN(degrees) || float.IsInfinity(degrees))
            {
                degrees = 0f;
            }
            if (sourced == _sourced && (!sourced || !(Mathf.Abs(Mathf.DeltaAngle(_source, degrees)) > ReaimDegrees)) && !(Mathf.Abs(floor - _floor) >= FloorStep) && (floor != 0f || _floor == 0f))
            {
                return false;
            }
            _sourced = sourced;
            _source = degrees;
            _floor = floor;
            if (graphic != null)
            {
                graphic.SetVerticesDirty();
            }
            return true;
        }

        /// <summary>The painted strength at a point on the ring relative to the showing source, exposed so the
        /// geometry test can assert it without reading colours back out of a mesh.</summary>
        public float WeightAt(float u, float v)
        {
            return DamageEdgeShape.Weight(_sourced, HurtFlashRules.Bearing(u, v), _source, _floor);
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || vh == null)
            {
                return;
            }
            Rect r = graphic.rectTransform.rect;
            float hw = r.width * 0.5f;
            float hh = r.height * 0.5f;
            if (!(hw > 0f) || !(hh > 0f))
            {
                return;
            }
            Vector2 centre = r.center;
            _in.Clear();
            vh.GetUIVertexStream(_in);
            _out.Clear();
            // Each source triangle becomes a grid of Cuts x Cuts smaller triangles, each vertex shaded alone.
            for (int q = 0; q + 2 < _in.Count; q += 3)
            {
                UIVertex a = _in[q];
                UIVertex b = _in[q + 1];
                UIVertex d = _in[q + 2];
                for (int i = 0; i < Cuts; i++)
                {
                    for (int j = 0; j < Cuts - i; j++)
                    {
                        _out.Add(Shade(Lerp3(a, b, d, i, j), centre, hw, hh));
                        _out.Add(Shade(Lerp3(a, b, d, i + 1, j), centre, hw, hh));
                        _out.Add(Shade(Lerp3(a, b, d, i, j + 1), centre, hw, hh));
                        if (j + 1 < Cuts - i)
                        {
                            _out.Add(Shade(Lerp3(a, b, d, i + 1, j), centre, hw, hh));
                            _out.Add(Shade(Lerp3(a, b, d, i + 1, j + 1), centre, hw, hh));
                            _out.Add(Shade(Lerp3(a, b, d, i, j + 1), centre, hw, hh));
                        }
                    }
                }
            }
            vh.Clear();
            vh.AddUIVertexTriangleStream(_out);
        }

        /// <summary>A point in the triangle at barycentric (1 - i/Cuts - j/Cuts, i/Cuts, j/Cuts), position,
        /// uv and colour alike.</summary>
        private static UIVertex Lerp3(UIVertex a, UIVertex b, UIVertex d, int i, int j)
        {
            float s = i / (float)Cuts;
            float t = j / (float)Cuts;
            float r = 1f - s - t;
            UIVertex v = a;
            v.position = a.position * r + b.position * s + d.position * t;
            v.uv0 = a.uv0 * r + b.uv0 * s + d.uv0 * t;
            Color ca = a.color;
            Color cb = b.color;
            Color cd = d.color;
            v.color = ca * r + cb * s + cd * t;
            return v;
        }

        private UIVertex Shade(UIVertex v, Vector2 centre, float hw, float hh)
        {
            float u = (v.position.x - centre.x) / hw;
            float w = (v.position.y - centre.y) / hh;
            Color color = v.color;
            float weight = DamageEdgeShape.Weight(_sourced, HurtFlashRules.Bearing(u, w), _source, _floor);
            float alpha = _sourced ? DamageEdgeShape.VertexAlpha(color.a, weight) : color.a;
            v.color = DamageEdgeShape.RimColour(color, alpha);
            return v;
        }
    }
}
