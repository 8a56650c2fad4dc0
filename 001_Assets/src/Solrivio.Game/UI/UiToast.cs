using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// One confirmation line, shown at the bottom centre of the screen on its own overlay
    /// canvas rather than inside the panel that triggered it.
    /// <para>
    /// Built at runtime and kept across scene loads.
    /// </para>
    /// <para>
    /// Only ever one message, and a new one replaces it.
    /// </para>
    /// </summary>
    public static class UiToast
    {
        public const float DefaultSeconds = 2f;

        /// <summary>
        /// Lets the pill rise outside play mode as well; off, it only rises in play mode.
        /// </summary>
        public static bool MotionInEditMode;
        public const float Height = 52f;
        public const float BottomOffset = 128f;
        public static float FadeInSeconds { get { return UiMotion.Seconds(UiMotion.Toast); } }
        public static float FadeOutSeconds
        {
            // The recipe's out time, capped at 0.12s under reduced motion.
            get
            {
                if (UiMotion.Instant) return 0f;
                var o = UiMotion.Toast.OutSeconds > 0f ? UiMotion.Toast.OutSeconds : 0f;
                return UiMotion.Reduced && o > 0.12f ? 0.12f : o;
            }
        }

        /// <summary>Whether the pill rises into place: in play mode (or with <see cref="MotionInEditMode"/>), and not under instant or reduced motion.</summary>
        public static bool Rises { get { return (Application.isPlaying || MotionInEditMode) && !UiMotion.Instant && !UiMotion.Reduced; } }
        /// <summary>The resting place <see cref="Show"/> lands on: bottom centre, <see cref="BottomOffset"/> up.</summary>
        public static Vector2 Home { get { return new Vector2(0f, BottomOffset); } }

        private static GameObject _host;
        private static RectTransform _pill;
        private static TextMeshProUGUI _text;
        private static CanvasGroup _group;
        private static UiToastDriver _driver;

        /// <summary>The animator that carries the toast's rise, or null when there is no pill.</summary>
        public static UiAnimator Runner
        {
            get
            {
                return _pill != null ? UiAnimator.For(_pill) : null;
            }
        }

        /// <summary>Whether a confirmation is currently on screen.</summary>
        public static bool IsShowing
        {
            get { return _pill != null && _pill.gameObject.activeSelf; }
        }

        /// <summary>The pill's current caption, or null when nothing is showing.</summary>
        public static string CurrentText
        {
            get { return IsShowing && _text != null ? _text.text : null; }
        }

        /// <summary>The pill's rect.</summary>
        public static RectTransform Pill { get { return _pill; } }

        /// <summary>
        /// Shows <paramref name="text"/> for <paramref name="seconds"/>, replacing any message
        /// already showing. Safe to call repeatedly — a re-show replaces, never stacks.
        /// </summary>
        public static void Show(string text, float seconds = DefaultSeconds)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (!Ensure()) return;

            _text.text = text;
            float width = Mathf.Clamp(_text.preferredWidth + 48f + 3f, 220f, 1792f);

            _pill.sizeDelta = new Vector2(width, Height);
            _pill.gameObject.SetActive(true);
            _driver.Begin(seconds);
            Rise();
            UiFeedback.Emit(UiCue.Toast, 0f);
        }

        /// <summary>
        /// Moves the pill from the toast recipe's offset to <see cref="Home"/>. When it does not
        /// rise, any running motion on it is cancelled and it is placed at home.
        /// </summary>
        private static void Rise()
        {
            if (!Rises)
            {
                // cancel a rise still in flight so it cannot move the pill afterwards
                var host = _host != null ? _host.GetComponent<UiAnimator>() : null;
                if (host != null) host.Cancel(_pill);
                _pill.anchoredPosition = Home;
                return;
            }
            var runner = Runner;
            if (runner != null)
            {
                runner.Move(_pill, Home + UiMotion.Toast.Offset, Home, UiMotion.Toast, 0f, 0f);
            }
            else
            {
                // no animator to carry it: still land home
                _pill.anchoredPosition = Home;
            }
        }

        /// <summary>Hides immediately, e.g. when the surface that owns it closes.</summary>
        public static void Hide()
        {
            if (_pill != null)
            {
                // Cancel before the deactivation, then re-home.
                var host = _host != null ? _host.GetComponent<UiAnimator>() : null;
                if (host != null) host.Cancel(_pill);
                _pill.anchoredPosition = Home;
                _pill.gameObject.SetActive(false);
            }
            if (_driver != null) _driver.enabled = false;
        }

        /// <summary>Tears the host down entirely — for tests, which rebuild per case.</summary>
        public static void Clear()
        {
            if (_host != null)
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(_host);
                else UnityEngine.Object.DestroyImmediate(_host);
            }
            _host = null;
            _pill = null;
            _text = null;
            _group = null;
            _driver = null;
        }

        private static bool Ensure()
        {
            // Reuse the host only while both it and its pill are alive.
            if (_host != null && _pill != null) return true;

            // Otherwise tear down what is left and rebuild.
            Clear();
            _host = new GameObject("UI Toast");
            if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(_host);

            // Its own overlay canvas, drawn above the other interface canvases.
            var canvas = _host.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 400;

            // Scales with the screen like the rest of the interface.
            var scaler = _host.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;

            var root = _host.GetComponent<RectTransform>();

            var go = new GameObject("Toast");
            go.transform.SetParent(root, false);
            _pill = go.AddComponent<RectTransform>();
            _pill.anchorMin = new Vector2(0.5f, 0f);
            _pill.anchorMax = new Vector2(0.5f, 0f);
            _pill.pivot = new Vector2(0.5f, 0f);
            _pill.anchoredPosition = new Vector2(0f, BottomOffset);
            _pill.sizeDelta = new Vector2(220f, Height);

            _group = go.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            _group.interactable = false;

            // A raised rounded fill with a stroke outline and an accent bar on the left edge.
            var pill = go.AddComponent<Image>();
            pill.color = UiTheme.PanelRaised;
            pill.raycastTarget = false;
            UiSprites.Apply(pill, UiSprites.Rounded(UiTheme.RadiusControl));

            var edge = Child<Image>(_pill, "Edge");
            edge.color = UiTheme.StrokeStrong;
            edge.raycastTarget = false;
            UiSprites.Apply(edge, UiSprites.RoundedOutline(UiTheme.RadiusControl, 1f));
            MenuUi.Stretch(edge.rectTransform);

            var bar = Child<Image>(_pill, "Accent Bar");
            bar.color = UiTheme.Accent;
            bar.raycastTarget = false;
            var barRt = bar.rectTransform;
            barRt.anchorMin = new Vector2(0f, 0f);
            barRt.anchorMax = new Vector2(0f, 1f);
            barRt.pivot = new Vector2(0f, 0.5f);
            barRt.offsetMin = new Vector2(0f, UiTheme.RadiusControl);
            barRt.offsetMax = new Vector2(3f, -UiTheme.RadiusControl);

            _text = Child<TextMeshProUGUI>(_pill, "Text");
            // The theme's display font, when there is one.
            var displayFont = UiTheme.DisplayFont;
            if (displayFont != null) _text.font = displayFont;
            _text.fontSize = 22f;
            _text.characterSpacing = 8f;
            _text.color = UiTheme.Text;
            _text.alignment = TextAlignmentOptions.Center;
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.overflowMode = TextOverflowModes.Ellipsis;
            _text.raycastTarget = false;
            MenuUi.Stretch(_text.rectTransform);
            _text.rectTransform.offsetMin = new Vector2(24f, 0f);
            _text.rectTransform.offsetMax = new Vector2(-24f, 0f);

            _driver = _host.AddComponent<UiToastDriver>();
            _driver.Group = _group;
            _driver.Pill = _pill;
            _driver.enabled = false;

            go.SetActive(false);
            return true;
        }

        private static T Child<T>(RectTransform parent, string name) where T : Component
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.AddComponent<RectTransform>();
            return child.AddComponent<T>();
        }
    }

    /// <summary>
    /// Fades the toast in, holds it, and fades it out, then hides it and stops ticking. Unscaled
    /// time, so a confirmation does not stall while the game's time scale is frozen.
    /// </summary>
    public sealed class UiToastDriver : MonoBehaviour
    {
        [System.NonSerialized] public CanvasGroup Group;
        [System.NonSerialized] public RectTransform Pill;

        private float _clock;
        private float _hold;

        public void Begin(float seconds)
        {
            _clock = 0f;
            _hold = Mathf.Max(0.1f, seconds);
            // Starts transparent for the fade-in only in play mode with transitions on;
            // otherwise it is fully visible at once.
            if (Group != null)
                Group.alpha = !UiTheme.InstantTransitions && Application.isPlaying ? 0f : 1f;
            enabled = true;
        }

        private void Update()
        {
            _clock += Time.unscaledDeltaTime;
            float fadeIn = UiTheme.InstantTransitions ? 0f : UiToast.FadeInSeconds;
            float fadeOut = UiTheme.InstantTransitions ? 0f : UiToast.FadeOutSeconds;
            float total = fadeIn + _hold + fadeOut;
            if (_clock >= total)
            {
                if (Pill != null) Pill.gameObject.SetActive(false);
                enabled = false;
                return;
            }

            float alpha = 1f;
            if (fadeIn > 0f && _clock < fadeIn)
                alpha = _clock / fadeIn;
            else if (fadeOut > 0f && _clock > fadeIn + _hold)
                alpha = 1f - ((_clock - fadeIn - _hold) / fadeOut);
            if (Group != null) Group.alpha = Mathf.Clamp01(alpha);
        }
    }
}
