/*
 * Animates a UI element into place. On enable it records the current anchored position and
 * CanvasGroup alpha as the base, starts at base plus Offset with zero alpha, and each LateUpdate
 * eases toward the base using HudAnim timing with Recipe or UiMotion.Drop. If other code moves the
 * rect or changes the alpha mid-play, those values become the new base and the animation finishes
 * rather than overwriting them.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// A HUD surface arriving rather than appearing.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HudEnter : MonoBehaviour
    {
        /// <summary>
        /// Delay or duration values above 5 are treated as milliseconds.
        /// </summary>
        public const float MillisecondsAbove = 5f;

        public float DelaySeconds;
        public Vector2 Offset;
        public float Seconds;
        public UiRecipe Recipe;

        /// <summary>Fade too.</summary>
        public bool Fades = true;

        public bool Playing { get; private set; }
        public Vector2 Base => _base;
        public float BaseAlpha => _baseAlpha;

        private RectTransform _rt;
        private CanvasGroup _group;

        private Vector2 _base;
        private float _baseAlpha = 1f;
        private float _start;
        private Vector2 _lastPos;
        private float _lastAlpha;

        public HudEnter Configure(float delaySeconds, float risePx, float seconds, UiRecipe recipe = null)
            => Configure(new Vector2(0f, -risePx), delaySeconds, seconds, recipe);

        public HudEnter Configure(Vector2 offset, float delaySeconds, float seconds, UiRecipe recipe = null)
        {
            Offset = offset;
            var delay = AsSeconds(delaySeconds, "delay");
            // Negative delays are clamped to zero; the duration is not clamped.
            DelaySeconds = delay > 0f ? delay : 0f;
            Seconds = AsSeconds(seconds, "duration");
            Recipe = recipe;
            return this;
        }

        private float AsSeconds(float value, string what)
        {
            if (float.IsNaN(value)) return 0f;
            // A duration of 250 logs a warning and becomes 0.25 s; 5 stays 5 s.
            if (value <= MillisecondsAbove) return value;
            Debug.LogWarning($"[Solrivio] HudEnter.Configure on '{name}': a {what} of {value} reads as milliseconds (HudEnter takes seconds); using {value / 1000f} s.");
            return value / 1000f;
        }

        private void OnEnable() => Play(HudAnim.Now);
        private void LateUpdate() { if (Playing) Tick(HudAnim.Now); }
        /// <summary>
        /// Disabling mid-play snaps the element to its base pose.
        /// </summary>
        private void OnDisable() => Stop();

        public void Play() => Play(HudAnim.Now);

        public void Play(float now)
        {
            if (_rt == null) _rt = transform as RectTransform;
            if (_rt == null) return;

            if (Fades && _group == null)
            {
                _group = GetComponent<CanvasGroup>();
                if (_group == null) _group = gameObject.AddComponent<CanvasGroup>();
            }

            // On a restart, base and alpha captured by the first Play are kept unless something
            // external moved the element.
            if (Playing) YieldIfMoved();

            if (!Playing)
            {
                _base = _rt.anchoredPosition;
                _baseAlpha = _group != null ? _group.alpha : 1f;
                // A near-zero starting alpha would keep the fade invisible, so it is reset to 1;
                // the negated test also catches NaN.
                if (Fades && !(_baseAlpha >= 1f / 255f)) _baseAlpha = 1f;
            }

            _start = float.IsNaN(now) ? 0f : now;
            Playing = true;

            // When animations are settled, the element jumps straight to its base.
            if (HudAnim.Settled) { Finish(); return; }
            Pose(0f, 0f);
        }

        public void Tick(float now)
        {
            if (!Playing) return;
            if (YieldIfMoved()) return;

            var elapsed = now - _start;
            if (HudAnim.Done(RecipeOrDefault, Seconds, DelaySeconds, elapsed)) { Finish(); return; }

            var p = HudAnim.Progress(RecipeOrDefault, Seconds, DelaySeconds, elapsed);
            // Position uses the raw progress, which a recipe may push past 1, while alpha is
            // clamped to 0–1.
            Pose(p, Mathf.Clamp01(p));
        }

        public void Finish()
        {
            if (Playing && _rt != null)
            {
                _rt.anchoredPosition = _base;
                if (_group != null) _group.alpha = _baseAlpha;
            }
            Playing = false;
        }

        public void Stop()
        {
            if (!Playing) return;
            if (YieldIfMoved()) return;
            Finish();
        }

        private UiRecipe RecipeOrDefault => Recipe ?? UiMotion.Drop;

        private void Pose(float p, float a)
        {
            // Reduced motion drops the offset but keeps the fade.
            var offset = UiMotion.Reduced ? Vector2.zero : Offset * (1f - p);
            HudWrite.Offset(_rt, _base, offset);
            // Records what was written, so YieldIfMoved can spot writes made by other code.
            _lastPos = _rt.anchoredPosition;
            if (_group != null)
            {
                HudWrite.Alpha(_group, Fades ? _baseAlpha * a : _baseAlpha);
                _lastAlpha = _group.alpha;
            }
        }

        private bool YieldIfMoved()
        {
            if (!Playing || _rt == null) return false;
            var pos = _rt.anchoredPosition;
            // Exact comparison: any external write, however small, ends the animation.
            bool moved = pos.x != _lastPos.x || pos.y != _lastPos.y;
            bool dimmed = _group != null && _group.alpha != _lastAlpha;
            if (!(moved || dimmed)) return false;
            if (moved) _base = pos;
            if (dimmed) _baseAlpha = _group.alpha;
            Finish();
            return true;
        }
    }
}
