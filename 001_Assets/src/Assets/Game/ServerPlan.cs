using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Solrivio.Sim;

namespace Solrivio.Game
{
    // The dedicated server's whole contract, as plain functions: the bot plan, the rotation, the
    // size caps, the admin command line, the ASCII log lines, and the two artefacts the launcher
    // reads (status.json, server.lock).
    public static class ServerPlan
    {
        // The bot ceiling.
        public const int MaxBots = 11;

        // Bots needed to fill the target with the humans present, never above MaxBots.
        public static int BotsFor(int target, int humans)
        {
            int bots = target - (humans > 0 ? humans : 0);
            if (bots > MaxBots)
            {
                bots = MaxBots;
            }

            return bots > 0 ? bots : 0;
        }

        // Spawn the difference when short; 0 when the bot count only needs to shrink.
        public static int BotsToAdd(int target, int humans, int presentBots)
        {
            int delta = BotsFor(target, humans) - presentBots;
            return delta > 0 ? delta : 0;
        }

        // A joining human into a full room means a bot has to go.
        public static bool ShouldRetireOnJoin(int target, int humans, int presentBots)
        {
            return presentBots > BotsFor(target, humans);
        }

        // The highest-id unscored present bot on the team, -1 if there is none.
        public static int PickRetire(IReadOnlyList<ServerBody> bodies, int team)
        {
            if (bodies == null)
            {
                return -1;
            }

            int pick = -1;
            for (int i = 0; i < bodies.Count; i++)
            {
                ServerBody b = bodies[i];
                if (b.Present && b.IsBot && b.Team == team && b.Score == 0 && b.Id > pick)
                {
                    pick = b.Id;
                }
            }

            return pick;
        }

        public static int CountBots(IReadOnlyList<ServerBody> bodies)
        {
            int n = 0;
            if (bodies != null)
            {
                for (int i = 0; i < bodies.Count; i++)
                {
                    if (bodies[i].Present && bodies[i].IsBot)
                    {
                        n++;
                    }
                }
            }

            return n;
        }

        // The retirements that bring the bots down to BotsFor at a round's start: each time the
        // highest unscored bot of the larger team, and in team modes until the teams are within one.
        public static List<int> StartRetires(IReadOnlyList<ServerBody> bodies, int target, int humans, bool teams)
        {
            List<int> picked = new List<int>();
            if (bodies == null)
            {
                return picked;
            }

            List<ServerBody> bodiesNow = new List<ServerBody>(bodies);
            int want = BotsFor(target, humans);

            for (int i = 0; i < bodiesNow.Count; i++)
            {
                if (CountBots(bodiesNow) <= want && (!teams || TeamGap(bodiesNow) <= 1))
                {
                    break;
                }

                int id = PickRetire(bodiesNow, teams ? 1 - ThinnerTeam(bodiesNow) : -1);
                if (id < 0)
                {
                    break;
                }

                picked.Add(id);
                for (int k = 0; k < bodiesNow.Count; k++)
                {
                    if (bodiesNow[k].Id == id)
                    {
                        ServerBody marked = bodiesNow[k];
                        marked.Present = false;
                        bodiesNow[k] = marked;
                    }
                }
            }

            return picked;
        }

        // 0 for A, 1 for B; ties to A.
        public static int ThinnerTeam(IReadOnlyList<ServerBody> bodies)
        {
            int a = 0;
            int b = 0;
            if (bodies != null)
            {
                for (int i = 0; i < bodies.Count; i++)
                {
                    if (!bodies[i].Present)
                    {
                        continue;
                    }

                    if (bodies[i].Team == 0)
                    {
                        a++;
                    }
                    else if (bodies[i].Team == 1)
                    {
                        b++;
                    }
                }
            }

            return a <= b ? 0 : 1;
        }

        private static int TeamGap(IReadOnlyList<ServerBody> bodies)
        {
            int a = 0;
            int b = 0;
            for (int i = 0; i < bodies.Count; i++)
            {
                if (!bodies[i].Present)
                {
                    continue;
                }

                if (bodies[i].Team == 0)
                {
                    a++;
                }
                else if (bodies[i].Team == 1)
                {
                    b++;
                }
            }

            return a >= b ? a - b : b - a;
        }

        // The stop target list: the seated humans when given, otherwise every connected client
        // with a non-zero id.
        public static List<int> StopTargets(IEnumerable<int> seated, IReadOnlyList<ulong> connected)
        {
            List<int> targets = new List<int>();
            if (seated != null)
            {
                targets.AddRange(seated);
            }
            else if (connected != null)
            {
                for (int i = 0; i < connected.Count; i++)
                {
                    if (connected[i] != 0ul)
                    {
                        targets.Add((int)connected[i]);
                    }
                }
            }

            return targets;
        }

        // The sim's combatants as body records. The score is the highest of personal score, kills
        // and the mode's team score.
        public static List<ServerBody> BodiesOf(Sim.Sim sim)
        {
            List<ServerBody> bodies = new List<ServerBody>();
            if (sim == null)
            {
                return bodies;
            }

            ModeRules mode = ModeRules.For(sim.Match.Mode);
            for (int i = 0; i < sim.Combatants.Count; i++)
            {
                CombatantState c = sim.Combatants[i];
                int score = c.Score;
                if (c.Kills > score)
                {
                    score = c.Kills;
                }

                int teamScore = mode.TeamScoreOf(c);
                if (teamScore > score)
                {
                    score = teamScore;
                }

                bodies.Add(new ServerBody
                {
                    Id = c.Id,
                    Team = c.Team,
                    IsBot = c.IsBot,
                    Present = c.Present,
                    Score = score,
                });
            }

            return bodies;
        }

        // --- The rotation: map=/mode= entries.

        // The entry's scene, null when its map does not name a shipped layout. The range scene is
        // refused.
        public static string SceneFor(ServerRotationEntry entry)
        {
            if (entry == null)
            {
                return null;
            }

            string scene = MapLayouts.SceneForWord(entry.map);
            return scene == "Range" ? null : scene;
        }

        public static string ModeFor(ServerRotationEntry entry)
        {
            ModeRules mode = entry != null ? ModeRules.ForWord(entry.mode) : null;
            return mode != null ? mode.Code : "FFA";
        }

        // The next rotation index after `current`, wrapping. -1 means nothing is playable and the
        // caller keeps the scene it has.
        public static int NextIndex(IReadOnlyList<ServerRotationEntry> rotation, int current, Func<string, bool> sceneAvailable)
        {
            if (rotation == null || rotation.Count == 0)
            {
                return -1;
            }

            int count = rotation.Count;
            int start = current < -1 ? -1 : (current >= count ? count - 1 : current);

            for (int offset = 1; offset <= count; offset++)
            {
                int index = (start + offset) % count;
                string scene = SceneFor(rotation[index]);
                if (scene == null)
                {
                    continue;
                }

                if (sceneAvailable == null || sceneAvailable(scene))
                {
                    return index;
                }
            }

            return -1;
        }

        // An entry's own time limit, falling back to the server's, then to 600 seconds.
        public static float TimeLimitFor(ServerRotationEntry entry, ServerConfig config)
        {
            if (entry != null && entry.timeLimitSeconds > 0f)
            {
                return entry.timeLimitSeconds;
            }

            return config != null && config.timeLimitSeconds > 0f ? config.timeLimitSeconds : 600f;
        }

        // --- Admin commands: one line on stdin, one verb and one argument. Unknown verbs are
        // ignored, never an error: the launcher and a terminal operator share the channel.

        // Parse one stdin line. false for blank lines, comments and anything not a known command.
        public static bool TryParseCommand(string line, out ServerCommandKind kind, out string argument)
        {
            kind = ServerCommandKind.None;
            argument = "";
            if (line == null)
            {
                return false;
            }

            string text = line.Trim();
            if (text.Length == 0 || text[0] == '#')
            {
                return false;
            }

            int space = text.IndexOf(' ');
            string verb = (space < 0 ? text : text.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : text.Substring(space + 1).Trim();

            switch (verb)
            {
                case "kick":
                    if (rest.Length == 0)
                    {
                        return false;
                    }

                    kind = ServerCommandKind.Kick;
                    argument = rest;
                    return true;
                case "next":
                    if (rest.Length != 0)
                    {
                        return false;
                    }

                    kind = ServerCommandKind.Next;
                    return true;
                case "restart":
                    if (rest.Length != 0)
                    {
                        return false;
                    }

                    kind = ServerCommandKind.Restart;
                    return true;
                case "stop":
                    if (rest.Length != 0)
                    {
                        return false;
                    }

                    kind = ServerCommandKind.Stop;
                    return true;
            }

            return false;
        }

        // --- The ASCII log: the launcher's primary output, stable enough to grep and to parse back.

        // Ticks run over ticks owed. 1 before anything is owed.
        public static float TickRatio(long ticks, double owedSeconds, double tickDt)
        {
            if (owedSeconds <= 0d || tickDt <= 0d)
            {
                return 1f;
            }

            double sim = owedSeconds / tickDt;
            if (sim < 1d)
            {
                return 1f;
            }

            return (float)(ticks / sim);
        }

        // Seconds owed for the ticks run, plus any seconds lost.
        public static double OwedSeconds(long ticks, double lostSeconds, double tickDt)
        {
            double owed = (ticks > 0 ? ticks : 0L) * (tickDt > 0d ? tickDt : 0d);
            return lostSeconds > 0d ? owed + lostSeconds : owed;
        }

        // The server's memory in MB: the first positive reading of the process's working set, the
        // OS's, then the engine's reserve; capped at int.MaxValue.
        public static int MemoryMb(long processWorkingSetBytes, long osWorkingSetBytes, long engineReservedBytes)
        {
            long bytes = processWorkingSetBytes > 0 ? processWorkingSetBytes
                : osWorkingSetBytes > 0 ? osWorkingSetBytes
                : engineReservedBytes > 0 ? engineReservedBytes
                : 0L;
            long mb = bytes / 1048576L;
            return mb <= int.MaxValue ? (int)mb : int.MaxValue;
        }

        // One parseable status line, emitted on the status cadence.
        public static string StatusLine(int humans, int bots, string map, string mode, float tickRatio, int fps, int cpuPct, int memMb, int rotations, bool held, bool localBody)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            return "[Solrivio] server status humans=" + humans.ToString(inv)
                + " bots=" + bots.ToString(inv)
                + " map=" + Word(map)
                + " mode=" + Word(mode)
                + " tick_ratio=" + tickRatio.ToString("0.00", inv)
                + " fps=" + fps.ToString(inv)
                + " cpu_pct=" + cpuPct.ToString(inv)
                + " mem_mb=" + memMb.ToString(inv)
                + " rotations=" + rotations.ToString(inv)
                + " held=" + (held ? "1" : "0")
                + " local_body=" + (localBody ? "1" : "0");
        }

        public static string EventLine(string word, string details)
        {
            string line = "[Solrivio] server event " + Word(word);
            return string.IsNullOrEmpty(details) ? line : line + " " + details;
        }

        // Log words are single tokens; an empty one is written as "-".
        private static string Word(string value)
        {
            return string.IsNullOrEmpty(value) ? "-" : value.Replace(' ', '_');
        }

        // --- status.json: read by launchers and the panel. Hand-written JSON for a controlled key
        // order.

        public static string StatusJson(in ServerStatusReport s)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder b = new StringBuilder(256);
            b.Append('{');
            b.Append("\"name\":").Append(JsonString(s.Name)).Append(',');
            b.Append("\"online\":").Append(s.Online ? "true" : "false").Append(',');
            b.Append("\"protocol\":").Append(s.Protocol.ToString(inv)).Append(',');
            b.Append("\"humans\":").Append(s.Humans.ToString(inv)).Append(',');
            b.Append("\"cap\":").Append(s.Cap.ToString(inv)).Append(',');
            b.Append("\"bots\":").Append(s.Bots.ToString(inv)).Append(',');
            b.Append("\"map\":").Append(JsonString(s.Map)).Append(',');
            b.Append("\"mode\":").Append(JsonString(s.Mode)).Append(',');
            b.Append("\"timeLeft\":").Append(s.TimeLeft.ToString(inv)).Append(',');
            b.Append("\"next\":{\"map\":").Append(JsonString(s.NextMap))
                .Append(",\"mode\":").Append(JsonString(s.NextMode)).Append("},");
            b.Append("\"held\":").Append(s.Held ? "true" : "false").Append(',');
            b.Append("\"players\":[");
            if (s.Players != null)
            {
                for (int i = 0; i < s.Players.Length; i++)
                {
                    if (i > 0)
                    {
                        b.Append(',');
                    }

                    b.Append(JsonString(s.Players[i]));
                }
            }

            b.Append("],");
            b.Append("\"updated\":").Append(JsonString(s.Updated));
            b.Append('}');
            return b.ToString();
        }

        // --- server.lock: which pid owns the folder.

        public static string LockJson(int pid, DateTime startedUtc)
        {
            return "{\"pid\":" + pid.ToString(CultureInfo.InvariantCulture)
                + ",\"started\":" + JsonString(Iso(startedUtc)) + "}";
        }

        // The lock's pid and, when present, its recorded start. false when the text carries no
        // positive pid.
        public static bool TryParseLock(string text, out int pid, out DateTime? startedUtc)
        {
            pid = -1;
            startedUtc = null;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            int key = text.IndexOf("\"pid\":", StringComparison.OrdinalIgnoreCase);
            if (key < 0)
            {
                return false;
            }

            int i = key + "\"pid\":".Length;
            while (i < text.Length && text[i] == ' ')
            {
                i++;
            }

            int start = i;
            while (i < text.Length && text[i] >= '0' && text[i] <= '9')
            {
                i++;
            }

            if (i == start || i - start > 9)
            {
                return false;
            }

            if (!int.TryParse(text.Substring(start, i - start), NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value <= 0)
            {
                return false;
            }

            pid = value;

            // The recorded start time, when the lock carries one.
            int marker = text.IndexOf("\"started\":\"", StringComparison.OrdinalIgnoreCase);
            if (marker >= 0)
            {
                marker += "\"started\":\"".Length;
                int close = text.IndexOf('"', marker);
                if (close > marker
                    && DateTime.TryParseExact(text.Substring(marker, close - marker), "yyyy-MM-ddTHH:mm:ssZ",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime utc))
                {
                    startedUtc = utc;
                }
            }

            return true;
        }

        // Whether the lock names another live process that really is its owner: not our own pid,
        // not a dead one, and not a pid reused by a process started after the lock was written.
        public static bool LockHeldByAnother(string lockText, int ownPid, Func<int, DateTime?> liveProcessStartUtc, DateTime? bootUtc = null)
        {
            if (!TryParseLock(lockText, out int pid, out DateTime? startedUtc))
            {
                return false;
            }

            if (pid == ownPid || liveProcessStartUtc == null)
            {
                return false;
            }

            DateTime? liveStart = liveProcessStartUtc(pid);
            if (!liveStart.HasValue)
            {
                return false;
            }

            // An unknown start time and a lock written before this boot: the lock is stale.
            if (liveStart.Value == DateTime.MinValue && bootUtc.HasValue && startedUtc.HasValue
                && startedUtc.Value < bootUtc.Value - LockStartSlack)
            {
                return false;
            }

            if (startedUtc.HasValue && liveStart.Value > startedUtc.Value + LockStartSlack)
            {
                return false;
            }

            return true;
        }

        // Slack between the recorded start and the one the OS reports.
        public static readonly TimeSpan LockStartSlack = TimeSpan.FromMinutes(2);

        public static string Iso(DateTime utc)
        {
            return utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        // Player names are untrusted text, and one unescaped quote or control character would
        // break the reader.
        public static string JsonString(string s)
        {
            if (s == null)
            {
                return "\"\"";
            }

            StringBuilder b = new StringBuilder(s.Length + 2);
            b.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < ' ' || c == '\u2028' || c == '\u2029')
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

            b.Append('"');
            return b.ToString();
        }
    }
}
