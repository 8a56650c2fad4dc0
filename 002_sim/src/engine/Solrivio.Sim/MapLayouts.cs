using System;
using System.Collections.Generic;

namespace Solrivio.Sim
{
    /// <summary>
    /// One scene's map layout, as the registry knows it: the scene, whether it is cloned, how to build it
    /// and the words that name it.
    /// </summary>
    public sealed class MapLayoutEntry
    {
        readonly Func<MapLayout> _build;
        readonly string[] _words;

        /// <summary>The scene's name.</summary>
        public string Scene { get; }

        /// <summary>Whether the scene is marked as cloned.</summary>
        public bool Cloned { get; }

        internal MapLayoutEntry(string scene, bool cloned, Func<MapLayout> build, params string[] words)
        { Scene = scene; Cloned = cloned; _build = build; _words = words; }

        public MapLayout Build() => _build();

        /// <summary>Whether <paramref name="word"/> is one of the words that name this map.</summary>
        public bool IsCalled(string word)
        {
            foreach (var w in _words) if (w == word) return true;
            return false;
        }
    }

    /// <summary>
    /// The scenes that have a map layout, as named builders. A scene with no layout is refused; there is no
    /// fallback to a wrong world.
    /// </summary>
    public static class MapLayouts
    {
        static readonly MapLayoutEntry[] Rows =
        {
            new MapLayoutEntry(ShipmentLayout.SceneName, true,  ShipmentLayout.Build, "shipment"),
            new MapLayoutEntry(RustLayout.SceneName,     true,  RustLayout.Build,     "rust"),
            new MapLayoutEntry(RangeLayout.SceneName,    false, RangeLayout.Build,    "range", "firingrange"),
            new MapLayoutEntry(NuketownLayout.SceneName, true,  NuketownLayout.Build, "nuketown"),
        };

        static readonly string[] Scenes = ScenesWhere(cloned: false);
        static readonly string[] ClonedScenes = ScenesWhere(cloned: true);

        /// <summary>Every catalogued map.</summary>
        public static IReadOnlyList<MapLayoutEntry> Entries => Rows;

        /// <summary>Every catalogued map's scene name.</summary>
        public static IReadOnlyList<string> All => Scenes;

        /// <summary>The scenes marked as cloned.</summary>
        public static IReadOnlyList<string> Cloned => ClonedScenes;

        /// <summary>The first catalogued scene, used as the fallback.</summary>
        public static string Fallback => Rows[0].Scene;

        public static bool Has(string scene) => Find(scene) != null;

        /// <summary>Throws on a name with no layout.</summary>
        public static MapLayout Build(string scene)
        {
            var e = Find(scene);
            if (e == null) throw new ArgumentException(
                $"no map layout for scene '{scene}'; the maps are {string.Join(", ", Scenes)}", nameof(scene));
            return e.Build();
        }

        /// <summary>The scene a spoken word names, or null if it names no map. Case and padding are ignored.</summary>
        public static string? SceneForWord(string word)
        {
            if (string.IsNullOrEmpty(word)) return null;
            string key = word.Trim().ToLowerInvariant();
            foreach (var e in Rows) if (e.IsCalled(key)) return e.Scene;
            return null;
        }

        static MapLayoutEntry? Find(string scene)
        {
            foreach (var e in Rows) if (e.Scene == scene) return e;
            return null;
        }

        static string[] ScenesWhere(bool cloned)
        {
            var scenes = new List<string>();
            foreach (var e in Rows) if (!cloned || e.Cloned) scenes.Add(e.Scene);
            return scenes.ToArray();
        }
    }
}
