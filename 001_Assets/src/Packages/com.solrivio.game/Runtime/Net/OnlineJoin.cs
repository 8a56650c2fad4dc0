using System;
using System.Globalization;
using System.IO;
using System.Net;
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game.Net
{
    // "Play online" with zero setup: one button that joins the server this same PC is already
    // running when there is one, and the official server when there is not. A running server
    // leaves a lock file naming its endpoint; reading that file is how the local server is found,
    // so no network round trip is needed. This client's own lock is ignored, so a running game
    // never joins itself.
    public static class OnlineJoin
    {
        public const string LocalLockFileName = "server.lock";

        // Where the server's lock file lives: the persistent data folder. Empty on WebGL or when
        // the folder cannot be read. Never throws.
        public static string LocalLockPath
        {
            get
            {
                if (NetBootstrap.IsWebGl) return "";
                try
                {
                    string dir = UnityEngine.Application.persistentDataPath;
                    return string.IsNullOrEmpty(dir) ? "" : System.IO.Path.Combine(dir, LocalLockFileName);
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        // The last address this install joined, for the Rejoin button. Empty until one joins.
        public static string LastAddress => NetSession.LastJoinedAddress;

        // Joins the server this PC is already running when there is one, else the official
        // server. False when there is nowhere to go, with the why.
        public static bool PlayOnline(out string why)
        {
            string local = FindLocalServer();
            string official = OnlineConfig.OfficialAddress;
            ServerStatusInfo status = ServerStatus.Latest;
            string target = ChooseTarget(local, official, ServerStatus.ProtocolMismatch(status), out why);
            if (target.Length == 0) return false;
            if (local.Length > 0) Debug.Log("[Solrivio] net: PLAY ONLINE - the server is running on this PC, joining it directly");
            NetSession.Join(target, MatchSettings.ClassIndex, NetSession.OnlinePlayerName);
            return true;
        }

        // Takes the last address this install joined. False with why when there is none.
        public static bool Rejoin(out string why)
        {
            string last = LastAddress;
            if (string.IsNullOrEmpty(last))
            {
                why = "THERE IS NO MATCH TO REJOIN";
                return false;
            }
            why = "";
            NetSession.Join(last, MatchSettings.ClassIndex, null);
            return true;
        }

        // Local wins, then the official server. With no official address, or an official server
        // on another protocol, there is nowhere to go and why says so.
        public static string ChooseTarget(string localAddress, string officialAddress, bool officialMismatch, out string why)
        {
            why = "";
            if (!string.IsNullOrEmpty(localAddress)) return localAddress;
            if (string.IsNullOrEmpty(officialAddress))
            {
                why = "ONLINE PLAY IS NOT SET UP YET";
                return "";
            }
            if (officialMismatch)
            {
                why = "UPDATE SOLRIVIO TO PLAY ONLINE";
                return "";
            }
            return officialAddress;
        }

        // The server this PC is running, as ws://host:port, or empty. Reads one small file and
        // changes nothing; anything that goes wrong just means "no local server".
        public static string FindLocalServer()
        {
            string path = LocalLockPath;
            if (path.Length == 0) return "";
            string text;
            try
            {
                if (!File.Exists(path)) return "";
                text = File.ReadAllText(path);
            }
            catch (Exception)
            {
                return "";
            }
            return LocalServerAddress(text, OwnPid(), LiveProcessStartUtc, ServerRunner.SystemBootUtc());
        }

        // The lock file's JSON: pid, start time, host and port.
        public static string LocalLockJson(int pid, DateTime startedUtc, string host, ushort port)
        {
            return "{\"pid\":" + pid.ToString(CultureInfo.InvariantCulture) +
                   ",\"started\":" + ServerPlan.JsonString(ServerPlan.Iso(startedUtc)) +
                   ",\"host\":" + ServerPlan.JsonString(host ?? "") +
                   ",\"port\":" + port.ToString(CultureInfo.InvariantCulture) + "}";
        }

        // The address a lock names, when the lock is held by another live process; empty
        // otherwise. Pure and static, so it runs without a file on disk.
        public static string LocalServerAddress(string lockText, int ownPid, Func<int, DateTime?> liveProcessStartUtc, DateTime? bootUtc = null)
        {
            if (string.IsNullOrEmpty(lockText)) return "";
            ushort port;
            string host;
            if (!TryReadEndpoint(lockText, out host, out port)) return "";
            if (!ServerPlan.LockHeldByAnother(lockText, ownPid, liveProcessStartUtc, bootUtc)) return "";
            string h = host.IndexOf(':') >= 0 ? "[" + host + "]" : host;
            return "ws://" + h + ":" + port.ToString(CultureInfo.InvariantCulture);
        }

        // The lock's own endpoint: "port" is required and must be a real TCP port; "host" is
        // used only when it is a usable local IP, otherwise 127.0.0.1.
        public static bool TryReadEndpoint(string text, out string host, out ushort port)
        {
            host = "127.0.0.1";
            port = 0;
            if (string.IsNullOrEmpty(text)) return false;
            int pi = text.IndexOf("\"port\":", StringComparison.Ordinal);
            if (pi < 0) return false;
            int i = pi + "\"port\":".Length;
            while (i < text.Length && text[i] == ' ') i++;
            int start = i, value = 0;
            while (i < text.Length && text[i] >= '0' && text[i] <= '9' && i - start < 6)
            {
                value = value * 10 + (text[i] - '0');
                i++;
            }
            if (i == start || value < 1 || value > 65535) return false;
            port = (ushort)value;
            int hi = text.IndexOf("\"host\":\"", StringComparison.Ordinal);
            if (hi >= 0)
            {
                int hs = hi + "\"host\":\"".Length;
                int he = text.IndexOf('"', hs);
                IPAddress ip;
                if (he > hs && IPAddress.TryParse(text.Substring(hs, he - hs), out ip) && UsableLocal(ip)) host = ip.ToString();
            }
            return true;
        }

        // What a lock "host" may be: this machine's loopback, or a private IPv4 LAN address.
        static bool UsableLocal(IPAddress ip)
        {
            if (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) return false; // nowhere to connect TO
            if (IPAddress.IsLoopback(ip)) return true;
            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
            byte[] b = ip.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        }

        // This process's pid, 0 if it cannot be read.
        static int OwnPid()
        {
            try { return System.Diagnostics.Process.GetCurrentProcess().Id; }
            catch (Exception) { return 0; }
        }

        // When the process with this pid started, in UTC; null when it is not running, and
        // DateTime.MinValue when it runs but its start time cannot be read.
        static DateTime? LiveProcessStartUtc(int pid)
        {
            System.Diagnostics.Process p = null;
            try { p = System.Diagnostics.Process.GetProcessById(pid); }
            catch (Exception) { return null; }
            try
            {
                try { if (p.HasExited) return null; }
                catch (Exception) { }
                try { return p.StartTime.ToUniversalTime(); }
                catch (Exception) { return DateTime.MinValue; } // unknown: held, and not recyclable
            }
            finally { if (p != null) p.Dispose(); }
        }
    }
}
