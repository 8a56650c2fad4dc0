using UnityEngine;
using UnityEngine.EventSystems;

namespace Solrivio.Game
{
    /// <summary>
    /// Datum 2: keeps the gamepad-selected control of a scroller on screen while the
    /// selection moves, so a Down press no longer walks focus off the viewport.
    ///
    /// Watches <see cref="EventSystem.currentSelectedGameObject"/> rather than wrapping
    /// the chooser, and acts only when the selection changes to a control inside the
    /// scroller's content.
    ///
    /// Selections not made by navigation are deliberately left alone: scrolling a list
    /// under the mouse is jarring, so a <see cref="UiButton"/> must be nav-selected
    /// (<see cref="UiButton.SelectedByKeyboard"/>) before it scrolls.
    /// </summary>
    public sealed class UiScrollFollow : MonoBehaviour
    {
        /// <summary>The scroller whose content the selection belongs to.</summary>
        [System.NonSerialized]
        public MenuScroll Scroll;

        private GameObject _lastSelected;

        private void LateUpdate()
        {
            EventSystem system = EventSystem.current;
            GameObject selected = system != null ? system.currentSelectedGameObject : null;
            if (selected == _lastSelected) return;
            _lastSelected = selected;
            if (selected == null || Scroll == null || Scroll.Content == null) return;
            if (!selected.transform.IsChildOf(Scroll.Content)) return;
            UiButton button = selected.GetComponent<UiButton>();
            if (button != null && !button.SelectedByKeyboard) return;
            Scroll.ScrollIntoView(selected.transform as RectTransform, 8f);
        }

        private void OnRectTransformDimensionsChange()
        {
            if (Scroll != null) Scroll.Refresh();
        }
    }
}
