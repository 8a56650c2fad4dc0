using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Solrivio.Sim;
using Solrivio.Sim.Net;

namespace Solrivio.Game.Net
{
    // Is the official server running right now, what map/mode is on, how many are playing.
    // The server publishes one small status file, and this client downloads that file when the
    // online screen opens. A file whose stamp is more than StaleSeconds old reads as offline.
    public static class ServerStatus
    {
        // A status stamp older than this reads as offline.
        public const int StaleSeconds = 20;

        // A stamp more than this far in the future also reads as offline: the clocks disagree.
        public const int FutureToleranceSeconds = 300;

        // Without a timeout a hung request would keep the chip on CHECKING forever.
        public const int TimeoutSeconds = 5;

        public const string NotSetUpLine = "ONLINE PLAY IS NOT SET UP YET";
        public const string UpdateLine = "UPDATE SOLRIVIO TO PLAY ONLINE";

        static UnityWebRequest _inFlight;

        // --- The chip's words -----------------------------------------------------------------
        public const string CheckingWords = "CHECKING THE SERVER";
        public const string OnlineWords = "SERVER ONLINE";          // the chip appends " · N PLAYER(S)"
        public const string NotSetUpWords = "ONLINE SERVER NOT OPEN YET";

        // The separator between the pieces of a line.
        public static readonly string Dot = " · ";

        public static readonly string OfflineWords = "SERVER OFFLINE" + Dot + "TRY AGAIN LATER";

        // The most recent status read, and whether any read has finished yet.
        public static ServerStatusInfo Latest { private set; get; } = Offline();
        public static bool HasAnswer { private set; get; }

        // Fires after every finished read - including the "server not set up" one on a build
        // with no feed configured, so a screen that asked can never wait forever.
        public static event Action Changed;

        // Ask again whenever the screen opens. A second call while one is in flight is ignored:
        // the answer is already coming. A build with no status feed still finishes at once.
        public static void Refresh()
        {
            string url = OnlineConfig.StatusUrl;
            if (!OnlineConfig.IsConfigured || string.IsNullOrEmpty(url))
            {
                Publish(Offline());
                return;
            }
            if (_inFlight != null) return;
            long tick = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
            string u = url + (url.IndexOf('?') >= 0 ? "&" : "?") + "t=" + tick.ToString(CultureInfo.InvariantCulture);
            UnityWebRequest req;
            try
            {
                req = UnityWebRequest.Get(u);
                req.timeout = TimeoutSeconds;
                // The unique ?t= keeps caches out of it; outside WebGL the header is sent too.
                if (!NetBootstrap.IsWebGl) req.SetRequestHeader("Cache-Control", "no-store");
                _inFlight = req;
                req.SendWebRequest().completed += OnCompleted;
            }
            catch (Exception e)
            {
                _inFlight = null;
                Debug.LogWarning("[Solrivio] online: could not ask for the server's status (" + e.Message + ")");
                Publish(Offline());
            }
        }

        static void OnCompleted(AsyncOperation op)
        {
            UnityWebRequest req = _inFlight;
            _inFlight = null;
            if (req == null) return;
            ServerStatusInfo info = Offline();
            try
            {
                if (req.result == UnityWebRequest.Result.Success)
                {
                    // Judge freshness with the server's clock, not this machine's.
                    DateTime serverNow = ServerClock(req.GetResponseHeader("Date"), DateTime.UtcNow);
                    if (Parse(req.downloadHandler != null ? req.downloadHandler.text : "", serverNow, out ServerStatusInfo read)) info = read;
                }
            }
            catch (Exception)
            {
                info = Offline(); // treated as missing, same as a bad answer
            }
            finally
            {
                req.Dispose();
            }
            Publish(info);
        }

        // Every finished read lands here, in one order: record, then announce.
        static void Publish(ServerStatusInfo info)
        {
            Latest = info;
            HasAnswer = true;
            Changed?.Invoke();
        }

        // "Thu, 05 Mar 2026 12:00:00 GMT" -> UTC time. Falls back to the given clock when the
        // header is absent or unreadable.
        public static DateTime ServerClock(string dateHeader, DateTime fallbackUtc)
        {
            if (!string.IsNullOrEmpty(dateHeader) && DateTime.TryParseExact(dateHeader.Trim(),
                "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime d))
                return d;
            return fallbackUtc;
        }

        // No feed, unreachable, bad data: the one state that means "nothing to show".
        public static ServerStatusInfo Offline()
        {
            return new ServerStatusInfo
            {
                Online = false,
                Map = "",
                Mode = "",
                NextMap = "",
                NextMode = "",
                Version = "",
                Stale = false
            };
        }

        // --- Chip state + words ---------------------------------------------------------------
        //   NotSetUp - no status feed is configured in this build
        //   Checking - no read has finished yet
        //   Online   - heard, live, and this build's protocol
        //   Offline  - a read finished and the server is not online (or the read was stale)
        //   Problem  - online, but on another protocol
        public static ServerState StateOf(in ServerStatusInfo s, bool configured, bool answered)
        {
            if (!configured) return ServerState.NotSetUp;
            if (!answered && !s.Online) return ServerState.Checking;
            if (!s.Online) return ServerState.Offline;
            if (ProtocolMismatch(s)) return ServerState.Problem;
            return ServerState.Online;
        }

        // Whether the chip is shown for a state: every state but NotSetUp.
        public static bool ChipShownFor(ServerState state)
        {
            return state != ServerState.NotSetUp;
        }

        // The chip's words for a state - the one place they are composed.
        public static string ChipWords(ServerState state, in ServerStatusInfo s)
        {
            switch (state)
            {
                case ServerState.Checking: return CheckingWords;
                case ServerState.Online: return OnlineWords + Dot + Players(s); // "SERVER ONLINE · 3 / 32 PLAYERS"
                case ServerState.NotSetUp: return NotSetUpWords;
                case ServerState.Problem: return UpdateLine;
                default: return OfflineWords;
            }
        }

        // The live player count ("3 / 32 PLAYERS", "1 PLAYER").
        public static string Players(in ServerStatusInfo s)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            string humans = s.Humans.ToString(inv);
            if (s.Cap > 0) return humans + " / " + s.Cap.ToString(inv) + " PLAYERS";
            return humans + (s.Humans == 1 ? " PLAYER" : " PLAYERS");
        }

        // The Join menu's second line: server name, "NOW PLAYING" map and mode, time left.
        public static string Detail(in ServerStatusInfo s, string serverName)
        {
            StringBuilder sb = new StringBuilder(80);
            sb.Append(OnlineConfig.CleanName(serverName));
            string map = MapWord(s.Map), mode = ModeWord(s.Mode);
            if (map.Length > 0 || mode.Length > 0)
            {
                sb.Append(Dot).Append(NowPlayingWords).Append(map);
                if (map.Length > 0 && mode.Length > 0) sb.Append(", ");
                sb.Append(mode);
            }
            if (s.SecondsLeft > 0) sb.Append(Dot).Append(Clock(s.SecondsLeft)).Append(" LEFT");
            return sb.ToString();
        }

        // The match line: "NOW PLAYING" map and mode, then time left. Empty when nothing is
        // known; no clock when no time is left.
        public static string PlayingLine(in ServerStatusInfo s)
        {
            string map = MapWord(s.Map), mode = ModeWord(s.Mode);
            StringBuilder sb = new StringBuilder(64);
            if (map.Length > 0 || mode.Length > 0)
            {
                sb.Append(NowPlayingWords).Append(map);
                if (map.Length > 0 && mode.Length > 0) sb.Append(Dot);
                sb.Append(mode);
            }
            if (s.SecondsLeft > 0)
            {
                if (sb.Length > 0) sb.Append(Dot);
                sb.Append(Clock(s.SecondsLeft)).Append(" LEFT");
            }
            return sb.ToString();
        }

        // Composes a full status line:
        // "NAME · ONLINE · 7 OF 32 PLAYING · MAP, MODE · 12:03 LEFT" -
        // empty pieces are left out together with their dots. Offline says so plainly.
        public static string Line(ServerStatusInfo s, string serverName)
        {
            return Line(s, serverName, OnlineConfig.IsConfigured);
        }

        // When no feed is configured the line says online play is not set up yet.
        public static string Line(ServerStatusInfo s, string serverName, bool configured)
        {
            if (!configured) return NotSetUpLine;
            string name = OnlineConfig.CleanName(serverName);
            if (!s.Online) return name + Dot + "OFFLINE";

            if (ProtocolMismatch(s)) return UpdateLine;

            StringBuilder sb = new StringBuilder(96);
            sb.Append(name).Append(Dot).Append("ONLINE");
            sb.Append(Dot).Append(s.Humans.ToString(CultureInfo.InvariantCulture));
            if (s.Cap > 0) sb.Append(" OF ").Append(s.Cap.ToString(CultureInfo.InvariantCulture));
            sb.Append(" PLAYING");

            string map = MapWord(s.Map), mode = ModeWord(s.Mode);
            if (map.Length > 0 || mode.Length > 0)
            {
                sb.Append(Dot).Append(map);
                if (map.Length > 0 && mode.Length > 0) sb.Append(", ");
                sb.Append(mode);
            }
            if (s.SecondsLeft > 0)
                sb.Append(Dot).Append(Clock(s.SecondsLeft)).Append(" LEFT");
            return sb.ToString();
        }

        // The mode's title from the mode rules, by code or by word; otherwise the input in caps.
        public static string ModeWord(string mode)
        {
            if (string.IsNullOrEmpty(mode)) return "";
            ModeRules rules = ModeRules.ForCode(mode) ?? ModeRules.ForWord(mode);
            return rules != null ? rules.Title : mode.ToUpperInvariant();
        }

        // The map name in caps.
        public static string MapWord(string map)
        {
            if (!string.IsNullOrEmpty(map)) return map.ToUpperInvariant();
            return "";
        }

        // seconds -> "m:ss", or "h:mm:ss" past an hour.
        public static string Clock(int seconds)
        {
            if (seconds < 0) seconds = 0;
            int h = seconds / 3600;
            int m = (seconds / 60) % 60;
            int sec = seconds % 60;
            return h > 0
                ? h.ToString(CultureInfo.InvariantCulture) + ":" + m.ToString("00", CultureInfo.InvariantCulture) + ":" + sec.ToString("00", CultureInfo.InvariantCulture)
                : m.ToString(CultureInfo.InvariantCulture) + ":" + sec.ToString("00", CultureInfo.InvariantCulture);
        }

        // The opener of the match line.
        public const string NowPlayingWords = "NOW PLAYING ";

        // ------------------------------------------------------------------------- JSON shapes

        [Serializable] sealed class NextShape { public string map = ""; public string mode = ""; }

        // JsonUtility fills a class by field name, so the names are the status file's own.
        [Serializable]
        sealed class FileShape
        {
            public bool online;
            public int protocol, humans, cap, bots, timeLeft;
            public NextShape next;
            public bool held;
            public string name = "", version = "", map = "", mode = "", updated = "";
        }

        // Status file -> the struct. `nowUtc` is the server's clock: a stamp more than
        // StaleSeconds old, or more than FutureToleranceSeconds ahead, makes the read Stale,
        // and a stale read is not Online. Returns false on empty or undecodable input, with
        // info left at Offline.
        public static bool Parse(string json, DateTime nowUtc, out ServerStatusInfo info)
        {
            info = Offline();
            if (string.IsNullOrEmpty(json)) return false;
            string trimmed = json.Trim();
            if (trimmed.Length == 0 || trimmed[0] != '{' || trimmed.Length > 16 * 1024) return false;

            FileShape raw;
            try { raw = JsonUtility.FromJson<FileShape>(trimmed); }
            catch (Exception) { return false; }
            if (raw == null) return false;

            // Bounded and filtered: the file is outside input.
            info.Protocol = Clamp(raw.protocol, 0, 255);
            info.Version = Clean(raw.version, 24);
            info.Humans = Clamp(raw.humans, 0, 64);
            info.Cap = Clamp(raw.cap, 0, 64);
            info.Map = Clean(raw.map, 24);
            info.Mode = Clean(raw.mode, 24);
            info.SecondsLeft = Clamp(raw.timeLeft, 0, 86400);
            info.NextMap = raw.next != null ? Clean(raw.next.map, 24) : "";
            info.NextMode = raw.next != null ? Clean(raw.next.mode, 24) : "";

            // The stamp is "yyyy-MM-ddTHH:mm:ssZ"; an unreadable stamp is treated as stale.
            bool fresh = !string.IsNullOrEmpty(raw.updated)
                && DateTime.TryParseExact(raw.updated.Trim(), "yyyy-MM-ddTHH:mm:ssZ",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime stamp)
                && (nowUtc.ToUniversalTime() - stamp).TotalSeconds <= StaleSeconds
                && (nowUtc.ToUniversalTime() - stamp).TotalSeconds >= -FutureToleranceSeconds;
            info.Stale = !fresh;
            info.Online = raw.online && fresh;
            return true;
        }

        // Online at a different protocol than this build's (8). A server that reports 0 is not
        // judged - there is nothing to compare against.
        public static bool ProtocolMismatch(in ServerStatusInfo s)
        {
            return s.Online && s.Protocol > 0 && s.Protocol != NetHostCore.ProtocolVersion;
        }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        // Letters, digits, space, '-', '.', '_' only, truncated and trimmed.
        static string Clean(string raw, int max)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            StringBuilder sb = new StringBuilder(Math.Min(raw.Length, max));
            for (int i = 0; i < raw.Length && sb.Length < max; i++)
            {
                char c = raw[i];
                bool keep = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9'
                         || c == ' ' || c == '-' || c == '.' || c == '_';
                if (keep) sb.Append(c);
            }
            return sb.ToString().Trim();
        }
    }
}
