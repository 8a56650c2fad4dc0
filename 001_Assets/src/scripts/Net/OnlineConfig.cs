using System;
using Solrivio.Sim.Net;
using UnityEngine;

namespace Solrivio.Game.Net
{
    /// <summary>
    /// Where the official, always on server is. This is the one thing that decides whether Play
    /// online works at all, so it is data a build ships rather than a constant compiled into one,
    /// and it fails closed: anything that is not a real, parseable websocket address of
    /// wss://host:port reads as "no official server", which is the same visible state a build has
    /// always had, never a guessed host and never a crash.
    ///
    /// A build with no official address shows only Host + Join.
    ///
    /// The file ships in Resources rather than under StreamingAssets because it can be read as
    /// a Resources asset directly on Android, where a StreamingAssets file lives inside an APK
    /// and can only be reached through UnityWebRequest. One build, one code path, on every
    /// platform.
    /// </summary>
    public static class OnlineConfig
    {
        /// <summary>
        /// The Resources name. Editing Resources/online.json is all it takes to change every
        /// build made afterwards: no code, no asmdef, no version number.
        /// </summary>
        public const string ResourceName = "online";

        /// <summary>
        /// The label the official server is listed under when its config names none.
        /// </summary>
        public const string DefaultServerName = "ARDEN'S SERVER";

        /// <summary>
        /// Short enough that a 1080 pixel wide browser row shows it whole.
        /// </summary>
        public const int MaxNameLength = 32;

        // The reserved top level domain a template address is written under.
        const string InvalidTld = "invalid";

        static bool _loaded;
        static string _official = "";
        static string _name = DefaultServerName;
        static string _invite = "";
        static string _status = "";

        /// <summary>
        /// The official server's dial string normalised by JoinAddress (scheme://host:port), or
        /// "" when this build has none. Checked exactly as a typed address is, so a malformed
        /// entry stays unavailable and is not offered as a row.
        /// </summary>
        public static string OfficialAddress { get { EnsureLoaded(); return _official; } }

        /// <summary>Whether Play online has anywhere to go. Same as testing OfficialAddress.</summary>
        public static bool IsConfigured { get { EnsureLoaded(); return _official.Length > 0; } }

        /// <summary>The label the official server is listed under in the browser.</summary>
        public static string ServerName { get { EnsureLoaded(); return _name; } }

        /// <summary>The community invite URL, cleaned by CheckUrl, or "".</summary>
        public static string InviteUrl { get { EnsureLoaded(); return _invite; } }

        /// <summary>The live status URL, cleaned by CheckUrl, or "".</summary>
        public static string StatusUrl { get { EnsureLoaded(); return _status; } }

        static void EnsureLoaded()
        {
            if (_loaded)
                return;

            var json = "";

            try
            {
                var asset = Resources.Load<TextAsset>(ResourceName);

                if (asset != null)
                    json = asset.text;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Solrivio] online: could not read Resources/" + ResourceName + ".json (" + ex.Message + ")");
            }

            LoadFrom(json);
        }

        /// <summary>
        /// Fills the configuration from a JSON document. Separate from the Resources read so
        /// this class is testable without a UnityEngine.TextAsset and a loaded asset bundle.
        /// </summary>
        public static void LoadFrom(string json)
        {
            _loaded = true;
            _official = "";
            _name = DefaultServerName;
            _invite = "";
            _status = "";

            if (string.IsNullOrEmpty(json))
                return;

            FileShape file;

            try
            {
                file = JsonUtility.FromJson<FileShape>(json);
            }
            catch (Exception)
            {
                return;
            }

            if (file == null)
                return;

            _official = CheckServer(file.server);
            _name = CleanName(file.name);
            _invite = CheckUrl(file.inviteUrl);
            _status = CheckUrl(file.statusUrl);
        }

        /// <summary>
        /// Drops the cached value so the next read goes back to the asset. Only a test that
        /// rewrites Resources at runtime needs this.
        /// </summary>
        public static void Reload()
        {
            _loaded = false;
        }

        /// <summary>
        /// A websocket address JoinAddress would accept, normalised to its dial string, or "".
        /// The scheme is not optional: this is the address every browser player and every store
        /// build connects to.
        ///
        /// And nothing that still looks like a template: a host under the reserved .invalid TLD,
        /// a host label starting with "your-" or "your_", or angle brackets all read as
        /// unconfigured, so a shipped placeholder never becomes a browser row that can only fail
        /// to resolve.
        /// </summary>
        public static string CheckServer(string text)
        {
            if (string.IsNullOrEmpty(text) || IsPlaceholder(text))
                return "";

            JoinAddress address;
            string reason;

            if (!JoinAddress.TryParse(text, out address, out reason) || !address.WebSocket)
                return "";

            // Rejected at load rather than at connect time, since this same string feeds the
            // server browser too and a row that can never resolve is just a permanent error row.
            if (IsPlaceholderHost(address.Host))
                return "";

            return address.ToString();
        }

        /// <summary>
        /// An http or https invite or live status link, trimmed, or "". Cleaned at load, so a
        /// config that names no links simply leaves those controls away.
        /// </summary>
        public static string CheckUrl(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            var trimmed = text.Trim();

            if (trimmed.Length == 0 || trimmed.Length > 400)
                return "";

            // A template link is refused by the same check the server address runs.
            if (IsPlaceholder(trimmed))
                return "";

            Uri uri;

            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out uri))
                return "";

            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                return "";

            if (string.IsNullOrEmpty(uri.Host) || IsPlaceholderHost(uri.Host))
                return "";

            return trimmed;
        }

        /// <summary>
        /// True when 'text' is empty or still carries a template marker: angle brackets, a host
        /// under the .invalid TLD, or a host label starting with "your-" or "your_". Operates on
        /// the raw string rather than a parsed Uri, so the marker is found before anything
        /// validates the URL's own shape.
        ///
        /// NOT a check for whether a well-formed URL is reachable, and never claims one.
        /// </summary>
        public static bool IsPlaceholder(string text)
        {
            if (string.IsNullOrEmpty(text))
                return true;

            var lowered = text.Trim().ToLowerInvariant();

            if (lowered.Length == 0)
                return true;

            if (lowered.Contains("<") || lowered.Contains(">"))
                return true;

            // The host only, before the path/port, matched against ".invalid" with its dot so
            // that "my.host.invalid" matches while "notinvalid" does not.
            var host = lowered.Substring(lowered.IndexOf("://", StringComparison.Ordinal) >= 0
                ? lowered.IndexOf("://", StringComparison.Ordinal) + 3
                : 0);

            var cut = host.IndexOfAny(new[] { '/', ':', '?', '#' });

            if (cut >= 0)
                host = host.Substring(0, cut);

            host = host.TrimEnd('.');

            if (host == InvalidTld || host.EndsWith("." + InvalidTld, StringComparison.Ordinal))
                return true;

            // Label by label, so "your_domain.com" is caught as readily as "your-domain.com".
            var labels = host.Split('.');

            for (var i = 0; i < labels.Length; i++)
            {
                if (labels[i].StartsWith("your-", StringComparison.Ordinal) || labels[i].StartsWith("your_", StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        static bool IsPlaceholderHost(string host)
        {
            if (string.IsNullOrEmpty(host))
                return true;

            var lowered = host.ToLowerInvariant().TrimEnd('.');

            return lowered == InvalidTld
                || lowered.EndsWith("." + InvalidTld, StringComparison.Ordinal)
                || IsPlaceholder(lowered);
        }

        /// <summary>
        /// Replaces with a space every character the server label cannot show, keeping ASCII
        /// letters, digits, space, apostrophe, hyphen, period, ampersand, and exclamation mark,
        /// capped at MaxNameLength. Empty or blank after trimming becomes DefaultServerName.
        ///
        /// Uppercased rather than displayed as typed, because every in-game label already
        /// shouts.
        /// </summary>
        public static string CleanName(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return DefaultServerName;

            var chars = new char[Math.Min(raw.Length, MaxNameLength)];
            var written = 0;

            for (var i = 0; i < raw.Length && written < chars.Length; i++)
            {
                var c = raw[i];
                var keep = c >= 'a' && c <= 'z'
                    || c >= 'A' && c <= 'Z'
                    || c >= '0' && c <= '9'
                    || c == ' ' || c == '\'' || c == '-' || c == '.' || c == '!' || c == '&';

                chars[written++] = keep ? c : ' ';
            }

            var result = new string(chars, 0, written).Trim().ToUpperInvariant();

            return result.Length > 0 ? result : DefaultServerName;
        }

        /// <summary>
        /// The file's own shape. Fields default rather than erroring when the file omits them,
        /// because a partial file (a build with no invite links configured, say) is legitimate.
        /// </summary>
        [Serializable]
        sealed class FileShape
        {
            public string server = "";
            public string name = "";
            public string inviteUrl = "";
            public string statusUrl = "";
        }
    }
}
