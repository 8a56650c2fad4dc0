// Stand-in for Unity's uGUI graphics (UnityEngine.UI): graphics keep their colour, material and
// settings, and build their mesh through OnPopulateMesh and the mesh modifiers when dirty; the
// mesh is kept on the CanvasRenderer and never drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;

        public static UIVertex simpleVert = new UIVertex
        {
            normal = new Vector3(0f, 0f, -1f),
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
        };
    }

    // Holds what a graphic built; nothing is drawn.
    public sealed class CanvasRenderer : Component
    {
        internal readonly List<UIVertex> vertices = new List<UIVertex>();
        internal readonly List<int> indices = new List<int>();
    }
}

namespace UnityEngine.UI
{
    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public class VertexHelper : System.IDisposable
    {
        private readonly List<UIVertex> _verts = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount => _verts.Count;
        public int currentIndexCount => _indices.Count;

        public void Clear()
        {
            _verts.Clear();
            _indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            UIVertex v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            _verts.Add(v);
        }

        public void AddVert(UIVertex v) { _verts.Add(v); }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) { vertex = _verts[i]; }
        public void SetUIVertex(UIVertex vertex, int i) { _verts[i] = vertex; }

        // The mesh as one vertex per triangle corner.
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            for (int i = 0; i < _indices.Count; i++) stream.Add(_verts[_indices[i]]);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            if (verts == null) return;
            int start = _verts.Count;
            _verts.AddRange(verts);
            for (int i = 0; i < verts.Count; i++) _indices.Add(start + i);
        }

        internal void CopyTo(CanvasRenderer renderer)
        {
            renderer.vertices.Clear();
            renderer.vertices.AddRange(_verts);
            renderer.indices.Clear();
            renderer.indices.AddRange(_indices);
        }

        public void Dispose() { Clear(); }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private static readonly HashSet<Graphic> s_dirty = new HashSet<Graphic>();

        private Color m_Color = Color.white;
        protected Material m_Material;
        private bool _raycastTarget = true;

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get { return _raycastTarget; } set { _raycastTarget = value; } }

        /// <summary>
        /// Unlike Unity, whose getter returns defaultMaterial when none is set, this stub can
        /// return null, and its setter marks nothing dirty.
        /// </summary>
        public virtual Material material
        {
            get { return m_Material; }
            set { m_Material = value; }
        }

        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas
        {
            get
            {
                Transform t = transform;
                while (t != null)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                    t = t.parent;
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer r = GetComponent<CanvasRenderer>();
                return r != null ? r : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        public virtual void SetVerticesDirty() { s_dirty.Add(this); }
        /// <summary>
        /// Unity marks the layout for rebuild here, and its SetAllDirty also dirties layout and
        /// material. In this stub, only vertices are ever dirtied.
        /// </summary>
        public virtual void SetLayoutDirty() { }
        public virtual void SetAllDirty() { SetVerticesDirty(); }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        protected override void OnDestroy()
        {
            s_dirty.Remove(this);
            base.OnDestroy();
        }

        // The plain quad over the rect, tinted with the colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            RectTransform rt = rectTransform;
            if (rt == null) return;
            Rect r = rt.rect;
            Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        // Builds the mesh: OnPopulateMesh, then every enabled mesh modifier on the GameObject.
        public virtual void Rebuild()
        {
            using (var vh = new VertexHelper())
            {
                OnPopulateMesh(vh);
                Component[] components = GetComponents<Component>();
                for (int i = 0; i < components.Length; i++)
                {
                    if (!(components[i] is IMeshModifier modifier)) continue;
                    if (components[i] is Behaviour b && !b.enabled) continue;
                    modifier.ModifyMesh(vh);
                }
                vh.CopyTo(canvasRenderer);
            }
        }

        // The canvases' update before a frame renders: rebuilds the dirty graphics that are active.
        internal static void RebuildDirty()
        {
            if (s_dirty.Count == 0) return;
            var dirty = new List<Graphic>(s_dirty);
            s_dirty.Clear();
            for (int i = 0; i < dirty.Count; i++)
            {
                Graphic g = dirty[i];
                if (g != null && g.IsActive()) g.Rebuild();
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        public Graphic graphic => GetComponent<Graphic>();

        public abstract void ModifyMesh(VertexHelper vh);

        protected override void OnEnable()
        {
            base.OnEnable();
            if (graphic != null) graphic.SetVerticesDirty();
        }

        protected override void OnDisable()
        {
            if (graphic != null) graphic.SetVerticesDirty();
            base.OnDisable();
        }
    }

    // Adds a copy of the mesh under it, offset by effectDistance and tinted with effectColor.
    public class Shadow : BaseMeshEffect
    {
        private Color _effectColor = new Color(0f, 0f, 0f, 0.5f);
        private Vector2 _effectDistance = new Vector2(1f, -1f);

        public Color effectColor
        {
            get { return _effectColor; }
            set { _effectColor = value; if (graphic != null) graphic.SetVerticesDirty(); }
        }

        /// <summary>
        /// Unity clamps each axis of the distance to ±600 and skips dirtying when the value is
        /// unchanged. This stub stores any value and always dirties.
        /// </summary>
        public Vector2 effectDistance
        {
            get { return _effectDistance; }
            set { _effectDistance = value; if (graphic != null) graphic.SetVerticesDirty(); }
        }

        /// <summary>
        /// In Unity, setting this dirties the graphic's vertices. In this stub it is a plain
        /// property, so a change takes effect only at the next rebuild caused by something else.
        /// </summary>
        public bool useGraphicAlpha { get; set; } = true;

        protected void ApplyShadow(List<UIVertex> verts, int start, int end, float x, float y)
        {
            for (int i = start; i < end; i++)
            {
                UIVertex v = verts[i];
                verts.Add(v);
                v.position.x += x;
                v.position.y += y;
                Color32 c = _effectColor;
                if (useGraphicAlpha) c.a = (byte)(c.a * verts[i].color.a / 255);
                v.color = c;
                verts[i] = v;
            }
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            ApplyShadow(verts, 0, verts.Count, effectDistance.x, effectDistance.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }
    }

    // Four shadows, one at each diagonal.
    public class Outline : Shadow
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            int count = verts.Count;
            float x = effectDistance.x, y = effectDistance.y;
            ApplyShadow(verts, 0, count, x, y);
            ApplyShadow(verts, verts.Count - count, verts.Count, x, -y);
            ApplyShadow(verts, verts.Count - count, verts.Count, -x, y);
            ApplyShadow(verts, verts.Count - count, verts.Count, -x, -y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }
    }
}
