// Stand-in for Unity: UnityEngine.Application for the headless player. isBatchMode comes from
// "-batchmode" on the command line; Quit(code) ends the player loop with that exit code;
// dataPath is <repo>/001_Assets/src/Assets and persistentDataPath ~/.config/unity3d/Solrivio/Solrivio;
// absoluteURL is the web page's address, "-page-url URL" on the command line (else none).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static string s_DataPath;
        static bool? s_BatchMode;
        static string s_AbsoluteUrl;
        internal static bool s_QuitRequested;
        internal static int s_ExitCode;

        public static event LogCallback logMessageReceived;
        public static event Action<bool> focusChanged;
        public static event Action quitting;

        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static bool isMobilePlatform { get { return false; } }
        /// <summary>
        /// Always true in this stub, unlike Unity, where it reports whether the player currently
        /// has focus.
        /// </summary>
        public static bool isFocused { get { return true; } }
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string absoluteURL
        {
            get
            {
                if (s_AbsoluteUrl == null)
                {
                    string[] args = Environment.GetCommandLineArgs();
                    int at = Array.IndexOf(args, "-page-url");
                    s_AbsoluteUrl = at >= 0 && at + 1 < args.Length ? args[at + 1] : "";
                }
                return s_AbsoluteUrl;
            }
        }

        /// <summary>The log goes to standard output; there is no log file.</summary>
        public static string consoleLogPath { get { return ""; } }

        public static bool isBatchMode
        {
            get
            {
                if (s_BatchMode == null)
                {
                    bool batch = false;
                    foreach (string arg in Environment.GetCommandLineArgs())
                        if (string.Equals(arg, "-batchmode", StringComparison.OrdinalIgnoreCase)) batch = true;
                    s_BatchMode = batch;
                }
                return s_BatchMode.Value;
            }
        }

        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
                if (OperatingSystem.IsMacOS()) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static string dataPath
        {
            get
            {
                if (s_DataPath == null)
                    s_DataPath = Path.Combine(RepoRoot(), "001_Assets", "src", "Assets").Replace('\\', '/');
                return s_DataPath;
            }
        }

        public static string streamingAssetsPath { get { return dataPath + "/StreamingAssets"; } }

        public static string persistentDataPath
        {
            get
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string path = Path.Combine(home, ".config", "unity3d", "Solrivio", "Solrivio");
                Directory.CreateDirectory(path);
                return path.Replace('\\', '/');
            }
        }

        // The folder holding 001_Assets: from the working directory up, then from this assembly up.
        static string RepoRoot()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (Directory.Exists(Path.Combine(d.FullName, "001_Assets"))) return d.FullName;
            }
            return Directory.GetCurrentDirectory();
        }

        public static bool CanStreamedLevelBeLoaded(string levelName)
        {
            return SceneManagement.SceneManager.BuildIndexOf(levelName) >= 0;
        }

        /// <summary>Nothing to open on a headless player.</summary>
        public static void OpenURL(string url) { }

        public static void Quit() { Quit(0); }

        /// <summary>Ends the player at the end of this frame with <paramref name="exitCode"/>.</summary>
        public static void Quit(int exitCode)
        {
            if (s_QuitRequested) return;
            s_QuitRequested = true;
            s_ExitCode = exitCode;
        }

        [ThreadStatic] static bool s_InLogCallback;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback main = logMessageReceived;
            if (s_InLogCallback) return;
            s_InLogCallback = true;
            try
            {
                if (main != null) main(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e);
            }
            finally
            {
                s_InLogCallback = false;
            }
        }

        internal static void RaiseQuitting()
        {
            Action q = quitting;
            if (q == null) return;
            foreach (Action a in q.GetInvocationList())
            {
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
