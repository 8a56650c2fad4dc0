// Stand-in for Unity's Input System (com.unity.inputsystem): controls hold a value that the
// device's state gives them; the "this frame" edges compare it with the value at the previous
// InputSystem.Update.
namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }

        // Called by InputSystem.Update before the frame's state events apply.
        internal virtual void BeginFrame() { }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value;
        public override float ReadValue() { return value; }
    }

    public class ButtonControl : AxisControl
    {
        internal bool previous;
        public bool isPressed => value >= 0.5f;
        public bool wasPressedThisFrame => isPressed && !previous;
        public bool wasReleasedThisFrame => !isPressed && previous;
        internal override void BeginFrame() { previous = isPressed; }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    // Pressed when any of its parts is: the keyboard's shiftKey/ctrlKey/altKey and anyKey.
    internal sealed class CombinedButtonControl : ButtonControl
    {
        internal ButtonControl[] parts;
        internal void Refresh()
        {
            bool down = false;
            for (int i = 0; i < parts.Length; i++) down |= parts[i] != null && parts[i].isPressed;
            value = down ? 1f : 0f;
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public override Vector2 ReadValue() { return value; }
    }

    public class StickControl : Vector2Control
    {
    }

    // The pad's four buttons; its value is the direction they make.
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();

        public override Vector2 ReadValue()
        {
            // Diagonals read as (1, 1) and the like here, whereas Unity's DpadControl normalizes
            // them, so up plus right reads about (0.707, 0.707) there.
            return new Vector2((right.isPressed ? 1f : 0f) - (left.isPressed ? 1f : 0f), (up.isPressed ? 1f : 0f) - (down.isPressed ? 1f : 0f));
        }

        internal override void BeginFrame()
        {
            up.BeginFrame();
            down.BeginFrame();
            left.BeginFrame();
            right.BeginFrame();
        }
    }

    public class TouchControl : InputControl<Vector2>
    {
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public IntegerControl touchId { get; } = new IntegerControl();
        /// <summary>
        /// Unity's TouchControl is an InputControl&lt;TouchState&gt; whose ReadValue gives the
        /// whole touch; in this stub the value is only the touch's position.
        /// </summary>
        public override Vector2 ReadValue() { return position.value; }
        internal override void BeginFrame() { press.BeginFrame(); }
    }

    public class IntegerControl : InputControl<int>
    {
        internal int value;
        public override int ReadValue() { return value; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    using System.Collections;
    using System.Collections.Generic;

    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _array;
        public ReadOnlyArray(TValue[] array) { _array = array; }
        public int Count => _array == null ? 0 : _array.Length;
        public TValue this[int index] => _array[index];
        public IEnumerator<TValue> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return _array[i];
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
