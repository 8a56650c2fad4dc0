// Stand-in for Unity's UnityEngine.EventSystems: the event system keeps the selection and sends
// select/deselect to the handlers on the GameObjects; input modules hold their settings.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_systems = new List<EventSystem>();
        private GameObject _selected;
        private bool _selecting;

        public static EventSystem current
        {
            get
            {
                s_systems.RemoveAll(e => e == null);
                return s_systems.Count > 0 ? s_systems[0] : null;
            }
        }

        public bool sendNavigationEvents { get; set; } = true;

        public GameObject currentSelectedGameObject => _selected;

        public BaseInputModule currentInputModule
        {
            get
            {
                BaseInputModule module = GetComponent<BaseInputModule>();
                return module != null && module.isActiveAndEnabled ? module : null;
            }
        }

        public bool alreadySelecting => _selecting;

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A call made while a selection is under way is dropped silently here, whereas Unity
            // logs an error first.
            if (_selecting || selected == _selected) return;
            _selecting = true;
            try
            {
                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.deselectHandler);
                _selected = selected;
                ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                _selecting = false;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_systems.Add(this);
        }

        // Each frame the current event system's input module sends its events.
        protected virtual void Update()
        {
            if (current != this) return;
            // Only the first BaseInputModule component counts here, used when active and enabled,
            // and it is processed without being ticked or activated, unlike Unity, which picks the
            // first supported module whose ShouldActivateModule passes.
            BaseInputModule module = currentInputModule;
            if (module != null) module.Process();
        }

        protected override void OnDisable()
        {
            s_systems.Remove(this);
            base.OnDisable();
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public abstract void Process();
    }

    public class BaseEventData
    {
        private readonly EventSystem _system;

        public BaseEventData(EventSystem eventSystem) { _system = eventSystem; }

        public GameObject selectedObject
        {
            get { return _system != null ? _system.currentSelectedGameObject : null; }
            set { if (_system != null) _system.SetSelectedGameObject(value, this); }
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public GameObject pointerEnter { get; set; }
        public InputButton button { get; set; }
    }

    public enum MoveDirection { Left, Up, Right, Down, None }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }
}
