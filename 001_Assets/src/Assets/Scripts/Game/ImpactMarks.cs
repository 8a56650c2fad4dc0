/*
 * Places short-lived bullet-hole cards, plus sparks on metal, from fixed pools of quads whose
 * lifetimes two EffectRing instances track. Build must run first; until then, spawning, ticking
 * and warm-up return early. Spawn casts a short ray through the impact point against
 * CollisionWorld boxes to get the face, its palette color and the distance to the face's nearest
 * edge. SpawnOnFace then sizes, orients, tints and shows a card. Tick ages live slots, fades holes
 * late in life, shrinks sparks and hides expired cards; colors go through EffectTint on each
 * card's own material copy.
 */
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    public sealed class ImpactMarks
    {
        /// <summary>
        /// Lifetime in seconds passed to EffectRing.Claim for each hole; SparkSeconds does the same
        /// for sparks.
        /// </summary>
        public float HoleSeconds = 10f;
        /// <summary>
        /// A hole's side is drawn uniformly from this range in world units before SizeInsideFace
        /// shrinks it to fit the face.
        /// </summary>
        public float HoleSizeMin = 0.08f;
        public float HoleSizeMax = 0.12f;
        public float SparkSeconds = 0.1f;
        public float SparkSize = 0.16f;

        /// <summary>
        /// Both EffectRings and the arrays made in Build are sized from these, so each pool's ring
        /// and arrays share one capacity.
        /// </summary>
        public const int PoolSize = 96;
        public const int SparkPoolSize = 12;
        /// <summary>
        /// Share of a hole's life spent at full opacity before HoleAlpha's linear fade; with 10 s
        /// that is 6 s solid and 4 s fading.
        /// </summary>
        public const float HoleHold = 0.6f;
        public const float HoleOpacity = 0.92f;
        /// <summary>
        /// Offset along the normal that keeps a card in front of its face; sparks use twice this.
        /// </summary>
        public const float SurfaceLift = 0.006f;
        /// <summary>
        /// TryFindFace starts its 0.5-long probe this far behind the point, so the ray spans 0.25
        /// on each side of it.
        /// </summary>
        public const float ProbeBack = 0.25f;
        /// <summary>
        /// Largest random spin in degrees either way about the surface normal.
        /// </summary>
        public const float HoleSpinMax = 12f;
        /// <summary>
        /// Fitted sizes below this make SizeInsideFace return 0, so no card is shown.
        /// </summary>
        public const float HoleSizeFloor = 0.04f;

        /// <summary>
        /// Palette index that IsSeeThrough reports as see-through; faces with it get no hole.
        /// </summary>
        public const int ChainLinkIndex = 29;

        private readonly EffectRing _holes = new EffectRing(PoolSize);
        private GameObject[] _holeObjects;
        private Transform[] _holeTransforms;
        private MeshRenderer[] _holeRenderers;
        /// <summary>
        /// Spawn color per slot, kept so the fade in Tick rewrites only its alpha.
        /// </summary>
        private Color[] _holeColor;
        private readonly EffectRing _sparks = new EffectRing(SparkPoolSize);
        private GameObject[] _sparkObjects;
        private Transform[] _sparkTransforms;
        private MeshRenderer[] _sparkRenderers;
        /// <summary>
        /// Spawn scale and brightness per spark slot, the bases that Tick scales down by k.
        /// </summary>
        private float[] _sparkScale;
        private float[] _sparkBrightness;
        /// <summary>
        /// Passed to EffectTint.Set, which uses it only when a renderer's material is not a
        /// registered copy.
        /// </summary>
        private MaterialPropertyBlock _block;
        private static readonly Color SparkColor =
            new Color(1f, 0.72f, 0.34f, 1f);

        /// <summary>
        /// Counts holes placed by SpawnOnFace; sparks and rejected spawns are not counted.
        /// </summary>
        private int _made;

        public int Made { get { return _made; } }

        public EffectRing Holes { get { return _holes; } }

        /// <summary>
        /// Allocates both pools and creates every card up front, inactive; holes use the alpha
        /// material and sparks the additive one.
        /// </summary>
        public void Build(Transform root, Material alpha,
            Material additive, MaterialPropertyBlock block)
        {
            _block = block;
            _holeObjects = new GameObject[PoolSize];
            _holeTransforms = new Transform[PoolSize];
            _holeRenderers = new MeshRenderer[PoolSize];
            _holeColor = new Color[PoolSize];
            for (int i = 0; i < PoolSize; i++)
            {
                MeshRenderer mr = Card(
                    root, "Bullet Hole " + i, alpha);
                _holeObjects[i] = mr.gameObject;
                _holeTransforms[i] = mr.transform;
                _holeRenderers[i] = mr;
            }
            _sparkObjects = new GameObject[SparkPoolSize];
            _sparkTransforms = new Transform[SparkPoolSize];
            _sparkRenderers = new MeshRenderer[SparkPoolSize];
            _sparkScale = new float[SparkPoolSize];
            _sparkBrightness = new float[SparkPoolSize];
            for (int i = 0; i < SparkPoolSize; i++)
            {
                MeshRenderer mr = Card(
                    root, "Impact Spark " + i, additive);
                _sparkObjects[i] = mr.gameObject;
                _sparkTransforms[i] = mr.transform;
                _sparkRenderers[i] = mr;
            }
        }

        /// <summary>
        /// Creates one inactive quad under root with no collider and no shadows.
        /// </summary>
        internal static MeshRenderer Card(Transform root,
            string name, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = name;
            DropCollider(go);
            // Passing false keeps the quad's local transform relative to root.
            go.transform.SetParent(root, false);
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            // Each card gets its own registered copy, so EffectTint.Set writes color straight into
            // that material.
            mr.sharedMaterial = EffectTint.Own(material);
            mr.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.SetActive(false);
            return mr;
        }

        internal static void DropCollider(GameObject go)
        {
            Collider c = go.GetComponent<Collider>();
            if (c == null) return;
            // Destroy is deferred and play-mode only; outside play mode DestroyImmediate removes
            // the collider at once.
            if (Application.isPlaying) UnityEngine.Object.Destroy(c);
            else UnityEngine.Object.DestroyImmediate(c);
        }

        public bool Spawn(CollisionWorld world, Vector3 point,
            Vector3 dir, float brightness)
        {
            // Reset first so a call that finds no face leaves -1; once a face is found this holds
            // its palette color even if SpawnOnFace then declines.
            LastFaceColor = -1;
            if (_holeObjects == null) return false;
            Vector3 at, normal;
            int color;
            float edge;
            if (!TryFindFace(world, point, dir,
                out at, out normal, out color, out edge))
            {
                return false;
            }
            LastFaceColor = color;
            return SpawnOnFace(at, normal, color, brightness, edge);
        }

        public int LastFaceColor { get; private set; } = -1;

        /// <summary>
        /// An edge of float.MaxValue makes SizeInsideFace's limit infinite, so only the random size
        /// applies.
        /// </summary>
        public bool SpawnOnFace(Vector3 at, Vector3 normal,
            int color, float brightness,
            float edge = float.MaxValue)
        {
            if (_holeObjects == null) return false;
            if (IsSeeThrough(color)) return false;
            float spin = Random.Range(-HoleSpinMax, HoleSpinMax);
            float size = SizeInsideFace(
                Random.Range(HoleSizeMin, HoleSizeMax), spin,
                edge, HoleSizeFloor);
            // Zero means the face cannot hold even HoleSizeFloor at this spin, so nothing is
            // spawned or counted.
            if (size <= 0f) return false;
            SurfaceKind kind = Surfaces.Of(color);
            // All per-slot arrays are indexed by the slot Claim returns.
            int slot = _holes.Claim(HoleSeconds);
            Transform t = _holeTransforms[slot];
            // Each slot adds 0.00002 to the lift (slot 95 adds 0.0019), so overlapping holes sit
            // at distinct depths.
            t.SetPositionAndRotation(
                at + normal * (SurfaceLift + slot * 0.00002f),
                FaceRotation(normal, spin));
            t.localScale = new Vector3(size, size, size);
            Color hc = HoleColorFor(kind);
            hc.a = HoleOpacity;
            _holeColor[slot] = hc;
            EffectTint.Set(_holeRenderers[slot], hc, _block);
            _holeObjects[slot].SetActive(true);
            _made++;
            if (kind != SurfaceKind.Metal) return true;
            float sparkSpin = Random.Range(-HoleSpinMax, HoleSpinMax);
            // Sparks range from 0.8 to 1.25 times SparkSize and are fitted the same way; a failed
            // fit skips only the spark.
            float bigness = SizeInsideFace(
                SparkSize * Random.Range(0.8f, 1.25f), sparkSpin,
                edge, HoleSizeFloor);
            if (bigness > 0f)
            {
                int sslot = _sparks.Claim(SparkSeconds);
                Transform st = _sparkTransforms[sslot];
                // Twice the base lift (0.012) exceeds the largest hole lift (about 0.0079), so the
                // spark sits in front of the hole.
                st.SetPositionAndRotation(
                    at + normal * (SurfaceLift * 2f),
                    FaceRotation(normal, sparkSpin));
                st.localScale = new Vector3(bigness, bigness, bigness);
                _sparkScale[sslot] = bigness;
                _sparkBrightness[sslot] = brightness;
                TintSpark(sslot, 1f);
                _sparkObjects[sslot].SetActive(true);
            }
            return true;
        }

        public void Tick(float dt)
        {
            if (_holeObjects == null) return;
            for (int i = 0; i < PoolSize; i++)
            {
                // A false Step is treated as expiry, and the card is hidden.
                if (!_holes.Alive(i)) continue;
                if (!_holes.Step(i, dt))
                {
                    _holeObjects[i].SetActive(false);
                    continue;
                }
                float age = _holes.Age(i);
                // Before HoleHold of its life, a hole keeps its spawn color, so no tint write is
                // needed.
                if (age < _holes.MaxLife[i] * HoleHold) continue;
                Color tail = _holeColor[i];
                tail.a = HoleOpacity * HoleAlpha(age, _holes.MaxLife[i]);
                EffectTint.Set(_holeRenderers[i], tail, _block);
            }
            for (int i = 0; i < SparkPoolSize; i++)
            {
                if (!_sparks.Alive(i)) continue;
                if (!_sparks.Step(i, dt))
                {
                    _sparkObjects[i].SetActive(false);
                    continue;
                }
                // k is Life over MaxLife; scale becomes 0.5 + 0.5k of the spawn size, so k = 0.5
                // gives 75%.
                float k = _sparks.Life[i] / _sparks.MaxLife[i];
                float s = _sparkScale[i] * (0.5f + 0.5f * k);
                _sparkTransforms[i].localScale = new Vector3(s, s, s);
                TintSpark(i, k);
            }
        }

        /// <summary>
        /// RGB is scaled by brightness times k and alpha set to k, so the spark dims with k.
        /// </summary>
        private void TintSpark(int slot, float k)
        {
            Color c = SparkColor * (_sparkBrightness[slot] * k);
            c.a = k;
            EffectTint.Set(_sparkRenderers[slot], c, _block);
        }

        /// <summary>
        /// Shows every card in both pools, live or not, at one position and scale; EndWarmUp must
        /// follow to hide unused ones.
        /// </summary>
        public void WarmUp(Vector3 at, Vector3 small)
        {
            if (_holeObjects == null) return;
            for (int i = 0; i < PoolSize; i++)
            {
                _holeTransforms[i].position = at;
                _holeTransforms[i].localScale = small;
                _holeObjects[i].SetActive(true);
            }
            for (int i = 0; i < SparkPoolSize; i++)
            {
                _sparkTransforms[i].position = at;
                _sparkTransforms[i].localScale = small;
                _sparkObjects[i].SetActive(true);
            }
        }

        public void EndWarmUp()
        {
            if (_holeObjects == null) return;
            for (int i = 0; i < PoolSize; i++)
            {
                // Only slots the ring does not hold as alive are hidden, so live effects keep
                // showing.
                if (!_holes.Alive(i) && _holeObjects[i].activeSelf)
                    _holeObjects[i].SetActive(false);
            }
            for (int i = 0; i < SparkPoolSize; i++)
            {
                if (!_sparks.Alive(i) && _sparkObjects[i].activeSelf)
                    _sparkObjects[i].SetActive(false);
            }
        }

        public static bool IsSeeThrough(int paletteIndex)
        {
            return paletteIndex == ChainLinkIndex;
        }

        /// <summary>
        /// Largest side not above want that keeps a square centred on the hit inside a face whose
        /// nearest edge is edge away.
        /// </summary>
        public static float SizeInsideFace(float want, float spinDeg,
            float edge, float floor)
        {
            if (want <= 0f || edge <= 0f) return 0f;
            float a = spinDeg * Mathf.Deg2Rad;
            // A square of side s turned by angle a spans s times (|cos a| + |sin a|) along each
            // face axis: 1 at 0°, about 1.414 at 45°.
            float extent = Mathf.Abs(Mathf.Cos(a)) + Mathf.Abs(Mathf.Sin(a));
            // Half the span must not exceed edge, so s ≤ 2·edge/extent. With spin 12°, extent ≈
            // 1.186 and edge 0.04, max ≈ 0.067, so a wanted 0.10 becomes 0.067. Edge 0.02 gives ≈
            // 0.034, which is below a 0.04 floor and returns 0.
            float max = (2f * edge) / extent;
            float size = Mathf.Min(want, max);
            return size < floor ? 0f : size;
        }

        /// <summary>
        /// Full opacity until HoleHold, then a linear drop to 0 at life. With life 10 and age 8, t
        /// = 0.8, giving 1 − 0.2/0.4 = 0.5.
        /// </summary>
        public static float HoleAlpha(float age, float life)
        {
            if (life <= 0f || age >= life) return 0f;
            float t = age / life;
            if (t <= HoleHold) return 1f;
            return 1f - ((t - HoleHold) / (1f - HoleHold));
        }

        /// <summary>
        /// Dark opaque hole color per surface kind, with grey for unlisted kinds; SpawnOnFace then
        /// sets the alpha.
        /// </summary>
        public static Color HoleColorFor(SurfaceKind kind)
        {
            switch (kind)
            {
                case SurfaceKind.Wood: return new Color(0.13f, 0.08f,
                    0.04f, 1f);
                case SurfaceKind.Sand: return new Color(0.19f, 0.15f,
                    0.10f, 1f);
                case SurfaceKind.Metal: return new Color(0.05f, 0.05f,
                    0.055f, 1f);
                default: return new Color(0.07f, 0.07f, 0.07f, 1f);
            }
        }

        public static Quaternion FaceRotation(Vector3 normal,
            float spinDeg)
        {
            // LookRotation degenerates when forward is parallel to up, so near-vertical normals
            // (|y| > 0.9) use forward as the up hint.
            Vector3 up = Mathf.Abs(normal.y) > 0.9f
                ? Vector3.forward : Vector3.up;
            // Forward points into the surface, turning the built-in quad's visible side out along
            // the normal; the spin then turns it about the normal.
            return Quaternion.AngleAxis(spinDeg, normal) *
                Quaternion.LookRotation(-normal, up);
        }

        /// <summary>
        /// Same probe as the overload below, with the edge distance discarded.
        /// </summary>
        public static bool TryFindFace(CollisionWorld world, Vector3 point,
            Vector3 dir, out Vector3 at, out Vector3 normal,
            out int color)
        {
            float edge;
            return TryRay(world, point - dir.normalized * ProbeBack,
                dir, 0.5f, out at, out normal, out color, out edge);
        }

        public static bool TryFindFace(CollisionWorld world, Vector3 point,
            Vector3 dir, out Vector3 at, out Vector3 normal,
            out int color, out float edge)
        {
            return TryRay(world, point - dir.normalized * ProbeBack,
                dir, 0.5f, out at, out normal, out color, out edge);
        }

        /// <summary>
        /// Same cast as the full overload, with the edge distance discarded.
        /// </summary>
        public static bool TryRay(CollisionWorld world, Vector3 origin,
            Vector3 dir, float maxDist, out Vector3 at,
            out Vector3 normal, out int color)
        {
            float edge;
            return TryRay(world, origin, dir, maxDist,
                out at, out normal, out color, out edge);
        }

        public static bool TryRay(CollisionWorld world, Vector3 origin,
            Vector3 dir, float maxDist, out Vector3 at,
            out Vector3 normal, out int color, out float edge)
        {
            // Outputs are set before any early return, so a failure yields origin, a zero normal,
            // color 0 and edge 0.
            at = origin;
            normal = Vector3.zero;
            color = 0;
            edge = 0f;
            if (world == null || maxDist <= 0f) return false;
            float len = dir.magnitude;
            if (len < 1e-5f) return false;
            // With a unit direction, best is a distance in world units, so at = origin + dir *
            // best.
            dir /= len;
            System.Numerics.Vector3 so = SimConv.ToSim(origin);
            System.Numerics.Vector3 sd = SimConv.ToSim(dir);
            float reach = maxDist * 0.5f;
            System.Numerics.Vector3 probe = so + sd * reach;
            var solids = world.Solids;
            float best = maxDist;
            bool found = false;
            bool seeThrough = false;
            int hitIdx = -1;
            System.Numerics.Vector3 hitN = System.Numerics.Vector3.Zero;
            for (int i = 0; i < solids.Count; i++)
            {
                Box b = solids[i];
                float near = b.Half.Length() + reach;
                // Every ray point lies within reach of the midpoint probe, and every box point
                // lies within Half.Length() of the box centre; a box farther away than their sum
                // cannot be hit.
                if (System.Numerics.Vector3.DistanceSquared(
                    b.Center, probe) > near * near) continue;
                float t;
                System.Numerics.Vector3 n;
                // Passing best as the limit accepts only hits nearer than the current closest; the
                // next check keeps the first box on ties.
                if (!CollisionWorld.RayBox(in b, so, sd,
                    best, out t, out n)) continue;
                if (found && t >= best) continue;
                best = t;
                hitN = n;
                hitIdx = i;
                color = b.Color;
                seeThrough = b.Hidden;
                found = true;
            }
            // A see-through nearest box rejects the hit rather than looking past it, and a hit at
            // about zero distance (origin on or in a box) is refused.
            if (!found || seeThrough || best <= 0.0001f) return false;
            at = origin + dir * best;
            normal = SimConv.ToUnity(hitN);
            edge = FaceEdgeDistance(solids[hitIdx],
                so + sd * best);
            // Rejects a zero or degenerate normal from RayBox.
            if (normal.sqrMagnitude <= 0.5f) return false;
            return true;
        }

        public static float FaceEdgeDistance(Box box,
            System.Numerics.Vector3 hit)
        {
            System.Numerics.Vector3 l = box.ToLocal(hit);
            float wx = box.Half.X - System.Math.Abs(l.X);
            float wy = box.Half.Y - System.Math.Abs(l.Y);
            float wz = box.Half.Z - System.Math.Abs(l.Z);
            float edge;
            // The smallest slack marks the face that was hit, since the hit lies on it; that
            // face's nearest edge is the smaller of the other two slacks. Half (1, 0.5, 2) and
            // local hit (1, 0.2, −1.5) give slacks 0, 0.3 and 0.5, so edge is 0.3.
            if (wx <= wy && wx <= wz) edge =
                System.Math.Min(wy, wz);
            else if (wy <= wz) edge =
                System.Math.Min(wx, wz);
            else edge =
                System.Math.Min(wx, wy);
            // Negative slack is clamped to 0, which SizeInsideFace turns into no card.
            return edge > 0f ? edge : 0f;
        }
    }
}
