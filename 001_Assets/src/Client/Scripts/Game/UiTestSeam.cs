/*
 * UiTestSeam reads and writes a public static field or property of a type in its own assembly by
 * reflection, optionally stepping one level further into a public instance member of that value.
 * Resolve is shared by Missing, TryGet and TrySet: it returns null on success or a readable reason
 * naming the type, member and owner. UiTestReport only holds collected results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Solrivio.Game
{
    public sealed class UiTestSeam
    {
        public readonly string TypeName;
        public readonly string Path;
        public readonly string Owner;

        public UiTestSeam(string typeName, string path, string owner) { TypeName = typeName; Path = path; Owner = owner; }
        /// <summary>
        /// Drops the namespace from TypeName, so TypeName "A.B.Hud" with Path "Scale" gives
        /// "Hud.Scale".
        /// </summary>
        public string Name { get { int d = TypeName != null ? TypeName.LastIndexOf('.') : -1; return (d >= 0 ? TypeName.Substring(d + 1) : TypeName) + "." + Path; } }

        /// <summary>
        /// Returns null when the seam resolves, otherwise the reason it cannot.
        /// </summary>
        public string Missing() { Type t; MemberInfo a, b; return Resolve(out t, out a, out b); }

        public bool TryGet(out object value)
        {
            value = null; Type t; MemberInfo a, b;
            if (Resolve(out t, out a, out b) != null) return false;
            // With a second segment, a null first value yields false; with one segment, a null
            // value still counts as success.
            try { object o = Read(a, null); if (b != null) o = o != null ? Read(b, o) : null; value = o; return b == null || o != null; }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Converts with invariant culture, so a stored int or double also works; values that
        /// cannot convert give the fallback.
        /// </summary>
        public float GetFloat(float fallback) { object v; if (!TryGet(out v) || v == null) return fallback; try { return Convert.ToSingle(v, CultureInfo.InvariantCulture); } catch (Exception) { return fallback; } }
        /// <summary>
        /// Only a boxed bool is accepted; any other type returns the fallback.
        /// </summary>
        public bool GetBool(bool fallback) { object v; return TryGet(out v) && v is bool ? (bool)v : fallback; }

        public bool TrySet(object value, out object previous)
        {
            previous = null; Type t; MemberInfo a, b;
            // Writes are refused for two-segment paths, so only static members can be set.
            if (Resolve(out t, out a, out b) != null || b != null) return false;
            try
            {
                // The old value is read before writing so the caller can restore it later.
                previous = Read(a, null);
                Type ft = a is FieldInfo ? ((FieldInfo)a).FieldType : ((PropertyInfo)a).PropertyType;
                // Values already of the member type pass through unchanged; others are converted,
                // e.g. a double 2.0 for a float field; a failed conversion is caught and returns
                // false.
                object v = value == null || ft.IsInstanceOfType(value) ? value : Convert.ChangeType(value, ft, CultureInfo.InvariantCulture);
                if (a is FieldInfo) ((FieldInfo)a).SetValue(null, v); else ((PropertyInfo)a).SetValue(null, v, null);
                return true;
            }
            catch (Exception) { return false; }
        }

        private string Resolve(out Type type, out MemberInfo first, out MemberInfo second)
        {
            first = second = null;
            type = string.IsNullOrEmpty(TypeName) ? null : typeof(UiTestSeam).Assembly.GetType(TypeName, false);
            string owner = string.IsNullOrEmpty(Owner) ? "" : " (" + Owner + ")";
            if (type == null) return "missing seam " + Name + ": no type " + TypeName + owner;
            // A null Path becomes "", so the lookup of parts[0] fails with a message; segments
            // after the second are ignored.
            string[] parts = (Path ?? "").Split('.');
            first = Member(type, parts[0], BindingFlags.Public | BindingFlags.Static);
            if (first == null) return "missing seam " + Name + ": " + type.Name + " has no public static " + parts[0] + owner;
            if (parts.Length < 2) return null;
            Type nested = first is FieldInfo ? ((FieldInfo)first).FieldType : ((PropertyInfo)first).PropertyType;
            second = Member(nested, parts[1], BindingFlags.Public | BindingFlags.Instance);
            if (second == null) return "missing seam " + Name + ": " + nested.Name + " has no public " + parts[1] + owner;
            return null;
        }
        private static MemberInfo Member(Type type, string name, BindingFlags flags)
        {
            FieldInfo f = type.GetField(name, flags);
            if (f != null) return f;
            PropertyInfo p = type.GetProperty(name, flags);
            // Indexed properties are rejected because they cannot be read without arguments.
            return p != null && p.GetIndexParameters().Length == 0 ? (MemberInfo)p : null;
        }
        private static object Read(MemberInfo m, object target)
        {
            FieldInfo f = m as FieldInfo;
            return f != null ? f.GetValue(target) : ((PropertyInfo)m).GetValue(target, null);
        }
    }

    [Serializable]
    public sealed class UiTestReport
    {
        public bool ok; public string prefsNamespace; public int requestedWidth, requestedHeight, actualWidth, actualHeight; public bool windowClamped; public float seconds;
        /// <summary>
        /// Lists start empty so results can be appended without null checks.
        /// </summary>
        public List<UiTestPageResult> pages = new List<UiTestPageResult>(); public List<UiTestShotResult> shots = new List<UiTestShotResult>();
        public UiTestMatchResult match = new UiTestMatchResult(); public List<string> consoleErrors = new List<string>(); public List<string> problems = new List<string>();
    }
}
