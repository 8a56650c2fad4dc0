using Solrivio.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrivio.Game
{
    /// <summary>
    /// A body out of cubes: joints in a hierarchy, one shared cube mesh per body part, and the
    /// held gun model under the gun pivot. <see cref="Apply"/> writes a <see cref="BodyPose"/>
    /// into the hierarchy and reshapes the cubes; it allocates nothing — no instantiation, no
    /// materials, no meshes.
    /// </summary>
    public sealed class BodyRig
    {
        readonly Transform _root;
        readonly Transform _gunRoot;
        readonly Transform[] _joints = new Transform[BodyRigSpec.JointCount];
        readonly Transform[] _cubes = new Transform[BodyRigSpec.CubeCount];

        /// <summary>One default-kit model per weapon; hidden, never destroyed, on a weapon change.</summary>
        readonly GunModel[] _gunModels = new GunModel[BodyRigSpec.GunCount];
        GunModel _currentGun;
        int _currentWeaponIndex = -1;

        /// <summary>
        /// Models for non-default kits, keyed by weapon and attachment mask.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, GunModel> _kitModels =
            new System.Collections.Generic.Dictionary<int, GunModel>();
        /// <summary>
        /// Kit keys, least recently used first. Capped — every distinct attachment set is a
        /// distinct model, and they must not accumulate with match count.
        /// </summary>
        readonly System.Collections.Generic.List<int> _kitUse = new System.Collections.Generic.List<int>();
        public const int MaxKitModels = 6;
        int _currentKit = -1;
        bool _gunVisible = true;
        bool _hidden;
        /// <summary>
        /// Hidden by camera range (<see cref="SetNearHidden"/>). Tracked separately from
        /// <see cref="_hidden"/> so death and the camera hide cannot clobber each other.
        /// </summary>
        bool _nearHidden;

        readonly MeshRenderer[] _renderers = new MeshRenderer[BodyRigSpec.CubeCount];
        readonly Material[] _restMaterials = new Material[BodyRigSpec.CubeCount];
        Material _flashMaterial;
        static readonly System.Collections.Generic.Dictionary<int, Material> _materials =
            new System.Collections.Generic.Dictionary<int, Material>(24);

        readonly Vector3[] _cubeRestPos = new Vector3[BodyRigSpec.CubeCount];
        readonly Quaternion[] _cubeRestRot = new Quaternion[BodyRigSpec.CubeCount];
        readonly Vector3[] _cubeRestScale = new Vector3[BodyRigSpec.CubeCount];
        bool _burstApplied;
        Quaternion _visorRot = Quaternion.identity;
        float _visorPitch;
        /// <summary>The camera a burst fades detached cubes against.</summary>
        public static Transform BurstViewer;
        public const float BurstNearHide = 1.2f;
        static Mesh _cubeMesh;
        static EntityId _materialSource;

        public bool Flashing => _flashMaterial != null;

        public Transform Root => _root;
        public Transform Joint(BodyJoint j) => _joints[(int)j];
        public Transform Cube(BodyCube c) => _cubes[(int)c];

        public Transform GunRoot => _gunRoot;

        /// <summary>The model for the held slot, or null for an empty slot.</summary>
        public GunModel CurrentGun => _currentWeaponIndex >= 0 ? _currentGun : null;

        /// <summary>The attachment mask the current model renders, or -1 for an empty slot.</summary>
        public int CurrentKit => _currentWeaponIndex >= 0 ? _currentKit : -1;

        /// <summary>Distinct kit models held for this body (a regression witness for <see cref="MaxKitModels"/>).</summary>
        public int KitModelCount => _kitModels.Count;


        /// <summary>The grip anchor's position in gun-model space — where the off hand belongs.</summary>
        public bool TryGetGripAnchor(out Vector3 gunSpace)
        {
            gunSpace = Vector3.zero;
            var g = CurrentGun;
            if (g == null || g.Grip == null || g.Root == null) return false;
            gunSpace = g.Root.InverseTransformPoint(g.Grip.position);
            return true;
        }

        public int CurrentWeaponIndex => _currentWeaponIndex;

        /// <summary>The shared cube mesh, taken once from a primitive cube.</summary>
        public static Mesh CubeMesh()
        {
            if (_cubeMesh != null) return _cubeMesh;
            var temp = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var filter = temp.GetComponent<MeshFilter>();
            _cubeMesh = filter != null ? filter.sharedMesh : null;
            DestroyNow(temp);
            return _cubeMesh;
        }

        public static Material MaterialFor(Material baseMaterial, Color color)
        {
            if (baseMaterial == null) return null;
            // Materials are cached per colour, so rigging a body creates no new materials for
            // colours already seen. A different base material invalidates the cache.
            var source = baseMaterial.GetEntityId();
            if (source != _materialSource)
            {
                _materials.Clear();
                _materialSource = source;
            }
            var key = ColorKey(color);
            if (_materials.TryGetValue(key, out var cached) && cached != null) return cached;
            var material = new Material(baseMaterial) { name = "Body " + key.ToString("X8") };
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            _materials[key] = material;
            return material;
        }

        public BodyRig(Transform parent, Material baseMaterial, Color teamColor, int layer)
        {
            var cubeMesh = CubeMesh();
            _layer = layer;
            var rigObject = new GameObject("Rig") { layer = layer };
            _root = rigObject.transform;
            _root.SetParent(parent, false);

            for (int i = 0; i < BodyRigSpec.JointCount; i++)
            {
                var joint = (BodyJoint)i;
                var parentIndex = BodyRigSpec.JointParent(joint);
                var parentTransform = parentIndex < 0 ? _root : _joints[parentIndex];
                var jointObject = new GameObject(joint.ToString()) { layer = layer };
                var transform = jointObject.transform;
                transform.SetParent(parentTransform, false);
                transform.localPosition = BodyRigSpec.JointRestPosition(joint);
                _joints[i] = transform;
            }
            for (int i = 0; i < BodyRigSpec.CubeCount; i++)
            {
                var cube = (BodyCube)i;
                var tint = BodyRigSpec.CubeTint(cube);
                var color = tint == BodyTint.Skin ? Palette.Colors[ViewmodelHands.SkinPaletteIndex]
                    : tint == BodyTint.Dark ? Palette.Colors[9]
                    : tint == BodyTint.Gunmetal ? Palette.Colors[14]
                    : teamColor;
                var material = MaterialFor(baseMaterial, color);
                _cubes[i] = MakeCube(_joints[(int)BodyRigSpec.CubeParent(cube)], cube.ToString(),
                    cubeMesh, material, layer, BodyRigSpec.CubePosition(cube), BodyRigSpec.CubeSize(cube),
                    BodyRigSpec.CubeCastsShadows(cube));
                _renderers[i] = _cubes[i].GetComponent<MeshRenderer>();
                _restMaterials[i] = material;
                _cubeRestPos[i] = _cubes[i].localPosition;
                _cubeRestRot[i] = _cubes[i].localRotation;
                _cubeRestScale[i] = _cubes[i].localScale;
            }
            _visorRot = _cubeRestRot[(int)BodyCube.Visor];

            var gunObject = new GameObject("Gun") { layer = layer };
            _gunRoot = gunObject.transform;
            _gunRoot.SetParent(_joints[(int)BodyJoint.WeaponAnchor], false);
        }

        /// <summary>
        /// Shows <paramref name="id"/>'s default-kit model on the gun root.
        /// </summary>
        public void SetWeapon(WeaponId id, Material material) => SetWeapon(id, -1, material);

        readonly int _layer;

        /// <summary>
        /// <paramref name="kit"/> is an attachment mask, or -1 for the weapon's default kit.
        /// </summary>
        public void SetWeapon(WeaponId id, int kit, Material material)
        {
            var index = (int)id;
            if (index < 0 || index >= _gunModels.Length) index = 0;
            var kitIndex = GunModels.ResolveKit((WeaponId)index, kit);
            if (index == _currentWeaponIndex && kitIndex == _currentKit) return;

            if (_currentWeaponIndex >= 0)
            {
                var held = _currentGun;
                if (held != null && held.Root != null)
                    held.Root.gameObject.SetActive(false);
            }
            // The default kit has exactly one model per weapon, cached indefinitely; every other
            // kit is its own model under a cap.
            if (kitIndex == AttachmentDefs.DefaultMask((WeaponId)index))
            {
                _currentGun = _gunModels[index] ?? (_gunModels[index] = BuildGunModel((WeaponId)index, kitIndex, material));
            }
            else
            {
                var maskedIndex = index * 16 + kitIndex;
                if (!_kitModels.TryGetValue(maskedIndex, out var model) || model == null
                    || model.Root == null)
                {
                    EvictKitModels(maskedIndex);
                    model = BuildGunModel((WeaponId)index, kitIndex, material);
                    _kitModels[maskedIndex] = model;
                    _kitUse.Remove(maskedIndex);
                    _kitUse.Add(maskedIndex);
                }
                else
                {
                    _kitUse.Remove(maskedIndex);
                    _kitUse.Add(maskedIndex);
                }
                _currentGun = model;
            }
            if (_currentGun.Root != null) _currentGun.Root.gameObject.SetActive(true);
            _currentKit = kitIndex;
            _currentWeaponIndex = index;
        }

        /// <summary>Drops <paramref name="keep"/>'s entry and destroys least-recently-used kit models until there is room under <see cref="MaxKitModels"/>.</summary>
        void EvictKitModels(int keep)
        {
            _kitModels.Remove(keep);
            _kitUse.Remove(keep);
            for (var i = 0; i < _kitUse.Count && _kitModels.Count >= MaxKitModels; )
            {
                var victim = _kitUse[i];
                // The held model is never evicted: destroying it would leave CurrentGun
                // pointing at a dead object.
                if (_kitModels.TryGetValue(victim, out var model) && model == _currentGun) { i++; continue; }
                _kitUse.RemoveAt(i);
                if (model != null && model.Root != null) DestroyNow(model.Root.gameObject);
                _kitModels.Remove(victim);
            }
        }

        GunModel BuildGunModel(WeaponId id, Material material)
        {
            return BuildGunModel(id, AttachmentDefs.DefaultMask(id), material);
        }

        GunModel BuildGunModel(WeaponId id, int kit, Material material)
        {
            var model = GunModels.Build(id, kit, GunRoot, material, _layer);
            var root = model.Root;
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            GunModels.HideHeldHands(root);
            GunModels.CombineParts(model, true, ShadowCastingMode.On, true);
            var renderers = root.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].shadowCastingMode = ShadowCastingMode.On;
                renderers[i].receiveShadows = true;
            }
            return model;
        }

        static Transform MakeCube(Transform parent, string name, Mesh mesh, Material material,
            int layer, Vector3 position, Vector3 size, bool castsShadows)
        {
            var gameObject = new GameObject(name) { layer = layer };
            var transform = gameObject.transform;
            transform.SetParent(parent, false);
            transform.localPosition = position;
            transform.localScale = size;
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = castsShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            return transform;
        }

        /// <summary>
        /// Re-tints the team-coloured cubes; skin, dark and gunmetal cubes keep their colours.
        /// </summary>
        public void SetTeamColor(Material baseMaterial, Color teamColor)
        {
            var material = MaterialFor(baseMaterial, teamColor);
            if (material == null) return;
            for (int i = 0; i < BodyRigSpec.CubeCount; i++)
            {
                if (BodyRigSpec.CubeTint((BodyCube)i) != BodyTint.Team) continue;
                _restMaterials[i] = material;
                // Mid-flash the drawn material is the flash one; ClearFlash restores the rest
                // material. Re-drawing here would cut the flash.
                if (_flashMaterial == null && _renderers[i] != null) _renderers[i].sharedMaterial = material;
            }
        }

        /// <summary>
        /// Draws every cube, gunmetal and skin included, in the flat flash colour.
        /// </summary>
        public void SetFlash(Material flatBase, Color flashColor, bool hdrPost = false)
        {
            // `hdrPost` draws the flash colour with FlashHdrGain applied.
            var material = FlashMaterialFor(flatBase, flashColor, hdrPost);
            if (material == null || material == _flashMaterial) return;
            _flashMaterial = material;
            for (int i = 0; i < BodyRigSpec.CubeCount; i++)
            {
                if (_renderers[i] != null) _renderers[i].sharedMaterial = material;
            }
        }

        static readonly System.Collections.Generic.Dictionary<int, Material> _flashMaterials =
            new System.Collections.Generic.Dictionary<int, Material>(4);
        /// <summary>HDR flash gain — see <see cref="FlashDrawColor"/>.</summary>
        public const float FlashHdrGain = 2f;
        static EntityId _flashSource;

        public static Material FlashMaterialFor(Material flatBase, Color flash, bool hdrPost)
        {
            if (flatBase == null) return null;
            // Keyed by the colour, with the alpha byte replaced by the hdr flag.
            var source = flatBase.GetEntityId();
            if (source != _flashSource) { _flashMaterials.Clear(); _flashSource = source; }
            var key = ColorKey(flash) & ~0xff | (hdrPost ? 1 : 0);
            if (_flashMaterials.TryGetValue(key, out var cached) && cached != null) return cached;
            var material = new Material(flatBase) { name = "Body Flash " + key.ToString("X8") };
            var color = FlashDrawColor(flash, hdrPost);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", Texture2D.whiteTexture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
            _flashMaterials[key] = material;
            return material;
        }

        public static Color FlashDrawColor(Color flash, bool hdrPost)
        {
            var g = hdrPost ? FlashHdrGain : 1f;
            return new Color(flash.r * g, flash.g * g, flash.b * g, 1f);
        }

        /// <summary>Packs a colour into RGBA bytes, red in the high byte.</summary>
        static int ColorKey(Color c)
        {
            var r = Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255);
            var g = Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255);
            var b = Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255);
            var a = Mathf.Clamp(Mathf.RoundToInt(c.a * 255f), 0, 255);
            return r << 24 | g << 16 | b << 8 | a;
        }

        static void DestroyNow(Object o)
        {
            if (o == null) return;
            if (Application.isPlaying)
            {
                Object.Destroy(o);
                return;
            }
            Object.DestroyImmediate(o);
        }

        public void ClearFlash()
        {
            if (_flashMaterial == null) return;
            _flashMaterial = null;
            for (int i = 0; i < BodyRigSpec.CubeCount; i++)
            {
                if (_renderers[i] != null && _restMaterials[i] != null)
                    _renderers[i].sharedMaterial = _restMaterials[i];
            }
        }

        /// <summary>True while the camera is too close for this body.</summary>
        public bool NearHidden => _nearHidden;

        public void SetNearHidden(bool hide)
        {
            if (hide == _nearHidden || _root == null) return;
            _nearHidden = hide;
            _root.gameObject.SetActive(!_hidden && !_nearHidden);
        }

        public void Dispose()
        {
            if (_root != null) DestroyNow(_root.gameObject);
        }

        /// <summary>
        /// Writes the pose. Allocation-free — nothing here instantiates, creates a material or
        /// a mesh.
        /// </summary>
        public void Apply(in BodyPose pose)
        {
            if (_root == null) return;
            if (pose.Hidden != _hidden)
            {
                _hidden = pose.Hidden;
                _root.gameObject.SetActive(!_hidden && !_nearHidden);
            }
            // `Hidden` on the pose is death only; the camera hide lives in `_nearHidden`, owned
            // by `SetNearHidden`, and does not stop poses from being written.
            if (_hidden) return;
            _root.localPosition = pose.RootOffset;
            _root.localRotation = pose.RootRotation;
            var s = pose.RootScale;
            _root.localScale = new Vector3(s, s, s);
            for (int i = 0; i < BodyRigSpec.JointCount; i++)
            {
                var joint = _joints[i];
                joint.localPosition = pose.JointPos[i];
                joint.localRotation = pose.JointRot[i];
            }
            var height = pose.HeightScale;
            var torso = pose.TorsoScale;
            // Hips and head stretch with the height scale, the chest with the torso scale.
            _cubes[(int)BodyCube.Hips].localScale = new Vector3(2f * BodyRigSpec.HipsHalf.x, 2f * BodyRigSpec.HipsHalf.y * height, 2f * BodyRigSpec.HipsHalf.z);
            var chest = _cubes[(int)BodyCube.Chest];
            chest.localPosition = new Vector3(0f, BodyRigSpec.ChestHalf.y * torso, 0f);
            chest.localScale = new Vector3(2f * BodyRigSpec.ChestHalf.x, 2f * BodyRigSpec.ChestHalf.y * torso, 2f * BodyRigSpec.ChestHalf.z);
            var head = _cubes[(int)BodyCube.Head];
            head.localPosition = pose.HeadLocalPos;
            head.localScale = new Vector3(2f * BodyRigSpec.HeadHalf.x, 2f * BodyRigSpec.HeadHalf.y * height, 2f * BodyRigSpec.HeadHalf.z);
            // Aim only reorients the visor cube, recomputed when the aim moves, not every write.
            var visor = _cubes[(int)BodyCube.Visor];
            if (pose.VisorPitch != _visorPitch)
            {
                _visorPitch = pose.VisorPitch;
                _visorRot = _visorPitch != 0f ? Quaternion.Euler(_visorPitch, 0f, 0f) : _cubeRestRot[(int)BodyCube.Visor];
                visor.localRotation = _visorRot;
            }
            // Biased out from the head centre so the box does not swallow it; the bias rotates
            // with the aim pitch and scales with height, so crouch moves head and visor together.
            var visorBias = new Vector3(0f, 0.03f * height, BodyRigSpec.HeadHalf.z);
            visor.localPosition = _visorPitch != 0f
                ? pose.HeadLocalPos + _visorRot * visorBias
                : pose.HeadLocalPos + visorBias;

            _gunRoot.localPosition = pose.GunLocalPos;
            _gunRoot.localRotation = pose.GunLocalRot;
            if (pose.GunVisible != _gunVisible)
            {
                _gunVisible = pose.GunVisible;
                _gunRoot.gameObject.SetActive(_gunVisible);
            }
            if (pose.Bursting) ApplyBurst(pose);
            else if (_burstApplied) EndBurst();
        }

        /// <summary>
        /// Puts cube <paramref name="i"/> back to its rest transform; the parts Apply sizes and
        /// places itself keep what Apply wrote.
        /// </summary>
        void RestoreCube(int i)
        {
            var cube = _cubes[i];
            var cubeKind = (BodyCube)i;
            if (cubeKind != BodyCube.Chest && cubeKind != BodyCube.Head
                && cubeKind != BodyCube.Visor)
                cube.localPosition = _cubeRestPos[i];
            cube.localRotation = cubeKind == BodyCube.Visor ? _visorRot : _cubeRestRot[i];
            if (cubeKind != BodyCube.Hips && cubeKind != BodyCube.Chest && cubeKind != BodyCube.Head)
                cube.localScale = _cubeRestScale[i];
        }

        void EndBurst()
        {
            for (int i = 0; i < BodyRigSpec.CubeCount; i++)
            {
                RestoreCube(i);
            }
            _burstApplied = false;
        }

        void ApplyBurst(in BodyPose pose)
        {
            var parent = _root.parent;
            var viewer = BurstViewer;
            var hasViewer = viewer != null;
            var viewerPosition = hasViewer ? viewer.position : Vector3.zero;
            for (int i = 0; i < BodyRigSpec.CubeCount; i++)
            {
                RestoreCube(i);
                var cube = _cubes[i];
                // Without a parent the offset is applied as it stands; the rotation still applies.
                var localOffset = pose.CubeBurstOffset[i];
                var worldOffset = parent != null ? parent.TransformDirection(localOffset) : localOffset;
                cube.position += worldOffset;
                cube.rotation = pose.CubeBurstRotation[i] * cube.rotation;
                var scale = pose.CubeBurstScale[i];
                // A cube that drifted too close to the camera hides.
                if (!BurstCubeShown(cube.position, viewerPosition, hasViewer, BurstNearHide)) scale = 0f;
                cube.localScale *= scale;
            }
            _burstApplied = true;
        }

        /// <summary>True when a burst cube belongs on screen from the camera's viewpoint.</summary>
        public static bool BurstCubeShown(Vector3 cube, Vector3 cam, bool haveCamera, float hide)
        {
            if (!haveCamera || hide <= 0f) return true;
            return (cube - cam).sqrMagnitude >= hide * hide;
        }

        /// <summary>
        /// Whether this machine may apply an ads blend to the rigs <em>it simulates</em> — the
        /// predicted/owned body. A remote body on a network client (`!localBody`) keeps an ads
        /// blend of 0: the host's per-tick ads state never reaches that client. Pure, for the
        /// editmode gate.
        /// </summary>
        public static bool AdsBlendSimulatedHere(bool netClient, bool localBody) =>
            !netClient || localBody;

        /// <summary>
        /// The final presentation blend for a rig: the simulated blend, clamped to [0, 1], and
        /// applied only on a body this machine simulates (<paramref name="simulatedHere"/>).
        /// Pure, for the editmode gate.
        /// </summary>
        public static float AdsBlendShown(float simBlend, bool simulatedHere)
        {
            if (!simulatedHere || !(simBlend > 0f)) return 0f;
            return simBlend < 1f ? simBlend : 1f;
        }
    }
}
