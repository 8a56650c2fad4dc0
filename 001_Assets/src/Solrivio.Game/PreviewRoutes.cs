using System;
using System.Collections.Generic;

namespace Solrivio.Game
{
    // The preview deep-link registry: a route is matched against the registered prefixes and the remainder
    // is handed to that prefix's owner.
    public static class PreviewRoutes
    {
        // Registers `prefix` (e.g. "/maps/"). Re-registering the same prefix replaces that owner's entry.
        public static bool Register(string prefix, Action<string> show)
        {
            if (string.IsNullOrEmpty(prefix) || show == null) return false;
            _routes[prefix] = show;
            return true;
        }

        public static bool Unregister(string prefix)
        {
            return !string.IsNullOrEmpty(prefix) && _routes.Remove(prefix);
        }

        // Path {route}{name}: a handler receives the name as its whole argument.
        public static bool CanShow(string route) { string prefix; return Match(route, out prefix); }

        // The sorted list of the registered prefixes.
        public static List<string> Prefixes()
        {
            var names = new List<string>(_routes.Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);   // explicit ordinal: deterministic order
            return names;
        }

        public static bool TryShow(string route)
        {
            string prefix;
            if (!Match(route, out prefix)) return false;
            try { _routes[prefix](route.Substring(prefix.Length)); return true; }
            catch (Exception e) { UnityEngine.Debug.LogError("[Solrivio] PreviewRoutes: '" + route + "' (prefix '" + prefix + "') threw: " + e); return false; }
        }

        // The longest registered prefix that matches (case-insensitively) wins; a shorter prefix stays
        // routable, it just loses ties to a longer one.
        private static bool Match(string route, out string best)
        {
            best = null;
            if (string.IsNullOrEmpty(route)) return false;
            foreach (KeyValuePair<string, Action<string>> pair in _routes)
            {
                if (!route.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase)) continue;
                if (best == null || pair.Key.Length > best.Length) best = pair.Key;
            }
            return best != null;
        }

        // Empties the registry for a test; disposing the returned scope puts the saved entries back and drops
        // everything registered in the meantime.
        private sealed class Scope : IDisposable
        {
            private Dictionary<string, Action<string>> _saved;
            public Scope(Dictionary<string, Action<string>> saved)
            {
                _saved = saved;
            }
            public void Dispose()
            {
                if (_saved == null)
                {
                    return;
                }
                _routes.Clear();
                foreach (var entry in _saved)
                {
                    _routes[entry.Key] = entry.Value;
                }
                _saved = null;
            }
        }

        public static IDisposable IsolateForTests()
        {
            var saved = new Dictionary<string, Action<string>>(_routes, StringComparer.OrdinalIgnoreCase);
            _routes.Clear();
            return new Scope(saved);
        }

        private static readonly Dictionary<string, Action<string>> _routes =
            new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);
    }
}
