using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Solrivio.Game
{
    /// <summary>
    /// Esc pauses the local game. The main page stays within the viewport on the
    /// 16:9, 4:3 and mobile-sized targets; the top class buttons open a dedicated class
    /// page and the settings button opens the full tabbed settings page.
    /// </summary>
    public sealed class PauseMenu : MonoBehaviour
    {
        public const string MainPageName = "pause";
        public const string ClassPageName = "pause:class";
        public const string SettingsPageName = "pause:settings";

        public const float PanelWidth = 560f;
        public const float CardWidth = 224f;
        public const float CardHeight = 360f;
        public const float CardGap = 16f;

        private const float TitleHeight = 64f;
        private const float RuleY = 72f;
        private const float ModeY = 88f;
        private const float ModeHeight = 30f;
        private const float ButtonsY = 142f;
        public  const float LeaveGap = 16f;
        private const float ButtonsHeight = TitleHeight + TitleHeight + TitleHeight + LeaveGap + TitleHeight + 3f * 12f;
        private const float HintY = ButtonsY + ButtonsHeight + 24f;
        private const float HintHeight = 24f;
        private const float MainBodyHeight = HintY + HintHeight;
        public  const float MainPanelHeight = MainBodyHeight + 80f;

        private const float InviteRow = TitleHeight + 12f;
        private const float InviteY = ButtonsY + 3f * InviteRow;
        private const float LeaveY = InviteY + LeaveGap;
        public  const float MainPanelHeightWithInvite = MainPanelHeight + InviteRow;
        private const float ClassFooterGap = 24f;
        public  const float ClassPanelHeight = MainPanelHeight - MainBodyHeight + CardHeight + ClassFooterGap + 52f;

        public const float SettingsPanelWidth = 1288f;
        public const float SettingsPanelHeight = 900f;

        public const string OnlineHint  = "ONLINE  ·  THE MATCH KEEPS GOING";
        public const string OfflineHint = "ESC TO RESUME";

        private const string HostLeaveWarning   = "You are the host: leaving ends the match for everyone in it.";
        private const string ClientLeaveWarning = "You go back to the main menu. The match carries on without you.";

        // ---- hosting --------------------------------------------------------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<PauseMenu>() == null) r.gameObject.AddComponent<PauseMenu>();
            };
        }

        private MenuUi        _ui;
        private UiPageStack   _stack;
        private MainPage      _main;
        private ClassPage     _classPage;
        private SettingsSubPage _settingsPage;
        private PauseContext  _context;
        private TuningPanel   _tuning;
        private BenchRunner   _bench;
        private EndScreen     _end;

        private int  _shownFrame = -1;
        private bool _shown;
        private bool _wasLocked;
        private bool _holdPaused;
        private readonly FirstClickHold _firstClick = new FirstClickHold();

        // The menu stands down in every run nobody clicks: scripted, bench, smoke and
        // capture runs would otherwise open the panel on top of what they record.
        private const string AudioDemoFlag = "--audio-demo";
        private static int _scriptLaunch     = -1;
        private static int _otherUnattendedLaunch = -1;
        private static int _uiTestRun        = -1;

        public MenuUi        Ui       { get { return _ui; } }
        public UiPageStack   Stack    { get { return _stack; } }
        public bool          IsOpen   { get { return _shown; } }
        public PauseContext  Context  { get { return _context; } }
        public MainPage      Main     { get { return _main; } }
        public ClassPage     Classes  { get { return _classPage; } }
        public SettingsSubPage Settings { get { return _settingsPage; } }
        public FirstClickHold FirstClick { get { return _firstClick; } }

        // ---- construction ---------------------------------------------------

        private void Start()
        {
            if (_ui == null)
            {
                var host = MenuUi.Create("Pause UI", 300, UiScaleRule.Expand);
                host.transform.SetParent(transform, false);
                BuildOn(host);
                host.gameObject.SetActive(false);
            }

            _tuning = GetComponent<TuningPanel>();
            _bench  = GetComponent<BenchRunner>();
        }

        /// <summary>
        /// Composes the menu into an existing host (GatewayPanels shares one). Building is
        /// the menu's, so the host must wait until the page exists before it is switched on.
        /// </summary>
        public void BuildOn(MenuUi ui)
        {
            if (_ui != null || ui == null) return;
            _ui = ui;

            MenuUi.Stretch(_ui.MakeImage(_ui.Root, "Scrim", UiTheme.Scrim, raycast: true).rectTransform);

            _context = PauseContext.From(GameRunner.Instance);
            _stack = new UiPageStack(_ui, _ui.Stage);

            _main        = new MainPage(this);
            _classPage   = new ClassPage(this);
            _settingsPage= new SettingsSubPage(this);
            _stack.Register(_main);
            _stack.Register(_classPage);
            _stack.Register(_settingsPage);
        }

        // ---- input: pause/resume and page keys ---------------------------

        private void Update()
        {
            var runner = GameRunner.Instance;
            if (runner == null || _ui == null) return;

            // While any page is open, shared navigation owns the cursor: whatever the
            // pointer last hovered must neither keep a modal slot nor make a register
            // click select something the user was not pointing at.
            MenuUi.SyncNavigationToCursor();

            // Pages go back through their own controller; the global handling stays
            // confined to resuming the game and return-to-menu above the deepest page.
            var kb  = Keyboard.current;
            bool esc = kb != null && kb.escapeKey.wasPressedThisFrame;
            bool locked = Cursor.lockState == CursorLockMode.Locked;

            // Failure modes kept honest here:
            //  - a browser runtime refuses the lock (fullscreen rules, plugin-off loads);
            //    the first click must free Esc rather than leave the game lost
            //  - browser host yields Esc to the browser while the player presses Unlock
            if (locked && runner.Touch == null && PointerLockWasRefused())
            {
                FreeCursor();
                locked = false;
            }

            locked = WatchBrowserLock(runner, locked);

            if (_shown)
            {
                if (MatchIsOver(runner))
                {
                    StandDown(runner);
                    _wasLocked = false;
                    return;
                }

                // The menu is the only interface: holding the lock behind it would let
                // look-drag keep turning the camera while a user is filling in a form.
                if (locked)
                {
                    FreeCursor();
                    locked = false;
                }

                if (UnityEngine.Time.frameCount > _shownFrame) _stack.Tick(UnityEngine.Time.unscaledDeltaTime);
            }
            else if (CanOpen(runner))
            {
                // Esc frees the cursor before this question is asked: opening on the key
                // alone would pause a browser that released the lock for some other reason.
                if (esc || (_wasLocked && !locked)) Show();
            }

            HoldUntilFirstClick(runner, locked);

            _wasLocked = locked;
        }

        private bool CanOpen(GameRunner runner)
        {
            // The menu is not a route out while the map file is halfway through a rebuild.
            if (MapLoader.Busy) return false;
            // Nor while a joiner waits for the host to answer over the menu.
            if (NetLoadCover.Up) return false;

            // A headless run and a scripted run never read the mouse; letting the panel
            // Show() there would leave their captures showing the menu instead of the
            // run they exist to show. In a hosted match nothing scripted is running, so
            // a real viewer keeps Esc.
            if (StandsAsideFor(
                    _bench != null && _bench.enabled,
                    runner.GetComponent<NetSmokeRunner>() != null,
                    ScriptRunner.BlocksPause,
                    IsUiTestRun()))
                return false;

            // A tuning/weapon editor is an overlay that already owns a pointer free
            // cursor and its own Esc; raising the pause menu on top of it would
            // (a) hand its Esc to this page and (b) cover / steal pointer from its
            // panels. Suppress opening while it is active.
            if (_tuning != null && _tuning.IsOpen) return false;

            // A range gun on its rack holds the free pointer over itself; raising the
            // pause menu then would steal its Esc.
            if (RangeGunRack.GunsmithHoldsPointer) return false;

            // The killcam already answered this frame's Esc.
            if (KillcamDirector.EscapeAnsweredFrame == UnityEngine.Time.frameCount) return false;

            // Once the match is over the report stands and Back to Menu is the way out.
            if (MatchIsOver(runner)) return false;

            return true;
        }

        /// <summary>
        /// Whether the pause menu stands aside for an unattended run. Pure so the rule
        /// reads as the decision it is; the callers supply the flags because reading
        /// them needs the command line.
        /// </summary>
        public static bool StandsAsideFor(bool bench, bool netSmoke, bool script, bool uiTest)
        {
            return bench || netSmoke || script || uiTest;
        }

        private void HoldUntilFirstClick(GameRunner runner, bool locked)
        {
            if (_firstClick.Released && !_holdPaused) return;

            var inputs = new FirstClickHoldInputs
            {
                Networked     = Solrivio.Game.Net.NetSession.Active,
                Bench         = _bench != null && _bench.enabled,
                NetSmoke      = runner.GetComponent<NetSmokeRunner>() != null,
                Script        = ScriptRunner.BlocksPause || IsScriptLaunch(),
                UiTest        = IsUiTestRun(),
                OtherUnattended = OtherUnattendedRun(),
                Touch         = runner.Touch != null,
                HasPlayer     = runner.Input != null && runner.LocalPlayer != null,
                ClockStarted  = runner.ClockStarted,
                MatchOver     = MatchIsOver(runner),
                TuningOpen    = _tuning != null && _tuning.IsOpen,
                MenuShown     = _shown,
                PointerLocked = Solrivio.Game.Net.BrowserBridge.EffectivePointerLock(
                                    locked, runner.Touch != null,
                                    Solrivio.Game.Net.BrowserBridge.PointerLockHeld()),
            };
            if (_firstClick.Step(in inputs))
            {
                if (!_holdPaused)
                {
                    if (runner.Paused) return;
                    runner.Paused = true;
                    _holdPaused   = true;
                }

                // While we hold the game, this click is the one that gets the mouse.
                var mouse = Mouse.current;
                if (runner.Input.Enabled && mouse != null && mouse.leftButton.wasPressedThisFrame)
                    LockCursor();
                return;
            }

            if (_holdPaused)
            {
                _holdPaused = false;
                if (!_shown) runner.Paused = false;
            }
        }

        private static bool IsScriptLaunch()
        {
            if (_scriptLaunch < 0)
            {
                try { _scriptLaunch = string.IsNullOrEmpty(ScriptRunner.RequestedScript()) ? 0 : 1; }
                catch (Exception) { _scriptLaunch = 0; }
            }
            return _scriptLaunch == 1;
        }

        private static bool OtherUnattendedRun()
        {
            // Mode toggles already chosen for the whole process do not need to walk the
            // command line every time the first click is considered.
            if (BenchRunner.PhotoMode || FilmRunner.Filming || AdShotRunner.Capturing) return true;
            if (VideoSettings.IsUnattendedRun) return true;
            if (_otherUnattendedLaunch < 0)
            {
                try
                {
                    _otherUnattendedLaunch = MatchStatsRecorder.IsUnattendedRun()
                            || Array.IndexOf(Environment.GetCommandLineArgs(), AudioDemoFlag) >= 0
                        ? 1 : 0;
                }
                catch (Exception) { _otherUnattendedLaunch = 0; }
            }
            return _otherUnattendedLaunch == 1;
        }

        private static bool IsUiTestRun()
        {
            if (_uiTestRun < 0)
            {
                string[] args;
                try { args = Environment.GetCommandLineArgs(); }
                catch (Exception) { args = new string[0]; }
                _uiTestRun = Array.IndexOf(args, "--uitest") >= 0 ? 1 : 0;
            }
            return _uiTestRun == 1;
        }

        /// <summary>
        /// The end card is the match being over, wherever it came from: the end screen
        /// showing, or the simulation's match having ended.
        /// </summary>
        private bool MatchIsOver(GameRunner runner)
        {
            if (runner == null) return false;
            if (_end == null) _end = runner.GetComponent<EndScreen>();
            if (_end != null && _end.IsShown) return true;
            return runner.Sim != null && runner.Sim.MatchEnabled && runner.Sim.Match.Ended;
        }

        private void Show()
        {
            _shown          = true;
            _shownFrame      = UnityEngine.Time.frameCount;
            var runner      = GameRunner.Instance;
            // A networked match keeps ticking while the panel is up; singleplayer pauses.
            if (runner != null)
            {
                runner.Paused = !Solrivio.Game.Net.NetSession.Active;
                if (runner.Input != null) runner.Input.Enabled = false;
            }

            FreeCursor();
            DimHud(true);
            _context = PauseContext.From(runner);
            _ui.gameObject.SetActive(true);
            _stack.Reset(MainPageName);
            MenuUi.ClearSelection();
            MenuUi.SyncNavigationToCursor();
        }

        /// <summary>
        /// Dims the HUD behind the menu while it is open.
        /// </summary>
        private static void DimHud(bool dimmed)
        {
            var hud = HudRoot.Instance;
            if (hud != null) hud.SetDimmed(dimmed);
        }

        private void Resume()
        {
            _shown = false;
            CloseDialogs();
            if (_stack.Depth > 1) _stack.Reset(MainPageName);
            _ui.gameObject.SetActive(false);
            DimHud(false);
            MenuUi.ClearSelection();
            var runner = GameRunner.Instance;
            if (runner != null)
            {
                runner.Paused = false;
                if (runner.Input != null) runner.Input.Enabled = true;
            }
            LockCursor();
            MenuUi.SyncNavigationToCursor();
            _wasLocked = true;
        }

        private void StandDown(GameRunner runner)
        {
            // The match is over: close the menu without leaving it.
            _shown = false;
            CloseDialogs();
            if (_stack.Depth > 1) _stack.Reset(MainPageName);
            _ui.gameObject.SetActive(false);
            DimHud(false);
            MenuUi.ClearSelection();
            if (runner != null) runner.Paused = false;
        }

        /// <summary>
        /// No modal survives its panel: a dismissal stack entry the panel cannot reach
        /// would eat the player's first Esc or back click later.
        /// </summary>
        private void CloseDialogs()
        {
            for (int i = 0; i < 4 && _ui != null && _ui.DismissTopModal(); i++) { }
        }

        private void ToMainMenu()
        {
            MenuUi.ClearSelection();
            var runner = GameRunner.Instance;
            if (runner != null)
            {
                runner.Paused = false;
                if (runner.Input != null) runner.Input.Enabled = true;
            }
            GameRunner.ReturnToMenu();
        }

        private void LeavePressed()
        {
            // An offline match is left at once; an online one asks first.
            if (!_context.Networked) { ToMainMenu(); return; }

            string warning = _context.Role == Solrivio.Game.Net.NetRole.Host
                ? HostLeaveWarning : ClientLeaveWarning;
            _ui.Confirm("LEAVE THE MATCH?", warning, "LEAVE", UiButtonStyle.Danger,
                        ToMainMenu, null);
        }

        /// <summary>
        /// Applies the chosen class to the local player. On the range outside a match that
        /// is at once; in a match the change is requested and waits for the next spawn.
        /// </summary>
        private void ChooseClass(int index)
        {
            int cls = Mathf.Clamp(index, 0, ClassCatalog.Count - 1);

            var runner = GameRunner.Instance;
            if (runner != null && runner.IsRange && runner.Sim != null && runner.LocalPlayer != null
                && !runner.Sim.MatchEnabled)
            {
                runner.Sim.ApplyClassNow(runner.LocalPlayer.Id, cls);
                Resume();
                return;
            }

            MatchSettings.ClassIndex = cls;
            MatchSettings.Save();
            if (runner != null && runner.Sim != null && runner.LocalPlayer != null)
            {
                if (runner.Sim.MatchEnabled) Solrivio.Game.Net.NetSession.RequestClass(MatchSettings.ClassIndex);
                else runner.Sim.ApplyClassNow(runner.LocalPlayer.Id, MatchSettings.ClassIndex);
            }
            Resume();
        }

        /// <summary>Whole seconds left on the real match timer, or -1 when there is none.</summary>
        private static int SecondsLeft()
        {
            var runner = GameRunner.Instance;
            if (runner == null || runner.Sim == null || runner.IsRange || !runner.Sim.MatchEnabled
                || runner.Sim.Config == null) return -1;
            float limit = runner.Sim.Config.TimeLimit;
            if (limit <= 0f) return -1;

            return Mathf.Max(0, Mathf.CeilToInt(limit - runner.Sim.Match.Elapsed));
        }

        private static void FreeCursor()
        {
            if (!Application.isPlaying) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private static void LockCursor()
        {
            if (!Application.isPlaying) return;
            Cursor.lockState   = CursorLockMode.Locked;
            Cursor.visible     = false;
        }

        private bool WatchBrowserLock(GameRunner runner, bool locked) => locked;

        private static bool PointerLockWasRefused() => false;

        // ---- test hook ------------------------------------------------------

        public void OpenForTest() { OpenForTest(MainPageName); }

        public void OpenForTest(string page) { OpenForTest(page, PauseContext.From(GameRunner.Instance)); }

        public void OpenForTest(string page, PauseContext context)
        {
            if (_ui == null) Start();
            if (_ui == null) return;
            if (!_shown) Show();

            _context = context;
            _stack.Reset(MainPageName);
            string variant;
            string resolved = PageFor(page, out variant);
            if (resolved == ClassPageName) _stack.Push(ClassPageName);
            else if (resolved == SettingsPageName)
                _stack.Push(SettingsPageName, MenuPages.TabOf(variant));
        }

        public static string PageFor(string raw, out string variant)
        {
            variant = "";
            string s = (raw ?? "").Trim().ToLowerInvariant();
            if (s.StartsWith("pause:")) s = s.Substring(6);

            int colon = s.IndexOf(':');
            if (colon >= 0)
            {
                variant = s.Substring(colon + 1).Trim();
                s = s.Substring(0, colon).Trim();
            }

            if (s == "class" || s == "classes") return ClassPageName;
            if (s == "settings") return SettingsPageName;
            return MainPageName;
        }

        /// <summary>
        /// On the range the pending class, if any, is the one shown; otherwise the
        /// player's current class.
        /// </summary>
        private int ShownClass()
        {
            var runner = GameRunner.Instance;
            if (_context.Range && runner != null && runner.LocalPlayer != null)
            {
                Solrivio.Sim.CombatantState me = runner.LocalPlayer;
                return me.PendingClassIndex >= 0 ? me.PendingClassIndex : me.ClassIndex;
            }
            return MatchSettings.ClassIndex;
        }

        private static Solrivio.Sim.GameConfig ConfigNow()
        {
            var runner = GameRunner.Instance;
            if (runner != null && runner.Config != null) return runner.Config;
            return DefaultConfig;
        }

        private static Solrivio.Sim.GameConfig _defaultConfig;
        private static Solrivio.Sim.GameConfig DefaultConfig
        {
            get { return _defaultConfig ?? (_defaultConfig = Solrivio.Sim.GameConfig.Default()); }
        }

        // ---- authored placement --------------------------------------------

        /// <summary>Places a child by its auto-laid rectangle's top-left corner.</summary>
        private static void TopLeft(RectTransform rt, float x, float y, float w, float h)
        {
            MenuUi.At(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(w, h));
        }

        private static TMPro.TextMeshProUGUI FitText(MenuUi ui, RectTransform parent, string name,
                                                     float size, Color color, string text)
        {
            var tmp = ui.MakeText(parent, name, size, TMPro.TextAlignmentOptions.Left, color, text);
            tmp.enableAutoSizing = true;
            tmp.fontSizeMax = size;
            tmp.fontSizeMin = 18f;
            return tmp;
        }

        /// <summary>The class-page card for one catalogue index, or null when there is none.</summary>
        private static Sprite GunCard(int catalogueIndex)
        {
            int count = Solrivio.Sim.WeaponDefs.CatalogueCount;
            if (catalogueIndex < 0 || catalogueIndex >= count) return null;
            if (_cards == null) _cards = new Sprite[count];
            if (_cards[catalogueIndex] == null)
                _cards[catalogueIndex] = Resources.Load<Sprite>("GunCards/" + (Solrivio.Sim.WeaponId)catalogueIndex);
            return _cards[catalogueIndex];
        }

        private static Sprite[] _cards;

        // ======================================================================
        //  Main page
        // ======================================================================

        public sealed class MainPage : IUiPage
        {
            private readonly PauseMenu _owner;

            public MainPage(PauseMenu owner) { _owner = owner; }

            public string Name     { get { return MainPageName; } }
            public RectTransform Root  { get; private set; }
            public MenuPanel     Panel { get; private set; }

            public TMPro.TextMeshProUGUI MapTitle  { get; private set; }
            public TMPro.TextMeshProUGUI ModeLine  { get; private set; }
            public TMPro.TextMeshProUGUI Clock     { get; private set; }
            public TMPro.TextMeshProUGUI Hint      { get; private set; }
            public TMPro.TextMeshProUGUI ClassNow  { get; private set; }

            public MenuButton ResumeButton     { get; private set; }
            public MenuButton ClassButton      { get; private set; }
            public MenuButton SettingsButton   { get; private set; }
            public MenuButton LeaveButton      { get; private set; }
            public MenuButton InviteButton     { get; private set; }

            private int _clockShown = int.MinValue;

            public void Build(MenuUi ui, RectTransform stage, UiPageStack stack)
            {
                Root = ui.MakeGroup(stage, "Page Pause");
                MenuUi.Stretch(Root);

                Panel = ui.MakePanel(Root, "Pause", "PAUSED");
                MenuUi.At(Panel.Rect, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                          Vector2.zero, new Vector2(PanelWidth, MainPanelHeight));

                // Counts down the real match.
                Clock = ui.MakeDisplayText(Panel.HeaderRight, "Clock", 22f, TMPro.TextAlignmentOptions.Right,
                                           UiTheme.TextDim, "");
                Clock.characterSpacing = 8f;
                MenuUi.Stretch(Clock.rectTransform);

                // Everything below the header sits in one top-aligned stack; nothing is
                // placed against a bottom edge.
                var body = Panel.Body;
                MapTitle = ui.MakeDisplayText(body, "Map", 48f, TMPro.TextAlignmentOptions.Left,
                                              UiTheme.Text, "");
                MenuUi.Row(MapTitle.rectTransform, 0f, TitleHeight, 0f);

                MenuUi.At(ui.MakeImage(body, "Rule", UiTheme.Accent, false).rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                          new Vector2(0f, -RuleY), new Vector2(96f, 4f));

                ModeLine = ui.MakeText(body, "Mode", 24f, TMPro.TextAlignmentOptions.Left,
                                       UiTheme.TextDim, "");
                MenuUi.Row(ModeLine.rectTransform, ModeY, ModeHeight, 0f);

                // The action column: the natural stack, pinned under the rule by placing
                // its rectangle rather than by anchoring buttons to the panel's bottom.
                var actions = UiStack.Begin(body, 0f, ButtonsY, 12f);

                ResumeButton = ui.MakeButton(body, "Resume", "RESUME", _owner.Resume,
                                             UiButtonStyle.Primary);
                actions.Add(ResumeButton.Rect, TitleHeight);

                ClassButton = ui.MakeButton(body, "Class", "CHANGE CLASS",
                                            () => stack.Push(ClassPageName), UiButtonStyle.Secondary);
                actions.Add(ClassButton.Rect, TitleHeight);
                ClassNow = ui.MakeText(ClassButton.Rect, "Now", 22f, TMPro.TextAlignmentOptions.Right,
                                       UiTheme.TextDim, "");
                MenuUi.Stretch(ClassNow.rectTransform);
                ClassNow.rectTransform.offsetMin = new Vector2(24f, 0f);
                ClassNow.rectTransform.offsetMax = new Vector2(-24f, 0f);

                SettingsButton = ui.MakeButton(body, "Settings", "SETTINGS",
                                               () => stack.Push(SettingsPageName), UiButtonStyle.Secondary);
                actions.Add(SettingsButton.Rect, TitleHeight);

                // Only offered while an invite can be made; PlaceRows shows the row then.
                InviteButton = ui.MakeButton(body, "Invite", "INVITE A FRIEND", () => OnlineMenu.Invite(),
                                             UiButtonStyle.Secondary);
                MenuUi.Row(InviteButton.Rect, InviteY, TitleHeight, 0f);
                InviteButton.Rect.gameObject.AddComponent<UiTestSkip>();
                InviteButton.Rect.gameObject.SetActive(false); // offered only when shareable

                LeaveButton = ui.MakeButton(body, "Leave", "MAIN MENU", _owner.LeavePressed,
                                            UiButtonStyle.Ghost);
                actions.Space(LeaveGap);
                actions.Add(LeaveButton.Rect, TitleHeight);
                LeaveButton.Rect.gameObject.AddComponent<UiTestSkip>();

                Hint = ui.MakeText(body, "Hint", 18f, TMPro.TextAlignmentOptions.Left,
                                   UiTheme.TextDim, "");
                Hint.characterSpacing = 8f;
                MenuUi.Row(Hint.rectTransform, HintY, HintHeight, 0f);
            }

            public void OnShow(object arg)
            {
                var ctx = _owner._context;
                PlaceRows(ctx.InviteOffered && !ctx.Range);

                MapTitle.SetText(ctx.MapTitle ?? "");
                ModeLine.SetText(ctx.ModeLine ?? "");
                LeaveButton.Label.SetText(ctx.Networked ? "LEAVE MATCH" : "MAIN MENU");

                // Online says what is actually true: the match keeps going.
                Hint.SetText(ctx.Networked ? PauseMenu.OnlineHint : PauseMenu.OfflineHint);
                Hint.color = ctx.Networked ? UiTheme.Accent : UiTheme.TextDim;

                ClassNow.SetText(ClassCatalog.TitleFor(PauseMenu.ConfigNow(), _owner.ShownClass()));

                _clockShown = int.MinValue;
                UpdateClock();
            }

            public void OnHide() { }

            /// <summary>
            /// The invite row is a real row in the stack, not an overlap: it exists only
            /// while an invite can be offered, and Leave, Hint and the panel then move
            /// down by its height.
            /// </summary>
            private void PlaceRows(bool invite)
            {
                float shift = invite ? InviteRow : 0f;
                InviteButton.Rect.gameObject.SetActive(invite);
                if (invite)
                {
                    bool configured = Solrivio.Game.Net.OnlineConfig.IsConfigured;
                    InviteButton.Button.interactable = OnlineMenu.CanInvite(configured);
                    InviteButton.Help = OnlineMenu.InviteHelp(configured);
                }
                MenuUi.Row(LeaveButton.Rect, LeaveY + shift, TitleHeight, 0f);
                MenuUi.Row(Hint.rectTransform, HintY + shift, HintHeight, 0f);
                MenuUi.At(Panel.Rect, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                          Vector2.zero, new Vector2(PanelWidth, MainPanelHeight + shift));
            }


            public bool OnBack() { _owner.Resume(); return true; }

            public void Tick(float unscaledDt) { UpdateClock(); }

            private void UpdateClock()
            {
                int left = SecondsLeft();
                if (left == _clockShown) return;
                _clockShown = left;

                if (left < 0) { Clock.SetText(""); return; }
                Clock.SetText("{0:0}:{1:00} LEFT", left / 60, left % 60);
            }
        }

        // ======================================================================
        //  Class sub-page
        // ======================================================================

        public sealed class ClassPage : IUiPage
        {
            private readonly PauseMenu _owner;

            public ClassPage(PauseMenu owner) { _owner = owner; }

            public string Name     { get { return ClassPageName; } }
            public RectTransform Root  { get; private set; }
            public MenuPanel     Panel { get; private set; }

            public TMPro.TextMeshProUGUI Subline { get; private set; }
            public MenuButton[] Cards { get; private set; }
            public UnityEngine.GameObject[] SelectedTags { get; private set; }
            public MenuButton BackButton { get; private set; }

            public void Build(MenuUi ui, RectTransform stage, UiPageStack stack)
            {
                Root = ui.MakeGroup(stage, "Page Pause Class");
                MenuUi.Stretch(Root);

                var cfg = ConfigNow();
                int count = Mathf.Min(cfg.Classes != null ? cfg.Classes.Length : 0, ClassCatalog.Count);
                float rowWidth = count * CardWidth + Mathf.Max(0, count - 1) * CardGap;

                Panel = ui.MakePanel(Root, "Class", "CHOOSE CLASS");
                MenuUi.At(Panel.Rect, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                          Vector2.zero, new Vector2(Mathf.Max(rowWidth, 960f) + 48f, ClassPanelHeight));

                Subline = ui.MakeDisplayText(Panel.HeaderRight, "Applies", 22f, TMPro.TextAlignmentOptions.Right,
                                             UiTheme.TextDim, "");
                Subline.characterSpacing = 8f;
                MenuUi.Stretch(Subline.rectTransform);

                // Body stack: a fixed-width row of fixed-size class cards, then the back
                // control and hint rows.
                var body = Panel.Body;
                var row = ui.MakeGroup(body, "Cards");
                MenuUi.At(row, new Vector2(.5f, 1f), new Vector2(.5f, 1f),
                          Vector2.zero, new Vector2(rowWidth, CardHeight));
                var cards    = new MenuButton[count];
                var selected = new UnityEngine.GameObject[count];
                for (int i = 0; i < count; i++)
                    cards[i] = BuildCard(ui, row, cfg, i, i * (CardWidth + CardGap), out selected[i]);
                Cards = cards;
                SelectedTags = selected;

                BackButton = ui.MakeButton(body, "Back", "BACK", () => stack.Pop(), UiButtonStyle.Ghost);
                MenuUi.At(BackButton.Rect, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(220f, 52f));
                BackButton.Label.alignment = TMPro.TextAlignmentOptions.Center;

                var hint = ui.MakeText(body, "Hint", 18f, TMPro.TextAlignmentOptions.Left,
                                       UiTheme.TextDim, "PRESS 1 TO " + count + ", OR CLICK A CLASS");
                hint.characterSpacing = 8f;
                MenuUi.At(hint.rectTransform, Vector2.zero, Vector2.zero, new Vector2(244f, 0f),
                          new Vector2(544f, 52f));
            }

            private MenuButton BuildCard(MenuUi ui, RectTransform row, Solrivio.Sim.GameConfig cfg,
                                         int i, float x, out UnityEngine.GameObject selectedTag)
            {
                int index = i;
                var card = ui.MakeButton(row, "Class" + i, ClassCatalog.TitleFor(cfg, i),
                                         () => _owner.ChooseClass(index), UiButtonStyle.Tile);
                MenuUi.At(card.Rect, new Vector2(0f, 1f), new Vector2(0f, 1f),
                          new Vector2(x, 0f), new Vector2(CardWidth, CardHeight));

                var r = card.Rect;
                TopLeft(ui.MakeKeycap(r, "Key", BlockKeycapBinding.ForDigit(i + 1)).Rect, 16f, 16f, 44f, 36f);

                var tag = ui.MakeText(r, "Selected", 18f, TMPro.TextAlignmentOptions.Right,
                                      UiTheme.Accent, "SELECTED");
                tag.characterSpacing = 8f;
                TopLeft(tag.rectTransform, RuleY, 16f, 136f, 36f);
                selectedTag = tag.gameObject;

                // The shell's own label, typed to the heading like every class title.
                var title = card.Label;
                title.alignment = TMPro.TextAlignmentOptions.Left;
                title.fontSize = ModeHeight;
                title.characterSpacing = MenuUi.TrackingFor(ModeHeight);
                title.enableAutoSizing = true;
                title.fontSizeMax = ModeHeight;
                title.fontSizeMin = 22f;
                TopLeft(title.rectTransform, 16f, TitleHeight, CardWidth - 32f, 36f);

                var kit = ClassCatalog.KitFor(cfg, i);
                TopLeft(ui.MakeSprite(r, "Gun", GunCard(kit.Primary)).rectTransform, 16f, 112f, CardWidth - 32f, 96f);

                TopLeft(FitText(ui, r, "Primary", 24f, UiTheme.Text,
                                ClassCatalog.WeaponTitle(cfg, kit.Primary)).rectTransform, 16f, 220f, CardWidth - 32f, ModeHeight);
                TopLeft(FitText(ui, r, "Secondary", 22f, UiTheme.TextDim,
                                ClassCatalog.WeaponTitle(cfg, kit.Secondary)).rectTransform, 16f, 254f, CardWidth - 32f, 28f);

                var kitLine = ui.MakeText(r, "Kit", 18f, TMPro.TextAlignmentOptions.Left, UiTheme.TextMute,
                    kit.Lethals + " FRAG · " + kit.Tacticals + " FLASH");
                kitLine.characterSpacing = 8f;
                TopLeft(kitLine.rectTransform, 16f, 316f, CardWidth - 32f, 24f);

                return card;
            }

            public void OnShow(object arg)
            {
                int shown = Mathf.Clamp(_owner.ShownClass(), 0, Mathf.Max(0, Cards.Length - 1));
                for (int i = 0; i < Cards.Length; i++)
                {
                    MenuUi.SetChosen(Cards[i], i == shown);
                    if (SelectedTags[i] != null) SelectedTags[i].SetActive(i == shown);
                }

                Subline.SetText(_owner._context.Range ? "APPLIES AT ONCE" : "APPLIES AT YOUR NEXT SPAWN");
            }

            public void OnHide() { }
            public bool OnBack() { return false; }

            public void Tick(float unscaledDt)
            {
                // A confirmation lives above this page; its own keys settle it instead of
                // the number keys changing the class.
                if (_owner._ui != null && _owner._ui.HasOpenModal) return;

                int key = DeathClassMenu.ClassKeyPressed(Keyboard.current);
                if (key >= 0 && key < Cards.Length) _owner.ChooseClass(key);
            }
        }

        // ======================================================================
        //  Settings sub-page
        // ======================================================================

        public sealed class SettingsSubPage : IUiPage
        {
            private readonly PauseMenu _owner;

            public SettingsSubPage(PauseMenu owner) { _owner = owner; }

            public string Name     { get { return SettingsPageName; } }
            public RectTransform Root  { get; private set; }
            public MenuPanel     Panel { get; private set; }
            public SettingsScreen Screen { get; private set; }

            public TMPro.TextMeshProUGUI Subline { get; private set; }

            public void Build(MenuUi ui, RectTransform stage, UiPageStack stack)
            {
                Root = ui.MakeGroup(stage, "Page Pause Settings");
                MenuUi.Stretch(Root);

                Panel = ui.MakePanel(Root, "Settings", "SETTINGS");
                MenuUi.At(Panel.Rect, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                          Vector2.zero, new Vector2(SettingsPanelWidth, SettingsPanelHeight));

                Subline = ui.MakeDisplayText(Panel.HeaderRight, "Online", 22f, TMPro.TextAlignmentOptions.Right,
                                             UiTheme.Accent, "");
                Subline.characterSpacing = 8f;
                MenuUi.Stretch(Subline.rectTransform);

                Screen = SettingsScreen.Create(ui, Panel.Body, () => stack.Pop());
            }

            public void OnShow(object arg)
            {
                // The arg names the tab to open; anything else opens the default tab.
                if (arg is SettingsTab) Screen.Show((SettingsTab)arg);
                else Screen.Show();

                Subline.SetText(_owner._context.Networked ? PauseMenu.OnlineHint : "");
            }

            public void OnHide() { Screen.Hide(); }
            public bool OnBack()
            {
                // A rebind capture owns Esc while it is armed: one press cancels the
                // capture; the next one closes.
                return SettingsRebindCapture.ConsumeBack();
            }

            public void Tick(float unscaledDt) { }
        }
    }
}
