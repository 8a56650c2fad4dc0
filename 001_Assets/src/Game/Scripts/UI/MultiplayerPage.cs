/*
 * Builds the multiplayer menu page and keeps it in step with the online server's state, the
 * platform's hosting and direct-address abilities, and the pointer. Build creates the ONLINE card,
 * a warning banner, a host card and a steps panel once. OnShow then subscribes to session,
 * join-dialog and server-status events and calls Redraw, which reads OnlineMenu and OnlineConfig
 * to set labels, styles, reasons, the status chip and the photo. Redraw chooses between a
 * play-first layout (PLAY ONLINE, INVITE and JOIN rows) and a join-first layout (JOIN, optionally
 * OPEN A LOBBY, and the steps on the card), and ApplyLayout, PlaceBody, PlaceOnlineButtons and
 * PlaceSteps position everything through Box in top-left, y-down coordinates. While the page is
 * being read, a layout change waits until the pointer has rested away from the button rows. Tick
 * also polls the server every 10 seconds, watches the rejoin offer each frame and routes Enter to
 * the lead button.
 */
using System;
using Solrivio.Game.Net;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// Build must run before OnShow: Redraw returns early while OnlineCard is null, and each event
    /// handler unsubscribes itself when the built objects are missing.
    /// </summary>
    public sealed class MultiplayerPage : IUiPage
    {
        public const string PageName = "multi";

        /// <summary>
        /// Set by Build, and used to make widgets, to find the root canvas for pointer tests and to
        /// check for open modals.
        /// </summary>
        private MenuUi _ui;
        private UiPageStack _stack;
        /// <summary>
        /// True while the three event handlers are attached, so that OnShow adds them once and
        /// Unsubscribe removes them once.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Set by RefreshStatus when the session's status text counts as a join failure, which lets
        /// PaintStatusLine turn the footer line red.
        /// </summary>
        private bool _statusFailed;
        private RectTransform _body;
        private CanvasGroup _bodyGroup;
        /// <summary>
        /// The rejoin offer as of the last Redraw. Tick compares it with OnlineMenu every frame, so
        /// the page redraws as soon as the offer flips.
        /// </summary>
        private bool _rejoinShown;
        /// <summary>
        /// Seconds until the next status request. OnShow and each request set it back to 10.
        /// </summary>
        private float _refreshIn;
        /// <summary>
        /// Message from the last failed PLAY ONLINE press. While it is set it replaces the status
        /// detail in red, and OnShow or a server status change clears it.
        /// </summary>
        private string _onlineProblem;
        /// <summary>
        /// False until ApplyLayout has run since the last OnShow or ApplyPlatform. While it is
        /// false, Redraw places the layout without waiting for the pointer.
        /// </summary>
        private bool _layoutPlaced;
        /// <summary>
        /// Whether PLAY ONLINE is currently styled as the primary button. UpdateSubtitle reads it
        /// to word the subtitle.
        /// </summary>
        private bool _playPrimary;
        /// <summary>
        /// Seconds the pointer has not moved. NotePointer adds time to it and resets it to zero on
        /// any movement.
        /// </summary>
        private float _pointerStill;
        /// <summary>
        /// The 1, 2, 3 numerals of the steps, kept parallel to StepLabels.
        /// </summary>
        private TextMeshProUGUI[] _stepNumbers;
        /// <summary>
        /// Both flags default to true, so a page built before ApplyPlatform runs offers hosting and
        /// direct joins.
        /// </summary>
        private bool _canHost = true;
        private bool _canDirect = true;
        /// <summary>
        /// The part of the texture that the current sprite covers, in 0 to 1 texture space. CoverUv
        /// crops inside this region.
        /// </summary>
        private Rect _photoUv = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// Width over height of that sprite region. It stays 16:9 until a sprite is loaded.
        /// </summary>
        private float _photoAspect = 16f / 9f;
        /// <summary>
        /// Height of the photo box: 416 on the 496-high card, and 664 when the card grows to 744 to
        /// hold the steps.
        /// </summary>
        private float _photoHeight = OnlinePhotoHeight;
        /// <summary>
        /// _chipShown is what the placed layout leaves room for, and _chipWanted is what the server
        /// state last asked for. The two differ while a chip layout change is pending.
        /// </summary>
        private bool _chipShown = true;
        private bool _chipWanted = true;

        public string Name { get { return PageName; } }
        public RectTransform Root { get; private set; }
        public MenuPanel OnlineCard { get; private set; }
        public TextMeshProUGUI OnlineTitle { get; private set; }
        public TextMeshProUGUI Subtitle { get; private set; }
        public bool PhotoDimmed { get; private set; }
        public TextMeshProUGUI PlayOnlineReason { get; private set; }
        public TextMeshProUGUI InviteReason { get; private set; }
        public TextMeshProUGUI JoinReason { get; private set; }
        public RectTransform PhotoBox { get; private set; }
        public MenuStatusChip OnlineChip { get; private set; }
        public TextMeshProUGUI OnlineStatus { get; private set; }
        public RawImage Photo { get; private set; }
        public RawImage HostPhoto { get { return Photo; } }
        public MenuButton PlayOnlineButton { get; private set; }
        public MenuButton InviteButton { get; private set; }
        public MenuPanel HostCard { get; private set; }
        public TextMeshProUGUI HostTitle { get; private set; }
        public TextMeshProUGUI HostLine { get; private set; }
        public MenuButton HostButton { get; private set; }
        public MenuButton JoinButton { get; private set; }
        public MenuButton BackButton { get; private set; }
        public MenuPanel Steps { get; private set; }
        public TextMeshProUGUI[] StepLabels { get; private set; }
        public TextMeshProUGUI[] StepDetailLabels { get; private set; }
        public RectTransform[] StepPlates { get; private set; }
        public float CardWidth { get; private set; }
        public RectTransform Banner { get; private set; }

        /// <summary>
        /// Seconds the pointer must stay still before a pending layout swap is applied. It is
        /// static and writable, and ResetTuning restores the shipped value.
        /// </summary>
        public static float LayoutSwapStillSeconds = 1f;
        public const float ShippedLayoutSwapStillSeconds = 1f;
        public bool OffersRejoin { get { return _rejoinShown; } }
        public bool HostOffered { get { return _canHost; } }
        public bool DirectAddressOffered { get { return _canDirect; } }

        // Where the pointer is, where the page's web build is served from, and
        // whether the pointer moved this frame. Swappable so tests can feed them.
        public static Func<Vector2?> PointerPositionReader = RealPointerPosition;
        public static Func<string> PageUrl = () => Application.absoluteURL;
        public static Func<bool> PointerMovedReader = RealPointerMoved;

        /// <summary>
        /// Labels for the play-first steps. Redraw picks between this array and StepTextsNoServer,
        /// and DetailsFor matches on the array reference, so both must stay the shared instances.
        /// </summary>
        public static readonly string[] StepTexts = {
            "PLAY ONLINE joins the server. Bots fill the seats",
            "INVITE A FRIEND copies a link that brings them in",
            "Or host here, and friends join by address",
        };

        public static readonly string[] StepTextsNoServer = {
            "Type a friend's address into JOIN BY ADDRESS",
            "Or OPEN A LOBBY here and send friends your address",
            "Everyone readies up, and the host starts the match",
        };

        // What each step does, for the line under its bold label.
        public static readonly string[] StepDetailsNoServer = {
            "Ask the host for the address their lobby shows",
            "Your lobby shows your addresses and how friends reach you",
            "The host picks the map and the rules. Bots fill every empty seat",
        };

        /// <summary>
        /// Empty details. PlaceSteps hides a detail line whose text is empty, so the play-first
        /// steps show their labels only.
        /// </summary>
        public static readonly string[] StepDetails = { "", "", "" };

        private const float CardGap = 32f;
        private const float BannerHeight = 56f;
        private const float StepRowHeight = 40f;
        private const float StepGap = 8f;
        private const float CardLineHeight = 32f;
        private const float ButtonBottom = 24f;
        /// <summary>
        /// 24 + 64 + 24 = 112. It is the top of the body's first card, the offset OverTheRowsAt
        /// adds to card coordinates, and the bottom of the host card's text line, just above that
        /// card's button.
        /// </summary>
        private const float LineBottom = ButtonBottom + 64f + 24f;
        /// <summary>
        /// Matches the height PlaceBody gives the host card: 856 minus that card's top of 112 + 496
        /// + 32 = 640.
        /// </summary>
        public const float CardHeight = 216f;
        public const float StepsHeight = CardHeight;
        /// <summary>
        /// 3 × 40 + 2 × 8 = 136: three step rows and the two gaps between them.
        /// </summary>
        public const float StepsBlockHeight = StepRowHeight * 3f + StepGap * 2f;
        public const float StepsCaptionHeight = 28f;
        public const float StepsCaptionGap = 8f;
        public const string StepsHeader = "HOW IT WORKS";

        // Height of the ONLINE card.
        public const float OnlineHeight = 496f;

        public const float OnlineButtonGap = 12f;
        public const float OnlineButtonWidth = 480f;
        /// <summary>
        /// The play-first layout uses all three rows, and OnlineButtonsHeight spans them: 3 × 64 +
        /// 2 × 12 = 216.
        /// </summary>
        public const int MaxOnlineButtonRows = 3;
        public const float OnlineReasonGap = 24f;
        public const float OnlineReasonWidth = 468f;
        /// <summary>
        /// The column starts at x 796, which is the photo's left of 24 plus its width of 740 plus
        /// the 32 gap. OverTheRowsAt, PlaceOnlineButtons, PlaceHostButton and PlaceSteps write 796
        /// as a literal, so it must track these values.
        /// </summary>
        public const float OnlineColumnWidth = 972f;

        public const float OnlinePhotoWidth = 740f;
        public const string OnlineHeader = "ONLINE";
        public const float OnlinePhotoTop = 56f;
        /// <summary>
        /// 496 − 56 − 24 = 416: the photo fills the card below the header band and leaves a 24
        /// margin at the bottom.
        /// </summary>
        public const float OnlinePhotoHeight = OnlineHeight - OnlinePhotoTop - 24f;
        private const float OnlineTitleHeight = 40f;
        public const float OnlineChipHeight = 28f;
        public const float OnlineStatusHeight = 32f;
        public const float OnlineButtonsHeight = 64f * MaxOnlineButtonRows + OnlineButtonGap * (MaxOnlineButtonRows - 1);
        public const float OnlineColumnHeight = 372f;
        public const float OnlineColumnTop = OnlinePhotoTop;
        /// <summary>
        /// 56 + 40 + 12 = 108, just under the title.
        /// </summary>
        private const float OnlineChipTop = OnlinePhotoTop + OnlineTitleHeight + 12f;
        /// <summary>
        /// 108 + 28 + 12 = 148, just under the chip.
        /// </summary>
        private const float OnlineDetailTop = OnlineChipTop + OnlineChipHeight + 12f;
        /// <summary>
        /// 148 + 32 + 32 = 212. With the chip, the first button row sits at 212.
        /// </summary>
        public const float OnlineButtonsTop = OnlineDetailTop + OnlineStatusHeight + 32f;
        /// <summary>
        /// Without the chip, the first row rises to 128. The difference, 212 − 128 = 84, is
        /// ChipBand.
        /// </summary>
        public const float OnlineButtonsTopNoChip = 128f;

        // What the online column gives up when the running line has no reason to
        // be there: the starting line of the buttons below it moves up by this.
        public const float ChipBand = OnlineButtonsTop - OnlineButtonsTopNoChip;

        // The shot shown whenever the server has no photo of its own.
        public const string OnlineShot = "Rust_1";

        /// <summary>
        /// Default footer text. RefreshStatus puts a failure status in its place.
        /// </summary>
        public const string Hint = "POINT AT A BUTTON TO SEE WHAT IT DOES  ·  ESC GOES BACK";

        public const string NotSetUpTitle = "PLAY WITH FRIENDS";
        /// <summary>
        /// Subtitle lead used when PLAY ONLINE is not live and direct addresses are not available
        /// either.
        /// </summary>
        public const string BrowserNoServerWays = "JOIN AN ONLINE SERVER BY ADDRESS";

        // A picture on the ONLINE card is dimmed to this when the play button
        // there will not be pressed.
        public const float PhotoDim = 0.5f;

        /// <summary>
        /// Download lines are produced by DownloadLineFor. Without a usable page address it gives
        /// DownloadNoPath.
        /// </summary>
        public const string DownloadAtPrefix = "DOWNLOAD IT AT ";
        public const string DownloadNoPath = "DOWNLOAD IT FROM SOLRIVIO'S WEB PAGE";

        // How much of a long web build address the download line carries.
        public const int MaxDownloadPathShown = 48;

        // The folder the web build serves itself from, dropped from the address
        // so the line shows the site a friend lands on.
        public const string WebBuildFolder = "play";

        /// <summary>
        /// Shown on the banner, which ApplyPlatform makes visible only when hosting is unavailable.
        /// </summary>
        public const string BannerText = "HOSTING A MATCH NEEDS THE WINDOWS BUILD";
        public const string HostTitleText = "HOST ON THIS PC (ADVANCED)";
        public const string HostLineText = "Your own lobby. You pick the map and the rules.";

        /// <summary>
        /// Reason lines shown beside disabled buttons. PlayOnlineReasonFor and InviteReasonFor pick
        /// among these by server state.
        /// </summary>
        public const string ReasonOpensWhenUp = "OPENS WHEN THE SERVER IS UP";
        public const string ReasonOpensWhenBack = "OPENS WHEN THE SERVER IS BACK";
        public const string ReasonOpensWhenUpdated = "OPENS ONCE SOLRIVIO IS UPDATED";
        public const string ReasonNoLinkYet = "NO LINK UNTIL THE SERVER OPENS";
        public const string ReasonOnceAnswers = "ONCE THE SERVER ANSWERS";
        public const string ReasonOnceBack = "ONCE THE SERVER IS BACK";
        public const string ReasonAfterRejoin = "AFTER YOU REJOIN";
        /// <summary>
        /// The join reason given when neither the online server nor direct addresses can be used.
        /// </summary>
        public const string ReasonBrowsersJoinServerOnly = "BROWSERS JOIN THE ONLINE SERVER ONLY";

        /// <summary>
        /// In the join-first layout these sit beside JOIN and OPEN A LOBBY. Each appears only when
        /// that way in is available.
        /// </summary>
        public const string JoinLineText = "A HOST'S PC OR A DEDICATED SERVER";
        public const string LobbyLineText = "YOUR OWN LOBBY, YOUR MAP AND RULES";

        // What the join-first web layout puts in place of the two lines above.
        public const string WindowsGameWords = "HOST OR JOIN A MATCH IN THE WINDOWS GAME";

        /// <summary>
        /// True in the join-first layout, and set only by ApplyLayout. It can lag behind the server
        /// state while a swap is waiting.
        /// </summary>
        public bool LeadsWithWhatWorks { get; private set; }

        /// <summary>
        /// An unconfigured server shows the generic title. Otherwise the server name is cleaned by
        /// OnlineConfig and passed through OnlineMenu.Plain.
        /// </summary>
        public static string OnlineTitleFor(bool configured, string serverName)
        {
            if (!configured) return NotSetUpTitle;
            return OnlineMenu.Plain(OnlineConfig.CleanName(serverName));
        }

        public bool StepsAcross { get { return StepsOnCard; } }

        /// <summary>
        /// The steps move onto the ONLINE card only in the join-first layout when hosting works.
        /// The same condition moves OPEN A LOBBY onto the card.
        /// </summary>
        public bool StepsOnCard { get { return LeadsWithWhatWorks && _canHost; } }

        public TextMeshProUGUI StepsCaption { get; private set; }

        public const float StepPlateGap = 12f;
        public const float StepPlatePad = 24f;
        public const float StepNumberCell = 40f;
        public const float StepDetailLineHeight = 28f;

        // Which photo the card renders.
        public string PhotoShown { get; private set; } = "";
        public UiTooltipLine StatusLine { get; private set; }
        /// <summary>
        /// True while ShowBody has faded the body out for the join dialog. A hidden body lets a
        /// pending layout swap apply at once.
        /// </summary>
        public bool BodyHidden
        {
            get { return _bodyGroup != null && _bodyGroup.alpha < 0.5f; }
        }

        /// <summary>
        /// Whether PLAY ONLINE could be pressed as of the last Redraw, whichever layout is placed.
        /// </summary>
        public bool PlayOnlineLeads { get; private set; }
        public bool InviteLive { get; private set; }

        /// <summary>
        /// Rows used by the online column. The play-first layout uses 3. The join-first layout uses
        /// JOIN alone, or JOIN and OPEN A LOBBY once the host button has moved onto the card.
        /// </summary>
        public int OnlineButtonRows
        {
            get
            {
                if (!LeadsWithWhatWorks) return 3;
                if (!LobbyOnOnlineCard) return 1;
                return 2;
            }
        }

        /// <summary>
        /// True when a layout has been placed but the current server state wants the other lead or
        /// the other chip setting. Tick applies the change once LayoutMaySwap allows it.
        /// </summary>
        public bool LayoutSwapPending
        {
            get
            {
                return _layoutPlaced
                    && (LeadsWithWhatWorksFor(PlayOnlineLeads) != LeadsWithWhatWorks || _chipWanted != _chipShown);
            }
        }

        /// <summary>
        /// Judged by where the host button sits in the hierarchy, which PlaceHostButton changes by
        /// reparenting it.
        /// </summary>
        public bool LobbyOnOnlineCard
        {
            get
            {
                return HostButton != null && OnlineCard != null && HostButton.Rect.IsChildOf(OnlineCard.Rect);
            }
        }

        public TextMeshProUGUI JoinLine { get; private set; }
        public TextMeshProUGUI LobbyLine { get; private set; }
        public RectTransform WindowsGameRow { get; private set; }
        public TextMeshProUGUI WindowsGameText { get; private set; }
        public TextMeshProUGUI WindowsDownloadText { get; private set; }

        /// <summary>
        /// The button Enter presses. PLAY ONLINE wins if it is active, interactable and styled
        /// primary. Otherwise JOIN BY ADDRESS wins on the same tests, and if neither passes there
        /// is no lead.
        /// </summary>
        public MenuButton LeadButton
        {
            get
            {
                if (IsLiveLead(PlayOnlineButton)) return PlayOnlineButton;
                if (IsLiveLead(JoinButton)) return JoinButton;
                return null;
            }
        }

        public bool ChipShown { get { return _chipShown; } }

        /// <summary>
        /// Creates the page under stage. The host button is added after the host card exists, and
        /// BuildSteps runs after BuildOnlineCard because it puts its caption, plates and detail
        /// lines on the ONLINE card.
        /// </summary>
        public void Build(MenuUi ui, RectTransform stage, UiPageStack stack)
        {
            _ui = ui;
            _stack = stack;
            Root = ui.MakeGroup(stage, "Page Multiplayer");
            MenuUi.Stretch(Root);

            // Width of the host card and of the side steps panel. PlaceBody puts that panel at 880
            // + 32 = 912.
            CardWidth = 880f;

            MenuPageFrame.Title(ui, Root, "MULTIPLAYER");
            Subtitle = MenuPageFrame.Subtitle(ui, Root, SubtitleText);

            _body = ui.MakeGroup(Root, "Body");
            MenuUi.Stretch(_body);
            // The alpha of this group is what ShowBody toggles, fading every card while the join
            // dialog covers them.
            _bodyGroup = _body.gameObject.AddComponent<CanvasGroup>();

            BuildOnlineCard();
            BuildBanner();
            BuildHostCard();
            HostButton = CardButton(HostCard, "Open Lobby", "OPEN A LOBBY", UiButtonStyle.Secondary, Host);
            HostButton.Help = "OPEN A LOBBY HERE. YOU PICK THE MAP AND THE RULES, AND START WHEN EVERYONE IS READY";
            HostButton.Rect.gameObject.AddComponent<UiTestSkip>();
            BuildSteps(StepTexts);

            BackButton = MenuPageFrame.FooterBack(ui, Root, () => { _stack.Pop(); });
            BackButton.Help = "BACK TO THE MAIN MENU";
            StatusLine = MenuPageFrame.FooterHint(ui, Root, Hint, 0);

            // First placement, made before any platform or server state is known. ApplyPlatform
            // and Redraw place everything again when the page is shown.
            PlaceBody(false);
        }

        /// <summary>
        /// The subtitle wording for a live server with hosting allowed.
        /// </summary>
        public static string SubtitleText
        {
            get { return SubtitleFor(true, true); }
        }

        /// <summary>
        /// Overload that assumes direct addresses are available.
        /// </summary>
        public static string SubtitleFor(bool playOnlineLive, bool canHost)
        {
            return SubtitleFor(playOnlineLive, canHost, true);
        }

        /// <summary>
        /// Chooses the lead phrase. A live PLAY ONLINE is paired with hosting or with joining by
        /// address. Without it, the no-direct case names the online server address, and otherwise
        /// it offers joining friends, with hosting when allowed. The friend count is fixed at 3.
        /// </summary>
        public static string SubtitleFor(bool playOnlineLive, bool canHost, bool canDirect)
        {
            string lead;
            if (playOnlineLive)
                lead = canHost ? "PLAY ONLINE OR HOST ON THIS PC" : "PLAY ONLINE OR JOIN BY ADDRESS";
            else if (!canDirect)
                lead = BrowserNoServerWays;
            else
                lead = canHost ? "JOIN A FRIEND OR HOST ON THIS PC" : "JOIN A FRIEND BY ADDRESS";
            return lead + "  ·  YOU AND UP TO " + 3 + " FRIENDS  ·  BOTS FILL THE REST";
        }

        /// <summary>
        /// The photo stays bright when a rejoin is offered, when the server is online, or when no
        /// server is set up. Every other state dims it.
        /// </summary>
        public static bool PhotoDimmedFor(ServerState state, bool rejoin)
        {
            if (rejoin) return false;
            return state != ServerState.Online && state != ServerState.NotSetUp;
        }

        /// <summary>
        /// JOIN BY ADDRESS takes the primary style only when PLAY ONLINE is not primary and direct
        /// addresses work.
        /// </summary>
        public static bool JoinLeadsFor(bool playOnlineLive, bool canDirect)
        {
            return !playOnlineLive && canDirect;
        }

        /// <summary>
        /// A non-empty reason appears only when neither PLAY ONLINE nor direct addresses are
        /// available.
        /// </summary>
        public static string JoinReasonFor(bool playOnlineLive, bool canDirect)
        {
            if (!playOnlineLive && !canDirect) return ReasonBrowsersJoinServerOnly;
            return "";
        }

        /// <summary>
        /// The join-first layout is chosen exactly when PLAY ONLINE cannot be pressed.
        /// </summary>
        public static bool LeadsWithWhatWorksFor(bool playOnlineLive)
        {
            return !playOnlineLive;
        }

        public static void ResetTuning()
        {
            LayoutSwapStillSeconds = ShippedLayoutSwapStillSeconds;
        }

        /// <summary>
        /// Overload that treats the pointer as off the rows.
        /// </summary>
        public static bool LayoutMaySwap(bool showing, float pointerStillSeconds, bool bodyHidden)
        {
            return LayoutMaySwap(showing, pointerStillSeconds, bodyHidden, false);
        }

        /// <summary>
        /// A swap applies at once while the page is being shown or its body is hidden, since the
        /// rows are not being read then. Otherwise it waits until the pointer is off the rows and
        /// has rested at least LayoutSwapStillSeconds. With the default 1 s, a pointer still for
        /// 0.6 s blocks the swap, and at 1.0 s off the rows it goes through.
        /// </summary>
        public static bool LayoutMaySwap(bool showing, float pointerStillSeconds, bool bodyHidden, bool pointerOverRows)
        {
            return showing || bodyHidden || (!pointerOverRows && pointerStillSeconds >= LayoutSwapStillSeconds);
        }

        /// <summary>
        /// Overload that assumes the chip is shown.
        /// </summary>
        public static bool OverTheRowsAt(Vector2 p, bool canHost)
        {
            return OverTheRowsAt(p, canHost, true);
        }

        /// <summary>
        /// p is in body space, with x to the right and y down from the body's top-left. The button
        /// area starts at 112 plus the first row's top, so with the chip it spans x 796 to 1276 and
        /// y 324 to 540, and without it y 240 to 456. When hosting works, the host card's button
        /// also counts: x 24 to 504, y 768 to 832.
        /// </summary>
        public static bool OverTheRowsAt(Vector2 p, bool canHost, bool chipShown)
        {
            float rowsLeft = 796f;
            float rowsTop = LineBottom + OnlineRowTop(0, chipShown);
            if (p.x >= rowsLeft && p.x <= rowsLeft + OnlineButtonWidth && p.y >= rowsTop && p.y <= rowsTop + OnlineButtonsHeight)
                return true;
            if (!canHost) return false;
            float hostLeft = 24f;
            float hostBottom = 832f;
            return p.x >= hostLeft && p.x <= hostLeft + OnlineButtonWidth && p.y >= hostBottom - 64f && p.y <= hostBottom;
        }

        /// <summary>
        /// Returns null outside play mode. A mouse is preferred, and a touchscreen gives a point
        /// only while its primary touch is pressed, so a lifted finger counts as no pointer.
        /// </summary>
        private static Vector2? RealPointerPosition()
        {
            if (!Application.isPlaying) return null;
            Mouse mouse = Mouse.current;
            if (mouse != null) return mouse.position.ReadValue();
            Touchscreen touch = Touchscreen.current;
            if (touch != null && touch.primaryTouch.press.isPressed) return touch.primaryTouch.position.ReadValue();
            return null;
        }

        /// <summary>
        /// Counts as movement any mouse motion, a held or just-released left button, a held right
        /// button, or a pressed primary touch. Clicking or touching therefore keeps the still timer
        /// at zero.
        /// </summary>
        private static bool RealPointerMoved()
        {
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                if (mouse.delta.ReadValue().sqrMagnitude > 0f) return true;
                if (mouse.leftButton.isPressed || mouse.leftButton.wasReleasedThisFrame) return true;
                if (mouse.rightButton.isPressed) return true;
            }
            Touchscreen touch = Touchscreen.current;
            return touch != null && touch.primaryTouch.press.isPressed;
        }

        /// <summary>
        /// Turns the page's address into a short site path. Only http and https addresses are
        /// accepted, and anything else gives empty. Trailing slashes, a trailing /index.html and
        /// then a trailing play folder are removed, and the rest is upper-cased and made plain. An
        /// https address ending in /games/play/index.html?x gives its host followed by /GAMES. An
        /// empty host part gives empty.
        /// </summary>
        public static string DownloadPathFor(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            string path = url.Trim();
            // Cuts at whichever of ? or # comes first, dropping the query and the fragment.
            int cut = path.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0) path = path.Substring(0, cut);
            string lower = path.ToLowerInvariant();
            if (lower.StartsWith("https://", StringComparison.Ordinal))
                path = path.Substring(8);
            else if (lower.StartsWith("http://", StringComparison.Ordinal))
                path = path.Substring(7);
            else
                return "";
            path = path.TrimEnd('/');
            if (path.EndsWith("/index.html", StringComparison.OrdinalIgnoreCase))
                path = path.Substring(0, path.Length - "/index.html".Length).TrimEnd('/');
            if (path.EndsWith("/" + WebBuildFolder, StringComparison.OrdinalIgnoreCase))
                path = path.Substring(0, path.Length - WebBuildFolder.Length - 1).TrimEnd('/');
            if (path.Length == 0 || path[0] == '/') return "";
            return OnlineMenu.Plain(path.ToUpperInvariant());
        }

        /// <summary>
        /// A path longer than 48 characters keeps its first 47 and gains an ellipsis, so a
        /// 60-character path is shown as 48 characters. An empty path falls back to the generic
        /// download line.
        /// </summary>
        public static string DownloadLineFor(string path)
        {
            if (string.IsNullOrEmpty(path)) return DownloadNoPath;
            if (path.Length > MaxDownloadPathShown)
                path = path.Substring(0, MaxDownloadPathShown - 1) + "…";
            return DownloadAtPrefix + path;
        }

        /// <summary>
        /// Empty when PLAY ONLINE is live, which hides the reason line. Otherwise an offline server
        /// reads as waiting for it to come back, a problem as needing an update, and every other
        /// state as waiting for it to be up.
        /// </summary>
        public static string PlayOnlineReasonFor(ServerState state, bool live)
        {
            if (live) return "";
            switch (state)
            {
                case ServerState.Offline: return ReasonOpensWhenBack;
                case ServerState.Problem: return ReasonOpensWhenUpdated;
                default: return ReasonOpensWhenUp;
            }
        }

        /// <summary>
        /// A rejoin offer outranks the server state. Among the states, the final default covers
        /// offline, online and any others not listed.
        /// </summary>
        public static string InviteReasonFor(ServerState state, bool live, bool rejoin)
        {
            if (live) return "";
            if (rejoin) return ReasonAfterRejoin;
            switch (state)
            {
                case ServerState.NotSetUp: return ReasonNoLinkYet;
                case ServerState.Checking: return ReasonOnceAnswers;
                case ServerState.Problem: return ReasonOpensWhenUpdated;
                default: return ReasonOnceBack;
            }
        }

        /// <summary>
        /// Chooses by array reference, not by content. Only the StepTextsNoServer instance gets the
        /// no-server details, and every other array, a copy included, gets the empty details.
        /// </summary>
        public static string[] DetailsFor(string[] steps)
        {
            return steps != StepTextsNoServer ? StepDetails : StepDetailsNoServer;
        }

        /// <summary>
        /// The no-server steps are used whenever the online buttons are not both live.
        /// </summary>
        public static string[] StepsFor(bool onlineButtonsLive)
        {
            return !onlineButtonsLive ? StepTextsNoServer : StepTexts;
        }

        /// <summary>
        /// Clears the still timer and the placed flag, so the first Redraw lays out at once.
        /// Hosting counts as allowed only when direct addresses are too. The method then subscribes
        /// once, refreshes the footer and the body's visibility, clears any stored play error,
        /// requests server status and redraws.
        /// </summary>
        public void OnShow(object arg)
        {
            _pointerStill = 0f;
            _layoutPlaced = false;
            ApplyPlatform(NetSession.CanHost && NetSession.CanUseDirectAddress, NetSession.CanUseDirectAddress);

            if (!_subscribed)
            {
                NetSession.StatusChanged += RefreshStatus;
                JoinDialog.OpenChanged += OnJoinDialogChanged;
                ServerStatus.Changed += OnServerStatusChanged;
                _subscribed = true;
            }
            RefreshStatus();
            OnJoinDialogChanged();

            _onlineProblem = null;
            _refreshIn = 10f;
            OnlineMenu.RequestStatus();
            RefreshOnline();
            // Putting the key gate into its waiting state makes the first TickKeys after showing
            // behave like the read after a dialog closes.
            _keysWait = true;
            KeysLive = false;
        }

        /// <summary>
        /// Detaches the handlers, closes any join dialog and restores the body, so the page is
        /// whole when it is shown again.
        /// </summary>
        public void OnHide()
        {
            Unsubscribe();
            JoinDialog.CloseCurrent();
            ShowBody(true);
        }

        /// <summary>
        /// Returns false for every back press. The footer's back button pops the stack itself.
        /// </summary>
        public bool OnBack()
        {
            return false;
        }

        /// <summary>
        /// Runs every frame with unscaled time, in this order: footer colour, pointer timer, the 10
        /// s status poll, the rejoin check, any pending layout swap, and then keys. A swap decided
        /// this frame is therefore in place before Enter picks the lead button.
        /// </summary>
        public void Tick(float unscaledDt)
        {
            PaintStatusLine();
            NotePointer(unscaledDt);

            // One status request every 10 s while this screen shows.
            if (unscaledDt > 0f)
            {
                // A zero or negative step never counts the poll down.
                _refreshIn -= unscaledDt;
                if (_refreshIn <= 0f)
                {
                    _refreshIn = 10f;
                    // If the local-server flag changes across the request, the page redraws at
                    // once rather than waiting for a status event.
                    bool wasLocal = OnlineMenu.LocalServerRunning;
                    OnlineMenu.RequestStatus();
                    if (OnlineMenu.LocalServerRunning != wasLocal)
                        RedrawForReading();
                }
            }

            // The rejoin offer is checked every frame, so the card shows the
            // true label long before the next 10 s turn comes round.
            if (OnlineMenu.RejoinOffered != _rejoinShown)
                RedrawForReading();

            // Reports the rejoin state this page last drew, every frame.
            OnlineMenu.NoteRejoinOffered(_rejoinShown);

            // A layout change that is waiting, applied once the pointer is still
            // and off the rows.
            if (LayoutSwapPending && LayoutMaySwap(false, _pointerStill, BodyHidden, PointerOverRows))
                Redraw(false);

            // An open join dialog reads the keyboard first. The page's own Enter handling then
            // sees DialogUp and stands aside.
            var dlg = JoinDialog.Current;
            var kb = Keyboard.current;
            if (dlg != null) dlg.TickKeys(kb);
            TickKeys(DialogUp, kb != null && FullscreenToggle.PageEnterPressed(kb));
        }

        // Told true on the first read after a dialog above it closes. After it,
        // the read is live only while no dialog is open.
        private bool _keysWait = true;

        /// <summary>
        /// Whether the page's keys were live on the last TickKeys.
        /// </summary>
        public bool KeysLive { get; private set; }

        // Whether a dialog is up this frame: the join dialog or a modal panel.
        private bool DialogUp
        {
            get { return JoinDialog.Current != null || (_ui != null && _ui.HasOpenModal); }
        }

        /// <summary>
        /// KeysLive comes from LobbyPage.KeysReachPage, given this frame's dialog state and the
        /// wait flag. The wait flag then takes this frame's dialog state for the next call. Returns
        /// whether Enter pressed the lead button.
        /// </summary>
        public bool TickKeys(bool dialogOpen, bool enter)
        {
            KeysLive = LobbyPage.KeysReachPage(dialogOpen, _keysWait);
            _keysWait = dialogOpen;
            if (!KeysLive) return false;
            return PressEnter(enter);
        }

        /// <summary>
        /// Does nothing without an Enter press, with a dialog up, with no lead button, or while the
        /// event system has a live selection, so keyboard navigation keeps its Enter. Otherwise it
        /// clicks the lead button exactly as a press would.
        /// </summary>
        public bool PressEnter(bool enterPressed)
        {
            if (!enterPressed || DialogUp) return false;
            MenuButton lead = LeadButton;
            if (lead == null) return false;
            // A reading already walking at another button takes its own Enter.
            if (UiNavFocus.HasLiveSelection(UnityEngine.EventSystems.EventSystem.current)) return false;
            lead.Button.onClick.Invoke();
            return true;
        }

        /// <summary>
        /// A reader that is missing or throws counts as no movement. A zero dt, as RedrawForReading
        /// passes, can reset the timer on movement but never adds time.
        /// </summary>
        private void NotePointer(float dt)
        {
            bool moved;
            try { moved = PointerMovedReader != null && PointerMovedReader(); }
            catch (Exception) { moved = false; }
            if (moved)
            {
                _pointerStill = 0f;
                return;
            }
            if (dt > 0f) _pointerStill += dt;
        }

        public float PointerStillSeconds { get { return _pointerStill; } }
        /// <summary>
        /// Converts the pointer into the body's local space, using the canvas camera unless the
        /// root canvas is screen-space overlay. It then re-measures the point from the body's
        /// top-left with y pointing down, as OverTheRowsAt expects. While the chip is about to
        /// appear or vanish, the rows of both layouts count, so a swap waits if the pointer would
        /// sit over a row afterwards.
        /// </summary>
        public bool PointerOverRows
        {
            get
            {
                if (_body == null) return false;
                Vector2? p;
                try { p = PointerPositionReader != null ? PointerPositionReader() : null; }
                catch (Exception) { p = null; }
                if (p == null) return false;
                Canvas c = _ui != null && _ui.Canvas != null ? _ui.Canvas.rootCanvas : null;
                Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
                Vector2 local;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_body, p.Value, cam, out local)) return false;
                Rect b = _body.rect;
                Vector2 lc = new Vector2(local.x - b.xMin, b.yMax - local.y);
                return OverTheRowsAt(lc, _canHost, _chipShown)
                    || (_chipWanted != _chipShown && OverTheRowsAt(lc, _canHost, _chipWanted));
            }
        }
        /// <summary>
        /// The line is red only while a failure status is set and the line currently shows its
        /// fallback text, with a null fallback read as empty. Otherwise it is dim. The colour is
        /// assigned only when it changes.
        /// </summary>
        private void PaintStatusLine()
        {
            if (StatusLine == null || StatusLine.Text == null) return;
            Color want = _statusFailed && StatusLine.Shown == (StatusLine.Fallback ?? "")
                ? UiTheme.Danger : UiTheme.TextDim;
            if (StatusLine.Text.color != want) StatusLine.Text.color = want;
        }

        /// <summary>
        /// Overload that keeps NetSession's current direct-address ability.
        /// </summary>
        public void ApplyPlatform(bool canHost)
        {
            ApplyPlatform(canHost, NetSession.CanUseDirectAddress);
        }

        // Platform restrictions updated after the screen is built, once NetSession
        // has done its async probe.
        public void ApplyPlatform(bool canHost, bool canDirect)
        {
            // Visibility follows from the flags: the banner shows only without hosting, the host
            // card only with hosting in the play-first layout, and the steps panel only with
            // hosting while the steps are off the card. Clearing _layoutPlaced makes Redraw(true)
            // apply the layout at once, re-placing the buttons for the new abilities.
            _canHost = canHost;
            _canDirect = canDirect;
            if (Banner != null) Banner.gameObject.SetActive(!canHost);
            if (HostCard != null) HostCard.Rect.gameObject.SetActive(canHost && !LeadsWithWhatWorks);
            // One layout at a time, so the unused card never holds blank height.
            if (Steps != null) Steps.Rect.gameObject.SetActive(canHost && !StepsOnCard);
            if (HostButton != null) HostButton.Button.interactable = canHost;
            // Whether JOIN can be pressed follows NetSession.CanJoin, separately from the
            // direct-address flag.
            if (JoinButton != null) JoinButton.Button.interactable = NetSession.CanJoin;
            PlaceBody(!canHost);
            _layoutPlaced = false;
            Redraw(true);
            UpdateSubtitle();
        }

        /// <summary>
        /// PLAY ONLINE counts as live for the subtitle only while it is primary and no rejoin is
        /// offered. The text is set only when it changes.
        /// </summary>
        private void UpdateSubtitle()
        {
            if (Subtitle == null) return;
            string words = SubtitleFor(_playPrimary && !_rejoinShown, _canHost, _canDirect);
            if (Subtitle.text != words) Subtitle.SetText(words);
        }

        /// <summary>
        /// Redraws as if the page were just being shown, so a layout change applies without waiting
        /// for the pointer.
        /// </summary>
        public void RefreshOnline()
        {
            Redraw(true);
        }

        /// <summary>
        /// For redraws while the page is being read. It samples pointer movement first, without
        /// adding time, and then lets any layout change wait for a still pointer.
        /// </summary>
        public void RedrawForReading()
        {
            NotePointer(0f);
            Redraw(false);
        }

        /// <summary>
        /// Reads the config, the rejoin offer and the server chip state, and decides whether play
        /// and invite are live. It applies the layout when allowed, then sets button states,
        /// styles, reasons, help, step texts, chip, photo and the status line. showing is true for
        /// redraws made as the page appears.
        /// </summary>
        private void Redraw(bool showing)
        {
            if (OnlineCard == null) return;
            bool configured = OnlineConfig.IsConfigured;
            bool rejoin = OnlineMenu.RejoinOffered;
            _rejoinShown = rejoin;
            OnlineTitle.SetText(OnlineTitleFor(configured, OnlineConfig.ServerName));
            PlayOnlineButton.Label.SetText(rejoin ? "REJOIN" : "PLAY ONLINE");
            if (JoinButton != null)
                JoinButton.Help = OnlineMenu.JoinByAddressHelp(JoinDialog.KeyOffered, _canDirect);

            string chipDetail;
            ServerState state = OnlineMenu.ChipNow(out chipDetail);
            bool chipWanted = ServerStatus.ChipShownFor(state);
            _chipWanted = chipWanted;
            bool playLive = OnlineMenu.PlayOnlineLeadsFor(state, OnlineMenu.CanPressPlayOnline(configured, rejoin, OnlineMenu.MismatchNow()));
            bool inviteLive = OnlineMenu.InviteOnOffer(configured, state);
            PlayOnlineLeads = playLive;
            InviteLive = inviteLive;

            bool lead = LeadsWithWhatWorksFor(playLive);
            // The layout is applied when none has been placed since the last show or platform
            // change. It is also applied when the wanted lead or chip differs and LayoutMaySwap
            // allows it; the pointer test counts only for reading redraws. Otherwise
            // LeadsWithWhatWorks and _chipShown keep their old values and Tick applies the change
            // later.
            if (!_layoutPlaced
                || ((lead != LeadsWithWhatWorks || chipWanted != _chipShown)
                    && LayoutMaySwap(showing, _pointerStill, BodyHidden, !showing && PointerOverRows)))
            {
                _chipShown = chipWanted;
                ApplyLayout(lead, showing);
            }

            // PLAY ONLINE is primary only when it is live and the play-first layout is actually
            // placed. If the server comes online while a hovered join-first layout waits,
            // playPrimary stays false and JOIN keeps the primary style.
            bool playPrimary = playLive && !LeadsWithWhatWorks;
            _playPrimary = playPrimary;
            PlayOnlineButton.Button.interactable = playLive;
            InviteButton.Button.interactable = inviteLive;
            SetStyle(PlayOnlineButton, playPrimary ? UiButtonStyle.Primary : UiButtonStyle.Secondary);
            SetStyle(JoinButton, JoinLeadsFor(playPrimary, _canDirect) ? UiButtonStyle.Primary : UiButtonStyle.Secondary);
            // The join-first layout hides PLAY ONLINE and INVITE, so their reason lines are
            // cleared with them.
            ShowReason(PlayOnlineReason, LeadsWithWhatWorks ? "" : PlayOnlineReasonFor(state, playLive));
            ShowReason(InviteReason, LeadsWithWhatWorks ? "" : InviteReasonFor(state, inviteLive, rejoin));
            ShowReason(JoinReason, JoinReasonFor(playPrimary, _canDirect));
            // A disabled button's help always carries its reason, even while the reason line is
            // hidden.
            PlayOnlineButton.Help = playLive ? OnlineMenu.PlayOnlineHelp(configured, rejoin) : PlayOnlineReasonFor(state, false);
            InviteButton.Help = inviteLive ? OnlineMenu.InviteHelp(configured) : InviteReasonFor(state, false, rejoin);

            // The no-server steps are shown unless PLAY ONLINE is primary and INVITE is live.
            string[] steps = StepsFor(playPrimary && inviteLive);
            if (StepLabels != null)
            {
                // Bounded by both lengths, so step arrays of different sizes never index past
                // either end.
                for (int i = 0; i < StepLabels.Length && i < steps.Length; i++)
                {
                    if (StepLabels[i] != null && StepLabels[i].text != steps[i])
                        StepLabels[i].SetText(steps[i]);
                }
            }
            string[] details = DetailsFor(steps);
            bool detailsChanged = false;
            if (StepDetailLabels != null)
            {
                for (int i = 0; i < StepDetailLabels.Length && i < details.Length; i++)
                {
                    if (StepDetailLabels[i] != null && StepDetailLabels[i].text != details[i])
                    {
                        StepDetailLabels[i].SetText(details[i]);
                        detailsChanged = true;
                    }
                }
            }
            // The steps are placed again only when a detail text changed, because PlaceSteps shows
            // a detail line and centres its text block according to whether the text is empty.
            if (detailsChanged) PlaceSteps(StepsOnCard);
            UpdateSubtitle();

            // The chip and status line follow _chipShown rather than the wanted state, matching
            // the layout that is actually placed.
            OnlineChip.Set(state, chipDetail);
            if (OnlineChip.Rect.gameObject.activeSelf != _chipShown)
                OnlineChip.Rect.gameObject.SetActive(_chipShown);
            if (OnlineStatus.gameObject.activeSelf != _chipShown)
                OnlineStatus.gameObject.SetActive(_chipShown);
            // PhotoMapFor gives a map only for an online server, and ShowPhoto falls back to the
            // default shot otherwise.
            ShowPhoto(PhotoMapFor(state, OnlineMenu.Current()));
            ShowPhotoDim(PhotoDimmedFor(state, rejoin));

            // A failed PLAY ONLINE press overrides the status line until something clears the
            // stored message.
            if (!string.IsNullOrEmpty(_onlineProblem))
            {
                OnlineStatus.SetText(_onlineProblem);
                OnlineStatus.color = UiTheme.Danger;
                return;
            }
            OnlineStatus.SetText(OnlineMenu.DetailNow(state, _canDirect));
            OnlineStatus.color = OnlineMenu.DetailColour(state);
        }

        /// <summary>
        /// Only buttons whose component is a UiButton are restyled, and only when the style
        /// differs. Refresh(true) then repaints the button.
        /// </summary>
        private static void SetStyle(MenuButton button, UiButtonStyle style)
        {
            UiButton uiButton = button != null ? button.Button as UiButton : null;
            if (uiButton == null || uiButton.Style == style) return;
            uiButton.Style = style;
            uiButton.Refresh(true);
        }

        /// <summary>
        /// Asks OnlineMenu to join. On failure the problem text is made plain, or a fixed message
        /// is used if that leaves nothing, and the redraw shows it in red.
        /// </summary>
        public void PressPlayOnline()
        {
            string problem;
            if (OnlineMenu.PlayOnline(_ui, _stack, out problem))
            {
                _onlineProblem = null;
            }
            else
            {
                _onlineProblem = OnlineMenu.Plain(problem);
                if (string.IsNullOrEmpty(_onlineProblem))
                    _onlineProblem = "COULD NOT JOIN THE SERVER";
            }
            RedrawForReading();
        }

        /// <summary>
        /// A status change clears any stored play error. The handler detaches itself if the page
        /// was never built.
        /// </summary>
        private void OnServerStatusChanged()
        {
            if (Root == null || OnlineCard == null)
            {
                Unsubscribe();
                return;
            }
            _onlineProblem = null;
            RedrawForReading();
        }

        /// <summary>
        /// Does nothing when hosting is not allowed. Otherwise it marks the settings as networked
        /// and applied, hosts with the current match settings and pushes the lobby page. If
        /// LobbyOpensAfterHost reports that hosting failed, Networked is set back to false and no
        /// page is pushed.
        /// </summary>
        public static void HostAndOpenLobby(UiPageStack stack)
        {
            if (!NetSession.CanHost) return;
            MatchSettings.Networked = true;
            MatchSettings.Applied = true;
            NetSession.Host(MatchSettings.Map, MatchSettings.Mode, MatchSettings.BotCount, MatchSettings.ClassIndex);
            if (!LobbyOpensAfterHost(NetSession.Role, NetSession.Status))
            {
                MatchSettings.Networked = false;
                return;
            }
            if (stack != null) stack.Push("lobby", null);
        }

        /// <summary>
        /// The lobby opens if the session took any role, or if the status text is not a failure. A
        /// role of None with a non-failure status therefore still opens it.
        /// </summary>
        public static bool LobbyOpensAfterHost(NetRole role, string status)
        {
            return role != NetRole.None || !JoinDialog.IsFailureStatus(status);
        }

        private void Host()
        {
            HostAndOpenLobby(_stack);
        }

        /// <summary>
        /// Opens the join dialog. OnJoinDialogChanged then hides the body while the dialog is up.
        /// </summary>
        private void Join()
        {
            JoinDialog.Open(_ui, _stack);
        }

        /// <summary>
        /// While a session is active the status is treated as empty, so the footer shows the hint.
        /// Otherwise a failure status takes the hint's place.
        /// </summary>
        private void RefreshStatus()
        {
            if (Root == null || StatusLine == null)
            {
                Unsubscribe();
                return;
            }
            string status = !NetSession.Active ? (NetSession.Status ?? "") : "";
            _statusFailed = JoinDialog.IsFailureStatus(status);
            StatusLine.Show(_statusFailed ? status : Hint);
            PaintStatusLine();
        }

        /// <summary>
        /// Hides the body while a join dialog is open and shows it again once none is.
        /// </summary>
        private void OnJoinDialogChanged()
        {
            if (Root == null)
            {
                Unsubscribe();
                return;
            }
            ShowBody(JoinDialog.Current == null);
        }

        /// <summary>
        /// Only the alpha changes. The objects stay active and in place, and BodyHidden reads this
        /// same alpha.
        /// </summary>
        private void ShowBody(bool shown)
        {
            if (_bodyGroup != null) _bodyGroup.alpha = shown ? 1f : 0f;
        }

        /// <summary>
        /// Safe to call repeatedly, because the flag makes each removal happen once.
        /// </summary>
        private void Unsubscribe()
        {
            if (!_subscribed) return;
            NetSession.StatusChanged -= RefreshStatus;
            JoinDialog.OpenChanged -= OnJoinDialogChanged;
            ServerStatus.Changed -= OnServerStatusChanged;
            _subscribed = false;
        }

        /// <summary>
        /// Lays the cards out from y 112. The ONLINE card spans 1792 at its current height, 496 or
        /// 744 with the steps on it. The banner and the host card sit at 112 + 496 + 32 = 640 and
        /// are 216 high. That second row is measured from the 496 constant, and in the 744 layout
        /// the banner, host card and side steps are all hidden. The method ends by placing the
        /// steps again and cropping the photo anew.
        /// </summary>
        private void PlaceBody(bool banner)
        {
            float left = 0f;
            float width = 1792f;
            float top = LineBottom;
            bool stepsOnCard = StepsOnCard;
            float onlineHeight = OnlineHeightFor(stepsOnCard, _chipShown);
            _photoHeight = onlineHeight - OnlinePhotoTop - 24f;
            if (OnlineCard != null) Box(OnlineCard.Rect, left, top, width, onlineHeight);
            if (PhotoBox != null) Box(PhotoBox, 24f, OnlinePhotoTop, OnlinePhotoWidth, _photoHeight);
            top += OnlineHeight + CardGap;
            if (Banner != null) Box(Banner, left, top, width, BannerHeight);
            // 856 is the bottom of the card area, so the second row gets 856 − 640 = 216.
            float rest = 856f - top;
            if (HostCard != null) Box(HostCard.Rect, left, top, CardWidth, rest);
            if (Steps != null)
            {
                if (stepsOnCard)
                    Box(Steps.Rect, left, top, width, rest);
                else
                    Box(Steps.Rect, left + CardWidth + CardGap, top, CardWidth, rest);
                // The side steps panel shows only when hosting works and the steps are not on the
                // card.
                bool stepsShown = _canHost && !stepsOnCard;
                if (Steps.Rect.gameObject.activeSelf != stepsShown)
                    Steps.Rect.gameObject.SetActive(stepsShown);
            }
            PlaceSteps(stepsOnCard);
            // A change in the photo box's height changes its aspect, from 740/416 to 740/664, so
            // the crop is recomputed.
            if (Photo != null)
                Photo.uvRect = CoverUv(_photoUv, _photoAspect, OnlinePhotoWidth / _photoHeight);
        }

        /// <summary>
        /// The 0.5 grey tint multiplies the image's colours, halving their brightness while alpha
        /// stays at 1.
        /// </summary>
        private void ShowPhotoDim(bool dim)
        {
            PhotoDimmed = dim;
            if (Photo == null) return;
            Color want = dim ? new Color(PhotoDim, PhotoDim, PhotoDim, 1f) : Color.white;
            if (Photo.color != want) Photo.color = want;
        }

        /// <summary>
        /// Null or empty words hide the line. The text is set only when it changes.
        /// </summary>
        private static void ShowReason(TextMeshProUGUI reason, string words)
        {
            if (reason == null) return;
            bool shown = !string.IsNullOrEmpty(words);
            if (reason.gameObject.activeSelf != shown) reason.gameObject.SetActive(shown);
            if (shown && reason.text != words) reason.SetText(words);
        }

        /// <summary>
        /// Crops the source region so it fills a box without stretching, keeping the centre. A
        /// picture of aspect 1 in a box of aspect 2 keeps half the height, starting a quarter up. A
        /// picture of aspect 2 in a box of aspect 1 keeps half the width, starting a quarter in. A
        /// non-positive aspect returns the source unchanged.
        /// </summary>
        public static Rect CoverUv(Rect source, float pictureAspect, float boxAspect)
        {
            if (pictureAspect <= 0f || boxAspect <= 0f) return source;
            if (boxAspect >= pictureAspect)
            {
                float keep = pictureAspect / boxAspect;
                return new Rect(source.x, source.y + source.height * (1f - keep) * 0.5f, source.width, source.height * keep);
            }
            float share = boxAspect / pictureAspect;
            return new Rect(source.x + source.width * (1f - share) * 0.5f, source.y, source.width * share, source.height);
        }

        /// <summary>
        /// Only an online server naming a map in MapCatalog.Scenes, matched ignoring case, gets a
        /// map photo. The catalog's own spelling is returned so that resource names match, and
        /// anything else gives empty.
        /// </summary>
        public static string PhotoMapFor(ServerState state, ServerStatusInfo s)
        {
            if (state != ServerState.Online || string.IsNullOrEmpty(s.Map)) return "";
            string[] scenes = MapCatalog.Scenes;
            for (int i = 0; i < scenes.Length; i++)
            {
                if (string.Equals(scenes[i], s.Map, StringComparison.OrdinalIgnoreCase))
                    return scenes[i];
            }
            return "";
        }

        /// <summary>
        /// Tries the map's _1 card, then its _0 card, from Resources under MapCards, then the
        /// OnlineShot default. It returns early without reloading when a candidate, or the default,
        /// is already shown. If even the default cannot load, the image is disabled and PhotoShown
        /// is cleared.
        /// </summary>
        private void ShowPhoto(string map)
        {
            if (Photo == null) return;
            Sprite sprite = null;
            string shown = "";
            if (!string.IsNullOrEmpty(map))
            {
                string[] names = { map + "_1", map + "_0" };
                for (int i = 0; i < names.Length && sprite == null; i++)
                {
                    if (names[i] == PhotoShown) return;
                    sprite = Resources.Load<Sprite>("MapCards/" + names[i]);
                    if (sprite != null) shown = names[i];
                }
            }
            if (sprite == null)
            {
                if (PhotoShown == OnlineShot) return;
                sprite = Resources.Load<Sprite>("MapCards/" + OnlineShot);
                shown = OnlineShot;
            }
            if (sprite != null && sprite.texture != null)
            {
                Texture2D texture = sprite.texture;
                Rect r = sprite.textureRect;
                Photo.texture = texture;
                Photo.enabled = true;
                // Converts the sprite's pixel rectangle to 0 to 1 texture coordinates, so a sprite
                // packed into a larger texture shows only its own region. The aspect guards
                // against a zero height.
                _photoUv = new Rect(r.x / texture.width, r.y / texture.height, r.width / texture.width, r.height / texture.height);
                _photoAspect = r.width / Mathf.Max(1f, r.height);
                Photo.uvRect = CoverUv(_photoUv, _photoAspect, OnlinePhotoWidth / _photoHeight);
                PhotoShown = shown;
                return;
            }
            Photo.enabled = false;
            PhotoShown = "";
        }

        /// <summary>
        /// A red-tinted rounded fill and outline sit behind centred text. The banner starts hidden
        /// until ApplyPlatform finds hosting unavailable.
        /// </summary>
        private void BuildBanner()
        {
            Banner = _ui.MakeGroup(_body, "Banner");
            Image fill = _ui.MakeImage(Banner, "Fill", new Color(UiTheme.Danger.r, UiTheme.Danger.g, UiTheme.Danger.b, 0.16f), false);
            UiSprites.Apply(fill, UiSprites.Rounded(UiTheme.RadiusPanel));
            MenuUi.Stretch(fill.rectTransform);
            Image edge = _ui.MakeImage(Banner, "Edge", new Color(UiTheme.Danger.r, UiTheme.Danger.g, UiTheme.Danger.b, 0.55f), false);
            UiSprites.Apply(edge, UiSprites.RoundedOutline(UiTheme.RadiusPanel, 1f));
            MenuUi.Stretch(edge.rectTransform);
            TextMeshProUGUI text = _ui.MakeDisplayText(Banner, "Text", 24f, TextAlignmentOptions.Center, UiTheme.Text, BannerText);
            text.characterSpacing = 3f;
            MenuUi.Stretch(text.rectTransform);
            Banner.gameObject.SetActive(false);
        }

        /// <summary>
        /// The photo sits on the left at 24 and is 740 wide. The column of title, chip, status and
        /// buttons starts at 24 + 740 + 32 = 796. Buttons and reason lines are created without
        /// positions, and PlaceOnlineButtons places them all at the end.
        /// </summary>
        private void BuildOnlineCard()
        {
            OnlineCard = _ui.MakePanel(_body, "Online", OnlineHeader);
            RectTransform card = OnlineCard.Rect;
            float photoLeft = 24f;
            Image plate = _ui.MakeImage(card, "Photo Plate", UiTheme.PanelRaised, false);
            PhotoBox = plate.rectTransform;
            Box(plate.rectTransform, photoLeft, OnlinePhotoTop, OnlinePhotoWidth, OnlinePhotoHeight);
            GameObject photoObject = new GameObject("Photo");
            photoObject.transform.SetParent(plate.rectTransform, false);
            Photo = photoObject.AddComponent<RawImage>();
            Photo.raycastTarget = false;
            MenuUi.Stretch(Photo.rectTransform);
            // An empty map loads the default shot, so the card has a picture before any status
            // arrives.
            ShowPhoto("");

            float columnLeft = photoLeft + OnlinePhotoWidth + CardGap;
            float columnWidth = OnlineColumnWidth;
            OnlineTitle = _ui.MakeDisplayText(card, "Title", 30f, TextAlignmentOptions.TopLeft, UiTheme.Text,
                OnlineTitleFor(OnlineConfig.IsConfigured, OnlineConfig.ServerName));
            OnlineTitle.richText = false;
            OnlineTitle.overflowMode = TextOverflowModes.Ellipsis;
            OnlineTitle.gameObject.AddComponent<UiAllowTruncate>();
            Box(OnlineTitle.rectTransform, columnLeft, OnlinePhotoTop, columnWidth, OnlineTitleHeight);

            OnlineChip = _ui.MakeStatusChip(card, "Online", 22f, true);
            Box(OnlineChip.Rect, columnLeft, OnlineChipTop, columnWidth, OnlineChipHeight);

            OnlineStatus = _ui.MakeText(card, "Status", 24f, TextAlignmentOptions.TopLeft, UiTheme.TextDim, "");
            OnlineStatus.richText = false;
            OnlineStatus.textWrappingMode = TextWrappingModes.Normal;
            OnlineStatus.overflowMode = TextOverflowModes.Ellipsis;
            OnlineStatus.gameObject.AddComponent<UiAllowTruncate>();
            Box(OnlineStatus.rectTransform, columnLeft, OnlineDetailTop, columnWidth, OnlineStatusHeight);

            PlayOnlineButton = _ui.MakeButton(card, "Play Online", "PLAY ONLINE", PressPlayOnline, UiButtonStyle.Primary, null);
            PlayOnlineButton.Label.alignment = TextAlignmentOptions.Center;
            PlayOnlineButton.Rect.gameObject.AddComponent<UiTestSkip>();

            InviteButton = _ui.MakeButton(card, "Invite", "INVITE A FRIEND", () => { OnlineMenu.Invite(); }, UiButtonStyle.Secondary, null);
            InviteButton.Label.alignment = TextAlignmentOptions.Center;
            InviteButton.Rect.gameObject.AddComponent<UiTestSkip>();

            JoinButton = _ui.MakeButton(card, "Join By Address", "JOIN BY ADDRESS", Join, UiButtonStyle.Secondary, null);
            JoinButton.Label.alignment = TextAlignmentOptions.Center;
            JoinButton.Help = OnlineMenu.JoinByAddressHelp(JoinDialog.KeyOffered);
            JoinButton.Rect.gameObject.AddComponent<UiTestSkip>();

            PlayOnlineReason = MakeReason(card, "Play Online Reason");
            InviteReason = MakeReason(card, "Invite Reason");
            JoinReason = MakeReason(card, "Join Reason");
            // The join and lobby lines reuse the reason style and keep fixed texts.
            JoinLine = MakeReason(card, "Join Line");
            JoinLine.SetText(JoinLineText);
            LobbyLine = MakeReason(card, "Lobby Line");
            LobbyLine.SetText(LobbyLineText);
            BuildWindowsGameRow(card);
            PlaceOnlineButtons();
        }

        /// <summary>
        /// Two lines, each 32 high and as wide as the column. The row stays hidden until
        /// ApplyLayout shows it in the join-first layout when direct addresses are unavailable.
        /// </summary>
        private void BuildWindowsGameRow(RectTransform card)
        {
            WindowsGameRow = _ui.MakeGroup(card, "Windows Game");
            float width = OnlineColumnWidth;
            float lineHeight = 32f;
            WindowsGameText = _ui.MakeText(WindowsGameRow, "Words", 22f, TextAlignmentOptions.Left, UiTheme.Text, WindowsGameWords);
            WindowsGameText.raycastTarget = false;
            Box(WindowsGameText.rectTransform, 0f, 0f, width, lineHeight);
            WindowsDownloadText = _ui.MakeText(WindowsGameRow, "Download", 18f, TextAlignmentOptions.Left, UiTheme.TextDim, DownloadNoPath);
            WindowsDownloadText.raycastTarget = false;
            WindowsDownloadText.richText = false;
            WindowsDownloadText.overflowMode = TextOverflowModes.Ellipsis;
            WindowsDownloadText.gameObject.AddComponent<UiAllowTruncate>();
            Box(WindowsDownloadText.rectTransform, 0f, lineHeight, width, lineHeight);
            WindowsGameRow.gameObject.SetActive(false);
        }

        /// <summary>
        /// Dim, wrapping text that ignores raycasts. It starts hidden until ShowReason or
        /// ApplyLayout gives it something to show.
        /// </summary>
        private TextMeshProUGUI MakeReason(RectTransform card, string name)
        {
            TextMeshProUGUI reason = _ui.MakeText(card, name, 22f, TextAlignmentOptions.Left, UiTheme.TextDim, "");
            reason.textWrappingMode = TextWrappingModes.Normal;
            reason.raycastTarget = false;
            reason.gameObject.SetActive(false);
            return reason;
        }

        /// <summary>
        /// The activeInHierarchy test keeps hidden buttons from leading, such as PLAY ONLINE in the
        /// join-first layout.
        /// </summary>
        private static bool IsLiveLead(MenuButton b)
        {
            if (b == null || b.Button == null || !b.Rect.gameObject.activeInHierarchy || !b.Button.IsInteractable())
                return false;
            UiButton uiButton = b.Button as UiButton;
            return uiButton != null && uiButton.Style == UiButtonStyle.Primary;
        }

        /// <summary>
        /// Without the chip the column is ChipBand, 84, shorter.
        /// </summary>
        public static float ColumnHeightFor(int rows, bool chipShown)
        {
            if (!chipShown) return ColumnHeightFor(rows) - ChipBand;
            return ColumnHeightFor(rows);
        }

        /// <summary>
        /// Measured from the column top at 56 to the bottom of the last button: 156 + rows × 64 +
        /// (rows − 1) × 12. Two rows give 156 + 128 + 12 = 296, or 212 without the chip. Fewer than
        /// one row counts as one.
        /// </summary>
        public static float ColumnHeightFor(int rows)
        {
            int count = rows < 1 ? 1 : rows;
            return (OnlineButtonsTop - OnlineColumnTop) + count * 64f + (count - 1) * OnlineButtonGap;
        }

        /// <summary>
        /// Returns the same top, 56, for any row count.
        /// </summary>
        public static float ColumnTopFor(int rows)
        {
            return OnlineColumnTop;
        }

        /// <summary>
        /// Places title, chip and status at x 796, with rows 76 apart. PLAY ONLINE and INVITE take
        /// rows 0 and 1, with their reasons at 796 + 480 + 24 = 1300. JOIN takes row 2 in the
        /// play-first layout and row 0 in the join-first layout, where the join line, lobby line
        /// and Windows row share rows 0 and 1.
        /// </summary>
        private void PlaceOnlineButtons()
        {
            if (PlayOnlineButton == null || InviteButton == null || JoinButton == null) return;
            float left = 796f;
            float width = OnlineColumnWidth;
            float titleTop = OnlineColumnTop;
            float chipTop = titleTop + OnlineTitleHeight + 12f;
            float statusTop = chipTop + OnlineChipHeight + 12f;
            if (OnlineTitle != null) Box(OnlineTitle.rectTransform, left, titleTop, width, OnlineTitleHeight);
            if (OnlineChip != null) Box(OnlineChip.Rect, left, chipTop, width, OnlineChipHeight);
            if (OnlineStatus != null) Box(OnlineStatus.rectTransform, left, statusTop, width, OnlineStatusHeight);

            float buttonWidth = OnlineButtonWidth;
            float buttonHeight = 64f;
            float reasonLeft = left + buttonWidth + OnlineReasonGap;
            Box(PlayOnlineButton.Rect, left, OnlineRowTop(0, _chipShown), buttonWidth, buttonHeight);
            if (PlayOnlineReason != null)
                Box(PlayOnlineReason.rectTransform, reasonLeft, OnlineRowTop(0, _chipShown), OnlineReasonWidth, buttonHeight);
            Box(InviteButton.Rect, left, OnlineRowTop(1, _chipShown), buttonWidth, buttonHeight);
            if (InviteReason != null)
                Box(InviteReason.rectTransform, reasonLeft, OnlineRowTop(1, _chipShown), OnlineReasonWidth, buttonHeight);
            float joinTop = OnlineRowTop(LeadsWithWhatWorks ? 0 : 2, _chipShown);
            Box(JoinButton.Rect, left, joinTop, buttonWidth, buttonHeight);
            if (JoinReason != null)
                Box(JoinReason.rectTransform, reasonLeft, joinTop, OnlineReasonWidth, buttonHeight);
            if (JoinLine != null)
                Box(JoinLine.rectTransform, reasonLeft, OnlineRowTop(0, _chipShown), OnlineReasonWidth, buttonHeight);
            if (LobbyLine != null)
                Box(LobbyLine.rectTransform, reasonLeft, OnlineRowTop(1, _chipShown), OnlineReasonWidth, buttonHeight);
            if (WindowsGameRow != null)
                Box(WindowsGameRow, left, OnlineRowTop(1, _chipShown), width, buttonHeight);
            PlaceHostButton(LeadsWithWhatWorks && _canHost);
        }

        /// <summary>
        /// Overload that assumes the chip is shown.
        /// </summary>
        public static float OnlineRowTop(int row)
        {
            return OnlineRowTop(row, true);
        }

        /// <summary>
        /// Row n starts 76 × n below the first row. With the chip, row 2 is at 212 + 152 = 364, and
        /// without it at 128 + 152 = 280.
        /// </summary>
        public static float OnlineRowTop(int row, bool chipShown)
        {
            return (chipShown ? OnlineButtonsTop : OnlineButtonsTopNoChip) + row * (64f + OnlineButtonGap);
        }

        /// <summary>
        /// On the card, the button is reparented into the column at row 1, beside the lobby line.
        /// Off the card, it returns to the host card's bottom-left corner, 24 in from both edges.
        /// Reparenting keeps local values, so the position is set every time.
        /// </summary>
        private void PlaceHostButton(bool onCard)
        {
            if (HostButton == null || OnlineCard == null || HostCard == null) return;
            RectTransform rect = HostButton.Rect;
            if (onCard)
            {
                if (rect.parent != OnlineCard.Rect) rect.SetParent(OnlineCard.Rect, false);
                Box(rect, 796f, OnlineRowTop(1, _chipShown), OnlineButtonWidth, 64f);
                return;
            }
            if (rect.parent != HostCard.Rect) rect.SetParent(HostCard.Rect, false);
            MenuUi.At(rect, Vector2.zero, Vector2.zero, new Vector2(24f, 24f), new Vector2(OnlineButtonWidth, 64f));
        }

        /// <summary>
        /// Sets the layout and marks it placed. When it really swaps while the page is being read,
        /// page-stack transitions are finished first. Afterwards, focus left on a button that is
        /// now hidden moves to the page's default. PlaceBody runs last because StepsOnCard depends
        /// on the lead just set.
        /// </summary>
        private void ApplyLayout(bool lead, bool showing)
        {
            bool swapped = _layoutPlaced && lead != LeadsWithWhatWorks;
            if (swapped && !showing && _stack != null) _stack.FinishTransitions();
            LeadsWithWhatWorks = lead;
            _layoutPlaced = true;
            PlayOnlineButton.Rect.gameObject.SetActive(!lead);
            InviteButton.Rect.gameObject.SetActive(!lead);
            SetShown(JoinLine, lead && _canDirect);
            SetShown(LobbyLine, lead && _canHost);
            if (WindowsGameRow != null)
            {
                // The Windows row replaces the join line when direct addresses are unavailable.
                // Its download line is built from the page's own address, and a reader that throws
                // counts as no address.
                bool windowsRow = lead && !_canDirect;
                if (WindowsGameRow.gameObject.activeSelf != windowsRow)
                    WindowsGameRow.gameObject.SetActive(windowsRow);
                if (windowsRow && WindowsDownloadText != null)
                {
                    string path;
                    try { path = PageUrl != null ? DownloadPathFor(PageUrl()) : ""; }
                    catch (Exception) { path = ""; }
                    string line = DownloadLineFor(path);
                    if (WindowsDownloadText.text != line) WindowsDownloadText.SetText(line);
                }
            }
            if (HostCard != null) HostCard.Rect.gameObject.SetActive(_canHost && !lead);
            PlaceOnlineButtons();
            PlaceBody(!_canHost);
            if (swapped && !showing) KeepFocusOnTheCard();
        }

        private static void SetShown(TextMeshProUGUI text, bool shown)
        {
            if (text != null && text.gameObject.activeSelf != shown) text.gameObject.SetActive(shown);
        }

        /// <summary>
        /// Acts only when the selected object lies under Root and is no longer active in the
        /// hierarchy.
        /// </summary>
        private void KeepFocusOnTheCard()
        {
            EventSystem events = EventSystem.current;
            if (events == null || Root == null) return;
            GameObject selected = events.currentSelectedGameObject;
            if (selected == null || selected.activeInHierarchy || !selected.transform.IsChildOf(Root)) return;
            Selectable fallback = UiNavFocus.DefaultFor(Root);
            events.SetSelectedGameObject(fallback != null ? fallback.gameObject : null);
        }

        /// <summary>
        /// The card's text line sits above the OPEN A LOBBY button, which Build adds afterwards.
        /// </summary>
        private void BuildHostCard()
        {
            HostCard = _ui.MakePanel(_body, "Host", HostTitleText);
            RectTransform card = HostCard.Rect;
            HostTitle = HostCard.HeaderText;
            HostLine = _ui.MakeText(card, "Line", 24f, TextAlignmentOptions.TopLeft, UiTheme.TextDim, HostLineText);
            HostLine.textWrappingMode = TextWrappingModes.Normal;
            // The text band runs from 112 up to 144 above the card's bottom, clear of the button,
            // which spans 24 to 88.
            BottomBand(HostLine.rectTransform, LineBottom, CardLineHeight);
        }

        /// <summary>
        /// Anchors the button at the card's bottom-left, 24 in and ButtonBottom up, at 480 by 64.
        /// </summary>
        private MenuButton CardButton(MenuPanel card, string name, string label, UiButtonStyle style, Action onClick)
        {
            MenuButton button = _ui.MakeButton(card.Rect, name, label, onClick, style, null);
            button.Label.alignment = TextAlignmentOptions.Center;
            MenuUi.At(button.Rect, Vector2.zero, Vector2.zero, new Vector2(24f, ButtonBottom), new Vector2(OnlineButtonWidth, 64f));
            return button;
        }

        /// <summary>
        /// Stretches across the parent's bottom edge with 24 insets on each side, from bottom up to
        /// bottom + height.
        /// </summary>
        private static void BottomBand(RectTransform rt, float bottom, float height)
        {
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.offsetMin = new Vector2(24f, bottom);
            rt.offsetMax = new Vector2(-24f, bottom + height);
        }

        /// <summary>
        /// Numbers and labels start on the side steps panel. The caption, plates and detail lines
        /// exist only on the ONLINE card and start hidden. PlaceSteps later moves the numbers and
        /// labels between the two parents.
        /// </summary>
        private void BuildSteps(string[] steps)
        {
            Steps = _ui.MakePanel(_body, "Steps", StepsHeader);
            if (OnlineCard != null)
            {
                StepsCaption = _ui.MakeDisplayText(OnlineCard.Rect, "Steps Caption", 22f, TextAlignmentOptions.Left, UiTheme.TextDim, StepsHeader);
                StepsCaption.characterSpacing = 8f;
                StepsCaption.gameObject.SetActive(false);
            }
            StepLabels = new TextMeshProUGUI[steps.Length];
            _stepNumbers = new TextMeshProUGUI[steps.Length];
            StepDetailLabels = new TextMeshProUGUI[steps.Length];
            StepPlates = new RectTransform[steps.Length];
            if (OnlineCard != null)
            {
                for (int i = 0; i < steps.Length; i++)
                {
                    Image plate = _ui.MakeImage(OnlineCard.Rect, "Step " + (i + 1) + " Plate", UiTheme.PanelRaised, false);
                    plate.raycastTarget = false;
                    StepPlates[i] = plate.rectTransform;
                    plate.gameObject.SetActive(false);
                }
                string[] details = DetailsFor(steps);
                for (int i = 0; i < steps.Length; i++)
                {
                    TextMeshProUGUI detail = _ui.MakeText(OnlineCard.Rect, "Step " + (i + 1) + " Detail", 22f,
                        TextAlignmentOptions.TopLeft, UiTheme.TextDim, i < details.Length ? details[i] : "");
                    detail.textWrappingMode = TextWrappingModes.Normal;
                    detail.raycastTarget = false;
                    StepDetailLabels[i] = detail;
                    detail.gameObject.SetActive(false);
                }
            }
            for (int i = 0; i < steps.Length; i++)
            {
                TextMeshProUGUI number = _ui.MakeDisplayText(Steps.Body, "Step " + (i + 1) + " Number", 30f,
                    TextAlignmentOptions.Left, UiTheme.TextDim, (i + 1).ToString());
                TextMeshProUGUI label = _ui.MakeText(Steps.Body, "Step " + (i + 1), 24f,
                    TextAlignmentOptions.Left, UiTheme.Text, steps[i]);
                label.textWrappingMode = TextWrappingModes.Normal;
                _stepNumbers[i] = number;
                StepLabels[i] = label;
            }
            PlaceSteps(false);
        }

        /// <summary>
        /// 56 + 296 + 32 = 384 with the chip, and 56 + 212 + 32 = 300 without it.
        /// </summary>
        public static float StepsTopOnCard(bool chipShown)
        {
            return OnlineColumnTop + ColumnHeightFor(2, chipShown) + CardGap;
        }

        /// <summary>
        /// With the chip, 296 + 32 + 28 + 8 + 136 = 500.
        /// </summary>
        public static float ColumnWithStepsHeight(bool chipShown)
        {
            return ColumnHeightFor(2, chipShown) + CardGap + StepsCaptionHeight + StepsCaptionGap + StepsBlockHeight;
        }

        /// <summary>
        /// The card grows to 744 when it holds the steps. With the card placed at 112, that reaches
        /// the 856 bottom of the card area.
        /// </summary>
        public static float OnlineHeightFor(bool stepsOnCard, bool chipShown)
        {
            if (!stepsOnCard) return OnlineHeight;
            return 744f;
        }

        /// <summary>
        /// 384 + 28 + 8 = 420 with the chip, and 336 without it.
        /// </summary>
        public static float StepPlatesTop(bool chipShown)
        {
            return StepsTopOnCard(chipShown) + StepsCaptionHeight + StepsCaptionGap;
        }

        /// <summary>
        /// Of the two 24s, one is the bottom margin and the other pays for the two 12 gaps between
        /// plates. With the chip each plate is (744 − 48 − 420) / 3 = 92 high, so the last plate
        /// ends at 720. Without the chip each plate is (744 − 48 − 336) / 3 = 120 high.
        /// </summary>
        public static float StepPlateHeight(bool chipShown)
        {
            return (OnlineHeightFor(true, chipShown) - 24f - StepPlatesTop(chipShown) - 24f) / 3f;
        }

        /// <summary>
        /// On the card, numbers and labels move to the ONLINE card at x 796 under the caption, each
        /// step on a plate 972 wide. The number is centred in a 40 cell and the label and detail
        /// are centred as one block. Off the card they form rows 48 apart on the panel body. With
        /// the chip and a detail, the block is 40 + 32 = 72 in a 92 plate, so the label starts 10
        /// down, the detail 54 down and 30 high.
        /// </summary>
        private void PlaceSteps(bool onCard)
        {
            if (StepLabels == null || _stepNumbers == null) return;
            RectTransform parent = onCard && OnlineCard != null ? OnlineCard.Rect : Steps != null ? Steps.Body : null;
            float left = 0f;
            float top = 0f;
            float width = CardWidth - 48f;
            if (onCard && OnlineCard != null)
            {
                left = 796f;
                float captionTop = StepsTopOnCard(_chipShown);
                top = captionTop + StepsCaptionHeight + StepsCaptionGap;
                width = OnlineColumnWidth;
                if (StepsCaption != null)
                    Box(StepsCaption.rectTransform, left, captionTop, width, StepsCaptionHeight);
            }
            if (StepsCaption != null && StepsCaption.gameObject.activeSelf != onCard)
                StepsCaption.gameObject.SetActive(onCard);

            bool plated = onCard && OnlineCard != null;
            float plateHeight = StepPlateHeight(_chipShown);
            for (int i = 0; i < StepLabels.Length; i++)
            {
                TextMeshProUGUI number = _stepNumbers[i];
                TextMeshProUGUI label = StepLabels[i];
                if (number == null || label == null) continue;
                if (parent != null)
                {
                    if (number.rectTransform.parent != parent) number.rectTransform.SetParent(parent, false);
                    if (label.rectTransform.parent != parent) label.rectTransform.SetParent(parent, false);
                }
                RectTransform plate = StepPlates != null && i < StepPlates.Length ? StepPlates[i] : null;
                TextMeshProUGUI detail = StepDetailLabels != null && i < StepDetailLabels.Length ? StepDetailLabels[i] : null;
                bool showDetail = plated && detail != null && !string.IsNullOrEmpty(detail.text);
                if (plate != null && plate.gameObject.activeSelf != plated) plate.gameObject.SetActive(plated);
                if (detail != null && detail.gameObject.activeSelf != showDetail) detail.gameObject.SetActive(showDetail);

                if (plated)
                {
                    float plateTop = StepPlatesTop(_chipShown) + i * (plateHeight + StepPlateGap);
                    if (plate != null) Box(plate, left, plateTop, width, plateHeight);
                    float textLeft = left + StepPlatePad + StepNumberCell + StepPlateGap;
                    // 972 − 76 − 24 = 872 on the card.
                    float textWidth = width - (textLeft - left) - StepPlatePad;
                    float block = StepRowHeight + (showDetail ? 32f : 0f);
                    // A block taller than its plate starts at the plate's top rather than above
                    // it.
                    float textTop = plateTop + Mathf.Max(0f, (plateHeight - block) * 0.5f);
                    number.alignment = TextAlignmentOptions.Left;
                    Box(number.rectTransform, left + StepPlatePad, plateTop + (plateHeight - StepNumberCell) * 0.5f, StepNumberCell, StepNumberCell);
                    label.alignment = TextAlignmentOptions.Left;
                    Box(label.rectTransform, textLeft, textTop, textWidth, StepRowHeight);
                    if (showDetail)
                    {
                        float detailTop = textTop + StepRowHeight + 4f;
                        Box(detail.rectTransform, textLeft, detailTop, textWidth,
                            Mathf.Max(StepDetailLineHeight, plateTop + plateHeight - 8f - detailTop));
                    }
                }
                else
                {
                    // Off the card the rows start at the panel body's top-left and the label width
                    // is 880 − 48 − 48 = 784.
                    float rowTop = top + i * (StepRowHeight + StepGap);
                    number.alignment = TextAlignmentOptions.Left;
                    Box(number.rectTransform, left, rowTop, StepNumberCell, StepNumberCell);
                    label.alignment = TextAlignmentOptions.Left;
                    Box(label.rectTransform, left + StepNumberCell + StepGap, rowTop, width - StepNumberCell - StepGap, StepRowHeight);
                }
            }
        }

        /// <summary>
        /// Anchors and pivots the rect at its parent's top-left, so x runs right and y runs down
        /// from that corner, and y is negated for Unity's upward axis. Every placement in the page
        /// uses this convention except the host card's bottom-anchored button and text band.
        /// </summary>
        private static void Box(RectTransform rt, float x, float y, float w, float h)
        {
            MenuUi.At(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(w, h));
        }
    }
}
