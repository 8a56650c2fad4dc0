// Stand-in for Unity Netcode's NetworkManager: host, server and client over the UDP link of the
// transport stand-in, with connection approval (the client's payload in, approved or refused
// with a reason out), client ids, disconnect with a reason, and named messages. Reliable
// messages are numbered, acknowledged, resent until acknowledged and delivered in order;
// unreliable ones are sent once. Traffic moves in Update, once a frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // How many managers hold a socket: while any does, the player keeps frames to wall time.
        internal static int s_Listening;

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public uint? PlayerPrefabHash;
            public Vector3? Position;
            public Quaternion? Rotation;
            public bool Pending;
            public string Reason;
        }

        const byte Connect = 1, Approved = 2, Refused = 3, Data = 4, Ack = 5, Disconnect = 6, Heartbeat = 7;
        const double ConnectRetrySeconds = 0.25, HeartbeatSeconds = 0.5;

        public NetworkConfig NetworkConfig;
        public bool RunInBackground;
        public LogLevel LogLevel = LogLevel.Normal;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedIds;

        sealed class Peer
        {
            public ulong Id;
            public EndPoint EndPoint;
            public uint Nonce;
            public uint NextSendSeq;
            public uint NextRecvSeq;
            public readonly SortedDictionary<uint, byte[]> Unacked = new SortedDictionary<uint, byte[]>();
            public readonly Dictionary<uint, double> SentAt = new Dictionary<uint, double>();
            public readonly Dictionary<uint, byte[]> Early = new Dictionary<uint, byte[]>();
            public double LastHeard;
            public double LastSent;
        }

        readonly List<ulong> _connectedIds = new List<ulong>();
        readonly Dictionary<ulong, Peer> _peers = new Dictionary<ulong, Peer>();
        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly byte[] _receive = new byte[65536];
        Socket _socket;
        Peer _server;
        byte[] _connectDatagram;
        double _connectSentAt, _connectStartedAt;
        ulong _nextClientId = 1;
        int _resendMs = UnityTransport.DefaultResendMilliseconds;

        double Now => _clock.Elapsed.TotalSeconds;

        UnityTransport Transport => NetworkConfig != null ? NetworkConfig.NetworkTransport as UnityTransport : null;

        public bool StartServer()
        {
            if (IsListening || !Bind(true)) return false;
            IsServer = true;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        public bool StartHost()
        {
            if (!StartServer()) return false;
            IsClient = true;
            LocalClientId = ServerClientId;
            var response = new ConnectionApprovalResponse { Approved = true };
            if (NetworkConfig != null && NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
                ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = ServerClientId, Payload = NetworkConfig.ConnectionData }, response);
            _connectedIds.Add(ServerClientId);
            IsConnectedClient = true;
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            if (IsListening) return false;
            UnityTransport transport = Transport;
            EndPoint server = Resolve(transport != null ? transport.ConnectionData.Address : "127.0.0.1",
                transport != null ? transport.ConnectionData.Port : (ushort)7777);
            if (server == null || !Bind(false)) return false;
            IsClient = true;
            IsListening = true;
            DisconnectReason = "";
            CustomMessagingManager = new CustomMessagingManager(this);
            _server = new Peer { Id = ServerClientId, EndPoint = server, Nonce = (uint)Environment.TickCount ^ (uint)GetHashCode(), LastHeard = Now };
            byte[] payload = NetworkConfig != null && NetworkConfig.ConnectionData != null ? NetworkConfig.ConnectionData : new byte[0];
            _connectDatagram = new byte[5 + payload.Length];
            _connectDatagram[0] = Connect;
            BitConverter.TryWriteBytes(new Span<byte>(_connectDatagram, 1, 4), _server.Nonce);
            Buffer.BlockCopy(payload, 0, _connectDatagram, 5, payload.Length);
            _connectStartedAt = Now;
            _connectSentAt = -1;
            SendConnect();
            return true;
        }

        /// <summary>
        /// The socket is closed and all state is cleared before this returns; Netcode's Shutdown
        /// finishes later in the frame and reports ShutdownInProgress until then.
        /// </summary>
        public void Shutdown()
        {
            if (_socket != null)
            {
                if (IsServer)
                {
                    foreach (Peer p in _peers.Values) SendDisconnect(p.EndPoint, "");
                }
                else if (_server != null && IsConnectedClient)
                {
                    SendDisconnect(_server.EndPoint, "");
                }
            }
            Close();
        }

        public void DisconnectClient(ulong clientId, string reason = null)
        {
            // On a client this returns quietly, while Netcode throws NotServerException when a
            // client calls it.
            if (!IsServer || !_peers.TryGetValue(clientId, out Peer p)) return;
            SendDisconnect(p.EndPoint, reason ?? "");
            DropPeer(p);
        }

        void Update()
        {
            Pump();
        }

        void OnDestroy()
        {
            Shutdown();
        }

        void OnApplicationQuit()
        {
            Shutdown();
        }

        internal void SendNamed(string name, ulong clientId, byte[] bytes, bool reliable)
        {
            Peer to = IsServer ? (_peers.TryGetValue(clientId, out Peer p) ? p : null)
                : clientId == ServerClientId && IsConnectedClient ? _server : null;
            if (to == null || _socket == null) return;
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            int head = reliable ? 6 : 2;
            // There is no fragmentation: a whole message must fit in one UDP datagram, even under
            // ReliableFragmentedSequenced, which Netcode splits into fragments.
            byte[] datagram = new byte[head + 1 + nameBytes.Length + bytes.Length];
            datagram[0] = Data;
            datagram[1] = (byte)(reliable ? 1 : 0);
            if (reliable)
            {
                uint seq = to.NextSendSeq++;
                BitConverter.TryWriteBytes(new Span<byte>(datagram, 2, 4), seq);
                to.Unacked[seq] = datagram;
                to.SentAt[seq] = Now;
            }
            datagram[head] = (byte)nameBytes.Length;
            Buffer.BlockCopy(nameBytes, 0, datagram, head + 1, nameBytes.Length);
            Buffer.BlockCopy(bytes, 0, datagram, head + 1 + nameBytes.Length, bytes.Length);
            SendTo(to, datagram);
        }

        bool Bind(bool server)
        {
            UnityTransport transport = Transport;
            _resendMs = transport != null ? transport.ResendMilliseconds() : UnityTransport.DefaultResendMilliseconds;
            try
            {
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _socket.Blocking = false;
                IPAddress listen = IPAddress.Any;
                if (server && transport != null && !string.IsNullOrEmpty(transport.ConnectionData.ServerListenAddress))
                    IPAddress.TryParse(transport.ConnectionData.ServerListenAddress, out listen);
                if (!server) listen = IPAddress.Any;
                _socket.Bind(new IPEndPoint(listen ?? IPAddress.Any, server && transport != null ? transport.ConnectionData.Port : 0));
                s_Listening++;
                return true;
            }
            catch (SocketException e)
            {
                UnityEngine.Debug.LogError("[Netcode] could not bind the UDP socket: " + e.Message);
                _socket?.Dispose();
                _socket = null;
                return false;
            }
        }

        static EndPoint Resolve(string address, ushort port)
        {
            if (string.IsNullOrEmpty(address)) return null;
            if (IPAddress.TryParse(address, out IPAddress ip)) return new IPEndPoint(ip, port);
            try
            {
                foreach (IPAddress a in Dns.GetHostAddresses(address))
                    if (a.AddressFamily == AddressFamily.InterNetwork) return new IPEndPoint(a, port);
            }
            catch (SocketException) { }
            return null;
        }

        void Pump()
        {
            if (_socket == null) return;
            double now = Now;
            int timeoutMs = Transport != null ? Transport.DisconnectTimeoutMS : 30000;
            while (_socket != null)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    if (_socket.Available <= 0) break;
                    n = _socket.ReceiveFrom(_receive, ref from);
                }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                if (n > 0) Handle(from, n, now);
            }
            if (_socket == null) return;
            if (IsServer)
            {
                List<Peer> lost = null;
                foreach (Peer p in _peers.Values)
                {
                    if (now - p.LastHeard > timeoutMs / 1000.0) (lost ??= new List<Peer>()).Add(p);
                    else Maintain(p, now);
                }
                if (lost != null) foreach (Peer p in lost) DropPeer(p);
            }
            else if (_server != null)
            {
                if (!IsConnectedClient)
                {
                    // Connecting gives up after DisconnectTimeoutMS (30 s without a transport) and
                    // the request is resent every 0.25 s; UnityTransport instead uses its
                    // ConnectTimeoutMS and MaxConnectAttempts.
                    if (now - _connectStartedAt > timeoutMs / 1000.0) LoseServer("");
                    else if (now - _connectSentAt >= ConnectRetrySeconds) SendConnect();
                }
                else if (now - _server.LastHeard > timeoutMs / 1000.0) LoseServer("");
                else Maintain(_server, now);
            }
        }

        // Resends what is overdue and keeps a quiet link alive.
        void Maintain(Peer p, double now)
        {
            foreach (KeyValuePair<uint, byte[]> pending in p.Unacked)
            {
                if ((now - p.SentAt[pending.Key]) * 1000.0 < _resendMs) continue;
                p.SentAt[pending.Key] = now;
                SendTo(p, pending.Value);
            }
            if (now - p.LastSent > HeartbeatSeconds) SendTo(p, new[] { Heartbeat });
        }

        void Handle(EndPoint from, int n, double now)
        {
            byte kind = _receive[0];
            if (IsServer)
            {
                Peer p = PeerAt(from);
                if (kind == Connect && n >= 5)
                {
                    uint nonce = BitConverter.ToUInt32(_receive, 1);
                    if (p != null && p.Nonce == nonce) { p.LastHeard = now; SendApproved(p); return; }
                    if (p != null) DropPeer(p);
                    byte[] payload = new byte[n - 5];
                    Buffer.BlockCopy(_receive, 5, payload, 0, payload.Length);
                    Approve(from, nonce, payload, now);
                    return;
                }
                if (p == null) return;
                p.LastHeard = now;
                if (kind == Disconnect) { DropPeer(p); return; }
                Receive(p, kind, n);
                return;
            }
            if (_server == null || !from.Equals(_server.EndPoint)) return;
            _server.LastHeard = now;
            if (kind == Approved && n >= 13 && !IsConnectedClient && BitConverter.ToUInt32(_receive, 1) == _server.Nonce)
            {
                LocalClientId = BitConverter.ToUInt64(_receive, 5);
                IsConnectedClient = true;
                OnClientConnectedCallback?.Invoke(LocalClientId);
                return;
            }
            if (kind == Refused && n >= 5 && BitConverter.ToUInt32(_receive, 1) == _server.Nonce)
            {
                LoseServer(Encoding.UTF8.GetString(_receive, 5, n - 5));
                return;
            }
            if (kind == Disconnect)
            {
                LoseServer(Encoding.UTF8.GetString(_receive, 1, n - 1));
                return;
            }
            if (IsConnectedClient) Receive(_server, kind, n);
        }

        void Approve(EndPoint from, uint nonce, byte[] payload, double now)
        {
            ulong id = _nextClientId++;
            var response = new ConnectionApprovalResponse { Approved = true };
            if (NetworkConfig != null && NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response.Approved = false;
                ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = id, Payload = payload }, response);
            }
            // Pending, CreatePlayerObject, PlayerPrefabHash, Position and Rotation are ignored:
            // the answer is read as soon as the callback returns and no player object is spawned,
            // whereas Netcode waits while Pending is set and spawns the player object it is asked
            // for.
            if (!response.Approved)
            {
                byte[] reason = Encoding.UTF8.GetBytes(response.Reason ?? "");
                byte[] datagram = new byte[5 + reason.Length];
                datagram[0] = Refused;
                BitConverter.TryWriteBytes(new Span<byte>(datagram, 1, 4), nonce);
                Buffer.BlockCopy(reason, 0, datagram, 5, reason.Length);
                SendRaw(from, datagram);
                return;
            }
            var p = new Peer { Id = id, EndPoint = from, Nonce = nonce, LastHeard = now };
            _peers[id] = p;
            _connectedIds.Add(id);
            SendApproved(p);
            OnClientConnectedCallback?.Invoke(id);
        }

        void SendApproved(Peer p)
        {
            byte[] datagram = new byte[13];
            datagram[0] = Approved;
            BitConverter.TryWriteBytes(new Span<byte>(datagram, 1, 4), p.Nonce);
            BitConverter.TryWriteBytes(new Span<byte>(datagram, 5, 8), p.Id);
            SendTo(p, datagram);
        }

        void Receive(Peer p, byte kind, int n)
        {
            if (kind == Ack && n >= 5)
            {
                uint seq = BitConverter.ToUInt32(_receive, 1);
                p.Unacked.Remove(seq);
                p.SentAt.Remove(seq);
                return;
            }
            if (kind != Data || n < 3) return;
            if (_receive[1] == 0)
            {
                Deliver(p, _receive, 2, n - 2);
                return;
            }
            if (n < 7) return;
            uint got = BitConverter.ToUInt32(_receive, 2);
            byte[] ack = new byte[5];
            ack[0] = Ack;
            BitConverter.TryWriteBytes(new Span<byte>(ack, 1, 4), got);
            SendTo(p, ack);
            if (got < p.NextRecvSeq || p.Early.ContainsKey(got)) return;
            byte[] copy = new byte[n - 6];
            Buffer.BlockCopy(_receive, 6, copy, 0, copy.Length);
            p.Early[got] = copy;
            while (p.Early.TryGetValue(p.NextRecvSeq, out byte[] next))
            {
                p.Early.Remove(p.NextRecvSeq);
                p.NextRecvSeq++;
                Deliver(p, next, 0, next.Length);
                if (_socket == null) return;
            }
        }

        // A named message: one length byte and the name, then the bytes.
        void Deliver(Peer p, byte[] bytes, int offset, int length)
        {
            int nameLength = bytes[offset];
            if (1 + nameLength > length || CustomMessagingManager == null) return;
            string name = Encoding.UTF8.GetString(bytes, offset + 1, nameLength);
            CustomMessagingManager.Deliver(name, p.Id, bytes, offset + 1 + nameLength, length - 1 - nameLength);
        }

        Peer PeerAt(EndPoint from)
        {
            foreach (Peer p in _peers.Values)
                if (p.EndPoint.Equals(from)) return p;
            return null;
        }

        void DropPeer(Peer p)
        {
            if (!_peers.Remove(p.Id)) return;
            _connectedIds.Remove(p.Id);
            OnClientDisconnectCallback?.Invoke(p.Id);
        }

        void LoseServer(string reason)
        {
            DisconnectReason = reason ?? "";
            ulong id = LocalClientId;
            Close();
            OnClientDisconnectCallback?.Invoke(id);
        }

        void SendConnect()
        {
            _connectSentAt = Now;
            SendRaw(_server.EndPoint, _connectDatagram);
        }

        void SendDisconnect(EndPoint to, string reason)
        {
            byte[] text = Encoding.UTF8.GetBytes(reason ?? "");
            byte[] datagram = new byte[1 + text.Length];
            datagram[0] = Disconnect;
            Buffer.BlockCopy(text, 0, datagram, 1, text.Length);
            // Sent a few times over, since nothing will be left to resend it.
            for (int i = 0; i < 3; i++) SendRaw(to, datagram);
        }

        void SendTo(Peer p, byte[] datagram)
        {
            p.LastSent = Now;
            SendRaw(p.EndPoint, datagram);
        }

        void SendRaw(EndPoint to, byte[] datagram)
        {
            if (_socket == null) return;
            try { _socket.SendTo(datagram, to); }
            catch (SocketException e)
            {
                if (LogLevel <= LogLevel.Normal) UnityEngine.Debug.LogWarning("[Netcode] send failed: " + e.Message);
            }
        }

        void Close()
        {
            if (_socket != null) s_Listening--;
            _socket?.Dispose();
            _socket = null;
            _server = null;
            _peers.Clear();
            _connectedIds.Clear();
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            CustomMessagingManager = null;
        }
    }
}
