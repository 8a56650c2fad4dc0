/*
 * Keeps preference values in memory in one dictionary from key to boxed value, so a key holds
 * whichever type was written to it last. Typed reads return the fallback when the key is absent or
 * holds another type, and every member rejects a null key through Checked.
 */
using System;
using System.Collections.Generic;

namespace Solrivio.Game
{
    public sealed class MemoryPrefs : IPrefsStore
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public int Count { get { return _values.Count; } }
        public List<string> Keys { get { return new List<string>(_values.Keys); } }

        public bool HasKey(string key) { return _values.ContainsKey(Checked(key)); }

        public int GetInt(string key, int fallback)
        {
            object value;
            // The type test is exact, so a key last written with SetFloat reads back here as the
            // fallback, with no conversion between int and float.
            return _values.TryGetValue(Checked(key), out value) && value is int ? (int)value : fallback;
        }

        public float GetFloat(string key, float fallback)
        {
            object value;
            return _values.TryGetValue(Checked(key), out value) && value is float ? (float)value : fallback;
        }

        public string GetString(string key, string fallback)
        {
            object value;
            return _values.TryGetValue(Checked(key), out value) && value is string ? (string)value : fallback;
        }

        public void SetInt(string key, int value) { _values[Checked(key)] = value; }
        public void SetFloat(string key, float value) { _values[Checked(key)] = value; }
        /// <summary>
        /// A null string is stored as empty, so GetString never returns null for a key written
        /// through SetString.
        /// </summary>
        public void SetString(string key, string value) { _values[Checked(key)] = value ?? ""; }
        public void DeleteKey(string key) { _values.Remove(Checked(key)); }
        /// <summary>
        /// There is nothing to flush, since values live only as long as this object.
        /// </summary>
        public void Save() { }
        public void Clear() { _values.Clear(); }

        public MemoryPrefs Clone()
        {
            MemoryPrefs copy = new MemoryPrefs();
            // The setters only store ints, floats and strings, all immutable, so copying the
            // entries gives a store whose later writes leave this one unchanged.
            foreach (KeyValuePair<string, object> pair in _values) copy._values[pair.Key] = pair.Value;
            return copy;
        }

        static string Checked(string key)
        {
            if (key == null) throw new ArgumentNullException("key");
            return key;
        }
    }
}
