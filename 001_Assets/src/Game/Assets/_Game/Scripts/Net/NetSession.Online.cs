/*
 * Runs the networked side of a session on the netcode manager that NetBootstrap provides. Hosting
 * or serving starts that manager as host or server and builds a NetHostCore over an NgoChannel;
 * joining encodes a JoinRequest as the connection payload and builds a NetClientCore. Both ends
 * copy the latest LobbyState into the static lobby properties and raise LobbyChanged, and every
 * status line passes through SetStatus and StatusChanged. On the host, connection approval stores
 * a payload or a refusal reason per client id, OnHostPeerJoined acts on it once that peer
 * connects, and PumpSession disconnects refused peers when they come due. A Welcome with a new
 * epoch loads the host's map, AttachSession gives the loaded runner's sim to the live core, and
 * LeaveSession tears everything down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Solrivio.Sim;
using Solrivio.Sim.Net;
using UnityEngine;

namespace Solrivio.Game.Net
{
    /// The network half of the session: hosting and joining over the
    /// NetBootstrap stack, the lobby both ends show, the approval's hand-offs,
    /// and the status lines the menus read.
    public static partial class NetSession
    {
        /// <summary>
        /// PortFromArgs matches this flag exactly and reads the port from the argument right after
        /// it.
        /// </summary>
        public const string PortFlag = "--port";
        /// <summary>
        /// Plain Host uses this cap, and EffectiveHumanCap reports it when no host core exists.
        /// </summary>
        public const int DefaultHumanCap = 4;
        /// <summary>
        /// PlayerPrefs key where Join stores the address of each client it starts;
        /// LastJoinedAddress reads it back.
        /// </summary>
        const string LastJoinedKey = "net.lastJoined";

        /// A line for the menus: what the session is doing, or why it stopped.
        public static string Status { get; private set; } = "";
        public static event Action StatusChanged;
        public static event Action LobbyChanged;

        /// <summary>
        /// Hosting is refused whenever NetBootstrap reports a WebGL build.
        /// </summary>
        public static bool CanHost => !NetBootstrap.IsWebGl;
        public static bool CanJoin => true;
        /// A browser build cannot reach a bare address; everything else can.
        public static bool CanUseDirectAddress => !NetBootstrap.IsWebGl;

        /// <summary>
        /// Set only after StartClient succeeds, to the parsed target's text; LeaveSession clears
        /// it, and the client status lines quote it.
        /// </summary>
        public static string JoinedAddress { get; private set; } = "";
        public static string LastJoinedAddress => PlayerPrefs.GetString(LastJoinedKey, "");
        public static string LanAddress => NetBootstrap.LanAddress();
        public static string PublicAddress { get; private set; } = "";
        public static string OnlinePlayerName
            => string.IsNullOrEmpty(MatchSettings.PlayerName) ? "Player" : MatchSettings.PlayerName;

        /// The host went away under a client.
        public static bool HostDropped { get; private set; }
        /// Why the match ended for this end, "" while it runs.
        public static string MatchOverReason { get; private set; } = "";
        /// The player left because the page was hidden; a rejoin clears it.
        public static bool LeftBecauseHidden { get; set; }
        /// Set while a serving session is shutting down: joins are refused with it.
        public static string StoppingReason { get; private set; } = "";
        /// The host's clock when the Welcome that loaded this map was sent.
        public static float LoadedWelcomeServerTime { get; private set; }
        /// A join a launch link asked for, waiting for the player's yes.
        public static string PendingJoinConfirm { get; private set; } = "";

        /// <summary>
        /// With no host core (offline, or on a client) these fall back to the default cap and an
        /// empty key.
        /// </summary>
        public static int EffectiveHumanCap => HostCore != null ? HostCore.HumanCap : DefaultHumanCap;
        public static string EffectiveJoinKey => HostCore != null ? HostCore.JoinKey : "";
        /// <summary>
        /// Peers still owed a refusal: those not yet connected plus those already refused and
        /// waiting to be disconnected.
        /// </summary>
        public static int RefusalsInFlight => _refusals.Count + _removals.Count;

        // Lobby, as the last LobbyState said.
        public static bool InLobby { get; private set; }
        public static IReadOnlyList<LobbySeat> LobbyRoster => _roster;
        public static int LocalSeatId { get; private set; } = -1;
        public static int LobbyBots { get; private set; }
        public static string LobbyMap { get; private set; } = "";
        public static string LobbyMode { get; private set; } = "";
        public static LobbyRules LobbyRules { get; private set; }
        public static bool LobbyStarted { get; private set; }
        public static bool LobbyAllReady { get; private set; }
        public static bool LocalReady { get; private set; }

        /// <summary>
        /// Cleared and rebuilt on every ReadLobby; LobbyRoster exposes it read-only.
        /// </summary>
        static readonly List<LobbySeat> _roster = new List<LobbySeat>();
        /// <summary>
        /// Join and leave lines for the menus, taken one at a time by TryTakeFeedLine and dropped
        /// by ClearOutcome, but not by LeaveSession.
        /// </summary>
        static readonly Queue<string> _feed = new Queue<string>();
        /// <summary>
        /// Join-request payloads passed by approval, keyed by client id. Each is held until that
        /// peer's PeerJoined injects it into the channel.
        /// </summary>
        static readonly Dictionary<int, byte[]> _approved = new Dictionary<int, byte[]>();
        /// <summary>
        /// Refusal reasons from approval, keyed by client id. A peer found here is refused when it
        /// connects instead of being admitted.
        /// </summary>
        static readonly Dictionary<int, string> _refusals = new Dictionary<int, string>();
        /// <summary>
        /// Peers already told their refusal, with the time of it; PumpSession takes the ones that
        /// are due and disconnects them.
        /// </summary>
        static readonly ReasonFirstRemovals _removals = new ReasonFirstRemovals();
        /// <summary>
        /// Scratch list reused on every host pump, so no list is allocated per frame.
        /// </summary>
        static readonly List<KeyValuePair<int, string>> _due = new List<KeyValuePair<int, string>>();
        /// <summary>
        /// The channel that the current core talks through; DropChannel disposes it.
        /// </summary>
        static NgoChannel _channel;
        /// <summary>
        /// The join key, set from the join dialog or a launch link; it goes into the JoinRequest
        /// and into each client core.
        /// </summary>
        static string _joinKey = "";
        /// <summary>
        /// A launch link's address, held until ConfirmPendingJoin or DeclinePendingJoin.
        /// </summary>
        static string _pendingJoinAddress = "";
        static bool _publicFetchStarted;
        /// <summary>
        /// Frame number of the last PumpSession run, so a second call in the same frame does
        /// nothing.
        /// </summary>
        static int _pumpedFrame = -1;
        /// <summary>
        /// Epoch of the Welcome whose map is loaded; -1 means none, so the next Welcome takes the
        /// loading path.
        /// </summary>
        static int _loadedEpoch = -1;
        /// <summary>
        /// True from the client's PeerJoined until the link is lost or the session is left.
        /// OnClientLost uses it to tell "no answer" from a dropped host, and LeaveSession sends a
        /// leave only when it is set.
        /// </summary>
        static bool _connected;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void HookDialogs()
        {
            // A key typed in the dialog replaces any key a launch link set; null becomes "".
            JoinDialog.KeyApplier = key => _joinKey = key ?? "";
        }

        /// <summary>
        /// The launch link's decision, kept until TakeLaunchJoin hands it out once.
        /// </summary>
        static LaunchJoinAction _launchJoin;

        /// The page's launch query, read once at start-up: its join is held for the
        /// first menu (to join, or to ask first), or its problem is the status line.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ReadLaunchQuery()
        {
            // LaunchQuery parses the application URL, and Decide turns the result into a single
            // action.
            LaunchQuery q = LaunchQuery.Parse(Application.absoluteURL);
            _launchJoin = LaunchQuery.Decide(q);
            // When the link asks for no join, nothing is logged and no address or key is kept.
            if (_launchJoin == LaunchJoinAction.None) return;
            Debug.Log("[Solrivio] net: " + LaunchQuery.LogLine(q));
            // For every other action the link's address and key are kept. Only Confirm also sets
            // the host to ask about, and the two failure actions put their reason in the status
            // line.
            _pendingJoinAddress = q.Join;
            _joinKey = q.Key;
            if (_launchJoin == LaunchJoinAction.Confirm) PendingJoinConfirm = q.JoinHost;
            else if (_launchJoin == LaunchJoinAction.NotConfigured) SetStatus("could not join: online play is not set up yet");
            else if (_launchJoin == LaunchJoinAction.Invalid) SetStatus("could not join: " + q.JoinProblem);
        }

        /// What the launch link asked for, once: the first menu acts on it.
        public static LaunchJoinAction TakeLaunchJoin()
        {
            // Read and clear: only the first menu to ask acts on the link, and later calls get
            // None.
            LaunchJoinAction action = _launchJoin;
            _launchJoin = LaunchJoinAction.None;
            return action;
        }

        /// The port a host listens on: `--port N`, else the default.
        public static ushort PortFromArgs(string[] args)
        {
            // A null argument list counts as a missing flag.
            int at = args == null ? -1 : Array.IndexOf(args, PortFlag);
            // NumberStyles.None rejects signs, spaces and decimal points, and port 0 is refused.
            // So ["--port","7780"] gives 7780, while "--port 0", "--port -1" or a flag with no
            // value falls through to the default.
            if (at >= 0 && at + 1 < args.Length
                && ushort.TryParse(args[at + 1], NumberStyles.None, CultureInfo.InvariantCulture, out ushort port) && port > 0)
                return port;
            // NetBootstrap's port, used whenever no valid port was given.
            return NetBootstrap.Port;
        }

        /// Opens a lobby that others can join, this process playing in it.
        public static void Host(string map, string mode, int bots, int classIndex)
        {
            // A plain host plays in its own lobby, with the default cap, no join key and no server
            // name.
            StartHosting(map, mode, bots, classIndex, false, DefaultHumanCap, "", "");
        }

        /// Starts serving: a host, or with dedicated a server with no local body.
        public static bool StartHosting(string map, string mode, int bots, int classIndex, bool dedicated,
            int humanCap, string joinKey, string serverName)
        {
            // Any running session is left first, so only one role is live at a time.
            if (Active) Leave();
            // Clears the last match's drop flag, reason and feed before a new session.
            ClearOutcome();
            NetBootstrap.EnsureCreated();
            ushort port = PortFromArgs(Environment.GetCommandLineArgs());
            NetBootstrap.Transport.SetConnectionData(true, "127.0.0.1", port, "0.0.0.0");
            // An empty payload replaces any join request left over from an earlier client session.
            NetBootstrap.Manager.NetworkConfig.ConnectionData = new byte[0];
            IsDedicated = dedicated;
            // Dedicated starts only a server, with no local player; otherwise the host is also a
            // client.
            bool started = dedicated ? NetBootstrap.Manager.StartServer() : NetBootstrap.Manager.StartHost();
            if (!started)
            {
                // Undone so a failed start leaves the dedicated flag off.
                IsDedicated = false;
                SetStatus("could not host: port " + port + " is in use");
                return false;
            }
            // The host's peer events carry out the approval hand-offs: each arriving peer gets its
            // stored request or its refusal.
            _channel = new NgoChannel(NetBootstrap.Manager);
            _channel.PeerJoined += OnHostPeerJoined;
            _channel.PeerLeft += OnHostPeerLeft;
            // The saved config sets the lobby's rules, at Normal difficulty.
            GameConfig config = ConfigStore.Load();
            // Bots are clamped to a byte: 300 becomes 255 and -1 becomes 0. The host's team is 1
            // only when the preference is 1, otherwise 0.
            HostCore = new NetHostCore(_channel)
            {
                Seed = Seed,
                Map = map ?? "",
                Mode = (byte)MatchSettings.ToMatchMode(mode),
                BotCount = (byte)Mathf.Clamp(bots, 0, 255),
                HumanCap = humanCap,
                JoinKey = joinKey ?? "",
                ServerName = serverName ?? "",
                ServerFlags = dedicated ? Welcome.ServerDedicated : (byte)0,
                HostPlays = !dedicated,
                HostName = OnlinePlayerName,
                HostClassIndex = classIndex,
                HostTeam = MatchSettings.TeamPreference == 1 ? 1 : 0,
                Rules = LobbyRules.From(config, LobbyRules.DifficultyNormal),
            };
            HostCore.Joined += (peer, id, name) => Feed(name + " joined");
            HostCore.Left += (peer, id, name) => Feed(name + " left");
            // Each lobby change on the host re-reads the host's own view and raises LobbyChanged.
            HostCore.LobbyChanged += ReadHostLobby;
            Role = NetRole.Host;
            InLobby = true;
            // Read once now, so the menus show the new lobby before any change arrives.
            ReadHostLobby();
            SetStatus((dedicated ? "serving" : "hosting") + " on port " + port);
            Debug.Log("[Solrivio] net: " + Status);
            return true;
        }

        /// Joins a host by address ("host:port"). A bad address is refused before anything is sent.
        public static void Join(string address, int classIndex, string playerName)
        {
            // The address is parsed first. A bad one changes only the status line and leaves any
            // running session alone.
            if (!JoinAddress.TryParse(address, out JoinAddress target, out string why))
            {
                SetStatus("could not join: " + why);
                return;
            }
            if (Active) Leave();
            ClearOutcome();
            // A new join clears the flag for leaving because the page was hidden.
            LeftBecauseHidden = false;
            NetBootstrap.EnsureCreated();
            // The transport follows the parsed address: Secure wins over WebSocket, and anything
            // else uses UDP.
            NetBootstrap.ConfigureTransport(target.Secure ? JoinTransport.SecureWebSocket
                : target.WebSocket ? JoinTransport.WebSocket : JoinTransport.Udp, target.Host);
            NetBootstrap.Transport.SetConnectionData(true, target.Host, target.Port, "0.0.0.0");
            // A blank name falls back to OnlinePlayerName, which itself falls back to "Player".
            string name = string.IsNullOrEmpty(playerName) ? OnlinePlayerName : playerName;
            // Team is 1 when the preference is 1, and -1 for any other preference, including 0.
            var join = new JoinRequest
            {
                ProtocolVersion = NetHostCore.ProtocolVersion,
                ClassIndex = (byte)Mathf.Clamp(classIndex, 0, 255),
                Team = (sbyte)(MatchSettings.TeamPreference == 1 ? 1 : -1),
                Name = name,
                JoinKey = _joinKey,
            };
            // The request is serialised, then copied out at the written length, because the
            // writer's buffer can be longer than what was written.
            var writer = new NetWriter(64);
            join.Write(writer);
            byte[] payload = new byte[writer.Length];
            Array.Copy(writer.Buffer, payload, payload.Length);
            // The host's approval reads this payload before the connection is accepted.
            NetBootstrap.Manager.NetworkConfig.ConnectionData = payload;
            _channel = new NgoChannel(NetBootstrap.Manager);
            ClientCore = new NetClientCore(_channel) { JoinKey = _joinKey };
            ClientCore.WelcomeReceived += OnWelcome;
            ClientCore.LobbyReceived += OnLobby;
            // These lambdas capture this join's name and class, so the join sent on connect
            // matches the payload.
            _channel.PeerJoined += peer => OnClientConnected(name, classIndex);
            _channel.PeerLeft += peer => OnClientLost();
            // If the client cannot start, the new channel and core are dropped. Role and the
            // joined address stay as the earlier Leave left them.
            if (!NetBootstrap.Manager.StartClient())
            {
                DropChannel();
                ClientCore = null;
                SetStatus("could not join " + target + ": no route to that address");
                return;
            }
            Role = NetRole.Client;
            JoinedAddress = target.ToString();
            // Saved before any answer comes, so an address that is refused is still offered next
            // time.
            PlayerPrefs.SetString(LastJoinedKey, JoinedAddress);
            // A new lobby starts with the player not ready.
            LocalReady = false;
            SetStatus("joining " + JoinedAddress + "...");
            Debug.Log("[Solrivio] net: " + Status);
        }

        /// <summary>
        /// Runs when the channel reports the host as a peer. The join is sent again as a message,
        /// using the same team rule as the payload.
        /// </summary>
        static void OnClientConnected(string name, int classIndex)
        {
            _connected = true;
            ClientCore.SendJoin(name, classIndex, MatchSettings.TeamPreference == 1 ? 1 : -1);
            SetStatus("connected to " + JoinedAddress + ", waiting for the host");
        }

        static void OnClientLost()
        {
            // The reason comes from the core's refusal text first, then from the manager's
            // disconnect reason, and otherwise is empty.
            string reason = ClientCore != null && !string.IsNullOrEmpty(ClientCore.RefusedReason)
                ? ClientCore.RefusedReason
                : NetBootstrap.Manager != null ? NetBootstrap.Manager.DisconnectReason : "";
            // Counts as having got in only if connected and either welcomed or sent a lobby.
            bool wasIn = _connected && ClientCore != null && (ClientCore.Welcomed || ClientCore.HasLobby);
            // A reason before getting in reads as a refusal. Never connecting reads as no answer.
            // Anything else means the host dropped, with its reason or a default text.
            if (!string.IsNullOrEmpty(reason) && !wasIn)
                SetStatus("refused: " + reason);
            else if (!_connected)
                SetStatus("could not join " + JoinedAddress + ": no answer");
            else
            {
                HostDropped = true;
                MatchOverReason = string.IsNullOrEmpty(reason) ? "the host left the match" : reason;
                Feed("the host left");
                SetStatus("the host left" + (string.IsNullOrEmpty(reason) ? "" : ": " + reason));
            }
            Debug.Log("[Solrivio] net: " + Status);
            _connected = false;
            InLobby = false;
            // Only a dropped host keeps the session state for the match-over screens. Otherwise
            // Leave runs and clears the status, so the refusal text is saved, restored and
            // announced afterwards.
            if (!HostDropped)
            {
                // Never joined: back to offline, the refusal kept for the menus.
                string status = Status;
                Leave();
                Status = status;
                StatusChanged?.Invoke();
            }
        }

        static void OnWelcome(Welcome w)
        {
            // An empty config text leaves the client with no host config.
            HostConfig = string.IsNullOrEmpty(w.ConfigJson) ? null : ConfigStore.Parse(w.ConfigJson, "host");
            Seed = w.Seed;
            LocalCombatantId = w.AssignedId;
            IsDedicated = false;
            InLobby = false;
            LobbyStarted = true;
            // A Welcome for the epoch already loaded only refreshes the fields above; the map is
            // not loaded again.
            if (w.Epoch == _loadedEpoch)
                return;
            // A new session: its map is loaded, a running match handing over to a fresh core.
            _loadedEpoch = w.Epoch;
            LoadedWelcomeServerTime = w.ServerTime;
            // If a match is already running, the old core is detached and a fresh one is hooked
            // up. The Welcome is re-encoded and injected as if from peer 0 for the fresh core.
            // Resetting _loadedEpoch lets a second pass here for the same Welcome reach the
            // loading path instead of returning early.
            if (_runner != null && ClientCore.Sim != null)
            {
                ClientCore.Detach();
                var fresh = new NetClientCore(_channel) { JoinKey = _joinKey };
                fresh.WelcomeReceived += OnWelcome;
                fresh.LobbyReceived += OnLobby;
                ClientCore = fresh;
                var writer = new NetWriter(512);
                w.Write(writer);
                byte[] again = new byte[writer.Length];
                Array.Copy(writer.Buffer, again, again.Length);
                _loadedEpoch = -1;
                _channel.Inject(0, again, again.Length);
                return;
            }
            SetStatus("loading " + w.Map);
            // The host's map and mode become the match settings. Networked and Applied mark them
            // for the next runner, and the cover stays up while the map loads.
            MatchSettings.Map = w.Map;
            MatchSettings.Mode = MatchSettings.FromMatchMode((MatchMode)w.Mode);
            MatchSettings.Networked = true;
            MatchSettings.Applied = true;
            NetLoadCover.Show(w.Map);
            MapLoader.Load(w.Map);
        }

        static void OnLobby(LobbyState lobby)
        {
            ReadLobby(in lobby);
            // Once the match has started, a lobby update no longer puts the player back in the
            // lobby view.
            if (!LobbyStarted) InLobby = true;
            // The first lobby after connecting replaces the connecting status, and only
            // StatusChanged fires. Later lobbies raise LobbyChanged.
            if (Status.StartsWith("connected", StringComparison.Ordinal) || Status.StartsWith("joining", StringComparison.Ordinal))
                SetStatus("in the lobby of " + JoinedAddress);
            else
                LobbyChanged?.Invoke();
        }

        static void ReadHostLobby()
        {
            if (HostCore == null) return;
            // A dedicated server has no seat, so it asks for view -1; a host that plays sees the
            // lobby from seat 0.
            LobbyState lobby = HostCore.LobbyFor(IsDedicated ? -1 : 0);
            ReadLobby(in lobby);
            LobbyChanged?.Invoke();
        }

        static void ReadLobby(in LobbyState lobby)
        {
            _roster.Clear();
            // A null entry list counts as empty.
            LobbyEntry[] entries = lobby.Entries ?? new LobbyEntry[0];
            for (int i = 0; i < entries.Length; i++)
            {
                LobbyEntry e = entries[i];
                // Pings arrive in 4 ms units: PingMs4 of 12 shows as 48 ms.
                _roster.Add(new LobbySeat
                {
                    Id = e.Id, Name = e.Name, Team = e.Team, ClassIndex = e.ClassIndex, Ready = e.Ready,
                    IsBot = e.IsBot, IsHost = e.IsHost, PingMs = e.PingMs4 * 4,
                });
            }
            // An unknown seat becomes -1, the same value LocalSeatId starts with.
            LocalSeatId = lobby.YourId == LobbyState.UnknownSeat ? -1 : lobby.YourId;
            LobbyBots = lobby.BotCount;
            LobbyMap = lobby.Map ?? "";
            LobbyMode = MatchSettings.FromMatchMode((MatchMode)lobby.Mode);
            LobbyRules = lobby.Rules;
            LobbyStarted = lobby.Started;
            LobbyAllReady = NetClientCore.EveryoneReady(in lobby);
        }

        public static void SetReady(bool ready)
        {
            // A host only records this locally; only a client sends it, together with its current
            // class.
            LocalReady = ready;
            if (Role == NetRole.Client && ClientCore != null) ClientCore.SendReady(ready, MatchSettings.ClassIndex);
            LobbyChanged?.Invoke();
        }

        public static void RequestClass(int classIndex)
        {
            // Three routes, tried in order. A client sends the class with its ready state. A host
            // with no sim yet updates its own seat and resends the lobby. Otherwise a running
            // local sim gets the request for the local player.
            MatchSettings.ClassIndex = classIndex;
            if (Role == NetRole.Client && ClientCore != null)
            {
                ClientCore.SendReady(LocalReady, classIndex);
                return;
            }
            if (HostCore != null && HostCore.Sim == null)
            {
                HostCore.HostClassIndex = classIndex;
                HostCore.SendLobby();
                return;
            }
            if (_runner != null && _runner.LocalPlayer != null) _runner.Sim.RequestClass(_runner.LocalPlayer.Id, classIndex);
        }

        public static void RequestTeam(int team)
        {
            // Only a host still in the lobby changes its seat here. In every other case the
            // preference is just stored for the next Host or Join.
            MatchSettings.TeamPreference = team;
            if (HostCore != null && HostCore.Sim == null)
            {
                HostCore.HostTeam = team;
                HostCore.SendLobby();
            }
        }

        /// The player's saved attachments, to the host or the local sim.
        public static void RequestAttachments()
        {
            // The table is built from the running runner's config, so nothing is sent before a sim
            // exists.
            if (_runner == null || _runner.Sim == null) return;
            ulong table = AttachmentPrefs.Table(_runner.Config);
            if (Role == NetRole.Client && ClientCore != null)
                ClientCore.SendReady(LocalReady, MatchSettings.ClassIndex, table);
            else if (_runner.LocalPlayer != null)
                _runner.Sim.RequestAttachments(_runner.LocalPlayer.Id, table);
        }

        /// The host edits the lobby's match; every member sees it.
        public static void UpdateHostSettings(string map, string mode, int bots, int classIndex)
        {
            // A null map keeps the current one. Mode, bots and class are replaced, and the match
            // settings get the bot count unclamped.
            if (HostCore == null) return;
            HostCore.Map = map ?? HostCore.Map;
            HostCore.Mode = (byte)MatchSettings.ToMatchMode(mode);
            HostCore.BotCount = (byte)Mathf.Clamp(bots, 0, 255);
            HostCore.HostClassIndex = classIndex;
            MatchSettings.Map = HostCore.Map;
            MatchSettings.Mode = mode;
            MatchSettings.BotCount = bots;
            MatchSettings.ClassIndex = classIndex;
            HostCore.SendLobby();
        }

        /// The host starts the lobby's match: its map loads here, and the
        /// clients load it on the Welcome that follows.
        public static void StartMatch()
        {
            // Only a host with a core can start; for anyone else this does nothing.
            if (Role != NetRole.Host || HostCore == null) return;
            HostCore.Started = true;
            InLobby = false;
            MatchSettings.Map = HostCore.Map;
            MatchSettings.Mode = MatchSettings.FromMatchMode((MatchMode)HostCore.Mode);
            MatchSettings.BotCount = HostCore.BotCount;
            MatchSettings.Networked = true;
            MatchSettings.Applied = true;
            // The lobby goes out with Started set before this end loads the map.
            HostCore.SendLobby();
            SetStatus("starting " + HostCore.Map);
            MapLoader.Load(HostCore.Map);
        }

        public static bool TryTakeFeedLine(out string line)
        {
            if (_feed.Count == 0) { line = null; return false; }
            line = _feed.Dequeue();
            return true;
        }

        /// The approval passed: the join request it read is admitted once the peer is connected.
        public static void StashApprovalPayload(int clientId, byte[] payload)
        {
            // A null payload is ignored; a second approval for the same id replaces the first.
            if (payload != null) _approved[clientId] = payload;
        }

        /// Lets a refused connection in just long enough to hear why. False with no session to send it.
        public static bool RefuseOnArrival(int clientId, string reason)
        {
            // A second refusal for the same id replaces the reason.
            if (HostCore == null || _channel == null) return false;
            _refusals[clientId] = reason ?? "";
            return true;
        }

        public static void EnsurePublicAddressFetch()
        {
            // Runs at most once per process. If the bootstrap does not exist yet, nothing is
            // recorded, so a later call can still start the fetch.
            if (_publicFetchStarted || NetBootstrap.Instance == null) return;
            _publicFetchStarted = true;
            NetBootstrap.Instance.FetchPublicAddress(address =>
            {
                // A null result is stored as "", and the lobby views are told to refresh.
                PublicAddress = address ?? "";
                LobbyChanged?.Invoke();
            });
        }

        public static bool ConfirmPendingJoin()
        {
            // The address is cleared before joining, so a second confirm returns false. The join
            // uses the saved class and the online name, with the link's key still in place.
            if (string.IsNullOrEmpty(_pendingJoinAddress)) return false;
            string address = _pendingJoinAddress;
            DeclinePendingJoin();
            Join(address, MatchSettings.ClassIndex, OnlinePlayerName);
            return true;
        }

        public static void DeclinePendingJoin()
        {
            _pendingJoinAddress = "";
            PendingJoinConfirm = "";
        }

        static void OnHostPeerJoined(int peer)
        {
            // A refusal wins over a stored payload: the peer hears why, then waits in the removal
            // queue for its disconnect.
            if (_refusals.TryGetValue(peer, out string reason))
            {
                _refusals.Remove(peer);
                HostCore.Refuse(peer, reason);
                _removals.Add(peer, reason, Time.realtimeSinceStartup);
                return;
            }
            // An admitted peer's join request is injected into the channel as if that peer had
            // just sent it.
            if (_approved.TryGetValue(peer, out byte[] payload))
            {
                _approved.Remove(peer);
                _channel.Inject(peer, payload, payload.Length);
            }
        }

        static void OnHostPeerLeft(int peer)
        {
            // Drops every piece of per-peer state, so a reused client id starts clean.
            _approved.Remove(peer);
            _refusals.Remove(peer);
            _removals.Forget(peer);
        }

        static partial void PumpSession()
        {
            // Guards against pumping twice in one frame.
            if (Time.frameCount == _pumpedFrame) return;
            _pumpedFrame = Time.frameCount;
            if (Role == NetRole.Client && ClientCore != null && !HostDropped)
            {
                // The client steps with unscaled time. ClientCore is checked again after the
                // update, because its callbacks can replace the core (OnWelcome) or end the
                // session.
                ClientCore.Update(Time.unscaledDeltaTime);
                if (ClientCore != null) CorrectionError = new Vector3(ClientCore.CorrectionError.X, ClientCore.CorrectionError.Y, ClientCore.CorrectionError.Z);
                if (ClientCore != null) LocalCombatantId = ClientCore.LocalId;
            }
            else if (Role == NetRole.Host && HostCore != null)
            {
                // The host polls, then disconnects each peer whose refusal came due, passing its
                // reason.
                HostCore.Poll();
                _due.Clear();
                _removals.TakeDue(Time.realtimeSinceStartup, _due);
                for (int i = 0; i < _due.Count; i++)
                    if (NetBootstrap.Manager != null) NetBootstrap.Manager.DisconnectClient((ulong)_due[i].Key, _due[i].Value);
            }
        }

        static partial void AttachSession(GameRunner runner)
        {
            // Nothing is attached until the runner has a sim.
            if (runner == null || runner.Sim == null) return;
            if (Role == NetRole.Host && HostCore != null)
            {
                // The core takes the map, mode and config that were actually loaded, so what it
                // sends clients matches this runner.
                HostCore.Map = runner.MapName;
                HostCore.Mode = (byte)runner.Sim.Match.Mode;
                HostCore.ConfigJson = JsonUtility.ToJson(runner.Config);
                HostCore.AttachSim(runner.Sim);
                InLobby = false;
                SetStatus((IsDedicated ? "serving " : "hosting ") + runner.MapName);
            }
            else if (Role == NetRole.Client && ClientCore != null)
            {
                ClientCore.AttachSim(runner.Sim);
                LocalCombatantId = ClientCore.LocalId;
                SetStatus("playing on " + JoinedAddress);
            }
        }

        static partial void DetachSession(GameRunner runner)
        {
            // Only the host detaches here; a client's core stays attached until it is replaced or
            // the session is left.
            if (HostCore != null && runner != null) HostCore.DetachSim(runner.Sim);
        }

        static partial void LeaveSession()
        {
            // A client that got connected tells the host it is leaving.
            if (Role == NetRole.Client && ClientCore != null && _connected) ClientCore.SendLeave();
            if (Role == NetRole.Host && NetBootstrap.Manager != null)
            {
                // Each client hears why before the link closes.
                StoppingReason = IsDedicated ? "the server stopped" : "the host closed the match";
                // The ids are copied before the loop that disconnects them, and the server's own
                // id is skipped.
                var ids = new List<ulong>(NetBootstrap.Manager.ConnectedClientsIds);
                for (int i = 0; i < ids.Count; i++)
                    if (ids[i] != Unity.Netcode.NetworkManager.ServerClientId) NetBootstrap.Manager.DisconnectClient(ids[i], StoppingReason);
            }
            // Teardown runs in order: cores detach, the channel is disposed, the manager shuts
            // down, then the session state is reset. The feed, HostDropped and MatchOverReason are
            // left for the menus until ClearOutcome.
            if (ClientCore != null) ClientCore.Detach();
            if (HostCore != null) HostCore.Detach();
            DropChannel();
            if (NetBootstrap.Manager != null) NetBootstrap.Manager.Shutdown();
            IsDedicated = false;
            InLobby = false;
            JoinedAddress = "";
            StoppingReason = "";
            _roster.Clear();
            _approved.Clear();
            _refusals.Clear();
            _removals.Clear();
            _connected = false;
            _loadedEpoch = -1;
            LocalReady = false;
            SetStatus("");
        }

        static void DropChannel()
        {
            // Nulling the field after disposal makes a second call do nothing.
            if (_channel == null) return;
            _channel.Dispose();
            _channel = null;
        }

        static void ClearOutcome()
        {
            HostDropped = false;
            MatchOverReason = "";
            _feed.Clear();
        }

        static void Feed(string line)
        {
            _feed.Enqueue(line);
        }

        static void SetStatus(string status)
        {
            // A null status is stored as "", and listeners are told on every call, even when the
            // text did not change.
            Status = status ?? "";
            StatusChanged?.Invoke();
        }
    }
}
