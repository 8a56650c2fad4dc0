using System.Collections.Generic;
using System.Numerics;
using UnityEngine;
using Solrivio.Sim;
using Vector3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    /// <summary>
    /// Range-bowl lookup of NAMED map markers in the map layout. A marker that is not
    /// in the layout is a warning, once per name, and the station that wanted it is
    /// off; nothing is invented.
    /// </summary>
    public static class RangeMarkers
    {
        static readonly HashSet<string> _warned = new HashSet<string>();

        public static bool TryGet(string name, out Marker marker)
        {
            var runner = GameRunner.Instance;
            return TryGet(runner != null ? runner.Layout : null, name, out marker);
        }

        /// <summary>Looks the marker up in the given layout rather than the running
        /// map's.</summary>
        public static bool TryGet(MapLayout layout, string name, out Marker marker)
        {
            marker = default;
            if (layout == null) return false;

            if (layout.TryGetMarker(name, out marker))
                return true;

            Missing(name);
            return false;
        }

        /// <summary>Data not found (and not in the layout) — a Warning, once per name.</summary>
        public static void Missing(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (!_warned.Add(name)) return;

            Debug.LogWarning($"[Solrivio] Range: no marker named '{name}'. " +
                             "That station is switched off until the spec has one.");
        }

        public static UnityEngine.Vector3 Unity(in Marker m)
        {
            return new UnityEngine.Vector3(m.Position.X, m.Position.Y, m.Position.Z);
        }

        /// <summary>
        /// Index of the point nearest to <paramref name="feet"/> in the ground plane
        /// that lies within <paramref name="radius"/>, or -1 if none is in reach.
        ///
        /// Several pickups can be in reach at once, so a station asks which one the
        /// player is at. Pure function.
        /// </summary>
        public static int NearestWithin(IReadOnlyList<Vector3> points, Vector3 feet, float radius)
        {
            if (points == null || radius <= 0f) return -1;

            int best = -1;
            float limit = radius * radius;
            float bestFlat = 0f;
            for (int i = 0; i < points.Count; i++)
            {
                float dx = points[i].X - feet.X;
                float dz = points[i].Z - feet.Z;
                float d = dx * dx + dz * dz;
                if (d > limit) continue;

                // strictly nearer only — equal distances keep the earlier point
                if (best < 0 || d < bestFlat)
                {
                    bestFlat = d;
                    best = i;
                }
            }
            return best;
        }
    }
}
