/*
 * Holds option fields with defaults and fills some of them from command-line arguments. Parse
 * walks the arguments once, and each flag it knows consumes the argument after it. Only five flags
 * are read, so the other fields keep their defaults or values set by the caller.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Solrivio.Game
{
    public sealed class FlightOptions
    {
        public bool Enabled = true;
        public float RingSeconds = 45f;
        public float KeyframeSeconds = 10f;
        public int MaxRestores = 64;
        public int MaxDumps = 5;
        public int MaxFiles = 10;
        public int Rows = 16;
        public int MaxRows = 64;
        public int FaultAtTick = -1;
        public int DumpAtTick = -1;
        public string Build = "";
        public string Directory;

        public static FlightOptions Parse(IReadOnlyList<string> args, FlightOptions into = null)
        {
            // When into is given, that object is changed and returned, so flags override what the
            // caller set before.
            var o = into ?? new FlightOptions();
            if (args == null) return o;
            for (var i = 0; i < args.Count; i++)
            {
                var a = args[i];
                // A flag in last place has no next and leaves its field unchanged.
                var next = i + 1 < args.Count ? args[i + 1] : null;
                switch (a)
                {
                    case "--flight":
                        if (next == null) break;
                        // Any value other than off, 0 or false turns it on, so "--flight no"
                        // enables it.
                        o.Enabled = !(next == "off" || next == "0" || next == "false");
                        i++;
                        break;
                    case "--flight-dir":
                        if (next == null) break;
                        // The next argument is taken even when it is another flag.
                        o.Directory = next;
                        i++;
                        break;
                    case "--flight-seconds":
                        // A value of 1 or less, or one that does not parse, is not consumed, so
                        // "--flight-seconds 0.5" keeps 45 and "0.5" is read next as an argument.
                        if (next != null && float.TryParse(next, NumberStyles.Float,
                                                           CultureInfo.InvariantCulture, out var sec) && sec > 1f)
                        { o.RingSeconds = sec; i++; }
                        break;
                    case "--flight-fault-at-tick":
                        // Any int is taken, negatives included.
                        if (next != null && int.TryParse(next, NumberStyles.Integer,
                                                         CultureInfo.InvariantCulture, out var ft))
                        { o.FaultAtTick = ft; i++; }
                        break;
                    case "--flight-dump-at-tick":
                        if (next != null && int.TryParse(next, NumberStyles.Integer,
                                                         CultureInfo.InvariantCulture, out var dt))
                        { o.DumpAtTick = dt; i++; }
                        break;
                }
            }
            return o;
        }
    }
}
