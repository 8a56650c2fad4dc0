using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The streak tray HUD: streak tiles, their burst rings, the threshold pips and the
    /// next-goal label, built under one anchored group.
    ///
    /// It also subscribes to the runner's tick events and shows streak events as a short toast
    /// in place of the label.
    /// </summary>
    public sealed class HudStreaks : MonoBehaviour
    {
        public const string GroupName = "Streak Tiles";
        public const string BurstsName = "Streak Bursts";
        public const string StatusName = "Streak Status";
        public const string PipsName = "Streak Pips";
        public const string LabelName = "Streak Label";

        public const float ToastSeconds = 1.4f;
        private const int Slots = 3;

        /// <summary>Horizontal padding of the label strip past its outer edges.</summary>
        public const float StripPadX = 6f;

        /// <summary>How far the label strip reaches below the status frame's baseline.</summary>
        public const float StripBelow = 2f;

        /// <summary>The label strip's lowest top edge.</summary>
        public const float StripTop = 17f;

        /// <summary>Air kept above the label's ink when the strip grows upward.</summary>
        public const float InkClearance = 0.5f;

        public const float StripLip = 2f;

        /// <summary>Alpha of the label's resting text colour.</summary>
        public const float LabelAlpha = 0.8f;

        private readonly BlockTileView[] _tiles = new BlockTileView[Slots];
        private readonly TileRing[] _ring = new TileRing[Slots];
        private readonly CanvasGroup[] _ringAlpha = new CanvasGroup[Slots];
        private readonly AmmoPipDraw[] _pipBuf = new AmmoPipDraw[12];
        private readonly AmmoPipDraw[] _barBuf = new AmmoPipDraw[10];

        private int _pipCount = -1;
        // -1 = unmeasured; the strip is laid out again when the words or the font size change.
        private float _labelMeasuredSize = -1f;
        // The pip count the label is placed against, so a lift change re-places it there.
        private int _labelPips = 12;
        private Color _colLabel = Color.gray;
        private string _labelShown;
        private Color _labelColor;

        private bool _built;
        private bool _subscribed;
        private GameRunner _runner;
        private bool _touch;

        // Toast
        private string _toast;
        private float _toastUntil = float.NegativeInfinity;

        public bool Built => _built;
        public RectTransform Group { get; private set; }
        public CanvasGroup GroupAlpha { get; private set; }
        public RectTransform Status { get; private set; }
        public CanvasGroup StatusAlpha { get; private set; }
        public AmmoStripGraphic Pips { get; private set; }
        public TextMeshProUGUI Label { get; private set; }
        public BlockPlate LabelPlate { get; private set; }
        public BlockTileView Tile(int slot) => _tiles[slot];
        public TileRing Ring(int slot) => _ring[slot];
        public CanvasGroup RingAlpha(int slot) => _ringAlpha[slot];
        public int ToastSerial { get; private set; }

        /// <summary>
        /// How far the status chip gives way to other HUD (0..1); its alpha is scaled by
        /// 1 - yield.
        /// </summary>
        public float StatusYield { get; set; }

        /// <summary>
        /// The status chip's alpha for a tray level and a yield, the yield clamped to 0..1.
        /// </summary>
        public static float YieldedAlpha(float level, float yield)
        {
            return level * (1f - Mathf.Clamp01(yield));
        }

        /// <summary>
        /// The strip block's rect for a measured label width and a pip count, in the status
        /// chip's frame: it spans the label and the pips with StripPadX on both sides. Static so
        /// the layout rule is testable without building the HUD.
        /// </summary>
        public static Rect LabelStripRect(float labelInk, int pips)
        {
            int active = Mathf.Clamp(pips, 1, 12);
            float right = 105f;
            return Rect.MinMaxRect(
                right - (TileLayout.PipsWidth(active) + 9f) - Mathf.Max(0f, labelInk) - StripPadX,
                -StripBelow,
                right + StripPadX,
                StripTop);
        }

        /// <summary>
        /// Builds the tiles, burst rings, status chip, pips and label once.
        /// </summary>
        public void Build(HudRoot hud, RectTransform frame, RectTransform row, bool touch)
        {
            if (_built || hud == null || frame == null || row == null)
            {
                return;
            }

            _touch = touch;
            _colLabel = BlockStyle.Text;
            _colLabel.a = LabelAlpha;

            // The tile visuals - one anchored group, deterministic child order.
            Group = hud.CreateGroup(row, GroupName);
            HudRoot.Anchor(Group, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(156f, 48f));

            // A nested canvas at the parent's sorting order, carrying the layer canvas's
            // shader channels.
            var hudCanvas = hud.LayerCanvas(TileLayout.LayerFor(touch));
            var layer = Group.gameObject.AddComponent<Canvas>();
            layer.overrideSorting = false;
            if (hudCanvas != null)
            {
                layer.additionalShaderChannels = hudCanvas.additionalShaderChannels;
            }

            // Inert: clicks on the tiles reach the world.
            GroupAlpha = Group.gameObject.AddComponent<CanvasGroup>();
            GroupAlpha.interactable = false;
            GroupAlpha.blocksRaycasts = false;

            for (int s = 0; s < Slots; s++)
            {
                StreakKind kind = (StreakKind)(byte)s;
                _tiles[s] = BlockTileView.Build(
                    hud,
                    Group,
                    "Streak Tile " + StreakTray.NameText(kind),
                    TileLayout.TileLeft(s),
                    TileRules.IconOf(kind),
                    KeyBindings.StreakIds[s],
                    false,
                    touch);
                BlockTileView t = _tiles[s];
                t.Plate.Swatch = TileRules.StreakFace(StreakTileState.Locked);
                t.Icon.Swatch = TileRules.StreakIconSwatch(StreakTileState.Locked);
            }

            // One burst ring per tile, centred on the tile and hidden until it bursts.
            RectTransform bursts = hud.CreateGroup(Group, BurstsName);
            HudRoot.Stretch(bursts);
            for (int s = 0; s < Slots; s++)
            {
                RectTransform slot = hud.CreateGroup(bursts, "Burst " + StreakTray.NameText((StreakKind)(byte)s));
                HudRoot.Anchor(slot, Vector2.zero, new Vector2(0.5f, 0.5f),
                    new Vector2(TileLayout.TileLeft(s) + 24f, 24f),
                    new Vector2(48f, 48f));
                _ring[s] = slot.gameObject.AddComponent<TileRing>();
                _ring[s].color = BlockStyle.Accent.Face;
                _ringAlpha[s] = slot.gameObject.AddComponent<CanvasGroup>();
                _ringAlpha[s].interactable = false;
                _ringAlpha[s].blocksRaycasts = false;
                slot.gameObject.SetActive(false);
            }

            // The status chip: plate, pips and label, inert like the tiles.
            Status = hud.CreateGroup(frame, StatusName);
            TileLayout.PipsSlot(touch).ApplyTo(Status);
            StatusAlpha = Status.gameObject.AddComponent<CanvasGroup>();
            StatusAlpha.interactable = false;
            StatusAlpha.blocksRaycasts = false;

            // The plate behind the label and pips; LayOutStrip sizes it.
            var plateHost = new GameObject("Streak Label Plate", typeof(RectTransform));
            plateHost.transform.SetParent(Status, false);
            LabelPlate = plateHost.AddComponent<BlockPlate>();
            LabelPlate.raycastTarget = false;
            LabelPlate.Set(BlockStyle.Slate, 3f, StripLip);
            HudRoot.Anchor(LabelPlate.rectTransform, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);

            var stripHost = hud.CreateGroup(Status, PipsName);
            HudRoot.Stretch(stripHost);
            Pips = stripHost.gameObject.AddComponent<AmmoStripGraphic>();

            // The label, left of the pips, at a fixed size; the strip is laid out from its
            // measured width, and a toast replaces the text in place.
            Label = hud.CreateText(Status, LabelName, TileTuning.LabelSize, TextAlignmentOptions.MidlineRight, _colLabel, "");
            Label.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            Label.characterSpacing = TileTuning.LabelTracking;
            _labelColor = _colLabel;
            _labelMeasuredSize = -1f;

            PlaceLabel(12);

            _built = true;
        }

        private void PlaceLabel(int pips)
        {
            _labelPips = pips;
            HudRoot.Anchor(
                Label.rectTransform,
                new Vector2(1f, 0f),
                new Vector2(1f, 0.5f),
                new Vector2(
                    -(TileLayout.PipsWidth(pips) + 9f),
                    6.5f + _labelLift),
                new Vector2(220f, 30f));
        }

        // How far the label currently sits raised so its ink clears the strip's bottom.
        private float _labelLift;

        // The lift that keeps ink reaching below -1.5 inside the strip.
        public static float LabelLiftFor(float inkBottom)
        {
            return Mathf.Max(0f, -1.5f - inkBottom);
        }

        // The strip's top edge in the chip's frame: never below StripTop, and rounded up to a
        // whole unit so a tall label only grows the box upward.
        public static float StripTopFor(float inkTop)
        {
            return Mathf.Max(StripTop, Mathf.Ceil(inkTop + InkClearance));
        }

        /// <summary>
        /// Subscribe to the runner's tick events once a runner exists.
        /// </summary>
        public void EnsureSubscribed()
        {
            if (_subscribed)
            {
                return;
            }

            GameRunner gr = GameRunner.Instance;
            if (gr == null)
            {
                return;
            }

            gr.OnTick += OnTick;
            _runner = gr;
            _subscribed = true;
        }

        private void OnDestroy()
        {
            if (_subscribed && _runner != null)
            {
                _runner.OnTick -= OnTick;
            }

            _subscribed = false;
            _runner = null;
        }

        private void OnTick(Sim.Sim sim)
        {
            GameRunner gr = GameRunner.Instance;
            if (gr == null || gr.LocalPlayer == null)
            {
                return;
            }

            int viewerId = gr.LocalPlayer.Id;
            var items = sim.Events.Items;
            for (int i = 0; i < sim.Events.Count; i++)
            {
                SimEvent e = items[i];
                string text = StreakTray.ToastFor(e, viewerId);
                if (text != null)
                {
                    _toast = text;
                    _toastUntil = FrameClock.Now + ToastSeconds;
                    ToastSerial++;
                }
            }
        }

        /// <summary>
        /// Draw one frame's state. Streaks OFF hides the tray.
        /// </summary>
        public void Draw(in HudReadout r, TileRowModel row, GameConfig cfg, float now)
        {
            if (!_built || row == null)
            {
                return;
            }

            bool on = r.StreaksOn;
            HudWrite.Active(Group.gameObject, on);
            HudWrite.Active(Status.gameObject, on);
            if (!on)
            {
                return;
            }

            float level = row.StreakLevel(now);
            HudWrite.Alpha(GroupAlpha, level);
            HudWrite.Alpha(StatusAlpha, YieldedAlpha(level, StatusYield));

            StreakTrayModel tray = row.Streaks;
            for (int s = 0; s < Slots; s++)
            {
                StreakTileMotion m = tray.Tile(s);
                BlockTileView tile = _tiles[s];
                StreakTileState state = m.State;
                tile.Plate.Swatch = TileRules.StreakFace(state);
                tile.Icon.Swatch = TileRules.StreakIconSwatch(state);

                int bars = state == StreakTileState.Active
                    ? TileRules.FillCountdown(m.CountdownShown(now), _barBuf)
                    : 0;
                tile.Bars.SetPips(_barBuf, bars);

                HudWrite.Scale(tile.Root, m.TileScale(now));
                tile.DrawKeycap(row.KeycapAlpha(s, now), m.KeycapScale(now), _touch);

                float burst = m.BurstAlpha(now);
                bool bursting = burst > 0.0019607844f;
                HudWrite.Active(_ring[s].gameObject, bursting);
                if (bursting)
                {
                    HudWrite.Alpha(_ringAlpha[s], burst);
                    HudWrite.Scale(_ring[s].transform, m.BurstScale(now));
                }
            }

            DrawPips(cfg, tray.LifeKills, r.StreakPipsTotal);
            DrawLabel(tray.LifeKills, _pipCount, now);
        }

        private void DrawPips(GameConfig cfg, int lifeKills, int total)
        {
            int n = Mathf.Clamp(total, 1, 12);
            if (n != _pipCount)
            {
                _pipCount = n;
                PlaceLabel(n);
                _labelMeasuredSize = -1f;
            }

            // Pip i is lit once life kills reach i + 1 and coloured as a threshold when the
            // config makes that count one; the last pip sits at the right edge.
            float right = 105f;
            float size = 6f;
            for (int i = 0; i < n; i++)
            {
                int chevron = n - 1 - i;
                float cx = right - size - chevron * (size + 3f);
                bool lit = lifeKills >= i + 1;
                bool threshold = cfg != null && StreakTray.IsThreshold(cfg, i + 1);
                _pipBuf[i] = AmmoPipDraw.At(cx, 0f, size, size,
                    TileRules.PipColour(lit, threshold), TileTuning.PipDepth, 1f);
            }

            Pips.SetPips(_pipBuf, n);
        }

        // A live toast takes the label over; otherwise it shows the next-level words. The text
        // is only set when the shown string changes, and the strip is laid out again when the
        // text or the font size changes.
        private void DrawLabel(int lifeKills, int total, float now)
        {
            string words;
            Color color;
            if (ToastShowing(now))
            {
                words = _toast;
                color = BlockStyle.DangerText;
            }
            else
            {
                words = StreakTray.NextLabel(lifeKills, total);
                color = _colLabel;
            }

            bool labelChanged = !ReferenceEquals(words, _labelShown);
            if (labelChanged)
            {
                _labelShown = words;
                Label.SetText(words);
            }

            if (_labelColor != color)
            {
                _labelColor = color;
                Label.color = color;
            }

            if (labelChanged || Label.fontSize != _labelMeasuredSize)
            {
                LayOutStrip(words);
            }
        }

        private void LayOutStrip(string words)
        {
            if (LabelPlate == null)
            {
                return;
            }

            _labelMeasuredSize = Label.fontSize;
            float advance = Mathf.Min(Label.GetPreferredValues(words).x, 220f);
            Label.ForceMeshUpdate(true, true);
            Bounds ink = Label.textBounds;

            // The ink in the chip's frame; an empty label reads as a zero-height line.
            float inkBottom = 6.5f + ink.min.y;
            float inkTop = 6.5f + ink.max.y;
            if (ink.size.y <= 0f)
            {
                inkTop = inkBottom = 6.5f;
            }

            // Ink dipping below the strip lifts the label.
            float lift = LabelLiftFor(inkBottom);
            if (lift != _labelLift)
            {
                _labelLift = lift;
                PlaceLabel(_labelPips);
            }

            // The strip block spans the label and the pips and grows upward to clear the ink.
            Rect rect = LabelStripRect(advance, _pipCount < 1 ? 12 : _pipCount);
            rect.yMax = StripTopFor(inkTop + lift);
            RectTransform strip = LabelPlate.rectTransform;
            strip.anchoredPosition = rect.position;
            strip.sizeDelta = rect.size;
            LabelPlate.Resnap();
        }

        public bool ToastShowing(float now) => _toast != null && now < _toastUntil;

        public void ClearToast()
        {
            _toast = null;
            _toastUntil = float.NegativeInfinity;
        }
    }
}
