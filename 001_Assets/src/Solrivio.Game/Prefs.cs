using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    // One place for the client's preferences, backed by Unity PlayerPrefs. A launch may bind a namespace
    // (command line, or the page URL on WebGL) so that a run keeps its settings apart from the player's real ones.
    public static class Prefs
    {
        // The launch flags and the URL parameter spelling.
        public const string NamespaceFlag = "--prefs-namespace";
        public const string ResetFlag = "--prefs-reset";
        public const string UrlParameter = "prefs-namespace";
        // Forced when a namespace is asked for without a usable name: the fallback must still be an isolated
        // namespace, so the real settings are never handed back by mistake.
        public const string InvalidNamespace = "invalid";
        public const int MaxNamespaceLength = 32;

        public static string Namespace { get { return Current.Namespace; } }
        public static bool IsDefaultNamespace { get { return Current.IsDefault; } }
        public static bool IsTestStore { get { return _testViews.Count > 0; } }

        public static bool HasKey(string key)          { return Current.HasKey(key); }
        public static int    GetInt(string key)        { return Current.GetInt(key, 0); }
        public static int    GetInt(string key, int fallback)        { return Current.GetInt(key, fallback); }
        public static float  GetFloat(string key)      { return Finite(Current.GetFloat(key, 0f), 0f); }
        public static float  GetFloat(string key, float fallback)    { return Finite(Current.GetFloat(key, fallback), fallback); }
        private static float Finite(float v, float fallback) { return (float.IsNaN(v) || float.IsInfinity(v)) ? fallback : v; }
        public static string GetString(string key)     { return Current.GetString(key, ""); }
        public static string GetString(string key, string fallback) { return Current.GetString(key, fallback); }

        public static void SetInt(string key, int value)       { Current.SetInt(key, value); }
        public static void SetFloat(string key, float value)   { Current.SetFloat(key, value); }
        public static void SetString(string key, string value) { Current.SetString(key, value); }
        public static void DeleteKey(string key)                 { Current.DeleteKey(key); }

        // Flush to disk now.
        public static void Save()                              { Current.Save(); }

        // a bool stored as 0/1 — one spelling so no caller invents another (0 reads back false)
        public static bool GetBool(string key, bool fallback) { return Current.GetInt(key, fallback ? 1 : 0) != 0; }
        public static void SetBool(string key, bool value)    { Current.SetInt(key, value ? 1 : 0); }

        // The literal store key a logical key is written under in the active namespace.
        public static string PhysicalKey(string key)   { return Current.PhysicalKey(key); }

        // Erases the active store. False = nothing was cleared.
        public static bool ClearNamespace()            { return Current.ClearNamespace(); }

        // Runtime test scope: every read and write goes to the given store until the scope is disposed.
        // Scopes nest; the most recently opened wins.
        public static IDisposable UseMemoryForTests(MemoryPrefs store, string ns = "")
        {
            if (store == null) throw new ArgumentNullException("store");
            string name = ns ?? "";
            if (name.Length > 0 && !IsValidNamespace(name))
                throw new ArgumentException("not a valid prefs namespace: " + ns, "ns");
            string view = name.ToLowerInvariant();
            var active = new PrefsView(PrefOverrides.Layer(store, view), view);
            _testViews.Add(active);
            return new TestScope(active);
        }

        // Nested scopes may close in any order, so removal finds its OWN view wherever it sits; disposing the
        // outer scope must not pull the store out from under a still-open inner one.
        private static readonly List<PrefsView> _testViews = new List<PrefsView>();
        private sealed class TestScope : IDisposable
        {
            private PrefsView _view;
            public TestScope(PrefsView view) { _view = view; }
            public void Dispose()
            {
                if (_view == null) return;       // idempotent: a double-dispose must not disturb a still-open inner scope
                _testViews.Remove(_view);        // where it sits, however it was closed
                _view = null;
            }
        }

        // --- namespace resolution -------------------------------------------

        private static PrefsView _startup;       // bound once per launch
        private static PrefsView Current         { get { return _testViews.Count > 0 ? _testViews[_testViews.Count - 1] : (_startup ?? Resolve()); } }

        // Reset per start (the editor has no domain reload between play sessions) and bind before any work.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResolveAtStartup() { _startup = null; Resolve(); }

        private static PrefsView Resolve()
        {
            string[] args = null;
            try { args = Environment.GetCommandLineArgs(); }
            catch (Exception) { args = new string[0]; }   // a sandboxed read must never take the client down

            string ns = CommandLineNamespace(args);
            if (ns == null && Application.platform == RuntimePlatform.WebGLPlayer) ns = ParseNamespaceFromUrl(Application.absoluteURL);
            _startup = new PrefsView(PrefOverrides.Layer(new PlayerPrefsStore(), ns ?? ""), ns ?? "");
            if (_startup.IsDefault) return _startup;

            if (_startup.Namespace == InvalidNamespace)
                Debug.LogError("[Solrivio] Prefs: --prefs-namespace was given without a usable name; using the namespace '"
                    + InvalidNamespace + "' so the real settings stay untouched.");
            Debug.Log("[Solrivio] prefs namespace: " + _startup.Namespace + " (the player's real settings are not read or written this run)");
            if (HasFlag(args, ResetFlag) && _startup.ClearNamespace()) {
                Debug.Log("[Solrivio] prefs namespace " + _startup.Namespace + " cleared for a first launch");
            }
            return _startup;
        }

        // `--prefs-namespace=NAME` or `--prefs-namespace NAME`. First match wins so a launcher can append
        // without reordering.
        public static string ParseNamespace(string[] args)
        {
            if (args == null) return null;
            string prefix = NamespaceFlag + "=";
            for (int i = 0; i < args.Length; i++) {
                string a = args[i];
                if (a == null) continue;
                if (a == NamespaceFlag) return Validated(i + 1 < args.Length ? args[i + 1] : null);
                if (a.StartsWith(prefix, StringComparison.Ordinal)) return Validated(a.Substring(prefix.Length));
            }
            return null;
        }

        // An explicit `--prefs-namespace` wins; otherwise the session decides whether this launch gets its own.
        public static string CommandLineNamespace(string[] args)
        {
            return ParseNamespace(args) ?? Net.NetSession.DefaultPrefsNamespaceFor(args);
        }

        // The `prefs-namespace` parameter in the query part of a URL; the parameter name is matched exactly.
        public static string ParseNamespaceFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            int q = url.IndexOf('?');
            if (q < 0) return null;
            int fragment = url.IndexOf('#', q);
            string query = fragment < 0 ? url.Substring(q + 1) : url.Substring(q + 1, fragment - q - 1);
            string[] pairs = query.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pairs.Length; i++) {
                int eq = pairs[i].IndexOf('=');
                string name = eq < 0 ? pairs[i] : pairs[i].Substring(0, eq);
                if (name != UrlParameter) continue;                       // exact name
                return Validated(eq < 0 ? null : Uri.UnescapeDataString(pairs[i].Substring(eq + 1)));
            }
            return null;
        }

        public static bool IsValidNamespace(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > MaxNamespaceLength) return false;
            for (int i = 0; i < name.Length; i++) {                       // A-Z a-z 0-9 - _
                char c = name[i];
                if (!(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9') && c != '-' && c != '_') return false;
            }
            return true;
        }

        // The single normalizer: lower-case, and a flag-shaped or empty name falls back to InvalidNamespace.
        private static string Validated(string raw)
        {
            string v = raw == null ? null : raw.Trim();
            if (v != null && v.StartsWith("-", StringComparison.Ordinal)) v = null;            // `--prefs-namespace --other` is not a name
            return IsValidNamespace(v) ? v.ToLowerInvariant() : InvalidNamespace;
        }

        private static bool HasFlag(string[] args, string flag)
        {
            if (args == null) return false;
            for (int i = 0; i < args.Length; i++)
                if (args[i] == flag) return true;
            return false;
        }

        // The concrete store — UnityEngine.PlayerPrefs, named explicitly so this file never re-enters its own API.
        private sealed class PlayerPrefsStore : IPrefsStore
        {
            public bool  HasKey(string key)            { return PlayerPrefs.HasKey(key); }
            public int   GetInt(string key, int fallback)       { return PlayerPrefs.GetInt(key, fallback); }
            public float GetFloat(string key, float fallback)   { return PlayerPrefs.GetFloat(key, fallback); }
            public string GetString(string key, string fallback) { return PlayerPrefs.GetString(key, fallback); }
            public void  SetInt(string key, int value)         { PlayerPrefs.SetInt(key, value); }
            public void  SetFloat(string key, float value)     { PlayerPrefs.SetFloat(key, value); }
            public void  SetString(string key, string value)   { PlayerPrefs.SetString(key, value); }
            public void  DeleteKey(string key)                 { PlayerPrefs.DeleteKey(key); }
            public void  Save()                                { PlayerPrefs.Save(); }
        }
    }
}
