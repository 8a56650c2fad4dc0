using System;
using System.Collections;
using Solrivio.Sim;
using Solrivio.Sim.Net;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Utilities;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Networking;

namespace Solrivio.Game.Net
{
    // <summary>
    // The multiplayer stack's presence in the scene: one GameObject, kept across scene loads, holding the NetworkManager, its UnityTransport and this component.
    //
    // Everything that touches a socket is reached from here, one place, including the approval check every incoming connection passes.
    // </summary>
    public sealed class NetBootstrap : MonoBehaviour
    {
        public const ushort Port = 7777;
        const string ObjectName = "Solrivio Net";
        public const int DisconnectTimeoutMilliseconds = 10000;

        static string _lanIp;

        /// <summary>
        /// The packet queue size a driver gets when the stream is not tuned.
        /// </summary>
        public const int DefaultPacketQueueSize = 128;

        /// <summary>
        /// The packet queue size used when the stream is tuned, so that a stall of several seconds does not fill the queue.
        /// </summary>
        public const int WebSocketPacketQueueSize = 4096;

        /// <summary>
        /// How long a lost packet waits before the reliable stage sends it again, when the stream is tuned.
        /// </summary>
        public const int StreamMinimumResendMilliseconds = 5000, StreamMaximumResendMilliseconds = 10000;

        const int PublicAddressTimeoutSeconds = 5;

        public static NetBootstrap Instance { get; private set; }
        public static NetworkManager Manager { get; private set; }
        public static UnityTransport Transport { get; private set; }

        public static bool IsWebGl => Application.platform == RuntimePlatform.WebGLPlayer;
        public static ushort ConfiguredPort => Transport != null ? Transport.ConnectionData.Port : (ushort)0;

        /// Builds the stack if it does not exist yet and returns it.
        public static NetBootstrap EnsureCreated()
        {
            if (Instance != null && Manager != null) return Instance;
            var go = new GameObject(ObjectName);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);

            var manager = go.AddComponent<NetworkManager>();
            var transport = go.AddComponent<UnityTransport>();
            var boot = go.AddComponent<NetBootstrap>();
            manager.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport,
                EnableSceneManagement = false,
                PlayerPrefab = null,
                ConnectionApproval = true,
                ClientConnectionBufferTimeout = 10,
                TickRate = 128,
                EnsureNetworkVariableLengthSafety = false,
                ForceSamePrefabs = false
            };
            manager.RunInBackground = true;
            manager.LogLevel = LogLevel.Error;
            transport.SetConnectionData(true, "127.0.0.1", Port, "0.0.0.0");
            transport.UseWebSockets = IsWebGl;
            transport.UseEncryption = false;
            transport.DisconnectTimeoutMS = DisconnectTimeoutMilliseconds;
            go.SetActive(true);

            Manager = manager;
            Transport = transport;
            Instance = boot;
            manager.ConnectionApprovalCallback = boot.OnApproval;
            return boot;
        }

        // <summary>
        // Applies one join choice to the transport before the connection starts.
        //
        // A native build accepts either transport, while WebGL accepts WebSockets only.
        // </summary>
        public static void ConfigureTransport(JoinTransport transport, string serverName)
        {
            if (Transport == null) return;
            bool webSocket = transport != JoinTransport.Udp || IsWebGl;
            bool encrypted = transport == JoinTransport.SecureWebSocket;
            Transport.UseWebSockets = webSocket;
            Transport.UseEncryption = encrypted;
            if (encrypted) Transport.SetClientSecrets(serverName ?? "");
            // `MaxPacketQueueSize` only reaches a driver the transport builds itself. `s_DriverConstructor` is the seam the transport leaves for building it differently, and a tuned stream uses it for longer reliable resend times.
            bool stream = StreamTuned(webSocket, IsWebGl);
            Transport.MaxPacketQueueSize = PacketQueueSizeFor(webSocket, IsWebGl);
            UnityTransport.s_DriverConstructor = stream ? StreamDriverConstructor.Instance : null;
        }

        /// <summary>Whether the stream is tuned: true for WebSockets outside WebGL, false otherwise.</summary>
        public static bool StreamTuned(bool webSocket, bool webGl) => webSocket && !webGl;

        /// <summary>The packet queue each driver is created with.</summary>
        public static int PacketQueueSizeFor(bool webSocket, bool webGl)
            => StreamTuned(webSocket, webGl) ? WebSocketPacketQueueSize : DefaultPacketQueueSize;

        /// <summary>
        /// The same driver construction the transport performs, over WebSockets, with a reliable stage that resends on the timeouts chosen here instead of the transport's own.
        /// </summary>
        sealed class StreamDriverConstructor : INetworkStreamDriverConstructor
        {
            public static readonly StreamDriverConstructor Instance = new StreamDriverConstructor();
            public void CreateDriver(UnityTransport transport, out NetworkDriver driver,
                out NetworkPipeline unreliableFragmentedPipeline, out NetworkPipeline unreliableSequencedFragmentedPipeline,
                out NetworkPipeline reliableSequencedPipeline)
            {
                // A larger reliable window, so the resend deadline - not the window filling up - is what gives way first under sustained loss.
                var settings = transport.GetDefaultNetworkSettings();
                settings.WithReliableStageParameters(windowSize: 64,
                    minimumResendTime: StreamMinimumResendMilliseconds,
                    maximumResendTime: StreamMaximumResendMilliseconds);
                driver = NetworkDriver.Create(new WebSocketNetworkInterface(), settings);
                transport.GetDefaultPipelineConfigurations(ref driver, out var unreliableFragmented, out var unreliableSequencedFragmented, out var reliableSequenced);
                unreliableFragmentedPipeline = driver.CreatePipeline(unreliableFragmented);
                unreliableSequencedFragmentedPipeline = driver.CreatePipeline(unreliableSequencedFragmented);
                reliableSequencedPipeline = driver.CreatePipeline(reliableSequenced);
            }
        }

        /// <summary>
        /// How many bytes a stream backlog can hold, in bytes: <c>Q / (1/M + 1/R)</c>.
        ///
        /// Bytes rather than messages because an 88-byte snapshot and a 330-byte one may share a queue, and <see cref="StallSecondsSurvived"/> is how the two relate.
        /// </summary>
        public static double MaxStreamBacklogBytes(int queueCapacity, int messageBytes, int readBytes)
        {
            if (queueCapacity <= 0 || messageBytes <= 0 || readBytes <= 0) return 0;
            return queueCapacity / (1.0 / messageBytes + 1.0 / readBytes);
        }

        /// <summary>How long a reader that has stopped taking messages survives before the writer's queue is full.</summary>
        public static double StallSecondsSurvived(int queueCapacity, int messagesPerSecond, int messageBytes, int readBytes)
        {
            if (messagesPerSecond <= 0 || messageBytes <= 0) return double.PositiveInfinity;
            return MaxStreamBacklogBytes(queueCapacity, messageBytes, readBytes) / ((double)messagesPerSecond * messageBytes);
        }

        public static void Teardown()
        {
            if (Manager != null)
            {
                if (Manager.IsListening || Manager.IsClient || Manager.IsServer) Manager.Shutdown();
                Manager.ConnectionApprovalCallback = null;
            }
            if (Instance != null) UnityEngine.Object.Destroy(Instance.gameObject);
            Instance = null;
            Manager = null;
            Transport = null;
        }

        void Update()
        {
            NetSession.Pump();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void OnApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            Debug.Log($"[Solrivio] net: approval request from client {request.ClientNetworkId} payload {(request.Payload != null ? request.Payload.Length : 0)} bytes");
            response.CreatePlayerObject = false;
            response.PlayerPrefabHash = default;
            response.Position = default;
            response.Rotation = default;
            response.Pending = false;

            // The process's own standing connection: server and client halves booting together.
            if (Manager != null && request.ClientNetworkId == NetworkManager.ServerClientId)
            {
                response.Approved = true;
                return;
            }

            // The session is stopping: refusal never creates a player and never leaves the client waiting for one that will not come.
            if (NetSession.StoppingReason.Length > 0)
            {
                Refuse(request, response, NetSession.StoppingReason);
                return;
            }

            // The host-side player cap. Refusals still being delivered are connected but do not take a place.
            if (Manager != null)
            {
                int humanCap = NetSession.EffectiveHumanCap;
                int countedClients = Manager.ConnectedClientsIds.Count - (Manager.IsHost ? 1 : 0);
                if (!NetHostCore.HasRoomForHuman(countedClients - NetSession.RefusalsInFlight, humanCap, !NetSession.IsDedicated))
                {
                    Refuse(request, response, NetSession.IsDedicated ? NetHostCore.FullReason(humanCap) : $"the match is full ({humanCap} players)");
                    return;
                }
            }

            // A connection whose payload is not a join request is refused without a crash.
            var payload = request.Payload;
            if (payload == null || payload.Length < 2)
            {
                Refuse(request, response, "no join request in the connection payload");
                return;
            }
            try
            {
                var reader = new NetReader(payload, payload.Length);
                // 1 is the join request's message tag; 8 the protocol version this host speaks.
                if (reader.ReadByte() != 1) { Refuse(request, response, "the connection payload was not a join request"); return; }
                var join = JoinRequest.Read(reader);
                if (join.ProtocolVersion != NetHostCore.ProtocolVersion) { Refuse(request, response, $"protocol {join.ProtocolVersion} but this host speaks {NetHostCore.ProtocolVersion} - both sides need the same build"); return; }
                if (!NetHostCore.KeyMatches(NetSession.EffectiveJoinKey, join.JoinKey)) { Refuse(request, response, "wrong key: this server needs the right join key"); return; }
            }
            catch (Exception ex)
            {
                Refuse(request, response, "the join request could not be read (" + ex.Message + ")");
                return;
            }

            response.Approved = true;
            NetSession.StashApprovalPayload((int)request.ClientNetworkId, payload);
        }

        /// <summary>Refuses a connection, preferably by letting it in just long enough to be sent the reason. The fallback is the protocol's ordinary disapproval when that is not available.</summary>
        static void Refuse(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response, string reason)
        {
            if (NetSession.RefuseOnArrival((int)request.ClientNetworkId, reason))
            {
                response.Approved = true;
                return;
            }
            response.Approved = false;
            response.Reason = reason;
        }

        /// <summary>
        /// The host's public internet address, for display only.
        ///
        /// `(offline)` is what a sandboxed or offline machine gets.
        /// </summary>
        public void FetchPublicAddress(Action<string> onDone)
        {
            StartCoroutine(FetchPublicAddressRoutine(onDone));
        }

        static IEnumerator FetchPublicAddressRoutine(Action<string> onDone)
        {
            // The official server this build names (Resources/online.json) is asked: over http(s) it answers with the caller's address.
            string official = OnlineConfig.OfficialAddress;
            if (official.Length == 0) { onDone("(offline)"); yield break; }
            using (var request = UnityWebRequest.Get("http" + official.Substring(2)))
            {
                request.timeout = PublicAddressTimeoutSeconds;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success) { onDone("(offline)"); yield break; }
                // The service should return only the address. Anything else - a captive-network page, or an intermediary's reply - is not something to put in front of the host as if it were about them.
                string text = request.downloadHandler?.text;
                text = text == null ? "" : text.Trim();
                onDone(LooksLikeIpAddress(text) ? text : "(offline)");
            }
        }

        static bool LooksLikeIpAddress(string text) => !string.IsNullOrEmpty(text) && System.Net.IPAddress.TryParse(text, out _);

        /// The address another device on this network would reach this one at.
        ///
        /// A UDP socket "connected" to the official server's address (Resources/online.json) sends nothing, but it makes the OS pick the interface it would route through, and that interface's address is the one the LAN can reach. Returns `""` on WebGL.
        public static string LanAddress()
        {
            if (_lanIp != null) return _lanIp;
            if (IsWebGl) return _lanIp = "";
            try
            {
                using (var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                           System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp))
                {
                    JoinAddress.TryParse(OnlineConfig.OfficialAddress, out var official, out _);
                    socket.Connect(official.Host ?? "", 65530);
                    if (socket.LocalEndPoint is System.Net.IPEndPoint end && end.Address != null
                        && !System.Net.IPAddress.IsLoopback(end.Address))
                        return _lanIp = end.Address.ToString();
                }
            }
            catch (Exception) { }
            // The route probe needs a route. Before giving up, look for an IPv4 address this machine owns that is not loopback.
            try
            {
                var addrs = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
                for (int i = 0; i < addrs.Length; i++)
                    if (addrs[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && !System.Net.IPAddress.IsLoopback(addrs[i]))
                        return _lanIp = addrs[i].ToString();
            }
            catch (Exception) { }
            // Last resort, so the field reads as a complete address rather than an empty box. Loopback is correct on this machine and only this machine.
            return _lanIp = "127.0.0.1";
        }

        public static bool LooksLikeAddress(string text)
        {
            return !string.IsNullOrEmpty(text) && text.IndexOf('.') >= 0;
        }

        public static bool ParseEndpoint(string text, out string address, out ushort port)
        {
            address = "";
            port = Port;
            if (!JoinAddress.TryParse(text, out var join, out _)) return false;
            address = join.Host;
            port = join.Port;
            return true;
        }
    }
}
