/*
 * Builds and animates a top-right kill feed from a fixed pool of UI rows. A static hook attaches
 * the component to each new game runner. Start subscribes OnTick to that runner's tick, where
 * death, streak-call and match-end events from the sim's event log become rows. Update builds the
 * pool once the HUD root exists, drains net-session feed lines, refits to the canvas and advances
 * the motion. Each row is composed into the shared _sb builder with its name and mark spans
 * recorded, saved into pooled per-row storage, then refitted from that saved copy whenever its
 * width changes: the font is squeezed, the longest names are cut, and icons, chips and cubes are
 * laid over text gaps measured from TextMeshPro's layout. Live rows sit in _order from the top,
 * pushed-out rows sit in _ghost as holdovers, and a shared HudStackMotion drives fade and slide.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// The kill feed, top right. Every kill the sim resolves appears here,
    /// read off the shared sim event log, together with the lines the net
    /// session hands over.
    ///
    /// CLIENT-ONLY. This script reads an already-resolved log and writes to
    /// Canvas UI objects. It never writes to the sim.
    ///
    /// LAYOUT. A top-right stack of rows, placed by hand in pixels.
    ///
    /// MOTION. Rows arrive at the top, push the older ones down, overflow
    /// into timed holdovers, then leave at the end of their hold. Pure
    /// presentation: no sim state and no audio cue live here.
    public sealed class HudKillFeed : MonoBehaviour, IHudPreview
    {
        /// Up to five live rows and two holdovers, pooled into seven rows,
        /// so Update never allocates.
        public const int MaxRows = 5;
        /// <summary>
        /// At most two pushed-out rows linger as holdovers; PushOut retires the oldest one when a
        /// third arrives.
        /// </summary>
        public const int MaxLeaving = 2;
        /// <summary>
        /// Equals MaxRows plus MaxLeaving, so every live row and every holdover has its own pooled
        /// row, and per-row array indices run from 0 to 6.
        /// </summary>
        public const int PoolSize = 7;

        /// <summary>
        /// Height of a row in local units; the plate uses it, and the danger bar grows up to it.
        /// </summary>
        const float RowHeight     = 30f;
        const float RowStep       = 36f;            // one slot: slide travel
        /// <summary>
        /// Width each row is built at, and the fallback when the lane reports a slot under 1 unit
        /// wide.
        /// </summary>
        const float RowWidth      = 620f;
        const float RowFontSize   = 22f;
        const float RowFontSizeMin = 18f;           // squeezed before truncating
        public  const float EdgeMargin = 40f;
        public  const float TopMargin  = 24f;
        public  const float UnderScoreGap = 16f;
        public  const float MinRowWidth   = 350f;
        /// <summary>
        /// Shrunk text must fit within 98% of the text box, which leaves a 2% margin.
        /// </summary>
        const float FitSlack      = 0.98f;
        public  const float PlatePad = 8f;
        const float CapMiddleEm   = 0.36f;          // icon centre above the baseline

        // Names are never cut below this many characters.
        const int  NameMinChars = 4;
        const char Ellipsis     = '…';

        const int  MaxMarks  = 5;
        const byte MarkSkull = 0;
        const byte MarkChip  = 1;
        const byte MarkGun   = 2;
        const byte MarkHead  = 3;

        const string ColorClose = "</color>";
        const string Separator  = "  ";
        public const string PlateEdgeName  = "Plate Edge";
        public const float  PlateEdgeWidth = 1f;
        public const float  ShortIconWidthEm  = 1.6f;
        public const float  ShortIconHeightEm = 1.15f;
        public const float  MinIconSlotPx     = 26f;

        /// <summary>
        /// Number of live rows, which are the first _count entries of _order.
        /// </summary>
        int _count;
        /// <summary>
        /// Number of holdovers, which are the first _ghosts entries of _ghost.
        /// </summary>
        int _ghosts;
        bool _wasReplaying;
        bool _built;
        HudRoot _hud;
        RectTransform _root;
        Material _hudMaterial;
        Material _plainMaterial;
        /// <summary>
        /// Build state for the row being composed in _sb: counts of recorded name spans and mark
        /// gaps, reset by BeginRow.
        /// </summary>
        int _names;
        int _marks;
        /// <summary>
        /// The gun icon of the row being built and its em size, kept for PlaceGun after the text is
        /// measured.
        /// </summary>
        Sprite _gapIcon;
        Vector2 _gapSizeEm;
        /// <summary>
        /// Own and died flags of the row being built; own changes how names and the headshot are
        /// written, and died adds the skull and danger bar.
        /// </summary>
        bool _buildOwn;
        bool _buildDied;
        Sprite _fragIcon;
        Sprite _flashIcon;
        Vector2 _fragSize;
        Vector2 _flashSize;
        Sprite _mortarIcon;
        Sprite _airstrikeIcon;
        Vector2 _mortarSize;
        Vector2 _airstrikeSize;
        /// <summary>
        /// Read once in Build; it decides whether enemy streak calls get a row.
        /// </summary>
        bool _hardcore;
        /// <summary>
        /// Pixel widths reserved for the chip, skull and headshot cubes, each gap included; FixedPx
        /// sums them so name cutting accounts for them.
        /// </summary>
        float _chipSlot;
        float _skullSlot;
        float _headSlot;

        /// <summary>
        /// Widest preferred width at size 22 that still fits rowWidth once shrunk to size 18. For
        /// 620 this is 620 × 22 / 18 × 0.98, about 742.6.
        /// </summary>
        public static float FitWidthAtMaxFor(float rowWidth)
        {
            return rowWidth * RowFontSize / RowFontSizeMin * FitSlack;
        }

        /// Whether the text, shrunk from its preferred width at the largest
        /// size down to the smallest, fits the box. Fixed-pixel marks do not
        /// shrink with the font.
        public static bool FitsBox(float preferredAtMax, float fixedPx, float boxWidth, float sizeMax, float sizeMin)
        {
            // A largest size that is zero, negative or NaN cannot be scaled against, so the text
            // counts as fitting.
            if (!(sizeMax > 0f))
                return true;
            // Only the part not taken by fixed-pixel marks scales with the font. Example:
            // preferred 700, fixed 60, box 612, sizes 22 and 18 give 640 × 18/22 + 60 ≈ 583.6,
            // which is under 612 × 0.98 ≈ 599.8, so the text fits.
            float scalable = Mathf.Max(0f, preferredAtMax - fixedPx);
            // A minimum size above the maximum clamps to 1, meaning no shrink.
            float shrink = Mathf.Clamp01(sizeMin / sizeMax);
            return scalable * shrink + fixedPx <= boxWidth * FitSlack;
        }

        public static float TextBoxFor(float rowWidth)
        {
            // The text box is the row minus one PlatePad, floored at 1 so a tiny row still has a
            // positive width.
            return Mathf.Max(1f, rowWidth - PlatePad);
        }

        /// <summary>
        /// Runs before the first scene loads and hooks runner creation, so each new GameRunner gets
        /// a kill feed; the GetComponent check skips a runner that already has one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<HudKillFeed>() == null)
                    r.gameObject.AddComponent<HudKillFeed>();
            };
        }

        void Start()
        {
            GameRunner runner = GameRunner.Instance;
            if (runner == null)
                return;

            // The local id stays -1 when there is no local player yet; LocalId() retries the
            // lookup while it is negative.
            _localId = runner.LocalPlayer != null ? runner.LocalPlayer.Id : -1;
            // Every sim tick feeds OnTick; OnDestroy removes the handler.
            runner.OnTick += OnTick;
        }

        void OnDestroy()
        {
            // The handler is removed only if a runner still exists to remove it from.
            if (GameRunner.Instance != null)
                GameRunner.Instance.OnTick -= OnTick;
        }

        void Update()
        {
            // The pool is built on the first frame where HudRoot.Instance exists, and _built stops
            // any rebuild; Preview can build it earlier.
            if (!_built)
            {
                if (HudRoot.Instance == null)
                    return;
                Build(HudRoot.Instance);
                _built = true;
            }

            // While previews hold the HUD, the live path is skipped (fitting, the replay clear,
            // net lines, motion) so a staged pose stays as staged.
            if (HudPreviews.Holding)
                return;

            // Runs every frame, but FitToCanvas returns at once when neither the span, the scale
            // nor the pixel scale changed.
            FitToCanvas(_hud != null ? _hud : HudRoot.Instance);

            bool replaying = KillcamDirector.IsReplaying;
            // Rows are dropped on the frame a killcam replay ends, which is the falling edge of
            // IsReplaying.
            if (_wasReplaying && !replaying)
                ClearRows();
            _wasReplaying = replaying;

            // The team colour tags are rebuilt only when the colour-vision stamp differs from the
            // one they were built for.
            int cv = ColourVision.Stamp;
            if (cv != _colourStamp)
                BuildColourTags(cv);

            // Every queued net line is drained each frame while the session is active. Each line
            // becomes a plain dimmed row, and because it records no name span FitNames never cuts
            // it.
            while (Solrivio.Game.Net.NetSession.Active
                   && Solrivio.Game.Net.NetSession.TryTakeFeedLine(out string line))
            {
                BeginRow(own: false, died: false);
                _sb.Append(_noticeOpen);
                PlayerNameText.AppendClean(_sb, line);
                _sb.Append(ColorClose);
                PushRow();
            }

            // Motion advances by FrameClock.Delta, and Advance sanitises it.
            Advance(FrameClock.Delta);
        }

        // The motion, on its own: the lanes, the hold and the exits, without
        // the sim, the event log or the roster, so it can be driven by hand.
        // `dt` is the caller's step; a non-positive or infinite one becomes
        // zero so one bad frame cannot run out any window.
        public void Advance(float dt)
        {
            // Nothing moves before the pool exists.
            if (_root == null)
                return;
            if (!(dt > 0f) || float.IsInfinity(dt))
                dt = 0f;

            // The motion clock steps first, so exits started below begin from this frame's state.
            _motion.Advance(dt);
            // Live rows age by dt. A row whose age reaches its hold starts exiting but stays in
            // _order until the motion reports its exit done.
            for (int i = 0; i < _count; i++)
            {
                int row = _order[i];
                _rowAge[row] += dt;
                if (_rowAge[row] >= _rowHold[row])
                    _motion.Exit(row);
            }
            // Holdovers age too; their exit was already started by PushOut.
            for (int g = 0; g < _ghosts; g++)
                _rowAge[_ghost[g]] += dt;

            // _order is compacted in place with top-to-bottom order kept; keep counts the
            // survivors and becomes the new _count.
            bool restack = false;
            int keep = 0;
            for (int i = 0; i < _count; i++)
            {
                int row = _order[i];
                if (_motion.ExitDone(row))
                {
                    Retire(row);
                    restack = true;
                }
                else
                    _order[keep++] = row;
            }
            _count = keep;
            keep = 0;
            // The holdover list is compacted the same way; removing one does not restack the live
            // rows.
            for (int g = 0; g < _ghosts; g++)
            {
                int row = _ghost[g];
                if (_motion.ExitDone(row))
                    Retire(row);
                else
                    _ghost[keep++] = row;
            }
            _ghosts = keep;
            // Only a live row leaving changes the stack, so only then do the remaining rows take
            // new slots and get refitted wherever their slot width changed.
            if (restack)
            {
                _motion.Restack(_order, _count);
                RefitSlots(0);
            }
            ShowAll();
        }

        // ----- build --------------------------------------------------------

        void Build(HudRoot hud)
        {
            _hud = hud;
            // The feed root lives in the safe top layer and takes its placement from the kill-feed
            // lane.
            RectTransform root = hud.CreateGroup(hud.SafeLayer(HudLayer.Top), "Kill Feed");
            HudLanes.Slot(HudLanes.Lane.KillFeed).ApplyTo(root);
            _root = root;

            // All seven rows are created up front; nothing is instantiated after this.
            for (int i = 0; i < PoolSize; i++)
                BuildRow(hud, i);

            // The first row's font material becomes the default; Look swaps own rows to the font's
            // plain material when one exists.
            _hudMaterial = _rowText[0].fontSharedMaterial;
            _plainMaterial = hud.Font != null ? hud.Font.material : null;
            // The headshot and notice colour tags are formatted once here, so row building only
            // appends prebuilt strings.
            _headshotTag = "<color=#" + ColorUtility.ToHtmlStringRGB(HeadshotColor) + ">HS</color>";
            _noticeOpen = "<color=#" + ColorUtility.ToHtmlStringRGBA(HudTextStyle.DimOnPlate) + ">";
            BuildColourTags(ColourVision.Stamp);
            _fragIcon       = KillIcons.ForSlot(-2);      // frag grenade
            _flashIcon      = KillIcons.ForSlot(-3);      // flash grenade
            // Each icon's em size and space tag are computed once, so rows reuse the same gap
            // strings.
            _fragSize       = FeedSizeEm(_fragIcon);
            _flashSize      = FeedSizeEm(_flashIcon);
            _fragGap        = GapTag(FeedGapEm(_fragSize));
            _flashGap       = GapTag(FeedGapEm(_flashSize));
            _mortarIcon     = KillIcons.ForSlot(-5);      // mortar strike
            _airstrikeIcon  = KillIcons.ForSlot(-6);      // airstrike
            _mortarSize     = FeedSizeEm(_mortarIcon);
            _airstrikeSize  = FeedSizeEm(_airstrikeIcon);
            _mortarGap      = GapTag(FeedGapEm(_mortarSize));
            _airstrikeGap   = GapTag(FeedGapEm(_airstrikeSize));
            GameRunner runner = GameRunner.Instance;
            // Hardcore is read once from the runner's config at build time.
            _hardcore = runner != null && HudHardcore.IsHardcore(runner.Config);
            // One entry per weapon index, each holding that weapon's sprite, em size and gap tag.
            for (int w = 0; w < _weaponIcon.Length; w++)
            {
                _weaponIcon[w] = KillIcons.ForWeapon(w);
                _weaponSize[w] = FeedSizeEm(_weaponIcon[w]);
                _weaponGap[w]  = GapTag(FeedGapEm(_weaponSize[w]));
            }
            // Fixed-size cubes are laid per row in pixels: the name is cut
            // against their slots so their widths cannot change the text box.
            _chipSlot   = KillFeedLook.ChipWidth + KillFeedLook.ChipGap;
            _skullSlot  = BlockIcons.Width(KillFeedLook.DeathIcon, BlockStyle.Micro.Cell)
                + KillFeedLook.SkullGap;
            _headSlot   = KillFeedLook.HeadGap
                + BlockIcons.Width(KillFeedLook.HeadshotIcon, BlockStyle.Micro.Cell);
            // The pixel gaps come from the slots above, so the space in the text equals the width
            // FixedPx counts.
            _chipGap    = PxGapTag(_chipSlot);
            _skullGap   = PxGapTag(_skullSlot);
            _headGap    = PxGapTag(_headSlot);

            _fitSpan = -1f;                       // force the first size to land
            _fitScale = -1f;
            FitToCanvas(hud);
        }

        void BuildRow(HudRoot hud, int i)
        {
            Vector2 topRight = new Vector2(1f, 1f);
            RectTransform rect = hud.CreateGroup(_root, "Feed Row " + i);
            HudRoot.Anchor(rect, topRight, topRight,
                           Vector2.zero, new Vector2(RowWidth, RowHeight));
            // A CanvasGroup on each row carries the fade alpha. The row starts invisible and lets
            // raycasts through.
            CanvasGroup group = rect.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;

            // The plate sits behind the text and is cut to the text's own width.
            BlockPlate plate = NewPlate(hud, rect, "Plate");
            // This plate placement is provisional; PlaceRow moves and resizes the plate to the
            // measured ink on every fit.
            HudRoot.Anchor(plate.rectTransform, topRight, new Vector2(0f, 1f),
                           new Vector2(-RowWidth, 0f), new Vector2(RowWidth, RowHeight));
            plate.Set(BlockStyle.Slate, 3f, 3f);

            // The danger bar marks a row about your own death.
            BlockPlate bar = NewPlate(hud, rect, "Danger Bar");
            // The bar starts hidden. Look shows it only on rows where the local player died, and
            // Show grows its height with the motion.
            HudRoot.Anchor(bar.rectTransform, topRight, new Vector2(0f, 0.5f),
                           new Vector2(-RowWidth, -RowHeight * 0.5f),
                           new Vector2(KillFeedLook.BarWidth, 0f));
            bar.Set(BlockStyle.Danger, 0f, 0f);
            bar.gameObject.SetActive(false);


            // The text is right-aligned and inset by PlatePad, so it grows leftward from the row's
            // right edge.
            TextMeshProUGUI text = hud.CreateText(rect, "Feed Text", RowFontSize,
                TextAlignmentOptions.Right, hud.ColorText, "");
            HudRoot.Anchor(text.rectTransform, topRight, topRight,
                           new Vector2(-PlatePad, 0f), new Vector2(TextBoxFor(RowWidth), RowHeight));
            // Auto-sizing works between 22 and 18; FitNames cuts names only when even the smallest
            // size would overflow.
            text.enableAutoSizing = true;
            text.fontSizeMax = RowFontSize;
            text.fontSizeMin = RowFontSizeMin;
            text.fontStyle |= FontStyles.Bold | FontStyles.SmallCaps;
            RectTransform textRect = text.rectTransform;

            // Nested under the text, so they follow the row on the slide and
            // its fade.
            _rowChipA[i]  = NewChip(hud, textRect, "Team Chip A");
            _rowChipB[i]  = NewChip(hud, textRect, "Team Chip B");
            _rowSkull[i]  = NewCube(hud, textRect, "Skull", KillFeedLook.DeathIcon);
            _rowHead[i]   = NewCube(hud, textRect, "Headshot", KillFeedLook.HeadshotIcon);

            Image icon = hud.CreateImage(textRect, "Gun Icon", IconTint);
            RectTransform iconRect = icon.rectTransform;
            iconRect.anchorMin = topRight;
            iconRect.anchorMax = topRight;
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            icon.preserveAspect = false;             // the slot already has the icon's shape
            icon.gameObject.SetActive(false);
            // The whole row stays inactive until PushRow or Preview activates it.
            rect.gameObject.SetActive(false);

            _rowRect[i] = rect;
            _rowGroup[i] = group;
            _rowPlate[i] = plate;
            _rowBar[i] = bar;
            _rowText[i] = text;
            _rowIcon[i] = icon;
            // The 160-character starting capacity matches the scratch builder _sb.
            _rowSource[i] = new StringBuilder(160);
        }

        static BlockPlate NewPlate(HudRoot hud, RectTransform parent, string name)
        {
            BlockPlate plate = hud.CreateGroup(parent, name).gameObject.AddComponent<BlockPlate>();
            // Plates, chips and bars take no raycasts.
            plate.raycastTarget = false;
            return plate;
        }

        static BlockPlate NewChip(HudRoot hud, RectTransform text, string name)
        {
            BlockPlate chip = NewPlate(hud, text, name);
            RectTransform r = chip.rectTransform;
            r.anchorMin = new Vector2(1f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0f, 0.5f);         // placed per row in pixels
            r.sizeDelta = new Vector2(KillFeedLook.ChipWidth, KillFeedLook.ChipHeight);
            // A chip starts with the no-team ink swatch; PlaceChip recolours it for the name it
            // sits beside.
            chip.Set(ChipSwatch(-1), KillFeedLook.ChipDepth, 0f);
            chip.gameObject.SetActive(false);
            return chip;
        }

        static BlockText NewCube(HudRoot hud, RectTransform text, string name, BlockIcon icon)
        {
            RectTransform group = hud.CreateGroup(text, name);
            group.anchorMin = new Vector2(1f, 1f);
            group.anchorMax = new Vector2(1f, 1f);
            group.pivot = new Vector2(0f, 0.5f);                     // placed per row in pixels
            // The group is square and sized to the icon's width at the micro cell, which is the
            // same width _skullSlot and _headSlot use.
            float cell = BlockIcons.Width(icon, BlockStyle.Micro.Cell);
            group.sizeDelta = new Vector2(cell, cell);

            BlockText cube = group.gameObject.AddComponent<BlockText>();
            cube.raycastTarget = false;
            cube.Cell = BlockStyle.Micro;            // sized to the text, not the element default
            cube.OnWorld = false;
            cube.Alignment = TextAnchor.MiddleLeft;
            cube.SetIcon(icon);
            cube.Swatch = BlockSwatch.From(BlockStyle.Text);
            group.gameObject.SetActive(false);
            return cube;
        }

        // A name colour chip, coloured by the team index. A player with no
        // team (-1) gets a plain ink chip.
        public static BlockSwatch ChipSwatch(int team)
        {
            // Any team other than 0 or 1 keeps the ink tint.
            Color ink = BlockStyle.Ink;
            Color tint = ink;
            if (team == 0 || team == 1)
            {
                // The red-green tint wins when colour vision asks for it.
                if (ColourVision.TryRedGreenHudTint(team, out Color tinted))
                    tint = tinted;
                else if (ColourVision.WarmSide(team))
                    tint = BlockStyle.EnemyHud;
                else
                    tint = Palette.Team(team, 0);
            }
            // The tint fills the first two swatch colours and ink the last two.
            return new BlockSwatch(tint, tint, ink, ink);
        }

        /// The two team colour tags, formatted once per colour-vision
        /// change, so the Update path formats nothing.
        void BuildColourTags(int stamp)
        {
            // The stamp is recorded so Update skips the rebuild until colour vision changes again.
            _colourStamp = stamp;
            _teamOpen[0] = "<color=#" + ColorUtility.ToHtmlStringRGB(HudContrast.TeamText(0)) + ">";
            _teamOpen[1] = "<color=#" + ColorUtility.ToHtmlStringRGB(HudContrast.TeamText(1)) + ">";
        }

        /// A thin rounded outline stretched over a plate.
        public static Image AddPlateEdge(HudRoot hud, RectTransform plate)
        {
            // Null arguments return null without creating anything.
            if (hud == null || plate == null)
                return null;
            Image image = hud.CreateImage(plate, PlateEdgeName, UiTheme.StrokeStrong);
            UiSprites.Apply(image, UiSprites.RoundedOutline(0f, PlateEdgeWidth));
            HudRoot.Stretch(image.rectTransform);
            return image;
        }

        /// The headshot colour, lifted for readability on the plate.
        public static Color HeadshotColor
            => HudContrast.Lift(UiTheme.Danger);

        /// Em size of a feed icon; a short icon is refitted to a wider,
        /// lower box so it still reads.
        public static Vector2 FeedSizeEm(Sprite icon)
        {
            Vector2 size = KillIcons.SizeEm(icon);
            // An icon with a positive width under 1.6 em is refitted by KillIcons.Fit to a 3.2 by
            // 1.15 em box. A zero width is left unchanged.
            if (size.x > 0f && size.x < ShortIconWidthEm)
                size = KillIcons.Fit(icon, 3.2f, ShortIconHeightEm);
            return size;
        }

        /// The gap an icon takes in the text, never narrower than the
        /// minimum slot at the smallest font size.
        public static float FeedGapEm(Vector2 sizeEm)
        {
            // The floor is 26 / 18 ≈ 1.444 em, so at the smallest font size the slot is at least
            // 26 px wide; an icon 2 em wide keeps its own 2 em.
            return Mathf.Max(sizeEm.x, MinIconSlotPx / RowFontSizeMin);
        }

        public static string GapTag(float widthEm)
        {
            // Formatted with the invariant culture, so the decimal point is a dot whatever the
            // locale; 1.4444 becomes "<space=1.444em>".
            return "<space=" + widthEm.ToString("0.###", CultureInfo.InvariantCulture) + "em>";
        }

        public static string PxGapTag(float px)
        {
            // No unit suffix, so the width is read as pixels rather than em; 12.5 becomes
            // "<space=12.5>".
            return "<space=" + px.ToString("0.##", CultureInfo.InvariantCulture) + ">";
        }

        public static readonly Color IconTint = new Color(0.93f, 0.94f, 0.96f, 0.85f);

        public static float FeedWidthFor(float canvasWidth)
        {
            return HudLanes.FeedWidth(canvasWidth, 1f);
        }

        public static float FeedTopFor(float canvasWidth)
        {
            // The canvas width is ignored; the top offset is the fixed margin.
            return TopMargin;
        }

        /// Re-fit the stack when the safe width, the UI scale or the pixel
        /// scale changed.
        void FitToCanvas(HudRoot hud)
        {
            if (_root == null || hud == null)
                return;
            // The span is the safe-area width times the applied UI scale.
            float scale = hud.AppliedScale;
            float span = hud.SafeSize.x * scale;
            float pixelScale = RootPixelScale();
            // Exact float comparisons. The -1 values set in Build force the first call through.
            bool refit = span != _fitSpan || scale != _fitScale;
            bool repixel = pixelScale != _pixelScale;
            if (!refit && !repixel)
                return;

            // A pixel-scale change releases cached silhouettes, and PlaceGun asks for new ones at
            // the new whole-pixel sizes. The release is skipped on the first measurement, while
            // _pixelScale is still -1.
            if (repixel)
            {
                if (_pixelScale > 0f)
                    FeedSilhouettes.ReleaseAll();
                _pixelScale = pixelScale;
            }
            if (refit)
            {
                _fitSpan = span;
                _fitScale = scale;
                int previous = _capacity;
                // Capacity comes from the lane for this span and is clamped to between 1 and 5
                // rows.
                _capacity = Mathf.Clamp(HudLanes.FeedRows(span, scale), 1, MaxRows);
                // The top slot's width is the feed's box width and sets the root's width.
                _rowWidth = SlotWidth(0);
                HudLanes.Slot(HudLanes.Lane.KillFeed).ApplyTo(_root);
                _root.sizeDelta = new Vector2(_rowWidth, HudLanes.FeedRowsHeight(_capacity));
                // Holdovers exist only at full capacity, so a stack that shrank below five drops
                // them at once.
                if (_capacity < MaxRows)
                {
                    for (int g = 0; g < _ghosts; g++)
                        Retire(_ghost[g]);
                    _ghosts = 0;
                }
                // Rows below the new capacity are pushed out from the bottom; below full capacity
                // PushOut retires them immediately.
                while (_count > _capacity)
                    PushOut(_order[--_count]);
                // When the stack shrank below full, the remaining rows are settled by the motion.
                if (_capacity < MaxRows && _capacity < previous)
                {
                    for (int i = 0; i < _count; i++)
                        _motion.Settle(_order[i]);
                }
            }
            // Every live row is refitted, even on a pixel-only change, because PlaceGun sizes
            // icons from the pixel scale.
            for (int i = 0; i < _count; i++)
                FitRow(_order[i], SlotWidth(i));
            // Holdovers keep the width they were last fitted at, not a slot width.
            for (int g = 0; g < _ghosts; g++)
                FitRow(_ghost[g], _rowFitWidth[_ghost[g]]);
            ShowAll();
        }

        float SlotWidth(int slot)
        {
            // The slot is clamped into 0..capacity-1, so a slot index past the bottom gets the
            // bottom slot's width. A reported width under 1 falls back to 620.
            float width = HudLanes.FeedRowWidth(Mathf.Clamp(slot, 0, _capacity - 1), _fitSpan, _fitScale);
            return width >= 1f ? width : RowWidth;
        }

        /// Screen pixels per local unit of the feed root; 1 for a world-space
        /// canvas or before the HUD exists.
        float RootPixelScale()
        {
            Canvas canvas = _hud != null ? _hud.Canvas : null;
            if (canvas == null || _root == null)
                return 1f;
            Canvas rootCanvas = canvas.rootCanvas;
            if (rootCanvas == null || rootCanvas.renderMode == RenderMode.WorldSpace)
                return 1f;
            RectTransform canvasRect = rootCanvas.transform as RectTransform;
            // The ratio of the root's world scale to the canvas's, times the canvas scale factor,
            // gives screen pixels per root unit; a root at half the canvas scale with factor 2
            // gives 1.
            float factor = PixelSnap.SaneScale(rootCanvas.scaleFactor);
            float canvasScale = canvasRect != null ? canvasRect.lossyScale.x : 0f;
            float rootScale = _root.lossyScale.x;
            // If either lossy scale is not positive, the canvas factor is used alone.
            if (!(canvasScale > 0f) || !(rootScale > 0f))
                return factor;
            return PixelSnap.SaneScale(rootScale / canvasScale * factor);
        }

        public float BoxWidth => _rowWidth;

        public int Capacity => _capacity;

        /// <summary>
        /// Indexed by the integer value of the weapon kind, so this order must line up with that
        /// kind's values.
        /// </summary>
        static readonly string[] KindNames = { "RIFLE", "SMG", "SNIPER", "SHOTGUN", "PISTOL", "KNIFE" };

        /// The weapon's title from the config, else its kind, else "GUN".
        public static string WeaponName(GameConfig cfg, int catalogueIndex)
        {
            // A configured, non-empty weapon name wins and is titled through ClassCatalog.
            if (cfg != null && cfg.Weapons != null
                && catalogueIndex >= 0 && catalogueIndex < cfg.Weapons.Length
                && cfg.Weapons[catalogueIndex] != null
                && !string.IsNullOrEmpty(cfg.Weapons[catalogueIndex].Name))
                return ClassCatalog.WeaponTitle(cfg, catalogueIndex);
            // Indices below 11 with no configured name fall back to their kind's word; anything
            // else reads "GUN".
            if (catalogueIndex >= 0 && catalogueIndex < 11)
                return KindNames[(int)WeaponDefs.KindOf((WeaponId)catalogueIndex)];
            return "GUN";
        }

        // ----- events -------------------------------------------------------

        /// The victim-side name of a streak kill. Null for every other slot.
        public static string StreakKillName(int slot)
        {
            // Only these two slots name a streak; callers get null for every other slot.
            if (slot == -5)
                return "MORTAR STRIKE";
            if (slot == -6)
                return "AIRSTRIKE";
            return null;
        }

        /// The words after the caller's name in a streak call row.
        public static string CallWords(StreakKind kind)
        {
            // Any kind that is neither Mortar nor Airstrike reads as a UAV call.
            switch (kind)
            {
                case StreakKind.Mortar:
                    return " called in a MORTAR STRIKE";
                case StreakKind.Airstrike:
                    return " called in an AIRSTRIKE";
                default:
                    return " called in a UAV";
            }
        }

        // Which calls get a kill-feed row: every call, except that a hardcore
        // match only shows calls from your own side.
        public static bool WritesCallRow(bool hardcore, bool friendlyCaller)
            => !hardcore || friendlyCaller;

        void OnTick(Sim.Sim sim)
        {
            // Ticks that arrive before the pool is built or while a preview holds the HUD are
            // dropped, and their events do not show later.
            if (!_built || HudPreviews.Holding)
                return;

            // All events logged this tick are scanned. Only deaths, streak calls and match ends
            // make rows, and other kinds are ignored.
            IReadOnlyList<SimEvent> items = sim.Events.Items;
            for (int i = 0; i < sim.Events.Count; i++)
            {
                SimEvent e = items[i];
                if (e.Kind == SimEventKind.Death)
                    AddKill(sim, in e);
                else if (e.Kind == SimEventKind.StreakCalled)
                    AddCalled(sim, in e);
                else if (e.Kind == SimEventKind.MatchEnded)
                    AddMatchOver();
            }
        }

        int LocalId()
        {
            // The id is cached once found, and the lookup is retried while it is negative so a
            // local player that appears later is picked up.
            if (_localId < 0)
            {
                GameRunner runner = GameRunner.Instance;
                if (runner != null && runner.LocalPlayer != null)
                    _localId = runner.LocalPlayer.Id;
            }
            return _localId;
        }

        /// A streak call row: the caller's name and what was called in.
        void AddCalled(Solrivio.Sim.Sim sim, in SimEvent e)
        {
            // The actor must index a combatant, and the slot must be 0, 1 or 2 because it is cast
            // to StreakKind below; anything else writes no row.
            if (e.Actor < 0 || e.Actor >= sim.Combatants.Count
                || e.Slot < 0 || e.Slot >= 3)
                return;

            GameRunner runner = GameRunner.Instance;
            CombatantState local = runner != null ? runner.LocalPlayer : null;
            // Friendliness is judged against the local player; in hardcore, an enemy caller gets
            // no row.
            bool friendlyCaller = StreakView.IsFriendlyOwner(sim, local, e.Actor);
            if (!WritesCallRow(_hardcore, friendlyCaller))
                return;

            int local_id = LocalId();
            // The row is own only when the local player made the call.
            bool own = local_id >= 0 && e.Actor == local_id;
            BeginRow(own, died: false);
            AppendName(sim, e.Actor);

            CombatantState c = sim.Combatants[e.Actor];
            // On other rows the call words take the caller's team colour; own rows leave them in
            // the ink Look sets.
            bool wraps = !own && c != null && (c.Team == 0 || c.Team == 1);
            if (wraps)
                _sb.Append(_teamOpen[c.Team]);
            _sb.Append(CallWords((StreakKind)e.Slot));
            if (wraps)
                _sb.Append(ColorClose);
            PushRow();
        }

        void AddKill(Sim.Sim sim, in SimEvent e)
        {
            int local = LocalId();
            // A negative actor, or an actor equal to the target, counts as a self-kill.
            bool self = e.Actor < 0 || e.Actor == e.Target;
            // A negative local id (not known yet) makes neither flag true, so the row is plain.
            bool victimIsYou = local >= 0 && e.Target == local;
            bool killerIsYou = !self && local >= 0 && e.Actor == local;

            // Killer, weapon, victim. A self-kill by grenade names the grenade;
            // any other self-kill just "died".
            BeginRow(killerIsYou || victimIsYou, victimIsYou);
            if (self)
            {
                AppendName(sim, e.Target);
                // Slots -2 and -3 are the frag and flash grenades, so the row reads "name, icon,
                // themselves".
                if (e.Slot == -2 || e.Slot == -3)
                {
                    _sb.Append(Separator);
                    AppendIcon(e.Slot, e.Weapon);
                    _sb.Append(Separator);
                    _sb.Append("themselves");
                }
                else
                    _sb.Append(" died");
            }
            else
            {
                // A normal kill reads killer, icon, an optional headshot mark, then victim, with
                // two spaces around the icon.
                AppendName(sim, e.Actor);
                _sb.Append(Separator);
                AppendIcon(e.Slot, e.Weapon);
                if (e.Headshot)
                    AppendHeadshot();
                _sb.Append(Separator);
                AppendName(sim, e.Target);
            }
            PushRow();
        }

        // The match ended: one plain row.
        void AddMatchOver()
        {
            BeginRow(own: false, died: false);
            _sb.Append("MATCH OVER");
            PushRow();
        }

        void BeginRow(bool own, bool died)
        {
            // This resets all build state, so each row starts from an empty builder. PushRow (or
            // Preview's SaveRow) must follow before another BeginRow.
            _sb.Length = 0;
            _names = 0;
            _marks = 0;
            _gapIcon = null;
            _gapSizeEm = Vector2.zero;
            _buildOwn = own;
            _buildDied = died;

            // A dying row's first mark is its own death skull.
            if (died && BlockIcons.IsDefined(KillFeedLook.DeathIcon))
                AppendMark(MarkSkull, _skullGap, _skullSlot, -1);
        }

        // A row carries a few marks: a space in the text that an icon, chip
        // or cube is laid over in pixels once the text is measured.
        void AppendMark(byte kind, string gap, float size, int team)
        {
            // At most five marks are kept. A sixth mark, or one with an empty gap tag, is dropped
            // along with its space in the text.
            if (_marks >= MaxMarks || string.IsNullOrEmpty(gap))
                return;
            // The mark covers the half-open range from start to end in _sb, which is exactly its
            // space tag.
            _markStart[_marks] = _sb.Length;
            _sb.Append(gap);
            _markEnd[_marks] = _sb.Length;
            _markKind[_marks] = kind;
            _markSize[_marks] = size;            // em-widths for the gun kind
            _markTeam[_marks] = team;            // chips only
            _marks++;
        }

        void AppendName(Sim.Sim sim, int id)
        {
            // An out-of-range id prints "???" with no name span, so it is never cut.
            if (id < 0 || id >= sim.Combatants.Count)
            {
                _sb.Append("???");
                return;
            }

            CombatantState combatant = sim.Combatants[id];
            AppendNameText(combatant.Name, combatant.Team);
        }

        void AppendNameText(string name, int team)
        {
            // Only teams 0 and 1 are coloured or chipped; other teams get a bare name.
            bool teamed = team == 0 || team == 1;
            string wrapOpen = null;

            if (_buildOwn)
            {
                // An own row shows the team as a chip before the name.
                if (teamed)
                    AppendMark(MarkChip, _chipGap, _chipSlot, team);
            }
            else if (teamed)
                wrapOpen = _teamOpen[team];          // wraps the NAME ONLY

            if (wrapOpen != null)
                _sb.Append(wrapOpen);

            // Only the cleaned name characters between the colour tags are recorded, so cutting
            // never touches a tag.
            int nameStart = _sb.Length;
            PlayerNameText.AppendClean(_sb, name);
            // Two name spans are tracked; a further name would still be shown but never cut.
            if (_names < _nameStart.Length)
            {
                _nameStart[_names] = nameStart;
                _nameEnd[_names] = _sb.Length;
                _nameCut[_names] = false;
                _names++;
            }

            if (wrapOpen != null)
                _sb.Append(ColorClose);
        }

        void AppendHeadshot()
        {
            BlockIcon icon = KillFeedLook.HeadshotIcon;
            // The cube needs a defined icon with a positive size.
            if (BlockIcons.IsDefined(icon) && BlockIcons.Size(icon) > 0)
            {
                // The headshot cube when it exists, else an "HS" tag.
                AppendMark(MarkHead, _headGap, _headSlot, -1);
                return;
            }
            // The text fallback: own rows write a plain "HS" in the row's ink, and other rows use
            // the coloured tag.
            _sb.Append(' ');
            _sb.Append(_buildOwn ? "HS" : _headshotTag);
        }

        /// Squeeze, then cut names here and only here: the pooled text never
        /// overflows, so TMP's overflow modes (every one of which allocates)
        /// are unreachable at any width, language or roster.
        void FitNames(TextMeshProUGUI t, float box)
        {
            // The HUD can adjust the smallest size for this transform; without a HUD the size is
            // 18.
            float fontMin = _hud != null ? _hud.AutoSizeMinFor(RowFontSizeMin, t.transform) : RowFontSizeMin;
            float fixedPx = FixedPx();
            // Each pass tests the fit at the current preferred width and cuts one character from
            // the longest name. The guard caps the loop at 64 passes.
            for (int guard = 0; guard < 64 && _names > 0; guard++)
            {
                if (FitsBox(t.preferredWidth, fixedPx, box,
                            t.fontSizeMax, fontMin))
                    return;
                // The loop stops when no name is longer than four characters, even if the text
                // still overflows.
                int n = LongestName();
                if (n < 0)
                    return;                       // nothing left to cut
                ShortenName(n);
                // The text is set again so preferredWidth reflects the cut on the next pass.
                t.SetText(_sb);
            }
        }

        /// Pixels of the fixed-size marks; the gun icon scales with the font
        /// and is left out.
        float FixedPx()
        {
            float px = 0f;
            for (int i = 0; i < _marks; i++)
            {
                // Gun marks store em widths and are excluded; skull, chip and headshot marks store
                // pixels.
                if (_markKind[i] != MarkGun)
                    px += _markSize[i];
            }
            return px;
        }

        int LongestName()
        {
            int best = -1;
            int bestLen = NameMinChars;
            for (int n = 0; n < _names; n++)
            {
                // A cut name's ellipsis does not count toward its length.
                int len = _nameEnd[n] - _nameStart[n] - (_nameCut[n] ? 1 : 0);
                // bestLen starts at four, so only names of five or more characters qualify, and a
                // tie keeps the earlier name; lengths 9 and 3 pick name 0.
                if (len > bestLen)
                {
                    best = n;
                    bestLen = len;
                }
            }
            return best;
        }

        /// Drop the last whole character before the name's end (a low
        /// surrogate takes its high surrogate, so half a character never
        /// reaches the glyph table), then append the ellipsis once:
        /// repeated squeezes replace the last character and never grow.
        /// Marks and names after the edit shift; earlier ones do not.
        void ShortenName(int n)
        {
            int end = _nameEnd[n];
            // Once a name is cut, its last character is the ellipsis, so the character before the
            // ellipsis is the one removed.
            int last = _nameCut[n] ? end - 2 : end - 1;
            // A surrogate pair is removed as a whole, but only when the pair lies inside the name.
            int removed = last > _nameStart[n]
                          && char.IsLowSurrogate(_sb[last])
                          && char.IsHighSurrogate(_sb[last - 1]) ? 2 : 1;
            int start = last - removed + 1;
            _sb.Remove(start, removed);
            int delta = -removed;
            if (!_nameCut[n])
            {
                // Example: an uncut "ABCDEF" spanning 10 to 16 loses 'F' and gains '…', so delta
                // is 0 and the end stays 16. The next cut removes 'E', delta is -1, the end
                // becomes 15, and the text reads "ABCD…".
                _sb.Insert(start, Ellipsis);
                _nameCut[n] = true;
                delta++;
            }
            _nameEnd[n] = end + delta;
            // Spans starting at or after the old end shift by delta; earlier spans keep their
            // place.
            for (int j = 0; j < _names; j++)
            {
                if (j == n || _nameStart[j] < end)
                    continue;
                _nameStart[j] += delta;
                _nameEnd[j] += delta;
            }
            for (int j = 0; j < _marks; j++)
            {
                if (_markStart[j] < end)
                    continue;
                _markStart[j] += delta;
                _markEnd[j] += delta;
            }
        }

        /// The kill icon: frag, flash, mortar or airstrike by slot, else the
        /// gun by weapon index. A slot with no icon adds nothing.
        void AppendIcon(int slot, int weapon)
        {
            // A slot other than -2, -3, -5 or -6 picks the weapon's icon, provided the index is in
            // range.
            string gap = null;
            Sprite sprite = null;
            Vector2 size = Vector2.zero;
            if (slot == -2)
            {
                gap = _fragGap;
                sprite = _fragIcon;
                size = _fragSize;
            }
            else if (slot == -3)
            {
                gap = _flashGap;
                sprite = _flashIcon;
                size = _flashSize;
            }
            else if (slot == -5)
            {
                gap = _mortarGap;
                sprite = _mortarIcon;
                size = _mortarSize;
            }
            else if (slot == -6)
            {
                gap = _airstrikeGap;
                sprite = _airstrikeIcon;
                size = _airstrikeSize;
            }
            else if (weapon >= 0 && weapon < _weaponGap.Length)
            {
                gap = _weaponGap[weapon];
                sprite = _weaponIcon[weapon];
                size = _weaponSize[weapon];
            }
            // With no gap tag or no sprite, nothing is appended and no mark is recorded.
            if (string.IsNullOrEmpty(gap) || sprite == null)
                return;
            // The mark stores the gap width in em, which PlaceRow scales by the font size. The
            // sprite and its em size are kept for PlaceGun.
            AppendMark(MarkGun, gap, FeedGapEm(size), -1);
            _gapIcon = sprite;
            _gapSizeEm = size;
        }

        /// The pool's markup store: its capacity sits above anything one row
        /// can build (two names and five marks), so a saved row never
        /// allocates.
        void SaveRow(int row)
        {
            // Copied character by character into the row's own pooled builder.
            StringBuilder src = _rowSource[row];
            src.Length = 0;
            for (int i = 0; i < _sb.Length; i++)
                src.Append(_sb[i]);
            _rowNames[row] = _names;
            for (int n = 0; n < _names; n++)
            {
                // Each row has two name slots, stored at row × 2 + n.
                _rowNameStart[row * 2 + n] = _nameStart[n];
                _rowNameEnd[row * 2 + n] = _nameEnd[n];
            }
            _rowMarks[row] = _marks;
            for (int m = 0; m < _marks; m++)
            {
                // Each row has five mark slots, so row 3's mark 2 is stored at 17.
                int slot = row * MaxMarks + m;
                _rowMarkStart[slot] = _markStart[m];
                _rowMarkEnd[slot] = _markEnd[m];
                _rowMarkKind[slot] = _markKind[m];
                _rowMarkSize[slot] = _markSize[m];
                _rowMarkTeam[slot] = _markTeam[m];
            }
            _rowGun[row] = _gapIcon;
            _rowGunEm[row] = _gapSizeEm;
            _rowOwn[row] = _buildOwn;
            _rowDied[row] = _buildDied;
        }

        /// A fit always STARTS FROM THE BUILD, never from the previous
        /// fit.
        void LoadRow(int row)
        {
            StringBuilder src = _rowSource[row];
            _sb.Length = 0;
            for (int i = 0; i < src.Length; i++)
                _sb.Append(src[i]);
            _names = _rowNames[row];
            for (int n = 0; n < _names; n++)
            {
                _nameStart[n] = _rowNameStart[row * 2 + n];
                _nameEnd[n] = _rowNameEnd[row * 2 + n];
                // Cut flags are cleared because the saved copy is the uncut build.
                _nameCut[n] = false;
            }
            _marks = _rowMarks[row];
            for (int m = 0; m < _marks; m++)
            {
                int slot = row * MaxMarks + m;
                _markStart[m] = _rowMarkStart[slot];
                _markEnd[m] = _rowMarkEnd[slot];
                _markKind[m] = _rowMarkKind[slot];
                _markSize[m] = _rowMarkSize[slot];
                _markTeam[m] = _rowMarkTeam[slot];
            }
            _gapIcon = _rowGun[row];
            _gapSizeEm = _rowGunEm[row];
            _buildOwn = _rowOwn[row];
            _buildDied = _rowDied[row];
        }

        void FitRow(int row, float width)
        {
            LoadRow(row);
            // The fit width is recorded so RefitSlots can skip rows whose slot width did not
            // change; holdovers reuse it.
            _rowFitWidth[row] = width;
            _rowRect[row].sizeDelta = new Vector2(width, RowHeight);
            TextMeshProUGUI t = _rowText[row];
            float box = TextBoxFor(width);
            t.rectTransform.sizeDelta = new Vector2(box, RowHeight);

            // The full text is set first, then FitNames cuts it, then PlaceRow measures the final
            // layout. PlaceRow must run last because it reads the final glyphs.
            t.SetText(_sb);
            FitNames(t, box);
            PlaceRow(row);
        }

        /// Re-fit every active slot from `first` whose width changed.
        void RefitSlots(int first)
        {
            for (int i = first; i < _count; i++)
            {
                int row = _order[i];
                float width = SlotWidth(i);
                // Exact comparison; a row whose width is unchanged keeps its current layout.
                if (width != _rowFitWidth[row])
                    FitRow(row, width);
            }
        }

        /// Measures the row's text, lays the marks over their gaps and cuts
        /// the plate and the danger bar to the measured ink.
        void PlaceRow(int row)
        {
            TextMeshProUGUI t = _rowText[row];
            // The mesh is forced to update so textInfo matches the text just set before it is
            // read.
            t.ForceMeshUpdate();
            TMP_TextInfo info = t.textInfo;
            int count = info != null ? info.characterCount : 0;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float baseline = float.NaN;
            float size = t.fontSize;
            // Only visible glyphs set the ink extent, so spaces and the mark gaps do not.
            for (int c = 0; c < count; c++)
            {
                TMP_CharacterInfo ch = info.characterInfo[c];
                if (!ch.isVisible)
                    continue;
                if (ch.bottomLeft.x < minX)
                    minX = ch.bottomLeft.x;
                if (ch.topRight.x > maxX)
                    maxX = ch.topRight.x;
                if (float.IsNaN(baseline))       // the line, read once
                {
                    baseline = ch.baseLine;
                    size = ch.pointSize;
                }
            }
            // Icons are centred 0.36 em above the baseline: a baseline of -22 at size 20 gives
            // -14.8. With no visible glyph they sit at mid-row.
            float capY = float.IsNaN(baseline) ? -RowHeight * 0.5f : baseline + CapMiddleEm * size;
            ResolveMarks(info, count, size);
            bool anySkull = false;
            bool anyChip = false;
            bool anotherChip = false;
            bool anyGun = false;
            bool anyHead = false;
            for (int i = 0; i < _marks; i++)
            {
                float left = _markLeft[i];
                // A mark that ResolveMarks could not place stays hidden and adds nothing to the
                // plate.
                if (float.IsNaN(left))
                    continue;
                float width = MarkWidth(i, size);
                if (left < minX)
                    minX = left;                  // the plate is measured, not
                if (left + width > maxX)
                    maxX = left + width;          // declared
                switch (_markKind[i])
                {
                    case MarkSkull:
                        PlaceCube(_rowSkull[row], left, capY);
                        anySkull = true;
                        break;
                    case MarkHead:
                        PlaceCube(_rowHead[row], left + KillFeedLook.HeadGap, capY);
                        anyHead = true;
                        break;
                    case MarkChip:
                        // An own row chips the killer's and the victim's names, so it can have up
                        // to two chips; any further chip mark is ignored.
                        if (!anyChip)
                        {
                            PlaceChip(_rowChipA[row], left, capY, _markTeam[i]);
                            anyChip = true;
                        }
                        else if (!anotherChip)
                        {
                            PlaceChip(_rowChipB[row], left, capY, _markTeam[i]);
                            anotherChip = true;
                        }
                        break;
                    case MarkGun:
                        // PlaceGun returns false when the row has no gun sprite, which leaves the
                        // icon hidden.
                        anyGun = PlaceGun(row, left, width, capY, size);
                        break;
                }
            }
            // Rows are reused, so any element not placed in this fit is hidden.
            SetShown(_rowSkull[row].gameObject, anySkull);
            SetShown(_rowHead[row].gameObject, anyHead);
            SetShown(_rowChipA[row].gameObject, anyChip);
            SetShown(_rowChipB[row].gameObject, anotherChip);
            SetShown(_rowIcon[row].gameObject, anyGun);
            float edge;
            // The plate starts two PlatePads beyond the leftmost ink, plus the bar width on death
            // rows: leftmost ink at -300 with 8 px pads gives -316.
            if (maxX > minX)
                edge = minX - PlatePad - PlatePad
                       - (_rowDied[row] ? KillFeedLook.BarWidth : 0f);
            else
                edge = -_rowFitWidth[row];       // no ink measured: park off the row

            RectTransform plate = _rowPlate[row].rectTransform;
            plate.anchoredPosition = new Vector2(edge, 0f);
            // A width of -edge makes the plate reach from the edge back to the row's right side.
            plate.sizeDelta = new Vector2(-edge, RowHeight);
            _rowBar[row].rectTransform.anchoredPosition = new Vector2(edge, -RowHeight * 0.5f);
            // Reset so the next Show resizes the bar.
            _barShown[row] = -1f;
        }

        /// A mark's width: the gun icon is in em and scales with the font;
        /// the other marks are fixed pixels.
        float MarkWidth(int m, float size)
            => _markKind[m] != MarkGun ? _markSize[m] : _markSize[m] * size;

        /// Each mark's left edge, measured against the laid-out text: right
        /// of the mark's span the next kept character gives its right edge,
        /// else the last kept character before it gives its left edge. A
        /// mark that neither side can measure is placed against an already
        /// measured neighbouring mark.
        void ResolveMarks(TMP_TextInfo info, int count, float size)
        {
            for (int m = 0; m < _marks; m++)
            {
                _markLeft[m] = float.NaN;
                int lo = _markStart[m];
                int hi = _markEnd[m];
                int prev = -1;                    // last kept character before
                int next = -1;                    // first kept character at/after
                for (int c = 0; c < count; c++)
                {
                    // Character infos carry their index in the source text. Space tags produce no
                    // character, so a mark's own range holds none.
                    int index = info.characterInfo[c].index;
                    if (index < lo)
                        prev = c;                 // strictly before: highest
                    else if (index >= hi)
                    {
                        next = c;                 // first at/after: lowest
                        break;
                    }
                }
                // The mark is placed from the next character's origin minus its width, but only
                // when no other mark lies between the gap and that character. Example: next origin
                // 200 and width 30 give left 170.
                if (next >= 0 && !MarkWithin(hi, info.characterInfo[next].index))
                    _markLeft[m] = info.characterInfo[next].origin - MarkWidth(m, size);
                else if (prev >= 0 && !MarkWithin(info.characterInfo[prev].index + 1, lo))
                    _markLeft[m] = info.characterInfo[prev].xAdvance;
            }
            // Marks laid directly against each other take their place from
            // the neighbour that was measured.
            for (int pass = 0; pass < MaxMarks; pass++)
            {
                bool settled = false;
                for (int m = 0; m < _marks; m++)
                {
                    if (!float.IsNaN(_markLeft[m]))
                        continue;
                    for (int n = 0; n < _marks; n++)
                    {
                        if (n == m || float.IsNaN(_markLeft[n]))
                            continue;
                        if (_markStart[n] == _markEnd[m])
                        {
                            _markLeft[m] = _markLeft[n] - MarkWidth(m, size);
                            settled = true;
                            break;
                        }
                        if (_markEnd[n] == _markStart[m])
                        {
                            _markLeft[m] = _markLeft[n] + MarkWidth(n, size);
                            settled = true;
                            break;
                        }
                    }
                }
                if (!settled)
                    return;
            }
        }

        bool MarkWithin(int from, int to)
        {
            for (int i = 0; i < _marks; i++)
            {
                // Empty marks are ignored, so only a real gap counts as lying in between.
                if (_markStart[i] >= from && _markEnd[i] <= to && _markEnd[i] > _markStart[i])
                    return true;
            }
            return false;
        }

        static void PlaceCube(BlockText cube, float left, float capMid)
        {
            // The x is the measured left edge and the y is the cap middle of the text line.
            cube.rectTransform.localPosition = new Vector3(left, capMid, 0f);
            cube.Resnap();
        }

        static void PlaceChip(BlockPlate chip, float left, float capMid, int team)
        {
            RectTransform rect = chip.rectTransform;
            // Size and swatch are reset on each placement because the chip may have served another
            // team's name before.
            rect.sizeDelta = new Vector2(KillFeedLook.ChipWidth, KillFeedLook.ChipHeight);
            rect.localPosition = new Vector3(left, capMid, 0f);    // x in pixels, y on the line
            chip.Set(ChipSwatch(team), KillFeedLook.ChipDepth, 0f);
            chip.Resnap();
        }

        /// The gun icon: a silhouette sized to whole screen pixels when one
        /// exists, else the source sprite, centred in its slot and snapped
        /// onto the pixel grid.
        bool PlaceGun(int row, float left, float slotWidth, float capMid, float size)
        {
            Sprite source = _gapIcon;
            if (source == null)
                return false;
            // A pixel scale of -1 (not measured yet) is treated as 1.
            float pxPerUnit = _pixelScale > 0f ? _pixelScale : 1f;
            // The icon is asked for in whole pixels: 1.5 em × 20 × 2 gives 60. The 0.001 keeps a
            // value like 59.9999 from flooring to 59.
            int wantX = Mathf.Max(1, Mathf.FloorToInt(_gapSizeEm.x * size * pxPerUnit + 0.001f));
            int wantY = Mathf.Max(1, Mathf.FloorToInt(_gapSizeEm.y * size * pxPerUnit + 0.001f));
            // A silhouette at that pixel size is used when one is returned; otherwise the source
            // sprite is drawn at its em size.
            Sprite silhouette = FeedSilhouettes.For(source, wantX, wantY);
            float wx, wy;
            if (silhouette != null)
            {
                // The silhouette's rect is in pixels and is divided back into root units.
                wx = silhouette.rect.width / pxPerUnit;
                wy = silhouette.rect.height / pxPerUnit;
            }
            else
            {
                silhouette = source;
                wx = _gapSizeEm.x * size;
                wy = _gapSizeEm.y * size;
            }
            Image icon = _rowIcon[row];
            icon.sprite = silhouette;

            PixelGrid grid = PixelSnap.GridFor(_rowText[row]);
            // The icon is centred horizontally in its slot and vertically on the cap line.
            float cx = left + (slotWidth - wx) * 0.5f;
            float cy = capMid - wy * 0.5f;
            RectTransform rect = icon.rectTransform;
            rect.sizeDelta = new Vector2(wx, wy);
            // The bottom-left corner is snapped to the pixel grid, then half the size is added
            // back because the icon's pivot is its centre.
            float sx = grid.ToLocalX(grid.SnapX(cx));
            float sy = grid.ToLocalY(grid.SnapY(cy));
            rect.localPosition = new Vector3(sx + wx * 0.5f, sy + wy * 0.5f, 0f);
            return true;
        }

        static void SetShown(GameObject go, bool shown)
        {
            // Only toggle on a change, so redundant SetActive calls are skipped.
            if (go.activeSelf != shown)
                go.SetActive(shown);
        }

        // ----- motion, fades and colour ------------------------------------

        void Look(int row)
        {
            bool own = _rowOwn[row];
            // Own rows get the accent plate with ink text; other rows get slate with the normal
            // text colour.
            _rowPlate[row].Swatch = own ? BlockStyle.Accent : BlockStyle.Slate;
            TextMeshProUGUI t = _rowText[row];
            t.color = own ? BlockStyle.Ink : BlockStyle.Text;
            // Own rows use the font's plain material on the accent plate.
            Material material = own && _plainMaterial != null ? _plainMaterial : _hudMaterial;
            if (material != null && t.fontSharedMaterial != material)
                t.fontSharedMaterial = material;
            // The gun icon is tinted neutral, never by team.
            _rowIcon[row].color = own ? BlockStyle.Ink : IconTint;
            BlockSwatch swatch = BlockSwatch.From(own ? BlockStyle.Ink : BlockStyle.Text);
            _rowHead[row].Swatch = swatch;
            _rowSkull[row].Swatch = swatch;
            // The bar shows only on death rows, and Show grows its height.
            SetShown(_rowBar[row].gameObject, _rowDied[row]);
            _barShown[row] = -1f;
        }

        void PushRow()
        {
            // TakeRow may retire a holdover or the bottom live row to free one.
            int row = TakeRow();
            SaveRow(row);
            _rowAge[row] = 0f;
            // The hold depends on whether the row is own.
            _rowHold[row] = KillFeedLook.HoldFor(_rowOwn[row]);
            _rowActive[row] = true;
            // Alpha starts at 0, and Show sets it from the motion.
            _rowGroup[row].alpha = 0f;
            _rowRect[row].gameObject.SetActive(true);
            Look(row);
            // Bottom rows are pushed out until there is room; at full capacity they become
            // holdovers.
            while (_count >= _capacity && _count > 0)
                PushOut(_order[--_count]);
            // The motion is given the new row with the old order, before the shift below puts the
            // new row in front.
            _motion.PushTop(row, _order, _count);
            for (int i = _count; i > 0; i--)
                _order[i] = _order[i - 1];
            _order[0] = row;
            _count++;
            // The new row fits slot 0, and RefitSlots(1) refits rows that moved into a slot of a
            // different width.
            FitRow(row, SlotWidth(0));
            RefitSlots(1);
            ShowAll();
        }

        /// A spare row, else the oldest holdover, else the bottom row of the
        /// stack: asking for a row always works and never allocates.
        int TakeRow()
        {
            // With seven rows for five live rows and two holdovers, a free row is found unless
            // every row is in use.
            for (int i = 0; i < PoolSize; i++)
            {
                if (!_rowActive[i])
                    return i;
            }
            if (_ghosts > 0)
            {
                // The oldest holdover is the last one, since PushOut puts the newest at index 0.
                int ghost = _ghost[--_ghosts];
                Retire(ghost);
                return ghost;
            }
            // As a last resort the bottom live row is reclaimed.
            int oldest = _order[--_count];
            Retire(oldest);
            return oldest;
        }

        void PushOut(int row)
        {
            // A short stack has no holdover lane: the row goes at once.
            if (_capacity < MaxRows)
            {
                Retire(row);
                return;
            }
            // The oldest holdover is at the end of the list and is retired to make room.
            if (_ghosts >= MaxLeaving)
            {
                int oldest = _ghost[--_ghosts];   // oldest holdover
                Retire(oldest);
            }
            for (int i = _ghosts; i > 0; i--)
                _ghost[i] = _ghost[i - 1];
            _ghost[0] = row;
            _ghosts++;
            // The pushed row starts its exit, and the holdovers are moved to the slots just below
            // the live stack, for example 5 and 6 at capacity 5 with the newest at 5.
            _motion.Exit(row);
            for (int g = 0; g < _ghosts; g++)
                _motion.MoveTo(_ghost[g], _capacity + g);
        }

        void Retire(int row)
        {
            // Retire frees the pooled row, releases its motion state and hides it, but leaves
            // _order and _ghost alone; callers must drop the index themselves.
            _rowActive[row] = false;
            _motion.Release(row);
            _rowGroup[row].alpha = 0f;
            _rowRect[row].gameObject.SetActive(false);
        }

        void ClearRows()
        {
            for (int i = 0; i < _count; i++)
                Retire(_order[i]);
            for (int g = 0; g < _ghosts; g++)
                Retire(_ghost[g]);
            _count = 0;
            _ghosts = 0;
        }

        void ShowAll()
        {
            for (int i = 0; i < _count; i++)
                Show(_order[i]);
            for (int g = 0; g < _ghosts; g++)
                Show(_ghost[g]);
        }

        /// Applies the row's fade and its pixel-snapped slide position.
        void Show(int row)
        {
            // Values are written only when they change.
            float alpha = _motion.Alpha(row);
            if (_rowGroup[row].alpha != alpha)
                _rowGroup[row].alpha = alpha;

            float pxPerUnit = _pixelScale > 0f ? _pixelScale : 1f;
            // Positions are rounded through PixelSnap.Round in screen pixels and divided back into
            // root units. The y is negated because rows stack downward from the top anchor.
            Vector2 pos = new Vector2(
                PixelSnap.Round(_motion.SlideX(row) * pxPerUnit) / pxPerUnit,
                -PixelSnap.Round(_motion.Down(row) * pxPerUnit) / pxPerUnit);
            if (_rowRect[row].anchoredPosition != pos)
                _rowRect[row].anchoredPosition = pos;

            // The danger bar grows with the row's motion.
            if (_rowDied[row])
            {
                // The bar height is RowHeight times the motion's grow factor.
                float height = RowHeight * _motion.BarGrow(row);
                if (height != _barShown[row])
                {
                    _barShown[row] = height;
                    _rowBar[row].rectTransform.sizeDelta = new Vector2(KillFeedLook.BarWidth, height);
                }
            }
        }

        // ----- preview ------------------------------------------------------

        public string PreviewKey => "feed";

        /// Stages the pose's feed rows as they would look `tSeconds` later.
        public void Preview(in HudPose pose, float tSeconds)
        {
            // A preview can build the pool itself when it runs before Update does.
            if (_root == null)
            {
                HudRoot hud = HudRoot.Instance;
                if (hud == null)
                    return;
                Build(hud);
                _built = true;
            }
            FitToCanvas(_hud);
            // Live rows are cleared, so the pose is staged from scratch.
            ClearRows();

            // A negative, NaN or infinite time becomes 0.
            float t = tSeconds > 0f && !float.IsInfinity(tSeconds) ? tSeconds : 0f;
            float exit = UiMotion.Seconds(UiMotion.FeedExit);
            // At most four pose rows are staged, and never more than the current capacity.
            for (int i = 0; i < 4 && _count < _capacity; i++)
            {
                HudPoseFeedRow feed = pose.FeedRow(i);
                if (!feed.Shown)
                    continue;
                bool own = feed.YouKilled || feed.YouDied;
                float age = Mathf.Max(0f, feed.AgeSeconds) + t;
                // A row older than its hold plus the exit time would be gone, so it is skipped.
                if (age >= KillFeedLook.HoldFor(own) + exit)
                    continue;

                BeginRow(own, feed.YouDied);
                AppendNameText(feed.Killer, feed.KillerTeam);
                _sb.Append(Separator);
                // Slot 0 matches none of the special slots, so the icon comes from the weapon
                // index.
                AppendIcon(0, (int)feed.Weapon);
                if (feed.Headshot)
                    AppendHeadshot();
                _sb.Append(Separator);
                AppendNameText(feed.Victim, feed.VictimTeam);

                int row = TakeRow();
                SaveRow(row);
                _rowAge[row] = age;
                _rowHold[row] = KillFeedLook.HoldFor(own);
                _rowActive[row] = true;
                _rowRect[row].gameObject.SetActive(true);
                Look(row);
                // Rows are appended in pose order, with the first at the top; PushRow instead
                // inserts at the top.
                _order[_count++] = row;
            }

            // For every row but the bottom one, the enter age is reduced by the motion's wait. An
            // exit age of -1 means the row is still within its hold.
            float wait = _motion.WaitBeforeEnter();
            for (int i = 0; i < _count; i++)
            {
                int row = _order[i];
                float age = _rowAge[row];
                float enterAge = i < _count - 1 ? age - wait : age;
                float aboveAge = i > 0 ? _rowAge[_order[i - 1]] : -1f;
                float exitAge = age >= _rowHold[row] ? age - _rowHold[row] : -1f;
                _motion.Stage(row, i, i > 0 ? i - 1 : i, enterAge, aboveAge, exitAge);
                FitRow(row, SlotWidth(i));
            }
            ShowAll();
        }

        void IHudPreview.Preview(in HudPose pose, float tSeconds)
        {
            // The interface call forwards to the public method.
            Preview(in pose, tSeconds);
        }

        // ----- pooled state -------------------------------------------------

        readonly RectTransform[] _rowRect = new RectTransform[PoolSize];
        readonly CanvasGroup[] _rowGroup = new CanvasGroup[PoolSize];
        readonly TextMeshProUGUI[] _rowText = new TextMeshProUGUI[PoolSize];
        readonly BlockPlate[] _rowPlate = new BlockPlate[PoolSize];
        readonly BlockPlate[] _rowBar = new BlockPlate[PoolSize];
        readonly Image[] _rowIcon = new Image[PoolSize];
        readonly BlockText[] _rowHead = new BlockText[PoolSize];
        readonly BlockText[] _rowSkull = new BlockText[PoolSize];
        readonly BlockPlate[] _rowChipA = new BlockPlate[PoolSize];
        readonly BlockPlate[] _rowChipB = new BlockPlate[PoolSize];
        readonly float[] _rowAge = new float[PoolSize];
        readonly float[] _rowHold = new float[PoolSize];
        readonly bool[] _rowActive = new bool[PoolSize];
        readonly bool[] _rowOwn = new bool[PoolSize];
        readonly bool[] _rowDied = new bool[PoolSize];
        readonly float[] _rowFitWidth = new float[PoolSize];
        readonly float[] _barShown = new float[PoolSize];
        /// <summary>
        /// Live row indices, top first; only the first _count entries are valid.
        /// </summary>
        readonly int[] _order = new int[PoolSize];
        /// <summary>
        /// Holdover row indices, newest first; only the first _ghosts entries are valid.
        /// </summary>
        readonly int[] _ghost = new int[PoolSize];
        int _capacity = MaxRows;
        readonly HudStackMotion _motion = new HudStackMotion(PoolSize, RowStep, RowHeight);
        /// <summary>
        /// -1 until the local player is known.
        /// </summary>
        int _localId = -1;
        float _fitSpan = -1f;
        float _fitScale = -1f;
        /// <summary>
        /// -1 until the first FitToCanvas measures the pixel scale.
        /// </summary>
        float _pixelScale = -1f;
        float _rowWidth = RowWidth;
        int _colourStamp = int.MinValue;
        /// <summary>
        /// Scratch builder shared by building and fitting. LoadRow overwrites it, so PushRow saves
        /// the new row before fitting.
        /// </summary>
        readonly StringBuilder _sb = new StringBuilder(160);
        /// <summary>
        /// Spans for up to two names, such as killer and victim.
        /// </summary>
        readonly int[] _nameStart = new int[2];
        readonly int[] _nameEnd = new int[2];
        readonly bool[] _nameCut = new bool[2];
        readonly int[] _markStart = new int[MaxMarks];
        readonly int[] _markEnd = new int[MaxMarks];
        readonly byte[] _markKind = new byte[MaxMarks];
        readonly float[] _markSize = new float[MaxMarks];
        readonly int[] _markTeam = new int[MaxMarks];
        /// <summary>
        /// Each mark's measured left edge; NaN means it has not been placed.
        /// </summary>
        readonly float[] _markLeft = new float[MaxMarks];
        readonly StringBuilder[] _rowSource = new StringBuilder[PoolSize];
        /// <summary>
        /// Flat per-row copies: two name slots and five mark slots per pooled row.
        /// </summary>
        readonly int[] _rowNameStart = new int[PoolSize * 2];
        readonly int[] _rowNameEnd = new int[PoolSize * 2];
        readonly int[] _rowNames = new int[PoolSize];
        readonly int[] _rowMarkStart = new int[PoolSize * MaxMarks];
        readonly int[] _rowMarkEnd = new int[PoolSize * MaxMarks];
        readonly byte[] _rowMarkKind = new byte[PoolSize * MaxMarks];
        readonly float[] _rowMarkSize = new float[PoolSize * MaxMarks];
        readonly int[] _rowMarkTeam = new int[PoolSize * MaxMarks];
        readonly int[] _rowMarks = new int[PoolSize];
        readonly Sprite[] _rowGun = new Sprite[PoolSize];
        readonly Vector2[] _rowGunEm = new Vector2[PoolSize];
        /// <summary>
        /// Eleven weapon entries indexed by weapon; AppendIcon checks the index against them.
        /// </summary>
        readonly Sprite[] _weaponIcon = new Sprite[11];
        readonly string[] _weaponGap = new string[11];
        readonly Vector2[] _weaponSize = new Vector2[11];
        /// <summary>
        /// Empty until Build runs, and AppendMark drops a mark whose gap is empty.
        /// </summary>
        string _fragGap = "";
        string _flashGap = "";
        string _mortarGap = "";
        string _airstrikeGap = "";
        string _chipGap = "";
        string _skullGap = "";
        string _headGap = "";
        string _headshotTag = "HS";
        string _noticeOpen = "<color=#FFFFFF>";
        /// <summary>
        /// Empty until BuildColourTags fills them, which Build does.
        /// </summary>
        readonly string[] _teamOpen = { "", "" };
    }
}
