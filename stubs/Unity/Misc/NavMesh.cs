// Stand-in for Unity's navigation (UnityEngine.AI, Unity.AI.Navigation): no navmesh is baked here;
// the plain mesh covers every point (its triangulation is one vertex, at the origin), a path is the
// straight line between the points asked for and a sampled position is the point itself.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
    }

    public sealed class NavMeshPath
    {
        Vector3[] _corners = Array.Empty<Vector3>();

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        internal void Set(Vector3 from, Vector3 to)
        {
            _corners = new[] { from, to };
            status = NavMeshPathStatus.PathComplete;
        }

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, _corners.Length);
            Array.Copy(_corners, results, n);
            return n;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>No baked data: the plain mesh's one vertex.</summary>
        public static NavMeshTriangulation CalculateTriangulation() => new NavMeshTriangulation
        {
            vertices = new[] { Vector3.zero },
        };

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.Set(sourcePosition, targetPosition);
            return true;
        }
    }
}

namespace Unity.AI.Navigation
{
    public class NavMeshSurface : UnityEngine.MonoBehaviour
    {
        /// <summary>Registers the surface's baked data; there is none in this build.</summary>
        public void AddData() { }
    }
}
