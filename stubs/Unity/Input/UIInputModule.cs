// Stand-in for Unity's Input System UI module (UnityEngine.InputSystem.UI): its navigate and submit
// actions read the keyboard's default UI bindings on a desktop (arrows and WASD, Enter), and each
// frame it sends the selected object the move and submit events they make.
// There is no pointer raycasting.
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

        // The keys of the action held now.
        internal bool Held(Key key)
        {
            Keyboard kb = Keyboard.current;
            return kb != null && _keys.Contains(key) && kb[key].isPressed;
        }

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
        private InputAction _submit;

        public InputActionReference move { get; set; }

        protected override void Awake()
        {
            base.Awake();
            var navigate = new InputAction("Navigate");
            navigate.AddKeys(Key.UpArrow, Key.DownArrow, Key.LeftArrow, Key.RightArrow, Key.W, Key.A, Key.S, Key.D);
            move = new InputActionReference(navigate);
            _submit = new InputAction("Submit");
            _submit.AddKeys(Key.Enter, Key.NumpadEnter);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (move != null && move.action != null) move.action.Enable();
            _submit.Enable();
        }

        protected override void OnDisable()
        {
            if (move != null && move.action != null) move.action.Disable();
            _submit.Disable();
            base.OnDisable();
        }

        /// <summary>
        /// Only move and submit events reach the selected object here; Unity's module also raises
        /// cancel, pointer and scroll events, which this stub never sends.
        /// </summary>
        public override void Process()
        {
            EventSystem system = GetComponent<EventSystem>();
            if (system == null || !system.sendNavigationEvents) return;
            GameObject selected = system.currentSelectedGameObject;
            if (selected == null) return;
            InputAction navigate = move != null ? move.action : null;
            // A move is sent only on the frame a navigate key goes down, so a held key gives one
            // event; Unity's module keeps repeating the move while the input is held.
            if (navigate != null && navigate.WasPressedThisFrame())
            {
                float x = (Held(navigate, Key.RightArrow, Key.D) ? 1f : 0f) - (Held(navigate, Key.LeftArrow, Key.A) ? 1f : 0f);
                float y = (Held(navigate, Key.UpArrow, Key.W) ? 1f : 0f) - (Held(navigate, Key.DownArrow, Key.S) ? 1f : 0f);
                var axis = new AxisEventData(system) { moveVector = new Vector2(x, y) };
                axis.moveDir = x == 0f && y == 0f ? MoveDirection.None
                    : Mathf.Abs(x) > Mathf.Abs(y) ? (x > 0f ? MoveDirection.Right : MoveDirection.Left)
                    : (y > 0f ? MoveDirection.Up : MoveDirection.Down);
                if (axis.moveDir != MoveDirection.None) ExecuteEvents.Execute(selected, axis, ExecuteEvents.moveHandler);
            }
            if (_submit.WasPressedThisFrame())
            {
                ExecuteEvents.Execute(system.currentSelectedGameObject, new BaseEventData(system), ExecuteEvents.submitHandler);
            }
        }

        private static bool Held(InputAction action, Key a, Key b) { return action.Held(a) || action.Held(b); }
    }
}
