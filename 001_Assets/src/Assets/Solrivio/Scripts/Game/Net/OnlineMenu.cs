using System;
using Solrivio.Game.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Solrivio.Game
{
    /// <summary>
    /// The handler behind the MAIN MENU's three online items.
    ///
    ///   PLAY ONLINE       joins the official server                   (Solrivio.Game.Net)
    ///   INVITE A FRIEND   copies a link to a server
    ///   JOIN BY ADDRESS   opens the address-and-key dialog            (JoinDialog)
    ///
    /// Everything here is either a constant or the observed state of something
    /// outside the menu: the server's own answer, and whether a local server
    /// is running on this machine.
    /// </summary>
    public static class OnlineMenu
    {
        // -------- labels -------------------------------------------------------

        public const string PlayOnlineLabel = "PLAY ONLINE";
        public const string RejoinLabel = "REJOIN";
        public const string InviteLabel = "INVITE A FRIEND";
        public const string JoinByAddressLabel = "JOIN BY ADDRESS";

        public const string LinkCopied = "LINK COPIED";
        public const string CopyThisLinkPrefix = "COPY THIS LINK: ";
        public const string NotSetUpLine = "ONLINE PLAY IS NOT SET UP YET";
        public const string LeftHiddenLine =
            "YOU LEFT THE MATCH WHILE THIS TAB WAS HIDDEN. REJOIN TO GO BACK IN";
        public const string CouldNotJoinLine = "COULD NOT JOIN THE SERVER";

        /// <summary>How often the server is asked.</summary>
        public const float RefreshSeconds = 10f;

        /// <summary>
        /// How long the toast carrying the link stays when the copy failed,
        /// so the link can still be read.
        /// </summary>
        public const float CopyFailedToastSeconds = 8f;

        /// <summary>What any text is cut to before it is shown.</summary>
        public const int MaxPlainLength = 200;

        /// <summary>
        /// What a host address is cut to before it is shown. The end of the
        /// string is kept, since the port is at the end.
        /// </summary>
        public const int MaxHostShown = 48;

        // -------- the chip, and the words under it ---------------------------

        /// <summary>The chip's line while this machine runs the server.</summary>
        public const string RunningHereWords = "RUNNING ON THIS PC";

        /// <summary>
        /// The chip's line while a rejoin is pending. Past tense, because it
        /// says where the player STANDS — not that anything is happening.
        /// </summary>
        public const string LeftHiddenWords = "YOU LEFT THE MATCH";

        // -------- the detail line ----------------------------------------------

        /// <summary>No address is built in. Joining by address still works.</summary>
        public const string NotSetUpDetail =
            "You can still join a friend's match by address.";

        /// <summary>The first answer is still travelling.</summary>
        public const string CheckingDetail = "Asking the server who is playing.";

        /// <summary>The server did not answer.</summary>
        public const string OfflineDetail =
            "It runs on a home PC and may be off. Joining by address still works.";

        /// <summary>The server answered and runs a DIFFERENT build.</summary>
        public const string MismatchDetail = "The server runs another version of Solrivio.";

        /// <summary>
        /// This machine IS the server. Said plainly so the chip, this line, and
        /// the button all agree.
        /// </summary>
        public const string RunningHereDetail = "PLAY ONLINE joins it here, on this PC.";

        /// <summary>What the player lost, and how to get it back.</summary>
        public const string LeftHiddenDetail =
            "The tab was hidden, so the match let you go. REJOIN puts you back.";

        /// <summary>
        /// The server is online but its answer carries no playing line.
        /// </summary>
        public const string OnlineIdleDetail =
            "PLAY ONLINE joins it now. Bots fill the empty seats.";

        /// <summary>
        /// The not-set-up and offline lines for a player who cannot use a
        /// direct address (`NetSession.CanUseDirectAddress` is false).
        /// </summary>
        public const string BrowserNotSetUpDetail =
            "Play with friends from the Windows download.";
        public const string BrowserOfflineDetail =
            "It runs on a home PC and may be off.";

        // -------- logs ---------------------------------------------------------

        /// <summary>
        /// Logged once, the first time the menu shows the rejoin offer, so the
        /// offer is seen to arrive in the game's log.
        /// </summary>
        public const string RejoinOfferedLine = "[Solrivio] menu: REJOIN offered";
        private static bool _rejoinLogged;

        // -------- state --------------------------------------------------------

        /// <summary>
        /// Is this machine running a local server? Observed, never assumed:
        /// set by `RefreshLocalServer`.
        /// </summary>
        public static bool LocalServerRunning { get; private set; }

        // -------- the words, as data ---------------------------------------------

        /// <summary>
        /// The detail line's colour. Online is the same white as the chip; every
        /// other state shares one dim.
        /// </summary>
        public static Color DetailColour(ServerState state)
        {
            return state == ServerState.Online ? UiTheme.Text : UiTheme.TextDim;
        }

        /// <summary>
        /// Which row carries the menu's primary highlight: PLAY ONLINE whenever
        /// it can be pressed.
        /// </summary>
        public static bool PrimaryIsPlayOnline(bool playOnlineCanBePressed)
        {
            return playOnlineCanBePressed;
        }

        /// <summary>
        /// Whether PLAY ONLINE leads: it can be pressed and the server is not
        /// known to be offline.
        /// </summary>
        public static bool PlayOnlineLeadsFor(ServerState state, bool playOnlineCanBePressed)
        {
            return playOnlineCanBePressed && state != ServerState.Offline;
        }

        /// <summary>
        /// The chip's state and its words. A pending rejoin comes first, then a
        /// server running on this PC, then the server's own state.
        /// </summary>
        public static ServerState ChipFor(ServerStatusInfo s, bool configured, bool answered,
            bool runningHere, bool rejoin, out string words)
        {
            if (rejoin)
            {
                words = LeftHiddenWords;
                return ServerState.Problem;
            }
            // Check the local server first: saying a server running on this PC
            // is OFFLINE would contradict PLAY ONLINE joining it.
            if (configured && runningHere)
            {
                words = RunningHereWords;
                return ServerState.Online;
            }
            ServerState state = ServerStatus.StateOf(s, configured, answered);
            words = Plain(ServerStatus.ChipWords(state, s));
            return state;
        }

        /// <summary>
        /// The state the menu is showing now, with the words that match it — the
        /// line and the colour travel together so the two cannot disagree.
        /// </summary>
        public static ServerState ChipNow(out string words)
        {
            bool answered = Answered == null || Answered();
            return ChipFor(Current(), OnlineConfig.IsConfigured, answered,
                LocalServerRunning, RejoinOffered, out words);
        }


        /// <summary>The detail line for a state, for a player who can use a direct address.</summary>
        public static string DetailFor(ServerState state, ServerStatusInfo s,
            string serverName, bool configured, bool runningHere, bool rejoin)
        {
            return DetailFor(state, s, serverName, configured, runningHere, rejoin, true);
        }
        /// <summary>
        /// As `DetailFor`, with the reachability passed in: a player who cannot
        /// use a direct address is never offered "Joining by address still works".
        /// </summary>
        public static string DetailFor(ServerState state, ServerStatusInfo s,
            string serverName, bool configured, bool runningHere, bool rejoin,
            bool canDirect)
        {
            // A pending rejoin takes the detail line too, before the match's
            // own lines.
            if (rejoin)
                return LeftHiddenDetail;
            if (configured && runningHere)
                return RunningHereDetail;

            switch (state)
            {
                case ServerState.NotSetUp: return canDirect ? NotSetUpDetail : BrowserNotSetUpDetail;
                case ServerState.Checking: return CheckingDetail;
                case ServerState.Online:
                {
                    // The server says what its match is, and this says it.
                    // A reply without a playing line falls back to the idle line.
                    string playing = Plain(ServerStatus.PlayingLine(s));
                    return playing.Length > 0 ? playing : OnlineIdleDetail;
                }
                case ServerState.Problem:
                    return MismatchDetail;
                default:
                    return canDirect ? OfflineDetail : BrowserOfflineDetail;
            }
        }

        /// <summary>The detail line the menu is showing now, in the chip's words.</summary>
        public static string DetailNow(ServerState state)
        {
            return DetailNow(state, NetSession.CanUseDirectAddress);
        }
        /// <summary>As `DetailNow`, with the reachability passed in.</summary>
        public static string DetailNow(ServerState state, bool canDirect)
        {
            return DetailFor(state, Current(), OnlineConfig.ServerName,
                OnlineConfig.IsConfigured, LocalServerRunning, RejoinOffered, canDirect);
        }

        /// <summary>Whether PLAY ONLINE is listed under play at all.</summary>
        public static bool PlayOnlineUnderPlay(bool configured, bool rejoin)
        {
            return configured || rejoin;
        }

        /// <summary>Whether the menu offers a rejoin: the match let the player go while the tab was hidden.</summary>
        public static bool RejoinOffered
        {
            get { return NetSession.LeftBecauseHidden; }
        }

        /// <summary>
        /// Logs `RejoinOfferedLine` the first time the offer is shown. Rearmed
        /// once the offer ends, and on every scene load.
        /// </summary>
        /// <returns>true if the line was logged by this call.</returns>
        public static bool NoteRejoinOffered(bool shown)
        {
            return NoteRejoinOffered(shown, RejoinOffered);
        }
        public static bool NoteRejoinOffered(bool shown, bool offered)
        {
            if (!offered)
            {
                _rejoinLogged = false;
                return false;
            }
            if (!shown || _rejoinLogged) return false;
            _rejoinLogged = true;
            Debug.Log(RejoinOfferedLine);
            return true;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RearmRejoinLineOnSceneLoad()
        {
            _rejoinLogged = false;
            SceneManager.sceneLoaded += (scene, mode) => { _rejoinLogged = false; };
        }

        // -------- reading the world ----------------------------------------------

        /// <summary>Refreshes the local-server reading and asks the server for its status.</summary>
        public static void RequestStatus()
        {
            RefreshLocalServer();
            if (StatusRequester != null) StatusRequester();
        }

        /// <summary>
        /// Reads whether a local server is running, and its address. A finder
        /// that throws reads as no local server.
        /// </summary>
        public static void RefreshLocalServer()
        {
            string found = "";
            try { found = LocalServerFinder == null ? "" : (LocalServerFinder() ?? ""); }
            catch (Exception) { found = ""; }
            LocalServerRunning = found.Length > 0;
            LocalServerAddress = LocalServerRunning ? Canonical(found) : "";
        }

        private static string RealFindLocal()
        {
            if (!Application.isPlaying) return "";
            return OnlineJoin.FindLocalServer();
        }

        /// <summary>The latest status reading.</summary>
        public static ServerStatusInfo Current()
        {
            return Reading == null ? ServerStatus.Latest : Reading();
        }

        /// <summary>A version mismatch with the server, unless this machine runs it.</summary>
        public static bool MismatchNow()
        {
            return !LocalServerRunning && IsVersionMismatch(Current());
        }

        private static void RealRequest()
        {
            if (!Application.isPlaying) return;
            if (OnlineConfig.IsConfigured) ServerStatus.Refresh();
        }

        private static bool RealAttempt(bool rejoin, out string why)
        {
            return rejoin ? OnlineJoin.Rejoin(out why) : OnlineJoin.PlayOnline(out why);
        }

        /// <summary>The row's own words, plain.</summary>
        public static string StatusLine()
        {
            return StatusLineFor(Current(), OnlineConfig.ServerName,
                OnlineConfig.IsConfigured, LocalServerRunning);
        }
        public static string StatusLineFor(ServerStatusInfo s, string serverName,
            bool configured, bool runningHere)
        {
            // The same check `ChipFor` and `DetailFor` make, and for the same
            // reason: a machine running the local server is not offline.
            if (configured && runningHere)
            {
                return Plain(OnlineConfig.CleanName(serverName) +
                    ServerStatus.Dot + RunningHereWords);
            }
            return Plain(ServerStatus.Line(s, serverName, configured));
        }

        /// <summary>
        /// An address in ONE shape, for telling two addresses that name the same
        /// server apart from two that do not. A string that will not parse is
        /// only trimmed.
        /// </summary>
        public static string Canonical(string address)
        {
            if (string.IsNullOrEmpty(address)) return "";
            JoinAddress addr;
            string whyNot;
            return JoinAddress.TryParse(address, out addr, out whyNot) ? addr.ToString() : address.Trim();
        }

        /// <summary>
        /// Whether the joined address is the official server or the local one,
        /// compared in canonical form and ignoring case.
        /// </summary>
        public static bool InviteFits(string joined, string official, string local)
        {
            string j = Canonical(joined);
            if (j.Length == 0) return false;
            string z = Canonical(official);
            if (z.Length > 0 && string.Equals(j, z, StringComparison.OrdinalIgnoreCase)) return true;
            string i = Canonical(local);
            return i.Length > 0 && string.Equals(j, i, StringComparison.OrdinalIgnoreCase);
        }
        public static bool InviteFitsThisMatch()
        {
            RefreshLocalServer();
            return InviteFits(NetSession.JoinedAddress, OnlineConfig.OfficialAddress, LocalServerAddress);
        }

        /// <summary>
        /// The server is ONLINE but runs another protocol version.
        /// </summary>
        public static bool IsVersionMismatch(ServerStatusInfo s)
        {
            return s.Online && s.Protocol > 0 && s.Protocol != 8;
        }

        /// <summary>
        /// Whether PLAY ONLINE CAN BE PRESSED: always for a pending rejoin,
        /// otherwise when an address is built in and the version is not known
        /// to mismatch.
        /// </summary>
        public static bool CanPressPlayOnline(bool configured, bool rejoin, bool versionMismatch)
        {
            return rejoin || (configured && !versionMismatch);
        }

        /// <summary>
        /// Whether INVITE A FRIEND can be pressed: an address is built in.
        /// The server's state never decides it.
        /// </summary>
        public static bool CanInvite(bool configured)
        {
            return configured;
        }

        /// <summary>Whether the invite is offered beside the join: it can be pressed and the server is online.</summary>
        public static bool InviteOnOffer(bool configured, ServerState state)
        {
            return CanInvite(configured) && state == ServerState.Online;
        }


        /// <summary>The line under PLAY ONLINE.</summary>
        public static string PlayOnlineHelp(bool configured, bool rejoin)
        {
            if (rejoin) return "GO BACK INTO THE MATCH YOU LEFT";
            if (!configured) return NotSetUpLine;
            return "JOIN THE SERVER NOW. BOTS FILL THE EMPTY SEATS";
        }

        /// <summary>The line under JOIN BY ADDRESS.</summary>
        public static string JoinByAddressHelp(bool keyOffered)
        {
            return JoinByAddressHelp(keyOffered, true);
        }
        public static string JoinByAddressHelp(bool keyOffered, bool canDirect)
        {
            // A player who cannot use a direct address can still type an
            // online server's WSS:// address.
            if (!canDirect)
                return keyOffered ? "TYPE AN ONLINE SERVER'S WSS:// ADDRESS, AND A KEY IF IT HAS ONE"
                                  : "TYPE AN ONLINE SERVER'S WSS:// ADDRESS";
            if (!keyOffered)
                return "TYPE A SERVER'S OR A FRIEND'S ADDRESS";
            return "TYPE A SERVER'S OR A FRIEND'S ADDRESS, AND A KEY IF IT HAS ONE";
        }

        /// <summary>The invite row's subheader: what the button does, or why it cannot.</summary>
        public static string InviteHelp(bool configured)
        {
            if (!configured) return NotSetUpLine;
            return "COPY THE INVITE LINK TO SEND A FRIEND";
        }

        // -------- the work: press, try, softly retry ---------------

        public static bool PlayOnline(MenuUi ui, UiPageStack stack, out string why)
        {
            why = "";
            bool rejoin = RejoinOffered;
            if (!rejoin && !OnlineConfig.IsConfigured)
            {
                why = NotSetUpLine;
                return false;
            }
            // Save every pending knob the press changes so a failed attempt
            // leaves the menu exactly as it found it.
            bool wasNetworked = MatchSettings.Networked;
            bool wasApplied = MatchSettings.Applied;
            MatchSettings.Networked = true;
            MatchSettings.Applied = true;
            bool ok = false;
            try { ok = Attempt != null && Attempt(rejoin, out why); }
            catch (Exception) { ok = false; why = CouldNotJoinLine; }
            if (!ok)
            {
                MatchSettings.Networked = wasNetworked;
                MatchSettings.Applied = wasApplied;
                if (string.IsNullOrEmpty(why)) why = CouldNotJoinLine;
                return false;
            }
            // Connecting IS the rejoin: the offer ends here.
            if (rejoin) NetSession.LeftBecauseHidden = false;
            // Up one level, mirroring JOIN BY ADDRESS: the connect is in flight.
            if (stack != null && (stack.Top == null || stack.Top.Name != "multi"))
                stack.Push("multi", null);
            if (ui != null)
                JoinDialog.Open(ui, stack, OnlineJoin.LastAddress);
            return true;
        }

        /// <summary>The join itself, replaceable for tests.</summary>
        public delegate bool JoinAttempt(bool rejoin, out string why);

        public static JoinAttempt Attempt = RealAttempt;

        /// <summary>
        /// The seam to the device: copies to the clipboard and reports whether
        /// the copy worked.
        /// </summary>
        public static Func<string, bool> Copier = BrowserBridge.CopyToClipboard;

        /// <summary>Asks the server for its status.</summary>
        public static Action StatusRequester = RealRequest;

        /// <summary>Where the status reading comes from.</summary>
        public static Func<ServerStatusInfo> Reading = () => ServerStatus.Latest;

        /// <summary>Finds a local server's address; empty when none runs.</summary>
        public static Func<string> LocalServerFinder = RealFindLocal;

        /// <summary>
        /// The local server's own address, refreshed with the local-server reading.
        /// </summary>
        public static string LocalServerAddress { get; private set; } = "";

        /// <summary>Whether the server has answered yet.</summary>
        public static Func<bool> Answered = () => ServerStatus.HasAnswer;

        /// <summary>Toast after an INVITE tap, naming success or showing the link.</summary>
        public static string Invite()
        {
            string url = OnlineConfig.InviteUrl ?? "";
            if (!OnlineConfig.IsConfigured || url.Length == 0)
            {
                UiToast.Show(NotSetUpLine, 2f);
                return NotSetUpLine;
            }
            bool copied;
            try { copied = Copier != null && Copier(url); }
            catch (Exception) { copied = false; }
            string message = InviteToast(copied, url);
            UiToast.Show(message, copied ? 2f : CopyFailedToastSeconds);
            return message;
        }

        /// <summary>The toast's words for a copy that worked or one that did
        /// not. Success is the short form; a failed copy shows the link.</summary>
        public static string InviteToast(bool copied, string url)
        {
            if (!copied) return CopyThisLinkPrefix + Plain(url);
            return LinkCopied;
        }

        public static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            int n = Math.Min(text.Length, MaxPlainLength);
            // Never end on half a surrogate pair.
            if (n < text.Length && n > 0 && char.IsHighSurrogate(text[n - 1])) n--;
            var chars = new char[n];
            for (int i = 0; i < n; i++)
            {
                char c = text[i];
                // TMP reads "<" as the start of a tag, so the two angle
                // brackets are swapped for look-alikes.
                if (c == '<') c = '‹';
                else if (c == '>') c = '›';
                // A typed \ is shown as /, and control characters as spaces,
                // so the text stays one readable line.
                if (c == '\\') c = '/';
                else if (char.IsControl(c)) c = ' ';
                chars[i] = c;
            }
            return new string(chars);
        }

        /// <summary>
        /// The host, keeping its LAST `MaxHostShown` characters with a "…" in
        /// front when it is longer, then cleaned like anything else.
        /// </summary>
        public static string HostShown(string host)
        {
            string h = (host ?? "").Trim();
            if (h.Length > MaxHostShown) h = "…" + h.Substring(h.Length - MaxHostShown + 1);
            return Plain(h);
        }
    }
}
