using System;
using System.Globalization;
using TMPro;

namespace Solrivio.Game
{
    /// <summary>
    /// How a rolling number is written: the words around it and how many decimals it shows, parsed once
    /// from a composite format ("{0}", "{0:0.00}", "{0:0.0}%", "+{0} XP"). A ticker rolls in whole units
    /// of the last decimal shown, so a value of 1.25 at two decimals is 125 units.
    /// </summary>
    public sealed class UiTickerFormat
    {
        /// <summary>A plain whole number.</summary>
        public static readonly UiTickerFormat Plain = new UiTickerFormat("", "", 0);

        public readonly string Prefix;
        public readonly string Suffix;
        public readonly int Decimals;
        /// <summary>Units per whole value: ten to the decimals.</summary>
        public readonly int Scale;

        UiTickerFormat(string prefix, string suffix, int decimals)
        {
            Prefix = prefix ?? "";
            Suffix = suffix ?? "";
            Decimals = decimals < 0 ? 0 : decimals;
            int scale = 1;
            for (int i = 0; i < Decimals; i++) scale *= 10;
            Scale = scale;
        }

        /// <summary>Parse a composite format; null or one without "{0" reads as plain.</summary>
        public static UiTickerFormat Of(string format)
        {
            if (string.IsNullOrEmpty(format)) return Plain;
            int open = format.IndexOf("{0", StringComparison.Ordinal);
            int close = open >= 0 ? format.IndexOf('}', open) : -1;
            if (open < 0 || close < 0) return Plain;
            string spec = format.Substring(open + 2, close - open - 2);
            int decimals = 0;
            int dot = spec.IndexOf('.');
            if (spec.StartsWith(":N", StringComparison.Ordinal) || spec.StartsWith(":F", StringComparison.Ordinal))
            {
                int d;
                if (int.TryParse(spec.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out d)) decimals = d;
            }
            else if (dot >= 0)
            {
                decimals = spec.Length - dot - 1;
            }
            return new UiTickerFormat(format.Substring(0, open), format.Substring(close + 1), decimals);
        }

        public int UnitsOf(int value)
        {
            return value * Scale;
        }

        /// <summary>The value in whole units, rounded to the nearest.</summary>
        public int UnitsOf(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
            return (int)Math.Round(value * Scale, MidpointRounding.AwayFromZero);
        }

        public float ValueOf(int units)
        {
            return (float)units / Scale;
        }

        /// <summary>The words for a count of units.</summary>
        public string Compose(int units)
        {
            string figure = Decimals == 0
                ? units.ToString(CultureInfo.InvariantCulture)
                : ((double)units / Scale).ToString("F" + Decimals, CultureInfo.InvariantCulture);
            return Prefix + figure + Suffix;
        }
    }

    /// <summary>A ticker writing into a TextMeshPro text.</summary>
    public sealed class TmpTickerTarget : ITickerTarget
    {
        public readonly TMP_Text Text;

        public TmpTickerTarget(TMP_Text text)
        {
            Text = text;
        }

        public void Show(int units, UiTickerFormat format)
        {
            if (Text != null) Text.SetText((format ?? UiTickerFormat.Plain).Compose(units));
        }
    }

    /// <summary>A ticker writing into block type.</summary>
    public sealed class BlockTextTickerTarget : ITickerTarget
    {
        public readonly BlockText Text;

        public BlockTextTickerTarget(BlockText text)
        {
            Text = text;
        }

        public void Show(int units, UiTickerFormat format)
        {
            if (Text != null) Text.SetText((format ?? UiTickerFormat.Plain).Compose(units));
        }
    }
}
