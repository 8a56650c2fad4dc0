using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Solrivio.Game
{
    /// <summary>
    /// A minimal JSON reader. The game does not depend on a JSON library, and a typed struct read
    /// with JsonUtility would lose the fields it does not declare.
    ///
    /// Numbers come back as long when they are integral, double otherwise.
    /// </summary>
    public static class FlightJson
    {
        public static object Parse(string text)
        {
            var i = 0;
            var v = Value(text, ref i);
            Skip(text, ref i);
            if (i != text.Length)
            {
                throw new FormatException("JSON: trailing text at " + i);
            }

            return v;
        }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\n' || s[i] == '\r' || s[i] == '\t'))
            {
                i++;
            }
        }

        static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length)
            {
                throw new FormatException("JSON: unexpected end");
            }

            var c = s[i];
            if (c == '{')
            {
                var obj = new Dictionary<string, object>();
                i++;
                Skip(s, ref i);
                if (i < s.Length && s[i] == '}')
                {
                    i++;
                    return obj;
                }

                for (;;)
                {
                    Skip(s, ref i);
                    var key = Text(s, ref i);
                    Skip(s, ref i);
                    Expect(s, ref i, ':');
                    obj[key] = Value(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',')
                    {
                        i++;
                        continue;
                    }

                    Expect(s, ref i, '}');
                    return obj;
                }
            }
            if (c == '[')
            {
                var arr = new List<object>();
                i++;
                Skip(s, ref i);
                if (i < s.Length && s[i] == ']')
                {
                    i++;
                    return arr;
                }

                for (;;)
                {
                    arr.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',')
                    {
                        i++;
                        continue;
                    }

                    Expect(s, ref i, ']');
                    return arr;
                }
            }
            if (c == '"')
            {
                return Text(s, ref i);
            }

            if (Word(s, ref i, "true"))
            {
                return true;
            }
            if (Word(s, ref i, "false"))
            {
                return false;
            }
            if (Word(s, ref i, "null"))
            {
                return null;
            }

            var start = i;
            var integral = true;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0)
            {
                if (s[i] == '.' || s[i] == 'e' || s[i] == 'E')
                {
                    integral = false;
                }

                i++;
            }

            if (i == start)
            {
                throw new FormatException("JSON: unexpected '" + c + "' at " + i);
            }

            var num = s.Substring(start, i - start);
            if (integral && long.TryParse(num, System.Globalization.NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var l))
            {
                return l;
            }

            return double.Parse(num, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0)
            {
                return false;
            }

            i += w.Length;
            return true;
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c)
            {
                throw new FormatException("JSON: expected '" + c + "' at " + i);
            }

            i++;
        }

        static string Text(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                var ch = s[i++];
                if (ch == '"')
                {
                    return sb.ToString();
                }

                if (ch != '\\')
                {
                    sb.Append(ch);
                    continue;
                }

                if (i >= s.Length)
                {
                    break;
                }

                var e = s[i++];
                switch (e)
                {
                    case 'n':
                        sb.Append('\n');
                        break;
                    case 'r':
                        sb.Append('\r');
                        break;
                    case 't':
                        sb.Append('\t');
                        break;
                    case 'b':
                        sb.Append('\b');
                        break;
                    case 'f':
                        sb.Append('\f');
                        break;
                    case 'u':
                        if (i + 4 > s.Length)
                        {
                            throw new FormatException("JSON: short \\u escape");
                        }

                        sb.Append((char)int.Parse(s.Substring(i, 4), System.Globalization.NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default:
                        sb.Append(e);
                        break;
                }
            }

            throw new FormatException("JSON: unterminated string");
        }

        /// <summary>
        /// Quoted, escaped. Only this game's own strings go through here — map filenames, server
        /// names the operator typed, exception messages — but one of those can contain a quote.
        /// </summary>
        public static void Quote(StringBuilder b, string s)
        {
            b.Append('"');
            if (s != null)
            {
                for (var i = 0; i < s.Length; i++)
                {
                    var c = s[i];
                    switch (c)
                    {
                        case '"':
                            b.Append("\\\"");
                            break;
                        case '\\':
                            b.Append("\\\\");
                            break;
                        case '\n':
                            b.Append("\\n");
                            break;
                        case '\r':
                            b.Append("\\r");
                            break;
                        case '\t':
                            b.Append("\\t");
                            break;
                        default:
                            if (c < 32 || c > 126)
                            {
                                b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                b.Append(c);
                            }

                            break;
                    }
                }
            }

            b.Append('"');
        }
    }

    /// <summary>
    /// The part of the flight recorder that needs Application and Debug in hand: creating the
    /// recorder from the command line, the dump trigger, and reporting what was written.
    /// </summary>
    public static class FlightRecorderUnity
    {
        static FlightRecorder _live;

        /// <summary>
        /// One thing that goes wrong should not produce a dump a minute. Remembered per condition,
        /// at most 64 of them.
        /// </summary>
        static readonly HashSet<string> _loggedConditions = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>A logged exception arrives as its condition string and its stack trace as text.</summary>
        sealed class LoggedException : Exception
        {
            readonly string _stack;

            public LoggedException(string message, string stack) : base(message)
            {
                _stack = stack;
            }

            public override string StackTrace => _stack;
        }

        static string _lastWarned;

        /// <summary>
        /// Only where the simulation runs: the state a client holds is a copy it is repeatedly
        /// handed, not one it derives.
        /// </summary>
        public static FlightRecorder CreateFor(Sim.Sim sim, uint seed, string mapName, bool isClient)
        {
            if (sim == null || isClient)
            {
                return null;
            }

            if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WebGLPlayer)
            {
                return null;
            }

            var options = FlightOptions.Parse(Environment.GetCommandLineArgs(), null);
            if (!options.Enabled)
            {
                return null;
            }

            if (string.IsNullOrEmpty(options.Directory))
            {
                options.Directory = Path.Combine(UnityEngine.Application.persistentDataPath, "flight");
            }

            options.Build = BuildInfo.Line;
            var r = new FlightRecorder(sim, seed, mapName, options);
            Detach();
            _live = r;

            UnityEngine.Application.logMessageReceived += OnLog;

            // A recorder that is off by default and finds its directory by reading is one nobody
            // has when they need it once.
            if (options.FaultAtTick >= 0 || options.DumpAtTick >= 0)
            {
                UnityEngine.Debug.Log($"[Solrivio] flight: recording to {options.Directory} " +
                    $"fault_at={options.FaultAtTick} dump_at={options.DumpAtTick}");
            }

            return r;
        }

        public static void Detach()
        {
            UnityEngine.Application.logMessageReceived -= OnLog;
            _live = null;
        }

        public static string Dump(FlightRecorder r, string reason, Exception logged = null)
        {
            if (r == null)
            {
                return null;
            }

            var path = r.DumpNow(reason, logged);
            Report(r, path);
            return path;
        }

        /// <summary>
        /// A simulation step that threw. The log will say why; the replay is the way to see what.
        /// </summary>
        public static void StepThrew(FlightRecorder r, Exception e)
        {
            if (r == null)
            {
                return;
            }

            Report(r, r.OnStepException(e));
        }

        static void Report(FlightRecorder r, string path)
        {
            if (path != null)
            {
                UnityEngine.Debug.Log($"[Solrivio] flight: wrote {path} (replay: python tools/replay.py \"{path}\")");
                return;
            }

            // Not spammed per frame: only when the reason changes.
            if (r.LastProblem != null && r.LastProblem != _lastWarned)
            {
                _lastWarned = r.LastProblem;
                UnityEngine.Debug.LogWarning($"[Solrivio] flight: no replay written ({r.LastProblem})");
            }
        }

        /// <summary>
        /// An exception a subsystem logged is the fault a replay exists for and it never reaches a
        /// catch block of ours.
        /// </summary>
        static void OnLog(string condition, string stackTrace, UnityEngine.LogType type)
        {
            if (type != UnityEngine.LogType.Exception || _live == null)
            {
                return;
            }

            // Not our own messages.
            if (condition != null && condition.IndexOf("[Solrivio] flight:", StringComparison.Ordinal) >= 0)
            {
                return;
            }

            var key = condition ?? "";
            if (_loggedConditions.Count >= 64 || _loggedConditions.Contains(key))
            {
                return;
            }

            var path = _live.DumpNow("logged exception: " + condition, new LoggedException(condition, stackTrace));
            if (path == null)
            {
                return;
            }

            _loggedConditions.Add(key);
            UnityEngine.Debug.Log($"[Solrivio] flight: wrote {path}");
        }
    }

    /// <summary>
    /// The one fixed delta the whole game reads. With no capture set every reader gets the wall
    /// clock.
    /// </summary>
    public static class FrameClock
    {
        public static float CaptureSeconds { get; private set; }

        public static bool Fixed => CaptureSeconds > 0f;

        public static float Delta => CaptureSeconds > 0f ? CaptureSeconds : UnityEngine.Time.unscaledDeltaTime;

        /// <summary>
        /// The start is fixed in the same unit it is subtracted from. A wall figure minus a count
        /// grows with both; nothing counted ages.
        /// </summary>
        static float _captureStartTime;
        static int _captureStartFrame;

        /// <summary>
        /// A time anything reads. Wall clock unless the capture is running, and then the count —
        /// so the numbers are the same every run.
        /// </summary>
        public static float Now
        {
            get
            {
                return CaptureSeconds > 0f ? CaptureNow(UnityEngine.Time.frameCount) : UnityEngine.Time.unscaledTime;
            }
        }

        /// <summary>
        /// The capture's time at a frame count, as Now gives it on one of those frames.
        /// </summary>
        public static float CaptureNow(int frameCount)
        {
            return _captureStartTime + (frameCount - _captureStartFrame) * CaptureSeconds;
        }

        /// <summary>Starts or ends the capture, with its start at the current frame.</summary>
        public static void SetCapture(float seconds)
        {
            SetCapture(seconds, UnityEngine.Time.unscaledTime, UnityEngine.Time.frameCount);
        }

        /// <summary>
        /// The same, with a start that is not "now".
        /// </summary>
        public static void SetCapture(float seconds, float startTime, int startFrame)
        {
            CaptureSeconds = seconds > 0f ? seconds : 0f;
            _captureStartTime = startTime;
            _captureStartFrame = startFrame;
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            CaptureSeconds = 0f;
            _captureStartTime = 0f;
            _captureStartFrame = 0;
        }
    }
}
