// Stand-in for Unity's Input System (com.unity.inputsystem): the devices. They hold the state
// that InputSystem.QueueStateEvent and the code give them; nothing is pressed otherwise.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public abstract class InputDevice : InputControl
    {
        internal readonly List<InputControl> controls = new List<InputControl>();
        internal bool added;

        public bool enabled { get; internal set; } = true;

        protected T Control<T>(string controlName) where T : InputControl, new()
        {
            T c = new T();
            c.name = controlName;
            c.device = this;
            controls.Add(c);
            return c;
        }

        internal override void BeginFrame()
        {
            for (int i = 0; i < controls.Count; i++) controls[i].BeginFrame();
        }

        // Movement controls read zero again on a frame without an event (mouse delta, scroll).
        internal virtual void ResetDeltas() { }

        internal virtual void MakeCurrent() { }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get { InputSystem.EnsureDefaults(); return s_current; } }
        private static Keyboard s_current;

        private readonly KeyControl[] _keys;
        private readonly KeyControl[] _all;
        private readonly CombinedButtonControl _shift, _ctrl, _alt, _any;

        public Keyboard()
        {
            Array values = Enum.GetValues(typeof(Key));
            int top = 0;
            foreach (Key k in values) top = Math.Max(top, (int)k);
            _keys = new KeyControl[top + 1];
            var all = new List<KeyControl>();
            foreach (Key k in values)
            {
                if (k == Key.None || k == Key.IMESelected) continue;
                KeyControl c = Control<KeyControl>(k.ToString());
                c.keyCode = k;
                _keys[(int)k] = c;
                all.Add(c);
            }
            _all = all.ToArray();
            _shift = Combined("shift", Key.LeftShift, Key.RightShift);
            _ctrl = Combined("ctrl", Key.LeftCtrl, Key.RightCtrl);
            _alt = Combined("alt", Key.LeftAlt, Key.RightAlt);
            _any = Control<CombinedButtonControl>("anyKey");
            _any.parts = _all;
        }

        private CombinedButtonControl Combined(string controlName, Key a, Key b)
        {
            CombinedButtonControl c = Control<CombinedButtonControl>(controlName);
            c.parts = new ButtonControl[] { _keys[(int)a], _keys[(int)b] };
            return c;
        }

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key;
                if (i <= 0 || i >= _keys.Length || _keys[i] == null)
                {
                    throw new ArgumentOutOfRangeException(nameof(key));
                }
                return _keys[i];
            }
        }

        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(_all);
        public ButtonControl anyKey => _any;
        public ButtonControl shiftKey => _shift;
        public ButtonControl ctrlKey => _ctrl;
        public ButtonControl altKey => _alt;

        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl homeKey => this[Key.Home];
        public KeyControl endKey => this[Key.End];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl qKey => this[Key.Q];
        public KeyControl eKey => this[Key.E];
        public KeyControl vKey => this[Key.V];

        // A keyboard state event replaces every key's value.
        internal void Apply(KeyboardState state)
        {
            for (int i = 0; i < _all.Length; i++)
            {
                _all[i].value = state.IsKeyDown(_all[i].keyCode) ? 1f : 0f;
            }
            RefreshCombined();
        }

        internal void RefreshCombined()
        {
            _shift.Refresh();
            _ctrl.Refresh();
            _alt.Refresh();
            _any.Refresh();
        }

        internal override void MakeCurrent() { s_current = this; }
    }

    public class Pointer : InputDevice
    {
        public static Pointer current { get { InputSystem.EnsureDefaults(); return s_current; } }
        private static Pointer s_current;

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }

        public Pointer()
        {
            position = Control<Vector2Control>("position");
            delta = Control<Vector2Control>("delta");
            press = Control<ButtonControl>("press");
        }

        internal override void ResetDeltas() { delta.value = Vector2.zero; }
        internal override void MakeCurrent() { s_current = this; }
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get { InputSystem.EnsureDefaults(); return s_mouse; } }
        private static Mouse s_mouse;

        public Vector2Control scroll { get; }
        public ButtonControl leftButton => press;
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl backButton { get; }
        public ButtonControl forwardButton { get; }

        public Mouse()
        {
            scroll = Control<Vector2Control>("scroll");
            rightButton = Control<ButtonControl>("rightButton");
            middleButton = Control<ButtonControl>("middleButton");
            backButton = Control<ButtonControl>("backButton");
            forwardButton = Control<ButtonControl>("forwardButton");
        }

        internal override void ResetDeltas()
        {
            base.ResetDeltas();
            scroll.value = Vector2.zero;
        }

        internal void Apply(MouseState state)
        {
            position.value = state.position;
            delta.value = state.delta;
            scroll.value = state.scroll;
            ButtonControl[] buttons = { leftButton, rightButton, middleButton, backButton, forwardButton };
            for (int i = 0; i < buttons.Length; i++) buttons[i].value = (state.buttons & (1 << i)) != 0 ? 1f : 0f;
        }

        internal override void MakeCurrent() { base.MakeCurrent(); s_mouse = this; }
    }

    public class Touchscreen : Pointer
    {
        public static new Touchscreen current { get { InputSystem.EnsureDefaults(); return s_touchscreen; } }
        private static Touchscreen s_touchscreen;

        private const int TouchCount = 10;
        private readonly TouchControl[] _touches = new TouchControl[TouchCount];

        public Touchscreen()
        {
            for (int i = 0; i < TouchCount; i++) _touches[i] = Control<TouchControl>("touch" + i);
        }

        public TouchControl primaryTouch => _touches[0];

        // A touch event moves the touch of its id (or takes a free one); the first touch is the
        // primary touch and the pointer's press and position.
        internal void Apply(TouchState state)
        {
            bool down = state.phase == TouchPhase.Began || state.phase == TouchPhase.Moved || state.phase == TouchPhase.Stationary;
            TouchControl slot = null;
            for (int i = 0; i < TouchCount && slot == null; i++)
                if (_touches[i].press.isPressed && _touches[i].touchId.value == state.touchId) slot = _touches[i];
            for (int i = 0; i < TouchCount && slot == null && down; i++)
                if (!_touches[i].press.isPressed) slot = _touches[i];
            if (slot == null) return;
            slot.touchId.value = state.touchId;
            slot.position.value = state.position;
            slot.press.value = down ? 1f : 0f;
            if (slot == primaryTouch)
            {
                // Only press and position are mirrored onto the pointer; its delta stays zero for
                // touches in this stub, while Unity's Touchscreen takes delta from the primary
                // touch.
                position.value = state.position;
                press.value = slot.press.value;
            }
        }
        public ReadOnlyArray<TouchControl> touches => new ReadOnlyArray<TouchControl>(_touches);

        internal override void MakeCurrent() { base.MakeCurrent(); s_touchscreen = this; }
    }

    /// <summary>
    /// No state event reaches a gamepad in this stub, so its controls change only when code sets
    /// their values directly; in Unity a GamepadState event drives them.
    /// </summary>
    public class Gamepad : InputDevice
    {
        public static Gamepad current { get { InputSystem.EnsureDefaults(); return s_gamepad; } }
        private static Gamepad s_gamepad;

        public ButtonControl buttonEast { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        public Gamepad()
        {
            buttonEast = Control<ButtonControl>("buttonEast");
            leftShoulder = Control<ButtonControl>("leftShoulder");
            rightShoulder = Control<ButtonControl>("rightShoulder");
            leftStick = Control<StickControl>("leftStick");
            rightStick = Control<StickControl>("rightStick");
            dpad = Control<DpadControl>("dpad");
        }

        internal override void MakeCurrent() { s_gamepad = this; }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo { }

    // The keys held down, one bit a Key.
    public struct KeyboardState : IInputStateTypeInfo
    {
        private ulong _bits0, _bits1;

        public KeyboardState(params Key[] pressedKeys)
        {
            _bits0 = 0;
            _bits1 = 0;
            if (pressedKeys == null) return;
            for (int i = 0; i < pressedKeys.Length; i++) Set(pressedKeys[i], true);
        }

        public void Set(Key key, bool state)
        {
            int i = (int)key;
            ulong bit = 1UL << (i & 63);
            if (i < 64) _bits0 = state ? _bits0 | bit : _bits0 & ~bit;
            else _bits1 = state ? _bits1 | bit : _bits1 & ~bit;
        }

        public bool IsKeyDown(Key key)
        {
            int i = (int)key;
            ulong bit = 1UL << (i & 63);
            return ((i < 64 ? _bits0 : _bits1) & bit) != 0;
        }
    }

    public enum MouseButton { Left, Right, Middle, Forward, Back }

    // One finger's event.
    public struct TouchState : IInputStateTypeInfo
    {
        public int touchId;
        public Vector2 position;
        public TouchPhase phase;
    }

    // Pointer position and movement; buttons one bit each (left, right, middle, back, forward).
    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            // This stub puts Back on bit 3 and Forward on bit 4, the order Mouse.Apply reads
            // (backButton fourth, forwardButton fifth); Unity's MouseState uses the enum values as
            // bit numbers, so Forward is bit 3 and Back bit 4 there. Masks built through
            // WithButton give the same buttons either way, but hand-written bit masks do not.
            int bit = button == MouseButton.Back ? 3 : button == MouseButton.Forward ? 4 : (int)button;
            buttons = (ushort)(state ? buttons | (1 << bit) : buttons & ~(1 << bit));
            return this;
        }
    }
}
