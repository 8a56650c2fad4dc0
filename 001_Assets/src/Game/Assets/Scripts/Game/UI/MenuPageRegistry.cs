using System;

namespace Solrivio.Game
{
    public static class MenuPages
    {
        // Page vocabulary; Resolve() also accepts the alias words below.
        public static readonly string[] LobbyTabVariants = new[] { "rules", "bots", "host-rules", "host-bots" };
        public const string ClientFake = "client-fake";
        public const string LobbyClientFake = "lobby:client-fake";
        public const string HostTabPrefix = "host-";

        public static readonly string[] Names = { "start", "play", "classes", "settings", "profile", "multi", "join", "lobby" };
        public static readonly string[] SettingsTabs = { "general", "video", "audio", "controls" };

        public const string Start    = "start";
        public const string Play     = "play";
        public const string Classes  = "classes";
        public const string Settings = "settings";
        public const string Profile  = "profile";
        public const string Multi    = "multi";
        public const string Join     = "join";
        public const string Lobby    = "lobby";

        static readonly string[] AliasFrom = { "mode", "map", "setup", "class", "loadout", "host" };
        static readonly string[] AliasTo   = { Play,   Play,  Play,    Play,    Classes,    Lobby };

        // Lenient by design: an unknown page opens on the start page. variant may carry the
        // settings tab, the match-settings tab or a lobby variant as `page:tab`; an
        // unrecognized suffix leaves it empty.
        public static string Resolve(string raw, out string variant)
        {
            variant = "";
            string page   = (raw ?? "").Trim().ToLowerInvariant();
            string suffix = "";
            int colon = page.IndexOf(':');
            if (colon >= 0) { suffix = page.Substring(colon + 1).Trim(); page = page.Substring(0, colon).Trim(); }
            for (int i = 0; i < AliasFrom.Length; i++)
                if (AliasFrom[i] == page) page = AliasTo[i];
            if (Array.IndexOf(Names, page) < 0) return Start;
            if (page == Settings && Array.IndexOf(SettingsTabs, suffix) >= 0)   variant = suffix;
            else if (page == Play && Array.IndexOf(MatchSettingsPanel.TabNames, suffix) >= 0)
                                                                                variant = suffix;
            else if (page == Lobby && suffix == ClientFake)                     variant = ClientFake;
            else if (page == Lobby && Array.IndexOf(LobbyTabVariants, suffix) >= 0) variant = suffix;
            return page;
        }

        // A lobby variant names a match-settings tab, optionally prefixed with "host-".
        public static bool TryLobbyTab(string variant, out bool asHost, out MatchSettingsTab tab)
        {
            asHost = false; tab = MatchSettingsTab.Match;
            string v = variant ?? "";
            if (Array.IndexOf(LobbyTabVariants, v) < 0) return false;
            if (v.StartsWith(HostTabPrefix, StringComparison.Ordinal)) { asHost = true; v = v.Substring(HostTabPrefix.Length); }
            return MatchSettingsPanel.TryTabOf(v, out tab);
        }

        public static bool IsFakeLobby(string variant) => variant == ClientFake || TryLobbyTab(variant, out _, out _);

        // Page names and alias words both count.
        public static bool IsKnown(string raw)
        {
            string page = (raw ?? "").Trim().ToLowerInvariant();
            int colon = page.IndexOf(':');
            if (colon >= 0) page = page.Substring(0, colon).Trim();
            return Array.IndexOf(Names, page) >= 0 || Array.IndexOf(AliasFrom, page) >= 0;
        }

        public static string Clean(string raw) => (raw ?? "").Trim();

        // Exact means a known page whose suffix, if any, resolves to itself.
        public static bool IsExact(string raw)
        {
            string page = Clean(raw).ToLowerInvariant();
            if (page.Length == 0) return false;
            string suffix = "";
            int colon = page.IndexOf(':');
            if (colon >= 0) { suffix = page.Substring(colon + 1).Trim(); page = page.Substring(0, colon).Trim(); }
            if (!IsKnown(page)) return false;
            if (suffix.Length == 0) return true;
            string variant; Resolve(raw, out variant);
            return variant == suffix;
        }

        public static bool IsPreview(string raw)
        {
            string value = Clean(raw);
            if (value.Length == 0 || IsExact(value)) return false;
            return PreviewRoutes.CanShow(value);
        }

        public static SettingsTab TabOf(string variant)
        {
            int i = Array.IndexOf(SettingsTabs, variant ?? "");
            return i >= 0 ? (SettingsTab)i : SettingsTab.General;
        }

        public static IUiPage[] All() => new IUiPage[]
        {
            new StartPage(), new PlayPage(), new ClassesPage(), new SettingsPage(),
            new ProfilePage(),
            new MultiplayerPage(), new LobbyPage(),
        };
    }

    // Where Esc and "Main Menu" send a submenu. A networked session always returns to the
    // multiplayer page; otherwise play, classes, multi and lobby map to their parent and
    // every other page has none.
    public static class MenuReturn
    {
        // The remembered page, shared by every consume path. Every launch starts with
        // nothing remembered.
        static string _remembered;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetLaunch() => _remembered = null;

        public static string PageFor(string topPage, bool networked)
        {
            if (networked) return MenuPages.Multi;
            switch (topPage)
            {
                case MenuPages.Play:    return MenuPages.Play;
                case MenuPages.Classes: return MenuPages.Classes;
                case MenuPages.Multi:
                case MenuPages.Lobby:   return MenuPages.Multi;
                default:                return null;
            }
        }

        public static void Remember(string topPage, bool networked) => _remembered = PageFor(topPage, networked);

        // Read without consuming.
        public static string Pending => _remembered;

        public static string Consume()
        {
            string page = _remembered;
            _remembered = null;
            return page;
        }

        public static void ForgetForTests() => _remembered = null;
    }
}
