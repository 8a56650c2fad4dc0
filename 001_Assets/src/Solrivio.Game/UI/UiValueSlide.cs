using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Solrivio.Game
{
    /// <summary>
    /// Slides a stepped value in from the side it was stepped from, fading it up as it settles.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UiValueSlide : MonoBehaviour
    {
        private RectTransform _rt;
        private CanvasGroup _group;
        private Vector2 _home;
        private float _age;
        private int _direction;
        private bool _running;

        /// <summary>
        /// The shipped character of a value changing under the pointer.
        /// </summary>
        public static readonly UiRecipe Recipe = Shipped();

        public static UiRecipe Shipped()
        {
            // A short OutCubic sideways slide of 10 units that also fades.
            return new UiRecipe("ValueSlide")
            {
                Seconds = 0.14f, Ease = UiEase.OutCubic,
                Offset = new Vector2(10f, 0f), Fades = true,
            };
        }

        /// <summary>
        /// The slide on <paramref name="rt"/>, added disabled when missing.
        /// </summary>
        public static UiValueSlide On(RectTransform rt)
        {
            if (rt == null) return null;
            var s = rt.GetComponent<UiValueSlide>();
            if (s == null)
            {
                s = rt.gameObject.AddComponent<UiValueSlide>();
                s.enabled = false; // inert unless a step arrives
            }
            s._rt = rt;
            return s;
        }

        public bool Sliding { get { return _running; } }

        /// <summary>How far the rect currently sits from its resting place, for an assertion.</summary>
        public Vector2 Offset
        {
            get
            {
                return Rect != null ? Rect.anchoredPosition - (_running ? _home : Rect.anchoredPosition) : Vector2.zero;
            }
        }
        public float Alpha { get { return _group != null ? _group.alpha : 1f; } }

        private RectTransform Rect { get { if (_rt == null) _rt = transform as RectTransform; return _rt; } }

        /// <summary>
        /// Starts a slide for a step in <paramref name="direction"/>. Each step restarts the
        /// slide from the same resting place. Under snap motion it lands at once.
        /// </summary>
        public void Play(int direction)
        {
            var rt = Rect;
            if (rt == null || direction == 0) return;
            // The resting place is taken only when no slide is running.
            if (!_running) _home = rt.anchoredPosition;
            _direction = direction > 0 ? 1 : -1;
            _age = 0f;
            if (UiButton.SnapMotion) { Land(); return; }
            if (_group == null)
            {
                // Reuse the rect's group, or add one that neither blocks nor takes input.
                _group = rt.GetComponent<CanvasGroup>();
                if (_group == null) _group = rt.gameObject.AddComponent<CanvasGroup>();
                _group.interactable = false;
                _group.blocksRaycasts = false;
            }
            _running = true;
            enabled = true;
            Apply();
        }

        /// <summary>Advances the slide by <paramref name="dt"/>; returns whether it is still running.
        /// </summary>
        public bool Step(float dt)
        {
            if (!_running) return false;
            _age += dt;
            if (UiMotion.Done(Recipe, _age)) { Land(); return false; }
            Apply();
            return true;
        }

        /// <summary>Places the rect at its resting place plus the recipe's offset at the current age,
        /// and sets the group's alpha.
        /// </summary>
        private void Apply()
        {
            var rt = Rect;
            if (rt == null) return;
            var direction = new Vector2(-_direction * Recipe.Offset.x, 0f); // comes in from the side opposite to the step
            rt.anchoredPosition = _home + UiMotion.OffsetAt(Recipe, _age, direction);
            if (_group != null) _group.alpha = UiMotion.AlphaAt(Recipe, _age);
        }

        private void Land()
        {
            var rt = Rect;
            _running = false;
            if (rt != null) rt.anchoredPosition = _home;
            if (_group != null) _group.alpha = 1f;
            enabled = false;
        }

        private void Update()
        {
            // Unscaled time: a stepper can be pressed while paused.
            if (!Step(Time.unscaledDeltaTime)) enabled = false;
        }
    }
}
