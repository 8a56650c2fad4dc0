using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace Solrivio.Game
{
    /// <summary>
    /// Turns a catalogue entry into the keys and mouse buttons it uses. Bound actions are read from
    /// <see cref="KeyBindings"/>. Fixed entries are read from their printed labels.
    /// </summary>
    public static class KeyboardMapKeys
    {
        // Printed label to key. Built on first use.
        private static Dictionary<string, Key> _byLabel;

        /// <summary>
        /// Fills <paramref name="into"/> with the keys <paramref name="controlId"/> uses and returns the
        /// mouse buttons it uses.
        /// </summary>
        public static KeyboardMapMouse Resolve(string controlId, List<Key> into)
        {
            into.Clear();
            KeyboardMapMouse mouse = KeyboardMapMouse.None;
            if (controlId == null)
                return mouse;

            string[] bindings = ControlsCatalog.BindingIds(controlId);
            if (bindings != null)
            {
                for (int i = 0; i < bindings.Length; i++)
                {
                    Key key = KeyBindings.Get(bindings[i]);
                    if (key != Key.None)
                        AddOnce(into, key);
                    else
                        mouse |= MouseFor(KeyBindings.Label(bindings[i]));
                }
                return mouse;
            }

            ControlEntry entry = ControlsCatalog.Find(controlId);
            if (entry.Keys == null)
                return mouse;
            for (int i = 0; i < entry.Keys.Length; i++)
                mouse |= ResolveLabel(entry.Keys[i], into);
            return mouse;
        }

        /// <summary>
        /// Adds the keys one printed label names to <paramref name="into"/>. A range of digits such as
        /// "1 - 4" adds each digit. A mouse label adds nothing and is returned instead.
        /// </summary>
        public static KeyboardMapMouse ResolveLabel(string label, List<Key> into)
        {
            if (string.IsNullOrEmpty(label))
                return KeyboardMapMouse.None;

            KeyboardMapMouse mouse = MouseFor(label);
            if (mouse != KeyboardMapMouse.None)
                return mouse;

            if (DigitRange(label, out int from, out int to))
            {
                for (int d = from; d <= to; d++)
                    AddOnce(into, DigitKey(d));
                return KeyboardMapMouse.None;
            }

            Key key = KeyForLabel(label);
            if (key != Key.None)
                AddOnce(into, key);
            return KeyboardMapMouse.None;
        }

        /// <summary>The mouse button a printed label names, or none.</summary>
        public static KeyboardMapMouse MouseFor(string label)
        {
            if (label == "LMB")
                return KeyboardMapMouse.Left;
            if (label == "RMB")
                return KeyboardMapMouse.Right;
            if (label == "WHEEL")
                return KeyboardMapMouse.Wheel;
            return KeyboardMapMouse.None;
        }

        /// <summary>The key printed as <paramref name="label"/>, or <see cref="Key.None"/>.</summary>
        public static Key KeyForLabel(string label)
        {
            if (string.IsNullOrEmpty(label))
                return Key.None;
            if (_byLabel == null)
                _byLabel = BuildLabels();
            if (!_byLabel.TryGetValue(label, out Key key))
                return Key.None;
            return key;
        }

        // Reads "a - b" where a and b are single digits and a is not past b.
        private static bool DigitRange(string label, out int from, out int to)
        {
            from = to = 0;
            if (label.Length != 5 || label[1] != ' ' || label[2] != '-' || label[3] != ' ')
                return false;
            if (label[0] < '0' || label[0] > '9' || label[4] < '0' || label[4] > '9')
                return false;
            from = label[0] - '0';
            to = label[4] - '0';
            return from <= to;
        }

        private static Key DigitKey(int digit)
        {
            if (digit != 0)
                return Key.Digit1 + (digit - 1);
            return Key.Digit0;
        }

        private static void AddOnce(List<Key> into, Key key)
        {
            if (!into.Contains(key))
                into.Add(key);
        }

        // Board keys first, so a label shared with an off-board key resolves to the board one.
        private static Dictionary<string, Key> BuildLabels()
        {
            var labels = new Dictionary<string, Key>(160);
            var board = KeyboardMapLook.Board;
            for (int i = 0; i < board.Length; i++)
            {
                Key key = board[i].Key;
                string label = KeyBindings.LabelFor(key);
                if (label.Length > 0 && !labels.ContainsKey(label))
                    labels.Add(label, key);
            }

            Array values = Enum.GetValues(typeof(Key));
            for (int i = 0; i < values.Length; i++)
            {
                Key key = (Key)values.GetValue(i);
                if (key == Key.None)
                    continue;
                string label = KeyBindings.LabelFor(key);
                if (label.Length > 0 && !labels.ContainsKey(label))
                    labels.Add(label, key);
            }
            return labels;
        }
    }
}
