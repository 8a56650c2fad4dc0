/*
 * Builds and drives a tabbed menu of single-player match settings. Build creates four pages under
 * a tab bar. It fills them with stepper rows for mode, map, bot count, difficulty and class, plus
 * two read-only rows for the score and time limits. It then loads the saved values without
 * notifying and shows the first tab. A stepper click flows from its MenuOptionRow into the owning
 * MatchSettingsRow's Index and OnChange, and Pick turns that into a write to MatchSettings, a
 * save, a repaint of the read-only rows and the Changed event.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// One settings line holding a single index into Options and pushing it to whichever control
    /// the row owns: a stepper, a toggle, a segmented bar, or a bare value text for read-only rows.
    /// </summary>
    public sealed class MatchSettingsRow
    {
        public RectTransform   Rect;
        public TextMeshProUGUI Label;
        public TextMeshProUGUI Value;
        public MenuButton      Prev, Next;
        public Image           PrevChevron;
        public Image           NextChevron;
        public MenuOptionRow   Stepper;
        public MenuToggle      Toggle;
        public MenuSegmented   Segmented;
        public string[] Options;
        public Image    MarkDot;
        public Action<int> OnChange;

        /// <summary>
        /// Whether the row shows as changed; only Mark sets it, and PaintMark mirrors it onto
        /// MarkDot.
        /// </summary>
        public bool Marked { get; private set; }

        /// <summary>
        /// Starts at -1 so the first Set counts as a change even for index 0.
        /// </summary>
        public int Index = -1;

        /// <summary>
        /// True for readout rows, which own no stepper, toggle or segmented control.
        /// </summary>
        public bool Locked => Stepper == null && Toggle == null && Segmented == null;

        public RectTransform ControlRect
        {
            get
            {
                // Returns the first control found, checked in the order stepper, toggle switch,
                // segmented bar; a row with none falls back to its value text.
                if (Stepper != null) return Stepper.Rect;
                if (Toggle != null && Toggle.Switch != null) return Toggle.Switch.Rect;
                if (Segmented != null) return Segmented.Rect;
                return Value != null ? Value.rectTransform : null;
            }
        }

        public void Step(int delta)
        {
            // Stepping past either end is clamped by Set: Step(-1) at index 0 asks for -1, clamps
            // back to 0, sees no change and so raises nothing.
            Set(Index + delta, true);
        }

        public void Set(int index, bool notify)
        {
            // Rows without options, such as readouts, ignore Set entirely and keep their index.
            if (Options == null || Options.Length == 0) return;
            // Out-of-range picks land on the nearest end, e.g. index 15 on the twelve bot options
            // becomes 11.
            int next = Mathf.Clamp(index, 0, Options.Length - 1);
            // Measured before Index is overwritten, so OnChange only fires for a real move.
            bool changed = next != Index;
            Index = next;

            if (Stepper != null)
            {
                Stepper.Options = Options;
                Stepper.Set(Index, false);
            }
            else if (Toggle != null)
            {
                // A toggle row treats index 1 as on and any other index as off.
                Toggle.Set(Index == 1, false);
                // Value is re-pointed at the control's own text so later SetText and PaintMark
                // calls reach the label actually on screen.
                Value = Toggle.Value;
            }
            else if (Segmented != null)
            {
                Segmented.Set(Index, false);
                // The segment label at the new index becomes this row's Value.
                Value = Segmented.Segments[Index].Label;
            }
            else if (Value != null)
            {
                Value.SetText(Options[Index]);
            }

            PaintMark();
            // Runs only when the caller asked for notification and the index moved, which is how
            // the panel's silent loads avoid saving and raising Changed.
            if (notify && changed) OnChange?.Invoke(Index);
        }

        public void SetText(string value)
        {
            // A null string clears the text rather than being passed through.
            if (Value != null) Value.SetText(value ?? "");
        }

        public void Mark(bool changed)
        {
            Marked = changed;
            PaintMark();
        }

        public bool TintsValue => false;

        public static Color ValueColourFor(bool live)
        {
            if (!live) return UiTheme.TextMute;
            return UiTheme.Text;
        }

        private void PaintMark()
        {
            // The dot follows Marked even when the row has no value text.
            if (MarkDot != null) MarkDot.enabled = Marked;
            if (Value == null) return;
            // Segmented and toggle rows leave the value colour to their controls; a toggle
            // repaints itself instead.
            if (Segmented != null) return;
            if (Toggle != null)
            {
                Toggle.Paint();
                return;
            }
            // A disabled stepper keeps whatever colour it already has.
            if (Stepper != null && !Stepper.Enabled) return;
            Value.color = ValueColourFor(true);
        }

        public void HoldMark() { }
    }

    public sealed class MatchSettingsMarkLook : MonoBehaviour
    {
        /// <summary>
        /// Not serialised, so it must be assigned in code after the component is added.
        /// </summary>
        [NonSerialized] public MatchSettingsRow Row;

        private void LateUpdate()
        {
            if (Row != null) Row.HoldMark();
        }
    }

    public sealed class MatchSettingsScaleWatch : MonoBehaviour
    {
        /// <summary>
        /// Set by MatchSettingsPanel.Build right after the component is added to the panel's root.
        /// </summary>
        [NonSerialized] public MatchSettingsPanel Panel;

        private void LateUpdate()
        {
            // Runs once per frame after Update; FollowCanvasScale itself returns early unless the
            // canvas scale has changed.
            if (Panel != null) Panel.FollowCanvasScale();
        }
    }

    public sealed class MatchSettingsFoot
    {
        public RectTransform   Rect;
        public Image           Card;
        public TextMeshProUGUI Title;
        public TextMeshProUGUI Text;
        public float           TextRoom;
        public float           TextWidth;
        public float           Top;

        public RectTransform   Legend;
        public Image           LegendDot;
        public TextMeshProUGUI LegendText;
    }
}

namespace Solrivio.Game
{
    /// <summary>
    /// The match's settings as a tabbed panel: MATCH (mode and map), RULES (what wins and when it ends),
    /// BOTS (how many and how good) and LOADOUT (the class). The play page builds it for a single-player
    /// match; every pick is written to <see cref="MatchSettings"/> and raises <see cref="Changed"/>.
    /// </summary>
    public sealed class MatchSettingsPanel
    {
        /// <summary>The tabs' words in a page variant (`play:bots`), in MatchSettingsTab order.</summary>
        public static readonly string[] TabNames = { "match", "rules", "bots", "loadout" };
        /// <summary>
        /// Same order as TabNames and the pages array, so a tab index selects both its label and
        /// its page.
        /// </summary>
        public static readonly string[] TabLabels = { "MATCH", "RULES", "BOTS", "LOADOUT" };

        public const float TabsHeight = 56f;
        public const float RowHeight = 64f;
        public const float RowGap = 8f;
        public const int RowsPerTab = 2;
        /// <summary>
        /// The bot stepper offers 0 to MaxBots, giving MaxBots + 1 options whose index equals the
        /// bot count.
        /// </summary>
        public const int MaxBots = 11;

        public RectTransform Rect { get; private set; }
        public MenuPanel Panel { get; private set; }
        public MenuTabs Tabs { get; private set; }
        public MatchSettingsRole Role { get; private set; }
        /// <summary>The config the limits are read from, loaded with the settings.</summary>
        public GameConfig LoadedConfig { get; private set; }

        public MatchSettingsRow ModeRow { get; private set; }
        public MatchSettingsRow MapRow { get; private set; }
        public MatchSettingsRow ScoreRow { get; private set; }
        public MatchSettingsRow TimeRow { get; private set; }
        public MatchSettingsRow BotsRow { get; private set; }
        public MatchSettingsRow DifficultyRow { get; private set; }
        public MatchSettingsRow ClassRow { get; private set; }

        /// <summary>Raised after any pick.</summary>
        public event Action Changed;

        /// <summary>
        /// One page per tab, indexed like TabNames; ShowTab keeps exactly one active.
        /// </summary>
        readonly RectTransform[] _pages = new RectTransform[TabNames.Length];
        /// <summary>
        /// Last canvas scale applied to the tab row; -1 makes the first call with a real scale
        /// factor apply the insets.
        /// </summary>
        float _scale = -1f;

        public string Mode
        {
            // The row index is clamped again so a stale or -1 index still maps to a valid mode
            // code.
            get { return MatchSettings.ModeCodes[Mathf.Clamp(ModeRow.Index, 0, MatchSettings.ModeCodes.Length - 1)]; }
        }

        public string Map
        {
            get { return MapCatalog.Scenes[Mathf.Clamp(MapRow.Index, 0, MapCatalog.Count - 1)]; }
        }

        public int Bots
        {
            // Before the bots row has been set its Index is -1, which reads here as 0 bots.
            get { return Mathf.Max(0, BotsRow.Index); }
        }

        /// <summary>The panel's height for a role: its header, the tab bar and the rows of one tab.</summary>
        public static float HeightFor(MatchSettingsRole role)
        {
            // The role is not used in the sum. With the constants above this is HeaderHeight + 2 ×
            // Padding + 209: one extra unit, 56 for the tabs, an 8 gap, and two rows of 64 + 8.
            return MenuPanel.HeaderHeight + 1f + 2f * MenuPanel.Padding + TabsHeight + RowGap
                + RowsPerTab * (RowHeight + RowGap);
        }

        public static bool TryTabOf(string word, out MatchSettingsTab tab)
        {
            // Null and padded or upper-case words are normalised first, so "  Bots " finds index 2
            // and null looks up an empty word.
            int i = Array.IndexOf(TabNames, (word ?? "").Trim().ToLowerInvariant());
            // An unknown word still yields Match in the out value, but the method returns false.
            tab = i >= 0 ? (MatchSettingsTab)i : MatchSettingsTab.Match;
            return i >= 0;
        }

        /// <summary>The score that wins a mode under a config.</summary>
        public static int ScoreLimitFor(string mode, GameConfig loaded)
        {
            // With no config passed, one is loaded from the store on each call.
            return MatchSettings.RulesFor(mode).ScoreLimit(loaded != null ? loaded : ConfigStore.Load());
        }

        /// <summary>"30 KILLS", "75 TEAM KILLS", "65 CONFIRMS".</summary>
        public static string ScoreText(string mode, int scoreLimit)
        {
            // The unit comes from the resolved rules' code, so the unit matches the rules that
            // RulesFor picked for this mode.
            return scoreLimit + " " + ScoreUnitFor(MatchSettings.RulesFor(mode).Code);
        }

        /// <summary>What a mode counts toward its limit.</summary>
        public static string ScoreUnitFor(string modeCode)
        {
            // An unknown code falls back to the default rules rather than failing.
            ModeRules rules = ModeRules.ForCode(modeCode) ?? ModeRules.Default;
            // Tags are checked before teams, so a tag mode reads CONFIRMS even if it also has
            // teams.
            if (rules.UsesTags) return "CONFIRMS";
            return rules.HasTeams ? "TEAM KILLS" : "KILLS";
        }

        public static MatchSettingsPanel Build(MenuUi ui, RectTransform parent, MatchSettingsRole role)
        {
            var p = new MatchSettingsPanel { Role = role };
            p.Panel = ui.MakePanel(parent, "Match Settings", "MATCH SETTINGS");
            p.Rect = p.Panel.Rect;
            RectTransform body = p.Panel.Body;
            // Tab clicks route to ShowTab with the clicked index cast to a tab.
            p.Tabs = ui.MakeTabs(body, "Match Settings", TabLabels, i => p.ShowTab((MatchSettingsTab)i), true);
            MenuUi.Row(p.Tabs.Rect, 0f, TabsHeight);
            for (int t = 0; t < TabNames.Length; t++)
            {
                p._pages[t] = ui.MakeGroup(body, "Tab " + TabLabels[t]);
                // Each page starts below the tab bar and its gap, so its rows never overlap the
                // tabs.
                p._pages[t].offsetMax = new Vector2(0f, -(TabsHeight + RowGap));
            }

            string[] modes = new string[MatchSettings.ModeCodes.Length];
            // Mode options are the rules' titles, listed in ModeCodes order, so a row index maps
            // straight back to a code in the Mode property.
            for (int i = 0; i < modes.Length; i++) modes[i] = MatchSettings.RulesFor(MatchSettings.ModeCodes[i]).Title;
            p.ModeRow = p.Stepper(ui, p._pages[0], 0, "Mode", "MODE", modes);
            p.MapRow = p.Stepper(ui, p._pages[0], 1, "Map", "MAP", MapCatalog.Titles);
            p.ScoreRow = p.Readout(ui, p._pages[1], 0, "Score", "FIRST TO");
            p.TimeRow = p.Readout(ui, p._pages[1], 1, "Time", "TIME LIMIT");
            string[] bots = new string[MaxBots + 1];
            for (int i = 0; i <= MaxBots; i++) bots[i] = i.ToString();
            p.BotsRow = p.Stepper(ui, p._pages[2], 0, "Bots", "BOTS", bots);
            p.DifficultyRow = p.Stepper(ui, p._pages[2], 1, "Difficulty", "DIFFICULTY", SettingsScreen.DifficultyLabels);
            p.ClassRow = p.Stepper(ui, p._pages[3], 0, "Class", "CLASS", ClassCatalog.Titles);

            // Callbacks are attached after all rows exist and before LoadFromSettings; since that
            // load passes notify false, it never triggers a save here.
            p.ModeRow.OnChange = i => p.Pick(() => MatchSettings.Mode = p.Mode);
            p.MapRow.OnChange = i => p.Pick(() => MatchSettings.Map = p.Map);
            p.BotsRow.OnChange = i => p.Pick(() => MatchSettings.BotCount = p.Bots);
            // The difficulty value is looked up by index in the values list, which must stay
            // parallel to DifficultyLabels.
            p.DifficultyRow.OnChange = i => p.Pick(() => MatchSettings.Difficulty = SettingsScreen.DifficultyValues[i]);
            p.ClassRow.OnChange = i => p.Pick(() => MatchSettings.ClassIndex = MatchSettings.SanitiseClass(i));

            p.Rect.gameObject.AddComponent<MatchSettingsScaleWatch>().Panel = p;
            // Loading runs before ShowTab so the first visible page already shows the saved
            // values.
            p.LoadFromSettings();
            p.ShowTab(MatchSettingsTab.Match);
            return p;
        }

        /// <summary>
        /// Builds a row with a left label taking 40% of the width and a stepper on the rest, with
        /// Prev and Next buttons each RowHeight wide at either edge.
        /// </summary>
        MatchSettingsRow Stepper(MenuUi ui, RectTransform page, int slot, string name, string label, string[] options)
        {
            var row = new MatchSettingsRow { Options = options };
            row.Rect = ui.MakeGroup(page, name + " Row");
            // Slot n sits n × (RowHeight + RowGap) down its page, e.g. slot 1 at 72.
            MenuUi.Row(row.Rect, slot * (RowHeight + RowGap), RowHeight);
            row.Label = ui.MakeText(row.Rect, "Label", 22f, TextAlignmentOptions.Left, UiTheme.Text, label);
            MenuUi.Slice(row.Label.rectTransform, 0f, 0.4f, 0f, 0f);

            var stepper = new MenuOptionRow { Label = row.Label, Options = options };
            stepper.Rect = ui.MakeGroup(row.Rect, "Stepper");
            MenuUi.Slice(stepper.Rect, 0.4f, 1f, 0f, 0f);
            stepper.Track = ui.MakeImage(stepper.Rect, "Track", UiTheme.Stroke, false);
            stepper.Prev = ui.MakeButton(stepper.Rect, "Prev", "", () => stepper.Step(-1), UiButtonStyle.Ghost);
            MenuUi.At(stepper.Prev.Rect, Vector2.zero, new Vector2(0f, 1f), Vector2.zero, new Vector2(RowHeight, 0f));
            stepper.PrevChevron = ui.MakeImage(stepper.Prev.Rect, "Chevron", UiTheme.TextDim, false);
            UiSprites.Apply(stepper.PrevChevron, UiSprites.ChevronL);
            stepper.Next = ui.MakeButton(stepper.Rect, "Next", "", () => stepper.Step(1), UiButtonStyle.Ghost);
            MenuUi.At(stepper.Next.Rect, new Vector2(1f, 0f), new Vector2(1f, 1f), Vector2.zero, new Vector2(RowHeight, 0f));
            stepper.NextChevron = ui.MakeImage(stepper.Next.Rect, "Chevron", UiTheme.TextDim, false);
            UiSprites.Apply(stepper.NextChevron, UiSprites.ChevronR);
            stepper.Prev.OwnCue = true;
            stepper.Next.OwnCue = true;
            stepper.Value = ui.MakeText(stepper.Rect, "Value", 22f, TextAlignmentOptions.Center, UiTheme.Text, "");
            // The value text fills the space between the two buttons by insetting RowHeight from
            // each side.
            stepper.Value.rectTransform.offsetMin = new Vector2(RowHeight, 0f);
            stepper.Value.rectTransform.offsetMax = new Vector2(-RowHeight, 0f);
            stepper.Slide = UiValueSlide.On(stepper.Value.rectTransform);
            // A stepper change updates the row's index first, so handlers reading the row's
            // properties during OnChange see the new pick.
            stepper.OnChange = i => { row.Index = i; row.OnChange?.Invoke(i); };
            row.Stepper = stepper;
            // The row shares the stepper's controls so Set and PaintMark work on the same objects.
            row.Value = stepper.Value;
            row.Prev = stepper.Prev;
            row.Next = stepper.Next;
            row.PrevChevron = stepper.PrevChevron;
            row.NextChevron = stepper.NextChevron;
            return row;
        }

        MatchSettingsRow Readout(MenuUi ui, RectTransform page, int slot, string name, string label)
        {
            // A readout has no options and no control, so it is Locked and Set ignores it; it is
            // only written through SetText.
            var row = new MatchSettingsRow();
            row.Rect = ui.MakeGroup(page, name + " Row");
            MenuUi.Row(row.Rect, slot * (RowHeight + RowGap), RowHeight);
            row.Label = ui.MakeText(row.Rect, "Label", 22f, TextAlignmentOptions.Left, UiTheme.Text, label);
            MenuUi.Slice(row.Label.rectTransform, 0f, 0.4f, 0f, 0f);
            row.Value = ui.MakeText(row.Rect, "Value", 22f, TextAlignmentOptions.Center, UiTheme.TextDim, "");
            // The RowHeight insets line the readout's value up with stepper values, which sit
            // between two RowHeight-wide buttons.
            MenuUi.Slice(row.Value.rectTransform, 0.4f, 1f, RowHeight, RowHeight);
            return row;
        }

        void Pick(Action write)
        {
            // The write runs first so Save and the repainted readouts both reflect the new pick
            // before listeners hear Changed.
            write();
            MatchSettings.Save();
            PaintRules();
            if (Changed != null) Changed();
        }

        /// <summary>Every row from the saved settings, silently.</summary>
        public void LoadFromSettings()
        {
            // The config is reloaded first because PaintRules reads LoadedConfig for the score
            // limit.
            LoadedConfig = ConfigStore.Load();
            // A saved mode not found in ModeCodes gives -1, which becomes the first mode.
            ModeRow.Set(Mathf.Max(0, Array.IndexOf(MatchSettings.ModeCodes, MatchSettings.Mode)), false);
            MapRow.Set(Mathf.Max(0, MapCatalog.IndexOf(MatchSettings.Map)), false);
            // Every row is set with notify false, so loading neither saves nor raises Changed.
            BotsRow.Set(Mathf.Clamp(MatchSettings.BotCount, 0, MaxBots), false);
            DifficultyRow.Set(SettingsScreen.DifficultyIndex(MatchSettings.Difficulty), false);
            ClassRow.Set(MatchSettings.SanitiseClass(MatchSettings.ClassIndex), false);
            PaintRules();
        }

        void PaintRules()
        {
            // The score readout follows the mode row, which is why Pick repaints after every
            // write.
            ScoreRow.SetText(ScoreText(Mode, ScoreLimitFor(Mode, LoadedConfig)));
            // Seconds become whole minutes, e.g. 600 seconds shows "10 MIN".
            TimeRow.SetText(Mathf.RoundToInt(MatchOptions.TimeLimitSeconds / 60f) + " MIN");
        }

        /// <summary>Bring a tab forward; the tab bar follows without a cue.</summary>
        public void ShowTab(MatchSettingsTab tab)
        {
            // An out-of-range tab value is clamped to the first or last page.
            int index = Mathf.Clamp((int)tab, 0, _pages.Length - 1);
            for (int i = 0; i < _pages.Length; i++) _pages[i].gameObject.SetActive(i == index);
            // The bar is only re-selected when it shows another tab.
            if (Tabs.Index != index) Tabs.Select(index, false);
        }

        /// <summary>Keep the tab bar clear of its Q / E caps when the canvas scale re-sizes them.</summary>
        public void FollowCanvasScale()
        {
            // Without both key caps there is nothing to keep clear of, so nothing is re-fitted.
            if (Tabs == null || Tabs.PrevKey == null || Tabs.NextKey == null) return;
            Canvas canvas = Rect.GetComponentInParent<Canvas>();
            float scale = canvas != null ? canvas.scaleFactor : 1f;
            if (scale == _scale) return;
            _scale = scale;
            // The tab buttons' shared parent is the row being inset; with no tabs there is nothing
            // to move.
            RectTransform row = Tabs.Tabs.Length > 0 ? Tabs.Tabs[0].Rect.parent as RectTransform : null;
            if (row == null) return;
            // Each side is inset by its key cap's width plus 12, so the tabs stay between the Q
            // and E caps at any scale.
            row.offsetMin = new Vector2(Tabs.PrevKey.Block.Width + 12f, 0f);
            row.offsetMax = new Vector2(-(Tabs.NextKey.Block.Width + 12f), 0f);
        }
    }
}
