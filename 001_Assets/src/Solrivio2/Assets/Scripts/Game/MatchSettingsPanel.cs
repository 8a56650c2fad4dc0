using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Solrivio.Sim;

namespace Solrivio.Game
{
    public sealed class MatchSettingsRow
    {
        public RectTransform   Rect;
        public TextMeshProUGUI Label;
        public TextMeshProUGUI Value;
        public MenuButton      Prev, Next;
        public Image           PrevChevron;
        public Image           NextChevron;
        public MenuOptionRow   Stepper;
        public MenuToggle      Toggle;
        public MenuSegmented   Segmented;
        public string[] Options;
        public Image    MarkDot;
        public Action<int> OnChange;

        public bool Marked { get; private set; }

        public int Index = -1;

        public bool Locked => Stepper == null && Toggle == null && Segmented == null;

        public RectTransform ControlRect
        {
            get
            {
                if (Stepper != null) return Stepper.Rect;
                if (Toggle != null && Toggle.Switch != null) return Toggle.Switch.Rect;
                if (Segmented != null) return Segmented.Rect;
                return Value != null ? Value.rectTransform : null;
            }
        }

        public void Step(int delta)
        {
            Set(Index + delta, true);
        }

        public void Set(int index, bool notify)
        {
            if (Options == null || Options.Length == 0) return;
            int next = Mathf.Clamp(index, 0, Options.Length - 1);
            bool changed = next != Index;
            Index = next;

            if (Stepper != null)
            {
                Stepper.Options = Options;
                Stepper.Set(Index, false);
            }
            else if (Toggle != null)
            {
                Toggle.Set(Index == 1, false);
                Value = Toggle.Value;
            }
            else if (Segmented != null)
            {
                Segmented.Set(Index, false);
                Value = Segmented.Segments[Index].Label;
            }
            else if (Value != null)
            {
                Value.SetText(Options[Index]);
            }

            PaintMark();
            if (notify && changed) OnChange?.Invoke(Index);
        }

        public void SetText(string value)
        {
            if (Value != null) Value.SetText(value ?? "");
        }

        public void Mark(bool changed)
        {
            Marked = changed;
            PaintMark();
        }

        public bool TintsValue => false;

        public static Color ValueColourFor(bool live)
        {
            if (!live) return UiTheme.TextMute;
            return UiTheme.Text;
        }

        private void PaintMark()
        {
            if (MarkDot != null) MarkDot.enabled = Marked;
            if (Value == null) return;
            if (Segmented != null) return;
            if (Toggle != null)
            {
                Toggle.Paint();
                return;
            }
            if (Stepper != null && !Stepper.Enabled) return;
            Value.color = ValueColourFor(true);
        }

        public void HoldMark() { }
    }

    public sealed class MatchSettingsMarkLook : MonoBehaviour
    {
        [NonSerialized] public MatchSettingsRow Row;

        private void LateUpdate()
        {
            if (Row != null) Row.HoldMark();
        }
    }

    public sealed class MatchSettingsScaleWatch : MonoBehaviour
    {
        [NonSerialized] public MatchSettingsPanel Panel;

        private void LateUpdate()
        {
            if (Panel != null) Panel.FollowCanvasScale();
        }
    }

    public sealed class MatchSettingsFoot
    {
        public RectTransform   Rect;
        public Image           Card;
        public TextMeshProUGUI Title;
        public TextMeshProUGUI Text;
        public float           TextRoom;
        public float           TextWidth;
        public float           Top;

        public RectTransform   Legend;
        public Image           LegendDot;
        public TextMeshProUGUI LegendText;
    }
}
