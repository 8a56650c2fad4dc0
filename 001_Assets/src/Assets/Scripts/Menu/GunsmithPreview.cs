/*
 * Replaces the still weapon picture in the gunsmith modal with a live 3D render of the gun,
 * swaying gently, drawn by a private camera into a RenderTexture shown through a RawImage. Scan or
 * AttachTo finds the open modal's plate, works out the weapon from the card sprite or the title,
 * and adds this component under the preview slot. Setup then builds the rig, camera and lights on
 * a layer no other camera or light uses. Each LateUpdate runs Tick, which rebuilds the gun when
 * the saved kit, sight or locked state changes and re-aims the camera. Release undoes all of it
 * when the modal closes, and a static list tracks the previews that are still live.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using WeaponId = Solrivio.Sim.WeaponId;

namespace Solrivio.Game
{
    /// <summary>Open gun preview: picture -> live.</summary>
    public sealed class GunsmithPreview : MonoBehaviour
    {
        /// <summary>
        /// These names are looked up in the modal hierarchy: ModalName is compared with the modal
        /// root's name in Scan, the plate children are found by name in AttachTo, and ImageName
        /// names the child object that AttachTo creates.
        /// </summary>
        public const string ModalName = "Modal Gunsmith";
        public const string PlateName = "Plate";
        public const string CardName = "Card";
        public const string SlotName = "PreviewSlot";
        public const string LockedStripName = "Locked Strip";
        public const string MissingName = "Missing";
        public const string ImageName = "Live Preview";
        /// <summary>
        /// 512 by 256 keeps the texture at the same 2:1 ratio as Aspect, which both the camera and
        /// the AspectRatioFitter use.
        /// </summary>
        public const int TextureWidth = 512;
        public const int TextureHeight = 256;
        public const float Aspect = 2f;
        /// <summary>
        /// Every rig object goes on layer 30, and the mask is bit 30. That bit is cleared from
        /// every other camera and light, so the preview camera sees only the rig and only the rig
        /// lights reach the gun.
        /// </summary>
        public const int PreviewLayer = 30;
        public const int PreviewLayerMask = 1 << PreviewLayer;
        /// <summary>
        /// Used only in IsolateFromScene to choose a candidate sun: an active directional light
        /// whose culling mask includes layer 8.
        /// </summary>
        const int WorldLayer = 8;
        /// <summary>
        /// Passed to SetRenderer on the URP camera data, so it indexes the renderer list of the
        /// active pipeline asset.
        /// </summary>
        public const int RendererIndex = 1;
        /// <summary>
        /// A depth of -100 makes this camera render before cameras that have a higher depth value.
        /// </summary>
        public const float CameraDepth = -100f;
        public const float MinDistance = 0.3f;
        public const string SimpleLitShader = "Universal Render Pipeline/Simple Lit";
        public const string LitShader = "Universal Render Pipeline/Lit";

        /// <summary>
        /// The rig's world position. Keeping it apart from scene content is the job of the layer
        /// masks, not of this offset.
        /// </summary>
        public static readonly Vector3 RigOrigin = new Vector3(0f, -250f, 0f);
        /// <summary>
        /// These tuning values are mutable statics that Pose reads on every tick, so changing one
        /// affects the next frame. Msaa is the exception: it is read only once, when the texture is
        /// created.
        /// </summary>
        public static float SwayDegrees = 12f;
        public static float SwayHz = 0.25f;
        public static float FieldOfView = 18f;
        public static float PitchDegrees = 8f;
        public static float FramePadding = 1.16f;
        public static float KeyIntensity = 0.75f;
        public static float FillIntensity = 0.3f;
        public static float TopIntensity = 0.35f;
        public static int Msaa = 4;

        /// <summary>
        /// Each vector is the direction the light comes from, in rig space. NewLight points the
        /// light the opposite way.
        /// </summary>
        static readonly Vector3 KeyFrom = new Vector3(1f, 1f, -1f).normalized;
        static readonly Vector3 FillFrom = new Vector3(1f, -0.15f, 0.8f).normalized;
        static readonly Vector3 TopFrom = new Vector3(-0.3f, 1f, 0f).normalized;

        /// <summary>
        /// Holds every registered preview. For drops entries that are destroyed or released as it
        /// walks the list.
        /// </summary>
        static readonly List<GunsmithPreview> _live = new List<GunsmithPreview>(2);
        /// <summary>
        /// A buffer reused by KeepCamerasOff. It grows to the next power of two when there are more
        /// cameras than slots.
        /// </summary>
        static Camera[] _cameras = new Camera[8];
        /// <summary>
        /// The last modal AttachTo failed for, so Scan does not retry that modal on every call.
        /// Only one modal is remembered at a time.
        /// </summary>
        static UiModal _refused;
        /// <summary>
        /// The fallback material built by ResolveMaterial. It is created once and then shared by
        /// all later previews.
        /// </summary>
        static Material _menuMaterial;
        static bool _forceLiveForTests;
        /// <summary>
        /// Caches the result of the name test for the last modal root, so the string comparison
        /// runs only when the root reference changes.
        /// </summary>
        static RectTransform _lastRoot;
        static bool _lastRootIsGunsmith;

        UiModal _modal;
        RectTransform _slot;
        Image _card;
        /// <summary>
        /// These flags record the card and the "missing" object as they were before being hidden.
        /// Release restores them only if the preview went Live.
        /// </summary>
        bool _cardWasEnabled;
        GameObject _missing;
        bool _missingWasActive;
        GameObject _lockedStrip;
        Material _material;
        Transform _sway;
        Transform _holder;
        float _startTime;
        /// <summary>
        /// Together with _askedMask and _epoch, this records the inputs of the last rebuild check
        /// in Tick. ShownMask and ShownSight record what is actually built.
        /// </summary>
        bool _askedLocked;
        bool _released;
        bool _destroying;
        /// <summary>
        /// Set only when this preview assigned RenderSettings.sun, so Release can clear a sun that
        /// it set itself and no other.
        /// </summary>
        Light _namedSun;
        /// <summary>
        /// Frame is measured once, across the fullest kits. After that, later rebuilds can only
        /// grow it.
        /// </summary>
        bool _hasFrame;
        string _kitKey;

        public WeaponId Id { get; private set; }
        public int ShownMask { get; private set; }
        public SightKind ShownSight { get; private set; }
        /// <summary>
        /// Counts the rebuilds that produced a model. Failed builds are not counted.
        /// </summary>
        public int Builds { get; private set; }
        public GunModel Model { get; private set; }
        public RenderTexture Texture { get; private set; }
        public Camera Camera { get; private set; }
        public GameObject Rig { get; private set; }
        public Light[] Lights { get; private set; }
        public RawImage PreviewImage { get; private set; }
        public int Layer => PreviewLayer;
        /// <summary>
        /// The bounds of the gun relative to the model root's position. It is the pivot of the sway
        /// and the point the camera aims at.
        /// </summary>
        public Bounds Frame { get; private set; }
        /// <summary>
        /// True only when the texture was created on a real graphics device, or when the test
        /// override is on. Only then are the card and the "missing" object hidden.
        /// </summary>
        public bool Live { get; private set; }
        public bool Released => _released;
        public UiModal Modal => _modal;
        public float StartTime => _startTime;
        public static int LiveCount => _live.Count;

        /// <summary>
        /// These start at int.MinValue so the first check sees a change. A first rebuild is also
        /// forced by Model being null.
        /// </summary>
        int _askedMask = int.MinValue;
        int _epoch = int.MinValue;

        /// <summary>
        /// Maps a requested sample count to one of 1, 2, 4 or 8. For example 3 gives 4, 5 gives 4,
        /// 6 and 7 give 8, and 0 or a negative number gives 1.
        /// </summary>
        public static int SnapMsaa(int samples)
        {
            if (samples >= 6) return 8;
            if (samples >= 3) return 4;
            if (samples >= 2) return 2;
            return 1;
        }

        /// <summary>
        /// Turns on the live override and returns a handle that puts back the earlier value. Nested
        /// handles should be disposed in reverse order, and a second Dispose does nothing.
        /// </summary>
        public static IDisposable ForceLiveForTests()
        {
            bool before = _forceLiveForTests;
            _forceLiveForTests = true;
            return new RestoreForceLive(before);
        }

        /// <summary>
        /// Only the top modal is considered, and only when it is open, has a root and is named
        /// ModalName. It returns the existing preview for that modal, or else tries to attach one
        /// once; a failure is remembered in _refused.
        /// </summary>
        public static GunsmithPreview Scan(MenuUi ui)
        {
            if (ui == null) return null;
            UiModal modal = ui.TopModal as UiModal;
            if (modal == null || !modal.IsOpen || modal.Root == null) return null;
            if (!ReferenceEquals(modal.Root, _lastRoot))
            {
                _lastRoot = modal.Root;
                _lastRootIsGunsmith = modal.Root.name == ModalName;
            }
            if (!_lastRootIsGunsmith) return null;
            GunsmithPreview existing = For(modal);
            if (existing != null) return existing;
            // A refused modal stays refused until ReleaseAll runs or a different modal fails,
            // which replaces _refused.
            if (ReferenceEquals(modal, _refused)) return null;
            GunsmithPreview attached = AttachTo(modal);
            if (attached == null) _refused = modal;
            return attached;
        }

        /// <summary>
        /// Walks the list backwards so that RemoveAt does not skip entries. The null test is
        /// Unity's, so it also catches destroyed components.
        /// </summary>
        public static GunsmithPreview For(UiModal modal)
        {
            if (modal == null) return null;
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                GunsmithPreview preview = _live[i];
                if (preview == null || preview._released)
                    _live.RemoveAt(i);
                else if (ReferenceEquals(preview._modal, modal))
                    return preview;
            }
            return null;
        }

        /// <summary>
        /// Needs an open modal with a Body and a Plate. If the plate has no PreviewSlot, the plate
        /// itself is used. Any failure before the image object is created returns null and leaves
        /// the card untouched.
        /// </summary>
        public static GunsmithPreview AttachTo(UiModal modal)
        {
            if (modal == null || !modal.IsOpen || modal.Body == null) return null;
            GunsmithPreview existing = For(modal);
            if (existing != null) return existing;

            RectTransform plate = modal.Body.Find(PlateName) as RectTransform;
            if (plate == null) return null;
            Transform cardTransform = plate.Find(CardName);
            Image card = cardTransform != null ? cardTransform.GetComponent<Image>() : null;
            RectTransform slot = plate.Find(SlotName) as RectTransform;
            if (slot == null) slot = plate;

            string title = modal.Title != null ? modal.Title.text : null;
            if (!TryIdFromPicture(card != null ? card.sprite : null, title, out WeaponId id)) return null;

            Material material = ResolveMaterial();
            if (material == null) return null;

            // The image object takes the slot's layer so the UI canvas still draws it. Stretch
            // makes it fill the slot, and the fitter added in Setup then keeps it at 2:1 inside
            // the slot.
            GameObject imageObject = new GameObject(ImageName, typeof(RectTransform)) { layer = slot.gameObject.layer };
            RectTransform imageRect = (RectTransform)imageObject.transform;
            imageRect.SetParent(slot, false);
            MenuUi.Stretch(imageRect);
            GunsmithPreview preview = imageObject.AddComponent<GunsmithPreview>();

            Transform lockedStrip = plate.Find(LockedStripName);
            Transform missing = plate.Find(MissingName);
            preview.Setup(modal, slot, card,
                lockedStrip != null ? lockedStrip.gameObject : null,
                missing != null ? missing.gameObject : null,
                id, material);
            return preview;
        }

        /// <summary>
        /// Tries three things in order. First, the sprite name must equal a WeaponId name exactly.
        /// Second, the sprite must be the same object as ClassesPage.CardFor(i) for some i from 0
        /// to 10. Third, the title text after its last '·', trimmed, must match a catalog weapon
        /// title in any case; "Rifles · Carbine" is tested as "Carbine".
        /// </summary>
        public static bool TryIdFromPicture(Sprite card, string title, out WeaponId id)
        {
            id = default;
            if (card != null)
            {
                if (TryParseId(card.name, out id)) return true;
                for (int i = 0; i < 11; i++)
                {
                    if (ReferenceEquals(ClassesPage.CardFor(i), card))
                    {
                        id = (WeaponId)i;
                        return true;
                    }
                }
            }
            if (!string.IsNullOrEmpty(title))
            {
                int dot = title.LastIndexOf('·');
                string weaponTitle = (dot >= 0 ? title.Substring(dot + 1) : title).Trim();
                for (int i = 0; i < 11; i++)
                {
                    if (string.Equals(ClassCatalog.WeaponTitle(i), weaponTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        id = (WeaponId)i;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Compares each name for WeaponId values 0 to 10 ordinally, so a string that differs only
        /// in case, or a numeric string, does not match.
        /// </summary>
        static bool TryParseId(string name, out WeaponId id)
        {
            id = default;
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < 11; i++)
            {
                if (string.Equals(((WeaponId)i).ToString(), name, StringComparison.Ordinal))
                {
                    id = (WeaponId)i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks in order at the game runner's body material, then the cached menu material, and
        /// otherwise builds one from Simple Lit, falling back to Lit. A null result makes AttachTo
        /// give up, and the card stays.
        /// </summary>
        public static Material ResolveMaterial()
        {
            GameRunner runner = GameRunner.Instance;
            if (runner != null && runner.BodyMaterial != null) return runner.BodyMaterial;
            if (_menuMaterial != null) return _menuMaterial;

            if (ShaderWarmup.Collection == null && Application.isPlaying)
                Debug.Log("[Solrivio] Gunsmith preview: no shader variant collection; finding Simple Lit by name");

            Shader shader = Shader.Find(SimpleLitShader);
            if (shader == null) shader = Shader.Find(LitShader);
            if (shader == null)
            {
                Debug.LogWarning("[Solrivio] Gunsmith preview: no URP lit shader; the card stays.");
                return null;
            }

            _menuMaterial = new Material(shader);
            _menuMaterial.name = "Gunsmith Preview Body";
            // Each property is guarded because a shader may lack it. The material is set to white,
            // and smoothness 0 gives a matte look.
            if (_menuMaterial.HasProperty("_BaseColor")) _menuMaterial.SetColor("_BaseColor", Color.white);
            if (_menuMaterial.HasProperty("_Color")) _menuMaterial.SetColor("_Color", Color.white);
            if (_menuMaterial.HasProperty("_Smoothness")) _menuMaterial.SetFloat("_Smoothness", 0f);
            return _menuMaterial;
        }

        public static float SwayYaw(float seconds) => SwayYaw(seconds, SwayDegrees, SwayHz);

        /// <summary>
        /// A sine wave in degrees. With the defaults (12° at 0.25 Hz, a 4 s period), t=1 gives 12,
        /// t=2 gives 0 and t=3 gives -12.
        /// </summary>
        public static float SwayYaw(float seconds, float degrees, float hz)
        {
            return degrees * Mathf.Sin(2f * Mathf.PI * hz * seconds);
        }

        /// <summary>
        /// Returns the camera distance that keeps the padded, swayed and pitched gun inside the
        /// view. The camera looks along -x, so the gun's length lies across the view and its width
        /// lies along the view direction. Sway turns part of the length toward the camera, which
        /// gives the depth term. The distance is the half extent times the padding divided by tan
        /// of the half field of view, plus depth, because the near face is that much closer to the
        /// camera. The larger of the horizontal and vertical fits is used, and it is never less
        /// than MinDistance.
        /// </summary>
        public static float FitDistance(Vector3 size, float verticalFov, float aspect, float swayDegrees, float pitchDegrees, float padding)
        {
            float tanHalfV = Mathf.Tan(0.5f * Mathf.Clamp(verticalFov, 1f, 170f) * Mathf.Deg2Rad);
            float tanHalfH = tanHalfV * Mathf.Max(0.1f, aspect);
            float halfLength = 0.5f * Mathf.Abs(size.z);
            float halfHeight = 0.5f * Mathf.Abs(size.y);
            float halfWidth = 0.5f * Mathf.Abs(size.x);
            float sway = Mathf.Abs(swayDegrees) * Mathf.Deg2Rad;
            float pitch = Mathf.Abs(pitchDegrees) * Mathf.Deg2Rad;
            float sinSway = Mathf.Sin(sway);
            float cosSway = Mathf.Cos(sway);
            float depth = halfLength * sinSway + halfWidth * cosSway;
            float across = halfLength * cosSway + halfWidth * sinSway;
            float up = halfHeight * Mathf.Cos(pitch) + depth * Mathf.Sin(pitch);
            float pad = Mathf.Max(1f, padding);
            float fitAcross = across * pad / tanHalfH + depth;
            float fitUp = up * pad / tanHalfV + depth;
            // Worked example with a (0.05, 0.2, 0.6) gun and the default tuning: depth≈0.087,
            // across≈0.299, up≈0.111, fitAcross≈0.299·1.16/0.317+0.087≈1.18 and fitUp≈0.90, so the
            // result is about 1.18.
            return Mathf.Max(MinDistance, Mathf.Max(fitAcross, fitUp));
        }

        /// <summary>
        /// The order matters. The rig exists before NewLight parents lights to it. Lights is
        /// assigned before IsolateFromScene, which uses IsOwnLight to skip the rig's own lights.
        /// Tick builds the first model and pose before Live is decided.
        /// </summary>
        void Setup(UiModal modal, RectTransform slot, Image card, GameObject lockedStrip, GameObject missing, WeaponId id, Material material)
        {
            _modal = modal;
            _slot = slot;
            _card = card;
            _lockedStrip = lockedStrip;
            _missing = missing;
            _material = material;
            Id = id;
            _kitKey = AttachmentPrefs.KeyFor(id);
            _startTime = Time.unscaledTime;
            _live.Add(this);

            PreviewImage = gameObject.AddComponent<RawImage>();
            PreviewImage.raycastTarget = false;
            PreviewImage.color = Color.white;
            AspectRatioFitter fitter = gameObject.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            fitter.aspectRatio = Aspect;

            // The texture has a 24-bit depth buffer and an alpha channel. The camera clears to
            // alpha 0, so the area around the gun is transparent in the RawImage.
            Texture = new RenderTexture(TextureWidth, TextureHeight, 24, RenderTextureFormat.ARGB32);
            Texture.name = "Gunsmith Preview RT";
            Texture.antiAliasing = SnapMsaa(Msaa);
            Texture.useMipMap = false;
            Texture.filterMode = FilterMode.Bilinear;
            Texture.wrapMode = TextureWrapMode.Clamp;
            bool live = false;
            try
            {
                // With a Null graphics device, or when Create fails or throws, the rig is still
                // built but Live stays false, so the card is left visible.
                live = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null && Texture.Create();
            }
            catch (Exception)
            {
                live = false;
            }
            if (!live && _forceLiveForTests) live = true;
            PreviewImage.texture = Texture;

            Rig = new GameObject("Gunsmith Preview Rig");
            Rig.layer = PreviewLayer;
            Rig.transform.position = RigOrigin;
            Rig.transform.rotation = Quaternion.identity;
            // The hierarchy is Rig, then Sway, then Holder, then the model. Sway yaws around the
            // Frame center, and Holder is offset by minus that center so the model root sits at
            // the Sway origin.
            _sway = NewChild(Rig.transform, "Sway");
            _holder = NewChild(_sway, "Holder");

            GameObject cameraObject = new GameObject("Gunsmith Preview Camera");
            cameraObject.layer = PreviewLayer;
            cameraObject.transform.SetParent(Rig.transform, false);
            Camera = cameraObject.AddComponent<Camera>();
            Camera.clearFlags = CameraClearFlags.SolidColor;
            Camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            Camera.cullingMask = PreviewLayerMask;
            Camera.orthographic = false;
            Camera.fieldOfView = FieldOfView;
            Camera.aspect = Aspect;
            Camera.allowHDR = false;
            Camera.allowMSAA = true;
            Camera.useOcclusionCulling = false;
            Camera.depth = CameraDepth;
            // These are starting clip values only. Pose rewrites both on every tick.
            Camera.nearClipPlane = 0.02f;
            Camera.farClipPlane = 10f;
            Camera.targetTexture = Texture;

            // The URP camera is set to Base, uses renderer index 1, and has no post-processing,
            // shadows or post antialiasing. Edge smoothing comes from the texture's MSAA instead.
            UniversalAdditionalCameraData cameraData = Camera.GetUniversalAdditionalCameraData();
            if (cameraData != null)
            {
                cameraData.renderType = CameraRenderType.Base;
                cameraData.SetRenderer(RendererIndex);
                cameraData.renderPostProcessing = false;
                cameraData.renderShadows = false;
                cameraData.antialiasing = AntialiasingMode.None;
                cameraData.requiresDepthTexture = false;
                cameraData.requiresColorTexture = false;
            }

            Lights = new[]
            {
                NewLight("Gunsmith Preview Key", KeyFrom),
                NewLight("Gunsmith Preview Fill", FillFrom),
                NewLight("Gunsmith Preview Top", TopFrom),
            };
            IsolateFromScene();

            // The immediate Tick builds the model and sets the pose, so the texture has content
            // before the card is hidden.
            ShownMask = int.MinValue;
            Tick(_startTime);

            Live = live;
            if (Live)
            {
                if (_card != null)
                {
                    _cardWasEnabled = _card.enabled;
                    _card.enabled = false;
                }
                if (_missing != null)
                {
                    _missingWasActive = _missing.activeSelf;
                    _missing.SetActive(false);
                }
            }
            // Closing the modal releases the preview. Tick also releases it if it finds the modal
            // already closed.
            modal.OnClosed += Release;
        }

        static Transform NewChild(Transform parent, string name)
        {
            GameObject child = new GameObject(name) { layer = PreviewLayer };
            child.transform.SetParent(parent, false);
            return child.transform;
        }

        Light NewLight(string name, Vector3 from)
        {
            GameObject lightObject = new GameObject(name) { layer = PreviewLayer };
            lightObject.transform.SetParent(Rig.transform, false);
            // LookRotation needs an up vector that is not parallel to forward, so forward is used
            // instead for a nearly vertical light. TopFrom's vertical part is about 0.958, so it
            // keeps Vector3.up.
            Vector3 up = Mathf.Abs(Vector3.Dot(from, Vector3.up)) > 0.99f ? Vector3.forward : Vector3.up;
            // A directional light shines along its forward axis, so forward is set opposite to the
            // direction the light comes from.
            lightObject.transform.localRotation = Quaternion.LookRotation(-from, up);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = Color.white;
            light.shadows = LightShadows.None;
            light.cullingMask = PreviewLayerMask;
            return light;
        }

        /// <summary>
        /// A single sweep, inactive objects included, that clears the preview bit from every other
        /// camera and light. It also finds the brightest active directional light that lights layer
        /// 8 and, if the scene has no sun, assigns it as RenderSettings.sun and remembers it.
        /// </summary>
        void IsolateFromScene()
        {
            Camera[] cameras = FindObjectsByType<Camera>(FindObjectsInactive.Include);
            for (int i = 0; i < cameras.Length; i++)
            {
                if (cameras[i] != null && cameras[i] != Camera)
                    cameras[i].cullingMask &= ~PreviewLayerMask;
            }

            Light[] lights = FindObjectsByType<Light>(FindObjectsInactive.Include);
            Light brightest = null;
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null || IsOwnLight(light)) continue;
                light.cullingMask &= ~PreviewLayerMask;
                // This test runs after the preview bit is cleared. Only the WorldLayer bit matters
                // for choosing the sun.
                if (light.type == LightType.Directional && light.isActiveAndEnabled && (light.cullingMask & (1 << WorldLayer)) != 0)
                {
                    if (brightest == null || light.intensity > brightest.intensity)
                        brightest = light;
                }
            }

            if (RenderSettings.sun == null && brightest != null)
            {
                RenderSettings.sun = brightest;
                _namedSun = brightest;
            }
        }

        bool IsOwnLight(Light light)
        {
            if (Lights == null) return false;
            for (int i = 0; i < Lights.Length; i++)
            {
                if (Lights[i] == light) return true;
            }
            return false;
        }

        /// <summary>
        /// Repeated on every tick because cameras enabled after Setup were not covered by
        /// IsolateFromScene. For example, 9 cameras grow the buffer to 16 slots. Each slot is
        /// nulled after use so the static buffer does not keep cameras alive.
        /// </summary>
        void KeepCamerasOff()
        {
            int count = Camera.allCamerasCount;
            if (_cameras.Length < count)
                _cameras = new Camera[Mathf.NextPowerOfTwo(count)];
            count = Camera.GetAllCameras(_cameras);
            for (int i = 0; i < count; i++)
            {
                Camera other = _cameras[i];
                if (other != null && other != Camera && (other.cullingMask & PreviewLayerMask) != 0)
                    other.cullingMask &= ~PreviewLayerMask;
                _cameras[i] = null;
            }
        }

        void LateUpdate()
        {
            Tick(Time.unscaledTime);
        }

        /// <summary>
        /// Public so a caller can drive it with an explicit time. The cheap inputs (kit, sight
        /// epoch, lock) are compared first, and only a change triggers the fitted-sight lookup. A
        /// rebuild happens only if the mask or the sight actually differ from what is built, so an
        /// epoch change that leaves the sight as it was costs no rebuild.
        /// </summary>
        public void Tick(float now)
        {
            if (_released) return;
            if (_modal == null || !_modal.IsOpen || _slot == null || Rig == null || Texture == null)
            {
                Release();
                return;
            }

            KeepCamerasOff();

            int mask = WantedKit();
            int epoch = SightPrefs.Epoch;
            bool locked = _lockedStrip != null && _lockedStrip.activeSelf;
            if (Model == null || mask != _askedMask || epoch != _epoch || locked != _askedLocked)
            {
                _askedMask = mask;
                _epoch = epoch;
                _askedLocked = locked;
                SightKind sight = GunModels.FittedSight(Id, mask, SightLook.ForKit(Id, mask, !locked));
                if (Model == null || mask != ShownMask || sight != ShownSight)
                    Rebuild(mask, sight);
            }
            Pose(now);
        }

        /// <summary>
        /// A visible locked strip or a missing saved key gives the weapon's default kit. Otherwise
        /// the saved value, read with -1 as its fallback, is sanitised for this weapon.
        /// </summary>
        public int WantedKit()
        {
            if (_lockedStrip != null && _lockedStrip.activeSelf)
                return AttachmentDefs.DefaultMask(Id);
            if (_kitKey == null) _kitKey = AttachmentPrefs.KeyFor(Id);
            if (!Prefs.HasKey(_kitKey))
                return AttachmentDefs.DefaultMask(Id);
            return AttachmentPrefs.Sanitise(Id, Prefs.GetInt(_kitKey, -1));
        }

        /// <summary>
        /// The old model is deactivated before Destroy so it disappears this frame, since Destroy
        /// is deferred in play mode. If the build fails, Model stays null, so the next Tick check
        /// passes again and tries once more.
        /// </summary>
        void Rebuild(int mask, SightKind sight)
        {
            if (Model != null && Model.Root != null)
            {
                Model.Root.gameObject.SetActive(false);
                DestroyNow(Model.Root.gameObject);
            }
            Model = null;

            GunModel model = GunModels.Build(Id, mask, sight, _holder, _material, PreviewLayer);
            if (model == null || model.Root == null) return;
            model.Root.localPosition = Vector3.zero;
            model.Root.localRotation = Quaternion.identity;
            model.Root.localScale = Vector3.one;
            GunModels.HideHeldHands(model.Root);
            SetLayer(model.Root, PreviewLayer);

            Model = model;
            ShownMask = model.Mask;
            ShownSight = sight;
            Builds++;

            // The first rebuild sets Frame to the union of this model and the fullest kits,
            // falling back to a 0.05 by 0.2 by 0.6 box when nothing could be measured. Later
            // rebuilds only grow Frame, so the camera distance does not shrink as the kit changes.
            bool measured = MeasureGunSpace(model.Root, out Bounds bounds);
            if (!_hasFrame)
            {
                Bounds frame = measured ? bounds : new Bounds(Vector3.zero, new Vector3(0.05f, 0.2f, 0.6f));
                bool any = measured;
                MeasureFullestKits(ref frame, ref any);
                Frame = frame;
                _hasFrame = true;
            }
            else if (measured && !Contains(Frame, bounds))
            {
                Bounds grown = Frame;
                grown.Encapsulate(bounds);
                Frame = grown;
            }

            // Moves the sway pivot to the Frame center and moves the holder back by the same
            // amount, so the gun rotates about its center while the root stays in place.
            _sway.localPosition = Frame.center;
            _holder.localPosition = -Frame.center;
        }

        /// <summary>
        /// Measures the allowed kit with bit 0 cleared and iron sights. If the optic bit is
        /// allowed, it also measures the full allowed kit with each other sight from indices 0 to 3
        /// that the weapon permits.
        /// </summary>
        void MeasureFullestKits(ref Bounds frame, ref bool any)
        {
            int allowed = AttachmentDefs.AllowMask(Id);
            MeasureKit(allowed & ~1, SightKind.Irons, ref frame, ref any);
            if (!GunModels.Has(allowed, AttachmentBits.Optic)) return;
            for (int i = 0; i < 4; i++)
            {
                SightKind sight = (SightKind)i;
                if (sight != SightKind.Irons && SightDefs.Allowed(Id, sight))
                    MeasureKit(allowed, sight, ref frame, ref any);
            }
        }

        void MeasureKit(int kit, SightKind sight, ref Bounds frame, ref bool any)
        {
            // A throwaway model built without the body material. It is measured, then deactivated
            // and destroyed straight away.
            GunModel model = GunModels.Build(Id, kit, sight, _holder, null, PreviewLayer);
            if (model == null || model.Root == null) return;
            model.Root.localPosition = Vector3.zero;
            model.Root.localRotation = Quaternion.identity;
            model.Root.localScale = Vector3.one;
            GunModels.HideHeldHands(model.Root);
            if (MeasureGunSpace(model.Root, out Bounds bounds))
            {
                if (any)
                {
                    frame.Encapsulate(bounds);
                }
                else
                {
                    frame = bounds;
                    any = true;
                }
            }
            model.Root.gameObject.SetActive(false);
            DestroyNow(model.Root.gameObject);
        }

        /// <summary>
        /// Sway rotation is set to identity while measuring, so the world-space renderer boxes line
        /// up with the rig's axes, then it is put back. Box centers are shifted by the root
        /// position, so the bounds are relative to the model root. Disabled renderers and inactive
        /// children are skipped.
        /// </summary>
        bool MeasureGunSpace(Transform root, out Bounds bounds)
        {
            bounds = default;
            Quaternion swayRotation = _sway.localRotation;
            _sway.localRotation = Quaternion.identity;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(false);
            Vector3 origin = root.position;
            bool any = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null || !renderers[i].enabled) continue;
                Bounds rendererBounds = renderers[i].bounds;
                rendererBounds.center -= origin;
                if (!any)
                {
                    bounds = rendererBounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(rendererBounds);
                }
            }
            _sway.localRotation = swayRotation;
            return any;
        }

        static bool Contains(Bounds outer, Bounds inner)
        {
            // The small slack keeps float noise from counting as growth and forcing a change to
            // Frame.
            const float slack = 0.0001f;
            return inner.min.x >= outer.min.x - slack && inner.min.y >= outer.min.y - slack && inner.min.z >= outer.min.z - slack
                && inner.max.x <= outer.max.x + slack && inner.max.y <= outer.max.y + slack && inner.max.z <= outer.max.z + slack;
        }

        /// <summary>
        /// The camera is a child of Rig, not Sway, so it stays still while the gun yaws. It sits on
        /// the +x side of the Frame center, raised by the pitch angle. With the example above
        /// (distance 1.18, radius 0.317), the near plane becomes min(0.05, 0.813) = 0.05 and the
        /// far plane about 2.50.
        /// </summary>
        void Pose(float now)
        {
            float yaw = SwayYaw(Mathf.Max(0f, now - _startTime));
            _sway.localRotation = Quaternion.Euler(0f, yaw, 0f);

            float fov = Mathf.Clamp(FieldOfView, 1f, 170f);
            float distance = FitDistance(Frame.size, fov, Aspect, SwayDegrees, PitchDegrees, FramePadding);
            float pitch = PitchDegrees * Mathf.Deg2Rad;
            Vector3 target = Frame.center;
            Vector3 eye = target + new Vector3(Mathf.Cos(pitch) * distance, Mathf.Sin(pitch) * distance, 0f);
            Transform cameraTransform = Camera.transform;
            cameraTransform.localPosition = eye;
            cameraTransform.localRotation = Quaternion.LookRotation(target - eye, Vector3.up);
            Camera.fieldOfView = fov;
            Camera.aspect = Aspect;
            float radius = 0.5f * Frame.size.magnitude;
            Camera.nearClipPlane = Mathf.Max(0.01f, Mathf.Min(0.05f, distance - radius - 0.05f));
            Camera.farClipPlane = distance + radius + 1f;

            // The intensities are written on every pose so changes to the tuning statics show up
            // right away.
            Lights[0].intensity = KeyIntensity;
            Lights[1].intensity = FillIntensity;
            Lights[2].intensity = TopIntensity;
        }

        /// <summary>
        /// Recurses through the whole subtree, inactive children included.
        /// </summary>
        static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++)
                SetLayer(t.GetChild(i), layer);
        }

        /// <summary>
        /// Safe to call more than once. The texture is detached from the image and the camera
        /// before it is released and destroyed. Destroying the rig also removes the camera, lights
        /// and model beneath it, and the component's own GameObject is destroyed last unless
        /// destruction is already under way.
        /// </summary>
        public void Release()
        {
            if (_released) return;
            _released = true;
            _live.Remove(this);
            if (_modal != null) _modal.OnClosed -= Release;

            if (_namedSun != null && RenderSettings.sun == _namedSun)
                RenderSettings.sun = null;
            _namedSun = null;

            if (Live)
            {
                if (_card != null) _card.enabled = _cardWasEnabled;
                if (_missing != null) _missing.SetActive(_missingWasActive);
            }
            Live = false;

            if (PreviewImage != null) PreviewImage.texture = null;
            if (Camera != null) Camera.targetTexture = null;
            if (Texture != null)
            {
                Texture.Release();
                DestroyNow(Texture);
            }
            Texture = null;
            if (Rig != null) DestroyNow(Rig);
            Rig = null;
            Camera = null;
            Lights = new Light[0];
            Model = null;
            _sway = null;
            _holder = null;

            if (!_destroying && this != null && gameObject != null)
                DestroyNow(gameObject);
        }

        /// <summary>
        /// Setting _destroying first stops Release from destroying this GameObject a second time.
        /// </summary>
        void OnDestroy()
        {
            _destroying = true;
            Release();
        }

        /// <summary>
        /// Release removes each preview from _live, so the list shrinks during the loop, and the
        /// index guard covers that. The scan caches are cleared so the next Scan checks everything
        /// again.
        /// </summary>
        public static void ReleaseAll()
        {
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                if (i >= _live.Count) continue;
                GunsmithPreview preview = _live[i];
                if (preview != null)
                    preview.Release();
                else
                    _live.RemoveAt(i);
            }
            _live.Clear();
            _refused = null;
            _lastRoot = null;
            _lastRootIsGunsmith = false;
        }

        /// <summary>
        /// In play mode Destroy runs at the end of the frame. Outside play mode DestroyImmediate is
        /// used, since Destroy is not allowed there.
        /// </summary>
        static void DestroyNow(UnityEngine.Object o)
        {
            if (o == null) return;
            if (Application.isPlaying)
            {
                Destroy(o);
                return;
            }
            DestroyImmediate(o);
        }

        /// <summary>
        /// Puts the earlier override value back on the first Dispose only.
        /// </summary>
        sealed class RestoreForceLive : IDisposable
        {
            readonly bool _before;
            bool _done;

            public RestoreForceLive(bool before)
            {
                _before = before;
            }

            public void Dispose()
            {
                if (_done) return;
                _done = true;
                _forceLiveForTests = _before;
            }
        }
    }
}
