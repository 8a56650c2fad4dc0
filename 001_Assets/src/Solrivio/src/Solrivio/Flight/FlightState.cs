/*
 * Flattens an object graph into a list of path-addressed leaves and writes such a list back into a
 * graph, using reflection over instance fields. Write starts at the root with an empty prefix;
 * WriteValue turns scalars into leaves through LeafOf, arrays into a length leaf plus one entry
 * per index, and anything else into a WriteObject call over the sorted fields from FieldsOf. Apply
 * indexes the leaves by path and walks the target graph the same way through ApplyValue and
 * ApplyObject, with ValueOf parsing each scalar back. Both directions share the FieldsOf cache and
 * the MaxDepth limit, so the same types yield the same paths either way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Solrivio.Game
{
    /// <summary>
    /// The World serialized the way the replay viewer needs it: one leaf per scalar, addressed by
    /// path, and read back the same way. Kept Unity-free.
    /// </summary>
    public static class FlightState
    {
        /// <summary>
        /// A record: Path is the dotted address, `players[17].grapple`;
        /// Kind is one of
        /// n array length (on the `.#` path) | s string or decimal | b bool | f float | d double
        /// i enum, char, or any integer up to 64 bits
        /// z a null leaf | 0 a null object or array
        /// Value is the text of it. Floats travel as their 32-bit IEEE bit pattern and doubles as
        /// their 64, so every number reads back bit for bit.
        /// </summary>
        public readonly struct Leaf
        {
            public readonly string Path;
            public readonly string Kind;
            public readonly string Value;

            public Leaf(string path, string kind, string value)
            {
                Path = path;
                Kind = kind;
                Value = value;
            }
        }

        /// <summary>
        /// Nesting limit for both walks; each array element and each non-scalar object adds one
        /// level, and going past it throws instead of recursing further.
        /// </summary>
        const int MaxDepth = 24;
        /// <summary>
        /// Matches the FieldAttributes flag the runtime sets on fields marked [NonSerialized];
        /// FieldsOf skips any field carrying it.
        /// </summary>
        const int NotSerializedBit = 128;

        /// <summary>
        /// Read and filled only inside a lock on itself, so each type's field list is built once
        /// even when several threads ask.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo[]> FieldsCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>The fields that are state. Sorted, so the order is the language's and not the runtime's.</summary>
        static FieldInfo[] FieldsOf(Type t)
        {
            lock (FieldsCache)
            {
                if (FieldsCache.TryGetValue(t, out var cached))
                {
                    return cached;
                }

                var list = new List<FieldInfo>();
                // Walks up through every base class with DeclaredOnly, because a plain GetFields
                // on the derived type would not return the private fields of its bases.
                for (var bt = t; bt != null; bt = bt.BaseType)
                foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly))
                {
                    // Constants, delegate-typed fields and fields flagged NotSerialized are
                    // skipped; every other instance field, public or private, counts as state.
                    if ((f.Attributes & (FieldAttributes)NotSerializedBit) != 0 || f.IsLiteral
                        || typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        continue;
                    }

                    list.Add(f);
                }

                // Ordinal name order fixes the leaf order that Hash depends on; fields from base
                // and derived classes end up interleaved by name rather than grouped by class.
                list.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                var result = list.ToArray();
                FieldsCache[t] = result;
                return result;
            }
        }

        static bool IsLeaf(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);

        /// <summary>
        /// Top-level fields get no leading dot: Join("", "players") gives players,
        /// Join("players[17]", "grapple") gives players[17].grapple.
        /// </summary>
        static string Join(string prefix, string name) => prefix.Length == 0 ? name : prefix + "." + name;

        /// ---------------------------------------------------------------- write

        public static List<Leaf> Write(object root)
        {
            var leaves = new List<Leaf>();
            // The extra list is the stack of reference objects on the current path, which
            // WriteObject uses to detect cycles.
            WriteObject(root, root.GetType(), "", leaves, new List<object>(), 0);
            return leaves;
        }

        /// <summary>FNV-1a over the leaves, one line per leaf: path, kind and value, tab-separated.</summary>
        public static ulong Hash(List<Leaf> leaves)
        {
            // The 64-bit FNV offset basis; the multiplier below is the 64-bit FNV prime.
            var hash = 14695981039346656037UL;
            var line = new StringBuilder();
            for (var i = 0; i < leaves.Count; i++)
            {
                line.Clear();
                line.Append(leaves[i].Path).Append('\t').Append(leaves[i].Kind).Append('\t').Append(leaves[i].Value)
                    .Append('\n');
                // Each leaf's line is folded in as UTF-8 bytes one at a time, so reordering the
                // leaves generally changes the result.
                var bytes = Encoding.UTF8.GetBytes(line.ToString());
                for (var j = 0; j < bytes.Length; j++)
                {
                    hash ^= bytes[j];
                    hash *= 1099511628211UL;
                }
            }

            return hash;
        }

        static void WriteValue(object v, Type declared, string path, List<Leaf> leaves, List<object> stack,
            int depth)
        {
            // The runtime type wins over the declared one, so an object-typed field holding a
            // boxed int becomes an i leaf; only a null falls back to the declared type.
            var t = v != null ? v.GetType() : declared;
            if (IsLeaf(t))
            {
                leaves.Add(LeafOf(path, t, v));
                return;
            }

            // A null with a scalar declared type already became a z leaf above; any other null,
            // including an empty Nullable<T> or a null array, is recorded as 0.
            if (v == null)
            {
                leaves.Add(new Leaf(path, "0", ""));
                return;
            }

            if (depth > MaxDepth)
            {
                throw new NotSupportedException(
                    "FlightState: " + path + " is deeper than " + MaxDepth);
            }

            if (t.IsArray)
            {
                var arr = (Array)v;
                if (arr.Rank != 1)
                {
                    throw new NotSupportedException("FlightState: " + path + " is a multi-dimensional array");
                }

                // The length comes first in its own leaf: an array of 3 writes path.# = 3, then
                // path[0] to path[2]; Apply needs it to size the array before reading elements.
                leaves.Add(new Leaf(path + ".#", "n", arr.Length.ToString(CultureInfo.InvariantCulture)));
                var et = t.GetElementType();
                for (var i = 0; i < arr.Length; i++)
                {
                    WriteValue(arr.GetValue(i), et, path + "[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                        leaves, stack, depth + 1);
                }

                return;
            }

            WriteObject(v, t, path, leaves, stack, depth + 1);
        }

        static void WriteObject(object o, Type t, string prefix, List<Leaf> leaves, List<object> stack, int depth)
        {
            // Only reference objects can form a cycle, so only they are stacked; the scan compares
            // identity, not Equals.
            if (!t.IsValueType)
            {
                for (var i = 0; i < stack.Count; i++)
                {
                    if (ReferenceEquals(stack[i], o))
                    {
                        throw new NotSupportedException("FlightState: a reference cycle at " + prefix);
                    }
                }

                stack.Add(o);
            }

            // A List or a Dictionary would walk as its private fields (_items, _version, _syncRoot)
            // and quietly depend on Version.
            if (typeof(IEnumerable).IsAssignableFrom(t) && t != typeof(string) && !t.IsArray
                && t.Namespace != null && t.Namespace.StartsWith("System.Collections", StringComparison.Ordinal))
            {
                throw new NotSupportedException(
                    "FlightState: " + prefix + " is a " + t.Name + "; only arrays are walked");
            }

            var fields = FieldsOf(t);
            for (var i = 0; i < fields.Length; i++)
            {
                WriteValue(fields[i].GetValue(o), fields[i].FieldType, Join(prefix, fields[i].Name), leaves, stack,
                    depth);
            }

            if (!t.IsValueType)
            {
                // Popped after the fields, so the stack holds only the current path: one object
                // reached through two branches is written twice, not rejected.
                stack.RemoveAt(stack.Count - 1);
            }
        }

        static Leaf LeafOf(string path, Type t, object v)
        {
            if (v == null)
            {
                return new Leaf(path, "z", "");
            }

            if (t == typeof(string))
            {
                return new Leaf(path, "s", (string)v);
            }

            if (t == typeof(bool))
            {
                return new Leaf(path, "b", (bool)v ? "1" : "0");
            }

            if (t == typeof(float))
            {
                // The bit pattern rather than text, so negative zero and NaN payloads round-trip
                // exactly.
                return new Leaf(path, "f",
                    BitConverter.SingleToInt32Bits((float)v).ToString(CultureInfo.InvariantCulture));
            }

            if (t == typeof(double))
            {
                return new Leaf(path, "d",
                    BitConverter.DoubleToInt64Bits((double)v).ToString(CultureInfo.InvariantCulture));
            }

            if (t == typeof(decimal))
            {
                // A decimal travels as invariant text under kind s; ValueOf tells it from a string
                // by the field's type, not by the kind.
                return new Leaf(path, "s", ((decimal)v).ToString(CultureInfo.InvariantCulture));
            }

            var under = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
            if (under == typeof(ulong))
            {
                // Kept apart because Convert.ToInt64 throws for values above long.MaxValue; an
                // enum is written as its underlying integer, never its name.
                return new Leaf(path, "i", Convert.ToUInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }

            if (under == typeof(char))
            {
                // A char is written as its UTF-16 code, e.g. 'A' as 65.
                return new Leaf(path, "i", ((int)(char)v).ToString(CultureInfo.InvariantCulture));
            }

            // Everything else is an integer; int64 holds all of it, ulong is the one beyond that.
            return new Leaf(path, "i", Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
        }

        /// ---------------------------------------------------------------- read

        /// <summary>
        /// The leaves into the graph. Returns the paths that were not there, which the caller is
        /// right to refuse on.
        /// </summary>
        public static List<string> Apply(object root, List<Leaf> leaves)
        {
            var byPath = new Dictionary<string, Leaf>(leaves.Count);
            for (var i = 0; i < leaves.Count; i++)
            {
                // When two leaves share a path the later one wins.
                byPath[leaves[i].Path] = leaves[i];
            }

            // Only paths the graph asks for are looked up; leaves with no matching field are
            // ignored and not reported.
            var missing = new List<string>();
            ApplyObject(root, root.GetType(), "", byPath, missing, 0);
            return missing;
        }

        static object ValueOf(Leaf l, Type t)
        {
            if (l.Kind == "z" || l.Kind == "0")
            {
                return null;
            }

            if (t == typeof(string))
            {
                return l.Value;
            }

            if (t == typeof(bool))
            {
                // Anything other than 1 reads back as false.
                return l.Value == "1";
            }

            if (t == typeof(float))
            {
                return BitConverter.Int32BitsToSingle(int.Parse(l.Value, CultureInfo.InvariantCulture));
            }

            if (t == typeof(double))
            {
                return BitConverter.Int64BitsToDouble(long.Parse(l.Value, CultureInfo.InvariantCulture));
            }

            if (t == typeof(decimal))
            {
                return decimal.Parse(l.Value, CultureInfo.InvariantCulture);
            }

            var under = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
            object num;
            if (under == typeof(ulong))
            {
                num = ulong.Parse(l.Value, CultureInfo.InvariantCulture);
            }
            else if (under == typeof(char))
            {
                num = (char)int.Parse(l.Value, CultureInfo.InvariantCulture);
            }
            else
            {
                // Narrower integers are parsed as long, then converted, so a value that does not
                // fit, such as 300 into a byte field, throws OverflowException.
                num = Convert.ChangeType(long.Parse(l.Value, CultureInfo.InvariantCulture), under,
                    CultureInfo.InvariantCulture);
            }

            // Enum.ToObject keeps integers that have no named member.
            return t.IsEnum ? Enum.ToObject(t, num) : num;
        }

        static object ApplyValue(object current, Type declared, string path, Dictionary<string, Leaf> byPath,
            List<string> missing, int depth)
        {
            // A Nullable<T> field is read as its T, so a 0 leaf written for an empty value comes
            // back as null through ValueOf.
            var leafType = Nullable.GetUnderlyingType(declared) ?? declared;
            if (IsLeaf(leafType))
            {
                if (byPath.TryGetValue(path, out var l))
                {
                    return ValueOf(l, leafType);
                }

                // An absent scalar keeps the current value and is reported, so a partial leaf list
                // updates only what it holds.
                missing.Add(path);
                return current;
            }

            // A 0 leaf at a non-scalar path makes the field null, dropping the current object or
            // array.
            if (byPath.TryGetValue(path, out var z) && z.Kind == "0")
            {
                return null;
            }

            if (depth > MaxDepth)
            {
                throw new NotSupportedException("FlightState: " + path + " is deeper than " + MaxDepth);
            }

            if (declared.IsArray)
            {
                if (!byPath.TryGetValue(path + ".#", out var nl))
                {
                    missing.Add(path + ".#");
                    return current;
                }

                var n = int.Parse(nl.Value, CultureInfo.InvariantCulture);
                var et = declared.GetElementType();
                var arr = current as Array;
                // A matching length reuses the current array; otherwise the common prefix is
                // copied, e.g. length 3 and n = 5 keeps three elements and leaves two defaults to
                // be filled from the leaves.
                if (arr == null || arr.Length != n)
                {
                    var fresh = Array.CreateInstance(et, n);
                    if (arr != null)
                    {
                        Array.Copy(arr, fresh, Math.Min(arr.Length, n));
                    }

                    arr = fresh;
                }

                for (var i = 0; i < n; i++)
                {
                    var next = ApplyValue(arr.GetValue(i), et, path + "[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                        byPath, missing, depth + 1);
                    // GetValue hands out a boxed copy of a struct element; SetValue is what puts
                    // the updated copy into the array.
                    arr.SetValue(next, i);
                }

                return arr;
            }

            // A missing object is created from the declared type, private constructors allowed; an
            // existing one keeps its runtime type and is filled in place.
            var obj = current ?? Activator.CreateInstance(leafType, true);
            ApplyObject(obj, obj.GetType(), path, byPath, missing, depth + 1);
            return obj;
        }

        static void ApplyObject(object o, Type t, string prefix, Dictionary<string, Leaf> byPath, List<string> missing,
            int depth)
        {
            var fields = FieldsOf(t);
            for (var i = 0; i < fields.Length; i++)
            {
                // For a struct-typed field this is a boxed copy that ApplyValue fills, which is
                // why value-type fields are always set back below.
                var cur = fields[i].GetValue(o);
                var next = ApplyValue(cur, fields[i].FieldType, Join(prefix, fields[i].Name), byPath, missing, depth);
                // An array's length can change under the fields; the new one has to be written back,
                // and writing the same reference back is always safe.
                if (fields[i].FieldType.IsValueType || !ReferenceEquals(cur, next))
                {
                    fields[i].SetValue(o, next);
                }
            }
        }
    }
}
