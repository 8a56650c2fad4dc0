/*
 * Builds and paints a menu page that shows one ProfileData: an identity card with a name editor, a
 * level ribbon with an animated XP bar, sixteen stat tiles, four tabbed tables and a reset
 * confirmation. Build must run first and creates every control once. OnShow picks the data to
 * show: the argument if it is a ProfileData, else PlayerStats.Profile, else an empty profile. It
 * then calls Refresh, which paints every section and then records the XP and the four hero figures
 * in static fields. Those fields outlive the page instance, so a later visit only counts up when
 * they changed. Tick, fed unscaled frame time, handles tab keys, follows canvas scale changes and
 * moves the XP bar, and OnHide lands any running animation at its end.
 */
namespace Solrivio.Game
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// The profile page: who you are, where you are, and everything counted
    /// that you did.
    ///
    ///   IDENTITY ........ your name, behind a small initial tile
    ///   LEVEL RIBBON .... level, rank, and the XP to the next level
    ///   SIXTEEN TILES ... K/D, kills, win rate, accuracy, then the compact
    ///                     row: deaths, headshots, score, time, and so on
    ///   FOUR TABS ....... weapons used, maps and modes played, recent
    ///                     matches, medals
    ///   RESET ........... a confirmation, then everything goes back to zero
    ///
    /// It shows what the <see cref="ProfileData"/> object says and nothing it
    /// does not say. A number never counted reads as a dash, never as a zero.
    ///
    /// The page builds its controls once in <see cref="Build"/> and paints
    /// them in <see cref="Refresh"/>. Nothing is created when it is shown, so
    /// opening and closing it any number of times cannot leave more behind.
    /// </summary>
    public sealed class ProfilePage : IUiPage
    {
        /// <summary>
        /// Serves both as the page's Name and, upper-cased in Build, as the visible page title.
        /// </summary>
        public const string PageName = "profile";

        // ── GEOMETRY ──────────────────────────────────────────────────────

        public const float IdentityWidth = 560f;
        /// <summary>
        /// Horizontal space between the identity card and the level card; Build derives LevelWidth
        /// from it as 1792 - 560 - 32 = 1200.
        /// </summary>
        private const float CardGap = 32f;

        /// <summary>Both cards sit on the same baseline.</summary>
        private const float CardsY = 112f;
        private const float CardHeight = 140f;

        // The level ribbon: a level number, a caption, the next rank, and the
        // XP bar across the bottom.
        private const float XpBarX = 208f;
        /// <summary>
        /// Right margin of the XP bar inside the level card, so XpBarWidth = 1200 - 208 - 32 = 960.
        /// </summary>
        private const float XpBarRight = 32f;

        /// <summary>
        /// The smallest visible fill once any XP is earned. A brand new
        /// profile has done nothing, so its bar stays empty.
        /// </summary>
        public const float XpStub = 4f;

        /// <summary>Four hero tiles across the top.</summary>
        public const int HeroCount = 4;
        /// <summary>
        /// Hero grid column count; TileWidth in Build divides the content width by HeroCount, so
        /// with 16 gaps: (1792 - 16 × 3) / 4 = 436 per hero tile.
        /// </summary>
        public const int TileColumns = 4;

        /// <summary>The hero tiles: tall, with a sparkline under the figure.
        /// Everything else is a one-line item below them.</summary>
        public const float HeroHeight = 112f;
        /// <summary>
        /// Used as both the column and row gap of the hero grid and in the TileWidth sum.
        /// </summary>
        public const float HeroGap = 16f;
        /// <summary>
        /// Hero tiles start 20 below the cards: 112 + 140 + 20 = 272 from the page top.
        /// </summary>
        public const float HeroY = CardsY + CardHeight + 20f;

        // Inside a hero tile. The caption and the figure are drawn separately
        // so the figure can shrink to fit a long number.
        public const float HeroInset = 20f;
        /// <summary>
        /// Offsets measured down from the top of a hero tile: caption at 16, figure box from 40 and
        /// 56 tall.
        /// </summary>
        private const float HeroCaptionY = 16f;
        private const float HeroValueY = 40f;
        private const float HeroValueHeight = 56f;

        /// <summary>The largest figure a hero tile shows. It shrinks from here
        /// rather than starting small and having no headroom.</summary>
        public const float HeroValueSize = 48f;
        /// <summary>
        /// The autosize floor for hero figures; BuildIdentity also uses it as the name text's
        /// largest size.
        /// </summary>
        public const float HeroValueMin = 30f;

        // ── COMPACT TILES ────────────────────────────────────────────────
        public const int CompactColumns = 6;
        /// <summary>
        /// Six columns by two rows gives twelve compact tiles, which matches TileCaptions' sixteen
        /// entries minus the four hero tiles.
        /// </summary>
        public const int CompactRows = 2;
        /// <summary>
        /// Two rows of 44 plus one 8 gap make the 96-high group that BuildTiles places at CompactY.
        /// </summary>
        public const float CompactHeight = 44f;
        public const float CompactGap = 8f;
        /// <summary>
        /// Absolute top of the compact tile group, not derived from HeroY; 272 + 112 leaves 16
        /// above it.
        /// </summary>
        public const float CompactY = 400f;
        public const float CompactInset = 12f;
        private const float CompactValueGap = 8f;
        /// <summary>
        /// LayCompact caps the caption so the figure always keeps at least this width; with
        /// CompactWidth 292 the caption can take at most 292 - 24 - 8 - 72 = 188.
        /// </summary>
        private const float CompactValueMinWidth = 72f;
        private const float CompactTextTop = 8f;
        private const float CompactTextHeight = 28f;

        /// <summary>
        /// Below this canvas scale the caption tracking is tightened and the
        /// longest captions are shortened, so they still fit their tiles.
        /// </summary>
        public const float SmallScaleBelow = 0.62f;
        /// <summary>
        /// Caption tracking below SmallScaleBelow; CaptionTrackingFor returns 8 otherwise.
        /// </summary>
        public const float SmallScaleTracking = 4f;

        // Four tables, one at a time behind the same tab bar.
        public const float TablesY = 520f;
        /// <summary>
        /// Also reused as the height of the name input, the block-kit hero figure and the
        /// empty-state play buttons.
        /// </summary>
        private const float TabBarHeight = 52f;
        private const float TabsTop = 4f;

        /// <summary>The tab key buttons, at the size every other key bar uses.</summary>
        public const float KeycapSize = 44f;
        /// <summary>
        /// Text shown for anything never counted on the text kit; the block kit uses CubeDash
        /// instead because HeroTextFor picks by the cubes flag.
        /// </summary>
        private const string Dash = "—";
        /// <summary>
        /// Separator placed between parts of the subtitle and of the best-match help text.
        /// </summary>
        private const string Dot = "  ·  ";

        /// <summary>Hero tile indices.</summary>
        public const int KdTile = 0;
        /// <summary>
        /// Indices into Tiles, TileCaptions, HeroFormats and HeroSparks; HeroUnits switches on
        /// them.
        /// </summary>
        public const int KillsTile = 1;
        public const int WinRateTile = 2;
        public const int AccuracyTile = 3;

        /// <summary>Compact tile indices.</summary>
        public const int FragKillsTile = 9;
        /// <summary>
        /// PaintTiles fills compact tiles in sequence from HeroCount, so these indices only hold
        /// while that fill order matches TileCaptions.
        /// </summary>
        public const int FavGunTile = 13;
        public const int FavClassTile = 14;
        public const int BestMatchTile = 15;

        /// <summary>The units a hero figure holds when nothing was counted.</summary>
        public const int HeroDash = -1;

        // ── COUNTING UP ──────────────────────────────────────────────────

        /// <summary>Animate in edit mode too; off by default so the editor
        /// does not roll the counters up on every reload.</summary>
        public static bool MotionInEditMode;

        // The numbers the last Refresh painted, so a page opened a second time
        // only counts up when something changed. In memory only.
        private static bool _seen;
        /// <summary>
        /// CareerScore at the last Refresh; PaintLevel compares the new XP against it to decide
        /// whether the bar grew.
        /// </summary>
        private static int _seenXp;
        /// <summary>
        /// Each hero tile's figure in whole units, or HeroDash, at the last Refresh.
        /// </summary>
        private static readonly int[] _seenHero = new int[HeroCount];

        /// <summary>
        /// Public and mutable so tuning can be changed at run time; ResetTuning puts back these
        /// same values.
        /// </summary>
        public static float XpFillDelay = 0.3f;
        public static float XpFillSeconds = 0.7f;
        public static float SinceVisitSeconds = 3f;
        /// <summary>
        /// Each hero tile starts rolling this much later than the one before it: tile 3 starts at 3
        /// × 0.06 = 0.18 s.
        /// </summary>
        public static float HeroStagger = 0.06f;

        // ── THE TABLES ───────────────────────────────────────────────────
        public const int WeaponRowsCapacity = 12;

        // Tab indices, matching MakeTabs ordering.
        public const int WeaponsTab = 0;
        /// <summary>
        /// Must follow the order of the labels passed to MakeTabs in BuildTables, since ShowTable
        /// receives the tab index and uses it to pick the scroll.
        /// </summary>
        public const int MapsTab = 1;
        public const int RecentTab = 2;
        public const int MedalsTab = 3;

        /// <summary>The weapons table's mastery column.</summary>
        public const int WeaponMasteryColumn = 6;

        /// <summary>Maps by modes plus room for the other block, the legacy
        /// block and the totals.</summary>
        public static readonly int MapRowsCapacity =
            MapCatalog.Count * MatchSettings.ModeCodes.Length + 3;

        /// <summary>
        /// Medal grid layout: four columns of 36-high tiles, 12 apart horizontally and 6
        /// vertically.
        /// </summary>
        public const int MedalColumns = 4;
        private const float MedalTileHeight = 36f;
        private const float MedalGap = 6f;
        private const float MedalProgressWidth = 150f;

        /// <summary>
        /// Map-table labels: the legacy row's map cell, and the last row, which holds the
        /// profile-wide totals.
        /// </summary>
        public const string LegacyLabel = "FROM THE BETA";
        public const string TotalLabel = "TOTAL";
        /// <summary>
        /// The block-kit dash, used when a hero figure is HeroDash and cubes are drawn.
        /// </summary>
        public const string CubeDash = "-";

        /// <summary>Tile captions, in tile order.</summary>
        public static readonly string[] TileCaptions =
        {
            "K/D", "KILLS", "WIN RATE", "ACCURACY",
            "DEATHS", "HEADSHOT %", "SCORE", "TIME PLAYED", "ASSISTS", "FRAG KILLS",
            "BEST STREAK", "LONGEST KILL", "MATCHES", "FAV GUN", "FAV CLASS", "BEST MATCH",
        };

        /// <summary>What each tile counts, said where the player is already
        /// looking. Order is TileCaptions' order.</summary>
        public static readonly string[] TileHelp =
        {
            "KILLS PER DEATH. WITH NO DEATHS AT ALL IT IS YOUR KILL COUNT",
            "EVERY KILL IN EVERY FINISHED MATCH, BY ANY WEAPON",
            "WINS OUT OF FINISHED MATCHES. A DRAW IS NOT A WIN. FILLED SQUARES ARE WINS",
            "HITS OUT OF BULLETS FIRED. EACH SHOTGUN PELLET COUNTS AS ONE. KNIFE HITS ARE LEFT OUT",
            "EVERY TIME YOU WERE KILLED, INCLUDING BY YOUR OWN FRAG",
            "KILLS THAT WERE HEADSHOTS",
            "YOUR CAREER SCORE. IT IS ALSO YOUR XP",
            "TIME SPENT IN FINISHED MATCHES, HOURS AND MINUTES",
            "KILLS YOU DAMAGED SOMEBODY ELSE INTO FINISHING",
            "KILLS WITH A FRAG GRENADE",
            "THE MOST KILLS YOU HAVE STRUNG TOGETHER WITHOUT DYING",
            "YOUR LONGEST GUN KILL, MEASURED ALONG THE GROUND",
            "MATCHES PLAYED TO THE END: WINS, LOSSES AND DRAWS",
            "THE GUN WITH THE MOST KILLS",
            "THE CLASS YOU HAVE PLAYED LONGEST",
            "YOUR HIGHEST SCORE IN ONE MATCH",
        };

        /// <summary>One format per hero tile: K/D, KILLS, WIN RATE, ACCURACY.</summary>
        public static readonly string[] HeroFormats = { "{0:0.00}", "{0}", "{0}%", "{0:0.0}%" };

        /// <summary>The sparkline each hero tile draws.</summary>
        public static readonly SparkStat[] HeroSparks =
        {
            SparkStat.KillDeath,
            SparkStat.Kills,
            SparkStat.Results,
            SparkStat.Accuracy,
        };

        /// <summary>
        /// Keyed by weapon name; a missing sprite is stored as null too, so Resources.Load runs at
        /// most once per key for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, Sprite> CardCache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Grouped number formats indexed by decimal count; HeroTextFor clamps the index into 0..3.
        /// </summary>
        private static readonly string[] GroupedFormats = { "N0", "N1", "N2", "N3" };

        /// <summary>The colour of a figure that was never counted.</summary>
        public static readonly Color EmptyValue = UiTheme.TextDim;

        /// <summary>Test reset.</summary>
        public static void ResetTuning()
        {
            // Restores the four animation timings to their field initialisers.
            XpFillDelay = 0.3f;
            XpFillSeconds = 0.7f;
            SinceVisitSeconds = 3f;
            HeroStagger = 0.06f;
        }

        /// <summary>True once this session has painted a profile.</summary>
        public static bool HasSeenThisSession => _seen;

        /// <summary>Called when the profile changes outside the page's own
        /// flow so the next visit counts up from nothing.</summary>
        public static void ForgetLastSeen()
        {
            // With _seen false, ChangedSinceLastSeen returns true for any profile and PaintLevel
            // treats the next Refresh as a first look, filling the bar from zero.
            _seen = false;
            _seenXp = 0;
            for (int i = 0; i < HeroCount; i++)
            {
                _seenHero[i] = 0;
            }
        }

        /// <summary>
        /// The IUiPage surface: the name and root transform for the page stack.
        /// </summary>
        public string Name => PageName;
        public RectTransform Root { get; private set; }

        /// <summary>The data the last Refresh painted, for tests.</summary>
        public ProfileData Shown { get; private set; }

        public TextMeshProUGUI NameText { get; private set; }
        public TextMeshProUGUI InitialText { get; private set; }
        public TextMeshProUGUI RankText { get; private set; }
        public TextMeshProUGUI LevelNumber { get; private set; }
        public TextMeshProUGUI XpText { get; private set; }
        public Image XpFill { get; private set; }

        /// <summary>
        /// Sixteen tiles: the four hero tiles, then the compact row, in
        /// <see cref="TileCaptions"/> order.
        /// </summary>
        public MenuStatTile[] Tiles { get; private set; }

        public MenuTabs Tabs { get; private set; }
        public MenuTable WeaponsTable { get; private set; }
        public MenuTable MapsTable { get; private set; }
        public MenuTable RecentTable { get; private set; }

        public MenuInputRow NameInput { get; private set; }
        public MenuButton EditButton { get; private set; }
        public MenuButton ResetButton { get; private set; }
        public MenuButton BackButton { get; private set; }

        /// <summary>
        /// Layout widths computed once in Build from the fixed content width and kept public for
        /// probes.
        /// </summary>
        public float LevelWidth { get; private set; }
        public float XpBarWidth { get; private set; }
        public float TileWidth { get; private set; }
        public float CompactWidth { get; private set; }

        /// <summary>The hover card each tile feeds.</summary>
        public ProfileTileHover[] TileHovers { get; private set; }

        /// <summary>One sparkline per hero tile.</summary>
        public ProfileSparkline[] Sparklines { get; private set; }

        /// <summary>The pixel figure per hero tile on the block kit; null on
        /// the other kit, which keeps its text figure.</summary>
        public BlockText[] HeroNumbers { get; private set; }

        /// <summary>The level on the block kit; null on the other kit.</summary>
        public BlockText LevelBlock { get; private set; }

        /// <summary>One ticker per hero tile.</summary>
        public UiTicker HeroTicker(int i) => _heroTickers[i];

        /// <summary>True while the ribbon's bar is still travelling.</summary>
        public bool XpFilling => _xpFilling;

        /// <summary>The status line under the ribbon: the next rank, or, for a
        /// few seconds after the bar fills, how much the last visit earned.</summary>
        public TextMeshProUGUI NextRankText => _nextRank;

        /// <summary>
        /// The caption letter spacing last applied by ApplyCanvasScale.
        /// </summary>
        public float CaptionTracking { get; private set; }

        /// <summary>The single panel wrapping every table.</summary>
        public MenuPanel TablesPanel { get; private set; }

        /// <summary>The play buttons built into the tab empty blocks.</summary>
        public MenuButton[] PlayButtons { get; private set; }

        /// <summary>The line under the rank on the identity card.</summary>
        public TextMeshProUGUI CardLine => _cardLine;

        /// <summary>Medal tiles in catalogue order, for probes and tests.</summary>
        public RectTransform[] MedalTiles { get; private set; }

        /// <summary>One medal's title text.</summary>
        public TextMeshProUGUI MedalTitle(int i) => _medalTitle[i];

        /// <summary>A medal's progress line text.</summary>
        public TextMeshProUGUI MedalProgress(int i) => _medalProgress[i];

        /// <summary>True when the medal is earned (the bar is shown).</summary>
        public bool MedalMarked(int i) => _medalBar[i].enabled;

        /// <summary>The reset confirmation while it is open.</summary>
        public UiModal ResetConfirm { get; private set; }

        /// <summary>True while the name is being edited.</summary>
        public bool Editing { get; private set; }

        /// <summary>
        /// Builds every control once: the two cards, the tiles, the tables,
        /// and the name edit controls. Never rebuilds.
        /// </summary>
        public void Build(MenuUi ui, RectTransform stage, UiPageStack stack)
        {
            // The stack is kept for the Back and Play buttons and the menu builder for every later
            // control Build makes.
            _ui = ui;
            _stack = stack;
            Root = ui.MakeGroup(stage, "Page Profile");
            MenuUi.Stretch(Root);
            // All geometry hangs off a left edge of 0 and a fixed 1792 content width; nothing here
            // reads the actual stage size.
            _left = 0f;
            _contentWidth = 1792f;

            // Worked out once: LevelWidth 1200, XpBarWidth 960, TileWidth 436, CompactWidth (1792
            // - 40) / 6 = 292.
            LevelWidth = _contentWidth - IdentityWidth - CardGap;
            XpBarWidth = LevelWidth - XpBarX - XpBarRight;
            TileWidth = (_contentWidth - HeroGap * (HeroCount - 1)) / HeroCount;

            CompactWidth = (_contentWidth - CompactGap * (CompactColumns - 1)) / CompactColumns;

            MenuPageFrame.Title(ui, Root, PageName.ToUpperInvariant());
            // Created empty; Refresh writes the match line, beta note and tag line into it.
            _subtitle = MenuPageFrame.Subtitle(ui, Root, "");

            // Order matters: BuildTables' empty blocks read WeaponsTable's header height, and
            // ApplyCanvasScale runs last because it lays out Tiles and the medal titles that
            // earlier steps create.
            BuildIdentity();
            BuildLevel();
            BuildTiles();
            BuildTables();
            BuildFooter();
            ApplyCanvasScale(CanvasScale());
        }

        // ── LIFECYCLE ────────────────────────────────────────────────────

        public void OnShow(object arg)
        {
            // Any argument that is not a ProfileData becomes null, and Refresh then falls back to
            // the live profile.
            _given = arg as ProfileData;
            // Leaves any half-typed name unsaved; EndEdit only restores the display.
            EndEdit();
            // Every visit opens on the weapons table.
            if (Tabs != null && Tabs.Index != WeaponsTab)
            {
                Tabs.Select(WeaponsTab, true);
            }

            Refresh();
        }

        public void OnHide()
        {
            // Closing the confirmation on hide means a reset can't be confirmed after the page is
            // gone.
            EndEdit();
            if (ResetConfirm != null)
            {
                ResetConfirm.Close();
            }

            // Lands the XP bar, the since-visit line and any rolling hero figure on their final
            // values.
            Settle();
        }

        public bool OnBack()
        {
            // Returns false outside an edit, leaving the back press to the caller; inside an edit
            // it ends the edit without saving and returns true.
            if (!Editing)
            {
                return false;
            }

            EndEdit();       // back out of the edit box first, keep the page
            return true;
        }

        public void Tick(float unscaledDt)
        {
            if (Tabs != null)
            {
                Tabs.HandleKeys();
            }

            // Scale is read every frame; only a change larger than 0.0001 re-runs
            // ApplyCanvasScale, so a steady scale costs one comparison.
            float scale = CanvasScale();
            if (Mathf.Abs(scale - _appliedScale) > 0.0001f)
            {
                ApplyCanvasScale(scale);
            }

            TickXp(unscaledDt);
        }

        /// <summary>
        /// Returns the live canvas scale, or 1 when there is no canvas or it is a test canvas, so
        /// tests lay out at real pixels.
        /// </summary>
        private float CanvasScale()
        {
            if (_ui != null && _ui.Canvas != null && !_ui.IsTestCanvas)
            {
                return _ui.Canvas.scaleFactor;
            }

            return 1f;        // tests lay out at real pixels
        }

        /// <summary>The tracking a caption needs at this scale.</summary>
        public static float CaptionTrackingFor(float scale)
        {
            // Scale 0.5 gives 4, while 0.62 and above give 8; zero or negative scales also give 8
            // because the first test fails.
            return scale > 0f && scale < SmallScaleBelow
                ? SmallScaleTracking
                : 8f;
        }

        public void ApplyCanvasScale(float scale)
        {
            // Recorded before the Tiles check so Tick stops re-applying the same scale even when
            // called before tiles exist.
            _appliedScale = scale;
            CaptionTracking = CaptionTrackingFor(scale);
            if (Tiles == null)
            {
                return;
            }

            // The same rule as CaptionTrackingFor, deciding whether FAV GUN and FAV CLASS are
            // shortened.
            bool small = scale > 0f && scale < SmallScaleBelow;
            for (int i = 0; i < Tiles.Length; i++)
            {
                MenuStatTile tile = Tiles[i];
                if (tile == null || tile.Caption == null)
                {
                    continue;
                }

                // Assigned only when different beyond 0.001, so a re-apply at an unchanged scale
                // does not touch the text component.
                if (Mathf.Abs(tile.Caption.characterSpacing - CaptionTracking) > 0.001f)
                {
                    tile.Caption.characterSpacing = CaptionTracking;
                }

                // For example tile 13 at scale 0.5 becomes "GUN"; every other tile keeps its
                // TileCaptions entry.
                string want = SmallScaleCaption(i, small);
                if (tile.Caption.text != want)
                {
                    tile.Caption.text = want;
                }

                // Compact tiles are laid out again because LayCompact sizes the caption from its
                // text at the floor size, and the text or tracking may just have changed.
                if (i >= HeroCount)
                {
                    LayCompact(tile);
                }
            }

            if (_medalTitle != null)
            {
                // The medal title's largest size is the text floor for this scale, but never under
                // 22, while its minimum stays 18 from BuildMedals.
                float nameMin = Mathf.Max(22f, UiTextFloor.FloorFor(scale));
                for (int m = 0; m < _medalTitle.Length; m++)
                {
                    if (_medalTitle[m] != null)
                    {
                        _medalTitle[m].fontSizeMax = nameMin;
                    }
                }
            }
        }

        /// <summary>The caption a tile shows; the two longest are shortened
        /// at small scales.</summary>
        public static string SmallScaleCaption(int tile, bool small)
        {
            // Only compact tiles 13 and 14 have short forms, and only when small is true.
            if (small && tile == FavGunTile)
            {
                return "GUN";
            }

            if (small && tile == FavClassTile)
            {
                return "CLASS";
            }

            return TileCaptions[tile];
        }

        // ── IDENTITY ──────────────────────────────────────────────────────

        private void BuildIdentity()
        {
            // The identity card sits at the content's left edge, 560 wide and 140 tall.
            RectTransform card = Card("Identity", _left, CardsY, IdentityWidth, CardHeight);

            Image tile = _ui.MakeImage(card, "Initial Tile", UiTheme.Bg0, false);
            UiSprites.Apply(tile, UiSprites.Rounded(UiTheme.RadiusPanel));
            // A 96 square inset 22 on every side fills the card height: 22 + 96 + 22 = 140.
            Box(tile.rectTransform, 22f, 22f, 96f, 96f);

            Image ring = _ui.MakeImage(tile.rectTransform, "Ring", UiTheme.Accent, false);
            UiSprites.Apply(ring, UiSprites.RoundedOutline(UiTheme.RadiusPanel, 2f));
            MenuUi.Stretch(ring.rectTransform);

            InitialText = _ui.MakeDisplayText(tile.rectTransform, "Initial", HeroValueSize,
                TextAlignmentOptions.Center, UiTheme.Accent, "");
            InitialText.characterSpacing = 0f;
            MenuUi.Stretch(InitialText.rectTransform);

            // The name column starts right of the initial tile (22 + 96 + 18) and its 276 width
            // ends at 412, leaving 12 before the edit button at 424, which ends 24 short of the
            // card's 560.
            float nameX = 136f;
            float nameWidth = 276f;
            // Autosizes from 30 down to 22, then cuts with an ellipsis, so a long name never
            // spills over the edit button.
            NameText = _ui.MakeDisplayText(card, "Name", HeroValueMin, TextAlignmentOptions.Left, UiTheme.Text, "");
            UiAllowTruncate.On(NameText);
            NameText.enableAutoSizing = true;
            NameText.fontSizeMax = HeroValueMin;
            NameText.fontSizeMin = 22f;
            NameText.overflowMode = TextOverflowModes.Ellipsis;
            Box(NameText.rectTransform, nameX, 22f, nameWidth, 44f);

            // Submitting the field calls CommitEdit, which saves and repaints; the field's initial
            // text is the saved player name.
            NameInput = _ui.MakeInputField(card, "Name", "", "YOUR NAME",
                MatchSettings.PlayerName, null, _ => CommitEdit());
            MenuUi.ApplyKitLook(NameInput);
            // The same scale rule as CanvasScale, inlined because _appliedScale is not set yet at
            // this point.
            float scale = _ui.Canvas != null && !_ui.IsTestCanvas ? _ui.Canvas.scaleFactor : 1f;
            JoinDialog.ApplyFieldLook(NameInput, JoinDialog.FieldEdgeWidth(scale));
            // Caps the typed name at 16 characters.
            NameInput.Field.characterLimit = 16;
            MenuUi.Slice(NameInput.Field.GetComponent<RectTransform>(), 0f, 1f, 0f, 0f);
            Box(NameInput.Rect, nameX, 18f, nameWidth, TabBarHeight);
            // Hidden until BeginEdit swaps it in for NameText.
            NameInput.Rect.gameObject.SetActive(false);

            // One button both opens and saves the edit; PressEdit decides which by the Editing
            // flag.
            EditButton = _ui.MakeButton(card, "Edit Name", "EDIT", PressEdit,
                UiButtonStyle.Secondary, null);
            EditButton.Label.alignment = TextAlignmentOptions.Center;
            EditButton.Label.fontSize = 22f;
            EditButton.Label.rectTransform.offsetMin = new Vector2(CompactInset, 0f);
            EditButton.Label.rectTransform.offsetMax = new Vector2(-12f, 0f);
            EditButton.Help = "CHANGE THE NAME OTHER PLAYERS SEE. ENTER SAVES IT, ESCAPE LEAVES IT AS IT WAS";
            Box(EditButton.Rect, 424f, 22f, 112f, 44f);

            // Filled by Refresh with the profile's rank title.
            RankText = _ui.MakeText(card, "Rank", 18f, TextAlignmentOptions.Left, UiTheme.Accent, "");
            RankText.characterSpacing = 8f;
            Box(RankText.rectTransform, nameX, 74f, 400f, 22f);

            // Filled by Refresh with LastPlayedLine.
            _cardLine = _ui.MakeText(card, "Line", 22f, TextAlignmentOptions.Left, UiTheme.TextDim, "");
            _cardLine.overflowMode = TextOverflowModes.Ellipsis;
            Box(_cardLine.rectTransform, nameX, 98f, 400f, CompactTextHeight);
        }

        // ── LEVEL ─────────────────────────────────────────────────────────

        private void BuildLevel()
        {
            // Placed after the identity card and gap: x = 560 + 32 = 592, width 1200.
            RectTransform card = Card("Level", _left + IdentityWidth + CardGap,
                CardsY, LevelWidth, CardHeight);

            Box(CaptionText(card, "Level Caption", "LEVEL", UiTheme.TextDim).rectTransform,
                32f, 20f, 150f, 22f);

            // On the block kit a cube figure replaces this text, which is hidden but still given
            // the level by PaintLevel.
            LevelNumber = _ui.MakeDisplayText(card, "Level", 72f, TextAlignmentOptions.Left, UiTheme.Text, "");
            Box(LevelNumber.rectTransform, 32f, 44f, 150f, 80f);
            if (UiTheme.Kit == KitStyle.Block)
            {
                LevelBlock = MakeCubeNumber(card, "Level Cubes", BlockStyle.Big);
                Box(LevelBlock.rectTransform, 32f, 52f, 150f, 72f);
                LevelNumber.gameObject.SetActive(false);
            }

            XpText = _ui.MakeText(card, "XP", 24f, TextAlignmentOptions.BottomLeft, UiTheme.Text, "");
            // The XP total sits above the bar's left end.
            Box(XpText.rectTransform, XpBarX, 30f, 520f, 32f);

            _toNext = CaptionText(card, "To Next", "", UiTheme.TextDim);
            _toNext.alignment = TextAlignmentOptions.BottomRight;
            // Right-aligned so its right edge meets the bar's right end: x = 208 + 960 - 440 =
            // 728.
            Box(_toNext.rectTransform, XpBarX + XpBarWidth - 440f, 30f, 440f, 32f);

            // The bar's track, 14 high, 72 down the card.
            Image track = _ui.MakeImage(card, "XP Track", UiTheme.StrokeStrong, false);
            UiSprites.Apply(track, UiSprites.Rounded(UiTheme.RadiusTrack));
            Box(track.rectTransform, XpBarX, 72f, XpBarWidth, 14f);

            // Anchored at the track's left; SetXpFill moves anchorMax.x to the fill fraction, and
            // the zero offsets make it start empty.
            XpFill = _ui.MakeImage(track.rectTransform, "XP Fill", UiTheme.Accent, false);
            UiSprites.Apply(XpFill, UiSprites.Rounded(UiTheme.RadiusTrack));
            RectTransform fill = XpFill.rectTransform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = new Vector2(0f, 1f);
            fill.pivot = new Vector2(0f, 0.5f);
            fill.offsetMin = Vector2.zero;
            fill.offsetMax = Vector2.zero;

            // The status line under the bar, swapped between the next-rank line and the
            // since-visit line by PaintLevel and TickXp.
            _nextRank = CaptionText(card, "Next Rank", "", UiTheme.TextDim);
            Box(_nextRank.rectTransform, XpBarX, 98f, XpBarWidth, 22f);
        }

        // ── TILES ────────────────────────────────────────────────────────

        private void BuildTiles()
        {
            // All arrays are sized by TileCaptions, so each caption gets exactly one tile, help
            // tag and hover card.
            Tiles = new MenuStatTile[TileCaptions.Length];
            TileHovers = new ProfileTileHover[TileCaptions.Length];
            _tileHelp = new UiHelpTag[TileCaptions.Length];
            Sparklines = new ProfileSparkline[HeroCount];
            HeroNumbers = new BlockText[HeroCount];
            _heroTickers = new UiTicker[HeroCount];

            // The hero group spans the whole content width at HeroY; UiGrid places the four tiles
            // inside it.
            RectTransform heroParent = _ui.MakeGroup(Root, "Hero");
            Box(heroParent, _left, HeroY, _contentWidth, HeroHeight);
            UiGrid heroGrid = UiGrid.Begin(heroParent, HeroCount, HeroHeight, HeroGap, HeroGap);

            for (int i = 0; i < HeroCount; i++)
            {
                MenuStatTile tile = MakeHeroTile(heroParent, i);
                heroGrid.Add(tile.Rect);
                Finish(tile, i);
            }

            RectTransform itemParent = _ui.MakeGroup(Root, "Tiles");
            // The compact group is 96 high, two 44 rows and an 8 gap.
            Box(itemParent, _left, CompactY, _contentWidth, 96f);
            UiGrid grid = UiGrid.Begin(itemParent, CompactColumns, CompactHeight, CompactGap, CompactGap);
            // Compact tiles take indices 4 to 15, continuing TileCaptions after the hero tiles.
            for (int i = HeroCount; i < TileCaptions.Length; i++)
            {
                MenuStatTile tile = MakeCompactTile(itemParent, i);
                grid.Add(tile.Rect);
                Finish(tile, i);
            }
        }

        /// <summary>Finishes one tile: its help text and its hover card.</summary>
        private void Finish(MenuStatTile tile, int i)
        {
            // The help tag is kept so PaintTiles can rewrite the best-match tile's help with the
            // match details.
            _tileHelp[i] = MenuUi.SetHelp(tile.Rect, TileHelp[i], true);
            TileHovers[i] = ProfileTileHover.Add(_ui, tile);
            Tiles[i] = tile;
        }

        /// <summary>
        /// The plain labelled box every profile tile starts from. Its own
        /// figure is removed; the caller makes the one it needs.
        /// </summary>
        private MenuStatTile TileFrame(RectTransform parent, int i)
        {
            // MakeStatTile builds a caption and a dash figure; the figure is removed so the caller
            // can make one sized for its kind of tile.
            MenuStatTile tile = _ui.MakeStatTile(parent, TileCaptions[i], TileCaptions[i], "—");
            GameObject placeholder = tile.Value.gameObject;
            tile.Value = null;
            DestroyNow(placeholder);
            return tile;
        }

        /// <summary>
        /// Removes synchronously so no rebuild or test observes a named child
        /// that no longer belongs to the live page.
        /// </summary>
        private static void DestroyNow(GameObject go)
        {
            // In play mode Destroy is deferred to the end of the frame, so the object is first
            // deactivated and detached so nothing can find it under the tile before then; edit
            // mode destroys at once.
            if (Application.isPlaying)
            {
                go.SetActive(false);
                go.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(go);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        /// <summary>A hero tile: caption, a figure sized to the tile, and the
        /// sparkline beside it.</summary>
        private MenuStatTile MakeHeroTile(RectTransform parent, int i)
        {
            MenuStatTile tile = TileFrame(parent, i);
            // valueWidth is 436 - 40 = 396, and figureWidth 396 - 160 - 12 = 224, which keeps the
            // figure clear of the sparkline beside it.
            float valueWidth = TileWidth - HeroInset * 2f;

            tile.Caption.alignment = TextAlignmentOptions.Left;
            Box(tile.Caption.rectTransform, HeroInset, HeroCaptionY, valueWidth, 22f);

            float figureWidth = valueWidth - 160f - CompactInset;
            // Starts dim with a dash until PaintTiles gives it a value and colour.
            tile.Value = _ui.MakeDisplayText(tile.Rect, "Value", HeroValueSize,
                TextAlignmentOptions.TopLeft, EmptyValue, "—");
            tile.Value.enableAutoSizing = true;
            tile.Value.fontSizeMax = HeroValueSize;
            tile.Value.fontSizeMin = HeroValueMin;
            Box(tile.Value.rectTransform, HeroInset, HeroValueY, figureWidth, HeroValueHeight);

            // The ticker is attached to whichever figure is shown: the text, or on the block kit
            // the cube number.
            GameObject host = tile.Value.gameObject;
            if (UiTheme.Kit == KitStyle.Block)
            {
                BlockText number = MakeCubeNumber(tile.Rect, "Value Cubes", BlockStyle.Num);
                Box(number.rectTransform, HeroInset, 44f, figureWidth, TabBarHeight);
                HeroNumbers[i] = number;
                tile.Value.gameObject.SetActive(false);
                host = number.gameObject;
            }

            // Added disabled; PaintTiles and SnapHero drive it through RollFrom and Snap.
            UiTicker ticker = host.AddComponent<UiTicker>();
            ticker.enabled = false;
            // The target gets both figures; HeroNumbers[i] is null on the text kit.
            ticker.Bind(new ProfileHeroTarget(tile.Value, HeroNumbers[i]));
            _heroTickers[i] = ticker;

            // Each sparkline is keyed to its caption and to the stat in HeroSparks at the same
            // index.
            Sparklines[i] = ProfileSparkline.Make(_ui, tile.Rect, TileCaptions[i],
                HeroSparks[i], HeroInset);
            return tile;
        }

        /// <summary>A compact tile: the caption, then its figure on the same
        /// line.</summary>
        private MenuStatTile MakeCompactTile(RectTransform parent, int i)
        {
            // Caption bottom-left and figure bottom-right on one line; the figure autosizes
            // between 24 and 18.
            MenuStatTile tile = TileFrame(parent, i);
            tile.Caption.alignment = TextAlignmentOptions.BottomLeft;
            tile.Value = _ui.MakeText(tile.Rect, "Value", 24f,
                TextAlignmentOptions.BottomRight, EmptyValue, "—");
            tile.Value.enableAutoSizing = true;
            tile.Value.fontSizeMax = 24f;
            tile.Value.fontSizeMin = 18f;

            LayCompact(tile);
            return tile;
        }

        /// <summary>
        /// Caption first, figure after it. The figure keeps its minimum room;
        /// the caption takes what its text needs at the floor size.
        /// </summary>
        private void LayCompact(MenuStatTile t)
        {
            // Example: inner width 292 - 24 = 268; a caption measuring 100 at the floor size gives
            // valueLeft 12 + 100 + 8 = 120 and a figure width of 292 - 12 - 120 = 160. A caption
            // wider than 188 is held to 188.
            float inner = CompactWidth - CompactInset * 2f;
            float caption = Mathf.Min(UiTextFloor.WidthAtFloor(t.Caption, t.Caption.text),
                inner - CompactValueGap - CompactValueMinWidth);

            Box(t.Caption.rectTransform, CompactInset, CompactTextTop, caption, CompactTextHeight);
            float valueLeft = CompactInset + caption + CompactValueGap;
            Box(t.Value.rectTransform, valueLeft, CompactTextTop,
                CompactWidth - CompactInset - valueLeft, CompactTextHeight);
        }

        /// <summary>A block figure: one BlockText painting across its group.</summary>
        private BlockText MakeCubeNumber(RectTransform parent, string name, BlockCell cell)
        {
            // The BlockText lives on its own group so the caller can place it with Box.
            RectTransform holder = _ui.MakeGroup(parent, name);
            BlockText number = holder.gameObject.AddComponent<BlockText>();
            number.Cell = cell;
            number.Alignment = TextAnchor.UpperLeft;
            number.SetFace(UiTheme.Text);
            number.raycastTarget = false;
            return number;
        }

        // ── TABLES ────────────────────────────────────────────────────────

        private void BuildTables()
        {
            // One panel, 336 high at TablesY, holds the tab bar and all four scroll views.
            TablesPanel = _ui.MakePanel(Root, "Tables", null);
            Box(TablesPanel.Rect, _left, TablesY,
                _contentWidth, 336f);

            // The label order fixes the tab indices WeaponsTab to MedalsTab; selecting a tab calls
            // ShowTable with its index.
            Tabs = _ui.MakeTabs(TablesPanel.Rect, "Tables",
                new[] { "WEAPONS", "MAPS AND MODES", "RECENT", "MEDALS" },
                ShowTable, true);

            Box(Tabs.Rect, 24f, TabsTop, _contentWidth - 48f, TabBarHeight);
            // The previous and next key buttons, when the tab bar has them, are forced to 44
            // square.
            if (Tabs.PrevKey != null)
            {
                Tabs.PrevKey.Rect.sizeDelta = new Vector2(KeycapSize, KeycapSize);
            }

            if (Tabs.NextKey != null)
            {
                Tabs.NextKey.Rect.sizeDelta = new Vector2(KeycapSize, KeycapSize);
            }

            // The tab bar's child named Rule is hidden when present.
            Transform rule = Tabs.Rect.Find("Rule");
            if (rule != null)
            {
                rule.gameObject.SetActive(false);
            }

            RectTransform body = TablesPanel.Body;
            // One scroll view per tab, all stretched over the panel body; ShowTable keeps only one
            // active.
            _scrolls = new MenuScroll[MedalsTab + 1];
            for (int s = 0; s < _scrolls.Length; s++)
            {
                _scrolls[s] = _ui.MakeScroll(body, "Table " + s.ToString());
                MenuUi.Stretch(_scrolls[s].Rect);
            }

            WeaponsTable = _ui.MakeTable(_scrolls[WeaponsTab].Content, "Weapons", new[]
            {
                new UiColumn("WEAPON", 0f, TextAlignmentOptions.Left),
                new UiColumn("KILLS", 150f, TextAlignmentOptions.Right),
                new UiColumn("HEADSHOT %", 220f, TextAlignmentOptions.Right),
                new UiColumn("ACCURACY", 190f, TextAlignmentOptions.Right),
                new UiColumn("SHOTS", 170f, TextAlignmentOptions.Right),
                new UiColumn("LONGEST", 170f, TextAlignmentOptions.Right),
                new UiColumn("MASTERY", 190f, TextAlignmentOptions.Right),
            }, WeaponRowsCapacity);
            MenuUi.Stretch(WeaponsTable.Rect);
            // One card image per weapon row, made once and reused by PaintWeapons.
            _weaponCards = new Image[WeaponRowsCapacity];
            for (int r = 0; r < WeaponRowsCapacity; r++)
            {
                Image card = _ui.MakeImage(WeaponsTable.Rows[r], "Card", Color.white, false);
                card.preserveAspect = true;
                Box(card.rectTransform, 8f, 4f, 72f, MedalTileHeight);
                _weaponCards[r] = card;

                // The weapon name starts after the card art.
                RectTransform rt = WeaponsTable.Cells[r][0].rectTransform;
                // The card sits at x 8 and is 72 wide, ending at 80, so the weapon name is shifted
                // 88 to leave 8 after it.
                rt.offsetMin = new Vector2(rt.offsetMin.x + 88f, rt.offsetMin.y);
            }

            // Sized per tab, but only the weapons and recent tabs get empty blocks; the maps and
            // medals entries of _empty and PlayButtons stay null, and ShowEmpty and FitGutter skip
            // null entries.
            _empty = new RectTransform[MedalsTab + 1];
            _isEmpty = new bool[MedalsTab + 1];
            PlayButtons = new MenuButton[MedalsTab + 1];
            _empty[WeaponsTab] = EmptyBlock(body, WeaponsTab,
                "No shots fired yet. Finish a match and every gun you used shows up here.");

            // Sized to MapRowsCapacity so every map and mode pair plus the other, beta and total
            // rows fit.
            MapsTable = _ui.MakeTable(_scrolls[MapsTab].Content, "Maps", new[]
            {
                new UiColumn("MAP",       0f,   TextAlignmentOptions.Left),
                new UiColumn("MODE",      260f, TextAlignmentOptions.Left),
                new UiColumn("MATCHES",   150f, TextAlignmentOptions.Right),
                new UiColumn("W / L / D", 240f, TextAlignmentOptions.Right),
                new UiColumn("K/D",       130f, TextAlignmentOptions.Right),
                new UiColumn("SCORE",     170f, TextAlignmentOptions.Right),
                new UiColumn("TIME",      150f, TextAlignmentOptions.Right),
            }, MapRowsCapacity);
            MenuUi.Stretch(MapsTable.Rect);

            // Ten rows, matching the ten-match cap in PaintRecent.
            RecentTable = _ui.MakeTable(_scrolls[RecentTab].Content, "Recent", new[]
            {
                new UiColumn("DATE",      170f, TextAlignmentOptions.Left),
                new UiColumn("MAP",       0f,   TextAlignmentOptions.Left),
                new UiColumn("MODE",      110f, TextAlignmentOptions.Left),
                new UiColumn("RESULT",    130f, TextAlignmentOptions.Left),
                new UiColumn("K / D / A", 200f, TextAlignmentOptions.Right),
                new UiColumn("SCORE",     140f, TextAlignmentOptions.Right),
                new UiColumn("ACCURACY",  170f, TextAlignmentOptions.Right),
                new UiColumn("TIME",      120f, TextAlignmentOptions.Right),
                new UiColumn("CLASS",     190f, TextAlignmentOptions.Left),
            }, 10);
            MenuUi.Stretch(RecentTable.Rect);
            _empty[RecentTab] = EmptyBlock(body, RecentTab,
                "No matches yet. Your last 10 finished matches are listed here.");

            BuildMedals(_scrolls[MedalsTab].Content);

            // Starts with only the weapons scroll active; this runs after the empty blocks exist
            // so ShowEmpty can use them.
            ShowTable(WeaponsTab);
        }

        /// <summary>One medal tile per catalogued medal, laid out once.</summary>
        private void BuildMedals(RectTransform content)
        {
            // One tile per entry in Mastery.Medals; the arrays share that order and PaintMedals
            // indexes them by it.
            int n = Mastery.Medals.Length;
            RectTransform grid = _ui.MakeGroup(content, "Medals");
            UiGrid layout = UiGrid.Begin(grid, MedalColumns, MedalTileHeight, 12f, MedalGap);
            MedalTiles = new RectTransform[n];
            _medalTitle = new TextMeshProUGUI[n];
            _medalProgress = new TextMeshProUGUI[n];
            _medalBar = new Image[n];

            for (int m = 0; m < n; m++)
            {
                MedalDef medal = Mastery.Medals[m];
                RectTransform tile = _ui.MakeGroup(grid, "Medal " + m.ToString());
                layout.Add(tile);

                // A faint white slab, 4% alpha, behind each medal.
                Image slab = _ui.MakeImage(tile, "Slab", new Color(1f, 1f, 1f, 0.04f), false);
                UiSprites.Apply(slab, UiSprites.Rounded(UiTheme.RadiusControl));
                MenuUi.Stretch(slab.rectTransform);

                // Earned mark: one bar along the slab's left edge.
                Image bar = _ui.MakeImage(tile, "Earned Bar", UiTheme.Accent, false);
                RectTransform barRt = bar.rectTransform;
                barRt.anchorMin = new Vector2(0f, 0f);
                barRt.anchorMax = new Vector2(0f, 1f);
                barRt.pivot = new Vector2(0f, 0.5f);
                // The earned bar is 3 wide on the left edge, inset top and bottom by the corner
                // radius so it stays inside the rounded slab.
                barRt.offsetMin = new Vector2(0f, UiTheme.RadiusControl);
                barRt.offsetMax = new Vector2(3f, -UiTheme.RadiusControl);
                // Hidden until PaintMedals finds the medal earned; MedalMarked reads this flag.
                bar.enabled = false;
                _medalBar[m] = bar;

                TextMeshProUGUI title = _ui.MakeText(tile, "Title", 22f,
                    TextAlignmentOptions.Left, UiTheme.TextDim, medal.Title);
                title.enableAutoSizing = true;
                title.fontSizeMax = 22f;
                title.fontSizeMin = 18f;
                // The title keeps 170 clear on the right, just more than the progress text's 150
                // plus its 12 margin.
                Stretch(title.rectTransform, 16f, 170f);
                _medalTitle[m] = title;

                TextMeshProUGUI progress = _ui.MakeText(tile, "Progress", 18f,
                    TextAlignmentOptions.Right, UiTheme.TextDim, "");
                RectTransform progressRt = progress.rectTransform;
                progressRt.anchorMin = new Vector2(1f, 0f);
                progressRt.anchorMax = new Vector2(1f, 1f);
                progressRt.pivot = new Vector2(1f, 0.5f);
                // The progress text is a 150-wide strip ending 12 from the tile's right edge.
                progressRt.offsetMin = new Vector2(-MedalProgressWidth - 12f, 0f);
                progressRt.offsetMax = new Vector2(-12f, 0f);
                _medalProgress[m] = progress;

                // The help text pairs the medal title with its requirement.
                MenuUi.SetHelp(tile, medal.Title + ": " + medal.Requirement, true);
                MedalTiles[m] = tile;
            }

            // The grid is pinned to the top of the scroll content with the height UiGrid reported,
            // which PaintMedals later gives the scroll as its content height.
            MenuUi.Stretch(grid);
            grid.anchorMin = new Vector2(0f, 1f);
            grid.anchorMax = new Vector2(1f, 1f);
            grid.pivot = new Vector2(0.5f, 1f);
            grid.offsetMin = new Vector2(0f, -layout.Height);
            grid.offsetMax = Vector2.zero;
            _medalGridHeight = layout.Height;
        }

        /// <summary>
        /// Stretches rt over its parent, then insets it by left and right while keeping full
        /// height.
        /// </summary>
        private static void Stretch(RectTransform rt, float left, float right)
        {
            MenuUi.Stretch(rt);
            rt.offsetMin = new Vector2(left, 0f);
            rt.offsetMax = new Vector2(-right, 0f);
        }

        /// <summary>
        /// The block covers the panel body except the table header height at the top and 40 on the
        /// right; FitGutter later resets the right inset to match the table.
        /// </summary>
        private RectTransform EmptyBlock(RectTransform body, int tab, string text)
        {
            RectTransform block = _ui.MakeGroup(body, "Empty " + tab.ToString());
            block.anchorMin = Vector2.zero;
            block.anchorMax = Vector2.one;
            block.pivot = new Vector2(0.5f, 0.5f);
            // Falls back to 36 when the weapons table does not exist yet.
            float headHeight = WeaponsTable != null
                ? WeaponsTable.HeaderHeight
                : 36f;
            block.offsetMin = Vector2.zero;
            block.offsetMax = new Vector2(-40f, -headHeight);

            TextMeshProUGUI label = _ui.MakeText(block, "Text", 24f,
                TextAlignmentOptions.Center, UiTheme.TextDim, text);
            // The message is centred 34 above the middle and the play button 26 below it.
            MenuUi.At(label.rectTransform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(0f, 34f), new Vector2(1000f, 32f));

            MenuButton play = _ui.MakeButton(block, "Play " + tab.ToString(), "PLAY A MATCH",
                GoPlay, UiButtonStyle.Secondary, null);
            play.Label.alignment = TextAlignmentOptions.Center;
            play.Help = "OPEN THE PLAY PAGE: PICK A MAP AND A MODE AND START A MATCH";
            MenuUi.At(play.Rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -26f), new Vector2(320f, TabBarHeight));
            PlayButtons[tab] = play;

            // Starts hidden; ShowEmpty shows it only for the current tab when that tab has no
            // rows.
            block.gameObject.SetActive(false);
            return block;
        }

        /// <summary>
        /// Opens the play page on top of this one, if a stack was given to Build.
        /// </summary>
        private void GoPlay()
        {
            if (_stack != null)
            {
                _stack.Push("play", null);
            }
        }

        // ── FOOTER ────────────────────────────────────────────────────────

        private void BuildFooter()
        {
            // Back pops this page off the stack.
            BackButton = MenuPageFrame.FooterBack(_ui, Root, () => _stack.Pop());
            BackButton.Help = "BACK TO THE MAIN MENU";
            // The reset button asks for confirmation through AskReset before DoReset runs.
            ResetButton = MenuPageFrame.FooterRight(_ui, Root, "Reset Stats",
                "RESET STATS", UiButtonStyle.Danger, AskReset, 0);
            ResetButton.Help = "ERASE THIS PROFILE AND START AGAIN FROM LEVEL 1. YOU ARE ASKED FIRST";
            ResetButton.Rect.gameObject.AddComponent<UiTestSkip>();

            // A footer hint pointing players at the tile help.
            MenuPageFrame.FooterHint(_ui, Root, "POINT AT A NUMBER TO SEE WHAT IT COUNTS", 1);
        }

        // ── CARDS ─────────────────────────────────────────────────────────

        private RectTransform Card(string name, float x, float y, float w, float h)
        {
            // Background then outline; the outline is a later sibling, so it draws over the
            // background.
            RectTransform card = _ui.MakeGroup(Root, name + " Card");
            Box(card, x, y, w, h);

            Image background = _ui.MakeImage(card, "Background", UiTheme.PanelRaised, false);
            UiSprites.Apply(background, UiSprites.Rounded(UiTheme.RadiusPanel));
            MenuUi.Stretch(background.rectTransform);

            Image edge = _ui.MakeImage(card, "Edge", UiTheme.Stroke, false);
            UiSprites.Apply(edge, UiSprites.RoundedOutline(UiTheme.RadiusPanel, 1f));
            MenuUi.Stretch(edge.rectTransform);

            return card;
        }

        /// <summary>
        /// Small captions share one size and the same 8 tracking the rank text uses.
        /// </summary>
        private TextMeshProUGUI CaptionText(RectTransform parent, string name,
            string text, Color color)
        {
            TextMeshProUGUI t = _ui.MakeText(parent, name, 18f,
                TextAlignmentOptions.Left, color, text);
            t.characterSpacing = 8f;
            return t;
        }

        // ── PAINT ─────────────────────────────────────────────────────────

        public void Refresh()
        {
            // Example: OnShow with no argument and a saved profile shows PlayerStats.Profile; with
            // neither, an empty ProfileData, so painting never sees a null profile.
            ProfileData p = _given ?? PlayerStats.Profile ?? new ProfileData();
            Shown = p;

            // The name comes from MatchSettings, not from the profile; an empty name reads PLAYER
            // with initial P.
            string name = MatchSettings.PlayerName ?? "";
            NameText.text = name.Length > 0 ? name : "PLAYER";
            InitialText.text = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "P";
            LevelProgress level = p.Level;
            RankText.text = p.RankTitle;
            _cardLine.text = LastPlayedLine(p);
            string tag = TagLine(p);
            // Example: a profile with beta history and tag matches reads "EVERY FINISHED MATCH,
            // COUNTED  ·  INCLUDES YOUR CAREER FROM THE BETA  ·  " followed by the tag line.
            _subtitle.text = "EVERY FINISHED MATCH, COUNTED"
                + (p.MigratedFrom > 0 ? Dot + "INCLUDES YOUR CAREER FROM THE BETA" : "")
                + (tag.Length > 0 ? Dot + tag : "");

            // The old seen state is captured here because Remember, further down, overwrites it;
            // an unchanged profile on a second visit paints without counting up.
            bool animate = ChangedSinceLastSeen(p) && Animates;
            bool hadLook = _seen;
            int lastXp = _seenXp;
            PaintLevel(level, animate, hadLook, lastXp);
            PaintTiles(p, animate);
            PaintWeapons(p);
            PaintMaps(p);
            PaintRecent(p);
            PaintMedals(p);
            // Runs after painting so the next Refresh compares against what this one showed.
            Remember(p);

            if (ResetButton != null)
            {
                // Nothing to erase on a fresh profile, so the button is hidden.
                bool toReset = HasAnythingToReset(p);
                ResetButton.Button.interactable = toReset;
                if (ResetButton.Rect.gameObject.activeSelf != toReset)
                {
                    ResetButton.Rect.gameObject.SetActive(toReset);
                }
            }
        }

        /// <summary>True when counters animate: in play mode (or edit mode
        /// when switched on) and not with motion turned off.</summary>
        public static bool Animates =>
            (Application.isPlaying || MotionInEditMode) && !UiMotion.Still;

        /// <summary>True when the profile differs from what the page last showed.</summary>
        public static bool ChangedSinceLastSeen(ProfileData p)
        {
            // A first look or a null profile always counts as changed.
            if (!_seen || p == null)
            {
                return true;
            }

            // Only career score and the four hero figures are compared, so a change that moves
            // neither, such as a new assist, does not trigger a count-up.
            if (p.CareerScore != _seenXp)
            {
                return true;
            }

            for (int i = 0; i < HeroCount; i++)
            {
                if (HeroUnits(p, i) != _seenHero[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stores the values ChangedSinceLastSeen and PaintLevel compare against next time.
        /// </summary>
        private static void Remember(ProfileData p)
        {
            _seen = true;
            _seenXp = p.CareerScore;
            for (int i = 0; i < HeroCount; i++)
            {
                _seenHero[i] = HeroUnits(p, i);
            }
        }

        /// <summary>A hero figure in its format's whole units, or
        /// <see cref="HeroDash"/> when it was never counted.</summary>
        public static int HeroUnits(ProfileData p, int hero)
        {
            // With no profile, kills read 0 and the other three hero tiles read as dashes.
            if (p == null)
            {
                return hero != KillsTile ? HeroDash : 0;
            }

            // Units are the figure at the format's precision; HeroTextFor and SnapHero divide by
            // format.Scale to get the figure back.
            UiTickerFormat format = UiTickerFormat.Of(HeroFormats[hero]);
            switch (hero)
            {
                case KdTile:
                    // A dash only when neither kills nor deaths were counted; 5 kills and 0 deaths
                    // still shows a figure.
                    if (p.Kills <= 0 && p.Deaths <= 0)
                    {
                        return HeroDash;
                    }

                    return format.UnitsOf(p.KillDeath);
                case KillsTile:
                    // Kills never dash; a negative count is floored to 0.
                    return Mathf.Max(0, p.Kills);
                case WinRateTile:
                    if (p.Matches <= 0)
                    {
                        return HeroDash;
                    }

                    // The rate is clamped to 0..1 before being turned into a percentage, so a
                    // stored 1.2 shows as 100%.
                    return format.UnitsOf(Mathf.Clamp01(p.WinRate) * 100d);
                case AccuracyTile:
                    if (p.Shots <= 0)
                    {
                        return HeroDash;
                    }

                    return format.UnitsOf(Mathf.Clamp01(p.Accuracy) * 100d);
                default:
                    return HeroDash;
            }
        }

        public static string HeroText(ProfileData p, int hero, bool cubes)
        {
            // Resolves the hero's units and format, then formats them.
            return HeroTextFor(HeroUnits(p, hero), UiTickerFormat.Of(HeroFormats[hero]), cubes);
        }

        public static string HeroTextFor(int units, UiTickerFormat format, bool cubes)
        {
            // Any negative units, HeroDash included, read as the kit's dash.
            if (units < 0)
            {
                return cubes ? CubeDash : Dash;
            }

            // Block figures use the format's own composition rather than grouped numbers.
            if (cubes)
            {
                return format.Compose(units);
            }

            // Whole-number formats group thousands, so 12345 kills read 12,345; others divide by
            // Scale and group with as many decimals as the format has, so 1234.5 at two decimals
            // reads 1,234.50.
            string figure = format.Decimals == 0
                ? units.ToString("N0", CultureInfo.InvariantCulture)
                : ((double)units / format.Scale).ToString(
                    GroupedFormats[Mathf.Clamp(format.Decimals, 0, GroupedFormats.Length - 1)],
                    CultureInfo.InvariantCulture);
            return format.Prefix + figure + format.Suffix;
        }

        /// <summary>The identity card's second line: when the last match was.</summary>
        public static string LastPlayedLine(ProfileData p)
        {
            // Returns the date of the first Recent entry that carries a positive time stamp,
            // skipping null or unstamped entries.
            if (p != null && p.Recent != null)
            {
                for (int i = 0; i < p.Recent.Count; i++)
                {
                    if (p.Recent[i] != null && p.Recent[i].UtcTicks > 0L)
                    {
                        return "LAST MATCH " + DateText(p.Recent[i].UtcTicks);
                    }
                }
            }

            // Counted matches or beta history without any stamped match are credited to the beta.
            if (p != null && (p.Matches > 0 || HasLegacy(p)))
            {
                return "LAST MATCH IN THE BETA";
            }

            return "NO MATCHES YET";
        }

        public static bool HasAnythingToReset(ProfileData p)
        {
            if (p == null)
            {
                return false;
            }

            // A profile with every counter at zero and no recent matches is still resettable when
            // it carries beta history.
            if (p.Matches <= 0 && p.CareerScore <= 0 && p.Kills <= 0 && p.Deaths <= 0 && p.Shots <= 0
                && (p.Recent == null || p.Recent.Count <= 0))
            {
                return HasLegacy(p);
            }

            return true;
        }

        private void PaintLevel(LevelProgress level, bool animate, bool hadLook, int lastXp)
        {
            // The level number is painted into the text and, on the block kit, the cube figure.
            string number = level.Level.ToString(CultureInfo.InvariantCulture);
            LevelNumber.text = number;
            if (LevelBlock != null)
            {
                LevelBlock.SetText(number);
            }

            // At max level the ribbon shows total XP only and the status line names the top rank.
            if (level.IsMax)
            {
                XpText.text = Count(level.Xp) + " XP";
                _toNext.text = "MAX LEVEL";
                _nextRankLine = "THE TOP OF THE LADDER: "
                    + LevelCurve.RankTitle(level.Level);
            }
            else
            {
                // Example: level 7 with 1,250 XP shows "1,250 / " plus the cumulative XP for level
                // 8, and the to-next caption shows LevelSpan minus IntoLevel.
                XpText.text = Count(level.Xp) + " / "
                    + Count(LevelCurve.CumulativeXp(level.Level + 1)) + " XP";
                _toNext.text = Count(level.LevelSpan - level.IntoLevel) + " TO LEVEL "
                    + (level.Level + 1).ToString();

                // The next rank starts at level (index + 1) × 5 + 1: rank index 2 gives level 16.
                // Once index + 1 reaches 11 the line names the current rank as the top one.
                int nowIndex = LevelCurve.RankIndex(level.Level);
                if (nowIndex + 1 < 11)
                {
                    int at = (nowIndex + 1) * 5 + 1;
                    _nextRankLine = "NEXT RANK: " + LevelCurve.RankTitle(at)
                        + " AT LEVEL " + at.ToString();
                }
                else
                {
                    _nextRankLine = "TOP RANK: " + LevelCurve.RankTitle(level.Level);
                }
            }

            // The bar's target fraction, and whether any XP exists, which turns on the minimum
            // stub in SetXpFill.
            _xpTo = level.Fraction;
            _xpHas = level.Xp > 0;
            // Any since-visit countdown from a previous paint is dropped.
            _sinceVisitLeft = 0f;
            // Growth needs a previous look; lastXp holds the career score Remember stored.
            bool grew = hadLook && level.Xp > lastXp;
            // Animates on a first look or when XP grew; otherwise the bar is set straight to its
            // target.
            if (animate && (!hadLook || grew))
            {
                // Example: 40% into level 5 last time and 70% now fills 0.4 to 0.7; now 20% into
                // level 6 fills 0 to 0.2, since the old fraction belongs to another level.
                LevelProgress seenLevel = LevelCurve.Progress(hadLook ? lastXp : 0);
                _xpFrom = hadLook && seenLevel.Level == level.Level ? seenLevel.Fraction : 0f;
                _xpAge = 0f;
                _xpFilling = true;
                // The bar jumps to the start fraction now; TickXp moves it towards _xpTo after the
                // delay.
                SetXpFill(_xpFrom);
                if (grew)
                {
                    // The XP-gained line replaces the next-rank line for SinceVisitSeconds, then
                    // TickXp or Settle puts it back.
                    _sinceVisitLeft = SinceVisitSeconds;
                    _nextRank.text = SinceVisitLine(level.Xp - lastXp);
                    return;
                }

                _nextRank.text = _nextRankLine;
                return;
            }

            _xpFilling = false;
            SetXpFill(_xpTo);
            _nextRank.text = _nextRankLine;
        }

        public static string SinceVisitLine(int gained)
        {
            // A negative gain shows as +0.
            return "+" + Count(Mathf.Max(0, gained)) + " XP SINCE YOUR LAST VISIT";
        }

        private void SetXpFill(float fraction)
        {
            // The fill's right anchor follows the fraction over the 960-wide bar.
            fraction = Mathf.Clamp01(fraction);
            RectTransform fill = XpFill.rectTransform;
            fill.anchorMax = new Vector2(fraction, 1f);
            float width = fraction * XpBarWidth;
            // When any XP exists the fill is at least 4 wide: a fraction of 0.002 gives 1.92, plus
            // a stub of 2.08. With no XP there is no stub and the fill is disabled.
            float stub = _xpHas ? Mathf.Max(0f, XpStub - width) : 0f;
            fill.offsetMax = new Vector2(stub, 0f);
            bool visible = width + stub > 0.01f;
            if (XpFill.enabled != visible)
            {
                XpFill.enabled = visible;
            }
        }

        private void TickXp(float dt)
        {
            // A NaN or negative frame time is treated as zero so the animation never runs
            // backwards.
            if (float.IsNaN(dt) || dt < 0f)
            {
                dt = 0f;
            }

            if (_xpFilling)
            {
                // With motion turned off, the age jumps past the end so this same tick lands the
                // bar on its target.
                if (UiMotion.Still)
                {
                    _xpAge = float.MaxValue;
                }
                else
                {
                    _xpAge += dt;
                }

                // With the defaults, age 0.3 gives t = 0, age 0.65 gives 0.5 and age 1.0 gives 1.
                // Up to the delay t stays at or below 0 and the bar holds at _xpFrom; a zero
                // duration ends it at once.
                float t = XpFillSeconds > 0f ? (_xpAge - XpFillDelay) / XpFillSeconds : 1f;
                if (t >= 1f)
                {
                    _xpFilling = false;
                    SetXpFill(_xpTo);
                }
                else if (t > 0f)
                {
                    // OutCubic eases the fill so it slows as it reaches the target.
                    SetXpFill(Mathf.LerpUnclamped(_xpFrom, _xpTo, UiMotion.OutCubic(t)));
                }
            }

            // The since-visit line counts down in the same frame time and reverts early when
            // motion is turned off.
            if (_sinceVisitLeft > 0f)
            {
                _sinceVisitLeft -= dt;
                if (_sinceVisitLeft <= 0f || UiMotion.Still)
                {
                    _sinceVisitLeft = 0f;
                    _nextRank.text = _nextRankLine;
                }
            }
        }

        /// <summary>Lands every animation at its end, so a hidden page never
        /// holds a half-painted figure.</summary>
        private void Settle()
        {
            // Each branch ends its animation at its target, so reopening the page never starts
            // from a half-filled state.
            if (_xpFilling)
            {
                _xpFilling = false;
                SetXpFill(_xpTo);
            }

            if (_sinceVisitLeft > 0f)
            {
                _sinceVisitLeft = 0f;
                _nextRank.text = _nextRankLine;
            }

            // Hero tickers are only settled once the page has built them and painted a profile.
            if (_heroTickers == null || Shown == null)
            {
                return;
            }

            for (int i = 0; i < _heroTickers.Length; i++)
            {
                if (_heroTickers[i] != null && _heroTickers[i].Rolling)
                {
                    // A rolling figure jumps to the value last painted.
                    SnapHero(i, HeroUnits(Shown, i));
                }
            }
        }

        private void PaintTiles(ProfileData p, bool animate)
        {
            for (int i = 0; i < HeroCount; i++)
            {
                // A dash is dim, and so is a zero kill count, even though it shows 0 rather than a
                // dash.
                int units = HeroUnits(p, i);
                Color color = units != HeroDash
                    && (i != KillsTile || p.Kills > 0) ? UiTheme.Text : EmptyValue;
                MenuStatTile t = Tiles[i];
                if (t.Value != null)
                {
                    t.Value.color = color;
                }

                if (HeroNumbers[i] != null)
                {
                    HeroNumbers[i].SetFace(color);
                }

                // Only positive figures roll up from zero, each one HeroStagger later than the
                // last; decimal formats roll the scaled float, not the units.
                if (animate && units > 0)
                {
                    UiTickerFormat format = UiTickerFormat.Of(HeroFormats[i]);
                    if (format.Decimals == 0)
                    {
                        _heroTickers[i].RollFrom(0, units, HeroFormats[i], i * HeroStagger, 0f);
                    }
                    else
                    {
                        _heroTickers[i].RollFrom(0f, (float)units / format.Scale,
                            HeroFormats[i], i * HeroStagger, 0f);
                    }
                }
                else
                {
                    // Zero, dashes, and paints that don't animate set the figure at once.
                    SnapHero(i, units);
                }

                // Each sparkline is given the recent matches to draw from.
                Sparklines[i].Show(p.Recent);
            }

            // Compact tiles are filled in TileCaptions order from index 4 to 15, so one missed or
            // added call shifts every later tile.
            int next = HeroCount;
            SetTile(next++, Count(p.Deaths), p.Deaths > 0);
            // Headshot rate is a dash until there is a kill to divide by.
            SetTile(next++, p.Kills > 0 ? Percent(p.HeadshotRate) : Dash, p.Kills > 0);
            SetTile(next++, Count(p.CareerScore), p.CareerScore > 0);
            SetTile(next++, PlayerStatsCore.FormatTime(p.Seconds), p.Seconds > 0f);
            SetTile(next++, Count(p.Assists), p.Assists > 0);
            SetTile(next++, Count(p.GrenadeKills), p.GrenadeKills > 0);
            SetTile(next++, Count(p.BestStreak), p.BestStreak > 0);
            SetTile(next++,
                p.LongestKill > 0f ? Metres(p.LongestKill) : Dash, p.LongestKill > 0f);
            SetTile(next++, Count(p.Matches), p.Matches > 0);

            WeaponRow best = p.FavouriteWeapon;
            SetTile(next++, best != null ? WeaponTitle(best.Name) : Dash, best != null);
            ClassRow fav = p.FavouriteClass;
            SetTile(next++, fav != null ? ClassTitle(fav.Name) : Dash, fav != null);

            // The best-match index is kept to rewrite that tile's help text below.
            int bestMatch = next++;
            SetTile(bestMatch, p.HasBestMatch ? Count(p.BestMatch.Score) : Dash, p.HasBestMatch);
            // With a best match the help reads like "YOUR HIGHEST SCORE IN ONE MATCH: " then map,
            // mode, "  ·  12 KILLS" and, when stamped, the date; without one it keeps the stock
            // help.
            _tileHelp[bestMatch].Text = !p.HasBestMatch
                ? TileHelp[bestMatch]
                : "YOUR HIGHEST SCORE IN ONE MATCH: "
                    + MapCatalog.TitleOf(p.BestMatch.Map) + " "
                    + PlayerStats.ModeLabel(p.BestMatch.Mode)
                    + Dot + p.BestMatch.Kills.ToString() + " KILLS"
                    + (p.BestMatch.UtcTicks > 0L
                        ? Dot + DateText(p.BestMatch.UtcTicks) : "");
        }

        /// <summary>
        /// Sets a hero figure without rolling: a dash for negative units, whole units as an int,
        /// otherwise the scaled float.
        /// </summary>
        private void SnapHero(int i, int units)
        {
            UiTickerFormat format = UiTickerFormat.Of(HeroFormats[i]);
            if (units < 0)
            {
                _heroTickers[i].Snap(HeroDash, HeroFormats[i]);
                return;
            }

            if (format.Decimals == 0)
            {
                _heroTickers[i].Snap(units, HeroFormats[i]);
                return;
            }

            _heroTickers[i].Snap((float)units / format.Scale, HeroFormats[i]);
        }

        /// <summary>One compact tile's value and its dim colour.</summary>
        private void SetTile(int index, string value, bool counted)
        {
            // Writes the text, then dims it when the stat was never counted.
            MenuStatTile t = Tiles[index];
            t.Set(value);
            if (t.Value != null)
            {
                t.Value.color = counted ? UiTheme.Text : EmptyValue;
            }
        }

        // ── TABLES ────────────────────────────────────────────────────────

        private void PaintWeapons(ProfileData p)
        {
            // Only the first twelve sorted rows fit the table's fixed rows.
            List<WeaponRow> rows = WeaponRowsFor(p);
            int count = Mathf.Min(rows.Count, WeaponRowsCapacity);

            WeaponsTable.SetRowCount(count);
            for (int r = 0; r < count; r++)
            {
                WeaponRow row = rows[r];
                int weapon = ProfileBook.WeaponIndex(row.Name);
                // The grenade is detected by its stored name and has no card art.
                bool grenade = row.Name == "Frag";
                // Melee weapons have no shot counts, so their accuracy and shots cells below show
                // dashes.
                bool melee = weapon >= 0 && ProfileBook.IsMelee(weapon);
                WeaponsTable.SetCell(r, 0, grenade
                    ? "FRAG GRENADE" : WeaponTitle(row.Name));
                WeaponsTable.SetCell(r, 1, Count(row.Kills));
                // Headshot rate shows a dash for the grenade or without kills; accuracy shows one
                // for melee, the grenade or no shots.
                WeaponsTable.SetCell(r, 2,
                    row.Kills > 0 && !grenade ? Percent(row.HeadshotRate) : "—");
                WeaponsTable.SetCell(r, 3,
                    !melee && !grenade && row.Shots > 0 ? Percent(row.Accuracy) : "—");
                WeaponsTable.SetCell(r, 4, melee || grenade ? "—" : Count(row.Shots));
                WeaponsTable.SetCell(r, 5,
                    row.LongestKill > 0f ? Metres(row.LongestKill) : "—");
                WeaponsTable.SetCell(r, WeaponMasteryColumn, Mastery.Badge(row));
                // The mastery badge is bright only when the kill count reaches a tier and the
                // weapon has mastery at all.
                WeaponsTable.Cells[r][WeaponMasteryColumn].color =
                    Mastery.TierFor(row.Kills) > 0 && Mastery.HasMastery(row.Name)
                        ? UiTheme.Text : UiTheme.TextDim;

                // The card image is hidden when no art loads, so an empty white box never shows.
                Sprite artwork = grenade ? null : CardFor(row.Name);
                _weaponCards[r].sprite = artwork;
                _weaponCards[r].enabled = artwork != null;
            }

            // The empty block appears when nothing made the list.
            SetEmpty(WeaponsTab, count == 0);

            // The scroll content height follows the table, then FitGutter decides whether the
            // scrollbar strip is needed.
            _scrolls[WeaponsTab].SetContentHeight(WeaponsTable.Height);
            FitGutter(WeaponsTab);
        }

        /// <summary>
        /// The weapons worth a row: most kills first, then most shots, then
        /// catalogue order, with the frag grenade last when it has kills.
        /// </summary>
        public static List<WeaponRow> WeaponRowsFor(ProfileData p)
        {
            // An empty list is returned for a null profile or missing weapon list.
            List<WeaponRow> rows = new List<WeaponRow>();
            WeaponRow frag = null;
            if (p == null || p.Weapons == null)
            {
                return rows;
            }

            for (int i = 0; i < p.Weapons.Count; i++)
            {
                WeaponRow row = p.Weapons[i];
                // Null rows and the Unattributed row never get a line.
                if (row == null || row.Name == "Unattributed")
                {
                    continue;
                }

                // The frag grenade is held aside, and kept only if it has kills, so it can go last
                // after the sort.
                if (row.Name == "Frag")
                {
                    if (row.Kills > 0)
                    {
                        frag = row;
                    }
                }
                else if (row.Kills > 0 || row.Shots > 0 || row.Hits > 0f)
                {
                    rows.Add(row);
                }
            }

            // Example: knife 12 kills, rifle 10 kills and 300 shots, pistol 10 kills and 200 shots
            // sort as knife, rifle, pistol; full ties fall back to catalogue order.
            rows.Sort((a, b) =>
            {
                if (a.Kills != b.Kills)
                {
                    return b.Kills.CompareTo(a.Kills);
                }

                if (a.Shots != b.Shots)
                {
                    return b.Shots.CompareTo(a.Shots);
                }

                return CatalogueOrder(a.Name).CompareTo(CatalogueOrder(b.Name));
            });

            // Appended after sorting; with twelve other rows ahead of it, PaintWeapons' cap leaves
            // it out.
            if (frag != null)
            {
                rows.Add(frag);
            }

            return rows;
        }

        private static int CatalogueOrder(string name)
        {
            int weapon = ProfileBook.WeaponIndex(name);
            // Names outside the catalogue sort after every catalogued weapon.
            return weapon >= 0 ? weapon : int.MaxValue;
        }

        // ── MAPS AND MODES ───────────────────────────────────────────────

        private void PaintMaps(ProfileData p)
        {
            // Rows go in map order, then mode order within each map.
            string[] modes = MatchSettings.ModeCodes;

            int r = 0;
            MapModeRow rest = new MapModeRow();
            bool others = false;
            // Every catalogued map and mode pair gets a row, played or not, so the table has a
            // fixed shape with a zero row for unplayed pairs.
            for (int m = 0; m < MapCatalog.Count; m++)
            {
                for (int k = 0; k < modes.Length; k++)
                {
                    // A pair with no stored row is painted from an empty row, so it reads as
                    // zeros.
                    MapModeRow row = p.MapMode(MapCatalog.Scenes[m], modes[k], false);
                    SetMapRow(r++, MapCatalog.Titles[m],
                        ModeTitle(modes[k]),
                        row != null ? row : new MapModeRow(), UiTheme.Text);
                }
            }

            // Anything played that the catalogue does not list collects into
            // OTHER MAPS, so the table still adds up.
            for (int i = 0; p.MapModes != null && i < p.MapModes.Count; i++)
            {
                // Sums every stored row not matched to a catalogued map and mode into one OTHER
                // MAPS row.
                MapModeRow row = p.MapModes[i];
                if (row != null && !IsListed(row))
                {
                    Add(rest, row);
                    others = true;
                }
            }

            // The checks keep room: OTHER MAPS leaves two rows for the beta and total rows, and
            // the beta row leaves one for the total.
            if (others && r < MapRowsCapacity - 2)
            {
                SetMapRow(r++, "OTHER MAPS", Dash, rest, UiTheme.TextDim);
            }

            if (HasLegacy(p) && r < MapRowsCapacity - 1)
            {
                SetMapRow(r++, LegacyLabel, Dash, p.Legacy, UiTheme.TextDim);
            }

            // The total row takes the profile's own totals rather than summing the rows above it.
            MapModeRow total = new MapModeRow();
            total.Wins = p.Wins;
            total.Losses = p.Losses;
            total.Draws = p.Draws;
            total.Kills = p.Kills;
            total.Deaths = p.Deaths;
            total.Score = p.CareerScore;
            total.Seconds = p.Seconds;
            // The total row has an empty mode cell and an accent-coloured first cell.
            SetMapRow(r++, TotalLabel, "", total, UiTheme.Accent);

            // The visible row count is set after filling, so only rows painted on this pass show.
            MapsTable.SetRowCount(r);
            _scrolls[MapsTab].SetContentHeight(MapsTable.Height);
            FitGutter(MapsTab);
        }

        /// <summary>
        /// The tag mode's confirms and denies, for the page subtitle; empty
        /// when nothing was played in it.
        /// </summary>
        public static string TagLine(ProfileData p)
        {
            // Empty when tag matches, confirms and denies are all zero, so Refresh adds no
            // separator.
            if (p == null || p.TagMatches <= 0 && p.Confirms <= 0 && p.Denies <= 0)
            {
                return "";
            }

            string mode = TagModeLabel();
            // Example: 12 confirms and 3 denies read as the tag mode's short label, then "12
            // CONFIRMED, 3 DENIED".
            return mode + " " + Count(p.Confirms) + " CONFIRMED, "
                + Count(p.Denies) + " DENIED";
        }

        private static string TagModeLabel()
        {
            // Takes the first mode rule that uses tags; with none the label is empty.
            IReadOnlyList<Solrivio.Sim.ModeRules> rules = Solrivio.Sim.ModeRules.All;
            for (int i = 0; i < rules.Count; i++)
            {
                if (rules[i].UsesTags)
                {
                    return rules[i].ShortLabel;
                }
            }

            return "";
        }

        public static bool HasLegacy(ProfileData p)
        {
            // Beta history counts only when one of its counters is above zero.
            MapModeRow v = p != null ? p.Legacy : null;
            return v != null && (v.Matches > 0 || v.Kills > 0 || v.Deaths > 0
                || v.Score > 0 || v.Seconds > 0f);
        }

        /// <summary>True when a row belongs to a catalogued map and mode.</summary>
        public static bool IsListed(MapModeRow row)
        {
            // A row is listed only when both its map is in the catalogue and its mode is one of
            // the mode codes.
            return MapCatalog.IndexOf(row.Map) >= 0
                && Array.IndexOf(MatchSettings.ModeCodes, row.Mode) >= 0;
        }

        /// <summary>
        /// Adds each counted field of row into the running OTHER MAPS total.
        /// </summary>
        private static void Add(MapModeRow into, MapModeRow row)
        {
            into.Wins += row.Wins;
            into.Losses += row.Losses;
            into.Draws += row.Draws;
            into.Kills += row.Kills;
            into.Deaths += row.Deaths;
            into.Score += row.Score;
            into.Seconds += row.Seconds;
        }

        private void SetMapRow(int r, string map, string mode, MapModeRow row, Color first)
        {
            // Rows past the table's fixed capacity are dropped rather than written.
            if (r >= MapRowsCapacity)
            {
                return;
            }

            MapsTable.SetCell(r, 0, map);
            MapsTable.SetCell(r, 1, mode);
            MapsTable.SetCell(r, 2, Count(row.Matches));
            MapsTable.SetCell(r, 3, Count(row.Wins) + " / " + Count(row.Losses)
                + " / " + Count(row.Draws));
            // K/D per row goes through the shared ratio helpers so it matches the rest of the
            // game's formatting.
            MapsTable.SetCell(r, 4,
                PlayerStatsCore.FormatRatio(PlayerStatsCore.Ratio(row.Kills, row.Deaths)));
            MapsTable.SetCell(r, 5, Count(row.Score));
            MapsTable.SetCell(r, 6, PlayerStatsCore.FormatTime(row.Seconds));
            // Only the map cell takes the row colour: normal for maps, dim for other and beta,
            // accent for totals.
            MapsTable.Cells[r][0].color = first;
        }

        // ── RECENT ────────────────────────────────────────────────────────

        private void PaintRecent(ProfileData p)
        {
            // At most ten recent matches, the number of rows the table has.
            int n = p.Recent != null ? Mathf.Min(p.Recent.Count, 10) : 0;

            RecentTable.SetRowCount(n);
            for (int r = 0; r < n; r++)
            {
                // A null entry is painted from an empty match.
                MatchRow match = p.Recent[r] ?? new MatchRow();
                // Matches without a time stamp show a dash for the date.
                RecentTable.SetCell(r, 0, match.UtcTicks > 0L ? DateText(match.UtcTicks) : Dash);
                RecentTable.SetCell(r, 1, MapCatalog.TitleOf(match.Map));
                RecentTable.SetCell(r, 2, PlayerStats.ModeLabel(match.Mode));
                RecentTable.SetCell(r, 3, PlayerStatsCore.ResultLabel(match.Result));
                // Result 1 is coloured as a win, 0 in the danger colour, anything else dim.
                RecentTable.Cells[r][3].color = match.Result == 1 ? UiTheme.Good
                    : match.Result == 0 ? UiButton.DangerText : UiTheme.TextDim;
                RecentTable.SetCell(r, 4, Count(match.Kills) + " / "
                    + Count(match.Deaths) + " / "
                    + Count(match.Assists));
                RecentTable.SetCell(r, 5, Count(match.Score));
                RecentTable.SetCell(r, 6, match.Shots > 0
                    ? Percent(match.Accuracy)
                    : Dash);
                RecentTable.SetCell(r, 7, MatchClock(match.Seconds));
                RecentTable.SetCell(r, 8,
                    string.IsNullOrEmpty(match.Class) ? Dash : ClassTitle(match.Class));
            }

            SetEmpty(RecentTab, n == 0);

            _scrolls[RecentTab].SetContentHeight(RecentTable.Height);
            FitGutter(RecentTab);
        }

        // ── MEDALS ────────────────────────────────────────────────────────

        private void PaintMedals(ProfileData p)
        {
            // Nothing to paint until BuildMedals has run.
            if (MedalTiles == null)
            {
                return;
            }

            for (int i = 0; i < MedalTiles.Length; i++)
            {
                MedalDef medal = Mastery.Medals[i];
                // Each medal's earned state drives the title colour, the progress colour and the
                // left bar together.
                bool won = Mastery.Earned(medal, p);

                _medalTitle[i].color = won ? UiTheme.Text : UiTheme.TextDim;
                _medalProgress[i].text = Mastery.Progress(medal, p);
                _medalProgress[i].color = won ? UiTheme.Good : UiTheme.TextDim;
                _medalBar[i].enabled = won;
            }

            // The medals tab never counts as empty; it always shows the full catalogue.
            _isEmpty[MedalsTab] = false;
            _scrolls[MedalsTab].SetContentHeight(_medalGridHeight);
            FitGutter(MedalsTab);
        }

        // ── GUTTER AND EMPTY STATES ───────────────────────────────────────

        /// <summary>
        /// Keeps a strip clear for the scrollbar when a table's content
        /// scrolls, and gives the width back when it fits.
        /// </summary>
        private void FitGutter(int tab)
        {
            // When the content can scroll by more than half a pixel the viewport leaves 40 on the
            // right for the scrollbar; otherwise it takes the full width.
            MenuScroll sc = _scrolls[tab];
            float right = sc.MaxOffset > 0.5f ? -40f : 0f;
            sc.Viewport.offsetMax = new Vector2(
                right, sc.Viewport.offsetMax.y);
            // The scroll is refreshed after its viewport width changes.
            sc.Refresh();

            if (_empty[tab] != null)
            {
                // A tab's empty block, when it has one, follows the same right inset as its table.
                _empty[tab].offsetMax = new Vector2(right, _empty[tab].offsetMax.y);
            }
        }

        /// <summary>True while a tab's viewport holds the scrollbar strip.</summary>
        public bool KeepsScrollbarStrip(int tab)
        {
            // Reports the inset FitGutter last set; out-of-range tabs or a page not yet built read
            // as false.
            return _scrolls != null && tab >= 0 && tab < _scrolls.Length
                && _scrolls[tab].Viewport.offsetMax.x < -0.5f;
        }

        private void SetEmpty(int tab, bool empty)
        {
            // Records the state, then re-applies visibility for whichever tab is current.
            _isEmpty[tab] = empty;
            ShowEmpty(Tabs != null ? Tabs.Index : WeaponsTab);
        }

        private void ShowEmpty(int index)
        {
            if (_empty == null)
            {
                return;
            }

            for (int t = 0; t < _empty.Length; t++)
            {
                if (_empty[t] == null)
                {
                    continue;
                }

                // Only the current tab's block can show, and only while that tab has no rows.
                bool on = t == index && _isEmpty[t];
                if (_empty[t].gameObject.activeSelf != on)
                {
                    _empty[t].gameObject.SetActive(on);
                }
            }
        }

        /// <summary>
        /// Called by the tab bar and once in BuildTables; ignored until the scrolls exist.
        /// </summary>
        private void ShowTable(int index)
        {
            if (_scrolls == null)
            {
                return;
            }

            for (int t = 0; t < _scrolls.Length; t++)
            {
                bool on = t == index;
                if (_scrolls[t].Rect.gameObject.activeSelf != on)
                {
                    _scrolls[t].Rect.gameObject.SetActive(on);
                }

                if (on)
                {
                    // Each tab opens scrolled to the top.
                    _scrolls[t].ScrollToTop();
                }
            }

            ShowEmpty(index);
        }

        // ── NAME EDIT ─────────────────────────────────────────────────────

        private void PressEdit()
        {
            // While editing, the same button saves.
            if (Editing)
            {
                CommitEdit();
                return;
            }

            BeginEdit();
        }

        private void BeginEdit()
        {
            if (Editing)
            {
                return;
            }

            // Swaps the name text for the input box and changes the button to SAVE.
            Editing = true;
            NameText.gameObject.SetActive(false);
            NameInput.Rect.gameObject.SetActive(true);
            // The box starts from the saved name, dropping anything left from an earlier cancelled
            // edit.
            NameInput.Set(MatchSettings.PlayerName);
            SetEditLook(true);

            // Focus and the caret are only taken in play mode.
            if (Application.isPlaying && NameInput.Field != null)
            {
                NameInput.Field.Select();
                NameInput.Field.ActivateInputField();
            }
        }

        /// <summary>Saves the edit box's value. Does nothing outside an edit.</summary>
        public void CommitEdit()
        {
            if (!Editing)
            {
                return;
            }

            // Saves, closes the editor, then repaints so the name and initial show the new value;
            // the profile itself is unchanged, so nothing counts up.
            MatchSettings.SaveName(NameInput.Text);
            EndEdit();
            Refresh();
        }

        /// <summary>
        /// Cancels an edit without saving; the null checks let it run before Build finishes.
        /// </summary>
        private void EndEdit()
        {
            if (!Editing)
            {
                return;
            }

            Editing = false;
            if (NameInput != null)
            {
                NameInput.Rect.gameObject.SetActive(false);
            }

            if (NameText != null)
            {
                NameText.gameObject.SetActive(true);
            }

            SetEditLook(false);
            // Clears the UI selection so the closed field no longer holds focus.
            MenuUi.ClearSelection();
        }

        private void SetEditLook(bool editing)
        {
            // The label flips between SAVE and EDIT, and a UiButton also switches between primary
            // and secondary style.
            EditButton.Label.text = editing ? "SAVE" : "EDIT";
            UiButton button = EditButton.Button as UiButton;
            if (button == null)
            {
                return;
            }

            button.Style = editing ? UiButtonStyle.Primary : UiButtonStyle.Secondary;
            button.Refresh(true);
        }

        // ── RESET ─────────────────────────────────────────────────────────

        private void AskReset()
        {
            // A second press while the dialog is open does nothing.
            if (ResetConfirm != null && ResetConfirm.IsOpen)
            {
                return;
            }

            UiModal confirm = UiModal.Confirm(_ui, "RESET STATS?",
                "Level, XP, kills, weapons and recent matches all go back to zero. " +
                "Your profile now is kept as a backup, but this page cannot undo it.",
                "RESET", UiButtonStyle.Danger, DoReset, null);
            // Only cleared by OnClosed when it still points at this same dialog, so a newer
            // dialog's handle is not wiped.
            ResetConfirm = confirm;
            if (confirm != null)
            {
                // The handle clears however the dialog closes.
                confirm.OnClosed = () => { if (ReferenceEquals(ResetConfirm, confirm)) { ResetConfirm = null; } };
            }
        }

        private void DoReset()
        {
            // After the reset the page drops any profile handed to OnShow, so Refresh reads the
            // reset live profile.
            PlayerStats.ResetProfile();
            _given = null;
            Refresh();
            UiToast.Show("STATS RESET", 2f);
        }

        // ── FORMATTING ────────────────────────────────────────────────────

        public static string Count(int n)
        {
            // Grouped with invariant culture: 12345 reads 12,345.
            return n.ToString("N0", CultureInfo.InvariantCulture);
        }

        public static string Percent(float fraction, int decimals = 1)
        {
            // The fraction is clamped to 0..1 first: 0.4567 reads 45.7%, or 46% with no decimals.
            float pct = Mathf.Clamp01(fraction) * 100f;
            return pct.ToString(decimals <= 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>A distance, as the results screen shows it.</summary>
        public static string Metres(float m)
        {
            // Uses the results screen's formatting so both screens show the same distance text.
            return EndScreen.Metres(m);
        }

        /// <summary>Elapsed match seconds as minutes and seconds, rounded to
        /// whole seconds.</summary>
        public static string MatchClock(float seconds)
        {
            // Rounded to whole seconds first: 125.6 becomes 126 and reads 2:06; a negative time
            // reads 0:00.
            int s = Mathf.Max(0, Mathf.RoundToInt(seconds));
            return (s / 60).ToString(CultureInfo.InvariantCulture) + ":"
                + (s % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// UTC ticks as the player's local date. Invalid or empty stamps read
        /// as a dash rather than the epoch.
        /// </summary>
        public static string DateText(long utcTicks)
        {
            // Stamps out of DateTime's range are turned away here, since the DateTime constructor
            // would throw on them.
            if (utcTicks <= 0 || utcTicks > DateTime.MaxValue.Ticks)
            {
                return Dash;
            }

            DateTime local = new DateTime(utcTicks, DateTimeKind.Utc).ToLocalTime();
            // The ISO-like date pattern is formatted with invariant culture in the player's local
            // time zone.
            return local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>The player-facing mode name.</summary>
        private static string ModeTitle(string mode)
        {
            return MatchSettings.RulesFor(mode).Title;
        }

        private static string WeaponTitle(string key)
        {
            // Names the catalogue does not know are shown upper-cased as stored, and null reads
            // empty.
            int weapon = ProfileBook.WeaponIndex(key);
            return weapon < 0 ? (key ?? "").ToUpperInvariant() : ClassCatalog.WeaponTitle(weapon);
        }

        private static string ClassTitle(string key)
        {
            // Works the same way for classes: a catalogued class gives its title, anything else
            // its upper-cased key.
            int cls = ProfileBook.ClassIndex(key);
            return cls < 0 ? (key ?? "").ToUpperInvariant() : ClassCatalog.Titles[cls];
        }

        // ── CARD ART ──────────────────────────────────────────────────────

        /// <summary>A gun's card art, loaded once and cached, missing art too.</summary>
        private static Sprite CardFor(string key)
        {
            // Null or empty keys load nothing and are not cached.
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            Sprite sprite;
            if (CardCache.TryGetValue(key, out sprite))
            {
                return sprite;
            }

            // Looked up under GunCards in Resources by the weapon's stored name.
            sprite = Resources.Load<Sprite>("GunCards/" + key);
            CardCache[key] = sprite;
            return sprite;
        }

        private static void Box(RectTransform rt, float x, float y, float w, float h)
        {
            // Places rt by its top-left corner with y measured downward from the parent's top:
            // Box(rt, 22, 22, 96, 96) puts that corner at (22, -22).
            MenuUi.At(rt, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x, -y), new Vector2(w, h));
        }

        // ── STATE ─────────────────────────────────────────────────────────

        private MenuUi _ui;
        /// <summary>
        /// The stack for Back and Play; GoPlay checks for null.
        /// </summary>
        private UiPageStack _stack;
        /// <summary>
        /// The profile passed to OnShow, or null to show the live profile.
        /// </summary>
        private ProfileData _given;
        private TextMeshProUGUI _subtitle;
        private TextMeshProUGUI _cardLine;
        private TextMeshProUGUI _toNext;
        private TextMeshProUGUI _nextRank;
        /// <summary>
        /// One scroll, empty block and empty flag per tab, indexed by the tab constants.
        /// </summary>
        private MenuScroll[] _scrolls;
        private RectTransform[] _empty;
        private bool[] _isEmpty;
        private Image[] _weaponCards;
        private UiHelpTag[] _tileHelp;
        private TextMeshProUGUI[] _medalTitle;
        private TextMeshProUGUI[] _medalProgress;
        private Image[] _medalBar;
        /// <summary>
        /// The medal grid height from BuildMedals, used as the medals scroll's content height.
        /// </summary>
        private float _medalGridHeight;

        private float _left;
        private float _contentWidth;
        /// <summary>
        /// Starts at -1, which no canvas scale equals.
        /// </summary>
        private float _appliedScale = -1f;

        /// <summary>The hero figures' tickers.</summary>
        private UiTicker[] _heroTickers;

        /// <summary>The ribbon's bar and its "XP SINCE YOUR LAST VISIT" line.</summary>
        private bool _xpFilling;
        /// <summary>
        /// Seconds since the fill started, delay included, and the start and target fractions of
        /// the bar.
        /// </summary>
        private float _xpAge;
        private float _xpFrom;
        private float _xpTo;
        /// <summary>
        /// True when the profile has any XP, which keeps the 4-wide stub visible.
        /// </summary>
        private bool _xpHas;
        /// <summary>
        /// Seconds left before the since-visit line gives way to the next-rank line.
        /// </summary>
        private float _sinceVisitLeft;
        /// <summary>
        /// The line the status text returns to after the since-visit message.
        /// </summary>
        private string _nextRankLine = "";
    }
}
