using System;
using System.Collections.Generic;
using Solrivio.Sim;
using Solrivio.Sim.Net;
using UnityEngine;

namespace Solrivio.Game.Net
{
    // <summary>
    // What the page asked for in its own address bar - the launch query, as the host decides what to do about it.
    //
    // `?join=online` and the link everyone downstream copies belong to whoever made the link, not to the player. A recognisable *cross-origin* `join` is held for an explicit confirmation, and the name a page may suggest is one the player can clear.
    // </summary>
    public struct LaunchQuery
    {
        /// `play` is anything not formally false.
        public bool Play;

        /// `join` appeared at all, valid or not.
        public bool HasJoin;

        /// What `join` asked to go to: a washed `host[:port]`, or the official address for the word that means the official one. `""` when the request was in some other shape entirely.
        public string Join;

        /// The preset key a generated link carries, so a person does not type it in as well as the address.
        public string Key;

        /// The name a generated link suggests. Prefilled into the field, never sent on the player's behalf.
        public string Name;

        /// What the address names, for the badge next to the field.
        public bool JoinIsOfficial;
        public string JoinHost;

        /// `join` was present but was nothing said as an address, so the query cannot say what it wanted.
        public bool JoinInvalid;
        public string JoinProblem;

        /// The page's own host. `""` when the query did not come from a page at all - a desktop or Editor launch.
        public string PageHost;

        /// The word accepted as the official server, without a name and without a host anyone could have written.
        public const string OnlineWord = "online";

        /// A query is a line of text read once at start-up. Bounding it costs nothing for a real one.
        public const int MaxQueryLength = 2048;

        /// The page parameters that may be passed on as command-line switches, in the order they are looked at.
        public static readonly string[] UrlArgumentNames = new string[] { "netsmoke", "netlog", "name", "map", "mode" };

        public static LaunchQuery Parse(string absoluteUrl)
        {
            return Parse(absoluteUrl, OnlineConfig.OfficialAddress);
        }

        public static LaunchQuery Parse(string absoluteUrl, string officialAddress)
        {
            var q = new LaunchQuery { Join = "", Key = "", Name = "", JoinHost = "", JoinProblem = "", PageHost = "" };
            if (string.IsNullOrEmpty(absoluteUrl)) return q;

            q.PageHost = HostOfPage(absoluteUrl);
            var pairs = QueryPairs(absoluteUrl);
            string play = First(pairs, "play"), join = First(pairs, "join"), key = First(pairs, "key"), name = First(pairs, "name");

            q.Play = play != null && !IsNo(play);
            if (key != null) q.Key = JoinRequest.ClampKey(CleanKey(key));
            if (name != null) q.Name = CleanName(name);

            if (join == null) return q;
            q.HasJoin = true;

            string said = join.Trim();
            JoinAddress official = default;
            bool officialKnown = !string.IsNullOrEmpty(officialAddress) && JoinAddress.TryParse(officialAddress, out official, out _);

            // The word, or nothing after `join=` at all: the official server, filled in with its address when that address is known.
            if (said.Length == 0 || string.Equals(said, OnlineWord, StringComparison.OrdinalIgnoreCase))
            {
                q.JoinIsOfficial = true;
                if (officialKnown) { q.Join = official.ToString(); q.JoinHost = official.Host; }
                return q;
            }

            if (!JoinAddress.TryParse(said, out var address, out string problem))
            {
                // Not an address: flag it and keep the reason.
                q.JoinInvalid = true; q.JoinProblem = problem;
                return q;
            }
            q.Join = address.ToString();
            q.JoinHost = address.Host;
            // An address written out in full that is the official one counts as the official server.
            q.JoinIsOfficial = officialKnown && Same(address, official);
            return q;
        }

        // <summary>
        // What one launch query does, decided once and shared with the panel so that the button under the form and the button that would have been pressed for the player cannot disagree.
        // </summary>
        public static LaunchJoinAction Decide(in LaunchQuery q)
        {
            if (!q.HasJoin) return LaunchJoinAction.None;
            if (q.JoinInvalid) return LaunchJoinAction.Invalid;
            if (q.JoinIsOfficial)
            {
                // A build without an official address must not reach the player as a rejected connection: name the problem once, on the screen that is already there, and leave them able to connect to a real address.
                return string.IsNullOrEmpty(q.Join) ? LaunchJoinAction.NotConfigured : LaunchJoinAction.JoinNow;
            }
            if (string.IsNullOrEmpty(q.Join)) return LaunchJoinAction.Invalid;
            // A build served by this machine may name this machine: that is how every local test connects, and a page one cannot reach cannot phish either. The same host reached from anywhere else cannot say so.
            return IsLoopback(q.PageHost) && IsLoopback(q.JoinHost) ? LaunchJoinAction.JoinNow : LaunchJoinAction.Confirm;
        }

        /// One line for the record of what happened, which is what matters when somebody sends a log. Names the host, and never the key itself.
        public static string LogLine(in LaunchQuery q)
        {
            LaunchJoinAction what = Decide(q);
            string host = string.IsNullOrEmpty(q.JoinHost) ? "-" : q.JoinHost;
            return $"the page asks to join {(q.JoinIsOfficial ? "the official server" : "another host")} ({host}): {ActionWord(what)}"
                + (string.IsNullOrEmpty(q.Key) ? "" : ", with a join key");
        }

        static string ActionWord(LaunchJoinAction a)
        {
            switch (a)
            {
                case LaunchJoinAction.JoinNow: return "joining";
                case LaunchJoinAction.Confirm: return "waiting for the player to confirm";
                case LaunchJoinAction.NotConfigured: return "online play is not set up yet";
                case LaunchJoinAction.Invalid: return "not an address";
                default: return "nothing";
            }
        }

        // <summary>
        // Every value in the URL, in the order it was written, percent-decoded. Pure; the only thing it is given is the page's own address.
        // </summary>
        public static List<KeyValuePair<string, string>> QueryPairs(string url)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(url)) return pairs;
            int hash = url.IndexOf('#');
            int q = url.IndexOf('?');
            if (q < 0 || (hash >= 0 && hash < q)) return pairs;
            int end = hash < 0 ? url.Length : hash;
            string query = url.Substring(q + 1, end - q - 1);
            if (query.Length > MaxQueryLength) query = query.Substring(0, MaxQueryLength);

            foreach (string raw in query.Split('&'))
            {
                if (raw.Length == 0) continue;
                int eq = raw.IndexOf('=');
                string name = Decode(eq < 0 ? raw : raw.Substring(0, eq));
                string value = eq < 0 ? "" : Decode(raw.Substring(eq + 1));
                pairs.Add(new KeyValuePair<string, string>(name, value));
            }
            return pairs;
        }

        /// <summary>The first value a name was given, or null when the name does not appear.</summary>
        public static string UrlValue(string url, string name)
        {
            // An empty name names nothing - treat it the way the other query reads treat an empty name, instead of letting no-name-at-all collide with the parameter a player happened to spell without one.
            if (string.IsNullOrEmpty(name)) return null;
            return First(QueryPairs(url), name);
        }

        /// Every parameter in the page address this build may pass on to its own process, as `--name value` pairs in the order of <see cref="UrlArgumentNames"/>. Empty values are skipped.
        public static string[] UrlArguments(string url)
        {
            var pairs = QueryPairs(url);
            var arguments = new List<string>();
            // Harness switches are honoured only while the page is served by the machine the player is sitting at.
            bool trusted = IsLoopback(HostOfPage(url));
            for (int i = 0; i < UrlArgumentNames.Length; i++)
            {
                if (!trusted && IsHarnessArgument(UrlArgumentNames[i])) continue;
                string value = First(pairs, UrlArgumentNames[i]);
                if (!string.IsNullOrEmpty(value) && value.Trim().Length > 0)
                {
                    arguments.Add("--" + UrlArgumentNames[i]);
                    arguments.Add(value.Trim());
                }
            }
            return arguments.ToArray();
        }

        /// <summary>Parameters that switch on a harness this build owns. Trustworthy from the machine that serves the page; from any other host they go nowhere, because a stranger's link must not change how the build runs.</summary>
        public static bool IsHarnessArgument(string name)
        {
            return string.Equals(name, "netsmoke", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "netlog", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "script", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "audioprobe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The value of one parameter, read only on a build whose page is local - the rule every harness switch answers to.</summary>
        public static string HarnessUrlValue(string url, string name)
        {
            return IsLoopback(HostOfPage(url)) ? UrlValue(url, name) : null;
        }

        // Earlier entries win: a switch already on the real command line beats the same switch from the page address.
        public static string[] WithUrlArguments(string[] commandLine, string url)
        {
            var result = new List<string>(commandLine ?? new string[0]);
            string[] fromPage = UrlArguments(url);
            for (int i = 0; i + 1 < fromPage.Length; i += 2)
            {
                if (result.IndexOf(fromPage[i]) < 0) { result.Add(fromPage[i]); result.Add(fromPage[i + 1]); }
            }
            return result.ToArray();
        }

        static string First(List<KeyValuePair<string, string>> pairs, string name)
        {
            for (int i = 0; i < pairs.Count; i++)
                if (string.Equals(pairs[i].Key, name, StringComparison.OrdinalIgnoreCase)) return pairs[i].Value;
            return null;
        }

        /// Percent-decoding with `+` read as a space, which is what browsers do, because the query is the one place both are valid and disagreeing about it splits a name in two.
        public static string Decode(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOf('%') < 0 && s.IndexOf('+') < 0) return s;
            // Decoded as bytes and only then read as text: a `%` that is not followed by two hex digits is itself, so a pasted name with a literal percent sign survives the round trip intact.
            var bytes = new List<byte>(s.Length);
            var chars = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '%' && i + 2 < s.Length && Hex(s[i + 1]) >= 0 && Hex(s[i + 2]) >= 0)
                {
                    bytes.Add((byte)(Hex(s[i + 1]) * 16 + Hex(s[i + 2])));
                    i += 2;
                    continue;
                }
                FlushBytes(bytes, chars);
                chars.Append(c == '+' ? ' ' : c);
            }
            FlushBytes(bytes, chars);
            return chars.ToString();
        }

        static void FlushBytes(List<byte> bytes, System.Text.StringBuilder sb)
        {
            if (bytes.Count == 0) return;
            sb.Append(System.Text.Encoding.UTF8.GetString(bytes.ToArray()));
            bytes.Clear();
        }

        static int Hex(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        static bool IsNo(string v)
        {
            string t = v.Trim();
            return t == "0" || string.Equals(t, "false", StringComparison.OrdinalIgnoreCase) || string.Equals(t, "no", StringComparison.OrdinalIgnoreCase);
        }

        static string CleanKey(string raw) => ServerConfig.CleanJoinKey(raw);

        static string CleanName(string raw)
        {
            string name = PlayerNameText.Clean(raw ?? "").Trim();
            // The field this fills has sixteen places, and a tampered address must not be able to put more in.
            return name.Length > 16 ? name.Substring(0, 16).Trim() : name;
        }

        static bool Same(in JoinAddress a, in JoinAddress b)
        {
            return a.Secure == b.Secure && a.WebSocket == b.WebSocket && a.Port == b.Port && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// The host of the page's own origin, lower-cased, bracketless. `""` when there is no page: a desktop launch, the Editor, a test that made the struct by hand.
        public static string HostOfPage(string url)
        {
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return "";
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return "";
            string h = u.Host ?? "";
            if (h.StartsWith("[", StringComparison.Ordinal) && h.EndsWith("]", StringComparison.Ordinal)) h = h.Substring(1, h.Length - 2);
            return h.ToLowerInvariant();
        }

        /// A host that cannot be reached from anywhere but this machine. `localhost` and the loopback addresses, and nothing else: a private range is still somebody else's network, which is the thing this confirmation exists to make them look at.
        public static bool IsLoopback(string host)
        {
            if (string.IsNullOrEmpty(host)) return false;
            string h = host.ToLowerInvariant();
            if (h == "localhost") return true;
            return System.Net.IPAddress.TryParse(h, out var ip) && System.Net.IPAddress.IsLoopback(ip);
        }
    }
}
