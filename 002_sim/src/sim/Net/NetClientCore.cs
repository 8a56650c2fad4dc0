/*
 * Keeps a local Sim running ahead of the host and pulls it back into line with the host's
 * snapshots. Update advances the wall and tick clocks, polls the channel and settles the last
 * frame's reconcile. Packets come in through OnReceived. A Welcome opens a session, and each newer
 * Snapshot overwrites the world arrays, collects its unseen events and reconciles the local body
 * against the ring frame predicted for that tick. SubmitAndPredict stamps, quantises, remembers,
 * sends and steps one command per tick. TryTakeTick stays false until the session's first
 * snapshot, and nothing is predicted before a Welcome and AttachSim.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Solrivio.Sim.Net
{
    /// <summary>
    /// The headless half of the online client: transport, handshake, prediction, reconciliation,
    /// remote interpolation, the re-evaluation of the local timeline, and anomaly accounting.
    /// No rendering, no input device, no sound.
    /// </summary>
    public sealed class NetClientCore
    {
        /// <summary>
        /// Sets the size of the ring of predicted frames and the ring of pending commands, both
        /// indexed by tick modulo 160. A snapshot more than 159 ticks behind the newest prediction
        /// finds its slot holding a different tick, so it is not reconciled.
        /// </summary>
        public const int RingCapacity = 160;
        /// <summary>
        /// If CatchUp finds a gap this large or larger, it jumps the sim clock and empties the ring
        /// instead of simulating every missing tick.
        /// </summary>
        public const int MaxCatchUpTicks = 1024;
        /// <summary>
        /// The body capacity passed to Sim.NewSnapshot for each of the 160 ring frames.
        /// </summary>
        public const int MaxBodies = 16;
        /// <summary>
        /// The number of correction records kept; serial n lives in slot (n - 1) % 8.
        /// </summary>
        public const int PositionCorrectionHistory = 8;
        // How many ticks the clock may bank before the first snapshot; past that it rebases onto it.
        public const int HeldHostTicks = 16;

        /// <summary>
        /// Null until AttachSim runs; every path that touches the sim checks this first.
        /// </summary>
        public Sim Sim { get; private set; }
        /// <summary>
        /// May be null, in which case every send and poll is skipped and only local state changes.
        /// </summary>
        public readonly INetChannel Channel;
        public readonly NetClock Clock = new NetClock();
        /// <summary>
        /// Stores each newer snapshot's bodies in OnSnapshot, and is applied to the sim before
        /// every local step in SubmitAndPredict.
        /// </summary>
        public readonly RemoteInterpolator Remotes = new RemoteInterpolator(16);
        /// <summary>
        /// Taken from each Welcome, stamped into every ClientInput, and compared with each
        /// snapshot's epoch; a snapshot with any other epoch is dropped.
        /// </summary>
        public byte Epoch;

        // What the host last said about itself.
        public bool Welcomed;
        /// <summary>
        /// Set from a Refused message and not cleared anywhere in this class.
        /// </summary>
        public string RefusedReason;
        public uint Seed;
        public byte Mode;
        public byte BotCount;
        public byte ServerFlags;
        public byte NextMode;
        public int IntermissionSeconds;
        // The lobby the host last sent, and how many have arrived.
        public LobbyState LastLobby;
        public bool HasLobby;
        /// <summary>
        /// Counts every LobbyState applied, including one identical to the last.
        /// </summary>
        public int LobbyChanges;
        /// <summary>
        /// -1 until a Welcome assigns an id; every local-body path checks it against the combatant
        /// count.
        /// </summary>
        public int LocalId = -1;
        public string Map = "";
        public string ConfigJson = "";
        public string ServerName = "";
        public string NextMap = "";
        /// <summary>
        /// Holds 4 only until the first Welcome overwrites it.
        /// </summary>
        public int HumanCap = 4;

        // Doctor state. None of it leaves the process.
        public int SnapshotsReceived;
        /// <summary>
        /// Counts reconciles that found a disagreement, plus replays in FinishFrame that moved the
        /// live body without one.
        /// </summary>
        public int Corrections;
        public float MaxCorrectionMetres;
        public int PositionCorrections;
        public int LifeCorrections;
        /// <summary>
        /// Counts nudges that FinishFrame actually applied, not the ones Reconcile scheduled.
        /// </summary>
        public int QuantizationNudges;
        public int Resyncs;
        public float RttMilliseconds;
        public int DroppedEpochPackets;
        /// <summary>
        /// Counts unknown message kinds and any exception thrown while parsing or applying a
        /// packet.
        /// </summary>
        public int MalformedPackets;
        /// <summary>
        /// The running total of ticks CatchUp simulated to fill gaps.
        /// </summary>
        public int CatchUpTicks;
        public string LastCorrectionReason = "";
        /// <summary>
        /// The last booked position error: predicted minus server in Reconcile, or position before
        /// minus after in FinishFrame.
        /// </summary>
        public Vector3 CorrectionError;

        /// <summary>
        /// These join fields are copied into the JoinRequest by SendJoin, so they must be set
        /// before it is called.
        /// </summary>
        public byte JoinFlags;
        public ulong JoinAttachTable;
        public bool HasJoinAttachTable;
        /// <summary>
        /// Seeds the round trip only when no Join was timed in this process.
        /// </summary>
        public float MeasuredRttSeedMs;
        public string JoinKey = "";

        /// <summary>
        /// CollectEvents appends to this list and inserts Respawn events; once it passes 512
        /// entries, the oldest 256 are dropped.
        /// </summary>
        public readonly List<SimEvent> ServerEvents = new List<SimEvent>();

        public bool HostIsDedicated { get { return (ServerFlags & Welcome.ServerDedicated) != 0; } }

        public event System.Action<Welcome> WelcomeReceived;
        public event System.Action<LobbyState> LobbyReceived;

        /// <summary>
        /// Counts the corrections booked with a record; 0 means none yet.
        /// </summary>
        public int PositionCorrectionSerial { get; private set; }
        /// <summary>
        /// Only the last eight serials resolve. For example, at serial 12, serial 10 maps to slot 9
        /// % 8 = 1. The Serial check is still needed because FinishFrame swaps record objects in
        /// and out of the ring.
        /// </summary>
        public PositionCorrectionRecord PositionCorrectionBySerial(int serial)
        {
            if (serial < 1 || serial > PositionCorrectionSerial
                || serial <= PositionCorrectionSerial - PositionCorrectionHistory) return null;
            PositionCorrectionRecord record = _positionCorrections[(serial - 1) % PositionCorrectionHistory];
            return record.Serial == serial ? record : null;
        }
        /// <summary>
        /// Null until the first record is booked.
        /// </summary>
        public PositionCorrectionRecord LastPositionCorrection
        {
            get { return PositionCorrectionBySerial(PositionCorrectionSerial); }
        }
        /// <summary>
        /// The records are preallocated so FillRecord fills existing objects rather than
        /// allocating.
        /// </summary>
        static PositionCorrectionRecord[] NewPositionCorrectionRing()
        {
            PositionCorrectionRecord[] ring = new PositionCorrectionRecord[PositionCorrectionHistory];
            for (int i = 0; i < ring.Length; i++) ring[i] = new PositionCorrectionRecord();
            return ring;
        }
        readonly PositionCorrectionRecord[] _positionCorrections = NewPositionCorrectionRing();

        // The class we asked for and have yet to receive, or -1.
        public int RequestedClassIndex { get; private set; } = -1;
        /// <summary>
        /// Kept alongside the flag below and re-issued to the sim after every rollback, until
        /// ReapplyRequestedKits sees the kits in the restored body.
        /// </summary>
        public ulong RequestedAttachTable { get; private set; }
        public bool HasRequestedAttachTable { get; private set; }
        /// <summary>
        /// Refreshed from every newer snapshot.
        /// </summary>
        public bool EnemyRadarOn { get; private set; }
        /// <summary>
        /// A mirror of Clock.TargetTick, refreshed by Update, TryTakeTick, OnSnapshot and
        /// SubmitAndPredict.
        /// </summary>
        public int TargetTick { get; private set; }
        /// <summary>
        /// The view lag the clock gave the last submitted command.
        /// </summary>
        public byte ViewLag { get; private set; }

        /// <summary>
        /// Reused buffers: one for unreliable input and one for reliable join, ready and leave
        /// messages. Each send resets its writer first.
        /// </summary>
        readonly NetWriter _inputWriter = new NetWriter(256);
        readonly NetWriter _reliableWriter = new NetWriter(512);
        /// <summary>
        /// One reader is reused for every packet, so OnReceived handles one packet at a time.
        /// </summary>
        readonly NetReader _reader = new NetReader();
        /// <summary>
        /// One command per combatant for Sim.Step. Other bodies idle with only their tick
        /// restamped, and the local slot gets the real command.
        /// </summary>
        readonly List<InputCommand> _cmds = new List<InputCommand>();

        /// <summary>
        /// A pending slot is valid only when _pendingTick holds the wanted tick, because ticks 160
        /// apart share a slot.
        /// </summary>
        readonly InputCommand[] _pending = new InputCommand[RingCapacity];
        readonly int[] _pendingTick = new int[RingCapacity];     // tick stamp of _pending[i]
        /// <summary>
        /// The frames captured after each local step, read back by Reconcile as the base to
        /// restore.
        /// </summary>
        SimSnapshot[] _ring;
        /// <summary>
        /// Handed back to Snapshot.Read on every snapshot and replaced with what it returns.
        /// </summary>
        Snapshot _snap;

        /// <summary>
        /// False until the first reconcile of a session. That reconcile snaps exactly to the server
        /// when it agrees, and counts as a life correction when it does not.
        /// </summary>
        bool _placed;
        // The streak header of the last snapshot, written onto the local body.
        bool _hasStreakHeader;
        int _streakHeaderTick;
        byte _yourLifeKills;
        ushort _yourStreaks;

        // What one frame's reconcile did, settled in FinishFrame.
        bool _frameOpen;
        int _frameLocalId = -1;
        Vector3 _frameBefore;
        bool _frameAliveBefore;
        bool _frameLife;
        bool _framePositionBooked;
        bool _frameCorrected;
        bool _frameRecordFilled;
        PositionCorrectionRecord _frameRecord = new PositionCorrectionRecord();
        string _frameWhy = "";
        // A pending nudge of the local body into the host's quantisation cell.
        int _nudgeTick = int.MinValue;
        Vector3 _nudgeTo;
        CombatantBlock _nudgeBlock;
        PositionCorrectionRecord _nudgeRecord = new PositionCorrectionRecord();

        /// <summary>
        /// The last command sent, which CatchUp may carry across gaps.
        /// </summary>
        InputCommand _lastSubmitted;
        bool _hasSubmitted;
        /// <summary>
        /// Set once any snapshot acknowledges an input tick of 0 or more; CatchUp only carries
        /// commands after that.
        /// </summary>
        bool _hostTookACommand;

        // One packed key per event: tick in the high bits, index in the low 16.
        readonly long[] _seenEvents = new long[256];
        int _seenAt;                // write cursor into _seenEvents' ring
        // The newest tick among entries the ring has overwritten; late snapshots may not
        // report events at or before it again.
        int _seenForgottenTick = int.MinValue;
        // The latest flash or ammo pickup heard so far, so an older snapshot cannot rewrite them.
        int _lastFlashEventTick = int.MinValue;
        int _lastPickupEventTick = int.MinValue;

        /// <summary>
        /// The newest snapshot tick accepted, or int.MinValue before any. Older ticks only
        /// contribute events. It is sent as -1 until set.
        /// </summary>
        int _lastSnapshotTick = int.MinValue;
        // The last tick the local body's prediction computed forward.
        int _lastPredictedTick = int.MinValue;
        // The session epoch the host last welcomed us into.
        int _welcomedEpoch = -1;
        /// <summary>
        /// A Welcome that came before AttachSim, held so AttachSim can apply it.
        /// </summary>
        bool _hasHeldWelcome;
        Welcome _heldWelcome;
        bool _attached;
        float _wall;                // monotonic wall seconds, the arrival clock, distinct from sim time
        float _joinSentAt = -1f;    // wall time of the Join in flight, or -1
        /// <summary>
        /// Set by a new session's Welcome and cleared by its first snapshot; TryTakeTick returns
        /// false while it is set.
        /// </summary>
        bool _awaitingFirstSnapshot;
        /// <summary>
        /// If the first snapshot arrives before any positive Update, _placedBeforeAdvance makes the
        /// next Update advance by at most one tick and then call Clock.PlaceJoin.
        /// </summary>
        bool _advancedSinceWelcome;
        bool _placedBeforeAdvance;
        /// <summary>
        /// The number of events the current snapshot added, so a Respawn event can be inserted
        /// ahead of them; it is zeroed once the snapshot is applied.
        /// </summary>
        int _snapshotNewEvents;

        /// <summary>
        /// The host's last alive flag for the local body. A change from true to false fixes the
        /// respawn time, and a change from false to true books a Respawn.
        /// </summary>
        bool _localAliveSeen = true;
        /// <summary>
        /// Computed once per death, so later dead snapshots keep the same respawn time.
        /// </summary>
        float _localRespawnAt;
        int _flashStart = -1, _flashEnd = -1;      // the active flash in local ticks, or -1
        /// <summary>
        /// The strength of the last flash noted, copied onto the body while the flash lasts.
        /// </summary>
        float _flashPeak;

        /// <summary>
        /// Staging for WriteStrikes, so the old strikes can still be read while the new ones are
        /// built.
        /// </summary>
        readonly Strike[] _strikeScratch = new Strike[2];
        // Each combatant's identity, saved before a rollback's restore and put back after it.
        string[] _rosterName = new string[0];
        bool[] _rosterIsBot = new bool[0];
        int[] _rosterTeam = new int[0];
        int _rosterCount;

        /// <summary>
        /// Subscribes to the channel at once. The sim may be given later through AttachSim.
        /// </summary>
        public NetClientCore(Sim sim, INetChannel channel)
        {
            Channel = channel;
            Attach();
            if (sim != null) AttachSim(sim);
        }

        public NetClientCore(INetChannel channel)
            : this(null, channel)
        {
        }

        /// <summary>
        /// Guarded so the handler is never subscribed twice.
        /// </summary>
        public void Attach()
        {
            if (_attached || Channel == null)
                return;
            Channel.Received += OnReceived;
            _attached = true;
        }

        public void Detach()
        {
            if (!_attached || Channel == null)
                return;
            Channel.Received -= OnReceived;
            _attached = false;
        }

        /// <summary>
        /// Allocates all 160 ring frames and resets prediction, so calling it again discards every
        /// prediction made so far. A null sim is ignored.
        /// </summary>
        public void AttachSim(Sim sim)
        {
            if (sim == null)
                return;
            Sim = sim;
            _ring = new SimSnapshot[RingCapacity];
            for (int i = 0; i < RingCapacity; i++)
                _ring[i] = sim.NewSnapshot(MaxBodies);

            // A Welcome that arrived before the sim existed is applied now.
            ResetPrediction();
            if (_hasHeldWelcome) { _hasHeldWelcome = false; ApplyWelcome(in _heldWelcome); }
        }

        /// <summary>
        /// Clears everything tied to one session's timeline: the ring, the event dedup ring, the
        /// event-age guards, the requested class and kits, and the interpolator's history.
        /// </summary>
        void ResetPrediction()
        {
            ResetRing();
            // long.MinValue marks an empty entry, which the eviction step in CollectEvents skips.
            for (int i = 0; i < _seenEvents.Length; i++) _seenEvents[i] = long.MinValue;
            _seenAt = 0;
            _seenForgottenTick = int.MinValue;
            _lastFlashEventTick = int.MinValue;
            _lastPickupEventTick = int.MinValue;
            _lastSnapshotTick = int.MinValue;
            CorrectionError = Vector3.Zero;
            RequestedClassIndex = -1;
            RequestedAttachTable = 0;
            HasRequestedAttachTable = false;
            _hasStreakHeader = false;
            EnemyRadarOn = false;
            Remotes.Reset();
            // A new network session begins with no evidence of a previous local alive
            // transition; otherwise an alive body in the first snapshot after reconnect
            // would be reported as a respawn.
            _localAliveSeen = true;
            _localRespawnAt = 0f;
            _flashPeak = 0f;
            _flashStart = -1;
            _flashEnd = -1;
        }

        /// <summary>
        /// Stamps every pending slot and frame with int.MinValue so no real tick matches. It also
        /// cancels a scheduled nudge, and marks the frame as a life change so FinishFrame books no
        /// position correction across the reset.
        /// </summary>
        void ResetRing()
        {
            for (int i = 0; i < RingCapacity; i++)
            {
                _pendingTick[i] = int.MinValue;
                if (_ring != null) _ring[i].Tick = int.MinValue;
            }
            _lastPredictedTick = int.MinValue;
            _nudgeTick = int.MinValue;
            _frameLife = true;
        }

        /// <summary>
        /// Sent reliably. The class is clamped to 0..255, and a team outside the sbyte range is
        /// sent as -1, so team 200 becomes -1. The send time seeds the round-trip estimate when the
        /// Welcome arrives.
        /// </summary>
        public void SendJoin(string name, int classIndex, int team)
        {
            if (Channel == null)
                return;
            JoinRequest join = new JoinRequest
            {
                ProtocolVersion = NetHostCore.ProtocolVersion,
                ClassIndex = Clamp255(classIndex),
                Team = (sbyte)(team < -128 || team > 127 ? -1 : team),
                Flags = JoinFlags,
                Name = name,
                JoinKey = JoinKey,
                AttachTable = JoinAttachTable,
                HasAttachTable = HasJoinAttachTable,
            };
            _reliableWriter.Reset();
            join.Write(_reliableWriter);
            Channel.Send(0, _reliableWriter.Buffer, _reliableWriter.Length, true);
            _joinSentAt = _wall;
        }

        public void SendReady(bool ready, int classIndex)
        {
            SendReady(ready, classIndex, false, 0ul);
        }

        public void SendReady(bool ready, int classIndex, ulong attachTable)
        {
            SendReady(ready, classIndex, true, attachTable);
        }

        /// <summary>
        /// Records the request and gives it to the sim at once, so the prediction shows the change
        /// before the host confirms it; each rollback re-issues it. Without a table, any earlier
        /// requested table stays in place.
        /// </summary>
        void SendReady(bool ready, int classIndex, bool hasTable, ulong attachTable)
        {
            if (hasTable)
            {
                RequestedAttachTable = attachTable;
                HasRequestedAttachTable = true;
                if (Sim != null && LocalId >= 0 && LocalId < Sim.Combatants.Count)
                    Sim.RequestAttachments(LocalId, attachTable);
            }
            RequestedClassIndex = classIndex;
            if (Sim != null && LocalId >= 0 && LocalId < Sim.Combatants.Count)
                Sim.RequestClass(LocalId, classIndex);
            if (Channel == null)
                return;
            Ready msg = new Ready
            {
                IsReady = ready,
                ClassIndex = Clamp255(classIndex),
                AttachTable = attachTable,
                HasAttachTable = hasTable,
            };
            _reliableWriter.Reset();
            msg.Write(_reliableWriter);
            Channel.Send(0, _reliableWriter.Buffer, _reliableWriter.Length, true);
        }

        /// <summary>
        /// The whole message is the single Leave kind byte, sent reliably.
        /// </summary>
        public void SendLeave()
        {
            if (Channel == null)
                return;
            _reliableWriter.Reset();
            _reliableWriter.WriteByte((byte)MessageKind.Leave);
            Channel.Send(0, _reliableWriter.Buffer, _reliableWriter.Length, true);
        }

        /// <summary>
        /// Every field is copied even without a sim. In that case the Welcome is held and
        /// WelcomeReceived fires, and it fires again when AttachSim applies the held copy.
        /// </summary>
        void ApplyWelcome(in Welcome w)
        {
            Map = w.Map;
            Seed = w.Seed;
            Mode = w.Mode;
            BotCount = w.BotCount;
            ConfigJson = w.ConfigJson ?? "";
            ServerFlags = w.ServerFlags;
            ServerName = w.ServerName ?? "";
            NextMap = w.NextMap ?? "";
            NextMode = w.NextMode;
            IntermissionSeconds = w.IntermissionSeconds;
            HumanCap = w.HumanCap;
            LocalId = w.AssignedId;
            Epoch = w.Epoch;
            if (Sim == null)
            {
                _heldWelcome = w;
                _hasHeldWelcome = true;
                WelcomeReceived?.Invoke(w);
                return;
            }
            // A Welcome for the same session is a repeat; a new session starts a fresh timeline.
            bool newSession = !Welcomed || _welcomedEpoch != w.Epoch;
            Sim.Match.Mode = (MatchMode)w.Mode;
            // The roster is synced before PredictOnlyId is set, so a newly assigned local id
            // already has a body.
            SyncRoster(in w);
            Sim.PredictOnlyId = LocalId;
            if (newSession)
            {
                Sim.SetClock(w.ServerTick, w.ServerTime);
                ResetPrediction();
                _placed = false;
                _hasSubmitted = false;
                _hostTookACommand = false;
                // The wall time from Join to Welcome, for example 2.00 s to 2.08 s, seeds the
                // clock with 80 ms. _wall only moves in Update, so the seed has the resolution of
                // the caller's frames.
                float rttSeed = _joinSentAt >= 0f ? (_wall - _joinSentAt) * 1000f
                    : MeasuredRttSeedMs > 0f ? MeasuredRttSeedMs : 0f;
                // A session change keeps the round trip already measured.
                if (Welcomed) rttSeed = Clock.RttMilliseconds;
                Clock.Start(w.ServerTick, Sim.Dt, rttSeed);
                TargetTick = Clock.TargetTick;
                Welcomed = true;
                _welcomedEpoch = w.Epoch;
                _awaitingFirstSnapshot = true;
                _advancedSinceWelcome = false;
                _placedBeforeAdvance = false;
            }
            WelcomeReceived?.Invoke(w);
        }

        /// <summary>
        /// Marks absent any present body the host lists as absent, and adds a body under the host's
        /// id for each present entry not present here. A body present on both sides is left
        /// unchanged.
        /// </summary>
        void SyncRoster(in Welcome w)
        {
            if (w.Roster == null)
                return;
            for (int i = 0; i < w.Roster.Length; i++)
            {
                RosterEntry entry = w.Roster[i];
                int id = entry.Id;
                if (id < Sim.Combatants.Count && Sim.Combatants[id].Present)
                {
                    if (!entry.Present) Sim.SetPresent(id, false);
                }
                else if (entry.Present)
                {
                    Sim.AddCombatant(entry.Name, entry.IsBot, entry.Team, entry.ClassIndex, id);
                }
            }
        }

        /// <summary>
        /// Advances the wall clock and the tick clock, polls the channel, settles any reconcile
        /// frame left open, then copies the clock's figures into the public fields.
        /// </summary>
        public void Update(float wallDeltaSeconds)
        {
            if (wallDeltaSeconds > 0f) _wall += wallDeltaSeconds;
            float advance = wallDeltaSeconds;
            bool placeJoin = false;
            if (wallDeltaSeconds > 0f)
            {
                // The first advance after a snapshot placed us runs at most one tick.
                if (_placedBeforeAdvance)
                {
                    _placedBeforeAdvance = false;
                    placeJoin = true;
                    // 1/128 s is the fallback tick length when no sim is attached.
                    float dt = Sim != null ? Sim.Dt : 1f / 128f;
                    if (advance > dt) advance = dt;
                }
                _advancedSinceWelcome = true;
            }
            Clock.Advance(advance);
            if (Channel != null) Channel.Poll();
            // PlaceJoin only runs on the first positive advance after a snapshot placed the client
            // before any advance had happened.
            if (placeJoin) Clock.PlaceJoin();
            FinishFrame();
            Resyncs = Clock.Resyncs;
            RttMilliseconds = Clock.RttMilliseconds;
            TargetTick = Clock.TargetTick;
        }

        /// <summary>
        /// Each true return means one tick was taken from the clock; nothing is taken while the
        /// first snapshot is awaited.
        /// </summary>
        public bool TryTakeTick()
        {
            if (_awaitingFirstSnapshot)
                return false;
            if (!Clock.TryTakeTick())
                return false;
            TargetTick = Clock.TargetTick;
            return true;
        }

        /// <summary>
        /// Settles the previous frame first, then fills any gap up to the target tick, stamps and
        /// quantises the command, stores it, sends it with its two predecessors, and steps the
        /// local prediction.
        /// </summary>
        public void SubmitAndPredict(in InputCommand cmd)
        {
            FinishFrame();
            if (!Welcomed || Sim == null || LocalId < 0 || LocalId >= Sim.Combatants.Count)
                return;
            int tick = Clock.TargetTick;
            // The target never falls behind the sim. For example, with Sim.Tick 500 and target
            // 498, the command goes out for 501 and the clock is synced to it.
            if (tick <= Sim.Tick)
            {
                tick = Sim.Tick + 1;
                Clock.SyncTarget(tick);
            }
            CatchUp(tick);
            InputCommand c = cmd;
            c.Tick = tick;
            c.ViewLag = Clock.ViewLagFor(tick);
            ViewLag = c.ViewLag;
            // Quantised through the wire form, so prediction runs what the host will run.
            c = WireCommand.From(in c).ToCommand();
            Remember(in c);
            _lastSubmitted = c;
            _hasSubmitted = true;
            SendInput(tick);
            Clock.MarkSent(tick);
            // The remote bodies are set before the local step, so the local body simulates against
            // them.
            Remotes.Apply(Sim, LocalId, 3);
            StepLocal(in c);
            TargetTick = tick;
        }

        // Runs the prediction forward to the tick before the one about to be submitted. The last
        // submitted command carries on, without its edges, only once the host has taken a command
        // and while it is at most 64 ticks old; otherwise the body idles.
        void CatchUp(int tick)
        {
            // For example, a command for tick 510 with Sim.Tick 505 needs ticks 506 to 509 filled:
            // 4 ticks.
            int missing = tick - 1 - Sim.Tick;
            if (missing <= 0)
                return;
            if (missing >= MaxCatchUpTicks)
            {
                // For a gap this large, time advances by missing * Dt without stepping, and the
                // ring is emptied. Old frames can no longer be reconciled, and earlier commands
                // are no longer resent.
                Sim.SetClock(tick - 1, Sim.Time + missing * Sim.Dt);
                ResetRing();
                return;
            }
            for (int i = 0; i < missing; i++)
            {
                InputCommand c;
                if (_hasSubmitted && _hostTookACommand && Sim.Tick + 1 - _lastSubmitted.Tick <= NetHostCore.CarryTicks)
                {
                    c = _lastSubmitted;
                    c.Tick = Sim.Tick + 1;
                    // The edges are cleared, so a carried command repeats held input but no press,
                    // shot, weapon switch or scroll.
                    c.Pressed = Buttons.None;
                    c.FireSubTick = 0;
                    c.WeaponSlot = 0;
                    c.Scroll = 0;
                }
                else
                {
                    CombatantState me = Sim.Combatants[LocalId];
                    c = InputCommand.Idle(Sim.Tick + 1, me.Yaw, me.Pitch);
                }
                Remember(in c);
                StepLocal(in c);
                CatchUpTicks++;
            }
        }

        /// <summary>
        /// Grows the command list to the current combatant count, steps the sim once, and captures
        /// the result into the ring slot of the new Sim.Tick. _lastPredictedTick only rises, so
        /// replays never lower it.
        /// </summary>
        void StepLocal(in InputCommand c)
        {
            while (_cmds.Count < Sim.Combatants.Count)
                _cmds.Add(InputCommand.Idle(c.Tick, 0f, 0f));
            for (int i = 0; i < _cmds.Count; i++)
            {
                InputCommand other = _cmds[i];
                other.Tick = c.Tick;
                _cmds[i] = other;
            }
            _cmds[LocalId] = c;
            Sim.Step(_cmds);
            Sim.Capture(_ring[Index(Sim.Tick)]);
            if (Sim.Tick > _lastPredictedTick) _lastPredictedTick = Sim.Tick;
        }

        /// <summary>
        /// Overwrites whatever the slot held; ticks 5 and 165 share slot 5.
        /// </summary>
        void Remember(in InputCommand c)
        {
            int i = Index(c.Tick);
            _pending[i] = c;
            _pendingTick[i] = c.Tick;
        }

        // Sends this tick's command with the two before it, as far as they are still held.
        void SendInput(int tick)
        {
            if (Channel == null)
                return;
            int rtt4 = (int)(RttMilliseconds / 4f);
            ClientInput input = new ClientInput
            {
                Epoch = Epoch,
                LastSnapshotTick = _lastSnapshotTick == int.MinValue ? -1 : _lastSnapshotTick,
                RttMs4 = Clamp255(rtt4),
            };
            int count = 0;
            for (int back = 2; back >= 0; back--)
            {
                int t = tick - back;
                int i = Index(t);
                if (_pendingTick[i] == t)
                {
                    WireCommand wire = WireCommand.From(in _pending[i]);
                    input.Set(count, in wire);
                    count++;
                }
            }
            input.Count = count;
            if (count == 0)
                return;
            _inputWriter.Reset();
            input.Write(_inputWriter);
            Channel.Send(0, _inputWriter.Buffer, _inputWriter.Length, false);
        }

        /// <summary>
        /// The first byte selects the message kind. A Leave from the host is read and ignored, and
        /// anything unknown or throwing is counted as malformed.
        /// </summary>
        void OnReceived(int _peer, byte[] data, int length)
        {
            try
            {
                _reader.Reset(data, length);
                switch ((MessageKind)_reader.ReadByte())
                {
                    case MessageKind.Welcome:
                        Welcome welcome = Welcome.Read(_reader);
                        ApplyWelcome(in welcome);
                        break;
                    case MessageKind.Snapshot:
                        _snap = Snapshot.Read(_reader, _snap);
                        OnSnapshot(in _snap);
                        break;
                    case MessageKind.Refused:
                        RefusedReason = Refused.Read(_reader).Reason;
                        break;
                    case MessageKind.LobbyState:
                        LobbyState lobby = LobbyState.Read(_reader);
                        ApplyLobby(in lobby);
                        break;
                    case MessageKind.Leave:
                        break;
                    default:
                        MalformedPackets++;
                        break;
                }
            }
            catch (System.Exception)
            {
                MalformedPackets++;
            }
        }

        /// <summary>
        /// Stores the lobby and raises LobbyReceived with it.
        /// </summary>
        void ApplyLobby(in LobbyState s)
        {
            LastLobby = s;
            HasLobby = true;
            LobbyChanges++;
            LobbyReceived?.Invoke(s);
        }

        public int LobbySeatIndex
        {
            get
            {
                if (!HasLobby) return -1;
                return SeatIndexOf(in LastLobby);
            }
        }

        /// <summary>
        /// Returns the position in the entry list, not the id. It is -1 when the lobby does not
        /// know our seat or does not list it.
        /// </summary>
        public static int SeatIndexOf(in LobbyState lobby)
        {
            LobbyEntry[] entries = lobby.Entries;
            byte yourId = lobby.YourId;
            if (entries == null || yourId == LobbyState.UnknownSeat)
                return -1;
            for (int i = 0; i < entries.Length; i++)
                if (entries[i].Id == yourId) return i;
            return -1;
        }

        /// <summary>
        /// Only human guests are checked; bots and the host never block. A missing or empty list
        /// counts as everyone ready.
        /// </summary>
        public static bool EveryoneReady(in LobbyState lobby)
        {
            LobbyEntry[] entries = lobby.Entries;
            if (entries == null)
                return true;
            for (int i = 0; i < entries.Length; i++)
                if (!entries[i].IsBot && !entries[i].IsHost && !entries[i].Ready) return false;
            return true;
        }

        /// <summary>
        /// Newer snapshots first write the world arrays and collect new events, so pickups and
        /// flashes are noted before Reconcile replays. After the replay rewrites the live body, the
        /// host-owned fields are laid on top, and only then is the new-event count cleared.
        /// </summary>
        void OnSnapshot(in Snapshot s)
        {
            if (!Welcomed || Sim == null)
                return;
            if (s.Epoch != Epoch)
            {
                DroppedEpochPackets++;
                return;
            }
            // A repeated or older tick still delivers the events it carries that were not heard yet.
            if (s.Tick <= _lastSnapshotTick)
            {
                CollectEvents(in s, true);
                return;
            }
            SnapshotsReceived++;
            _lastSnapshotTick = s.Tick;
            // If the clock banked 16 or more ticks before this first snapshot, it is rebased onto
            // it. The sim clock is moved only forward.
            if (_awaitingFirstSnapshot)
            {
                _awaitingFirstSnapshot = false;
                if (!_advancedSinceWelcome) _placedBeforeAdvance = true;
                if (Clock.BankedTicks >= HeldHostTicks)
                {
                    if (s.Tick > Sim.Tick) Sim.SetClock(s.Tick, s.Time);
                    Clock.Rebase(s.Tick);
                    TargetTick = Clock.TargetTick;
                }
            }
            // Once the host acknowledges any input, CatchUp may carry commands.
            if (s.AckInputTick >= 0) _hostTookACommand = true;
            Clock.OnSnapshot(s.Tick, s.AckInputTick, s.InputBufferDepth);
            Resyncs = Clock.Resyncs;
            RttMilliseconds = Clock.RttMilliseconds;
            Remotes.Store(in s);
            WriteProjectiles(in s, Sim.Projectiles);
            WriteDrops(in s, Sim.Drops, Sim.Config);
            WriteTags(in s, Sim.Tags);
            // The live strike array is both the target and the source of known ground heights.
            WriteStrikes(in s, Sim.Strikes, Sim.Strikes);
            _hasStreakHeader = true;
            _streakHeaderTick = s.Tick;
            _yourLifeKills = s.YourLifeKills;
            _yourStreaks = s.YourStreaks;
            EnemyRadarOn = s.YourEnemyRadarOn;
            _snapshotNewEvents = CollectEvents(in s, false);
            Reconcile(in s);
            ApplyLocalHostOwnedFields(in s);
            _snapshotNewEvents = 0;
            ApplyMatchState(in s);
        }

        /// <summary>
        /// Looks up the local body's block by id; a snapshot without it leaves the body alone.
        /// </summary>
        void ApplyLocalHostOwnedFields(in Snapshot s)
        {
            if (Sim == null || LocalId < 0 || LocalId >= Sim.Combatants.Count)
                return;
            int index = s.IndexOf(LocalId);
            if (index < 0)
                return;
            WriteLocalHostOwnedFields(in s.Combatants[index]);
        }

        // Fields only the host decides, written straight onto the live local body.
        void WriteLocalHostOwnedFields(in CombatantBlock b)
        {
            if (Sim == null || LocalId < 0 || LocalId >= Sim.Combatants.Count)
                return;
            CombatantState me = Sim.Combatants[LocalId];
            me.Health = b.Health;
            me.PingMs4 = b.PingMs4;
            me.Confirms = b.Confirms;
            me.Denies = b.Denies;
            WriteStreakHeader(me);
            if (!b.Alive)
            {
                // The respawn time is fixed at the first dead snapshot after being alive, so it
                // does not slide forward with each snapshot.
                if (_localAliveSeen) _localRespawnAt = Sim.Time + Damage.RespawnDelayOf(Sim.Config);
                me.RespawnAt = _localRespawnAt;
            }
            else if (!_localAliveSeen)
            {
                _flashStart = -1;
                me.FlashPeak = 0f;
                me.FlashStartTick = -1;
                me.FlashEndTick = -1;
                // The respawn goes ahead of this snapshot's own new events.
                ServerEvents.Insert(ServerEvents.Count - _snapshotNewEvents, new SimEvent
                {
                    Kind = SimEventKind.Respawn,
                    Actor = LocalId,
                    Target = -1,
                    Point = me.Position,
                });
            }
            _localAliveSeen = b.Alive;
            if (_flashStart >= 0)
            {
                me.FlashPeak = _flashPeak;
                me.FlashStartTick = _flashStart;
                me.FlashEndTick = _flashEnd;
                // The flash stays on the body until Sim.Tick reaches its end, and is cleared here
                // after that.
                if (Sim.Tick >= _flashEnd) _flashStart = -1;
            }
            RemoteInterpolator.WriteProtection(me, in b, Sim.Time, Sim.Config.SpawnProtection);
        }

        /// <summary>
        /// The match state is taken wholesale from the host on every newer snapshot.
        /// </summary>
        void ApplyMatchState(in Snapshot s)
        {
            MatchState match = Sim.Match;
            match.Mode = (MatchMode)s.Mode;
            match.Ended = s.MatchEnded;
            match.WinnerId = s.WinnerId;
            match.WinnerTeam = s.WinnerTeam;
            match.TeamKills[0] = s.TeamKills0;
            match.TeamKills[1] = s.TeamKills1;
            match.Elapsed = s.MatchElapsed;
            Sim.MatchEnabled = s.MatchEnabled;
        }

        /// <summary>
        /// All slots are deactivated first, so projectiles the host no longer sends disappear;
        /// anything past the array's capacity is dropped. Owner 255 means none and becomes -1.
        /// </summary>
        static void WriteProjectiles(in Snapshot s, Projectile[] into)
        {
            for (int i = 0; i < into.Length; i++) into[i].Active = false;
            int count = s.ProjectileCount;
            if (count > into.Length) count = into.Length;
            for (int i = 0; i < count; i++)
            {
                ProjectileBlock block = s.Projectiles[i];
                into[i] = new Projectile
                {
                    Active = block.Active,
                    Owner = block.Owner != 255 ? block.Owner : -1,
                    Kind = (ProjectileKind)block.Kind,
                    Position = new Vector3(Quantize.Position(block.X), Quantize.Position(block.Y), Quantize.Position(block.Z)),
                    FuseTicks = block.FuseTicks,
                    Resting = block.Resting,
                    Id = block.Id,
                };
            }
        }

        /// <summary>
        /// Same pattern as projectiles. Each drop is stamped with the snapshot tick and built with
        /// the config.
        /// </summary>
        static void WriteDrops(in Snapshot s, DroppedWeapon[] into, GameConfig cfg)
        {
            for (int i = 0; i < into.Length; i++) into[i].Active = false;
            int count = s.DropCount;
            if (count > into.Length) count = into.Length;
            for (int i = 0; i < count; i++)
                into[i] = s.Drops[i].ToDrop(s.Tick, cfg);
        }

        // Staged through scratch because into and known may be the same array.
        void WriteStrikes(in Snapshot s, Strike[] into, Strike[] known)
        {
            int count = s.StrikeCount;
            if (count > into.Length) count = into.Length;
            for (int i = 0; i < count; i++)
            {
                StrikeBlock block = s.Strikes[i];
                float groundY = 0f;
                bool found = false;
                for (int k = 0; k < known.Length; k++)
                {
                    if (known[k].Active && known[k].Id == block.Id && known[k].Kind == block.Kind)
                    {
                        groundY = known[k].Target.Y;
                        found = true;
                        break;
                    }
                }
                if (!found && Sim != null && Sim.World != null)
                {
                    Vector3 aim = new Vector3(Quantize.Position(block.X), 0f, Quantize.Position(block.Z));
                    Vector3 landing;
                    if (StrikeSim.LandingPoint(Sim, aim, out landing)) groundY = landing.Y;
                }
                _strikeScratch[i] = block.ToStrike(s.Tick, Sim != null ? Sim.Config : null, groundY);
            }
            for (int i = 0; i < into.Length; i++)
                into[i] = i < count ? _strikeScratch[i] : default(Strike);
        }

        // The low three bits count the streaks held; from bit four up, the radar ticks left.
        void WriteStreakHeader(CombatantState me)
        {
            if (!_hasStreakHeader || me == null)
                return;
            me.LifeKills = _yourLifeKills;
            me.StreaksHeld = (byte)(_yourStreaks & 7);
            int radarTicks = _yourStreaks >> 4;
            me.RadarUntilTick = radarTicks > 0 ? _streakHeaderTick + radarTicks : 0;
        }

        /// <summary>
        /// Same clear-then-copy pattern as projectiles, stamped with the snapshot tick.
        /// </summary>
        static void WriteTags(in Snapshot s, KillTag[] into)
        {
            for (int i = 0; i < into.Length; i++) into[i].Active = false;
            int count = s.TagCount;
            if (count > into.Length) count = into.Length;
            for (int i = 0; i < count; i++)
                into[i] = s.Tags[i].ToTag(s.Tick);
        }

        // Returns how many events were heard for the first time.
        int CollectEvents(in Snapshot s, bool late)
        {
            int fresh = 0;
            for (int i = 0; i < s.EventCount; i++)
            {
                EventBlock block = s.Events[i];
                // For example, tick 1000 and index 3 pack to 1000 * 65536 + 3 = 65536003.
                long key = (long)block.Tick << 16 | block.Index;
                if (Seen(key))
                    continue;
                if (late && block.Tick <= _seenForgottenTick)
                    continue;
                long evicted = _seenEvents[_seenAt];
                // Overwriting a slot raises the forgotten-tick bound to the evicted key's tick, if
                // that tick is newer.
                if (evicted != long.MinValue && (int)(evicted >> 16) > _seenForgottenTick)
                    _seenForgottenTick = (int)(evicted >> 16);
                _seenEvents[_seenAt] = key;
                _seenAt = (_seenAt + 1) % _seenEvents.Length;
                SimEvent e = block.ToEvent();
                ServerEvents.Add(e);
                fresh++;
                if (e.Kind == SimEventKind.Flashed && e.Target == LocalId)
                {
                    if (!late || block.Tick >= _lastFlashEventTick)
                    {
                        _lastFlashEventTick = block.Tick;
                        NoteFlash(e.Strength);
                    }
                }
                if (e.Kind == SimEventKind.WeaponPickedUp && e.Actor == LocalId)
                {
                    if (!late || block.Tick >= _lastPickupEventTick)
                    {
                        _lastPickupEventTick = block.Tick;
                        NoteAmmoPickup(in block);
                    }
                }
            }
            // Trims in one block of 256, so the list stays between 256 and 512 entries after
            // growth.
            if (ServerEvents.Count > 512) ServerEvents.RemoveRange(0, 256);
            return fresh;
        }

        /// <summary>
        /// The length is FlashDuration * strength * TickRate, rounded. For example, 2 s at strength
        /// 0.5 and 128 ticks per second gives 128 ticks. The flash is timed from the current
        /// Sim.Tick, not the event's tick.
        /// </summary>
        void NoteFlash(float strength)
        {
            if (Sim == null || Sim.Config == null)
                return;
            int ticks = (int)System.MathF.Round(Sim.Config.FlashDuration * strength * Sim.Config.TickRate);
            if (strength <= 0f || ticks < 1)
                return;
            _flashPeak = strength;
            _flashStart = Sim.Tick;
            _flashEnd = Sim.Tick + ticks;
        }

        // Writes a picked-up reserve into every predicted frame since the pickup, unless one of
        // them held that slot or carried another weapon in it.
        void NoteAmmoPickup(in EventBlock b)
        {
            int reserve = b.PickedUpReserve;
            // A negative reserve means the event carries none. A weapon not carried, or held in
            // the current slot, leaves everything unchanged.
            if (reserve < 0 || Sim == null || LocalId < 0 || LocalId >= Sim.Combatants.Count)
                return;
            CombatantState me = Sim.Combatants[LocalId];
            int slot = DroppedWeapons.SlotCarrying(me, b.Slot);
            if (slot < 0 || slot == me.CurrentSlot)
                return;
            int from = b.Tick;
            // The range is clamped to frames the ring can still hold. For example, with the last
            // predicted tick at 1000, it starts no earlier than 841.
            if (_ring != null && _lastPredictedTick != int.MinValue && from < _lastPredictedTick - RingCapacity + 1)
                from = _lastPredictedTick - RingCapacity + 1;
            if (_ring != null)
            {
                for (int t = from; t <= _lastPredictedTick; t++)
                {
                    SimSnapshot was = _ring[Index(t)];
                    if (was != null && was.Tick == t && LocalId < was.CombatantCount)
                    {
                        CombatantState p = was.Combatants[LocalId];
                        // A single conflicting frame cancels the whole write, including the live
                        // body.
                        if (p.CurrentSlot == slot || p.Loadout[slot] != b.Slot) return;
                    }
                }
                for (int t = from; t <= _lastPredictedTick; t++)
                {
                    SimSnapshot was = _ring[Index(t)];
                    if (was != null && was.Tick == t && LocalId < was.CombatantCount)
                        was.Combatants[LocalId].Weapons[slot].Reserve = reserve;
                }
            }
            me.Weapons[slot].Reserve = reserve;
        }

        /// <summary>
        /// A linear scan of all 256 entries per event.
        /// </summary>
        bool Seen(long key)
        {
            for (int i = 0; i < _seenEvents.Length; i++)
                if (_seenEvents[i] == key) return true;
            return false;
        }

        /// <summary>
        /// Compares the host's body at the snapshot tick with the frame predicted for that tick. It
        /// returns if that tick is not predicted yet or its slot was overwritten. Agreement means
        /// within 1 cm and every listed field equal. In that case at most a deferred nudge into the
        /// host's cell is scheduled. Otherwise the frame takes the host's state and the ticks after
        /// it are replayed.
        /// </summary>
        void Reconcile(in Snapshot s)
        {
            // Only the newest snapshot's nudge is applied; any earlier scheduled one is dropped
            // here.
            _nudgeTick = int.MinValue;
            int tick = s.Tick;
            if (_ring == null || tick > _lastPredictedTick)
                return;
            SimSnapshot bas = _ring[Index(tick)];
            if (bas == null || bas.Tick != tick)
                return;
            if (LocalId >= bas.CombatantCount)
                return;
            int index = s.IndexOf(LocalId);
            if (index < 0)
                return;
            CombatantBlock b = s.Combatants[index];
            CombatantState predicted = bas.Combatants[LocalId];
            Vector3 server = new Vector3(Quantize.Position(b.X), Quantize.Position(b.Y), Quantize.Position(b.Z));
            Vector3 delta = predicted.Position - server;
            float error = delta.Length();
            bool firstPlacement = !_placed;
            _placed = true;
            // The predicted position moved into the host's quantisation cell.
            Vector3 nudged = new Vector3(
                Quantize.IntoCell(predicted.Position.X, b.X),
                Quantize.IntoCell(predicted.Position.Y, b.Y),
                Quantize.IntoCell(predicted.Position.Z, b.Z));
            // A slot index past the predicted weapons falls back to slot 0 for the ammo
            // comparisons.
            int slot = b.Slot >= predicted.Weapons.Length ? 0 : b.Slot;
            bool agrees = error <= 0.01f
                && LoadoutAgrees(predicted, in b)
                && KitsAgree(predicted, in b, Sim.Config)
                && predicted.ClassIndex == b.ClassIndex
                && predicted.Alive == b.Alive
                && Round(predicted.Armor) == b.Armor
                && predicted.CurrentSlot == b.Slot
                && Clamp255(predicted.Weapons[slot].Rounds) == b.Rounds
                && Clamp255(predicted.Weapons[slot].Reserve) == b.Reserve
                && Clamp65535(predicted.Kills) == b.Kills
                && Clamp65535(predicted.Deaths) == b.Deaths
                && Clamp65535(predicted.Score) == b.Score
                && Clamp255(predicted.Assists) == b.Assists
                && Clamp255(predicted.HeadshotKills) == b.HeadshotKills
                && Clamp255(predicted.GrenadeKills) == b.GrenadeKills
                && CombatantBlock.EquipmentOf(predicted) == b.Equipment;
            // The live position before the first reconcile of this frame is captured, so
            // FinishFrame can measure what the replays moved.
            OpenFrame();
            if (agrees)
            {
                // On first placement an agreeing body is snapped onto the server position, not
                // merely into its cell.
                if (firstPlacement) nudged = server;
                if (nudged == predicted.Position)
                    return;
                FillRecord(_nudgeRecord, in s, bas, in b, predicted, server, delta, error, slot);
                // The frame takes the host's state for everyone but the local body, which
                // FinishFrame moves to the nudged position before replaying.
                OverwriteWithServer(in s, bas, true);
                _nudgeTick = tick;
                _nudgeTo = nudged;
                _nudgeBlock = b;
                return;
            }
            _frameCorrected = true;
            Corrections++;
            LastCorrectionReason = Reason(predicted, in b, slot, error, Sim.Config);
            bool aliveFlipped = predicted.Alive != b.Alive;
            // Alive on both sides but with a different death count (or a different class on first
            // placement) means the body died and respawned between frames.
            bool newLife = b.Alive && !aliveFlipped
                && (firstPlacement ? predicted.ClassIndex != b.ClassIndex : Clamp65535(predicted.Deaths) != b.Deaths);
            bool life = aliveFlipped | firstPlacement | newLife;
            bool respawned = (aliveFlipped && b.Alive) | newLife;
            if (life)
            {
                LifeCorrections++;
                _frameLife = true;
            }
            else if (error > 0.01f)
            {
                PositionCorrections++;
                if (error > MaxCorrectionMetres) MaxCorrectionMetres = error;
                CorrectionError = delta;
                RecordPositionCorrection(in s, bas, in b, predicted, server, delta, error, slot);
                _framePositionBooked = true;
            }
            else
            {
                FillRecord(_frameRecord, in s, bas, in b, predicted, server, delta, error, slot);
                _frameRecordFilled = true;
                _frameWhy = LastCorrectionReason;
            }
            OverwriteWithServer(in s, bas, false);
            // Within 1 cm, the host-written position is replaced by the predicted one moved into
            // the host's cell, which keeps prediction's sub-cell detail.
            if (!life && error <= 0.01f)
                bas.Combatants[LocalId].Position = nudged;
            if (life)
            {
                CombatantState me = bas.Combatants[LocalId];
                // A death or respawn clears queued actions; a respawn also resets movement, weapon
                // timing and the ammo of slots not held. Other life changes only cancel the cook
                // and the tactical queue.
                if (aliveFlipped | respawned)
                {
                    ClearLocalLife(me, Sim.Config, respawned, slot);
                }
                else
                {
                    me.CookStart = -1f;
                    me.TacticalQueued = false;
                    me.TacticalQueuedTime = 0f;
                }
                // On respawn the crouch blend snaps to the host's stance instead of easing there.
                if (respawned && b.Crouched != me.IsCrouched)
                    me.CrouchBlend = b.Crouched ? 1f : 0f;
            }
            RollBackAndReplay(bas, tick, false);
        }

        /// <summary>
        /// Restores the base frame and steps every later predicted tick again with the stored
        /// commands; ticks with no stored command idle at the current view angles. Events are
        /// suppressed so re-simulated ticks raise none, and the earlier setting is restored
        /// afterwards. With othersAsDrawn, the other bodies are put back as they were captured
        /// before each step, so only the local body changes.
        /// </summary>
        void RollBackAndReplay(SimSnapshot bas, int t, bool othersAsDrawn)
        {
            SaveRosterIdentity();
            Sim.Restore(bas);
            // The identity saved before Restore is written back, so the frame's copy cannot
            // replace names, bot flags or teams.
            KeepRosterIdentity();
            ReapplyRequestedClass();
            ReapplyRequestedKits();
            bool suppressed = Sim.SuppressEvents;
            Sim.SuppressEvents = true;
            for (int tick = t + 1; tick <= _lastPredictedTick; tick++)
            {
                int i = Index(tick);
                if (othersAsDrawn) PutOthersBack(_ring[i], tick);
                InputCommand c;
                if (_pendingTick[i] == tick)
                {
                    c = _pending[i];
                }
                else
                {
                    CombatantState me = Sim.Combatants[LocalId];
                    c = InputCommand.Idle(tick, me.Yaw, me.Pitch);
                }
                StepLocal(in c);
            }
            Sim.SuppressEvents = suppressed;
        }

        /// <summary>
        /// Must run before StepLocal recaptures the slot, since the capture overwrites the frame
        /// being read from.
        /// </summary>
        void PutOthersBack(SimSnapshot was, int tick)
        {
            if (was == null || was.Tick != tick)
                return;
            int count = was.CombatantCount < Sim.Combatants.Count ? was.CombatantCount : Sim.Combatants.Count;
            for (int i = 0; i < count; i++)
                if (i != LocalId) was.Combatants[i].CopyTo(Sim.Combatants[i]);
            KeepRosterIdentity();
        }

        /// <summary>
        /// The arrays only grow, so _rosterCount, not their length, tells how many entries are
        /// valid.
        /// </summary>
        void SaveRosterIdentity()
        {
            int count = Sim.Combatants.Count;
            if (_rosterName.Length < count)
            {
                _rosterName = new string[count];
                _rosterIsBot = new bool[count];
                _rosterTeam = new int[count];
            }
            for (int i = 0; i < count; i++)
            {
                CombatantState c = Sim.Combatants[i];
                _rosterName[i] = c.Name;
                _rosterIsBot[i] = c.IsBot;
                _rosterTeam[i] = c.Team;
            }
            _rosterCount = count;
        }

        void KeepRosterIdentity()
        {
            int count = _rosterCount < Sim.Combatants.Count ? _rosterCount : Sim.Combatants.Count;
            for (int i = 0; i < count; i++)
            {
                CombatantState c = Sim.Combatants[i];
                c.Name = _rosterName[i];
                c.IsBot = _rosterIsBot[i];
                c.Team = _rosterTeam[i];
            }
        }

        /// <summary>
        /// Only the first reconcile in a frame records the starting state; later ones in the same
        /// frame leave it alone.
        /// </summary>
        void OpenFrame()
        {
            if (_frameOpen)
                return;
            _frameOpen = true;
            _frameLocalId = LocalId;
            CombatantState me = LocalId >= 0 && LocalId < Sim.Combatants.Count ? Sim.Combatants[LocalId] : null;
            _frameBefore = me != null ? me.Position : Vector3.Zero;
            _frameAliveBefore = me != null && me.Alive;
            _frameLife = false;
            _framePositionBooked = false;
            _frameCorrected = false;
            _frameRecordFilled = false;
        }

        // Applies a pending nudge, then books a replay that moved the live body as a correction.
        void FinishFrame()
        {
            if (!_frameOpen)
                return;
            _frameOpen = false;
            if (Sim == null || _ring == null || LocalId < 0 || LocalId >= Sim.Combatants.Count)
            {
                _nudgeTick = int.MinValue;
                return;
            }
            bool nudged = false;
            if (_nudgeTick != int.MinValue)
            {
                int tick = _nudgeTick;
                _nudgeTick = int.MinValue;
                SimSnapshot bas = _ring[Index(tick)];
                if (bas != null && bas.Tick == tick && LocalId < bas.CombatantCount)
                {
                    bas.Combatants[LocalId].Position = _nudgeTo;
                    QuantizationNudges++;
                    RollBackAndReplay(bas, tick, true);
                    WriteLocalHostOwnedFields(in _nudgeBlock);
                    nudged = true;
                }
            }
            // Nothing is booked after a life correction, after a position already booked in
            // Reconcile, while the body was dead before, or when the local id changed during the
            // frame.
            if (_frameLife || _framePositionBooked || !_frameAliveBefore || LocalId != _frameLocalId)
                return;
            CombatantState me = Sim.Combatants[LocalId];
            if (!me.Alive)
                return;
            // For example, a body at (3, 0, 0) before and (2.9, 0, 0) after gives moved (0.1, 0,
            // 0), a distance of 0.1 m.
            Vector3 moved = _frameBefore - me.Position;
            float distance = moved.Length();
            if (distance <= 0.01f)
                return;
            PositionCorrectionRecord record = nudged ? _nudgeRecord : _frameRecordFilled ? _frameRecord : null;
            string why = "replay:" + (nudged ? "nudge" : _frameWhy);
            // A replay after a counted disagreement is not counted twice; one that follows only a
            // nudge or nothing is counted here.
            if (!_frameCorrected) Corrections++;
            PositionCorrections++;
            if (distance > MaxCorrectionMetres) MaxCorrectionMetres = distance;
            CorrectionError = moved;
            LastCorrectionReason = why + " moved the body " + distance.ToString("0.###") + " m";
            if (record == null)
                return;
            // The filled record moves into the ring; the one it replaces becomes the next scratch record.
            PositionCorrectionSerial++;
            int at = (PositionCorrectionSerial - 1) % PositionCorrectionHistory;
            PositionCorrectionRecord spare = _positionCorrections[at];
            _positionCorrections[at] = record;
            if (nudged) _nudgeRecord = spare;
            else _frameRecord = spare;
            record.Serial = PositionCorrectionSerial;
            record.ErrorMetres = distance;
            record.Delta = moved;
            record.AlsoDisagreed = why;
        }

        /// <summary>
        /// On death this only clears queued inputs and aim; a respawn also resets movement, weapon
        /// timing, recoil and the view history. Every slot but heldSlot is refilled to a full
        /// magazine and the starting reserve; the held slot keeps whatever the overwrite left in
        /// it.
        /// </summary>
        public static void ClearLocalLife(CombatantState s, GameConfig cfg, bool respawned, int heldSlot)
        {
            s.CookStart = -1f;
            s.TacticalQueued = false;
            s.TacticalQueuedTime = 0f;
            s.FireQueued = false;
            s.FireQueuedTime = 0f;
            s.QueuedSlot = -1;
            s.QueuedSlotTime = 0f;
            s.ReloadQueued = false;
            s.ReloadQueuedTime = 0f;
            s.AdsBlend = 0f;
            if (!respawned)
                return;
            s.HasPendingAttach = false;
            s.Velocity = Vector3.Zero;
            s.CrouchBlend = 0f;
            s.SprintEndTime = -1000f;
            s.SprintOverCrouch = false;
            s.SprintStoodUp = false;
            s.LadderExitTick = -1000;
            s.MeleeCooldownEnd = 0f;
            s.NextFireTime = 0f;
            s.LastShotTime = -1000f;
            s.Bloom = 0f;
            s.RecoilIndex = 0;
            s.RecoilPitch = 0f;
            s.RecoilYaw = 0f;
            s.PrevYaw = s.Yaw;
            s.PrevPitch = s.Pitch;
            // A pending slot survives only while the weapon is swapping out.
            if (s.Phase != WeaponPhase.SwappingOut) s.PendingSlot = -1;
            for (int i = 0; i < s.Weapons.Length; i++)
            {
                if (i == heldSlot) continue;
                WeaponDef def = s.Def(cfg, i);
                s.Weapons[i].Rounds = def.MagSize;
                s.Weapons[i].Reserve = def.ReserveStart;
            }
        }

        /// <summary>
        /// Re-issued after each restore, until the restored body shows the requested class; then
        /// the request is dropped.
        /// </summary>
        void ReapplyRequestedClass()
        {
            if (Sim == null || LocalId < 0 || LocalId >= Sim.Combatants.Count)
                return;
            CombatantState me = Sim.Combatants[LocalId];
            if (RequestedClassIndex < 0)
            {
                me.PendingClassIndex = -1;
                return;
            }
            if (me.ClassIndex == RequestedClassIndex)
            {
                RequestedClassIndex = -1;
                me.PendingClassIndex = -1;
                return;
            }
            Sim.RequestClass(LocalId, RequestedClassIndex);
        }

        /// <summary>
        /// The requested table is dropped only when no class request is pending and both kits
        /// match; otherwise it is re-issued after each restore.
        /// </summary>
        void ReapplyRequestedKits()
        {
            if (Sim == null || LocalId < 0 || LocalId >= Sim.Combatants.Count)
                return;
            CombatantState me = Sim.Combatants[LocalId];
            if (!HasRequestedAttachTable)
            {
                me.HasPendingAttach = false;
                return;
            }
            if (RequestedClassIndex < 0 && KitsAre(me, Sim.Config, RequestedAttachTable))
            {
                HasRequestedAttachTable = false;
                RequestedAttachTable = 0;
                me.HasPendingAttach = false;
                return;
            }
            Sim.RequestAttachments(LocalId, RequestedAttachTable);
        }

        /// <summary>
        /// Checks slots 0 and 1 against the table's sanitised entry for the weapon in each slot. A
        /// null body, or one without two loadout entries, never matches.
        /// </summary>
        public static bool KitsAre(CombatantState s, GameConfig cfg, ulong table)
        {
            if (s == null || s.Loadout == null || s.Loadout.Length < 2)
                return false;
            for (int slot = 0; slot <= 1; slot++)
            {
                int weapon = s.Loadout[slot];
                if (s.Kit(cfg, slot) != AttachmentDefs.Sanitise(cfg, weapon, AttachmentDefs.Nibble(table, weapon)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the host's header and every listed body into the frame. Ids past the frame's
        /// count are skipped, and the local body is left out on the nudge path. Weapon phase is
        /// rewritten only when its timing disagrees; otherwise only the reload-stop flag is copied.
        /// </summary>
        void OverwriteWithServer(in Snapshot s, SimSnapshot into, bool keepLocalBody = false)
        {
            into.Tick = s.Tick;
            into.Time = s.Time;
            into.Mode = (MatchMode)s.Mode;
            into.MatchElapsed = s.MatchElapsed;
            into.MatchEnded = s.MatchEnded;
            into.WinnerId = s.WinnerId;
            into.WinnerTeam = s.WinnerTeam;
            into.TeamKills[0] = s.TeamKills0;
            into.TeamKills[1] = s.TeamKills1;
            for (int i = 0; i < s.CombatantCount; i++)
            {
                CombatantBlock block = s.Combatants[i];
                int id = block.Id;
                if (id >= into.CombatantCount) continue;
                if (keepLocalBody && id == LocalId) continue;
                CombatantState c = into.Combatants[id];
                int slotBefore = c.CurrentSlot;
                RemoteInterpolator.WriteInto(c, in block,
                    Sim.Config != null && Sim.Config.Weapons != null ? Sim.Config.Weapons.Length : 0, Sim.Config);
                RemoteInterpolator.WriteProtection(c, in block, into.Time,
                    Sim.Config != null ? Sim.Config.SpawnProtection : 0f);
                if (!RemoteInterpolator.PhaseAgrees(c, in block, into.Time, Sim.Dt))
                    RemoteInterpolator.WritePhase(c, in block, into.Time, Sim.Dt, slotBefore);
                else
                    c.ReloadStopRequested = block.ReloadStopRequested;
            }
            WriteProjectiles(in s, into.Projectiles);
            WriteDrops(in s, into.Drops, Sim.Config);
            WriteTags(in s, into.Tags);
            WriteStrikes(in s, into.Strikes, Sim.Strikes);
            if (LocalId >= 0 && LocalId < into.CombatantCount)
                WriteStreakHeader(into.Combatants[LocalId]);
        }

        /// <summary>
        /// A loadout shorter than three entries counts as agreeing.
        /// </summary>
        static bool LoadoutAgrees(CombatantState p, in CombatantBlock b)
        {
            if (p.Loadout == null || p.Loadout.Length < 3)
                return true;
            return p.Loadout[0] == b.WeaponOf(0)
                && p.Loadout[1] == b.WeaponOf(1)
                && p.Loadout[2] == b.WeaponOf(2);
        }

        /// <summary>
        /// Missing loadout or attachment data counts as agreeing.
        /// </summary>
        static bool KitsAgree(CombatantState p, in CombatantBlock b, GameConfig cfg)
        {
            if (p.Loadout == null || p.Loadout.Length < 2 || p.Attach == null || p.Attach.Length < 2)
                return true;
            return p.Kit(cfg, 0) == b.AttachOf(0)
                && p.Kit(cfg, 1) == b.AttachOf(1);
        }

        // The first disagreement between the predicted body and the host's, in words.
        static string Reason(CombatantState p, in CombatantBlock b, int slot, float error, GameConfig cfg)
        {
            if (error > 0.01f)
                return "position " + error.ToString("0.###") + " m";
            if (!LoadoutAgrees(p, in b))
                return "loadout " + p.Loadout[0] + "/" + p.Loadout[1] + "/" + p.Loadout[2]
                    + " vs " + b.WeaponOf(0) + "/" + b.WeaponOf(1) + "/" + b.WeaponOf(2);
            if (!KitsAgree(p, in b, cfg))
                return "attach " + p.Kit(cfg, 0) + "/" + p.Kit(cfg, 1)
                    + " vs " + b.AttachOf(0) + "/" + b.AttachOf(1);
            if (p.ClassIndex != b.ClassIndex)
                return "class " + p.ClassIndex + " vs " + b.ClassIndex;
            if (p.Alive != b.Alive)
                return "alive " + p.Alive + " vs " + b.Alive;
            if (Round(p.Armor) != b.Armor)
                return "armor " + Round(p.Armor) + " vs " + b.Armor;
            if (p.CurrentSlot != b.Slot)
                return "slot " + p.CurrentSlot + " vs " + b.Slot;
            if (Clamp255(p.Weapons[slot].Rounds) != b.Rounds)
                return "rounds " + p.Weapons[slot].Rounds + " vs " + b.Rounds;
            if (Clamp255(p.Weapons[slot].Reserve) != b.Reserve)
                return "reserve " + p.Weapons[slot].Reserve + " vs " + b.Reserve;
            if (Clamp65535(p.Kills) != b.Kills)
                return "kills " + p.Kills + " vs " + b.Kills;
            if (Clamp65535(p.Deaths) != b.Deaths)
                return "deaths " + p.Deaths + " vs " + b.Deaths;
            if (Clamp65535(p.Score) != b.Score)
                return "score " + p.Score + " vs " + b.Score;
            if (Clamp255(p.Assists) != b.Assists)
                return "assists " + p.Assists + " vs " + b.Assists;
            if (Clamp255(p.HeadshotKills) != b.HeadshotKills)
                return "headshot kills " + p.HeadshotKills + " vs " + b.HeadshotKills;
            if (Clamp255(p.GrenadeKills) != b.GrenadeKills)
                return "grenade kills " + p.GrenadeKills + " vs " + b.GrenadeKills;
            if (CombatantBlock.EquipmentOf(p) != b.Equipment)
                return "grenades " + p.Lethals + "+" + p.Tacticals + " vs " + b.Lethals + "+" + b.Tacticals;
            return "unknown";
        }

        /// <summary>
        /// Overwrites the oldest ring slot in place; it does not use the scratch swap that
        /// FinishFrame uses.
        /// </summary>
        void RecordPositionCorrection(in Snapshot s, SimSnapshot bas, in CombatantBlock b,
            CombatantState predicted, Vector3 server, Vector3 delta, float error, int slot)
        {
            PositionCorrectionSerial++;
            PositionCorrectionRecord record = _positionCorrections
                [(PositionCorrectionSerial - 1) % PositionCorrectionHistory];
            FillRecord(record, s, bas, b, predicted, server, delta, error, slot);
            record.Serial = PositionCorrectionSerial;
        }

        /// <summary>
        /// AheadTicks is how far prediction ran past the snapshot; for example, 620 predicted
        /// against tick 600 gives 20. AckLeadTicks is the acknowledged input tick minus the
        /// snapshot tick.
        /// </summary>
        void FillRecord(PositionCorrectionRecord r, in Snapshot s, SimSnapshot bas,
            in CombatantBlock b, CombatantState predicted, Vector3 server, Vector3 delta, float error,
            int slot)
        {
            int tick = s.Tick;
            r.Tick = tick;
            r.AheadTicks = _lastPredictedTick - tick;
            r.ErrorMetres = error;
            r.Delta = delta;
            r.Predicted = predicted.Position; r.Server = server;
            r.Velocity = predicted.Velocity;
            r.Grounded = predicted.Grounded;
            r.ServerGrounded = b.Grounded;
            r.CrouchBlend = predicted.CrouchBlend;
            r.ServerCrouched = b.Crouched;
            r.Sprinting = predicted.Sprinting;
            r.ServerSprinting = b.Sprinting;
            r.OnLadder = predicted.OnLadder;
            r.ServerOnLadder = b.OnLadder;
            r.AdsBlend = predicted.AdsBlend;
            r.Slot = predicted.CurrentSlot;
            int buffer = Index(tick);
            r.HadCommand = _pendingTick[buffer] == tick;
            r.Held = r.HadCommand ? _pending[buffer].Held : Buttons.None;
            r.Pressed = r.HadCommand ? _pending[buffer].Pressed : Buttons.None;
            r.AckLeadTicks = s.AckInputTick - tick;
            r.InputBufferDepth = s.InputBufferDepth;
            // A mismatch with no named cause at all reads "" rather than "unknown".
            string rest = Reason(predicted, b, slot, 0f, Sim.Config);
            r.AlsoDisagreed = rest == "unknown" ? "" : rest;
            // The nearest other live body in the predicted frame.
            r.NearestId = -1;
            r.NearestMetres = -1f;
            r.NearestIsBot = false;
            for (int i = 0; i < bas.CombatantCount; i++)
            {
                if (i == LocalId) continue;
                CombatantState o = bas.Combatants[i];
                if (!o.Alive || !o.Present) continue;
                float d = Vector3.Distance(o.Position, predicted.Position);
                if (r.NearestId < 0 || d < r.NearestMetres)
                {
                    r.NearestId = i; r.NearestMetres = d;
                    r.NearestIsBot = o.IsBot;
                }
            }
            // The nearest other live body in the host's snapshot.
            r.NearestServerId = -1;
            r.NearestServerMetres = -1f;
            r.NearestServerIsBot = false;
            for (int i = 0; i < s.CombatantCount; i++)
            {
                CombatantBlock o = s.Combatants[i];
                if (o.Id == LocalId || !o.Alive || !o.Present) continue;
                Vector3 p = new Vector3(Quantize.Position(o.X), Quantize.Position(o.Y), Quantize.Position(o.Z));
                float d = Vector3.Distance(p, server);
                if (r.NearestServerId < 0 || d < r.NearestServerMetres)
                {
                    r.NearestServerId = o.Id; r.NearestServerMetres = d;
                    // The bot flag comes from the local roster, not from the snapshot block.
                    r.NearestServerIsBot = Sim != null && o.Id < Sim.Combatants.Count && Sim.Combatants[o.Id].IsBot;
                }
            }
        }

        /// <summary>
        /// Saturates to the ushort range; for example, 70000 becomes 65535 and -3 becomes 0.
        /// </summary>
        static ushort Clamp65535(int v)
        {
            if (v < 0) v = 0;
            if (v > 65535) v = 65535;
            return (ushort)v;
        }

        /// <summary>
        /// System.Math.Round rounds halves to even, so armor 2.5 compares as 2 and 3.5 as 4, before
        /// clamping to 0..255.
        /// </summary>
        static byte Round(float v)
        {
            int r = (int)System.Math.Round(v);
            if (r < 0) r = 0;
            if (r > 255) r = 255;
            return (byte)r;
        }

        static byte Clamp255(int v)
        {
            if (v < 0) v = 0;
            if (v > 255) v = 255;
            return (byte)v;
        }

        /// <summary>
        /// Keeps negative ticks in range: tick -1 gives -1 % 160 = -1, so the index is 159, and
        /// tick 321 gives 1.
        /// </summary>
        static int Index(int tick)
        {
            int i = tick % RingCapacity;
            return i >= 0 ? i : i + RingCapacity;
        }

        /// <summary>
        /// Returns the object stored in the ring, not a copy, so later captures into the same slot
        /// change what the caller holds. It is null when that tick is no longer or not yet
        /// predicted.
        /// </summary>
        public CombatantState PredictedAt(int tick)
        {
            if (_ring == null || LocalId < 0)
                return null;
            SimSnapshot was = _ring[Index(tick)];
            if (was == null || was.Tick != tick || LocalId >= was.CombatantCount)
                return null;
            return was.Combatants[LocalId];
        }
    }
}
