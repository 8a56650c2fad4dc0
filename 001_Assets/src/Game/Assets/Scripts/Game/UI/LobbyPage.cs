/*
 * Shows the lobby's seats, match line, status and the player's action button, all painted from one
 * ILobbySource that OnShow picks. It uses the source passed in as the argument; failing that, a
 * FakeLobbySource when the argument is a string MenuPages accepts as a fake lobby; otherwise a
 * NetLobbySource. Paint is subscribed to the source's Changed event, and Unhook removes it on
 * every show, hide and leave, so a replaced source stops repainting the page. The button and Enter
 * both run PressAction, while Back and LEAVE both run LeaveLobby.
 */
using System.Text;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The "lobby" page: who is in the match about to start, the map and mode, the session's status, and
    /// the player's own move (READY for a client, START for the host). Back leaves the lobby.
    /// </summary>
    public sealed class LobbyPage : IUiPage
    {
        public const string PageName = "lobby";
        /// <summary>
        /// Only this many rows exist: Paint fills rows 0 to 11, and any seats past the twelfth are
        /// not shown.
        /// </summary>
        public const int SeatRows = 12;
        /// <summary>
        /// Row i sits at offset i * 44, so the last row begins at 484.
        /// </summary>
        public const float SeatHeight = 44f;
        public const string Hint = "ENTER IS READY  ·  ESC LEAVES THE LOBBY";

        MenuUi _ui;
        UiPageStack _stack;
        ILobbySource _source;

        public string Name { get { return PageName; } }
        public RectTransform Root { get; private set; }
        public MenuPanel SeatsPanel { get; private set; }
        public TextMeshProUGUI[] Seats { get; private set; }
        public TextMeshProUGUI MatchLine { get; private set; }
        public TextMeshProUGUI StatusLine { get; private set; }
        public MenuButton Action { get; private set; }
        public MenuButton Leave { get; private set; }

        public ILobbySource Source
        {
            get { return _source; }
        }

        /// <summary>The page's argument after a join: the source the dialog was watching, or the live session.</summary>
        public static object AfterJoin(ILobbySource source)
        {
            // A null source falls back to the live network session.
            return source != null ? source : new NetLobbySource();
        }

        /// <summary>
        /// Whether the page's keys are its own this frame: no dialog is up, and none was on the last read
        /// (the key that closed a dialog must not also press the page).
        /// </summary>
        public static bool KeysReachPage(bool dialogOpen, bool dialogWasOpen)
        {
            // When a dialog closed this frame (false, true), the result is false, so the Enter
            // that closed it does not also press READY.
            return !dialogOpen && !dialogWasOpen;
        }

        public void Build(MenuUi ui, RectTransform stage, UiPageStack stack)
        {
            _ui = ui;
            _stack = stack;
            Root = ui.MakeGroup(stage, "Page Lobby");
            MenuUi.Stretch(Root);
            MenuPageFrame.Title(ui, Root, "LOBBY");
            MatchLine = MenuPageFrame.Subtitle(ui, Root, "");
            SeatsPanel = ui.MakePanel(Root, "Seats", "PLAYERS");
            // The panel height is 12 * 44 + 110 = 638, which leaves 110 for the panel's title
            // above the rows.
            MenuPageFrame.Place(SeatsPanel.Rect, 0f, 112f, 880f, SeatRows * SeatHeight + 110f);
            Seats = new TextMeshProUGUI[SeatRows];
            for (int i = 0; i < SeatRows; i++)
            {
                // Rows start empty, and Paint writes their text once a source is set.
                Seats[i] = ui.MakeText(SeatsPanel.Body, "Seat " + i, 24f, TextAlignmentOptions.Left, UiTheme.Text, "");
                MenuUi.Row(Seats[i].rectTransform, i * SeatHeight, SeatHeight);
            }
            StatusLine = ui.MakeText(Root, "Status", 22f, TextAlignmentOptions.TopLeft, UiTheme.TextDim, "");
            MenuPageFrame.Place(StatusLine.rectTransform, 920f, 112f, 872f, 200f);
            StatusLine.textWrappingMode = TextWrappingModes.Normal;
            Action = MenuPageFrame.FooterRight(ui, Root, "Ready", "READY", UiButtonStyle.Primary, PressAction);
            Leave = MenuPageFrame.FooterBack(ui, Root, LeaveLobby);
            Leave.Label.SetText("LEAVE");
            MenuPageFrame.FooterHint(ui, Root, Hint, 1);
        }

        public void OnShow(object arg)
        {
            // The old source is unhooked before _source is replaced, so it can no longer call
            // Paint on this page.
            Unhook();
            _source = arg as ILobbySource;
            if (_source == null && arg is string && MenuPages.IsFakeLobby((string)arg))
            {
                bool host;
                MatchSettingsTab tab;
                // Only the host flag is read here; it decides whether the fake source plays the
                // host or a client.
                MenuPages.TryLobbyTab((string)arg, out host, out tab);
                _source = new FakeLobbySource(host);
            }
            if (_source == null) _source = new NetLobbySource();
            // Paint is subscribed and then run at once, so the page shows the current state
            // without waiting for a change.
            _source.Changed += Paint;
            Paint();
        }

        public void OnHide()
        {
            Unhook();
        }

        void Unhook()
        {
            if (_source != null) _source.Changed -= Paint;
        }

        public bool OnBack()
        {
            LeaveLobby();
            return true;
        }

        void LeaveLobby()
        {
            // The source is told to leave before it is dropped, and the null _source then makes
            // PressAction, Tick and Paint do nothing.
            if (_source != null) _source.Leave();
            Unhook();
            _source = null;
            // If the multiplayer page is already under this page, the stack pops back to it;
            // otherwise Replace is called with it.
            if (_stack.Contains(MenuPages.Multi)) _stack.PopTo(MenuPages.Multi);
            else _stack.Replace(MenuPages.Multi);
        }

        void PressAction()
        {
            if (_source == null) return;
            // A host starts the match, while a client flips its own ready flag.
            if (_source.IsHost) _source.StartMatch();
            else _source.SetReady(!_source.LocalReady);
            // Repainting here updates the label even if the source raises no Changed event for the
            // press.
            Paint();
        }

        public void Tick(float unscaledDt)
        {
            // Enter is ignored while a modal is open or after the page has left the lobby.
            if (_source == null || _ui.HasOpenModal) return;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // Keyboard.current is null when no keyboard is present, and Enter only acts while the
            // button is interactable, the same rule Paint sets.
            if (kb != null && kb.enterKey.wasPressedThisFrame && Action.Button.IsInteractable()) PressAction();
        }

        /// <summary>Write the seats, the match line, the status and the player's move from the source.</summary>
        public void Paint()
        {
            if (_source == null) return;
            var seats = _source.Seats;
            // A null seat list counts as zero seats, so every row is cleared.
            int n = seats != null ? seats.Count : 0;
            for (int i = 0; i < Seats.Length; i++)
            {
                if (i >= n) { Seats[i].SetText(""); continue; }
                var s = seats[i];
                var line = new StringBuilder();
                line.Append(s.Name);
                if (s.IsHost) line.Append("  ·  HOST");
                // A bot never shows READY; a ready human host shows, for example, "NAME  ·  HOST
                // ·  READY".
                if (s.IsBot) line.Append("  ·  BOT");
                else if (s.Ready) line.Append("  ·  READY");
                Seats[i].SetText(line.ToString());
                Seats[i].color = s.Id == _source.LocalSeatId ? UiTheme.Accent : UiTheme.Text;
            }
            // For example, mode "duel", map "harbor" and 3 bots give "DUEL  ·  HARBOR  ·  3 BOTS";
            // a null mode or map prints as empty.
            MatchLine.SetText((_source.Mode ?? "").ToUpperInvariant() + "  ·  " + (_source.Map ?? "").ToUpperInvariant()
                + "  ·  " + _source.Bots + " BOTS");
            StatusLine.SetText(_source.Status ?? "");
            Action.Label.SetText(_source.IsHost ? "START MATCH" : (_source.LocalReady ? "NOT READY" : "READY"));
            // Once the match has started, the button is never pressable. Before that, a client can
            // always press it, and a host can press it only when AllReady is true.
            Action.Button.interactable = !_source.Started && (!_source.IsHost || _source.AllReady);
        }
    }
}
