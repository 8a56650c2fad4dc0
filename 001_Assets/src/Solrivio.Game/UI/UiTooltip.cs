using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The one line of help text under a panel. It reads <see cref="UiHelpTag"/> off whatever control
    /// is under the cursor each frame, so the text cannot disagree with what is under the pointer.
    /// <para>
    /// Keyboard focus still counts, but a focused button only counts once it was selected by
    /// the keyboard.
    /// </para>
    /// </summary>
    public sealed class UiTooltipLine : MonoBehaviour
    {
        /// <summary>The text held when nothing hovered or focused has help.</summary>
        public string Fallback;
        /// <summary>Whether the line follows the hovered or focused control.</summary>
        public bool FollowsHover = true;

        public RectTransform Rect { get; private set; }
        /// <summary>The caption's text component.</summary>
        public TextMeshProUGUI Text { get; private set; }

        /// <summary>
        /// What this caption was last handed.
        /// </summary>
        private string _shown;

        /// <summary>What this caption was last handed, or empty when it has been cleared.</summary>
        public string Shown { get { return _shown ?? ""; } }

        public static UiTooltipLine Create(MenuUi ui, RectTransform parent, string name)
        {
            var rt = ui.MakeGroup(parent, "Tooltip " + name);
            var line = rt.gameObject.AddComponent<UiTooltipLine>();
            line.Rect = rt;
            line.Text = ui.MakeText(rt, "Text", 18f, TextAlignmentOptions.Center, UiTheme.TextDim, "");
            line.Text.characterSpacing = 8f;
            line.Text.fontStyle = FontStyles.UpperCase;
            // Captions wrap, and extra lines overflow the rect rather than being cut.
            line.Text.textWrappingMode = TextWrappingModes.Normal;
            line.Text.overflowMode = TextOverflowModes.Overflow;
            MenuUi.Stretch(line.Text.rectTransform);
            return line;
        }

        /// <summary>
        /// Sets the text held when no hovered or focused control has help, and refreshes.
        /// </summary>
        public void Show(string text)
        {
            Fallback = text;
            Refresh();
        }

        /// <summary>
        /// The help from whatever is under the cursor, then keyboard focus.
        /// </summary>
        public static string CurrentHelp()
        {
            var tag = UiHelpTag.Hovered;
            if (tag != null) return tag.Help;
            var es = EventSystem.current;
            var selected = es != null ? es.currentSelectedGameObject : null;
            if (selected == null || !selected.activeInHierarchy) return null;
            // A button counts as focus only when the keyboard selected it.
            var owner = selected.GetComponent<UiButton>();
            if (owner != null && !owner.SelectedByKeyboard) return null;
            var focusedTag = selected.GetComponentInParent<UiHelpTag>();
            return focusedTag != null ? focusedTag.Help : null;
        }

        /// <summary>
        /// Shows the current hover/focus help, or the fallback when there is none. Only writes
        /// the text when it changes.
        /// </summary>
        public void Refresh()
        {
            var selected = FollowsHover ? CurrentHelp() : null;
            var next = selected ?? Fallback ?? "";
            if (ReferenceEquals(next, _shown) || next == _shown)
                return;
            _shown = next;
            if (Text != null) Text.SetText(next);
        }

        private void Update()
        {
            Refresh();
        }
    }
}
