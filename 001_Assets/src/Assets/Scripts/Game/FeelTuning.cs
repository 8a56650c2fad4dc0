/*
 * Describes the values that can be tuned at runtime and how to reach them. FeelGroup names fields
 * on an owner type, optionally nested inside one struct field, or carries a delegate that builds
 * custom bindings. FeelBinding reads and writes a single value as a float, converting bool and int
 * fields. FeelTargets maps a group's owner type, and for bot groups its tier, to the live
 * component instance.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// A titled group of tunable fields on one owner type, or a custom set of bindings.
    /// </summary>
    public sealed class FeelGroup
    {
        public readonly string Title;
        public readonly string KeyPrefix;
        public readonly Type OwnerType;
        public readonly string StructField;
        public readonly string Tier;
        public readonly string[] Fields;
        public readonly Func<FeelBinding[]> Custom;

        public FeelGroup(string title, string keyPrefix, Type ownerType, string structField,
            string tier, params string[] fields)
        {
            Title = title; KeyPrefix = keyPrefix; OwnerType = ownerType;
            StructField = structField; Tier = tier; Fields = fields;
        }

        /// <summary>
        /// This constructor leaves StructField, Tier and Fields null, so the Custom delegate is the
        /// group's only source of bindings.
        /// </summary>
        public FeelGroup(string title, string keyPrefix, Type ownerType,
            Func<FeelBinding[]> custom)
        {
            Title = title; KeyPrefix = keyPrefix; OwnerType = ownerType; Custom = custom;
        }
    }

    /// <summary>
    /// One tunable knob, plus how to read and write it.
    ///
    /// A field can sit one level deep, inside the value held by Outer; reads and writes then
    /// go through that outer field.
    /// </summary>
    public sealed class FeelBinding
    {
        public readonly string Key;
        public readonly string Label;
        public readonly FieldInfo Outer;
        public readonly FieldInfo Field;
        public readonly RangeAttribute Range;

        private readonly Func<float> _cellGet;
        private readonly Action<float> _cellSet;
        private readonly bool _cellIsBool;

        public FeelBinding(string key, FieldInfo outer, FieldInfo field)
        {
            Key = key; Label = field.Name; Outer = outer; Field = field;
            // A RangeAttribute declared on the field itself takes precedence, and
            // FeelTuning.RangeFor(key) is asked only when the field has none.
            Range = (RangeAttribute)Attribute.GetCustomAttribute(field, typeof(RangeAttribute))
                ?? FeelTuning.RangeFor(key);
        }

        /// <summary>
        /// Outer and Field stay null here, so Get and Set run entirely through the delegates and
        /// ignore the owner argument.
        /// </summary>
        public FeelBinding(string key, string label, Func<float> get, Action<float> set, float min, float max)
        {
            Key = key; Label = label; _cellGet = get; _cellSet = set;
            Range = new RangeAttribute(min, max);
        }

        public FeelBinding(string key, string label, Func<bool> get, Action<bool> set)
        {
            Key = key; Label = label;
            // A bool is exposed as 0 or 1, and on write only a value above 0.5 counts as true: 0.6
            // sets true, while 0.5 sets false.
            _cellGet = () => get() ? 1f : 0f;
            _cellSet = v => set(v > 0.5f);
            _cellIsBool = true;
            Range = new RangeAttribute(0f, 1f);
        }

        /// <summary>
        /// A delegate binding reports bool or float, depending on which constructor built it.
        /// </summary>
        public Type FieldType => Field != null ? Field.FieldType : (_cellIsBool ? typeof(bool) : typeof(float));

        public float Get(object owner)
        {
            if (_cellGet != null) return _cellGet();
            // For a nested field, the outer value is read first and the inner field is read from
            // that value.
            object parent = Outer != null ? Outer.GetValue(owner) : owner;
            object v = Field.GetValue(parent);
            if (v is bool b) return b ? 1f : 0f;
            if (v is int i) return i;
            // Any field type other than bool or int is unboxed as float, and a field of another
            // type, such as double, throws an InvalidCastException here.
            return (float)v;
        }

        public void Set(object owner, float value)
        {
            if (_cellSet != null) { _cellSet(value); return; }
            // An int field is rounded rather than truncated, so 2.7 is stored as 3.
            object v = Field.FieldType == typeof(bool) ? value > 0.5f
                     : Field.FieldType == typeof(int) ? (object)Mathf.RoundToInt(value)
                     : value;
            if (Outer == null)
            {
                Field.SetValue(owner, v);
                return;
            }
            // Reading the outer value may hand back a boxed copy; the copy is mutated and
            // written back so the change is not lost with it.
            object structCopy = Outer.GetValue(owner);
            Field.SetValue(structCopy, v);
            Outer.SetValue(owner, structCopy);
        }
    }

    /// <summary>
    /// Collects the tunable components.
    /// </summary>
    public sealed class FeelTargets
    {
        public PlayerCamera Camera;
        public Viewmodel Viewmodel;
        public GameAudio Audio;
        public HudFeedback Hud;
        public BotDifficulty Easy, Normal, Hard, Veteran;

        public object For(FeelGroup group)
        {
            Type t = group.OwnerType;
            object o = t == typeof(PlayerCamera) ? Camera
                : t == typeof(Viewmodel) ? (object)Viewmodel
                : t == typeof(GameAudio) ? Audio
                : t == typeof(HudFeedback) ? Hud
                : (t == typeof(BotDifficulty) ? Tier(group.Tier) : null);
            // Unity's overloaded == treats a destroyed component as null, so a destroyed target
            // becomes a true null for callers.
            return o is UnityEngine.Object u && u == null ? null : o;
        }

        public BotDifficulty Tier(string tier)
        {
            // Any result other than Easy, Hard or Veteran, including an unknown tier name,
            // resolves to the Normal difficulty.
            switch (FeelTuning.TierOf(tier))
            {
                case "Easy": return Easy;
                case "Hard": return Hard;
                case "Veteran": return Veteran;
                default: return Normal;
            }
        }
    }
}
