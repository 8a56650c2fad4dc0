using Solrivio.Sim;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// A stat bar that shows what a kit changes: the bar at the fitted gun's value and, beside the reading,
    /// the difference from the gun as it ships ("+6" in the good colour, "-4" in the danger colour).
    /// </summary>
    public sealed class StatBarDelta
    {
        public MenuBarRow Bar { get; private set; }
        public TextMeshProUGUI DeltaText { get; private set; }
        /// <summary>The last difference shown, in bar points.</summary>
        public int Delta { get; private set; }

        public static StatBarDelta Attach(MenuUi ui, MenuBarRow bar)
        {
            if (ui == null || bar == null) return null;
            var d = new StatBarDelta { Bar = bar };
            d.DeltaText = ui.MakeText(bar.Rect, "Delta", 18f, TextAlignmentOptions.TopRight, UiTheme.Good, "");
            d.DeltaText.rectTransform.offsetMax = new Vector2(-72f, 0f);
            return d;
        }

        public void SetStat(WeaponStatBar stat, WeaponDef shipped, WeaponDef fitted, GameConfig cfg)
        {
            float now = WeaponStats.Bar(fitted, stat, cfg);
            float was = WeaponStats.Bar(shipped, stat, cfg);
            Bar.Set(now / 100f, WeaponStats.Readout(fitted, stat, cfg));
            Delta = Mathf.RoundToInt(now - was);
            DeltaText.SetText(Delta == 0 ? "" : (Delta > 0 ? "+" : "") + Delta);
            DeltaText.color = Delta > 0 ? UiTheme.Good : UiTheme.Danger;
        }
    }
}
