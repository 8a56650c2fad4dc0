using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The menu's smallest readable text: nothing is drawn under twelve physical pixels, so a label set
    /// smaller grows at small canvas scales. Room for a label is measured at the size it will really be
    /// drawn, on the smallest screen the menu supports.
    /// </summary>
    public static class UiTextFloor
    {
        /// <summary>The smallest text, in physical pixels.</summary>
        public const float FloorPixels = 12f;
        /// <summary>The smallest screen the menu is laid out for.</summary>
        public const float SmallestWidth = 1024f;
        public const float SmallestHeight = 768f;

        /// <summary>The smallest text size, in canvas units, at a canvas scale.</summary>
        public static float FloorFor(float scale)
        {
            return FloorPixels / PixelSnap.SaneScale(scale);
        }

        /// <summary>The size a label set at this size is drawn at on the smallest screen.</summary>
        public static float RoomFor(float size)
        {
            return Mathf.Max(size, FloorFor(MenuUi.ScaleFor(SmallestWidth, SmallestHeight, UiScaleRule.Expand)));
        }

        /// <summary>The words' width in the text's style, at the size the floor lets it be drawn at.</summary>
        public static float WidthAtFloor(TMP_Text text, string words)
        {
            if (text == null || string.IsNullOrEmpty(words)) return 0f;
            float size = text.fontSize > 0f ? text.fontSize : 1f;
            float width = text.GetPreferredValues(words).x;
            return width * RoomFor(size) / size;
        }
    }
}
