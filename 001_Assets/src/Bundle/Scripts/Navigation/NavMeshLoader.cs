using System;
using System.Collections.Generic;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace Solrivio.Game
{
    /// <summary>
    /// The production <see cref="IBotNavigation"/>: a thin wrapper over Unity's
    /// navmesh.
    ///
    /// The map scene owns the built navmesh data. This component publishes itself
    /// as the runner's navigation provider through
    /// <see cref="GameRunner.OnRunnerCreated"/>. It checks for usable navmesh
    /// geometry when enabled, at Start and whenever a runner is created, then
    /// goes quiet once ready.
    ///
    /// Random points come from a fixed-seed generator, so the same sequence of
    /// queries on the same baked scene yields the same points.
    /// </summary>
    public sealed class NavMeshLoader : MonoBehaviour, IBotNavigation
    {
        const int MaxCorners = 128;
        const int RandomPointTries = 10;
        const float RandomPointSnap = 2f;
        const int RandomSeed = 20260906;

        readonly Vector3[] _corners = new Vector3[MaxCorners];
        readonly System.Random _rng = new System.Random(RandomSeed);

        NavMeshPath _path;
        NavMeshSurface _surface;
        bool _published;
        bool _warned;

        public bool IsReady { get; private set; }

        /// <summary>
        /// Attach once when the runner is born, unless a loader already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (FindAnyObjectByType<NavMeshLoader>() == null)
                    r.gameObject.AddComponent<NavMeshLoader>();
            };
        }

        void Awake()
        {
            _surface = GetComponent<NavMeshSurface>();
            _path ??= new NavMeshPath();
        }

        NavMeshPath Path()
        {
            _path ??= new NavMeshPath();
            return _path;
        }

        void OnEnable()
        {
            GameRunner.OnRunnerCreated += OnRunnerCreated;
            TryBecomeReady(warnOnFailure: false);
            Publish();
        }

        void Start()
        {
            TryBecomeReady(warnOnFailure: true);
            Publish();
        }

        void OnDisable()
        {
            GameRunner.OnRunnerCreated -= OnRunnerCreated;
            var runner = GameRunner.Instance;
            if (runner != null && ReferenceEquals(runner.Navigation, this))
                runner.Navigation = null;
            _published = false;
        }

        void OnRunnerCreated(GameRunner runner)
        {
            TryBecomeReady(warnOnFailure: false);
            Publish();
        }

        void TryBecomeReady(bool warnOnFailure)
        {
            if (IsReady)
                return;

            // A surface component on this object registers its baked data
            // without baking it again.
            if (_surface != null) _surface.AddData();

            var triangulation = NavMesh.CalculateTriangulation();
            if (triangulation.vertices == null || triangulation.vertices.Length == 0)
            {
                if (warnOnFailure) Warn("no NavMesh is loaded in this scene");
                return;
            }

            // Loaded but useless (empty or stale data) is the same as none.
            if (!NavMesh.SamplePosition(triangulation.vertices[0], out _, 1f, NavMesh.AllAreas))
            {
                if (warnOnFailure) Warn("a NavMesh is loaded but does not answer queries");
                return;
            }

            IsReady = true;
        }

        void Publish()
        {
            if (!IsReady || _published)
                return;

            // The creation event and Awake/OnEnable can both reach here in either
            // order. Publish only once.
            var runner = GameRunner.Instance;
            if (runner == null)
                return;

            runner.Navigation = this;
            _published = true;
        }

        void Warn(string reason)
        {
            if (_warned) return;
            _warned = true;
            Debug.LogWarning("[Solrivio] Bot navigation unavailable: " + reason +
                             ". Rebuild the scenes (Solrivio/Build All Scenes) to bake one.");
        }

        // --- IBotNavigation ---------------------------------------------------

        public bool TryGetRandomPoint(Vector3 near, float radius, out Vector3 point)
        {
            point = near;
            if (!IsReady) return false;

            var path = Path();
            for (int i = 0; i < RandomPointTries; i++)
            {
                // Polar around `near`, projected onto the mesh. The angle/distance
                // pair is uniform over the disk; the probe height varies per try.
                double angle = _rng.NextDouble() * Math.PI * 2.0;
                float dist = radius * Mathf.Sqrt((float)_rng.NextDouble());
                var probe = near + new Vector3(
                    (float)Math.Cos(angle) * dist, 3f * (i % 4), (float)Math.Sin(angle) * dist);

                if (!NavMesh.SamplePosition(probe, out var hit, RandomPointSnap, NavMesh.AllAreas))
                    continue;

                // Only hand out points the mover could actually reach from here.
                if (!NavMesh.CalculatePath(near, hit.position, NavMesh.AllAreas, path)) continue;
                if (path.status != NavMeshPathStatus.PathComplete) continue;

                point = hit.position;
                return true;
            }
            return false;
        }

        public bool TryPath(Vector3 from, Vector3 to, List<Vector3> cornersOut)
        {
            cornersOut.Clear();
            if (!IsReady) return false;

            var path = Path();
            if (!NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path)) return false;
            if (path.status != NavMeshPathStatus.PathComplete) return false;

            int n = path.GetCornersNonAlloc(_corners);
            for (int i = 1; i < n; i++) // drop the start, which is where we are
                cornersOut.Add(_corners[i]);
            return cornersOut.Count > 0;
        }

        public bool TrySample(Vector3 position, float maxDistance, out Vector3 onMesh)
        {
            onMesh = position;
            if (!IsReady) return false;
            if (!NavMesh.SamplePosition(position, out var hit, maxDistance, NavMesh.AllAreas))
                return false;
            onMesh = hit.position;
            return true;
        }
    }
}
