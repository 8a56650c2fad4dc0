using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    // Fades a footer keycap in step with its button: fully visible while the button is
    // live, muted while it is present but not interactable, and hidden when the footer
    // side asks for a primary button that is not one.
    public sealed class MenuFooterPrompt : MonoBehaviour
    {
        // The fully-hidden end of the fade.
        public const float HiddenAlpha = 0f;

        [System.NonSerialized] public BlockKeycap         Cap;
        [System.NonSerialized] public Selectable          Button;
        [System.NonSerialized] public MenuFooterSide      Side;

        [System.NonSerialized] private CanvasGroup _group;
        [System.NonSerialized] private bool        _synced;
        [System.NonSerialized] private bool        _live;
        // Whether the prompt should exist at all for the current button.
        [System.NonSerialized] private bool _shown = true;
        [System.NonSerialized] private float _target = 1f;

        // Read-only mirrors of the fade state.
        public bool  Live        => _live;
        public bool  Shown       => _shown;
        public float Alpha       => _group != null ? _group.alpha : 1f;

        // The alpha the fade is heading towards.
        public float TargetAlpha => _target;

        public static float FadeSeconds => Mathf.Max(0.001f, UiMotion.Seconds(UiMotion.Fade));

        public static MenuFooterPrompt Attach(BlockKeycap cap, Selectable button, MenuFooterSide side)
        {
            if (cap == null) return null;
            var prompt = cap.gameObject.AddComponent<MenuFooterPrompt>();
            prompt.Cap    = cap;
            prompt.Button = button;
            prompt.Side   = side;
            prompt._group = cap.gameObject.AddComponent<CanvasGroup>();
            prompt._group.blocksRaycasts = false;
            prompt._group.interactable   = false;
            prompt.Sync();
            return prompt;
        }

        public bool Sync() 
        {
            // A prompt on the Right side only shows for a primary button; a missing button
            // counts as live.
            bool shown = Side != MenuFooterSide.Right || IsPrimary(Button);
            bool live  = shown && (Button == null || Button.IsInteractable());
            if (_synced && live == _live && shown == _shown) return false;
            bool first = !_synced;
            _synced = true;
            _live   = live;
            _shown  = shown;
            _target = !shown  ? HiddenAlpha
                    : live    ? 1f
                    :           DisabledAlpha;
            if (_group != null && (first || UiMotion.Instant)) _group.alpha = _target;
            return true;
        }
        // Alpha of a prompt whose button is present but not interactable.
        public static float DisabledAlpha = 0.35f;

        public bool Step(float dt) 
        {
            if (_group == null) return false;
            float current = _group.alpha;
            if (current == _target) return false;
            if (UiMotion.Instant) { _group.alpha = _target; return false; }
            if (!(dt > 0f))       return true;
            _group.alpha = Mathf.MoveTowards(current, _target, dt / FadeSeconds);
            return _group.alpha != _target;
        }

        // Anything that is not a UiButton counts as primary.
        private static bool IsPrimary(Selectable button)
        {
            var ui = button as UiButton;
            return ui == null || ui.Style == UiButtonStyle.Primary;
        }

        private void LateUpdate()
        {
            Sync();
            Step(Time.unscaledDeltaTime);
        }
    }
}
