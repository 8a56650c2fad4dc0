/*
 * Draws the local player's crosshair, the two scope lenses and the respawn and match-over cards on
 * the HudRoot canvas. A handler added before scene load puts one instance on each new GameRunner.
 * Build runs on the first Update in which the runner, sim, local player and HudRoot all exist.
 * Each Update then reads the local combatant to set scope alphas, crosshair visibility, gap and
 * overlay text, and sets _crosshairOwed. LateUpdate moves the crosshair and both scopes to the aim
 * offset and, if owed, applies the aim fade again. Most fields cache the last value written, with
 * -1 as "never written", so UI properties change only when their values do.
 */
using System;
using Solrivio.Game.Net;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    // The player's HUD during a match: crosshair, scope lenses and the centre
    // overlays — respawn countdown and match over. It reads the sim only;
    // it never writes back.
    public sealed class HudPanels : MonoBehaviour
    {
        public const float ScoreGroupTop = 24f;
        public const float ScoreGroupWidth = 400f;
        public const float ScoreGroupHeight = 69f;
        private const float Margin = 40f;
        private const float BarWidth = 318f;
        private const float FadeSeconds = 0.15f;
        private const float CrosshairBaseGap = 6f;
        private const float TickLength = 10f;
        private const float TickThickness = 2f;
        /// <summary>
        /// Aim-down-sights blend above which a scope starts to show. ScopeAlpha maps the span from
        /// 0.85 to 1 onto an alpha from 0 to 1.
        /// </summary>
        public const float ScopeStart = 0.85f;
        private const int ScopeTexture = 512;
        private const float ScopeSquare = 1080f;
        public const float ScopeSurroundAlpha = 0.9f;
        /// <summary>
        /// 0.9 × 255 is 229.5, so this byte matches ScopeSurroundAlpha. The lens texture's dark
        /// surround then meets the bar images without a visible seam.
        /// </summary>
        public const byte ScopeSurroundByte = 230;
        /// <summary>
        /// The four surround bars are 2000 canvas units deep, and the top and bottom bars are 6000
        /// wide. Together they cover the screen around the 1080 square.
        /// </summary>
        public const float ScopeBarDepth = 2000f;
        public const float ScopeBarSpan = 6000f;
        /// <summary>
        /// These radii are fractions of the texture size. On 512 pixels the eyepiece radius is
        /// 235.52 px and the housing radius is 256 px, which reaches the texture edge.
        /// </summary>
        public const float MidScopeEyepieceRadius = 0.46f;
        public const float MidScopeHousingRadius = 0.5f;
        public const float MidScopeEdgeSoftness = 0.012f;
        public const float MidScopeSurroundAlpha = 0.92f;
        public const byte MidScopeSurroundByte = 235;
        /// <summary>
        /// Chevron sizes are fractions of ScopeSquare. The arm is 0.022 × 1080 = 23.76 units and
        /// the stroke is 3.78 units wide.
        /// </summary>
        public const float ChevronArm = 0.022f;
        public const float ChevronArmDegrees = 40f;
        public const float ChevronStroke = 0.0035f;
        /// <summary>
        /// The post spans from 0.025 to 0.2 of ScopeSquare below centre, which is 27 to 216 units.
        /// </summary>
        public const float MidScopePostTop = 0.025f;
        public const float MidScopePostBottom = 0.2f;
        public const float MidScopeStadiaInner = 0.08f;
        public const float MidScopeStadiaOuter = 0.4f;
        public const float MidScopeLineUnits = 2f;
        private const int MidScopeTextureSize = 512;
        private const int ChevronTextureSize = 256;
        public const float ChevronImageUnits = 64f;
        /// <summary>
        /// Any alpha at or below this counts as off. Fade, SetScope and SetMidScope then deactivate
        /// the GameObject instead of drawing it at near-zero alpha.
        /// </summary>
        private const float StrokeOffAlpha = 0.001f;

        public static readonly Color MidScopeHousingColour = new Color(0.06f, 0.06f, 0.07f, 1f);
        /// <summary>
        /// These two arrays are read in parallel by index. The tick loop runs over
        /// MidScopeTickDepths, so MidScopeTickWidths needs at least as many entries.
        /// </summary>
        public static readonly float[] MidScopeTickDepths = { 0.06f, 0.1f, 0.14f };
        public static readonly float[] MidScopeTickWidths = { 0.02f, 0.015f, 0.01f };

        private CanvasGroup _crosshairGroup;
        private readonly Image[] _ticks = new Image[4];
        private readonly Outline[] _tickOutlines = new Outline[4];
        private Image _dot;
        private Outline _dotOutline;
        /// <summary>
        /// Set by UpdateCrosshair when the crosshair is shown and cleared at the start of every
        /// Update. LateUpdate re-runs ApplyAimFade only on frames where Update got that far.
        /// </summary>
        private bool _prefSubscribed;
        private bool _crosshairOwed;
        /// <summary>
        /// Copies of this frame's style, sight and scoped-gun flag. ApplyAimFade can then run again
        /// from LateUpdate without re-reading the weapon.
        /// </summary>
        private CrosshairStyle _crossStyle;
        private SightKind _crossSight;
        private bool _crossScopedGun;
        private bool _lastDotOn;
        private RectTransform _crosshairRect;
        private Vector2 _lastAimOffset;
        private float _strokeThickness = 2f;
        private float _strokeLength = 10f;
        private float _outlineDistance = 1f;
        /// <summary>
        /// The -1 sentinels make SyncStrokeGeometry recompute pixels-per-unit and stroke size the
        /// first time it runs.
        /// </summary>
        private float _geometryPpu = -1f;
        private float _geometrySize = -1f;
        private Vector2 _geometryScreen = new Vector2(-1f, -1f);
        private float _crosshairSize = 1f;
        /// <summary>
        /// Eases the crosshair gap per gun. Forget is called whenever the crosshair hides or is
        /// rebuilt, so easing restarts from scratch.
        /// </summary>
        private readonly CrosshairGapEase _gapEase = new CrosshairGapEase();
        /// <summary>
        /// Last colour index, alphas and gap written to the strokes. A value of -1 forces the next
        /// write.
        /// </summary>
        private int _lastCrosshairColour = -1;
        private float _lastDotAlpha = -1f;
        private float _lastStrokeAlpha = -1f;
        private float _crossBaseGap = 12f;
        private bool _lastStrokesOn = true;
        private float _lastGapPixels = -1f;
        private bool _showCrosshair = true;
        private readonly SightInHand _sightInHand = new SightInHand();
        /// <summary>
        /// The CanvasScaler's matchWidthOrHeight value, or 1 when there is no scaler. It is passed
        /// to HonestReticle for aim offset and pixels-per-unit.
        /// </summary>
        private float _canvasMatch = 1f;

        private CanvasGroup _scopeGroup;
        private RectTransform _scopeRect;
        private Texture2D _scopeTexture;
        private Sprite _scopeSprite;

        private CanvasGroup _midScopeGroup;
        private RectTransform _midScopeRect;
        private RawImage _midScopeChevron;
        private Texture2D _midScopeTexture;
        private Sprite _midScopeSprite;
        private Texture2D _chevronTexture;
        /// <summary>
        /// Fade factor for the mid-zoom scope, from 0 to 1. It is stepped by MidScopeHandStep and
        /// multiplied into the mid scope's alpha.
        /// </summary>
        private float _midScopeHand;
        /// <summary>
        /// SightPrefs epoch last applied to the chevron tint. The value -1 forces TintChevron to
        /// write the colour.
        /// </summary>
        private int _midScopeColourEpoch = -1;

        private bool _teamMode;
        private int _localTeam;
        private DeathClassMenu _deathRow;
        private CanvasGroup _respawnGroup;
        private TextMeshProUGUI _respawnText;
        /// <summary>
        /// The number currently shown on the respawn card. The value -1 makes the next visible
        /// frame rewrite the text.
        /// </summary>
        private int _lastRespawnSecond = -1;
        private CanvasGroup _matchOverGroup;
        private TextMeshProUGUI _matchWinner;
        private bool _built;
        /// <summary>
        /// The winner text is written once, on the first match-over frame. Nothing in this class
        /// clears the flag.
        /// </summary>
        private bool _winnerWritten;

        /// <summary>
        /// When true, PlayerHasTheMouse reports the mouse as held whatever the cursor state.
        /// </summary>
        private static bool _mouseHeldForTests;

        /// <summary>
        /// Set in Awake. OnDestroy clears it only while it still points at this instance.
        /// </summary>
        public static HudPanels Instance { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Adds this component to each new runner's GameObject unless one is already there, so
            // a runner never gets two.
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<HudPanels>() == null) r.gameObject.AddComponent<HudPanels>();
            };
        }

        // Where the crosshair should sit this frame, in canvas pixels from the middle of
        // the screen (up on y). Settled in LateUpdate, after the camera has turned.
        public Vector2 AimOffset { get; private set; }

        private bool _crosshairSuppressed;

        // Hides the crosshair independently of scopes and the death card.
        public void SetCrosshairSuppressed(bool suppressed)
        {
            _crosshairSuppressed = suppressed;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            // Cleared first so an early return below leaves LateUpdate with nothing owed.
            // Otherwise it would reapply a fade from an older frame.
            _crosshairOwed = false;

            var runner = GameRunner.Instance;
            if (runner == null || runner.Sim == null || runner.LocalPlayer == null) return;
            if (HudRoot.Instance == null) return;
            // Build on the first Update rather than Start: the runner builds its sim
            // and local player in its own Start, which Unity may run before or after
            // this component's. By the first Update both exist.
            if (!_built) Build(runner);

            float dt = FrameClock.Delta;
            var me = runner.LocalPlayer;
            var sim = runner.Sim;
            var cfg = runner.Config;

            bool dead = !me.Alive;
            // The match counts as over when the sim's enabled match has ended, or when the network
            // session reports any non-empty reason.
            bool matchOver = (sim.MatchEnabled && sim.Match.Ended)
                || NetSession.MatchOverReason.Length > 0;

            UpdateCrosshair(runner, me, cfg, dt);
            UpdateOverlay(runner, me, sim, matchOver, dead, dt);
        }

        // Last, when the camera is where this frame's look put it. The crosshair must
        // sit where the shot goes.
        private void LateUpdate()
        {
            if (!_built) return;
            var runner = GameRunner.Instance;
            if (runner == null || runner.LocalPlayer == null) return;

            // The offset is recomputed every LateUpdate. PlaceOnTheAim skips the rect writes when
            // it has not changed.
            PlaceOnTheAim(HonestReticle.CanvasOffset(runner, _canvasMatch));
            // Last, on top of the position just set: alpha, colour and which glyphs
            // are drawn are presentation, and read straight off the sim player.
            if (_crosshairOwed) ApplyAimFade(runner.LocalPlayer);
        }

        private void PlaceOnTheAim(Vector2 offset)
        {
            // The public property is updated even when unchanged. Only the rect writes below
            // depend on a change.
            AimOffset = offset;
            // Only when the offset moved: an unconditional anchoredPosition assignment
            // dirties the rect and rebuilds the canvas mesh every frame.
            if (offset == _lastAimOffset) return;
            _lastAimOffset = offset;
            if (_crosshairRect != null) _crosshairRect.anchoredPosition = offset;
            // The scope sits over its aim point too — the lens glass moves with it,
            // and so do the mid-scope chevron and its surround.
            if (_scopeRect != null) _scopeRect.anchoredPosition = offset;
            if (_midScopeRect != null) _midScopeRect.anchoredPosition = offset;
        }

        private void OnDestroy()
        {
            // Undoes the subscription made in Build, so the static event no longer holds this
            // destroyed component.
            if (_prefSubscribed)
            {
                PlayerUiPrefs.Changed -= OnPrefsChanged;
                _prefSubscribed = false;
            }
            // Only the registered instance clears Instance and the hardcore HUD state. Destroying
            // an older instance therefore leaves a newer one's registration in place.
            if (Instance == this)
            {
                Instance = null;
                if (_built) HudHardcore.Clear();
            }
            // The textures and sprites were created at runtime by the Build methods. Unity does
            // not free them with the component, so they are destroyed here.
            if (_scopeSprite != null) Destroy(_scopeSprite);
            if (_scopeTexture != null) Destroy(_scopeTexture);
            if (_midScopeSprite != null) Destroy(_midScopeSprite);
            if (_midScopeTexture != null) Destroy(_midScopeTexture);
            if (_chevronTexture != null) Destroy(_chevronTexture);
        }

        #region construction

        private void Build(GameRunner runner)
        {
            // Set first, so Update calls Build only once per instance.
            _built = true;
            var hud = HudRoot.Instance;
            var cfg = runner.Config;
            // Team mode and the local team are fixed when the HUD is built. Any team value other
            // than 1 maps to team 0.
            _teamMode = runner.Sim != null && ModeRules.For(runner.Sim.Match.Mode).HasTeams;
            _localTeam = runner.LocalPlayer != null && runner.LocalPlayer.Team == 1
                ? 1 : 0;
            // This may be null. Every later use of _deathRow checks for null first.
            _deathRow = GetComponent<DeathClassMenu>();

            // Hardcore rules decide once per match whether the crosshair shows.
            bool hardcore = HudHardcore.Apply(cfg);
            _showCrosshair = HudHardcore.Shows(HudPiece.Crosshair, hardcore);

            var scaler = hud.Canvas != null ? hud.Canvas.GetComponent<CanvasScaler>() : null;
            _canvasMatch = scaler != null ? scaler.matchWidthOrHeight : 1f;

            _crosshairSize = PlayerUiPrefs.CrosshairSizeFactor;
            PlayerUiPrefs.Changed += OnPrefsChanged;
            _prefSubscribed = true;

            // Both scopes call SetAsFirstSibling on the Bottom layer. The mid scope, built second,
            // ends up first and draws beneath the full scope. The crosshair and the overlays go on
            // the Center and Overlay layers.
            BuildScope(hud, cfg);
            BuildMidScope(hud, cfg);
            BuildCrosshair(hud);
            BuildOverlay(hud);
        }

        private void OnPrefsChanged(string key)
        {
            // The Unity null check is true once the component is destroyed. If the static event
            // still calls back after that, the handler removes itself.
            if (this == null)
            {
                PlayerUiPrefs.Changed -= OnPrefsChanged;
                return;
            }
            // A null key refreshes the size along with the crosshair size key itself.
            // SyncStrokeGeometry applies the new factor the next time the crosshair shows.
            if (key == null || key == "solrivio.ui.crosshairSize")
                _crosshairSize = PlayerUiPrefs.CrosshairSizeFactor;
        }

        // Live setter for the same knob.
        public float CrosshairSize
        {
            get { return _crosshairSize; }
            // The setter normalises the value through CrosshairLook.SizeFactor. The stroke
            // geometry picks it up on the next visible frame.
            set { _crosshairSize = CrosshairLook.SizeFactor(value); }
        }

        #endregion

        #region scope

        // The lens over a scoped weapon: a circular optic in a dark surround, built only
        // when some weapon in the config uses it.
        private void BuildScope(HudRoot hud, GameConfig cfg)
        {
            // Null weapon entries are skipped. If no weapon has ScopeOverlay, nothing is built,
            // _scopeGroup stays null and SetScope does nothing.
            var anyScope = false;
            for (var i = 0; i < cfg.Weapons.Length; i++)
                if (cfg.Weapons[i] != null && cfg.Weapons[i].ScopeOverlay) anyScope = true;
            if (!anyScope) return;

            // Bottom layer, first sibling, hidden until the scope comes up.
            var group = hud.CreateGroup(hud.Layer(HudLayer.Bottom), "Scope");
            HudRoot.Stretch(group);
            group.SetAsFirstSibling();

            _scopeRect = group;
            _scopeGroup = group.gameObject.AddComponent<CanvasGroup>();
            // The lens starts transparent and inactive. SetScope activates it once its alpha rises
            // above StrokeOffAlpha.
            _scopeGroup.alpha = 0f;
            group.gameObject.SetActive(false);

            var surround = new Color(0f, 0f, 0f, ScopeSurroundAlpha);
            AddScopeSurround(hud, group, "Blackout", surround);

            // The mask: a square the width of the reference height, centred, with a round
            // hole. Transparent alpha is the see-through hole; opaque alpha is the black
            // that frames it.
            var image = hud.CreateImage(group, "Scope Mask", Color.white);
            _scopeTexture = BuildScopeTexture();
            _scopeSprite = Sprite.Create(_scopeTexture, new Rect(0f, 0f, ScopeTexture, ScopeTexture),
                new Vector2(0.5f, 0.5f), 100f);
            _scopeSprite.name = "Scope Mask";
            image.sprite = _scopeSprite;
            // The mask image is sized explicitly to the 1080 square, centred on the group.
            HudRoot.Anchor(image.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(ScopeSquare, ScopeSquare));
        }

        // The lens mask: a clear disc with a soft rim and a thin cross through it, and
        // the surround dark beyond the rim. Pure.
        private static Texture2D BuildScopeTexture()
        {
            // The centre is 255.5, so the pixel centres lie symmetric about it. The hole radius is
            // 204.8 px and the soft rim is 6.144 px wide.
            var centre = (ScopeTexture - 1) * 0.5f;
            var hole = 0.4f * ScopeTexture;
            var soft = 0.012f * ScopeTexture;
            var cross = 1f;
            var surround = new Color32(0, 0, 0, ScopeSurroundByte);
            var crosshatch = new Color32(0, 0, 0, 255);
            var clear = new Color32(0, 0, 0, 0);
            var pixels = new Color32[ScopeTexture * ScopeTexture];
            for (var y = 0; y < ScopeTexture; y++)
            {
                var dy = y - centre;
                for (var x = 0; x < ScopeTexture; x++)
                {
                    var dx = x - centre;
                    var r = Mathf.Sqrt(dx * dx + dy * dy);
                    Color32 pixel;
                    // Each pixel is sorted by its radius. Pixels past 204.8 get the surround.
                    // Pixels between 198.656 and 204.8 ramp from alpha 0 to 230; at r = 201.728
                    // the alpha is round(0.5 × 230) = 115. Inside that, pixels within 1 px of
                    // either axis are opaque black, and the rest are clear.
                    if (r >= hole)
                    {
                        pixel = surround;
                    }
                    else if (r >= hole - soft)
                    {
                        var a = Mathf.RoundToInt(Mathf.Clamp01((r - (hole - soft)) / soft) * ScopeSurroundByte);
                        pixel = new Color32(0, 0, 0, (byte)a);
                    }
                    else if (Mathf.Abs(dx) <= cross || Mathf.Abs(dy) <= cross)
                    {
                        pixel = crosshatch;
                    }
                    else
                    {
                        pixel = clear;
                    }

                    pixels[y * ScopeTexture + x] = pixel;
                }
            }

            // Five round marks down the lower arm, one step apart.
            var step = 0.055f * ScopeTexture;
            var lineHalf = 0.007f * ScopeTexture;
            for (var k = 1; k <= 5; k++)
            {
                var offset = centre - k * step;
                for (var row = Mathf.CeilToInt(offset - lineHalf);
                     row <= Mathf.FloorToInt(offset + lineHalf); row++)
                {
                    // The bounds checks keep a disc near the edge from writing outside the pixel
                    // array.
                    if (row < 0 || row >= ScopeTexture) continue;
                    for (var col = Mathf.CeilToInt(centre - lineHalf);
                         col <= Mathf.FloorToInt(centre + lineHalf); col++)
                    {
                        if (col < 0 || col >= ScopeTexture) continue;
                        var cx = col - centre;
                        var cy = row - offset;
                        // Cells outside the disc radius are skipped, so each mark is round rather
                        // than square.
                        if (cx * cx + cy * cy > lineHalf * lineHalf) continue;
                        pixels[row * ScopeTexture + col] = crosshatch;
                    }
                }
            }

            // The texture has no mipmaps, clamps at its edges and uses bilinear filtering.
            // Apply(false, false) uploads the pixels without generating mipmaps.
            var texture = new Texture2D(ScopeTexture, ScopeTexture, TextureFormat.RGBA32, false)
            {
                name = "Scope Mask",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            return texture;
        }

        // Four bars around the mask square, reaching well past the screen edges.
        private static void AddScopeSurround(HudRoot hud, RectTransform group, string prefix, Color colour)
        {
            // Each side bar is anchored at the screen centre, with its pivot on the edge facing
            // the square. It sits 540 units out, so it starts exactly at the square's edge and
            // reaches 2000 units further.
            var half = ScopeSquare * 0.5f;
            var centre = new Vector2(0.5f, 0.5f);
            HudRoot.Anchor(hud.CreateImage(group, prefix + " Left", colour).rectTransform, centre,
                new Vector2(1f, 0.5f), new Vector2(-half, 0f), new Vector2(ScopeBarDepth, ScopeSquare));
            HudRoot.Anchor(hud.CreateImage(group, prefix + " Right", colour).rectTransform, centre,
                new Vector2(0f, 0.5f), new Vector2(half, 0f), new Vector2(ScopeBarDepth, ScopeSquare));
            HudRoot.Anchor(hud.CreateImage(group, prefix + " Top", colour).rectTransform, centre,
                new Vector2(0.5f, 0f), new Vector2(0f, half), new Vector2(ScopeBarSpan, ScopeBarDepth));
            HudRoot.Anchor(hud.CreateImage(group, prefix + " Bottom", colour).rectTransform, centre,
                new Vector2(0.5f, 1f), new Vector2(0f, -half), new Vector2(ScopeBarSpan, ScopeBarDepth));
        }

        // The mid-zoom optic: eyepiece housing, a post with ticks below centre, stadia
        // lines either side and a tinted chevron at the aim point.
        private void BuildMidScope(HudRoot hud, GameConfig cfg)
        {
            // The mid scope is built only when some non-null weapon allows the Scope2_5 sight.
            // Otherwise _midScopeGroup stays null and SetMidScope does nothing.
            var anyMidScope = false;
            for (var i = 0; i < cfg.Weapons.Length; i++)
                if (cfg.Weapons[i] != null && SightDefs.Allowed(cfg.Weapons[i].Id, SightKind.Scope2_5))
                    anyMidScope = true;
            if (!anyMidScope) return;

            var group = hud.CreateGroup(hud.Layer(HudLayer.Bottom), "Mid Scope");
            HudRoot.Stretch(group);
            group.SetAsFirstSibling();

            _midScopeRect = group;
            _midScopeGroup = group.gameObject.AddComponent<CanvasGroup>();
            _midScopeGroup.alpha = 0f;
            group.gameObject.SetActive(false);

            AddScopeSurround(hud, group, "Mid Scope Surround", new Color(0f, 0f, 0f, MidScopeSurroundAlpha));

            var image = hud.CreateImage(group, "Mid Scope Mask", Color.white);
            _midScopeTexture = BuildMidScopeTexture();
            _midScopeSprite = Sprite.Create(_midScopeTexture,
                new Rect(0f, 0f, MidScopeTextureSize, MidScopeTextureSize), new Vector2(0.5f, 0.5f), 100f);
            _midScopeSprite.name = "Mid Scope Mask";
            image.sprite = _midScopeSprite;
            HudRoot.Anchor(image.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(ScopeSquare, ScopeSquare));

            var ink = Color.black;
            var line = MidScopeLineUnits;
            // The post is 2 units wide and 27 to 216 units below centre. Its centre sits at −121.5
            // and its height is 189.
            var postTop = MidScopePostTop * ScopeSquare;
            var postBottom = MidScopePostBottom * ScopeSquare;
            HudRoot.Anchor(hud.CreateImage(group, "Mid Scope Post", ink).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -(postTop + postBottom) * 0.5f), new Vector2(line, postBottom - postTop));

            // With the shown arrays, the ticks sit 64.8, 108 and 151.2 units below centre. Their
            // widths are 21.6, 16.2 and 10.8.
            for (var i = 0; i < MidScopeTickDepths.Length; i++)
            {
                HudRoot.Anchor(hud.CreateImage(group, "Mid Scope Tick " + i, ink).rectTransform,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(0f, -MidScopeTickDepths[i] * ScopeSquare),
                    new Vector2(MidScopeTickWidths[i] * ScopeSquare, line));
            }

            // The stadia run from 86.4 to 432 units out on each side. Each line is 345.6 long and
            // centred 259.2 from the middle.
            var stadiaInner = MidScopeStadiaInner * ScopeSquare;
            var stadiaOuter = MidScopeStadiaOuter * ScopeSquare;
            var stadiaMid = (stadiaInner + stadiaOuter) * 0.5f;
            HudRoot.Anchor(hud.CreateImage(group, "Mid Scope Stadia Left", ink).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-stadiaMid, 0f), new Vector2(stadiaOuter - stadiaInner, line));
            HudRoot.Anchor(hud.CreateImage(group, "Mid Scope Stadia Right", ink).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(stadiaMid, 0f), new Vector2(stadiaOuter - stadiaInner, line));

            // The chevron is a RawImage that shows its texture directly. It copies the group's
            // layer and has raycastTarget off, so it never takes pointer events.
            var chevron = new GameObject("Mid Scope Chevron", typeof(RectTransform));
            chevron.layer = group.gameObject.layer;
            chevron.transform.SetParent(group, false);
            _midScopeChevron = chevron.AddComponent<RawImage>();
            _midScopeChevron.raycastTarget = false;
            _chevronTexture = BuildChevronTexture();
            _midScopeChevron.texture = _chevronTexture;
            HudRoot.Anchor(_midScopeChevron.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(ChevronImageUnits, ChevronImageUnits));

            // Resetting the epoch makes TintChevron write the reticle colour now.
            _midScopeColourEpoch = -1;
            TintChevron();
        }

        private void TintChevron()
        {
            if (_midScopeChevron == null) return;
            var epoch = SightPrefs.Epoch;
            // The chevron colour is rewritten only when the SightPrefs epoch changes.
            if (epoch == _midScopeColourEpoch) return;
            _midScopeColourEpoch = epoch;
            _midScopeChevron.color = SightPrefs.ReticleColour;
        }

        // The mid-zoom mask: a clear eyepiece, a soft edge into an opaque housing ring,
        // and the surround beyond. Pure.
        private static Texture2D BuildMidScopeTexture()
        {
            // The eyepiece radius is 235.52 px, the housing 256 px and the soft band 6.144 px. The
            // ring uses the housing colour forced fully opaque.
            var centre = (MidScopeTextureSize - 1) * 0.5f;
            var eyepiece = MidScopeEyepieceRadius * MidScopeTextureSize;
            var housing = MidScopeHousingRadius * MidScopeTextureSize;
            var soft = MidScopeEdgeSoftness * MidScopeTextureSize;
            Color32 ring = MidScopeHousingColour;
            ring.a = 255;
            var surround = new Color32(0, 0, 0, MidScopeSurroundByte);
            var clear = new Color32(0, 0, 0, 0);
            var pixels = new Color32[MidScopeTextureSize * MidScopeTextureSize];
            for (var y = 0; y < MidScopeTextureSize; y++)
            {
                var dy = y - centre;
                for (var x = 0; x < MidScopeTextureSize; x++)
                {
                    var r = Mathf.Sqrt((x - centre) * (x - centre) + dy * dy);
                    Color32 pixel;
                    if (r >= housing)
                    {
                        pixel = surround;
                    }
                    else if (r >= eyepiece)
                    {
                        pixel = ring;
                    }
                    else if (r >= eyepiece - soft)
                    {
                        pixel = ring;
                        pixel.a = (byte)Mathf.RoundToInt(Mathf.Clamp01((r - (eyepiece - soft)) / soft) * 255f);
                    }
                    else
                    {
                        pixel = clear;
                    }

                    pixels[y * MidScopeTextureSize + x] = pixel;
                }
            }

            var texture = new Texture2D(MidScopeTextureSize, MidScopeTextureSize, TextureFormat.RGBA32, false)
            {
                name = "Mid Scope Mask",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            return texture;
        }

        // A white chevron pointing up, its two arms drawn as anti-aliased strokes from
        // the centre. Tinted at runtime.
        public static Texture2D BuildChevronTexture()
        {
            // The 64-unit image is drawn on 256 pixels, so each pixel covers 0.25 units. Both arms
            // run 23.76 units from the centre, down and outward at 40°. The left end is about
            // (−18.2, −15.3), which gives an upward-pointing apex.
            var unitsPerPixel = ChevronImageUnits / ChevronTextureSize;
            var arm = ChevronArm * ScopeSquare;
            var halfStroke = ChevronStroke * ScopeSquare * 0.5f;
            var angle = ChevronArmDegrees * Mathf.Deg2Rad;
            var leftEnd = new Vector2(-arm * Mathf.Cos(angle), -arm * Mathf.Sin(angle));
            var rightEnd = new Vector2(arm * Mathf.Cos(angle), -arm * Mathf.Sin(angle));
            var half = ChevronTextureSize * 0.5f;
            var pixels = new Color32[ChevronTextureSize * ChevronTextureSize];
            for (var y = 0; y < ChevronTextureSize; y++)
            {
                for (var x = 0; x < ChevronTextureSize; x++)
                {
                    // p is the pixel centre in image units, with the origin at the texture centre.
                    var p = new Vector2((x + 0.5f - half) * unitsPerPixel, (y + 0.5f - half) * unitsPerPixel);
                    var distance = Mathf.Min(SegmentDistance(p, Vector2.zero, leftEnd),
                        SegmentDistance(p, Vector2.zero, rightEnd));
                    // The distance to the nearer arm sets the coverage. Coverage is full within
                    // halfStroke − 0.5 = 1.39 units and falls to 0 at 2.39 units. At 1.89 units it
                    // is 0.5, which gives alpha of about half.
                    var coverage = Mathf.Clamp01(halfStroke + 0.5f - distance);
                    pixels[y * ChevronTextureSize + x] =
                        new Color32(255, 255, 255, (byte)Mathf.RoundToInt(coverage * 255f));
                }
            }

            var texture = new Texture2D(ChevronTextureSize, ChevronTextureSize, TextureFormat.RGBA32, false)
            {
                name = "Mid Scope Chevron",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Projects p onto segment ab, clamps the projection into the segment, and returns the
        /// distance to that nearest point. For a zero-length segment it returns the distance to a.
        /// </summary>
        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            var lengthSq = ab.sqrMagnitude;
            var t = lengthSq > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / lengthSq) : 0f;
            return (p - (a + ab * t)).magnitude;
        }

        private void SetScope(float alpha)
        {
            if (_scopeGroup == null) return;
            // Alpha and active state are written only when they differ, so steady frames touch no
            // UI property.
            if (!Mathf.Approximately(alpha, _scopeGroup.alpha)) _scopeGroup.alpha = alpha;
            var on = alpha > StrokeOffAlpha;
            if (_scopeGroup.gameObject.activeSelf != on) _scopeGroup.gameObject.SetActive(on);
        }

        private void SetMidScope(float alpha)
        {
            if (_midScopeGroup == null) return;
            if (!Mathf.Approximately(alpha, _midScopeGroup.alpha)) _midScopeGroup.alpha = alpha;
            var on = alpha > StrokeOffAlpha;
            if (_midScopeGroup.gameObject.activeSelf != on) _midScopeGroup.gameObject.SetActive(on);
            // The tint is checked only while the mid scope is visible, so colour changes made
            // while it is hidden apply the next time it shows.
            if (on) TintChevron();
        }

        public static float MidScopeHandStep(float hand, bool ready, float adsBlend, float dt, float fadeSeconds)
        {
            var target = ready ? 1f : 0f;
            // Once the weapon is ready and the blend is past ScopeStart, the hand snaps to 1
            // instead of fading.
            if (ready && adsBlend > ScopeStart) return 1f;
            // A fade time of zero or less, or NaN, jumps straight to the target. Otherwise the
            // hand moves by dt/fadeSeconds; for example 0.016/0.1 = 0.16 per frame.
            if (!(fadeSeconds > 0.0001f)) return target;
            return Mathf.MoveTowards(hand, target, dt / fadeSeconds);
        }

        public static float ScopeAlpha(float adsBlend)
        {
            // Blends at or below 0.85 give 0. A blend of 0.925 gives 0.075/0.15 = 0.5, and a blend
            // of 1 gives 1.
            return Mathf.Clamp01((adsBlend - ScopeStart) / (1f - ScopeStart));
        }

        public static bool ScopeUp(WeaponDef held, SightKind sight, float adsBlend, WeaponPhase phase)
        {
            // The scope is up only for a held weapon whose sight is scoped and whose blend is past
            // ScopeStart. Full-overlay weapons qualify in any phase; others only in the Ready
            // phase.
            if (held == null || !SightDefs.Scoped(held, sight) || !(adsBlend > ScopeStart)) return false;
            return held.ScopeOverlay || phase == WeaponPhase.Ready;
        }

        #endregion

        #region crosshair

        private void BuildCrosshair(HudRoot hud)
        {
            // The crosshair group is a 200 by 200 rect centred on the Center layer. It starts at
            // alpha 0 and fades in through Fade.
            var group = hud.CreateGroup(hud.Layer(HudLayer.Center), "Crosshair");
            HudRoot.Anchor(group, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(200f, 200f));
            _crosshairRect = group;
            _crosshairGroup = group.gameObject.AddComponent<CanvasGroup>();
            _crosshairGroup.alpha = 0f;

            for (var i = 0; i < 4; i++)
            {
                _ticks[i] = hud.CreateImage(group, "Tick " + i, hud.ColorText);
                HudRoot.Anchor(_ticks[i].rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(TickThickness, TickLength));
                // Ticks 2 and 3 are turned 90°, so their length lies horizontal. PlaceStrokes uses
                // index 0 for up, 1 for down, 2 for left and 3 for right.
                if (i >= 2) _ticks[i].rectTransform.localEulerAngles = new Vector3(0f, 0f, 90f);
                _tickOutlines[i] = AddCrosshairOutline(_ticks[i]);
            }

            _dot = hud.CreateImage(group, "Dot", hud.ColorText);
            HudRoot.Anchor(_dot.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(3f, 3f));
            _dotOutline = AddCrosshairOutline(_dot);
            // The dot starts hidden, matching _lastDotOn = false below.
            _dot.gameObject.SetActive(false);

            // The caches are reset to match the newly built objects. Screen −1 forces
            // SyncStrokeGeometry to recompute everything on the next line.
            _lastCrosshairColour = -1;
            _lastDotAlpha = -1f;
            _lastStrokeAlpha = -1f;
            _lastStrokesOn = true;
            _lastDotOn = false;
            _geometryPpu = -1f;
            _geometrySize = -1f;
            _geometryScreen = new Vector2(-1f, -1f);
            _gapEase.Forget();
            SyncStrokeGeometry();
        }

        private static Outline AddCrosshairOutline(Image stroke)
        {
            var outline = stroke.gameObject.AddComponent<Outline>();
            outline.effectColor = CrosshairLook.OutlineColour;
            outline.effectDistance = new Vector2(1f, 1f);
            // The outline uses the graphic's alpha, so it fades with its stroke.
            outline.useGraphicAlpha = true;
            return outline;
        }

        // Re-sizes the strokes only when the screen or the size preference changed.
        private void SyncStrokeGeometry()
        {
            var screen = HonestReticle.ScreenSize();
            // A screen size change recomputes pixels-per-unit and invalidates the cached size,
            // which forces ApplyStrokeGeometry below.
            if (screen != _geometryScreen)
            {
                _geometryScreen = screen;
                _geometryPpu = HonestReticle.PixelsPerUnit(screen.x, screen.y, _canvasMatch);
                _geometrySize = -1f;
            }
            var size = CrosshairLook.SizeFactor(_crosshairSize);
            if (size == _geometrySize) return;
            _geometrySize = size;
            ApplyStrokeGeometry(_geometryPpu, size);
        }

        private void ApplyStrokeGeometry(float pixelsPerUnit, float size)
        {
            _strokeThickness = CrosshairLook.StrokeThickness(pixelsPerUnit);
            _strokeLength = CrosshairLook.StrokeLength(size);
            _outlineDistance = CrosshairLook.OutlineDistance(pixelsPerUnit);
            var strokeSize = new Vector2(_strokeThickness, _strokeLength);
            var outline = new Vector2(_outlineDistance, _outlineDistance);
            for (var i = 0; i < _ticks.Length; i++)
            {
                if (_ticks[i] != null) _ticks[i].rectTransform.sizeDelta = strokeSize;
                if (_tickOutlines[i] != null) _tickOutlines[i].effectDistance = outline;
            }
            if (_dotOutline != null) _dotOutline.effectDistance = outline;
            // The cached gap is cleared so PlaceStrokes repositions the strokes for the new
            // length.
            _lastGapPixels = -1f;
        }

        private void ApplyCrosshairColour()
        {
            // A changed colour index rewrites every stroke and the dot. The alpha caches are
            // cleared because assigning the colour also replaced each graphic's alpha.
            var index = CrosshairLook.ColourIndex;
            if (index == _lastCrosshairColour) return;
            _lastCrosshairColour = index;
            var colour = CrosshairLook.ColourFor(index);
            for (var i = 0; i < _ticks.Length; i++)
                if (_ticks[i] != null) _ticks[i].color = colour;
            if (_dot != null) _dot.color = colour;
            _lastDotAlpha = -1f;
            _lastStrokeAlpha = -1f;
        }

        private void SetStrokeAlpha(float alpha)
        {
            if (alpha == _lastStrokeAlpha) return;
            _lastStrokeAlpha = alpha;
            for (var i = 0; i < _ticks.Length; i++)
            {
                if (_ticks[i] == null) continue;
                var colour = _ticks[i].color;
                colour.a = alpha;
                _ticks[i].color = colour;
            }
        }

        private void PlaceStrokes(float gap)
        {
            // Changes of 0.15 px or less are ignored to avoid rebuilding the canvas for sub-pixel
            // moves. The reach places each stroke's inner end at the gap: with a gap of 12 and a
            // length of 10, the reach is 17 and the stroke spans 12 to 22.
            if (Mathf.Abs(gap - _lastGapPixels) <= 0.15f) return;
            var reach = gap + _strokeLength * 0.5f;
            _ticks[0].rectTransform.anchoredPosition = new Vector2(0f, reach);
            _ticks[1].rectTransform.anchoredPosition = new Vector2(0f, -reach);
            _ticks[2].rectTransform.anchoredPosition = new Vector2(-reach, 0f);
            _ticks[3].rectTransform.anchoredPosition = new Vector2(reach, 0f);
            _lastGapPixels = gap;
        }

        private void SetDotAlpha(float alpha)
        {
            if (_dot == null || alpha == _lastDotAlpha) return;
            _lastDotAlpha = alpha;
            var colour = _dot.color;
            colour.a = alpha;
            _dot.color = colour;
        }

        private static bool PlayerHasTheMouse(GameRunner runner)
        {
            if (_mouseHeldForTests) return true;
            // Without the test override, the player has the mouse only when an input exists and it
            // reports the cursor locked.
            return runner.Input != null && runner.Input.CursorLocked;
        }

        public static bool CrosshairShows(bool hudShows, bool mouseHeld, bool alive, bool scopeUp, bool suppressed,
            bool deathCardUp, CrosshairStyle style)
        {
            // The crosshair shows only when every condition holds: the HUD allows it, the mouse is
            // held, the player is alive, no scope is up, it is not suppressed, no death card is
            // drawn, and the style is not Off.
            return hudShows && mouseHeld && alive && !scopeUp && !suppressed && !deathCardUp
                && style != CrosshairStyle.Off;
        }

        private void UpdateCrosshair(GameRunner runner, CombatantState me, GameConfig cfg, float dt)
        {
            // held is null for an empty slot. Every scope test below checks for that.
            var held = me.Def(cfg, me.CurrentSlot);
            var sight = _sightInHand.For(runner, me);

            // The full lens is only for ScopeOverlay weapons. Its alpha ramps with the blend
            // through ScopeAlpha.
            var fullScope = me.Alive && held != null && held.ScopeOverlay && me.AdsBlend > ScopeStart;
            SetScope(fullScope ? ScopeAlpha(me.AdsBlend) : 0f);

            // The mid scope is for other weapons whose current sight is scoped. Its alpha is the
            // blend ramp times the hand factor, which rises only while the weapon is Ready.
            var midScope = me.Alive && held != null && !held.ScopeOverlay && SightDefs.Scoped(held, sight);
            _midScopeHand = MidScopeHandStep(_midScopeHand, midScope && me.Phase == WeaponPhase.Ready,
                me.AdsBlend, dt, HudAimTuning.ScopeHandFadeSeconds);
            SetMidScope(midScope ? ScopeAlpha(me.AdsBlend) * _midScopeHand : 0f);

            var scopeUp = me.Alive && ScopeUp(held, sight, me.AdsBlend, me.Phase);
            var style = CrosshairLook.Effective;
            var deathCardUp = _deathRow != null && _deathRow.CardDrawn;
            var shows = CrosshairShows(_showCrosshair, PlayerHasTheMouse(runner), me.Alive, scopeUp,
                _crosshairSuppressed, deathCardUp, style);
            // Fade moves by dt/FadeSeconds. While HudPreviews.Holding, passing FadeSeconds makes
            // that step 1, so the crosshair snaps straight to its target.
            Fade(_crosshairGroup, shows ? 1f : 0f, HudPreviews.Holding ? FadeSeconds : dt);
            if (!shows)
            {
                // Forgetting the ease makes the gap start fresh, instead of gliding from a stale
                // value, when the crosshair returns.
                _gapEase.Forget();
                return;
            }

            ApplyCrosshairColour();
            SyncStrokeGeometry();
            var size = CrosshairLook.SizeFactor(_crosshairSize);
            // The Static style and any other non-Dynamic style keep this rest gap.
            var gap = CrosshairLook.RestGap(12f, size);
            if (style == CrosshairStyle.Dynamic)
            {
                // The spread cone projected to canvas pixels at the current vertical FOV.
                var spread = WeaponSim.SpreadCone(cfg, me, held);
                // The FOV falls back to 70° when there is no camera or it reports below 1°.
                var fov = runner.PlayerCamera != null ? runner.PlayerCamera.CurrentVerticalFov : 70f;
                if (fov < 1f) fov = 70f;
                var halfTan = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
                // The cone's tangent over the half-FOV tangent, times 540. A 2° spread at a 70°
                // FOV gives 0.0349 / 0.7002 × 540 ≈ 27 px, clamped to 0..260.
                var pixels = halfTan > 0.0001f ? Mathf.Tan(spread * Mathf.Deg2Rad) / halfTan * 540f : 0f;
                gap = CrosshairLook.RestGap(CrosshairBaseGap, size) + Mathf.Clamp(pixels, 0f, 260f);
            }
            // The gap is eased over time, keyed on the slot and its loadout entry, so switching
            // guns restarts the ease.
            gap = _gapEase.Step(CrosshairGapEase.GunKey(me.CurrentSlot, me.Loadout[me.CurrentSlot]), gap,
                FrameClock.Now);

            // These are cached for the second ApplyAimFade call in LateUpdate.
            _crossStyle = style;
            _crossSight = sight;
            _crossScopedGun = SightDefs.Scoped(held, sight);
            _crossBaseGap = gap;
            _crosshairOwed = true;
            ApplyAimFade(me);
        }

        private void ApplyAimFade(CombatantState me)
        {
            var ads = CrosshairLook.OpticAds(me);
            // Only the Dynamic and Static styles draw strokes. Any other style gets alpha 0, so
            // its strokes are switched off.
            var strokeAlpha = _crossStyle == CrosshairStyle.Dynamic || _crossStyle == CrosshairStyle.Static
                ? CrosshairLook.StrokeAlpha(ads) : 0f;
            var strokesOn = strokeAlpha > StrokeOffAlpha;
            var dotOn = CrosshairLook.DotShown(_crossStyle, _crossSight, _crossScopedGun, ads);

            // Strokes and dot are activated only when their state changes. _lastStrokesOn starts
            // true to match the ticks, which are built active.
            if (strokesOn != _lastStrokesOn)
            {
                for (var i = 0; i < _ticks.Length; i++) _ticks[i].gameObject.SetActive(strokesOn);
                _lastStrokesOn = strokesOn;
            }
            if (dotOn != _lastDotOn)
            {
                _dot.gameObject.SetActive(dotOn);
                _lastDotOn = dotOn;
            }

            if (strokesOn)
            {
                SetStrokeAlpha(strokeAlpha);
                // The spread from StrokeSpread(ads) is scaled by the size factor and added to the
                // eased gap from Update.
                PlaceStrokes(_crossBaseGap + CrosshairLook.StrokeSpread(ads) * CrosshairLook.SizeFactor(_crosshairSize));
            }
            if (dotOn)
                SetDotAlpha(CrosshairLook.AimedDotAlpha(SightDefs.HasGlassReticle(_crossSight), ads));
        }

        #endregion

        #region score

        public static string TeamLimitFormat(ModeRules rules)
        {
            // Without rules, or when tags are not used, this is a bare "/ {0}". Otherwise the
            // label is appended at 80% size in rich text, defaulting to CONFIRMED. The {0} is left
            // for the caller to fill.
            if (rules == null || !rules.UsesTags) return "/ {0}";
            var label = string.IsNullOrEmpty(rules.TeamScoreLabel) ? "CONFIRMED" : rules.TeamScoreLabel;
            return "/ {0} <size=80%>" + label + "</size>";
        }

        public static string ScoreLabelFor(ModeRules rules)
        {
            // Null rules fall back to ModeRules.Default before the unit is looked up.
            return MatchSettingsPanel.ScoreUnitFor((rules ?? ModeRules.Default).Code);
        }

        #endregion

        #region overlay

        private void BuildOverlay(HudRoot hud)
        {
            var layer = hud.Layer(HudLayer.Overlay);

            // The respawn card is 560 by 90, centred 120 units below the middle. The match-over
            // card further down is 820 by 160, 300 units above the middle.
            var respawn = hud.CreateGroup(layer, "Respawn");
            HudRoot.Anchor(respawn, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -120f), new Vector2(560f, 90f));
            _respawnGroup = respawn.gameObject.AddComponent<CanvasGroup>();
            _respawnGroup.alpha = 0f;
            Backing(hud, respawn, 560f, 90f);
            _respawnText = hud.CreateText(respawn, "Text", 40f, TextAlignmentOptions.Center, hud.ColorText, "");
            HudRoot.Anchor(_respawnText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(540f, 60f));
            hud.RegisterOverlay(respawn, HudOverlayOrder.Respawn);

            var matchOver = hud.CreateGroup(layer, "Match Over");
            HudRoot.Anchor(matchOver, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 300f), new Vector2(820f, 160f));
            _matchOverGroup = matchOver.gameObject.AddComponent<CanvasGroup>();
            _matchOverGroup.alpha = 0f;
            Backing(hud, matchOver, 820f, 160f);
            var title = hud.CreateText(matchOver, "Title", 56f, TextAlignmentOptions.Center, hud.ColorText, "MATCH OVER");
            HudRoot.Anchor(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 26f), new Vector2(800f, 68f));
            _matchWinner = hud.CreateText(matchOver, "Winner", 40f, TextAlignmentOptions.Center, hud.ColorAccent, "");
            HudRoot.Anchor(_matchWinner.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -34f), new Vector2(800f, 50f));
            hud.RegisterOverlay(matchOver, HudOverlayOrder.MatchOver);
        }

        private void UpdateOverlay(GameRunner runner, CombatantState me, Solrivio.Sim.Sim sim, bool matchOver,
            bool dead, float dt)
        {
            // The respawn card shows only while dead, before the match ends, and when the death
            // menu does not own the death screen.
            var deathScreenOwned = _deathRow != null && _deathRow.OwnsDeathScreen;
            var showRespawn = dead && !matchOver && !deathScreenOwned;
            Fade(_respawnGroup, showRespawn ? 1f : 0f, dt);
            if (showRespawn)
            {
                // The countdown rounds up and clamps at 0. With RespawnAt 10.2 and a sim time of
                // 7.5, it shows 3. The text is only rewritten when that whole number changes.
                var seconds = Mathf.Max(0, Mathf.CeilToInt(me.RespawnAt - sim.Time));
                if (seconds != _lastRespawnSecond)
                {
                    _respawnText.SetText("RESPAWNING IN {0}", seconds);
                    _lastRespawnSecond = seconds;
                }
            }
            else
            {
                _lastRespawnSecond = -1;
            }

            Fade(_matchOverGroup, matchOver ? 1f : 0f, dt);
            // The winner text is written on the first match-over frame only. Fading continues
            // every frame.
            if (!matchOver || _winnerWritten) return;
            _winnerWritten = true;

            var reason = NetSession.MatchOverReason;
            // A network end reason takes precedence over any sim result.
            if (reason.Length > 0)
            {
                _matchWinner.SetText(reason);
                return;
            }

            if (_teamMode)
            {
                var winnerTeam = sim.Match.WinnerTeam;
                // In team mode a negative winner team is a draw. Otherwise the local team is
                // compared with the winner.
                if (winnerTeam < 0) _matchWinner.SetText("DRAW");
                else if (winnerTeam == _localTeam) _matchWinner.SetText("YOUR TEAM WINS");
                else _matchWinner.SetText("ENEMY TEAM WINS");
                return;
            }

            var winnerId = sim.Match.WinnerId;
            // In free-for-all, a draw is checked first, then the local player. Otherwise winnerId
            // indexes sim.Combatants for a cleaned, upper-cased name, and out-of-range ids show
            // DRAW.
            if (EndScreen.IsFreeForAllDraw(sim.Combatants, winnerId))
                _matchWinner.SetText("DRAW");
            else if (winnerId == me.Id)
                _matchWinner.SetText("YOU WIN");
            else if (winnerId >= 0 && winnerId < sim.Combatants.Count)
                _matchWinner.SetText(PlayerNameText.Clean(sim.Combatants[winnerId].Name).ToUpperInvariant() + " WINS");
            else
                _matchWinner.SetText("DRAW");
        }

        // Two stacked panel images, so the backing is darker than one panel alone.
        private static void Backing(HudRoot hud, RectTransform parent, float width, float height)
        {
            for (var i = 0; i < 2; i++)
            {
                HudRoot.Anchor(hud.CreateImage(parent, "Backing " + i, hud.ColorPanel).rectTransform,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(width, height));
            }
        }

        private static void Fade(CanvasGroup group, float target, float dt)
        {
            if (group == null) return;
            // The alpha moves by dt/FadeSeconds per call. At dt = 0.03 that is 0.2 per frame, so a
            // full fade takes 0.15 s. Writes happen only on change, and the group deactivates at
            // or below StrokeOffAlpha.
            var alpha = Mathf.MoveTowards(group.alpha, target, dt / FadeSeconds);
            if (alpha != group.alpha) group.alpha = alpha;
            var on = alpha > StrokeOffAlpha;
            if (group.gameObject.activeSelf != on) group.gameObject.SetActive(on);
        }

        #endregion
    }
}
