// Stand-in for Unity's Renderer and MeshRenderer: keep their material, property block and shadow
// settings and report world bounds from the mesh beside them; nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        Material[] _materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;

        /// <summary>The first of the renderer's materials.</summary>
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        /// <summary>One material per sub-mesh.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.Clear();
            if (properties == null) return;
            foreach (var kv in properties.Colors) _block.Colors[kv.Key] = kv.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var kv in _block.Colors) dest.Colors[kv.Key] = kv.Value;
        }

        /// <summary>The world-space box around the mesh beside this renderer (a point at the
        /// transform's position when there is none).</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                var world = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(
                        c.x + ((i & 1) != 0 ? e.x : -e.x),
                        c.y + ((i & 2) != 0 ? e.y : -e.y),
                        c.z + ((i & 4) != 0 ? e.z : -e.z));
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }
}
