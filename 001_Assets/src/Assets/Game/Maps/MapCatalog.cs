using System;

namespace Solrivio.Game
{
    /// <summary>Which arenas exist and in what campaign order.</summary>
    public static class MapCatalog
    {
        public const string RangeScene = "Range";
        public const string RangeTitle = "FIRING RANGE";

        /// <summary>
        /// The playable arenas, in campaign order: Shipment (a tight container yard), Rust
        /// (an open desert yard around a tower) and Nuketown (two houses facing off across
        /// a desert street).
        /// </summary>
        public static readonly string[] Scenes = new[] { "Shipment", "Rust", "Nuketown" };

        /// <summary>Display titles, one per <see cref="Scenes"/> entry, same order.</summary>
        public static readonly string[] Titles = new[] { "SHIPMENT", "RUST", "NUKETOWN" };

        /// <summary>
        /// One-line in-game descriptions, same order.
        /// </summary>
        public static readonly string[] Descriptions = new[]
        {
            "Inspired by Call of Duty's Shipment: a tight container yard, all close range.",
            "Inspired by Modern Warfare 2's Rust: an open desert yard around a tall tower.",
            "Inspired by Black Ops' Nuketown: two houses face off across a desert street.",
        };

        public static int Count => Scenes.Length;

        /// <summary>
        /// The looping campaign order; the same maps, in the same order, as <see cref="Scenes"/>.
        /// </summary>
        public static readonly string[] Rotation = Scenes;

        public static int IndexOf(string scene)
        {
            for (int i = 0; i < Scenes.Length; i++)
                if (Scenes[i] == scene) return i;
            return -1;
        }

        /// <summary>
        /// A map's display title — the catalog's curated one for the known maps,
        /// otherwise the scene name itself (plain ASCII; TMP-safe) so a test map can never
        /// render blank.
        /// </summary>
        public static string TitleOf(string scene)
        {
            int i = IndexOf(scene);
            if (i >= 0) return Titles[i];
            if (scene == RangeScene) return RangeTitle;
            return OnlineMenu.Plain((scene ?? "").ToUpperInvariant());
        }

        /// <summary>The short blurb for a catalog map; empty for a map outside the catalog.</summary>
        public static string DescriptionOf(string scene)
        {
            int i = IndexOf(scene);
            return i < 0 ? "" : Descriptions[i];
        }
    }
}
