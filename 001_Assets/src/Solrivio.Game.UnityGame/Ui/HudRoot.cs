/*
 * Builds a screen-space overlay HUD for each game runner and keeps it laid out. Awake creates a
 * root canvas with a scaler and a dimming group, five stretched child layer canvases in a fixed
 * draw order, and a "safe" frame inside each of the Bottom and Top layers. It then subscribes to
 * UI preference changes, lays out once and raises the static Built event. LateUpdate re-runs the
 * layout when the screen, safe area, canvas size or dirty flag changes, copies the root canvas's
 * enabled state onto the layers, and ticks the text floor. Layout turns player prefs into insets,
 * a clamped scale and an opacity, and applies them only to the two safe frames.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    public sealed class HudRoot : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this and OnDestroy clears it only if it still points at the same object, so
        /// the most recently awakened HudRoot wins.
        /// </summary>
        public static HudRoot Instance { get; private set; }

        public const int LayerCount = 5;

        public Canvas Canvas { get; private set; }
        public TMP_FontAsset Font { get; private set; }

        /// <summary>
        /// Both arrays are indexed by the HudLayer value, not by position in DrawOrder.
        /// </summary>
        private readonly RectTransform[] _layers = new RectTransform[LayerCount];
        private readonly Canvas[]        _layerCanvases = new Canvas[LayerCount];
        private Sprite _white;
        /// <summary>
        /// This is the creation order under the root canvas. The layer canvases do not override
        /// sorting, so their sibling order decides which layer draws over which: Underlay first and
        /// Overlay last.
        /// </summary>
        private static readonly HudLayer[] DrawOrder =
            { HudLayer.Underlay, HudLayer.Bottom, HudLayer.Center, HudLayer.Top, HudLayer.Overlay };

        /// <summary>
        /// This sentinel matches no real rect size, so LateUpdate reapplies the layout whenever
        /// ApplyLayout has never got far enough to record a canvas size.
        /// </summary>
        private Vector2 _layoutCanvas = new Vector2(-1f, -1f);
        public float AppliedScale { get; private set; } = 1f;
        public float AppliedOpacity { get; private set; } = 1f;
        /// <summary>
        /// LateUpdate forces a layout while this is set, and every ApplyLayout call clears it.
        /// </summary>
        private bool _layoutDirty = true;
        public HudInsets Insets { get; private set; }

        /// <summary>
        /// This is the enabled state last pushed to the layer canvases, so LateUpdate touches them
        /// only when the root canvas actually flips.
        /// </summary>
        private bool _canvasShown = true;
        private readonly HudTextFloor _floor = new HudTextFloor();
        private Material _shadowMaterial;
        private RectTransform _safeTop;
        private RectTransform _safeBottom;
        private CanvasGroup _safeTopGroup;
        private CanvasGroup _safeBottomGroup;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Runs before the first scene loads. Every runner created later gets exactly one
            // HudRoot, because an existing component is left alone.
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<HudRoot>() == null) r.gameObject.AddComponent<HudRoot>();
            };
        }

        private void Awake()
        {
            Instance = this;
            Font = TMP_Settings.defaultFontAsset;
            if (Font == null)
            {
                Debug.LogWarning("[Solrivio] HudRoot: TMP default font missing; TextMeshPro essentials not imported?");
            }

            // This can be null. HudTextStyle.For receives it either way, and CreateText keeps the
            // default material when no floored material comes back.
            _shadowMaterial = Resources.Load<Material>("Fonts & Materials/LiberationSans SDF - Drop Shadow");

            var canvasGo = new GameObject("HUD Canvas");
            canvasGo.transform.SetParent(transform, false);
            Canvas = canvasGo.AddComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            Canvas.sortingOrder = 100;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // The scaler matches width on touch devices and height elsewhere. For example, a
            // 2400x1080 touch screen gets a scale factor of 2400/1920 = 1.25 and a 1920x864
            // canvas. A 2560x1080 desktop gets a factor of 1 and a 2560x1080 canvas.
            scaler.matchWidthOrHeight = TouchCommandSource.WantsTouch() ? 0f : 1f;
            Canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1 |
                                               AdditionalCanvasShaderChannels.Normal |
                                               AdditionalCanvasShaderChannels.Tangent;

            // The alpha of this group multiplies into the whole HUD, which is how SetDimmed fades
            // everything. It never takes input or raycasts.
            _dimGroup = canvasGo.AddComponent<CanvasGroup>();
            _dimGroup.interactable = false;
            _dimGroup.blocksRaycasts = false;

            // CreateImage uses this white sprite, so an Image's color shows as a flat tint.
            _white = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);

            // Each layer owns a Canvas component.
            for (int i = 0; i < DrawOrder.Length; i++)
            {
                HudLayer l = DrawOrder[i];
                var go = new GameObject(l.ToString());
                go.transform.SetParent(canvasGo.transform, false);
                var rt = go.AddComponent<RectTransform>();
                Stretch(rt);
                var sub = go.AddComponent<Canvas>();
                sub.overrideSorting = false;
                // Each nested canvas copies the root's extra shader channels so text and materials
                // drawn inside it get the same vertex data.
                sub.additionalShaderChannels = Canvas.additionalShaderChannels;
                _layers[(int)l] = rt;
                _layerCanvases[(int)l] = sub;
            }
            // The frames are built only after the loop, because BuildFrame parents them under
            // entries of _layers.
            _safeBottom = BuildFrame(HudLayer.Bottom, out _safeBottomGroup);
            _safeTop = BuildFrame(HudLayer.Top, out _safeTopGroup);
            // The Bottom safe frame opts into the cap floor from the start. Other subtrees can be
            // added or excluded later through UseCapFloor and KeepBaseFloor.
            _floor.UseCapFloor(_safeBottom);

            // Seeding the layout inputs here means the first LateUpdate sees no change unless the
            // screen actually moved.
            _layoutScreen = new Vector2(Screen.width, Screen.height);
            _layoutSafeArea = Screen.safeArea;
            PlayerUiPrefs.Changed += OnPrefsChanged;
            _subscribed = true;
            // Layout runs before RaiseBuilt, so Built subscribers already see valid Insets,
            // AppliedScale and SafeSize.
            ApplyLayout();
            RaiseBuilt();
        }

        /// <summary>
        /// Creates a stretched child of the given layer with its own CanvasGroup. ApplyLayout
        /// scales and positions this child and drives the CanvasGroup's alpha as HUD opacity.
        /// </summary>
        private RectTransform BuildFrame(HudLayer layer, out CanvasGroup group)
        {
            var go = new GameObject("Safe " + layer);
            go.transform.SetParent(_layers[(int)layer], false);
            var rt = go.AddComponent<RectTransform>();
            Stretch(rt);
            group = go.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            return rt;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Unsubscribe();
            _floor.ReleaseAll();
        }

        private void Unsubscribe()
        {
            if (!_subscribed) return;
            PlayerUiPrefs.Changed -= OnPrefsChanged;
            _subscribed = false;
        }

        private bool _builtRaised;

        /// <summary>
        /// Returns true only when none of the three flags is set, that is, in a process that shows
        /// a HUD and has no ServerRunner.
        /// </summary>
        public static bool RaisesBuilt(bool headless, bool dedicatedProcess, bool hasServerRunner) =>
            !headless && !dedicatedProcess && !hasServerRunner;

        /// <summary>
        /// Raises Built at most once per instance, and only when a GameRunner sits on the same
        /// object. The flag is set even when there are no subscribers, so anyone who subscribes
        /// later is never called by this instance. Each handler runs in its own try block, so one
        /// throwing subscriber does not stop the others.
        /// </summary>
        private void RaiseBuilt()
        {
            if (_builtRaised) return;
            var runner = GetComponent<GameRunner>();
            if (runner == null) return;
            if (!RaisesBuilt(GameRunner.IsHeadless, GameRunner.IsDedicatedProcess, GetComponent<ServerRunner>() != null))
                return;
            _builtRaised = true;
            var handlers = Built;
            if (handlers == null) return;
            foreach (var d in handlers.GetInvocationList())
            {
                try
                {
                    ((System.Action<HudRoot, GameRunner>)d)(this, runner);
                }
                catch (Exception e)
                {
                    Debug.LogError("[Solrivio] HudRoot: a Built subscriber threw: " + e);
                }
            }
        }

        public bool WasBuilt => _builtRaised;

        public static event System.Action<HudRoot, GameRunner> Built;

        public RectTransform Layer(HudLayer layer) => _layers[(int)layer];
        public Canvas LayerCanvas(HudLayer layer) => _layerCanvases[(int)layer];

        /// <summary>
        /// Top and Bottom resolve to their scaled safe frames. Every other layer returns the raw
        /// full-canvas layer.
        /// </summary>
        public RectTransform SafeLayer(HudLayer layer) =>
            (layer == HudLayer.Top) ? _safeTop :
            (layer == HudLayer.Bottom) ? _safeBottom :
            _layers[(int)layer];

        public Vector2 SafeSize => HudScale.FrameSize(CanvasSize, Insets, AppliedScale);

        public HudTextFloor TextFloor => _floor;

        /// <summary>
        /// Parents outside the cap scope get a fixed 12. A negative pixels-per-unit means the floor
        /// has not measured yet, so the root canvas scale factor stands in.
        /// </summary>
        public float TextFloorPxFor(Transform parent)
        {
            if (parent == null || !_floor.InCapScope(parent)) return 12f;
            float ppu = _floor.RootPixelsPerUnit;
            if (ppu < 0f) ppu = (Canvas != null) ? Canvas.scaleFactor : 1f;
            return HudTextStyle.FloorPxFor(ppu);
        }

        public void UseCapFloor(Transform subtree) => _floor.UseCapFloor(subtree);
        public void KeepBaseFloor(Transform subtree) => _floor.KeepBaseFloor(subtree);

        /// <summary>
        /// Text inside a safe frame is scaled by AppliedScale as well as the canvas. So the
        /// fallback pixels-per-unit is scaleFactor*AppliedScale there: 1.25 * 0.8 = 1.0, for
        /// example, versus 1.25 at root level.
        /// </summary>
        public float AutoSizeMinFor(float ownerMin, Transform parent)
        {
            bool inSafeFrame = parent != null &&
                ((_safeTop != null && parent.IsChildOf(_safeTop)) ||
                 (_safeBottom != null && parent.IsChildOf(_safeBottom)));
            float ppu = inSafeFrame ? _floor.FramePixelsPerUnit : _floor.RootPixelsPerUnit;
            if (ppu < 0f && Canvas != null)
                ppu = inSafeFrame ? Canvas.scaleFactor * AppliedScale : Canvas.scaleFactor;
            return HudTextStyle.AutoSizeMinFor(ownerMin, ppu);
        }

        /// <summary>
        /// Unity's == reports a destroyed object as null. A destroyed HudRoot that still receives
        /// the event unhooks itself here. A null key counts as "anything changed" and always
        /// relayouts.
        /// </summary>
        private void OnPrefsChanged(string key)
        {
            if (this == null)
            {
                PlayerUiPrefs.Changed -= OnPrefsChanged;
                return;
            }
            if (key != null && key != "solrivio.ui.hudScale" && key != "solrivio.ui.hudOpacity" &&
                key != "solrivio.ui.hudBounds") return;
            ApplyLayout();
        }

        private Vector2 _layoutScreen;
        private Rect _layoutSafeArea;
        private bool _subscribed;

        public void ApplyLayout() => ApplyLayout(_layoutScreen, _layoutSafeArea);

        /// <summary>
        /// Records the inputs first so LateUpdate can compare against them. The insets come from
        /// the bounds pref plus the safe area. The scale is the scale pref limited by the width
        /// left between the insets. The opacity comes from its pref. All three are pushed only onto
        /// the two safe frames.
        /// </summary>
        public void ApplyLayout(Vector2 screenPx, Rect safeArea)
        {
            _layoutScreen = screenPx;
            _layoutSafeArea = safeArea;
            _layoutDirty = false;
            if (_safeTop == null || _safeBottom == null) return;

            Vector2 canvas = CanvasSize;
            _layoutCanvas = canvas;
            HudInsets i = HudBounds.Total(PlayerUiPrefs.HudBounds, safeArea, screenPx, canvas);
            float available = canvas.x - i.Left - i.Right;
            float scale = HudScale.Effective(PlayerUiPrefs.HudScaleFactor, available);
            // The lanes limit is skipped for a zero-area canvas, such as one whose rect has not
            // been sized yet. Otherwise it can only lower the scale, using the wider of the two
            // side insets.
            if (canvas.x > 0f && canvas.y > 0f)
                scale = Mathf.Min(scale, HudLanes.EffectiveScale(canvas, PlayerUiPrefs.HudScaleFactor,
                    Mathf.Max(i.Left, i.Right)));
            float alpha = HudScale.Opacity(PlayerUiPrefs.HudOpacity);

            Insets = i;
            AppliedScale = scale;
            AppliedOpacity = alpha;
            HudFrame frame = HudScale.Frame(canvas, i, scale);
            Place(_safeTop, frame);
            Place(_safeBottom, frame);
            SetAlpha(_safeTopGroup, alpha);
            SetAlpha(_safeBottomGroup, alpha);
        }

        /// <summary>
        /// Each property is written only when it differs, so calling this every layout with an
        /// unchanged frame leaves the RectTransform untouched.
        /// </summary>
        private static void Place(RectTransform rt, HudFrame f)
        {
            if (rt.anchorMin != f.AnchorMin) rt.anchorMin = f.AnchorMin;
            if (rt.anchorMax != f.AnchorMax) rt.anchorMax = f.AnchorMax;
            if (rt.sizeDelta != f.SizeDelta) rt.sizeDelta = f.SizeDelta;
            if (rt.anchoredPosition != Vector2.zero) rt.anchoredPosition = Vector2.zero;
            var want = new Vector3(f.Scale, f.Scale, 1f);
            if (rt.localScale != want) rt.localScale = want;
        }

        private static void SetAlpha(CanvasGroup g, float alpha)
        {
            // Approximately keeps float noise from rewriting an alpha that has not meaningfully
            // changed.
            if (g != null && !Mathf.Approximately(g.alpha, alpha)) g.alpha = alpha;
        }

        private void LateUpdate()
        {
            if (Canvas == null) return;
            bool shown = Canvas.enabled;
            // Other code may toggle Canvas.enabled directly. Because the layers are separate
            // Canvas components, their state is mirrored here.
            if (shown != _canvasShown)
            {
                _canvasShown = shown;
                ShowLayers(shown);
            }
            var screen = new Vector2(Screen.width, Screen.height);
            var safe = Screen.safeArea;
            if (_layoutDirty || screen != _layoutScreen || safe != _layoutSafeArea || CanvasSize != _layoutCanvas)
                ApplyLayout(screen, safe);
            // Passes two pixels-per-unit values: the root's scale factor, and the safe frames'
            // value, which also includes AppliedScale.
            _floor.Tick(Canvas.transform as RectTransform, _safeTop, _safeBottom,
                Canvas.scaleFactor, Canvas.scaleFactor * AppliedScale);
        }

        private void ShowLayers(bool shown)
        {
            for (int i = 0; i < _layerCanvases.Length; i++)
            {
                var c = _layerCanvases[i];
                if (c != null && c.enabled != shown) c.enabled = shown;
            }
        }

        /// <summary>
        /// Does the same as the per-frame tick but with a caller-supplied canvas scale. For
        /// example, 2 with AppliedScale 0.9 gives the frames 1.8.
        /// </summary>
        public void ApplyTextFloor(float canvasScale)
        {
            if (Canvas == null) return;
            _floor.Apply(Canvas.transform as RectTransform,
                         _safeTop, _safeBottom, canvasScale, canvasScale * AppliedScale);
        }

        public bool Hidden { get; private set; }

        public void SetHidden(bool hidden)
        {
            Hidden = hidden;
            // Canvas.enabled == hidden means the canvas is in the opposite state from the one
            // wanted. Setting _canvasShown keeps the next LateUpdate from seeing this as an
            // external toggle.
            if (Canvas != null && Canvas.enabled == hidden) Canvas.enabled = !hidden;
            _canvasShown = !hidden;
            ShowLayers(!hidden);
        }

        public bool Dimmed { get; private set; }

        public void SetDimmed(bool dimmed)
        {
            Dimmed = dimmed;
            if (_dimGroup != null) _dimGroup.alpha = dimmed ? DimmedAlpha : 1f;
        }

        /// <summary>
        /// Reuses an existing CanvasGroup if the piece has one. ignoreParentGroups drops every
        /// ancestor group's alpha, including the dim group and the safe frame's opacity.
        /// </summary>
        public void KeepOutOfDim(GameObject piece)
        {
            if (piece == null) return;
            var g = piece.GetComponent<CanvasGroup>();
            if (g == null) g = piece.AddComponent<CanvasGroup>();
            g.ignoreParentGroups = true;
            g.interactable = false;
            g.blocksRaycasts = false;
        }

        public const float DimmedAlpha = 0.25f;
        private CanvasGroup _dimGroup;

        /// <summary>
        /// Returns zero when there is no canvas, and ApplyLayout skips its lanes step for that
        /// case.
        /// </summary>
        public Vector2 CanvasSize
        {
            get
            {
                var t = Canvas != null ? Canvas.transform as RectTransform : null;
                return (t != null) ? t.rect.size : Vector2.zero;
            }
        }

        /// <summary>
        /// Never scales up, and non-positive inputs give 1. For example, 300 available for 400 of
        /// content gives 0.75.
        /// </summary>
        public static float FitScale(float available, float content)
        {
            if (content <= 0f || available <= 0f) return 1f;
            return Mathf.Min(1f, available / content);
        }

        private const int OverlayCapacity = 12;
        private int _overlayCount;
        private readonly RectTransform[] _overlayItems = new RectTransform[OverlayCapacity];
        private readonly int[] _overlayOrders = new int[OverlayCapacity];

        /// <summary>
        /// Keeps the overlays sorted by order key. An item that is already registered is removed
        /// first, so registering it again just moves it. An item that would go past capacity is
        /// dropped with a warning. Insertion stops at the first key that is not greater, so equal
        /// keys keep registration order. For example, inserting 2 into [1,3] gives [1,2,3].
        /// </summary>
        public void RegisterOverlay(RectTransform rt, HudOverlayOrder order)
        {
            if (rt == null) return;
            int key = (int)order;
            for (int i = 0; i < _overlayCount; i++)
            {
                if (_overlayItems[i] != rt) continue;
                for (int j = i; j < _overlayCount - 1; j++)
                {
                    _overlayItems[j] = _overlayItems[j + 1];
                    _overlayOrders[j] = _overlayOrders[j + 1];
                }
                _overlayCount--;
                _overlayItems[_overlayCount] = null;
                break;
            }
            if (_overlayCount >= OverlayCapacity)
            {
                Debug.LogWarning("[Solrivio] HudRoot: more than " + OverlayCapacity +
                                 " overlays; z-order is undefined for " + rt.name);
                return;
            }
            int at = _overlayCount;
            while (at > 0 && _overlayOrders[at - 1] > key)
            {
                _overlayItems[at] = _overlayItems[at - 1];
                _overlayOrders[at] = _overlayOrders[at - 1];
                at--;
            }
            _overlayItems[at] = rt;
            _overlayOrders[at] = key;
            _overlayCount++;
            ApplyOverlayOrder();
        }

        /// <summary>
        /// Moving each item to last sibling in ascending key order leaves items that share a parent
        /// ordered with the highest key last, which is drawn on top.
        /// </summary>
        private void ApplyOverlayOrder()
        {
            for (int i = 0; i < _overlayCount; i++)
            {
                var rt = _overlayItems[i];
                if (rt != null) rt.SetAsLastSibling();
            }
        }

        /// <summary>
        /// The text never wraps, overflows its rect and ignores raycasts. The floored material
        /// replaces the font's default only when HudTextStyle returns one.
        /// </summary>
        public TextMeshProUGUI CreateText(RectTransform parent, string name,
            float size, TextAlignmentOptions align, Color color, string text = "")
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            if (Font != null) tmp.font = Font;
            var floored = HudTextStyle.For(Font, _shadowMaterial);
            if (floored != null) tmp.fontSharedMaterial = floored;
            tmp.fontSize = size;
            tmp.alignment = align;
            tmp.color = color;
            tmp.text = text;
            tmp.raycastTarget = false;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            return tmp;
        }

        public Image CreateImage(RectTransform parent, string name, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.sprite = _white;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        public RectTransform CreateGroup(RectTransform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<RectTransform>();
        }

        public static void Anchor(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 pivot, Vector2 anchoredPos, Vector2 size)
        {
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = size;
        }

        public static void Anchor(RectTransform rt, Vector2 anchor, Vector2 pivot,
            Vector2 anchoredPos, Vector2 size)
        {
            Anchor(rt, anchor, anchor, pivot, anchoredPos, size);
        }

        /// <summary>
        /// Fills the parent exactly, with zero offsets and a centered pivot.
        /// </summary>
        public static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
        }

        public readonly Color ColorText    = UiTheme.Text;
        /// <summary>
        /// Halo is read when the instance is constructed, so a later change to it does not update
        /// an existing HudRoot.
        /// </summary>
        public readonly Color ColorDim     = HudTextStyle.Halo ? HudTextStyle.DimOnWorld : UiTheme.V1Dim;
        public readonly Color ColorAccent  = UiTheme.Accent;
        public readonly Color ColorDanger  = UiTheme.Danger;
        public readonly Color ColorPanel   = UiTheme.HudPanel;
        public readonly Color ColorHealth  = UiTheme.Good;
        public readonly Color ColorArmor   = UiTheme.HudArmor;
    }
}
