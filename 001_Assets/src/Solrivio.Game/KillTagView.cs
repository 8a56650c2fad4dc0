using Solrivio.Sim;
using UnityEngine;
namespace Solrivio.Game
{
    /// <summary>
    /// A Kill Confirmed dog tag, made visible to everyone.
    /// <para>
    /// The tags are told apart **by symbol, not just by hue**, the same way for everyone.
    /// </para>
    /// <para>
    /// A tag for the viewer to confirm is a diamond in the accent colour. A tag of the
    /// viewer's own team is a square in that team's colour, with a lighter bar through it,
    /// for the viewer to deny.
    /// </para>
    /// <para>
    /// It is a sibling of <see cref="GunDropView"/>, a pool because the world can carry
    /// several tags at once.
    /// </para>
    /// </summary>
    public sealed class KillTagView : MonoBehaviour
    {
        /// <summary>Metres the plate's centre hovers above the tag's position (the victim's feet).</summary>
        [Header("Pose")]
        [Tooltip("Metres the plate's centre hovers above the tag's position (the victim's feet).")]
        public float Lift = 0.45f;

        /// <summary>Metres of vertical bob, either side of the rest height.</summary>
        [Tooltip("Metres of vertical bob, either side of the rest height.")]
        public float BobAmplitude = 0.06f;

        /// <summary>Bobs per second.</summary>
        [Tooltip("Bobs per second.")]
        public float BobRate = 0.8f;

        /// <summary>
        /// Degrees per second the plate turns about the vertical, <b>only when there is no
        /// camera to face</b> — a headless test. With a camera the plate faces it instead
        /// (<see cref="SyncFacing"/>).
        /// </summary>
        [Tooltip("Degrees per second the plate turns about the vertical, ONLY when there is no camera to face (a headless test). With a camera it faces it.")]
        public float SpinDegreesPerSecond = 110f;

        /// <summary>The dark rim a plate's backing shows around the colour.</summary>
        public static readonly Color BackingColor = new Color(0.04f, 0.04f, 0.05f, 1f);

        /// <summary>
        /// Kill Confirmed, in the accent the dog tag and the killstreaks already share.
        /// </summary>
        public static readonly Color ConfirmColor = UiTheme.Accent;

        public enum TagLook
        {
            None,
            Confirm,
            Deny,
        }

        /// <summary>Which symbol a viewer on <paramref name="viewedTeam"/> sees for a tag.</summary>
        public static TagLook LookFor(in KillTag tag, int viewedTeam)
        {
            if (!tag.Active) return TagLook.None;
            if (tag.VictimTeam < 0 || viewedTeam < 0 || tag.VictimTeam != viewedTeam) return TagLook.Confirm;
            return TagLook.Deny;
        }

        /// <summary>The plate's colour for that look.</summary>
        public static Color ColorFor(TagLook look, int viewedTeam)
        {
            if (look != TagLook.Deny) return ConfirmColor;
            return Palette.Team(viewedTeam, 0);
        }

        /// <summary>
        /// The bar laid through a DENIED square: the same team hue, **pushed most of the way
        /// to white** so it reads as that team's *light* against the square's dark.
        /// <para>
        /// Lerped, not scaled: the two teams' hues sit at different brightness, so a fixed
        /// multiplier would pin one of them at the clamp.
        /// </para>
        /// </summary>
        public static Color BarColorFor(int viewedTeam)
        {
            return Color.Lerp(Palette.Team(viewedTeam, 0), Color.white, 0.6f);
        }

        /// <summary>Plate side, plate thickness, and the dark rim in metres.</summary>
        public const float PlateSize = 0.42f;
        public const float PlateThickness = 0.04f;
        public const float BackingRim = 0.035f;

        /// <summary>
        /// Layer every part of the pool sits on.
        /// </summary>
        const int WorldLayer = 8;
        // ------------------------------------------------------------------ pool

        /// <summary>The pool's parent, so it can be put away the moment it is no longer needed.</summary>
        Transform _poolRoot;

        GameObject[] _rootObjects;
        Transform[] _roots;

        GameObject[] _diamond;
        GameObject[] _square;
        MeshRenderer[] _diamondPlate;
        MeshRenderer[] _squarePlate;
        /// <summary>Denied tags only: the bar laid through the square.</summary>
        MeshRenderer[] _squareBar;

        bool[] _active;
        int[] _id;
        TagLook[] _look;
        int[] _lookTeam;
        Color[] _painted;
        Vector3[] _base;
        float[] _spin;
        float[] _phase;

        /// <summary>The unlit material the cubes were built against, kept to tint from.</summary>
        Material _material;
        GameRunner _runner;
        bool _built;

        /// <summary>
        /// Whether THIS mode plays with Kill Confirmed tags.
        /// </summary>
        bool _usesTags;

        /// <summary>Whether <see cref="Update"/> has read the mode at all yet (see there).</summary>
        bool _modeKnown;

        /// <summary>
        /// A SHARED cube mesh for every plate, backing and bar in the pool.
        /// </summary>
        static Mesh _cube;

        // --------------------------------------------------------------- wiring

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Added to every runner as it is created, and destroyed with it.
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<KillTagView>() == null) r.gameObject.AddComponent<KillTagView>();
            };
        }

        // ---------------------------------------------------------- read-only views

        /// <summary>How many slots the pool may draw at once.</summary>
        public int PoolSize => _roots == null ? 0 : _roots.Length;

        /// <summary>The pool's parent (<see cref="GunDropView.PoolRoot"/>'s twin).</summary>
        public Transform PoolRoot => _poolRoot;

        /// <summary>Slot <paramref name="slot"/>'s root.</summary>
        public Transform SlotRoot(int slot) { return _roots[slot]; }

        /// <summary>Whether that slot's object is switched on.</summary>
        public bool SlotShown(int slot) { return _rootObjects[slot].activeSelf; }

        /// <summary>The tag that slot is carrying, or <see cref="TagLook.None"/>.</summary>
        public TagLook SlotLook(int slot)
        {
            return _active[slot] ? _look[slot] : TagLook.None;
        }

        /// <summary>Whether the diamond on that slot is switched on.</summary>
        public bool SlotShowsDiamond(int slot) { return _diamond[slot].activeSelf; }

        /// <summary>Whether the square on that slot is switched on — the denied tag's symbol.</summary>
        public bool SlotShowsSquare(int slot) { return _square[slot].activeSelf; }

        /// <summary>The sim tag id a slot is showing, or -1 — so a test can follow one tag
        /// without the sim's internals.</summary>
        public int SlotId(int slot)
        {
            return _active[slot] ? _id[slot] : -1;
        }

        /// <summary>The colour that slot is SHOWING RIGHT NOW.</summary>
        public Color SlotColor(int slot) { return _painted[slot]; }

        /// <summary>A plate's diamond — its transform, for a direct renderer read.</summary>
        public Transform DiamondOf(int slot) { return _diamond[slot].transform; }

        /// <summary>A plate's square.</summary>
        public Transform SquareOf(int slot) { return _square[slot].transform; }

        void Start()
        {
            var runner = GameRunner.Instance;
            if (runner == null || runner.Sim == null)
            {
                enabled = false;
                return;
            }
            var material = runner.UnlitMaterial != null ? runner.UnlitMaterial : runner.BodyMaterial;
            if (!Build(material))
            {
                Debug.LogWarning("KillTagView: no material on the runner; Kill Confirmed tags will be invisible.");
                enabled = false;
                return;
            }
            _runner = runner;
        }

        void OnDestroy()
        {
            // The pool's parent is detached from the runner's scene object — see Build.
            if (_poolRoot != null) DestroyNow(_poolRoot.gameObject);
        }

        // --------------------------------------------------------------- build

        /// <summary>
        /// Build the two shapes and the pool. Public so a headless test can build a
        /// <c>KillTagView</c> without a runner.
        /// <para>
        /// Nothing is parented under the runner's scene object; the pool is torn down by
        /// hand in <see cref="OnDestroy"/>.
        /// </para>
        /// </summary>
        public bool Build(Material material)
        {
            if (_built) return true;
            if (material == null) return false;
            int width = 12;
            _rootObjects = new GameObject[width];
            _roots = new Transform[width];
            _diamond = new GameObject[width];
            _square = new GameObject[width];
            _diamondPlate = new MeshRenderer[width];
            _squarePlate = new MeshRenderer[width];
            _squareBar = new MeshRenderer[width];
            _active = new bool[width];
            _id = new int[width];
            _look = new TagLook[width];
            _lookTeam = new int[width];
            _painted = new Color[width];
            _base = new Vector3[width];
            _spin = new float[width];
            _phase = new float[width];
            _material = material;

            var poolRoot = new GameObject("Kill Tag Pool");
            poolRoot.layer = WorldLayer;
            _poolRoot = poolRoot.transform;

            float s = PlateSize;

            for (var i = 0; i < width; i++)
            {
                var slot = new GameObject("Kill Tag " + i);
                slot.layer = WorldLayer;
                slot.transform.SetParent(_poolRoot, false);
                _rootObjects[i] = slot;
                _roots[i] = slot.transform;

                var diamond = Group(slot.transform, "Diamond");
                _diamondPlate[i] = Part(diamond.transform, "Plate", Vector3.zero, new Vector3(0, 0, 45),
                    new Vector3(s, s, PlateThickness), material);
                Backing(_diamondPlate[i].transform, material);
                _diamond[i] = diamond;

                var square = Group(slot.transform, "Square");
                // A touch inside the diamond so the denied tag is still recognisable as THIS
                // tag at a glance — the same marker, answered.
                _squarePlate[i] = Part(square.transform, "Plate", Vector3.zero, Vector3.zero,
                    new Vector3(s * KillTagHudRules.DenyPlateShare, s * KillTagHudRules.DenyPlateShare, PlateThickness), material);
                _squareBar[i] = Part(square.transform, "Bar", Vector3.zero, Vector3.zero,
                    new Vector3(s * 1.35f, s * 0.22f, 0.07f), material);
                Backing(_squarePlate[i].transform, material);
                Backing(_squareBar[i].transform, material);
                _square[i] = square;

                diamond.SetActive(false);
                square.SetActive(false);
                slot.SetActive(false);
                _look[i] = TagLook.None;
                _lookTeam[i] = int.MinValue;
                _phase[i] = i * 0.29f;
                _spin[i] = i * 30f;
            }
            _built = true;
            return true;
        }

        // ---------------------------------------------------------- frame update

        void Update()
        {
            if (!_built || _runner == null || _runner.Sim == null) return;
            var sim = _runner.Sim;
            var ruleset = Solrivio.Sim.ModeRules.For(sim.Match.Mode);

            // A mode without Kill Confirmed has **no** tags. The pool is cleared only when
            // the answer changes, not every frame.
            if (!ruleset.UsesTags)
            {
                if (!_modeKnown || _usesTags) HideAll();
                _usesTags = false;
                _modeKnown = true;
                return;
            }
            _usesTags = true;
            _modeKnown = true;

            // Whose side the tags are seen from — the viewed combatant's team, or -1 when
            // there is none or it is not on team 0 or 1.
            var target = ViewTarget.Resolve(_runner);
            var viewed = target != null && (target.Team == 0 || target.Team == 1) ? target.Team : -1;
            // The camera the markers face, when there is one. A headless test has none,
            // and there the plates spin instead.
            var cam = _runner.PlayerCamera != null ? _runner.PlayerCamera.Cam : null;
            bool hasCam = cam != null;
            SyncFacing(sim.Tags, viewed, Time.time, Time.deltaTime,
                sim.World, hasCam, hasCam ? cam.transform.position : Vector3.zero);
        }

        /// <summary>
        /// Rebuild the frame's view of the pool. Public so a test reads what the render
        /// would draw — which symbol, what colour — without the runner.
        /// </summary>
        public void Sync(KillTag[] pool, int viewedTeam, float now, float dt, CollisionWorld world = null)
        {
            SyncFacing(pool, viewedTeam, now, dt, world, false, Vector3.zero);
        }

        /// <summary>
        /// <see cref="Sync"/>, but about a camera: when one exists each plate
        /// <b>turns to face it</b> and fades out up close, instead of spinning. A thin
        /// spinning plate turns edge-on twice a rotation; facing the camera keeps a full
        /// face on show.
        /// </summary>
        /// <remarks>
        /// With no camera, SyncFacing and Sync do the identical thing.
        /// </remarks>
        public void SyncFacing(KillTag[] pool, int viewedTeam, float now, float dt, CollisionWorld world, bool hasCamera, Vector3 cameraPosition)
        {
            if (!_built) return;
            int live = pool == null ? 0 : Mathf.Min(pool.Length, _roots.Length);
            for (var i = 0; i < _roots.Length; i++)
            {
                if (i >= live || !pool[i].Active)
                {
                    if (_active[i]) Hide(i);
                    continue;
                }
                if (!_active[i] || _id[i] != pool[i].Id)
                {
                    Show(i, in pool[i], world);
                }
                var look = LookFor(in pool[i], viewedTeam);
                if (look != _look[i] || viewedTeam != _lookTeam[i]) Paint(i, look, viewedTeam);

                // The bob stays time-driven; the turn is yaw toward the camera (a billboard
                // about the vertical, so it never tilts toward or away from the viewer).
                float bob = Mathf.Sin((now * BobRate + _phase[i]) * Mathf.PI * 2f) * BobAmplitude;
                var t = _roots[i];
                var at = _base[i] + new Vector3(0, Lift + bob, 0);
                t.position = at;
                float scale = 1f;
                if (hasCamera)
                {
                    _spin[i] = FacingYaw(at, cameraPosition, _spin[i]);
                    scale = NearScale((at - cameraPosition).magnitude);
                }
                else
                {
                    _spin[i] += SpinDegreesPerSecond * dt;
                    if (_spin[i] >= 360f) _spin[i] -= 360f * Mathf.Floor(_spin[i] / 360f);
                }
                t.localRotation = Quaternion.Euler(0f, _spin[i], 0f);
                if (t.localScale.x != scale) t.localScale = new Vector3(scale, scale, scale);
            }
        }

        /// <summary>
        /// How many screen pixels one plate spans AT a distance, given a viewport's focal
        /// length in pixels — camera-side arithmetic, no projection matrix.
        /// </summary>
        public static float MarkerPixels(float distance, float focalPixels)
        {
            if (distance <= 0f) return 0f;
            const float face = 0.63699996f;
            return NearScale(distance) * face * focalPixels / distance;
        }

        /// <summary>Focal length in pixels of a 110° field of view, 960px to its half-height.</summary>
        public static float FocalPixels110 => 960f / Mathf.Tan(110f * 0.5f * Mathf.Deg2Rad);

        /// <summary>Pixels at the far end of the near-fade (<see cref="NearFullDistance"/>).</summary>
        public static float MarkerPixelsAtFull => MarkerPixels(NearFullDistance, FocalPixels110);

        /// <summary>
        /// Metres inside which the plate has faded OUT: a plate at arm's reach would sit as
        /// close to the lens as the weapon and take over the frame.
        /// </summary>
        public const float NearHideDistance = 1.55f;

        /// <summary>Metres past which the plate is at full scale.</summary>
        public const float NearFullDistance = 3.6f;

        /// <summary>
        /// The near-fade, as a scale factor: 0 inside <see cref="NearHideDistance"/>, 1 past
        /// <see cref="NearFullDistance"/>, eased between so a plate never pops through a
        /// moving camera.
        /// </summary>
        public static float NearScale(float distance)
        {
            float u = Mathf.Clamp01((distance - NearHideDistance) / (NearFullDistance - NearHideDistance));
            return u * u * (3f - 2f * u);
        }

        /// <summary>
        /// The yaw (degrees, about the world up axis) that faces the camera — identity faces
        /// +Z, so <c>Atan2(Δx, Δz)</c> is 0 facing +Z, 90 facing +X, -90 facing -X.
        /// <para>
        /// When the plate sits on the camera on the ground plane there is no useful
        /// direction and <paramref name="fallback"/> stands.
        /// </para>
        /// </summary>
        public static float FacingYaw(Vector3 from, Vector3 to, float fallback)
        {
            float dx = to.x - from.x, dz = to.z - from.z;
            if (dx * dx + dz * dz < 1e-6f) return fallback;
            return Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
        }

        // ------------------------------------------------------------ show/paint

        /// <summary>
        /// Bind a slot to a tag, settling its position down onto the floor beneath it
        /// (<see cref="Settle"/>).
        /// </summary>
        void Show(int slot, in KillTag tag, CollisionWorld world)
        {
            _active[slot] = true;
            _id[slot] = tag.Id;
            _base[slot] = SimConv.ToUnity(Settle(tag.Position, world));
            _look[slot] = TagLook.None;
            _lookTeam[slot] = int.MinValue;
            _rootObjects[slot].SetActive(true);
        }

        /// <summary>
        /// Lower a tag's position onto the floor below it, by a short downward probe. A null
        /// world — a headless test's default — leaves the position alone, the same answer as
        /// a probe that hits nothing.
        /// </summary>
        public static System.Numerics.Vector3 Settle(System.Numerics.Vector3 position, CollisionWorld world)
        {
            if (world == null) return position;
            // The plate floats ABOUT the tag's horizontal position, so the probe ray asks
            // about THAT column.
            var probe = new System.Numerics.Vector3(position.X, position.Y + 0.05f, position.Z);
            if (world.Raycast(probe, new System.Numerics.Vector3(0, -1, 0), 1.25f, out float dist, out _) && dist > 0.05f)
            {
                return new System.Numerics.Vector3(position.X, position.Y + 0.05f - dist, position.Z);
            }
            return position;
        }

        void Paint(int slot, TagLook look, int viewedTeam)
        {
            _look[slot] = look;
            _lookTeam[slot] = viewedTeam;
            bool denied = look == TagLook.Deny;
            if (_diamond[slot].activeSelf == denied) _diamond[slot].SetActive(!denied);
            if (_square[slot].activeSelf != denied) _square[slot].SetActive(denied);
            _painted[slot] = ColorFor(look, viewedTeam);
            if (denied)
            {
                Tint(_squarePlate[slot], _painted[slot]);
                Tint(_squareBar[slot], BarColorFor(viewedTeam));
            }
            else
            {
                Tint(_diamondPlate[slot], _painted[slot]);
            }
        }

        /// <summary>Tint one plate through <see cref="GunModels.TintedMaterial"/>, never the shared asset.</summary>
        void Tint(MeshRenderer mr, Color color)
        {
            var mat = GunModels.TintedMaterial(_material, color);
            if (mat != null && mr.sharedMaterial != mat) mr.sharedMaterial = mat;
        }

        void Hide(int slot)
        {
            _active[slot] = false;
            _id[slot] = 0;
            _look[slot] = TagLook.None;
            _lookTeam[slot] = int.MinValue;
            _rootObjects[slot].SetActive(false);
        }

        void HideAll()
        {
            for (var i = 0; i < _roots.Length; i++) if (_active[i]) Hide(i);
        }

        // --------------------------------------------------------- geometry bits

        /// <summary>A named child of <paramref name="parent"/> — one glyph, kept together so a test finds both of a denied tag's glyphs.</summary>
        static GameObject Group(Transform parent, string name)
        {
            var root = new GameObject(name) { layer = WorldLayer };
            root.transform.SetParent(parent, false);
            return root;
        }

        /// <summary>
        /// A backing slab whose rim shows around the plate's edge — local to the plate so
        /// the two tilt together, always behind it.
        /// </summary>
        void Backing(Transform plate, Material material)
        {
            var s = plate.localScale;
            var size = new Vector3((s.x + 2f * BackingRim) / s.x, (s.y + 2f * BackingRim) / s.y, 0.5f);
            var mr = Part(plate, "Backing", Vector3.zero, Vector3.zero, size, material);
            Tint(mr, BackingColor);
        }

        /// <summary>One cube part of a <paramref name="parent"/>, sharing <see cref="CubeMesh"/>.</summary>
        static MeshRenderer Part(Transform parent, string name, Vector3 position, Vector3 euler, Vector3 size, Material material)
        {
            var part = new GameObject(name) { layer = WorldLayer };
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localRotation = Quaternion.Euler(euler);
            part.transform.localScale = size;
            part.AddComponent<MeshFilter>().sharedMesh = CubeMesh();
            var mr = part.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        /// <summary>The one shared unit cube — see <see cref="_cube"/>.</summary>
        static Mesh CubeMesh()
        {
            if (_cube == null)
            {
                var temp = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _cube = temp.GetComponent<MeshFilter>().sharedMesh;
                DestroyNow(temp);
            }
            return _cube;
        }

        static void DestroyNow(Object o)
        {
            if (o == null) return;
            if (Application.isPlaying) Destroy(o);
            else
            {
                DestroyImmediate(o);
            }
        }
    }
}
