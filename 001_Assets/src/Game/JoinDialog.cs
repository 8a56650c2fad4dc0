namespace Solrivio.Game
{
    using System;
    using System.Collections.Generic;
    using Solrivio.Game.Net;
    using TMPro;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.UI;

    /// <summary>
    /// The Join Match surface: where a player types the address a host gave them and joins.
    /// It builds one <see cref="UiModal"/> with an ADDRESS field, an optional KEY field, a JOIN button and a CANCEL, plus the
    /// addresses this player has joined before as small buttons that fill the field.
    /// Joining replaces a dialog that is already open on another canvas rather than stacking a second dialog over it.
    ///
    /// The address is checked by <see cref="JoinAddress.TryParse"/> and then handed to <see cref="NetSession.Join"/>; a refusal comes
    /// back through the status line.
    ///
    /// The progress is drawn with what the connect itself reports: "Connecting to X..." while the host is being reached, the
    /// host's own refusal once it has been, and the hand over to the lobby once the client is in it.
    /// </summary>
    public sealed class JoinDialog
    {
        public const float Width = 720f;

        public const float Height = 484f;

        public const float HeightWithoutKey = 420f;

        private const float KeyRowY = 64f;

        private const float KeyRowShift = KeyRowY;

        public const int KeyMaxLength = 64;

        public const string KeyPlaceholder = "only if the host gave you one";

        /// <summary>
        /// Seam for the start menu: the dialog then carries the KEY row, and knows where to send what is typed into that row.
        /// Left null everywhere else, in which case the dialog has no KEY row and <see cref="KeyOffered"/> is false.
        /// </summary>
        public static Action<string> KeyApplier;

        public const string KeyCannotBeSent = "could not join: this server's key cannot be sent from here";

        public const int RecentMax = 3;

        public const char RecentSeparator = '\n';

        private const float ChipGap = 8f;

        public const int AddressBox = 0;

        public const int KeyBox = 1;

        public const int NoBox = -1;

        private int _focusedBox;

        public const string ElapsedSeparator = "  ·  ";

        private const float SpinnerLineTop = 9f;

        public Action<string> Joiner;

        public ILobbySource HandOverSource;

        public const string Placeholder = "e.g. 192.168.1.20:7777";

        private static JoinDialog _open;

        private MenuUi _ui;

        private UiPageStack _stack;

        private bool _joining;

        private bool _watching;

        private bool _handedOver;

        private bool _subscribed;

        private bool _statusFailed;

        /// <summary>
        /// Whether a hand over or an error has been said — once either has, it does not sound again however many status updates follow it.
        /// </summary>
        private bool _outcomeSaid;

        private string _statusWords = "";

        public const string InviteHint = "Got an invite link? Just open it.";

        public const string BrowserHint = "Type the server's address, like wss://name.duckdns.org. Got an invite link? Just open it.";

        public const string Hint = "Same network: their LAN address. Over the internet: the INTERNET address in their lobby. Got an invite link? Just open it.";

        private const float TitleBarWidth = 96f;

        private const float TitleBarHeight = 4f;

        private const float TitleBarGap = 4f;

        public const float CaretClearance = 8f;

        public static bool KeyOffered
        {
            get { return KeyApplier != null; }
        }

        public UiModal Modal { get; private set; }

        public bool IsOpen
        {
            get { return Modal != null && Modal.IsOpen; }
        }

        public MenuInputRow Address { get; private set; }

        public MenuInputRow KeyRow { get; private set; }

        /// <summary>
        /// What is typed into the KEY box, trimmed — empty when there is no box or nothing typed.
        /// </summary>
        public string KeyText
        {
            get
            {
                return KeyRow != null && KeyRow.Field != null ? (KeyRow.Text ?? "").Trim() : "";
            }
        }

        /// <summary>
        /// Fill the KEY box. A no-op when there is no KEY box.
        /// </summary>
        public void SetKey(string key)
        {
            if (KeyRow != null)
            {
                KeyRow.Set(key ?? "");
            }
        }

        /// <summary>
        /// The input field that is being written in — <see cref="AddressBox"/> or <see cref="KeyBox"/> — read from the live field while
        /// the game runs, falling back to the remembered box otherwise.
        /// </summary>
        public int FocusedBox
        {
            get
            {
                if (Application.isPlaying)
                {
                    if (Address != null && Address.Field != null && Address.Field.isFocused)
                    {
                        return AddressBox;
                    }

                    if (KeyRow != null && KeyRow.Field != null && KeyRow.Field.isFocused)
                    {
                        return KeyBox;
                    }
                }

                return _focusedBox;
            }
        }

        /// <summary>
        /// Where Tab and the Up and Down arrows send the caret, as a box index, or <see cref="NoBox"/> when they should leave it where it is.
        /// They only ever move between the two boxes when there are two, and they do nothing while focus is away from either of them.
        /// Tab toggles between the boxes whatever shift says. Pure, so the rule is testable.
        /// </summary>
        public static int FocusMove(int focused, bool keyRow, bool tab, bool shift, bool down, bool up)
        {
            if (!keyRow || focused == NoBox)
            {
                return NoBox;
            }

            if (tab)
            {
                return focused == AddressBox ? KeyBox : AddressBox;
            }

            if (down && focused == AddressBox)
            {
                return KeyBox;
            }

            if (up && focused == KeyBox)
            {
                return AddressBox;
            }

            return NoBox;
        }

        /// <summary>
        /// Put the caret in the named box and move focus with it. Returns false when the box is absent or the dialog is not open, in
        /// which case nothing was done.
        /// </summary>
        public bool FocusBox(int box)
        {
            MenuInputRow target = box == KeyBox ? KeyRow : (box == AddressBox ? Address : null);
            if (target == null || target.Field == null || !IsOpen)
            {
                return false;
            }

            _focusedBox = box;

            if (Application.isPlaying)
            {
                target.Field.Select();
                target.Field.ActivateInputField();
            }

            return true;
        }

        /// <summary>
        /// The open dialog's half of the focus keys: read Tab, Up and Down for a frame and move focus between the boxes.
        /// </summary>
        public void TickKeys(Keyboard kb)
        {
            if (kb == null || !IsOpen || KeyRow == null)
            {
                return;
            }

            bool tab = kb.tabKey.wasPressedThisFrame;
            bool down = kb.downArrowKey.wasPressedThisFrame;
            bool up = kb.upArrowKey.wasPressedThisFrame;
            if (!tab && !down && !up)
            {
                return;
            }

            HandleFocusKeys(tab, kb.shiftKey.isPressed, down, up);
        }

        /// <summary>
        /// The same rule with the keys given rather than read, so a test can press them.
        /// True when focus actually moved; a press that finds nowhere to go reports false and leaves everything as it was.
        /// </summary>
        public bool HandleFocusKeys(bool tab, bool shift, bool down, bool up)
        {
            int target = FocusMove(FocusedBox, KeyRow != null, tab, shift, down, up);
            return target != NoBox && FocusBox(target);
        }

        /// <summary>
        /// The recently used addresses as buttons, newest first, empty when there are none. Each fills the field on a click and joins nothing.
        /// </summary>
        public MenuButton[] RecentChips { get; private set; }

        public TextMeshProUGUI Status { get; private set; }

        /// <summary>
        /// The indicator at the left of a connect that is still running, null before the dialog is built.
        /// </summary>
        public BlockSpinner Spinner { get; private set; }

        /// <summary>
        /// Whether the connect <see cref="BlockSpinner"/> is running. False before the dialog is built.
        /// </summary>
        public bool Connecting
        {
            get { return Spinner != null && Spinner.Running; }
        }

        /// <summary>
        /// The connect line with the elapsed seconds appended once at least one has passed. Pure so the format is testable.
        /// </summary>
        public static string ConnectingLine(string status, int seconds)
        {
            string line = status ?? "";
            return seconds >= 1 ? line + ElapsedSeparator + seconds + " s" : line;
        }

        /// <summary>
        /// How far the status line starts in from the dialog edge once the connect indicator is on the left of it: the spinner's width,
        /// its depth, and one small gap.
        /// </summary>
        public static float StatusIndentWithSpinner
        {
            get { return BlockSpinner.Width + BlockSpinner.CubeDepth + 8f; }
        }

        public MenuButton JoinButton { get; private set; }

        public MenuButton CancelButton { get; private set; }

        public bool Joining
        {
            get { return _joining; }
        }

        /// <summary>
        /// The accent strip beside the title, once the dialog is built. Null before the dialog is built.
        /// </summary>
        public Image TitleBar { get; private set; }

        /// <summary>
        /// Raised each time the dialog opens or closes, with the dialog already current or already gone.
        /// </summary>
        public static event Action OpenChanged;

        /// <summary>
        /// The open dialog, or null.
        /// </summary>
        public static JoinDialog Current
        {
            get
            {
                if (_open == null)
                {
                    return null;
                }

                if (_open.Modal == null || _open.Modal.Root == null)
                {
                    _open.Unsubscribe();
                    return null;
                }

                return _open.IsOpen ? _open : null;
            }
        }

        /// <summary>
        /// Open the dialog on <paramref name="ui"/>, with its recently used addresses read from preferences. If a dialog is already open on
        /// the same <paramref name="ui"/> it is reused rather than replaced. <paramref name="address"/>, when given, is put in the box.
        /// </summary>
        public static JoinDialog Open(MenuUi ui, UiPageStack stack)
        {
            return Open(ui, stack, null);
        }

        public static JoinDialog Open(MenuUi ui, UiPageStack stack, string address)
        {
            JoinDialog existing = Current;
            if (existing != null && existing._ui == ui)
            {
                if (!string.IsNullOrEmpty(address) && existing.Address != null)
                {
                    existing.Address.Set(address);
                }

                existing.RefreshJoinButton();
                return existing;
            }

            if (existing != null)
            {
                existing.Close();
            }

            var dialog = new JoinDialog();
            dialog._ui = ui;
            dialog._stack = stack;
            dialog.Joiner = RealJoin;
            dialog.Modal = UiModal.Open(
                ui,
                "Join",
                "JOIN A MATCH",
                new Vector2(Width, KeyOffered ? Height : HeightWithoutKey));

            if (dialog.Modal == null)
            {
                return dialog;
            }

            // An unattended run does not read the player's recently joined addresses.
            List<string> recent = VideoSettings.IsUnattendedRun
                ? new List<string>()
                : ParseRecent(Prefs.GetString("solrivio.join.recent", ""));
            string start = !string.IsNullOrEmpty(address) ? address : (recent.Count > 0 ? recent[0] : "");
            dialog.Build(recent, start);
            dialog.Modal.OnClosed = dialog.OnClosed;
            NetSession.StatusChanged += dialog.OnNetChanged;
            NetSession.LobbyChanged += dialog.OnNetChanged;
            if (stack != null)
            {
                stack.Changed += dialog.OnStackChanged;
            }

            dialog._subscribed = true;
            _open = dialog;
            RaiseOpenChanged();

            // Standing in the address box, ready to type, while the game runs.
            if (Application.isPlaying && dialog.Address != null && dialog.Address.Field != null)
            {
                dialog.Address.Field.Select();
                dialog.Address.Field.ActivateInputField();
            }

            dialog.OnNetChanged();
            return dialog;
        }

        /// <summary>
        /// Close the open dialog, if there is one.
        /// </summary>
        public static void CloseCurrent()
        {
            JoinDialog open = Current;
            if (open != null)
            {
                open.Close();
            }
        }
        public void Close()
        {
            if (Modal != null)
            {
                Modal.Close();
            }
        }

        private void Build(List<string> recent, string start)
        {
            RectTransform body = Modal.Body;
            const float bodyWidth = Width - 48f;

            // An accent strip beside the title.
            TitleBar = _ui.MakeImage(Modal.Rect, "Title Bar", UiTheme.Accent, false);
            MenuUi.At(
                TitleBar.rectTransform,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(24f, -68f),
                new Vector2(TitleBarWidth, TitleBarHeight));
            ApplyTitleWeight(Modal.Title);

            // The field edge is widened on a canvas that is scaled down, so the rules of the box survive the scale-down (see EdgeWidth).
            float canvasScale = _ui.Canvas != null && !_ui.IsTestCanvas ? _ui.Canvas.scaleFactor : 1f;
            EdgeWidth = FieldEdgeWidth(canvasScale);

            Address = _ui.MakeInputField(body, "Address", "ADDRESS", Placeholder, start, (text) => RefreshJoinButton(), (text) => SubmitJoin());
            MenuUi.ApplyKitLook(Address);
            ApplyFieldLook(Address, EdgeWidth);

            // The label and the field start at the box's left edge.
            if (Address.Label != null)
            {
                RectTransform labelRt = Address.Label.rectTransform;
                labelRt.offsetMin = new Vector2(0f, labelRt.offsetMin.y);
            }

            RectTransform addressRt = Address.Field.GetComponent<RectTransform>();
            addressRt.offsetMax = new Vector2(0f, addressRt.offsetMax.y);
            Box(Address.Rect, 0f, 0f, bodyWidth, 56f);

            // KEY sits under the address — only when a key can be applied (KeyOffered).
            float keyExtra = 0f;
            if (KeyOffered)
            {
                keyExtra = KeyRowShift;
                KeyRow = _ui.MakeInputField(body, "Key", "KEY", KeyPlaceholder, "", null, (text) => SubmitJoin());
                MenuUi.ApplyKitLook(KeyRow);
                ApplyFieldLook(KeyRow, EdgeWidth);

                if (KeyRow.Label != null)
                {
                    RectTransform labelRt = KeyRow.Label.rectTransform;
                    labelRt.offsetMin = new Vector2(0f, labelRt.offsetMin.y);
                }

                if (KeyRow.Field != null)
                {
                    KeyRow.Field.characterLimit = KeyMaxLength;
                    KeyRow.Field.contentType = TMP_InputField.ContentType.Password;
                    RectTransform keyRt = KeyRow.Field.GetComponent<RectTransform>();
                    keyRt.offsetMax = new Vector2(0f, keyRt.offsetMax.y);
                }

                Box(KeyRow.Rect, 0f, KeyRowY, bodyWidth, 56f);
            }

            TextMeshProUGUI recentLabel = _ui.MakeText(body, "Recent Caption", 18f, TextAlignmentOptions.Top, UiTheme.TextDim, "RECENT");
            recentLabel.characterSpacing = 8f;
            Box(recentLabel.rectTransform, 0f, 72f + keyExtra, bodyWidth, 22f);

            int chips = Mathf.Min(recent.Count, RecentMax);
            RecentChips = new MenuButton[chips];
            float chipWidth = (bodyWidth - ChipGap * (RecentMax - 1)) / RecentMax;
            for (int i = 0; i < chips; i++)
            {
                string chipAddress = recent[i];
                MenuButton chip = _ui.MakeButton(
                    body,
                    "Recent " + i,
                    chipAddress,
                    () => UseRecent(chipAddress),
                    UiButtonStyle.Secondary);
                chip.Help = "FILL IN " + chipAddress + ", THEN PRESS JOIN";

                // One line, and a long address shrinks within the chip's own third of the dialog rather than running onto its neighbours.
                chip.Label.alignment = TextAlignmentOptions.Center;
                chip.Label.fontSize = 22f;
                chip.Label.characterSpacing = 0f;
                chip.Label.enableAutoSizing = true;
                chip.Label.fontSizeMax = 22f;
                chip.Label.fontSizeMin = 18f;
                chip.Label.overflowMode = TextOverflowModes.Ellipsis;
                chip.Label.rectTransform.offsetMin = new Vector2(12f, 0f);
                chip.Label.rectTransform.offsetMax = new Vector2(-12f, 0f);

                Box(chip.Rect, i * (chipWidth + ChipGap), 98f + keyExtra, chipWidth, 44f);
                RecentChips[i] = chip;
            }

            if (chips == 0)
            {
                TextMeshProUGUI none = _ui.MakeText(body, "Recent Empty", 22f, TextAlignmentOptions.Top, UiTheme.TextMute, "Addresses you join are kept here.");
                Box(none.rectTransform, 0f, 98f + keyExtra, bodyWidth, 44f);
            }

            Status = _ui.MakeText(body, "Status", 22f, TextAlignmentOptions.TopLeft, UiTheme.TextDim, "");

            // Status takes its words verbatim: the spinner's seconds are drawn beside them.
            Status.textWrappingMode = TextWrappingModes.Normal;
            Status.richText = false;
            Status.overflowMode = TextOverflowModes.Ellipsis;
            Box(Status.rectTransform, 0f, 158f + keyExtra, bodyWidth, 84f);
            Spinner = BlockSpinner.Make(_ui, body, "Spinner");
            Box((RectTransform)Spinner.transform, 0f, 158f + keyExtra + SpinnerLineTop, BlockSpinner.Width, BlockSpinner.CubeSize);
            Spinner.SecondChanged += OnSpinnerSecond;

            JoinButton = Modal.AddFooterButton("Join", "JOIN", UiButtonStyle.Primary, SubmitJoin);

            // The join plays its own cue.
            JoinButton.Help = "CONNECT TO THE ADDRESS IN THE BOX. ENTER DOES THE SAME";
            JoinButton.OwnCue = true;

            // The join button is skipped by the UI tests, which cannot exercise a real connect.
            JoinButton.Rect.gameObject.AddComponent<UiTestSkip>();

            // The player's way out; the close is a dismiss, with the back sound.
            CancelButton = Modal.AddFooterButton("Cancel", "CANCEL", UiButtonStyle.Ghost, () => Modal.Dismiss());
            CancelButton.ClickSound = SoundId.UiBack;
            ShowStatus(NetSession.CanUseDirectAddress ? Hint : BrowserHint, false);
            RefreshJoinButton();
        }

        /// <summary>
        /// How many pixels the field's edge should be, given how the canvas is scaled down. A whole number, capped at
        /// <see cref="MaxFieldEdgeWidth"/>.
        /// </summary>
        public static float FieldEdgeWidth(float canvasScale)
        {
            if (canvasScale <= 0f || canvasScale >= 1f || float.IsNaN(canvasScale))
            {
                return 1f;
            }

            return Mathf.Clamp(Mathf.Ceil(1f / canvasScale - 0.001f), 1f, MaxFieldEdgeWidth);
        }

        /// <summary>
        /// Put the title in bold when the display face can be drawn bold at title size, taking back the spacing bold adds.
        /// </summary>
        public static void ApplyTitleWeight(TextMeshProUGUI title)
        {
            if (title == null || !UiTheme.DisplayBold(48f))
            {
                return;
            }

            if ((title.fontStyle & TMPro.FontStyles.Bold) != 0)
            {
                return;
            }

            title.fontStyle |= TMPro.FontStyles.Bold;
            if (title.font != null)
            {
                title.characterSpacing -= title.font.boldSpacing;
            }
        }

        private void RefreshJoinButton()
        {
            if (JoinButton == null || Address == null)
            {
                return;
            }

            bool canJoin = NetSession.CanJoin && Address.Text.Length > 0;
            if (JoinButton.Button.interactable != canJoin)
            {
                JoinButton.Button.interactable = canJoin;
            }
        }

        public static void ApplyFieldLook(MenuInputRow r)
        {
            ApplyFieldLook(r, 1f);
        }

        /// <summary>
        /// Give one of the dialog's input fields the kit's look: a raised panel, an edge that is the strong stroke while it rests and the
        /// accent while the box is being written in, and the text inset from the sides.
        /// </summary>
        public static void ApplyFieldLook(MenuInputRow r, float edgeWidth)
        {
            if (r == null || r.Field == null)
            {
                return;
            }

            TMP_InputField field = r.Field;

            ColorBlock cb = field.colors;
            cb.normalColor = UiTheme.PanelRaised;
            cb.highlightedColor = FieldHover;
            cb.pressedColor = FieldHover;
            cb.selectedColor = UiTheme.PanelRaised;
            cb.disabledColor = new Color(UiTheme.PanelRaised.r, UiTheme.PanelRaised.g, UiTheme.PanelRaised.b, 0.5f);
            field.colors = cb;

            // The box's outline: the edge child under the fill gets a rounded outline when it is wider than one pixel, and its colour
            // follows focus.
            Image fill = field.targetGraphic as Image;
            Transform edgeChild = fill != null ? fill.transform.Find("Edge") : null;
            Image edge = edgeChild != null ? edgeChild.GetComponent<Image>() : null;

            if (edge != null)
            {
                if (edgeWidth > 1f)
                {
                    UiSprites.Apply(edge, UiSprites.RoundedOutline(UiTheme.RadiusControl, edgeWidth));
                }

                edge.color = UiTheme.StrokeStrong;
                field.onSelect.AddListener((arg) => { if (edge != null) { edge.color = UiTheme.Accent; } });
                field.onDeselect.AddListener((arg) => { if (edge != null) { edge.color = UiTheme.StrokeStrong; } });
            }

            // A 12px horizontal text inset.
            RectTransform viewport = field.textViewport;
            if (viewport != null)
            {
                viewport.offsetMin = new Vector2(12f, viewport.offsetMin.y);
                viewport.offsetMax = new Vector2(-12f, viewport.offsetMax.y);
            }

            // The placeholder in normal style at the muted colour.
            if (r.Placeholder != null)
            {
                r.Placeholder.fontStyle = TMPro.FontStyles.Normal;
                r.Placeholder.color = UiTheme.TextMute;
                RectTransform ph = r.Placeholder.rectTransform;
                ph.offsetMin = new Vector2(8f, ph.offsetMin.y);
            }
        }

        private void UseRecent(string address)
        {
            if (Address != null)
            {
                Address.Set(address);
            }

            RefreshJoinButton();
        }

        /// <summary>
        /// Join whatever is typed. An empty box joins nothing; an address that does not parse is refused before connecting, and otherwise
        /// <see cref="Joiner"/> is handed it and the outcome comes back through the status text.
        /// </summary>
        public void SubmitJoin()
        {
            if (!IsOpen || Address == null)
            {
                return;
            }

            // The Join button is non-interactable in this state too, so the button and the keyboard cannot disagree.
            if (!NetSession.CanJoin)
            {
                UiFeedback.Emit(UiCue.Denied);
                return;
            }

            string address = Address.Text;
            if (address.Length == 0)
            {
                UiFeedback.Emit(UiCue.Denied);
                ShowStatus("Type the host's address first.", false);
                return;
            }

            JoinAddress parsed;
            string why;
            if (!JoinAddress.TryParse(address, out parsed, out why))
            {
                RefuseBeforeConnecting("could not join: " + why);
                return;
            }

            // The key is read at the join, so whatever was typed after the dialog was built reaches it.
            string key = KeyText;
            Action<string> applier = KeyApplier;

            if (key.Length > 0 && applier == null)
            {
                RefuseBeforeConnecting(KeyCannotBeSent);
                return;
            }

            if (applier != null)
            {
                applier(key);
            }

            _joining = true;
            _watching = true;
            BeginConnecting();
            ShowStatus("Connecting to " + address + "...", false);

            if (Joiner != null)
            {
                Joiner(address);
            }

            OnNetChanged();

            // The confirm cue, unless an outcome has already been said.
            if (!_outcomeSaid)
            {
                UiFeedback.Emit(UiCue.Confirm);
            }
        }

        /// <summary>
        /// A join refused before anything was asked of the server: the spinner is hidden, the line shows the failure, and the failing cue
        /// is said through the shared latch.
        /// </summary>
        private void RefuseBeforeConnecting(string reason)
        {
            if (Spinner != null)
            {
                Spinner.Hide();
            }

            _outcomeSaid = false;
            ShowStatus(reason, true);
        }

        /// <summary>
        /// Start the connect indicator and move the words across to make room for it.
        /// </summary>
        private void BeginConnecting()
        {
            _outcomeSaid = false;
            if (Spinner != null)
            {
                Spinner.Begin();
            }

            PlaceStatus();
        }

        private void OnSpinnerSecond(int seconds)
        {
            RenderStatus();
        }

        /// <summary>
        /// Indent the words only while the spinner is shown, keeping the line's right edge where it was.
        /// </summary>
        private void PlaceStatus()
        {
            if (Status == null)
            {
                return;
            }

            float left = Spinner != null && Spinner.Shown ? StatusIndentWithSpinner : 0f;
            RectTransform rt = Status.rectTransform;
            if (Mathf.Abs(rt.anchoredPosition.x - left) < 0.01f)
            {
                return;
            }

            float right = rt.sizeDelta.x + rt.anchoredPosition.x;
            rt.anchoredPosition = new Vector2(left, rt.anchoredPosition.y);
            rt.sizeDelta = new Vector2(right - left, rt.sizeDelta.y);
        }

        /// <summary>
        /// Say a hand over or a failure once.
        /// </summary>
        private void SayOutcome(bool connected)
        {
            if (_outcomeSaid)
            {
                return;
            }

            _outcomeSaid = true;
            UiFeedback.Emit(connected ? UiCue.JoinConnected : UiCue.JoinFailed);
        }

        /// <summary>
        /// The join the dialog uses: marks the match as networked and applied, and joins with the class and name already in
        /// <see cref="MatchSettings"/>.
        /// </summary>
        private static void RealJoin(string address)
        {
            MatchSettings.Networked = true;
            MatchSettings.Applied = true;
            NetSession.Join(address, MatchSettings.ClassIndex, MatchSettings.PlayerName);
        }

        private void OnNetChanged()
        {
            if (Modal == null || Modal.Root == null)
            {
                Unsubscribe();
                return;
            }

            if (!IsOpen)
            {
                return;
            }

            Follow(NetSession.Role, NetSession.InLobby, NetSession.Status, NetSession.JoinedAddress);
        }

        /// <summary>
        /// The dialog's whole decision about the join in flight — a client in the lobby is handed over, one that is not has its waiting and
        /// its refusals mirrored. This is the single path every network change takes.
        /// </summary>
        public void Follow(NetRole role, bool inLobby, string status, string joinedAddress)
        {
            if (!IsOpen)
            {
                return;
            }

            if (role == NetRole.Client)
            {
                _watching = true;
            }

            // A join this dialog is not watching is none of its business.
            if (!_watching)
            {
                return;
            }

            if (role == NetRole.Client && Spinner != null && !Spinner.Running && !Spinner.Failed && !_handedOver)
            {
                BeginConnecting();
            }

            // An absent status leaves the line as it is.
            if (!string.IsNullOrEmpty(status))
            {
                ShowStatus(status, IsFailureStatus(status));
            }

            if (role == NetRole.Client && inLobby)
            {
                HandOver(joinedAddress);
            }
        }

        /// <summary>
        /// Put the dialog away once the client is in the lobby, remember the address, and replace the page with the lobby.
        /// </summary>
        private void HandOver(string joinedAddress)
        {
            _handedOver = true;

            if (Spinner != null)
            {
                Spinner.Stop();
            }

            SayOutcome(true);

            RememberAddress(joinedAddress);

            UiPageStack stack = _stack;
            Close();

            if (stack != null)
            {
                stack.Replace("lobby", LobbyPage.AfterJoin(HandOverSource));
            }
        }

        private void OnStackChanged(IUiPage top)
        {
            // A player who left the multiplayer page by another road does not get a lobby opened behind their back.
            if (top == null || top.Name != "multi")
            {
                Close();
            }
        }

        private void OnClosed()
        {
            Unsubscribe();
            RaiseOpenChanged();

            if (_handedOver)
            {
                return;
            }

            // Closing a join that was being watched leaves it.
            if (_watching && NetSession.Role == NetRole.Client)
            {
                NetSession.Leave();
            }

            if (!NetSession.Active)
            {
                MatchSettings.Networked = false;
            }

            if (_joining)
            {
                // Release only what the dialog proposed and did not go through with.
                MatchSettings.Applied = false;
            }

            _joining = false;
            _watching = false;
        }

        private void Unsubscribe()
        {
            if (_subscribed)
            {
                NetSession.StatusChanged -= OnNetChanged;
                NetSession.LobbyChanged -= OnNetChanged;
                if (_stack != null)
                {
                    _stack.Changed -= OnStackChanged;
                }

                _subscribed = false;
            }

            if (_open == this)
            {
                _open = null;
            }
        }

        private static void RaiseOpenChanged()
        {
            Action raised = OpenChanged;
            if (raised != null)
            {
                raised();
            }
        }

        private void ShowStatus(string text, bool failed)
        {
            if (Status == null)
            {
                return;
            }

            _statusWords = text ?? "";
            _statusFailed = failed;

            if (failed)
            {
                // Only a running spinner is failed, so a refusal before a join started does not cut off one that is still turning.
                if (Spinner != null && Spinner.Running)
                {
                    Spinner.Fail();
                }

                SayOutcome(false);
            }

            Status.color = failed ? UiTheme.Danger : UiTheme.TextDim;

            PlaceStatus();
            RenderStatus();
        }

        /// <summary>
        /// Write the status line from its base words and, while the spinner runs, its current second.
        /// </summary>
        private void RenderStatus()
        {
            if (Status == null)
            {
                return;
            }

            // The seconds are drawn only while a connect is running and has not failed.
            bool counting = !_statusFailed && Spinner != null && Spinner.Running;
            Status.SetText(counting ? ConnectingLine(_statusWords, Spinner.WholeSeconds) : _statusWords);
        }

        /// <summary>
        /// Whether a status line reports that the join failed — a refusal, a lost or missing server, an address that is not one.
        /// </summary>
        public static bool IsFailureStatus(string status)
        {
            if (string.IsNullOrEmpty(status))
            {
                return false;
            }

            string s = status.Trim();
            return s.StartsWith("refused", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("could not", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("the host refused", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("the host left", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("a browser", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("the last session would not", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("the server connection was lost", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("the server did not start", StringComparison.OrdinalIgnoreCase)
                || s.IndexOf("welcome could not be read", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("which this build does not have", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("is not an address", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Parse a recently used address list — newline separated, newest first — keeping the first <see cref="RecentMax"/> that are non-empty.
        /// </summary>
        public static List<string> ParseRecent(string stored)
        {
            var recent = new List<string>(RecentMax);
            if (string.IsNullOrEmpty(stored))
            {
                return recent;
            }

            string[] lines = stored.Split(RecentSeparator);
            for (int i = 0; i < lines.Length && recent.Count < RecentMax; i++)
            {
                string address = lines[i].Trim();
                if (address.Length != 0 && !Contains(recent, address))
                {
                    recent.Add(address);
                }
            }

            return recent;
        }

        /// <summary>
        /// Put <paramref name="address"/> at the front of a recently used address list, keeping at most <see cref="RecentMax"/>, without a
        /// duplicate. Pure, so the rule is testable without touching preferences.
        /// </summary>
        public static string PushRecent(string stored, string address)
        {
            string trimmed = (address ?? "").Trim();
            List<string> recent = ParseRecent(stored);
            if (trimmed.Length == 0)
            {
                return string.Join(RecentSeparator.ToString(), recent.ToArray());
            }

            var next = new List<string>(RecentMax);
            next.Add(trimmed);
            for (int i = 0; i < recent.Count && next.Count < RecentMax; i++)
            {
                if (!string.Equals(recent[i], trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    next.Add(recent[i]);
                }
            }

            return string.Join(RecentSeparator.ToString(), next.ToArray());
        }

        /// <summary>
        /// Record an address that has just been joined. Refused in an unattended run on the default preferences namespace: see
        /// <see cref="VideoSettings.IsUnattendedRun"/>.
        /// </summary>
        public static void RememberAddress(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return;
            }

            if (VideoSettings.IsUnattendedRun && Prefs.IsDefaultNamespace)
            {
                return;
            }

            Prefs.SetString("solrivio.join.recent", PushRecent(Prefs.GetString("solrivio.join.recent", ""), address));
            Prefs.Save();
        }

        private static bool Contains(List<string> list, string a)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], a, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static void Box(RectTransform rt, float x, float y, float w, float h)
        {
            // Top-left anchored placement: x to the right, y down from the top.
            MenuUi.At(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(w, h));
        }

        /// <summary>
        /// The fill of a field under the pointer or pressed.
        /// </summary>
        private static readonly Color FieldHover = new Color(0.125f, 0.145f, 0.180f, 1f);

        /// <summary>
        /// The cap on <see cref="EdgeWidth"/>: a field edge wider than this stops being a rule and starts being a second box.
        /// </summary>
        private const float MaxFieldEdgeWidth = 3f;

        /// <summary>
        /// The width, in canvas units, of the ADDRESS/KEY boxes' edge, widened by <see cref="FieldEdgeWidth"/> on a canvas that is
        /// scaled down so the rules of the box stay continuous.
        /// </summary>
        public float EdgeWidth { get; private set; } = 1f;
    }
}
