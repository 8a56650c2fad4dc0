// Stand-in for Unity's Mesh, MeshFilter and CombineInstance: keeps the geometry the game builds and
// computes bounds, normals and combined meshes for real; nothing is uploaded or drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        Vector3[] _normals = Array.Empty<Vector3>();
        Vector4[] _tangents = Array.Empty<Vector4>();
        Vector2[] _uv = Array.Empty<Vector2>();
        List<int[]> _subMeshes = new List<int[]> { Array.Empty<int>() };

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        /// <summary>Meshes made at run time keep their data readable.</summary>
        public bool isReadable => true;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>(); RecalculateBounds(); }
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])_tangents.Clone();
            set => _tangents = value != null ? (Vector4[])value.Clone() : Array.Empty<Vector4>();
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = value != null ? (Vector2[])value.Clone() : Array.Empty<Vector2>();
        }

        /// <summary>Every sub-mesh's triangles in one list; setting it leaves a single sub-mesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < _subMeshes.Count; i++) all.AddRange(_subMeshes[i]);
                return all.ToArray();
            }
            set
            {
                // Here, bad indices throw an ArgumentException before anything is stored, whereas
                // Unity logs an error and does not throw.
                CheckIndices(value);
                _subMeshes = new List<int[]> { value != null ? (int[])value.Clone() : Array.Empty<int>() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (_subMeshes.Count < value) _subMeshes.Add(Array.Empty<int>());
                if (_subMeshes.Count > value) _subMeshes.RemoveRange(value, _subMeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count) throw new IndexOutOfRangeException("submesh " + submesh + " of " + _subMeshes.Count);
            return (int[])_subMeshes[submesh].Clone();
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();

        /// <summary>
        /// Any other channel is dropped here, whereas Unity keeps it as uv2 and higher.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // only the first channel is read back by the game
            if (channel == 0) uv = uvs?.ToArray();
        }

        public void SetTriangles(List<int> indices, int submesh, bool calculateBounds = true) =>
            SetTriangles(indices?.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] indices, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count) throw new IndexOutOfRangeException("submesh " + submesh + " of " + _subMeshes.Count);
            // The same check as the triangles setter applies: here a count not divisible by three,
            // or an index outside the current vertices, throws, whereas Unity logs an error.
            CheckIndices(indices);
            _subMeshes[submesh] = indices != null ? (int[])indices.Clone() : Array.Empty<int>();
            if (calculateBounds) RecalculateBounds();
        }

        void CheckIndices(int[] indices)
        {
            if (indices == null) return;
            if (indices.Length % 3 != 0) throw new ArgumentException("triangle index count must be a multiple of 3");
            for (int i = 0; i < indices.Length; i++)
                if (indices[i] < 0 || indices[i] >= _vertices.Length)
                    throw new ArgumentException("triangle index " + indices[i] + " is out of the " + _vertices.Length + " vertices");
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            for (int i = 1; i < _vertices.Length; i++)
            {
                min = Vector3.Min(min, _vertices[i]);
                max = Vector3.Max(max, _vertices[i]);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex (shared vertices smooth, split ones stay hard).</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[_vertices.Length];
            for (int s = 0; s < _subMeshes.Count; s++)
            {
                int[] t = _subMeshes[s];
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    Vector3 a = _vertices[t[k]], b = _vertices[t[k + 1]], c = _vertices[t[k + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    sum[t[k]] += n;
                    sum[t[k + 1]] += n;
                    sum[t[k + 2]] += n;
                }
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            _normals = sum;
        }

        /// <summary>Appends every instance's geometry (moved by its matrix when useMatrices), into one
        /// sub-mesh when mergeSubMeshes, else one sub-mesh per instance.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tans = new List<Vector4>();
            var uvs = new List<Vector2>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            bool allNormals = true, allTangents = true, allUvs = true;
            for (int i = 0; i < combine.Length; i++)
            {
                Mesh m = combine[i].mesh;
                if (m == null) continue;
                allNormals &= m._normals.Length == m._vertices.Length;
                allTangents &= m._tangents.Length == m._vertices.Length;
                allUvs &= m._uv.Length == m._vertices.Length;
            }
            for (int i = 0; i < combine.Length; i++)
            {
                Mesh m = combine[i].mesh;
                if (m == null) continue;
                Matrix4x4 mx = useMatrices ? combine[i].transform : Matrix4x4.identity;
                Matrix4x4 nx = mx.inverse.transpose;
                int baseVertex = verts.Count;
                for (int v = 0; v < m._vertices.Length; v++)
                {
                    verts.Add(mx.MultiplyPoint3x4(m._vertices[v]));
                    if (allNormals) norms.Add(nx.MultiplyVector(m._normals[v]).normalized);
                    if (allTangents)
                    {
                        Vector4 t = m._tangents[v];
                        Vector3 d = mx.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                        tans.Add(new Vector4(d.x, d.y, d.z, t.w));
                    }
                    if (allUvs) uvs.Add(m._uv[v]);
                }
                int sub = combine[i].subMeshIndex;
                int[] src = sub >= 0 && sub < m._subMeshes.Count ? m._subMeshes[sub] : Array.Empty<int>();
                var moved = new int[src.Length];
                for (int k = 0; k < src.Length; k++) moved[k] = src[k] + baseVertex;
                if (mergeSubMeshes) merged.AddRange(moved);
                else subs.Add(moved);
            }
            if (mergeSubMeshes) subs.Add(merged.ToArray());
            if (subs.Count == 0) subs.Add(Array.Empty<int>());
            if (verts.Count > 65535 && indexFormat == IndexFormat.UInt16)
                throw new InvalidOperationException("combined mesh has " + verts.Count + " vertices, more than a 16-bit index format holds");
            _vertices = verts.ToArray();
            _normals = norms.ToArray();
            _tangents = tans.ToArray();
            _uv = uvs.ToArray();
            _subMeshes = subs;
            RecalculateBounds();
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
