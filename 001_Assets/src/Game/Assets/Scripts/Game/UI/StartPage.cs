/*
 * Builds the title screen: the game's name and build line, a column of nine menu buttons each
 * carrying a help text, the player card at top right, a hidden welcome plate and the footer hint.
 * Most buttons push a page onto the shared stack; Range and Quit instead load the range scene or
 * quit directly. OnShow switches the menu back to offline play, refreshes the card, and sets
 * whether Play Online and the welcome card are visible. Tick counts the time the page has been
 * shown and opens the name question once, and SaveName stores the answer and refreshes the card.
 */
using Solrivio.Game.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The title screen ("start"): the game's name and the column of everything the menu leads to, the
    /// player's card at the top right, and on a first launch a welcome card and the question of the
    /// player's name.
    /// </summary>
    public sealed class StartPage : IUiPage
    {
        public const string PageName = "start";
        public const string GameName = "SOLRIVIO";
        public const float ColumnWidth = 480f;
        public const float ButtonHeight = 64f;
        public const float ButtonGap = 12f;
        /// <summary>
        /// The column is 10 * (64 + 12) = 760 high, which holds the nine buttons placed by Add.
        /// </summary>
        public const float ColumnTop = 260f;
        /// <summary>Seconds the page settles before the name question is asked.</summary>
        public const float NameQuestionDelay = 0.6f;
        public const string Hint = "ARROWS OR THE MOUSE TO CHOOSE  ·  ENTER TO OPEN  ·  ESC GOES BACK";
        public const string WelcomeText =
            "WELCOME. PLAY STARTS A MATCH AGAINST BOTS; THE RANGE IS THE PLACE TO TRY EVERY GUN FIRST.";

        MenuUi _ui;
        UiPageStack _stack;
        /// <summary>
        /// Seconds since the last OnShow; the reset there makes the name-question delay count from
        /// each showing.
        /// </summary>
        float _shownFor;
        /// <summary>
        /// Set by AskName and never cleared here, so the question is opened at most once for this
        /// page object.
        /// </summary>
        bool _asked;

        public string Name { get { return PageName; } }
        public RectTransform Root { get; private set; }

        public MenuButton Play { get; private set; }
        public MenuButton PlayOnline { get; private set; }
        public MenuButton Multiplayer { get; private set; }
        public MenuButton Range { get; private set; }
        public MenuButton Classes { get; private set; }
        public MenuButton Profile { get; private set; }
        public MenuButton Settings { get; private set; }
        public MenuButton Credits { get; private set; }
        public MenuButton Quit { get; private set; }
        /// <summary>The player's card: their name, pressing it opens the profile.</summary>
        public MenuButton Card { get; private set; }
        public UiTooltipLine HelpLine { get; private set; }

        /// <summary>The name question while it is up; null before it is asked.</summary>
        public UiModal NamePrompt { get; private set; }
        /// <summary>
        /// Built inside the name modal by AskName; it stays null until then, which SaveName checks.
        /// </summary>
        MenuInputRow _nameInput;

        /// <summary>
        /// True while the name question is still to come: a player with no saved name is asked once,
        /// unless a tool drives the run.
        /// </summary>
        public bool NameQuestionPending
        {
            // The question stops being pending once it has been asked, once a name is saved, or
            // during an unattended run.
            get { return !_asked && !MatchSettings.HasSavedName && !VideoSettings.IsUnattendedRun; }
        }

        RectTransform _welcome;

        public bool WelcomeCardShown
        {
            // activeInHierarchy is also false while the page's own root is inactive, not only when
            // the card itself is hidden.
            get { return _welcome != null && _welcome.gameObject.activeInHierarchy; }
        }

        public void Build(MenuUi ui, RectTransform stage, UiPageStack stack)
        {
            _ui = ui;
            _stack = stack;
            Root = ui.MakeGroup(stage, "Page Start");
            MenuUi.Stretch(Root);

            TextMeshProUGUI title = ui.MakeDisplayText(Root, "Game Name", 120f, TextAlignmentOptions.TopLeft, UiTheme.Text, GameName);
            MenuUi.Row(title.rectTransform, 40f, 140f);
            TextMeshProUGUI version = ui.MakeText(Root, "Version", 18f, TextAlignmentOptions.TopLeft, UiTheme.TextMute, BuildInfo.Line);
            MenuUi.Row(version.rectTransform, 184f, 28f);

            RectTransform column = ui.MakeGroup(Root, "Column");
            MenuPageFrame.Place(column, 0f, ColumnTop, ColumnWidth, 10f * (ButtonHeight + ButtonGap));
            int row = 0;
            // Each Add places its button at the current row and advances row, so the order of
            // these calls is the order on screen.
            Play = Add(ui, column, ref row, "Play", "PLAY", UiButtonStyle.Primary, () => _stack.Push(MenuPages.Play),
                "A MATCH AGAINST BOTS: PICK THE MODE, THE MAP AND YOUR CLASS");
            // The help text is chosen once, at build time, from the online config and the rejoin
            // offer; whether the button is visible is decided again at each OnShow.
            PlayOnline = Add(ui, column, ref row, "Play Online", "PLAY ONLINE", UiButtonStyle.Secondary, PressPlayOnline,
                OnlineMenu.PlayOnlineHelp(OnlineConfig.IsConfigured, OnlineMenu.RejoinOffered));
            Multiplayer = Add(ui, column, ref row, "Multiplayer", "MULTIPLAYER", UiButtonStyle.Secondary,
                () => _stack.Push(MenuPages.Multi), "HOST A MATCH, OR JOIN ONE BY ITS ADDRESS");
            Range = Add(ui, column, ref row, "Range", "FIRING RANGE", UiButtonStyle.Secondary, PressRange,
                "EVERY GUN ON THE RACKS, TARGETS AND A KILL HOUSE");
            Classes = Add(ui, column, ref row, "Classes", "CLASSES", UiButtonStyle.Secondary,
                () => _stack.Push(MenuPages.Classes), "THE SEVEN CLASSES, THEIR GUNS AND THE GUNSMITH");
            Profile = Add(ui, column, ref row, "Profile", "PROFILE", UiButtonStyle.Secondary,
                () => _stack.Push(MenuPages.Profile), "YOUR LEVEL, YOUR NUMBERS AND YOUR MEDALS");
            Settings = Add(ui, column, ref row, "Settings", "SETTINGS", UiButtonStyle.Secondary,
                () => _stack.Push(MenuPages.Settings), "GAME, VIDEO, AUDIO AND CONTROLS");
            Credits = Add(ui, column, ref row, "Credits", "CREDITS", UiButtonStyle.Ghost,
                () => CreditsModal.Open(_ui), "WHO MADE IT AND WHAT IT IS MADE WITH");
            Quit = Add(ui, column, ref row, "Quit", "QUIT", UiButtonStyle.Ghost, () => Application.Quit(),
                "CLOSE THE GAME");
            // Quit plays the back sound instead of the usual click.
            Quit.ClickSound = SoundId.UiBack;

            // The label takes the name current at build time and is refreshed again by OnShow and
            // SaveName.
            Card = ui.MakeButton(Root, "Card", MatchSettings.PlayerName, () => _stack.Push(MenuPages.Profile),
                UiButtonStyle.Tile);
            Card.Help = "YOUR PROFILE";
            // Anchored and pivoted on the top right corner with a zero offset, so the 360 by 72
            // card sits in that corner.
            MenuUi.At(Card.Rect, new Vector2(1f, 1f), new Vector2(1f, 1f), Vector2.zero, new Vector2(360f, 72f));

            _welcome = ui.MakeGroup(Root, "Welcome");
            // Anchored bottom right and raised 96, which keeps it above the footer.
            MenuUi.At(_welcome, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(0f, 96f), new Vector2(560f, 140f));
            Image plate = ui.MakeImage(_welcome, "Plate", UiTheme.PanelRaised, false);
            MenuUi.Stretch(plate.rectTransform);
            TextMeshProUGUI words = ui.MakeText(_welcome, "Words", 22f, TextAlignmentOptions.TopLeft, UiTheme.Text, WelcomeText);
            words.textWrappingMode = TextWrappingModes.Normal;
            // Insets the wrapped text 24 from the sides and 20 from the top and bottom of the
            // plate.
            words.rectTransform.offsetMin = new Vector2(24f, 20f);
            words.rectTransform.offsetMax = new Vector2(-24f, -20f);
            // Starts hidden; OnShow shows it only while no name is saved.
            _welcome.gameObject.SetActive(false);

            HelpLine = MenuPageFrame.FooterHint(ui, Root, Hint, 0);
        }

        MenuButton Add(MenuUi ui, RectTransform column, ref int row, string name, string label, UiButtonStyle style,
            System.Action onClick, string help)
        {
            MenuButton b = ui.MakeButton(column, name, label, onClick, style);
            b.Help = help;
            // Row i's offset is i * 76; for example, Quit is placed at row 8, so its offset is
            // 608.
            MenuUi.Row(b.Rect, row * (ButtonHeight + ButtonGap), ButtonHeight);
            row++;
            return b;
        }

        void PressPlayOnline()
        {
            string why;
            // A toast appears only when PlayOnline fails and gives a reason; a failure with an
            // empty reason stays silent.
            if (!OnlineMenu.PlayOnline(_ui, _stack, out why) && !string.IsNullOrEmpty(why))
                UiToast.Show(why);
        }

        void PressRange()
        {
            // The range is entered as an offline match whose settings count as applied, and then
            // its scene is loaded directly rather than through a page.
            MatchSettings.Networked = false;
            MatchSettings.Applied = true;
            MapLoader.Load(MapCatalog.RangeScene);
        }

        public void OnShow(object arg)
        {
            // Showing the title screen always returns the menu to offline play.
            MatchSettings.Networked = false;
            _shownFor = 0f;
            if (Card != null) Card.Label.SetText(MatchSettings.PlayerName);
            // The Play Online button is hidden unless OnlineMenu puts it under Play for the
            // current config and rejoin offer.
            bool online = OnlineMenu.PlayOnlineUnderPlay(OnlineConfig.IsConfigured, OnlineMenu.RejoinOffered);
            PlayOnline.Rect.gameObject.SetActive(online);
            _welcome.gameObject.SetActive(!MatchSettings.HasSavedName);
        }

        public void OnHide()
        {
            // If the page is hidden while the prompt is up, the prompt closes; because _asked
            // stays true, it does not return.
            if (NamePrompt != null && NamePrompt.IsOpen) NamePrompt.Close();
        }

        public bool OnBack()
        {
            // The title screen is the bottom of the stack: back has nowhere to go.
            return false;
        }

        public void Tick(float unscaledDt)
        {
            _shownFor += unscaledDt;
            // All three conditions must hold on the same frame: a question is still pending, 0.6
            // seconds have passed since the page was shown, and no other modal is open.
            if (NameQuestionPending && _shownFor >= NameQuestionDelay && !_ui.HasOpenModal)
                AskName();
        }

        /// <summary>The first-launch question: what the player is called. LATER keeps the offered name.</summary>
        void AskName()
        {
            // _asked is set before the modal opens, so a null modal does not make Tick retry on
            // every frame.
            _asked = true;
            NamePrompt = UiModal.Open(_ui, "Name", "WHAT SHOULD WE CALL YOU?", new Vector2(720f, 340f));
            if (NamePrompt == null) return;
            // The field starts with the current name, and submitting it also runs SaveName.
            _nameInput = _ui.MakeInputField(NamePrompt.Body, "Name", "NAME", "YOUR NAME", MatchSettings.PlayerName,
                null, _ => SaveName());
            MenuUi.ApplyKitLook(_nameInput);
            MenuUi.Row(_nameInput.Rect, 0f, 92f);
            // Caps the typed name at 16 characters.
            _nameInput.Field.characterLimit = 16;
            MenuButton ok = NamePrompt.AddFooterButton("Save Name", "SAVE", UiButtonStyle.Primary, SaveName);
            // LATER dismisses the prompt without saving, which leaves the current name in place.
            NamePrompt.AddFooterButton("Later", "LATER", UiButtonStyle.Ghost, NamePrompt.Dismiss);
            // Save is the modal's default button.
            NamePrompt.DefaultButton = ok;
        }

        void SaveName()
        {
            // An empty field keeps the current name, and the prompt still closes.
            if (_nameInput != null && _nameInput.Text.Length > 0) MatchSettings.SaveName(_nameInput.Text);
            if (Card != null) Card.Label.SetText(MatchSettings.PlayerName);
            if (NamePrompt != null) NamePrompt.Close();
        }
    }
}
