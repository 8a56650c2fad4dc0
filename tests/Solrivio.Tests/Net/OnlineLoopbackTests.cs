/*
 * The tests drive both network stacks by hand. Frame calls each NetworkManager's non-public Update
 * through reflection, then lets the client core advance and predict. The host core then polls,
 * merges remote input into idle commands for every combatant, steps the shared Sim and sends
 * snapshots. Host must run before Join, because the client connects to the host's port and the
 * host's approval callback reads the join key. The fields are shared by the setup helpers, the
 * frame loop and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using System.Threading;
using Solrivio.Game.Net;
using Solrivio.Sim;
using Solrivio.Sim.Net;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Xunit;

namespace Solrivio.Tests.Net
{
    // A host and a client in one process, each with its own network stack, over this machine's
    // loopback: the NgoChannel on each end carries the cores' packets.
    public class OnlineLoopbackTests : IDisposable
    {
        /// <summary>
        /// The engine's player loop is not running, so this handle to NetworkManager's private
        /// Update stands in for it.
        /// </summary>
        static readonly MethodInfo ManagerUpdate = typeof(NetworkManager).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// FreePort binds a UDP socket to loopback port 0, so the operating system picks a free
        /// port, then closes the socket and returns that port.
        /// </summary>
        readonly ushort _port = FreePort();
        /// <summary>
        /// The host's authoritative Sim is built with the test object, so Host can add its own
        /// combatant before any network stack exists.
        /// </summary>
        readonly global::Solrivio.Sim.Sim _hostSim = new global::Solrivio.Sim.Sim(new GameConfig(), ShipmentLayout.Build(), 3);
        readonly List<InputCommand> _commands = new List<InputCommand>();
        NetworkManager _hostManager, _clientManager;
        NgoChannel _hostChannel, _clientChannel;
        NetHostCore _host;
        NetClientCore _client;
        /// <summary>
        /// Empty by default. The wrong-key test sets it before Host runs, and the approval callback
        /// reads it on every request.
        /// </summary>
        string _hostKey = "";

        static ushort FreePort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return (ushort)((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// Builds a GameObject carrying a NetworkManager and a UnityTransport on the loopback port,
        /// with approval on and the payload as connection data.
        /// </summary>
        NetworkManager Stack(string name, byte[] payload)
        {
            var go = new UnityEngine.GameObject(name);
            var manager = go.AddComponent<NetworkManager>();
            var transport = go.AddComponent<UnityTransport>();
            transport.SetConnectionData(true, "127.0.0.1", _port, "127.0.0.1");
            // Two seconds bounds how long a vanished peer takes to be reported.
            transport.DisconnectTimeoutMS = 2000;
            manager.NetworkConfig = new NetworkConfig { NetworkTransport = transport, ConnectionApproval = true, ConnectionData = payload };
            return manager;
        }

        // The host: approval reads the join request's key, as a hosting process does.
        void Host(int humanCap)
        {
            _hostSim.AddCombatant("host", false);
            _hostManager = Stack("host", new byte[0]);
            _hostManager.ConnectionApprovalCallback = (request, response) =>
            {
                // The host's own local client is approved without reading a payload.
                if (request.ClientNetworkId == NetworkManager.ServerClientId) { response.Approved = true; return; }
                var reader = new NetReader(request.Payload, request.Payload.Length);
                // Skips the MessageKind byte before reading the join request.
                reader.ReadByte();
                response.Approved = NetHostCore.KeyMatches(_hostKey, JoinRequest.Read(reader).JoinKey);
                // A refusal carries WrongKeyReason, which the client later sees as its
                // DisconnectReason.
                response.Reason = response.Approved ? null : JoinRequest.WrongKeyReason;
            };
            Assert.True(_hostManager.StartHost());
            _hostChannel = new NgoChannel(_hostManager);
            _host = new NetHostCore(_hostChannel) { Map = "Shipment", HumanCap = humanCap };
            _host.AttachSim(_hostSim);
        }

        void Join(string key)
        {
            var writer = new NetWriter(64);
            // Team -1 and the host's ProtocolVersion, so only the key decides approval.
            new JoinRequest { ProtocolVersion = NetHostCore.ProtocolVersion, Name = "guest", Team = -1, JoinKey = key }.Write(writer);
            // Copies just the written bytes, since the writer's buffer can be longer than its
            // length.
            _clientManager = Stack("client", writer.Buffer.AsSpan(0, writer.Length).ToArray());
            _clientChannel = new NgoChannel(_clientManager);
            _client = new NetClientCore(new global::Solrivio.Sim.Sim(new GameConfig(), ShipmentLayout.Build(), 3), _clientChannel) { JoinKey = key };
            // When the channel reports the host as a peer, the client sends its join message
            // through the core.
            _clientChannel.PeerJoined += peer => _client.SendJoin("guest", 0, -1);
            Assert.True(_clientManager.StartClient());
        }

        // One frame of both processes: the transport moves, the client predicts, the host runs a tick.
        void Frame(InputCommand cmd)
        {
            // Both managers update before the cores, so packets that arrived this frame are
            // visible to them.
            ManagerUpdate.Invoke(_hostManager, null);
            if (_clientManager != null) ManagerUpdate.Invoke(_clientManager, null);
            if (_client != null)
            {
                // The client advances by the host's tick length and runs every tick that is due,
                // submitting and predicting the same command each time.
                _client.Update(_hostSim.Dt);
                while (_client.TryTakeTick()) _client.SubmitAndPredict(in cmd);
            }
            _host.Poll();
            // Every combatant first gets an idle command for the next tick that keeps its aim,
            // then GatherRemoteCommands brings in the remote players' input for that tick.
            int next = _hostSim.Tick + 1;
            _commands.Clear();
            foreach (CombatantState s in _hostSim.Combatants) _commands.Add(InputCommand.Idle(next, s.Yaw, s.Pitch));
            _host.GatherRemoteCommands(_commands, next);
            _hostSim.Step(_commands);
            _host.SendSnapshots();
            // A short sleep gives the loopback sockets time to deliver between frames.
            Thread.Sleep(1);
        }

        void FramesUntil(Func<bool> done, InputCommand cmd = default)
        {
            // Capped at 2000 frames, so a condition that never holds ends in a failed assertion
            // instead of a hang.
            for (int i = 0; i < 2000 && !done(); i++) Frame(cmd);
        }

        [Fact]
        public void AJoinOverUdpIsApprovedWelcomedCorrectedAndItsLeaveReported()
        {
            Host(4);
            Join("");
            FramesUntil(() => _client.Welcomed && _client.SnapshotsReceived > 10);
            Assert.True(_client.Welcomed);
            // The host's combatant was added first, so the guest is expected at id 1.
            Assert.Equal(1, _client.LocalId);
            Assert.Equal("guest", _client.LastLobby.Entries[_client.LobbySeatIndex].Name);

            var walk = new InputCommand { MoveZ = 1f };
            // The guest's body as the host simulates it.
            CombatantState body = _hostSim.Combatants[1];
            Vector3 from = body.Position;
            // 200 frames of forward input must move the body more than 2 m on the host.
            for (int i = 0; i < 200; i++) Frame(walk);
            Assert.True(Vector3.Distance(body.Position, from) > 2f);

            // The host moves the body 1 m along X, which the client's prediction cannot know
            // about, so only a correction can bring it over.
            _hostSim.PlaceAt(1, body.Position + new Vector3(1f, 0f, 0f), body.Yaw);
            int before = _client.PositionCorrections;
            FramesUntil(() => _client.PositionCorrections > before, walk);
            // After the correction, the client's copy must lie within 5 cm of the host's on X.
            Assert.InRange(_client.Sim.Combatants[1].Position.X - body.Position.X, -0.05f, 0.05f);

            _client.SendLeave();
            _clientManager.Shutdown();
            // After the leave and the shutdown, the host must count no remotes and mark the body
            // absent.
            FramesUntil(() => _host.RemoteCount == 0);
            Assert.False(body.Present);
        }

        [Fact]
        public void AWrongKeyIsRefusedWithItsReasonAndAHostDropIsHeard()
        {
            _hostKey = "secret";
            Host(4);
            Join("guess");
            // A refused client stops listening, and the reason arrives with the refusal.
            FramesUntil(() => !_clientManager.IsListening);
            Assert.Equal(JoinRequest.WrongKeyReason, _clientManager.DisconnectReason);

            _clientManager = null;
            Join("secret");
            int left = 0;
            // Counts each time the client's channel reports a peer leaving, here the host shutting
            // down.
            _clientChannel.PeerLeft += peer => left++;
            FramesUntil(() => _client.Welcomed);
            _hostManager.Shutdown();
            FramesUntil(() => left > 0);
            // The host's drop is reported exactly once.
            Assert.Equal(1, left);
        }

        /// <summary>
        /// Shuts down the managers before disposing of the channels built on them.
        /// </summary>
        public void Dispose()
        {
            _clientManager?.Shutdown();
            _hostManager?.Shutdown();
            _clientChannel?.Dispose();
            _hostChannel?.Dispose();
        }
    }
}
