using System;
using System.Text;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// CLASSES - the seven loadouts. The list on the left is a real chooser: clicking a
    /// class, or pressing 1 to 7, puts it on the two gun panels. ENTER or Equip makes it the
    /// class you spawn with and goes back to the play page.
    /// </summary>
    public sealed class ClassesPage : IUiPage
    {
        public const string PageName = "classes";
        private const float Gutter = 24f;
        private UiPageStack _stack;
        private GameConfig _config;
        private MenuUi _ui;
        // Set by Equip; the next tick returns to the play page. Cleared on show and hide.
        private bool _returnPending;
        // The Enter that opened this page must not also equip on the first tick.
        private bool _firstTickAfterShow;
        /// <summary>
        /// Whether ANY modal was open when the previous tick ran. The Enter that closes a
        /// modal has to be swallowed, or it reaches <see cref="TickEnter"/> as this page's Equip.
        /// </summary>
        private bool _modalLastTick;
        private string[] _equipLabels;

        public string Name {
            get { return PageName; }
        }

        /// <summary>The page's root, in stage coordinates.</summary>
        public RectTransform Root { get; private set; }

        /// <summary>The seven class rows, in catalogue order; index 0..6 are keys 1..7.</summary>
        public MenuButton[] ClassRows { get; private set; }

        /// <summary>
        /// One "EQUIPPED" caption per class row, parented INSIDE that row's button, in
        /// catalogue order. Only the equipped class's caption is shown.
        /// </summary>
        public TextMeshProUGUI[] EquippedCaptions { get; private set; }

        /// <summary>The line under the class list. Null: the list carries no note.</summary>
        public TextMeshProUGUI ListNote { get; private set; }

        /// <summary>The class list's own panel.</summary>
        public MenuPanel ListPanel { get; private set; }

        public GunPanel Primary { get; private set; }

        public GunPanel Secondary { get; private set; }

        /// <summary>The grenade key now in force, relabelled from its binding on every open.</summary>
        public MenuKeycap FragKey { get; private set; }

        public MenuKeycap FlashKey { get; private set; }

        public MenuKeycap KnifeKey { get; private set; }

        public MenuButton Back { get; private set; }

        /// <summary>The bottom-right action: equips the shown class.</summary>
        public MenuButton Equip { get; private set; }

        public UiTooltipLine HelpLine { get; private set; }

        public const float ListWidth = 416f;

        private const float ListRowGap = 8f;

        public const float ListRowHeight = 88f;

        private const float StripHeight = 64f;

        private const float GunPanelHeight = 664f;

        public const float CardHeight = 220f;
        public const float CardWidth = 440f;
        private const float NameTop = 232f, NameHeight = 36f;
        private const float DescriptionTop = 272f, DescriptionHeight = 56f;
        private const float BarsTop = 340f, BarHeight = 24f, BarGap = 6f;
        public const float KillCaptionGap = 16f;
        private const float KillCaptionHeight = 24f;
        private const float KillLineHeight = 24f;

        /// <summary>
        /// The one line per gun: how many shots to kill at each point, and how long that takes.
        /// </summary>
        public const string KillCaption = "TIME TO KILL", KillSeparator = "  ·  ";

        public const string StockWord = "STOCK", KillCaptionStock = "TIME TO KILL  ·  STOCK";

        public const string ChooseNote = "CHOOSE YOUR CLASS ON THE PLAY SCREEN";

        public const string EquippedWord = "EQUIPPED";
        public const float EquippedBaselineLift = 2f;

        public const float PlateSweepAlpha = 0.06f;

        public const float GunsmithButtonWidth = 196f;
        public const float GunsmithButtonHeight = 44f;
        public const string GunsmithLabel = "GUNSMITH";

        /// <summary>What the kit line reads while kits are locked to their defaults.</summary>
        public const string LockedKitWord = "DEFAULT KIT";

        private static Sprite[] _cards;
        private static bool[] _cardTried;
        private string[] _killLines;

        /// <summary>The class the panels show.</summary>
        public int Shown { get; private set; }

        /// <summary>The gunsmith this page opened, while it is open.</summary>
        public GunsmithPanel OpenGunsmith { get; private set; }

        private static readonly float Inset = 0f;
        private static readonly float GunsX = Inset + ListWidth + Gutter;
        private static readonly float GunPanelWidth = (1792f - Inset - GunsX - Gutter) * 0.5f;

        public static readonly BlockKeycapBinding FragBinding = BlockKeycapBinding.ForAction("frag");

        public static readonly BlockKeycapBinding FlashBinding = BlockKeycapBinding.ForAction("flash");

        public static readonly BlockKeycapBinding KnifeBinding = BlockKeycapBinding.ForAction("slot.3");

        private static readonly Key[] NumberKeys = {
            Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7
        };

        private readonly StringBuilder _text = new StringBuilder(96);

        private void RelabelKeys() {
            SetKey(FragKey, FragBinding.Label);
            SetKey(FlashKey, FlashBinding.Label);
            SetKey(KnifeKey, KnifeBinding.Label);
        }

        /// <summary>Writes a key's label, and thereby its plate, doing nothing when it has not changed.</summary>
        private static void SetKey(MenuKeycap k, string key) {
            if (k == null || k.Key == null) return;
            key = key ?? ""; // SetText(null) renders NOTHING, the same as never having moved.
            if (k.Key.text == key) return;
            k.Key.SetText(key);
            float w = Mathf.Max(44f, k.Key.GetPreferredValues(key).x + 16f);
            if (k.Cap != null) k.Cap.rectTransform.sizeDelta = new Vector2(w, k.Cap.rectTransform.sizeDelta.y);
            if (k.Label != null) k.Label.rectTransform.offsetMin = new Vector2(w + 12f, k.Label.rectTransform.offsetMin.y);
        }

        public void Build(MenuUi ui, RectTransform stage, UiPageStack stack)
        {
            _ui = ui;
            _stack = stack;
            _config = ConfigStore.Load();
            Root = ui.MakeGroup(stage, "Page Classes");
            MenuUi.Stretch(Root);
            MenuPageFrame.Title(ui, Root, "CLASSES");
            MenuPageFrame.Subtitle(ui, Root, "SEVEN CLASSES  ·  THE SAME IN EVERY MODE AND ON BOTH TEAMS");
            BuildList(ui);
            Primary = BuildGunPanel(ui, "Primary", "PRIMARY", GunsX);
            Secondary = BuildGunPanel(ui, "Secondary", "SECONDARY", GunsX + GunPanelWidth + Gutter);
            BuildStrip(ui);
            Back = MenuPageFrame.FooterBack(ui, Root, () => _stack.Pop());
            Back.Help = "BACK TO WHERE YOU CAME FROM";
            Equip = MenuPageFrame.FooterRight(ui, Root, "Equip", EquipLabel(0), UiButtonStyle.Primary, EquipShown);
            Equip.Label.rectTransform.offsetMin = new Vector2(KillCaptionGap, Equip.Label.rectTransform.offsetMin.y);
            Equip.Label.rectTransform.offsetMax = new Vector2(-16f, Equip.Label.rectTransform.offsetMax.y);
            Equip.Help = "SPAWN AS THIS CLASS IN YOUR NEXT MATCH, AND GO BACK TO PLAY";
            HelpLine = MenuPageFrame.FooterHint(ui, Root, Hint, 1);
        }

        public const string Hint = "1 TO 7 SHOW A CLASS  ·  ENTER EQUIPS";

        private void BuildList(MenuUi ui) {
            var panel = ui.MakePanel(Root, "Class List", "CLASS");
            ListPanel = panel;
            MenuPageFrame.Place(panel.Rect, Inset, 112f, ListWidth, 744f);
            ClassRows = new MenuButton[ClassCatalog.Count];
            EquippedCaptions = new TextMeshProUGUI[ClassRows.Length];
            for (int i = 0; i < ClassRows.Length; i++) {
                int slot = i;
                var ci = ClassCatalog.KitFor(_config, i);
                string sub = ClassCatalog.WeaponTitle(_config, ci.Primary) + " + " + ClassCatalog.WeaponTitle(_config, ci.Secondary);
                var b = ui.MakeButton(panel.Body, "Class " + i, ClassCatalog.TitleFor(_config, i), () => Show(slot), UiButtonStyle.Tile, sub);
                MenuUi.Row(b.Rect, i * (ListRowHeight + ListRowGap), ListRowHeight, 0f);
                b.Help = "KEY " + (i + 1) + KillSeparator + ClassCatalog.TitleFor(_config, i);
                ClassRows[i] = b;
                EquippedCaptions[i] = MakeEquippedCaption(ui, b);
            }
            ListNote = null;
        }

        /// <summary>Builds the caption for one class row, returning it hidden.</summary>
        private static TextMeshProUGUI MakeEquippedCaption(MenuUi ui, MenuButton row) {
            var label = ui.MakeText(row.Rect, "Equipped", 18f, TextAlignmentOptions.BottomRight, UiTheme.TextDim, EquippedWord);
            label.characterSpacing = 8f;
            label.raycastTarget = false;
            var lt = label.rectTransform;
            lt.anchorMin = new Vector2(0f, 0.42f);
            lt.anchorMax = new Vector2(1f, 1f);
            lt.pivot = new Vector2(0.5f, 0.5f);
            lt.offsetMin = new Vector2(24f, EquippedBaselineLift);
            lt.offsetMax = new Vector2(-16f, -12f);
            label.gameObject.SetActive(false);
            return label;
        }

        /// <summary>
        /// The gun card's frame: a raised plate with a faint sweep, the card image stretched
        /// over it, and a "missing" caption for guns that have no card.
        /// </summary>
        public static Image MakeGunPlate(MenuUi ui, RectTransform parent, string name, out Image card, out TextMeshProUGUI missing) {
            var plate = ui.MakeImage(parent, name, UiTheme.PanelRaised, false);
            UiSprites.Apply(plate, UiSprites.Rounded(UiTheme.RadiusControl));
            var sweep = ui.MakeImage(plate.rectTransform, "Sweep", new Color(1f, 1f, 1f, PlateSweepAlpha), false);
            UiSprites.Apply(sweep, UiSprites.GradientV);
            MenuUi.Stretch(sweep.rectTransform);
            sweep.rectTransform.offsetMin = new Vector2(1f, 1f);
            sweep.rectTransform.offsetMax = new Vector2(-1f, -1f);
            card = ui.MakeImage(plate.rectTransform, "Card", Color.white, false);
            card.preserveAspect = true;
            MenuUi.Stretch(card.rectTransform);
            missing = ui.MakeText(plate.rectTransform, "Missing", 30f, TextAlignmentOptions.Center, UiTheme.TextMute, "");
            MenuUi.Stretch(missing.rectTransform);
            return plate;
        }

        /// <summary>
        /// One gun panel: a header that names the slot, the card with its GUNSMITH button,
        /// THEN the name, kit, one-liner, stat bars and the time-to-kill line.
        /// </summary>
        private GunPanel BuildGunPanel(MenuUi ui, string name, string header, float x)
        {
            var g = new GunPanel();
            g.Slot = header;
            g.Panel = ui.MakePanel(Root, name, header);
            MenuPageFrame.Place(g.Panel.Rect, x, 112f, GunPanelWidth, GunPanelHeight);
            var body = g.Panel.Body;

            g.Plate = MakeGunPlate(ui, body, "Card Frame", out g.Card, out g.Missing);
            MenuUi.Row(g.Plate.rectTransform, 0f, CardHeight, 0f);
            g.Gunsmith = ui.MakeButton(g.Plate.rectTransform, name + " Gunsmith", GunsmithLabel, () => OpenGunsmithFor(g), UiButtonStyle.Secondary, null);
            MenuUi.At(g.Gunsmith.Rect, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-12f, 12f), new Vector2(GunsmithButtonWidth, GunsmithButtonHeight));
            g.Gunsmith.Label.alignment = TextAlignmentOptions.Center;
            g.Gunsmith.Label.rectTransform.offsetMin = new Vector2(KillCaptionGap, g.Gunsmith.Label.rectTransform.offsetMin.y);
            g.Gunsmith.Label.rectTransform.offsetMax = new Vector2(-16f, g.Gunsmith.Label.rectTransform.offsetMax.y);
            g.Gunsmith.Help = "FIT AN OPTIC, SUPPRESSOR, GRIP OR LASER; KITS TAKE EFFECT AT YOUR NEXT SPAWN";

            g.Name = ui.MakeDisplayText(body, "Name", 30f, TextAlignmentOptions.Left, UiTheme.Text);
            MenuUi.Row(g.Name.rectTransform, NameTop, NameHeight, 0f);
            g.KitText = ui.MakeText(body, "Kit", 18f, TextAlignmentOptions.Right, UiTheme.TextDim);
            g.KitText.characterSpacing = 8f;
            MenuUi.Row(g.KitText.rectTransform, NameTop, NameHeight, 0f);
            g.KitText.raycastTarget = false;
            g.Description = ui.MakeText(body, "Description", 22f, TextAlignmentOptions.TopLeft, UiTheme.TextDim);
            g.Description.textWrappingMode = TextWrappingModes.Normal;
            g.Description.overflowMode = TextOverflowModes.Ellipsis;
            MenuUi.Row(g.Description.rectTransform, DescriptionTop, DescriptionHeight, 0f);

            g.Bars = new MenuBarRow[6];
            g.Deltas = new StatBarDelta[6];
            g.StockBars = new int[6];
            for (int i = 0; i < g.Bars.Length; i++)
            {
                var bar = ui.MakeBar(body, name + " " + WeaponStats.BarNames[i], WeaponStats.BarNames[i], 0f, QuietBarLook.StatBarFill());
                MenuUi.ApplyKitLook(bar);
                MenuUi.Row(bar.Rect, BarsTop + i * (BarHeight + BarGap), BarHeight, 0f);
                g.Bars[i] = bar;
                g.Deltas[i] = StatBarDelta.Attach(ui, bar);
            }

            float capY = BarsTop + g.Bars.Length * (BarHeight + BarGap) - BarGap + KillCaptionGap;
            g.KillLabel = ui.MakeText(body, "Kill Caption", 18f, TextAlignmentOptions.Left, UiTheme.TextDim, KillCaption);
            g.KillLabel.characterSpacing = 8f;
            MenuUi.Row(g.KillLabel.rectTransform, capY, KillCaptionHeight, 0f);
            float killY = capY + KillCaptionHeight + 4f;
            g.Kill = ui.MakeText(body, "Kill Line", 22f, TextAlignmentOptions.Left, UiTheme.Text);
            MenuUi.Row(g.Kill.rectTransform, killY, KillLineHeight, 0f);
            return g;
        }

        /// <summary>The class's equipment keycaps: frag, flash and knife.</summary>
        private void BuildStrip(MenuUi ui)
        {
            float width = 1792f - Inset - GunsX;
            var strip = ui.MakeGroup(Root, "Equipment");
            MenuPageFrame.Place(strip, GunsX, 792f, width, StripHeight);
            var bg = strip.gameObject.AddComponent<Image>();
            UiSprites.Apply(bg, UiSprites.Rounded(UiTheme.RadiusPanel));
            bg.color = UiTheme.Panel;
            bg.raycastTarget = false;
            var strokeFrame = ui.MakeImage(strip, "Edge", UiTheme.Stroke, false);
            UiSprites.Apply(strokeFrame, UiSprites.RoundedOutline(UiTheme.RadiusPanel, 1f));
            MenuUi.Stretch(strokeFrame.rectTransform);
            var head = ui.MakeText(strip, "Caption", 18f, TextAlignmentOptions.Left, UiTheme.TextDim, "EQUIPMENT");
            head.characterSpacing = 8f;
            MenuUi.At(head.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(24f, 0f), new Vector2(160f, 32f));
            FragKey = ui.MakeKeycap(strip, "Frag", "", "");
            FlashKey = ui.MakeKeycap(strip, "Flash", "", "");
            KnifeKey = ui.MakeKeycap(strip, "Knife", "", "KNIFE");
            var plates = new[] { FragKey, FlashKey, KnifeKey };
            for (int i = 0; i < plates.Length; i++)
            {
                MenuUi.At(plates[i].Rect, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(208f + i * 260f, 0f), new Vector2(236f, GunsmithButtonHeight));
                if (plates[i].Label != null) plates[i].Label.color = UiTheme.Text;
            }
            // Relabel from the live bindings rather than hardcoding the key names.
            RelabelKeys();
        }

        public void OnShow(object arg)
        {
            int classIndex = arg is int ? (int)arg : MatchSettings.ClassIndex;
            _returnPending = false;
            _firstTickAfterShow = true;
            _modalLastTick = false;
            RelabelKeys();
            Show(classIndex);
        }

        public void OnHide() { _returnPending = false; }

        public bool OnBack()
        {
            return false;
        }

        public void Tick(float unscaledDt)
        {
            if (FinishEquip()) return;
            var kb = Keyboard.current;
            var system = EventSystem.current;
            bool typing = system != null && system.currentSelectedGameObject != null
                && system.currentSelectedGameObject.GetComponent<TMP_InputField>() != null;
            bool enterPressed = kb != null && !typing && FullscreenToggle.PageEnterPressed(kb);
            if (TickEnter(enterPressed, system)) return;
            if (kb == null || typing) return;
            if (_ui != null && _ui.HasOpenModal) return;
            for (int i = 0; i < ClassRows.Length && i < NumberKeys.Length; i++) {
                if (kb[NumberKeys[i]].wasPressedThisFrame) { Show(i); return; }
            }
        }

        /// <summary>
        /// Enter on CLASSES. Equip is refused while a modal is open or was open last tick,
        /// on the first tick after the page was shown, and while a control holds keyboard focus.
        /// </summary>
        /// <returns>True whenever <paramref name="enter"/> was pressed, so the tick stops there.</returns>
        public bool TickEnter(bool enter, EventSystem system)
        {
            bool modalNow = _ui != null && _ui.HasOpenModal;
            bool modalLastTick = modalNow || _modalLastTick;
            _modalLastTick = modalNow;
            bool firstTickAfterShow = _firstTickAfterShow;
            _firstTickAfterShow = false;
            if (!enter) return false;
            GameObject selected = system != null ? system.currentSelectedGameObject : null;
            if (EnterEquips(true, firstTickAfterShow, modalLastTick, KeyboardFocused(selected))) PressEnter(system);
            return true;
        }

        /// <summary>Whether an Enter press equips, given the page's refusals.</summary>
        public static bool EnterEquips(bool enterPressed, bool firstTickAfterShow, bool modalNowOrLastTick, bool keyboardFocus) {
            return enterPressed && !firstTickAfterShow && !modalNowOrLastTick && !keyboardFocus;
        }

        public static bool KeyboardFocused(GameObject selected) {
            if (selected == null || !selected.activeInHierarchy) return false;
            var button = selected.GetComponent<UiButton>();
            return button == null || button.SelectedByKeyboard;
        }

        /// <summary>
        /// The action, as its own method: the key handler calls it, and it runs the same line
        /// as the player's click on Equip.
        /// </summary>
        public bool PressEnter() {
            return PressEnter(EventSystem.current);
        }

        /// <summary>Same, but reads the focus from <paramref name="system"/> instead of
        /// <c>EventSystem.current</c>.</summary>
        public bool PressEnter(EventSystem system)
        {
            if (Equip == null || Equip.Button == null || !Equip.Button.interactable) return false;
            if (_ui != null && _ui.HasOpenModal) return false;
            GameObject selected = system != null ? system.currentSelectedGameObject : null;
            if (KeyboardFocused(selected)) return false; // the button does it, do not do it again
            if (UiButton.SubmittedThisFrame(selected)) return false;
            if (selected != null && system != null) system.SetSelectedGameObject(null);
            Equip.Button.onClick.Invoke();
            return true;
        }

        /// <summary>
        /// Commits the shown class, marks it, and asks the next tick to go back to the play page.
        /// </summary>
        public void EquipShown() {
            int cls = MatchSettings.SanitiseClass(Shown);
            MatchSettings.ClassIndex = cls;
            MatchSettings.Save();
            ShowEquipped();
            UiToast.Show(ClassCatalog.TitleFor(_config, cls) + EquippedToastSuffix, 2f);
            _returnPending = _stack != null;
        }

        public bool ReturnPending { get { return _returnPending; } }

        public bool FinishEquip() {
            if (!_returnPending) return false;
            _returnPending = false;
            if (_stack == null || !ReferenceEquals(_stack.Top, this)) return false;
            if (_stack.Contains("play")) _stack.PopTo("play");
            else _stack.Replace("play");
            return true;
        }

        /// <summary>The class the player will spawn with.</summary>
        public static int EquippedClass {
            get { return MatchSettings.SanitiseClass(MatchSettings.ClassIndex); }
        }

        /// <summary>
        /// Marks the equipped row and only it. Bails on a null array: Show can run before Build.
        /// </summary>
        private void ShowEquipped() {
            if (EquippedCaptions == null) return;
            int equipped = EquippedClass;
            for (int i = 0; i < EquippedCaptions.Length; i++) {
                if (EquippedCaptions[i] != null) EquippedCaptions[i].gameObject.SetActive(i == equipped);
            }
        }

        private string EquipLabel(int classIndex) {
            if (_equipLabels == null) _equipLabels = new string[7];
            int slot = MatchSettings.SanitiseClass(classIndex);
            if (_equipLabels[slot] == null) _equipLabels[slot] = EquipWord + ClassCatalog.TitleFor(_config, slot);
            return _equipLabels[slot];
        }

        public const string EquipWord = "EQUIP ";
        public const string EquippedToastSuffix = " EQUIPPED";

        public void Show(int classIndex)
        {
            Shown = MatchSettings.SanitiseClass(classIndex);
            for (int i = 0; i < ClassRows.Length; i++)
                MenuUi.SetChosen(ClassRows[i], i == Shown);
            var kit = ClassCatalog.KitFor(_config, Shown);
            ShowGun(Primary, kit.Primary);
            ShowGun(Secondary, kit.Secondary);
            ShowKit(Primary);
            ShowKit(Secondary);
            string classTitle = ClassCatalog.TitleFor(_config, Shown);
            Primary.Panel.HeaderText.SetText(HeaderFor(classTitle, Primary.Slot));
            Secondary.Panel.HeaderText.SetText(HeaderFor(classTitle, Secondary.Slot));
            FragKey.Label.SetText(kit.Lethals + (kit.Lethals == 1 ? " FRAG" : " FRAGS"));
            FlashKey.Label.SetText(kit.Tacticals + (kit.Tacticals == 1 ? " FLASH" : " FLASHES"));
            if (Equip != null) Equip.Label.SetText(EquipLabel(Shown));
            ShowEquipped();
        }

        /// <summary>"CLASS  ·  SLOT", or the slot alone when the class has no title.</summary>
        public static string HeaderFor(string classTitle, string slot) {
            if (!string.IsNullOrEmpty(classTitle)) return classTitle + KillSeparator + slot;
            return slot;
        }

        private void ShowGun(GunPanel g, int catalogueIndex) {
            var weapons = _config.Weapons;
            if (weapons == null || weapons.Length == 0) return;
            int index = Mathf.Clamp(catalogueIndex, 0, weapons.Length - 1);
            if (g.ShownIndex == index) return;
            g.ShownIndex = index;
            var w = weapons[index];
            var id = (WeaponId)index;
            string title = ClassCatalog.WeaponTitle(_config, index);
            var sprite = CardFor(index);
            g.Card.sprite = sprite;
            g.Card.enabled = sprite != null;
            g.Missing.SetText(sprite != null ? "" : title);
            g.Name.SetText(title);
            g.Description.SetText(WeaponStats.Description(id));
            for (int i = 0; i < g.Bars.Length; i++) {
                int value = WeaponStats.Bar(w, (WeaponStatBar)i, _config);
                g.StockBars[i] = value;
                g.Bars[i].Set(value / 100f, null);
            }
            g.Kill.SetText(KillLine(index));
            ShowKit(g);
        }

        private void ShowKit(GunPanel g) {
            if (g.ShownIndex < 0 || _config.Weapons == null) return;
            var id = AttachmentDefs.IdAt(_config, g.ShownIndex);
            bool locked = KitRuleChoice.LockedNow();
            string caption = KitCaption(id, locked);
            g.KitText.SetText(caption);
            if (g.Gunsmith != null) g.Gunsmith.Rect.gameObject.SetActive(AttachmentDefs.AllowMask(id) != 0);
            var effective = GunsmithMath.Effective(_config, g.ShownIndex, ShownKitMask(id, locked));
            var stock = _config.Weapons[g.ShownIndex];
            for (int i = 0; i < g.Bars.Length; i++) {
                if (g.Deltas != null && g.Deltas[i] != null) g.Deltas[i].SetStat((WeaponStatBar)i, stock, effective, _config);
            }
            if (g.KillLabel != null) g.KillLabel.SetText(locked || caption == StockWord ? KillCaption : KillCaptionStock);
        }

        /// <summary>The attachment mask the panels price: the player's own, or the default while kits are locked.</summary>
        public static int ShownKitMask(WeaponId id, bool locked) {
            if (!locked) return AttachmentPrefs.Get(id);
            return AttachmentDefs.DefaultMask(id);
        }

        public static string KitCaption(WeaponId id) {
            return KitCaption(id, KitRuleChoice.LockedNow());
        }

        public static string KitCaption(WeaponId id, bool locked) {
            if (!locked) return AttachmentPrefs.KitText(id, AttachmentPrefs.Get(id));
            return LockedKitWord;
        }

        private void OpenGunsmithFor(GunPanel g) {
            if (_ui == null || g.ShownIndex < 0 || OpenGunsmith != null && OpenGunsmith.Modal != null && OpenGunsmith.Modal.IsOpen) return;
            OpenGunsmith = GunsmithPanel.OpenFromMenu(_ui, _config, g.ShownIndex, OnKitChanged, OnGunsmithClosed);
        }

        private void OnKitChanged() {
            ShowKit(Primary);
            ShowKit(Secondary);
            Net.NetSession.RequestAttachments();
        }

        private void OnGunsmithClosed() {
            OpenGunsmith = null;
            ShowKit(Primary);
            ShowKit(Secondary);
        }

        /// <summary>The gun's card from Resources/GunCards, loaded once per gun; null when there is none.</summary>
        public static Sprite CardFor(int catalogueIndex) {
            if (_cards == null) {
                _cards = new Sprite[11];
                _cardTried = new bool[11];
            }
            if (catalogueIndex < 0 || catalogueIndex >= _cards.Length) return null;
            if (!_cardTried[catalogueIndex]) {
                _cardTried[catalogueIndex] = true;
                _cards[catalogueIndex] = Resources.Load<Sprite>("GunCards/" + ((WeaponId)catalogueIndex).ToString());
            }
            return _cards[catalogueIndex];
        }

        /// <summary>"CHEST 4 SHOTS, 0.57 s  ·  HEAD 1 SHOT, INSTANT", cached per gun.</summary>
        public string KillLine(int catalogueIndex) {
            var classes = _config.Weapons;
            if (classes == null || catalogueIndex < 0 || catalogueIndex >= classes.Length) return "";
            if (_killLines == null) _killLines = new string[classes.Length];
            if (_killLines[catalogueIndex] != null) return _killLines[catalogueIndex];
            var w = classes[catalogueIndex];
            _text.Length = 0;
            AppendKill(w, BodyPart.UpperTorso, "CHEST ");
            _text.Append(KillSeparator);
            AppendKill(w, BodyPart.Head, "HEAD ");
            return _killLines[catalogueIndex] = _text.ToString();
        }

        private void AppendKill(WeaponDef w, BodyPart part, string label) {
            int shots = WeaponStats.ShotsToKill(w, part, _config);
            float seconds = WeaponStats.TimeToKill(w, part, _config);
            _text.Append(label);
            _text.Append(shots);
            bool swing = w.Mode == FireMode.Melee;
            _text.Append(shots == 1 ? swing ? " SWING, " : " SHOT, " : swing ? " SWINGS, " : " SHOTS, ");
            if (seconds <= 0f) _text.Append("INSTANT");
            else { _text.Append(seconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)); _text.Append(" s"); }
        }

        /// <summary>One gun panel's parts, and the catalogue index it shows (-1 before the first).</summary>
        public sealed class GunPanel
        {
            public MenuPanel Panel;
            public string Slot;
            public Image Plate;
            public Image Card;
            public TextMeshProUGUI Missing;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Description;
            public MenuBarRow[] Bars;
            public StatBarDelta[] Deltas;
            public int[] StockBars;
            public TextMeshProUGUI KillLabel;
            public TextMeshProUGUI Kill;
            public MenuButton Gunsmith;
            public TextMeshProUGUI KitText;
            public int ShownIndex = -1;
        }
    }
}
