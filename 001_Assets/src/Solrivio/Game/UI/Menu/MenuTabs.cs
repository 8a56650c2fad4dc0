using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Solrivio.Game
{
    /// <summary>
    /// A horizontal tab bar: equal-width tab buttons over the bar's rect, one chosen tab
    /// marked by a sliding indicator.
    ///
    /// The widget only handles selection state, notification and the indicator's positioning;
    /// what happens to the panels behind a tab change is the caller's decision.
    /// </summary>
    public sealed class MenuTabs
    {
        // ===================================================================================
        // Content
        // ===================================================================================

        public RectTransform Rect;          // the bar's footprint (panel rect)
        public MenuButton[] Tabs;           // one per tab
        public string[] Labels;
        public Action<int> OnChange;        // fired when a notifying selection changes the tab
        public MenuKeycap PrevKey;          // optional "Q" keycap for the previous tab
        public MenuKeycap NextKey;          // optional "E" keycap for the next tab
        public int Index = -1;             // the chosen tab, -1 until one is chosen

        public UiSlideIndicator Indicator; // the chosen tab's slide-in accent rule

        /// <summary>
        /// Picks <paramref name="index"/> (clamped). Selection state and the indicator are
        /// always updated; <paramref name="notify"/> additionally fires <see cref="OnChange"/>
        /// when the tab really changed, and <paramref name="player"/> plays the switch cue.
        /// </summary>
        private void Choose(int index, bool notify, bool player)
        {
            if (Labels == null || Labels.Length == 0)
            {
                return;
            }

            int clamped = Mathf.Clamp(index, 0, Labels.Length - 1);
            bool changed = clamped != Index;
            Index = clamped;

            if (Tabs != null)
            {
                for (int i = 0; i < Tabs.Length; i++)
                {
                    MenuUi.SetChosen(Tabs[i], i == Index);
                }
            }

            if (Indicator != null && Tabs != null && Index < Tabs.Length)
            {
                Indicator.MoveToCentre((Index + 0.5f) / Tabs.Length, MenuUi.IndicatorWidth(Tabs[Index].Label), !notify);
            }

            // Player picks only — SetTab rebuilds must stay silent.
            if (player && changed)
            {
                UiFeedback.Emit(UiCue.TabSwitch, Labels.Length > 1 ? (float)Index / (Labels.Length - 1) : 0f);
            }

            if (notify && changed && OnChange != null)
            {
                OnChange(Index);
            }
        }

        /// <summary>Sets the tab; fires <see cref="OnChange"/> only when <paramref name="notify"/> is set.</summary>
        public void Select(int index, bool notify)
        {
            Choose(index, notify, false);
        }

        /// <summary>A player selection: picks the tab and fires <see cref="OnChange"/>.</summary>
        public void Pick(int index)
        {
            Choose(index, true, true);
        }

        /// <summary>Moves the selection one tab along, wrapping (Q / E).</summary>
        public void Step(int delta)
        {
            if (Labels == null || Labels.Length == 0)
            {
                return;
            }

            int count = Labels.Length;
            Pick(((Index < 0 ? 0 : Index) + (delta % count) + count) % count);
        }

        /// <summary>
        /// Q and E step between tabs on any menu page with a tab bar.
        /// Ignored while keyboard input belongs to a focused text box and while
        /// the widget is hidden. Returns true when the key stepped the selection.
        /// </summary>
        public bool HandleKeys()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || Rect == null || !Rect.gameObject.activeInHierarchy)
            {
                return false;
            }

            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            if (es != null && es.currentSelectedGameObject != null)
            {
                TMP_InputField input = es.currentSelectedGameObject.GetComponent<TMP_InputField>();
                if (input != null && input.isFocused)
                {
                    return false;
                }
            }

            if (keyboard.qKey.wasPressedThisFrame)
            {
                Step(-1);
                return true;
            }

            if (keyboard.eKey.wasPressedThisFrame)
            {
                Step(1);
                return true;
            }

            return false;
        }
    }
}
