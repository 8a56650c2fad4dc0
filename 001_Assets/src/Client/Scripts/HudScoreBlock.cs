using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The scoreboard: two team plates, each with its numeral and a
    /// progress row under it, and the match clock between them, plus a
    /// caption band above (mode tag and one label per team). The layout
    /// is solved from the measured widths of the clock and both numerals
    /// (<see cref="ScoreBlockLayout"/>) and glides between solutions
    /// (<see cref="ScoreBlockReflow"/>).
    ///
    /// A range round drops the team plates and rows and shows FIRING
    /// RANGE in the clock's place.
    /// </summary>
    public sealed partial class HudScoreBlock : MonoBehaviour, IHudPreview
    {
        public const string PanelName = "Score Block";
        public const string ModeTagRootName = "Mode Tag";
        public const string ClockName = "Clock";

        /// <summary>The time the preview readout is synthesised at.</summary>
        public const float PreviewEpoch = 1000f;

        private bool _built;
        private HudRoot _hud;

        private RectTransform _panel;
        private CanvasGroup _panelGroup;
        private TeamPlate _left;
        private TeamPlate _right;
        private RectTransform _clock;
        private BlockPlate _clockPlate;
        private BlockText _clockDigits;
        private TextMeshProUGUI _rangeLabel;

        private RectTransform _tagRoot;
        private CanvasGroup _tagGroup;
        private TextMeshProUGUI _modeTag;
        private TextMeshProUGUI _leftLabel;
        private TextMeshProUGUI _rightLabel;
        // One tab per caption, each sized from its own caption's width.
        private BlockPlate _tagTab;
        private BlockPlate _leftTab;
        private BlockPlate _rightTab;
        private string _tagTabText;
        private string _leftTabText;
        private string _rightTabText;
        private float _tagTabSize = -1f;
        private float _leftTabSize = -1f;
        private float _rightTabSize = -1f;
        // The width "10:00" takes in the clock's cell, remembered per
        // pixel scale so a scale change re-measures.
        private float _reserveWidth;
        private float _reserveScale = -1f;

        private readonly ScoreBlockModel _model = new ScoreBlockModel();
        private bool _styled;
        private bool _styleDirty = true;
        // Set by Preview so the next Apply resets the model to the live
        // reading.
        private bool _afterPreview;
        private ScoreBlockKind _kindShown;
        private int _usShown = -1;
        private bool _redGreen;
        private int _colourStamp = int.MinValue;
        private bool _rightOn;
        private int _leftShown = int.MinValue;
        private int _rightShown = int.MinValue;
        private int _clockSecondShown = int.MinValue;
        private HudCoreMotion.ClockState _clockStateShown;
        private bool _clockStateSet;
        private string _tagShown;
        private string _leftLabelShown;
        private string _rightLabelShown;
        private float _rangeLabelWidth = -1f;
        private float _rangeLabelMeasuredAt = -1f;

        // The layout. The solve reruns only when one of its inputs
        // changes; between solves only a running glide is re-placed.
        private ScoreBlockGeometry _geo;
        private ScoreBlockReflow _reflow;
        private float _geoScale = -1f;
        private float _geoClockW = -1f;
        private float _geoLeftW = -1f;
        private float _geoRightW = -1f;
        private bool _geoSet;

        // Per-frame scratch for the progress rows.
        private readonly AmmoPipDraw[] _progressBuf = new AmmoPipDraw[64];
        private readonly AmmoPipDraw[] _barBuf = new AmmoPipDraw[1];
        private readonly int[] _barTeam = new int[] { -1, -1 };

        /// <summary>
        /// Built into an existing player HUD, under the HUD's top layer.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            HudRoot.Built -= OnHudBuilt;
            HudRoot.Built += OnHudBuilt;
        }

        private static void OnHudBuilt(HudRoot hud, GameRunner runner)
        {
            if (hud == null || runner == null) return;
            if (runner.GetComponent<HudScoreBlock>() != null) return;
            runner.gameObject.AddComponent<HudScoreBlock>().Build(hud);
        }

        /// <summary>
        /// The Score piece's visibility rule, owned by the piece table.
        /// </summary>
        public static bool ShowsFor(GameConfig cfg)
        {
            return HudHardcore.Shows(HudPiece.Score, cfg);
        }

        public bool Built => _built;
        public ScoreBlockModel Model => _model;

        public RectTransform Panel => _panel;
        public CanvasGroup PanelGroup => _panelGroup;
        public TeamPlate Left => _left;
        public TeamPlate Right => _right;
        public RectTransform Clock => _clock;
        public BlockPlate ClockPlate => _clockPlate;
        public BlockText ClockDigits => _clockDigits;
        public TextMeshProUGUI RangeLabel => _rangeLabel;
        public RectTransform ModeTagRoot => _tagRoot;
        public TextMeshProUGUI ModeTag => _modeTag;
        public TextMeshProUGUI LeftLabel => _leftLabel;
        public TextMeshProUGUI RightLabel => _rightLabel;
        /// <summary>The mode-tag's own tab.</summary>
        public BlockPlate ModeTagTab => _tagTab;
        /// <summary>The left caption's own tab.</summary>
        public BlockPlate LeftTab => _leftTab;
        public BlockPlate RightTab => _rightTab;

        /// <summary>
        /// The scoreboard's geometry as currently placed.
        /// </summary>
        public ScoreBlockGeometry Geometry => _geo;
        /// <summary>
        /// Where the layout settles once any glide is over.
        /// </summary>
        public ScoreBlockGeometry TargetGeometry => _reflow.Target;
        /// <summary>
        /// True while the plates are gliding to a new settle.
        /// </summary>
        public bool Reflowing => _reflow.Moving;

        /// <summary>What is on the board right now.</summary>
        public ScoreBlockKind KindShown => _kindShown;
        /// <summary>
        /// The colour-blind rule painted into the block.
        /// </summary>
        public bool RedGreenShown => _redGreen;

        public string PreviewKey => "score";

        /// <summary>
        /// Build the strip. A second call with the block already built
        /// does nothing.
        /// </summary>
        public void Build(HudRoot hud)
        {
            if (_built || hud == null) return;
            RectTransform top = hud.SafeLayer(HudLayer.Top);
            if (top == null) return;
            _hud = hud;

            _panel = hud.CreateGroup(top, PanelName);
            HudLanes.Slot(HudLanes.Lane.ScoreBlock).ApplyTo(_panel);
            _panelGroup = _panel.gameObject.AddComponent<CanvasGroup>();
            _panelGroup.interactable = false;
            _panelGroup.blocksRaycasts = false;

            _left = NewTeam(hud, "Team Left", left: true);
            _right = NewTeam(hud, "Team Right", left: false);

            // The middle. Its width comes out of the layout
            // (ScoreBlockGeometry.ClockWidth).
            _clock = hud.CreateGroup(_panel, ClockName);
            HudRoot.Anchor(_clock,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                Vector2.zero, new Vector2(ScoreBlockTuning.ClockPad, 60f));
            // The clock gets its own canvas, sharing the top layer's
            // shader channels.
            Canvas clockBlock = _clock.gameObject.AddComponent<Canvas>();
            clockBlock.overrideSorting = false;
            Canvas topOverlay = hud.LayerCanvas(HudLayer.Top);
            if (topOverlay != null)
            {
                clockBlock.additionalShaderChannels =
                    topOverlay.additionalShaderChannels;
            }
            RectTransform plateTrack = hud.CreateGroup(_clock, "Clock Plate");
            HudRoot.Stretch(plateTrack);
            _clockPlate = plateTrack.gameObject.AddComponent<BlockPlate>();
            _clockPlate.Set(BlockStyle.Slate, 3f, 3f);
            RectTransform digitsTrack = hud.CreateGroup(_clock, "Clock Digits");
            HudRoot.Stretch(digitsTrack);
            _clockDigits = digitsTrack.gameObject.AddComponent<BlockText>();
            _clockDigits.Cell = BlockStyle.Num;
            _clockDigits.Alignment = TextAnchor.MiddleCenter;
            _clockDigits.Swatch = BlockSwatch.From(
                ScoreBlockRules.ClockDigitColour(HudCoreMotion.ClockState.Normal));

            // "FIRING RANGE", shown in the clock's place in a range round.
            _rangeLabel = hud.CreateText(_clock, "Range Label",
                ScoreBlockTuning.RangeLabelSize,
                TextAlignmentOptions.Center, BlockStyle.Text, "FIRING RANGE");
            _rangeLabel.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            _rangeLabel.characterSpacing = ScoreBlockTuning.RangeLabelTracking;
            HudRoot.Stretch(_rangeLabel.rectTransform);
            _rangeLabel.gameObject.SetActive(false);

            // The captions ride their own band above the panel.
            _tagRoot = hud.CreateGroup(top, ModeTagRootName);
            HudLanes.Slot(HudLanes.Lane.ModeTag).ApplyTo(_tagRoot);
            _tagGroup = _tagRoot.gameObject.AddComponent<CanvasGroup>();
            // The caption band is presentation, never a control.
            _tagGroup.interactable = false;
            _tagGroup.blocksRaycasts = false;
            float bandH = HudLanes.ModeTagBand.Height;

            // Each caption's tab, sized in SizeTab from that caption's
            // own width. Created before the captions, so they draw
            // behind them.
            _tagTab = NewTab(hud, "Mode Tag Tab", new Vector2(0.5f, 0.5f));
            _leftTab = NewTab(hud, "Left Label Tab", new Vector2(0f, 0.5f));
            _rightTab = NewTab(hud, "Right Label Tab", new Vector2(1f, 0.5f));

            _modeTag = NewCaption(hud, "Mode Tag Text",
                ScoreBlockTuning.ModeTagSize,
                ScoreBlockTuning.ModeTagTracking, TextAlignmentOptions.Center,
                ScoreBlockRules.ModeTagColour);
            HudRoot.Stretch(_modeTag.rectTransform);

            // Each label sits above its own team's plate; ApplyGeometry
            // moves it with the plate.
            _leftLabel = NewCaption(hud, "Left Label",
                ScoreBlockTuning.LabelSize, ScoreBlockTuning.LabelTracking,
                TextAlignmentOptions.Left, BlockStyle.Text);
            HudRoot.Anchor(_leftLabel.rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, new Vector2(200f, bandH));
            _rightLabel = NewCaption(hud, "Right Label",
                ScoreBlockTuning.LabelSize, ScoreBlockTuning.LabelTracking,
                TextAlignmentOptions.Right, BlockStyle.Text);
            HudRoot.Anchor(_rightLabel.rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(1f, 0.5f),
                Vector2.zero, new Vector2(200f, bandH));

            // Hidden until the first valid readout.
            _panel.gameObject.SetActive(false);
            _tagRoot.gameObject.SetActive(false);
            _built = true;
        }

        /// <summary>
        /// One team's plate, side bar, numeral and progress row with its
        /// backing.
        /// </summary>
        private TeamPlate NewTeam(HudRoot hud, string name, bool left)
        {
            var team = new TeamPlate();

            // The progress backing first, so it draws behind the plate.
            RectTransform backing = hud.CreateGroup(_panel,
                left ? "Progress Left Backing" : "Progress Right Backing");
            HudRoot.Anchor(backing, new Vector2(0.5f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, -60f),
                new Vector2(0f, 9f));
            team.ProgressBacking = backing.gameObject.AddComponent<BlockPlate>();
            team.ProgressBacking.raycastTarget = false;
            team.ProgressBacking.Set(ScoreBlockRules.ProgressBackingSwatch,
                0f, 0f);

            team.Root = hud.CreateGroup(_panel, name);
            HudRoot.Anchor(team.Root, new Vector2(0.5f, 1f), new Vector2(0f, 1f),
                Vector2.zero, new Vector2(ScoreBlockTuning.TeamMinWidth, 60f));
            RectTransform teamPlateTrack = hud.CreateGroup(team.Root, "Plate");
            HudRoot.Stretch(teamPlateTrack);
            team.Plate = teamPlateTrack.gameObject.AddComponent<BlockPlate>();
            team.Plate.Set(BlockStyle.Slate, 3f, 3f);

            RectTransform sideBarTrack = hud.CreateGroup(team.Root, "Side Bar");
            HudRoot.Stretch(sideBarTrack);
            team.SideBar = sideBarTrack.gameObject.AddComponent<AmmoStripGraphic>();

            // The numeral sits at the plate's edge nearest the centre.
            Vector2 centreEdge = left ? new Vector2(1f, 0.5f) : new Vector2(0f, 0.5f);
            team.Numeral = hud.CreateGroup(team.Root,
                left ? "Us Score" : "Them Score");
            HudRoot.Anchor(team.Numeral, centreEdge, centreEdge,
                Vector2.zero, new Vector2(ScoreBlockTuning.TeamMinWidth, 60f));
            RectTransform digitsTrack = hud.CreateGroup(team.Numeral, "Digits");
            HudRoot.Stretch(digitsTrack);
            team.Digits = digitsTrack.gameObject.AddComponent<BlockText>();
            team.Digits.Cell = BlockStyle.Num;
            team.Digits.Alignment = left ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;

            // The progress row, hanging under the plate.
            RectTransform progressTrack = hud.CreateGroup(_panel,
                left ? "Progress Left" : "Progress Right");
            HudRoot.Anchor(progressTrack,
                new Vector2(0.5f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, -63f), new Vector2(0f, 6f));
            team.Progress = progressTrack.gameObject.AddComponent<AmmoStripGraphic>();
            return team;
        }

        /// <summary>
        /// A band caption: size, tracking, alignment, colour and the
        /// HUD font's material.
        /// </summary>
        private TextMeshProUGUI NewCaption(HudRoot hud, string name,
            float size, float tracking, TextAlignmentOptions align,
            Color colour)
        {
            TextMeshProUGUI label = hud.CreateText(_tagRoot, name, size, align,
                colour, "");
            label.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            label.characterSpacing = tracking;
            if (hud.Font != null && hud.Font.material != null)
                label.fontSharedMaterial = hud.Font.material;
            return label;
        }

        /// <summary>
        /// One caption tab: centred on the band with the given pivot,
        /// hidden until SizeTab shows it.
        /// </summary>
        private BlockPlate NewTab(HudRoot hud, string name, Vector2 pivot)
        {
            RectTransform track = hud.CreateGroup(_tagRoot, name);
            HudRoot.Anchor(track, new Vector2(0.5f, 0.5f), pivot,
                Vector2.zero,
                new Vector2(0f, HudLanes.ModeTagBand.Height));
            var tab = track.gameObject.AddComponent<BlockPlate>();
            tab.raycastTarget = false;
            tab.Set(BlockStyle.Slate, 3f, 3f);
            track.gameObject.SetActive(false);
            return tab;
        }

        // The panel and the caption band live in the HUD's top layer,
        // outside this object, so they are destroyed here.
        private void OnDestroy()
        {
            if (!Application.isPlaying) return;
            if (_panel != null) Destroy(_panel.gameObject);
            if (_tagRoot != null) Destroy(_tagRoot.gameObject);
        }

        private void Update()
        {
            if (!_built) return;
            // A held preview keeps the board as it is.
            if (HudPreviews.Holding) return;
            HudReadout r;
            HudReader.Frame(out r);
            Apply(in r);
        }

        public void Apply(in HudReadout r)
        {
            if (!_built) return;
            // The first frame after a preview re-learns the live reading.
            if (_afterPreview)
            {
                _afterPreview = false;
                _model.Reset();
                _styleDirty = true;
            }

            if (_model.Observe(in r))
                UiFeedback.Emit(UiCue.CountdownTick, r.ClockShown);

            Draw(in r);
        }

        public void Preview(in HudPose pose, float tSeconds)
        {
            if (!_built) return;
            HudReadout r = HudReadout.FromPose(
                in pose, PreviewEpoch, PreviewEpoch);
            // The pose is staged frame-local; the next Apply restores the
            // live state.
            _model.Stage(in r);
            _afterPreview = true;
            _styleDirty = true;
            Draw(in r);
        }

        /// <summary>
        /// Put the frame's numbers onto the board. Assumes the block
        /// is built.
        /// </summary>
        private void Draw(in HudReadout r)
        {
            bool valid = r.Valid;
            HudWrite.Active(_panel.gameObject, valid);
            // The caption band shares the panel's visibility.
            HudWrite.Active(_tagRoot.gameObject, valid);
            if (!valid) return;

            ScoreBlockKind kind = ScoreBlockRules.KindOf(r);
            int us = ScoreBlockRules.UsTeam(r);
            bool rightOn = ScoreBlockRules.RightShows(r);
            int colour = ColourVision.Stamp;
            if (colour != _colourStamp)
            {
                _colourStamp = colour;
                _styleDirty = true;
            }

            // Restyle only on a change of shape, team, right side or
            // colour setting.
            if (!_styled || _styleDirty
                || kind != _kindShown || us != _usShown
                || rightOn != _rightOn)
            {
                Restyle(kind, us, rightOn);
            }

            // Only a change rebuilds the glyphs.
            bool range = kind == ScoreBlockKind.Range;
            if (!range)
            {
                int leftValue = ScoreBlockRules.LeftValue(r);
                int rightValue = ScoreBlockRules.RightValue(r);
                if (leftValue != _leftShown)
                {
                    _leftShown = leftValue;
                    _left.Digits.SetText(
                        HudAmmoBlock.NumberText(leftValue < 0 ? 0 : leftValue));
                }
                if (rightValue != _rightShown)
                {
                    _rightShown = rightValue;
                    _right.Digits.SetText(
                        HudAmmoBlock.NumberText(rightValue < 0 ? 0 : rightValue));
                }
                int second = r.ClockShown;
                if (second != _clockSecondShown)
                {
                    _clockSecondShown = second;
                    _clockDigits.SetText(ScoreBlockRules.ClockText(second));
                }
                // The clock's state paints the plate and the digits.
                if (!_clockStateSet || r.Clock != _clockStateShown)
                {
                    _clockStateSet = true;
                    _clockStateShown = r.Clock;
                    _clockPlate.Swatch = ScoreBlockRules.ClockSwatch(r.Clock);
                    _clockDigits.Swatch = BlockSwatch.From(
                        ScoreBlockRules.ClockDigitColour(r.Clock));
                }
            }
            else if (_rangeLabel.fontSize != _rangeLabelMeasuredAt)
            {
                // Re-measured only when the font size changes; ceil so
                // the measure is never short by a fraction.
                _rangeLabelMeasuredAt = _rangeLabel.fontSize;
                _rangeLabelWidth = Mathf.Ceil(
                    _rangeLabel.GetPreferredValues(_rangeLabel.text,
                        10000f, 100f).x);
            }

            // The layout's inputs: pixel scale, clock width and both
            // numerals' widths.
            float scale = PixelScale();
            float clockW;
            float leftReach = 0f;
            float rightReach = 0f;
            if (range)
            {
                clockW = _rangeLabelWidth;
            }
            else
            {
                var digitsTo = new PixelGrid(scale, 0f, 0f);
                if (scale != _reserveScale)
                {
                    _reserveScale = scale;
                    _reserveWidth = BlockTextMesh.WidthOf("10:00",
                        BlockStyle.Num, digitsTo);
                }
                clockW = ScoreBlockRules.ClockLayoutWidth(_reserveWidth,
                    BlockTextMesh.WidthOf(_clockDigits.Text, BlockStyle.Num, digitsTo));
                leftReach = BlockTextMesh.WidthOf(_left.Digits.Text, BlockStyle.Num, digitsTo);
                rightReach = BlockTextMesh.WidthOf(_right.Digits.Text, BlockStyle.Num, digitsTo);
            }
            if (!_geoSet || scale != _geoScale
                || clockW != _geoClockW
                || leftReach != _geoLeftW || rightReach != _geoRightW
                || kind != _reflow.Target.Kind)
            {
                // Within a shape at a steady scale the new solve glides
                // when the rules allow it; otherwise it snaps.
                bool glide = _geoSet && scale == _geoScale
                    && kind == _reflow.Target.Kind
                    && ScoreBlockRules.ReflowGlides(
                        _geoClockW, _geoLeftW, _geoRightW,
                        clockW, leftReach, rightReach);
                _geoSet = true;
                _geoScale = scale;
                _geoClockW = clockW;
                _geoLeftW = leftReach;
                _geoRightW = rightReach;
                ScoreBlockGeometry next = ScoreBlockLayout.Solve(
                    kind, clockW, leftReach, rightReach);
                if (glide)
                    _reflow.Glide(in _geo, in next, r.Now,
                        ScoreBlockRules.ReflowSeconds);
                else
                    _reflow.Snap(in next);
                _geo = _reflow.At(r.Now);
                ApplyGeometry();
            }
            else if (_reflow.Moving)
            {
                _geo = _reflow.At(r.Now);
                ApplyGeometry();
            }

            // A range frame has no mode tag.
            string tag = range ? "" : ScoreBlockRules.ModeTag(r.Rules, r.Limit);
            if (!ReferenceEquals(tag, _tagShown))
            {
                _tagShown = tag;
                _modeTag.text = tag;
            }
            string left = ScoreBlockRules.LeftLabel(r);
            string right = ScoreBlockRules.RightLabel(r);
            if (!ReferenceEquals(left, _leftLabelShown))
            {
                _leftLabelShown = left;
                _leftLabel.text = left;
            }
            if (!ReferenceEquals(right, _rightLabelShown))
            {
                _rightLabelShown = right;
                _rightLabel.text = right;
            }

            // Each tab matches its own caption's measured width.
            SizeTab(_tagTab, _modeTag,
                ref _tagTabText, ref _tagTabSize);
            SizeTab(_leftTab, _leftLabel,
                ref _leftTabText, ref _leftTabSize);
            SizeTab(_rightTab, _rightLabel,
                ref _rightTabText, ref _rightTabSize);

            if (range)
            {
                HudWrite.Scale(_clock, 1f);
                HudWrite.Scale(_clockDigits.rectTransform, 1f);
                return;
            }

            // The progress rows, both filled through the one buffer.
            int leftCount = ScoreBlockRules.FillProgress(_leftShown,
                r.Limit, in _geo, true,
                ScoreBlockRules.ProgressColour(kind, true, us, _redGreen),
                _progressBuf);
            _left.Progress.SetPips(_progressBuf, leftCount);
            int rightCount = rightOn
                ? ScoreBlockRules.FillProgress(_rightShown, r.Limit,
                    in _geo, false,
                    ScoreBlockRules.ProgressColour(kind, false,
                        1 - us, _redGreen), _progressBuf)
                : 0;
            _right.Progress.SetPips(_progressBuf, rightCount);

            // The numerals' score pulse.
            float now = r.Now;
            HudWrite.Scale(_left.Numeral, _model.LeftScale(now));
            HudWrite.Scale(_right.Numeral, _model.RightScale(now));

            HudWrite.Scale(_clock, 1f);
            // The clock digits' pulse.
            HudWrite.Scale(_clockDigits.rectTransform,
                ScoreBlockRules.ClockPulseLive(r));
        }

        /// <summary>
        /// Show and size one caption's tab from that caption's own words.
        /// The tab shows only while its caption is active and non-empty;
        /// its width changes only when the text or font size does.
        /// </summary>
        private static void SizeTab(BlockPlate tab, TextMeshProUGUI words,
            ref string text, ref float size)
        {
            if (tab == null || words == null) return;
            bool shown = words.gameObject.activeSelf
                && !string.IsNullOrEmpty(words.text);
            HudWrite.Active(tab.gameObject, shown);
            if (!shown) return;
            string now = words.text;
            if (string.Equals(now, text) && words.fontSize == size) return;
            text = now;
            size = words.fontSize;
            float preferred = words.GetPreferredValues(now,
                10000f, 100f).x;
            float width = ScoreBlockRules.TabWidth(preferred);
            var r = tab.rectTransform;
            if (r.sizeDelta.x != width)
                r.sizeDelta = new Vector2(width, r.sizeDelta.y);
            tab.Resnap();
        }

        /// <summary>
        /// The pixel size in panel units: the host canvas's scale factor,
        /// corrected by the panel's scale relative to the canvas.
        /// </summary>
        private float PixelScale()
        {
            Canvas canvas = _hud != null ? _hud.Canvas : null;
            if (canvas == null) return 1f;
            float rootScale = PixelSnap.SaneScale(canvas.scaleFactor);
            var canvasRect = canvas.transform as RectTransform;
            if (canvasRect == null) return rootScale;
            float canvasLocal = canvasRect.lossyScale.x;
            float panelLocal = _panel.lossyScale.x;
            if (!(canvasLocal > 0f) || !(panelLocal > 0f)) return rootScale;
            return PixelSnap.SaneScale(panelLocal / canvasLocal * rootScale);
        }

        /// <summary>
        /// The chrome the kind answers to, on a change only: a range
        /// round hides the team plates, rows and captions and shows
        /// FIRING RANGE; otherwise both plates are painted.
        /// </summary>
        private void Restyle(ScoreBlockKind kind, int us, bool rightOn)
        {
            _styled = true;
            _styleDirty = false;
            _kindShown = kind;
            _usShown = us;
            _rightOn = rightOn;
            _redGreen = ColourVision.RedGreen;
            _clockStateSet = false;
            _geoSet = false;
            bool range = kind == ScoreBlockKind.Range;
            HudWrite.Active(_left.Root.gameObject, !range);
            HudWrite.Active(_right.Root.gameObject, !range && rightOn);
            HudWrite.Active(_left.Progress.gameObject, !range);
            HudWrite.Active(_right.Progress.gameObject, !range && rightOn);
            HudWrite.Active(_left.ProgressBacking.gameObject, !range);
            HudWrite.Active(_right.ProgressBacking.gameObject, !range && rightOn);
            HudWrite.Active(_clockDigits.gameObject, !range);
            HudWrite.Active(_rangeLabel.gameObject, range);
            HudWrite.Active(_modeTag.gameObject, !range);
            HudWrite.Active(_leftLabel.gameObject, !range);
            HudWrite.Active(_rightLabel.gameObject, !range && rightOn);
            if (range)
            {
                _clockPlate.Swatch = BlockStyle.Slate;
                _rangeLabel.color = BlockStyle.Text;
                return;
            }

            int them = 1 - us;
            if (kind == ScoreBlockKind.Teams)
            {
                // Each plate wears its team's swatch.
                StylePlate(_left, ScoreBlockRules.TeamPlateSwatch(us, _redGreen),
                    _redGreen, us, true);
                StylePlate(_right, ScoreBlockRules.TeamPlateSwatch(them, _redGreen),
                    _redGreen, them, false);
            }
            else
            {
                // Without teams the left plate is yours, the right plain.
                StylePlate(_left, ScoreBlockRules.YouSwatch,
                    false, -1, true);
                StylePlate(_right, BlockStyle.Slate,
                    false, -1, false);
            }
            _leftLabel.color = ScoreBlockRules.LabelColour(kind, us);
            _rightLabel.color = ScoreBlockRules.LabelColour(kind, them);
        }

        /// <summary>
        /// Place the clock, the plates, the progress rows and their
        /// backings, and the side captions with their tabs where the
        /// current geometry puts them.
        /// </summary>
        private void ApplyGeometry()
        {
            ScoreBlockGeometry g = _geo;
            float clockHeight = 60f;
            _clock.sizeDelta = new Vector2(g.ClockWidth, clockHeight);
            if (!g.HasTeams) return;

            PlaceTeam(_left, g.LeftPlateX, in g, left: true);
            PlaceTeam(_right, g.RightPlateX, in g, left: false);

            PlaceRow(_left.Progress, g.LeftProgressX, in g);
            PlaceRow(_right.Progress, g.RightProgressX, in g);

            PlaceBacking(_left.ProgressBacking,
                ScoreBlockRules.ProgressBackingRect(in g, left: true));
            PlaceBacking(_right.ProgressBacking,
                ScoreBlockRules.ProgressBackingRect(in g, left: false));

            // Each tab sits on its team's outer edge; the caption is
            // inset from it by the tab's pad.
            float pad = ScoreBlockTuning.TabPadX;
            if (pad < 0f) pad = 0f;
            float tabLeftEdge = g.LeftPlateX;
            float tabRightEdge = g.RightPlateX + g.TeamWidth;
            _leftTab.rectTransform.anchoredPosition = new Vector2(tabLeftEdge, 0f);
            _rightTab.rectTransform.anchoredPosition = new Vector2(tabRightEdge, 0f);
            _leftLabel.rectTransform.anchoredPosition = new Vector2(tabLeftEdge + pad, 0f);
            _rightLabel.rectTransform.anchoredPosition = new Vector2(tabRightEdge - pad, 0f);
        }

        private static void PlaceRow(AmmoStripGraphic row, float x,
            in ScoreBlockGeometry g)
        {
            RectTransform r = row.rectTransform;
            r.anchoredPosition = new Vector2(x, -63f);
            r.sizeDelta = new Vector2(g.ProgressWidth, 6f);
        }

        private static void PlaceBacking(BlockPlate backing, Rect r)
        {
            if (backing == null) return;
            RectTransform t = backing.rectTransform;
            var pos = new Vector2(r.xMin, r.yMax);
            if (t.anchoredPosition != pos) t.anchoredPosition = pos;
            if (t.sizeDelta != r.size) t.sizeDelta = r.size;
        }

        /// <summary>
        /// One team's block on the strip: the plate and its side bar, the
        /// numeral, the progress row and the row's backing.
        /// </summary>
        public sealed class TeamPlate
        {
            public RectTransform Root;
            public BlockPlate Plate;
            public AmmoStripGraphic SideBar;
            /// <summary>
            /// The numeral's group, at the plate's edge nearest the centre.
            /// </summary>
            public RectTransform Numeral;
            /// <summary>
            /// The numeral's digits (BlockStyle.Num).
            /// </summary>
            public BlockText Digits;
            public AmmoStripGraphic Progress;
            /// <summary>
            /// The backing bar under this team's progress row.
            /// </summary>
            public BlockPlate ProgressBacking;
        }
    }
}
