using System;
using System.Text;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The reply channel, everything the gun's reply drives: the hitmarker, the score-tag moment,
    /// the low-health edge, the low-ammo prompt and the flash whiteout. The whole channel is off in the photo bench.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public sealed class HudFeedback : MonoBehaviour, IHudPreview
    {
        /// <summary>Seconds, the hitmarker's pop from its start scale to its rest size.</summary>
        public const float MarkerGrowSeconds = 0.06f;

        /// <summary>Seconds, the hitmarker holds at full before it fades.</summary>
        public const float MarkerHoldSeconds = 0.06f;

        /// <summary>Seconds, the hitmarker takes to vanish.</summary>
        public const float MarkerFadeSeconds = 0.12f;

        /// <summary>Unitless, the pop's opening size before it settles back down to one.</summary>
        public const float MarkerStartScale = 1.25f;

        /// <summary>Pixels, body strokes' offset from the aim.</summary>
        public const float MarkerOffsetBody = 11f;

        /// <summary>Pixels, head strokes' offset from the aim.</summary>
        public const float MarkerOffsetHead = 16f;

        /// <summary>Pixels, the hitmarker's reach from the aim.</summary>
        public const float HitmarkerReach = 28.75f;

        /// <summary>Pixels, the kill confirm's vertical position.</summary>
        public const float KillConfirmY = 34f;

        /// <summary>Pixels, the kill confirm's height.</summary>
        public const float KillConfirmHeight = 30f;

        /// <summary>Pixels, the frame's margin around the kill confirm's contents.</summary>
        public const float KillPlatePad = 8f;

        /// <summary>Count of pooled scored-action callouts.</summary>
        public const int PopupCount = 4;

        /// <summary>Pixels, starting offset of a pooled scored-action callout above its lane.</summary>
        public const float PopupRisePixels = 40f;

        /// <summary>Pixels, screen height of the top scored-action lane.</summary>
        public const float PopupBaseY = -128f;

        /// <summary>Pixels, vertical spacing between stacked scored-action lanes.</summary>
        public const float PopupLaneStep = 30f;

        /// <summary>Pixels, height of one scored-action callout band.</summary>
        public const float PopupHeight = 30f;

        /// <summary>Pixels, right-edge anchor of a scored-action callout.</summary>
        public const float PopupRightX = -40f;

        /// <summary>Pixels, the callout lane's screen height.</summary>
        public const float CalloutLaneY = -260f;

        /// <summary>The tag moment's font size.</summary>
        public const float TagMomentFontSize = 34f;

        /// <summary>Pixels, how tall the tag moment's line of text runs.</summary>
        public const float TagMomentHeight = 42f;

        /// <summary>Pixels, the tag moment's width.</summary>
        public const float TagMomentWidth = 620f;

        /// <summary>Pixels, how far the tag moment begins below its resting place.</summary>
        public const float TagMomentDrop = 78f;

        /// <summary>Pixels, screen height of the tag moment's lane.</summary>
        public const float TagMomentY = -338f;

        /// <summary>Unitless, the pop's starting scale before it settles back to one over the pop's time.</summary>
        public const float TagMomentPopScale = 1.35f;

        /// <summary>Seconds, the pop that settles on the words.</summary>
        public const float TagMomentPopSeconds = 0.14f;

        /// <summary>Seconds, the line's total life, moment to gone.</summary>
        public const float TagMomentSeconds = 1.60f;

        private const float TagMomentHoldFraction = 0.6f;

        private const float FlashMaxAlpha = 1.0f;

        /// <summary>Unitless, flash level above which the crosshair is suppressed.</summary>
        public const float FlashHideCrosshair = 0.35f;

        // Pixels, the side of the damage-edge mask texture.
        internal const int EdgeTextureSize = 64;

        // Pixels, the mask's slice border on every side.
        internal const int EdgeBorder = 31;

        /// <summary>Unitless, the lowest ring shade, at the square edge of the screen.</summary>
        internal const float EdgeShadeLow = 0.3f;

        /// <summary>The low-ammo prompt's font size.</summary>
        public const float LowAmmoFontSize = 25f;

        /// <summary>Pixels, the low-ammo prompt's width.</summary>
        public const float LowAmmoWidth = 360f;

        /// <summary>Pixels, the low-ammo prompt's height.</summary>
        public const float LowAmmoHeight = 30f;

        /// <summary>Pixels, the low-ammo prompt's distance below the screen centre.</summary>
        public const float LowAmmoPromptY = 286f;

        /// <summary>The danger colour, lifted for contrast.</summary>
        public static Color KilledWordColor => HudContrast.Lift(UiTheme.Danger);

        /// <summary>The ring tone, the danger block's right-side colour.</summary>
        public static Color EdgeColour => BlockStyle.Danger.SideRight;

        public string PreviewKey => PromptPreviewKey;

        /// <summary>The key the low-ammo prompt previews under.</summary>
        public const string PromptPreviewKey = "prompt";

        /// <summary>The score tag gained.</summary>
        public const string TagConfirmWords = "KILL CONFIRMED";

        /// <summary>The score tag denied.</summary>
        public const string TagDenyWords = "KILL DENIED";

        #region Built on load

        // RuntimeInitializeOnLoadMethod attaches the component once the runner exists.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<HudFeedback>() == null) r.gameObject.AddComponent<HudFeedback>();
            };
        }

        #endregion

        #region State

        /// <summary>
        /// Fires when a low-ammo level that should be cued is entered.
        /// </summary>
        public static event Action<LowAmmoLevel> LowAmmoCue;

        public DamageEdgeSettings DamageEdge = DamageEdgeSettings.Default;

        private bool _built;
        private bool _previewed;
        private int _localId = -1;
        private int _localTeam = -1;
        private CombatantState _localBody;

        // Hitmarker
        private RectTransform _marker;
        private CanvasGroup _markerGroup;
        private Image _markerDot;
        private bool _markerAlive;
        private bool _markerStyleSet;
        private Vector2 _markerAim;
        private readonly Image[] _markerStrokes = new Image[4];
        private float _markerTime  = 999f;
        private HitmarkerKind _markerKind = HitmarkerKind.Body;
        // What the strokes are showing, and the scale the last landing's pop started from.
        private HitmarkerKind _markerStyled = HitmarkerKind.Body;
        private float _markerPopScale = MarkerStartScale;
        // The canvas scaler's width/height match, read once at build.
        private float _canvasMatch = 1f;

        // One outline per stroke, plus one for the headshot dot.
        private readonly Outline[] _markerOutlines = new Outline[5];

        // The pixels-per-unit the strokes were last drawn at.
        private float _markerPpu = -1f;

        // Kill / tag
        private TextMeshProUGUI _tagText;
        private bool _tagActive;
        private string _popupConfirm;
        private string _popupDeny;
        private float _tagTime = 999f;
        private float _edgeAlpha = -1f;
        private float _edgeTint = -1f;
        // Cached so the grey colour is set only when its state changes.
        private float _greyAlpha = -1f;

        // Ammo prompt, re-worded and re-measured only when the level or its word changes.
        private RectTransform _ammoRow;
        private BlockPlate _ammoPlate;
        private BlockPlate _ammoEnd;
        private CanvasGroup _ammoGroup;
        private TextMeshProUGUI _ammoText;
        private BlockKeycap _ammoKey;
        private bool _ammoKeyShown;
        private CombatantState _ammoBody;
        private float _ammoInk = -1f;
        private bool  _ammoReword = true;
        private int _ammoGun = -2;

        private Image _flashWhite;
        private float _flashWhiteAlpha = -1f;

        private Color _colorWhite   = Color.white;
        private Color _colorKill;
        private Color _colorAccent;
        private readonly Color _colorShield  = new Color(0.45f, 0.75f, 1f, 1f);
        private readonly Color _colorFlashCue = new Color(1f, 0.95f, 0.62f, 1f);
        private readonly StringBuilder _sb = new StringBuilder(96);

        #endregion

        #region Lifecycle

        private void Start()
        {
            var runner = GameRunner.Instance;
            if (runner == null) return;
            _localId = runner.LocalPlayer != null ? runner.LocalPlayer.Id : -1;
            _localTeam = runner.LocalPlayer != null ? runner.LocalPlayer.Team : -1;
            runner.OnTick += OnTick;
        }

        private void OnDestroy()
        {
            if (GameRunner.Instance != null) GameRunner.Instance.OnTick -= OnTick;
            if (_prefsSubscribed)
            {
                PlayerUiPrefs.Changed -= OnPrefsChanged;
                _prefsSubscribed = false;
            }
            if (_crosshairHidden && _panels != null) _panels.SetCrosshairSuppressed(false);
            DestroyAsset(_edgeSprite);
            DestroyAsset(_edgeTexture);
            _edgeSprite = null;
            _edgeTexture = null;
        }

        // Re-reads the damage-effects and flashbang choices when their prefs change; a null key means all.
        private void OnPrefsChanged(string key)
        {
            if (this == null) { PlayerUiPrefs.Changed -= OnPrefsChanged; return; }
            if (key == null || key == "solrivio.ui.damageEffects") _damageMode = PlayerUiPrefs.DamageEffects;
            if (key == null || key == "solrivio.ui.flashbang") SetFlashMode(PlayerUiPrefs.Flashbang);
        }

        // Takes the flashbang mode and retints the live whiteout, keeping its current opacity.
        private void SetFlashMode(FlashbangMode mode)
        {
            _flashMode = mode;
            if (_flashWhite == null) return;
            var c = FlashTint(mode);
            c.a = _flashWhite.color.a;
            _flashWhite.color = c;
        }

        private static void DestroyAsset(UnityEngine.Object o)
        {
            if (o == null) return;
            if (Application.isPlaying) Destroy(o); else DestroyImmediate(o);
        }

        private void Update()
        {
            if (!_built)
            {
                if (HudRoot.Instance == null) return;
                Build(HudRoot.Instance);
                _built = true;
            }
            if (HudPreviews.Holding) return;
            if (_previewed)
            {
                _previewed = false;
                _ammoReword = true; // Force a reword when returning to live
            }
            if (KillcamDirector.IsReplaying) return;
            float dt = FrameClock.Delta;
            WatchLocalPlayer();
            UpdateHitmarker(dt);
            UpdateTagMoment(dt);
            WatchLowAmmo();
            UpdateDamageEdge(dt);
            UpdateFlashWhiteout();
        }

        // Keeps the live hitmarker on the aim point.
        private void LateUpdate()
        {
            if (!_built || !_markerAlive || KillcamDirector.IsReplaying || HudPreviews.Holding) return;
            var runner = GameRunner.Instance;
            PlaceMarkerOnTheAim(runner != null && runner.LocalPlayer != null
                ? HonestReticle.CanvasOffset(runner, _canvasMatch)
                : Vector2.zero);
        }

        private void PlaceMarkerOnTheAim(Vector2 offset)
        {
            if (offset == _markerAim) return;
            _markerAim = offset;
            _marker.anchoredPosition = offset;
        }

        #endregion

        #region Building

        private void Build(HudRoot hud)
        {
            var centre = hud.Layer(HudLayer.Center);
            var underlay = hud.Layer(HudLayer.Underlay);
            var pivot = new Vector2(0.5f, 0.5f);
            _colorWhite  = hud.ColorText;
            _colorKill   = hud.ColorDanger;
            _colorAccent   = hud.ColorAccent;

            // Damage effects read the player's damage-effects setting at build time.
            _damageMode = PlayerUiPrefs.DamageEffects;

            // Flashbang preference, cached so the per-frame whiteout read does no pref lookup.
            _flashMode = PlayerUiPrefs.Flashbang;
            if (!_prefsSubscribed)
            {
                PlayerUiPrefs.Changed += OnPrefsChanged;
                _prefsSubscribed = true;
            }

            DestroyAsset(_edgeSprite);
            DestroyAsset(_edgeTexture);
            _edgeTexture = BuildEdgeTexture();
            // The sprite's border is sliced, so the corners stay square however wide the edge is drawn.
            _edgeSprite = Sprite.Create(_edgeTexture, new Rect(0f, 0f, EdgeTextureSize, EdgeTextureSize),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(EdgeBorder, EdgeBorder, EdgeBorder, EdgeBorder));
            var c = EdgeColour;
            _edge = hud.CreateImage(underlay, "Damage Edge", new Color(c.r, c.g, c.b, 0f));
            _edge.sprite = _edgeSprite;
            _edge.type = Image.Type.Sliced;
            _edge.fillCenter = true;
            // Scales the sliced border so it is drawn at the configured band width.
            float ppu = Mathf.Max(0.0001f, _edge.pixelsPerUnit);
            _edge.pixelsPerUnitMultiplier = EdgeBorder / (Mathf.Max(1f, DamageEdge.BandPixels) * ppu);
            HudRoot.Stretch(_edge.rectTransform);

            // No damage source until a hit sets one.
            _edgeLobe = _edge.GetComponent<DamageEdgeLobe>();
            if (_edgeLobe == null) _edgeLobe = _edge.gameObject.AddComponent<DamageEdgeLobe>();
            _edgeLobe.SetSource(false, 0f, 0f);

            // A screen-wide grey, under the red ring.
            _grey = hud.CreateImage(underlay, "Low Health Grey", new Color(0.5f, 0.5f, 0.5f, 0f));
            HudRoot.Stretch(_grey.rectTransform);
            _grey.rectTransform.SetAsFirstSibling();
            _edge.rectTransform.SetSiblingIndex(1);
            _greyAlpha = -1f;
            _edgeAlpha = -1f;
            _beatPhase = 0f;

            // --- Hitmarker ---
            // One group, one scale and one fade for all four strokes, so the mark lands and leaves as a whole.
            _marker = hud.CreateGroup(centre, "Hitmarker");
            HudRoot.Anchor(_marker, pivot, pivot, Vector2.zero, Vector2.zero);
            _markerGroup = _marker.gameObject.AddComponent<CanvasGroup>();
            _markerGroup.alpha = 0f;
            _markerGroup.interactable = false;
            _markerGroup.blocksRaycasts = false;
            // Four strokes, each at 45 degrees: the two turned one way are the "\", the other pair the "/".
            for (int i = 0; i < 4; i++)
            {
                var s = hud.CreateImage(_marker, $"Stroke {i}", _colorWhite);
                HudRoot.Anchor(s.rectTransform, pivot, pivot, Vector2.zero, new Vector2(3f, 14f));
                bool backSlash = i == 0 || i == 3;
                s.transform.localEulerAngles = new Vector3(0f, 0f, backSlash ? -45f : 45f);
                _markerStrokes[i] = s;
                _markerOutlines[i] = AddMarkerOutline(s);
            }
            // The headshot's centre dot, off until a result's style calls for it.
            _markerDot = hud.CreateImage(_marker, "Headshot Dot", _colorWhite);
            HudRoot.Anchor(_markerDot.rectTransform, pivot, pivot, Vector2.zero, new Vector2(4f, 4f));
            _markerOutlines[4] = AddMarkerOutline(_markerDot);
            _markerDot.enabled = false;
            _markerStyleSet = false;
            _markerPpu = -1f;
            var scaler = hud.Canvas != null ? hud.Canvas.GetComponent<CanvasScaler>() : null;
            _canvasMatch = scaler != null ? scaler.matchWidthOrHeight : 1f;
            ApplyMarkerStyle(HitmarkerKind.Body);
            _markerAim = Vector2.zero;

            // --- Tag moment text ---
            _tagText = hud.CreateText(centre, "Tag Moment", TagMomentFontSize,
                TextAlignmentOptions.Right, _colorWhite, "");
            HudLanes.Slot(HudLanes.Lane.KcMoment).ApplyTo(_tagText.rectTransform);
            HudContrast.Outline(_tagText, FlashHideCrosshair);
            var tagFace = _tagText.fontSharedMaterial;
            if (tagFace != null && tagFace.HasProperty(ShaderUtilities.ID_FaceDilate))
            {
                tagFace.SetFloat(ShaderUtilities.ID_FaceDilate, 0.45f);
                _tagText.UpdateMeshPadding();
            }
            _tagText.gameObject.SetActive(false);
            _tagActive = false;
            _tagTime = 999f;

            // --- Low ammo prompt ---
            _ammoRow = hud.CreateGroup(centre, "Low Ammo Prompt");
            HudRoot.Anchor(_ammoRow, pivot, pivot, new Vector2(0.5f, 1f), new Vector2(0f, -LowAmmoPromptY),
                new Vector2(LowAmmoWidth, LowAmmoHeight));

            _ammoPlate = NewPlate(_ammoRow, "Low Ammo Plate", BlockStyle.Slate, 3f, 3f);
            // The plate wears the danger colour at its left end.
            _ammoEnd = NewPlate(_ammoPlate.rectTransform, "Low Ammo Plate Danger End", BlockStyle.Danger, 0f, 0f);
            { var r = _ammoEnd.rectTransform; r.anchorMin = Vector2.zero; r.anchorMax = new Vector2(0f, 1f);
                r.pivot = new Vector2(0f, 0.5f); r.anchoredPosition = Vector2.zero; r.sizeDelta = new Vector2(6f, 0f); }

            // The words and the key sit in their own group after the plate, so they draw over it.
            var content = hud.CreateGroup(_ammoRow, "Low Ammo Content");
            HudRoot.Stretch(content);
            _ammoGroup = content.gameObject.AddComponent<CanvasGroup>();
            _ammoGroup.alpha = 1f;
            _ammoGroup.interactable = false;
            _ammoGroup.blocksRaycasts = false;
            _ammoText = hud.CreateText(content, "Low Ammo Words", LowAmmoFontSize,
                TextAlignmentOptions.Center, _colorWhite, "");
            HudRoot.Stretch(_ammoText.rectTransform);
            _ammoText.fontStyle = FontStyles.Bold | FontStyles.UpperCase;

            // The reload keycap, hidden until a level calls for it.
            _ammoKey = BlockKeycap.ForAction(content, "Reload", "reload", BlockKeycapSize.Hud);
            var kr = _ammoKey.Rect;
            kr.anchorMin = pivot; kr.anchorMax = pivot; kr.pivot = pivot; kr.anchoredPosition = Vector2.zero;
            _ammoKey.Resized += OnPromptKeyResized;
            _ammoKey.gameObject.SetActive(false);
            _ammoKeyShown = false;
            _ammoInk = -1f;

            _ammoRow.gameObject.SetActive(false);
            _ammoLevel = LowAmmoLevel.None;
            _ammoShown = LowAmmoLevel.None;
            _ammoReword = true;
            _ammoGun = -2; // Force re-check on first Update
            _ammoBody = null;

            _flashWhite = hud.CreateImage(hud.Layer(HudLayer.Overlay), "Flash Whiteout",
                FlashTint(_flashMode) * new Color(1, 1, 1, 0));
            HudRoot.Stretch(_flashWhite.rectTransform);
            _flashWhite.rectTransform.SetAsFirstSibling();
            hud.KeepOutOfDim(_flashWhite.gameObject);
            _flashWhite.gameObject.SetActive(false);
            _flashWhiteAlpha = -1f;
        }

        /// <summary>
        /// Unitless 0 to 1, the whiteout's opacity for a level: 0 clear, the level itself in between, full at 1 and above.
        /// </summary>
        public static float FlashAlphaFor(float level)
        {
            if (!(level > 0f)) return 0f;
            return level >= 1f ? FlashMaxAlpha : level;
        }

        /// <summary>
        /// The whiteout's wash colour for a flashbang preference: near-black for dark, white otherwise.
        /// </summary>
        public static Color FlashTint(FlashbangMode mode)
            => mode == FlashbangMode.Dark ? DarkFlashColour : Color.white;

        /// <summary>Whether a flash level suppresses the crosshair.</summary>
        public static bool FlashHidesCrosshair(float level) => level > FlashHideCrosshair;

        /// <summary>One plate, the shared body at a depth and a per-side lip, centred in its parent.</summary>
        private static BlockPlate NewPlate(RectTransform parent, string name, BlockSwatch swatch, float depth, float lip)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var plate = go.AddComponent<BlockPlate>();
            plate.raycastTarget = false;
            plate.Set(swatch, depth, lip);
            var r = plate.rectTransform;
            var center = new Vector2(0.5f, 0.5f);
            r.anchorMin = center; r.anchorMax = center; r.pivot = center;
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = Vector2.zero;
            return plate;
        }

        /// <summary>The dark outline under each marker stroke.</summary>
        private static Outline AddMarkerOutline(Image stroke)
        {
            var o = stroke.gameObject.AddComponent<Outline>();
            o.effectColor = HitmarkerRules.OutlineColour;
            o.effectDistance = new Vector2(1f, 1f);
            o.useGraphicAlpha = true;
            return o;
        }

        #endregion

        #region ShowHitmarker

        private void OnTick(Sim.Sim sim)
        {
            if (!_built || _localId < 0) return;
            if (KillcamDirector.IsReplaying) return;
            if (HudPreviews.Holding) return;

            var items = sim.Events.Items;
            for (int i = 0; i < sim.Events.Count; i++)
            {
                var e = items[i];
                if (e.Kind == SimEventKind.Hit)
                {
                    if (e.Actor != _localId || e.Target == _localId || IsFriendly(sim, e.Target)) continue;
                    ShowHitmarker(e.Killed, e.Headshot, e.Protected, false);
                }
                else if (e.Kind == SimEventKind.TagCollected)
                {
                    // The tag shows as a moment for the local player's own score tags.
                    ShowTagMoment(TagPopupFor(in e, _localId));
                }
                else if (e.Kind == SimEventKind.Flashed)
                {
                    // An enemy flash cue shows the flash-cue tint, unless a kill marker is still showing.
                    if (GrenadeCues.IsFlashCue(in e, _localId, sim.Combatants) && (!_markerAlive || !HitmarkerRules.IsKill(_markerKind)))
                        ShowHitmarker(false, false, false, true);
                }
            }
        }

        private bool IsFriendly(Sim.Sim sim, int id)
        {
            if (_localTeam < 0 || id < 0 || id >= sim.Combatants.Count) return false;
            return sim.Combatants[id].Team == _localTeam;
        }

        private void ShowHitmarker(bool killed, bool headshot, bool shielded = false, bool flashed = false)
        {
            var kind = HitmarkerRules.Classify(killed, headshot, shielded, flashed);
            var shown = HitmarkerRules.Resolve(_markerKind, _markerAlive, kind);
            var ppu = MarkerPixelsPerUnit();
            bool restyle = !_markerStyleSet || shown != _markerStyled || ppu != _markerPpu;
            if (restyle) ApplyMarkerStyle(shown, ppu);
            // The pop leaves where the last landing's grow stopped.
            float carried = _markerAlive ? HitmarkerRules.ScaleAt(_markerPopScale, _markerTime) : 1f;
            _markerPopScale = HitmarkerRules.RestartScale(_markerAlive, shown != _markerKind, HitmarkerRules.StyleOf(shown), carried);
            _markerKind = shown;
            _markerTime = 0f;
            _markerAlive = true;
        }

        /// <summary>Pixels per unit for this frame's screen size and canvas match.</summary>
        private float MarkerPixelsPerUnit()
        {
            var size = HonestReticle.ScreenSize();
            return HonestReticle.PixelsPerUnit(size.x, size.y, _canvasMatch);
        }

        /// <summary>Strokes to this marker's size, colour and, for the headshot alone, its centre dot.</summary>
        private void ApplyMarkerStyle(HitmarkerKind kind)
            => ApplyMarkerStyle(kind, MarkerPixelsPerUnit());

        /// <summary>The drawing at a measured pixels-per-unit, <see cref="MarkerPixelsPerUnit"/>'s.</summary>
        private void ApplyMarkerStyle(HitmarkerKind kind, float pixelsPerUnit)
        {
            var style = HitmarkerRules.StyleOf(kind);
            var tint = MarkerColor(style.Tint);
            float d = style.Offset;
            var strokeSize = new Vector2(HitmarkerRules.StrokeWidthFor(style.Thickness, pixelsPerUnit), style.Length);
            // The dot's side scales with the strokes.
            float dot = HitmarkerRules.StrokeWidthFor(HitmarkerRules.DotSize, pixelsPerUnit);
            float outline = HitmarkerRules.OutlineFor(pixelsPerUnit);
            var ink = HitmarkerRules.OutlineColour;
            _markerStrokes[0].rectTransform.anchoredPosition = new Vector2(d, d);
            _markerStrokes[1].rectTransform.anchoredPosition = new Vector2(-d, d);
            _markerStrokes[2].rectTransform.anchoredPosition = new Vector2(d, -d);
            _markerStrokes[3].rectTransform.anchoredPosition = new Vector2(-d, -d);
            for (int i = 0; i < 4; i++)
            {
                _markerStrokes[i].rectTransform.sizeDelta = strokeSize;
                _markerStrokes[i].color = tint;
            }
            _markerDot.rectTransform.sizeDelta = new Vector2(dot, dot);
            _markerDot.color = tint;
            _markerDot.enabled = style.Dot;
            for (int i = 0; i < _markerOutlines.Length; i++)
            {
                var o = _markerOutlines[i];
                if (o == null) continue;
                o.effectDistance = new Vector2(outline, outline);
                o.effectColor = ink;
            }
            _markerStyled = kind;
            _markerStyleSet = true;
            _markerPpu = pixelsPerUnit;
        }

        private Color MarkerColor(HitmarkerTint tint)
        {
            switch (tint)
            {
                case HitmarkerTint.Accent: return _colorAccent;
                case HitmarkerTint.Danger:   return _colorKill;
                case HitmarkerTint.Shield:    return _colorShield;
                case HitmarkerTint.FlashCue:    return _colorFlashCue;
                default:                      return _colorWhite;
            }
        }

        private void UpdateHitmarker(float dt)
        {
            if (!_markerAlive) return;
            _markerTime += dt;
            var style = HitmarkerRules.StyleOf(_markerKind);
            float u, s;
            if (_markerTime < MarkerGrowSeconds)
            {
                // The pop, from its start scale down to rest.
                s = HitmarkerRules.ScaleAt(_markerPopScale, _markerTime);
                u = 1f;
            }
            else if (_markerTime < MarkerGrowSeconds + style.HoldSeconds)
            {
                s = 1f;
                u = 1f;
            }
            else
            {
                s = 1f;
                float f = (_markerTime - MarkerGrowSeconds - style.HoldSeconds) / style.FadeSeconds;
                u = HitmarkerRules.FadeAlpha(f);
                if (f >= 1f) { u = 0f; _markerAlive = false; }
            }
            _markerGroup.alpha = u;
            _marker.localScale = new Vector3(s, s, 1f);
        }

        #endregion

        #region Tag moment

        // Follows the local player's body, and builds the tag strings once the config is there.
        private void WatchLocalPlayer()
        {
            var runner = GameRunner.Instance;
            if (runner == null) return;
            if (_popupConfirm == null && runner.Config != null) BuildPopupStrings(runner.Config);
            var local = runner.LocalPlayer;
            if (local == null || local == _localBody) return;
            _localBody = local;
            _localId = local.Id;
            _localTeam = local.Team;
        }

        private void BuildPopupStrings(GameConfig cfg)
        {
            _popupConfirm = TagMoment(ScoreSheet.PointsEach(cfg, 4), TagConfirmWords);
            _popupDeny = TagMoment(ScoreSheet.PointsEach(cfg, 5), TagDenyWords);
        }

        // "+points" in the accent colour, then the words.
        private string TagMoment(int points, string words)
        {
            _sb.Length = 0;
            _sb.Append("<color=#");
            _sb.Append(ColorUtility.ToHtmlStringRGB(UiTheme.Accent));
            _sb.Append(">+");
            _sb.Append(points);
            _sb.Append("</color> ");
            _sb.Append(words);
            return _sb.ToString();
        }

        // The local player's own tag result: confirmed on slot 1, denied otherwise; null for anyone else's.
        private string TagPopupFor(in SimEvent e, int localId)
        {
            if (e.Kind != SimEventKind.TagCollected || localId < 0 || e.Actor != localId) return null;
            return e.Slot != 1 ? _popupDeny : _popupConfirm;
        }

        /// <summary>One caption, popped in, held, faded and gone, on one clock, see the constants.</summary>
        private void ShowTagMoment(string text)
        {
            if (text == null || !_built || _tagText == null) return;
            _tagText.SetText(text);
            _tagTime = 0f;
            _tagActive = true;
            SetAlpha(_tagText, 1f);
            _tagText.rectTransform.localScale = new Vector3(TagMomentPopScale, TagMomentPopScale, 1f);
            if (!_tagText.gameObject.activeSelf) _tagText.gameObject.SetActive(true);
        }

        private void UpdateTagMoment(float dt)
        {
            if (!_tagActive) return;
            _tagTime += dt;
            float f = _tagTime / TagMomentSeconds;
            if (f >= 1f)
            {
                _tagActive = false;
                _tagText.gameObject.SetActive(false);
                return;
            }
            float scale = TagMomentScaleAt(_tagTime);
            if (_tagText.rectTransform.localScale.x != scale)
                _tagText.rectTransform.localScale = new Vector3(scale, scale, 1f);
            float a = f < TagMomentHoldFraction ? 1f : 1f - (f - TagMomentHoldFraction) / (1f - TagMomentHoldFraction);
            SetAlpha(_tagText, a);
        }

        /// <summary>Unitless scale of the tag moment at an age, the pop settling to one.</summary>
        public static float TagMomentScaleAt(float age)
        {
            if (age >= TagMomentPopSeconds) return 1f;
            float t = Mathf.Clamp01(age / TagMomentPopSeconds);
            t = 1f - (1f - t) * (1f - t); // ease out, the jump leaves fast and settles
            return Mathf.Lerp(TagMomentPopScale, 1f, t);
        }

        private static void SetAlpha(TextMeshProUGUI t, float a)
        {
            var c = t.color;
            if (Mathf.Approximately(c.a, a)) return;
            c.a = a;
            t.color = c;
        }

        #endregion

        #region Low health, damage effects

        /// <summary>The dark flashbang wash's tint.</summary>
        public static readonly Color DarkFlashColour = new Color(0.07f, 0.07f, 0.08f, 1f);

        private DamageEffectsMode _damageMode;
        private FlashbangMode _flashMode;
        private bool _prefsSubscribed;
        private Image _grey;

        #endregion

        #region Damage edge

        private Texture2D _edgeTexture;
        private Sprite _edgeSprite;
        private Image _edge;
        private DamageEdgeLobe _edgeLobe;
        private HudHurtEffects _hurt;
        // The body the regeneration tracker is reading.
        private CombatantState _edgeBody;
        // What the last read saw its health as, so a rise can be seen against it.
        private float _edgeLastHealth;
        private bool _edgeLastAlive;
        // True while the body's health is rising.
        private bool _regenRising;
        // Seconds left of the ring's regeneration cue, 0 at rest.
        private float _regenCue;
        // Where the heartbeat is in its cycle, 0 out of danger.
        private float _beatPhase;

        private void UpdateDamageEdge(float dt)
        {
            if (_edge == null) return;
            var runner = GameRunner.Instance;
            var local = runner != null ? runner.LocalPlayer : null;
            float maxHealth = runner != null && runner.Config != null ? runner.Config.MaxHealth : 100f;

            // A regeneration start arms the cue.
            if (TrackRegen(local, maxHealth)) _regenCue = Mathf.Max(0.01f, DamageEdge.RegenCueSeconds);

            float edge = 0f;
            float grey = 0f;
            // The photo bench shows no damage read.
            if (local != null && !BenchRunner.PhotoMode)
            {
                edge = DamageEdgeSettings.Alpha(local.Health, maxHealth, local.Alive, DamageEdge.For(_damageMode));

                // The heartbeat's health line, the audio's own when there is one, 30 otherwise.
                float heartbeatLine = GameAudio.Instance != null
                    ? GameAudio.Instance.HeartbeatBelowHealth : 30f;
                float severity = LowHealthRules.Severity(local.Health, local.Alive,
                    GameAudio.HeartbeatLine(heartbeatLine, maxHealth));
                if (severity > 0f)
                {
                    // Advance the cycle at the current rate, frame rate free.
                    _beatPhase += Mathf.Max(0f, dt) * LowHealthRules.BeatsPerMinute(severity) / 60f;
                    _beatPhase -= Mathf.Floor(_beatPhase);
                    // Reduced motion stops the pulse, the grey wash still shows.
                    if (!UiMotion.Reduced)
                        edge = Mathf.Clamp01(edge * LowHealthRules.PulseMultiplier(severity, _beatPhase));
                    grey = LowHealthRules.GreyAlpha(severity);
                }
                else
                {
                    _beatPhase = 0f;
                }
                AimEdge(runner, local, severity);
            }

            // The regeneration cue dips the edge and tints it toward white while it runs.
            float cueTint = 0f;
            if (_regenCue > 0f)
            {
                _regenCue -= dt;
                if (_regenCue < 0f) _regenCue = 0f;
                float w = DamageEdgeSettings.CueBump(_regenCue, DamageEdge.RegenCueSeconds);
                edge *= 1f - Mathf.Clamp01(DamageEdge.RegenCueDip) * w;
                cueTint = Mathf.Clamp01(DamageEdge.RegenCueTint) * w;
            }
            ApplyEdge(edge, cueTint, grey);
        }

        // Points the edge's lobe at the last hit's source, relative to the aim, or clears it when there is none.
        private void AimEdge(GameRunner runner, CombatantState local, float severity)
        {
            if (_edgeLobe == null) return;
            if (_hurt == null && runner != null) _hurt = runner.GetComponent<HudHurtEffects>();
            bool sourced = false;
            float degrees = 0f;
            if (_hurt != null && local != null && _hurt.Flash.LastHit(out sourced, out float hitX, out float hitZ) && sourced)
            {
                float yaw = runner != null && runner.Input != null ? runner.Input.Yaw : local.Yaw;
                degrees = DamageWedgeRules.RelativeDegrees(hitX, hitZ,
                    local.Position.X, local.Position.Z, yaw);
            }
            else sourced = false;
            _edgeLobe.SetSource(sourced, degrees, DamageEdgeShape.FloorFor(severity));
        }

        private void ApplyEdge(float a, float tint, float grey)
        {
            // The grey skips its write below a 0.002 change.
            if (_grey != null && Mathf.Abs(grey - _greyAlpha) >= 0.002f)
            {
                _greyAlpha = grey;
                var gc = _grey.color;
                gc.a = grey;
                _grey.color = gc;
            }

            if (_edge == null) return;

            // Skip a colour write when the alpha and the cue tint have barely moved.
            if (Mathf.Abs(a - _edgeAlpha) < 0.002f && Mathf.Abs(tint - _edgeTint) < 0.01f) return;
            _edgeAlpha = a;
            _edgeTint = tint;
            var c = Color.Lerp(EdgeColour, Color.white, tint);
            c.a = a;
            _edge.color = c;
        }

        // Reads the local body against the last read and reports whether a health rise has just begun.
        // A new body sets the baseline rather than counting as a rise.
        private bool TrackRegen(CombatantState local, float maxHealth)
        {
            if (local == null) { _edgeBody = null; _regenRising = false; return false; }
            if (local != _edgeBody)
            {
                _edgeBody = local;
                _edgeLastHealth = local.Health;
                _edgeLastAlive = local.Alive;
                _regenRising = false;
                return false;
            }
            float health = local.Health;
            bool ticked = false;
            if (!local.Alive || !_edgeLastAlive) _regenRising = false;
            // Any fall ends the rise.
            else if (health < _edgeLastHealth - 0.001f) _regenRising = false;
            else if (health > _edgeLastHealth + 0.001f)
            {
                // Only the first step of a rise counts.
                ticked = !_regenRising;
                _regenRising = true;
            }
            // Full health ends the rise.
            if (health >= maxHealth) _regenRising = false;
            _edgeLastHealth = health;
            _edgeLastAlive = local.Alive;
            return ticked;
        }

        /// <summary>
        /// The screen-border mask texture. Per pixel the alpha is the larger of two quadratic falloffs,
        /// one from the left and right sides, one (twice as steep) from the top and bottom; the shade
        /// follows the alpha. White, tinted by the image at runtime.
        /// </summary>
        internal static Texture2D BuildEdgeTexture()
        {
            int size = EdgeTextureSize;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.name = "Damage Edge Mask";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float mask = EdgeMaskAlpha(x, y, size);
                    byte shade = (byte)Mathf.RoundToInt(255f * EdgeMaskShade(mask));
                    pixels[y * size + x] = new Color32(shade, shade, shade, (byte)Mathf.RoundToInt(255f * mask));
                }
            t.SetPixels32(pixels);
            t.Apply(false, false);
            return t;
        }

        /// <summary>The mask, one pixel's alpha, see <see cref="BuildEdgeTexture"/>.</summary>
        internal static float EdgeMaskAlpha(int x, int y, int size)
        {
            float band = EdgeBorder;
            float fromSide = Mathf.Min(x, size - 1 - x) + 0.5f;
            float fromBottom = Mathf.Min(y, size - 1 - y) + 0.5f;
            float horizontal = Mathf.Clamp01(1f - fromSide / band);
            float vertical = Mathf.Clamp01(1f - 2f * fromBottom / band);
            return Mathf.Max(horizontal * horizontal, vertical * vertical);
        }

        /// <summary>The ring's smooth shading by where a border pixel sits.</summary>
        internal static float EdgeMaskShade(float maskAlpha)
        {
            float f = Mathf.Clamp01((maskAlpha - 0.5f) / 0.5f);
            return Mathf.Lerp(EdgeShadeLow, 1f, f * f * (3f - 2f * f));
        }

        #endregion

        #region Low ammo prompt

        // Compares the state and rewords only when it changes, the measured width with it.
        private void WatchLowAmmo()
        {
            if (_ammoRow == null) return;
            var runner = GameRunner.Instance;
            var local = runner != null ? runner.LocalPlayer : null;
            var level = LowAmmoLevel.None;
            bool reserve = false;
            int gun = -1;
            // No level in the photo bench or where hardcore hides the ammo read.
            if (local != null && runner.Config != null && !BenchRunner.PhotoMode && HudHardcore.Shows(HudPiece.Ammo, HudHardcore.Active))
            {
                int slot = local.CurrentSlot;
                var def = local.Def(runner.Config, slot);
                var ws = local.CurrentWeapon;
                gun = local.Loadout[slot];
                reserve = ws.Reserve > 0;
                // The level's rule, one place, HudPreviews drives the same thing.
                level = LowAmmoRules.LevelFor(ws.Rounds, def.MagSize, ws.Reserve, def.Mode == FireMode.Melee,
                    local.Phase == WeaponPhase.Reloading, local.Alive);
            }
            // A different body or gun resets the state rather than cueing.
            if (!ReferenceEquals(local, _ammoBody) || gun != _ammoGun)
            {
                _ammoBody = local;
                _ammoGun = gun;
                _ammoLevel = level;
            }
            else
            {
                if (LowAmmoRules.ShouldCue(_ammoLevel, level))
                    LowAmmoCue?.Invoke(level);
                _ammoLevel = level;
            }
            var shown = LowAmmoRules.ShownLevel(level, HudEnemyName.CurrentTargetId >= 0);
            ShowPrompt(shown, reserve, LowAmmoRules.PromptAlphaShared(shown));
        }

        /// <summary>Shows the prompt for a level at an alpha, or hides it for none.</summary>
        private void ShowPrompt(LowAmmoLevel level, bool reserve, float alpha)
        {
            if (level == LowAmmoLevel.None)
            {
                if (_ammoRow.gameObject.activeSelf) _ammoRow.gameObject.SetActive(false);
                _ammoShown = LowAmmoLevel.None;
                return;
            }

            // The words, their colour, the keycap and the layout all change together on a reword.
            if (_ammoReword || level != _ammoShown || reserve != _ammoShownReserve)
            {
                _ammoText.SetText(LowAmmoRules.TextFor(level, reserve));
                _ammoText.color = LowAmmoRules.WordColour(level, reserve);
                _ammoShown = level;
                _ammoShownReserve = reserve;
                _ammoReword = false;
                // The keycap shows only where the level calls for it.
                bool key = LowAmmoRules.ShowsKeycap(level, reserve);
                if (_ammoKey != null && _ammoKey.gameObject.activeSelf != key) _ammoKey.gameObject.SetActive(key);
                _ammoKeyShown = key && _ammoKey != null;
                // The words' measured width, capped at the prompt's width.
                _ammoInk = Mathf.Min(_ammoText.GetPreferredValues(_ammoText.text).x, LowAmmoWidth);
                LayOutPrompt();
            }

            if (!Mathf.Approximately(_ammoGroup.alpha, alpha)) _ammoGroup.alpha = alpha;
            if (!_ammoRow.gameObject.activeSelf) _ammoRow.gameObject.SetActive(true);
        }

        private LowAmmoLevel _ammoLevel = LowAmmoLevel.None; // The last evaluated level, compared in WatchLowAmmo.
        private LowAmmoLevel _ammoShown = LowAmmoLevel.None; // The level the words currently read.
        private bool _ammoShownReserve;

        /// <summary>
        /// Places the words and the key, and sizes the plate to span them.
        /// </summary>
        private void LayOutPrompt()
        {
            if (_ammoText == null) return;
            float ink = _ammoInk < 0f ? 0f : _ammoInk;
            float key = _ammoKeyShown ? _ammoKey.Width : 0f;
            var o = LowAmmoRules.PromptOffsets(ink, key, 8f, _ammoKeyShown);
            _ammoText.rectTransform.anchoredPosition = new Vector2(o.x, 0f);
            if (_ammoKey != null) _ammoKey.Rect.anchoredPosition = new Vector2(o.y, 0f);
            if (_ammoPlate != null)
            {
                var span = LowAmmoRules.PlateSpan(ink, key, 8f, _ammoKeyShown);
                var pr = _ammoPlate.rectTransform;
                pr.sizeDelta = new Vector2(span.y - span.x, LowAmmoHeight);
                pr.anchoredPosition = new Vector2((span.x + span.y) * 0.5f, 0f);
                _ammoPlate.Resnap();
                if (_ammoEnd != null) _ammoEnd.Resnap();
            }
        }

        /// <summary>
        /// The keycap changed size, so the prompt is laid out again.
        /// </summary>
        private void OnPromptKeyResized(BlockKeycap key)
        {
            if (this == null) return;
            LayOutPrompt();
        }

        #endregion

        #region Preview

        /// <summary>
        /// The panel's own reactions reproduced from synthetic values, the edge from the health read,
        /// the low-ammo word from the level.
        /// </summary>
        public void Preview(in HudPose pose, float tSeconds)
        {
            if (!_built)
            {
                if (HudRoot.Instance == null) return;
                Build(HudRoot.Instance);
                _built = true;
            }
            _previewed = true;

            // The hit-confirm state clears, a preview never inherits a left-over marker or tag.
            _markerAlive = false;
            _markerTime = 999f;
            if (_markerGroup != null) _markerGroup.alpha = 0f;
            _tagActive = false;
            if (_tagText != null && _tagText.gameObject.activeSelf) _tagText.gameObject.SetActive(false);

            float mx = pose.MaxHealth > 0f ? pose.MaxHealth : 100f;
            // The same line the live path uses.
            float line = GameAudio.HeartbeatLine(GameAudio.Instance != null
                ? GameAudio.Instance.HeartbeatBelowHealth : 30f, mx);
            // The same switch, the preview shows what the setting selects.
            PreviewEdge(in pose, DamageEdge.For(_damageMode), line, UiMotion.Reduced, out float e, out float g);
            if (_edgeLobe != null)
            {
                PreviewEdgeSource(in pose, line, out bool has, out float deg, out float floor);
                _edgeLobe.SetSource(has, deg, floor);
            }
            ApplyEdge(e, 0f, g);
            ApplyFlash(0f);

            var level = PreviewLevel(in pose);
            float alpha = level == LowAmmoLevel.Low ? 0.85f : HudBlink.Alpha(HudBlink.KindFor(level), tSeconds);
            ShowPrompt(level, pose.Reserve > 0, alpha);
        }

        /// <summary>
        /// The edge and grey for a pose under the given settings, pulsed by the pose's heartbeat phase
        /// unless motion is reduced.
        /// </summary>
        public static void PreviewEdge(in HudPose pose, DamageEdgeSettings settings, float heartbeatLine, bool reduced,
            out float edge, out float grey)
        {
            float mx = pose.MaxHealth > 0f ? pose.MaxHealth : 100f;
            bool alive = pose.Health > 0f && !pose.DeathCard.Shown;
            edge = DamageEdgeSettings.Alpha(pose.Health, mx, alive, settings);
            float severity = LowHealthRules.Severity(pose.Health, alive, heartbeatLine);
            if (severity > 0f && !reduced)
                edge = Mathf.Clamp01(edge * LowHealthRules.PulseMultiplier(severity, pose.HeartbeatPhase));
            grey = LowHealthRules.GreyAlpha(severity);
        }

        /// <summary>
        /// The source a pose's edge shows: -90 degrees for a damaged living pose, none otherwise.
        /// </summary>
        public static void PreviewEdgeSource(in HudPose pose, float heartbeatLine, out bool sourced, out float degrees, out float floor)
        {
            float mx = pose.MaxHealth > 0f ? pose.MaxHealth : 100f;
            bool alive = pose.Health > 0f && !pose.DeathCard.Shown;
            sourced = alive && pose.Health < mx;
            degrees = sourced ? -90f : 0f;
            floor = sourced ? DamageEdgeShape.FloorFor(LowHealthRules.Severity(pose.Health, alive, heartbeatLine)) : 0f;
        }

        /// <summary>
        /// The synthetic ammo state's level: hardcore holds none, otherwise the same rule as the live path.
        /// </summary>
        public static LowAmmoLevel PreviewLevel(in HudPose pose)
        {
            if (pose.Hardcore) return LowAmmoLevel.None;
            return LowAmmoRules.LevelFor(pose.Mag, pose.MagSize, pose.Reserve, pose.Weapon == WeaponId.Shotgun,
                pose.ReloadFrac >= 0f, pose.Health > 0f);
        }

        #endregion

        private void UpdateFlashWhiteout()
        {
            if (_flashWhite == null) return;
            var runner = GameRunner.Instance;
            var local = runner != null ? runner.LocalPlayer : null;
            float level = 0f;
            if (local != null && runner.Sim != null && !BenchRunner.PhotoMode)
                level = local.FlashLevel(runner.Sim.Tick);
            ApplyFlash(level);
        }

        private bool _crosshairHidden;
        private HudPanels _panels; // Cached after the first Instance read.

        /// <summary>
        /// The cached whiteout write, alpha, visibility and the crosshair suppression derived from one level.
        /// </summary>
        private void ApplyFlash(float level)
        {
            if (_flashWhite == null) return;
            float u = FlashAlphaFor(level);
            if (Mathf.Abs(u - _flashWhiteAlpha) > 0.002f)
            {
                _flashWhiteAlpha = u;
                var c = FlashTint(_flashMode);
                c.a = u;
                _flashWhite.color = c;
                bool show = u > 0.002f;
                if (_flashWhite.gameObject.activeSelf != show) _flashWhite.gameObject.SetActive(show);
            }

            // The crosshair is suppressed above the threshold and released the moment the flash drops under it.
            bool hide = FlashHidesCrosshair(level);
            if (!hide && !_crosshairHidden) return;
            _crosshairHidden = hide;
            if (_panels == null) _panels = HudPanels.Instance;
            if (_panels != null) _panels.SetCrosshairSuppressed(hide);
        }
    }
}
