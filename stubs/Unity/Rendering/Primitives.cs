// Stand-in for Unity's GameObject.CreatePrimitive: a GameObject with a MeshFilter holding the
// built-in mesh of that shape (real vertices, normals, uvs, tangents, clockwise front faces) and
// a MeshRenderer with the default lit material. No collider: the stand-in has no physics.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> PrimitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material _defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (!PrimitiveMeshes.TryGetValue(type, out Mesh mesh) || mesh == null)
                PrimitiveMeshes[type] = mesh = PrimitiveMesh.Build(type);
            if (_defaultMaterial == null)
                _defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = _defaultMaterial;
            return go;
        }
    }

    static class PrimitiveMesh
    {
        sealed class Builder
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector4> T = new List<Vector4>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<int> Tri = new List<int>();

            public int Add(Vector3 p, Vector3 n, Vector3 tangent, Vector2 uv)
            {
                V.Add(p);
                N.Add(n);
                T.Add(new Vector4(tangent.x, tangent.y, tangent.z, -1f));
                UV.Add(uv);
                return V.Count - 1;
            }

            /// <summary>A face seen from outside along -n, with `up` its upward edge direction.</summary>
            public void Quad(Vector3 centre, Vector3 n, Vector3 up, float halfWidth, float halfHeight)
            {
                Vector3 right = Vector3.Cross(up, -n);
                int bl = Add(centre - right * halfWidth - up * halfHeight, n, right, new Vector2(0f, 0f));
                int br = Add(centre + right * halfWidth - up * halfHeight, n, right, new Vector2(1f, 0f));
                int tl = Add(centre - right * halfWidth + up * halfHeight, n, right, new Vector2(0f, 1f));
                int tr = Add(centre + right * halfWidth + up * halfHeight, n, right, new Vector2(1f, 1f));
                Tri.Add(bl); Tri.Add(tl); Tri.Add(br);
                Tri.Add(tl); Tri.Add(tr); Tri.Add(br);
            }

            public Mesh Build(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(V);
                mesh.SetNormals(N);
                mesh.SetTangents(T);
                mesh.SetUVs(0, UV);
                mesh.SetTriangles(Tri, 0, true);
                return mesh;
            }
        }

        public static Mesh Build(PrimitiveType type)
        {
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    // unit cube about the origin
                    b.Quad(new Vector3(0f, 0f, 0.5f), Vector3.forward, Vector3.up, 0.5f, 0.5f);
                    b.Quad(new Vector3(0f, 0f, -0.5f), Vector3.back, Vector3.up, 0.5f, 0.5f);
                    b.Quad(new Vector3(0.5f, 0f, 0f), Vector3.right, Vector3.up, 0.5f, 0.5f);
                    b.Quad(new Vector3(-0.5f, 0f, 0f), Vector3.left, Vector3.up, 0.5f, 0.5f);
                    b.Quad(new Vector3(0f, 0.5f, 0f), Vector3.up, Vector3.forward, 0.5f, 0.5f);
                    b.Quad(new Vector3(0f, -0.5f, 0f), Vector3.down, Vector3.back, 0.5f, 0.5f);
                    return b.Build("Cube");
                case PrimitiveType.Quad:
                    // 1x1 in the XY plane, facing -Z
                    b.Quad(Vector3.zero, Vector3.back, Vector3.up, 0.5f, 0.5f);
                    return b.Build("Quad");
                case PrimitiveType.Cylinder:
                    Cylinder(b, 20);
                    return b.Build("Cylinder");
                // Only Cube, Quad and Cylinder get a mesh here; Sphere, Capsule, Plane and any
                // other type throw NotSupportedException, whereas Unity builds a mesh for every
                // PrimitiveType.
                default:
                    throw new NotSupportedException("no built-in mesh for " + type + " in this stand-in");
            }
        }

        // radius 0.5, from y = -1 to y = 1
        static void Cylinder(Builder b, int segments)
        {
            const float Radius = 0.5f;
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * 2f * Mathf.PI / segments, a1 = (i + 1) * 2f * Mathf.PI / segments;
                Vector3 d0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)), d1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                Vector3 t0 = new Vector3(-d0.z, 0f, d0.x), t1 = new Vector3(-d1.z, 0f, d1.x);
                float u0 = (float)i / segments, u1 = (float)(i + 1) / segments;
                int bl = b.Add(d0 * Radius + Vector3.down, d0, t0, new Vector2(u0, 0f));
                int br = b.Add(d1 * Radius + Vector3.down, d1, t1, new Vector2(u1, 0f));
                int tl = b.Add(d0 * Radius + Vector3.up, d0, t0, new Vector2(u0, 1f));
                int tr = b.Add(d1 * Radius + Vector3.up, d1, t1, new Vector2(u1, 1f));
                b.Tri.Add(bl); b.Tri.Add(tl); b.Tri.Add(br);
                b.Tri.Add(tl); b.Tri.Add(tr); b.Tri.Add(br);

                for (int cap = 0; cap < 2; cap++)
                {
                    Vector3 n = cap == 0 ? Vector3.up : Vector3.down;
                    int c = b.Add(n, n, Vector3.right, new Vector2(0.5f, 0.5f));
                    int p0 = b.Add(d0 * Radius + n, n, Vector3.right, new Vector2(0.5f + d0.x * 0.5f, 0.5f + d0.z * 0.5f));
                    int p1 = b.Add(d1 * Radius + n, n, Vector3.right, new Vector2(0.5f + d1.x * 0.5f, 0.5f + d1.z * 0.5f));
                    // top: (c, p1, p0) faces up; bottom: (c, p0, p1) faces down
                    b.Tri.Add(c);
                    b.Tri.Add(cap == 0 ? p1 : p0);
                    b.Tri.Add(cap == 0 ? p0 : p1);
                }
            }
        }
    }
}
