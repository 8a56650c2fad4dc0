using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The middle state a weapon can be in: not in a hand any more, but not gone either. The sim's
    /// <see cref="DroppedWeapons"/> holds them - a death's drops, or a displayed rifle. This component
    /// draws them, and nothing else: there is no collider on a dropped gun.
    ///
    /// A model apiece per pool slot and weapon, kept and switched on and off rather than cloned and
    /// destroyed each time a drop comes and goes.
    /// </summary>
    public sealed class DroppedWeaponView : MonoBehaviour
    {
        // --- Pose -------------------------------------------------------

        [Header("Pose")]
        [Tooltip("Degrees the gun is rolled onto its side. 90 would lie perfectly flat; a little less " +
                 "reads as dropped rather than placed.")]
        public float TiltDegrees = 80.0f;

        [Tooltip("Degrees per second the gun turns about the vertical axis, so a dropped weapon catches " +
                 "the eye without spinning like a pickup token.")]
        public float SpinDegreesPerSecond = 42.0f;

        [Tooltip("Metres the gun floats above the point the sim recorded, which is the dropper's feet - " +
                 "i.e. the ground.")]
        public float RestLift = 0.07f;

        [Tooltip("Metres of vertical bob, either side of the rest height.")]
        public float BobAmplitude = 0.02f;

        [Tooltip("Bobs per second.")]
        public float BobRate = 0.7f;

        const int WorldLayer = 8;
        const int ModelCount = 11;
        const int KitSpace = 16;

        // One parent per pool slot; the models built for the slot are its children and are switched on
        // and off one by one.

        Transform[] _roots;
        GameObject[] _rootObjects;
        Transform[,] _models;                 // kit-default model per slot and weapon
        int[] _shownIndex;                    // weapon showing there now, -1 when the slot is empty

        // Models with a non-default attachment kit, keyed by weapon and mask. At most MaxKitModelsPerSlot are
        // kept per slot; building another first destroys one that is neither on show nor wanted next.
        public const int MaxKitModelsPerSlot = 3;
        int[] _shownKit;                      // attachment mask showing there now, -1 before anything is known
        Dictionary<int, Transform>[] _kitModels;   // weapon * KitSpace + mask → model; null until a non-default kit shows
        int[] _id;
        bool[] _active;
        Vector3[] _ground;
        float[] _spin;
        float[] _phase;

        GameRunner _runner;
        Material _material;
        Transform _poolRoot;
        bool _ready;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            GameRunner.OnRunnerCreated += runner =>
            {
                if (runner.GetComponent<DroppedWeaponView>() == null)
                {
                    runner.gameObject.AddComponent<DroppedWeaponView>();
                }
            };
        }

        void Start()
        {
            GameRunner runner = GameRunner.Instance;
            if (runner == null || runner.Sim == null)
            {
                enabled = false;
                return;
            }

            _material = runner.BodyMaterial;
            if (_material == null)
            {
                Debug.LogWarning("DroppedWeaponView: no body material on the runner; " +
                                 "dropped weapons will be invisible.");
                enabled = false;
                return;
            }

            const int slots = 20;
            _roots = new Transform[slots];
            _rootObjects = new GameObject[slots];
            _models = new Transform[slots, ModelCount];
            _shownIndex = new int[slots];
            _id = new int[slots];
            _active = new bool[slots];
            _ground = new Vector3[slots];
            _spin = new float[slots];
            _phase = new float[slots];

            GameObject pool = new GameObject("Dropped Weapon Pool");
            pool.layer = WorldLayer;
            _poolRoot = pool.transform;

            for (int i = 0; i < slots; i++)
            {
                GameObject slot = new GameObject("Dropped Weapon " + i);
                slot.layer = WorldLayer;
                slot.transform.SetParent(_poolRoot, false);
                slot.SetActive(false);

                _rootObjects[i] = slot;
                _roots[i] = slot.transform;
                _shownIndex[i] = -1;
                _phase[i] = i * 0.37f;
                _spin[i] = i * 36.0f;
            }

            _runner = runner;
            _ready = true;
        }

        void OnDestroy()
        {
            if (_poolRoot != null)
            {
                Object.Destroy(_poolRoot.gameObject);
            }
        }

        void Update()
        {
            if (!_ready || _runner == null || _runner.Sim == null)
            {
                return;
            }

            global::Solrivio.Sim.Sim sim = _runner.Sim;
            GameConfig cfg = sim.Config;
            DroppedWeapon[] drops = sim.Drops;
            int n = drops.Length < _roots.Length ? drops.Length : _roots.Length;
            float dt = Time.deltaTime;
            float t = Time.time;

            for (int i = 0; i < n; i++)
            {
                if (!drops[i].Active)
                {
                    if (_active[i])
                    {
                        Hide(i);
                    }
                    continue;
                }

                if (!_active[i] || _id[i] != drops[i].Id)
                {
                    Show(i, cfg, drops[i]);
                }

                if (DroppedWeapons.IsPermanent(ref drops[i]))
                {
                    continue;  // a display piece: posed once in Show, not bobbing on the floor
                }

                _spin[i] += SpinDegreesPerSecond * dt;
                if (_spin[i] >= 360.0f)
                {
                    _spin[i] -= 360.0f * Mathf.Floor(_spin[i] / 360.0f);
                }

                float bob = Mathf.Sin((t * BobRate + _phase[i]) * Mathf.PI * 2.0f) * BobAmplitude;
                Transform root = _roots[i];
                root.position = _ground[i] + new Vector3(0.0f, RestLift + bob, 0.0f);
                root.localRotation = Quaternion.Euler(0.0f, _spin[i], TiltDegrees);
            }
        }

        void Show(int slot, GameConfig cfg, in DroppedWeapon d)
        {
            _id[slot] = d.Id;
            _active[slot] = true;
            // The sim's coordinates are converted to Unity's.
            _ground[slot] = SimConv.ToUnity(d.Position);

            int index = ModelIndex(d.WeaponIndex);
            int kit = GunModels.ResolveKit((WeaponId)index, d.Attach);

            EnsureKitState();
            if (index != _shownIndex[slot] || kit != _shownKit[slot])
            {
                if (_shownIndex[slot] >= 0)
                {
                    Transform old = ModelFor(slot, _shownIndex[slot], _shownKit[slot], false, index, kit);
                    if (old != null)
                    {
                        old.gameObject.SetActive(false);
                    }
                }

                Transform model = ModelFor(slot, index, kit, true, index, kit);
                model.gameObject.SetActive(true);
                _shownIndex[slot] = index;
                _shownKit[slot] = kit;
            }

            DroppedWeapon drop = d;
            if (DroppedWeapons.IsPermanent(ref drop))
            {
                PoseOnDisplay(slot, d);
            }
            else
            {
                // A slot that last held a display piece may still carry its scale.
                _roots[slot].localScale = Vector3.one;
            }

            _rootObjects[slot].SetActive(true);
        }

        /// <summary>The display pose for a permanent piece: the range rack's pose when it has one, otherwise
        /// upright at rest height above the piece's ground point.</summary>
        void PoseOnDisplay(int slot, in DroppedWeapon d)
        {
            Transform root = _roots[slot];
            Vector3 pos;
            Quaternion rot;
            float scale;
            if (RangeGunRack.TryDisplayPose(d.Id, out pos, out rot, out scale))
            {
                root.position = pos;
                root.localRotation = rot;
                root.localScale = Vector3.one * scale;
                return;
            }

            root.position = _ground[slot] + new Vector3(0.0f, RestLift, 0.0f);
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one;
        }

        void Hide(int slot)
        {
            _active[slot] = false;
            _id[slot] = 0;
            _rootObjects[slot].SetActive(false);
        }

        // --- Models -----------------------------------------------------

        static int ModelIndex(int weaponIndex)
        {
            return weaponIndex >= 0 && weaponIndex < ModelCount ? weaponIndex : 1;
        }

        Transform BuildModel(int slot, WeaponId id)
        {
            return BuildDropModel(id, _roots[slot], _material, WorldLayer);
        }

        Transform BuildModel(int slot, WeaponId id, int kit)
        {
            return BuildDropModel(id, kit, _roots[slot], _material, WorldLayer);
        }

        void EnsureKitState()
        {
            if (_shownKit != null && _kitModels != null)
            {
                return;
            }

            int slots = _models.GetLength(0);
            _shownKit = new int[slots];
            for (int i = 0; i < slots; i++)
            {
                _shownKit[i] = _shownIndex != null && i < _shownIndex.Length && _shownIndex[i] >= 0
                    ? AttachmentDefs.DefaultMask((WeaponId)_shownIndex[i]) : -1;
            }

            _kitModels = new Dictionary<int, Transform>[slots];   // per-slot caches build on first use
        }

        Transform ModelFor(int slot, int index, int kit, bool build, int keepIndex, int keepKit)
        {
            if (kit == AttachmentDefs.DefaultMask((WeaponId)index))
            {
                Transform m = _models[slot, index];
                if (m == null && build)
                {
                    m = BuildModel(slot, (WeaponId)index);
                    _models[slot, index] = m;
                }
                return m;
            }

            int key = index * KitSpace + kit;
            Dictionary<int, Transform> map = _kitModels[slot];
            Transform found = null;
            if (map != null)
            {
                map.TryGetValue(key, out found);
            }

            if (found != null || !build)
            {
                return found;
            }

            if (map == null)
            {
                map = new Dictionary<int, Transform>();
                _kitModels[slot] = map;
            }
            else if (map.Count >= MaxKitModelsPerSlot)
            {
                // Neither the model about to show nor the one on show now is evicted.
                int keep = keepIndex * KitSpace + keepKit;
                int shown = _shownIndex[slot] * KitSpace + _shownKit[slot];

                int evict = int.MinValue;
                foreach (KeyValuePair<int, Transform> e in map)
                {
                    if (e.Key == keep || e.Key == shown)
                    {
                        continue;
                    }
                    evict = e.Key;
                    break;
                }

                if (evict != int.MinValue)
                {
                    Transform gone = map[evict];
                    map.Remove(evict);
                    if (gone != null)
                    {
                        if (Application.isPlaying)
                        {
                            Object.Destroy(gone.gameObject);
                        }
                        else
                        {
                            Object.DestroyImmediate(gone.gameObject);
                        }
                    }
                }
            }

            found = BuildModel(slot, (WeaponId)index, kit);
            map[key] = found;
            return found;
        }

        /// <summary>One inert gun, parented under <paramref name="parent"/> at its local origin, with the held
        /// hands hidden, its parts combined and every renderer casting and receiving shadows.</summary>
        public static Transform BuildDropModel(WeaponId id, Transform parent, Material material, int layer)
        {
            return BuildDropModel(id, -1, parent, material, layer);
        }

        public static Transform BuildDropModel(WeaponId id, int kit, Transform parent, Material material, int layer)
        {
            GunModel model = GunModels.Build(id, kit, parent, material, layer);
            Transform root = model.Root;
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            GunModels.HideHeldHands(root);
            GunModels.CombineParts(model, false, ShadowCastingMode.On, true);

            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                mr.shadowCastingMode = ShadowCastingMode.On;
                mr.receiveShadows = true;
            }
            return root;
        }

        public static Transform BuildDropModel(WeaponKind kind, Transform parent, Material material, int layer)
        {
            return BuildDropModel(GunModels.DefaultIdFor(kind), parent, material, layer);
        }
    }
}
