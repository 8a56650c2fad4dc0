using System;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Solrivio.Game
{
    /// <summary>
    /// Every ground-held streak's own picture: the ambient impact columns AND the shells still falling.
    ///
    /// The columns and shells are timed from the call's tick in seconds (StrikeSim.ImpactTick over the
    /// tick rate), so a shell lands where and when its column starts.  Nothing drawn here is read by the
    /// sim: state is copied on each tick and drawn from Update.
    /// </summary>
    public sealed class StreakGroundViews
    {
        /// <summary>Calls drawn at once.</summary>
        public const int ViewSlots = 4;
        /// <summary>Impacts drawn per call, one shell each.</summary>
        public const int MaxImpacts = 4;

        // ---- the shell: where it is and how long it has been falling -------------------------------
        /// <summary>Height a shell falls from.</summary>
        public const float ShellStartHeight = 60f;
        /// <summary>Fall speed.  Horizontal speed is zero, so the fall is the whole story and the trail
        /// is vertical.</summary>
        public const float ShellSpeed = 90f;
        /// <summary>ShellStartHeight / ShellSpeed, in seconds.</summary>
        public const float ShellFallSeconds = 0.6666667f;
        public const float ShellWidth = 0.15f;
        public const float ShellLength = 0.6f;
        /// <summary>Longest trail behind a shell.</summary>
        public const float TrailMax = 4f;
        public const float TrailWidth = 0.05f;

        // ---- the column: the sim's own timing ------------------------------------------------------
        /// <summary>One cube every this, out of <see cref="ColumnCubesPerSlot"/> the call was dealt.</summary>
        public const float ColumnStepSeconds = 0.3f;
        /// <summary>How long one cube lives before it starts over.</summary>
        public const float ColumnCubeSeconds = 3f;
        public const int ColumnCubesPerSlot = 10;
        public const float ColumnRise = 0.6f;
        public const float ColumnSizeStart = 0.3f;
        public const float ColumnSizeEnd = 1.2f;
        public const float ColumnLingerSeconds = 1f;
        public const float ColumnFadeOutSeconds = 0.5f;

        // ---- outside the sim: the volume and the fade -----------------------------------------------
        public const float ColumnOpacity = 0.6f;
        public const float ColumnFadeIn = 0.1f;
        public const float ColumnFadeOutFrom = 0.6f;

        public const float ColumnJitter = 0.2f;
        public const float ColumnSpin = 25f;

        /// <summary>Slots \u00d7 cubes: the most columns that can live at once.</summary>
        public const int ColumnPoolSize = ViewSlots * ColumnCubesPerSlot;
        public const int ShellPoolSize = 8;

        /// <summary>Blast scale for a streak's impact.</summary>
        public const float BlastScale = 1.15f;

        /// <summary>Shake at zero distance from a mortar impact.</summary>
        public const float MortarShakeScale = 1f;
        /// <summary>Shake at zero distance from a ground strike impact.</summary>
        public const float BombShakeScale = 0.6f;

        /// <summary>A call gone from the sim more than this many ticks before its last impact counts as
        /// cancelled and is erased at once.</summary>
        public const int CancelGraceTicks = 2;

        const int PaletteRed = 2;
        const int PaletteNearBlack = 9;
        const int MortarSlotTag = -5;
        const int GroundStrikeSlotTag = -6;
        const float ColumnTipMin = 18f;
        const float ColumnTipMax = 40f;
        static readonly Color TrailColour = new Color(1.0f, 0.72f, 0.38f, 1f);

        // ---- the clock, in seconds --------------------------------------------------------------------
        public static float ImpactSeconds(Sim.GameConfig cfg, StrikeKind kind, int index) =>
            StrikeSim.ImpactTick(cfg, kind, index) / cfg.TickRate;

        public static float LastImpactSeconds(Sim.GameConfig cfg, StrikeKind kind)
        {
            int n = StrikeSim.ImpactCount(cfg, kind);
            return n <= 0 ? 0f : ImpactSeconds(cfg, kind, n - 1);
        }

        /// <summary>When the last cube has finished: the final impact, plus the lingering column for a
        /// mortar.</summary>
        public static float ColumnEndSeconds(Sim.GameConfig cfg, StrikeKind kind) =>
            LastImpactSeconds(cfg, kind)
            + (kind == StrikeKind.Mortar ? ColumnLingerSeconds : 0f);

        /// <summary>Whether a shell for that impact is falling now.  One that landed is a column, not a
        /// shell.</summary>
        public static bool InFlight(float secondsToImpact, float fallSeconds) =>
            secondsToImpact > 0f && secondsToImpact <= fallSeconds;

        /// <summary>Height above the ground for the time left.  Linear.</summary>
        public static float ShellHeight(float secondsToImpact) => secondsToImpact * ShellSpeed;

        /// <summary>How far the shell has come, which is how long its trail is.</summary>
        public static float TrailLength(float secondsToImpact) =>
            Mathf.Clamp((ShellFallSeconds - secondsToImpact) * ShellSpeed, 0f, TrailMax);

        /// <summary>
        /// Whether a cube is out at <paramref name="seconds"/> and, if so, how old it is and which of
        /// its lives it is in.  Past the end no cube is out.
        /// </summary>
        public static bool ColumnCube(float seconds, float endSeconds, int cube, out float age, out int cycle)
        {
            age = 0f;
            cycle = 0;
            if (seconds > endSeconds)
            {
                return false;
            }
            float t = seconds - cube * ColumnStepSeconds;
            if (t < 0f)
            {
                return false;
            }
            cycle = (int)(t / ColumnCubeSeconds);
            age = t - cycle * ColumnCubeSeconds;
            return true;
        }

        public static float ColumnSize(float age) =>
            Mathf.Lerp(ColumnSizeStart, ColumnSizeEnd, Mathf.Clamp01(age / ColumnCubeSeconds));

        /// <summary>Rises with age, and every cube stands on the ground.</summary>
        public static float ColumnCentreHeight(float age) => age * ColumnRise + ColumnSize(age) * 0.5f;

        /// <summary>Faded in over the first tenth of the cube's life, out over its last four tenths, and
        /// out as the column ends.</summary>
        public static float ColumnAlpha(float age, float seconds, float endSeconds)
        {
            float life = Mathf.Clamp01(age / ColumnCubeSeconds);
            float body = life < ColumnFadeIn ? life / ColumnFadeIn
                : life <= ColumnFadeOutFrom ? 1f
                : 1f - (life - ColumnFadeOutFrom) / (1f - ColumnFadeOutFrom);
            float lingering = Mathf.Clamp01((endSeconds - seconds) / ColumnFadeOutSeconds);
            return ColumnOpacity * body * lingering;
        }

        public static float BlastScaleFor(int slotTag) =>
            slotTag == MortarSlotTag || slotTag == GroundStrikeSlotTag ? BlastScale : 1f;

        /// <summary>Full at <paramref name="full"/> and nearer, 0 at and past <paramref name="max"/>.</summary>
        public static float ShakeStrength(float distance, float full, float max, float scale) =>
            Mathf.Clamp01(Mathf.InverseLerp(max, full, distance)) * scale;

        public static float ShakeScaleFor(int slotTag)
        {
            if (slotTag == MortarSlotTag)
            {
                return MortarShakeScale;
            }
            if (slotTag == GroundStrikeSlotTag)
            {
                return BombShakeScale;
            }
            return 0f;
        }

        /// <summary>Columns of one call must not march in step.</summary>
        public static uint Scramble(int strikeId, int cube, int cycle)
        {
            int h = strikeId * 73856093 ^ cube * 19349663 ^ cycle * 83492791;
            h = (h ^ (int)((uint)h >> 16)) * unchecked((int)0x7feb352d);
            h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x846ca68b);
            return (uint)(h ^ (int)((uint)h >> 16));
        }

        public static float Unit(uint hash, int shift) => ((hash >> shift) & 0xFF) / 255f;

        // ---- engine-free -----------------------------------------------------------------------------

        readonly Strike[] _strike = new Strike[ViewSlots];
        readonly bool[] _used = new bool[ViewSlots];
        readonly bool[] _seen = new bool[ViewSlots];
        // The last impact and the end of the column, in ticks (CallTick + ImpactTick).
        readonly int[] _lastImpactTick = new int[ViewSlots];
        readonly int[] _endTick = new int[ViewSlots];
        // The ground under each impact, which is what lands the shell (StrikeSim.LandingPoint).
        readonly float[] _landY = new float[ViewSlots * MaxImpacts];

        float _rate = 128f;
        int _lastTick = int.MinValue;

        public Transform Viewer;
        public PlayerCamera Shaker;
        Sim.GameConfig _cfg;
        int _tick;

        public int UsedSlots
        {
            get
            {
                int n = 0;
                for (int i = 0; i < ViewSlots; i++)
                {
                    if (_used[i])
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        public int LiveColumnCubes => _cubesShown;
        public int LiveShells => _shellsShown;

        // ---- drawing / lifetime -----------------------------------------------------------------------

        Transform _root;
        bool _built;
        Transform[] _cubeT;
        GameObject[] _cubeGo;
        MeshRenderer[] _cubeR;
        int _cubesShown;

        Transform[] _shellT;
        GameObject[] _shellGo;
        Transform[] _trailT;
        GameObject[] _trailGo;
        int _shellsShown;
        MaterialPropertyBlock _block;

        public bool IsBuilt => _built;

        /// <summary>Builds the pools of column cubes, shells and trails under <paramref name="parent"/>.</summary>
        public bool Build(Transform parent, Material solid, Material alphaCube, Material additive)
        {
            if (_built)
            {
                return true;
            }

            // Nothing to draw when headless.
            if (GameRunner.IsHeadless)
            {
                return false;
            }

            _block = new MaterialPropertyBlock();
            _root = new GameObject("Streak Ground Pool").transform;
            if (parent != null)
            {
                _root.SetParent(parent, false);
            }

            _cubeT = new Transform[ColumnPoolSize];
            _cubeGo = new GameObject[ColumnPoolSize];
            _cubeR = new MeshRenderer[ColumnPoolSize];
            for (int s = 0; s < ColumnPoolSize; s++)
            {
                var r = Cube(_root, "Column Cube " + s, EffectTint.Own(alphaCube));
                _cubeR[s] = r;
                _cubeT[s] = r.transform;
                _cubeGo[s] = r.gameObject;
            }

            var own = EffectTint.Own(solid);
            var line = EffectTint.Own(additive);
            if (own != null)
            {
                own.SetColor(EffectTint.BaseColorId, Opaque(Palette.Get(PaletteNearBlack)));
            }
            if (line != null)
            {
                line.SetColor(EffectTint.BaseColorId, TrailColour);
            }

            _shellT = new Transform[ShellPoolSize];
            _shellGo = new GameObject[ShellPoolSize];
            _trailT = new Transform[ShellPoolSize];
            _trailGo = new GameObject[ShellPoolSize];
            for (int s = 0; s < ShellPoolSize; s++)
            {
                var shell = Cube(_root, "Shell " + s, own);
                _shellT[s] = shell.transform;
                _shellGo[s] = shell.gameObject;

                var trail = Cube(_root, "Shell Trail " + s, line);
                _trailT[s] = trail.transform;
                _trailGo[s] = trail.gameObject;
            }

            _built = true;
            return true;
        }

        static Color Opaque(Color c)
        {
            c.a = 1f;
            return c;
        }

        static MeshRenderer Cube(Transform root, string name, Material material)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            // No collider: a visual must not block anything (ImpactMarks.DropCollider).
            ImpactMarks.DropCollider(go);
            go.transform.SetParent(root, false);
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            go.SetActive(false);
            return renderer;
        }

        public void Release()
        {
            if (_built)
            {
                Clear();
            }
            if (_root != null)
            {
                EffectTint.ReleaseUnder(_root);
                if (Application.isPlaying)
                {
                    Object.Destroy(_root.gameObject);
                }
                else
                {
                    Object.DestroyImmediate(_root.gameObject);
                }
            }
            _root = null;
            _built = false;
        }

        /// <summary>No call in flight.</summary>
        public void Clear()
        {
            for (int i = 0; i < ViewSlots; i++)
            {
                _used[i] = false;
                _seen[i] = false;
            }
            _lastTick = int.MinValue;
            if (!_built)
            {
                return;
            }
            HideCubesFrom(0);
            HideShellsFrom(0);
        }

        public void OnTick(Sim.Sim sim)
        {
            if (!_built || sim == null)
            {
                return;
            }
            _cfg = sim.Config;
            if (_cfg != null && _cfg.TickRate > 0)
            {
                _rate = _cfg.TickRate;
            }

            int tick = sim.Tick;
            if (tick < _lastTick)
            {
                Clear();
            }
            _lastTick = tick;
            _tick = tick;

            // Only the ground's (StrikeKind.Mortar) calls are drawn here.
            for (int s = 0; s < ViewSlots; s++)
            {
                _seen[s] = false;
            }
            var strikes = sim.Strikes;
            for (int i = 0; i < strikes.Length; i++)
            {
                var st = strikes[i];
                if (!st.Active || st.Kind != StrikeKind.Mortar)
                {
                    continue;
                }
                int slot = FindSlot(st.Id);
                if (slot < 0)
                {
                    slot = ClaimSlot();
                    Begin(slot, st, sim);
                }
                _seen[slot] = true;
            }

            // A call gone from the sim is erased once its column has ended, or at once if it left well
            // before its last impact; a shell still falling goes with it.
            for (int s = 0; s < ViewSlots; s++)
            {
                if (!_used[s] || _seen[s])
                {
                    continue;
                }
                bool past = tick >= _endTick[s];
                bool cancelled = tick + CancelGraceTicks < _lastImpactTick[s];
                if (past || cancelled)
                {
                    _used[s] = false;
                }
            }

            ShakeFor(sim);
        }

        int FindSlot(int id)
        {
            for (int i = 0; i < ViewSlots; i++)
            {
                if (_used[i] && _strike[i].Id == id)
                {
                    return i;
                }
            }
            return -1;
        }

        int ClaimSlot()
        {
            int oldest = 0;
            for (int i = 0; i < ViewSlots; i++)
            {
                if (!_used[i])
                {
                    return i;
                }
                if (_endTick[i] < _endTick[oldest])
                {
                    oldest = i;
                }
            }
            // All slots in use: the one that ends first gives way.
            return oldest;
        }

        void Begin(int slot, Strike strike, Sim.Sim sim)
        {
            _strike[slot] = strike;
            _used[slot] = true;

            int n = StrikeSim.ImpactCount(_cfg, strike.Kind);
            int impacts = Math.Min(n, MaxImpacts);
            System.Numerics.Vector3 hit = default;
            for (int i = 0, y = slot * MaxImpacts; i < MaxImpacts; i++)
            {
                // An impact with no shell keeps its own column height; nothing lands under it.
                float ground = strike.Target.Y;
                if (i < impacts)
                {
                    System.Numerics.Vector3 landing = StrikeSim.ImpactColumn(_cfg, in strike, i);
                    ground = StrikeSim.LandingPoint(sim, landing, out hit) ? hit.Y : landing.Y;
                }
                _landY[y + i] = ground;
            }

            int last = n <= 0 ? 0 : StrikeSim.ImpactTick(_cfg, strike.Kind, n - 1);
            _lastImpactTick[slot] = strike.CallTick + last;
            _endTick[slot] = _lastImpactTick[slot] + (int)Math.Ceiling(ColumnLingerSeconds * _rate);
        }

        void ShakeFor(Sim.Sim sim)
        {
            if (Shaker == null)
            {
                return;
            }
            for (int i = 0; i < sim.Events.Count; i++)
            {
                var e = sim.Events.Items[i];
                if (e.Kind != SimEventKind.StrikeImpact)
                {
                    continue;
                }
                float scale = ShakeScaleFor(e.Slot);
                if (scale <= 0f)
                {
                    continue;
                }
                // The distance from the shaking camera itself.
                float d = Vector3.Distance(Shaker.transform.position, SimConv.ToUnity(e.Point));
                Shaker.AddShake(ShakeStrength(d, Shaker.ShakeFullDistance, Shaker.ShakeMaxDistance, scale));
            }
        }

        /// <summary>Draws every call at its age in seconds, <paramref name="alpha"/> of the way between
        /// the last tick and the next.</summary>
        public void Frame(float alpha)
        {
            if (!_built)
            {
                return;
            }
            int cubes = 0;
            int shells = 0;
            if (_cfg != null)
            {
                for (int s = 0; s < ViewSlots; s++)
                {
                    if (!_used[s])
                    {
                        continue;
                    }
                    float seconds = (_tick - _strike[s].CallTick + alpha) / _rate;
                    DrawColumn(s, seconds, ref cubes);
                    DrawShells(s, seconds, ref shells);
                }
            }
            HideCubesFrom(cubes);
            HideShellsFrom(shells);
        }

        void DrawColumn(int s, float seconds, ref int claimed)
        {
            var strike = _strike[s];
            float end = ColumnEndSeconds(_cfg, strike.Kind);
            Vector3 centre = SimConv.ToUnity(strike.Target);
            // Without a viewer there is no near fade.
            bool hasViewer = Viewer != null;
            Vector3 viewer = hasViewer ? Viewer.position : Vector3.zero;
            for (int i = 0; i < ColumnCubesPerSlot; i++)
            {
                if (!ColumnCube(seconds, end, i, out float age, out int cycle))
                {
                    continue;
                }
                float alpha = ColumnAlpha(age, seconds, end);
                if (alpha <= 0.002f)
                {
                    continue;
                }
                if (claimed >= ColumnPoolSize)
                {
                    // The pool is full.
                    return;
                }
                uint h = Scramble(strike.Id, i, cycle);
                float size = ColumnSize(age);
                Vector3 at = centre + new Vector3(
                    (Unit(h, 0) - 0.5f) * 2f * ColumnJitter,
                    ColumnCentreHeight(age),
                    (Unit(h, 8) - 0.5f) * 2f * ColumnJitter);
                float tipX = Mathf.Lerp(ColumnTipMin, ColumnTipMax, Unit(h, 16));
                float tipZ = Mathf.Lerp(ColumnTipMin, ColumnTipMax, Unit(h, 24));
                if ((h & (1u << 8)) != 0)
                {
                    tipX = -tipX;
                }
                if ((h & (1u << 9)) != 0)
                {
                    tipZ = -tipZ;
                }
                float spin = Unit(h, 4) * 90f + age * ColumnSpin;

                // Cubes close to the viewer fade out (ExplosionEffect.SmokeNearFade).
                if (hasViewer)
                {
                    alpha *= ExplosionEffect.SmokeNearFade((at - viewer).magnitude - size * 0.5f);
                }
                if (alpha <= 0.002f)
                {
                    continue;
                }

                int s0 = claimed++;
                var t = _cubeT[s0];
                t.SetPositionAndRotation(at, Quaternion.Euler(tipX, spin, tipZ));
                t.localScale = new Vector3(size, size, size);

                var c = Palette.Get(PaletteRed) * (0.86f + 0.28f * Unit(h, 20));
                c.a = alpha;
                EffectTint.Set(_cubeR[s0], c, _block);

                if (!_cubeGo[s0].activeSelf)
                {
                    _cubeGo[s0].SetActive(true);
                }
            }
        }

        void DrawShells(int s, float seconds, ref int claimed)
        {
            var strike = _strike[s];
            int impacts = Math.Min(StrikeSim.ImpactCount(_cfg, strike.Kind), MaxImpacts);
            for (int i = 0; i < impacts; i++)
            {
                float toImpact = ImpactSeconds(_cfg, strike.Kind, i) - seconds;
                if (!InFlight(toImpact, ShellFallSeconds))
                {
                    continue;
                }
                if (claimed >= ShellPoolSize)
                {
                    return;
                }
                // Above the impact's column, falling onto the ground found for it in Begin.
                System.Numerics.Vector3 over = StrikeSim.ImpactColumn(_cfg, in strike, i);
                float ground = _landY[s * MaxImpacts + i];
                int s0 = claimed++;

                float down = ShellHeight(toImpact);
                _shellT[s0].SetPositionAndRotation(
                    new Vector3(over.X, ground + down + ColumnSizeStart * 0.5f, over.Z),
                    Quaternion.Euler(ShellSpeed, 0f, 0f));
                _shellT[s0].localScale = new Vector3(ShellWidth, ShellWidth, ShellLength);

                // The trail runs up from the shell.  Zero length at launch.
                float behind = TrailLength(toImpact);
                _trailT[s0].SetPositionAndRotation(
                    new Vector3(over.X, ground + down + ColumnSizeStart + behind * 0.5f, over.Z),
                    Quaternion.identity);
                _trailT[s0].localScale = new Vector3(TrailWidth, Mathf.Max(0.01f, behind), TrailWidth);

                if (!_shellGo[s0].activeSelf)
                {
                    _shellGo[s0].SetActive(true);
                }
                if (!_trailGo[s0].activeSelf)
                {
                    _trailGo[s0].SetActive(true);
                }
            }
        }

        void HideCubesFrom(int from)
        {
            for (int i = from; i < ColumnPoolSize; i++)
            {
                if (_cubeGo[i].activeSelf)
                {
                    _cubeGo[i].SetActive(false);
                }
            }
            _cubesShown = from;
        }

        void HideShellsFrom(int from)
        {
            for (int i = from; i < ShellPoolSize; i++)
            {
                if (_shellGo[i].activeSelf)
                {
                    _shellGo[i].SetActive(false);
                }
                if (_trailGo[i].activeSelf)
                {
                    _trailGo[i].SetActive(false);
                }
            }
            _shellsShown = from;
        }
    }
}
