/*
 * Builds and drives the bottom-right ammunition panel. A load-time hook adds one component to the
 * runner when the HUD is built; Build creates the panel's hierarchy once and leaves it hidden;
 * then Update reads a HudReadout each frame and passes it through Apply to Draw. AmmoBlockModel
 * holds the motion state and fills the pip buffers, and AmmoBlockRules decides which parts show.
 * Preview stages the model from a pose instead of observing it, so the next live Apply resets the
 * model first. Draw remembers what it last wrote, so text and swatches change only when the
 * readout does.
 */
using System.Globalization;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The ammunition block, bottom right: the rounds in the magazine as a kicking numeral,
    /// the reserve beside it, the sight label (RELOADING while reloading) above, and under
    /// them the magazine strip or the reload row. AmmoBlockModel decides the motion,
    /// AmmoBlockRules what shows, AmmoBlockLayout where. Hardcore hides it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HudAmmoBlock : MonoBehaviour, IHudPreview
    {
        public const string PanelName = "Ammo Panel";
        public const float PreviewEpoch = 1000f;
        public const float ReserveSize = 26f;
        public const float LabelSize = 18f;
        public const float LabelTracking = 3f;

        /// <summary>
        /// Sizes the cache at 1000 entries, for counts 0 through 999.
        /// </summary>
        public const int NumberCacheMax = 999;
        static readonly string[] Numbers = new string[NumberCacheMax + 1];

        /// <summary>A count as the HUD's numerals print it, cached up to NumberCacheMax.</summary>
        public static string NumberText(int n)
        {
            // Negative counts and counts past the cache are formatted again on every call.
            if (n < 0 || n > NumberCacheMax) return n.ToString(CultureInfo.InvariantCulture);
            // Fills the slot on first use, so NumberText(30) builds "30" once and returns that
            // same string afterwards.
            return Numbers[n] ?? (Numbers[n] = n.ToString(CultureInfo.InvariantCulture));
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Removing the handler before adding it keeps a second Register call from subscribing
            // it twice.
            HudRoot.Built -= OnHudBuilt;
            HudRoot.Built += OnHudBuilt;
        }

        static void OnHudBuilt(HudRoot hud, GameRunner runner)
        {
            if (hud == null || runner == null) return;
            // One block per runner: a later Built event for the same runner adds nothing.
            if (runner.GetComponent<HudAmmoBlock>() != null) return;
            // Build takes a hardcore flag, so the block is built in every case but hidden when the
            // config's hardcore rules drop the ammo piece.
            runner.gameObject.AddComponent<HudAmmoBlock>().Build(hud, !ShowsFor(runner.Config));
        }

        public static bool ShowsFor(Solrivio.Sim.GameConfig cfg)
        {
            return HudHardcore.Shows(HudPiece.Ammo, cfg);
        }

        bool _built;
        bool _showAmmo = true;
        /// <summary>
        /// Set by Preview so that the next live Apply resets the model staged for the preview.
        /// </summary>
        bool _afterPreview;
        readonly AmmoBlockModel _model = new AmmoBlockModel();

        RectTransform _panel;
        CanvasGroup _group;
        RectTransform _content;
        BlockPlate _plate;
        RectTransform _numeral;
        BlockText _digits;
        TextMeshProUGUI _reserve;
        TextMeshProUGUI _label;
        AmmoStripGraphic _strip, _stripLive, _row, _rowLive;
        CanvasGroup _rowGroup;

        /// <summary>
        /// The sentinels can't equal a real readout, so the first Draw always writes the text;
        /// _dangerShown uses -1 for the same reason.
        /// </summary>
        int _magShown = int.MinValue;
        int _reserveShown = int.MinValue;
        int _dangerShown = -1;
        string _labelShown;
        HudBlinkKind _blink = HudBlinkKind.Steady;
        /// <summary>
        /// The time the current blink kind began, so each blink's phase starts from zero.
        /// </summary>
        float _blinkSince;

        /// <summary>
        /// The magazine strip and the reload row both fill these same two buffers during Draw.
        /// </summary>
        readonly AmmoPipDraw[] _baseBuf = new AmmoPipDraw[AmmoBlockModel.BaseCapacity];
        readonly AmmoPipDraw[] _liveBuf = new AmmoPipDraw[AmmoBlockModel.LiveCapacity];

        public AmmoBlockModel Model => _model;
        public bool Built => _built;
        public bool ShowsAmmo => _showAmmo;
        public RectTransform Panel => _panel;
        public CanvasGroup PanelGroup => _group;
        public BlockText Digits => _digits;
        public TextMeshProUGUI Reserve => _reserve;
        public TextMeshProUGUI Label => _label;
        public AmmoStripGraphic Strip => _strip;
        public AmmoStripGraphic ReloadRow => _row;
        public int MagShown => _magShown;
        public string PreviewKey => "ammo";

        public void Build(HudRoot hud, bool hardcore)
        {
            // Build runs at most once; it leaves _built false if the bottom safe layer is missing,
            // so it can be called again.
            if (_built || hud == null) return;
            RectTransform root = hud.SafeLayer(HudLayer.Bottom);
            if (root == null) return;
            _showAmmo = !hardcore;

            _panel = hud.CreateGroup(root, PanelName);
            HudLanes.Slot(HudLanes.Lane.AmmoPlate).ApplyTo(_panel);
            _group = _panel.gameObject.AddComponent<CanvasGroup>();
            // The panel never takes pointer input or blocks raycasts meant for UI beneath it.
            _group.interactable = false;
            _group.blocksRaycasts = false;

            RectTransform plateRt = hud.CreateGroup(_panel, "Plate");
            HudRoot.Stretch(plateRt);
            _plate = plateRt.gameObject.AddComponent<BlockPlate>();
            _plate.Set(BlockStyle.Slate, 3f, 3f);

            // What slides on a gun change.
            _content = hud.CreateGroup(_panel, "Content");
            HudRoot.Stretch(_content);

            _numeral = hud.CreateGroup(_content, "Mag");
            // The right-middle pivot pins the numeral's right edge, so extra digits grow leftward
            // toward the label's side.
            HudRoot.Anchor(_numeral, Vector2.zero, new Vector2(1f, 0.5f),
                new Vector2(AmmoBlockLayout.NumeralRightX, AmmoBlockLayout.Row2Middle),
                new Vector2(AmmoBlockLayout.NumeralBoxWidth, AmmoBlockLayout.NumeralHeight));
            RectTransform digitsRt = hud.CreateGroup(_numeral, "Mag Digits");
            HudRoot.Stretch(digitsRt);
            _digits = digitsRt.gameObject.AddComponent<BlockText>();
            _digits.Cell = BlockStyle.Num;
            _digits.Alignment = TextAnchor.MiddleRight;
            _digits.Swatch = BlockSwatch.From(AmmoBlockRules.PipLit);

            _reserve = hud.CreateText(_content, "Reserve", ReserveSize, TextAlignmentOptions.Right, hud.ColorDim);
            // The reserve spans from 4 units right of the numeral's right edge to its own right
            // edge.
            HudRoot.Anchor(_reserve.rectTransform, Vector2.zero, new Vector2(1f, 0.5f),
                new Vector2(AmmoBlockLayout.ReserveRightX, AmmoBlockLayout.Row2Middle),
                new Vector2(AmmoBlockLayout.ReserveRightX - AmmoBlockLayout.NumeralRightX - 4f, AmmoBlockLayout.Row2Top - AmmoBlockLayout.Row2Bottom));

            _label = hud.CreateText(_content, "Label", LabelSize, TextAlignmentOptions.Left, hud.ColorText);
            _label.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            _label.characterSpacing = LabelTracking;
            HudRoot.Anchor(_label.rectTransform, Vector2.zero, new Vector2(0f, 0.5f),
                new Vector2(AmmoBlockLayout.Inset, AmmoBlockLayout.Row1Middle),
                new Vector2(AmmoBlockLayout.LabelRoom, AmmoBlockLayout.Row1Top - AmmoBlockLayout.Row1Bottom));

            // Each row is a pair of graphics on the same rect: a base layer and a live layer drawn
            // over it.
            _strip = NewRow(hud, "Mag Strip");
            _stripLive = NewRow(hud, "Mag Strip Live");
            _row = NewRow(hud, "Reload Row");
            _rowLive = NewRow(hud, "Reload Row Live");
            // This CanvasGroup sits on the base reload-row graphic and carries the fade after a
            // reload ends.
            _rowGroup = _row.gameObject.AddComponent<CanvasGroup>();
            _rowGroup.interactable = false;
            _rowGroup.blocksRaycasts = false;

            // Hidden until Draw finds a valid readout and a nonzero visibility.
            _group.alpha = 0f;
            _panel.gameObject.SetActive(false);
            _built = true;
        }

        AmmoStripGraphic NewRow(HudRoot hud, string name)
        {
            RectTransform rt = hud.CreateGroup(_content, name);
            HudRoot.Anchor(rt, Vector2.zero, Vector2.zero,
                new Vector2(AmmoBlockLayout.Inset, AmmoBlockLayout.StripBottom),
                new Vector2(AmmoBlockLayout.StripRoom, AmmoBlockLayout.StripTop - AmmoBlockLayout.StripBottom));
            return rt.gameObject.AddComponent<AmmoStripGraphic>();
        }

        void OnDestroy()
        {
            // The panel is parented under the HUD layer, not this object, so it must be destroyed
            // here or it would outlive the component.
            if (_panel != null && Application.isPlaying) Destroy(_panel.gameObject);
        }

        void Update()
        {
            // While a preview holds, the live frame is not read, so the posed picture stays on
            // screen.
            if (!_built || HudPreviews.Holding) return;
            HudReadout r;
            HudReader.Frame(out r);
            Apply(in r);
        }

        public void Apply(in HudReadout r)
        {
            if (!_built) return;
            if (_afterPreview)
            {
                _afterPreview = false;
                _model.Reset();
            }
            _model.Observe(in r);
            Draw(in r, _showAmmo);
        }

        public void Preview(in HudPose pose, float tSeconds)
        {
            if (!_built) return;
            // The preview readout uses PreviewEpoch for both time arguments.
            HudReadout r = HudReadout.FromPose(in pose, PreviewEpoch, PreviewEpoch);
            _model.Stage(in r, tSeconds);
            _afterPreview = true;
            // Previews draw regardless of the hardcore setting.
            Draw(in r, true);
        }

        void Draw(in HudReadout r, bool shows)
        {
            float now = r.Now;
            // An invalid readout or a hidden block forces the alpha to zero; otherwise the model's
            // visibility is multiplied by the gun-swap fade.
            float visibility = r.Valid && shows ? _model.Visibility * _model.SwapAlpha(now) : 0f;
            HudWrite.Alpha(_group, visibility);
            // The panel stays active only above half of one 8-bit alpha step (0.5/255, about
            // 0.002), that is, while the alpha would still round to a visible value.
            HudWrite.Active(_panel.gameObject, visibility > 0.5f / 255f);
            if (visibility <= 0f) return;

            Vector2 offset = _model.SwapOffset(now);
            // Assigns only on change, so a still frame doesn't dirty the layout.
            if (_content.anchoredPosition != offset) _content.anchoredPosition = offset;

            bool numbers = AmmoBlockRules.NumbersShow(in r);
            HudWrite.Active(_numeral.gameObject, numbers);
            HudWrite.Active(_reserve.gameObject, numbers);
            if (numbers)
            {
                if (r.Mag != _magShown)
                {
                    _magShown = r.Mag;
                    // Negative counts print as 0. _magShown keeps the raw value so the comparison
                    // still tracks the readout.
                    _digits.SetText(NumberText(r.Mag < 0 ? 0 : r.Mag));
                }
                if (r.Reserve != _reserveShown)
                {
                    _reserveShown = r.Reserve;
                    _reserve.SetText("/ " + NumberText(r.Reserve < 0 ? 0 : r.Reserve));
                }
                bool danger = AmmoBlockRules.DangerFace(in r);
                // The danger face is kept as 0 or 1 so it can be compared with the -1 sentinel.
                if ((danger ? 1 : 0) != _dangerShown)
                {
                    _dangerShown = danger ? 1 : 0;
                    _digits.Swatch = BlockSwatch.From(danger ? AmmoBlockRules.PipDanger : AmmoBlockRules.PipLit);
                }
                // The kick scales the numeral's parent rect, and the stretched digits follow it.
                HudWrite.Scale(_numeral, _model.Kick.Scale(now));
            }

            // A null label becomes empty. Because _labelShown starts null, the first frame still
            // writes the text.
            string label = AmmoBlockRules.LabelText(in r) ?? string.Empty;
            if (label != _labelShown)
            {
                _labelShown = label;
                _label.SetText(label);
            }

            bool magStrip = PlayerUiPrefs.MagStrip;
            int baseCount = 0, liveCount = 0;
            if (AmmoBlockRules.StripShows(in r, magStrip))
            {
                // The blink is used only on the last round of a magazine that holds more than one
                // round, and not during a reload.
                HudBlinkKind blink = r.Mag == 1 && r.MagSize > 1 && !r.Reloading ? HudBlinkKind.Last : HudBlinkKind.Steady;
                if (blink != _blink) { _blink = blink; _blinkSince = now; }
                _model.FillStrip(in r, HudBlink.Alpha(_blink, now - _blinkSince),
                    _baseBuf, out baseCount, _liveBuf, out liveCount);
            }
            // When the strip is hidden, both counts stay zero and the strip graphics are given no
            // pips.
            _strip.SetPips(_baseBuf, baseCount);
            _stripLive.SetPips(_liveBuf, liveCount);

            // The counts are zeroed again so that a row that isn't placed gets no pips rather than
            // the strip's counts.
            baseCount = 0; liveCount = 0;
            if (AmmoBlockRules.ReloadRowPlace(in r, magStrip))
                _model.FillReloadRow(in r, _baseBuf, out baseCount, _liveBuf, out liveCount);
            _row.SetPips(_baseBuf, baseCount);
            _rowLive.SetPips(_liveBuf, liveCount);
            // Fully opaque while reloading; otherwise the model's tail alpha fades the row out.
            HudWrite.Alpha(_rowGroup, r.Reloading ? 1f : _model.ReloadTailAlpha(now));
        }
    }
}
