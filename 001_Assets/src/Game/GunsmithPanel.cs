/*
 * Builds and runs a modal editor for one weapon's attachment kit, its optic and the shared reticle
 * colour, with stat bars that compare the fitted gun against its shipped form. A static Open
 * creates the panel, builds the view tree once in Build, and then calls Refresh, which redraws
 * every row, the reticle swatch and the stats from Mask, Sight and the saved reticle index. Every
 * change goes through SetMask, SetSight, SetReticleColour or ResetToDefault. These save through
 * AttachmentPrefs or SightPrefs, call Refresh and, except for a colour change, call OnChanged.
 * Button presses are sent to PressSlot, PressReticle and PressReset, which sort each outcome into
 * a GunsmithPick and play one cue unless the practice range owns the fit sound. The _building flag
 * stops row callbacks from re-entering while rows are built or redrawn, and a preview route can
 * open the panel from a text argument.
 */
using System;
using System.Globalization;
using System.Text;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// Not a component: an instance exists only through Open, which binds the config, weapon, lock
    /// state and callbacks before Build runs, so every member below assumes that binding is already
    /// in place.
    /// </summary>
    public sealed class GunsmithPanel
    {
        /// <summary>
        /// Modal size handed to UiModal.Open. The stats column width in Build comes from a fixed
        /// 1192 rather than from Width.
        /// </summary>
        public const float Width = 1240f;
        public const float Height = 728f;

        /// <summary>
        /// The picture plate and every slot row share this width. Together with Gutter it leaves
        /// 712 units clear on the left, so the stats column is 1192 − 712 = 480 wide.
        /// </summary>
        const float LeftWidth = 680f;
        const float NarrowSegmentPad = 4f;
        const float Gutter = 32f;

        /// <summary>
        /// Height of the picture plate. Slot rows start 16 below it, so the optic row's top sits at
        /// 202.
        /// </summary>
        const float CardHeight = 186f;
        /// <summary>
        /// Each ordinary slot row steps down by 56 + 8 = 64.
        /// </summary>
        const float SlotRowHeight = 56f;
        const float SlotRowGap = 8f;
        /// <summary>
        /// The label column ends here. The segmented choice, or the "NOT ON THIS GUN" text, starts
        /// a little further right, at 180.
        /// </summary>
        const float SlotLabelWidth = 172f;

        /// <summary>
        /// Bars are 24 tall and placed every 30, which leaves a 6-unit gap between bars.
        /// </summary>
        const float BarHeight = 24f;
        const float BarPitch = 30f;
        /// <summary>
        /// The numbers block is 5 × 28 = 140 tall. StatsContentHeight uses the same two values.
        /// </summary>
        const float NumbersLineHeight = 28f;
        const int NumbersLines = 5;

        public const string BlockName = "Block";
        public const string StatsPlateName = "Stats Plate";

        /// <summary>
        /// The reticle row is taller than a slot row, so the step past it is 96 + 8 = 104.
        /// </summary>
        const float ReticleRowHeight = 96f;
        public const string PicturePlateName = "Plate";
        public const string PictureCardName = "Card";

        public const string PreviewSlotName = "PreviewSlot";
        public const string LockedStripName = "Locked Strip";
        public const string MissingName = "Missing";

        public const float SwatchSize = 96f;
        public const float SwatchHoloMaxScale = 2f;  // the holo's widest dot
        // Alpha of a row that cannot be changed.
        public const float DeadRowAlpha = 0.38f;

        // One line across the bottom of the locked card.
        public const string LockedNoteText = "THIS LOBBY PLAYS DEFAULT KITS  ·  YOURS IS KEPT";
        const float LockedStripHeight = 32f;
        public const string LockedHelp =
            "THIS LOBBY PLAYS DEFAULT KITS. YOUR OWN KIT IS KEPT FOR THE NEXT ONE";
        public const string ReticleHelp =
            "RETICLE COLOUR FOR EVERY SIGHT: THE DOT, THE HOLO RING AND THE 2.5X CHEVRON. THE SAME SETTING AS IN SETTINGS";
        public const string ReticleIronsHelp = "FIT AN OPTIC TO SEE ITS RETICLE";

        /// <summary>
        /// Called by Notify after a saved kit or sight change. It is not called for a reticle
        /// colour change or when the kit is locked.
        /// </summary>
        public System.Action OnChanged;
        public UiModal Modal { get; private set; }
        public GameConfig Config => _cfg;
        public int WeaponIndex { get; private set; }
        public WeaponId Id { get; private set; }
        /// <summary>
        /// Bitfield of fitted slots, tested against GunsmithMath.Slots[slot]. When the kit is
        /// locked it holds the gun's default mask and the saved preference is never read.
        /// </summary>
        public int Mask { get; private set; }
        public bool Locked { get; private set; }
        /// <summary>
        /// Read once in Open and passed to every optic help line and to the numbers text.
        /// </summary>
        public float Fov { get; private set; }

        /// <summary>
        /// Recomputed on every read, never stored. Pick, PressReset and SetSight compare it before
        /// and after a change to see whether anything moved.
        /// </summary>
        public SightKind Sight => SightLook.ForKit(Id, Mask, !Locked);

        /// <summary>
        /// Indexed by slot. An entry is null where the gun does not take that slot, and Refresh and
        /// Pick skip or refuse such a slot.
        /// </summary>
        public MenuSegmented[] Rows { get; private set; }
        public TextMeshProUGUI[] NotOnGun { get; private set; }
        /// <summary>
        /// Empty when the optic slot is not allowed. Otherwise entry i is the sight behind segment
        /// i of the optic row.
        /// </summary>
        public SightKind[] OpticKinds { get; private set; }
        public MenuSegmented ReticleRow { get; private set; }          // null on a gun that takes no optic
        public TextMeshProUGUI ReticleNotOnGun { get; private set; }
        public Image ReticleSwatch { get; private set; }
        public RawImage ReticleImage { get; private set; }
        /// <summary>
        /// The sight the swatch was last drawn for. On iron sights this is the gun's saved sight
        /// rather than Irons.
        /// </summary>
        public SightKind SwatchSight { get; private set; }
        /// <summary>
        /// Null for disallowed slots. SetRowLive accepts a null group.
        /// </summary>
        public CanvasGroup[] RowGroups { get; private set; }
        public CanvasGroup ReticleGroup { get; private set; }

        public RectTransform Plate { get; private set; }
        public Image Card { get; private set; }
        public RectTransform PreviewSlot { get; private set; }
        public TextMeshProUGUI LockedNote { get; private set; }
        public MenuBarRow[] Bars { get; private set; }
        public StatBarDelta[] StatBars { get; private set; }
        public TextMeshProUGUI[] Deltas { get; private set; }
        public TextMeshProUGUI Numbers { get; private set; }
        public BlockPlate PictureBlock { get; private set; }
        public BlockPlate StatsBlock { get; private set; }
        public ReticleSwatch Chip => _chip;
        public MenuButton ResetButton { get; private set; }
        public MenuButton DoneButton { get; private set; }
        /// <summary>
        /// True when the shooting range plays the fit cue itself. Speak then stays silent on a
        /// Fitted press only.
        /// </summary>
        public bool FitSoundElsewhere { get; set; }

        /// <summary>
        /// Read when a panel is built, so a change takes effect on the next panel opened.
        /// </summary>
        public static float InnerPlateDepth = 3f;
        public static float StatsPlateInset = 16f;

        public static Color SwatchGrey => Solrivio.Game.ReticleSwatch.Ground;

        /// <summary>
        /// These three properties forward to ReticleSwatch's static scales, so a change affects
        /// every swatch, not just this panel's.
        /// </summary>
        public static float SwatchDotScale
        {
            get { return Solrivio.Game.ReticleSwatch.DotScale; }
            set { Solrivio.Game.ReticleSwatch.DotScale = value; }
        }

        public static float SwatchHoloScale
        {
            get { return Solrivio.Game.ReticleSwatch.HoloScale; }
            set { Solrivio.Game.ReticleSwatch.HoloScale = value; }
        }

        public static float SwatchChevronScale
        {
            get { return Solrivio.Game.ReticleSwatch.ChevronScale; }
            set { Solrivio.Game.ReticleSwatch.ChevronScale = value; }
        }

        /// <summary>
        /// Pitch and gain passed to UiAudio.Play for a Fitted press only.
        /// </summary>
        public static float AttachClickPitch = 1f;
        public static float AttachClickGainDb = 0f;

        // The modal's Closed hook releases this swatch's textures; that is the
        // one teardown this panel has to do.
        readonly ReticleSwatch _chip = new ReticleSwatch(SwatchSize);
        public const string RouteName = "gunsmith";
        /// <summary>
        /// When set, it supplies the canvas for the route. Otherwise MenuCanvas searches the scene.
        /// </summary>
        public static System.Func<MenuUi> RouteCanvas;
        /// <summary>
        /// The one panel the route opened and still tracks. It is cleared when that panel closes or
        /// before the next route open.
        /// </summary>
        public static GunsmithPanel RoutePanel { get; private set; }

        /// <summary>
        /// Runs before the first scene loads, so the route is registered before anything can ask
        /// for it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void AutoRegisterRoute()
        {
            RegisterRoute();
        }

        public static bool RegisterRoute()
        {
            // Returns whatever PreviewRoutes.Register reports about the registration.
            return PreviewRoutes.Register(RouteName, ShowRoute);
        }

        // The gun is a catalogue number or a name; empty shows the equipped
        // class's primary.
        public static void ShowRoute(string arg)
        {
            // The override comes first. A null from the override is treated the same as a failed
            // search.
            MenuUi canvas = RouteCanvas != null ? RouteCanvas() : MenuCanvas();
            if (canvas == null)
            {
                throw new System.InvalidOperationException("no menu canvas to open the GUNSMITH on");
            }

            GameConfig cfg = ConfigStore.Load();
            int gun = RouteGun(cfg, arg);
            // Closes the previous route panel first, so at most one route modal is open.
            CloseRoutePanel();
            GunsmithPanel opened = null;
            // The closed hook clears RoutePanel only if it still names this panel. A stale panel
            // that closes later therefore leaves a newer one tracked.
            opened = OpenFromMenu(canvas, cfg, gun, null, () =>
            {
                if (ReferenceEquals(RoutePanel, opened))
                {
                    RoutePanel = null;
                }
            });
            // Open returns null on a missing canvas, on an empty weapon list or when the modal
            // fails. The route turns that into an exception.
            if (opened == null)
            {
                throw new System.InvalidOperationException("the GUNSMITH did not open for catalogue gun " + gun);
            }
            RoutePanel = opened;
        }

        // Close any route modal we opened before the next open replaces it.
        public static void CloseRoutePanel()
        {
            // RoutePanel is cleared before Close. The Closed hook's ReferenceEquals check then
            // finds null and does nothing.
            GunsmithPanel panel = RoutePanel;
            RoutePanel = null;
            if (panel != null && panel.Modal != null && panel.Modal.IsOpen)
            {
                panel.Modal.Close();
            }
        }

        /// <summary>
        /// Picks a catalogue index from a number or a title, for example "m4-a1" → "M4A1". It
        /// returns 0 when the config has no weapons.
        /// </summary>
        public static int RouteGun(GameConfig cfg, string arg)
        {
            int count = cfg != null && cfg.Weapons != null ? cfg.Weapons.Length : 0;
            if (count == 0)
            {
                return 0;
            }
            string token = Squash(arg);
            // An argument that squashes to nothing, such as "--", falls through to the equipped
            // primary with no warning.
            if (token.Length > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    // Both the catalogue id and the title are squashed the same way. The first
                    // match in catalogue order wins.
                    if (Squash(AttachmentDefs.IdAt(cfg, i).ToString()) == token
                        || Squash(ClassCatalog.WeaponTitle(cfg, i)) == token)
                    {
                        return i;
                    }
                }
                UnityEngine.Debug.LogWarning("[Solrivio] GUNSMITH route: no gun called '" + arg
                    + "'; showing the equipped class's primary");
            }
            // Both the class index and that class's primary are clamped. A stale setting therefore
            // still lands on a real gun.
            int cls = Mathf.Clamp(MatchSettings.ClassIndex, 0, ClassCatalog.Count - 1);
            return Mathf.Clamp(ClassCatalog.KitFor(cfg, cls).Primary, 0, count - 1);
        }

        // "M4A1", "M4 A1" and "m4-a1" all meet: one letter or digit in line.
        static string Squash(string s)
        {
            // Non-letter, non-digit characters are dropped and the rest is upper-cased
            // invariantly, so the match ignores case and spacing.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        // Whatever canvas the hub actually shows. The isActiveAndEnabled test
        // is load-bearing: DontDestroyOnLoad runners from earlier scenes can
        // leave several MenuControllers in the scene at once.
        static MenuUi MenuCanvas()
        {
            // Returns the Ui of the first active controller that has one. If none qualifies, the
            // search falls back to any active MenuUi.
            MenuController[] controllers = UnityEngine.Object.FindObjectsOfType<MenuController>();
            for (int i = 0; i < controllers.Length; i++)
            {
                if (controllers[i] != null && controllers[i].isActiveAndEnabled && controllers[i].Ui != null)
                {
                    return controllers[i].Ui;
                }
            }
            MenuUi[] uis = UnityEngine.Object.FindObjectsOfType<MenuUi>();
            for (int i = 0; i < uis.Length; i++)
            {
                if (uis[i] != null && uis[i].isActiveAndEnabled)
                {
                    return uis[i];
                }
            }
            return null;
        }

        public static GunsmithPanel Open(MenuUi ui, GameConfig cfg, int weaponIndex,
            System.Action onChanged, System.Action onClosed)
        {
            // This form takes its lock from the config alone and keeps the range-driven
            // FitSoundElsewhere set in the explicit Open.
            return Open(ui, cfg, weaponIndex, cfg != null && cfg.AttachmentsLocked, onChanged, onClosed);
        }

        public static GunsmithPanel OpenFromMenu(MenuUi ui, GameConfig cfg, int weaponIndex,
            System.Action onChanged, System.Action onClosed)
        {
            // A menu open is also locked when the lobby's kit rule says so at this moment.
            bool locked = (cfg != null && cfg.AttachmentsLocked) || KitRuleChoice.LockedNow();
            GunsmithPanel panel = Open(ui, cfg, weaponIndex, locked, onChanged, onClosed);
            if (panel != null)
            {
                // A panel opened from the menu always plays its own fit cue, overriding the range
                // check made in Open.
                panel.FitSoundElsewhere = false;
            }
            return panel;
        }
        // The explicit form. The panel binds THIS config, so the panel writes
        // where the caller reads.
        public static GunsmithPanel Open(MenuUi ui, GameConfig cfg, int weaponIndex, bool locked,
            System.Action onChanged, System.Action onClosed)
        {
            // No canvas, no config or no weapons gives null, and nothing is built.
            if (ui == null || cfg == null || cfg.Weapons == null || cfg.Weapons.Length == 0)
            {
                return null;
            }
            // An out-of-range index is clamped, so −3 opens gun 0 and 99 opens the last gun.
            int wi = Mathf.Clamp(weaponIndex, 0, cfg.Weapons.Length - 1);
            WeaponId id = AttachmentDefs.IdAt(cfg, wi);

            GunsmithPanel g = new GunsmithPanel();
            g._ui = ui;
            g._cfg = cfg;
            g.WeaponIndex = wi;
            g.Id = id;
            g.OnChanged = onChanged;
            g.Locked = locked;
            g.FitSoundElsewhere = RangeCuesListening();
            // A locked panel shows the default kit and never reads or writes the saved kit, which
            // stays as it was.
            g.Mask = g.Locked ? AttachmentDefs.DefaultMask(id) : AttachmentPrefs.Get(id);
            g.Fov = GunsmithMath.PlayerFov();
            // The optic slot is checked before asking for sight options, so a gun without one gets
            // an empty list.
            g.OpticKinds = GunsmithMath.SlotAllowed(id, 0) ? SightDefs.Options(id) : new SightKind[0];

            string scope = "GUNSMITH  ·  " + ClassCatalog.WeaponTitle(cfg, wi).ToUpperInvariant();
            // If the modal fails, the half-made panel is dropped and null is returned.
            UiModal modal = UiModal.Open(ui, "Gunsmith", scope, new Vector2(Width, Height));
            if (modal == null)
            {
                return null;
            }
            g.Modal = modal;
            // The hook is set before Build, so closing the modal always releases the swatch
            // textures and then runs the caller's callback.
            modal.OnClosed = delegate
            {
                g.ReleaseTextures();
                if (onClosed != null)
                {
                    onClosed();
                }
            };
            // Build must come first: Refresh reads Rows, Bars, StatBars and Numbers, which Build
            // creates.
            g.Build(ui, modal);
            g.Refresh();
            return g;
        }

        void Build(MenuUi ui, UiModal m)
        {
            // While this is true, row change actions fired during construction return at once
            // instead of saving.
            _building = true;
            RectTransform body = m.Body;

            float columnWidth = LeftWidth + Gutter;
            // 680 + 32 = 712, so the stats column is 480 wide and sits on the right.
            float statsWidth = 1192f - columnWidth;

            bool block = UiTheme.Kit == KitStyle.Block;
            // The picture plate is pinned top-left at 680 × 186. Its children are added in drawing
            // order: block plate, card, missing-card words, preview slot, locked strip.
            Image plate = ui.MakeImage(body, PicturePlateName, UiTheme.PanelRaised, false);
            UiSprites.Apply(plate, UiSprites.Rounded(UiTheme.RadiusControl));
            MenuUi.At(plate.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, new Vector2(LeftWidth, CardHeight));
            Plate = plate.rectTransform;
            if (block)
            {
                PictureBlock = MakeInnerPlate(ui, plate);
            }
            // White tint with preserveAspect, stretched over the plate, so the art keeps its
            // proportions inside 680 × 186.
            Image card = ui.MakeImage(plate.rectTransform, PictureCardName, Color.white, false);  // the picture shows as painted
            card.preserveAspect = true;
            MenuUi.Stretch(card.rectTransform);
            Sprite illustration = ClassesPage.CardFor(WeaponIndex);
            card.sprite = illustration;
            card.enabled = illustration != null;  // a missing card leaves the plate and its words, not a white rectangle
            Card = card;
            if (illustration == null)
            {
                // A missing card is WORDS on the same plate, never an empty frame.
                MenuUi.Stretch(ui.MakeText(plate.rectTransform, MissingName, BarPitch,
                    TextAlignmentOptions.Center, UiTheme.TextMute,
                    WeaponStats.DisplayName(Id).ToUpperInvariant()).rectTransform);
            }

            // The preview slot sits between the picture and the locked strip.
            PreviewSlot = ui.MakeGroup(plate.rectTransform, PreviewSlotName);
            // Stretched over the whole plate and added after the card, so anything placed in it
            // draws over the picture.
            MenuUi.Stretch(PreviewSlot);

            // Warning strip across the bottom of the card, shown when locked.
            Image banner = ui.MakeImage(plate.rectTransform, LockedStripName, UiTheme.HudPanel, false);
            RectTransform brt = banner.rectTransform;
            brt.anchorMin = new Vector2(0f, 0f);
            brt.anchorMax = new Vector2(1f, 0f);
            brt.pivot = new Vector2(0.5f, 0f);
            brt.offsetMin = Vector2.zero;
            brt.offsetMax = new Vector2(0f, LockedStripHeight);
            LockedNote = ui.MakeText(brt, "Locked Note", 18f, TextAlignmentOptions.Left, UiTheme.Text, LockedNoteText);
            LockedNote.textWrappingMode = TextWrappingModes.NoWrap;
            LockedNote.characterSpacing = 4f;
            MenuUi.Stretch(LockedNote.rectTransform);
            // 12 units of padding on each side keep the note off the strip's rounded edges.
            LockedNote.rectTransform.offsetMin = new Vector2(12f, 0f);
            LockedNote.rectTransform.offsetMax = new Vector2(-12f, 0f);
            LockedNote.raycastTarget = false;
            banner.gameObject.SetActive(Locked);

            // One entry per slot. Entries stay null for slots the gun cannot take.
            Rows = new MenuSegmented[GunsmithMath.Slots.Length];
            NotOnGun = new TextMeshProUGUI[GunsmithMath.Slots.Length];
            RowGroups = new CanvasGroup[GunsmithMath.Slots.Length];

            // The optic row goes first, at 202, then the reticle row at 266, then the remaining
            // slots from 370 in steps of 64.
            float rowTop = CardHeight + 16f;
            BuildSlot(ui, body, 0, rowTop);
            rowTop += SlotRowHeight + SlotRowGap;

            BuildReticle(ui, body, rowTop);
            rowTop += ReticleRowHeight + SlotRowGap;

            for (int i = 1; i < GunsmithMath.Slots.Length; i++)
            {
                BuildSlot(ui, body, i, rowTop);
                rowTop += SlotRowHeight + SlotRowGap;
            }

            // The stats column is right-anchored, runs the full body height and is 480 wide.
            RectTransform stats = ui.MakeGroup(body, "Stats");
            stats.anchorMin = new Vector2(1f, 0f);
            stats.anchorMax = new Vector2(1f, 1f);
            stats.pivot = new Vector2(1f, 1f);
            stats.sizeDelta = new Vector2(statsWidth, 0f);
            stats.anchoredPosition = Vector2.zero;

            // Under the block kit, bars and numbers sit 16 inside the plate, so each bar is 480 −
            // 32 = 448 wide.
            float plateInset = block ? StatsPlateInset : 0f;
            float barWidth = statsWidth - 2f * plateInset;

            if (block)
            {
                // The plate height is StatsContentHeight plus both insets: 336 + 32 = 368.
                StatsBlock = MakeStatsPlate(ui, stats,
                    StatsContentHeight + 2f * plateInset);
            }

            // Six bars, matching the 6 in StatsContentHeight. Bar i stands for WeaponStatBar i in
            // Refresh.
            Bars = new MenuBarRow[6];
            StatBars = new StatBarDelta[6];
            Deltas = new TextMeshProUGUI[6];
            for (int i = 0; i < Bars.Length; i++)
            {
                MenuBarRow bar = ui.MakeBar(stats, "Gunsmith " + WeaponStats.BarNames[i], WeaponStats.BarNames[i],
                    0f, QuietBarLook.StatBarFill());
                MenuUi.ApplyKitLook(bar);
                // Bar i's top sits at −(inset + 30·i). Under the block kit, bar 2 sits at −76.
                MenuUi.At(bar.Rect, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(plateInset, -(plateInset + i * BarPitch)), new Vector2(barWidth, BarHeight));
                Bars[i] = bar;
                // Attach may give null. Refresh then falls back to the plain bar for that stat,
                // and Deltas[i] stays null.
                StatBarDelta stat = StatBarDelta.Attach(ui, bar);
                StatBars[i] = stat;
                // The stat bar carries the delta; without one there is no delta text.
                Deltas[i] = stat != null ? stat.DeltaText : null;
            }

            // Under the block kit, 16 + 6·30 + 16 = 212; without it, 196.
            float numbersTop = plateInset + Bars.Length * BarPitch + 16f;
            Numbers = ui.MakeText(stats, "Numbers", 22f, TextAlignmentOptions.TopLeft, UiTheme.Text, "");
            Numbers.textWrappingMode = TextWrappingModes.NoWrap;
            // The numbers block therefore spans 212 to 352 below the column top under the block
            // kit.
            MenuMake(Numbers.rectTransform, numbersTop, NumbersLines * NumbersLineHeight, plateInset);

            DoneButton = m.AddFooterButton("Done", "DONE", UiButtonStyle.Primary, delegate { m.Close(); });
            // ResetToDefault is only the initial action. AnswerPress below replaces it, so a press
            // goes through PressReset and plays its cue.
            ResetButton = m.AddFooterButton("Reset", "RESET TO DEFAULT", UiButtonStyle.Secondary, ResetToDefault);
            if (DoneButton != null)
            {
                DoneButton.Help = Locked ? LockedHelp : "KITS SAVE AS YOU CHANGE THEM";
            }
            if (ResetButton != null)
            {
                // The reset help mentions the sight only when the gun has an optic slot, matching
                // what ResetToDefault actually resets.
                ResetButton.Help = Locked ? LockedHelp
                    : OpticKinds.Length != 0 ? "BACK TO THE KIT AND THE SIGHT THIS GUN SHIPS WITH"
                    : "BACK TO THE KIT THIS GUN SHIPS WITH";
            }
            if (ResetButton != null && ResetButton.Button != null)
            {
                // On a locked panel, Reset is disabled here. PressReset refuses as well if it is
                // reached another way.
                ResetButton.Button.interactable = !Locked;
                AnswerPress(ResetButton, () => PressReset());
            }

            // Done is the modal's default button.
            m.DefaultButton = DoneButton;
            _building = false;
        }

        // Stats column height: the six bars across their pitch, a gap, then the
        // numbers lines below them.
        public static float StatsContentHeight
        {
            get
            {
                // 6·30 + 16 + 5·28 = 336.
                return 6 * BarPitch + 16f + NumbersLines * NumbersLineHeight;
            }
        }

        /// <summary>
        /// Top-anchored strip, full width minus the inset on each side. For top 212, height 140 and
        /// inset 16 it covers 212 to 352 down, from x 16 to width − 16.
        /// </summary>
        static void MenuMake(RectTransform rt, float top, float height, float inset)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.offsetMin = new Vector2(inset, -top - height);
            rt.offsetMax = new Vector2(-inset, -top);
        }

        // Under the block kit the picture plate goes clear and a block plate
        // sits behind the picture as its first child.
        static BlockPlate MakeInnerPlate(MenuUi ui, Image plate)
        {
            // The plate's alpha is set to zero, not disabled, so its rect still parents the card
            // while the block plate supplies the look.
            Color c = plate.color;
            c.a = 0f;
            plate.color = c;
            RectTransform block = ui.MakeGroup(plate.rectTransform, BlockName);
            MenuUi.Stretch(block);
            // First sibling draws first, so the block plate sits under the card and the words.
            block.SetAsFirstSibling();

            BlockPlate bp = block.gameObject.AddComponent<BlockPlate>();
            bp.raycastTarget = false;
            bp.Set(BlockStyle.SlateMenu, InnerPlateDepth, 3f);
            return bp;
        }

        // The same block plate sits behind the stats column.
        static BlockPlate MakeStatsPlate(MenuUi ui, RectTransform column, float height)
        {
            // Top-anchored, full column width and the given height. As first sibling it draws
            // under the bars and the numbers.
            RectTransform plate = ui.MakeGroup(column, StatsPlateName);
            plate.anchorMin = new Vector2(0f, 1f);
            plate.anchorMax = new Vector2(1f, 1f);
            plate.pivot = new Vector2(0.5f, 1f);
            plate.offsetMin = new Vector2(0f, -height);
            plate.offsetMax = Vector2.zero;
            plate.SetAsFirstSibling();

            BlockPlate bp = plate.gameObject.AddComponent<BlockPlate>();
            bp.raycastTarget = false;
            bp.Set(BlockStyle.SlateMenu, InnerPlateDepth, 3f);
            return bp;
        }

        /// <summary>
        /// Builds one slot row at the given top: a label, then either a choice or a "NOT ON THIS
        /// GUN" note.
        /// </summary>
        void BuildSlot(MenuUi ui, RectTransform body, int slot, float top)
        {
            RectTransform row = ui.MakeGroup(body, "Slot " + GunsmithMath.SlotLabels[slot]);
            MenuMakeRow(row, top);

            TextMeshProUGUI label = ui.MakeText(row, "Label", 22f, TextAlignmentOptions.Left, UiTheme.Text, GunsmithMath.SlotLabels[slot]);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            RectTransform lrt = label.rectTransform;
            lrt.anchorMin = new Vector2(0f, 0f);
            lrt.anchorMax = new Vector2(0f, 1f);
            lrt.pivot = new Vector2(0f, 0.5f);
            lrt.offsetMin = new Vector2(4f, 0f);
            lrt.offsetMax = new Vector2(SlotLabelWidth, 0f);

            // A disallowed slot gets only the note. Rows[slot] and RowGroups[slot] stay null, so
            // Refresh skips the slot and Pick refuses it.
            if (!GunsmithMath.SlotAllowed(Id, slot))
            {
                TextMeshProUGUI nope = ui.MakeText(row, "Not On Gun", 22f, TextAlignmentOptions.Left,
                    UiTheme.TextMute, "NOT ON THIS GUN");
                RectTransform nrt = nope.rectTransform;
                nrt.anchorMin = new Vector2(0f, 0f);
                nrt.anchorMax = new Vector2(1f, 1f);
                nrt.offsetMin = new Vector2(180f, 0f);
                nrt.offsetMax = Vector2.zero;
                NotOnGun[slot] = nope;
                return;
            }
            MenuSegmented seg;
            if (slot == 0)
            {
                // The optic slot lists the gun's sights in their own words.
                seg = ui.MakeSegmented(row, "Gunsmith " + GunsmithMath.SlotLabels[slot], null,
                    SightDefs.Words(Id), 0, i => OnOptic(i));
                NarrowLabels(seg);
                for (int i = 0; i < seg.Segments.Length; i++)
                {
                    // Optic help is built once from the saved kit, not from Mask. A locked panel
                    // shows the lobby note instead.
                    seg.Segments[i].Help = Locked
                        ? LockedHelp
                        : GunsmithMath.OpticHelp(_cfg, WeaponIndex, AttachmentPrefs.Get(Id), OpticKinds[i], Fov);
                }
            }
            else
            {
                // A per-slot copy for the lambda. Option 1 means fitted and option 0 means not
                // fitted.
                int recorded = slot;
                seg = ui.MakeSegmented(row, "Gunsmith " + GunsmithMath.SlotLabels[slot], null,
                    GunsmithMath.SlotWords[slot], 0, i => OnSlot(recorded, i == 1));
                string slotHelp = Locked ? LockedHelp : SlotHelp(slot);
                for (int i = 0; i < seg.Segments.Length; i++)
                {
                    seg.Segments[i].Help = slotHelp;
                }
            }
            RectTransform srt = seg.Rect;
            srt.anchorMin = new Vector2(0f, 0f);
            srt.anchorMax = new Vector2(1f, 1f);
            srt.pivot = new Vector2(0.5f, 0.5f);
            // The choice starts at 180, past the 172-wide label, and fills the rest of the row.
            srt.offsetMin = new Vector2(180f, 0f);
            srt.offsetMax = Vector2.zero;
            Rows[slot] = seg;
            // The group lets SetRowLive dim the whole row and block its input.
            RowGroups[slot] = row.gameObject.AddComponent<CanvasGroup>();

            int pressed = slot;
            // The press path replaces the buttons' click listeners, so a click goes through
            // PressSlot and its cue.
            AnswerPresses(seg, i => PressSlot(pressed, i));
        }

        // The reticle is its own row: a colour choice plus the picture beside it.
        void BuildReticle(MenuUi ui, RectTransform body, float top)
        {
            // Sits between the optic row and the other slots, with the same column rules but 96
            // tall.
            RectTransform row = ui.MakeGroup(body, "Slot RETICLE");
            MenuMakeRow(row, top, ReticleRowHeight);

            TextMeshProUGUI label = ui.MakeText(row, "Label", 22f, TextAlignmentOptions.Left,
                UiTheme.Text, "RETICLE");
            label.textWrappingMode = TextWrappingModes.NoWrap;
            RectTransform lrt = label.rectTransform;
            lrt.anchorMin = new Vector2(0f, 0f);
            lrt.anchorMax = new Vector2(0f, 1f);
            lrt.pivot = new Vector2(0f, 0.5f);
            lrt.offsetMin = new Vector2(4f, 0f);
            lrt.offsetMax = new Vector2(SlotLabelWidth, 0f);

            // Keyed on OpticKinds being empty, so this row and the optic slot always agree.
            // ReticleRow stays null in this case.
            if (OpticKinds.Length == 0)
            {
                // No OPTIC, no picture in it, so nothing to colour.
                TextMeshProUGUI nope = ui.MakeText(row, "Not On Gun", 22f, TextAlignmentOptions.Left,
                    UiTheme.TextMute, "NOT ON THIS GUN");
                RectTransform nrt = nope.rectTransform;
                nrt.anchorMin = new Vector2(0f, 0f);
                nrt.anchorMax = new Vector2(1f, 1f);
                nrt.offsetMin = new Vector2(180f, 0f);
                nrt.offsetMax = Vector2.zero;
                ReticleNotOnGun = nope;
                return;
            }

            // Created only for a gun with an optic. RefreshReticle dims this group on iron sights.
            ReticleGroup = row.gameObject.AddComponent<CanvasGroup>();

            // A fresh copy: the next reader of SightDefs.ReticleColourWords must
            // still see the names THIS line was built from.
            string[] names = (string[])SightDefs.ReticleColourWords.Clone();
            // Starts on the saved colour index, which is shared by every gun and sight.
            MenuSegmented seg = ui.MakeSegmented(row, "Gunsmith RETICLE", null, names,
                SightPrefs.ReticleIndex, i => OnReticle(i));
            NarrowLabels(seg);

            RectTransform srt = seg.Rect;
            srt.anchorMin = new Vector2(0f, 0.5f);
            srt.anchorMax = new Vector2(1f, 0.5f);
            srt.pivot = new Vector2(0.5f, 0.5f);
            // 56 tall and centred vertically (−28 to +28). It ends 104 from the right, which
            // clears the 96 swatch plus an 8 gap.
            srt.offsetMin = new Vector2(180f, -28f);
            srt.offsetMax = new Vector2(-104f, NumbersLineHeight);
            for (int i = 0; i < seg.Segments.Length; i++)
            {
                seg.Segments[i].Help = ReticleHelp;
            }
            ReticleRow = seg;

            AnswerPresses(seg, i => PressReticle(i));

            // A 96-square grey ground, right-anchored and vertically centred in the row.
            Image swatch = ui.MakeImage(row, "Reticle Swatch", SwatchGrey, false);
            UiSprites.Apply(swatch, UiSprites.Rounded(UiTheme.RadiusControl));
            MenuUi.At(swatch.rectTransform, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f),
                Vector2.zero, new Vector2(SwatchSize, SwatchSize));
            ReticleSwatch = swatch;
            swatch.gameObject.AddComponent<RectMask2D>();  // the holo ring may bleed past its frame

            // The live picture child. RefreshReticle fills its texture through _chip.Apply.
            GameObject live = new GameObject("Reticle");
            live.transform.SetParent(swatch.rectTransform, false);
            RawImage pic = live.AddComponent<RawImage>();
            pic.raycastTarget = false;
            MenuUi.At(pic.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(SwatchSize, SwatchSize));
            ReticleImage = pic;
        }

        /// <summary>
        /// Cuts each segment label's side padding to 4 so longer words fit. Vertical offsets are
        /// kept, and labels that are null are skipped.
        /// </summary>
        static void NarrowLabels(MenuSegmented seg)
        {
            for (int i = 0; i < seg.Segments.Length; i++)
            {
                TextMeshProUGUI t = seg.Segments[i].Label;
                if (t == null)
                {
                    continue;
                }
                t.rectTransform.offsetMin = new Vector2(NarrowSegmentPad, t.rectTransform.offsetMin.y);
                t.rectTransform.offsetMax = new Vector2(-NarrowSegmentPad, t.rectTransform.offsetMax.y);
            }
        }

        static void MenuMakeRow(RectTransform row, float top)
        {
            // The default row height for ordinary slots.
            MenuMakeRow(row, top, SlotRowHeight);
        }

        // One authority for a slot row and the reticle row (same column rules).
        static void MenuMakeRow(RectTransform row, float top, float height)
        {
            // Rows are pinned top-left at a fixed 680 width. Only the top and the height vary.
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = new Vector2(0f, 1f);
            row.pivot = new Vector2(0f, 1f);
            row.anchoredPosition = new Vector2(0f, -top);
            row.sizeDelta = new Vector2(LeftWidth, height);
        }

        /// <summary>
        /// The cases follow slot order: 0 optic, 1 suppressor, 2 grip. Any higher slot gets the
        /// laser text.
        /// </summary>
        string SlotHelp(int slot)
        {
            GameConfig c = _cfg;
            switch (slot)
            {
                case 0: return SightDefs.Help(c, SightKind.RedDot, 0f);
                case 1: return "SUPPRESSOR: NO MINIMAP PING, QUIET SHOTS, "
                    + Percent(c.AttachSuppressorFalloffMult - 1f) + " DAMAGE RANGE, "
                    + Signed(c.AttachSuppressorAdsTimeAdd, "0.00") + " S TO AIM";
                case 2: return "GRIP: " + Percent(c.AttachGripRecoilMult - 1f) + " RECOIL, "
                    + Signed(c.AttachGripAdsTimeAdd, "0.00") + " S TO AIM, "
                    + Percent(c.AttachGripAdsMoveMult - 1f) + " AIMED WALK SPEED";
                default: return "LASER: A BEAM EVERYONE SEES, TIGHTER HIP FIRE; T TOGGLES IT";
            }
        }

        // The sign is written once, never twice (+-0.00 S).
        static string Signed(float v, string format)
        {
            // For example, Signed(0.05f, "0.00") gives "+0.05" and −0.12 gives "-0.12". Negative
            // zero passes the >= test and reads "+0.00".
            return (v >= 0f ? "+" : "-") + Math.Abs(v).ToString(format, CultureInfo.InvariantCulture);
        }

        // A tuning fraction read as a signed whole percent: -0.06 is "-6 %".
        static string Percent(float fraction)
        {
            // For example, 0.25 gives "+25 %", and −0.004 rounds to 0 and reads "+0 %".
            int v = Mathf.RoundToInt(fraction * 100f);
            return (v >= 0 ? "+" : "-") + Math.Abs(v).ToString(CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>
        /// The row's own change action. A locked panel only redraws, snapping the row back to the
        /// kit on show.
        /// </summary>
        void OnSlot(int slot, bool on)
        {
            if (_building)
            {
                return;
            }
            if (Locked)
            {
                Refresh();
                return;
            }
            SetMask(GunsmithMath.WithSlot(Id, Mask, slot, on));
        }

        /// <summary>
        /// An optic index outside OpticKinds, or a locked panel, redraws instead of saving.
        /// </summary>
        void OnOptic(int index)
        {
            if (_building)
            {
                return;
            }
            if (Locked || index < 0 || index >= OpticKinds.Length)
            {
                Refresh();
                return;
            }
            SetSight(OpticKinds[index]);
        }

        /// <summary>
        /// On iron sights no colour is saved, and the redraw puts the row back on the saved colour.
        /// </summary>
        void OnReticle(int index)
        {
            if (_building)
            {
                return;
            }
            if (Sight == SightKind.Irons)
            {
                // No reticle on screen, so no colour on offer to save.
                Refresh();
                return;
            }
            SetReticleColour(index);
        }

        // Each segment press goes to the given press path in place of the
        // segment's own listeners.
        static void AnswerPresses(MenuSegmented seg, System.Action<int> press)
        {
            if (seg == null || seg.Segments == null || press == null)
            {
                return;
            }
            // Each button gets its own copy of i. Without it, every lambda would see the loop's
            // final value.
            for (int i = 0; i < seg.Segments.Length; i++)
            {
                int at = i;
                MenuButton mb = seg.Segments[i];
                if (mb == null || mb.Button == null)
                {
                    continue;
                }
                // RemoveAllListeners clears only listeners added at runtime, so the segmented
                // control's own click handling is dropped here.
                mb.Button.onClick.RemoveAllListeners();
                mb.Button.onClick.AddListener(() => press(at));
            }
        }

        static void AnswerPress(MenuButton button, System.Action press)
        {
            if (button == null || button.Button == null || press == null)
            {
                return;
            }
            // The same replacement for a single button: the click goes only to the given press
            // path.
            button.Button.onClick.RemoveAllListeners();
            button.Button.onClick.AddListener(() => press());
        }

        // Exactly one sound per press:
        //   Fitted     a slot took a part:        attach click, 1.00 / 0.0 dB, not spatial
        //   Setting    a reticle colour saved:    tab switch cue
        //   Unchanged  chosen again or Reset on an unchanged kit: click cue
        //   Refused    anything rejected:         denied cue
        // and a rejection never borrows the attach click.
        public GunsmithPick PressSlot(int slot, int index)
        {
            // _glide is true only while Pick runs, so any Refresh inside passes glide to the rows.
            // The finally clears it even if Pick throws.
            _glide = true;
            GunsmithPick pick;
            try
            {
                pick = Pick(slot, index);
            }
            finally
            {
                _glide = false;
            }
            // The cue plays after the flag is cleared and after any save, so it reflects the final
            // outcome.
            Speak(pick, 0f);
            return pick;
        }

        GunsmithPick Pick(int slot, int index)
        {
            // A slot that has no row, or no rows at all, is refused without a redraw.
            if (Rows == null || slot < 0 || slot >= Rows.Length || Rows[slot] == null)
            {
                return GunsmithPick.Refused;
            }
            MenuSegmented seg = Rows[slot];
            // Never fit what this kit cannot hold, and never accept a locked press.
            if (Locked || index < 0 || index >= seg.Options.Length)
            {
                Refresh();
                return GunsmithPick.Refused;
            }
            // Pressing the option already shown counts as Unchanged: nothing is saved and nothing
            // is redrawn.
            if (index == seg.Index)
            {
                return GunsmithPick.Unchanged;
            }
            // Snapshot taken before the change. Fitted is claimed only if Mask or Sight actually
            // moved.
            int mask = Mask;
            SightKind sight = Sight;
            if (slot == 0)
            {
                // Guards segments that have no sight behind them.
                if (index >= OpticKinds.Length)
                {
                    Refresh();
                    return GunsmithPick.Refused;
                }
                SetSight(OpticKinds[index]);
            }
            else
            {
                // Option 1 fits the part and option 0 removes it, and WithSlot computes the new
                // mask. SetMask may still leave Mask unchanged after Sanitise.
                SetMask(GunsmithMath.WithSlot(Id, Mask, slot, index == 1));
            }
            if (Mask != mask || Sight != sight)
            {
                return GunsmithPick.Fitted;
            }
            // The change was swallowed, for example when Sanitise kept the old mask. The row is
            // redrawn back to the kit and the press is refused.
            Refresh();
            return GunsmithPick.Refused;
        }

        public GunsmithPick PressReticle(int index)
        {
            _glide = true;
            GunsmithPick pick;
            try
            {
                // Nothing on screen to colour, nothing to save.
                if (ReticleRow == null || index < 0 || index >= ReticleRow.Options.Length)
                {
                    pick = GunsmithPick.Refused;
                }
                else if (Sight == SightKind.Irons)
                {
                    Refresh();
                    pick = GunsmithPick.Refused;
                }
                else if (index == SightPrefs.ReticleIndex)
                {
                    pick = GunsmithPick.Unchanged;
                }
                else
                {
                    SetReticleColour(index);
                    pick = GunsmithPick.Setting;
                }
            }
            finally
            {
                _glide = false;
            }
            // Position is the row's index after the press, spread over 0..1. With 5 colours, index
            // 2 gives 0.5. A single-option row gives 0.
            float position = ReticleRow != null && ReticleRow.Options.Length > 1
                ? (float)ReticleRow.Index / (ReticleRow.Options.Length - 1) : 0f;
            Speak(pick, position);
            return pick;
        }

        public GunsmithPick PressReset()
        {
            GunsmithPick pick;
            // A locked panel saves nothing and answers with the denied cue.
            if (Locked)
            {
                pick = GunsmithPick.Refused;
            }
            else
            {
                // Snapshot taken before the reset. Mask and Sight are compared again after it.
                int mask = Mask;
                SightKind sight = Sight;
                _glide = true;
                try
                {
                    ResetToDefault();
                }
                finally
                {
                    _glide = false;
                }
                // A Reset that moves nothing says so and claims no fit.
                pick = Mask != mask || Sight != sight ? GunsmithPick.Fitted : GunsmithPick.Unchanged;
            }
            Speak(pick, 0f);
            return pick;
        }

        // Two cues must not answer one fit. When the shooting range owns the
        // fit cue, the panel stays silent on a fit; everything else still speaks.
        void Speak(GunsmithPick pick, float position)
        {
            // Every press path goes through here, so a Fitted press is silent when the range owns
            // fit sounds and every other pick still sounds.
            if (PanelSpeaks(pick, FitSoundElsewhere))
            {
                SoundOf(pick, position);
            }
        }

        public static bool PanelSpeaks(GunsmithPick pick, bool fitSoundElsewhere)
        {
            // Silent only for the pair (Fitted, owned elsewhere). Refused, Unchanged and Setting
            // always speak.
            return pick != GunsmithPick.Fitted || !fitSoundElsewhere;
        }

        public static bool FitSoundOwnedByRange(bool isRange, bool rangeCuesOn, bool cuesEnabled)
        {
            // The three-flag form treats the range as not silenced.
            return FitSoundOwnedByRange(isRange, rangeCuesOn, cuesEnabled, false);
        }

        // Silenced range cues own nothing.
        public static bool FitSoundOwnedByRange(bool isRange, bool rangeCuesOn, bool cuesEnabled, bool rangeSilenced)
        {
            // Ownership needs all four: a range, active cues, cues enabled in tuning, and no
            // silencing.
            return isRange && rangeCuesOn && cuesEnabled && !rangeSilenced;
        }

        // Works out who owns the fit sound: only the practice range with
        // active, enabled and unsilenced range cues.
        static bool RangeCuesListening()
        {
            // With no runner, nothing can own the fit sound, so the panel plays it.
            GameRunner run = GameRunner.Instance;
            if (run == null)
            {
                return false;
            }
            RangeCues cues = run.GetComponent<RangeCues>();
            // Silencing takes the process arguments, photo mode and killcam replay, so a photo or
            // replay run leaves the fit cue to the panel.
            bool mute = RangeSilenced(
                System.Environment.GetCommandLineArgs(),
                BenchRunner.PhotoMode, KillcamDirector.IsReplaying);
            return FitSoundOwnedByRange(run.IsRange,
                cues != null && cues.isActiveAndEnabled,
                RangeCues.Tuning.Enabled, mute);
        }

        // Same verdict the range cues use: scripted-run args, photo mode, replay.
        public static bool RangeSilenced(string[] args, bool photo, bool killcam)
        {
            // Only photo, the scripted-run result from args, and killcam vary here. The other
            // arguments are fixed.
            return RangeCueRules.Silent(true, photo,
                RangeCueRules.ScriptedRun(args), killcam, false, true);
        }

        public static void SoundOf(GunsmithPick pick, float position)
        {
            switch (pick)
            {
                case GunsmithPick.Fitted:
                    // The attach click plays with the static pitch and gain and the final 0
                    // argument. It is used for Fitted only.
                    UiAudio.Play(SoundId.AttachClick, AttachClickPitch, AttachClickGainDb, 0f);
                    break;
                case GunsmithPick.Unchanged:
                    UiFeedback.Emit(UiCue.Click, 0f);
                    break;
                case GunsmithPick.Setting:
                    // Only the tab cue receives the position. Every other cue plays at 0.
                    UiFeedback.Emit(UiCue.TabSwitch, position);
                    break;
                default:
                    UiFeedback.Emit(UiCue.Denied, 0f);
                    break;
            }
        }

        // ── The sight slot ──────────────────────────────────────────────
        // Pressing a different sight IS fitting it, so it is saved and the kit
        // is saved with it; a sight the gun does not allow is ignored.

        public void SetSight(SightKind sight)
        {
            // A locked panel, a gun with no optic, or a sight the gun does not allow changes
            // nothing.
            if (Locked || OpticKinds.Length == 0 || !SightDefs.Allowed(Id, sight))
            {
                return;
            }
            SightKind was = Sight;
            // Irons is not saved as a sight preference. Only the mask moves, through WithSight.
            if (sight != SightKind.Irons)
            {
                SightPrefs.Set(Id, sight);
            }
            // The mask that goes with the chosen sight is sanitised before it is compared and
            // saved.
            int want = AttachmentPrefs.Sanitise(Id, GunsmithMath.WithSight(Id, Mask, sight));
            bool maskChanged = want != Mask;
            if (maskChanged)
            {
                Mask = AttachmentPrefs.Set(Id, want);
            }
            // Nothing is redrawn or notified when neither the mask nor the derived sight changed.
            if (!maskChanged && Sight == was)
            {
                return;  // the optic row says what the gun wears, already
            }
            Refresh();
            Notify();
        }

        // Saves the reticle colour for every sight and refreshes the picture.
        public void SetReticleColour(int index)
        {
            // The row does not exist on a gun that takes no optic.
            if (OpticKinds.Length == 0)
            {
                return;
            }
            // Saved as the shared colour index for every sight. Only the view is redrawn, and
            // OnChanged is not called.
            SightPrefs.ReticleIndex = index;
            Refresh();
        }

        // One press puts the whole setup back to what the gun shipped with.
        public void ResetToDefault()
        {
            if (Locked)
            {
                return;
            }
            // The saved kit is cleared, and the saved sight too on a gun that has an optic slot.
            AttachmentPrefs.Reset(Id);
            if (OpticKinds.Length != 0)
            {
                // Only a gun with an optic slot has a sight to reset.
                SightPrefs.Reset(Id);
            }
            // Mask is set straight to the default rather than read back from the prefs.
            Mask = AttachmentDefs.DefaultMask(Id);
            Refresh();
            Notify();
        }

        public void SetMask(int mask)
        {
            if (Locked)
            {
                return;
            }
            // Sanitise may reduce the requested mask. If the result equals Mask, the call does
            // nothing, and Pick reads that as Refused.
            int want = AttachmentPrefs.Sanitise(Id, mask);
            if (want == Mask)
            {
                return;
            }
            // Mask takes whatever Set reports as stored, not the requested value.
            Mask = AttachmentPrefs.Set(Id, want);
            Refresh();
            Notify();
        }

        void Notify()
        {
            if (OnChanged != null)
            {
                OnChanged();
            }
        }

        public void Refresh()
        {
            // The previous flag is kept and restored at the end, so a Refresh inside Build leaves
            // _building on for the rest of Build.
            bool was = _building;
            _building = true;

            SightKind sight = Sight;
            bool glide = _glide;
            for (int slot = 0; slot < Rows.Length; slot++)
            {
                if (Rows[slot] == null)
                {
                    continue;
                }
                // _building stays set, so a row's own action does not re-enter
                // the press paths while it is dressed.
                if (slot == 0)
                {
                    // The optic row shows the current sight's position in OpticKinds. A sight not
                    // in the list shows option 0.
                    Rows[slot].Set(OpticIndex(sight), glide);
                }
                else
                {
                    // Shows option 1 when the slot's flag bit is set in Mask. If that flag were 4
                    // and Mask were 5 (binary 101), the row would show option 1.
                    Rows[slot].Set((Mask & (int)GunsmithMath.Slots[slot]) != 0 ? 1 : 0, glide);
                }
                // Every kit row is dimmed and closed to presses when the panel is locked.
                SetRowLive(RowGroups[slot], Rows[slot], !Locked);
            }

            RefreshReticle(sight);

            // The shipped entry and the fitted result are both passed on, so each stat bar can
            // show the change an attachment makes.
            WeaponDef shipped = _cfg.Weapons[WeaponIndex];
            WeaponDef fitted = GunsmithMath.Effective(_cfg, WeaponIndex, Mask);

            // The stat bar with its delta first, the plain bar as fallback only.
            for (int i = 0; i < Bars.Length; i++)
            {
                if (StatBars[i] != null)
                {
                    StatBars[i].SetStat((WeaponStatBar)i, shipped, fitted, _cfg);
                }
                else
                {
                    // Fallback for a bar with no StatBarDelta: the fitted value divided by 100
                    // sets the fill, with its readout and no delta.
                    Bars[i].Set(WeaponStats.Bar(fitted, (WeaponStatBar)i, _cfg) / 100f,
                        WeaponStats.Readout(fitted, (WeaponStatBar)i, _cfg));
                }
            }
            // The exact numbers too.
            Numbers.SetText(GunsmithMath.NumbersText(_cfg, WeaponIndex, Mask, sight, Fov));

            _building = was;
        }

        /// <summary>
        /// Linear search. It returns 0 when the sight is not offered, including on a gun with no
        /// optic.
        /// </summary>
        public int OpticIndex(SightKind sight)
        {
            for (int i = 0; i < OpticKinds.Length; i++)
            {
                if (OpticKinds[i] == sight)
                {
                    return i;
                }
            }
            return 0;
        }

        // Only an optic paints a reticle, so the colour row is only live when
        // one is fitted.
        public bool ReticleLive => ReticleRow != null && Sight != SightKind.Irons;

        // A locked or unfitted row shows at lower opacity and takes no presses.
        static void SetRowLive(CanvasGroup group, MenuSegmented seg, bool live)
        {
            if (group != null)
            {
                // A dead row shows at 0.38 alpha and ignores input. Blocking raycasts stays on, so
                // pointer events do not pass through to what lies behind it.
                group.alpha = live ? 1f : DeadRowAlpha;
                group.interactable = live;
                group.blocksRaycasts = true;
            }
            if (seg == null || seg.Segments == null)
            {
                return;
            }
            for (int i = 0; i < seg.Segments.Length; i++)
            {
                if (seg.Segments[i] != null && seg.Segments[i].Button != null)
                {
                    // Each button is switched too, not only the group, so a dead row's segments
                    // are marked not interactable individually.
                    seg.Segments[i].Button.interactable = live;
                }
            }
        }

        void RefreshReticle(SightKind sight)
        {
            // No reticle row on a gun without an optic, so there is no swatch to draw.
            if (ReticleRow == null)
            {
                return;
            }

            int colour = SightPrefs.ReticleIndex;
            // The row always shows the saved colour, even on iron sights where choosing one is
            // refused.
            ReticleRow.Set(colour, _glide);
            bool live = sight != SightKind.Irons;
            SetRowLive(ReticleGroup, ReticleRow, live);
            // The help text is swapped on each redraw, so hovering a dead colour row explains why
            // it is dead.
            string why = live ? ReticleHelp : ReticleIronsHelp;
            for (int i = 0; i < ReticleRow.Segments.Length; i++)
            {
                ReticleRow.Segments[i].Help = why;
            }

            // On iron sights the swatch shows the gun's saved sight instead.
            SwatchSight = live ? sight : SightPrefs.Get(Id);
            if (ReticleImage == null)
            {
                return;
            }
            // The swatch is redrawn on every Refresh, for the current sight or, on irons, the
            // saved one.
            _chip.Apply(ReticleImage, SwatchSight, colour, true, null);
        }

        // Called from the modal's Closed hook to give the picture textures back.
        public void ReleaseTextures()
        {
            if (ReticleImage != null)
            {
                // The texture reference is cleared before the swatch releases its textures, so the
                // RawImage is not left pointing at a released texture.
                ReticleImage.texture = null;
            }
            _chip.Release();
        }

        /// <summary>
        /// Reports whether the swatch still has textures to give back.
        /// </summary>
        public bool HoldsTextures => _chip.HoldsTextures;

        GameConfig _cfg;
        MenuUi _ui;
        /// <summary>
        /// True during Build and during each Refresh. Every row callback and OnSlot, OnOptic and
        /// OnReticle return early while it is set.
        /// </summary>
        bool _building;
        bool _glide;  // set only by the three accepted press paths
    }
}
