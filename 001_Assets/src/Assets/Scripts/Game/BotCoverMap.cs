using System;
using System.Collections.Generic;
using System.Numerics;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Pre-generated combat geometry for bot cover and flanking.
    /// A coarse lattice of standing observer posts, built at ensure time:
    ///  - floor grounding: posts sit on every walkable surface top in their column,
    ///  - per-post precomputed 8-way masks: a sector is full cover when the high ray hits a solid, half cover when only
    ///    the low ray does,
    ///  - spatial-grid queries: FindRetreat / FindAngleSpot look up candidate cells near the bot instead of scanning
    ///    every post, in a deterministic (distance, index) order.
    /// </summary>
    public sealed class BotCoverMap
    {
        public const float Spacing = 1.5f;
        public const float RayReach = 1.9f;
        public const float HighRayY = 1.27f;
        public const float LowRayY = 0.85f;
        public const float HeadY = 1.62f;
        public const int Sectors = 8;
        public const float SectorDeg = 45f;
        public const float QueryCell = 4f;
        public const float MaxRise = 1f;
        public const int CandidateCap = 48;
        public const int VerifyCap = 6;

        const int MaxColumns = 480;
        const int MaxFloorsPerColumn = 16;

        readonly CollisionWorld _world;
        readonly float[] _x, _y, _z;
        readonly byte[] _full, _half;
        readonly float _gx0, _gz0;
        readonly int _gnx, _gnz;
        readonly int[] _cellStart;
        readonly int[] _cellItems;
        int _candCount;
        readonly int[] _candIdx = new int[CandidateCap];
        readonly float[] _candDist = new float[CandidateCap];

        static readonly Vector3[] SectorDirs = MakeSectorDirs();

        BotCoverMap(CollisionWorld world, List<Vector3> pts, List<byte> full, List<byte> half)
        {
            _world = world;
            int n = pts.Count;
            _x = new float[n]; _y = new float[n]; _z = new float[n];
            _full = new byte[n]; _half = new byte[n];
            float maxX = float.MinValue, maxZ = float.MinValue, minX = float.MaxValue, minZ = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                _x[i] = pts[i].X; _y[i] = pts[i].Y; _z[i] = pts[i].Z;
                _full[i] = full[i]; _half[i] = half[i];
                if (_x[i] < minX) minX = _x[i];
                if (_x[i] > maxX) maxX = _x[i];
                if (_z[i] < minZ) minZ = _z[i];
                if (_z[i] > maxZ) maxZ = _z[i];
            }
            if (n == 0) { minX = minZ = 0; maxX = maxZ = 0; }

            // grid over the post cloud's extent
            _gx0 = minX; _gz0 = minZ;
            _gnx = Math.Max(1, (int)Math.Floor((maxX - minX) / QueryCell) + 1);
            _gnz = Math.Max(1, (int)Math.Floor((maxZ - minZ) / QueryCell) + 1);
            int cells = _gnx * _gnz;
            var counts = new int[cells];
            for (int i = 0; i < n; i++) counts[CellOf(_x[i], _z[i])]++;
            _cellStart = new int[cells + 1];
            for (int c = 0; c < cells; c++) _cellStart[c + 1] = _cellStart[c] + counts[c];
            _cellItems = new int[n];
            var fill = new int[cells];
            for (int i = 0; i < n; i++)
            {
                int c = CellOf(_x[i], _z[i]);
                _cellItems[_cellStart[c] + fill[c]] = i;
                fill[c]++;
            }
        }

        public CollisionWorld World { get { return _world; } }
        public int Count { get { return _x.Length; } }
        public Vector3 Point(int i) { return new Vector3(_x[i], _y[i], _z[i]); }
        public byte FullMask(int i) { return _full[i]; }
        public byte HalfMask(int i) { return _half[i]; }

        // ---- Build: grounding (on the geometric surface) + coverage + keep filter --------------------------------- ----

        /// <param name="boundsMin">Arena lower bound — each column's surfaces are the walkable solid tops under it.</param>
        /// <param name="boundsMax">Arena upper bound.</param>
        /// <param name="cfg">Bot-body clearance config (Radius / StandHeight).</param>
        /// <param name="keep">Optional filter: return false to reject a post entirely. A filter IS part of determinism
        /// if it reads runtime state, so use it only for static arena predicates.</param>
        public static BotCoverMap Build(CollisionWorld world, Vector3 boundsMin, Vector3 boundsMax, GameConfig cfg,
                                        Func<Vector3, bool> keep)
        {
            if (world == null) throw new ArgumentNullException("world");
            if (cfg == null) throw new ArgumentNullException("cfg");

            float radius = cfg.Radius, standH = cfg.StandHeight;

            var solids = world.Solids;
            int sn = solids.Count;
            var bcs = new float[sn]; var bsn = new float[sn];
            var bminX = new float[sn]; var bmaxX = new float[sn];
            var bminY = new float[sn]; var bmaxY = new float[sn];
            var bminZ = new float[sn]; var bmaxZ = new float[sn];
            for (int k = 0; k < sn; k++)
            {
                var b = solids[k];
                float rad = b.YawDeg * (MathF.PI / 180f);
                bcs[k] = MathF.Cos(rad); bsn[k] = MathF.Sin(rad);
                // yaw-aware AABB
                float ca = MathF.Abs(bcs[k]), sa = MathF.Abs(bsn[k]);
                float ex = b.Half.X * ca + b.Half.Z * sa, ez = b.Half.X * sa + b.Half.Z * ca;
                bminX[k] = b.Center.X - ex; bmaxX[k] = b.Center.X + ex;
                bminY[k] = b.Center.Y - b.Half.Y; bmaxY[k] = b.Center.Y + b.Half.Y;
                bminZ[k] = b.Center.Z - ez; bmaxZ[k] = b.Center.Z + ez;
            }

            float gx0 = boundsMin.X, gz0 = boundsMin.Z;
            int gnx = Math.Max(1, Math.Min(MaxColumns, (int)Math.Ceiling((boundsMax.X - boundsMin.X) / Spacing)));
            int gnz = Math.Max(1, Math.Min(MaxColumns, (int)Math.Ceiling((boundsMax.Z - boundsMin.Z) / Spacing)));
            int gcells = gnx * gnz;

            // grid the solids so coverage/clearance lookups only test nearby boxes; each box is expanded by the ray
            // reach plus the body radius.
            float reach = RayReach + radius + 0.05f;
            var counts = new int[gcells];
            for (int k = 0; k < sn; k++)
            {
                Span(bminX[k] - reach, bmaxX[k] + reach, gx0, gnx, out int cx0, out int cx1);
                Span(bminZ[k] - reach, bmaxZ[k] + reach, gz0, gnz, out int cz0, out int cz1);
                for (int cz = cz0; cz <= cz1; cz++)
                    for (int cx = cx0; cx <= cx1; cx++)
                        counts[cz * gnx + cx]++;
            }
            var cs2 = new int[gcells + 1];
            for (int c = 0; c < gcells; c++) cs2[c + 1] = cs2[c] + counts[c];
            var items = new int[cs2[gcells]];
            var fill = new int[gcells];
            for (int k = 0; k < sn; k++)
            {
                Span(bminX[k] - reach, bmaxX[k] + reach, gx0, gnx, out int cx0, out int cx1);
                Span(bminZ[k] - reach, bmaxZ[k] + reach, gz0, gnz, out int cz0, out int cz1);
                for (int cz = cz0; cz <= cz1; cz++)
                    for (int cx = cx0; cx <= cx1; cx++)
                    {
                        int c = cz * gnx + cx;
                        items[cs2[c] + fill[c]] = k;
                        fill[c]++;
                    }
            }

            var px = new List<Vector3>();
            var pf = new List<byte>();
            var ph = new List<byte>();
            var floors = new float[MaxFloorsPerColumn];

            float yLow = boundsMin.Y - 0.5f;
            for (int gz = 0; gz < gnz; gz++)
            {
                for (int gx = 0; gx < gnx; gx++)
                {
                    int cell = gz * gnx + gx;
                    float x = gx0 + (gx + 0.5f) * Spacing;
                    float z = gz0 + (gz + 0.5f) * Spacing;

                    // scan EVERY structural surface top over this column, not only the highest
                    int nf = 0;
                    for (int pi = cs2[cell]; pi < cs2[cell + 1]; pi++)
                    {
                        int i = items[pi];
                        if (x < bminX[i] || x > bmaxX[i] || z < bminZ[i] || z > bmaxZ[i]) continue;
                        var s = solids[i];
                        float dx = x - s.Center.X, dz = z - s.Center.Z;
                        float lx = dx * bcs[i] - dz * bsn[i], lz = dx * bsn[i] + dz * bcs[i];
                        if (Math.Abs(lx) > s.Half.X || Math.Abs(lz) > s.Half.Z) continue; // over the footprint
                        float top = bmaxY[i];
                        if (top < yLow || top > boundsMax.Y) continue;
                        bool dup = false;
                        for (int k = 0; k < nf; k++)
                            if (Math.Abs(floors[k] - top) < 0.05f) { dup = true; break; }
                        if (dup || nf >= MaxFloorsPerColumn) continue;
                        int t = nf; // sorted ascending
                        while (t > 0 && floors[t - 1] > top) { floors[t] = floors[t - 1]; t--; }
                        floors[t] = top; nf++;
                    }

                    for (int fi = 0; fi < nf; fi++)
                    {
                        float groundY = floors[fi];
                        // clearance: a player's whole body must fit at the bot's standing posture
                        if (Overlaps(solids, bcs, bsn, bminY, bmaxY, items, cs2[cell], cs2[cell + 1],
                                     x, groundY + 0.02f, z, radius, standH - 0.02f))
                            continue;

                        var spot = new Vector3(x, groundY, z);
                        byte full = 0, half = 0;
                        for (int bi = 0; bi < Sectors; bi++)
                        {
                            var dir = SectorDirs[bi];
                            if (RayHits(solids, bcs, bsn, bminY, bmaxY, items, cs2[cell], cs2[cell + 1],
                                        x, groundY + HighRayY, z, dir)) full |= (byte)(1 << bi);
                            else if (RayHits(solids, bcs, bsn, bminY, bmaxY, items, cs2[cell], cs2[cell + 1],
                                             x, groundY + LowRayY, z, dir)) half |= (byte)(1 << bi);
                        }
                        if ((full | half) == 0) continue; // nothing near — not a cover post

                        if (keep != null && !keep(spot)) continue;
                        px.Add(spot); pf.Add(full); ph.Add(half);
                    }
                }
            }
            return new BotCoverMap(world, px, pf, ph);
        }

        static void Span(float lo, float hi, float origin, int n, out int i0, out int i1)
        {
            i0 = (int)Math.Floor((lo - origin) / Spacing);
            i1 = (int)Math.Floor((hi - origin) / Spacing);
            if (i0 < 0) i0 = 0;
            if (i1 > n - 1) i1 = n - 1;
            if (i1 < i0) { i0 = 0; i1 = -1; } // empty range (extent entirely outside the grid)
        }

        static bool Overlaps(IReadOnlyList<Box> solids, float[] cs, float[] sn, float[] by0, float[] by1,
                             int[] items, int from, int to, float fx, float fy, float fz, float radius, float height)
        {
            float hh = height * 0.5f, baseY = fy + hh;
            for (int pi = from; pi < to; pi++)
            {
                int i = items[pi];
                if (fy >= by1[i] || fy + height <= by0[i]) continue;
                var s = solids[i];
                float dx = fx - s.Center.X, dz = fz - s.Center.Z;
                float lx = dx * cs[i] - dz * sn[i], lz = dx * sn[i] + dz * cs[i];
                float dy = baseY - s.Center.Y;
                if (MathF.Abs(lx) < s.Half.X + radius && MathF.Abs(dy) < s.Half.Y + hh &&
                    MathF.Abs(lz) < s.Half.Z + radius)
                    return true;
            }
            return false;
        }

        static bool RayHits(IReadOnlyList<Box> solids, float[] cs, float[] sn, float[] by0, float[] by1,
                            int[] items, int from, int to, float ox, float oy, float oz, Vector3 dir)
        {
            for (int pi = from; pi < to; pi++)
            {
                int i = items[pi];
                // only boxes whose height band strictly contains the ray can be hit by it
                if (oy <= by0[i] || oy >= by1[i]) continue;
                var s = solids[i];
                float dx = ox - s.Center.X, dz = oz - s.Center.Z;
                float lx = dx * cs[i] - dz * sn[i], lz = dx * sn[i] + dz * cs[i];
                // ray direction goes local with the same yaw rotation
                float ldx = dir.X * cs[i] - dir.Z * sn[i], ldz = dir.X * sn[i] + dir.Z * cs[i];
                if (Slab(lx, ldx, s.Half.X, lz, ldz, s.Half.Z)) return true;
            }
            return false;
        }

        static bool Slab(float ox, float dx, float hx, float oz, float dz, float hz)
        {
            float tmin = 0f, tmax = RayReach;
            if (!Axis(ox, dx, hx, ref tmin, ref tmax)) return false;
            if (!Axis(oz, dz, hz, ref tmin, ref tmax)) return false;
            return true; // the ray enters the box within RayReach
        }

        static bool Axis(float o, float d, float h, ref float tmin, ref float tmax)
        {
            if (MathF.Abs(d) < 1e-8f) return o >= -h && o <= h;
            float inv = 1f / d;
            float a = (-h - o) * inv, b = (h - o) * inv;
            if (a > b) { float sw = a; a = b; b = sw; }
            if (a > tmin) tmin = a;
            if (b < tmax) tmax = b;
            return tmin <= tmax;
        }

        // ---- Query / pick ------------------------------------------------------------------------------------------

        /// <summary>
        /// Nearest cover post (within maxDist) with full cover toward the threat, at least minThreatDist from it, where
        /// the threat cannot see the post's high ray point or head point. Verification is capped; -1 when nothing
        /// qualifies.
        /// </summary>
        public int FindRetreat(Vector3 from, Vector3 threatEye, float maxDist, float minThreatDist, int exclude)
        {
            Collect(from, maxDist, exclude);
            for (int c = 0, v = 0; c < _candCount && v < VerifyCap; c++)
            {
                int i = _candIdx[c];
                var p = Point(i);
                float tdx = threatEye.X - p.X, tdz = threatEye.Z - p.Z;
                if (tdx * tdx + tdz * tdz < minThreatDist * minThreatDist) continue;
                int toward = SectorToward(p, threatEye);
                if ((_full[i] & (1 << toward)) == 0) continue;
                v++;
                if (Hides(i, threatEye)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Nearest cover post that has LOS to <paramref name="spot"/> while either full cover sits in a neighbouring
        /// sector (with the toward sector open) or half cover sits in the toward sector — a corner to peek round.
        /// </summary>
        public int FindAngleSpot(Vector3 from, Vector3 spot, float maxDist, float eyeY)
        {
            Collect(from, maxDist, -1);
            for (int c = 0, v = 0; c < _candCount && v < VerifyCap; c++)
            {
                int i = _candIdx[c];
                var p = Point(i);
                int toward = SectorToward(p, spot);
                int side1 = (toward + Sectors - 1) % Sectors, side2 = (toward + 1) % Sectors;
                // a directional full window in an adjacent sector, with the toward sector itself uncovered — peek ROUND it
                bool fullFlank = (_full[i] & ((1 << side1) | (1 << side2))) != 0 && (_full[i] & (1 << toward)) == 0;
                bool halfSheltered = (_half[i] & (1 << toward)) != 0;
                if (!fullFlank && !halfSheltered) continue;
                v++;
                var eye = new Vector3(p.X, p.Y + eyeY, p.Z);
                if (_world.HasLineOfSight(eye, spot)) return i;
            }
            return -1;
        }

        public static int SectorOf(float yawDeg)
        {
            float y = yawDeg % 360f; if (y < 0) y += 360f;
            return (int)Math.Floor(y / SectorDeg + 0.5f) % Sectors;
        }

        public static int SectorToward(Vector3 from, Vector3 to)
        {
            float dx = to.X - from.X, dz = to.Z - from.Z;
            float yaw = MathF.Atan2(dx, dz) * (180f / MathF.PI);
            return SectorOf(yaw);
        }

        public static Vector3 SectorDir(int s) { return SectorDirs[((s % Sectors) + Sectors) % Sectors]; }

        /// <summary>True if the threat eye-point has no line of sight to the post's high ray point nor to its head
        /// point.</summary>
        public bool Hides(int i, Vector3 threatEye)
        {
            var high = new Vector3(_x[i], _y[i] + HighRayY, _z[i]);
            if (_world.HasLineOfSight(threatEye, high)) return false;
            var head = new Vector3(_x[i], _y[i] + HeadY, _z[i]);
            return !_world.HasLineOfSight(threatEye, head);
        }

        /// <summary>Gather candidate indices from the cells within maxDist of the bot, sorted by (distance²,index) — the
        /// index tiebreaker is what keeps the walk order identical to a plain scan over the point arrays.</summary>
        void Collect(Vector3 from, float maxDist, int exclude)
        {
            _candCount = 0;
            if (_x.Length == 0) return;
            float maxD2 = maxDist * maxDist;
            int cx0 = ClampX((int)Math.Floor((from.X - maxDist - _gx0) / QueryCell));
            int cx1 = ClampX((int)Math.Floor((from.X + maxDist - _gx0) / QueryCell));
            int cz0 = ClampZ((int)Math.Floor((from.Z - maxDist - _gz0) / QueryCell));
            int cz1 = ClampZ((int)Math.Floor((from.Z + maxDist - _gz0) / QueryCell));
            for (int gz = cz0; gz <= cz1; gz++)
                for (int gx = cx0; gx <= cx1; gx++)
                {
                    int cell = gz * _gnx + gx;
                    for (int pi = _cellStart[cell]; pi < _cellStart[cell + 1]; pi++)
                    {
                        int i = _cellItems[pi];
                        if (i == exclude || Math.Abs(_y[i] - from.Y) > MaxRise) continue;
                        float dx = _x[i] - from.X, dz = _z[i] - from.Z;
                        float d2 = dx * dx + dz * dz;
                        if (d2 > maxD2) continue;
                        Insert(i, d2);
                    }
                }
        }

        void Insert(int i, float d2)
        {
            int pos = _candCount;
            while (pos > 0 && (_candDist[pos - 1] > d2 || (_candDist[pos - 1] == d2 && _candIdx[pos - 1] > i)))
                pos--;
            if (pos >= CandidateCap) return;
            int last = _candCount < CandidateCap ? _candCount : CandidateCap - 1;
            for (int k = last; k > pos; k--)
            {
                _candIdx[k] = _candIdx[k - 1];
                _candDist[k] = _candDist[k - 1];
            }
            _candIdx[pos] = i;
            _candDist[pos] = d2;
            if (_candCount < CandidateCap) _candCount++;
        }

        int CellOf(float x, float z)
        {
            int gx = ClampX((int)Math.Floor((x - _gx0) / QueryCell));
            int gz = ClampZ((int)Math.Floor((z - _gz0) / QueryCell));
            return gz * _gnx + gx;
        }

        int ClampX(int c) { return c < 0 ? 0 : (c >= _gnx ? _gnx - 1 : c); }
        int ClampZ(int c) { return c < 0 ? 0 : (c >= _gnz ? _gnz - 1 : c); }

        static Vector3[] MakeSectorDirs()
        {
            var dirs = new Vector3[Sectors];
            for (int i = 0; i < Sectors; i++) dirs[i] = SimMath.DirectionFromAngles(i * SectorDeg, 0f);
            return dirs;
        }
    }
}
