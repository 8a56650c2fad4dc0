using System;
using System.Text;
using Solrivio.Sim;
using Solrivio.Sim.Net;
using UnityEngine;

namespace Solrivio.Game
{
    // The dedicated server's settings, read from the config.json the operator edits. JsonUtility
    // has no enums, so the bot options are kept as strings.
    [Serializable]
    public sealed class ServerRotationEntry
    {
        public string map = "shipment";
        public string mode = "ffa";
        public string preset = "STANDARD";

        // This entry's own time limit in seconds. 0 inherits the session limit.
        public float timeLimitSeconds;

        public ServerRotationEntry()
        {
        }

        public ServerRotationEntry(string map, string mode, string preset)
        {
            this.map = map;
            this.mode = mode;
            this.preset = preset;
        }
    }

    // Bodies the room keeps, per mode; MaxBodies is the ceiling.
    [Serializable]
    public sealed class ServerBodyTargets
    {
        public int FFA = 8;
        public int TDM = 12;
        public int KC = 12;

        public int For(string modeCode)
        {
            if (modeCode == "TDM")
            {
                return TDM;
            }

            if (modeCode == "KC")
            {
                return KC;
            }

            return FFA;
        }
    }

    [Serializable]
    public sealed class ServerConfig
    {
        public string name = DefaultName;
        public int humanCap = 4;
        public string joinKey = "";

        // A time limit of 0 falls back to the default match length.
        public float intermissionSeconds = DefaultIntermission;
        public float timeLimitSeconds;

        public ServerBodyTargets bodyTargets = new ServerBodyTargets();

        public string botDifficulty = "Normal";
        public bool botGrenades = true;
        public string botAggression = "NORMAL";
        public int botClassMask;

        public ServerRotationEntry[] rotation = DefaultRotation();

        public const string DefaultName = "SOLRIVIO SERVER";
        public const float DefaultIntermission = 15f;
        public const int MaxBodies = 16;

        public static ServerRotationEntry[] DefaultRotation()
        {
            return new[]
            {
                new ServerRotationEntry("shipment", "ffa", "STANDARD"),
                new ServerRotationEntry("rust", "tdm", "STANDARD"),
                new ServerRotationEntry("nuketown", "tdm", "STANDARD"),
            };
        }

        // Parse a JSON file. false with a human-readable problem when it cannot be used; never
        // throws, since the file is operator-edited and may be cut off.
        public static bool TryParse(string json, out ServerConfig config, out string problem)
        {
            config = new ServerConfig();
            problem = "";
            if (string.IsNullOrWhiteSpace(json))
            {
                problem = "the file is empty";
                return false;
            }

            string text = json.Trim();
            if (!text.StartsWith("{", StringComparison.Ordinal))
            {
                problem = "the file is not a JSON object";
                return false;
            }

            // Catches a file cut off mid-write or hand-edited with a lost brace.
            if (!BracesBalance(text))
            {
                problem = "the file is cut off (its braces do not balance)";
                return false;
            }

            try
            {
                JsonUtility.FromJsonOverwrite(text, config);
            }
            catch (Exception e)
            {
                config = new ServerConfig();
                problem = "the file is not valid JSON (" + e.Message + ")";
                return false;
            }

            config.Sanitise();

            // A key that cleans to nothing would leave the room open; refuse it instead.
            if (config.JoinKeyUnsendable)
            {
                config = new ServerConfig();
                problem = "joinKey has no character a joiner can send (a key is printable ASCII with no spaces)";
                return false;
            }

            return true;
        }

        // The joinKey rule, stated once: printable ASCII without spaces. Clients clean their entry
        // with this, so the server accepts the same strings.
        public static string CleanJoinKey(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }

            StringBuilder b = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c > ' ' && c < 127)
                {
                    b.Append(c);
                }
            }

            return b.ToString();
        }

        // Characters the filter cut at the last Sanitise, and whether nothing sendable remains.
        public int JoinKeyDropped { get; private set; }
        public bool JoinKeyUnsendable { get; private set; }

        // Shown to the operator when the key was repaired, naming exactly what was cut.
        public string JoinKeyNote
        {
            get
            {
                if (JoinKeyDropped <= 0)
                {
                    return null;
                }

                return "joinKey had " + JoinKeyDropped.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " character(s) no joiner can send (a space, or anything outside printable ASCII);" +
                    " they were dropped, so give players the key without them";
            }
        }

        // A string-aware brace count: a literal "{" inside a string survives, an unbalanced one does
        // not.
        public static bool BracesBalance(string text)
        {
            int depth = 0;
            bool inString = false;
            for (int i = 0; i < text.Length && depth >= 0; i++)
            {
                char c = text[i];
                if (inString)
                {
                    if (c == '\\')
                    {
                        i++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }

                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                }
                else if (c == '{' || c == '[')
                {
                    depth++;
                }
                else if (c == '}' || c == ']')
                {
                    depth--;
                }
            }

            return depth == 0 && !inString;
        }

        public void Sanitise()
        {
            name = CleanName(name);
            if (humanCap < 1)
            {
                humanCap = 1;
            }

            if (humanCap > 4)
            {
                humanCap = 4;
            }

            string rawKey = joinKey ?? "";
            string cleaned = CleanJoinKey(rawKey);
            if (cleaned.Length < rawKey.Length)
            {
                JoinKeyDropped = rawKey.Length - cleaned.Length;
                JoinKeyUnsendable = cleaned.Length == 0;
            }

            joinKey = JoinRequest.ClampKey(cleaned.Length > 0 ? cleaned : rawKey);
            if (float.IsNaN(intermissionSeconds) || intermissionSeconds < 0f)
            {
                intermissionSeconds = DefaultIntermission;
            }

            if (intermissionSeconds > 120f)
            {
                intermissionSeconds = 120f;
            }

            timeLimitSeconds = CleanTimeLimit(timeLimitSeconds);

            if (bodyTargets == null)
            {
                bodyTargets = new ServerBodyTargets();
            }

            // A hand-written file can still carry a garbled count.
            ServerBodyTargets defaults = new ServerBodyTargets();
            bodyTargets.FFA = CleanTarget(bodyTargets.FFA, defaults.FFA);
            bodyTargets.TDM = CleanTarget(bodyTargets.TDM, defaults.TDM);
            bodyTargets.KC = CleanTarget(bodyTargets.KC, defaults.KC);

            botDifficulty = BotOptions.Canonical(botDifficulty);
            botAggression = string.IsNullOrEmpty(botAggression) ? "NORMAL" : botAggression.Trim().ToUpperInvariant();
            if (Array.IndexOf(BotOptions.AggressionLabels, botAggression) < 0)
            {
                botAggression = "NORMAL";
            }

            botClassMask = BotOptions.SanitiseMask(botClassMask);

            // An emptied array is refilled with the default rotation. Null entries (JSON nulls) are
            // dropped.
            System.Collections.Generic.List<ServerRotationEntry> kept = new System.Collections.Generic.List<ServerRotationEntry>();
            if (rotation != null)
            {
                for (int i = 0; i < rotation.Length; i++)
                {
                    ServerRotationEntry entry = rotation[i];
                    if (entry == null)
                    {
                        continue;
                    }

                    entry.preset = string.IsNullOrEmpty(entry.preset) ? "STANDARD" : entry.preset.Trim().ToUpperInvariant();
                    if (entry.preset != "STANDARD" && entry.preset != "HARDCORE")
                    {
                        entry.preset = "STANDARD";
                    }

                    entry.timeLimitSeconds = CleanTimeLimit(entry.timeLimitSeconds);
                    kept.Add(entry);
                }
            }

            rotation = kept.Count > 0 ? kept.ToArray() : DefaultRotation();
        }

        // A time limit in seconds: 0 inherits the session's, otherwise from 30 seconds up to an hour.
        public static float CleanTimeLimit(float seconds)
        {
            if (float.IsNaN(seconds) || seconds <= 0f)
            {
                return 0f;
            }

            if (seconds < 30f)
            {
                return 30f;
            }

            if (seconds > 3600f)
            {
                return 3600f;
            }

            return seconds;
        }

        private static int CleanTarget(int target, int fallback)
        {
            if (target <= 0)
            {
                return fallback;
            }

            if (target > MaxBodies)
            {
                return MaxBodies;
            }

            return target;
        }

        // One line, printable ASCII, 32 characters, so no control character reaches the server's
        // log line.
        public static string CleanName(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return DefaultName;
            }

            StringBuilder b = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c >= ' ' && c <= '~')
                {
                    b.Append(c);
                }
            }

            string line = b.ToString().Trim();
            if (line.Length > 32)
            {
                line = line.Substring(0, 32).TrimEnd();
            }

            return line.Length > 0 ? line : DefaultName;
        }
    }
}
