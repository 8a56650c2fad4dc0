using System;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The five-tile equipment row, bottom-center: [1][2][3][FRAG][FLASH]. The streak tiles are
    /// owned by HudStreaks; FRAG and FLASH are built here, each with its count and keycap.
    /// No panel, never a crosshair (SIM.md §7.7).
    /// </summary>
    public sealed class HudTiles : MonoBehaviour, IHudPreview
    {
        public const string RootName = "Tiles";
        public const string RowName = "Tile Row";
        public const string EquipmentName = "Equipment";
        public const string CountsName = "Counts";
        public const string ReadyTagName = "Ready Tag";

        /// <summary>
        /// The readout clock used for previews: past every settle time, so a posed row renders at rest.
        /// </summary>
        public const float PreviewEpoch = 1000f;

        private HudRoot _hud;
        private bool _built;
        private bool _touch;
        private bool _afterPreview;

        private RectTransform _root;
        private CanvasGroup _rootGroup;
        private RectTransform _row;
        private RectTransform _equipment;
        private CanvasGroup _equipmentGroup;
        private RectTransform _counts;
        private readonly TileRowModel _model = new TileRowModel();
        private BlockTileView _frag;
        private BlockTileView _flash;
        private HudStreaks _streaks;
        private float _capScale = -1f;
        private readonly AmmoPipDraw[] _fillBuf = new AmmoPipDraw[1];
        private readonly BlockTileView[] _views = new BlockTileView[5];
        private readonly float[] _capWidths = new float[5];
        private readonly float[] _capGrowths = new float[5];
        private readonly float[] _capLefts = new float[5];
        private Action<BlockKeycap> _onCapResized;

        private static GameConfig _shipped;

        // ---------- "Ready!" tag (HUD_POLISH.md §5.3) ----------
        // A small accent tag hanging below the streak+equipment cluster, centered on it. Desktop
        // only; the words come from TileRules.ReadyTagWords for the streak being announced.
        // One line of words, never a crosshair (SIM.md §7.7, §17).
        private RectTransform _tag;
        private CanvasGroup _tagGroup;
        private BlockPlate _tagPlate;
        private TextMeshProUGUI _tagWords;
        private int _tagSlot = -1;       // tag slot the words+layout were last built for
        private int _tagLaidSlot = -1;   // ...and the slot the plate was last fitted to the words for
        private float _tagFontSize = -1f; // ...and the word size it was fitted at

        /// <summary>Subscribed once at boot; removing first keeps the handler single.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register()
        {
            HudRoot.Built -= OnHudBuilt;
            HudRoot.Built += OnHudBuilt;
        }

        private static void OnHudBuilt(HudRoot hud, GameRunner runner)
        {
            if (hud == null || runner == null)
            {
                return;
            }

            if (runner.GetComponent<HudTiles>() != null)
            {
                return;
            }

            runner.gameObject.AddComponent<HudTiles>().Build(hud);
        }

        public bool Built => _built;
        public bool Touch => _touch;
        public TileRowModel Model => _model;
        public RectTransform Root => _root;
        public CanvasGroup RootGroup => _rootGroup;
        public RectTransform Row => _row;
        public RectTransform Equipment => _equipment;
        public CanvasGroup EquipmentGroup => _equipmentGroup;
        public RectTransform Counts => _counts;
        /// <summary>The pixel scale the keycaps were last placed at, read from FRAG's count.</summary>
        public float KeycapScale => _capScale;

        public BlockTileView Frag => _frag;
        public BlockTileView Flash => _flash;
        public HudStreaks Streaks => _streaks;

        public BlockTileView View(int tile) => tile >= 0 && tile < 5 ? _views[tile] : null;

        /// <summary>Each keycap's left edge in row space, as last placed.</summary>
        public float KeycapLeftInRow(int tile) => tile >= 0 && tile < 5 ? _capLefts[tile] : 0f;

        // ---------- ready tag accessors ----------
        public RectTransform ReadyTag => _tag;
        public CanvasGroup ReadyTagGroup => _tagGroup;
        public BlockPlate ReadyTagPlate => _tagPlate;
        public TextMeshProUGUI ReadyTagWords => _tagWords;
        public int ReadyTagShownSlot => _tagSlot;

        // ---------- IHudPreview ----------
        public string PreviewKey => "tiles";

        public void Build(HudRoot hud) => Build(hud, TouchCommandSource.WantsTouch());

        public void Build(HudRoot hud, bool touch)
        {
            if (_built || hud == null)
            {
                return;
            }

            var parent = hud.SafeLayer(TileLayout.LayerFor(touch));
            if (parent == null)
            {
                return;
            }

            _hud = hud;
            _touch = touch;

            _root = hud.CreateGroup(parent, RootName);
            HudRoot.Stretch(_root);
            _rootGroup = _root.gameObject.AddComponent<CanvasGroup>();
            _rootGroup.interactable = false;
            _rootGroup.blocksRaycasts = false;

            // The row takes its own slot per input mode.
            _row = hud.CreateGroup(_root, RowName);
            TileLayout.RowSlot(touch).ApplyTo(_row);

            _equipment = hud.CreateGroup(_row, EquipmentName);
            HudRoot.Anchor(_equipment, Vector2.zero, Vector2.zero,
                new Vector2(TileLayout.EquipmentLeft, 0f),
                new Vector2(102f, 48f));
            _equipmentGroup = _equipment.gameObject.AddComponent<CanvasGroup>();
            _equipmentGroup.interactable = false;
            _equipmentGroup.blocksRaycasts = false;

            // Counts sit above the tiles as their own rendering layer.
            _counts = hud.CreateGroup(_equipment, CountsName);
            HudRoot.Stretch(_counts);

            _frag = BlockTileView.Build(hud, _equipment, "Tile FRAG", 0f, BlockIcon.Grenade, "frag", true, touch, _counts);
            _flash = BlockTileView.Build(hud, _equipment, "Tile FLASH", TileLayout.TileLeft(4) - TileLayout.EquipmentLeft,
                BlockIcon.Flash, "flash", true, touch, _counts);
            _counts.SetAsLastSibling();

            // The streak tiles fill the left of the row, owned by HudStreaks.
            _streaks = _root.gameObject.AddComponent<HudStreaks>();
            _streaks.Build(hud, _root, _row, touch);
            _equipment.SetAsLastSibling();

            for (int i = 0; i < 3; i++)
            {
                _views[i] = _streaks.Tile(i);
            }

            _views[3] = _frag;
            _views[4] = _flash;

            // Re-place whenever any keycap resizes.
            _onCapResized = OnCapResized;
            for (int k = 0; k < 5; k++)
            {
                if (_views[k] != null && _views[k].Keycap != null)
                {
                    _views[k].Keycap.Resized += _onCapResized;
                }
            }

            PlaceKeycaps();

            // No ready tag on touch.
            if (!touch)
            {
                BuildReadyTag(hud);
            }

            _rootGroup.alpha = 0f; // appear only from readout truth, before the first real frame
            _root.gameObject.SetActive(false);
            _built = true;
        }

        /// <summary>Unsubscribes from every keycap and drops the row.</summary>
        private void OnDestroy()
        {
            if (_onCapResized != null)
            {
                for (int k = 0; k < 5; k++)
                {
                    if (_views[k] != null && _views[k].Keycap != null)
                    {
                        _views[k].Keycap.Resized -= _onCapResized;
                    }
                }

                _onCapResized = null;
            }

            if (_root != null && Application.isPlaying)
            {
                UnityEngine.Object.Destroy(_root.gameObject);
            }
        }

        private void OnCapResized(BlockKeycap cap)
        {
            PlaceKeycaps();
        }

        // ---------- ready tag ----------

        private void BuildReadyTag(HudRoot hud)
        {
            // A child of the row, centered on the equipment cluster; one line of words.
            _tag = hud.CreateGroup(_row, ReadyTagName);
            // Seat at the empty-width slot; LayOutReadyTag refits it to the words.
            Rect r = TileLayout.ReadyTagRect(0, TileLayout.ReadyTagWidth(0f));
            HudRoot.Anchor(_tag, Vector2.zero, new Vector2(0.5f, 0f), new Vector2(r.center.x, r.yMin), r.size);
            _tagGroup = _tag.gameObject.AddComponent<CanvasGroup>();
            _tagGroup.interactable = false;
            _tagGroup.blocksRaycasts = false;

            var plateRect = hud.CreateGroup(_tag, "Plate");
            HudRoot.Stretch(plateRect);
            _tagPlate = plateRect.gameObject.AddComponent<BlockPlate>();
            _tagPlate.raycastTarget = false;
            _tagPlate.Set(BlockStyle.Accent, 3f, 3f);

            // Ink on the accent plate, bold upper case, with the StreakVerb tracking.
            _tagWords = hud.CreateText(_tag, "Ready Tag Words", TileTuning.LabelSize,
                TextAlignmentOptions.Center, BlockStyle.Ink, "");
            _tagWords.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            _tagWords.characterSpacing = TileTuning.LabelTracking;
            if (hud.Font != null && hud.Font.material != null)
            {
                _tagWords.fontSharedMaterial = hud.Font.material;
            }

            HudRoot.Anchor(_tagWords.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(220f, 30f));

            _tagSlot = -1;
            _tagLaidSlot = -1;
            _tagFontSize = -1f;
            _tag.gameObject.SetActive(false);
        }

        /// <summary>
        /// Words for the slot the first time it is shown; the plate is fitted to the words'
        /// measured width and re-snapped.
        /// </summary>
        private void LayOutReadyTag(int slot)
        {
            if (slot != _tagSlot)
            {
                _tagSlot = slot;
                _tagWords.SetText(TileRules.ReadyTagWords((StreakKind)slot));
                _tagFontSize = -1f;
            }

            // Refit whenever the size the words settled at changes.
            float fontSize = _tagWords.fontSize;
            if (slot == _tagLaidSlot && fontSize == _tagFontSize)
            {
                return;
            }

            _tagLaidSlot = slot;
            _tagFontSize = fontSize;
            string words = TileRules.ReadyTagWords((StreakKind)slot);
            float contentW = Mathf.Ceil(_tagWords.GetPreferredValues(words, 10000f, 100f).x);

            Rect r = TileLayout.ReadyTagRect(slot, TileLayout.ReadyTagWidth(contentW));
            _tag.sizeDelta = r.size;
            _tag.anchoredPosition = new Vector2(r.center.x, r.yMin);

            RectTransform lt = _tagWords.rectTransform;
            lt.anchoredPosition = Vector2.zero;
            lt.sizeDelta = new Vector2(contentW + 1f, r.height);

            _tagPlate.Resnap();
        }

        /// <summary>
        /// Tag alpha for this frame, with the slot shown and its age.
        /// </summary>
        private float ReadyTagAlphaAt(bool streaksOn, float now, out int slot, out float age)
        {
            bool toastShowing = _streaks != null && _streaks.ToastShowing(now);
            slot = _tag != null && streaksOn && !toastShowing ? _model.ReadyTagSlot(now) : -1;
            age = slot >= 0 ? _model.ReadyTagAge(slot, now) : -1f;
            return slot < 0 ? 0f : TileRules.ReadyTagAlpha(age);
        }

        /// <summary>One frame: resolve the tag's level, then hide or drive it.</summary>
        private void DrawReadyTag(bool streaksOn, float now)
        {
            if (_tag == null)
            {
                return;
            }

            float a = ReadyTagAlphaAt(streaksOn, now, out int show, out float age);
            bool live = a > 0.5f / 255f;
            HudWrite.Active(_tag.gameObject, live);
            if (!live)
            {
                return;
            }

            LayOutReadyTag(show);
            HudWrite.Alpha(_tagGroup, a);
            HudWrite.Scale(_tag, TileRules.ReadyTagScale(age));
        }

        // ---------- one pass over every frame source (§18.2) ----------

        /// <summary>
        /// Every cap's width and growth, then ONE placement, then each tile from that layout.
        /// </summary>
        public void PlaceKeycaps()
        {
            for (int i = 0; i < 5; i++)
            {
                BlockKeycap cap = _views[i] != null ? _views[i].Keycap : null;
                _capWidths[i] = cap != null ? cap.Width : BlockKeycapLook.HudHeight;
                _capGrowths[i] = BlockTileView.KeycapGrowthOf(cap);
            }

            _capScale = _frag != null && _frag.Count != null ? PixelSnap.ScaleFor(_frag.Count) : 1f;

            TileLayout.PlaceKeycaps(_capWidths, _capGrowths, _capScale, _capLefts);

            for (int i = 0; i < 5; i++)
            {
                if (_views[i] != null)
                {
                    _views[i].PlaceKeycap(_capLefts[i] - TileLayout.TileLeft(i), TileLayout.KeycapTopLocal(_capGrowths[i]));
                }
            }
        }

        // ---------- runtime ----------

        private void Update()
        {
            // An open preview owns the tiles.
            if (!_built || HudPreviews.Holding)
            {
                return;
            }

            HudReader.Frame(out HudReadout r);
            Apply(in r);
        }

        public void Apply(in HudReadout r)
        {
            if (!_built)
            {
                return;
            }

            if (_afterPreview)
            {
                _afterPreview = false;
                _model.Reset();
            }

            // Adopt any toast bound after we built.
            _streaks.EnsureSubscribed();
            _model.Observe(in r, _touch, _streaks.ToastShowing(r.Now), _streaks.ToastSerial);
            Draw(in r, LiveConfig());
        }

        /// <summary>
        /// The §17 "static glyphs" render, to the same discipline as HudController.Preview: an
        /// explicit pose, no readout held afterward, epoch past every settle so nothing reads as
        /// frozen.
        /// </summary>
        public void Preview(in HudPose pose, float tSeconds)
        {
            if (!_built)
            {
                return;
            }

            HudReadout r = HudReadout.FromPose(in pose, PreviewEpoch, PreviewEpoch);
            _streaks.ClearToast();
            _model.Stage(in r, tSeconds, _touch);
            _afterPreview = true;
            Draw(in r, ShippedConfig);
        }

        private static GameConfig LiveConfig()
        {
            GameRunner runner = GameRunner.Instance;
            return runner != null && runner.Config != null ? runner.Config : ShippedConfig;
        }

        private static GameConfig ShippedConfig => _shipped ?? (_shipped = GameConfig.Default());

        private void Draw(in HudReadout r, GameConfig cfg)
        {
            float now = r.Now;
            float vis = r.Valid ? _model.Visibility : 0f;

            HudWrite.Alpha(_rootGroup, vis);
            HudWrite.Active(_root.gameObject, vis > 0.5f / 255f);

            if (vis <= 0f)
            {
                return;
            }

            // Re-place the keycaps when FRAG's pixel scale has changed.
            float cappedAt = PixelSnap.ScaleFor(_frag.Count);
            if (cappedAt != _capScale)
            {
                PlaceKeycaps();
            }

            HudWrite.Alpha(_equipmentGroup, _model.EquipmentLevel(now));
            float iconLevel = _model.EquipmentIconLevel(now);
            DrawEquipment(_frag, 3, r.Frags, r.Cooking ? r.CookFrac : -1f, r.CookLeft, now, cappedAt);
            DrawEquipment(_flash, 4, r.Flashes, -1f, 0f, now, cappedAt);
            // Each level is its own writer: HudWrite.Alpha is last-value-wins per group,
            // so the row-wide stamp and these must never share one slot.
            HudWrite.Alpha(_frag.IconGroup, TileRules.IconLevel(iconLevel, TileRules.Spent(r.Frags)));
            HudWrite.Alpha(_flash.IconGroup, TileRules.IconLevel(iconLevel, TileRules.Spent(r.Flashes)));

            _streaks.StatusYield = ReadyTagAlphaAt(r.StreaksOn, now, out _, out _);
            _streaks.Draw(in r, _model, cfg, now);

            // Locked streak icons dim like spent equipment.
            float icons = _model.StreakIconLevel(now);
            for (int i = 0; i < 3; i++)
            {
                var tile = _streaks.Tile(i);
                bool locked = _model.Streaks.Tile(i).State == StreakTileState.Locked;
                if (tile != null && tile.IconGroup != null)
                {
                    HudWrite.Alpha(tile.IconGroup, TileRules.IconLevel(icons, locked));
                }
            }

            DrawReadyTag(r.StreaksOn, now);
        }

        /// <summary>
        /// Count first, cook fill on top of it (SIM.md §7.7) — one bar, 48 px long, filled to
        /// <see cref="TileRules.CookFillPixels"/> while cooking. Face, icon and count swatches
        /// follow the count; the keycap fades with the model's alpha.
        /// </summary>
        private void DrawEquipment(BlockTileView v, int tile, int count, float cookFrac, float cookLeft, float now, float ppu)
        {
            int fill = cookFrac >= 0f ? TileRules.CookFillPixels(cookFrac) : 0;
            bool on = TileRules.OnFill(fill);
            BlockSwatch face = TileRules.EquipmentFace(count);
            v.Plate.Swatch = face;

            // One bar: empty at rest, the cook fill while cooking.
            int nBars = 0;
            if (fill > 0)
            {
                _fillBuf[nBars++] = AmmoPipDraw.At(0f, 0f, 48f, fill, TileRules.CookFace(cookLeft), 0f, 1f);
            }

            v.Bars.SetPips(_fillBuf, nBars);

            bool backed = v.LayCount(count, ppu);
            if (backed)
            {
                v.CountBacking.Swatch = TileRules.CountChip;
            }

            v.Icon.Swatch = TileRules.EquipmentIconSwatch(count, on);
            v.SetCount(count, TileRules.CountSwatch(count, on, backed));
            v.DrawKeycap(_model.KeycapAlpha(tile, now), 1f, _touch);
        }
    }
}
