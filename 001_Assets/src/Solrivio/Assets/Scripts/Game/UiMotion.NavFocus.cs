using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// Keyboard/gamepad navigation focus: a presentation drives
    /// <see cref="UiNavFocus.Step"/> once per frame so a page's default
    /// Selectable is gained when the player navigates, not at page switch,
    /// making the app usable keyboard/gamepad-only.
    /// </summary>
    public sealed class UiNavFocus
    {
        private bool _armed;

        /// <summary>True between a nav press and the focus it produces: one
        /// Step arms, the next Step applies.</summary>
        public bool Armed => _armed;

        /// <summary>
        /// The focus rule as one pure predicate: a nav press while nothing owns
        /// focus, navigation events are enabled, and no modal is open.
        /// </summary>
        public static bool ShouldFocusDefault(
            bool navPressedThisFrame, bool somethingSelected,
            bool navigationEnabled, bool modalOpen) =>
            navPressedThisFrame && !somethingSelected
            && navigationEnabled && !modalOpen;

        /// <summary>
        /// One presentation's per-frame step: call in Update after any modal
        /// routing has already moved or selected this frame's focus. Returns the
        /// Selectable it focused this frame, or null: a press arms on one frame
        /// and the default is focused on the next.
        /// </summary>
        public UnityEngine.UI.Selectable Step(
            bool movePressed, EventSystem system, RectTransform root,
            bool modalOpen)
        {
            if (system == null || root == null
                || !root.gameObject.activeInHierarchy)
            {
                _armed = false;
                return null;
            }
            var somethingSelected = HasLiveSelection(system);
            var navigationEnabled = system.sendNavigationEvents;
            if (_armed)
            {
                _armed = false;
                if (!ShouldFocusDefault(
                        true, somethingSelected, navigationEnabled, modalOpen))
                    return null;
                var def = DefaultFor(root);
                if (def == null) return null;
                system.SetSelectedGameObject(def.gameObject);
                return def;
            }
            if (ShouldFocusDefault(
                    movePressed, somethingSelected, navigationEnabled, modalOpen))
                _armed = true;
            return null;
        }

        /// <summary>Drop any armed focus (a host calls this when its modal takes
        /// route ownership so it cannot fire on close).</summary>
        public void Disarm() => _armed = false;

        /// <summary>True when something active owns the event system's
        /// selection.</summary>
        public static bool HasLiveSelection(EventSystem system) =>
            system != null
            && system.currentSelectedGameObject != null
            && system.currentSelectedGameObject.activeInHierarchy;

        /// <summary>True when the event system's selection is a focused
        /// TMP_InputField.</summary>
        public static bool TextFieldHasFocus(EventSystem system)
        {
            if (system == null || system.currentSelectedGameObject == null) return false;
            var input = system.currentSelectedGameObject.GetComponent<TMP_InputField>();
            return input != null && input.isFocused;
        }

        /// <summary>
        /// True when the input module's <see cref="InputSystemUIInputModule.move"/>
        /// action is enabled and was pressed this frame.
        /// </summary>
        public static bool MovePressedThisFrame(EventSystem system)
        {
            if (system == null) return false;
            var module = system.currentInputModule as InputSystemUIInputModule;
            if (module == null)
                module = system.GetComponent<InputSystemUIInputModule>();
            if (module == null || module.move == null) return false;
            var action = module.move.action;
            return action != null && action.enabled
                && action.WasPressedThisFrame();
        }

        /// <summary>
        /// The one deterministic default Selectable for a page root: the first
        /// live <see cref="UiButtonStyle.Primary"/> UiButton in hierarchy order,
        /// else the topmost-then-leftmost live non-input Selectable. Input fields
        /// are skipped so navigation never pulls a player into text entry.
        /// </summary>
        public static UnityEngine.UI.Selectable DefaultFor(RectTransform root)
        {
            if (root == null) return null;
            ButtonBuffer.Clear();
            root.GetComponentsInChildren(false, ButtonBuffer);
            for (int i = 0; i < ButtonBuffer.Count; i++)
            {
                var b = ButtonBuffer[i];
                if (b.Style == UiButtonStyle.Primary && IsLive(b))
                {
                    ButtonBuffer.Clear();
                    return b;
                }
            }
            ButtonBuffer.Clear();
            UnityEngine.UI.Selectable best = null;
            var bestTop = float.NegativeInfinity;
            var bestLeft = float.PositiveInfinity;
            SelectableBuffer.Clear();
            root.GetComponentsInChildren(false, SelectableBuffer);
            for (int i = 0; i < SelectableBuffer.Count; i++)
            {
                var s = SelectableBuffer[i];
                if (!IsLive(s)) continue;
                if (s is TMP_InputField || s is InputField) continue;
                var rt = s.transform as RectTransform;
                if (rt == null) continue;
                rt.GetWorldCorners(Corners);
                var top = Mathf.Max(
                    Mathf.Max(Corners[0].y, Corners[1].y),
                    Mathf.Max(Corners[2].y, Corners[3].y));
                var left = Mathf.Min(
                    Mathf.Min(Corners[0].x, Corners[1].x),
                    Mathf.Min(Corners[2].x, Corners[3].x));
                var higher = top > bestTop + 0.5f;
                var samerowLeft = Mathf.Abs(top - bestTop) <= 0.5f && left < bestLeft;
                if (best == null || higher || samerowLeft)
                {
                    best = s;
                    bestTop = top;
                    bestLeft = left;
                }
            }
            SelectableBuffer.Clear();
            return best;
        }

        private static bool IsLive(UnityEngine.UI.Selectable s) =>
            s != null && s.enabled && s.gameObject.activeInHierarchy
            && s.IsInteractable();

        private static readonly List<UiButton> ButtonBuffer =
            new List<UiButton>();
        private static readonly List<UnityEngine.UI.Selectable> SelectableBuffer =
            new List<UnityEngine.UI.Selectable>();
        private static readonly Vector3[] Corners = new Vector3[4];
    }
}
