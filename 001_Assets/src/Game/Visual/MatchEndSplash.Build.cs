/*
 * Builds the match-end splash's UI once, on demand: an overlay canvas with a scaler, a full-screen
 * scrim, a centred band holding the slate panel and the tone rule, the hero block word, and a stat
 * row of MaxStats plates. Each plate has a block-text child and a TMP fallback child. References
 * and CanvasGroups are stored in fields that WriteLine, LayStats, SizePanel and Apply later drive.
 * Everything is left inactive, so Show and Preview call EnsureBuilt first and then switch the
 * canvas on themselves.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Solrivio.Game
{
    /// <summary>Canvas construction for the match-end splash: the full-screen canvas above
    /// the HUD, the scrim, the slate panel and its tone rule, the block word, and the stat
    /// row with its plates.</summary>
    public sealed partial class MatchEndSplash
    {
        public void EnsureBuilt()
        {
            // Canvas doubles as the built flag, so repeat calls from Show and Preview cost
            // nothing.
            if (Canvas != null) return;
            // && binds tighter than ||, so this reads as (runner present and using touch) or the
            // static touch wish.
            bool touch = _runner != null && _runner.UsingTouch || TouchCommandSource.WantsTouch();

            HudRoot hud = HudRoot.Instance;
            // Falls back to the theme's body font when the HUD or its font is missing.
            TMP_FontAsset font = hud != null && hud.Font != null ? hud.Font : UiTheme.BodyFont;
            var canvasGo = new GameObject(CanvasName, typeof(RectTransform));
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            // Overlay, sorted above the HUD's canvases.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            Canvas = canvas;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Height-matched by default; touch matches width.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Touch uses 0 (match width) and everything else uses 1 (match height).
            scaler.matchWidthOrHeight = touch ? 0f : 1f;
            // Kept so SizePanel can ask HudLanes.CanvasSize for the canvas width under the same
            // match mode.
            _scalerMatch = scaler.matchWidthOrHeight;

            var rt = (RectTransform)canvasGo.transform;

            Scrim = MakeRect(rt, "Scrim", UiTheme.Bg0);
            Stretch(Scrim.rectTransform);
            _scrimGroup = Group(Scrim.gameObject);
            // The scrim starts invisible; Apply sets this group's alpha from ScrimFor each frame.
            _scrimGroup.alpha = 0f;

            // The splash band: slate panel plus the tone rule, centred on the canvas.
            var bandGo = new GameObject("Band", typeof(RectTransform));
            bandGo.transform.SetParent(rt, false);
            Band = (RectTransform)bandGo.transform;
            Band.anchorMin = new Vector2(0.5f, 0.5f);
            Band.anchorMax = new Vector2(0.5f, 0.5f);
            Band.pivot = new Vector2(0.5f, 0.5f);
            Band.anchoredPosition = new Vector2(0f, PanelCentreY);
            // The width starts at the floor and SizePanel widens it per line; the height stays 0
            // until Apply sets it to PanelHeight times the frame's band value.
            Band.sizeDelta = new Vector2(PanelMinWidth, 0f); // height rides the frame
            _bandGroup = Group(bandGo);

            var panelGo = new GameObject("Panel", typeof(RectTransform));
            panelGo.transform.SetParent(Band, false);
            Panel = panelGo.AddComponent<BlockPlate>();
            Panel.raycastTarget = false;
            Panel.Set(PanelSwatch, PanelDepth, 3f);
            Stretch(Panel.rectTransform);

            // The tone rule: a flat segment hanging from the panel's top edge.
            RuleTop = MakeRect(Band, "Tone", UiTheme.Accent);
            // With the pivot at the top and y at -3, the rule hangs just below the band's top
            // edge.
            RuleTop.rectTransform.pivot = new Vector2(0.5f, 1f);
            RuleTop.rectTransform.anchoredPosition = new Vector2(0f, -3f);
            RuleTop.rectTransform.sizeDelta = new Vector2(0f, ToneHeight);
            // A half-width of 0 puts both anchors at x 0.5, so the rule has zero width until Apply
            // widens it; for example, half 0.25 gives anchors 0.25 to 0.75, which is half the
            // band's width.
            SetRule(RuleTop.rectTransform, 0f, 1f);

            // The word, at the hero cell above the panel's centre.
            float hs = BlockStyle.Hero.GlyphHeight, hy = WordCentreY;
            var wordGo = new GameObject("Word", typeof(RectTransform));
            wordGo.transform.SetParent(rt, false);
            Word = wordGo.AddComponent<BlockText>();
            Word.raycastTarget = false;
            Word.Cell = BlockStyle.Hero;
            Word.OnWorld = false;
            Word.Alignment = TextAnchor.MiddleCenter;
            _wordRect = Word.rectTransform;
            _wordRect.anchorMin = _wordRect.anchorMax = new Vector2(0.5f, 0.5f);
            _wordRect.pivot = new Vector2(0.5f, 0.5f);
            _wordRect.anchoredPosition = new Vector2(0f, hy);
            // Spans the full reference width, so centred text has room horizontally; the height is
            // one hero glyph.
            _wordRect.sizeDelta = new Vector2(1920f, hs);
            _wordGroup = Group(wordGo);
            // Stays off until Apply sees a positive stamp age and alpha.
            wordGo.SetActive(false);

            // The stat row: Stats carries the plates, resting below the word.
            var stats = new GameObject("Stats", typeof(RectTransform));
            stats.transform.SetParent(rt, false);
            Stats = (RectTransform)stats.transform;
            _subRect = Stats;
            _subRect.anchorMin = _subRect.anchorMax = new Vector2(0.5f, 0.5f);
            _subRect.pivot = new Vector2(0.5f, 0.5f);
            // The rest position is stored because Apply offsets the row from it by the frame's
            // SubOffset.
            _subRestY = StatsCentreY;
            _subRect.anchoredPosition = new Vector2(0f, _subRestY);
            _subRect.sizeDelta = new Vector2(1920f, StatHeight);
            _subGroup = Group(stats);

            // All plates are built up front, so LayStats only toggles, positions and resizes them
            // and never creates objects at show time.
            for (int i = 0; i < MaxStats; i++)
            {
                var plateGo = new GameObject("Stat " + i, typeof(RectTransform));
                plateGo.transform.SetParent(Stats, false);
                var plate = plateGo.AddComponent<BlockPlate>();
                plate.raycastTarget = false;
                plate.Set(BlockStyle.SlateMenu, StatDepth, StatDepth);
                var prt = plate.rectTransform;
                prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 0.5f);
                prt.pivot = new Vector2(0.5f, 0.5f);
                // A placeholder width; LayStats sets each used plate's width and x from its
                // phrase.
                prt.sizeDelta = new Vector2(130f, StatHeight);
                _statPlates[i] = plate;

                // The phrase's cube branch: block glyphs at the stat cell.
                var cubeGo = new GameObject("Stat Cube", typeof(RectTransform));
                cubeGo.transform.SetParent(prt, false);
                var cube = cubeGo.AddComponent<BlockText>();
                cube.raycastTarget = false;
                cube.Cell = StatCell;
                cube.OnWorld = false;
                cube.Alignment = TextAnchor.MiddleCenter;
                Stretch(cube.rectTransform);
                // The top edge is pulled down 3 units, so the glyphs centre in the plate below
                // that strip.
                cube.rectTransform.offsetMax = new Vector2(0f, -3f);
                _statCubes[i] = cube;

                // The phrase's text branch, for what the block glyphs do not cover.
                var textGo = new GameObject("Stat Text", typeof(RectTransform));
                textGo.transform.SetParent(prt, false);
                var text = textGo.AddComponent<TextMeshProUGUI>();
                if (font != null) text.font = font;
                text.fontSize = StatFallbackSize;
                text.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
                text.characterSpacing = MatchEndSequence.SubTracking * 0.5f;
                text.alignment = TextAlignmentOptions.Center;
                text.color = BlockStyle.Text;
                text.raycastTarget = false;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Overflow;
                Stretch(text.rectTransform);
                text.rectTransform.offsetMax = new Vector2(0f, -3f);
                // LayStats enables exactly one of the cube and text children on each used plate.
                textGo.SetActive(false);
                _statTexts[i] = text;
                plateGo.SetActive(false);
            }
            // Sub is simply the first plate's text.
            Sub = _statTexts[0];
            stats.SetActive(false);

            // The canvas stays hidden until Show or Preview activates it.
            canvasGo.SetActive(false);
        }

        /// <summary>
        /// The groups exist only for alpha; raycasts and interaction are off, so the splash never
        /// takes pointer input.
        /// </summary>
        private static CanvasGroup Group(GameObject go)
        {
            var g = go.AddComponent<CanvasGroup>();
            g.blocksRaycasts = false;
            g.interactable = false;
            return g;
        }

        private static Image MakeRect(RectTransform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var image = go.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Fills the parent exactly: full anchors with zero size and offset.
        /// </summary>
        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
        }
    }
}
