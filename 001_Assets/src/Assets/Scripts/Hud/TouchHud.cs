using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The on-screen touch controller: a stick, round buttons and invisible look /
    /// weapon-swap zones. `TouchHud` only attaches when [Solrivio.Game.GameRunner.Touch]
    /// is non-null.
    ///
    /// Everything is built in code: each piece is a flat white disc or ring tinted per
    /// state, and the layout numbers live in named constants below. The HUD only draws;
    /// the touch source samples the screen against the zones defined here.
    /// </summary>
    public sealed class TouchHud : MonoBehaviour
    {
        // --- constants: layout in canvas units ---

        /// <summary>The canvas reference resolution; width drives the scale.</summary>
        const float CanvasReferenceWidth = 1920f;

        /// <summary>See `CanvasReferenceWidth`.</summary>
        const float CanvasReferenceHeight = 1080f;

        /// <summary>Eleven buttons are built; the cap leaves room.</summary>
        const int ButtonCapacity = 16;

        /// <summary>The touch canvas's sort order.</summary>
        const int SortingOrder = 150;

        /// <summary>How wide the stick's zone is, bottom-left: a thumb planted anywhere in it starts a walk.</summary>
        const float StickZoneWidth = 820f;

        /// <summary>How tall the stick's zone is.</summary>
        const float StickZoneHeight = 640f;

        /// <summary>The stick's rest position, from the safe area's bottom-left corner.</summary>
        const float StickRestX = 300f;

        /// <summary>See `StickRestX`.</summary>
        const float StickRestY = 290f;

        /// <summary>The ring's outer radius: the stick base (an image, so it fills its rect edge to edge).</summary>
        const float StickRadius = 150f;

        /// <summary>The knob: small, so it reads as finger position rather than as a second widget.</summary>
        const float StickKnobRadius = 58f;

        /// <summary>Offset from the bottom-right corner of the safe area.</summary>
        const float FireX = -210f;

        /// <summary>See `FireX`.</summary>
        const float FireY = 390f;

        /// <summary>The fire button is the thumb's big one.</summary>
        const float FireRadius = 115f;

        /// <summary>See `FireX`.</summary>
        const float AdsX = -430f;

        /// <summary>See `FireX`.</summary>
        const float AdsY = 260f;

        /// <summary>See `FireX`.</summary>
        const float AdsRadius = 65f;

        /// <summary>See `FireX`.</summary>
        const float JumpX = -150f;

        /// <summary>See `FireX`.</summary>
        const float JumpY = 640f;

        /// <summary>See `FireX`.</summary>
        const float JumpRadius = 70f;

        /// <summary>See `FireX`.</summary>
        const float ReloadX = -410f;

        /// <summary>See `FireX`.</summary>
        const float ReloadY = 480f;

        /// <summary>See `FireX`.</summary>
        const float ReloadRadius = 60f;

        /// <summary>See `FireX`.</summary>
        const float LethalX = -600f;

        /// <summary>High on the right: the thumb's stretch for a throw.</summary>
        const float LethalY = 620f;

        /// <summary>See `LethalX`.</summary>
        const float LethalRadius = 52f;

        /// <summary>See `FireX`.</summary>
        const float TacticalX = -450f;

        /// <summary>See `TacticalX`.</summary>
        const float TacticalY = 700f;

        /// <summary>See `TacticalX`.</summary>
        const float TacticalRadius = 52f;

        /// <summary>See `FireX`.</summary>
        const float InteractX = -620f;

        /// <summary>See `InteractX`.</summary>
        const float InteractY = 250f;

        /// <summary>See `InteractX`.</summary>
        const float InteractRadius = 55f;

        /// <summary>Offset from the bottom-left corner of the safe area.</summary>
        const float SprintX = 600f;

        /// <summary>See `SprintX`.</summary>
        const float SprintY = 480f;

        /// <summary>See `SprintX`.</summary>
        const float SprintRadius = 55f;

        /// <summary>See `SprintX`.</summary>
        const float CrouchX = 620f;

        /// <summary>See `CrouchX`.</summary>
        const float CrouchY = 190f;

        /// <summary>See `CrouchX`.</summary>
        const float CrouchRadius = 60f;

        /// <summary>Top-left pair: offset down from the top-left corner of the safe area.</summary>
        const float TopRowY = -300f;

        /// <summary>See `TopRowY`.</summary>
        const float ScoreboardX = 70f;

        /// <summary>See `TopRowY`.</summary>
        const float PauseX = 185f;

        /// <summary>See `TopRowY`.</summary>
        const float TopRowRadius = 46f;

        /// <summary>The weapon-swap zone's inset from the safe-area corner.</summary>
        const float SwapMargin = 40f;

        /// <summary>The weapon-swap zone's width.</summary>
        const float SwapWidth = 320f;

        /// <summary>See `SwapWidth`.</summary>
        const float SwapHeight = 140f;

        /// <summary>The look zone covers the right half of the screen.</summary>
        const float LookLeftFraction = 0.5f;

        /// <summary>Label font sizes: the round buttons are small, so letters stay readable.</summary>
        const float LabelSizeLarge = 30f;

        /// <summary>See `LabelSizeLarge`.</summary>
        const float LabelSizeSmall = 24f;

        /// <summary>The stand-in finger marker: a small bright dot.</summary>
        const float PointerRadius = 14f;

        /// <summary>A button's fill at rest; `HeldFill` while pressed.</summary>
        static readonly Color IdleFill = new Color(0.85f, 0.88f, 0.92f, 0.16f);

        /// <summary>See `IdleFill`.</summary>
        static readonly Color HeldFill = new Color(0.98f, 0.76f, 0.25f, 0.42f);

        /// <summary>The stick base is the ring's fill.</summary>
        static readonly Color StickBaseTint = new Color(0.85f, 0.88f, 0.92f, 0.2f);

        /// <summary>The knob at rest.</summary>
        static readonly Color StickKnobTint = new Color(0.96f, 0.96f, 0.96f, 0.28f);

        /// <summary>The engaged knob takes the `HeldFill` amber, so *held* reads the same wherever it appears.</summary>
        static readonly Color StickKnobHeldTint = new Color(0.98f, 0.76f, 0.25f, 0.5f);

        /// <summary>The button labels' colour.</summary>
        static readonly Color LabelTint = new Color(0.96f, 0.96f, 0.96f, 0.82f);

        /// <summary>The stand-in finger reuses the *held* amber: it says "input down".</summary>
        static readonly Color PointerTint = new Color(0.98f, 0.76f, 0.25f, 0.85f);

        // --- per-button parallel arrays ---
        readonly Image[] _buttonFills = new Image[ButtonCapacity];
        readonly RectTransform[] _buttonRects = new RectTransform[ButtonCapacity];

        /// <summary><see cref="_buttonRects"/>'s twin: the gesture a button sends.</summary>
        readonly TouchAction[] _buttonActions = new TouchAction[ButtonCapacity];
        readonly Vector3[] _corners = new Vector3[4];

        GameRunner _runner;
        TouchCommandSource _source;
        Canvas _canvas;
        RectTransform _canvasRect;

        /// <summary>Inset to the safe area (notch padding); everything else anchors inside it.</summary>
        RectTransform _safe;

        /// <summary>Match-HUD geometry: the stick, the buttons, the weapon-swap zone, the look zone. Hidden while the scoreboard is open.</summary>
        RectTransform _controls;

        /// <summary>The scoreboard button: stays while the scoreboard is open.</summary>
        RectTransform _persistent;

        /// <summary>The stick's drawing layer: full-canvas. Nothing in it raycasts — the source samples raw touches.</summary>
        RectTransform _stickLayer;

        /// <summary>The engaged knob: recoloured, never recreated, on gesture change.</summary>
        Image _stickKnob;

        /// <summary>Stand-in finger marker: enabled only when <see cref="TouchCommandSource.MouseIsTheFinger"/>.</summary>
        Image _pointer;

        RectTransform _stickBaseRect;
        RectTransform _stickKnobRect;
        RectTransform _pointerRect;

        /// <summary>The static rest marker: its screen rect gives the stick's centre and radius.</summary>
        RectTransform _stickRestMarker;

        int _buttonCount;

        RectTransform _stickZoneRect, _lookZoneRect, _swapZoneRect;

        /// <summary>Shared art, one per shape: discs fill their rect, rings keep the centre clear (the stick base reads as a ring, not a dot).</summary>
        Sprite _disc, _ring;

        int _lastWidth, _lastHeight;
        Rect _lastSafeArea;
        bool _lastScoreboard;
        bool _lastShow = true;
        bool _lastShowControls = true;
        bool _built;

        /// <summary>
        /// Attaches the HUD to every runner that carries a touch source.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.Touch == null) return;
                if (r.GetComponent<TouchHud>() == null) r.gameObject.AddComponent<TouchHud>();
            };
        }

        void Start()
        {
            _runner = GameRunner.Instance;
            if (_runner == null) return;
            _source = _runner.Touch;
            if (_source == null) return;
            Build();
            Layout();
            _built = true;
        }

        void OnDestroy()
        {
            DestroySprite(_disc);
            DestroySprite(_ring);
            _disc = null;
            _ring = null;
            if (_lastScoreboard) HudScoreboard.ForceVisible = false;
        }

        static void DestroySprite(Sprite s)
        {
            if (s == null) return;
            var tex = s.texture;
            Destroy(s);
            if (tex != null) Destroy(tex);
        }

        // ---------------------------------------------------------- construction ----

        void Build()
        {
            _disc = MakeRadialSprite("TouchDisc", 0f);
            _ring = MakeRadialSprite("TouchRing", 0.86f);

            var canvasGo = new GameObject("Touch Canvas");
            canvasGo.transform.SetParent(transform, false);
            _canvas = canvasGo.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = SortingOrder;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(CanvasReferenceWidth, CanvasReferenceHeight);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0f; // width drives the scale
            _canvasRect = canvasGo.GetComponent<RectTransform>();

            _stickLayer = NewRect(_canvasRect, "Stick Layer"); // first sibling: drawn beneath the buttons
            HudRoot.Stretch(_stickLayer);

            _safe = NewRect(_canvasRect, "Safe Area");
            HudRoot.Stretch(_safe);
            _controls = NewRect(_safe, "Controls");
            HudRoot.Stretch(_controls);
            _persistent = NewRect(_safe, "Persistent");
            HudRoot.Stretch(_persistent);

            // Zones.
            _swapZoneRect = NewRect(_controls, "Weapon Swap Zone");
            HudRoot.Anchor(_swapZoneRect, new Vector2(1, 0), new Vector2(1, 0),
                new Vector2(-SwapMargin, SwapMargin), new Vector2(SwapWidth, SwapHeight));

            _stickZoneRect = NewRect(_controls, "Stick Zone");
            HudRoot.Anchor(_stickZoneRect, new Vector2(0, 0), new Vector2(0, 0),
                Vector2.zero, new Vector2(StickZoneWidth, StickZoneHeight));

            // The static rest marker. It moves only when `Layout` re-defines the stick
            // geometry on a screen or safe-area change, never with a touch.
            _stickRestMarker = NewRect(_controls, "Stick Rest");
            HudRoot.Anchor(_stickRestMarker, new Vector2(0, 0), new Vector2(0.5f, 0.5f),
                new Vector2(StickRestX, StickRestY), new Vector2(StickRestX, StickRestX));

            _lookZoneRect = NewRect(_controls, "Look Zone");
            HudRoot.Anchor(_lookZoneRect, new Vector2(LookLeftFraction, 0), new Vector2(1, 1),
                new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);

            // Buttons, anchored to a corner of the safe area.
            Button(_controls, TouchAction.Fire, "FIRE",
                new Vector2(1, 0), new Vector2(FireX, FireY), FireRadius, LabelSizeLarge);
            Button(_controls, TouchAction.Ads, "ADS",
                new Vector2(1, 0), new Vector2(AdsX, AdsY), AdsRadius, LabelSizeSmall);
            Button(_controls, TouchAction.Jump, "JUMP",
                new Vector2(1, 0), new Vector2(JumpX, JumpY), JumpRadius, LabelSizeSmall);
            Button(_controls, TouchAction.Reload, "RELOAD",
                new Vector2(1, 0), new Vector2(ReloadX, ReloadY), ReloadRadius, LabelSizeSmall);
            Button(_controls, TouchAction.Lethal, "G",
                new Vector2(1, 0), new Vector2(LethalX, LethalY), LethalRadius, LabelSizeSmall);
            Button(_controls, TouchAction.Tactical, "Q",
                new Vector2(1, 0), new Vector2(TacticalX, TacticalY), TacticalRadius, LabelSizeSmall);
            Button(_controls, TouchAction.Interact, "F",
                new Vector2(1, 0), new Vector2(InteractX, InteractY), InteractRadius, LabelSizeSmall);
            Button(_controls, TouchAction.Sprint, "RUN",
                new Vector2(0, 0), new Vector2(SprintX, SprintY), SprintRadius, LabelSizeSmall);
            Button(_controls, TouchAction.Crouch, "CROUCH",
                new Vector2(0, 0), new Vector2(CrouchX, CrouchY), CrouchRadius, LabelSizeSmall);
            Button(_controls, TouchAction.Pause, "II",
                new Vector2(0, 1), new Vector2(PauseX, TopRowY), TopRowRadius, LabelSizeSmall);
            Button(_persistent, TouchAction.Scoreboard, "TAB",
                new Vector2(0, 1), new Vector2(ScoreboardX, TopRowY), TopRowRadius, LabelSizeSmall);

            // The stick's art in `_stickLayer`; `Update` positions it each frame.
            MakeImage(_stickLayer, "Stick Base", _ring, StickBaseTint, out _stickBaseRect);
            AnchorBottomLeft(_stickBaseRect, StickRadius);
            _stickKnob = MakeImage(_stickLayer, "Stick Knob", _disc, StickKnobTint, out _stickKnobRect);
            AnchorBottomLeft(_stickKnobRect, StickKnobRadius);
            _pointer = MakeImage(_stickLayer, "Stand-in Finger", _disc, PointerTint, out _pointerRect);
            AnchorBottomLeft(_pointerRect, PointerRadius);
            _pointer.enabled = false;
        }

        void Button(RectTransform parent, TouchAction action, string label,
            Vector2 anchor, Vector2 offset, float radius, float labelSize)
        {
            if (_buttonCount >= ButtonCapacity) return; // capacity cap: see ButtonCapacity
            var rt = NewRect(parent, label + " Button");
            HudRoot.Anchor(rt, anchor, new Vector2(0.5f, 0.5f), offset, new Vector2(radius * 2f, radius * 2f));
            var fill = MakeImage(rt, "Fill", _disc, IdleFill, out var fillRt);
            HudRoot.Stretch(fillRt);

            var labelGo = new GameObject("Label");
            labelGo.transform.SetParent(rt, false);
            var tmp = labelGo.AddComponent<TextMeshProUGUI>();
            var font = TMP_Settings.defaultFontAsset;
            if (font != null) tmp.font = font;
            tmp.fontSize = labelSize;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.color = LabelTint;
            tmp.text = label;
            tmp.raycastTarget = false;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            HudRoot.Stretch(tmp.rectTransform);

            _buttonActions[_buttonCount] = action;
            _buttonRects[_buttonCount] = rt;
            _buttonFills[_buttonCount] = fill;
            _buttonCount++;
        }

        /// <summary>
        /// Anchors a stick-layer rect to the canvas's bottom-left corner with a centred
        /// pivot and sizes it to the given radius, so its anchoredPosition is its centre.
        /// </summary>
        static void AnchorBottomLeft(RectTransform rt, float radius)
        {
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(radius * 2f, radius * 2f);
        }

        static RectTransform NewRect(RectTransform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<RectTransform>();
        }

        static Image MakeImage(RectTransform parent, string name, Sprite sprite, Color color, out RectTransform rt)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = false;
            rt = img.rectTransform;
            return img;
        }

        /// <summary>
        /// A 128x128 radial sprite: white RGB, alpha falling to zero at the rim (and, when
        /// `innerFraction` is positive, rising from zero at that radius — a ring). Baked
        /// per call rather than shipped as an asset; <c>OnDestroy</c> releases exactly these.
        /// </summary>
        static Sprite MakeRadialSprite(string name, float innerFraction)
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.name = name;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[128 * 128];
            const float c = 64f;
            const float feather = 0.06f; // edge softness, as a fraction of the radius
            for (var y = 0; y < 128; y++)
                for (var x = 0; x < 128; x++)
                {
                    var dx = (x + 0.5f - c) / c;
                    var dy = (y + 0.5f - c) / c;
                    var d = Mathf.Sqrt(dx * dx + dy * dy);
                    var outer = Mathf.Clamp01((1f - d) / feather);
                    var inner = innerFraction <= 0f ? 1f : Mathf.Clamp01((d - innerFraction) / feather);
                    var a = (byte)Mathf.RoundToInt(Mathf.Clamp01(Mathf.Min(outer, inner)) * 255f);
                    pixels[y * 128 + x] = new Color32(255, 255, 255, a);
                }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
        }

        // ---------------------------------------------------------------- layout ----

        /// <summary>
        /// Pins the safe-area inset and redefines the device-pixel zones. Called once
        /// after construction and again whenever the screen size, the safe area or the
        /// visibility changes.
        /// </summary>
        void Layout()
        {
            var sa = Screen.safeArea;
            var w = Mathf.Max(1, Screen.width);
            var h = Mathf.Max(1, Screen.height);
            _safe.anchorMin = new Vector2(sa.xMin / w, sa.yMin / h);
            _safe.anchorMax = new Vector2(sa.xMax / w, sa.yMax / h);
            _safe.offsetMin = Vector2.zero;
            _safe.offsetMax = Vector2.zero;
            Canvas.ForceUpdateCanvases();

            _source.ClearZones();
            for (var i = 0; i < _buttonCount; i++)
            {
                DefineIfVisible(_buttonActions[i], _buttonRects[i]);
            }
            // The large zones are defined after the buttons.
            DefineIfVisible(TouchAction.SwapWeapon, _swapZoneRect);
            DefineIfVisible(TouchAction.Stick, _stickZoneRect);
            DefineIfVisible(TouchAction.Look, _lookZoneRect);

            var restRect = ScreenRectOf(_stickRestMarker);
            _source.SetStickGeometry(restRect.center, restRect.width * 0.5f);

            _lastWidth = Screen.width;
            _lastHeight = Screen.height;
            _lastSafeArea = sa;
        }

        void DefineIfVisible(TouchAction action, RectTransform rt)
        {
            if (rt == null || !rt.gameObject.activeInHierarchy) return;
            _source.DefineZone(action, ScreenRectOf(rt));
        }

        /// <summary>
        /// Screen rect of a UI rect, from its bottom-left and top-right world corners
        /// (an overlay canvas's world space is screen pixels).
        /// </summary>
        Rect ScreenRectOf(RectTransform rt)
        {
            rt.GetWorldCorners(_corners); // bottom-left, top-left, top-right, bottom-right
            var minX = _corners[0].x;
            var minY = _corners[0].y;
            return new Rect(minX, minY, _corners[2].x - minX, _corners[2].y - minY);
        }

        // ------------------------------------------------------------ per frame ----

        void Update()
        {
            if (!_built || _source == null) return;

            if (Screen.width != _lastWidth || Screen.height != _lastHeight
                || Screen.safeArea != _lastSafeArea)
            {
                Layout();
            }

            if (_source.PauseRequested)
            {
                _source.PauseRequested = false;
                // Give the cursor back.
                if (Cursor.lockState == CursorLockMode.Locked)
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
            }

            if (_source.ScoreboardOpen != _lastScoreboard)
            {
                _lastScoreboard = _source.ScoreboardOpen;
                HudScoreboard.ForceVisible = _lastScoreboard;
            }

            var matchLive = _runner != null && _runner.Input != null && _runner.Input.Enabled;
            // Shown while the HUD canvas is not switched off, and only while the match
            // is live or photo mode is on.
            var show = (HudRoot.Instance == null || HudRoot.Instance.Canvas == null
                || HudRoot.Instance.Canvas.enabled) && (matchLive || BenchRunner.PhotoMode);
            // The scoreboard owns the screen while held; the persistent row (TAB) stays.
            var showControls = show && !_source.ScoreboardOpen;
            if (_persistent.gameObject.activeSelf != show) _persistent.gameObject.SetActive(show);
            if (_controls.gameObject.activeSelf != showControls) _controls.gameObject.SetActive(showControls);
            if (_stickLayer.gameObject.activeSelf != showControls) _stickLayer.gameObject.SetActive(showControls);
            if (show != _lastShow || showControls != _lastShowControls)
            {
                _lastShow = show;
                _lastShowControls = showControls;
                // Re-define the zones so hidden ones stop taking touches.
                Layout();
            }

            if (!showControls) return;

            // anchoredPosition is in canvas units (device pixels ÷ scaleFactor).
            var f = _canvas.scaleFactor <= 0f ? 1f : _canvas.scaleFactor;
            _stickBaseRect.anchoredPosition = _source.StickCentre / f;
            _stickKnobRect.anchoredPosition = _source.StickKnob / f;
            _stickKnob.color = _source.StickActive ? StickKnobHeldTint : StickKnobTint;
            if (TouchCommandSource.MouseIsTheFinger)
            {
                if (!_pointer.enabled) _pointer.enabled = true;
                _pointerRect.anchoredPosition = _source.MousePointer / f;
            }
            else if (_pointer.enabled) _pointer.enabled = false;

            for (var i = 0; i < _buttonCount; i++)
            {
                _buttonFills[i].color = _source.IsHeld(_buttonActions[i]) ? HeldFill : IdleFill;
            }
        }
    }
}
