/*
 * Reads JSON text into plain objects by recursive descent, with one cursor index passed by ref
 * through every helper. Each helper starts at its first character and leaves the cursor just past
 * what it consumed, skipping whitespace where a token may follow. Any syntax problem is thrown as
 * a FormatException that carries a line and column, and Parse turns it into its error text with a
 * null result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Solrivio.Game
{
    /// <summary>
    /// One JSON object of tools/hudposes.json: its keys in the order written.
    /// A missing key reads as null.
    /// </summary>
    public sealed class HudPoseJsonObject
    {
        /// <summary>
        /// The dictionary gives lookups and the list keeps the order in which keys were written;
        /// the two always hold the same keys.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly List<string> _keys = new List<string>();

        public IList<string> Keys { get { return _keys; } }

        public bool Has(string key) { return key != null && _values.ContainsKey(key); }

        public object this[string key]
        {
            // A missing key and a key whose value is JSON null both read as null, so Has is the
            // only way to tell them apart.
            get { object v; return key != null && _values.TryGetValue(key, out v) ? v : null; }
            // A key goes into the order list only the first time it is set, so overwriting a key
            // keeps its original position.
            set { if (!_values.ContainsKey(key)) _keys.Add(key); _values[key] = value; }
        }
    }

    /// <summary>
    /// The pose table's JSON reader: objects as <see cref="HudPoseJsonObject"/>, arrays as
    /// List&lt;object&gt;, numbers as double, strings, true/false and null.
    /// </summary>
    public static class HudPoseJson
    {
        public static object Parse(string json, out string error)
        {
            error = null;
            if (json == null) { error = "no text"; return null; }
            int at = 0;
            try
            {
                object v = Value(json, ref at);
                // Trailing whitespace is allowed, but any other text after the first value fails;
                // for example, "1 2" reports text after the end.
                Skip(json, ref at);
                if (at < json.Length) throw new FormatException("text after the end at " + Where(json, at));
                return v;
            }
            catch (FormatException e) { error = e.Message; return null; }
        }

        private static object Value(string s, ref int at)
        {
            Skip(s, ref at);
            if (at >= s.Length) throw new FormatException("the text ends where a value was expected");
            char c = s[at];
            if (c == '{') return Obj(s, ref at);
            if (c == '[') return Arr(s, ref at);
            if (c == '"') return Str(s, ref at);
            // The literal words are tried before the number scan, so "tru" matches none of them,
            // scans zero number characters and fails at its start.
            if (Word(s, ref at, "true")) return true;
            if (Word(s, ref at, "false")) return false;
            if (Word(s, ref at, "null")) return null;
            int start = at;
            while (at < s.Length && "+-0123456789.eE".IndexOf(s[at]) >= 0) at++;
            double d;
            if (at == start || !double.TryParse(s.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw new FormatException("not a JSON value at " + Where(s, start));
            return d;
        }

        private static HudPoseJsonObject Obj(string s, ref int at)
        {
            var o = new HudPoseJsonObject();
            at++;
            Skip(s, ref at);
            // This handles an empty object; inside the loop a comma must be followed by a key, so
            // a trailing comma fails with "a key was expected".
            if (at < s.Length && s[at] == '}') { at++; return o; }
            while (true)
            {
                Skip(s, ref at);
                if (at >= s.Length || s[at] != '"') throw new FormatException("a key was expected at " + Where(s, at));
                string key = Str(s, ref at);
                // Duplicate keys are rejected rather than overwritten, and the reported position
                // is just after the repeated key.
                if (o.Has(key)) throw new FormatException("the key \"" + key + "\" is written twice at " + Where(s, at));
                Expect(s, ref at, ':');
                o[key] = Value(s, ref at);
                Skip(s, ref at);
                if (at < s.Length && s[at] == ',') { at++; continue; }
                Expect(s, ref at, '}');
                return o;
            }
        }

        private static List<object> Arr(string s, ref int at)
        {
            var list = new List<object>();
            at++;
            Skip(s, ref at);
            // After a comma Value is called directly, so a trailing comma in an array fails as
            // "not a JSON value" at the ']'.
            if (at < s.Length && s[at] == ']') { at++; return list; }
            while (true)
            {
                list.Add(Value(s, ref at));
                Skip(s, ref at);
                if (at < s.Length && s[at] == ',') { at++; continue; }
                Expect(s, ref at, ']');
                return list;
            }
        }

        private static string Str(string s, ref int at)
        {
            var sb = new StringBuilder();
            // Steps past the opening quote; the loop ends at the first quote that is not escaped
            // and leaves the cursor just after it.
            at++;
            while (at < s.Length)
            {
                char c = s[at++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (at >= s.Length) break;
                char e = s[at++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (at + 4 > s.Length) throw new FormatException("a broken \\u escape at " + Where(s, at));
                        // A sequence that is not hex makes int.Parse throw a FormatException,
                        // which Parse reports like any other syntax error.
                        sb.Append((char)int.Parse(s.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        at += 4;
                        break;
                    // Any other escaped character is kept as itself, which covers \", \\ and \/.
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("a string is not closed");
        }

        private static bool Word(string s, ref int at, string w)
        {
            // CompareOrdinal compares at most the characters left in the text, so a word cut off
            // by the end of the text does not match.
            if (string.CompareOrdinal(s, at, w, 0, w.Length) != 0) return false;
            at += w.Length;
            return true;
        }

        private static void Expect(string s, ref int at, char c)
        {
            Skip(s, ref at);
            if (at >= s.Length || s[at] != c) throw new FormatException("'" + c + "' was expected at " + Where(s, at));
            at++;
        }

        private static void Skip(string s, ref int at)
        {
            while (at < s.Length && char.IsWhiteSpace(s[at])) at++;
        }

        // "line L column C" of a character index.
        private static string Where(string s, int at)
        {
            int line = 1, col = 1;
            for (int i = 0; i < at && i < s.Length; i++) { if (s[i] == '\n') { line++; col = 1; } else col++; }
            return "line " + line + " column " + col;
        }
    }
}
