/*
 * Computes a small backdrop offset that moves opposite the pointer and eases toward it a little
 * each Step. Pointer position, screen size and touch detection come from replaceable delegates,
 * which default to the mouse, the screen and TouchCommandSource. The offset drops straight to zero
 * while UiMotion.Still or touch input applies, and eases back to zero while inactive or while no
 * pointer is available. After each activation the pointer must first move past a small threshold
 * before the offset starts to follow it.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Solrivio.Game
{
    public sealed class BackdropParallax
    {
        public static float MaxPixels = 10f;
        public static float SmoothSeconds = 0.35f;
        public static float MoveThresholdPixels = 2f;

        public Func<Vector2?> PointerPixels = ReadMouse;
        public Func<Vector2> ScreenPixels = ReadScreen;
        public Func<bool> IsTouch = TouchCommandSource.WantsTouch;

        bool _active;
        bool _hasLast;
        Vector2 _last;

        public Vector2 Offset { get; private set; }
        public bool Engaged { get; private set; }

        public bool Active
        {
            get => _active;
            set
            {
                // Changing Active clears engagement and the stored first sample, so the pointer
                // must move again before the offset follows.
                if (_active == value)
                {
                    return;
                }

                _active = value;
                _hasLast = false;
                Engaged = false;
            }
        }

        public static bool Allowed(bool active, bool touch, bool still) => active && !touch && !still;

        /// <summary>
        /// Maps pixels to -1..1 per axis, clamped; the screen centre gives 0, so (1920, 0) on
        /// 1920x1080 gives (1, -1).
        /// </summary>
        public static Vector2 Normalise(Vector2 pointer, Vector2 screen)
        {
            if (screen.x <= 0f || screen.y <= 0f)
            {
                return Vector2.zero;
            }

            float x = pointer.x / screen.x * 2f - 1f;
            float y = pointer.y / screen.y * 2f - 1f;
            return new Vector2(Mathf.Clamp(x, -1f, 1f), Mathf.Clamp(y, -1f, 1f));
        }

        public static Vector2 TargetFor(Vector2 normalised)
        {
            float nx = Mathf.Clamp(normalised.x, -1f, 1f);
            float ny = Mathf.Clamp(normalised.y, -1f, 1f);
            // Inverts and scales the position, so (1, -1) becomes (-10, 10) at the default
            // MaxPixels.
            return new Vector2(-nx, -ny) * MaxPixels;
        }

        /// <summary>
        /// Frame-rate independent easing fraction; a dt equal to SmoothSeconds gives 1 - e^-1 ≈
        /// 0.63. A NaN dt also fails the test and returns 0.
        /// </summary>
        public static float Follow(float dt)
        {
            if (!(dt > 0f))
            {
                return 0f;
            }

            if (SmoothSeconds <= 0f)
            {
                return 1f;
            }

            return 1f - Mathf.Exp(-dt / SmoothSeconds);
        }

        public void Step(float dt)
        {
            bool still = UiMotion.Still;
            // Touch is only queried while active and not still, and a null delegate counts as no
            // touch.
            bool touch = _active && !still && IsTouch != null && IsTouch();
            if (!Allowed(_active, touch, still))
            {
                Engaged = false;
                _hasLast = false;
                // Still or touch drops the offset at once, while plain inactivity eases it back.
                if (still || touch)
                {
                    Offset = Vector2.zero;
                }
                else
                {
                    Offset = Vector2.Lerp(Offset, Vector2.zero, Follow(dt));
                }

                // Clears the tiny leftover of the exponential ease so the offset settles at
                // exactly zero.
                if (Offset.sqrMagnitude < 1e-6f)
                {
                    Offset = Vector2.zero;
                }

                return;
            }

            Vector2? pix = PointerPixels == null ? (Vector2?)null : PointerPixels();
            // With no pointer the offset eases home, but engagement and the stored sample are
            // kept.
            if (!pix.HasValue)
            {
                Offset = Vector2.Lerp(Offset, Vector2.zero, Follow(dt));
                return;
            }

            Vector2 p = pix.Value;

            // The first sample is stored once, and every later sample is compared with that same
            // anchor. A move of more than 2 px (squared distance above 4) engages, and until then
            // the offset is left untouched.
            if (!Engaged)
            {
                if (_hasLast && (p - _last).sqrMagnitude > MoveThresholdPixels * MoveThresholdPixels)
                {
                    Engaged = true;
                }

                if (!_hasLast)
                {
                    _hasLast = true;
                    _last = p;
                }

                if (!Engaged)
                {
                    return;
                }
            }

            // A null screen delegate makes Normalise return zero, so the target becomes the
            // centre.
            Vector2 screen = ScreenPixels != null ? ScreenPixels() : Vector2.zero;
            var target = TargetFor(Normalise(p, screen));
            Offset = Vector2.Lerp(Offset, target, Follow(dt));
        }

        static Vector2? ReadMouse()
        {
            var mouse = Mouse.current;
            return mouse == null ? (Vector2?)null : mouse.position.ReadValue();
        }

        static Vector2 ReadScreen() => new Vector2(Screen.width, Screen.height);
    }
}
