// Stand-in for Unity's Input System UI module (UnityEngine.InputSystem.UI): its navigate action
// reads the keyboard's arrow and WASD keys, the default UI bindings on a desktop.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        private readonly List<Key> _keys = new List<Key>();

        public InputAction(string name) { this.name = name; }

        public string name { get; }
        public bool enabled { get; private set; }

        public void Enable() { enabled = true; }
        public void Disable() { enabled = false; }

        internal void AddKeys(params Key[] keys) { _keys.AddRange(keys); }

        // Pressed this frame: actuated now by one of its keys, and by none at the last update.
        public bool WasPressedThisFrame()
        {
            Keyboard kb = Keyboard.current;
            if (!enabled || kb == null) return false;
            bool now = false, before = false;
            for (int i = 0; i < _keys.Count; i++)
            {
                KeyControl c = kb[_keys[i]];
                now |= c.isPressed;
                before |= c.previous;
            }
            return now && !before;
        }
    }

    public class InputActionReference
    {
        public InputActionReference(InputAction action) { this.action = action; }
        public InputAction action { get; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        public InputActionReference move { get; set; }

        protected override void Awake()
        {
            base.Awake();
            var navigate = new InputAction("Navigate");
            navigate.AddKeys(Key.UpArrow, Key.DownArrow, Key.LeftArrow, Key.RightArrow, Key.W, Key.A, Key.S, Key.D);
            move = new InputActionReference(navigate);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (move != null && move.action != null) move.action.Enable();
        }

        protected override void OnDisable()
        {
            if (move != null && move.action != null) move.action.Disable();
            base.OnDisable();
        }
    }
}
