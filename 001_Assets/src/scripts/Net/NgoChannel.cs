using System;
using System.Collections.Generic;
using Solrivio.Sim.Net;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Netcode;
using UnityEngine;

namespace Solrivio.Game.Net
{
    /// <summary>
    /// The real network layer: Netcode for GameObjects' transport driving the same authoritative
    /// simulation as the local loopback. NgoChannel is the INetChannel the rest of the net code
    /// was built against, so the snapshot mirror, reconciliation and prediction carry over
    /// untouched; only the bytes underneath change.
    ///
    /// One named message rides NGO's transport. Reliable packets travel on an ordered,
    /// acknowledged channel and unreliable ones on a best effort channel, which is exactly the
    /// reliable / unreliable split the protocol was designed around.
    ///
    /// The received buffer belongs to Netcode and is only valid for the duration of the handler
    /// call. Each packet is therefore copied once into a pool of preallocated buffers, queued
    /// until the next Poll, and handed out from there, so the steady state drains with no per
    /// packet allocation. A buffer is returned to the pool when its entry leaves the queue.
    ///
    /// The handler only copies and enqueues; the callbacks fire inside Poll, which is also where
    /// the simulation lives.
    /// </summary>
    public sealed class NgoChannel : INetChannel
    {
        /// <summary>The one message name both ends must agree on.</summary>
        public const string MessageName = "solrivio";

        // The pool is a hard bound on how many received packets may sit in pooled buffers on the
        // local machine and has to cover the worst single drain. On loopback a send is a memory
        // copy, so a host fires a whole burst into a client's receive queue before the client's
        // next Poll.
        private const int PoolCount = 64;

        // A received packet up to this size is copied into a pooled buffer. A larger unreliable
        // packet is dropped; a larger reliable one gets a buffer of its own.
        private const int PoolBufferSize = 1600;

        // The send buffer is the worst thing the sender is allowed to write: Protocol.MaxSnapshotBytes
        // (65536) plus its 256 bytes of headroom.
        private const int SendBufferSize = 65792;

        // What the transport adds to every datagram, and the datagram size past which an
        // unreliable send is dropped rather than fragmented.
        private const int ApproximateFramingBytes = 50;
        private const int MtuBytes = 1400;

        // The most packets drained per Poll, so a bad frame cannot stall rendering behind an
        // unbounded backlog. 512 is an order of magnitude above any legitimate per-frame packet
        // count (a snapshot is one packet, an event batch is one packet); a backlog this large can
        // only come from a flood or a runaway host.
        private const int MaxDrainPerPoll = 512;

        // The most reliable packets one remote sender may have waiting in the queue. A burst
        // that large can only come from a flood or a broken peer, which is disconnected.
        private const int ReliableShare = 32;

        // The most entries the queue may hold, so a host that stops polling does not leave the
        // queue growing without limit.
        private const int MaxQueue = 4096;

        readonly List<int> _muted = new List<int>();
        readonly List<int> _toDisconnect = new List<int>();

        // Cleared by Dispose, so nothing is delivered to a handler after the channel is gone.
        public event Action<int, byte[], int> Received;
        public event Action<int> PeerJoined;
        public event Action<int> PeerLeft;

        readonly NetworkManager _manager;

        // The queue is a ring buffer grown on demand. It caps at MaxQueue rather than growing
        // without bound: a host that stops polling should stop accumulating packets behind it.
        Entry[] _queue = new Entry[128];
        int _head;
        int _tail;
        int _count;

        readonly int[] _tallyPeer = new int[16];
        readonly int[] _tallyCount = new int[16];

        // The packet pool. A slot goes back to the pool when Poll drains its entry.
        readonly byte[][] _pool = new byte[PoolCount][];
        readonly int[] _free = new int[PoolCount];
        int _freeCount;

        FastBufferWriter _writer;

        // FastBufferWriter is a struct, so this flag is what records whether the writer is still
        // alive and may be written to or disposed.
        bool _writerAlive;

        CustomMessagingManager _registeredOn;
        bool _connectionEventsHooked;
        bool _joinRequestSent;
        bool _disposed;

        // The QA link impairment, or null when no --lag / --loss was given, which is every
        // release build and every ordinary editor run. See LinkImpairment for what it does and
        // why it must stay a command line tool.
        readonly LinkImpairment _impair;
        readonly Action<int, byte[], int, bool> _transmitHeld;

        // The seed a run without --netseed uses, drawn once per process so a loss pattern that
        // shows something is still reproducible after the fact: the warning logged when the
        // impairment is armed names it, and rerunning with that value as --netseed replays the
        // same run. See CreateImpairment.
        static uint _processSeed;
        static bool _processSeedDrawn;

        /// <summary>
        /// How many received packets were refused, found no room in the queue, or were shed to
        /// free a pooled buffer. Distinct from ImpairDropped, which counts outgoing datagrams the
        /// QA link impairment dropped.
        /// </summary>
        public int Dropped { get; private set; }

        // The QA link impairment's settings and counters, zero when none is armed.
        public int ImpairLagMilliseconds { get { return _impair == null ? 0 : _impair.LagMilliseconds; } }
        public float ImpairLossPercent { get { return _impair == null ? 0f : _impair.LossPercent; } }
        public uint ImpairSeed { get { return _impair == null ? 0u : _impair.Seed; } }
        public int ImpairDropped { get { return _impair == null ? 0 : _impair.Dropped; } }
        public int ImpairDelayed { get { return _impair == null ? 0 : _impair.Delayed; } }
        public int ImpairOverflowed { get { return _impair == null ? 0 : _impair.Overflowed; } }
        public bool Impaired { get { return _impair != null; } }

        /// <summary>
        /// How many datagrams were handed to the transport, for hosting and client alike. Read by
        /// the diagnostic summary.
        /// </summary>
        public int SentCount { get; private set; }

        /// <summary>
        /// How many received datagrams were handed to Received, for hosting and client alike.
        /// Read by the diagnostic summary.
        /// </summary>
        public int DeliveredCount { get; private set; }

        // One warning per channel, the first time an unreliable datagram is about to be written
        // at a size past the MTU. Once tripped the check costs a bool read.
        bool _mtuWarned;

        public int LocalPeer
        {
            get { return _manager == null ? 0 : (int)_manager.LocalClientId; }
        }

        public bool IsHost
        {
            get { return _manager != null && _manager.IsServer; }
        }

        public NgoChannel(NetworkManager manager)
        {
            _manager = manager;

            for (var i = 0; i < PoolCount; i++)
            {
                _pool[i] = new byte[PoolBufferSize];
                _free[i] = i;
            }

            _freeCount = PoolCount;
            _writer = new FastBufferWriter(SendBufferSize, Allocator.Persistent);
            _writerAlive = true;

            _impair = CreateImpairment();

            // Captured once so the hold queue can drain back through the delivery path without
            // allocating a delegate on every packet.
            if (_impair != null)
                _transmitHeld = TransmitHeld;

            HookConnectionEvents();
        }

        // The impairment is a QA tool and is armed by its own command line switches, so a build
        // run without them is untouched: no conditional compilation, no release build where it
        // compiles out, nothing to forget to strip. The arguments are read here once at startup;
        // tests construct LinkImpairment directly and never go through this method.
        static LinkImpairment CreateImpairment()
        {
            var options = LinkImpairment.ParseCommandLine(Environment.GetCommandLineArgs());

            if (!options.Any)
                return null;

            var seed = options.SeedGiven ? options.Seed : ProcessSeed();
            var impairment = new LinkImpairment(options.LagMilliseconds, options.LossPercent, seed);

            Debug.LogWarning(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[Solrivio] net: LINK IMPAIRMENT ARMED - {0} ms one-way latency on every send, {1:0.##} % of unreliable datagrams dropped, seed {2}. Reliable traffic is never dropped. " +
                "This is a QA tool armed only by --lag / --loss on the command line; add --netseed {2} to repeat this exact run.",
                impairment.LagMilliseconds, impairment.LossPercent, seed));

            return impairment;
        }

        static uint ProcessSeed()
        {
            if (!_processSeedDrawn)
            {
                var now = DateTime.UtcNow.Ticks;
                _processSeed = unchecked((uint)(now ^ (now >> 32)));
                _processSeedDrawn = true;
            }

            return _processSeed;
        }

        // One queued packet or connection event. Pooled marks a buffer borrowed from the pool;
        // Shared marks a remote peer's reliable packet, counted against ReliableShare.
        struct Entry
        {
            public EntryKind Kind;
            public int Peer;
            public byte[] Buffer;
            public int Length;
            public bool Pooled;
            public bool Shared;
        }

        // Values are explicit rather than positional so reordering or inserting a kind cannot
        // silently change what a kind maps to. The switch in Poll gives every named event kind
        // its own case and lets default deliver data.
        enum EntryKind : byte
        {
            Data = 0,
            Joined = 1,
            Left = 2,

            // An unreliable packet whose pooled buffer was taken for another sender's packet when
            // the pool ran dry. It keeps its place in the queue but carries nothing, so nothing
            // is delivered for it. See TakeFromHog.
            Shed = 3,
        }

        public void Send(int peer, byte[] data, int length, bool reliable)
        {
            if (_disposed || _manager == null || length <= 0)
                return;

            var messaging = _manager.CustomMessagingManager;

            if (messaging == null)
                return;

            // The channel speaks the mirror's peer ids: 0 is the host, a client id otherwise.
            var client = (ulong)peer;

            if (_manager.IsServer)
            {
                // Only clients are addressable; a packet back to the host never leaves.
                if (client == NetworkManager.ServerClientId)
                    return;
            }
            else
            {
                // A client has no one to send to but the host.
                if (client != NetworkManager.ServerClientId)
                    return;

                // A client that has not finished connecting has nowhere to send either; without
                // this check the join request below would be used up without ever being sent.
                if (!_manager.IsConnectedClient)
                    return;

                // One join request per connection attempt.
                //
                // The channel is disposed and recreated on every Connect, so '_joinRequestSent'
                // is fresh per attempt and the host's handshake timeout stays the guard against
                // a client that connects and never says hello.
                if (data[0] == (byte)MessageKind.Join)
                {
                    if (_joinRequestSent)
                        return;

                    _joinRequestSent = true;
                }
            }

            // The QA impairment sits between every producer and the transport, so it covers
            // hosting and a client alike. Off entirely for a normal run.
            if (_impair != null)
            {
                if (_impair.ShouldDrop(reliable))
                    return;

                if (_impair.HoldsSends && _impair.Enqueue(peer, data, length, reliable, NowSeconds()))
                    return;
            }

            Transmit(messaging, client, data, length, reliable);
        }

        // The real transmit, used directly by every non QA send and by TransmitHeld as the
        // impairment drains. Kept separate from Send so the impairment is not consulted twice on
        // a packet it already held.
        void Transmit(CustomMessagingManager messaging, ulong client, byte[] data, int length, bool reliable)
        {
            if (!_writerAlive)
                return;

            _writer.Truncate(0);
            _writer.Seek(0);

            // The wire buffer is preallocated at its hard cap (Protocol.MaxSnapshotBytes + 256
            // headroom), so a packet past it would throw. If anything ever does push the packet
            // past the ceiling, the send drops with a warning and the caller's own retry path
            // takes over, instead of killing the connection.
            try
            {
                _writer.WriteBytesSafe(data, length);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Solrivio] net: a " + length + " byte packet would not fit the send buffer (" + ex.Message + ")");
                return;
            }

            // An unreliable datagram past the MTU once framing is added is dropped rather than
            // fragmented. One warning per channel, because the failure is otherwise silent.
            if (!reliable && length + ApproximateFramingBytes > MtuBytes && !_mtuWarned)
            {
                _mtuWarned = true;
                Debug.LogWarning("[Solrivio] net: an unreliable " + length + " byte packet plus " + ApproximateFramingBytes
                    + " bytes of framing is over the " + MtuBytes
                    + " byte MTU and will be dropped. Protocol.MaxSnapshotBytes is too high for this transport's real framing cost.");
            }

            messaging.SendNamedMessage(MessageName, client, _writer,
                reliable ? NetworkDelivery.ReliableFragmentedSequenced : NetworkDelivery.Unreliable);
            SentCount++;
        }

        // A datagram the impairment held, transmitted now it is due. See LinkImpairment.
        void TransmitHeld(int peer, byte[] data, int length, bool reliable)
        {
            if (_disposed || _manager == null)
                return;

            var messaging = _manager.CustomMessagingManager;

            if (messaging == null)
                return;

            var client = (ulong)peer;

            if (_manager.IsServer)
            {
                if (client == NetworkManager.ServerClientId)
                    return;

                // A packet held for a client that has since gone is dropped, exactly as a packet
                // queued in the transport would be at disconnect.
                if (!IsConnected(client))
                    return;
            }
            else
            {
                if (client != NetworkManager.ServerClientId)
                    return;

                if (!_manager.IsConnectedClient)
                    return;
            }

            Transmit(messaging, client, data, length, reliable);
        }

        bool IsConnected(ulong client)
        {
            var connections = _manager.ConnectedClientsIds;

            if (connections == null)
                return false;

            for (var i = 0; i < connections.Count; i++)
                if (connections[i] == client)
                    return true;

            return false;
        }

        // Read only at the moments a packet is sent or a due one is drained. The QA impairment's
        // clock is real time rather than game time, which pauses and scales, and a double so it
        // keeps its resolution over a long session.
        static double NowSeconds()
        {
            return Time.realtimeSinceStartupAsDouble;
        }

        public void Broadcast(byte[] data, int length, bool reliable)
        {
            if (_disposed || _manager == null)
                return;

            var connections = _manager.ConnectedClientsIds;

            if (connections == null)
                return;

            // Index based so no enumerator is allocated on the snapshot path. The host skips its
            // own id.
            for (var i = 0; i < connections.Count; i++)
            {
                var client = connections[i];

                if (_manager.IsServer && client == NetworkManager.ServerClientId)
                    continue;

                Send((int)client, data, length, reliable);
            }
        }

        public void Poll()
        {
            if (_disposed)
                return;

            // Whatever the impairment held and is now due is transmitted before the incoming
            // queue drains.
            if (_impair != null)
                _impair.Drain(NowSeconds(), _transmitHeld);

            EnsureRegistered();
            DisconnectMuted();

            if (Received == null && PeerJoined == null && PeerLeft == null)
                return;

            var drained = 0;

            while (_count > 0 && drained++ < MaxDrainPerPoll)
            {
                var entry = _queue[_head];
                _queue[_head] = default;                       // drop the array ref so it can GC

                _head = (_head + 1) % _queue.Length;
                _count--;

                switch (entry.Kind)
                {
                    case EntryKind.Joined:
                        if (PeerJoined != null) PeerJoined(entry.Peer);
                        break;

                    case EntryKind.Left:
                        if (PeerLeft != null) PeerLeft(entry.Peer);
                        break;

                    case EntryKind.Shed:
                        // Its pooled buffer was handed to another packet; nothing is left to
                        // deliver.
                        break;

                    default:
                        if (Received != null)
                        {
                            DeliveredCount++;
                            Received(entry.Peer, entry.Buffer, entry.Length);
                        }
                        break;
                }

                // The packet is finished with: hand its slot back to the pool for the next batch.
                ReturnBuffer(entry);
            }
        }

        public bool Inject(int peer, byte[] data, int length)
        {
            if (_disposed || data == null || length <= 0)
                return false;

            return Enqueue(peer, data, -1, length, false);
        }

        public void InjectPeerJoined(int peer)
        {
            if (!_disposed)
                EnqueueEvent(EntryKind.Joined, peer);
        }

        public void InjectPeerLeft(int peer)
        {
            if (!_disposed)
                EnqueueEvent(EntryKind.Left, peer);
        }

        // Registering per manager rather than once at construction keeps the channel alive
        // across Client.Connect's Shutdown/Start cycle, which can recreate the underlying
        // messaging system. Checking by instance instead of by a boolean is what keeps that
        // recycled system from ending up with no handler at all.
        void EnsureRegistered()
        {
            if (_manager == null)
                return;

            var messaging = _manager.CustomMessagingManager;

            if (messaging == null || ReferenceEquals(messaging, _registeredOn))
                return;

            messaging.RegisterNamedMessageHandler(MessageName, OnNamedMessage);
            _registeredOn = messaging;
        }

        void HookConnectionEvents()
        {
            if (_manager == null || _connectionEventsHooked)
                return;

            _manager.OnClientConnectedCallback += OnClientConnected;
            _manager.OnClientDisconnectCallback += OnClientDisconnected;
            _connectionEventsHooked = true;
        }

        void OnClientConnected(ulong clientId)
        {
            Debug.Log("[Solrivio] net: OnClientConnected client " + clientId + (_manager != null && _manager.IsHost ? " (as host)" : " (as client)"));

            if (_manager == null)
                return;

            if (_manager.IsServer)
            {
                // The host ignores its own connection on the server path (same as
                // OnClientDisconnected).
                if (clientId == NetworkManager.ServerClientId)
                    return;

                EnqueueEvent(EntryKind.Joined, (int)clientId);
                return;
            }

            // A client only hears about its own connection.
            if (clientId == _manager.LocalClientId)
                EnqueueEvent(EntryKind.Joined, (int)NetworkManager.ServerClientId);
        }

        void OnClientDisconnected(ulong clientId)
        {
            Debug.Log("[Solrivio] net: OnClientDisconnected client " + clientId + (_manager != null && _manager.IsHost ? " (as host)" : " (as client)"));

            if (_manager == null)
                return;

            if (_manager.IsServer)
            {
                // The host ignores its own disconnect.
                if (clientId == NetworkManager.ServerClientId)
                    return;

                // The peer is gone, so its mute need not outlive it.
                _muted.Remove((int)clientId);

                EnqueueEvent(EntryKind.Left, (int)clientId);
                return;
            }

            EnqueueEvent(EntryKind.Left, (int)NetworkManager.ServerClientId);
        }

        void OnNamedMessage(ulong sender, FastBufferReader payload)
        {
            var remaining = payload.Length - payload.Position;

            if (remaining <= 0)
                return;

            var peer = (int)sender;

            // The first byte is the packet's Kind. Peeking it decides the queueing policy before
            // the payload is read.
            var start = payload.Position;
            payload.ReadByteSafe(out var kind);
            payload.Seek(start);

            var unreliable = IsUnreliableKind(kind);

            // An unreliable packet too large for a pooled buffer is dropped on arrival rather
            // than given an allocation of its own.
            if (unreliable && remaining > PoolBufferSize)
            {
                Dropped++;
                return;
            }

            var remote = sender != NetworkManager.ServerClientId;

            // A remote client's reliable packets are capped by its share of the queue. An
            // unreliable one is not: snapshots and inputs are best effort and self limiting,
            // since the newer one simply wins.
            if (remote)
            {
                // A muted peer is refused outright until it is disconnected.
                if (_muted.Contains(peer))
                {
                    Dropped++;
                    return;
                }

                if (!unreliable && QueuedShared(peer) >= ReliableShare)
                {
                    // Dropped, and the peer is muted and disconnected on the next Poll.
                    Dropped++;
                    Mute(peer);
                    return;
                }
            }

            byte[] buffer = null;
            var slot = -1;

            if (remaining <= PoolBufferSize)
            {
                // The normal case: copy the packet once into a preallocated buffer so it can
                // outlive this callback, which Netcode only guarantees for its duration. A remote
                // peer's unreliable packet at an empty pool may take a slot from the sender
                // holding the most.
                if (_freeCount > 0 || (unreliable && remote && TakeFromHog(peer)))
                {
                    slot = _free[--_freeCount];
                    buffer = _pool[slot];
                }
            }
            else
            {
                // Only a reliable packet gets here, and a reliable packet may outgrow the pool
                // (a large join snapshot). It is allowed one allocation rather than being lost.
                buffer = new byte[remaining];
            }

            if (buffer == null)
            {
                if (remaining > PoolBufferSize || unreliable)
                {
                    Dropped++;
                    return;
                }

                // The pool is empty. A reliable packet cannot be dropped, so it is copied into a
                // buffer of its own rather than lost.
                buffer = new byte[remaining];
            }

            payload.ReadBytesSafe(ref buffer, remaining);

            if (!Enqueue(peer, buffer, slot, remaining, remote && !unreliable) && slot >= 0)
                _free[_freeCount++] = slot;
        }

        // Decided from the packet's first byte, before the payload is read.
        static bool IsUnreliableKind(byte kind)
        {
            return kind == (byte)MessageKind.ClientInput || kind == (byte)MessageKind.Snapshot;
        }

        bool Enqueue(int peer, byte[] buffer, int slot, int length, bool shared)
        {
            return Append(new Entry
            {
                Kind = EntryKind.Data,
                Peer = peer,
                Buffer = buffer,
                Length = length,
                Pooled = slot >= 0,
                Shared = shared
            });
        }

        void EnqueueEvent(EntryKind kind, int peer)
        {
            Append(new Entry { Kind = kind, Peer = peer, Buffer = null, Length = 0, Pooled = false });
        }

        bool Append(Entry entry)
        {
            if (_count >= _queue.Length)
            {
                if (_queue.Length >= MaxQueue)
                {
                    // Dropping is deliberate: a host that stops polling should stop accumulating.
                    Dropped++;
                    return false;
                }

                var grown = new Entry[Math.Min(_queue.Length * 2, MaxQueue)];

                for (var i = 0; i < _count; i++)
                    grown[i] = _queue[(_head + i) % _queue.Length];

                _queue = grown;
                _head = 0;
                _tail = _count;
            }

            _queue[_tail] = entry;
            _tail = (_tail + 1) % _queue.Length;
            _count++;
            return true;
        }

        // How many reliable packets a remote peer still has waiting in the queue. Walks the ring
        // in place rather than allocating an index list and enumerator per packet.
        int QueuedShared(int peer)
        {
            var count = 0;
            var remaining = _count;
            var index = _head;

            while (remaining-- > 0)
            {
                if (_queue[index].Kind == EntryKind.Data && _queue[index].Shared && _queue[index].Peer == peer)
                    count++;

                index = (index + 1) % _queue.Length;
            }

            return count;
        }

        // Remembers the peer and leaves the actual disconnect to DisconnectMuted, which runs from
        // Poll rather than inside the message handler.
        void Mute(int peer)
        {
            if (_muted.Contains(peer))
                return;

            _muted.Add(peer);
            _toDisconnect.Add(peer);

            Debug.LogWarning("[Solrivio] net: peer " + peer + " sent more than " + ReliableShare +
                " messages between two polls; one was dropped, so it is refused from here on and disconnected");
        }

        void DisconnectMuted()
        {
            if (_toDisconnect.Count == 0)
                return;

            for (var i = 0; i < _toDisconnect.Count; i++)
            {
                var peer = _toDisconnect[i];

                if (_manager == null || !_manager.IsServer)
                    continue;

                try
                {
                    _manager.DisconnectClient((ulong)peer, "Too many messages at once.");
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[Solrivio] net: could not disconnect flooding peer " + peer + ": " + ex.Message);
                }
            }

            _toDisconnect.Clear();
        }

        // When a remote peer's unreliable packet finds the pool empty, takes one pooled slot from
        // the sender holding the most, so one sender cannot starve another.
        // Walks the ring with a fixed 16 entry tally rather than building a dictionary, a key
        // list and an enumerator. Past 16 distinct peers the rest go uncounted.
        bool TakeFromHog(int requester)
        {
            var distinct = 0;

            var remaining = _count;
            var index = _head;

            while (remaining-- > 0)
            {
                if (_queue[index].Kind == EntryKind.Data && _queue[index].Pooled)
                {
                    var found = -1;

                    for (var i = 0; i < distinct; i++)
                    {
                        if (_tallyPeer[i] == _queue[index].Peer)
                        {
                            found = i;
                            break;
                        }
                    }

                    if (found < 0)
                    {
                        if (distinct == _tallyPeer.Length)
                        {
                            index = (index + 1) % _queue.Length;
                            continue;
                        }

                        found = distinct;
                        _tallyPeer[distinct] = _queue[index].Peer;
                        _tallyCount[distinct] = 0;
                        distinct++;
                    }

                    _tallyCount[found]++;
                }

                index = (index + 1) % _queue.Length;
            }

            // The deepest sender other than the requester, and what the requester itself holds.
            var deepest = -1;
            var deepestCount = 0;
            var requesterCount = 0;

            for (var i = 0; i < distinct; i++)
            {
                if (_tallyPeer[i] == requester)
                    requesterCount = _tallyCount[i];
                else if (_tallyCount[i] > deepestCount)
                {
                    deepest = _tallyPeer[i];
                    deepestCount = _tallyCount[i];
                }
            }

            // Only a sender holding at least two more pooled packets than the requester gives
            // one up, so taking a slot never leaves the requester ahead of it.
            if (deepestCount <= requesterCount + 1)
                return false;

            var steal = -1;

            var search = 0;

            // Its unreliable packets go first; only the second pass takes a reliable one.
            while (search < 2 && steal < 0)
            {
                remaining = _count;
                index = _head;

                while (remaining-- > 0)
                {
                    var candidate = _queue[index];

                    if (candidate.Kind == EntryKind.Data && candidate.Pooled && candidate.Peer == deepest)
                    {
                        if (search > 0 || IsUnreliableKind(candidate.Buffer[0]))
                        {
                            steal = index;
                            break;
                        }
                    }

                    index = (index + 1) % _queue.Length;
                }

                search++;
            }

            if (steal < 0)
                return false;

            ref var entry = ref _queue[steal];
            var slot = SlotOf(entry.Buffer);

            if (slot < 0)
                return false;

            if (IsUnreliableKind(entry.Buffer[0]))
            {
                // An unreliable packet is dropped in place: a lost position snapshot costs less
                // than a lost event.
                entry = new Entry { Kind = EntryKind.Shed, Peer = entry.Peer };
                Dropped++;
            }
            else
            {
                // A packet left claiming a slot the pool no longer counts for would let Poll hand
                // a second one out and make SlotOf ambiguous for every returning packet.
                var kept = new byte[entry.Length];
                Array.Copy(entry.Buffer, 0, kept, 0, entry.Length);

                entry.Buffer = kept;
                entry.Pooled = false;
            }

            _free[_freeCount++] = slot;
            return true;
        }

        int SlotOf(byte[] buffer)
        {
            for (var i = 0; i < PoolCount; i++)
            {
                if (_pool[i] == buffer)
                    return i;
            }

            return -1;
        }

        void ReturnBuffer(in Entry e)
        {
            if (!e.Pooled || e.Buffer == null)
                return;

            for (var i = 0; i < PoolCount; i++)
            {
                if (_pool[i] == e.Buffer)
                {
                    // Guard against a double return: a Pooled flag with a stale buffer reference
                    // would otherwise push a free index past the array.
                    if (_freeCount < PoolCount)
                        _free[_freeCount++] = i;

                    return;
                }
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            if (_impair != null)
            {
                if (_impair.HeldCount > 0)
                    Debug.Log("[Solrivio] net: link impairment dropped " + _impair.HeldCount + " held packet(s) at shutdown");

                _impair.Clear();
            }

            if (_manager != null)
            {
                // Only the subscriptions this instance owns, so any other subscriber to the same
                // manager keeps its own.
                if (_connectionEventsHooked)
                {
                    _manager.OnClientConnectedCallback -= OnClientConnected;
                    _manager.OnClientDisconnectCallback -= OnClientDisconnected;
                    _connectionEventsHooked = false;
                }

                if (_registeredOn != null && ReferenceEquals(_manager.CustomMessagingManager, _registeredOn))
                    _registeredOn.UnregisterNamedMessageHandler(MessageName);
            }

            _registeredOn = null;

            if (_writerAlive)
            {
                _writer.Dispose();
                _writerAlive = false;
            }

            Received = null;
            PeerJoined = null;
            PeerLeft = null;

            _count = _head = _tail = 0;
            _muted.Clear();
            _toDisconnect.Clear();
        }
    }
}
