using System;
using System.Collections.Generic;
using UnityEngine;
using Solrivio.Sim;
using Numerics = System.Numerics;

namespace Solrivio.Game
{
    /// <summary>
    /// The result of replaying a finished shot: the worst clearance along it and how
    /// often the look point was in sight.
    /// </summary>
    public struct FilmClearanceReport
    {
        public int Samples;
        public float Step;
        /// <summary>The smallest distance from the camera to any solid, in metres.</summary>
        public float MinClearance;
        /// <summary>The film time at which it happens.</summary>
        public float MinClearanceAt;
        public Vector3 MinClearancePos;
        public string NearestSolid;
        /// <summary>Samples from which the look point was in line of sight.</summary>
        public int LookSeen;
        /// <summary>The first film time at which the look point was not in sight, -1 if it never was.</summary>
        public float FirstBlockedAt;

        public float LookSeenFraction
        {
            get { return Samples <= 0 ? 0f : (float)LookSeen / Samples; }
        }

        public bool Passes
        {
            get
            {
                return MinClearance >= FilmClearance.MinClearanceMetres &&
                    LookSeenFraction >= FilmClearance.MinLookSeenFraction;
            }
        }

        public override string ToString()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return "clearance " + MinClearance.ToString("0.00", inv) + " m at t " +
                MinClearanceAt.ToString("0.00", inv) + " (" + (NearestSolid ?? "?") +
                ", camera " + MinClearancePos.x.ToString("0.0", inv) + "," +
                MinClearancePos.y.ToString("0.0", inv) + "," +
                MinClearancePos.z.ToString("0.0", inv) + "); look point seen " +
                (LookSeenFraction * 100f).ToString("0.0", inv) + " % of " + Samples + " samples" +
                (FirstBlockedAt >= 0f ? ", first hidden at t " + FirstBlockedAt.ToString("0.00", inv) : "");
        }
    }

    /// <summary>Replays a finished shot and measures how close the camera comes to geometry.</summary>
    public static class FilmClearance
    {
        /// <summary>The clearance the camera must keep from any solid, in metres.</summary>
        public const float MinClearanceMetres = 1.5f;
        /// <summary>
        /// The share of samples from which the look point must be in sight.
        /// </summary>
        public const float MinLookSeenFraction = 0.9f;
        /// <summary>How many samples of the path are taken per second of film.</summary>
        public const int SamplesPerSecond = 60;

        /// <summary>
        /// Distance from a point to a box, measured in the box's own space and with the
        /// box's own axes — zero inside the box.
        /// </summary>
        public static float DistanceToBox(in Box b, Numerics.Vector3 p)
        {
            Numerics.Vector3 l = b.ToLocal(p);
            float dx = Math.Max(Math.Abs(l.X) - b.Half.X, 0f);
            float dy = Math.Max(Math.Abs(l.Y) - b.Half.Y, 0f);
            float dz = Math.Max(Math.Abs(l.Z) - b.Half.Z, 0f);
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Distance from a point to the nearest part of any solid, and that solid's index
        /// in <see cref="CollisionWorld.Solids"/> (-1 when there are none).
        /// </summary>
        public static float NearestSolid(CollisionWorld world, Vector3 p, out int index)
        {
            index = -1;
            float best = float.MaxValue;
            if (world == null) return best;
            Numerics.Vector3 s = FilmMath.ToSim(p);
            IReadOnlyList<Box> boxes = world.Solids;
            for (int i = 0; i < boxes.Count; i++)
            {
                float d = DistanceToBox(boxes[i], s);
                if (d < best)
                {
                    best = d;
                    index = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Replay the finished shot and measure how close the camera comes to geometry.
        ///
        /// It walks the camera position and the look point through the same
        /// <see cref="FilmPath.Sample"/> the renderer uses, and checks the line between
        /// them against the geometry at each sample.
        /// </summary>
        public static FilmClearanceReport Check(FilmShot shot, CollisionWorld world)
        {
            var r = new FilmClearanceReport { MinClearance = float.MaxValue, FirstBlockedAt = -1f };
            if (shot == null || shot.Path == null || shot.Path.Length == 0 || world == null) return r;

            float dur = FilmPath.Duration(shot.Path, shot.Loop, shot.Seconds);

            int n = Math.Max(1, (int)Math.Ceiling(dur * SamplesPerSecond));
            r.Step = dur / n;
            for (int i = 0; i <= n; i++)
            {
                float t = dur * i / n;
                FilmPath.Sample(shot.Path, shot.Loop, shot.Seconds, t, out Vector3 pos, out Vector3 look);

                int idx;
                float d = NearestSolid(world, pos, out idx);
                if (d < r.MinClearance)
                {
                    r.MinClearance = d;
                    r.MinClearanceAt = t;
                    r.MinClearancePos = pos;
                    r.NearestSolid = idx >= 0 ? world.Solids[idx].Name : null;
                }

                if (world.HasLineOfSight(FilmMath.ToSim(pos), FilmMath.ToSim(look))) r.LookSeen++;
                else if (r.FirstBlockedAt < 0f) r.FirstBlockedAt = t;
                r.Samples++;
            }
            return r;
        }
    }
}
