/*
 * Runs a map loading page in one of two layouts, picked from the static Showpiece flag when Build
 * runs. The classic layout is a centred stack with a single fill bar. The splash layout is
 * left-aligned, with a block-font map name and a bar split into blocks. OnShow or ShowPreview
 * fills in the mode, rule, tip, class and title lines for a scene, loads an optional map card
 * picture and restarts the fade and bar state. Callers report work through SetProgress, which
 * never moves backwards, while Tick advances the fade age and the picture push and glides the
 * shown bar toward the reported value. Build must run before any show call, because every later
 * method null-checks the widgets it creates.
 */
using System.Collections.Generic;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>Loading screen shown while a map loads.</summary>
    public sealed class LoadingPage : IUiPage
    {
        public const string PageName = "loading";
        public const int SortingOrder = 390;
        public const float BarWidth = 720f;
        public const float BarHeight = 6f;
        /// <summary>
        /// The three status words move from shaders to loading to settling. ShowPreview switches to
        /// the settling words at 90 percent.
        /// </summary>
        public const string StatusShaders = "PREPARING SHADERS";
        public const string StatusLoading = "LOADING MAP";
        public const string StatusSettling = "GET READY";
        public const float PictureScrimAlpha = 0.5f;
        public const float RuleWidth = 1200f;
        public const float TipWidth = 1400f;
        public const float TipLift = 64f;
        public const string RangeModeLine = "TRAINING";
        public const string RangeRule = "NO MATCH AND NO SCORE: TRY EVERY GUN";
        public const string TipPrefix = "TIP  ·  ";
        /// <summary>
        /// Prefs key for a counter that TakeTip advances, so each real show starts on the next tip.
        /// </summary>
        public const string TipPref = "solrivio.loading.tip";
        public const float BarLift = 24f;
        public const float BarBlockHeight = 12f;
        public const float BarBlockGap = 6f;
        public const float StatusLift = 46f;
        public const float StatusHeight = 27f;
        /// <summary>
        /// Shared by the Tip and Class lines in the splash layout, so their baselines line up on
        /// opposite sides.
        /// </summary>
        public const float LinesLift = 80f;
        public const float ClassLineWidth = 640f;
        public const float LinesGap = 48f;
        public const float ShowTipWidth = 1104f;
        public const float ShowTipHeight = 66f;
        public const float RuleLift = 152f;
        public const float RuleHeight = 36f;
        public const float AccentRuleLift = 200f;
        public const float AccentRuleHeight = 3f;
        public const float AccentRuleWidth = 96f;
        public const float NameLift = 219f;
        public const float ModeLift = 319f;
        public const float ModeHeight = 30f;
        public const float RuleAlpha = 0.85f;
        public const string RangeClassLine = "EVERY GUN";

        /// <summary>
        /// Read once in Build and copied into IsShowpiece. Changing it afterwards does not affect a
        /// page that is already built.
        /// </summary>
        public static bool Showpiece = true;
        public static readonly BlockCell NameCell = BlockStyle.Hero;

        /// <summary>
        /// For example, scene "Range" gives "MapCards/Range_0", which ShowCard loads through
        /// Resources.
        /// </summary>
        public static string CardPath(string scene) => "MapCards/" + scene + "_0";

        /// <summary>
        /// The Range scene overrides any rules. With no rules the mode line is empty rather than
        /// null.
        /// </summary>
        public static string ModeLine(string scene, ModeRules rules)
        {
            if (scene == "Range") return RangeModeLine;
            return rules == null ? "" : rules.Title;
        }

        /// <summary>
        /// Tags are checked before teams, so rules with both flags get the tag line.
        /// </summary>
        public static string RuleLine(ModeRules rules)
        {
            if (rules == null) return "";
            if (rules.UsesTags) return "PICK UP ENEMY TAGS TO SCORE";
            if (rules.HasTeams) return "EVERY KILL SCORES FOR YOUR TEAM";
            return "EVERY KILL SCORES. EVERYONE ELSE IS AN ENEMY";
        }

        public static string RuleLineFor(string scene, ModeRules rules) => scene == "Range" ? RangeRule : RuleLine(rules);

        /// <summary>
        /// The tip order matters because the saved counter indexes into this list. Without a
        /// keyboard only three tips remain. With a keyboard there are eight, or nine in a browser
        /// when crouch sits on Ctrl.
        /// </summary>
        public static string[] TipsFor(bool keyboard, bool web)
        {
            var tips = new List<string>(8);
            if (keyboard)
            {
                tips.Add("HOLD " + ControlsCatalog.KeyText("frag") + " TO COOK A FRAG, AND LET GO TO THROW IT");
                tips.Add("PRESS " + ControlsCatalog.KeyText("interact") + " OVER A GUN ON THE FLOOR TO SWAP YOURS FOR IT");
            }
            tips.Add("THE DEAD DROP THEIR GUNS. ANYONE CAN PICK ONE UP");
            if (keyboard)
            {
                tips.Add("HOLD " + ControlsCatalog.KeyText("scoreboard") + " FOR THE SCOREBOARD");
                tips.Add(ControlsCatalog.KeyText("jump") + " ALSO CLIMBS ONTO LEDGES");
                // The browser crouch tip appears only when crouch is bound to a Ctrl key.
                if (web && CrouchOnCtrl())
                    tips.Add("IN A BROWSER, CROUCH WITH " + ControlsCatalog.KeyText("crouch.toggle") + ": CTRL + W CAN CLOSE THE TAB");
            }
            tips.Add("IN KILL CONFIRMED, GRAB A TEAMMATE'S TAG TO DENY THE ENEMY THE POINT");
            tips.Add("THE FIRING RANGE HAS EVERY GUN TO TRY, WITH NO MATCH AND NO SCORE");
            if (keyboard)
                tips.Add("ON THE DEATH SCREEN, " + ControlsCatalog.KeyText("class") + " PICKS YOUR NEXT CLASS");
            return tips.ToArray();
        }

        public static bool CrouchOnCtrl()
        {
            UnityEngine.InputSystem.Key key = KeyBindings.Get("crouch");
            return key == UnityEngine.InputSystem.Key.LeftCtrl || key == UnityEngine.InputSystem.Key.RightCtrl;
        }

        /// <summary>
        /// The double modulo keeps the index in range for negative counts. For example, count -1
        /// with 3 tips gives (-1 + 3) % 3 = 2, the last tip, and count 7 gives 1.
        /// </summary>
        public static string TipAt(string[] tips, int count)
        {
            if (tips == null || tips.Length == 0) return "";
            int n = tips.Length;
            return tips[(count % n + n) % n];
        }

        /// <summary>
        /// Reads the counter, picks the tip, then stores count + 1. The counter resets to 0 near
        /// int.MaxValue so the increment cannot overflow. Outside play mode, and without the test
        /// store, the counter is not written. Because the list length depends on platform, the same
        /// counter can land on different tips.
        /// </summary>
        public static string TakeTip(string[] tips)
        {
            int count = Prefs.GetInt(TipPref, 0);
            var tip = TipAt(tips, count);
            if (Application.isPlaying || Prefs.IsTestStore)
                Prefs.SetInt(TipPref, count >= int.MaxValue - 1 ? 0 : count + 1);
            return tip;
        }

        static string[] TipsHere()
        {
            // Every platform except Handheld is treated as having a keyboard.
            bool keyboard = SettingsCatalog.CurrentPlatform != SettingPlatforms.Handheld;
            bool web = Application.platform == RuntimePlatform.WebGLPlayer;
            return TipsFor(keyboard, web);
        }

        public static string ClassLine(string classTitle, WeaponId primary, int kitMask, SightKind sight)
            => classTitle + " · " + HudReadout.LabelFor(primary, kitMask, sight);

        /// <summary>
        /// The Range scene returns a fixed line. Otherwise the kit's primary weapon is read, and
        /// its attachment mask comes from the defaults when defaultKits is true or from saved prefs
        /// when it is false. The index clamp only guards the title lookup: an out-of-range
        /// classIndex falls back to title 0 but is still passed to KitFor as given.
        /// </summary>
        public static string ClassLineFor(string scene, int classIndex, bool defaultKits)
        {
            if (scene == "Range") return RangeClassLine;
            var kit = ClassCatalog.KitFor(classIndex);
            WeaponId primary = AttachmentDefs.IdAt((GameConfig)null, kit.Primary);
            int mask = defaultKits ? AttachmentDefs.DefaultMask(primary) : AttachmentPrefs.Get(primary);
            SightKind sight = SightLook.ForKit(primary, mask, !defaultKits);
            int index = classIndex >= 0 && classIndex < ClassCatalog.Count ? classIndex : 0;
            return ClassLine(ClassCatalog.Titles[index], primary, mask, sight);
        }

        public static string ClassLineForLaunch(string scene)
            => ClassLineFor(scene, MatchSettings.ClassIndex, KitRuleChoice.LockedNow());

        /// <summary>
        /// For example, ("LOADING MAP", 42) gives "LOADING MAP  ·  42%".
        /// </summary>
        public static string StatusLine(string words, int percent) => words + "  ·  " + percent + "%";

        /// <summary>Upper-case the title and blank every glyph the block font cannot draw.</summary>
        public static string CubeSafe(string title)
        {
            // A fully covered string returns at once. Otherwise each uncovered character becomes a
            // space, so the length stays the same. For example, "Dock-7" becomes "DOCK 7" if the
            // block font lacked '-'.
            if (string.IsNullOrEmpty(title)) return "";
            var upper = title.ToUpperInvariant();
            if (BlockGlyphs.Covers(upper)) return upper;
            var chars = upper.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (!BlockGlyphs.Covers(chars[i])) chars[i] = ' ';
            return new string(chars);
        }

        public string Name => PageName;
        public RectTransform Root { get; private set; }
        public bool IsShowpiece { get; private set; }
        public Image Ground { get; private set; }
        public Image Picture { get; private set; }
        public Image PictureScrim { get; private set; }
        /// <summary>
        /// Holds a TextMeshProUGUI in the classic layout and the BlockText MapName in the splash
        /// layout.
        /// </summary>
        public Graphic Title { get; private set; }
        public BlockText MapName { get; private set; }
        public Image AccentRule { get; private set; }
        public TextMeshProUGUI Mode { get; private set; }
        public TextMeshProUGUI Rule { get; private set; }
        public TextMeshProUGUI Tip { get; private set; }
        public TextMeshProUGUI ClassText { get; private set; }
        public TextMeshProUGUI Status { get; private set; }
        public Image BarBack { get; private set; }
        public Image BarFill { get; private set; }
        public Image[] BarBlocks { get; private set; }
        public Image[] BarBlockFills { get; private set; }
        public CanvasGroup Group { get; private set; }
        public string Scene { get; private set; }

        /// <summary>
        /// Reads back whichever title widget the chosen layout created.
        /// </summary>
        public string TitleText
        {
            get
            {
                if (MapName != null) return MapName.Text;
                return Title is TextMeshProUGUI tmp ? tmp.text : "";
            }
        }
        public string StatusText { get; private set; }
        public float Progress { get; private set; }
        /// <summary>
        /// Bar value actually drawn. It trails Progress while gliding and is never left above it.
        /// </summary>
        public float Shown { get; private set; }
        /// <summary>
        /// Seconds since Restart. It drives the fade-in alpha and the picture push scale.
        /// </summary>
        public float Age { get; private set; }
        /// <summary>
        /// True after OnShow emits the match start cue. ShowPreview sets it back to false.
        /// </summary>
        public bool StingPlayed { get; private set; }
        /// <summary>
        /// -1 never equals a real percent, so the first splash status write after Restart always
        /// happens.
        /// </summary>
        int _shownPercent = -1;
        string _shownWords;

        /// <summary>
        /// Ground, picture and scrim go on the safe root at sibling indices 0, 1 and 2, so the
        /// picture sits over the ground and the scrim over the picture. The page widgets go under
        /// Root on the stage.
        /// </summary>
        public void Build(MenuUi ui, RectTransform stage, UiPageStack stack)
        {
            IsShowpiece = Showpiece;
            var safe = ui.Root != null ? ui.Root : stage;
            Ground = ui.MakeImage(safe, "Loading Ground", UiTheme.Bg0);
            MenuUi.Stretch(Ground.rectTransform);
            Ground.rectTransform.SetAsFirstSibling();
            Picture = ui.MakeImage(safe, "Loading Picture", Color.white);
            var pictureRect = Picture.rectTransform;
            pictureRect.anchorMin = new Vector2(0.5f, 0.5f); pictureRect.anchorMax = new Vector2(0.5f, 0.5f);
            // In the splash layout the pivot is the push pivot, so the scale push grows from that
            // point. FitPictureTo offsets the position by the pivot to keep the picture centred.
            pictureRect.pivot = IsShowpiece ? LoadingPageMotion.PushPivot : new Vector2(0.5f, 0.5f);
            pictureRect.anchoredPosition = Vector2.zero;
            pictureRect.SetSiblingIndex(1);
            // Stays hidden until ShowCard finds a sprite for the scene.
            Picture.enabled = false;
            if (IsShowpiece)
            {
                // The splash scrim is a sprite tinted with the background colour. The classic
                // scrim is a flat background colour at half alpha.
                PictureScrim = ui.MakeImage(safe, "Loading Scrim", UiTheme.Bg0);
                PictureScrim.sprite = LoadingPageMotion.ScrimSprite();
                PictureScrim.type = Image.Type.Simple;
            }
            else
            {
                var scrim = UiTheme.Bg0;
                scrim.a = PictureScrimAlpha;
                PictureScrim = ui.MakeImage(safe, "Loading Scrim", scrim);
            }
            MenuUi.Stretch(PictureScrim.rectTransform);
            PictureScrim.rectTransform.SetSiblingIndex(2);
            PictureScrim.enabled = false;
            // The fade alpha goes on this CanvasGroup, which is reused if present or added. With
            // raycasts and interaction off, the page does not catch input during loading.
            Group = safe.GetComponent<CanvasGroup>();
            if (Group == null) Group = safe.gameObject.AddComponent<CanvasGroup>();
            Group.blocksRaycasts = false;
            Group.interactable = false;

            Root = ui.MakeGroup(stage, "Page Loading");
            MenuUi.Stretch(Root);
            // Build exits here for the splash layout, so each page gets exactly one of the two
            // widget sets.
            if (IsShowpiece) { BuildSplash(ui); return; }
            BuildClassic(ui);
        }

        void BuildClassic(MenuUi ui)
        {
            // Centred stack at fixed offsets from the middle: mode +110, map +48, rule -8, status
            // -48, bar -80. The tip is anchored to the bottom.
            Mode = ui.MakeText(Root, "Mode", 18f, TextAlignmentOptions.Center, UiTheme.TextDim);
            Mode.characterSpacing = 8f;
            MenuUi.At(Mode.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 110f), new Vector2(BarWidth, RuleHeight));
            var title = ui.MakeDisplayText(Root, "Map", 48f, TextAlignmentOptions.Center, UiTheme.Text);
            MenuUi.At(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, LinesGap), new Vector2(BarWidth, 72f));
            Title = title;
            Rule = ui.MakeText(Root, "Rule", 24f, TextAlignmentOptions.Center, UiTheme.Text);
            MenuUi.At(Rule.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -8), new Vector2(RuleWidth, 38.4f));
            Status = ui.MakeText(Root, "Status", 18f, TextAlignmentOptions.Center, UiTheme.TextDim, StatusShaders);
            Status.characterSpacing = 8f;
            MenuUi.At(Status.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -48f), new Vector2(BarWidth, RuleHeight));
            StatusText = StatusShaders;
            BarBack = ui.MakeImage(Root, "Bar", UiTheme.TextMute);
            MenuUi.At(BarBack.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -80), new Vector2(BarWidth, BarHeight));
            Tip = ui.MakeText(Root, "Tip", 22f, TextAlignmentOptions.Bottom, UiTheme.TextDim);
            Tip.textWrappingMode = TextWrappingModes.Normal;
            MenuUi.At(Tip.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, TipLift), new Vector2(TipWidth, ShowTipHeight));
            // The fill is anchored from the left edge with zero offsets. ApplyBar sets anchorMax.x
            // to the shown fraction, so the fill width equals that fraction of the bar.
            BarFill = ui.MakeImage(BarBack.rectTransform, "Fill", UiTheme.Accent);
            var fillRect = BarFill.rectTransform;
            fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.offsetMin = Vector2.zero; fillRect.offsetMax = Vector2.zero;
        }

        void BuildSplash(MenuUi ui)
        {
            // The splash column is anchored bottom-left and stacks upward from the bar at 24 to
            // the mode line at 319. The class and status lines are anchored bottom-right.
            var left = new Vector2(0f, 0f); var right = new Vector2(1f, 0f);
            Mode = ui.MakeText(Root, "Mode", 18f, TextAlignmentOptions.BottomLeft, UiTheme.Text);
            Mode.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            Mode.characterSpacing = 8f;
            MenuUi.At(Mode.rectTransform, left, left, new Vector2(0, ModeLift), new Vector2(RuleWidth, ModeHeight));
            // The block-font title is built by hand rather than through MenuUi, and its height
            // follows the cell's glyph height.
            var nameObj = new GameObject("Map", typeof(RectTransform));
            nameObj.transform.SetParent(Root, false);
            MapName = nameObj.AddComponent<BlockText>();
            MapName.raycastTarget = false;
            MapName.Cell = NameCell;
            MapName.SetFace(BlockStyle.Text);
            MapName.OnWorld = true;
            MapName.Alignment = TextAnchor.LowerLeft;
            var nameRect = MapName.rectTransform;
            MenuUi.At(nameRect, left, left, new Vector2(0, NameLift), new Vector2(1792f, NameCell.GlyphHeight));
            Title = MapName;
            AccentRule = ui.MakeImage(Root, "Accent Rule", UiTheme.Accent);
            MenuUi.At(AccentRule.rectTransform, left, left, new Vector2(0, AccentRuleLift), new Vector2(AccentRuleWidth, AccentRuleHeight));
            var ruleColor = UiTheme.Text; ruleColor.a = RuleAlpha;
            Rule = ui.MakeText(Root, "Rule", 24f, TextAlignmentOptions.Left, ruleColor);
            MenuUi.At(Rule.rectTransform, left, left, new Vector2(0, RuleLift), new Vector2(RuleWidth, RuleHeight));
            Tip = ui.MakeText(Root, "Tip", 22f, TextAlignmentOptions.BottomLeft, UiTheme.TextDim);
            Tip.textWrappingMode = TextWrappingModes.Normal;
            MenuUi.At(Tip.rectTransform, left, left, new Vector2(0, LinesLift), new Vector2(ShowTipWidth, ShowTipHeight));
            ClassText = ui.MakeText(Root, "Class", 22f, TextAlignmentOptions.BottomRight, UiTheme.Text);
            MenuUi.At(ClassText.rectTransform, right, right, new Vector2(0, LinesLift), new Vector2(ClassLineWidth, 33f));
            Status = ui.MakeText(Root, "Status", 18f, TextAlignmentOptions.BottomRight, UiTheme.TextDim);
            Status.characterSpacing = 8f;
            MenuUi.At(Status.rectTransform, right, right, new Vector2(0, StatusLift), new Vector2(ClassLineWidth, StatusHeight));
            StatusText = StatusShaders;
            // An invisible container that only positions the blocks.
            BarBack = ui.MakeImage(Root, "Bar", Color.clear);
            BarBack.enabled = false;
            MenuUi.At(BarBack.rectTransform, left, left, new Vector2(0, BarLift), new Vector2(1792f, BarBlockHeight));
            int blocks = LoadingPageMotion.Blocks;
            BarBlocks = new Image[blocks];
            BarBlockFills = new Image[blocks];
            // The block gaps are taken out of the 1792 width first. With 12 blocks, for example,
            // each block would be (1792 - 11 * 6) / 12 ≈ 143.8 wide.
            var width = (1792f - (blocks - 1) * BarBlockGap) / blocks;
            for (int i = 0; i < blocks; i++)
            {
                var back = ui.MakeImage(BarBack.rectTransform, "Block " + i, BlockStyle.EmptyBlock);
                // Block i starts at i * (width + gap), so the last block ends at the full width.
                MenuUi.At(back.rectTransform, left, left, new Vector2(i * (width + BarBlockGap), 0f), new Vector2(width, BarBlockHeight));
                var lit = ui.MakeImage(back.rectTransform, "Fill", UiTheme.Accent);
                // Each block fill uses the same left-anchored stretch as the classic fill, so
                // ApplyBar can set all of them the same way.
                var hRect = lit.rectTransform;
                hRect.anchorMin = Vector2.zero; hRect.anchorMax = new Vector2(0f, 1f);
                hRect.offsetMin = Vector2.zero; hRect.offsetMax = Vector2.zero;
                BarBlocks[i] = back; BarBlockFills[i] = lit;
            }
        }

        /// <summary>
        /// A non-string argument yields an empty scene, which gives no card and the generic lines.
        /// ShowMatch here advances the saved tip counter.
        /// </summary>
        public void OnShow(object arg)
        {
            Scene = arg as string ?? "";
            SetTitle(MapCatalog.TitleOf(Scene));
            ShowMatch(Scene, MatchSettings.RulesFor(MatchSettings.Mode));
            if (ClassText != null) ClassText.SetText(ClassLineForLaunch(Scene));
            ShowCard(Scene);
            // Restart runs after ShowCard so the new card gets the starting push scale. Restart
            // also zeroes Progress, so the SetProgress(0) call below starts cleanly.
            Restart();
            SetProgress(0f, StatusShaders);
            if (Root != null) Root.gameObject.SetActive(true);
            if (Ground != null) Ground.gameObject.SetActive(true);
            StingPlayed = true;
            // Only OnShow plays the start cue. ShowPreview stays silent.
            UiFeedback.Emit(UiCue.MatchStart, 0f);
        }

        /// <summary>
        /// Takes the rules and progress from the caller and shows the first tip without touching
        /// the saved counter. It starts with the fade finished and the bar snapped, so a preview
        /// appears complete at once.
        /// </summary>
        public void ShowPreview(string scene, ModeRules rules, float progress)
        {
            Scene = scene ?? "";
            SetTitle(MapCatalog.TitleOf(Scene));
            if (Mode != null) Mode.SetText(ModeLine(Scene, rules));
            if (Rule != null) Rule.SetText(RuleLineFor(Scene, rules));
            if (Tip != null) Tip.SetText(TipPrefix + TipAt(TipsHere(), 0));
            if (ClassText != null) ClassText.SetText(ClassLineForLaunch(Scene));
            ShowCard(Scene);
            Restart();
            // Setting Age to the fade length skips the fade-in, and the push scale jumps to its
            // value at that age.
            Age = UiMotion.FadeSeconds(LoadingPageMotion.FadeInSeconds);
            ApplyPush();
            StingPlayed = false;
            var fraction = Mathf.Clamp01(progress);
            // At 0.9 or above the status reads the settling words. For example, 0.95 shows "GET
            // READY" and 0.5 shows "LOADING MAP".
            SetProgress(fraction, fraction >= 0.9f ? StatusSettling : StatusLoading);
            SnapBar();
            if (Group != null) Group.alpha = 1f;
            if (Root != null) Root.gameObject.SetActive(true);
            if (Ground != null) Ground.gameObject.SetActive(true);
        }

        /// <summary>End the in page fade without resetting progress.</summary>
        public void SkipFadeIn()
        {
            // The push scale jumps forward along with the fade. Progress and the shown bar are
            // left alone.
            Age = UiMotion.FadeSeconds(LoadingPageMotion.FadeInSeconds);
            ApplyPush();
            if (Group != null) Group.alpha = 1f;
        }

        /// <summary>
        /// Clearing the sprite drops the card reference. Age and progress are kept until the next
        /// show calls Restart.
        /// </summary>
        public void OnHide()
        {
            if (Root != null) Root.gameObject.SetActive(false);
            if (Ground != null) Ground.gameObject.SetActive(false);
            if (Picture != null) { Picture.enabled = false; Picture.sprite = null; }
            if (PictureScrim != null) PictureScrim.enabled = false;
        }

        /// <summary>
        /// Each call advances the saved tip counter through TakeTip.
        /// </summary>
        public void ShowMatch(string scene, ModeRules rules)
        {
            if (Mode != null) Mode.SetText(ModeLine(scene, rules));
            if (Rule != null) Rule.SetText(RuleLineFor(scene, rules));
            if (Tip != null) Tip.SetText(TipPrefix + TakeTip(TipsHere()));
        }

        /// <summary>
        /// Only the splash title is passed through CubeSafe. The classic title shows the raw text,
        /// with null becoming empty.
        /// </summary>
        void SetTitle(string title)
        {
            if (MapName != null) { MapName.SetText(CubeSafe(title)); return; }
            if (Title is TextMeshProUGUI tmp) tmp.SetText(title ?? "");
        }

        /// <summary>
        /// Clearing the cached percent and words forces the next ApplyBar to rewrite the status
        /// line. The alpha is set to its age-zero value so the fade starts from the beginning.
        /// </summary>
        void Restart()
        {
            Age = 0f; Progress = 0f; Shown = 0f;
            _shownPercent = -1; _shownWords = null;
            if (Group != null) Group.alpha = LoadingPageMotion.FadeInAlpha(0f, UiMotion.FadeSeconds(LoadingPageMotion.FadeInSeconds));
            ApplyPush();
        }

        /// <summary>The authored card for the scene, or none.</summary>
        void ShowCard(string scene)
        {
            if (Picture == null) return;
            // An empty scene or a missing resource leaves a null sprite, which hides both the
            // picture and the scrim.
            var sprite = string.IsNullOrEmpty(scene) ? null : Resources.Load<Sprite>(CardPath(scene));
            Picture.sprite = sprite;
            Picture.enabled = sprite != null;
            if (PictureScrim != null) PictureScrim.enabled = sprite != null;
            _fittedTo = new Vector2(-1f, -1f); // a new card invalidates the fit
            FitPicture();
        }

        /// <summary>
        /// (-1, -1) never matches a real rect size, so the next FitPicture always refits.
        /// </summary>
        Vector2 _fittedTo = new Vector2(-1f, -1f);

        /// <summary>Cover the screen keeping the authored crop.</summary>
        void FitPicture()
        {
            // Uses the Ground rect as the canvas size because Ground is stretched over the safe
            // root. The fit is skipped when that size has not changed since the last fit.
            if (Picture == null || Ground == null) return;
            var canvas = Ground.rectTransform.rect.size;
            if (canvas == _fittedTo) return;
            FitPictureTo(canvas);
        }

        /// <summary>Fit against an explicit canvas.</summary>
        public void FitPictureTo(Vector2 canvas)
        {
            if (Picture == null) return;
            _fittedTo = canvas;
            var sprite = Picture.sprite;
            // Falls back to 16:9 when there is no sprite or it has zero height.
            float aspect = sprite != null && sprite.rect.height > 0f
                ? sprite.rect.width / sprite.rect.height
                : 16f / 9f;
            var rect = Picture.rectTransform;
            var size = CoverSize(canvas, aspect);
            rect.sizeDelta = size;
            // Offsetting by the pivot keeps the picture centred on the canvas. For example, pivot
            // x 0.6 on a 2000-wide picture gives +200, which puts the rect centre back at zero.
            rect.anchoredPosition = new Vector2((rect.pivot.x - 0.5f) * size.x, (rect.pivot.y - 0.5f) * size.y);
        }

        /// <summary>Cover a canvas at an aspect: the smallest size across, at
        /// that aspect, that still covers every corner. A pure function.</summary>
        public static Vector2 CoverSize(Vector2 canvas, float aspect)
        {
            // The clamps keep the division finite. For example, a 1920x1080 canvas (ratio ≈ 1.78)
            // at aspect 1.5 gives 1920x1280, while aspect 2 gives 2160x1080.
            float a = Mathf.Max(0.01f, aspect);
            float cw = Mathf.Max(1f, canvas.x), ch = Mathf.Max(1f, canvas.y);
            return cw / ch > a ? new Vector2(cw, cw / a) : new Vector2(ch * a, ch);
        }

        public bool OnBack() => true;

        public void Tick(float unscaledDt)
        {
            // A zero or negative step leaves Age unchanged, but alpha and push are still
            // reapplied.
            if (unscaledDt > 0f) Age += unscaledDt;
            if (Group != null) Group.alpha = LoadingPageMotion.FadeInAlpha(Age, UiMotion.FadeSeconds(LoadingPageMotion.FadeInSeconds));
            ApplyPush();
            if (IsShowpiece) LoadingPageMotion.RefreshScrim();
            // The bar glides through StepBar unless motion is instant. ApplyBar runs only when the
            // drawn value actually moves.
            float next = UiMotion.Instant ? Progress : LoadingPageMotion.StepBar(Shown, Progress, unscaledDt);
            if (next != Shown) { Shown = next; ApplyBar(); }
        }

        /// <summary>Report work done, 0..1.
        /// Progress never runs backwards; a lower report above zero is ignored.</summary>
        public void SetProgress(float fraction, string status)
        {
            var f = Mathf.Clamp01(fraction);
            // For example, with Progress at 0.6, a report of 0.4 keeps 0.6. A report of 0 or a
            // negative value clamps to 0 and drops Progress to 0.
            if (f < Progress && fraction > 0f) f = Progress;
            Progress = f;
            // When Progress drops, Shown is cut down to it so the bar never draws more than was
            // reported.
            if (Shown > Progress) Shown = Progress;
            if (UiMotion.Instant) Shown = Progress;
            if (status != null) StatusText = status;
            // Each report refits a visible picture, so a canvas resize during loading is picked
            // up.
            if (Picture != null && Picture.enabled) FitPicture();
            ApplyBar();
        }

        /// <summary>Snap the bar to its target with no glide.</summary>
        public void SnapBar() { Shown = Progress; ApplyBar(); }

        void ApplyPush()
        {
            if (Picture == null) return;
            // The classic layout always uses scale 1. Only the splash layout pushes the picture
            // over time.
            float scale = IsShowpiece ? LoadingPageMotion.PushScaleAt(Age) : 1f;
            var target = new Vector3(scale, scale, 1f);
            if (Picture.rectTransform.localScale != target) Picture.rectTransform.localScale = target;
        }

        /// <summary>
        /// Both bar forms are null-checked, so the same method serves either layout. The classic
        /// layout has only BarFill and the splash layout has only block fills.
        /// </summary>
        void ApplyBar()
        {
            float s = Shown;
            if (BarFill != null) BarFill.rectTransform.anchorMax = new Vector2(s, 1f);
            if (BarBlockFills != null) for (int i = 0; i < BarBlockFills.Length; i++)
            {
                var fill = BarBlockFills[i];
                if (fill == null) continue;
                float f = LoadingPageMotion.BlockFill(i, s);
                var r = fill.rectTransform;
                // Writes only on change, to avoid dirtying layout every frame.
                if (r.anchorMax.x != f) r.anchorMax = new Vector2(f, 1f);
            }
            if (Status == null || StatusText == null) return;
            if (IsShowpiece)
            {
                int pct = LoadingPageMotion.Percent(s);
                // The splash status is rewritten only when the percent or the words change, not on
                // every small glide step.
                if (pct == _shownPercent && string.Equals(StatusText, _shownWords)) return;
                _shownPercent = pct; _shownWords = StatusText;
                Status.SetText(StatusLine(StatusText, pct));
                return;
            }
            // The classic status shows the words alone, without a percent.
            if (Status.text != StatusText) Status.SetText(StatusText);
        }
    }
}
