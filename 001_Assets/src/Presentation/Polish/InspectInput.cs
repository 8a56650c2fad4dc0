using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Solrivio.Sim;

namespace Solrivio.Game {
    /// <summary>
    /// Per-frame read of the inspect key, gated on the gameplay context (not
    /// paused, input enabled, cursor locked). A press can be queued for tests.
    /// </summary>
    public static class InspectInput {
        static Keyboard _keyboard; static Key _key; static ButtonControl _control; static bool _queued;

        public static bool Poll() {
            if (_queued) { _queued = false; return true; }
            GameRunner runner = GameRunner.Instance;
            if (runner == null) return false;
            PlayerCommandSource input = runner.Input;
            bool enabled = input != null && input.Enabled;
            if (!Gate(runner.Paused, enabled, enabled && input.CursorLocked)) return false;
            ButtonControl c = Control(Keyboard.current);
            return c != null && c.wasPressedThisFrame;
        }

        /// <summary>The gameplay context as a pure predicate.</summary>
        public static bool Gate(bool paused, bool inputEnabled, bool cursorLocked) { return !paused && inputEnabled && cursorLocked; }

        /// <summary>The cached control for the key bound to "inspect",
        /// refreshed only when the keyboard or the bound key changes; null
        /// when the key has no control on the keyboard.</summary>
        public static ButtonControl Control(Keyboard keyboard) { if (keyboard == null) return null; Key key = KeyBindings.Get("inspect"); if (!ReferenceEquals(keyboard, _keyboard) || key != _key) { _keyboard = keyboard; _key = key; try { _control = KeyBindings.ControlFor(key, keyboard); } catch (System.ArgumentOutOfRangeException) { _control = null; } } return _control; }
        /// <summary>Forces the next Poll to return true.</summary>
        public static void PressForTests() { _queued = true; }
        /// <summary>Clears the cached control and any queued press.</summary>
        public static void ResetState() { _keyboard = null; _key = Key.None; _control = null; _queued = false; }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOnLoad() { ResetState(); }
    }
}
