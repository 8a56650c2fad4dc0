using Solrivio.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrivio.Game
{
    /// <summary>
    /// Draws grenades in flight, one pooled slot per projectile in the sim.
    ///
    /// Built in code, with no prefab to assign, and it registers as a
    /// GameRunner.OnRunnerCreated listener so it is added to every runner and
    /// hooks the runner's OnTick once it starts.
    /// </summary>
    public sealed class GrenadeView : MonoBehaviour
    {
        [Header("Tumble")]
        [Tooltip("Degrees of spin per metre travelled. Tying spin to speed rather than to time " +
                 "means a grenade rolling to a stop visibly slows down.")]
        public float SpinDegreesPerMetre = 190f;

        [Tooltip("Ceiling on the spin rate, degrees per second, so a hard throw does not turn " +
                 "into a blur.")]
        public float MaxSpinDegreesPerSecond = 1300f;

        [Header("Sizes (metres)")]
        [Tooltip("Edge of the frag's main box. The sim's GrenadeRadius is the sphere it sweeps, " +
                 "not the shape you see; this is deliberately bigger so a live grenade is findable " +
                 "on the floor.")]
        public float FragSize = 0.12f;

        [Tooltip("Height of the flashbang's body. It is drawn as a stack of boxes, taller than it " +
                 "is wide, so the two kinds are told apart at a glance.")]
        public float FlashSize = 0.14f;

        [Header("Near the lens")]
        [Tooltip("Metres. The grenade of the body whose eyes the camera is in is not drawn while " +
                 "it is nearer the camera than this: released at arm's length, the " +
                 "12 cm frag drew as a big dark box over the muzzle for its first frames. Anyone " +
                 "else's grenade is always drawn: one landing at your feet is news.")]
        public float OwnNearHideDistance = 1.2f;

        // Palette slots used for the frag and the flashbang.
        private const int Green = 4;
        private const int Grey = 1;
        private const int Gunmetal = 14;
        private const int White = 13;

        private Transform[] _roots;
        private GameObject[] _rootObjects;
        private GameObject[] _fragBodies;
        private GameObject[] _flashBodies;

        // The two-tick window the position is interpolated across, and the
        // tumble state, all per slot.
        private Vector3[] _prev;
        private Vector3[] _curr;
        private Vector3[] _spinAxis;
        private float[] _spinAngle;
        private float[] _spinSpeed;

        // Which projectile occupies the slot, so a slot reused by a new one is
        // reset instead of inheriting the old one's window and tumble.
        private int[] _id;
        private bool[] _active;
        private bool[] _resting;
        private bool[] _showingFlash;

        // Whose grenade it is, and whether the camera is too close for it
        // (OwnGrenadeHidden).
        private int[] _owner;
        private bool[] _nearHidden;

        private MaterialPropertyBlock _block;
        private GameRunner _runner;
        private Transform _poolRoot;
        private bool _ready;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<GrenadeView>() == null) r.gameObject.AddComponent<GrenadeView>();
            };
        }

        private void Start()
        {
            GameRunner runner = GameRunner.Instance;
            if (runner == null) return;
            Material material = runner.BodyMaterial;
            if (material == null)
            {
                Debug.LogWarning("GrenadeView: no body material on the runner; grenades will be invisible.");
                return;
            }

            int count = 16;
            _roots = new Transform[count];
            _rootObjects = new GameObject[count];
            _fragBodies = new GameObject[count];
            _flashBodies = new GameObject[count];
            _prev = new Vector3[count];
            _curr = new Vector3[count];
            _spinAxis = new Vector3[count];
            _spinAngle = new float[count];
            _spinSpeed = new float[count];
            _id = new int[count];
            _active = new bool[count];
            _resting = new bool[count];
            _showingFlash = new bool[count];
            _owner = new int[count];
            _nearHidden = new bool[count];

            var pool = new GameObject("Grenade Pool");
            _poolRoot = pool.transform;
            for (int slot = 0; slot < count; slot++)
            {
                var root = new GameObject("Grenade " + slot);
                root.transform.SetParent(_poolRoot, false);
                _rootObjects[slot] = root;
                _roots[slot] = root.transform;
                _fragBodies[slot] = BuildFrag(_roots[slot], material);
                _flashBodies[slot] = BuildFlash(_roots[slot], material);
                _flashBodies[slot].SetActive(false);
                // A fixed lean per slot so a few grenades do not all tumble in
                // the same plane.
                _spinAxis[slot] = SpinAxis(slot);
                root.SetActive(false);
            }

            _ready = true;
            _runner = runner;
            _runner.OnTick += OnTick;
        }

        private void OnDestroy()
        {
            if (_runner != null) _runner.OnTick -= OnTick;
            if (_poolRoot != null) Destroy(_poolRoot.gameObject);
        }

        private static Vector3 SpinAxis(int slot)
        {
            switch (slot & 3)
            {
                case 0: return new Vector3(0.32f, 0.87f, 0.37f).normalized;
                case 1: return new Vector3(-0.71f, 0.55f, 0.44f).normalized;
                case 2: return new Vector3(0.48f, 0.36f, -0.8f).normalized;
                default: return new Vector3(-0.26f, 0.74f, -0.62f).normalized;
            }
        }

        // The frag: a dark green box with a lighter green band around its
        // middle and a gunmetal lever on one side.
        private GameObject BuildFrag(Transform parent, Material material)
        {
            var group = NewGroup(parent, "Frag");
            float size = FragSize;
            Color darkGreen = Palette.Get(Green) * 0.55f;
            darkGreen.a = 1f;
            Color lightGreen = Palette.Get(Green) * 0.95f;
            lightGreen.a = 1f;
            Box(group.transform, "Body", Vector3.zero, new Vector3(size, size, size), darkGreen, material);
            Box(group.transform, "Band", Vector3.zero, new Vector3(size * 1.06f, size * 0.3f, size * 1.06f), lightGreen, material);
            Box(group.transform, "Lever", new Vector3(size * 0.55f, size * 0.1f, 0f),
                new Vector3(size * 0.16f, size * 0.72f, size * 0.22f), Palette.Get(Gunmetal), material);
            return group;
        }

        // The flashbang: a grey body with gunmetal caps top and bottom and a
        // white band, a tall thin box standing up rather than the frag's
        // squat one. Slightly larger, so the two read apart at a glance.
        private GameObject BuildFlash(Transform parent, Material material)
        {
            var group = NewGroup(parent, "Flash");
            float size = FlashSize;
            float cap = size * 0.68f;
            Box(group.transform, "Body", Vector3.zero, new Vector3(cap, size, cap), Palette.Get(Grey), material);
            Box(group.transform, "CapTop", new Vector3(0f, size * 0.46f, 0f),
                new Vector3(cap * 1.14f, size * 0.2f, cap * 1.14f), Palette.Get(Gunmetal), material);
            Box(group.transform, "CapBottom", new Vector3(0f, -size * 0.46f, 0f),
                new Vector3(cap * 1.14f, size * 0.18f, cap * 1.14f), Palette.Get(Gunmetal), material);
            Box(group.transform, "Stripe", new Vector3(0f, size * 0.12f, 0f),
                new Vector3(cap * 1.06f, size * 0.13f, cap * 1.06f), Palette.Get(White), material);
            return group;
        }

        private static GameObject NewGroup(Transform parent, string name)
        {
            var group = new GameObject(name);
            group.transform.SetParent(parent, false);
            return group;
        }

        private void Box(Transform parent, string name, Vector3 center, Vector3 size, Color color, Material material)
        {
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var collider = cube.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            cube.name = name;
            cube.transform.SetParent(parent, false);
            cube.transform.localPosition = center;
            cube.transform.localScale = size;

            var renderer = cube.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            if (_block == null) _block = new MaterialPropertyBlock();
            _block.Clear();
            _block.SetColor("_BaseColor", color);
            renderer.SetPropertyBlock(_block);
            // Casts no shadow of its own, but receives them.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
        }

        private void OnTick(Sim.Sim sim)
        {
            if (!_ready) return;

            Projectile[] projectiles = sim.Projectiles;
            int count = projectiles.Length < _roots.Length ? projectiles.Length : _roots.Length;
            for (int slot = 0; slot < count; slot++)
            {
                Projectile p = projectiles[slot];
                if (!p.Active)
                {
                    if (_active[slot]) Hide(slot);
                    continue;
                }

                Vector3 position = SimConv.ToUnity(p.Position);
                if (!_active[slot] || _id[slot] != p.Id)
                {
                    Show(slot, p, position);
                }
                else
                {
                    _prev[slot] = _curr[slot];
                    _curr[slot] = position;
                }

                _resting[slot] = p.Resting;
                float speed = p.Velocity.Length() * SpinDegreesPerMetre;
                _spinSpeed[slot] = speed > MaxSpinDegreesPerSecond ? MaxSpinDegreesPerSecond : speed;
            }
        }

        private void Show(int slot, Projectile p, Vector3 position)
        {
            _id[slot] = p.Id;
            _active[slot] = true;
            _prev[slot] = position;
            _curr[slot] = position;
            _spinAngle[slot] = 0f;
            _resting[slot] = p.Resting;

            bool flash = p.Kind == ProjectileKind.Flash;
            if (flash != _showingFlash[slot] || !_rootObjects[slot].activeSelf)
            {
                _fragBodies[slot].SetActive(!flash);
                _flashBodies[slot].SetActive(flash);
                _showingFlash[slot] = flash;
            }

            Transform root = _roots[slot];
            root.position = position;
            root.localRotation = Quaternion.identity;

            _owner[slot] = p.Owner;
            ViewerNow(out int viewed, out bool haveCamera, out Vector3 cam);
            SetNearHidden(slot, OwnGrenadeHidden(p.Owner == viewed, position, cam, haveCamera, OwnNearHideDistance));
            _rootObjects[slot].SetActive(true);
        }

        /// <summary>
        /// The grenade of the body whose eyes the camera is in is not drawn
        /// while it is nearer the camera than hide. Anyone else's grenade, and
        /// your own once it has carried further out, is drawn. Pure and static
        /// so it can be tested without a runner or a renderer.
        ///
        /// hide &lt;= 0 turns it off. Distance is compared squared on both
        /// sides, which gives the same boundary.
        /// </summary>
        public static bool OwnGrenadeHidden(bool own, Vector3 grenade, Vector3 cam, bool haveCamera, float hide)
        {
            if (!own || !haveCamera || hide <= 0f) return false;
            return (grenade - cam).sqrMagnitude < hide * hide;
        }

        // Which body the camera is viewing from and where the camera is. With
        // no viewed body there is no camera to hide against.
        private void ViewerNow(out int viewed, out bool haveCamera, out Vector3 cam)
        {
            viewed = ViewTarget.ResolveId(_runner);
            Transform t = _runner != null && _runner.PlayerCamera != null ? _runner.PlayerCamera.transform : null;
            haveCamera = t != null;
            cam = haveCamera ? t.position : Vector3.zero;
            if (viewed < 0) haveCamera = false;
        }

        // Hidden by zero scale, not SetActive, so the slot itself stays
        // active while the grenade is near the lens.
        private void SetNearHidden(int slot, bool hidden)
        {
            if (_nearHidden[slot] == hidden) return;
            _nearHidden[slot] = hidden;
            _roots[slot].localScale = hidden ? Vector3.zero : Vector3.one;
        }

        private void Hide(int slot)
        {
            _active[slot] = false;
            _id[slot] = 0;
            _spinSpeed[slot] = 0f;
            _rootObjects[slot].SetActive(false);
        }

        private void Update()
        {
            if (!_ready || _runner == null) return;

            float alpha = _runner.Alpha;
            float dt = FrameClock.Delta;
            ViewerNow(out int viewed, out bool haveCamera, out Vector3 cam);

            for (int slot = 0; slot < _roots.Length; slot++)
            {
                if (!_active[slot]) continue;

                Transform root = _roots[slot];
                root.position = Vector3.Lerp(_prev[slot], _curr[slot], alpha);
                SetNearHidden(slot, OwnGrenadeHidden(_owner[slot] == viewed, root.position,
                    cam, haveCamera, OwnNearHideDistance));

                // A rolling grenade visibly turns; a resting one does not, so
                // it settles cleanly on the floor.
                if (_resting[slot] || _spinSpeed[slot] <= 0.01f) continue;

                float angle = _spinAngle[slot] + _spinSpeed[slot] * dt;
                if (angle >= 360f) angle -= 360f * Mathf.Floor(angle / 360f);
                _spinAngle[slot] = angle;
                root.localRotation = Quaternion.AngleAxis(angle, _spinAxis[slot]);
            }
        }
    }
}
