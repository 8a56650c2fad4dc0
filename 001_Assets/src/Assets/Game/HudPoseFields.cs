/*
 * Writes a parsed JSON object's entries onto a HudPose struct by reflection, recursing into nested
 * struct fields with the same key-matching and type rules. Apply boxes the pose once, and Write
 * and Convert call each other while sharing that box, so every write lands in one copy that is
 * unboxed at the end. A bad key or value adds a message to errs and is skipped, and the other keys
 * are still applied.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Solrivio.Game
{
    /// <summary>
    /// A pose's `set` written onto a <see cref="HudPose"/>: each key names a field (any case),
    /// numbers go to float and whole numbers to int, words to enums by name, objects to the
    /// nested rows (streak tiles, feed rows, the death card). The word "$me" in any text is
    /// the run's name for the local player.
    /// </summary>
    public static class HudPoseFields
    {
        public const string MeWord = "$me";

        public static void Apply(ref HudPose pose, HudPoseJsonObject set, string meName, List<string> errs)
        {
            if (set == null) return;
            // FieldInfo.SetValue on an unboxed struct would change only a temporary copy, so the
            // pose is boxed first and every field write lands in this one box.
            object boxed = pose;
            Write(boxed, set, meName, errs, "");
            // Unboxing copies the edited box back to the caller; keys that failed leave their
            // fields at the values they had before.
            pose = (HudPose)boxed;
        }

        private static void Write(object target, HudPoseJsonObject set, string me, List<string> errs, string path)
        {
            Type t = target.GetType();
            // Keys are visited in the order the JSON wrote them, so when two keys differ only by
            // case and resolve to the same field, the later one wins.
            foreach (string key in set.Keys)
            {
                // Only public instance fields match, so properties are never set; a nested failure
                // reports its dotted path, such as "set: Foo.bar is not a … field".
                FieldInfo f = t.GetField(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (f == null) { errs.Add("set: " + path + key + " is not a " + t.Name + " field"); continue; }
                object value;
                // The field's current value is passed in so that a nested object changes only the
                // keys it names and keeps the rest.
                string why = Convert(f.FieldType, f.GetValue(target), set[key], me, errs, path + f.Name + ".", out value);
                if (why != null) { errs.Add("set: " + path + f.Name + " " + why); continue; }
                f.SetValue(target, value);
            }
        }

        private static string Convert(Type type, object current, object json, string me, List<string> errs, string path, out object value)
        {
            value = null;
            if (json == null) return "is null";
            if (type == typeof(float))
            {
                if (!(json is double)) return "must be a number";
                value = (float)(double)json;
                return null;
            }
            if (type == typeof(int))
            {
                // Numbers arrive as double, so 3.0 becomes 3 while 2.5 is rejected.
                if (!(json is double) || (double)json != Math.Floor((double)json)) return "must be a whole number";
                value = (int)(double)json;
                return null;
            }
            if (type == typeof(bool))
            {
                if (!(json is bool)) return "must be true or false";
                value = json;
                return null;
            }
            if (type == typeof(string))
            {
                string s = json as string;
                if (s == null) return "must be text";
                // With me = "P1", the text "$me wins" becomes "P1 wins"; a null name removes the
                // word.
                value = s.Replace(MeWord, me ?? "");
                return null;
            }
            if (type.IsEnum)
            {
                // A whole number is taken as the enum's underlying value; text is trimmed and
                // matched without regard to case.
                if (json is double && (double)json == Math.Floor((double)json)) { value = Enum.ToObject(type, (int)(double)json); return null; }
                string word = json as string;
                if (word == null) return "must name a " + type.Name;
                try { value = Enum.Parse(type, word.Trim(), true); }
                catch (ArgumentException) { return "'" + word + "' is not a " + type.Name + " (" + string.Join(", ", Enum.GetNames(type)) + ")"; }
                return null;
            }
            // Other primitives such as double or long are excluded here and fall through to the
            // "cannot set" message, as do class types like arrays.
            if (type.IsValueType && !type.IsPrimitive)
            {
                HudPoseJsonObject inner = json as HudPoseJsonObject;
                if (inner == null) return "must be an object of " + type.Name + " fields";
                object boxed = current ?? Activator.CreateInstance(type);
                // Recurses into a boxed copy of the nested struct; the caller's SetValue then
                // stores the filled copy back into the parent field.
                Write(boxed, inner, me, errs, path);
                value = boxed;
                return null;
            }
            return "has a type the table cannot set (" + type.Name + ")";
        }
    }
}
