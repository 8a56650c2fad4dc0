using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The menu kit's one set of colours, radii and fonts, and the run's kit switches. Every page,
    /// control and HUD panel that takes a theme colour reads it here.
    /// </summary>
    public static class UiTheme
    {
        // ---- grounds ----
        public static readonly Color Bg0 = new Color(0.043137256f, 0.050980393f, 0.066666670f, 1f);
        public static readonly Color Panel = new Color(0.070588240f, 0.082352940f, 0.105882354f, 0.94f);
        public static readonly Color PanelRaised = new Color(0.105882354f, 0.121568630f, 0.156862750f, 1f);
        public static readonly Color HudPanel = new Color(0.070588240f, 0.082352940f, 0.105882354f, 0.72f);
        public static readonly Color BackdropScrim = new Color(0.043137256f, 0.050980393f, 0.066666670f, 0.55f);
        public static readonly Color Scrim = new Color(0f, 0f, 0f, 0.6f);

        // ---- strokes ----
        public static readonly Color Stroke = new Color(1f, 1f, 1f, 0.08f);
        public static readonly Color StrokeStrong = new Color(1f, 1f, 1f, 0.18f);

        // ---- words ----
        public static readonly Color Text = new Color(0.93333334f, 0.94117650f, 0.956862750f, 1f);
        public static readonly Color TextDim = new Color(0.93333334f, 0.94117650f, 0.956862750f, 0.66f);
        public static readonly Color TextMute = new Color(0.93333334f, 0.94117650f, 0.956862750f, 0.38f);
        public static readonly Color GhostText = new Color(0.93333334f, 0.94117650f, 0.956862750f, 0.80f);
        public static readonly Color V1Dim = new Color(1f, 1f, 1f, 0.6f);

        // ---- accent and states ----
        public static readonly Color Accent = new Color(0.96078430f, 0.74117650f, 0.23921569f, 1f);
        public static readonly Color AccentHot = new Color(1f, 0.82352940f, 0.40000000f, 1f);
        public static readonly Color AccentInk = new Color(0.078431375f, 0.062745100f, 0.035294120f, 1f);
        public static readonly Color Good = new Color(0.30980393f, 0.80000000f, 0.45098040f, 1f);
        public static readonly Color Danger = new Color(1f, 0.35294120f, 0.30588236f, 1f);
        public static readonly Color HudArmor = new Color(0.47058824f, 0.70588240f, 1f, 1f);

        // ---- radii (canvas units) ----
        public const float RadiusControl = 4f;
        public const float RadiusPanel = 8f;
        public const float RadiusTrack = 2f;

        /// <summary>The kit the menus are drawn in; the ui.kit override sets it for one run.</summary>
        public static KitStyle Kit = KitStyle.Block;

        /// <summary>True snaps every transition to its end state (photo runs, reduced motion, tests).</summary>
        public static bool InstantTransitions;

        /// <summary>Where the display face ships: under a Resources folder.</summary>
        public const string DisplayFontResource = "Fonts/Display SDF";

        static TMP_FontAsset _display;
        static bool _displayLooked;

        /// <summary>The display face for titles and big numbers; null when the build carries none.</summary>
        public static TMP_FontAsset DisplayFont
        {
            get
            {
                if (!_displayLooked)
                {
                    _displayLooked = true;
                    _display = Resources.Load<TMP_FontAsset>(DisplayFontResource);
                }
                return _display;
            }
        }

        public static bool HasDisplayFont
        {
            get { return DisplayFont != null; }
        }

        /// <summary>The body face every label is set in.</summary>
        public static TMP_FontAsset BodyFont
        {
            get { return TMP_Settings.defaultFontAsset; }
        }

        /// <summary>
        /// Whether display text at this size is set bold: without a display face the body face stands in,
        /// and at title sizes it carries the display weight with bold.
        /// </summary>
        public static bool DisplayBold(float size)
        {
            return !HasDisplayFont && size >= 30f;
        }
    }
}
