/*
 * Tests NetClientCore against a SimRunner host in the same process, joined by a Link channel that
 * carries packets in memory with an optional delay in frames. Each Frame delivers due packets to
 * the client and lets it predict every tick its clock releases. It then hands the client's inputs
 * to the host, runs one host tick and queues a snapshot back. The constructor welcomes the client
 * as combatant 0, beside a bot that walks on the host, and queues a first snapshot. The tests
 * check prediction, clock lead under lag, correction with replay, rejected packets and lobby
 * reading.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Solrivio.Sim;
using Solrivio.Sim.Net;
using Xunit;

namespace Solrivio.Tests.Net
{
    public class NetClientCoreTests
    {
        // A host sim and a client core joined by packets in memory, one tick a frame.
        sealed class Link : INetChannel
        {
            public event Action<int, byte[], int> Received;
            /// <summary>
            /// This link never raises peer events.
            /// </summary>
            public event Action<int> PeerJoined { add { } remove { } }
            public event Action<int> PeerLeft { add { } remove { } }
            public int LocalPeer => 1;
            public bool IsHost => false;
            public void Broadcast(byte[] data, int length, bool reliable) { }
            public readonly List<byte[]> Sent = new List<byte[]>();
            /// <summary>
            /// Copies only the first length bytes; Frame moves these copies into the host-bound
            /// queue.
            /// </summary>
            public void Send(int peer, byte[] data, int length, bool reliable) => Sent.Add(data.AsSpan(0, length).ToArray());
            public void Poll() { }
            /// <summary>
            /// Hands the client the writer's used bytes as coming from peer 0, the host.
            /// </summary>
            public void Deliver(NetWriter w) => Received?.Invoke(0, w.Buffer.AsSpan(0, w.Length).ToArray(), w.Length);
            public void Deliver(byte[] data) => Received?.Invoke(0, data, data.Length);
        }

        readonly Link _link = new Link();
        readonly SimRunner _host = new SimRunner();
        readonly NetClientCore _core;
        readonly SnapshotEncoder _encoder = new SnapshotEncoder();
        readonly Dictionary<int, InputCommand> _inputs = new Dictionary<int, InputCommand>();
        readonly CombatantState _hostBody;
        // Another player on the host, walking; where it stood at each host tick.
        readonly CombatantState _hostOther;
        readonly Dictionary<int, Vector3> _otherAt = new Dictionary<int, Vector3>();
        Snapshot _snap;
        // One-way delay in frames, and the packets under way to each side with the frame they land.
        int _delay;
        int _frame;
        readonly List<(int due, byte[] data)> _toClient = new List<(int, byte[])>();
        readonly List<(int due, byte[] data)> _toHost = new List<(int, byte[])>();

        public NetClientCoreTests()
        {
            // Added first, matching the Welcome below, which assigns id 0 and names it p like this
            // body.
            _hostBody = _host.Add("p", new Vector3(-16f, 0f, 0f), 0f);
            _hostOther = _host.Add("o", new Vector3(16f, 0f, -8f), 0f);
            // The client runs its own Sim on the same layout for prediction.
            var client = new global::Solrivio.Sim.Sim(new GameConfig(), ShipmentLayout.Build(), 1);
            _core = new NetClientCore(client, _link);
            var w = new NetWriter(256);
            new Welcome
            {
                AssignedId = 0, Epoch = 1, Map = "Shipment", ServerTick = _host.Sim.Tick, ServerTime = _host.Sim.Time,
                Roster = new[]
                {
                    new RosterEntry { Id = 0, Name = "p", Team = -1, Present = true },
                    new RosterEntry { Id = 1, Name = "o", Team = -1, Present = true, IsBot = true },
                },
            }.Write(w);
            _link.Deliver(w);
            SendSnapshot();
        }

        /// <summary>
        /// Encodes the host's current state into one snapshot and queues it to land _delay frames
        /// from now. AckInputTick is the newest input tick the host has received, or -1 before any.
        /// InputBufferDepth is how far that tick is ahead of the host, floored at 0: inputs up to
        /// tick 112 with the host at 108 give 4.
        /// </summary>
        void SendSnapshot()
        {
            _encoder.Collect(_host.Sim);
            _encoder.Fill(_host.Sim, ref _snap, 1);
            int newest = -1;
            foreach (int t in _inputs.Keys) newest = Math.Max(newest, t);
            _snap.AckInputTick = newest;
            _snap.InputBufferDepth = (byte)Math.Max(0, newest - _host.Sim.Tick);
            var w = new NetWriter(512);
            _snap.Write(w);
            _toClient.Add((_frame + _delay, w.Buffer.AsSpan(0, w.Length).ToArray()));
        }

        /// <summary>
        /// Removes and returns, in queue order, every packet whose frame has come; i-- after
        /// RemoveAt keeps the next entry from being skipped.
        /// </summary>
        static List<byte[]> Due(List<(int due, byte[] data)> queue, int frame)
        {
            var due = new List<byte[]>();
            for (int i = 0; i < queue.Count; i++)
                if (queue[i].due <= frame) { due.Add(queue[i].data); queue.RemoveAt(i--); }
            return due;
        }

        // One frame: the client predicts what its clock gives it, the host takes the inputs,
        // runs one tick and answers with a snapshot.
        void Frame(InputCommand cmd)
        {
            _frame++;
            foreach (byte[] p in Due(_toClient, _frame)) _link.Deliver(p);
            // Advances the client clock by one host tick length; every tick it is owed is then
            // predicted with this frame's command.
            _core.Update(_host.Sim.Dt);
            while (_core.TryTakeTick()) _core.SubmitAndPredict(in cmd);
            // Packets the client sent this frame get the same delay towards the host.
            foreach (byte[] p in _link.Sent) _toHost.Add((_frame + _delay, p));
            _link.Sent.Clear();
            foreach (byte[] p in Due(_toHost, _frame))
            {
                var r = new NetReader(p, p.Length);
                // Only ClientInput is read; commands are stored by tick, so a tick sent again
                // overwrites the earlier copy.
                if (r.ReadByte() != (byte)MessageKind.ClientInput) continue;
                ClientInput input = ClientInput.Read(r);
                for (int i = 0; i < input.Count; i++) _inputs[input.At(i).Tick] = input.At(i).ToCommand();
            }
            // The other combatant always walks forward. The client's body uses the input for the
            // tick about to run, or idles with its own aim when none has arrived.
            _host.Run(1, s => s == _hostOther ? new InputCommand { MoveZ = 1f, Yaw = s.Yaw }
                : _inputs.TryGetValue(_host.Sim.Tick + 1, out InputCommand c) ? c : InputCommand.Idle(0, s.Yaw, s.Pitch));
            // Recorded after each tick so tests can look up where the host had it at any tick.
            _otherAt[_host.Sim.Tick] = _hostOther.Position;
            SendSnapshot();
        }

        CombatantState Local => _core.Sim.Combatants[_core.LocalId];

        [Fact]
        public void PredictionRunsAheadAndAgreesWithTheHost()
        {
            var walk = new InputCommand { MoveZ = 1f, Yaw = 0f };
            for (int i = 0; i < 200; i++) Frame(walk);

            // The client predicts ahead of the host, and no corrections over 200 frames means
            // every snapshot matched its prediction.
            Assert.True(_core.TargetTick > _host.Sim.Tick);
            Assert.Equal(0, _core.PositionCorrections);
            Assert.True(_hostBody.Position.Z > 3f);
            // The predicted frame of the host's tick is where the host has the body.
            CombatantState predicted = _core.PredictedAt(_host.Sim.Tick);
            Assert.True(Vector3.Distance(predicted.Position, _hostBody.Position) < 0.01f);
            Assert.Equal(0, _core.MalformedPackets);
            // The other player is drawn where the host had it three ticks before the newest snapshot,
            // and the host is told that lag.
            CombatantState other = _core.Sim.Combatants[_hostOther.Id];
            // The snapshot of the host's current tick is still queued when the loop ends, so the
            // newest the client read is one tick earlier: host at 200 gives 199, and the other
            // player is expected where it stood at 196.
            int newest = _host.Sim.Tick - 1;
            Assert.True(Vector3.Distance(other.Position, _otherAt[newest - 3]) < 0.01f);
            Assert.True(_otherAt[newest - 3].Z > -6f);
            Assert.Equal(_core.TargetTick - (newest - 3), _core.ViewLag);
        }

        [Fact]
        public void OverALaggedLinkTheClockLeadsByTheRoundTrip()
        {
            // Eight frames each way make a 16-frame round trip, which the asserted RTT range of 15
            // to 18 tick lengths brackets.
            _delay = 8;
            var walk = new InputCommand { MoveZ = 1f, Yaw = 0f };
            for (int i = 0; i < 100; i++) Frame(walk);
            // Corrections while the clock settles in the first 100 frames are allowed; the second
            // 100 must add none.
            int corrections = _core.PositionCorrections;
            for (int i = 0; i < 100; i++) Frame(walk);

            Assert.Equal(corrections, _core.PositionCorrections);
            Assert.InRange(_core.RttMilliseconds, 15f * 1000f * _host.Sim.Dt, 18f * 1000f * _host.Sim.Dt);
            Assert.True(_core.TargetTick - _host.Sim.Tick >= _delay);
            Assert.True(_hostBody.Position.Z > 5f);
        }

        [Fact]
        public void AHostPushIsCorrectedAndTheInputsSinceAreReplayed()
        {
            var walk = new InputCommand { MoveZ = 1f, Yaw = 0f };
            for (int i = 0; i < 60; i++) Frame(walk);
            int ahead = _core.TargetTick - _host.Sim.Tick;
            Assert.True(ahead > 0);

            // Moves the host body one metre along X with no input behind it, which the client
            // cannot predict.
            _host.Sim.PlaceAt(_hostBody.Id, _hostBody.Position + new Vector3(1f, 0f, 0f), _hostBody.Yaw);
            // The snapshot of the push lands a frame later.
            Frame(walk);
            Frame(walk);

            Assert.Equal(1, _core.PositionCorrections);
            Assert.NotNull(_core.LastPositionCorrection);
            // The live body, replayed from the host's push, stands a metre over and still ahead of it.
            Assert.InRange(Local.Position.X - _hostBody.Position.X, -0.01f, 0.01f);
            Assert.True(Local.Position.Z > _hostBody.Position.Z);
        }

        [Fact]
        public void AStaleEpochAndAGarbledPacketAreCountedNotApplied()
        {
            // One frame fills _snap with a real snapshot. The copy rewritten with epoch 9, against
            // the welcomed epoch 1, is dropped and counted. A Snapshot kind byte with too few
            // bytes after it, and a lone byte 200, each count as malformed.
            Frame(default(InputCommand));
            _snap.Epoch = 9;
            var w = new NetWriter(512);
            _snap.Write(w);
            _link.Deliver(w);
            _link.Deliver(new byte[] { (byte)MessageKind.Snapshot, 1, 2 });
            _link.Deliver(new byte[] { 200 });
            Assert.Equal(1, _core.DroppedEpochPackets);
            Assert.Equal(2, _core.MalformedPackets);
        }

        [Fact]
        public void TheLobbyArrivesWithTheReadersSeatAndWhoIsReady()
        {
            // YourId 4 is the third entry, so LobbySeatIndex is 2.
            var lobby = new LobbyState
            {
                Epoch = 1, Map = "Rust", YourId = 4, Rules = LobbyRules.From(new GameConfig(), LobbyRules.DifficultyHard),
                Entries = new[]
                {
                    new LobbyEntry { Id = 0, Name = "host", IsHost = true },
                    new LobbyEntry { Id = 3, Name = "bot", IsBot = true },
                    new LobbyEntry { Id = 4, Name = "me", Team = 1 },
                },
            };
            var w = new NetWriter(64);
            lobby.Write(w);
            _link.Deliver(w);
            Assert.Equal(2, _core.LobbySeatIndex);
            Assert.False(NetClientCore.EveryoneReady(in _core.LastLobby));
            // The kill limit from a default GameConfig survives the write and read.
            Assert.Equal(new GameConfig().KillLimit, _core.LastLobby.Rules.KillLimit);
            Assert.Equal("me", _core.LastLobby.Entries[2].Name);

            // Only entry 2 is made ready and EveryoneReady then holds, so the host and bot entries
            // need no Ready flag; each delivered lobby counts as one change.
            lobby.Entries[2].Ready = true;
            // The writer is reused after Reset.
            w.Reset();
            lobby.Write(w);
            _link.Deliver(w);
            Assert.True(NetClientCore.EveryoneReady(in _core.LastLobby));
            Assert.Equal(2, _core.LobbyChanges);
        }
    }
}
