/*
 * Turns text a player types to join a game into a host, a port and websocket flags, or gives a
 * readable reason why the text is not an address. TryParse first strips an optional scheme, then
 * rejects any path. It then splits host from port, either out of brackets or at a single colon,
 * checks the host's characters and the port's range, and lowercases the host. ToString puts
 * brackets back around any host that holds a colon, so a parsed v6 address prints in a form
 * TryParse reads again.
 */
using System;
using System.Globalization;

namespace Solrivio.Game.Net
{
    /// <summary>
    /// An address a player can join: `host`, `host:port`, `[v6]:port`, or a websocket address
    /// `ws://host:port` / `wss://host:port`. The port defaults to 7777. ToString gives the dial
    /// string: `host:port`, with the scheme in front for a websocket.
    /// </summary>
    public struct JoinAddress
    {
        public const ushort DefaultPort = 7777;

        public string Host;
        public ushort Port;
        public bool WebSocket;
        public bool Secure;

        public static bool TryParse(string text, out JoinAddress address, out string why)
        {
            address = default;
            why = "";
            string s = text == null ? "" : text.Trim();
            if (s.Length == 0) { why = "no address"; return false; }

            bool webSocket = false, secure = false;
            // Only the first "://" counts; "udp" is accepted and leaves both flags false, the same
            // as giving no scheme.
            int scheme = s.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                string name = s.Substring(0, scheme).ToLowerInvariant();
                if (name == "wss") { webSocket = true; secure = true; }
                else if (name == "ws") webSocket = true;
                else if (name != "udp") { why = "'" + name + "://' is not an address this game joins"; return false; }
                s = s.Substring(scheme + 3);
            }
            if (s.EndsWith("/", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1);
            if (s.IndexOf('/') >= 0) { why = "an address has no path"; return false; }

            string host;
            string port = null;
            if (s.StartsWith("[", StringComparison.Ordinal))
            {
                int close = s.IndexOf(']');
                if (close < 0) { why = "the [ of the address is never closed"; return false; }
                // The text inside the brackets skips the character check, so a v6 host keeps its
                // colons: "[::1]:9000" gives host "::1" and port "9000".
                host = s.Substring(1, close - 1);
                string rest = s.Substring(close + 1);
                if (rest.Length > 0)
                {
                    if (rest[0] != ':') { why = "unexpected text after the address"; return false; }
                    port = rest.Substring(1);
                }
            }
            else
            {
                int colon = s.LastIndexOf(':');
                // Two or more colons outside brackets can't be split into host and port
                // unambiguously, so such input is refused.
                if (colon >= 0 && s.IndexOf(':') != colon) { why = "write a v6 address in brackets: [address]:port"; return false; }
                host = colon >= 0 ? s.Substring(0, colon) : s;
                if (colon >= 0) port = s.Substring(colon + 1);
                for (int i = 0; i < host.Length; i++)
                {
                    char c = host[i];
                    if (!char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '_')
                    {
                        why = "'" + c + "' cannot be part of a host name";
                        return false;
                    }
                }
            }
            if (host.Length == 0) { why = "the address names no host"; return false; }

            ushort number = DefaultPort;
            if (port != null)
            {
                // NumberStyles.None refuses signs and spaces, so "+80" or " 80" fail, and so does
                // an empty port such as "host:".
                if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int p) || p < 1 || p > 65535)
                {
                    why = "the port must be a number from 1 to 65535";
                    return false;
                }
                number = (ushort)p;
            }

            address = new JoinAddress { Host = host.ToLowerInvariant(), Port = number, WebSocket = webSocket, Secure = secure };
            return true;
        }

        public override string ToString()
        {
            string host = Host != null && Host.IndexOf(':') >= 0 ? "[" + Host + "]" : Host;
            string scheme = WebSocket ? (Secure ? "wss://" : "ws://") : "";
            return scheme + host + ":" + Port.ToString(CultureInfo.InvariantCulture);
        }
    }
}
