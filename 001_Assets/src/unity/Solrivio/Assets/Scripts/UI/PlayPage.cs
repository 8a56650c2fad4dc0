/*
 * Builds and runs the single-player "PLAY" menu page, which has three columns: match settings on
 * the left, the chosen map's card, description and summary in the centre, and the class list with
 * a gun card on the right, plus footer buttons. Build must run first, because OnShow, Tick and the
 * handlers all use the panels it creates. OnShow loads the stored settings and redraws the class
 * and match views. After that, panel changes and class clicks keep those views current through
 * RefreshMatch and ShowClass. Tick maps Q/E to tab steps and Enter to StartMatch, which is the
 * same method the Start button calls.
 */
using System;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Solrivio.Game
{
        public sealed class PlayPage : IUiPage
        {
            /// <summary>
            /// Returned by Name.
            /// </summary>
            public const string PageName = "play";
            private const float Gutter = 24f;
            private const float LeftWidth = 520f;
            private const float RightWidth = 488f;
            private const float ClassRowHeight = 44f;
            private const float ClassRowGap = 6f;
            private const float KitLineHeight = 28f;
            private const float LinkHeight = 44f;
            private const float LinkWidth = 296f;
            private const float MinGunCardHeight = 150f;
            private const float SummaryHeight = 64f;
            private const float DescriptionHeight = 60f;
            private const float SummaryGap = 24f;
            /// <summary>
            /// Shown as the footer hint by BuildFooter.
            /// </summary>
            public const string Hint = "PICK A MODE, A MAP AND A CLASS  ·  Q / E CHANGE TAB  ·  ENTER STARTS THE MATCH";
            private const string Dot = "  ·  ";

            /// <summary>
            /// Set by OnShow and cleared on the next Tick, so only that one tick sees it as true.
            /// </summary>
            private bool _firstTickAfterShow;
            private MenuUi _ui;
            private UiPageStack _stack;
            private GameConfig _config;

            public string Name { get { return PageName; } }
            public RectTransform Root { get; private set; }
            public MatchSettingsPanel Settings { get; private set; }
            public MenuPanel MapPanel { get; private set; }
            public MenuPanel ClassPanel { get; private set; }
            public MapCard Card { get; private set; }
            public TextMeshProUGUI MapDescription { get; private set; }
            public Image SummaryRule { get; private set; }
            public TextMeshProUGUI Summary { get; private set; }
            public MenuButton[] ClassRows { get; private set; }
            public Image GunPlate { get; private set; }
            public Image GunCard { get; private set; }
            public TextMeshProUGUI GunCardMissing { get; private set; }
            public TextMeshProUGUI KitLine { get; private set; }
            public MenuButton ViewClasses { get; private set; }
            public MenuButton Back { get; private set; }
            public MenuButton StartButton { get; private set; }
            public UiTooltipLine HelpLine { get; private set; }

                                                    // Left edge of the outer rail; every column is placed from it.
                                                    private static readonly float Inset = 0f;

                                                    /// <summary>
                                                    /// These static fields initialise in textual order,
                                                    /// and ColumnHeight below reads them through
                                                    /// MapPanelHeight and ClassPanelHeight, so they must
                                                    /// stay above it. With Inset 0, the centre width is
                                                    /// 1792 - 520 - 488 - 48 = 736, which puts CentreX at
                                                    /// 544 and RightX at 1304. The right column then ends
                                                    /// exactly at 1792.
                                                    /// </summary>
                                                    private static readonly float CentreWidth = 1792f - 2f * Inset - LeftWidth - RightWidth - 2f * Gutter;
                                                    private static readonly float CentreX = Inset + LeftWidth + Gutter;
                                                    private static readonly float RightX = CentreX + CentreWidth + Gutter;
                                                    /// <summary>
                                                    /// The class panel body is 48 narrower than the
                                                    /// panel, giving 440. Half of that caps the gun card
                                                    /// at 220.
                                                    /// </summary>
                                                    private static readonly float ClassBodyWidth = RightWidth - 48f;
                                                    private static readonly float MaxGunCardHeight = ClassBodyWidth / 2f;
                                                    // The tallest of the three panels, no shorter than the class panel with a minimum-height gun
                                                    // card and no taller than the page allows.
                                                    public static readonly float ColumnHeight =
        Mathf.Clamp(Mathf.Max(MatchSettingsPanel.HeightFor(MatchSettingsRole.SinglePlayer), Mathf.Max(MapPanelHeight(), ClassPanelHeight())),
                                       80f + ClassPanelFixedHeight() + MinGunCardHeight,
                                       744f);

        public void Build(MenuUi ui, RectTransform stage, UiPageStack stack)
        {
            _ui = ui;
            _stack = stack;
            // This is the only place _config is assigned, so the class titles, kits and weapon
            // names on this page come from the config as loaded when Build ran.
            _config = ConfigStore.Load();
            Root = ui.MakeGroup(stage, "Page Play");
            MenuUi.Stretch(Root);
            MenuPageFrame.Title(ui, Root, "PLAY");
            MenuPageFrame.Subtitle(ui, Root, "A MATCH AGAINST BOTS");
            Settings = MatchSettingsPanel.Build(ui, Root, MatchSettingsRole.SinglePlayer);
            MenuPageFrame.Place(Settings.Rect, Inset, 112f, LeftWidth, ColumnHeight);
            // Every change in the settings panel reruns RefreshMatch, which redraws the map card,
            // backdrop, description and summary.
            Settings.Changed += OnSettingsChanged;
            BuildCentre(ui);
            BuildClassPanel(ui);
            BuildFooter(ui);
        }

        private void BuildCentre(MenuUi ui)
        {
            MapPanel = ui.MakePanel(Root, "Map", "MAP");
            MenuPageFrame.Place(MapPanel.Rect, CentreX, 112f, CentreWidth, ColumnHeight);
            RectTransform body = MapPanel.Body;
            float cardWidth = CentreWidth - 48f;
            // The picture keeps a 16:9 shape: 688 wide gives round(387) = 387 high.
            float pictureHeight = Mathf.Round(cardWidth * 9f / 16f);
            Card = new MapCard(ui, body, "Map Card", cardWidth, pictureHeight);
            MenuPageFrame.Place(Card.Rect, 0f, 0f, cardWidth, pictureHeight + 40f);
            // The description starts 8 below the card, which is itself 40 taller than its picture.
            // MapPanelHeight repeats this exact stack of sizes, so any change here must be
            // mirrored there or ColumnHeight will no longer fit the content.
            float yPosition = pictureHeight + 40f + 8f;
            MapDescription = ui.MakeText(body, "Map Description", 24f, TextAlignmentOptions.TopLeft, UiTheme.TextDim, "");
            MapDescription.textWrappingMode = TextWrappingModes.Normal;
            MenuUi.Row(MapDescription.rectTransform, yPosition, DescriptionHeight, 0f);
            yPosition += DescriptionHeight + SummaryGap;
            SummaryRule = ui.MakeDivider(body, "Summary");
            MenuUi.Row(SummaryRule.rectTransform, yPosition, 1f, 0f);
            yPosition += 1f + 12f;
            Summary = ui.MakeText(body, "Summary", 22f, TextAlignmentOptions.Left, UiTheme.Text, "");
            MenuUi.Row(Summary.rectTransform, yPosition, SummaryHeight, 0f);
        }

        /// <summary>
        /// Must match BuildClassPanel's layout: rows of 44 with 6 gaps, 12 before the gun card, 8
        /// after it, then the kit line. That is 50 per row plus 42, so five classes would give 292.
        /// </summary>
        private static float ClassPanelFixedHeight()
        {
            return ClassCatalog.Count * (ClassRowHeight + ClassRowGap) - ClassRowGap + 12f + 8f + KitLineHeight;
        }

        private static float ClassPanelHeight()
        {
            // The 80 is the panel's 56 top and 24 bottom allowance that GunCardHeight subtracts,
            // so the tallest class panel holds a 220 gun card.
            return 80f + ClassPanelFixedHeight() + MaxGunCardHeight;
        }

        private static float MapPanelHeight()
        {
            // With the centre width of 736, the content is 387 + 40 + 8 + 60 + 24 + 1 + 12 + 64 =
            // 596, making the panel 676 high.
            float content = Mathf.Round((CentreWidth - 48f) * 9f / 16f) + 40f + 8f + DescriptionHeight + SummaryGap + 1f + 12f + SummaryHeight;
            return 56f + content + 24f;
        }

        public static float GunCardHeight()
        {
                                                        // The gun card is the one block in the panel that may grow into the spare height. The cap keeps
                                                        // the card at a sane aspect on a tall window.
                                                        return Mathf.Floor(Mathf.Clamp(ColumnHeight - 56f - 24f - ClassPanelFixedHeight(), MinGunCardHeight, MaxGunCardHeight));
        }

        private void BuildClassPanel(MenuUi ui)
        {
            MenuPanel panel = ui.MakePanel(Root, "Class", "CLASS");
            ClassPanel = panel;
            MenuPageFrame.Place(panel.Rect, RightX, 112f, RightWidth, ColumnHeight);
            RectTransform parent = panel.Body;
            ClassRows = new MenuButton[ClassCatalog.Count];
            for (int index = 0; index < ClassRows.Length; index++)
            {
                // Each lambda captures its own copy, so a row chooses its own index rather than
                // the loop's final value.
                int captured = index;
                MenuButton row = ui.MakeButton(parent, "Class " + index,
                    ClassCatalog.TitleFor(_config, index), () => ChooseClass(captured), UiButtonStyle.Tile, null);
                                        // Row i sits at y = i × 50, since rows are 44 high with 6
                                        // between them.
                                        MenuUi.Row(row.Rect, index * (ClassRowHeight + ClassRowGap), ClassRowHeight, 0f);
                row.Label.fontSize = 24f;
                row.Label.characterSpacing = 0f;
                                        // The name takes the tile's left half; the kit's weapon takes the right.
                                        RectTransform nameFrame = row.Label.rectTransform;
                nameFrame.anchorMin = new Vector2(0f, 0f);
                nameFrame.anchorMax = new Vector2(0.5f, 1f);
                nameFrame.offsetMin = new Vector2(16f, 0f);
                nameFrame.offsetMax = Vector2.zero;
                ClassKit kit = ClassCatalog.KitFor(_config, index);
                TextMeshProUGUI kitLine = ui.MakeText(row.Rect, "Primary", 22f,
                    TextAlignmentOptions.Right, UiTheme.TextDim, ClassCatalog.WeaponTitle(_config, kit.Primary));
                RectTransform kitFrame = kitLine.rectTransform;
                kitFrame.anchorMin = new Vector2(0.5f, 0f);
                kitFrame.anchorMax = new Vector2(1f, 1f);
                kitFrame.offsetMin = Vector2.zero;
                kitFrame.offsetMax = new Vector2(-16f, 0f);
                // The kit line doubles as the button's description.
                row.Description = kitLine;
                // The description is also handed to the focusable button and refreshed, but only
                // when the button really is a UiButton.
                UiButton focusable = row.Button as UiButton;
                if (focusable != null) { focusable.Description = kitLine; focusable.Refresh(true); }
                // The help reads as the class title, a colon, then KitSentence, all upper-cased.
                row.Help = (ClassCatalog.TitleFor(_config, index) + ": " + KitSentence(kit)).ToUpperInvariant();
                ClassRows[index] = row;
            }
            // Starts 12 below the last row; the trailing gap is removed because there is no row
            // after it.
            float yPosition = ClassRows.Length * (ClassRowHeight + ClassRowGap) - ClassRowGap + 12f;
            float cardHeight = GunCardHeight();
                    // The picture is only drawn once `ShowClass` knows there IS one, so a gun without a card leaves
                    // a bare frame with the gun's name in it, never a blank sprite box.
                    Image gunCard;
                    TextMeshProUGUI gunCardMissing;
                    // The frame, the sprite image and the fallback text are created together and
                    // returned through out parameters.
                    GunPlate = ClassesPage.MakeGunPlate(ui, parent, "Gun Card Frame", out gunCard, out gunCardMissing);
                    GunCard = gunCard;
                    GunCardMissing = gunCardMissing;
            MenuUi.Row(GunPlate.rectTransform, yPosition, cardHeight, 0f);
                    yPosition += cardHeight + 8f;
                    KitLine = ui.MakeText(parent, "Kit", 22f, TextAlignmentOptions.Center, UiTheme.TextDim, "");
            MenuUi.Row(KitLine.rectTransform, yPosition, KitLineHeight, 0f);

            // Opens the classes page and passes the current class index as its argument.
            ViewClasses = ui.MakeButton(panel.Rect, "View Classes", "VIEW ALL CLASSES",
                () => _stack.Push("classes", MatchSettings.ClassIndex), UiButtonStyle.Ghost, null);
            ViewClasses.Label.alignment = TextAlignmentOptions.Right;
            ViewClasses.Label.fontSize = 22f;
            ViewClasses.Label.characterSpacing = MenuUi.TrackingFor(22f);
            // The text chevron is added only when no visible chevron sprite exists, so the link
            // never shows two.
            if (!HasChevron(ViewClasses))
            {
                ViewClasses.Label.SetText("VIEW ALL CLASSES ›");
            }
            // Pinned to the panel's top-right corner, 24 in from the right edge and 6 down.
            MenuUi.At(ViewClasses.Rect, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24f, -6f), new Vector2(LinkWidth, LinkHeight));
            ViewClasses.Help = "EVERY CLASS'S GUNS, STATS AND KILL TIMES";
        }

        /// <summary>Whether the button already shows an active right-chevron sprite.</summary>
        public static bool HasChevron(MenuButton button)
        {
            // A missing button or rect counts as having no chevron.
            if (button == null || button.Rect == null)
            {
                return false;
            }
            // The search includes inactive children. An image only counts if it uses the ChevronR
            // sprite, is enabled, and its own GameObject is active.
            foreach (Image image in button.Rect.GetComponentsInChildren<Image>(true))
            {
                if (image.sprite != null && image.sprite == UiSprites.ChevronR && image.enabled && image.gameObject.activeSelf)
                {
                    return true;
                }
            }
            return false;
        }

        private void BuildFooter(MenuUi ui)
        {
            StartButton = MenuPageFrame.FooterRight(ui, Root, "Start Match", "START MATCH", UiButtonStyle.Primary, StartMatch, 0);
            StartButton.Help = "LOAD THE MAP WITH THESE SETTINGS  ·  ENTER DOES THE SAME";
            StartButton.Rect.gameObject.AddComponent<UiTestSkip>();
            // Back pops this page off the stack.
            Back = MenuPageFrame.FooterBack(ui, Root, () => _stack.Pop());
            Back.Help = "BACK TO THE START SCREEN";
            HelpLine = MenuPageFrame.FooterHint(ui, Root, Hint, 1);
        }

        public void OnShow(object arg)
        {
            // The page is single-player only, so every show clears the networked flag.
            MatchSettings.Networked = false;
            _firstTickAfterShow = true;
            // This runs before RefreshMatch because that method reads Map, Mode and Bots from the
            // panel.
            Settings.LoadFromSettings();
            ShowClass(MatchSettings.ClassIndex);
            RefreshMatch();
            // The argument may be a tab value or a tab name. Anything else, including null, leaves
            // the panel on its current tab.
            if (arg is MatchSettingsTab)
            {
                Settings.ShowTab((MatchSettingsTab)arg);
                return;
            }
            MatchSettingsTab tab;
            if (arg is string && MatchSettingsPanel.TryTabOf((string)arg, out tab))
            {
                Settings.ShowTab(tab);
            }
        }

        public void OnHide()
        {
            // Releases the backdrop that RefreshMatch pinned to the current map.
            MenuBackdrop.UnpinOn(_ui);
        }

        public bool OnBack()
        {
            return false;
        }

        public void Tick(float unscaledDt)
        {
            // The Enter that opened this page must not also start the match.
            bool firstTick = _firstTickAfterShow;
            _firstTickAfterShow = false;
            if (Card != null)
            {
                // The map card animates even while a modal is open, since this step comes before
                // the modal check.
                Card.Tick(unscaledDt);
            }
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || _ui == null || _ui.HasOpenModal)
            {
                return;
            }
            // A Q or E step ends the tick, so Enter is not also handled on that frame.
            if (StepTabs(keyboard.qKey.wasPressedThisFrame, keyboard.eKey.wasPressedThisFrame))
            {
                return;
            }
            if (!FullscreenToggle.PageEnterPressed(keyboard))
            {
                return;
            }
            // Q and E already work on the first tick; only Enter is held back.
            if (firstTick)
            {
                return;
            }
            if (!EnterStarts(EventSystem.current))
            {
                return;
            }
            StartMatch();
        }

        public static bool EnterStarts(EventSystem system)
        {
            // With no event system, the selection is treated as nothing.
            GameObject selected = system != null ? system.currentSelectedGameObject : null;
            // A keyboard-focused selection keeps Enter for itself.
            if (ClassesPage.KeyboardFocused(selected))
            {
                return false;
            }
            // A button that Enter already submitted this frame has used that press, so the match
            // must not start too.
            if (UiButton.SubmittedThisFrame(selected))
            {
                return false;
            }
            // The selection is cleared before returning true.
            if (selected != null && system != null)
            {
                system.SetSelectedGameObject(null);
            }
            return true;
        }

        /// <summary>
        /// Returns true only when a step was actually taken. If Q and E are pressed together, prev
        /// wins and the tab moves back.
        /// </summary>
        public bool StepTabs(bool prev, bool next)
        {
            if (!prev && !next)
            {
                return false;
            }
            if (Settings == null || Settings.Tabs == null)
            {
                return false;
            }
            MenuTabs tabs = Settings.Tabs;
            // Does nothing while the tab strip is hidden, a modal is open, or a text field has
            // focus, so typing Q or E into a field never switches tabs.
            if (tabs.Rect == null || !tabs.Rect.gameObject.activeInHierarchy)
            {
                return false;
            }
            if (_ui != null && _ui.HasOpenModal)
            {
                return false;
            }
            if (UiNavFocus.TextFieldHasFocus(EventSystem.current))
            {
                return false;
            }
            tabs.Step(prev ? -1 : 1);
            return true;
        }

        private void OnSettingsChanged()
        {
            RefreshMatch();
        }

        private void ChooseClass(int index)
        {
            // The index is sanitised and saved before the redraw, so the stored value and the
            // highlighted row always agree.
            MatchSettings.ClassIndex = MatchSettings.SanitiseClass(index);
            MatchSettings.Save();
            ShowClass(MatchSettings.ClassIndex);
        }

        private void ShowClass(int index)
        {
            // This sanitises again because OnShow passes the stored index straight in.
            int chosen = MatchSettings.SanitiseClass(index);
            for (int row = 0; row < ClassRows.Length; row++)
            {
                MenuUi.SetChosen(ClassRows[row], row == chosen);
            }
            ClassKit kit = ClassCatalog.KitFor(_config, chosen);
            Sprite card = ClassesPage.CardFor(kit.Primary);
            GunCard.sprite = card;
            // With no card sprite the image is hidden and the weapon's title fills the frame. With
            // a sprite, that text is emptied.
            GunCard.enabled = card != null;
            GunCardMissing.SetText(card != null ? "" : ClassCatalog.WeaponTitle(_config, kit.Primary));
            KitLine.SetText(ClassCatalog.WeaponTitle(_config, kit.Primary) + " + " + ClassCatalog.WeaponTitle(_config, kit.Secondary));
        }

        private void RefreshMatch()
        {
            string map = Settings.Map;
            Card.Show(map, MapCatalog.TitleOf(map));
            MenuBackdrop.PinOn(_ui, map);
            MapDescription.SetText(MapCatalog.DescriptionOf(map));
            // The summary uses the preset from MatchRulesChoice, while mode and bots come from the
            // panel.
            Summary.SetText(SummaryLine(Settings.Mode, Settings.Bots, MatchRulesChoice.PresetName, Settings.LoadedConfig));
        }

        /// <summary>
        /// Builds two lines. For example, an empty preset, 3 bots and a 600-second limit give
        /// "&lt;mode title&gt; · STANDARD RULES" and then "3 BOTS · &lt;difficulty&gt; · 10 MIN ·
        /// FIRST TO &lt;score&gt;".
        /// </summary>
        public static string SummaryLine(string mode, int bots, string preset, GameConfig loaded)
        {
            ModeRules rules = MatchSettings.RulesFor(mode);
            // Null or empty preset names fall back to STANDARD.
            string rulesName = string.IsNullOrEmpty(preset) ? "STANDARD" : preset;
            int scoreLimit = MatchSettingsPanel.ScoreLimitFor(mode, loaded);
            int difficulty = SettingsScreen.DifficultyIndex(MatchSettings.Difficulty);
            // The difficulty index is clamped into the label array, so an unknown difficulty shows
            // the first or last label instead of throwing.
            string difficultyLabel = SettingsScreen.DifficultyLabels[Mathf.Clamp(difficulty, 0, SettingsScreen.DifficultyLabels.Length - 1)];
            // Rounded to whole minutes: 90 seconds gives 2, and 20 seconds gives 0.
            int minutes = Mathf.RoundToInt(MatchOptions.TimeLimitSeconds / 60f);
            return rules.Title + Dot + rulesName + " RULES\n"
                + bots.ToString() + (bots == 1 ? " BOT" : " BOTS") + Dot
                + difficultyLabel + Dot
                + minutes.ToString() + " MIN" + Dot + "FIRST TO " + MatchSettingsPanel.ScoreText(mode, scoreLimit);
        }

                    /// <summary>
        /// What a class's row help shows: its kit, weapon by weapon, then its grenades.
        /// </summary>
        private string KitSentence(ClassKit kit)
        {
            // Counts choose singular or plural. For example, 1 lethal and 2 tacticals read "1 FRAG
            // · 2 FLASHES".
            return ClassCatalog.WeaponTitle(_config, kit.Primary) + " + " + ClassCatalog.WeaponTitle(_config, kit.Secondary)
                + Dot + kit.Lethals.ToString() + (kit.Lethals == 1 ? " FRAG" : " FRAGS")
                + Dot + kit.Tacticals.ToString() + (kit.Tacticals == 1 ? " FLASH" : " FLASHES");
        }

        /// <summary>
        /// Starts the single-player match the current settings describe. One method for the Start button and Enter, so the two cannot disagree.
        /// </summary>
        public static void StartMatch()
        {
            // The flags are set and saved before the map loads, so the loaded scene reads a
            // single-player, applied configuration.
            MatchSettings.Networked = false;
            MatchSettings.Applied = true;
            MatchSettings.Save();
            MapLoader.Load(MatchSettings.Map);
        }
    }
}
