using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Solrivio.Game.Net;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>The match-end splash: a full-screen canvas above the HUD with a dimming scrim,
    /// a slate band that grows to its height, the tone-coloured block word with its top rule,
    /// and up to three stat plates. It holds for the splash time, lingers on the scrim, then
    /// steps aside.</summary>
    /// <remarks>Attaches beside every non-range GameRunner through the HudRoot.Built event,
    /// latches the end when the sim first reports it, hides the HUD, turns input off, and
    /// plays the timed beat. The preview gallery drives the same canvas.</remarks>
    // Runs before the HUD scripts' Update.
    [DefaultExecutionOrder(-840)]
    public sealed partial class MatchEndSplash : MonoBehaviour, IHudPreview
    {
        public const string CanvasName = "Result Splash Canvas";
        public const int SortingOrder = 170;
        public const float PanelDepth = 9f;
        public const float PanelPadX = 64f;
        public const float PanelMinWidth = 520f;
        public const float ToneHeight = 6f;
        public const float PanelLift = 8f;
        public const float ScrimDepth = 0.6f;
        public const float PanelHeight = 248f;
        public const float PanelCentreY = 0f;
        public const float WordCentreY = 42f;
        public const float StatsCentreY = -60f;
        public const float StatHeight = 60f;
        public const float StatPadX = 18f;
        public const float StatGap = 18f;
        public const float StatDepth = 3f;
        public const int MaxStats = 3;
        public const float StatFallbackSize = 26f;

        /// <summary>The cell the stat phrases use in cube text.</summary>
        public static readonly BlockCell StatCell = BlockStyle.Num;

        /// <summary>The panel's slate face and lip, fully opaque.</summary>
        public static readonly BlockSwatch PanelSwatch = BlockSwatch.From(
            new Color(BlockStyle.Slate.Face.r, BlockStyle.Slate.Face.g, BlockStyle.Slate.Face.b, 1f),
            new Color(BlockStyle.Slate.Lip.r, BlockStyle.Slate.Lip.g, BlockStyle.Slate.Lip.b, 1f));

        /// <summary>Pins the whole splash at one age for the headless check
        /// (-1 = live, the clock runs).</summary>
        public static float FreezeAt = -1f;

        /// <summary>Handed to the killcam director: the replay waits while the splash holds.</summary>
        private static readonly Func<bool> HeldForKillcam = HoldsForKillcam;

        private enum Phase
        {
            Idle,
            Splash,
            Linger,
        }

        private float _statsWidth;
        private GameRunner _runner;
        private Phase _phase;
        private float _start;
        private float _lingerFrom;
        private bool _cueFired;
        private CanvasGroup _scrimGroup;
        private CanvasGroup _bandGroup;
        private CanvasGroup _wordGroup;
        private CanvasGroup _subGroup;
        private RectTransform _wordRect;
        private RectTransform _subRect;
        private float _subRestY;
        private MatchEndLine _liveLine;
        private bool _previewing;
        private bool _hudHiddenByPreview;
        private readonly BlockPlate[] _statPlates = new BlockPlate[MaxStats];
        private readonly BlockText[] _statCubes = new BlockText[MaxStats];
        private readonly TextMeshProUGUI[] _statTexts = new TextMeshProUGUI[MaxStats];
        private readonly string[] _statWords = new string[MaxStats];
        private readonly MatchEndLatch _latch = new MatchEndLatch();
        private float _scalerMatch = 1f;
        private readonly float[] _statWidthScratch = new float[MaxStats];

        public static MatchEndSplash Instance { get; private set; }

        /// <summary>True while the live splash holds the screen (see <see cref="HoldsNow"/>).</summary>
        public static bool Holds => Instance != null && Instance.HoldsNow;

        /// <summary>True while the splash canvas is up, so the viewmodel hides.</summary>
        public static bool HidesViewmodel => Instance != null && Instance.CoversViewmodel;

        /// <summary>True while this splash's canvas is active, whether the live splash
        /// or a preview put it up.</summary>
        public bool CoversViewmodel => Canvas != null && Canvas.gameObject.activeSelf;

        private static bool HoldsForKillcam() { return Holds; }

        public Canvas Canvas { get; private set; }
        public Image Scrim { get; private set; }
        /// <summary>The splash band: slate panel plus the top tone rule; its height follows
        /// the frame's band value. Dies with the canvas.</summary>
        public RectTransform Band { get; private set; }
        public BlockPlate Panel { get; private set; }

        /// <summary>The tone rule: a flat bar at the panel's top edge in the tone colour,
        /// drawn out from the centre.</summary>
        public Image RuleTop { get; private set; }

        /// <summary>The scrim's on-screen alpha for a frame's scrim value: its share of the
        /// sequence's full scrim alpha, scaled to <see cref="ScrimDepth"/>.</summary>
        public static float ScrimFor(float frameScrim)
        {
            float full = MatchEndSequence.ScrimAlpha;
            return full > 0f && frameScrim > 0f
                ? Mathf.Clamp01(frameScrim / full) * ScrimDepth : 0f;
        }

        /// <summary>Splits the sub line at its spaced dots into up to <see cref="MaxStats"/>
        /// trimmed stat phrases, spaced dashes closed up; returns how many were written.</summary>
        public static int SplitStats(string sub, string[] into)
        {
            int n = 0;
            if (string.IsNullOrEmpty(sub) || into == null) return 0;
            var parts = sub.Split(new[] { "  ·  ".Trim() },
                StringSplitOptions.None);
            for (int i = 0; i < parts.Length && n < into.Length && n < MaxStats; i++)
            {
                var seg = parts[i].Trim();
                if (seg.Length > 0) into[n++] = seg.Replace(" – ".Trim(), "-")
                        .Replace(" - ", "-");
            }
            return n;
        }

        /// <summary>A stat phrase is drawn in cube text when the block glyphs cover all of it.</summary>
        public static bool StatIsCube(string phrase)
            => !string.IsNullOrEmpty(phrase) && BlockGlyphs.Covers(phrase);

        /// <summary>A cube stat's plate width: its columns at the stat cell, with the side
        /// pad at either end.</summary>
        public static float StatWidth(string phrase)
            => (float)BlockGlyphs.Columns(phrase) * StatCell.Cell + 2f * StatPadX;

        /// <summary>The panel width: the wider of the word and the stat row plus the side
        /// pads, floored at <see cref="PanelMinWidth"/> and capped inside the canvas.</summary>
        public static float PanelWidthFor(float wordWidth, float subWidth, float canvasWidth)
        {
            float w = Mathf.Max(PanelMinWidth,
                Mathf.Max(Mathf.Max(0f, wordWidth), Mathf.Max(0f, subWidth)) + 2f * PanelPadX);
            // Never the whole canvas: keep a margin and the panel's depth inside it.
            float max = canvasWidth - 80f - PanelDepth;
            if (max > 0f && w > max) w = max;
            return Mathf.Ceil(w);
        }

        /// <summary>Natural width of a block word at the hero cell.</summary>
        public static float WordWidth(string word)
        {
            return string.IsNullOrEmpty(word)
                ? 0f : BlockGlyphs.Columns(word) * BlockStyle.Hero.Cell;
        }

        public BlockText Word { get; private set; }
        /// <summary>The first stat's text, kept for the existing colour/tracking checks.</summary>
        public TextMeshProUGUI Sub { get; private set; }
        /// <summary>The stat row that holds the stat plates.</summary>
        public RectTransform Stats { get; private set; }
        /// <summary>Stat phrases laid in the panel (0..3).</summary>
        public int StatCount { get; private set; }
        /// <summary>Stat plate i and its cube text.</summary>
        public BlockPlate StatPlate(int i) { return _statPlates[i]; }
        public BlockText StatCube(int i) { return _statCubes[i]; }
        /// <summary>The line the current splash (or its gallery frame) is showing.</summary>
        public MatchEndLine Line { get; private set; }
        /// <summary>The last frame applied to the canvas.</summary>
        public MatchEndSplashFrame Frame { get; private set; }
        /// <summary>How many times the splash has been raised.</summary>
        public int Starts { get; private set; }
        /// <summary>True while the splash has the screen.</summary>
        public bool Showing => _phase != Phase.Idle;
        /// <summary>Preview time source: a gallery (and the headless check) pins it so the
        /// frame and the clock can never diverge. NaN = the frame clock.</summary>
        public float PinnedNow = float.NaN;
        private float Now => float.IsNaN(PinnedNow) ? FrameClock.Now : PinnedNow;

        /// <summary>Statics do not survive a domain reload on their own.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            FreezeAt = -1f;
            Instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            HudRoot.Built -= Attach;
            HudRoot.Built += Attach;
        }

        // Attach on build, latch on tick. Range sessions get no splash.
        // Explicit null, not ?: Unity's lifetime-aware bool on the destroyed runner.
        private static void Attach(HudRoot hud, GameRunner runner)
        {
            if (runner == null || runner.IsRange) return;
            if (runner.GetComponent<MatchEndSplash>() == null)
                runner.gameObject.AddComponent<MatchEndSplash>();
        }

        private void Awake()
        {
            Instance = this;
            _runner = GetComponent<GameRunner>();
            if (_runner != null) _runner.OnTick += OnTick;
            KillcamDirector.ReplayHeld = HeldForKillcam;
        }

        private void OnDestroy()
        {
            if (_runner != null) _runner.OnTick -= OnTick;
            if (Instance == this)
            {
                Instance = null;
                if (KillcamDirector.ReplayHeld == HeldForKillcam)
                    KillcamDirector.ReplayHeld = null;
            }
            if (Canvas != null)
            {
                if (Application.isPlaying) Destroy(Canvas.gameObject);
                else DestroyImmediate(Canvas.gameObject);
            }
        }

        private void OnTick(Solrivio.Sim.Sim sim) { Latch(sim); }

        /// <summary>Re-reads the runner's sim now, in case the per-tick latch missed the end.</summary>
        public void CatchUp() { Latch(_runner != null ? _runner.Sim : null); }

        /// <summary>Headless seam: binds a runner and makes this instance <see cref="Instance"/>.</summary>
        public void BindForTests(GameRunner runner)
        {
            _runner = runner;
            Instance = this;
        }

        private void Latch(Solrivio.Sim.Sim sim)
        {
            if (sim is null || !_latch.Step(sim.MatchEnabled && sim.Match.Ended,
                    KillcamDirector.IsReplaying))
                return;
            bool netReported = NetSession.Active && NetSession.HostDropped;
            MatchEndLine line = MatchEndWords.For(EndSummary.From(_runner, netReported));
            if (!MatchEndSequence.ShowsSplash(_runner != null && _runner.IsRange,
                    netReported, line.Tone != MatchEndTone.None,
                    VideoSettings.IsUnattendedRun, MatchEndSequence.FilmingNow, FreezeAt >= 0f))
                return;
            var hud = HudRoot.Instance;
            if (hud != null) hud.SetHidden(true);
            if (_runner != null && _runner.Input != null) _runner.Input.Enabled = false;
            Show(line);
        }

        /// <summary>Raises the splash for a line; a line with no tone shows nothing.</summary>
        public void Show(MatchEndLine line)
        {
            if (line.Tone == MatchEndTone.None) return;
            EnsureBuilt();
            Instance = this;
            _liveLine = line;
            Starts++;
            _phase = Phase.Splash;
            _start = Now;
            _cueFired = false;
            WriteLine(line);
            Word.SetStampAge(0f);
            Canvas.gameObject.SetActive(true);
            Apply(0f); // first paint at age zero
        }

        /// <summary>Write a line's word, tone colours, stats, and panel width.</summary>
        private void WriteLine(MatchEndLine line)
        {
            Line = line;
            Word.SetText(line.Word ?? "");
            Word.SetFace(MatchEndWords.WordColour(line.Tone));
            Color ruleColour = MatchEndWords.RuleColour(line.Tone);
            RuleTop.color = ruleColour;
            LayStats(line);
            SizePanel();
        }

        /// <summary>Lay up to three stat plates in a centred row: cube text when the whole
        /// phrase is covered by the block glyphs, TMP text otherwise; each plate hugs its
        /// phrase. Collapses cleanly with no stat.</summary>
        private void LayStats(MatchEndLine line)
        {
            int n = SplitStats(line.Sub, _statWords);
            StatCount = n;
            var widths = _statWidthScratch;
            float sum = 0f;
            for (int i = 0; i < MaxStats; i++)
            {
                bool used = i < n;
                HudWrite.Active(_statPlates[i].gameObject, used);
                if (!used) continue;
                string phrase = _statWords[i];
                bool cube = StatIsCube(phrase);
                // A win's first stat wears the accent; other stats stay the text colour.
                Color stat = (i == 0 && line.Tone == MatchEndTone.Win)
                    ? UiTheme.Accent : BlockStyle.Text;
                HudWrite.Active(_statCubes[i].gameObject, cube);
                HudWrite.Active(_statTexts[i].gameObject, !cube);
                float w;
                if (cube)
                {
                    _statCubes[i].SetText(phrase);
                    _statCubes[i].SetFace(stat);
                    w = StatWidth(phrase);
                }
                else
                {
                    _statTexts[i].text = phrase;
                    _statTexts[i].color = stat;
                    w = Mathf.Ceil(_statTexts[i].GetPreferredValues(phrase).x + 2f * StatPadX);
                }
                widths[i] = w;
                sum += w;
            }
            if (n > 1) sum += (n - 1) * StatGap;
            _statsWidth = sum;
            float x = -0.5f * sum;
            for (int i = 0; i < n; i++)
            {
                var rt = _statPlates[i].rectTransform;
                rt.anchoredPosition = new Vector2(x + 0.5f * widths[i], 0f);
                rt.sizeDelta = new Vector2(widths[i], StatHeight);
                _statPlates[i].Resnap();
                x += widths[i] + StatGap;
            }
        }

        /// <summary>Resize the panel band to hug the word and the stat row.</summary>
        private void SizePanel()
        {
            float subWidth = _statsWidth > 0f ? _statsWidth + 6f : 0f;
            float canvasWidth = HudLanes.CanvasSize(Screen.width, Screen.height,
                _scalerMatch).x;
            float w = PanelWidthFor(WordWidth(Line.Word), subWidth, canvasWidth);
            if (Band.sizeDelta.x != w) Band.sizeDelta = new Vector2(w, Band.sizeDelta.y);
        }

        /// <summary>True while the splash phase is still within its splash time (or pinned
        /// by <see cref="FreezeAt"/>).</summary>
        public bool HoldsNow
        {
            get
            {
                if (_phase != Phase.Splash) return false;
                if (FreezeAt >= 0f) return true; // pinned frames hold while measured
                return Now - _start < MatchEndSequence.SplashSeconds;
            }
        }

        private void LateUpdate()
        {
            // A preview owns the canvas: skip the clock while it holds.
            if (HudPreviews.Holding) return;
            if (_previewing) EndPreview(); // the gallery stopped driving: resume the clock
            if (_phase == Phase.Idle || Canvas == null) return;
            Tick(Now);
        }

        /// <summary>The headless clock: phase machine + the frame at this age.</summary>
        public void Tick(float now)
        {
            if (_phase == Phase.Idle) return;
            float age = FreezeAt >= 0f ? FreezeAt : now - _start;
            Apply(age);
            if (_phase == Phase.Splash && FreezeAt < 0f && age >= MatchEndSequence.SplashSeconds)
            {
                _phase = Phase.Linger;
                _lingerFrom = now;
            }
            if (_phase == Phase.Linger)
            {
                // The linger ends at once while the killcam replays or the score screen
                // covers, else after the scrim linger time.
                if (KillcamDirector.IsReplaying || EndScreen.Covering) Finish();
                else if (now - _lingerFrom >= MatchEndSequence.ScrimLingerSeconds) Finish();
            }
        }

        /// <summary>Put the splash away: the phase goes idle and the canvas closes.</summary>
        public void Finish()
        {
            _phase = Phase.Idle;
            if (Canvas != null) Canvas.gameObject.SetActive(false);
        }

        /// <summary>Drive every element at a splash age (the headless seam).</summary>
        public void Apply(float age)
        {
            if (Canvas == null) return;
            var f = MatchEndSequence.FrameAt(age, (Line.Word ?? "").Length);
            Frame = f;
            if (!_cueFired)
            {
                _cueFired = true;
                // The one per-tone cue, once per raise.
                UiFeedback.Emit(MatchEndWords.CueFor(Line.Tone),
                    MatchEndWords.CueValue(Line.Tone));
            }

            HudWrite.Alpha(_scrimGroup, ScrimFor(f.Scrim));

            bool bandLive = f.Band > 0f && f.BandAlpha > 0f;
            HudWrite.Active(Band.gameObject, bandLive);
            if (bandLive)
            {
                HudWrite.Alpha(_bandGroup, f.BandAlpha);
                float h = HudWrite.QuantiseOffset(PanelHeight * f.Band);
                if (Band.sizeDelta.y != h) Band.sizeDelta = new Vector2(Band.sizeDelta.x, h);
                // The tone rule draws out from the centre, its half-width quantised.
                float half = Mathf.Round(0.5f * f.Rule * 1024f) / 1024f;
                SetRule(RuleTop.rectTransform, half, 1f);
            }

            bool wordLive = f.WordStampAge > 0f && f.WordAlpha > 0f;
            HudWrite.Active(_wordRect.gameObject, wordLive);
            if (wordLive)
            {
                Word.SetStampAge(f.WordStampAge);
                HudWrite.Alpha(_wordGroup, f.WordAlpha);
                HudWrite.Scale(_wordRect, f.WordScale);
            }

            // The stat row fades and moves from its rest; from the exit on it scales with the word.
            bool subLive = f.SubAlpha > 0f;
            HudWrite.Active(_subRect.gameObject, subLive);
            if (subLive)
            {
                HudWrite.Alpha(_subGroup, f.SubAlpha);
                HudWrite.Offset(_subRect, new Vector2(0f, _subRestY), new Vector2(0f, f.SubOffset));
                HudWrite.Scale(_subRect, age >= MatchEndSequence.ExitAt ? f.WordScale : 1f);
            }
        }

        private static void SetRule(RectTransform rt, float half, float edge)
        {
            // One flat segment on the panel's top edge, centred: only the anchors move.
            var min = new Vector2(0.5f - half, edge);
            var max = new Vector2(0.5f + half, edge);
            if (rt.anchorMin != min) rt.anchorMin = min;
            if (rt.anchorMax != max) rt.anchorMax = max;
        }

        #region IHudPreview — the activation gallery drives the real canvas

        /// <summary>Pose key for the debug gallery.</summary>
        public string PreviewKey { get { return "endscreen"; } }

        /// <summary>Drive the frame one gallery pose names, so the gallery grades the canvas
        /// that ships: build the canvas if needed, then <see cref="Apply"/> the frame the
        /// splash would compute at tSeconds. A pose with no tone hands the HUD back and
        /// keeps the canvas off.</summary>
        public void Preview(in HudPose pose, float tSeconds)
        {
            _previewing = true; // the LateUpdate clock stands down until EndPreview
            var sim = _runner != null ? _runner.Sim : null;
            var line = MatchEndWords.ForPose(pose, MatchEndWords.PresentCount(sim?.Combatants));
            if (line.Tone == MatchEndTone.None)
            {
                GiveHudBack();
                if (Canvas != null) HudWrite.Active(Canvas.gameObject, false);
                return;
            }

            // Hide the live HUD the way a real end does before the splash draws.
            var hud = HudRoot.Instance;
            if (hud != null && !hud.Hidden && hud.Canvas != null && hud.Canvas.enabled)
            {
                hud.SetHidden(true);
                _hudHiddenByPreview = true;
            }

            EnsureBuilt();
            if (Canvas == null) return;
            WriteLine(line);
            _cueFired = true; // a gallery frame plays no cue
            float age = tSeconds > 0f ? tSeconds : 0f;
            bool live = age < MatchEndSequence.SplashSeconds + MatchEndSequence.ScrimLingerSeconds;
            HudWrite.Active(Canvas.gameObject, live);
            if (live) Apply(age);
        }

        /// <summary>Hand the canvas back to the live splash clock.</summary>
        public void EndPreview()
        {
            if (!_previewing) return;
            _previewing = false;
            GiveHudBack();
            if (Canvas == null) return;
            bool live = _phase != Phase.Idle;
            if (live) WriteLine(_liveLine);
            HudWrite.Active(Canvas.gameObject, live);
        }

        private void GiveHudBack()
        {
            if (_hudHiddenByPreview)
            {
                _hudHiddenByPreview = false;
                var hud = HudRoot.Instance;
                if (hud != null) hud.SetHidden(false);
            }
        }
        #endregion
    }
}
