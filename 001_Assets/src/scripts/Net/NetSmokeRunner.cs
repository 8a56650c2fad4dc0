using System;
using System.Collections.Generic;
using Solrivio.Game.Net;
using Solrivio.Sim;
using Solrivio.Sim.Net;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The network smoke check started by `--netsmoke`: it rides on a runner, one of the
    /// OnRunnerCreated subscribers a headless runner keeps (HeadlessSubscribers.Kept).
    ///
    /// A host and a client of the runner's map, each with its own stack, connect over this
    /// machine's loopback: the join is approved, the client is welcomed, walks for a few seconds
    /// while the host's snapshots correct it, and leaves. One result line, and the exit code
    /// says whether it held.
    /// </summary>
    public sealed class NetSmokeRunner : MonoBehaviour
    {
        public const string Flag = "--netsmoke";
        const float LimitSeconds = 8f;
        const int WalkTicks = 256;

        GameRunner _runner;
        NetworkManager _hostManager, _clientManager;
        NgoChannel _hostChannel, _clientChannel;
        NetHostCore _host;
        NetClientCore _client;
        Sim.Sim _hostSim;
        readonly List<InputCommand> _commands = new List<InputCommand>();
        float _elapsed;
        int _walked;
        // Where the client's body stood on the host when its walk began.
        System.Numerics.Vector3 _from;
        bool _fromSet;
        bool _done;

        public static bool Requested()
        {
            string[] args = Environment.GetCommandLineArgs();
            return args != null && Array.IndexOf(args, Flag) >= 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook()
        {
            if (Requested()) GameRunner.OnRunnerCreated += Ride;
        }

        static void Ride(GameRunner runner)
        {
            if (runner != null && runner.GetComponent<NetSmokeRunner>() == null)
                runner.gameObject.AddComponent<NetSmokeRunner>();
        }

        static NetworkManager Stack(string name, ushort port, byte[] payload)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var manager = go.AddComponent<NetworkManager>();
            var transport = go.AddComponent<UnityTransport>();
            manager.NetworkConfig = new NetworkConfig { NetworkTransport = transport, ConnectionApproval = true, ConnectionData = payload };
            transport.SetConnectionData(true, "127.0.0.1", port, "127.0.0.1");
            go.SetActive(true);
            return manager;
        }

        void Start()
        {
            _runner = GetComponent<GameRunner>();
            ushort port = (ushort)(NetSession.PortFromArgs(Environment.GetCommandLineArgs()) + 1);
            string map = _runner != null ? _runner.MapName : MapLayouts.Fallback;
            var config = new GameConfig();
            _hostSim = new Sim.Sim(config, MapLayouts.Build(map), 7);
            _hostSim.AddCombatant("host", false);

            _hostManager = Stack("Net Smoke Host", port, new byte[0]);
            _hostManager.ConnectionApprovalCallback = (request, response) =>
            {
                var reader = new NetReader(request.Payload, request.Payload.Length);
                response.Approved = request.ClientNetworkId == NetworkManager.ServerClientId
                    || (reader.ReadByte() == (byte)MessageKind.Join && JoinRequest.Read(reader).ProtocolVersion == NetHostCore.ProtocolVersion);
                response.Reason = response.Approved ? null : "not a join request";
            };
            if (!_hostManager.StartHost()) { Finish(false, "could not host on port " + port); return; }
            _hostChannel = new NgoChannel(_hostManager);
            _host = new NetHostCore(_hostChannel) { Map = map, HumanCap = 2, Seed = 7 };
            _host.AttachSim(_hostSim);

            var join = new JoinRequest { ProtocolVersion = NetHostCore.ProtocolVersion, Name = "smoke", Team = -1 };
            var writer = new NetWriter(64);
            join.Write(writer);
            byte[] payload = new byte[writer.Length];
            Array.Copy(writer.Buffer, payload, payload.Length);
            _clientManager = Stack("Net Smoke Client", port, payload);
            _clientChannel = new NgoChannel(_clientManager);
            _client = new NetClientCore(new Sim.Sim(config, MapLayouts.Build(map), 7), _clientChannel);
            _clientChannel.PeerJoined += peer => _client.SendJoin("smoke", 0, -1);
            if (!_clientManager.StartClient()) Finish(false, "could not start the client");
        }

        void Update()
        {
            if (_done || _host == null) return;
            float dt = Time.unscaledDeltaTime;
            _elapsed += dt;
            _client.Update(_hostSim.Dt);
            var walk = new InputCommand { MoveZ = 1f };
            while (_client.TryTakeTick())
            {
                if (!_fromSet && _client.LocalId >= 0 && _client.LocalId < _hostSim.Combatants.Count)
                {
                    _from = _hostSim.Combatants[_client.LocalId].Position;
                    _fromSet = true;
                }
                _client.SubmitAndPredict(in walk);
                _walked++;
            }
            _host.Poll();
            int next = _hostSim.Tick + 1;
            _commands.Clear();
            foreach (CombatantState s in _hostSim.Combatants) _commands.Add(InputCommand.Idle(next, s.Yaw, s.Pitch));
            _host.GatherRemoteCommands(_commands, next);
            _hostSim.Step(_commands);
            _host.SendSnapshots();

            if (_walked >= WalkTicks && _client.SnapshotsReceived > 0)
            {
                CombatantState body = _client.LocalId >= 0 && _client.LocalId < _hostSim.Combatants.Count
                    ? _hostSim.Combatants[_client.LocalId] : null;
                bool moved = body != null && _fromSet && System.Numerics.Vector3.Distance(body.Position, _from) > 1f;
                Finish(moved && _client.MalformedPackets == 0 && _host.MalformedPackets == 0,
                    "snapshots=" + _client.SnapshotsReceived + " corrections=" + _client.PositionCorrections
                    + " rtt_ms=" + _client.RttMilliseconds.ToString("0.0") + " moved=" + (moved ? 1 : 0));
            }
            else if (_elapsed > LimitSeconds)
            {
                Finish(false, "welcomed=" + (_client.Welcomed ? 1 : 0) + " snapshots=" + _client.SnapshotsReceived
                    + (string.IsNullOrEmpty(_client.RefusedReason) ? "" : " refused=" + _client.RefusedReason));
            }
        }

        void Finish(bool ok, string details)
        {
            _done = true;
            Debug.Log("[Solrivio] netsmoke: " + (ok ? "ok " : "FAILED ") + details);
            if (_client != null) _client.SendLeave();
            if (_clientManager != null) _clientManager.Shutdown();
            if (_hostManager != null) _hostManager.Shutdown();
            _clientChannel?.Dispose();
            _hostChannel?.Dispose();
            Application.Quit(ok ? 0 : 1);
        }
    }
}
