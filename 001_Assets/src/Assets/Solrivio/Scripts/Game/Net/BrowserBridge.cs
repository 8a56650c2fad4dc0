using UnityEngine;

namespace Solrivio.Game.Net
{
    /// <summary>
    /// What a browser page does for the game: the clipboard and the pointer lock. Outside a
    /// browser the engine's own clipboard serves, and the pointer lock is the cursor's.
    /// </summary>
    public static class BrowserBridge
    {
        /// <summary>Copies the text; false when there is nothing to copy.</summary>
        public static bool CopyToClipboard(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            GUIUtility.systemCopyBuffer = text;
            return true;
        }

        /// <summary>Whether the page holds the pointer: the cursor's lock outside a browser.</summary>
        public static bool PointerLockHeld()
        {
            return Cursor.lockState == CursorLockMode.Locked;
        }

        /// <summary>
        /// The lock the game may count on: a touch screen has no pointer to lock, otherwise the
        /// cursor must be locked and the page must really hold it.
        /// </summary>
        public static bool EffectivePointerLock(bool locked, bool touch, bool held)
        {
            return touch || (locked && held);
        }
    }
}
