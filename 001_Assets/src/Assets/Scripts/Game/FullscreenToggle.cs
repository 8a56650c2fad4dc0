using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Solrivio.Game {
    /// <summary>
    /// title: F11 fullscreen toggle
    /// summary: F11 or Alt+Enter switches the display mode through SettingsCatalog.Find("solrivio.display.mode"), so the change is saved like any other setting. Not installed on WebGL.
    /// </summary>
    public sealed class FullscreenToggle : MonoBehaviour {
        static FullscreenToggle _instance;

        /// <summary>Raised after every toggle, once the new mode has been written and saved.</summary>
        public static event Action Toggled;

        /// <summary>Most frames waited for the field to regain focus before select-all is switched back on.</summary>
        public const int KeepCaretFrames = 3;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install() {
            if (_instance != null) return;
            // Saved video and audio settings apply here first.
            VideoSettings.ApplyAtBoot();
            AudioPrefs.ApplyAtBoot();
            // Not on WebGL.
            if (Application.platform == RuntimePlatform.WebGLPlayer) return;
            var go = new GameObject("Fullscreen Toggle");
            _instance = go.AddComponent<FullscreenToggle>();
            DontDestroyOnLoad(go);
        }

        void Update() {
            var kb = Keyboard.current;
            if (kb == null) return;
            var altEnter = kb.enterKey.wasPressedThisFrame && AltHeld(kb);
            if (!kb.f11Key.wasPressedThisFrame && !altEnter) return;
            Toggle(Screen.fullScreenMode);
        }

        /// <summary>
        /// title: Alt+Enter, held
        /// summary: True while either Alt key is down. A field wants plain Enter as "go", and Alt+Enter is the window toggle -- the two must not fire together.
        /// </summary>
        public static bool AltHeld(Keyboard kb) => kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);

        /// <summary>
        /// title: Page-level Enter
        /// summary: True on a plain Enter or numpad Enter press. Alt+Enter does not count, because it is the fullscreen toggle.
        /// </summary>
        public static bool PageEnterPressed(Keyboard kb) {
            if (kb == null) return false;
            return IsPageEnter(kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame, AltHeld(kb));
        }

        /// <summary>The rule PageEnterPressed applies, taken apart so a test can drive it with a plain bool.</summary>
        public static bool IsPageEnter(bool enterPressed, bool altHeld) => enterPressed && !altHeld;

        /// <summary>
        /// title: Field submit, minus the toggle
        /// summary: An onSubmit wrapper for a field. A fullscreen toggle is not a confirmation, so on Alt+Enter the callback does not run and the field is reactivated instead.
        /// </summary>
        public static UnityAction<string> GuardBoxSubmit(TMP_InputField field, Action<string> onSubmit) =>
            GuardBoxSubmit(field, onSubmit, () => AltHeld(Keyboard.current));

        /// <summary>The same rule with the keyboard injected, so an editor test can drive it on a field that is not selected.</summary>
        public static UnityAction<string> GuardBoxSubmit(TMP_InputField field, Action<string> onSubmit, Func<bool> altHeld) => value => {
            if (altHeld != null && altHeld()) {
                if (field != null && Application.isPlaying) ReactivateKeepingCaret(field);
                return;
            }
            onSubmit?.Invoke(value);
        };

        /// <summary>
        /// title: Caret stays put
        /// summary: TMP's ActivateInputField selects every character while onFocusSelectAll is on, so reopening mid-edit would select the whole text. Select-all is switched off for the reactivation and re-armed afterwards while playing.
        /// </summary>
        public static void ReactivateKeepingCaret(TMP_InputField field) {
            if (field == null) return;
            var selectAll = field.onFocusSelectAll;
            field.onFocusSelectAll = false;
            field.ActivateInputField();
            if (selectAll && Application.isPlaying) field.StartCoroutine(SelectAllOnFocusAgain(field));
        }

        /// <summary>
        /// title: Select-all, re-armed
        /// summary: Waits at least one frame, then until the field is focused again or KeepCaretFrames have passed, and switches select-all back on.
        /// </summary>
        public static IEnumerator SelectAllOnFocusAgain(TMP_InputField field) {
            var frames = 0;
            do { yield return null; frames++; } while (field != null && !field.isFocused && frames < KeepCaretFrames);
            if (field != null) field.onFocusSelectAll = true;
        }

        /// <summary>
        /// title: The toggle, named
        /// summary: Writes DisplaySettings.ToggledMode of the live mode through the catalog setting, saves prefs and raises Toggled.
        /// </summary>
        public static void Toggle(FullScreenMode live) {
            var def = SettingsCatalog.Find("solrivio.display.mode");
            if (def == null) return;
            def.Write((float)DisplaySettings.ToggledMode(live));
            Prefs.Save();
            Toggled?.Invoke();
        }
    }
}
