/*
 * Builds and drives the killcam's overlay canvas. Build makes every piece once, parenting the card
 * to the top bar and the progress strip, strike and hint to the bottom bar so they travel with the
 * bars, then ends hidden. ContentFor turns a FinalKill into card text, and Show writes it and sets
 * the shown flag. Apply runs per frame from a KillcamFrame: it toggles the canvas, slides the
 * bars, fills the progress and fades the rest, but the card, strike and hint stay invisible until
 * Show has run. Destroy drops the canvas and clears that flag.
 */
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The killcam's screen furniture: the black of the dip, the letterbox
    /// bars with the replay's progress along the lower one, the card naming
    /// the killer and the weapon, the kill's strike, and the skip hint. It
    /// draws whatever <see cref="KillcamFrame"/> the schedule hands it.
    /// </summary>
    public sealed class KillcamOverlay
    {
        const string CanvasName = "Killcam Overlay";
        /// <summary>Above the HUD, below the match-end splash.</summary>
        const int SortingOrder = 160;
        const float CardWidth = 720f;
        const float CardHeight = 64f;
        const float ProgressHeight = 4f;

        GameObject _root;
        Image _black;
        RectTransform _topBar;
        RectTransform _bottomBar;
        CanvasGroup _bars;
        RectTransform _progress;
        RectTransform _card;
        CanvasGroup _cardGroup;
        TextMeshProUGUI _title;
        TextMeshProUGUI _line;
        TextMeshProUGUI _strike;
        CanvasGroup _strikeGroup;
        TextMeshProUGUI _hint;
        bool _shown;

        /// <summary>The overlay's own canvas under <paramref name="parent"/>, hidden until shown.</summary>
        public static KillcamOverlay Build(Transform parent, bool touch, TMP_FontAsset font)
        {
            var o = new KillcamOverlay();
            o._root = new GameObject(CanvasName, typeof(RectTransform));
            o._root.transform.SetParent(parent, false);
            var canvas = o._root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            var scaler = o._root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Touch screens scale by width (match 0) and others by height (match 1), so the bars,
            // card and text keep their proportions on the axis that matters for each device.
            scaler.matchWidthOrHeight = touch ? 0f : 1f;
            var rt = (RectTransform)o._root.transform;

            o._black = MakeImage(rt, "Black", Color.black);
            Stretch(o._black.rectTransform);

            var bars = new GameObject("Bars", typeof(RectTransform));
            bars.transform.SetParent(rt, false);
            Stretch((RectTransform)bars.transform);
            o._bars = bars.AddComponent<CanvasGroup>();
            o._bars.blocksRaycasts = false;
            o._topBar = Bar((RectTransform)bars.transform, "Top", 1f);
            o._bottomBar = Bar((RectTransform)bars.transform, "Bottom", 0f);

            // Anchored and pivoted at the bottom bar's top-left corner with zero width, so Apply
            // only has to set its width for it to grow rightwards along the bar's upper edge.
            var progress = MakeImage(o._bottomBar, "Progress", UiTheme.Accent);
            o._progress = progress.rectTransform;
            o._progress.anchorMin = new Vector2(0f, 1f);
            o._progress.anchorMax = new Vector2(0f, 1f);
            o._progress.pivot = new Vector2(0f, 1f);
            o._progress.sizeDelta = new Vector2(0f, ProgressHeight);

            var card = new GameObject("Card", typeof(RectTransform));
            card.transform.SetParent(o._topBar, false);
            o._card = (RectTransform)card.transform;
            // Hangs from the top bar's lower edge, so it slides in and out with that bar.
            o._card.anchorMin = o._card.anchorMax = new Vector2(0.5f, 0f);
            o._card.pivot = new Vector2(0.5f, 0f);
            o._card.sizeDelta = new Vector2(CardWidth, CardHeight);
            o._cardGroup = card.AddComponent<CanvasGroup>();
            o._cardGroup.blocksRaycasts = false;
            o._title = MakeText(o._card, "Title", font, 30f, TextAlignmentOptions.Center);
            o._title.text = "KILLCAM";
            Place(o._title.rectTransform, 0.5f, 1f, 34f);
            o._line = MakeText(o._card, "Line", font, 22f, TextAlignmentOptions.Center);
            Place(o._line.rectTransform, 0f, 0.5f, 28f);

            o._strike = MakeText(o._bottomBar, "Strike", font, 28f, TextAlignmentOptions.Center);
            Place(o._strike.rectTransform, 0.25f, 0.75f, 40f);
            o._strikeGroup = o._strike.gameObject.AddComponent<CanvasGroup>();
            o._strikeGroup.blocksRaycasts = false;

            o._hint = MakeText(o._bottomBar, "Hint", font, 18f, TextAlignmentOptions.Right);
            o._hint.text = touch ? "TAP TO SKIP" : "ESC / SPACE  SKIP";
            o._hint.color = new Color(1f, 1f, 1f, 0f);
            var hrt = o._hint.rectTransform;
            hrt.anchorMin = new Vector2(1f, 0f);
            hrt.anchorMax = new Vector2(1f, 1f);
            hrt.pivot = new Vector2(1f, 0.5f);
            hrt.anchoredPosition = new Vector2(-48f, 0f);
            hrt.sizeDelta = new Vector2(400f, 0f);

            // A default frame has every fade at zero, so Apply finds nothing to show and
            // deactivates the canvas: the overlay starts hidden.
            o.Apply(default(KillcamFrame), 0f);
            return o;
        }

        /// <summary>What the card says about a kill: who, whom, and with what.</summary>
        public static KillcamOverlayContent ContentFor(Sim.Sim sim, FinalKill kill, bool range, int localId)
        {
            var c = new KillcamOverlayContent
            {
                Range = range,
                KillerIsYou = kill.Killer >= 0 && kill.Killer == localId,
                Killer = NameOf(sim, kill.Killer),
                Victim = NameOf(sim, kill.Victim),
                KillerColour = Color.white,
                Slot = kill.Slot,
                Weapon = kill.Weapon,
                Headshot = kill.Headshot,
                Confirm = kill.Confirm,
            };
            // Colour falls back in order: the accent for you, the team's text colour for a known
            // killer on a team, otherwise white (a free-for-all or an unknown id).
            if (c.KillerIsYou)
                c.KillerColour = UiTheme.Accent;
            else if (sim != null && kill.Killer >= 0 && kill.Killer < sim.Combatants.Count
                     && sim.Combatants[kill.Killer].Team >= 0)
                c.KillerColour = HudContrast.TeamText(sim.Combatants[kill.Killer].Team);
            return c;
        }

        /// <summary>
        /// An id outside the sim's combatant list, or no sim at all, yields an empty name rather
        /// than throwing.
        /// </summary>
        static string NameOf(Sim.Sim sim, int id)
        {
            return sim != null && id >= 0 && id < sim.Combatants.Count
                ? PlayerNameText.Clean(sim.Combatants[id].Name) : "";
        }

        /// <summary>Fill the card for this replay and let the frames draw it.</summary>
        public void Show(KillcamOverlayContent content)
        {
            _shown = true;
            _title.text = content.Range ? "REPLAY" : content.KillerIsYou ? "YOUR FINAL KILL" : "FINAL KILLCAM";
            string killer = content.KillerIsYou ? "YOU" : (content.Killer ?? "").ToUpperInvariant();
            // Confirm wins over any slot, and slots -2 and -3 name the grenades; any other slot
            // tries a streak name first and falls back to the weapon's name.
            string weapon = content.Confirm ? "KILL CONFIRMED"
                : content.Slot == -2 ? "FRAG"
                : content.Slot == -3 ? "FLASH"
                : HudKillFeed.StreakKillName(content.Slot) ?? HudKillFeed.WeaponName(null, content.Weapon);
            // The killer's colour goes in as a rich-text tag of six hex digits, leaving the
            // separator and weapon white.
            _line.text = "<color=#" + ColorUtility.ToHtmlStringRGB(content.KillerColour) + ">" + killer
                + "</color>  ·  " + weapon;
            // A headshot is announced only for a real kill, not a confirm; otherwise the strike
            // shows the victim, or KILL when there is no name.
            _strike.text = content.Headshot && !content.Confirm ? "HEADSHOT" : string.IsNullOrEmpty(content.Victim)
                ? "KILL" : content.Victim.ToUpperInvariant();
        }

        /// <summary>Draw one frame of the show; <paramref name="progress"/> fills the lower bar.</summary>
        public void Apply(KillcamFrame f, float progress)
        {
            if (_root == null) return;
            // The canvas is live only while some part of the frame is visible; an all-zero frame
            // switches it off and skips the rest.
            bool any = f.Black > 0f || f.BarReach > 0f || f.Card > 0f || f.Hint > 0f;
            if (_root.activeSelf != any) _root.SetActive(any);
            if (!any) return;

            _black.color = new Color(0f, 0f, 0f, Clamp01(f.Black));
            _bars.alpha = Clamp01(f.BarsAlpha);
            // Each bar hangs off its edge by its height, less what has reached in.
            float h = KillcamTiming.BarHeight;
            _topBar.sizeDelta = new Vector2(0f, h);
            // With a bar height of 100 and a reach of 40, the top bar sits 60 above its edge, so
            // 40 shows; a reach equal to the height brings it fully in.
            _topBar.anchoredPosition = new Vector2(0f, h - f.BarReach);
            _bottomBar.sizeDelta = new Vector2(0f, h);
            _bottomBar.anchoredPosition = new Vector2(0f, f.BarReach - h);

            float width = ((RectTransform)_root.transform).rect.width;
            // The negated test also catches NaN, so an unlaid-out canvas falls back to the
            // reference width: progress 0.5 then gives 960.
            if (!(width > 0f)) width = 1920f;
            _progress.sizeDelta = new Vector2(width * Clamp01(progress), ProgressHeight);

            // Before Show the frame may still drive the black and the bars, but the card and its
            // text stay transparent.
            bool card = _shown && f.Card > 0f;
            _cardGroup.alpha = card ? Clamp01(f.Card) : 0f;
            // With no offset the card's bottom is 76 below the bar's edge, so its 64-unit height
            // leaves a 12-unit gap under the bar.
            _card.anchoredPosition = new Vector2(0f, -CardHeight - 12f + f.CardOffset);
            // The strike appears only on the frame's beat, and shrinks from 1.4 times size at
            // strike 0 to its natural size at 1.
            _strikeGroup.alpha = card && f.Beat ? Clamp01(f.Strike) : 0f;
            _strike.rectTransform.localScale = Vector3.one * (1.4f - 0.4f * Clamp01(f.Strike));
            _hint.color = new Color(1f, 1f, 1f, _shown ? Clamp01(f.Hint) : 0f);
        }

        /// <summary>Remove the overlay's canvas.</summary>
        public void Destroy()
        {
            // Clearing _shown as well means a later Show is needed before any card text appears
            // again; Apply returns early while _root is null.
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _shown = false;
        }

        /// <summary>
        /// NaN reads as zero, so a bad timing value hides a part instead of leaving it lit.
        /// </summary>
        static float Clamp01(float v) => v < 0f || float.IsNaN(v) ? 0f : v > 1f ? 1f : v;

        /// <summary>
        /// An edge of 1 makes a top bar and 0 a bottom one; the pivot on that edge makes the height
        /// grow inward from it, and the spread anchors give it the full width.
        /// </summary>
        static RectTransform Bar(RectTransform parent, string name, float edge)
        {
            var rt = MakeImage(parent, name, Color.black).rectTransform;
            rt.anchorMin = new Vector2(0f, edge);
            rt.anchorMax = new Vector2(1f, edge);
            rt.pivot = new Vector2(0.5f, edge);
            return rt;
        }

        static Image MakeImage(RectTransform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var image = go.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        static TextMeshProUGUI MakeText(RectTransform parent, string name, TMP_FontAsset font, float size,
            TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;
            text.fontSize = size;
            text.fontStyle = FontStyles.Bold;
            text.alignment = align;
            text.color = Color.white;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            return text;
        }

        /// <summary>
        /// The height is used only when both anchors sit on one line; when yMax is above yMin the
        /// element fills that band of its parent and the height is ignored.
        /// </summary>
        static void Place(RectTransform rt, float yMin, float yMax, float height)
        {
            rt.anchorMin = new Vector2(0f, yMin);
            rt.anchorMax = new Vector2(1f, yMax);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(0f, yMax > yMin ? 0f : height);
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
        }
    }
}
