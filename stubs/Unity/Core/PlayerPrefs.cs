// Stand-in for Unity: UnityEngine.PlayerPrefs, kept in the file "prefs" under
// Application.persistentDataPath (one "type<TAB>key<TAB>value" line each, escaped).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;
        static bool s_Dirty;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "prefs"); } }

        static Dictionary<string, object> Values
        {
            get
            {
                if (s_Values == null) s_Values = Read();
                return s_Values;
            }
        }

        static Dictionary<string, object> Read()
        {
            var values = new Dictionary<string, object>();
            string path = FilePath;
            if (!File.Exists(path)) return values;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 3) continue;
                string key = Unescape(parts[1]), raw = Unescape(parts[2]);
                switch (parts[0])
                {
                    case "i":
                        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) values[key] = i;
                        break;
                    case "f":
                        if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) values[key] = f;
                        break;
                    case "s":
                        values[key] = raw;
                        break;
                }
            }
            return values;
        }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }

        public static int GetInt(string key, int defaultValue)
        {
            return Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue)
        {
            return Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        }

        public static string GetString(string key, string defaultValue)
        {
            return Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        }

        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value ?? ""); }

        static void Set(string key, object value)
        {
            Values[key] = value;
            s_Dirty = true;
        }

        public static void DeleteKey(string key)
        {
            if (Values.Remove(key)) s_Dirty = true;
        }

        /// <summary>Writes the values to the file (the player also saves when it quits).</summary>
        public static void Save()
        {
            if (s_Values == null || !s_Dirty) return;
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, object> kv in s_Values)
            {
                string type, raw;
                if (kv.Value is int i) { type = "i"; raw = i.ToString(CultureInfo.InvariantCulture); }
                else if (kv.Value is float f) { type = "f"; raw = f.ToString("R", CultureInfo.InvariantCulture); }
                else { type = "s"; raw = (string)kv.Value; }
                sb.Append(type).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(raw)).Append('\n');
            }
            string path = FilePath;
            // A temp file of this process's own: two players saving at once each replace the file whole.
            string temp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, sb.ToString());
            File.Move(temp, path, true);
            s_Dirty = false;
        }

        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
            }
            return sb.ToString();
        }
    }
}
