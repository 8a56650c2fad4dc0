using System.Reflection;
using System.Collections.Generic;
using Solrivio.Game.Net;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The deploy card. While it is up it holds the middle of the screen as a panel: the mode
    /// name as block words, the map name, the win rule and a strip of keycaps naming the controls
    /// the match uses, above a call to action. A separate resume prompt shares the overlay layer.
    ///
    /// <para>Quiet by default: the card group starts at alpha 0 and the card stays inactive until
    /// its words are set. While a range card shows, the range score plate behind it is dimmed so
    /// two plates never stack.</para>
    ///
    /// <para>Preview poses carry <c>Deploy</c> as a bool field, read here by reflection once; a
    /// pose without it renders no card.</para>
    /// </summary>
    public sealed class HudDeployCard : MonoBehaviour, IHudPreview
    {
        public const string CardName = "Deploy Card";
        public const string PlateName = "Plate";
        public const string ModeName = "Mode";
        public const string MapName = "Map";
        public const string GoalName = "Goal";
        public const string StripName = "Controls";
        public const string CtaName = "Deploy Prompt";
        public const string ResumeName = "Resume Prompt";

        /// <summary>
        /// The most strip items the card lays out. The layout reads whatever count it is given up
        /// to this cap.
        /// </summary>
        public const int MaxControls = 16;

        private HudRoot _hud;
        private GameRunner _runner;
        private TuningPanel _tuning;
        private bool _built;
        private RectTransform _card;
        private CanvasGroup _cardGroup;
        private BlockPlate _plate;
        private BlockText _mode;
        private TMPro.TextMeshProUGUI _map;
        private TMPro.TextMeshProUGUI _goal;
        private RectTransform _strip;
        private RectTransform _cta;
        private CanvasGroup _ctaGroup;
        private BlockText _ctaWords;
        private Vector2 _cardBase;
        private RectTransform _resume;
        private CanvasGroup _resumeGroup;
        private BlockText _resumeWords;
        private DeployCardPlan _plan;
        private bool _reflow;
        private bool _wordsSet;
        private MatchMode _wMode;
        private string _wMap;
        private int _wLimit;
        private float _wTime;
        private bool _wRange;
        private bool _wHardcore;
        private bool _wStreaks;
        private bool _wTouch;
        private bool _wWeb;
        private bool _wFull;
        private bool _stripSet;
        private bool _decided;
        private bool _liveFull;
        private bool _afterPreview;
        private bool _web;
        private HudScoreBlock _rangePlateBlock;
        private bool _rangePlateFound;
        private bool _rangePlateCovered;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            HudRoot.Built -= OnHudBuilt;
            HudRoot.Built += OnHudBuilt;
        }

        private static void OnHudBuilt(HudRoot hud, GameRunner runner)
        {
            if (hud == null || runner == null) return;
            if (runner.GetComponent<HudDeployCard>() != null) return;
            runner.gameObject.AddComponent<HudDeployCard>().Build(hud, runner);
        }

        public bool Built => _built;
        public DeployCardModel Model => _model;
        public RectTransform Card => _card;
        public CanvasGroup CardGroup => _cardGroup;
        public BlockPlate Plate => _plate;
        public BlockText ModeWords => _mode;
        public TMPro.TextMeshProUGUI MapLabel => _map;
        public TMPro.TextMeshProUGUI GoalLabel => _goal;
        public RectTransform Strip => _strip;
        public RectTransform Cta => _cta;
        public CanvasGroup CtaGroup => _ctaGroup;
        public BlockText CtaWords => _ctaWords;
        public RectTransform Resume => _resume;
        public CanvasGroup ResumeGroup => _resumeGroup;
        public BlockText ResumeWords => _resumeWords;
        public ResumePromptModel ResumeModel => _resumeModel;
        public IReadOnlyList<BlockKeycap> Keycaps => _caps;
        public IReadOnlyList<TMPro.TextMeshProUGUI> Words => _words;
        public IReadOnlyList<DeployControl> Controls => _controls;
        public DeployCardPlan Plan => _plan;
        public bool Full => _wFull;
        public HudScoreBlock RangePlateBlock => _rangePlateBlock;

        /// <summary>
        /// Point the range-plate cover at <paramref name="block"/>, first restoring any plate
        /// this card was covering.
        /// </summary>
        public void CoverRangePlateOf(HudScoreBlock block)
        {
            if (_rangePlateCovered) WriteRangePlate(1f);
            _rangePlateBlock = block;
            _rangePlateFound = block != null;
        }

        /// <summary>The preview key (<see cref="IHudPreview"/>).</summary>
        public string PreviewKey => "deploy";

        /// <summary>
        /// Build into <see cref="HudRoot.Layer"/> (Overlay) and register the card and the resume
        /// prompt as overlays (<see cref="HudOverlayOrder.ClickToPlay"/>). Idempotent.
        /// </summary>
        public void Build(HudRoot hud, GameRunner runner)
        {
            if (_built || hud == null) return;
            RectTransform overlay = hud.Layer(HudLayer.Overlay);
            if (overlay == null) return;
            _hud = hud;
            _runner = runner;
            _tuning = runner != null ? runner.GetComponent<TuningPanel>() : null;
            _web = Application.platform == RuntimePlatform.WebGLPlayer;
            Vector2 centre = new Vector2(0.5f, 0.5f);
            _card = hud.CreateGroup(overlay, CardName);
            _cardBase = new Vector2(0f, DeployCardTuning.CentreY);
            HudRoot.Anchor(_card, centre, centre, _cardBase,
                           new Vector2(DeployCardTuning.CardWidth, 300f));
            _cardGroup = _card.gameObject.AddComponent<CanvasGroup>();
            _cardGroup.interactable = false;
            _cardGroup.blocksRaycasts = false;
            _cardGroup.alpha = 0f;
            RectTransform plateRect = hud.CreateGroup(_card, PlateName);
            HudRoot.Stretch(plateRect);
            _plate = plateRect.gameObject.AddComponent<BlockPlate>();
            _plate.Set(BlockStyle.Panel, DeployCardTuning.Depth, 3f);
            RectTransform titleRect = hud.CreateGroup(_card, ModeName);
            _mode = titleRect.gameObject.AddComponent<BlockText>();
            _mode.Cell = BlockStyle.Word;
            _mode.Swatch = BlockSwatch.From(BlockStyle.Text);
            _mode.Alignment = TextAnchor.MiddleLeft;
            _mode.OnWorld = false;
            _map = hud.CreateText(_card, MapName, DeployCardTuning.MapSize, TMPro.TextAlignmentOptions.MidlineRight,
                                  HudTextStyle.DimOnPlate);
            _map.fontStyle = TMPro.FontStyles.Bold | TMPro.FontStyles.SmallCaps;
            _map.characterSpacing = 3f;
            _goal = hud.CreateText(_card, GoalName, DeployCardTuning.GoalSize,
                                   TMPro.TextAlignmentOptions.MidlineLeft, BlockStyle.Text);
            // Long rule clauses auto-size down to the width floor.
            _goal.richText = true;
            _goal.enableAutoSizing = true;
            _goal.fontSizeMax = DeployCardTuning.GoalSize;
            _goal.fontSizeMin = hud.AutoSizeMinFor(DeployCardTuning.GoalMinSize, _card);
            _strip = hud.CreateGroup(_card, StripName);
            _cta = hud.CreateGroup(_card, CtaName);
            _ctaGroup = _cta.gameObject.AddComponent<CanvasGroup>();
            _ctaGroup.interactable = false;
            _ctaGroup.blocksRaycasts = false;
            RectTransform ctaWords = hud.CreateGroup(_cta, "Words");
            HudRoot.Stretch(ctaWords);
            _ctaWords = ctaWords.gameObject.AddComponent<BlockText>();
            _ctaWords.Cell = BlockStyle.Word;
            _ctaWords.Swatch = BlockStyle.Accent;
            _ctaWords.Alignment = TextAnchor.MiddleCenter;
            _ctaWords.OnWorld = false;
            hud.RegisterOverlay(_card, HudOverlayOrder.ClickToPlay);
            _card.gameObject.SetActive(false);
            _model.Reset();
            // The resume prompt, a separate overlay beside the card.
            _resume = hud.CreateGroup(overlay, ResumeName);
            HudRoot.Anchor(_resume, centre, centre,
                           new Vector2(0f, DeployCardTuning.CentreY),
                           new Vector2(DeployCardTuning.ResumeWidth, DeployCardTuning.ResumeHeight));
            _resumeGroup = _resume.gameObject.AddComponent<CanvasGroup>();
            _resumeGroup.interactable = false;
            _resumeGroup.blocksRaycasts = false;
            _resumeGroup.alpha = 0f;
            RectTransform resumePlate = hud.CreateGroup(_resume, PlateName);
            HudRoot.Stretch(resumePlate);
            resumePlate.gameObject.AddComponent<BlockPlate>()
                       .Set(BlockStyle.Panel, DeployCardTuning.Depth, 3f);
            RectTransform resumeWords = hud.CreateGroup(_resume, "Words");
            HudRoot.Stretch(resumeWords);
            _resumeWords = resumeWords.gameObject.AddComponent<BlockText>();
            _resumeWords.Cell = BlockStyle.Word;
            _resumeWords.Swatch = BlockStyle.Accent;
            _resumeWords.Alignment = TextAnchor.MiddleCenter;
            _resumeWords.OnWorld = false;
            _resumeWords.SetText("CLICK TO RESUME");   // static copy: built once
            hud.RegisterOverlay(_resume, HudOverlayOrder.ClickToPlay);
            _resume.gameObject.SetActive(false);
            _resumeModel.Reset();
            _built = true;
        }

        void OnDestroy()
        {
            ClearStrip();
            if (_card != null && Application.isPlaying) Destroy(_card.gameObject);
            if (_resume != null && Application.isPlaying) Destroy(_resume.gameObject);
        }

        // ---------------------------------------------------------------- text & layout

        /// <summary>
        /// Write the card's words: the mode, the map name, the win rule, the control strip and
        /// the call to action. Rewrites, and so re-lays every piece, only when an input changed;
        /// the strip is rebuilt only when the values it depends on changed.
        /// </summary>
        public void SetWords(ModeRules rules, string mapName, int scoreLimit, float timeLimit,
                             bool range, bool hardcore, bool streaks, bool touch, bool web, bool full)
        {
            if (!_built) return;
            MatchMode mode = rules != null ? rules.Mode : ModeRules.Default.Mode;
            bool stripPending = !_stripSet && full;
            if (_wordsSet && !stripPending
                && _wMode == mode && string.Equals(_wMap, mapName) && _wLimit == scoreLimit
                && _wTime == timeLimit && _wRange == range && _wHardcore == hardcore
                && _wStreaks == streaks && _wTouch == touch && _wWeb == web && _wFull == full)
            {
                return;
            }
            // Rebuild the strip only when something it shows changed.
            bool bindingsChanged = !_stripSet || _wRange != range || _wStreaks != streaks
                                   || _wTouch != touch || _wWeb != web || _wFull != full;
            HudWrite.Active(_card.gameObject, true);
            _wordsSet = true;
            _wMode = mode;
            _wMap = mapName;
            _wLimit = scoreLimit;
            _wTime = timeLimit;
            _wRange = range;
            _wHardcore = hardcore;
            _wStreaks = streaks;
            _wTouch = touch;
            _wWeb = web;
            _wFull = full;
            _mode.SetText(DeployCardRules.Title(rules, range));
            _map.text = DeployCardRules.MapLabel(mapName, range);
            _goal.text = DeployCardRules.GoalRow(rules, scoreLimit, timeLimit, hardcore, range);
            _ctaWords.SetText(DeployCardRules.CallToAction(touch));
            if (bindingsChanged)
            {
                ClearStrip();
                if (full) DeployCardRules.Controls(touch, range, streaks, web, _controls);
                else _controls.Clear();   // compact card: no control strip
                BuildStrip();
                _stripSet = true;
            }
            _reflow = true;
            LayoutAt(RootScale());
        }

        /// <summary>
        /// Instantiate one keycap per key, a word per item and the dot separators between items;
        /// the layout only repositions them.
        /// </summary>
        private void BuildStrip()
        {
            for (int c = 0; c < _controls.Count && c < MaxControls; c++)
            {
                DeployControl control = _controls[c];
                for (int k = 0; k < control.Keys.Length; k++)
                {
                    BlockKeycap cap = BlockKeycap.Create(_strip, control.Word + " " + k,
                                                         control.Keys[k], BlockKeycapSize.Strip);
                    RectTransform crt = cap.Rect;
                    crt.anchorMin = new Vector2(0f, 1f);
                    crt.anchorMax = new Vector2(0f, 1f);
                    crt.pivot = new Vector2(0f, 0.5f);
                    cap.Resized += OnCapResized;
                    _caps.Add(cap);
                }
                TMPro.TextMeshProUGUI word = _hud.CreateText(_strip, "Word " + control.Word,
                                                             DeployCardTuning.LabelSize,
                                                             TMPro.TextAlignmentOptions.MidlineLeft,
                                                             HudTextStyle.DimOnPlate, control.Word);
                word.rectTransform.anchorMin = new Vector2(0f, 1f);
                word.rectTransform.anchorMax = new Vector2(0f, 1f);
                word.rectTransform.pivot = new Vector2(0f, 0.5f);
                _words.Add(word);
                if (c > 0)
                {
                    Image dot = _hud.CreateImage(_strip, "Dot", HudTextStyle.DimOnPlate);
                    dot.rectTransform.anchorMin = new Vector2(0f, 1f);
                    dot.rectTransform.anchorMax = new Vector2(0f, 1f);
                    dot.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                    _dots.Add(dot);
                }
            }
        }

        private void ClearStrip()
        {
            for (int i = 0; i < _caps.Count; i++)
            {
                BlockKeycap cap = _caps[i];
                if (cap == null) continue;
                cap.Resized -= OnCapResized;
                DestroyPiece(cap.gameObject);
            }
            for (int i = 0; i < _words.Count; i++)
                if (_words[i] != null) DestroyPiece(_words[i].gameObject);
            for (int i = 0; i < _dots.Count; i++)
                if (_dots[i] != null) DestroyPiece(_dots[i].gameObject);
            _caps.Clear();
            _words.Clear();
            _dots.Clear();
            _controls.Clear();
            _stripSet = false;
        }

        private static void DestroyPiece(GameObject go)
        {
            if (go == null) return;
            if (Application.isPlaying) Destroy(go);
            else DestroyImmediate(go);
        }

        private void OnCapResized(BlockKeycap cap) => _reflow = true;

        /// <summary>The canvas's scale factor for the layout; 1 before the canvas exists.</summary>
        private float RootScale()
        {
            Canvas canvas = _hud != null ? _hud.Canvas : null;
            return canvas != null ? PixelSnap.SaneScale(canvas.scaleFactor) : 1f;
        }

        /// <summary>
        /// Lay the card out for the given root scale against the HUD's current canvas width.
        /// </summary>
        public void LayoutAt(float pixelsPerUnit) => LayoutAt(pixelsPerUnit, _hud != null ? _hud.CanvasSize.x : 0f);

        /// <summary>
        /// Lay the card out against a known panel width.
        /// </summary>
        public void LayoutAt(float pixelsPerUnit, float canvasWidth)
        {
            if (!_built) return;
            float scale = PixelSnap.SaneScale(pixelsPerUnit);
            _layoutScale = scale;
            _reflow = false;
            float labelSize = DeployCardLayout.LabelSizeFor(scale);
            float keyHeight = 0f;
            int caps = 0;

            // 1. Footprints. The word is sized first so its real preferred width — not just the
            // character estimate — counts in the item's footprint.
            int itemCount = Mathf.Min(_controls.Count, MaxControls);
            for (int c = 0; c < itemCount; c++)
            {
                DeployControl control = _controls[c];
                float keys = 0f;
                for (int k = 0; k < control.Keys.Length && caps < _caps.Count; k++, caps++)
                {
                    BlockKeycap cap = _caps[caps];
                    if (cap == null) continue;
                    keys += cap.Width;
                    if (cap.Height > keyHeight) keyHeight = cap.Height;
                }
                TMPro.TextMeshProUGUI word = c < _words.Count ? _words[c] : null;
                float measured = DeployCardLayout.MeasureWord(control.Word, labelSize);
                if (word != null)
                {
                    if (word.fontSize != labelSize)
                        word.fontSize = labelSize;
                    if (word.font != null)
                        measured = Mathf.Max(measured, word.GetPreferredValues(control.Word).x);
                }
                _wordWidths[c] = measured;
                _itemWidths[c] = DeployCardLayout.ItemWidth(keys, control.Keys.Length, measured);
            }

            // 2. The plan: width, line breaks and the card's height from the real keycap height.
            _plan = DeployCardLayout.Plan(_wFull, canvasWidth, scale, _itemWidths, itemCount,
                                          keyHeight, _lineStarts);

            // 3. The card: its size, title, map, goal, strip and call to action.
            _card.sizeDelta = new Vector2(_plan.Width, _plan.Height);
            Vector2 offset = _card.anchoredPosition - _cardBase;
            _cardBase = new Vector2(0f, DeployCardLayout.CentreYFor(_plan.Height, scale));
            _card.anchoredPosition = _cardBase + offset;
            float inner = _plan.InnerWidth;
            float padX = DeployCardTuning.PadX;
            Vector2 topLeft = new Vector2(0f, 1f);
            HudRoot.Anchor(_mode.transform as RectTransform, topLeft, topLeft,
                           new Vector2(padX, -_plan.TitleTop),
                           new Vector2(inner, DeployCardTuning.TitleHeight));
            float map = DeployCardLayout.Floored(DeployCardTuning.MapSize, scale);
            if (_map.fontSize != map) _map.fontSize = map;
            HudRoot.Anchor(_map.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                           new Vector2(-padX, -_plan.TitleTop),
                           new Vector2(inner, DeployCardTuning.TitleHeight));
            HudRoot.Anchor(_goal.rectTransform, topLeft, topLeft, new Vector2(padX, -_plan.GoalTop),
                           new Vector2(inner, _plan.GoalHeight));
            _goal.fontSizeMax = DeployCardLayout.Floored(DeployCardTuning.GoalSize, scale);
            float goalMin = DeployCardLayout.Floored(DeployCardTuning.GoalMinSize, scale);
            if (_hud != null)
                goalMin = Mathf.Max(goalMin, _hud.AutoSizeMinFor(DeployCardTuning.GoalMinSize, _card));
            _goal.fontSizeMin = Mathf.Min(_goal.fontSizeMax, goalMin);
            HudRoot.Anchor(_strip, topLeft, topLeft, new Vector2(padX, -_plan.StripTop),
                           new Vector2(inner, _plan.StripHeight));
            _strip.gameObject.SetActive(_wFull && itemCount > 0);
            HudRoot.Anchor(_cta, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                           new Vector2(0f, -_plan.CtaTop),
                           new Vector2(inner, DeployCardTuning.CtaHeight));

            // 4. The strip's own arrangement, then the block pieces re-snap to their new sizes.
            PlaceStrip(itemCount, labelSize);
            _mode.Resnap();
            _ctaWords.Resnap();
            _plate.Resnap();
        }

        /// <summary>
        /// Arrange every keycap, word and dot of the built strip along the plan's lines, left to
        /// right within a line; a dot sits between two items on the same line and is hidden at
        /// a wrap.
        /// </summary>
        private void PlaceStrip(int n, float labelSize)
        {
            if (n <= 0 || _plan.Lines <= 0) return;
            float lineH = _plan.LineHeight;
            // The word's box height, centred on the line's row.
            float textBox = labelSize * DeployCardTuning.LineBoxFactor;
            float dotSize = DeployCardTuning.DotSize;
            int capIdx = 0;
            int line = 0;
            float x = 0f;
            for (int i = 0; i < n; i++)
            {
                while (line + 1 < _plan.Lines && i >= _lineStarts[line + 1]) { line++; x = 0f; }
                bool atLineStart = i == _lineStarts[line];
                float centreY = -(line * (lineH + DeployCardTuning.LineGap) + 0.5f * lineH);

                // The dot between two items; nothing at a wrap.
                if (!atLineStart)
                {
                    Image dot = i - 1 < _dots.Count ? _dots[i - 1] : null;
                    if (dot != null)
                    {
                        dot.gameObject.SetActive(true);
                        dot.rectTransform.sizeDelta = new Vector2(dotSize, dotSize);
                        dot.rectTransform.anchoredPosition =
                            new Vector2(x + 0.5f * DeployCardTuning.ItemGap, centreY);
                    }
                    x += DeployCardTuning.ItemGap;
                }
                else if (i > 0 && i - 1 < _dots.Count && _dots[i - 1] != null)
                {
                    _dots[i - 1].gameObject.SetActive(false);
                }

                DeployControl control = _controls[i];
                for (int k = 0; k < control.Keys.Length && capIdx < _caps.Count; k++, capIdx++)
                {
                    BlockKeycap cap = _caps[capIdx];
                    if (cap == null) continue;
                    if (k > 0) x += DeployCardTuning.CapGap;
                    cap.Rect.anchoredPosition = new Vector2(x, centreY);
                    x += cap.Width;
                }
                TMPro.TextMeshProUGUI word = i < _words.Count ? _words[i] : null;
                if (word != null)
                {
                    x += DeployCardTuning.LabelGap;
                    // The box is a little wider than the measured string so the last glyph is
                    // never clipped; the pen still advances by the measured width only.
                    word.rectTransform.sizeDelta = new Vector2(_wordWidths[i] + 2f, textBox);
                    word.rectTransform.anchoredPosition = new Vector2(x, centreY);
                    x += _wordWidths[i];
                }
            }
        }

        // --------------------------------------------------------------- frame step

        void Update()
        {
            // Idle before anything is built and while a preview holds the canvases.
            if (!_built || HudPreviews.Holding) return;

            if (_afterPreview)
            {
                // After a preview staging, force the live words to be rewritten.
                _afterPreview = false;
                _wordsSet = false;
            }

            GameRunner runner = _runner;
            if (!_model.Alive)
            {
                // Still tick the models so the resume prompt keeps running; the card itself
                // shows nothing.
                if (_card.gameObject.activeSelf)
                {
                    ClearStrip();
                    HudWrite.Active(_card.gameObject, false);
                }
                if (runner != null && runner.Sim != null)
                {
                    DeployCardInputs idle = Gather(runner);
                    Apply(idle, FrameClock.Now);
                }
                return;
            }
            if (runner == null || (object)runner.Sim == null || runner.Config == null) return;
            ApplyLiveWords(runner);
            DeployCardInputs inputs = Gather(runner);
            Apply(inputs, FrameClock.Now);
        }

        /// <summary>
        /// Re-lay the card when the root scale changed or a keycap resized since the last layout.
        /// </summary>
        void LateUpdate()
        {
            if (!_built || !_model.Alive || HudPreviews.Holding || !_card.gameObject.activeSelf)
                return;
            // The keycaps sync their scale before the layout reads their widths.
            float scale = RootScale();
            if (scale == _layoutScale && !_reflow) return;
            for (int i = 0; i < _caps.Count; i++)
                if (_caps[i] != null) _caps[i].SyncScale();
            LayoutAt(scale);
        }

        /// <summary>
        /// Write the live match's words. Whether the full card shows is decided once, from how
        /// often it has been seen.
        /// </summary>
        private void ApplyLiveWords(GameRunner runner)
        {
            bool range = runner.IsRange;
            bool touch = runner.UsingTouch;
            bool net = NetSession.Active;
            if (!_decided)
            {
                _decided = true;
                int seen = Prefs.GetInt("solrivio.deploy.seen", 0);
                _liveFull = DeployCardRules.FullCard(seen, range, touch, net);
                if (DeployCardRules.CountsAsSeen(_liveFull, range, touch, net,
                                                 VideoSettings.IsUnattendedRun))
                {
                    Prefs.SetInt("solrivio.deploy.seen", seen + 1);
                    Prefs.Save();
                }
            }
            ModeRules rules = ModeRules.For(runner.Sim.Match.Mode);
            GameConfig config = runner.Config;
            SetWords(rules, runner.MapName, rules.ScoreLimit(config), config.TimeLimit,
                     range, HudHardcore.IsHardcore(config), config.KillstreaksEnabled,
                     touch, _web, _liveFull);
        }

        private DeployCardInputs Gather(GameRunner runner)
        {
            DeployCardInputs i = new DeployCardInputs();
            PlayerCommandSource input = runner.Input;
            i.PointerLocked = input != null && input.CursorLocked;
            i.Touch = runner.UsingTouch;
            if (i.Touch)
            {
                // A press on either the touchscreen or the mouse counts as a touch.
                Touchscreen ts = Touchscreen.current;
                Mouse ms = Mouse.current;
                i.Touched = (ts != null && ts.primaryTouch.press.wasPressedThisFrame)
                            || (ms != null && ms.leftButton.wasPressedThisFrame);
            }
            i.InputEnabled = input == null || input.Enabled;
            i.Covered = MapLoader.Busy || NetLoadCover.Up;
            i.OtherScreen = (_tuning != null && _tuning.IsOpen) || RangeGunRack.GunsmithHoldsPointer;
            i.MatchOver = runner.Sim != null && runner.Sim.Match.Ended;
            i.PhotoMode = BenchRunner.PhotoMode || FilmRunner.Filming;
            return i;
        }

        /// <summary>
        /// Step the card for one frame's gathered inputs at <paramref name="now"/> and write what
        /// the model says.
        /// </summary>
        public void Apply(in DeployCardInputs i, float now)
        {
            if (!_built) return;
            _model.Step(i, now);
            ApplyResume(i, now);
            if (!_model.Alive)
            {
                if (_card.gameObject.activeSelf || _stripSet)
                {
                    ClearStrip();
                    HudWrite.Active(_card.gameObject, false);
                }
                if (_rangePlateCovered) WriteRangePlate(1f);
                return;
            }
            HudWrite.Active(_card.gameObject, _wordsSet);
            HudWrite.Alpha(_cardGroup, _model.Alpha);
            HudWrite.Offset(_card, _cardBase, new Vector2(0f, _model.OffsetY));
            HudWrite.Alpha(_ctaGroup, _model.CtaAlpha);
            // The range plate it overlaps is covered while the card shows, so two plates never stack.
            CoverRangePlate(_wordsSet ? _model.Alpha : 0f);
        }

        /// <summary>
        /// Dim the range match's score plate behind the card while the card shows; restore it
        /// when no range card is up.
        /// </summary>
        private void CoverRangePlate(float cardAlpha)
        {
            if (!_wRange)
            {
                if (_rangePlateCovered) WriteRangePlate(1f);
                return;
            }
            if (!_rangePlateFound && _runner != null)
            {
                _rangePlateBlock = _runner.GetComponent<HudScoreBlock>();
                _rangePlateFound = _rangePlateBlock != null;
            }
            float alpha = DeployCardRules.RangePlateAlpha(true, cardAlpha);
            if (alpha >= 1f && !_rangePlateCovered) return;
            WriteRangePlate(alpha);
        }

        /// <summary>Write the range-plate block's panel group; a missing block writes nothing.</summary>
        private void WriteRangePlate(float alpha)
        {
            CanvasGroup group = _rangePlateBlock != null ? _rangePlateBlock.PanelGroup : null;
            if (group == null)
            {
                _rangePlateCovered = false;
                return;
            }
            HudWrite.Alpha(group, alpha);
            _rangePlateCovered = alpha < 1f;
        }

        /// <summary>Tick the resume prompt on its own clock and write its group's alpha.</summary>
        private void ApplyResume(in DeployCardInputs i, float now)
        {
            if (_resume == null) return;
            float dt = float.IsNaN(_resumeLastNow) ? 0f : now - _resumeLastNow;
            _resumeLastNow = now;
            _resumeModel.Step(!_model.Alive, i, dt);
            float alpha = _resumeModel.Alpha;
            HudWrite.Active(_resume.gameObject, alpha > 0f);
            HudWrite.Alpha(_resumeGroup, alpha);
        }

        // ------------------------------------------------------- preview staging

        /// <summary>The pose's <c>Deploy</c> field, found once; null when absent or not a bool.</summary>
        private static readonly FieldInfo PoseDeployField = FindPoseField();

        private static FieldInfo FindPoseField()
        {
            FieldInfo field = typeof(HudPose).GetField("Deploy", BindingFlags.Public | BindingFlags.Instance);
            return field != null && field.FieldType == typeof(bool) ? field : null;
        }

        /// <summary>Whether a pose carries <c>Deploy</c> as true; absent is false.</summary>
        public static bool PoseAsks(in HudPose pose)
        {
            if (PoseDeployField == null) return false;
            object boxed = pose;   // HudPose is a struct; the field is read from the boxed copy
            return (bool)PoseDeployField.GetValue(boxed);
        }

        /// <summary>
        /// Preview entry point (<see cref="IHudPreview"/>): a pose carrying <c>Deploy</c> stages
        /// the card; any other pose hides the card and the resume prompt and restores the range
        /// plate.
        /// </summary>
        public void Preview(in HudPose pose, float tSeconds)
        {
            if (!_built) return;
            _afterPreview = true;
            if (_resume != null) HudWrite.Active(_resume.gameObject, false);
            if (!PoseAsks(pose))
            {
                HudWrite.Active(_card.gameObject, false);
                if (_rangePlateCovered) WriteRangePlate(1f);
                return;
            }
            Stage(pose, tSeconds);
        }

        /// <summary>
        /// Stage the full card from a pose's mode, limit, clock and range values and show it at rest.
        /// </summary>
        public void Stage(in HudPose pose, float tSeconds)
        {
            if (!_built) return;
            _afterPreview = true;
            HudWrite.Active(_card.gameObject, true);
            ModeRules rules = ModeRules.For(pose.Mode);
            string mapName = _runner != null ? _runner.MapName : "Shipment";
            SetWords(rules, mapName, pose.Limit, DeployCardRules.PoseTimeLimit(pose.ClockSeconds),
                     pose.IsRange, pose.Hardcore,
                     streaks: !pose.IsRange, touch: false, web: false, full: true);
            SyncLayout();
            ShowAtRest(tSeconds);
        }

        /// <summary>
        /// Re-settle the keycaps and re-lay the card once for the current root scale — the
        /// preview paths stage within one frame, before the late pass has run.
        /// </summary>
        private void SyncLayout()
        {
            for (int i = 0; i < _caps.Count; i++)
                if (_caps[i] != null) _caps[i].SyncScale();
            float scale = RootScale();
            if (scale != _layoutScale || _reflow) LayoutAt(scale);
        }

        /// <summary>
        /// The revealed state at rest: card fully shown at its base position, the call to action shown.
        /// </summary>
        public void ShowAtRest(float tSeconds)
        {
            if (!_built) return;
            HudWrite.Active(_card.gameObject, true);
            HudWrite.Alpha(_cardGroup, 1f);
            HudWrite.Offset(_card, _cardBase, Vector2.zero);
            HudWrite.Alpha(_ctaGroup, 1f);
            CoverRangePlate(1f);
        }

        // cached between frames so the card does not reallocate its strip every frame
        private readonly DeployCardModel _model = new DeployCardModel();
        private readonly ResumePromptModel _resumeModel = new ResumePromptModel();
        private readonly List<DeployControl> _controls = new List<DeployControl>(16);
        private readonly List<BlockKeycap> _caps = new List<BlockKeycap>(24);
        private readonly List<TMPro.TextMeshProUGUI> _words = new List<TMPro.TextMeshProUGUI>(16);
        private readonly List<Image> _dots = new List<Image>(16);
        private readonly float[] _itemWidths = new float[MaxControls];
        private readonly float[] _wordWidths = new float[MaxControls];
        private readonly int[] _lineStarts = new int[MaxControls];

        private float _layoutScale = -1f;
        private float _resumeLastNow = float.NaN;
    }
}
