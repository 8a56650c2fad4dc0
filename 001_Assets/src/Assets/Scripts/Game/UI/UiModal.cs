using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// A dialog over the page: a scrim that takes every click, a centred card with its title, a body the
    /// caller fills and a footer of buttons. Back dismisses it (the cancel path), a footer action closes it.
    /// </summary>
    public sealed class UiModal : IUiModal
    {
        public const float TitleTop = 28f;
        public const float TitleHeight = 48f;
        public const float Side = 32f;
        public const float FooterHeight = 56f;
        public const float ButtonWidth = 240f;
        public const float ButtonGap = 16f;

        public MenuUi Ui { get; private set; }
        /// <summary>The modal's whole layer: the scrim and the card.</summary>
        public RectTransform Root { get; private set; }
        /// <summary>The card.</summary>
        public RectTransform Rect { get; private set; }
        public RectTransform Body { get; private set; }
        public TextMeshProUGUI Title { get; private set; }
        public bool IsOpen { get; private set; }
        /// <summary>Runs once, after the modal closed by any path.</summary>
        public Action OnClosed;
        /// <summary>What Enter presses, and what takes focus first.</summary>
        public MenuButton DefaultButton;
        public MenuButton ConfirmButton { get; private set; }
        public MenuButton CancelButton { get; private set; }

        /// <summary>Seconds left before a countdown modal reverts; negative when it has none.</summary>
        public float SecondsLeft { get; private set; } = -1f;

        Action _onCancel;
        string _cancelLabel;
        RectTransform _footer;
        int _buttons;

        public static UiModal Open(MenuUi ui, string name, string title, Vector2 size)
        {
            if (ui == null) return null;
            var m = new UiModal { Ui = ui };
            m.Root = ui.MakeGroup(ui.ModalLayer, "Modal " + name);
            Image scrim = ui.MakeImage(m.Root, "Scrim", UiTheme.Scrim, true);
            MenuUi.Stretch(scrim.rectTransform);
            m.Rect = ui.MakeGroup(m.Root, "Card");
            MenuUi.At(m.Rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, size);
            m.Rect.pivot = new Vector2(0.5f, 0.5f);
            m.Rect.anchoredPosition = Vector2.zero;
            Image shadow = ui.MakeImage(m.Rect, "Shadow", new Color(0f, 0f, 0f, 0.5f), false);
            UiSprites.Apply(shadow, UiSprites.SoftShadow);
            Image background = ui.MakeImage(m.Rect, "Background", UiTheme.PanelRaised, true);
            UiSprites.Apply(background, UiSprites.Rounded(UiTheme.RadiusPanel));
            Image outline = ui.MakeImage(m.Rect, "Outline", UiTheme.StrokeStrong, false);
            UiSprites.Apply(outline, UiSprites.RoundedOutline(UiTheme.RadiusPanel, 1f));
            m.Title = ui.MakeDisplayText(m.Rect, "Title", 30f, TextAlignmentOptions.Left, UiTheme.Text, title);
            MenuUi.Row(m.Title.rectTransform, TitleTop, TitleHeight, Side);
            m.Body = ui.MakeGroup(m.Rect, "Body");
            m.Body.offsetMin = new Vector2(Side, Side + FooterHeight + 16f);
            m.Body.offsetMax = new Vector2(-Side, -(TitleTop + TitleHeight + 16f));
            m._footer = ui.MakeGroup(m.Rect, "Footer");
            m._footer.anchorMin = Vector2.zero;
            m._footer.anchorMax = new Vector2(1f, 0f);
            m._footer.pivot = new Vector2(0.5f, 0f);
            m._footer.offsetMin = new Vector2(Side, Side);
            m._footer.offsetMax = new Vector2(-Side, Side + FooterHeight);
            var driver = m.Root.gameObject.AddComponent<UiModalDriver>();
            driver.Modal = m;
            m.IsOpen = true;
            ui.AddModal(m);
            MenuUi.ClearSelection();
            UiFeedback.Emit(UiCue.ModalOpen);
            return m;
        }

        /// <summary>Ask a question: the confirm button runs onConfirm, cancel and back run onCancel.</summary>
        public static UiModal Confirm(MenuUi ui, string title, string body, string confirmLabel, UiButtonStyle style,
            Action onConfirm, Action onCancel)
        {
            UiModal m = Open(ui, title, title, new Vector2(800f, 380f));
            if (m == null) return null;
            TextMeshProUGUI words = ui.MakeText(m.Body, "Words", 24f, TextAlignmentOptions.TopLeft, UiTheme.TextDim, body);
            words.textWrappingMode = TextWrappingModes.Normal;
            m._onCancel = onCancel;
            m.ConfirmButton = m.AddFooterButton("Confirm", confirmLabel, style, () =>
            {
                m.Close();
                if (onConfirm != null) onConfirm();
            });
            m.CancelButton = m.AddFooterButton("Cancel", "CANCEL", UiButtonStyle.Ghost, m.Dismiss);
            m.CancelButton.ClickSound = SoundId.UiBack;
            m.DefaultButton = m.ConfirmButton;
            return m;
        }

        /// <summary>
        /// A change that reverts itself unless kept: keep runs onKeep, revert, back or the clock running
        /// out runs onRevert.
        /// </summary>
        public static UiModal Countdown(MenuUi ui, string title, string body, float seconds, string keepLabel,
            string revertLabel, Action onKeep, Action onRevert)
        {
            UiModal m = Confirm(ui, title, body, keepLabel, UiButtonStyle.Primary, onKeep, onRevert);
            if (m == null) return null;
            m._cancelLabel = revertLabel;
            m.SecondsLeft = Mathf.Max(0f, seconds);
            m.PaintCountdown();
            return m;
        }

        /// <summary>A footer button, laid from the right: the first added stands rightmost.</summary>
        public MenuButton AddFooterButton(string name, string label, UiButtonStyle style, Action onClick)
        {
            if (_footer == null) return null;
            MenuButton b = Ui.MakeButton(_footer, name, label, onClick, style);
            b.Label.alignment = TextAlignmentOptions.Center;
            MenuUi.At(b.Rect, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-_buttons * (ButtonWidth + ButtonGap), 0f), new Vector2(ButtonWidth, FooterHeight));
            _buttons++;
            return b;
        }

        /// <summary>Select the default button, so Enter and the keyboard start there.</summary>
        public void FocusDefault()
        {
            EventSystem system = EventSystem.current;
            if (system == null || DefaultButton == null || DefaultButton.Button == null) return;
            system.SetSelectedGameObject(DefaultButton.Button.gameObject);
        }

        /// <summary>Take the modal down; OnClosed runs.</summary>
        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            SecondsLeft = -1f;
            if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
            UiFeedback.Emit(UiCue.ModalClose);
            MenuUi.ClearSelection();
            Action closed = OnClosed;
            OnClosed = null;
            if (closed != null) closed();
        }

        /// <summary>The cancel path (back, Esc, the cancel button): closes and runs the cancel action.</summary>
        public void Dismiss()
        {
            if (!IsOpen) return;
            Action cancel = _onCancel;
            _onCancel = null;
            Close();
            if (cancel != null) cancel();
        }

        /// <summary>One frame of the modal's own time: the countdown, and Enter on the default button.</summary>
        public void Tick(float unscaledDt)
        {
            if (!IsOpen) return;
            if (SecondsLeft >= 0f)
            {
                int before = Mathf.CeilToInt(SecondsLeft);
                SecondsLeft = Mathf.Max(0f, SecondsLeft - unscaledDt);
                if (Mathf.CeilToInt(SecondsLeft) != before)
                {
                    UiFeedback.Emit(UiCue.CountdownTick);
                    PaintCountdown();
                }
                if (SecondsLeft <= 0f)
                {
                    Dismiss();
                    return;
                }
            }
            Keyboard kb = Keyboard.current;
            if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
                && DefaultButton != null && DefaultButton.Button != null && DefaultButton.Button.IsInteractable())
            {
                EventSystem system = EventSystem.current;
                GameObject selected = system != null ? system.currentSelectedGameObject : null;
                if (selected != null && (selected.GetComponent<TMP_InputField>() != null || UiButton.SubmittedThisFrame(selected)))
                    return;
                DefaultButton.Button.onClick.Invoke();
            }
        }

        void PaintCountdown()
        {
            if (CancelButton == null || CancelButton.Label == null || _cancelLabel == null) return;
            CancelButton.Label.SetText(_cancelLabel + " (" + Mathf.CeilToInt(SecondsLeft) + ")");
        }
    }

    /// <summary>Ticks its modal every frame on unscaled time.</summary>
    public sealed class UiModalDriver : MonoBehaviour
    {
        [NonSerialized] public UiModal Modal;

        void Update()
        {
            if (Modal != null) Modal.Tick(Time.unscaledDeltaTime);
        }
    }
}
