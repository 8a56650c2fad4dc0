using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The settings pages. Built in code (MenuUi), no prefabs.
    ///
    /// Two layouts. The panel layout shows the tabs inside the panel with a hint strip under
    /// the list. The page layout shows the same tabs as a full page, with a help panel on the
    /// right. Every value lives in SettingsCatalog, and the screen saves with Prefs.Save().
    /// </summary>
    public sealed class SettingsScreen : MonoBehaviour, ISettingsRowHost
    {
        private MenuUi _ui;
        private Action _onBack;

        private readonly SettingsTabView[] _views = new SettingsTabView[TabLabels.Length];
        private readonly MenuScroll[] _scrolls = new MenuScroll[TabLabels.Length];
        private readonly RectTransform[] _jumps = new RectTransform[TabLabels.Length];
        private readonly List<MenuButton>[] _jumpButtons = new List<MenuButton>[TabLabels.Length];
        private readonly List<Image>[] _jumpBars = new List<Image>[TabLabels.Length];
        private readonly int[] _activeSection = new int[] { -1, -1, -1, -1 };

        private bool _pointerScrolled;
        private bool _barHeld;
        private bool _listDragged;
        private float _lastScrollAt;
        private float _snapWritten = float.NaN;
        private bool _snapping;
        private float _snapFrom;
        private float _snapTo;
        private float _snapStart;

        private SettingDef _focused;
        private float _columnHeight;
        private float _flashUntil;
        private readonly List<float> _childTops = new List<float>(64);
        private readonly float[] _rowsEnd = new float[TabLabels.Length];
        private static readonly Vector3[] Corners = new Vector3[4];

        // A settings snapshot taken before a display edit, and the revert offer.
        private DisplaySettings.Snapshot _displayBefore;
        private bool _haveDisplayBefore;

        public RectTransform Rect { get; private set; }
        public bool Visible => gameObject.activeSelf;
        public SettingsTab CurrentTab { get; private set; }

        public SettingPlatforms Platform { get; private set; }
        public bool PageLayout { get; private set; }

        /// <summary>Header tabs and Q / E stepping.</summary>
        public MenuTabs Tabs { get; private set; }

        public MenuButton BackButton { get; private set; }
        public MenuButton ResetButton { get; private set; }
        public UiTooltipLine HelpLine { get; private set; }

        // Right-hand help (page only).
        public TextMeshProUGUI HelpTitle { get; private set; }
        public TextMeshProUGUI HelpBody { get; private set; }
        public TextMeshProUGUI HelpHint { get; private set; }
        public MenuPanel HelpPanel { get; private set; }

        // Filled in once the page layout can size its help panel. Zero on the panel layout.
        public float HelpBlockHeight { get; private set; }

        // 56 + HelpBlockHeight + 24. Zero on the panel layout.
        public float HelpContentHeight => HelpPanel != null ? 56f + HelpBlockHeight + 24f : 0f;

        /// <summary>The heading currently lit by a jump. Null the rest of the time.</summary>
        public TextMeshProUGUI FlashedHeading { get; private set; }
        public RectTransform MoreBelow { get; private set; }
        public RectTransform MoreAbove { get; private set; }

        /// <summary>
        /// Raised with the setting the help now shows, or null for the tab's resting help.
        /// </summary>
        public event Action<SettingDef> HelpShown;

        /// <summary>The preview under the help text. Null on the panel layout.</summary>
        public SettingsPreview Preview { get; private set; }

        /// <summary>The preview's slot, or null when there is no preview.</summary>
        public RectTransform PreviewSlot => Preview != null ? Preview.Slot : null;

        /// <summary>True while the list eases to a snap target.</summary>
        public bool Snapping => _snapping;

        /// <summary>The list panel, for tests that read its title bar.</summary>
        public MenuPanel ListPanel { get; private set; }

        /// <summary>The open revert countdown, for tests. Null when none is open.</summary>
        public UiModal Countdown { get; private set; }

        // Tabs: GENERAL, VIDEO, AUDIO, CONTROLS.
        public static readonly string[] TabLabels = { "GENERAL", "VIDEO", "AUDIO", "CONTROLS" };

        public static readonly int[] MsaaValues = { 1, 2, 4, 8 };
        public static readonly string[] MsaaLabels = { "OFF", "2x", "4x", "8x" };

        public static readonly string[] DifficultyLabels = { "EASY", "NORMAL", "HARD", "VETERAN", "MIXED" };
        public static readonly string[] DifficultyValues = { "Easy", "Normal", "Hard", "Veteran", "Mixed" };

        public static readonly string[] BotLabels = { "2", "3", "4", "5", "6", "7", "8", "9", "10", "11" };

        /// <summary>How long the list waits after the last scroll before it eases to a row.</summary>
        public static float SnapIdleSeconds = 0.12f;
        public static readonly UiRecipe SnapGlide = new UiRecipe("SettingsScrollSnap") { Seconds = 0.09f, Ease = UiEase.OutCubic };

        public const string ShadowsPref = "solrivio.shadows";
        public const string FullscreenPref = "solrivio.fullscreen"; // bool
        public const string MsaaPref = "solrivio.msaa"; // int sample count
        public const string RenderScalePref = "solrivio.renderscale";
        public const string AmbientOcclusionPref = "solrivio.ao"; // bool
        public const string QualityPref = "solrivio.quality"; // int 0..3
        public const int DefaultQualityTier = 2;
        public const float MinSensitivity = 0.2f;
        public const float MaxSensitivity = 8f;
        public const float MinRenderScale = 0.5f;
        public const float MaxRenderScale = 1f;

        public const float AssumedDpi = 800f;

        // -------- panel layout

        public const float PanelWidth = 1240f;
        public const float PanelHeight = 820f;
        public const float ContentHeight = 820f;
        public const float HelpWidth = 488f;
        public const float ListWidth = 1272f;

        private const float TabBarHeight = 52f;
        private const float FooterHeight = 52f;
        private const float BandGap = 12f;
        private const float KeycapSize = 44f;

        public const string PanelHint = "Q / E CHANGE TAB   ·   CHANGES APPLY AT ONCE";
        public const string ControlsHint = "Q / E CHANGE TAB   ·   CLICK A KEY TO REBIND";
        public const string ControlsFact = "CLICK A KEY TO REBIND";
        public const string ResetControlsTitle = "RESET EVERY KEY?";
        public const string ResetControlsBody = "Every key goes back to its default. Mouse buttons and the fixed keys do not change.";
        public const string PageSubtitle = "VIEW, MOUSE, HUD, PICTURE, SOUND AND KEYS";
        public const string MoreBelowText = "MORE BELOW";

        // The header of the jump list on the help panel.
        public const string JumpHeader = "ON THIS TAB";
        public const float MoreBelowBand = 32f;

        // The same cue at the top of the list, for having scrolled into it.
        public const string MoreAboveText = "MORE ABOVE";
        public const float MoreAboveBand = 28f;
        public const float MoreAboveLine = 22f;
        public const float MoreAboveFade = 32f;

        // A click takes the list to a heading's top edge, 12px in.
        public const float SnapInset = 12f;

        public const float ActiveSectionLine = 40f;
        public const float ActiveBarWidth = 3f;
        public const float ActiveBarHeight = 20f;
        public const float SectionFlashSeconds = 1.2f;

        public const float RowHoverAlpha = 0.06f;

        /// <summary>
        /// What the help panel says before the pointer goes over a row.
        /// </summary>
        public const string RestingHint = "POINT AT A SETTING FOR DETAILS";
        public const string HelpHeaderTab = "ABOUT THIS TAB";
        public const string HelpHeaderSetting = "ABOUT THIS SETTING";

        /// <summary>Applies the saved video settings whenever a game runner is created.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += _ => VideoSettings.ApplyForMatch();
        }

        /// <summary>
        /// Built in code, like every other screen. Builds the panel layout.
        /// </summary>
        public static SettingsScreen Create(MenuUi ui, RectTransform parent, Action onBack)
        {
            return CreateForPlatform(ui, parent, onBack, false, SettingsCatalog.CurrentPlatform);
        }

        /// <summary>
        /// The same tabs, laid out as a full page instead of a panel.
        /// </summary>
        public static SettingsScreen CreatePage(MenuUi ui, RectTransform parent, Action onBack)
        {
            return CreateForPlatform(ui, parent, onBack, true, SettingsCatalog.CurrentPlatform);
        }

        /// <summary>
        /// The one both Create methods use, with the layout and platform chosen by the caller.
        /// </summary>
        public static SettingsScreen CreateForPlatform(MenuUi ui, RectTransform parent, Action onBack, bool pageLayout, SettingPlatforms platform)
        {
            var go = new GameObject("Settings");
            go.transform.SetParent(parent, false);

            var rt = go.AddComponent<RectTransform>();
            MenuUi.Stretch(rt);

            var screen = go.AddComponent<SettingsScreen>();
            screen.Rect = rt;
            screen._ui = ui;
            screen._onBack = onBack;

            screen.Platform = platform;
            screen.PageLayout = pageLayout;

            if (pageLayout)
                screen.BuildPage(ui);
            else
                screen.BuildPanel(ui, rt);

            screen.SelectTab(SettingsTab.General);

            // A fullscreen toggle made elsewhere refreshes the rows. OnDestroy drops the
            // subscription, and a handler that finds this screen destroyed drops it too.
            FullscreenToggle.Toggled += screen.OnFullscreenToggled;

            return screen;
        }

        private void OnDestroy()
        {
            FullscreenToggle.Toggled -= OnFullscreenToggled;
        }

        private void OnFullscreenToggled()
        {
            if (this == null) { FullscreenToggle.Toggled -= OnFullscreenToggled; return; }
            Refresh();
        }

        /// <summary>The panel layout: tabs, rows, back and reset buttons, a hint strip.</summary>
        private void BuildPanel(MenuUi ui, RectTransform panel)
        {
            BuildTabsAndScrolls(ui, panel, 0f, 0f, 64f, 64f);

            BackButton = ui.MakeButton(panel, "Settings Back", "BACK", OnBackPressed, UiButtonStyle.Ghost);
            MenuUi.At(BackButton.Rect, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(220f, 52f));

            ResetButton = ui.MakeButton(panel, "Settings Reset", "RESET TAB", OnResetPressed, UiButtonStyle.Secondary);
            ResetButton.Label.alignment = TextAlignmentOptions.Center;
            MenuUi.At(ResetButton.Rect, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(220f, 52f));

            HelpLine = ui.MakeTooltipLine(panel, "Settings Help");
            BandBetween(HelpLine.Rect, 0f, FooterHeight, 244f, 244f);
            HelpLine.Show(PanelHint);
        }

        /// <summary>
        /// The same rows as the panel, as a full page. The title, back button, reset button
        /// and footer hint come from MenuPageFrame.
        /// </summary>
        private void BuildPage(MenuUi ui)
        {
            const float barTop = 4f;
            const float listHeight = 744f;

            MenuPageFrame.Title(ui, Rect, "SETTINGS");
            MenuPageFrame.Subtitle(ui, Rect, PageSubtitle);

            ListPanel = ui.MakePanel(Rect, "Settings List");
            MenuPageFrame.Place(ListPanel.Rect, 0f, 112f, ListWidth, listHeight);

            // The title bar already divides the header, so the panel's own divider is off.
            ListPanel.Divider.enabled = false;
            BuildTabsAndScrolls(ui, ListPanel.Rect, 24f, barTop, TabBarHeight + 4f, ActiveSectionLine);
            BuildMoreBelow(ui);

            // The same cue for the scrolled state.
            BuildMoreAbove(ui, TabBarHeight + 4f);

            // Sync the cues whenever a list moves, and report wheel and scrollbar input.
            for (var i = 0; i < _scrolls.Length; i++)
            {
                var scroll = _scrolls[i];
                if (scroll.ScrollRect == null) continue;
                scroll.ScrollRect.onValueChanged.AddListener(_ => OnListMoved());

                var input = scroll.ScrollRect.gameObject.AddComponent<SettingsScrollInput>();
                input.Screen = this;

                if (scroll.Scrollbar != null)
                    scroll.Scrollbar.gameObject.AddComponent<SettingsScrollBarInput>().Screen = this;
            }

            BuildHelpPanel(ui, listHeight);

            BackButton = MenuPageFrame.FooterBack(ui, Rect, OnBackPressed);
            ResetButton = MenuPageFrame.FooterRight(ui, Rect, "Settings Reset", "RESET TAB",
                UiButtonStyle.Secondary, OnResetPressed, 0);
            HelpLine = MenuPageFrame.FooterHint(ui, Rect, PanelHint, 1);

            // The footer keeps the tab's hint rather than following the hovered row.
            HelpLine.FollowsHover = false;
        }

        /// <summary>
        /// The help panel on the right of a page: the heading, then the text for what the
        /// pointer is over. Room is reserved for the tallest text any setting can show, so
        /// the text below never moves.
        /// </summary>
        private void BuildHelpPanel(MenuUi ui, float maxHeight)
        {
            HelpPanel = ui.MakePanel(Rect, "Settings Help", HelpHeaderTab);
            var help = HelpPanel;
            const float textWidth = HelpWidth - 48f;

            HelpTitle = ui.MakeText(help.Body, "Help Title", 30f, TextAlignmentOptions.TopLeft, UiTheme.Text);
            HelpTitle.textWrappingMode = TextWrappingModes.Normal;
            HelpBody = ui.MakeText(help.Body, "Help Body", 24f, TextAlignmentOptions.TopLeft, UiTheme.TextDim);
            HelpBody.textWrappingMode = TextWrappingModes.Normal;
            HelpHint = ui.MakeText(help.Body, "Help Hint", 18f, TextAlignmentOptions.TopLeft, UiTheme.TextDim, RestingHint);
            HelpHint.characterSpacing = 8f;

            // Measured up front from every string a setting can show, so the block keeps
            // one height whatever is hovered.
            HelpTexts(Platform, out var titles, out var bodies);
            var titleHeight = Tallest(HelpTitle, titles, textWidth) + 7.5f;
            var bodyHeight = Tallest(HelpBody, bodies, textWidth) + 6f;
            const float hintHeight = 24f;

            var cursor = 8f;
            MenuUi.Row(HelpTitle.rectTransform, cursor, titleHeight);
            cursor += titleHeight + 12f;
            MenuUi.Row(HelpBody.rectTransform, cursor, bodyHeight);
            cursor += bodyHeight + 16f;
            MenuUi.Row(HelpHint.rectTransform, cursor, hintHeight);
            cursor += hintHeight;
            HelpBlockHeight = cursor;

            _columnHeight = maxHeight;
            MenuPageFrame.Place(help.Rect, 1304f, 112f, HelpWidth, maxHeight);

            // The room left under the help block for each tab's jump list.
            var previewHeight = maxHeight - 56f - 24f - HelpBlockHeight - 24f;
            for (var tab = 0; tab < TabLabels.Length; tab++)
                BuildJumpList(ui, help.Body, (SettingsTab)tab, previewHeight);

            // The preview sits under the help block.
            float previewTopH = HelpBlockHeight + 16f;
            float previewHeightH = maxHeight - 56f - 24f - previewTopH;
            Preview = SettingsPreview.Create(ui, this, help.Body, previewTopH, previewHeightH);
            HelpShown += Preview.OnHelpShown;
        }

        /// <summary>
        /// The height a jump list needs: the header band, then one keycap row per section
        /// with a gap between rows. Zero for no sections.
        /// </summary>
        public static float JumpListHeight(int sections)
        {
            if (sections <= 0) return 0f;
            return 52f + sections * KeycapSize + (sections - 1) * 6f;
        }

        /// <summary>
        /// Buttons at the foot of the help panel, one per section, in the order the tab lists
        /// them. A click jumps the list to that section. A tab with one section, or without
        /// the room, has no list.
        /// </summary>
        private void BuildJumpList(MenuUi ui, RectTransform body, SettingsTab tab, float room)
        {
            var view = _views[(int)tab];
            var sections = view.Sections.Count;
            var listHeight = JumpListHeight(sections);

            if (sections < 2 || listHeight > room) return;

            var list = ui.MakeGroup(body, "Jump " + TabLabels[(int)tab]);
            list.anchorMin = new Vector2(0f, 0f);
            list.anchorMax = new Vector2(1f, 0f);
            list.pivot = new Vector2(0.5f, 0f);
            list.offsetMin = Vector2.zero;
            list.offsetMax = new Vector2(0f, listHeight);

            MenuUi.Row(ui.MakeDivider(list, "Jump").rectTransform, 0f, 1f);

            var header = ui.MakeText(list, "Jump Header", 18f, TextAlignmentOptions.BottomLeft, UiTheme.TextDim, JumpHeader);
            header.characterSpacing = 8f;
            MenuUi.Row(header.rectTransform, 16f, MoreAboveBand);

            var buttons = new List<MenuButton>(sections);
            var bars = new List<Image>(sections);
            var y = 52f;
            for (var s = 0; s < sections; s++)
            {
                var index = s;
                var section = view.Sections[s];
                var button = ui.MakeButton(list, "Jump " + TabLabels[(int)tab] + " " + section,
                    section, () => JumpToSection(tab, index), UiButtonStyle.Ghost);
                button.Label.fontSize = MoreAboveLine;
                button.Label.characterSpacing = MenuUi.TrackingFor(MoreAboveLine);
                button.Label.alignment = TextAlignmentOptions.Left;
                MenuUi.Row(button.Rect, y, KeycapSize);

                // The bar marks the active section; a child of the button rides along with it.
                var bar = ui.MakeImage(button.Rect, "Active Bar", UiTheme.Accent, false);
                MenuUi.At(bar.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                    Vector2.zero, new Vector2(ActiveBarWidth, ActiveBarHeight));
                bar.gameObject.SetActive(false);

                y += KeycapSize + 6f;
                buttons.Add(button);
                bars.Add(bar);
            }

            list.gameObject.AddComponent<CanvasGroup>();

            _jumps[(int)tab] = list;
            _jumpButtons[(int)tab] = buttons;
            _jumpBars[(int)tab] = bars;
            list.gameObject.SetActive(false);
        }

        /// <summary>
        /// "MORE BELOW" with a chevron, along the bottom edge of the list. It has no
        /// background, so a row passing underneath reads through it. Hidden at the bottom of
        /// the list.
        /// </summary>
        private void BuildMoreBelow(MenuUi ui)
        {
            var band = ui.MakeGroup(ListPanel.Rect, "Settings More Below");
            band.anchorMin = new Vector2(0f, 0f);
            band.anchorMax = new Vector2(1f, 0f);
            band.pivot = new Vector2(0.5f, 0f);

            band.offsetMin = new Vector2(24f, 8f);
            band.offsetMax = new Vector2(-40f, ActiveSectionLine);

            // The chevron, turned to point down.
            var chevron = ui.MakeImage(band, "Chevron", UiTheme.TextDim, false);
            chevron.sprite = UiSprites.ChevronR;
            chevron.type = Image.Type.Simple;
            chevron.preserveAspect = true;
            MenuUi.At(chevron.rectTransform, new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(12f, 0f), new Vector2(24f, 24f));
            chevron.rectTransform.localEulerAngles = new Vector3(0f, 0f, -90f);

            var label = ui.MakeText(band, "Label", 18f, TextAlignmentOptions.Left, UiTheme.TextDim, MoreBelowText);
            label.characterSpacing = 8f;

            // The label starts after the chevron.
            MenuUi.Stretch(label.rectTransform);
            label.rectTransform.offsetMin = new Vector2(32f, 0f);

            MoreBelow = band;
        }

        /// <summary>
        /// "MORE ABOVE" along the top edge of the list window, mirroring the footer cue.
        /// Shown only while the list is scrolled.
        /// </summary>
        private void BuildMoreAbove(MenuUi ui, float windowTop)
        {
            var band = ui.MakeGroup(ListPanel.Rect, "Settings More Above");
            band.anchorMin = new Vector2(0f, 1f);
            band.anchorMax = new Vector2(1f, 1f);
            band.pivot = new Vector2(0.5f, 1f);
            band.offsetMin = new Vector2(0f, -(windowTop + 32f));
            band.offsetMax = new Vector2(-40f, -windowTop);

            // The list's fade colour, fully opaque, so the cue reads against the rows behind it.
            var panel = _scrolls[0];
            var restFill = panel != null && panel.FadeBottom != null
                ? panel.FadeBottom.color : UiTheme.Panel;
            restFill.a = 1f;
            var fade = ui.MakeImage(band, "Fade", restFill, false);
            UiSprites.Apply(fade, UiSprites.GradientV);
            MenuUi.Stretch(fade.rectTransform);

            var head = ui.MakeGroup(band, "Band");
            head.anchorMin = new Vector2(0f, 1f);
            head.anchorMax = new Vector2(1f, 1f);
            head.pivot = new Vector2(0.5f, 1f);
            head.offsetMin = new Vector2(24f, -22f);
            head.offsetMax = Vector2.zero;

            // The chevron, turned to point up.
            var up = ui.MakeImage(head, "Chevron", UiTheme.TextDim, false);
            up.sprite = UiSprites.ChevronR;
            up.type = Image.Type.Simple;
            up.preserveAspect = true;
            MenuUi.At(up.rectTransform, new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(12f, 0f), new Vector2(24f, 24f));
            up.rectTransform.localEulerAngles = new Vector3(0f, 0f, 90f);

            var label = ui.MakeText(head, "Label", 18f, TextAlignmentOptions.Left, UiTheme.TextDim, MoreAboveText);
            label.characterSpacing = 8f;
            MenuUi.Stretch(label.rectTransform);
            label.rectTransform.offsetMin = new Vector2(32f, 0f);

            MoreAbove = band;
            band.gameObject.SetActive(false);
        }

        /// <summary>Every title and body text the help can show: each setting, then the hint.</summary>
        public static void HelpTexts(SettingPlatforms platform, out string[] titles, out string[] bodies)
        {
            var titleList = new List<string>(32);
            var bodyList = new List<string>(40);
            for (var tab = 0; tab < TabLabels.Length; tab++)
            {
                // The tab itself, which ShowHelp names when no setting is hovered.
                titleList.Add(TabLabels[tab]);
                bodyList.Add(RestingHelp((SettingsTab)tab));

                foreach (var def in SettingsCatalog.ForTab((SettingsTab)tab, platform))
                {
                    titleList.Add(def.Label);
                    if (!string.IsNullOrEmpty(def.Help))
                        bodyList.Add(def.Help);
                    // A greyed row shows its reason instead of its help, so the reason is
                    // measured too.
                    var reason = OffReason(def);
                    if (reason != null) bodyList.Add(reason);
                }
            }
            titleList.Add(SettingsTabBuilder.TestSoundHelp.Label);
            bodyList.Add(SettingsTabBuilder.TestSoundHelp.Help);
            titles = titleList.ToArray();
            bodies = bodyList.ToArray();
        }

        /// <summary>The height one of these texts needs at the given width, rounded up.</summary>
        private static float Tallest(TextMeshProUGUI text, string[] lines, float width)
        {
            var tallest = 0f;
            for (var i = 0; i < lines.Length; i++)
                tallest = Mathf.Max(tallest, text.GetPreferredValues(lines[i], width, HelpHeadingMeasure).y);
            return Mathf.Ceil(tallest);
        }

        private const float HelpHeadingMeasure = 100000f;

        /// <summary>
        /// The Q / E keycaps and tabs across the top, and one scroll per tab below them.
        /// Every tab is built up front and only the active one is shown.
        /// </summary>
        private void BuildTabsAndScrolls(MenuUi ui, RectTransform panel, float side, float barTop,
            float scrollTop, float bottomReserve)
        {
            var keycapY = -(barTop + 4f);
            var q = ui.MakeKeycap(panel, "Settings Q", BlockKeycapBinding.ForKey(Key.Q));
            MenuUi.At(q.Rect, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(side, keycapY), new Vector2(KeycapSize, KeycapSize));
            var e = ui.MakeKeycap(panel, "Settings E", BlockKeycapBinding.ForKey(Key.E));
            MenuUi.At(e.Rect, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-side, keycapY), new Vector2(KeycapSize, KeycapSize));

            Tabs = ui.MakeTabs(panel, "Settings", TabLabels, i => ShowTab((SettingsTab)i, false));
            var tabsRt = Tabs.Rect;
            var bar = side + KeycapSize + BandGap;
            tabsRt.anchorMin = new Vector2(0f, 1f);
            tabsRt.anchorMax = new Vector2(1f, 1f);
            tabsRt.pivot = new Vector2(0.5f, 1f);
            tabsRt.offsetMin = new Vector2(bar, -(barTop + TabBarHeight));
            tabsRt.offsetMax = new Vector2(-bar, -barTop);

            for (var tab = 0; tab < TabLabels.Length; tab++)
            {
                var scroll = ui.MakeScroll(panel, "Settings " + TabLabels[tab]);
                var scrollRt = scroll.Rect;
                MenuUi.Stretch(scrollRt);
                scrollRt.offsetMin = new Vector2(0f, bottomReserve);
                scrollRt.offsetMax = new Vector2(0f, -scrollTop);

                var view = SettingsTabBuilder.Build(ui, scroll.Content, (SettingsTab)tab, Platform, this);
                scroll.SetContentHeight(view.Height);

                // The end of the rows, not the end of the content.
                _rowsEnd[tab] = RowsEnd(scroll.Content);

                // Rows that fit the window leave nothing to scroll to.
                var viewport = scroll.Viewport != null ? scroll.Viewport.rect.height : 0f;
                if (viewport > 1f && _rowsEnd[tab] <= viewport + 0.5f && view.Height > viewport)
                    scroll.SetContentHeight(viewport);

                scroll.EndOnWholeRow(KeycapSize);

                _scrolls[tab] = scroll;
                _views[tab] = view;
                scroll.Rect.gameObject.SetActive(false);
            }
        }

        /// <summary>A host strip stretched across the panel, <paramref name="height"/> above its bottom.</summary>
        private static void BandBetween(RectTransform rt, float y, float height, float left, float right)
        {
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.offsetMin = new Vector2(left, y);
            rt.offsetMax = new Vector2(-right, y + height);
        }

        /// <summary>
        /// The furthest any visible child reaches down a tab's content, y-down.
        /// </summary>
        public static float RowsEnd(RectTransform content)
        {
            if (content == null) return 0f;
            var end = 0f;
            for (var i = 0; i < content.childCount; i++)
            {
                var rt = content.GetChild(i) as RectTransform;
                if (rt == null || !rt.gameObject.activeSelf) continue;
                rt.GetWorldCorners(Corners);
                for (var c = 0; c < 4; c++)
                    end = Mathf.Max(end, -content.InverseTransformPoint(Corners[c]).y);
            }
            return end;
        }

        /// <summary>True while the list has more under the window.</summary>
        public bool ListGoesOnBelow(SettingsTab tab)
        {
            var scroll = _scrolls[(int)tab];
            if (scroll == null || scroll.Viewport == null) return false;
            return _rowsEnd[(int)tab] > scroll.Offset + scroll.Viewport.rect.height + 0.5f;
        }

        public SettingsTabView View(SettingsTab tab) => _views[(int)tab];
        public MenuScroll Scroll(SettingsTab tab) => _scrolls[(int)tab];

        public void SelectTab(SettingsTab tab)
        {
            Tabs.Select((int)tab, false);
            ShowTab(tab, force: true);
        }

        private void ShowTab(SettingsTab tab, bool force)
        {
            if (!force && tab == CurrentTab && _scrolls[(int)tab].Rect.gameObject.activeSelf) return;

            // Restore the outgoing row's backing before the list underneath it changes.
            SetBacking(_focused, false);
            EndFlash();
            CancelSnap();

            CurrentTab = tab;
            for (var i = 0; i < _scrolls.Length; i++)
                _scrolls[i].Rect.gameObject.SetActive(i == (int)tab);

            _views[(int)tab].Refresh();
            _scrolls[(int)tab].ScrollToTop();

            if (ResetButton != null) ResetButton.Rect.gameObject.SetActive(true);
            if (PageLayout && HelpLine != null) HelpLine.Show(HintFor(tab));
            for (var i = 0; i < _jumps.Length; i++)
                if (_jumps[i] != null) _jumps[i].gameObject.SetActive(Preview == null && i == (int)tab);

            SizeHelpPanel();
            SyncScrollCues();

            // The focused row and its help belong to the list they were raised over.
            _focused = null;
            ShowHelp(null);
            MenuUi.ClearSelection();
        }

        // -------- jump lists and active section

        /// <summary>The jump buttons for a tab, in list order. Tests only.</summary>
        public IList<MenuButton> JumpButtons(SettingsTab tab) => _jumpButtons[(int)tab];

        /// <summary>The panel a tab's jump list is on. Tests only.</summary>
        public RectTransform JumpList(SettingsTab tab) => _jumps[(int)tab];

        /// <summary>
        /// Scroll a tab to one of its section headings. On the tab showing, any settle in
        /// progress is cancelled and the heading flashes.
        /// </summary>
        public void JumpToSection(SettingsTab tab, int index)
        {
            var view = _views[(int)tab];
            var scroll = _scrolls[(int)tab];
            if (view == null || scroll == null || scroll.Content == null) return;
            if (index < 0 || index >= view.SectionHeadings.Count) return;

            var headingTop = -view.SectionHeadings[index].anchoredPosition.y;
            if (tab == CurrentTab) CancelSnap();
            WriteOffset(scroll, JumpOffset(headingTop, index, scroll.MaxOffset));
            if (tab == CurrentTab) FlashHeading(view.SectionHeadings[index]);
        }

        /// <summary>
        /// The offset a jump lands on: SnapInset above the heading, clamped to the content.
        /// The first section always goes to the top.
        /// </summary>
        public static float JumpOffset(float headingTop, int index, float maxOffset)
        {
            if (index == 0) return 0f;
            return Mathf.Clamp(headingTop - SnapInset, 0f, Mathf.Max(0f, maxOffset));
        }

        private void WriteOffset(MenuScroll scroll, float offset)
        {
            scroll.Content.anchoredPosition = new Vector2(scroll.Content.anchoredPosition.x, offset);
            _snapWritten = offset;

            // Clear any inertia so the written offset holds.
            if (scroll.ScrollRect != null) scroll.ScrollRect.StopMovement();

            scroll.UpdateFades();
            SyncScrollCues();
        }

        // -------- one scroll and its snap

        /// <summary>
        /// Where a scroll settles: the nearest of the top, the end, and each child's top edge
        /// less SnapInset. On a near tie the earlier candidate wins.
        /// </summary>
        public static float SnapTarget(float offset, float maxOffset, IList<float> childTops)
        {
            var ceiling = Mathf.Max(0f, maxOffset);

            var target = ceiling;
            var least = Mathf.Abs(ceiling - offset);

            if (Mathf.Abs(offset) < least)
            {
                target = 0f;
                least = Mathf.Abs(offset);
            }

            // Each child's top edge, with the same inset and clamp a jump uses.
            if (childTops != null)
                for (var i = 0; i < childTops.Count; i++)
                {
                    var candidate = Mathf.Clamp(childTops[i] - SnapInset, 0f, ceiling);
                    var distance = Mathf.Abs(candidate - offset);
                    if (distance < least - 0.001f)
                    {
                        target = candidate;
                        least = distance;
                    }
                }

            return target;
        }

        public float SnapTargetFor(SettingsTab tab)
        {
            var scroll = _scrolls[(int)tab];
            if (scroll == null || scroll.Content == null) return 0f;
            ChildTops(scroll.Content, _childTops);
            return SnapTarget(scroll.Offset, scroll.MaxOffset, _childTops);
        }

        /// <summary>Every visible child's top edge, y-down.</summary>
        private static void ChildTops(RectTransform content, List<float> into)
        {
            into.Clear();
            for (var i = 0; i < content.childCount; i++)
            {
                var rt = content.GetChild(i) as RectTransform;
                if (rt == null || !rt.gameObject.activeSelf) continue;
                rt.GetWorldCorners(Corners);
                var top = float.MaxValue;
                for (var c = 0; c < 4; c++)
                    top = Mathf.Min(top, -content.InverseTransformPoint(Corners[c]).y);
                into.Add(top);
            }
        }

        // -------- hover

        /// <summary>
        /// A wheel scroll on the page: stop any glide, and settle once the list goes idle.
        /// </summary>
        public void OnPointerScroll()
        {
            if (!PageLayout) return;
            _pointerScrolled = true;
            _snapping = false;
            _lastScrollAt = SettingsPreview.Now;
        }

        /// <summary>
        /// A drag moves the list like a scroll; letting go restarts the idle timer.
        /// </summary>
        public void OnListDrag(bool down)
        {
            _listDragged = down;
            if (down) OnPointerScroll();
            else _lastScrollAt = SettingsPreview.Now;
        }

        /// <summary>
        /// Holding the scrollbar moves the list too; no settle runs while it is held.
        /// </summary>
        public void OnScrollBarDown()
        {
            if (!PageLayout) return;
            _barHeld = true;
            _pointerScrolled = true;
            _snapping = false;
            _lastScrollAt = SettingsPreview.Now;
        }

        public void OnScrollBarUp()
        {
            _barHeld = false;
            _lastScrollAt = SettingsPreview.Now;
        }

        /// <summary>
        /// The list moved. The cues follow every move; a move this screen did not write
        /// stops a glide and restarts the idle timer.
        /// </summary>
        private void OnListMoved()
        {
            SyncScrollCues();

            var scroll = _scrolls[(int)CurrentTab];
            if (scroll == null) return;

            var written = Mathf.Abs(scroll.Offset - _snapWritten) < 0.01f;
            if (_snapping && !written) _snapping = false;
            if (_pointerScrolled && !written) _lastScrollAt = SettingsPreview.Now;
        }

        private void CancelSnap()
        {
            _snapping = false;
            _pointerScrolled = false;
            _listDragged = false;
            _barHeld = false;
        }

        /// <summary>The eased settle, timed by SnapGlide.</summary>
        public void TickScroll(float now)
        {
            if (!PageLayout) return;
            var scroll = _scrolls[(int)CurrentTab];
            if (scroll == null || scroll.Content == null) return;

            if (_snapping)
            {
                var age = now - _snapStart;
                var done = UiMotion.Done(SnapGlide, age);
                WriteOffset(scroll, done
                    ? _snapTo
                    : Mathf.LerpUnclamped(_snapFrom, _snapTo, UiMotion.Progress(SnapGlide, age)));
                if (done) _snapping = false;
                return;
            }

            if (!_pointerScrolled || _barHeld || _listDragged) return;
            if (now - _lastScrollAt < SnapIdleSeconds) return;

            _pointerScrolled = false;
            var target = SnapTargetFor(CurrentTab);
            if (Mathf.Abs(target - scroll.Offset) < 0.01f) return;

            if (UiMotion.Still) { WriteOffset(scroll, target); return; }

            _snapFrom = scroll.Offset;
            _snapTo = target;
            _snapStart = now;
            _snapping = true;
        }

        /// <summary>
        /// Light up the heading a jump lands on; Update returns it to its colour after
        /// SectionFlashSeconds.
        /// </summary>
        private void FlashHeading(RectTransform heading)
        {
            EndFlash();
            var text = heading != null ? heading.GetComponent<TextMeshProUGUI>() : null;
            if (text == null) return;
            text.color = UiTheme.Accent;
            FlashedHeading = text;
            _flashUntil = Time.unscaledTime + SectionFlashSeconds;
        }

        private void EndFlash()
        {
            if (FlashedHeading != null) FlashedHeading.color = UiTheme.TextDim;
            FlashedHeading = null;
        }

        /// <summary>
        /// A tab with a jump list, or with a preview that covers the panel or has a hero, takes
        /// the full column height; any other tab fits the panel to its help text.
        /// </summary>
        private void SizeHelpPanel()
        {
            if (HelpPanel == null) return;

            var fullHeight = _jumps[(int)CurrentTab] != null
                || (Preview != null && (Preview.Covers || SettingsPreview.HeroFor(CurrentTab, Platform) != default));
            var height = fullHeight ? _columnHeight : Mathf.Min(_columnHeight, HelpContentHeight);
            MenuPageFrame.Place(HelpPanel.Rect, 1304f, 112f, HelpWidth, height);
        }

        // -------- cues

        /// <summary>Updates the fades, the MORE cues and the active section. Page only.</summary>
        public void SyncScrollCues()
        {
            if (!PageLayout) return;
            var scroll = _scrolls[(int)CurrentTab];
            if (scroll == null) return;

            if (scroll.FadeBottom != null)
            {
                // The bottom fade shows only once the list is scrolled and has more below.
                var fadeOn = ListGoesOnBelow(CurrentTab) && scroll.Offset > 0.5f;
                if (scroll.FadeBottom.gameObject.activeSelf != fadeOn) scroll.FadeBottom.gameObject.SetActive(fadeOn);
            }

            // The bottom cue says whether the list goes on below the window.
            var below = ListGoesOnBelow(CurrentTab);
            if (MoreBelow != null && MoreBelow.gameObject.activeSelf != below) MoreBelow.gameObject.SetActive(below);

            // The upper cue replaces the list's own top fade.
            var above = ListScrolled(CurrentTab);
            if (MoreAbove != null && MoreAbove.gameObject.activeSelf != above) MoreAbove.gameObject.SetActive(above);
            if (scroll.FadeTop != null && scroll.FadeTop.gameObject.activeSelf)
                scroll.FadeTop.gameObject.SetActive(false);

            MarkActiveSection(CurrentTab);

            if (Preview != null) Preview.OnListScrolled(above);
        }

        /// <summary>MORE ABOVE's rule: the offset left the top of the window.</summary>
        public bool ListScrolled(SettingsTab tab)
        {
            var scroll = _scrolls[(int)tab];
            return scroll != null && scroll.Offset > 0.5f;
        }

        /// <summary>
        /// The last heading that has reached the active line near the top of the window,
        /// in the order the tab lists them: -1 on a tab without headings.
        /// </summary>
        public int ActiveSection(SettingsTab tab)
        {
            var view = _views[(int)tab];
            var scroll = _scrolls[(int)tab];
            if (view == null || scroll == null || view.SectionHeadings.Count == 0) return -1;
            return ActiveSectionAt(view.SectionHeadings, scroll.Offset);
        }

        /// <summary>
        /// The last of the content-local headings that sits within ActiveSectionLine, plus
        /// half a pixel, of the window's top at <paramref name="offset"/>.
        /// </summary>
        public static int ActiveSectionAt(IList<RectTransform> headings, float offset)
        {
            var section = 0;
            for (var i = 0; i < headings.Count; i++)
                if (-headings[i].anchoredPosition.y - offset <= ActiveSectionLine + 0.5f) section = i;
            return section;
        }

        /// <summary>Mark the jump button whose section is showing.</summary>
        private void MarkActiveSection(SettingsTab tab)
        {
            var buttons = _jumpButtons[(int)tab];
            var bars = _jumpBars[(int)tab];
            if (buttons == null || bars == null) return;

            var section = ActiveSection(tab);
            if (section == _activeSection[(int)tab]) return;
            _activeSection[(int)tab] = section;
            for (var i = 0; i < buttons.Count; i++)
            {
                var active = i == section;

                if (buttons[i].Button is UiButton element) element.On = active;
                if (i < bars.Count && bars[i].gameObject.activeSelf != active) bars[i].gameObject.SetActive(active);
            }
        }

        /// <summary>Tests only: the section the page is showing at rest, -1 if none.</summary>
        public int MarkedSection(SettingsTab tab) => _activeSection[(int)tab];

        /// <summary>The hint a tab has at rest.</summary>
        public static string HintFor(SettingsTab tab) =>
            tab == SettingsTab.Controls ? ControlsHint : PanelHint;

        /// <summary>What the help panel says when no setting is under the pointer.</summary>
        public static string RestingHelp(SettingsTab tab)
        {
            switch (tab)
            {
                case SettingsTab.General:
                    return "Your field of view, how the mouse turns you, what the HUD shows, and accessibility.";
                case SettingsTab.Video: return "How the game is drawn, and how fast it can run.";
                case SettingsTab.Audio: return "A volume for each kind of sound, all under MASTER. TEST SOUND plays one at the levels you set.";
                default: return "Every key the game reads, grouped by what it does. HOLD works while you keep the key down; TOGGLE switches on and off.";
            }
        }

        // -------- lifecycle

        /// <summary>Shows the screen and re-reads the current tab from prefs.</summary>
        public void Show()
        {
            gameObject.SetActive(true);
            Refresh();
        }

        /// <summary>Shows the screen on a specific tab.</summary>
        public void Show(SettingsTab tab)
        {
            gameObject.SetActive(true);
            SelectTab(tab);
        }

        public void Hide()
        {
            Prefs.Save();
            gameObject.SetActive(false);
        }

        /// <summary>Re-read every row of the current tab from its pref.</summary>
        public void Refresh()
        {
            _views[(int)CurrentTab].Refresh();
            if (_focused != null) ShowHelp(_focused);
            else if (Preview != null) Preview.Refresh();
        }

        // -------- input

        private void Update()
        {
            if (FlashedHeading != null && Time.unscaledTime >= _flashUntil) EndFlash();
            TickScroll(SettingsPreview.Now);
            if (_ui == null) return;
            var kb = Keyboard.current;
            if (kb == null || _ui.HasOpenModal || SettingsRebindCapture.TakesKeys) return;
            if (kb.qKey.wasPressedThisFrame) Tabs.Step(-1);
            else if (kb.eKey.wasPressedThisFrame) Tabs.Step(1);
        }

        // -------- ISettingsRowHost

        public void BeforeRowChange(SettingDef def)
        {
            if (IsDisplayKey(def.Key))
            {
                _displayBefore = DisplaySettings.Capture();
                _haveDisplayBefore = true;
            }
        }

        public void AfterRowChange(SettingDef def)
        {
            _views[(int)CurrentTab].Refresh();
            if (_focused != null) ShowHelp(_focused);
            else if (Preview != null) Preview.Refresh();

            // A display row was just written. Offer the revert against the capture taken before it.
            if (IsDisplayKey(def.Key) && _haveDisplayBefore)
            {
                _haveDisplayBefore = false;
                OfferRevert(_displayBefore);
            }
        }

        public void RowFocused(SettingDef def)
        {
            if (def == _focused) return;
            SetBacking(_focused, false);
            _focused = def;
            SetBacking(def, true);
            ShowHelp(def);
        }

        // -------- display revert

        /// <summary>
        /// Only the display mode and resolution rows offer the revert countdown.
        /// </summary>
        private static bool IsDisplayKey(string key)
        {
            return key == "solrivio.display.mode" || key == "solrivio.display.width"
                || key == "solrivio.display.height";
        }

        private void OfferRevert(DisplaySettings.Snapshot before)
        {
            var now = DisplaySettings.Capture();
            if (now.Mode == before.Mode && now.Width == before.Width && now.Height == before.Height) return;
            if (!VideoSettings.LastDisplayChangeApplied) return;

            Countdown = UiModal.Countdown(_ui, "KEEP THESE DISPLAY SETTINGS?",
                "If the screen looks wrong, wait: it goes back to how it was in 10 seconds.",
                10f, "KEEP", "REVERT", () => Prefs.Save(), () =>
                {
                    DisplaySettings.Restore(before);
                    Prefs.Save();
                    Refresh();
                });
        }

        private void ShowHelp(SettingDef def)
        {
            string title;
            string text;
            if (def == null) { title = TabLabels[(int)CurrentTab]; text = RestingHelp(CurrentTab); }
            else { title = def.Label; text = DisabledReason(def) ?? def.Help; }

            if (HelpTitle != null)
            {
                HelpTitle.SetText(title);
                HelpBody.SetText(text);
                if (HelpHint != null) HelpHint.gameObject.SetActive(def == null && CurrentTab != SettingsTab.Controls);
                if (HelpPanel != null && HelpPanel.HeaderText != null)
                    HelpPanel.HeaderText.SetText(def == null ? HelpHeaderTab : HelpHeaderSetting);
            }
            else if (HelpLine != null)
            {
                // The hint strip has no headline: it shows the text on its own.
                var strip = def == null ? HintFor(CurrentTab) : text;
                HelpLine.Show(strip);
            }
            var shown = HelpShown;
            if (shown != null) shown(def);

            if (Preview != null) SizeHelpPanel();
        }

        /// <summary>
        /// Why a row is greyed out, or null when it is enabled.
        /// </summary>
        public static string DisabledReason(SettingDef def)
        {
            if (def == null || def.IsEnabled) return null;
            return OffReason(def);
        }

        /// <summary>
        /// The words a greyed row shows. Null for a row that has no enabled condition.
        /// </summary>
        public static string OffReason(SettingDef def)
        {
            if (def == null || def.Enabled == null) return null;

            if (def.Key == "solrivio.fpscap") return "Turn VSYNC off to set a frame limit.";
            if (def.Key == "solrivio.display.width") return SettingsRowView.ResolutionOffReason();
            if (def.Key == "solrivio.crosshair.colour") return CrosshairLook.ColourRowOffReason();
            if (def.Key == "solrivio.crosshair.style") return CrosshairLook.StyleRowOffReason();
            if (def.Key == "solrivio.ui.crosshairSize") return AccessibilitySettings.CrosshairSizeOffReason();
            return "Not available right now.";
        }

        private void SetBacking(SettingDef def, bool on)
        {
            if (def == null) return;
            var backing = _views[(int)CurrentTab].BackingFor(def.Key);
            if (backing != null)
                backing.color = new Color(1f, 1f, 1f, on ? RowHoverAlpha : 0f);
        }

        // -------- handlers

        private void OnBackPressed()
        {
            Prefs.Save();
            if (_onBack != null) _onBack();
        }

        private void OnResetPressed()
        {
            var tab = CurrentTab;
            if (tab == SettingsTab.Controls)
            {
                _ui.Confirm(ResetControlsTitle, ResetControlsBody, "RESET",
                    UiButtonStyle.Danger, () => ResetTab(tab));
                return;
            }

            var name = TabLabels[(int)tab];
            _ui.Confirm("RESET " + name + " SETTINGS?", "Every " + name + " setting goes back to its default.",
                "RESET", UiButtonStyle.Danger, () => ResetTab(tab));
        }

        public void ResetTab(SettingsTab tab)
        {
            if (tab == SettingsTab.Controls)
            {
                // The controls view resets its own bindings when it exists.
                var ctl = _views[(int)tab] != null ? _views[(int)tab].Controls : null;
                if (ctl != null) { ctl.ResetBindings(); return; }
                KeyBindings.ResetAll();
                Prefs.Save();
                return;
            }

            var before = DisplaySettings.Capture();
            SettingsCatalog.ResetTab(tab);
            Prefs.Save();
            Refresh();
            if (tab == SettingsTab.Video) OfferRevert(before);
        }

        // -------- shared bridges
        //
        // Reset and boot reach every setting through the catalog. These bridges stay where the
        // rest of the game looks for them.

        /// <summary>Push the saved video settings into the running game. No scene load.</summary>
        public static void ApplySaved()
        {
            VideoSettings.ApplyForMatch();
        }

        /// <summary>Sets the camera field of view through the catalog.</summary>
        public static void ApplyFov(float hfov)
        {
            var def = SettingsCatalog.Find("solrivio.fov");
            if (def != null) def.Write(hfov);
        }

        /// <summary>Sets the mouse sensitivity through the catalog.</summary>
        public static void ApplySensitivity(float sensitivity)
        {
            var def = SettingsCatalog.Find("solrivio.sens");
            if (def != null) def.Write(sensitivity);
        }

        /// <summary>Toggles shadows on the live player camera. Always off on WebGL.</summary>
        public static void ApplyShadows(bool on)
        {
            var runner = GameRunner.Instance;
            if (runner == null || runner.PlayerCamera == null || runner.PlayerCamera.Cam == null) return;
            var shadows = on && Application.platform != RuntimePlatform.WebGLPlayer;
            runner.PlayerCamera.Cam.GetUniversalAdditionalCameraData().renderShadows = shadows;
        }

        /// <summary>Toggles ambient occlusion on the live camera.</summary>
        public static void ApplyAmbientOcclusion(bool on) => VideoSettings.ApplyAmbientOcclusion(on);

        public static bool GetAmbientOcclusion()
        {
            var def = SettingsCatalog.Find(AmbientOcclusionPref);
            return def == null || def.Read() >= 0.5f;
        }

        /// <summary>True unless the stored display mode is windowed.</summary>
        public static bool GetFullscreen()
        {
            VideoSettings.EnsureMigrated();
            return DisplaySettings.StoredMode() != DisplaySettings.Windowed;
        }

        /// <summary>
        /// ON switches to fullscreen, OFF to a window. Does nothing on WebGL.
        /// </summary>
        public static void ApplyFullscreen(bool on)
        {
            if (Application.platform == RuntimePlatform.WebGLPlayer) return;
            DisplaySettings.ApplyMode(on ? DisplaySettings.Borderless : DisplaySettings.Windowed);
        }

        /// <summary>The stored graphics tier, 0..3.</summary>
        public static int GetQualityTier() => QualityTiers.StoredTier();

        /// <summary>
        /// MSAA sample count.
        /// </summary>
        public static void ApplyMsaa(int samples) => VideoSettings.ApplyMsaa(samples);

        /// <summary>
        /// Render resolution as a fraction of the display.
        /// </summary>
        public static void ApplyRenderScale(float scale) => VideoSettings.ApplyRenderScale(scale);

        /// <summary>
        /// The index of a stored difficulty in DifficultyValues. Anything else resolves to NORMAL.
        /// </summary>
        public static int DifficultyIndex(string difficulty)
        {
            for (var i = 0; i < DifficultyValues.Length; i++)
            {
                if (DifficultyValues[i] == difficulty) return i;
            }

            return 1;
        }

        /// <summary>Launch switches the full-screen control must not fight.</summary>
        public static bool WindowModeForcedOnCommandLine()
        {
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                if (arg == "-screen-fullscreen" || arg == "--bench" || arg == "--photo") return true;
            }

            return false;
        }
    }
}
