using System;
using System.Collections.Generic;
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>
    /// Every oriented box in a map, with a fast reject. A box may be yawed about world Y. Every test works in
    /// the box's own frame, so it is exact for axis-aligned and yawed boxes alike.
    ///
    /// <para>The bounds for the fast reject are computed once per box, when it is added, so the query loops
    /// allocate nothing.</para>
    /// </summary>
    public sealed class CollisionWorld
    {
        public IReadOnlyList<Box> Solids => _solids;
        public IReadOnlyList<Box> Ladders => _ladders;

        private readonly List<Box> _solids = new();
        private readonly List<Box> _ladders = new();
        private readonly List<Bounds3> _bounds = new(); // world AABB per solid, for the fast reject

        // A margin added to every push-out, so a resolved body rests just clear of the surface it left.
        private const float Skin = 0.001f;

        private const float GroundBand = 0.06f;                            // m below the feet a box still counts as ground

        // How many resolve passes are run. The loop exits as soon as a pass moves nothing.
        private const int MaxIterations = 6;

        // sqrt(2). Widens the body's radius for the world-axis fast reject, since a yawed box's own test can
        // reach it diagonally.
        private const float Diag = 1.4142135f;

        /// <summary>
        /// A box overhead whose side overlap is at most this much is pushed out sideways, not treated as a
        /// ceiling, so grazing an overhead edge does not drive the body down.
        /// </summary>
        private const float CeilingSideSlip = 0.08f;

        /// <summary>
        /// How far inside a box's padded horizontal edge the feet must be for the box to count as ground.
        /// </summary>
        private const float GroundEdgeShrink = 0.02f;

        private struct Bounds3 { public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ; }

        /// <summary>The results of resolving a body against the solids.</summary>
        public struct BodyResult
        {
            public bool HitWall;
            public bool HitCeiling;
            public bool PushedUp;
            public bool SteppedUp;
            public bool Unresolved;
            public bool RestoredXZ;
        }

        private static Bounds3 BoundsOf(in Box b)
        {
            // The exact world bounds of the yawed box.
            float rad = b.YawDeg * (MathF.PI / 180f);
            float c = MathF.Abs(MathF.Cos(rad)), s = MathF.Abs(MathF.Sin(rad));
            float hx = b.Half.X * c + b.Half.Z * s;
            float hz = b.Half.X * s + b.Half.Z * c;
            return new Bounds3 { MinX = b.Center.X - hx, MaxX = b.Center.X + hx, MinY = b.Center.Y - b.Half.Y, MaxY = b.Center.Y + b.Half.Y, MinZ = b.Center.Z - hz, MaxZ = b.Center.Z + hz };
        }

        public CollisionWorld() { }

        public CollisionWorld(MapLayout layout)
        {
            foreach (var b in layout.Boxes) Add(b);
        }

        public void Add(Box box)
        {
            if (box.Kind == BoxKind.Ladder) _ladders.Add(box);
            else if (box.Kind == BoxKind.Solid) { _solids.Add(box); _bounds.Add(BoundsOf(box)); }
        }

        /// <summary>
        /// Ray vs every solid, writing only the closest hit as it goes. There is no hit list to allocate,
        /// because the caller only ever wants the closest.
        /// </summary>
        public bool Raycast(Vector3 origin, Vector3 dir, float maxDist, out float dist, out Vector3 normal)
        {
            dist = maxDist; normal = Vector3.Zero; bool any = false;

            // AABB of the whole ray, built once.
            float ext = maxDist < 1e6f ? maxDist : 1e6f;
            float ex = origin.X + dir.X * ext, ey = origin.Y + dir.Y * ext, ez = origin.Z + dir.Z * ext;
            float rx0 = MathF.Min(origin.X, ex), rx1 = MathF.Max(origin.X, ex);
            float ry0 = MathF.Min(origin.Y, ey), ry1 = MathF.Max(origin.Y, ey);
            float rz0 = MathF.Min(origin.Z, ez), rz1 = MathF.Max(origin.Z, ez);

            for (int i = 0; i < _solids.Count; i++)
            {
                var b = _bounds[i];
                if (b.MinX > rx1 || b.MaxX < rx0 || b.MinY > ry1 || b.MaxY < ry0 || b.MinZ > rz1 || b.MaxZ < rz0) continue;
                if (RayBox(_solids[i], origin, dir, dist, out float t, out var n))
                { dist = t; normal = n; any = true; }
            }
            return any;
        }

        /// <summary>Convenience for callers that only need a yes/no.</summary>
        public bool Raycast(Vector3 origin, Vector3 dir, float maxDist)
            => Raycast(origin, dir, maxDist, out _, out _);

        public bool TryGetSurfaceColor(Vector3 point, out int color)
        {
            color = 0;
            float best = float.MaxValue;

            const float tolerance = 0.03f;
            const float reject = 0.042426404f; // the tolerance widened by the diagonal

            for (int i = 0; i < _solids.Count; i++)
            {
                var b = _bounds[i];
                if (point.X < b.MinX - reject || point.X > b.MaxX + reject ||
                    point.Y < b.MinY - reject || point.Y > b.MaxY + reject ||
                    point.Z < b.MinZ - reject || point.Z > b.MaxZ + reject) continue;

                var box = _solids[i];
                Vector3 local = box.ToLocal(point);
                float vertical = MathF.Abs(local.Y) - box.Half.Y;
                float horizontal = MathF.Max(MathF.Abs(local.X) - box.Half.X, MathF.Abs(local.Z) - box.Half.Z);
                float distance = MathF.Max(vertical, horizontal);
                if (distance > tolerance) continue;

                float penetration = MathF.Abs(distance);
                if (penetration < best) { best = penetration; color = box.Color; }
            }

            return best != float.MaxValue;
        }

        public bool HasLineOfSight(Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            float dist = d.Length();
            if (dist < 1e-5f) return true;
            return !Raycast(a, d / dist, dist);
        }

        /// <summary>
        /// A point swept from <paramref name="from"/> to <paramref name="to"/> against every solid padded by
        /// <paramref name="radius"/> on each side. Returns the first hit as the fraction <paramref name="t"/>
        /// of the path, with its normal.
        /// </summary>
        public bool SweepPoint(Vector3 from, Vector3 to, float radius, out float t, out Vector3 normal)
        {
            t = 1f; normal = Vector3.Zero;

            Vector3 delta = to - from;
            float len = delta.Length();
            if (len < 1e-6f) return false;

            Vector3 dir = delta / len;
            var pad = new Vector3(radius, radius, radius);
            float best = len;
            bool any = false;

            // The AABB of the whole sweep, computed once.
            float reach = radius * Diag;
            float bx = MathF.Min(from.X, to.X) - reach, BX = MathF.Max(from.X, to.X) + reach;
            float by = MathF.Min(from.Y, to.Y) - reach, BY = MathF.Max(from.Y, to.Y) + reach;
            float bz = MathF.Min(from.Z, to.Z) - reach, BZ = MathF.Max(from.Z, to.Z) + reach;

            for (int i = 0; i < _solids.Count; i++)
            {
                var a = _bounds[i];
                if (a.MinX > BX || a.MaxX < bx || a.MinY > BY || a.MaxY < by || a.MinZ > BZ || a.MaxZ < bz) continue;

                var s = _solids[i];
                s.Half += pad;

                if (RayBox(s, from, dir, best, out float along, out var enter))
                { best = along; normal = enter; any = true; }
            }

            if (any) t = best / len;
            return any;
        }

        /// <summary>
        /// Ray vs one oriented box, in the box's own frame. A ray that starts inside the box hits at distance
        /// zero, facing back along the ray.
        /// </summary>
        public static bool RayBox(in Box b, Vector3 origin, Vector3 dir, float maxDist, out float dist, out Vector3 normalWorld)
        {
            Vector3 o = b.ToLocal(origin);
            Vector3 d = SimMath.InverseRotateY(dir, b.YawDeg);
            dist = 0f; normalWorld = Vector3.Zero;

            float tMin = 0f, tMax = maxDist;
            int axis = -1;
            float sign = 0f;

            for (int i = 0; i < 3; i++)
            {
                float p = Component(o, i);
                float v = Component(d, i);
                float h = Component(b.Half, i);

                if (MathF.Abs(v) < 1e-8f)
                {
                    // Parallel to this slab: it must already be inside it.
                    if (p < -h || p > h) return false;
                    continue;
                }

                float inv = 1f / v;
                float t1 = (-h - p) * inv;
                float t2 = (h - p) * inv;
                float s = v > 0f ? -1f : 1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }

            if (axis < 0)
            {
                dist = 0f;
                normalWorld = -dir;
                return true;
            }

            dist = tMin;
            Vector3 n;
            if (axis == 0) n = new Vector3(sign, 0f, 0f);
            else if (axis == 1) n = new Vector3(0f, sign, 0f);
            else n = new Vector3(0f, 0f, sign);
            normalWorld = b.ToWorldDir(n);
            return true;
        }

        private static float Component(Vector3 v, int axis)
        {
            switch (axis)
            {
                case 0: return v.X;
                case 1: return v.Y;
                default: return v.Z;
            }
        }

        /// <summary>
        /// Pushes a standing body (feet point, radius, height) out of every solid it overlaps, stepping up onto
        /// low boxes when allowed. Passes repeat until nothing moves, up to <see cref="MaxIterations"/>.
        /// </summary>
        public BodyResult ResolveBody(ref Vector3 feet, float radius, float height, float stepOffset, bool allowStep)
        {
            var result = default(BodyResult);
            float halfHeight = height * 0.5f;
            float reach = radius * Diag;
            bool settled = false;

            for (int iteration = 0; iteration < MaxIterations; iteration++)
            {
                bool moved = false;
                for (int i = 0; i < _solids.Count; i++)
                {
                    var bb = _bounds[i];
                    if (feet.X - reach >= bb.MaxX || feet.X + reach <= bb.MinX || feet.Y >= bb.MaxY || feet.Y + height <= bb.MinY
                        || feet.Z - reach >= bb.MaxZ || feet.Z + reach <= bb.MinZ) continue;

                    var box = _solids[i];
                    Vector3 local = box.ToLocal(new Vector3(feet.X, feet.Y + halfHeight, feet.Z));
                    float extX = box.Half.X + radius;
                    float extY = box.Half.Y + halfHeight;
                    float extZ = box.Half.Z + radius;
                    float absX = MathF.Abs(local.X);
                    float absY = MathF.Abs(local.Y);
                    float absZ = MathF.Abs(local.Z);
                    if (absX >= extX || absY >= extY || absZ >= extZ) continue;

                    float penX = extX - absX;
                    float penY = extY - absY;
                    float penZ = extZ - absZ;
                    bool lateral = penX < penY || penZ < penY;

                    if (allowStep && lateral && !box.NoMantle)
                    {
                        float rise = box.Top - feet.Y;
                        if (rise > 0f && rise <= stepOffset + Skin)
                        {
                            var stepped = new Vector3(feet.X, box.Top + Skin, feet.Z);
                            if (!OverlapsAny(stepped, radius, height, i))
                            {
                                feet = stepped;
                                result.SteppedUp = true;
                                moved = true;
                                continue;
                            }
                        }
                    }

                    bool vertical = penY <= penX && penY <= penZ;
                    if (vertical && local.Y < 0f && MathF.Min(penX, penZ) <= CeilingSideSlip) vertical = false;

                    if (vertical)
                    {
                        if (local.Y >= 0f) { feet.Y += penY + Skin; result.PushedUp = true; }
                        else { feet.Y -= penY + Skin; result.HitCeiling = true; }
                    }
                    else if (penX <= penZ)
                    {
                        float side = local.X >= 0f ? 1f : -1f;
                        feet += box.ToWorldDir(new Vector3(side * (penX + Skin), 0f, 0f));
                        result.HitWall = true;
                    }
                    else
                    {
                        float side = local.Z >= 0f ? 1f : -1f;
                        feet += box.ToWorldDir(new Vector3(0f, 0f, side * (penZ + Skin)));
                        result.HitWall = true;
                    }
                    moved = true;
                }

                if (!moved) { settled = true; break; }
            }

            if (!settled && OverlapsAny(feet, radius, height, -1)) result.Unresolved = true;
            return result;
        }

        /// <summary>
        /// As <see cref="ResolveBody(ref Vector3, float, float, float, bool)"/>, but a body that cannot be
        /// resolved falls back toward <paramref name="from"/>: its XZ at the current height, a ledge it fell
        /// past, or <paramref name="from"/> itself.
        /// </summary>
        public BodyResult ResolveBody(ref Vector3 feet, Vector3 from, float radius, float height, float stepOffset, bool allowStep)
        {
            float lowY = feet.Y;
            var result = ResolveBody(ref feet, radius, height, stepOffset, allowStep);
            if (!result.Unresolved) return result;

            var restored = new Vector3(from.X, feet.Y, from.Z);
            if (!OverlapsAny(restored, radius, height, -1))
            {
                feet = restored;
            }
            else if (lowY < from.Y && LandOnLedge(from, lowY, radius, height, out var landed))
            {
                feet = landed;
                result.PushedUp = true;
            }
            else if (!OverlapsAny(from, radius, height, -1))
            {
                feet = from;
            }
            else
            {
                return result;
            }

            result.Unresolved = false;
            result.RestoredXZ = true;
            result.HitWall = true;
            return result;
        }

        private bool LandOnLedge(Vector3 from, float lowY, float radius, float height, out Vector3 landed)
        {
            landed = from;
            float reach = radius * Diag;
            int best = -1;
            float bestTop = float.NegativeInfinity;

            // The highest top between lowY and from.Y that the body stands over.
            for (int i = 0; i < _solids.Count; i++)
            {
                var bb = _bounds[i];
                if (from.X - reach >= bb.MaxX || from.X + reach <= bb.MinX || from.Z - reach >= bb.MaxZ || from.Z + reach <= bb.MinZ) continue;

                var box = _solids[i];
                float top = box.Top;
                if (top > from.Y || top <= lowY || top <= bestTop) continue;

                Vector3 local = box.ToLocal(from);
                if (MathF.Abs(local.X) >= box.Half.X + radius || MathF.Abs(local.Z) >= box.Half.Z + radius) continue;

                best = i;
                bestTop = top;
            }

            if (best < 0) return false;

            // Pull the feet in far enough that the ledge counts as ground.
            var ledge = _solids[best];
            Vector3 l = ledge.ToLocal(from);
            float limitX = ledge.Half.X + radius - GroundEdgeShrink - 0.002f;
            float limitZ = ledge.Half.Z + radius - GroundEdgeShrink - 0.002f;
            float dx = MathF.Abs(l.X) > limitX ? (l.X >= 0f ? limitX - l.X : -limitX - l.X) : 0f;
            float dz = MathF.Abs(l.Z) > limitZ ? (l.Z >= 0f ? limitZ - l.Z : -limitZ - l.Z) : 0f;
            Vector3 shift = ledge.ToWorldDir(new Vector3(dx, 0f, dz));
            landed = new Vector3(from.X + shift.X, bestTop + Skin, from.Z + shift.Z);
            return !OverlapsAny(landed, radius, height, -1);
        }

        /// <summary>Moves the feet onto the highest top within <paramref name="maxSnap"/> below them.</summary>
        public bool SnapToGround(ref Vector3 feet, float radius, float height, float maxSnap)
        {
            float best = float.NegativeInfinity;
            bool found = false;
            float reach = radius * Diag;

            for (int i = 0; i < _solids.Count; i++)
            {
                var bb = _bounds[i];
                if (feet.X - reach >= bb.MaxX || feet.X + reach <= bb.MinX || feet.Z - reach >= bb.MaxZ || feet.Z + reach <= bb.MinZ) continue;

                var box = _solids[i];
                float top = box.Top;
                if (top > feet.Y + 0.03f || top < feet.Y - maxSnap) continue;
                if (HorizontallyOver(box, feet, radius) && top > best)
                {
                    best = top;
                    found = true;
                }
            }

            if (found) feet.Y = best;
            return found;
        }

        public bool IsGrounded(Vector3 feet, float radius, float height)
        {
            float reach = radius * Diag;
            for (int i = 0; i < _solids.Count; i++)
            {
                var bb = _bounds[i];
                if (feet.X - reach >= bb.MaxX || feet.X + reach <= bb.MinX || feet.Z - reach >= bb.MaxZ || feet.Z + reach <= bb.MinZ) continue;

                var box = _solids[i];
                float top = box.Top;
                if (top > feet.Y + 0.03f || top < feet.Y - GroundBand) continue;
                if (HorizontallyOver(box, feet, radius)) return true;
            }
            return false;
        }

        private static bool HorizontallyOver(in Box b, Vector3 feet, float radius)
        {
            Vector3 local = b.ToLocal(feet);
            return MathF.Abs(local.X) < b.Half.X + radius - GroundEdgeShrink
                && MathF.Abs(local.Z) < b.Half.Z + radius - GroundEdgeShrink;
        }

        /// <summary>Whether a body of <paramref name="newHeight"/> fits standing at the feet.</summary>
        public bool HasHeadroom(Vector3 feet, float radius, float newHeight)
        {
            var raised = new Vector3(feet.X, feet.Y + GroundEdgeShrink, feet.Z);
            return !OverlapsAny(raised, radius, newHeight - GroundEdgeShrink, -1);
        }

        /// <summary>
        /// As <see cref="HasHeadroom(Vector3, float, float)"/>, but a box low enough to step onto that is only
        /// touched at its edge does not block.
        /// </summary>
        public bool HasHeadroom(Vector3 feet, float radius, float newHeight, float stepOffset)
        {
            var bottom = new Vector3(feet.X, feet.Y + GroundEdgeShrink, feet.Z);
            float h = newHeight - GroundEdgeShrink;
            float half = h * 0.5f;
            var center = new Vector3(bottom.X, bottom.Y + half, bottom.Z);
            float reach = radius * Diag;

            for (int i = 0; i < _solids.Count; i++)
            {
                var bb = _bounds[i];
                if (bottom.X - reach >= bb.MaxX || bottom.X + reach <= bb.MinX || bottom.Y >= bb.MaxY || bottom.Y + h <= bb.MinY
                    || bottom.Z - reach >= bb.MaxZ || bottom.Z + reach <= bb.MinZ) continue;

                var box = _solids[i];
                Vector3 local = box.ToLocal(center);
                float penX = box.Half.X + radius - MathF.Abs(local.X);
                float penZ = box.Half.Z + radius - MathF.Abs(local.Z);
                if (penX <= 0f || MathF.Abs(local.Y) >= box.Half.Y + half || penZ <= 0f) continue;

                bool steppableEdge = !box.NoMantle && box.Top <= feet.Y + stepOffset + Skin && MathF.Min(penX, penZ) <= 0.021f;
                if (!steppableEdge) return false;
            }
            return true;
        }

        /// <summary>Whether the body overlaps any solid other than the one at <paramref name="ignoreIndex"/>.</summary>
        public bool OverlapsAny(Vector3 feet, float radius, float height, int ignoreIndex)
        {
            float half = height * 0.5f;
            var center = new Vector3(feet.X, feet.Y + half, feet.Z);
            float reach = radius * Diag;

            for (int i = 0; i < _solids.Count; i++)
            {
                if (i == ignoreIndex) continue;

                var bb = _bounds[i];
                if (feet.X - reach >= bb.MaxX || feet.X + reach <= bb.MinX || feet.Y >= bb.MaxY || feet.Y + height <= bb.MinY
                    || feet.Z - reach >= bb.MaxZ || feet.Z + reach <= bb.MinZ) continue;

                var box = _solids[i];
                Vector3 local = box.ToLocal(center);
                if (MathF.Abs(local.X) < box.Half.X + radius && MathF.Abs(local.Y) < box.Half.Y + half && MathF.Abs(local.Z) < box.Half.Z + radius)
                    return true;
            }
            return false;
        }

        public bool OverlapsAny(Vector3 feet, float radius, float height)
            => OverlapsAny(feet, radius, height, -1);

        public bool OverlapsLadder(Vector3 feet, float radius, out Box ladder)
        {
            for (int i = 0; i < _ladders.Count; i++)
            {
                var box = _ladders[i];
                Vector3 local = box.ToLocal(feet);
                if (MathF.Abs(local.X) < box.Half.X + radius && MathF.Abs(local.Z) < box.Half.Z + radius
                    && feet.Y >= box.Bottom - 0.2f && feet.Y <= box.Top)
                {
                    ladder = box;
                    return true;
                }
            }
            ladder = default;
            return false;
        }
    }
}
