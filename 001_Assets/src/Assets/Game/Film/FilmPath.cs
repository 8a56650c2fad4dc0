using System;
using UnityEngine;

namespace Solrivio.Game
{
    // A camera path through time: where the viewpoint is, and where it is aimed, at an instant.
    // A shot's path is a list of waypoints in order of rising t; between two of them the path is
    // a Catmull-Rom spline in time, which takes position and look both and nothing else.
    //
    // This is pure. No Unity runtime object, no clock, no file: a frame's viewpoint is a function
    // of t, so frame i of a shot is sample i of the path and no earlier frame is kept. The camera
    // lands exactly on waypoint 0 at t = 0 and on the last one at t = duration.
    [Serializable]
    public struct FilmWaypoint
    {
        public float T;
        public Vector3 Pos;
        public Vector3 Look;

        public FilmWaypoint(float t, Vector3 pos, Vector3 look)
        {
            T = t;
            Pos = pos;
            Look = look;
        }
    }

    public static class FilmPath
    {
        // False is an ordered list of waypoints, true is a closed path whose period is given:
        // after the last waypoint the path runs back to the first, which it reaches at t plus
        // one period.
        public static void Sample(FilmWaypoint[] path, bool loop, float period, float t, out Vector3 pos, out Vector3 look)
        {
            if (path == null || path.Length == 0)
            {
                pos = Vector3.zero;
                look = Vector3.forward;
                return;
            }
            int n = path.Length;
            if (n == 1)
            {
                pos = path[0].Pos;
                look = path[0].Look;
                return;
            }
            if (loop)
            {
                // A period at or before the last waypoint's t would leave no room for the join,
                // so it is extended by one average waypoint spacing rather than trusted.
                if (period <= path[n - 1].T) period = path[n - 1].T + (path[n - 1].T - path[0].T) / (n - 1);
                t = Wrap(t - path[0].T, period) + path[0].T;
            }
            else
            {
                if (t <= path[0].T) t = path[0].T;
                if (t >= path[n - 1].T) t = path[n - 1].T;
            }

            // The segment t lies on, found by scanning: the count is a handful of waypoints,
            // not something to search smarter than a loop.
            int segment = n - 2;
            for (int i = 0; i < n - 1; i++)
            {
                if (t < path[i + 1].T)
                {
                    segment = i;
                    break;
                }
            }
            if (loop && t >= path[n - 1].T) segment = n - 1; // the wrap interval, from the last waypoint to the first plus a period

            int a = segment;
            int b = (segment + 1) % n;
            float ta = path[a].T;
            float tb = b == 0 ? path[0].T + period : path[b].T;
            float h = tb - ta;
            if (h <= 1e-6f)
            {
                pos = path[b].Pos;
                look = path[b].Look;
                return;
            }
            float s = Mathf.Clamp01((t - ta) / h);

            // The tangents in time at both ends of the segment. A waypoint's tangent is the
            // secant across its neighbours, which is what makes an interior waypoint pass
            // through smoothly and what gives an ordered path's endpoint a one-sided tangent.
            var mpa = Tangent(path, loop, period, a, true);
            var mpb = Tangent(path, loop, period, b, true);
            var mla = Tangent(path, loop, period, a, false);
            var mlb = Tangent(path, loop, period, b, false);

            pos = Hermite(path[a].Pos, mpa, path[b].Pos, mpb, h, s);
            look = Hermite(path[a].Look, mla, path[b].Look, mlb, h, s);
        }

        // Where the camera looks as its own rotation, from one of those samples: from the
        // viewpoint toward the look point, with world up and no roll.
        public static Quaternion Rotation(Vector3 pos, Vector3 look)
        {
            Vector3 d = look - pos;
            if (d.sqrMagnitude < 1e-8f) return Quaternion.identity;
            return Quaternion.LookRotation(d.normalized, Vector3.up);
        }

        // The span of the path's domain the tool plays over: the closing period for a loop and
        // the last waypoint's t for an ordered path.
        public static float Duration(FilmWaypoint[] path, bool loop, float period)
        {
            if (path == null || path.Length == 0) return 0f;
            return loop ? period : path[path.Length - 1].T;
        }

        // The remainder of t by period, never negative, which is what makes the same t sample the
        // same point of a loop however many periods have passed and a t before waypoint 0 land at
        // its right place on the far side of the loop.
        static float Wrap(float t, float period)
        {
            if (period <= 0f) return 0f;
            float m = t % period;
            return m < 0f ? m + period : m;
        }

        // The time-derivative of position or look at waypoint i, in units per second of T.
        static Vector3 Tangent(FilmWaypoint[] p, bool loop, float period, int i, bool position)
        {
            int n = p.Length;
            int prev, next;
            float tPrev, tNext;
            if (loop)
            {
                prev = (i - 1 + n) % n;
                next = (i + 1) % n;
                tPrev = i == 0 ? p[prev].T - period : p[prev].T;
                tNext = i == n - 1 ? p[next].T + period : p[next].T;
            }
            else
            {
                prev = i > 0 ? i - 1 : i;
                next = i < n - 1 ? i + 1 : i;
                tPrev = p[prev].T;
                tNext = p[next].T;
            }
            float span = tNext - tPrev;
            if (span <= 1e-6f) return Vector3.zero;
            var before = position ? p[prev].Pos : p[prev].Look;
            var after = position ? p[next].Pos : p[next].Look;
            return (after - before) / span;
        }

        // The cubic Hermite curve between two values over a segment of width h, evaluated at s
        // in [0, 1], with the tangents in value per second: value reaches the second value at
        // s = 1 and the derivative there is m1.
        static Vector3 Hermite(Vector3 p0, Vector3 m0, Vector3 p1, Vector3 m1, float h, float s)
        {
            float s2 = s * s, s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * p0 + h10 * h * m0 + h01 * p1 + h11 * h * m1;
        }
    }
}
