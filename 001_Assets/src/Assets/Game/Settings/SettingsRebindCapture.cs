using System;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Solrivio.Game
{
    /// <summary>A keycap's button: it holds navigation and submit while a capture
    /// is listening, and repaints its keycap's edge on hover and focus.</summary>
    public sealed class RebindKeycapButton : Button
    {
        [NonSerialized] public ControlKeycap Keycap;

        bool _inside;
        bool _selected;

        public bool Lit => (_inside || _selected) && this.IsInteractable();

        bool Waiting => Keycap != null && Keycap.Capturing;

        public override void OnMove(AxisEventData eventData)
        {
            if (Waiting || SettingsRebindCapture.TakesKeys) return;
            base.OnMove(eventData);
        }

        public override void OnSubmit(BaseEventData eventData)
        {
            if (Waiting || SettingsRebindCapture.TakesKeys) return;
            base.OnSubmit(eventData);
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            base.OnPointerEnter(eventData);
            _inside = true;
            Repaint();
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            base.OnPointerExit(eventData);
            _inside = false;
            Repaint();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            _selected = true;
            Repaint();
            if (eventData is AxisEventData) UiFeedback.Emit(UiCue.FocusMove, 0f);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            base.OnDeselect(eventData);
            _selected = false;
            Repaint();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            _inside = false;
            _selected = false;
        }

        void Repaint()
        {
            if (Keycap != null) Keycap.Paint();
        }
    }

    /// <summary>The rebind interaction: a keycap put into capture listens for the
    /// next real key-down, which binds and persists it through KeyBindings ->
    /// Prefs.Save; Esc, a click, or the timeout cancels. Nothing here writes a key
    /// directly: Set is the only door, and it refuses a shared one.</summary>
    public sealed class SettingsRebindCapture : MonoBehaviour
    {
        /// <summary>How long capture waits before falling back to the reading.</summary>
        public static float Timeout = 5f;
        /// <summary>The one pulse, whispered down to PulseLow.</summary>
        public static float PulseHz = 1.2f;
        public const float PulseLow = 0.35f;
        public const float BackingAlpha = 0.1f;
        public static float ToastSeconds = 2.5f;
        public static readonly string Prompt = "PRESS A KEY   ·   ESC CANCELS";
        public const float RebindCueLeadsItsToast = 0.15f;

        /// <summary>Test seam: THE game clock. Absent, the real unscaled time.</summary>
        public static System.Func<float> ClockForTests;

        static int _keyFrame = -1;
        static SettingsRebindCapture _current;

        [NonSerialized] public SettingsControlsView View;
        [NonSerialized] public bool Web;

        int _beganFrame = -1;
        float _startedAt;
        Key _pendingModifier;
        bool _otherKeyDown;

        public ControlKeycap Active { get; private set; }
        public bool Capturing { get { return Active != null; } }
        public string LastToast { get; private set; }
        public Rebind LastRebind { get; private set; }

        static float Now
        {
            get { return ClockForTests?.Invoke() ?? Time.unscaledTime; }
        }

        /// <summary>Whether a capture is listening right now.</summary>
        public static bool AnyCapturing
        {
            get { return _current != null && _current.Capturing; }
        }

        /// <summary>Whether THIS frame's key press belongs to capture. Either a
        /// capture is listening, or a capture already resolved a key THIS frame --
        /// so the menu's own key pass cannot take the same key.</summary>
        public static bool TakesKeys
        {
            get { return AnyCapturing || _keyFrame == Time.frameCount; }
        }

        /// <summary>Escape as ONE back: a capture that is listening cancels itself,
        /// and whatever cancelled it keeps the keyboard for this frame.</summary>
        public static bool ConsumeBack()
        {
            if (AnyCapturing)
            {
                _current.Cancel();
                _keyFrame = Time.frameCount;
                return true;
            }
            return _keyFrame == Time.frameCount;
        }

        public static void ResetForTests()
        {
            _keyFrame = -1;
            _current = null;
            ClockForTests = null;
        }

        /// <summary>The listening pulse: a cosine between PulseLow and full, so the
        /// peak IS full accent and the trough sits well inside legible control.</summary>
        public static float PulseAlpha(float t)
        {
            float s = 0.5f + 0.5f * Mathf.Cos(Mathf.PI * 2f * Mathf.Max(0f, PulseHz) * Mathf.Max(0f, t));
            return PulseLow + (1f - PulseLow) * s;
        }

        /// <summary>True for the Shift, Ctrl and Alt keys on either side.</summary>
        public static bool IsModifier(Key key)
        {
            return key == Key.LeftShift || key == Key.RightShift
                || key == Key.LeftAlt || key == Key.RightAlt
                || key == Key.LeftCtrl || key == Key.RightCtrl;
        }

        /// <summary>Put a cap into capture. A cap whose action may not be edited (or
        /// one with no button) refuses; a capture already running elsewhere is
        /// cancelled first.</summary>
        public void Begin(ControlKeycap cap)
        {
            if (cap == null || !cap.Rebindable || !KeyBindings.IsRebindable(cap.Binding)) return;
            if (_current != null && _current != this && _current.Capturing) _current.Cancel();
            if (Capturing) End();

            Active = cap;
            _current = this;
            _startedAt = Now;
            _beganFrame = Time.frameCount;
            _pendingModifier = Key.None;
            _otherKeyDown = false;

            if (cap.Glyph != null) cap.Glyph.SetText("");
            if (cap.Edge != null) cap.Edge.color = UiTheme.Accent;

            var row = cap.Row;
            if (row != null)
            {
                if (row.Backing != null)
                    row.Backing.color = new Color(UiTheme.Accent.r, UiTheme.Accent.g, UiTheme.Accent.b, BackingAlpha);
                row.ShowPrompt(Prompt);
                if (row.View != null) row.View.Layout();
            }

            var events = EventSystem.current;
            if (events != null && cap.Button != null
                && events.currentSelectedGameObject != cap.Button.gameObject)
                events.SetSelectedGameObject(cap.Button.gameObject);

            UiFeedback.Emit(UiCue.RebindStart, 0f);
        }

        /// <summary>Leave capture with the binding NOT touched: Esc, a click, the
        /// timeout, disabling -- all one word here.</summary>
        public void Cancel()
        {
            if (!Capturing) return;
            End();
        }

        /// <summary>Handle one key-down while capturing. Esc cancels and keeps the
        /// keyboard for this frame; a bare modifier waits for its key-up; anything
        /// else binds.</summary>
        public void KeyDown(Key key, bool ctrlHeld)
        {
            if (!Capturing || key == Key.None) return;
            if (key == Key.Escape)
            {
                Cancel();
                _keyFrame = Time.frameCount;
                return;
            }
            if (IsModifier(key))
            {
                _pendingModifier = key;
                _otherKeyDown = false;
                return;
            }
            _otherKeyDown = true;
            Bind(key, ctrlHeld);
        }

        /// <summary>Key-up resolves a modifier-only press. Left is not Right: the
        /// wrong one just keeps waiting.</summary>
        public void KeyUp(Key key)
        {
            if (!Capturing || _pendingModifier == Key.None || key != _pendingModifier) return;
            Key modifier = _pendingModifier;
            _pendingModifier = Key.None;
            if (_otherKeyDown) return;
            Bind(modifier, false);
        }

        /// <summary>A mouse click while listening cancels the capture.</summary>
        public void PointerPressed()
        {
            Cancel();
        }

        /// <summary>Five seconds listening is longer than she meant: put it down
        /// quietly. Otherwise pulse the listening cap's edge. Takes the game's time,
        /// so a test is one call.</summary>
        public void Tick(float now)
        {
            if (!Capturing) return;
            float elapsed = now - _startedAt;
            if (elapsed + 0.0001f >= Timeout)
            {
                Cancel();
                return;
            }
            var cap = Active;
            if (cap.Edge != null)
            {
                bool steady = BenchRunner.PhotoMode || UiTheme.InstantTransitions || UiMotion.Reduced;
                Color c = UiTheme.Accent;
                c.a = steady ? 1f : PulseAlpha(elapsed);
                cap.Edge.color = c;
            }
        }

        void Bind(Key key, bool ctrlHeld)
        {
            Rebind result = KeyBindings.Set(Active.Binding, key, ctrlHeld, Web);
            LastRebind = result;
            _keyFrame = Time.frameCount;
            if (!result.Ok)
            {
                UiFeedback.Emit(UiCue.RebindRefused, 0f);
                Toast(KeyBindings.RefusalToast(result));
                _startedAt = Now;
                _pendingModifier = Key.None;
                _otherKeyDown = false;
                return;
            }
            End();
            if (result.Changed) Prefs.Save();
            if (result.Swapped)
            {
                UiFeedback.Emit(UiCue.RebindConflict, 0f);
                Toast(KeyBindings.SwapToast(result));
                return;
            }
            UiFeedback.Emit(UiCue.RebindBound, 0f);
        }

        void Toast(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            LastToast = text;
            UiToast.Show(text, ToastSeconds);
        }

        void End()
        {
            var cap = Active;
            Active = null;
            _pendingModifier = Key.None;
            _otherKeyDown = false;
            if (cap == null) return;

            if (cap.Glyph != null) cap.Glyph.SetText(cap.Label ?? "");
            cap.Paint();

            var row = cap.Row;
            if (row != null)
            {
                if (row.Backing != null) row.Backing.color = new Color(1f, 1f, 1f, 0f);
                row.ShowNote();
                if (row.View != null) row.View.Layout();
            }
        }

        void Update()
        {
            if (!Capturing) return;
            if (Time.frameCount != _beganFrame)
            {
                var keyboard = Keyboard.current;
                if (keyboard != null)
                {
                    bool ctrl = keyboard.ctrlKey.isPressed;
                    var keys = keyboard.allKeys;
                    for (int i = 0; i < keys.Count && Capturing; i++)
                    {
                        KeyControl control = keys[i];
                        if (control == null) continue;
                        if (control.wasPressedThisFrame) KeyDown(control.keyCode, ctrl);
                        else if (control.wasReleasedThisFrame) KeyUp(control.keyCode);
                    }
                }
                var mouse = Mouse.current;
                if (Capturing && mouse != null
                    && (mouse.leftButton.wasPressedThisFrame
                        || mouse.rightButton.wasPressedThisFrame
                        || mouse.middleButton.wasPressedThisFrame))
                    PointerPressed();
            }
            Tick(Now);
        }

        void OnDisable()
        {
            Cancel();
        }

        void OnDestroy()
        {
            if (_current == this) _current = null;
        }
    }
}
