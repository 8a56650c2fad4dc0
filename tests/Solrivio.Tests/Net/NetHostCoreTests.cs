/*
 * Tests NetHostCore and NetClientCore talking through two in-memory End channels, each holding
 * what the other sent until its own Poll. Each Frame lets the client predict and send, then polls
 * the host. It then fills idle next-tick commands for every host combatant and passes that list to
 * the host with the tick, before stepping the host sim and sending snapshots. The tests follow a
 * join through seat, movement, correction and leave, and refusals for a wrong key or a full game.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Solrivio.Sim;
using Solrivio.Sim.Net;
using Xunit;

namespace Solrivio.Tests.Net
{
    public class NetHostCoreTests
    {
        // One end of an in-memory link: what the other end sends waits here until Poll.
        sealed class End : INetChannel
        {
            public End Other;
            public int Peer;
            readonly List<(int peer, byte[] data)> _in = new List<(int, byte[])>();
            public event Action<int, byte[], int> Received;
            public event Action<int> PeerJoined { add { } remove { } }
            public event Action<int> PeerLeft { add { } remove { } }
            public int LocalPeer => Peer;
            public bool IsHost => Peer == 0;
            /// <summary>
            /// Ignores the peer argument, tags the packet with this end's peer and copies only the
            /// used bytes into the other end's inbox.
            /// </summary>
            public void Send(int peer, byte[] data, int length, bool reliable) => Other._in.Add((Peer, data.AsSpan(0, length).ToArray()));
            /// <summary>
            /// Sent as to peer 1, the only other end.
            /// </summary>
            public void Broadcast(byte[] data, int length, bool reliable) => Send(1, data, length, reliable);
            /// <summary>
            /// Delivers everything queued so far and leaves the inbox empty.
            /// </summary>
            public void Poll()
            {
                var due = new List<(int peer, byte[] data)>(_in);
                _in.Clear();
                foreach (var p in due) Received?.Invoke(p.peer, p.data, p.data.Length);
            }
        }

        readonly End _hostEnd = new End { Peer = 0 };
        readonly End _clientEnd = new End { Peer = 1 };
        readonly global::Solrivio.Sim.Sim _hostSim = new global::Solrivio.Sim.Sim(new GameConfig(), ShipmentLayout.Build(), 1);
        readonly NetHostCore _host;
        readonly NetClientCore _client;
        readonly List<InputCommand> _commands = new List<InputCommand>();

        public NetHostCoreTests()
        {
            _hostEnd.Other = _clientEnd;
            _clientEnd.Other = _hostEnd;
            // The host's own combatant comes first, so the guest's seat is 1.
            _hostSim.AddCombatant("host", false);
            // HumanCap 2 leaves room for the host and one guest.
            _host = new NetHostCore(_hostEnd) { Map = "Shipment", HumanCap = 2 };
            _host.AttachSim(_hostSim);
            _client = new NetClientCore(new global::Solrivio.Sim.Sim(new GameConfig(), ShipmentLayout.Build(), 1), _clientEnd);
        }

        // One frame on each side: the client predicts, the host runs one tick and answers.
        void Frame(InputCommand cmd)
        {
            _client.Update(_hostSim.Dt);
            while (_client.TryTakeTick()) _client.SubmitAndPredict(in cmd);
            _host.Poll();
            int next = _hostSim.Tick + 1;
            _commands.Clear();
            // Every combatant starts with an idle command for the next tick that keeps its aim;
            // GatherRemoteCommands is then handed the list with that tick.
            foreach (CombatantState s in _hostSim.Combatants) _commands.Add(InputCommand.Idle(next, s.Yaw, s.Pitch));
            _host.GatherRemoteCommands(_commands, next);
            _hostSim.Step(_commands);
            _host.SendSnapshots();
        }

        [Fact]
        public void AJoinIsWelcomedSeatedAndCorrectedBySnapshots()
        {
            _client.SendJoin("guest", 0, -1);
            // Two frames give the join request and its answer each a pass through the link.
            Frame(default(InputCommand));
            Frame(default(InputCommand));
            Assert.True(_client.Welcomed);
            Assert.Equal(1, _client.LocalId);
            Assert.True(_hostSim.Combatants[1].Present);
            Assert.Equal("guest", _client.LastLobby.Entries[_client.LobbySeatIndex].Name);

            var walk = new InputCommand { MoveZ = 1f, Yaw = 0f };
            CombatantState body = _hostSim.Combatants[1];
            Vector3 from = body.Position;
            for (int i = 0; i < 120; i++) Frame(walk);
            Assert.True(Vector3.Distance(body.Position, from) > 2f);
            Assert.Equal(0, _client.PositionCorrections);
            Assert.True(_client.TargetTick > _hostSim.Tick);

            // A host-side move of one metre on X, which the client must take as its single
            // correction two frames later.
            _hostSim.PlaceAt(1, body.Position + new Vector3(1f, 0f, 0f), body.Yaw);
            Frame(walk);
            Frame(walk);
            Assert.Equal(1, _client.PositionCorrections);
            Assert.InRange(_client.Sim.Combatants[1].Position.X - body.Position.X, -0.01f, 0.01f);

            // After leaving, the body stays in the host sim but is marked not present, and no
            // remotes are counted.
            _client.SendLeave();
            Frame(walk);
            Assert.False(body.Present);
            Assert.Equal(0, _host.RemoteCount);
        }

        [Fact]
        public void AJoinIsRefusedWithTheWrongKeyOrWhenFull()
        {
            _host.JoinKey = "secret";
            _client.JoinKey = "guess";
            _client.SendJoin("guest", 0, -1);
            Frame(default(InputCommand));
            Frame(default(InputCommand));
            Assert.Equal(JoinRequest.WrongKeyReason, _client.RefusedReason);
            Assert.False(_client.Welcomed);

            _host.JoinKey = "";
            // With the cap at 1 the host alone fills it, so the guest is refused with
            // FullReason(1) and no combatant is added.
            _host.HumanCap = 1;
            _client.SendJoin("guest", 0, -1);
            Frame(default(InputCommand));
            Frame(default(InputCommand));
            Assert.Equal(NetHostCore.FullReason(1), _client.RefusedReason);
            Assert.Single(_hostSim.Combatants);
        }
    }
}
