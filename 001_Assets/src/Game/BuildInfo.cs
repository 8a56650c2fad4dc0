using System.IO;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Which commit the running game was built from, read from a stamp file and logged
    /// once at startup. Read-only and side-effect-free.
    /// </summary>
    public static class BuildInfo
    {
        /// <summary>Human-readable version and date.</summary>
        public const string Version = "1.1 · 2026-10-19";

        /// <summary>The stamp file, read from the folder above the game's data folder.</summary>
        public const string StampFile = "solrivio-build.txt";

        static string _commit;
        static bool _dirty;
        static bool _loaded;

        /// <summary>"unknown" when the game was never stamped.</summary>
        public static string Commit
        {
            get { Load(); return _commit; }
        }

        public static bool Dirty
        {
            get { Load(); return _dirty; }
        }

        /// <summary>commit= plus the git tree state at stamp time (0/1).</summary>
        public static string Line
        {
            get { Load(); return "build commit=" + _commit + " dirty=" + (_dirty ? "1" : "0"); }
        }

        /// <summary>Parse the stamp file: "commit=&lt;sha|unknown&gt;" plus optional "dirty=0|1". Pure for the test seam.</summary>
        public static void ParseStamp(string text, out string commit, out bool dirty)
        {
            commit = "unknown";
            dirty = false;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string row = lines[i].Trim();
                int eq = row.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                string key = row.Substring(0, eq).Trim();
                string val = row.Substring(eq + 1).Trim();
                if (key == "commit" && val.Length > 0)
                {
                    commit = val;
                }
                else if (key == "dirty")
                {
                    dirty = val == "1";
                }
            }
        }

        static void Load()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            _commit = "unknown";
            try
            {
                string path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", StampFile));
                if (File.Exists(path))
                {
                    ParseStamp(File.ReadAllText(path), out _commit, out _dirty);
                }
            }
            catch (System.Exception)
            {
                _commit = "unknown";
                _dirty = false;
            }
        }

        /// <summary>
        /// Logs the build line once per launch. Deliberately not loud (no warning level).
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void LogAtStart()
        {
            Debug.Log("[Solrivio] " + Line);
        }
    }
}
