// Stand-in for TextMesh Pro's input field (TMPro): it keeps its text and focus as TMP's field does
// (focus arrives at the LateUpdate after ActivateInputField; Enter submits, Escape cancels), and
// raises its events. Characters are typed only through its text.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, ISubmitHandler
    {
        public enum ContentType
        {
            Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom,
        }

        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        private string _text = "";
        private string _originalText = "";
        private bool _activateNext;
        private int _characterLimit;
        private TMP_Text _textComponent;

        public RectTransform textViewport { get; set; }
        public Graphic placeholder { get; set; }

        // The text the field shows (stars for a password); the placeholder shows while it is empty.
        public TMP_Text textComponent
        {
            get { return _textComponent; }
            set { _textComponent = value; Show(); }
        }
        public ContentType contentType { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public bool isFocused { get; private set; }
        public int caretPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public int characterLimit
        {
            get { return _characterLimit; }
            set { _characterLimit = Mathf.Max(0, value); SetText(_text); }
        }

        public string text
        {
            get { return _text; }
            set { SetText(value); }
        }

        private void SetText(string value)
        {
            value = value ?? "";
            if (_characterLimit > 0 && value.Length > _characterLimit) value = value.Substring(0, _characterLimit);
            if (_text == value) return;
            _text = value;
            caretPosition = selectionAnchorPosition = selectionFocusPosition = Mathf.Min(caretPosition, value.Length);
            Show();
            onValueChanged.Invoke(value);
        }

        private void Show()
        {
            if (_textComponent != null) _textComponent.text = contentType == ContentType.Password ? new string('*', _text.Length) : _text;
            if (placeholder != null) placeholder.enabled = _text.Length == 0;
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            _activateNext = true;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            _activateNext = false;
            if (!isFocused) return;
            isFocused = false;
            if (clearSelection) selectionAnchorPosition = selectionFocusPosition = caretPosition;
            onEndEdit.Invoke(_text);
        }

        protected virtual void LateUpdate()
        {
            if (_activateNext)
            {
                _activateNext = false;
                isFocused = true;
                _originalText = _text;
                caretPosition = selectionFocusPosition = _text.Length;
                selectionAnchorPosition = onFocusSelectAll ? 0 : _text.Length;
                return;
            }
            if (!isFocused) return;
            Keyboard kb = Keyboard.current;
            if (kb == null) return;
            // Enter always submits and ends editing here, since no line type is kept; a TMP field
            // set to multi-line takes Enter as a new line instead.
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                onSubmit.Invoke(_text);
                DeactivateInputField();
            }
            else if (kb.escapeKey.wasPressedThisFrame)
            {
                SetText(_originalText);
                DeactivateInputField();
            }
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(_text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(_text);
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable() && !isFocused) ActivateInputField();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }
}

namespace UnityEngine.UI
{
    // uGUI's own input field; the code only tells it apart from TMP's.
    public class InputField : Selectable
    {
    }
}
