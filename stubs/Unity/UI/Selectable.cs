// Stand-in for Unity's uGUI selectables (UnityEngine.UI): selection, pointer and navigation state,
// with the events invoked as in Unity; the visual transition draws nothing.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
        };
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler,
        IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        private static readonly List<Selectable> s_selectables = new List<Selectable>();

        private bool _interactable = true;
        private bool _pointerInside, _pointerDown, _hasSelection;

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }

        public bool interactable
        {
            get { return _interactable; }
            set
            {
                if (_interactable == value) return;
                _interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
                OnSetProperty();
            }
        }

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (_pointerDown) return SelectionState.Pressed;
                if (_hasSelection) return SelectionState.Selected;
                if (_pointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        // Interactable, and no CanvasGroup above it (up to one ignoring its parents) forbids it.
        public virtual bool IsInteractable()
        {
            if (!_interactable) return false;
            Transform t = transform;
            while (t != null)
            {
                CanvasGroup[] groups = t.GetComponents<CanvasGroup>();
                bool stop = false;
                for (int i = 0; i < groups.Length; i++)
                {
                    if (!groups[i].enabled) continue;
                    if (!groups[i].interactable) return false;
                    stop |= groups[i].ignoreParentGroups;
                }
                if (stop) break;
                t = t.parent;
            }
            return true;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_selectables.Add(this);
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
            {
                _hasSelection = true;
            }
            DoStateTransition(currentSelectionState, true);
        }

        protected override void OnDisable()
        {
            s_selectables.Remove(this);
            InstantClearState();
            base.OnDisable();
        }

        private void OnSetProperty() { DoStateTransition(currentSelectionState, false); }

        protected virtual void InstantClearState()
        {
            _pointerInside = false;
            _pointerDown = false;
            _hasSelection = false;
        }

        // The look of a state; nothing is drawn.
        protected virtual void DoStateTransition(SelectionState state, bool instant) { }

        public virtual void Select()
        {
            EventSystem system = EventSystem.current;
            if (system == null || system.alreadySelecting) return;
            system.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }
            _pointerDown = true;
            OnSetProperty();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            _pointerDown = false;
            OnSetProperty();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            _pointerInside = true;
            OnSetProperty();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            _pointerInside = false;
            OnSetProperty();
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            _hasSelection = true;
            OnSetProperty();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            _hasSelection = false;
            OnSetProperty();
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next = null;
            switch (eventData.moveDir)
            {
                case MoveDirection.Left: next = FindSelectableOnLeft(); break;
                case MoveDirection.Right: next = FindSelectableOnRight(); break;
                case MoveDirection.Up: next = FindSelectableOnUp(); break;
                case MoveDirection.Down: next = FindSelectableOnDown(); break;
            }
            if (next != null && next.IsActive())
            {
                eventData.selectedObject = next.gameObject;
            }
        }

        public virtual Selectable FindSelectableOnLeft() { return FindSelectable(Vector3.left); }
        public virtual Selectable FindSelectableOnRight() { return FindSelectable(Vector3.right); }
        public virtual Selectable FindSelectableOnUp() { return FindSelectable(Vector3.up); }
        public virtual Selectable FindSelectableOnDown() { return FindSelectable(Vector3.down); }

        // Automatic navigation: the nearest interactable selectable whose centre lies in the
        // direction, scored as Unity does (along the direction over the squared distance).
        private Selectable FindSelectable(Vector3 dir)
        {
            // Distances run from this selectable's centre; Unity measures from the point on its
            // own rect's edge that faces the direction, so with wide or tall rects the pick can
            // differ.
            Vector3 from = Centre(this);
            float best = 0f;
            Selectable bestPick = null;
            for (int i = 0; i < s_selectables.Count; i++)
            {
                Selectable sel = s_selectables[i];
                if (sel == null || sel == this || !sel.IsInteractable() || !sel.isActiveAndEnabled) continue;
                Vector3 v = Centre(sel) - from;
                float dot = Vector3.Dot(dir, v);
                if (dot <= 0f) continue;
                float score = dot / v.sqrMagnitude;
                if (score > best)
                {
                    best = score;
                    bestPick = sel;
                }
            }
            return bestPick;
        }

        private static Vector3 Centre(Selectable s)
        {
            RectTransform rt = s.transform as RectTransform;
            if (rt == null) return s.transform.position;
            return rt.TransformPoint(rt.rect.center);
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
            if (!IsActive() || !IsInteractable()) return;
            DoStateTransition(SelectionState.Pressed, false);
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public class SliderEvent : UnityEvent<float> { }

        private float _min, _max = 1f, _value;
        private bool _whole;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue { get { return _min; } set { _min = value; Set(_value); } }
        public float maxValue { get { return _max; } set { _max = value; Set(_value); } }
        public bool wholeNumbers { get { return _whole; } set { _whole = value; Set(_value); } }

        public virtual float value { get { return _value; } set { Set(value); } }

        public float normalizedValue
        {
            get { return Mathf.Approximately(_min, _max) ? 0f : Mathf.InverseLerp(_min, _max, value); }
            set { this.value = Mathf.Lerp(_min, _max, value); }
        }

        public virtual void SetValueWithoutNotify(float input) { Set(input, false); }

        private float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, _min, _max);
            return _whole ? Mathf.Round(v) : v;
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float v = ClampValue(input);
            if (_value == v) return;
            _value = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }

        // The fill and handle follow the value through their anchors, as in Unity.
        private void UpdateVisuals()
        {
            int axis = direction == Direction.LeftToRight || direction == Direction.RightToLeft ? 0 : 1;
            bool reverse = direction == Direction.RightToLeft || direction == Direction.TopToBottom;
            float n = normalizedValue;
            if (fillRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (reverse) min[axis] = 1f - n; else max[axis] = n;
                fillRect.anchorMin = min;
                fillRect.anchorMax = max;
            }
            if (handleRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                min[axis] = max[axis] = reverse ? 1f - n : n;
                handleRect.anchorMin = min;
                handleRect.anchorMax = max;
            }
        }

        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
            {
                base.OnMove(eventData);
                return;
            }
            bool horizontal = direction == Direction.LeftToRight || direction == Direction.RightToLeft;
            bool reverse = direction == Direction.RightToLeft || direction == Direction.TopToBottom;
            float step = _whole ? 1f : (_max - _min) * 0.1f;
            int sign = 0;
            switch (eventData.moveDir)
            {
                // Slider does not override the FindSelectableOn methods here, so a horizontal
                // slider with a neighbour on that side moves the selection away; in Unity,
                // automatic navigation along a slider's own axis finds nothing, so left and right
                // always change a horizontal slider's value.
                case MoveDirection.Left: if (horizontal && FindSelectableOnLeft() == null) sign = reverse ? 1 : -1; break;
                case MoveDirection.Right: if (horizontal && FindSelectableOnRight() == null) sign = reverse ? -1 : 1; break;
                case MoveDirection.Up: if (!horizontal && FindSelectableOnUp() == null) sign = reverse ? -1 : 1; break;
                case MoveDirection.Down: if (!horizontal && FindSelectableOnDown() == null) sign = reverse ? 1 : -1; break;
            }
            if (sign == 0) base.OnMove(eventData);
            else Set(value + sign * step);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public class ScrollEvent : UnityEvent<float> { }

        private float _value;

        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        /// <summary>
        /// Not clamped in this stub, and neither size nor value moves handleRect; Unity clamps size
        /// to 0–1 and sets the handle's anchors from value and size.
        /// </summary>
        public float size { get; set; } = 0.2f;
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float value
        {
            get { return _value; }
            set
            {
                float v = Mathf.Clamp01(value);
                if (_value == v) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(float input) { _value = Mathf.Clamp01(input); }
    }

    // Keeps its content inside the viewport (when clamped), keeps its scrollbars on the content's
    // place and raises onValueChanged when the content moves, each LateUpdate as in Unity.
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Scrollbar _vertical;
        private Vector2 _lastPosition = new Vector2(float.NaN, float.NaN);

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// Kept but never read here; Unity's AutoHide settings hide the scrollbar while the content
        /// fits the viewport.
        /// </summary>
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        public Scrollbar verticalScrollbar
        {
            get { return _vertical; }
            set
            {
                if (_vertical != null) _vertical.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                _vertical = value;
                if (_vertical != null) _vertical.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        public void StopMovement() { velocity = Vector2.zero; }

        private RectTransform View => viewport != null ? viewport : transform as RectTransform;

        // The content's rect in the viewport's space.
        private Rect ContentInView()
        {
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector3 a = View.InverseTransformPoint(corners[0]);
            Vector3 b = View.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        // 0 at the bottom of the content, 1 at its top.
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null || View == null) return 0f;
                Rect c = ContentInView(), v = View.rect;
                if (c.height <= v.height) return v.yMin > c.yMin ? 1f : 0f;
                return (v.yMin - c.yMin) / (c.height - v.height);
            }
            set { SetVerticalNormalizedPosition(value); }
        }

        private void SetVerticalNormalizedPosition(float value)
        {
            if (content == null || View == null) return;
            Rect c = ContentInView(), v = View.rect;
            float hidden = c.height - v.height;
            float wantMin = v.yMin - value * hidden;
            Vector2 p = content.anchoredPosition;
            content.anchoredPosition = new Vector2(p.x, p.y + (wantMin - c.yMin) / Mathf.Max(1e-6f, content.lossyScale.y / View.lossyScale.y));
        }

        protected virtual void LateUpdate()
        {
            if (content == null || View == null) return;
            // Only Clamped movement on the vertical axis is enforced, and velocity never moves the
            // content; in Unity, Elastic pulls overshooting content back and inertia carries it on
            // after a drag.
            if (movementType == MovementType.Clamped && vertical)
            {
                Rect c = ContentInView(), v = View.rect;
                // Content shorter than the viewport is aligned with the viewport's top here; Unity
                // places such content according to the content's pivot.
                float shift = c.height <= v.height ? v.yMax - c.yMax
                    : c.yMin > v.yMin ? v.yMin - c.yMin
                    : c.yMax < v.yMax ? v.yMax - c.yMax
                    : 0f;
                if (shift != 0f) content.anchoredPosition += new Vector2(0f, shift);
            }
            Vector2 now = content.anchoredPosition;
            if (now == _lastPosition) return;
            _lastPosition = now;
            Rect cv = ContentInView(), vv = View.rect;
            if (_vertical != null)
            {
                _vertical.size = cv.height > 0f ? Mathf.Clamp01(vv.height / cv.height) : 1f;
                _vertical.SetValueWithoutNotify(verticalNormalizedPosition);
            }
            onValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
        }
    }

    /// <summary>
    /// Empty in this stub, so nothing is clipped; Unity's RectMask2D clips the graphics under it to
    /// its rect.
    /// </summary>
    public class RectMask2D : UIBehaviour
    {
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        private AspectMode _mode;
        private float _ratio = 1f;

        public AspectMode aspectMode { get { return _mode; } set { _mode = value; UpdateRect(); } }
        public float aspectRatio { get { return _ratio; } set { _ratio = value; UpdateRect(); } }

        /// <summary>
        /// The rect is fitted only here and when the mode or ratio is set; Unity's fitter also
        /// refits whenever its own rect changes size.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateRect();
        }

        // Sizes the rect to the ratio, as Unity's fitter does.
        private void UpdateRect()
        {
            RectTransform rt = transform as RectTransform;
            if (!IsActive() || rt == null || _ratio <= 0f) return;
            Rect r = rt.rect;
            switch (_mode)
            {
                case AspectMode.WidthControlsHeight:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, r.width / _ratio);
                    break;
                case AspectMode.HeightControlsWidth:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, r.height * _ratio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    RectTransform parent = rt.parent as RectTransform;
                    if (parent == null) break;
                    Vector2 p = parent.rect.size;
                    Vector2 size = p;
                    bool fitWidth = p.y * _ratio < p.x;
                    if (fitWidth == (_mode == AspectMode.FitInParent)) size.x = p.y * _ratio;
                    else size.y = p.x / _ratio;
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = size - p;
                    break;
            }
        }
    }
}
