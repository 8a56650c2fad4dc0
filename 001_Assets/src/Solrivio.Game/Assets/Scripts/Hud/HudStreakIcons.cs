/*
 * Builds the sprite for each streak kind at runtime by passing a box list and pixel size to
 * KillIcons.DrawBoxes. Each sprite is kept in a static field and built again only when that field
 * reads null.
 */
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Artwork for the streak tiles, painted at runtime from plain box lists and cached
    /// per kind.
    /// </summary>
    public static class StreakIcons
    {
        public const string UavName = "Streak Icon UAV";
        public const string MortarName = "Streak Icon MORTAR";
        public const string AirstrikeName = "Streak Icon AIRSTRIKE";

        public const int UavWidth = 62;
        public const int UavHeight = 40;
        public const int MortarWidth = 60;
        public const int MortarHeight = 40;
        public const int AirstrikeWidth = 68;
        public const int AirstrikeHeight = 40;

        private static Sprite _uav;
        private static Sprite _mortar;
        private static Sprite _airstrike;

        /// <summary>
        /// The arrays are public and can be written, and a change only shows up in a sprite built
        /// after it. The coordinates are read by KillIcons.DrawBoxes inside the width and height
        /// given for each kind.
        /// </summary>
        public static readonly int[] UavBoxes =
        {
            10, 17, 50, 23,  50, 18, 56, 22,  24, 3, 32, 37,
            4, 8, 10, 32,  57, 12, 59, 28,
        };

        public static readonly int[] MortarBoxes =
        {
            16, 13, 46, 27,  46, 15, 52, 25,  52, 18, 56, 22,
            8, 16, 16, 24,  4, 9, 12, 15,  4, 25, 12, 31,
            -26, 13, -28, 27,  -36, 13, -38, 27,
        };

        public static readonly int[] AirstrikeBoxes =
        {
            4, 17, 62, 23,  62, 18, 66, 22,  24, 6, 44, 17,
            30, 3, 44, 6,  24, 23, 44, 34,  30, 34, 44, 37,
            4, 10, 14, 17,  4, 23, 14, 30,
        };

        /// <summary>The tile's symbol for a kind, built on first use and kept.</summary>
        public static Sprite Of(StreakKind kind)
        {
            switch (kind)
            {
                case StreakKind.Mortar:
                    // Unity's == null is also true for a destroyed Sprite, so a sprite destroyed
                    // elsewhere is rebuilt here instead of being returned dead.
                    if (_mortar == null)
                    {
                        _mortar = Make(MortarWidth, MortarHeight, MortarBoxes, MortarName);
                    }

                    return _mortar;
                case StreakKind.Airstrike:
                    if (_airstrike == null)
                    {
                        _airstrike = Make(AirstrikeWidth, AirstrikeHeight, AirstrikeBoxes, AirstrikeName);
                    }

                    return _airstrike;
                // Every kind other than Mortar and Airstrike gets the UAV art.
                default:
                    if (_uav == null)
                    {
                        _uav = Make(UavWidth, UavHeight, UavBoxes, UavName);
                    }

                    return _uav;
            }
        }

        private static Sprite Make(int w, int h, int[] boxes, string name)
        {
            Texture2D tex = KillIcons.DrawBoxes(w, h, boxes);
            tex.name = name;
            // DontUnloadUnusedAsset stops Resources.UnloadUnusedAssets from freeing the cached
            // texture and sprite while nothing is using them, which would leave the static cache
            // holding destroyed objects.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // The sprite covers the whole texture, with a centre pivot, 100 pixels per unit and a
            // full-rect mesh.
            Sprite s = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            s.name = name;
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }
    }
}
