/*
 * Two pointer-event relays pass UI input to the SettingsScreen held in their Screen field: one
 * reports wheel scrolls and the start and end of drags on the list, the other reports presses and
 * releases on the scroll bar. Both do nothing while Screen is unset.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Solrivio.Game
{
    /// <summary>
    /// Forwards wheel scrolling and list drags of the settings list to the settings screen.
    /// </summary>
    public sealed class SettingsScrollInput : MonoBehaviour,
        IScrollHandler, IBeginDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Not serialized, so it has to be assigned from code before events can reach the screen.
        /// </summary>
        [System.NonSerialized] public SettingsScreen Screen;
        public void OnScroll(PointerEventData eventData)
        {
            if (Screen != null)
            {
                Screen.OnPointerScroll();
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (Screen != null)
            {
                Screen.OnListDrag(true);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (Screen != null)
            {
                Screen.OnListDrag(false);
            }
        }

        /// <summary>
        /// Reports the drag as ended when the object is disabled mid-drag, so the screen is not
        /// left treating the list as still held.
        /// </summary>
        private void OnDisable()
        {
            if (Screen != null)
            {
                Screen.OnListDrag(false);
            }
        }
    }

    /// <summary>
    /// Forwards presses and releases on the scroll bar to the settings screen.
    /// </summary>
    public sealed class SettingsScrollBarInput : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        [System.NonSerialized] public SettingsScreen Screen;
        public void OnPointerDown(PointerEventData eventData)
        {
            if (Screen != null)
            {
                Screen.OnScrollBarDown();
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (Screen != null)
            {
                Screen.OnScrollBarUp();
            }
        }

        /// <summary>
        /// Likewise releases the scroll bar if the object is disabled while it is pressed.
        /// </summary>
        private void OnDisable()
        {
            if (Screen != null)
            {
                Screen.OnScrollBarUp();
            }
        }
    }
}
