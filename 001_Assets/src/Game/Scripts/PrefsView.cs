/*
 * Wraps an IPrefsStore so keys can live under a namespace. With a non-empty namespace each key is
 * stored as "ns.<namespace>.<key>", while a null or empty namespace passes keys through unchanged.
 * Each namespaced write also records its logical key in a newline-joined index string, and
 * ClearNamespace reads that index to delete what this view has written. The default namespace
 * keeps no index and refuses to be cleared.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    public sealed class PrefsView
    {
        readonly IPrefsStore _store;
        readonly string _prefix;
        readonly string _indexKey;
        HashSet<string> _index;

        public PrefsView(IPrefsStore store, string ns)
        {
            if (store == null) throw new ArgumentNullException("store");
            // Null and empty both mean the default namespace, and any other name must pass
            // Prefs.IsValidNamespace.
            if (!string.IsNullOrEmpty(ns) && !Prefs.IsValidNamespace(ns)) throw new ArgumentException("not a valid prefs namespace: " + ns, "ns");
            _store = store;
            Namespace = ns ?? "";
            _prefix = Namespace.Length == 0 ? "" : NamespacePrefix(Namespace);
            // The index key uses "#" where a data key has ".", so for namespace "test" it is
            // "ns.test#keys", which never matches a PhysicalKey since those all begin with
            // "ns.test.".
            _indexKey = Namespace.Length == 0 ? null : "ns." + Namespace + "#keys";
        }

        public string Namespace { get; private set; }
        public bool IsDefault { get { return Namespace.Length == 0; } }

        public static string NamespacePrefix(string ns)
        {
            return "ns." + ns + ".";
        }

        public string PhysicalKey(string key)
        {
            if (key == null) throw new ArgumentNullException("key");
            return _prefix.Length == 0 ? key : _prefix + key;
        }

        public bool HasKey(string key) { return _store.HasKey(PhysicalKey(key)); }
        public int GetInt(string key, int fallback) { return _store.GetInt(PhysicalKey(key), fallback); }
        public float GetFloat(string key, float fallback) { return _store.GetFloat(PhysicalKey(key), fallback); }
        public string GetString(string key, string fallback) { return _store.GetString(PhysicalKey(key), fallback); }

        public void SetInt(string key, int value) { _store.SetInt(PhysicalKey(key), value); Note(key); }
        public void SetFloat(string key, float value) { _store.SetFloat(PhysicalKey(key), value); Note(key); }
        public void SetString(string key, string value) { _store.SetString(PhysicalKey(key), value); Note(key); }

        public void DeleteKey(string key) { _store.DeleteKey(PhysicalKey(key)); }
        public void Save() { _store.Save(); }

        public bool ClearNamespace()
        {
            if (IsDefault)
            {
                Debug.LogError("[Solrivio] Prefs: refusing to clear the default namespace; that is the player's real settings.");
                return false;
            }
            HashSet<string> keys = Index();
            // Keys written in an earlier session are also found, because Index loads the saved
            // list on first use.
            foreach (string logical in keys) _store.DeleteKey(PhysicalKey(logical));
            keys.Clear();
            _store.DeleteKey(_indexKey);
            _store.Save();
            return true;
        }

        void Note(string key)
        {
            if (IsDefault) return;
            HashSet<string> keys = Index();
            // Only a key that is new to the index causes the index string to be rewritten.
            if (!keys.Add(key)) return;
            _store.SetString(_indexKey, string.Join("\n", keys));
        }

        HashSet<string> Index()
        {
            // The parsed index is cached for the life of this view, and later edits go through the
            // cached set.
            if (_index != null) return _index;
            _index = new HashSet<string>();
            string raw = _store.GetString(_indexKey, "");
            if (raw.Length > 0)
            {
                string[] parts = raw.Split('\n');
                for (int i = 0; i < parts.Length; i++)
                {
                    // Empty segments are skipped, so a missing or empty index string yields an
                    // empty set.
                    if (parts[i].Length > 0) _index.Add(parts[i]);
                }
            }
            return _index;
        }
    }
}
