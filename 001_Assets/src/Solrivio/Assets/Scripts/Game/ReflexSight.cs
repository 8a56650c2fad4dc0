/*
 * Draws a weapon-optic reticle as a screen-space overlay, and puts a tinted glass quad on each
 * viewmodel gun's optic lens. Each LateUpdate finds the viewed combatant and the shown gun, and
 * checks whether a reticle should appear. Frame then projects the aim direction into screen pixels
 * and sizes the reticle, and Apply writes the result to a RawImage under a RectMask2D. Red-dot and
 * holo textures are generated procedurally, and the holo one is rebuilt when the screen height
 * changes its shape. Start must find a GameRunner, or LateUpdate stays idle. The public static
 * helpers take every input as an argument, so they can run without a scene.
 */
using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game;

/// <summary>
/// Callbacks run after those of scripts with lower execution-order values in the same frame.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class ReflexSight : MonoBehaviour
{
    /// <summary>
    /// Default reticle tint. Apply actually colours the reticle from SightPrefs; this value only
    /// seeds the cached colour and the hidden dot's initial colour.
    /// </summary>
    public static readonly Color DotColor = new Color(1f, 0.15f, 0.11f, 1f);
    public static readonly Color LensTint = new Color(0.62f, 0.8f, 0.9f, 1f);
    /// <summary>
    /// Red-dot core diameter as a fraction of screen height, floored at MinCorePixels. At 1080 px
    /// this gives 3.996 px; at 720 px it gives 2.664, which is raised to 3.
    /// </summary>
    public const float DotCoreFraction = 0.0037f;
    public const float MinCorePixels = 3f;
    public const int DotTextureSize = 64;
    /// <summary>
    /// These are mutable statics, not constants. Changing them changes HoloShapeFor's output, and
    /// HoloTextureFor then rebuilds the texture. At 1080 px: ring 43.2 px, stroke 2.808 px, dot
    /// 3.024 px.
    /// </summary>
    public static float HoloRingOuterFraction = 0.040f;
    public static float HoloStrokeFraction = 0.0026f;
    public static float HoloDotFraction = 0.0028f;

    /// <summary>
    /// Pixel dimensions of the holo reticle at one screen height, as produced by HoloShapeFor.
    /// </summary>
    public struct HoloShape
    {
        public float OuterDiameter;
        public float Stroke;
        public float DotDiameter;
        public float HaloPixels;
        public int TextureSize;

        /// <summary>
        /// Exact float comparison. Any change in screen height that alters a field forces a texture
        /// rebuild.
        /// </summary>
        public bool SameAs(HoloShape o)
            => OuterDiameter == o.OuterDiameter && Stroke == o.Stroke
            && DotDiameter == o.DotDiameter && HaloPixels == o.HaloPixels
            && TextureSize == o.TextureSize;
    }

    /// <summary>
    /// Result of Frame for one frame, consumed by Apply. Position is in screen pixels with the
    /// origin at the bottom-left. Clip is used only when Clipped is set, and Colour is filled in by
    /// Apply.
    /// </summary>
    public struct DotState
    {
        public bool Visible;
        public Vector2 Position;
        public float Alpha;
        public float CorePixels;
        public SightKind Kind;
        public float ImagePixels;
        public bool Clipped;
        public Rect Clip;
        public Color Colour;
    }

    /// <summary>
    /// Radial profile of the 64-texel red-dot texture, in base-level texels: a solid core to radius
    /// 12 fading out by 14, and a faint halo to radius 24.
    /// </summary>
    public const float DotCoreRadiusTexels = 12f;
    public const float DotEdgeTexels = 2f;
    public const float DotHaloInnerTexels = 14f;
    public const float DotHaloOuterTexels = 24f;
    public const float DotHaloAlpha = 0.15f;
    /// <summary>
    /// Equals 64/28, the texture size over the diameter where the core fade ends. The image is
    /// therefore drawn so that this faded core spans CorePixels on screen.
    /// </summary>
    public const float DotImageScale = 2.2857144f;
    /// <summary>
    /// Margin kept between the reticle and the projected glass edge on every side.
    /// </summary>
    public const float GlassInsetPixels = 1f;
    public const int CanvasSortingOrder = 99;

    /// <summary>
    /// Used both to create the lens quad and to find an existing one, so a gun is never given two.
    /// </summary>
    public const string LensName = "OpticGlass";
    /// <summary>
    /// Vignette opacities for the lens glass, from centre to rim. The holo glass uses a slightly
    /// denser centre.
    /// </summary>
    public const float LensCentreAlpha = 0.06f;
    public const float LensRimAlpha = 0.22f;
    public const float LensRimFraction = 0.12f;
    public const float LensRimShade = 0.12f;
    public const int LensTextureSize = 64;
    public const float HoloLensCentreAlpha = 0.08f;

    public const float HoloMinStrokePixels = 2f;

    public const float HoloMinDotPixels = 3f;

    public const float HoloHaloFraction = 0.0013f;

    /// <summary>
    /// Each holo texel is sampled on a 4×4 grid, giving 16 coverage samples.
    /// </summary>
    public const int HoloSupersample = 4;

    /// <summary>
    /// Set only after Start has built everything, and cleared in OnDestroy only if it still points
    /// here.
    /// </summary>
    public static ReflexSight Instance { get; private set; }
    /// <summary>
    /// The last state given to Apply, including the colour actually used. This is what StepForTests
    /// returns.
    /// </summary>
    public DotState LastDot { get; private set; }

    private GameRunner _runner;
    private Canvas _canvas;
    private RawImage _dot;
    private RectTransform _dotRect;
    private RectTransform _clipRect;
    private RectMask2D _mask;
    private Texture2D _dotTexture;
    private Texture2D _holoTexture;
    private HoloShape _holoShape;
    private Texture2D _lensTexture;
    private Texture2D _holoLensTexture;
    private Material _lensSource;
    /// <summary>
    /// The Viewmodel whose guns have had lens quads added. A different instance triggers a fresh
    /// pass.
    /// </summary>
    private Viewmodel _lensesFor;
    /// <summary>
    /// Owns every lens material created here, including the two cached ones below. Release destroys
    /// them all.
    /// </summary>
    private readonly List<Material> _lensMaterials = new List<Material>();
    private readonly List<GunModel> _lensed = new List<GunModel>();
    /// <summary>
    /// Shared materials for guns that first turn up through EnsureShownLens, one per vignette kind,
    /// created lazily.
    /// </summary>
    private Material _dotFixMaterial;
    private Material _holoFixMaterial;
    /// <summary>
    /// The shown gun already handled by EnsureShownLens, so the check runs once per gun switch.
    /// </summary>
    private GunModel _lensChecked;
    /// <summary>
    /// Scratch buffer reused by TryGlassRect. It holds local corners first, then their screen
    /// positions.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];
    /// <summary>
    /// The int.MinValue sentinels make the first comparison miss, so prefs and sight choice are
    /// read on first use.
    /// </summary>
    private int _colourEpoch = int.MinValue;
    private Color _colour = DotColor;
    private CombatantState _lookBody;
    private int _lookSlot = -1;
    private int _lookWeapon = int.MinValue;
    private int _lookAttach = int.MinValue;
    private int _lookEpoch = int.MinValue;
    private bool _lookOwn;
    private SightKind _looked = SightKind.RedDot;
    /// <summary>
    /// Temporary quad for the lens-material warm-up, and the frame it was created.
    /// </summary>
    private GameObject _warmQuad;
    private int _warmFrame = -1;
    private bool _warmed;
    /// <summary>
    /// The dot texture has two levels, 64 and 32 texels, both filled by hand in BuildDotTexture.
    /// </summary>
    public const int DotMipLevels = 2;
    /// <summary>
    /// Before any scene loads, subscribes so that each new GameRunner gets exactly one ReflexSight.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Register()
    {
        GameRunner.OnRunnerCreated += r =>
        {
            if (r.GetComponent<ReflexSight>() == null) r.gameObject.AddComponent<ReflexSight>();
        };
    }

    /// <summary>
    /// Without a GameRunner nothing is built and _runner stays null, so LateUpdate returns at once.
    /// </summary>
    private void Start()
    {
        GameRunner r = GameRunner.Instance;
        if (r == null) return;
        _runner = r;
        _lensSource = r.UnlitMaterial;
        BuildDot();
        _lensTexture = BuildLensTexture();
        _holoLensTexture = BuildLensTexture(HoloLensCentreAlpha);
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        Release();
    }

    /// <summary>
    /// Destroys every object this component created. The cached fix materials live in
    /// _lensMaterials, so clearing their references is enough.
    /// </summary>
    private void Release()
    {
        for (int i = 0; i < _lensMaterials.Count; i++)
            if (_lensMaterials[i] != null) DestroyObject(_lensMaterials[i]);
        _lensMaterials.Clear();
        _dotFixMaterial = null;
        _holoFixMaterial = null;
        if (_warmQuad != null) DestroyObject(_warmQuad);

        if (_dotTexture != null) DestroyObject(_dotTexture);
        if (_holoTexture != null) DestroyObject(_holoTexture);
        if (_lensTexture != null) DestroyObject(_lensTexture);
        if (_holoLensTexture != null) DestroyObject(_holoLensTexture);
        if (_canvas != null) DestroyObject(_canvas.gameObject);
        _warmQuad = null;
        _dotTexture = null;
        _holoTexture = null;
        _lensTexture = null;
        _holoLensTexture = null;
        _canvas = null;
        _dot = null;
    }

    /// <summary>
    /// Destroy is deferred and works only in play mode. Outside play mode, such as in edit-mode
    /// tests, DestroyImmediate is used.
    /// </summary>
    private static void DestroyObject(Object o)
    {
        if (Application.isPlaying) Destroy(o);
        else DestroyImmediate(o);
    }

    /// <summary>
    /// Builds the overlay and textures without a GameRunner. The _dot check makes repeated calls
    /// harmless. Instance and _runner stay unset, so LateUpdate does nothing.
    /// </summary>
    public void BuildForTests()
    {
        if (_dot != null) return;
        BuildDot();
        _lensTexture = BuildLensTexture();
        _holoLensTexture = BuildLensTexture(HoloLensCentreAlpha);
    }

    /// <summary>
    /// Runs the same Frame and Apply path as LateUpdate, but with caller-supplied camera, aim and
    /// screen values.
    /// </summary>
    public DotState StepForTests(
        SightKind kind,
        float alpha,
        Quaternion cameraRotation,
        Quaternion aim,
        float vFovDegrees,
        bool glassValid,
        Rect glass,
        float screenWidth,
        float screenHeight)
    {
        DotState state = Frame(kind, alpha, cameraRotation, aim, vFovDegrees,
            glassValid, glass, screenWidth, screenHeight);
        Apply(state, screenWidth, screenHeight);
        return LastDot;
    }

    public void ReleaseForTests() => Release();

    /// <summary>
    /// Builds the hierarchy canvas → clip rect → dot. The clip rect is anchored and pivoted at the
    /// bottom-left, so its anchoredPosition is a screen pixel, matching WorldToScreenPoint
    /// coordinates. The dot is anchored at the clip's corner with a centred pivot. The mask starts
    /// off, and the dot starts hidden with zero alpha.
    /// </summary>
    private void BuildDot()
    {
        GameObject go = new GameObject("Reflex Dot Canvas");
        go.transform.SetParent(transform, false);
        _canvas = go.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.sortingOrder = CanvasSortingOrder;

        // The canvas does not snap positions; SnapForCore does the snapping.
        _canvas.pixelPerfect = false;

        GameObject glass = new GameObject("Reflex Glass Clip");
        glass.transform.SetParent(go.transform, false);
        _clipRect = glass.AddComponent<RectTransform>();
        _clipRect.anchorMin = Vector2.zero;
        _clipRect.anchorMax = Vector2.zero;
        _clipRect.pivot = Vector2.zero;
        _clipRect.anchoredPosition = Vector2.zero;
        // Starts at full screen size; Apply resizes it every visible frame.
        _clipRect.sizeDelta = new Vector2(Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height));
        _mask = glass.AddComponent<RectMask2D>();
        _mask.enabled = false;

        GameObject dotGo = new GameObject("Reflex Dot");
        dotGo.transform.SetParent(glass.transform, false);
        _dotRect = dotGo.AddComponent<RectTransform>();
        _dotRect.anchorMin = Vector2.zero;
        _dotRect.anchorMax = Vector2.zero;
        _dotRect.pivot = new Vector2(0.5f, 0.5f);
        _dot = dotGo.AddComponent<RawImage>();
        // The dot takes no UI raycasts, so it never blocks clicks.
        _dot.raycastTarget = false;

        _dotTexture = BuildDotTexture();
        _dot.texture = _dotTexture;
        _dot.color = new Color(DotColor.r, DotColor.g, DotColor.b, 0f);
        _dot.enabled = false;
    }

    /// <summary>
    /// Lenses and warm-up are serviced even when nothing is drawn. If any condition fails, state
    /// stays default (Visible false), and Apply hides the dot.
    /// </summary>
    private void LateUpdate()
    {
        if (_runner == null || _dot == null) return;
        Viewmodel vm = Viewmodel.Instance;
        EnsureLenses(vm);
        UpdateWarmUp();
        DotState state = default;
        CombatantState subject = ViewTarget.Resolve(_runner);
        GunModel gun = vm != null ? vm.ShownGun : null;
        // Covers guns that were not present, or had no lens, when EnsureLenses ran for this
        // Viewmodel.
        EnsureShownLens(gun);
        Camera vmCam = _runner.ViewmodelCamera;
        PlayerCamera pc = _runner.PlayerCamera;
        Camera cam = pc != null ? pc.Cam : null;
        float screenWidth = Screen.width;
        float screenHeight = Screen.height;

        // A zero screen height or a missing player camera skips projection entirely. TryGlassRect
        // relies on ShouldDraw having confirmed that OpticLens and Root exist.
        if (ShouldDraw(subject, gun, vmCam != null && vmCam.isActiveAndEnabled) && cam != null && screenHeight > 0f)
        {
            SightKind kind = ReticleFor(gun, LookedSight(subject));
            float alpha = DotAlpha(subject);
            bool glassValid = TryGlassRect(vmCam, gun, out Rect glass);
            state = Frame(kind, alpha, cam.transform.rotation, pc.AimRotation,
                cam.fieldOfView, glassValid, glass, screenWidth, screenHeight);
        }

        Apply(state, screenWidth, screenHeight);
    }

    /// <summary>
    /// Texture, mask state and clip rect are written only when they differ. Position, size and
    /// colour are written each visible frame.
    /// </summary>
    private void Apply(DotState state, float screenWidth, float screenHeight)
    {
        if (!state.Visible)
        {
            LastDot = state;
            if (_dot.enabled) _dot.enabled = false;
            return;
        }

        Texture2D image = state.Kind == SightKind.Holo ? HoloTextureFor(screenHeight) : _dotTexture;
        if (_dot.texture != image) _dot.texture = image;
        // An unclipped reticle uses the full screen as its parent rect. The Max(1) keeps the rect
        // from collapsing to zero size.
        Rect clip = state.Clipped
            ? state.Clip
            : new Rect(0f, 0f, Mathf.Max(1f, screenWidth), Mathf.Max(1f, screenHeight));
        if (_mask.enabled != state.Clipped) _mask.enabled = state.Clipped;
        if (_clipRect.anchoredPosition != clip.position) _clipRect.anchoredPosition = clip.position;
        if (_clipRect.sizeDelta != clip.size) _clipRect.sizeDelta = clip.size;
        Color tint = ReticleColourNow();
        state.Colour = new Color(tint.r, tint.g, tint.b, state.Alpha);
        // The dot is a child of the clip rect anchored at its lower-left corner, so its position
        // is made relative. For example, a dot at (960,540) with the clip at (900,500) sits at
        // (60,40).
        _dotRect.anchoredPosition = state.Position - clip.position;
        // A red dot of 3.996 px core is drawn at about 9.13 px. A holo image is drawn at
        // TextureSize, one texel per pixel.
        _dotRect.sizeDelta = new Vector2(state.ImagePixels, state.ImagePixels);
        _dot.color = state.Colour;
        LastDot = state;
        if (!_dot.enabled) _dot.enabled = true;
    }

    /// <summary>
    /// Reads SightPrefs.ReticleColour only when SightPrefs.Epoch changes, and otherwise returns the
    /// cached colour.
    /// </summary>
    private Color ReticleColourNow()
    {
        int epoch = SightPrefs.Epoch;
        if (epoch != _colourEpoch)
        {
            _colourEpoch = epoch;
            _colour = SightPrefs.ReticleColour;
        }
        return _colour;
    }

    /// <summary>
    /// Memoises SightLook.For. The cached result is reused while the subject reference, slot,
    /// weapon, attachment, ownership flag and prefs epoch all match. An out-of-range slot is
    /// recorded as weapon and attachment −1.
    /// </summary>
    private SightKind LookedSight(CombatantState subject)
    {
        if (subject == null) return SightKind.RedDot;
        int slot = subject.CurrentSlot;
        bool valid = slot >= 0 && slot < subject.Loadout.Length && slot < subject.Attach.Length;
        int weapon = valid ? subject.Loadout[slot] : -1;
        int attach = valid ? subject.Attach[slot] : -1;
        bool own = SightLook.IsOwn(_runner, subject)
            && SightLook.PrefsApply(_runner != null ? _runner.Config : null);
        int epoch = SightPrefs.Epoch;
        if (ReferenceEquals(subject, _lookBody) && slot == _lookSlot && weapon == _lookWeapon
            && attach == _lookAttach && own == _lookOwn && epoch == _lookEpoch) return _looked;
        _lookBody = subject;
        _lookSlot = slot;
        _lookWeapon = weapon;
        _lookAttach = attach;
        _lookOwn = own;
        _lookEpoch = epoch;
        _looked = SightLook.For(_runner != null ? _runner.Config : null, subject, slot, own);
        return _looked;
    }

    /// <summary>
    /// Keeps one holo texture and rebuilds it only when the shape for the current height differs,
    /// for example after a resolution change.
    /// </summary>
    private Texture2D HoloTextureFor(float screenHeight)
    {
        HoloShape shape = HoloShapeFor(screenHeight);
        if (_holoTexture != null && shape.SameAs(_holoShape)) return _holoTexture;
        if (_holoTexture != null) DestroyObject(_holoTexture);
        _holoTexture = BuildHoloTexture(shape);
        _holoShape = shape;
        return _holoTexture;
    }

    /// <summary>
    /// Builds the optic window's four corners around the lens's local position, maps them through
    /// the gun root, and projects them with the viewmodel camera. It fails for a non-positive
    /// window size, or if any corner lies at or before the near plane. The result is the
    /// screen-space bounding box.
    /// </summary>
    private bool TryGlassRect(Camera vmCam, GunModel gun, out Rect rect)
    {
        rect = default;

        Vector3 centre = gun.OpticLens.localPosition;
        float halfW = gun.OpticWindow.x * 0.5f;
        float halfH = gun.OpticWindow.y * 0.5f;
        if (halfW <= 0f || halfH <= 0f) return false;

        _corners[0] = centre + new Vector3(-halfW, -halfH, 0f);
        _corners[1] = centre + new Vector3(halfW, -halfH, 0f);
        _corners[2] = centre + new Vector3(-halfW, halfH, 0f);
        _corners[3] = centre + new Vector3(halfW, halfH, 0f);
        float near = vmCam.nearClipPlane;
        for (int i = 0; i < 4; i++)
        {
            Vector3 screen = vmCam.WorldToScreenPoint(gun.Root.TransformPoint(_corners[i]));
            if (screen.z <= near) return false;
            _corners[i] = screen;
        }
        rect = GlassRect(_corners);
        return true;
    }

    /// <summary>
    /// Runs once per Viewmodel instance, and waits until gun 0 exists. Each gun with a lens gets
    /// its own material, using the holo or dot vignette according to its model. A failed material
    /// still adds a disabled quad. The first material starts the one-time warm-up.
    /// </summary>
    private void EnsureLenses(Viewmodel vm)
    {
        if (vm == null || vm == _lensesFor) return;
        if (vm.GunAt(0) == null) return;
        _lensesFor = vm;
        _lensed.Clear();
        for (int i = 0; i < vm.GunCount; i++)
        {
            GunModel gun = vm.GunAt(i);
            if (gun == null || gun.OpticLens == null) continue;
            Material own = BuildLensMaterial(_lensSource,
                LensKindFor(gun) == SightKind.Holo ? _holoLensTexture : _lensTexture);
            if (own != null) _lensMaterials.Add(own);
            AddLens(gun, own);
            _lensed.Add(gun);
        }
        if (!_warmed && _lensMaterials.Count > 0) StartWarmUp(_lensMaterials[0]);
    }

    /// <summary>
    /// Gives the shown gun a lens quad if it lacks one. If the quad's texture is the wrong vignette
    /// kind, it is switched to the shared material. Early returns that skip setting _lensChecked,
    /// such as missing textures or a failed material, cause a retry next frame. Disabled renderers
    /// are left alone.
    /// </summary>
    private void EnsureShownLens(GunModel gun)
    {
        if (gun == null || ReferenceEquals(gun, _lensChecked)) return;
        if (gun.OpticLens == null) { _lensChecked = gun; return; }
        if (_lensSource == null || _lensTexture == null || _holoLensTexture == null) return;
        Texture2D vignette = LensKindFor(gun) == SightKind.Holo ? _holoLensTexture : _lensTexture;
        Transform existing = gun.OpticLens.Find(LensName);
        if (existing == null)
        {
            Material own = LensMaterialFor(vignette);
            if (own == null) return;
            AddLens(gun, own);
        }
        else
        {
            MeshRenderer mr = existing.GetComponent<MeshRenderer>();
            if (mr != null && mr.enabled && mr.sharedMaterial != null
                && mr.sharedMaterial.mainTexture != vignette)
            {
                Material own = LensMaterialFor(vignette);
                if (own == null) return;
                mr.sharedMaterial = own;
            }
        }
        _lensChecked = gun;
    }

    /// <summary>
    /// Picks the holo or dot cache by comparing the vignette with _holoLensTexture. A new material
    /// is registered in _lensMaterials, so Release destroys it.
    /// </summary>
    private Material LensMaterialFor(Texture2D vignette)
    {
        bool holo = vignette == _holoLensTexture;
        Material cached = holo ? _holoFixMaterial : _dotFixMaterial;
        if (cached != null) return cached;
        Material own = BuildLensMaterial(_lensSource, vignette);
        if (own == null) return null;
        _lensMaterials.Add(own);
        if (holo) _holoFixMaterial = own;
        else _dotFixMaterial = own;
        return own;
    }

    /// <summary>
    /// An existing quad is returned as is, with its material unchanged. A new unit quad is scaled
    /// to OpticWindow so it fills the glass. It takes the lens layer, so the same camera renders
    /// it, and it loses its collider. A null material leaves its renderer disabled.
    /// </summary>
    public static MeshRenderer AddLens(GunModel gun, Material material)
    {
        if (gun == null || gun.OpticLens == null) return null;
        GunModels.ShowArOwnViewRing(gun);

        Transform existing = gun.OpticLens.Find(LensName);
        if (existing != null) return existing.GetComponent<MeshRenderer>();

        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Quad);
        Collider col = g.GetComponent<Collider>();
        if (col != null) { if (Application.isPlaying) Destroy(col); else DestroyImmediate(col); }
        g.name = LensName;
        g.layer = gun.OpticLens.gameObject.layer;
        g.transform.SetParent(gun.OpticLens, false);
        g.transform.localPosition = Vector3.zero;
        g.transform.localRotation = Quaternion.identity;
        g.transform.localScale = new Vector3(gun.OpticWindow.x, gun.OpticWindow.y, 1f);

        MeshRenderer mr = g.GetComponent<MeshRenderer>();
        if (material != null) mr.sharedMaterial = material;
        else mr.enabled = false;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return mr;
    }

    /// <summary>
    /// Copies the source through EffectTint.Own and sets it up for transparent rendering with alpha
    /// blending and no depth write. Blend factors are UnityEngine.Rendering.BlendMode numbers (5
    /// SrcAlpha, 10 OneMinusSrcAlpha, 1 One). _Cull 0 turns off face culling, so the quad shows
    /// from both sides. The vignette is assigned as both _BaseMap and mainTexture.
    /// </summary>
    public static Material BuildLensMaterial(Material source, Texture2D vignette)
    {
        Material m = EffectTint.Own(source);
        if (m == null) return null;
        m.name = "Reflex Lens";

        m.SetFloat("_Surface", 1f);
        m.SetFloat("_Blend", 0f);
        m.SetFloat("_SrcBlend", 5f);
        m.SetFloat("_DstBlend", 10f);
        m.SetFloat("_SrcBlendAlpha", 1f);
        m.SetFloat("_DstBlendAlpha", 10f);
        m.SetFloat("_ZWrite", 0f);
        m.SetFloat("_AlphaClip", 0f);
        m.SetFloat("_Cull", 0f);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        if (vignette != null)
        {
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", vignette);
            m.mainTexture = vignette;
        }
        m.SetColor(EffectTint.BaseColorId, LensTint);
        return m;
    }

    /// <summary>
    /// _warmed is set first, so the warm-up is attempted at most once, even when the camera or
    /// material is missing. The material is drawn on a 0.0001-scale quad 0.3 units in front of the
    /// viewmodel camera, on the viewmodel layer.
    /// </summary>
    private void StartWarmUp(Material material)
    {
        _warmed = true;
        Camera vmCam = _runner != null ? _runner.ViewmodelCamera : null;
        if (vmCam == null || material == null) return;
        _warmQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        Collider col = _warmQuad.GetComponent<Collider>();
        if (col != null) Destroy(col);
        _warmQuad.name = "Reflex Lens Warm";
        _warmQuad.layer = _runner.ViewmodelLayer;
        _warmQuad.transform.SetParent(vmCam.transform, false);
        _warmQuad.transform.localPosition = new Vector3(0f, 0f, 0.3f + 0f);
        _warmQuad.transform.localScale = new Vector3(0.0001f, 0.0001f, 0.0001f);
        MeshRenderer mr = _warmQuad.GetComponent<MeshRenderer>();
        mr.sharedMaterial = material;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _warmFrame = Time.frameCount;
    }

    /// <summary>
    /// Removes the warm-up quad on the first LateUpdate after the frame that created it.
    /// </summary>
    private void UpdateWarmUp()
    {
        if (_warmQuad == null || Time.frameCount <= _warmFrame) return;
        Destroy(_warmQuad);
        _warmQuad = null;
        _warmFrame = -1;
    }

    /// <summary>
    /// Core diameter in pixels, never below 3.
    /// </summary>
    public static float DotCorePixels(float screenHeight) => Mathf.Max(MinCorePixels, DotCoreFraction * screenHeight);

    /// <summary>
    /// Ignores renderScale and returns the same value as the one-argument overload.
    /// </summary>
    public static float DotCorePixels(float screenHeight, float renderScale) => DotCorePixels(screenHeight);

    /// <summary>
    /// Rounds each axis to the nearest half pixel; for example, 100.3 becomes 100.5 and 100.2
    /// becomes 100.0.
    /// </summary>
    public static Vector2 SnapHalfPixel(Vector2 p) =>
        new Vector2(Mathf.Round(p.x * 2f) * 0.5f, Mathf.Round(p.y * 2f) * 0.5f);

    /// <summary>
    /// An even core width is centred on a pixel boundary and an odd one on a pixel centre, so the
    /// core covers whole pixels. A core of 3.996 rounds to 4 and snaps to integers; a core of 3
    /// snaps to x.5.
    /// </summary>
    public static Vector2 SnapForCore(Vector2 p, float corePixels)
    {
        bool even = (Mathf.RoundToInt(corePixels) & 1) == 0;
        return even
            ? new Vector2(Mathf.Round(p.x), Mathf.Round(p.y))
            : new Vector2(Mathf.Floor(p.x) + 0.5f, Mathf.Floor(p.y) + 0.5f);
    }

    /// <summary>
    /// A NaN result (aim behind the camera) passes through unsnapped.
    /// </summary>
    public static Vector2 AimScreenPoint(Quaternion cameraRotation, Quaternion aim,
        float vFovDegrees, float width, float height)
    {
        Vector2 analytic = AimScreenPointUnsnapped(cameraRotation, aim, vFovDegrees, width, height);
        if (!float.IsNaN(analytic.x)) return SnapHalfPixel(analytic);
        return analytic;
    }

    public static Vector2 AimScreenPoint(Quaternion cameraRotation, Quaternion aim,
        float vFovDegrees, float width, float height, float corePixels)
    {
        Vector2 analytic = AimScreenPointUnsnapped(cameraRotation, aim, vFovDegrees, width, height);
        if (!float.IsNaN(analytic.x)) return SnapForCore(analytic, corePixels);
        return analytic;
    }

    /// <summary>
    /// Pinhole projection of the aim's forward vector into camera space. A direction with z ≤ 1e-5
    /// returns NaN. The focal length comes from vertical FOV and is used for both axes. At 60° and
    /// 1080 px, focal ≈ 935.3, so d.x/d.z = 0.1 lands 93.5 px right of centre.
    /// </summary>
    private static Vector2 AimScreenPointUnsnapped(Quaternion cameraRotation, Quaternion aim,
        float vFovDegrees, float width, float height)
    {
        Vector3 d = Quaternion.Inverse(cameraRotation) * (aim * Vector3.forward);
        float cx = width * 0.5f;
        float cy = height * 0.5f;
        if (d.z <= 1e-5f) return new Vector2(float.NaN, float.NaN);

        const float degToRad = 0.017453292f;
        float halfFovRadians = Mathf.Clamp(vFovDegrees, 1f, 179f) * 0.5f * degToRad;
        float focalPixels = cy / Mathf.Tan(halfFovRadians);
        return new Vector2(cx + (d.x / d.z) * focalPixels, cy + (d.y / d.z) * focalPixels);
    }

    /// <summary>
    /// Axis-aligned bounds of the given screen corners. An empty array leaves the infinite starting
    /// values in place.
    /// </summary>
    public static Rect GlassRect(Vector3[] screenCorners)
    {
        float xMin = float.PositiveInfinity, yMin = float.PositiveInfinity;
        float xMax = float.NegativeInfinity, yMax = float.NegativeInfinity;
        for (int i = 0; i < screenCorners.Length; i++)
        {
            Vector3 c = screenCorners[i];
            if (c.x < xMin) xMin = c.x;
            if (c.y < yMin) yMin = c.y;
            if (c.x > xMax) xMax = c.x;
            if (c.y > yMax) yMax = c.y;
        }
        return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
    }

    /// <summary>
    /// A margin of exactly zero still counts as inside.
    /// </summary>
    public static bool DotInsideGlass(Vector2 dot, Rect glass, float corePixels)
        => InsideGlassMargin(dot, glass, corePixels) >= 0f;

    /// <summary>
    /// Signed distance from the dot centre to the glass, shrunk by half the core plus the inset; a
    /// negative value means the core would cross an edge. For example, glass x 100..200 with core 4
    /// gives half 3, so a dot at x 110 has margin 7 on that axis. NaN gives negative infinity.
    /// </summary>
    public static float InsideGlassMargin(Vector2 dot, Rect glass, float corePixels)
    {
        if (float.IsNaN(dot.x) || float.IsNaN(dot.y)) return float.NegativeInfinity;

        float half = corePixels * 0.5f + GlassInsetPixels;
        float left = (dot.x - (glass.xMin + half));
        float right = ((glass.xMax - half) - dot.x);
        float bottom = (dot.y - (glass.yMin + half));
        float top = ((glass.yMax - half) - dot.y);
        return Mathf.Min(Mathf.Min(left, right), Mathf.Min(bottom, top));
    }

    /// <summary>
    /// The red dot is never clipped. It is shown only when the whole core, plus the inset, fits
    /// inside the glass and alpha exceeds 0.001.
    /// </summary>
    public static DotState Evaluate(float alpha, Vector2 aimScreen, bool glassValid, Rect glass, float screenHeight)
    {
        DotState state = default;
        state.Kind = SightKind.RedDot;
        state.CorePixels = DotCorePixels(screenHeight);
        state.ImagePixels = state.CorePixels * DotImageScale;
        state.Alpha = Mathf.Clamp01(alpha);
        state.Position = aimScreen;
        state.Visible = state.Alpha > 1e-3f && glassValid
            && DotInsideGlass(aimScreen, glass, state.CorePixels);
        return state;
    }

    /// <summary>
    /// Snapping uses the diameter of the reticle actually drawn, so parity matches its texture.
    /// Kinds other than Holo and RedDot return an invisible default.
    /// </summary>
    public static DotState Frame(SightKind kind, float alpha, Quaternion cameraRotation, Quaternion aim,
        float vFovDegrees, bool glassValid, Rect glass, float screenWidth, float screenHeight)
    {
        if (kind == SightKind.Holo)
        {
            HoloShape shape = HoloShapeFor(screenHeight);
            Vector2 holoScreen = AimScreenPoint(cameraRotation, aim, vFovDegrees,
                screenWidth, screenHeight, shape.DotDiameter);
            return EvaluateHolo(alpha, holoScreen, glassValid, glass, screenHeight);
        }
        if (kind == SightKind.RedDot)
        {
            Vector2 screen = AimScreenPoint(cameraRotation, aim, vFovDegrees,
                screenWidth, screenHeight, DotCorePixels(screenHeight));
            return Evaluate(alpha, screen, glassValid, glass, screenHeight);
        }
        return default;
    }

    /// <summary>
    /// A holo is clipped by the mask to the inset glass, so it can show partly. It is visible when
    /// its image square overlaps a non-empty clip. With invalid glass the clip is zero-sized, and
    /// Visible is false anyway.
    /// </summary>
    public static DotState EvaluateHolo(float alpha, Vector2 aimScreen, bool glassValid, Rect glass, float screenHeight)
    {
        HoloShape shape = HoloShapeFor(screenHeight);
        DotState state = default;
        state.Kind = SightKind.Holo;
        state.CorePixels = shape.DotDiameter;
        state.ImagePixels = shape.TextureSize;
        state.Alpha = Mathf.Clamp01(alpha);
        state.Position = aimScreen;
        state.Clipped = true;
        state.Clip = glassValid ? HoloClip(glass) : default;

        bool finitePoint = !float.IsNaN(aimScreen.x) && !float.IsNaN(aimScreen.y);
        float half = shape.TextureSize * 0.5f;
        Rect image = new Rect(aimScreen.x - half, aimScreen.y - half,
            shape.TextureSize, shape.TextureSize);
        state.Visible = state.Alpha > 1e-3f && glassValid && finitePoint
            && state.Clip.width > 0f && state.Clip.height > 0f
            && state.Clip.Overlaps(image);
        return state;
    }

    /// <summary>
    /// Insets the glass by one pixel and rounds the edges to whole pixels. For example, x
    /// 100.4..150.6 becomes 101..150. A glass too narrow to keep a positive size collapses to a
    /// zero-size rect at its rounded minimum.
    /// </summary>
    public static Rect HoloClip(Rect glass)
    {
        float xMin = Mathf.Round(glass.xMin + GlassInsetPixels);
        float yMin = Mathf.Round(glass.yMin + GlassInsetPixels);
        float xMax = Mathf.Round(glass.xMax - GlassInsetPixels);
        float yMax = Mathf.Round(glass.yMax - GlassInsetPixels);
        return xMax > xMin && yMax > yMin
            ? Rect.MinMaxRect(xMin, yMin, xMax, yMax)
            : new Rect(xMin, yMin, 0f, 0f);
    }

    /// <summary>
    /// At 1080 px: dot 3.024, stroke 2.808, outer max(43.2, 12.64) = 43.2, halo 1.404, size
    /// ceil(46.008)+2 = 49. The size is bumped to match the dot's rounded parity (here 3, odd), so
    /// the texture centre falls where SnapForCore places the point, and texels line up with pixels.
    /// </summary>
    public static HoloShape HoloShapeFor(float screenHeight)
    {
        float h = Mathf.Max(1f, screenHeight);
        HoloShape s = default;
        s.DotDiameter = Mathf.Max(HoloMinDotPixels, HoloDotFraction * h);
        s.Stroke = Mathf.Max(HoloMinStrokePixels, HoloStrokeFraction * h);
        s.OuterDiameter = Mathf.Max(HoloRingOuterFraction * h, s.DotDiameter + 2f * s.Stroke + 4f);
        s.HaloPixels = Mathf.Max(1f, HoloHaloFraction * h);
        int size = Mathf.CeilToInt(s.OuterDiameter + 2f * s.HaloPixels) + 2;

        int dotParity = Mathf.RoundToInt(s.DotDiameter) & 1;
        if ((size & 1) != dotParity) size += 1;
        s.TextureSize = size;
        return s;
    }

    /// <summary>
    /// Coverage is the fraction of 16 subsamples that land in the ring band or the centre dot.
    /// `over` is the distance from the texel centre to the nearer of the two shapes. Inside either
    /// shape the halo is 0.15, fading linearly to zero over HaloPixels; at half that distance it is
    /// 0.075. The texel takes the larger value.
    /// </summary>
    public static float HoloTexelAlpha(float dx, float dy, HoloShape shape)
    {
        float outerR = shape.OuterDiameter * 0.5f;
        float innerR = outerR - shape.Stroke;
        float dotR = shape.DotDiameter * 0.5f;
        const int k = HoloSupersample;
        int covered = 0;
        for (int sy = 0; sy < k; sy++)
        {
            for (int sx = 0; sx < k; sx++)
            {
                float px = dx + (sx + 0.5f) / k - 0.5f;
                float py = dy + (sy + 0.5f) / k - 0.5f;
                float r = Mathf.Sqrt(px * px + py * py);
                if ((r >= innerR && r <= outerR) || r <= dotR) covered++;
            }
        }
        float ink = covered / (float)(k * k);

        float dist = Mathf.Sqrt(dx * dx + dy * dy);
        float over = Mathf.Max(dist - outerR, innerR - dist);
        over = Mathf.Min(over, dist - dotR);
        float halo = over <= 0f
            ? DotHaloAlpha
            : DotHaloAlpha * Mathf.Clamp01(1f - over / shape.HaloPixels);
        return Mathf.Max(ink, halo);
    }

    public static Texture2D BuildHoloTexture(float screenHeight)
    {
        return BuildHoloTexture(HoloShapeFor(screenHeight));
    }

    /// <summary>
    /// White texels carry coverage in alpha. Point filtering without mips suits drawing one texel
    /// per pixel at a snapped position.
    /// </summary>
    public static Texture2D BuildHoloTexture(HoloShape shape)
    {
        int size = Mathf.Max(1, shape.TextureSize);
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.name = "Reflex Holo";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Point;
        Color32[] px = new Color32[size * size];
        float c = size * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float alpha = HoloTexelAlpha((x + 0.5f) - c, (y + 0.5f) - c, shape);
                byte a = (byte)Mathf.RoundToInt(alpha * 255f);
                px[y * size + x] = new Color32(255, 255, 255, a);
            }
        }
        tex.SetPixels32(px);
        tex.Apply(false, false);
        return tex;
    }

    /// <summary>
    /// Returns a new texture on every call; the caller must destroy it.
    /// </summary>
    public static Texture2D BuildReticleTexture(SightKind kind, float screenHeight)
    {
        return kind == SightKind.Holo ? BuildHoloTexture(screenHeight) : BuildDotTexture();
    }

    /// <summary>
    /// Fraction of the reticle's total alpha whose texel centres fall inside the clip, with
    /// half-open bounds. Returns 0 for a NaN centre or an empty texture.
    /// </summary>
    public static float HoloInkInside(Vector2 centre, Rect clip, HoloShape shape)
    {
        if (float.IsNaN(centre.x) || float.IsNaN(centre.y)) return 0f;
        int size = Mathf.Max(1, shape.TextureSize);
        float c = size * 0.5f;
        float total = 0f;
        float inside = 0f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = (x + 0.5f) - c;
                float dy = (y + 0.5f) - c;
                float a = HoloTexelAlpha(dx, dy, shape);
                total += a;
                Vector2 p = new Vector2(centre.x + dx, centre.y + dy);
                if (p.x >= clip.xMin && p.x < clip.xMax && p.y >= clip.yMin && p.y < clip.yMax)
                    inside += a;
            }
        }
        return total > 0f ? inside / total : 0f;
    }

    /// <summary>
    /// A null gun reports Irons and returns false.
    /// </summary>
    public static bool TryModelSight(GunModel gun, out SightKind sight)
    {
        sight = gun != null ? gun.Sight : SightKind.Irons;
        return gun != null;
    }

    /// <summary>
    /// A gun without an optic lens draws no reticle. For any non-null gun the model's sight is
    /// known, so it wins over the looked sight.
    /// </summary>
    public static SightKind ReticleFor(GunModel gun, SightKind looked)
    {
        if (gun == null || gun.OpticLens == null) return SightKind.Irons;
        bool known = TryModelSight(gun, out SightKind model);
        return ReticleFor(true, known, model, looked);
    }

    /// <summary>
    /// Any sight other than Holo, including Irons on a gun with glass, is drawn as a red dot.
    /// </summary>
    public static SightKind ReticleFor(bool hasGlass, bool modelKnown, SightKind model, SightKind looked)
    {
        if (!hasGlass) return SightKind.Irons;
        SightKind sight = modelKnown ? model : looked;
        return sight == SightKind.Holo ? SightKind.Holo : SightKind.RedDot;
    }

    public static SightKind LensKindFor(GunModel gun)
    {
        return TryModelSight(gun, out SightKind model) && model == SightKind.Holo
            ? SightKind.Holo
            : SightKind.RedDot;
    }

    /// <summary>
    /// A null or dead subject gives 0; otherwise the alpha comes from the CrosshairLook ADS value.
    /// </summary>
    public static float DotAlpha(CombatantState subject)
    {
        if (subject == null || !subject.Alive) return 0f;
        return CrosshairLook.ReflexDotAlpha(CrosshairLook.OpticAds(subject));
    }

    public static bool ShouldDraw(CombatantState subject, GunModel gun, bool overlayCameraOn)
    {
        if (subject == null || !subject.Alive) return false;
        if (gun == null || gun.OpticLens == null || gun.Root == null) return false;
        if (!gun.Root.gameObject.activeInHierarchy) return false;
        return overlayCameraOn;
    }

    /// <summary>
    /// Radius is in base-level texels. For example, r = 13 gives core 0.5 and halo 0.15, so 0.5; r
    /// = 19 gives core 0 and halo 0.075.
    /// </summary>
    public static float DotTexelAlpha(float radiusTexels)
    {
        float r = radiusTexels;
        float core = r <= DotCoreRadiusTexels
            ? 1f
            : Mathf.Clamp01(1f - (r - DotCoreRadiusTexels) / DotEdgeTexels);

        float halo = 0f;
        if (r <= DotHaloInnerTexels) halo = DotHaloAlpha;
        else if (r < DotHaloOuterTexels)
            halo = DotHaloAlpha * (1f - (r - DotHaloInnerTexels) / (DotHaloOuterTexels - DotHaloInnerTexels));
        return Mathf.Max(core, halo);
    }

    public static float LensTexelAlpha(float u, float v)
    {
        return LensTexelAlpha(u, v, LensCentreAlpha);
    }

    /// <summary>
    /// u and v span 0..1. dx and dy measure how far a point sits inside the rim band on each axis.
    /// Combining them as a Euclidean distance rounds the corners. Alpha eases quadratically from
    /// the centre value to the rim value. For example, u = 0.06, v = 0.5 gives t = 0.5 and alpha
    /// 0.10.
    /// </summary>
    public static float LensTexelAlpha(float u, float v, float centreAlpha)
    {
        float edgeX = Mathf.Min(u, 1f - u);
        float edgeY = Mathf.Min(v, 1f - v);
        float dx = Mathf.Max(LensRimFraction - edgeX, 0f);
        float dy = Mathf.Max(LensRimFraction - edgeY, 0f);
        float rim = LensRimFraction - Mathf.Sqrt(dx * dx + dy * dy);
        if (rim <= 0f) return LensRimAlpha;
        if (rim >= LensRimFraction) return centreAlpha;
        float t = 1f - rim / LensRimFraction;
        return centreAlpha + (LensRimAlpha - centreAlpha) * t * t;
    }

    /// <summary>
    /// Both mip levels are computed from the same radial profile in base-texel units. Each level-1
    /// texel spans two base texels, so offsets are doubled. Apply is told not to update mipmaps,
    /// which keeps these hand-made levels.
    /// </summary>
    public static Texture2D BuildDotTexture()
    {
        const int size = DotTextureSize;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, DotMipLevels, false);
        tex.name = "Reflex Dot";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;

        for (int level = 0; level < tex.mipmapCount; level++)
        {
            int dim = Mathf.Max(1, size >> level);
            float texelsPerLevelTexel = size / dim;
            Color32[] px = new Color32[dim * dim];
            float centre = dim * 0.5f;
            for (int y = 0; y < dim; y++)
            {
                for (int x = 0; x < dim; x++)
                {
                    float dx = ((x + 0.5f) - centre) * texelsPerLevelTexel;
                    float dy = ((y + 0.5f) - centre) * texelsPerLevelTexel;
                    float alpha = DotTexelAlpha(Mathf.Sqrt(dx * dx + dy * dy));
                    byte a = (byte)Mathf.RoundToInt(alpha * 255f);
                    px[y * dim + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(px, level);
        }
        tex.Apply(false, false);
        return tex;
    }

    public static float LensTexelShade(float u, float v)
    {
        return LensTexelShade(u, v, LensCentreAlpha);
    }

    /// <summary>
    /// The grey level written to RGB, chosen so that shade × alpha runs from centreAlpha at the
    /// centre to 0.0264 at the rim. At the rim, 0.0264 / 0.22 = 0.12, equal to LensRimShade, so the
    /// edge darkens. An alpha near zero gives full white.
    /// </summary>
    public static float LensTexelShade(float u, float v, float centreAlpha)
    {
        float alpha = LensTexelAlpha(u, v, centreAlpha);
        float t = Mathf.Clamp01((alpha - centreAlpha) / (LensRimAlpha - centreAlpha));
        float desired = Mathf.Lerp(centreAlpha, 0.0264f, t);
        return alpha > 1e-5f ? Mathf.Clamp01(desired / alpha) : 1f;
    }

    public static Texture2D BuildLensTexture()
    {
        return BuildLensTexture(LensCentreAlpha);
    }

    /// <summary>
    /// RGB holds the shade and A the vignette alpha, sampled at texel centres. The name marks any
    /// non-default centre alpha as the holo variant.
    /// </summary>
    public static Texture2D BuildLensTexture(float centreAlpha)
    {
        const int size = LensTextureSize;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.name = centreAlpha == LensCentreAlpha ? "Reflex Lens Vignette" : "Reflex Holo Lens Vignette";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        Color32[] px = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = (x + 0.5f) / size;
                float v = (y + 0.5f) / size;
                byte a = (byte)Mathf.RoundToInt(LensTexelAlpha(u, v, centreAlpha) * 255f);
                byte s = (byte)Mathf.RoundToInt(LensTexelShade(u, v, centreAlpha) * 255f);
                px[y * size + x] = new Color32(s, s, s, a);
            }
        }
        tex.SetPixels32(px);
        tex.Apply(false, false);
        return tex;
    }
}
