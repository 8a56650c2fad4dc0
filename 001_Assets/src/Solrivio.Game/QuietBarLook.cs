using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    // The one place that says how the quiet bars (menu sliders and stat bars) are painted, so the slider and
    // the stat bar share one visual definition without sharing code.
    //   - Empty is the black block (BlockStyle.EmptyBlock).
    //   - Filled is white at rest; the accent marks a focused slider only.
    //   - Track chrome is the theme's strong stroke.
    public static class QuietBarLook
    {
        public const float RestAlpha = 0.85f;
        public const float BoostAlpha = 0.5f;

        public static readonly Color Rest = new Color(UiTheme.Text.r, UiTheme.Text.g, UiTheme.Text.b, RestAlpha);
        public static readonly Color Focused = UiTheme.Accent;
        public static readonly Color Track = UiTheme.StrokeStrong;
        public static readonly Color EmptyBlock = BlockStyle.EmptyBlock;
        public static readonly Color HandleEdgeRest = UiTheme.Bg0;
        public static readonly Color Handle = Color.white;
        // The unclaimed leftover of a bar drawn over a derived cap: the accent at half alpha.
        public static readonly Color Boost = new Color(UiTheme.Accent.r, UiTheme.Accent.g, UiTheme.Accent.b, BoostAlpha);

        // The geometry the slider and every stat cell share — one spelling so the two bars cannot drift apart.
        public const float TrackHeight = 4f;
        public const float HandleWidth = 10f;
        public const float HandleHeight = 26f;
        public const float HandleEdgeWidth = 2f;

        public enum Bar { Slider, StatBar }

        // White at rest, accent when a slider is focused. A stat cell always paints `Rest`.
        public static Color Fill(Bar bar, bool focused) { return bar == Bar.Slider && focused ? Focused : Rest; }
        public static Color SliderFill(bool focused) { return Fill(Bar.Slider, focused); }
        public static Color StatBarFill() { return Fill(Bar.StatBar, false); }

        // The handle's edge: the accent when focused, the dark theme edge at rest.
        public static Color HandleEdge(bool focused) { return focused ? Focused : HandleEdgeRest; }

        public static Color Block(Bar bar, bool filled, bool focused)
        {
            return filled ? Fill(bar, focused) : EmptyBlock;
        }
    }
}
