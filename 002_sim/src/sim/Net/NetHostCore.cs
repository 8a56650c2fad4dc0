/*
 * Runs the server side of an online match with no presentation. Channel callbacks decode each
 * packet by its first byte into joins, ready changes, inputs or leaves. A join must pass the
 * protocol, key and capacity checks before a Remote is created, and it is seated as a combatant
 * when a sim is attached. Client commands are stored in a ring indexed by tick that
 * GatherRemoteCommands drains once per tick, and SendSnapshots encodes one shared snapshot and
 * re-addresses it per client. AttachSim and DetachSim bracket each match: attaching bumps Epoch,
 * clears every ring and reseats all remotes.
 */
using System;
using System.Collections.Generic;

namespace Solrivio.Sim.Net
{
    /// <summary>
    /// The headless half of the online host: admits joins, keeps the lobby, seats remote players
    /// in the authoritative sim, holds their commands until their tick comes, and sends every
    /// client its own snapshot. No rendering, no input device, no sound.
    /// </summary>
    public sealed class NetHostCore
    {
        /// <summary>
        /// A join whose version differs in any way is refused with a message naming both numbers.
        /// </summary>
        public const byte ProtocolVersion = 8;
        /// <summary>
        /// Commands are kept for up to this many ticks past Sim.Tick; slot = tick mod 160.
        /// </summary>
        public const int RingCapacity = 160;
        // A missing command repeats the last one taken, without its edges, for at most this many ticks.
        public const int CarryTicks = 64;

        public Sim Sim { get; private set; }
        public readonly INetChannel Channel;
        /// <summary>
        /// Bumped on each AttachSim and wraps 255 to 0 as a byte. Inputs carrying another epoch are
        /// dropped.
        /// </summary>
        public byte Epoch;

        // What the Welcome and the lobby tell every client.
        public uint Seed;
        public string Map = "";
        public byte Mode;
        public byte BotCount;
        public string ConfigJson = "";
        public byte ServerFlags;
        public string ServerName = "";
        public string NextMap = "";
        public byte NextMode;
        public ushort IntermissionSeconds;
        /// <summary>
        /// Includes the host when HostPlays: a cap of 4 with the host playing admits 3 clients.
        /// </summary>
        public int HumanCap = 4;
        public string JoinKey = "";
        public LobbyRules Rules;
        public bool Started;

        // The host's own seat in the lobby; a dedicated host has none.
        public bool HostPlays = true;
        public string HostName = "Host";
        public int HostTeam = -1;
        public int HostClassIndex;

        // Doctor state.
        public int MalformedPackets;
        public int SnapshotsSent;

        // (peer, combatant id, name) as a client is admitted, and as it goes.
        public event Action<int, int, string> Joined;
        public event Action<int, int, string> Left;
        public event Action LobbyChanged;

        /// <summary>
        /// One admitted client. Id is its lobby and combatant id, and Seated is true only while it
        /// has a combatant in the current sim.
        /// </summary>
        sealed class Remote
        {
            public int Peer;
            public int Id;
            public string Name;
            public int Team;
            public int ClassIndex;
            public bool Ready;
            public byte PingMs4;
            public bool Seated;
            public readonly InputCommand[] Commands = new InputCommand[RingCapacity];
            /// <summary>
            /// Stamps which tick each Commands slot holds; int.MinValue marks it empty, so an entry
            /// left from 160 ticks earlier is never taken for the current tick.
            /// </summary>
            public readonly int[] CommandTick = NewTicks();
            /// <summary>
            /// The highest tick this client has sent, echoed back as AckInputTick.
            /// </summary>
            public int NewestTick = -1;
            /// <summary>
            /// The last command actually taken from the ring; carried repeats are not written back
            /// here.
            /// </summary>
            public InputCommand Last;
            public bool HasLast;
        }

        readonly List<Remote> _remotes = new List<Remote>();
        /// <summary>
        /// Shared by every outgoing message and reset before each write.
        /// </summary>
        readonly NetWriter _writer = new NetWriter(1400);
        readonly NetReader _reader = new NetReader();
        readonly SnapshotEncoder _encoder = new SnapshotEncoder();
        /// <summary>
        /// Reused across sends and cleared on each AttachSim.
        /// </summary>
        Snapshot _snap;
        /// <summary>
        /// Keeps Attach and Detach from subscribing or unsubscribing twice.
        /// </summary>
        bool _attached;

        public NetHostCore(INetChannel channel)
        {
            Channel = channel;
            Attach();
        }

        public int RemoteCount => _remotes.Count;

        // The humans in the match: the clients and, unless dedicated, the host.
        public int HumanCount => _remotes.Count + (HostPlays ? 1 : 0);

        /// <summary>
        /// Strict less-than: 2 clients plus the host is 3 &lt; 4, so there is room; 3 clients plus
        /// the host is not.
        /// </summary>
        public static bool HasRoomForHuman(int clients, int humanCap, bool hostPlays)
            => clients + (hostPlays ? 1 : 0) < humanCap;

        public static string FullReason(int humanCap)
            => "the server is full (" + humanCap + " players)";

        public static bool KeyMatches(string hostKey, string joinKey)
            => JoinRequest.KeyAccepted(hostKey, joinKey);

        public void Attach()
        {
            if (_attached || Channel == null)
                return;
            Channel.Received += OnReceived;
            Channel.PeerLeft += OnPeerLeft;
            _attached = true;
        }

        public void Detach()
        {
            if (!_attached || Channel == null)
                return;
            Channel.Received -= OnReceived;
            Channel.PeerLeft -= OnPeerLeft;
            _attached = false;
        }

        public void Poll()
        {
            if (Channel != null) Channel.Poll();
        }

        /// A new match sim: a new epoch, every client seated in it and welcomed.
        public void AttachSim(Sim sim)
        {
            if (sim == null)
                return;
            Sim = sim;
            Epoch++;
            _encoder.DroppedEvents = 0;
            _snap = default;
            // All ids are cleared before any reseat, so Seat's RemoteById check can't see a
            // previous match's id and pass over a free seat.
            for (int i = 0; i < _remotes.Count; i++) _remotes[i].Id = -1;
            for (int i = 0; i < _remotes.Count; i++)
            {
                Remote r = _remotes[i];
                r.Seated = false;
                // Commands buffered against the old sim's ticks are discarded.
                ResetCommands(r);
                Seat(r);
            }
            // Welcomes go to seated clients only; the lobby goes to every client.
            SendWelcomes();
            SendLobby();
        }

        /// The match scene is gone: the clients wait in the lobby for the next one.
        public void DetachSim(Sim sim)
        {
            // Ignores a sim that is not the one attached.
            if (sim == null || Sim != sim)
                return;
            Sim = null;
            for (int i = 0; i < _remotes.Count; i++)
            {
                _remotes[i].Seated = false;
                ResetCommands(_remotes[i]);
            }
        }

        /// Writes each seated client's command for this tick over the caller's list.
        public void GatherRemoteCommands(List<InputCommand> commands, int tick)
        {
            if (Sim == null || commands == null)
                return;
            for (int i = 0; i < _remotes.Count; i++)
            {
                Remote r = _remotes[i];
                if (!r.Seated || r.Id < 0 || r.Id >= commands.Count || r.Id >= Sim.Combatants.Count)
                    continue;
                int at = Index(tick);
                InputCommand c;
                // A slot is taken only if it is stamped with this exact tick, and it is cleared
                // once used.
                if (r.CommandTick[at] == tick)
                {
                    c = r.Commands[at];
                    r.CommandTick[at] = int.MinValue;
                    r.Last = c;
                    r.HasLast = true;
                }
                else if (r.HasLast && tick - r.Last.Tick <= CarryTicks)
                {
                    c = r.Last;
                    c.Pressed = Buttons.None;
                    c.FireSubTick = 0;
                    c.WeaponSlot = 0;
                    c.Scroll = 0;
                }
                else
                {
                    // With nothing to carry, the seat idles but keeps its current view, so the
                    // camera doesn't snap.
                    CombatantState s = Sim.Combatants[r.Id];
                    c = InputCommand.Idle(tick, s.Yaw, s.Pitch);
                }
                // The command's tick is forced to the tick being gathered, whichever source it
                // came from.
                c.Tick = tick;
                commands[r.Id] = c;
            }
        }

        /// One snapshot of the sim's tick to each seated client, with its own header.
        public void SendSnapshots()
        {
            if (Sim == null || Channel == null)
                return;
            // Collect and Fill run once per call; only the recipient header changes per client.
            _encoder.Collect(Sim);
            _encoder.Fill(Sim, ref _snap, Epoch);
            for (int i = 0; i < _remotes.Count; i++)
            {
                Remote r = _remotes[i];
                if (!r.Seated)
                    continue;
                _snap.SetRecipient(Sim, r.Id);
                _snap.AckInputTick = r.NewestTick;
                int waiting = 0;
                // Counts the commands held for ticks still ahead of the sim, clamped to 255 for
                // the byte field.
                for (int k = 0; k < RingCapacity; k++)
                    if (r.CommandTick[k] != int.MinValue && r.CommandTick[k] > Sim.Tick) waiting++;
                _snap.InputBufferDepth = (byte)(waiting > 255 ? 255 : waiting);
                _writer.Reset();
                _snap.Write(_writer);
                // Snapshots pass false as the last argument; welcomes, lobbies and refusals pass
                // true.
                Channel.Send(r.Peer, _writer.Buffer, _writer.Length, false);
                SnapshotsSent++;
            }
        }

        /// <summary>
        /// Only sends the reason; the peer is not recorded or removed here.
        /// </summary>
        public void Refuse(int peer, string reason)
        {
            if (Channel == null)
                return;
            _writer.Reset();
            new Refused { Reason = reason ?? "" }.Write(_writer);
            Channel.Send(peer, _writer.Buffer, _writer.Length, true);
        }

        /// The lobby as one reader sees it.
        public LobbyState LobbyFor(int yourId)
        {
            return new LobbyState
            {
                Epoch = Epoch,
                YourId = yourId < 0 || yourId > 254 ? LobbyState.UnknownSeat : (byte)yourId,
                Map = Map,
                Mode = Mode,
                BotCount = BotCount,
                Rules = Rules,
                Started = Started,
                Entries = LobbyEntries(),
            };
        }

        /// Every seat: from the sim during a match, else the host, the clients and the bots to come.
        public LobbyEntry[] LobbyEntries()
        {
            List<LobbyEntry> entries = new List<LobbyEntry>();
            // During a match the seats come from the sim. A present non-bot with no Remote is the
            // host's seat, and only clients can show as not ready.
            if (Sim != null)
            {
                for (int i = 0; i < Sim.Combatants.Count; i++)
                {
                    CombatantState c = Sim.Combatants[i];
                    if (!c.Present) continue;
                    Remote r = RemoteById(c.Id);
                    entries.Add(new LobbyEntry
                    {
                        Id = (byte)c.Id, Name = c.Name, Team = (sbyte)c.Team, ClassIndex = Byte(c.ClassIndex),
                        IsBot = c.IsBot, Ready = r == null || r.Ready, IsHost = r == null && !c.IsBot,
                        PingMs4 = r != null ? r.PingMs4 : (byte)0,
                    });
                }
                return entries.ToArray();
            }
            if (HostPlays)
                entries.Add(new LobbyEntry
                {
                    Id = 0, Name = HostName, Team = (sbyte)HostTeam, ClassIndex = Byte(HostClassIndex),
                    Ready = true, IsHost = true,
                });
            // Bot ids follow the highest client id: with the host at 0 and clients at 1 and 3, two
            // bots get 4 and 5.
            int next = HostPlays ? 1 : 0;
            for (int i = 0; i < _remotes.Count; i++)
            {
                Remote r = _remotes[i];
                entries.Add(new LobbyEntry
                {
                    Id = (byte)r.Id, Name = r.Name, Team = (sbyte)r.Team, ClassIndex = Byte(r.ClassIndex),
                    Ready = r.Ready, PingMs4 = r.PingMs4,
                });
                if (r.Id >= next) next = r.Id + 1;
            }
            // Bots alternate teams 0 and 1 in team modes and have no team otherwise.
            for (int i = 0; i < BotCount; i++)
                entries.Add(new LobbyEntry
                {
                    Id = Byte(next + i), Name = "Bot " + (i + 1), Team = (sbyte)(IsTeamMode(Mode) ? i % 2 : -1),
                    IsBot = true, Ready = true,
                });
            return entries.ToArray();
        }

        /// The lobby to each client, its own seat marked.
        public void SendLobby()
        {
            if (Channel != null)
            {
                for (int i = 0; i < _remotes.Count; i++)
                {
                    _writer.Reset();
                    LobbyFor(_remotes[i].Id).Write(_writer);
                    Channel.Send(_remotes[i].Peer, _writer.Buffer, _writer.Length, true);
                }
            }
            // Raised even with no channel, so local listeners still see the change.
            LobbyChanged?.Invoke();
        }

        /// A Welcome to every seated client, so each learns the roster as it stands.
        public void SendWelcomes()
        {
            if (Sim == null || Channel == null)
                return;
            for (int i = 0; i < _remotes.Count; i++)
                if (_remotes[i].Seated) SendWelcome(_remotes[i]);
        }

        void SendWelcome(Remote r)
        {
            // Every seat is listed, including absent ones, with its Present flag.
            RosterEntry[] roster = new RosterEntry[Sim.Combatants.Count];
            for (int i = 0; i < roster.Length; i++)
            {
                CombatantState c = Sim.Combatants[i];
                roster[i] = new RosterEntry
                {
                    Id = (byte)c.Id, Name = c.Name, Team = (sbyte)c.Team, ClassIndex = Byte(c.ClassIndex),
                    IsBot = c.IsBot, Present = c.Present,
                };
            }
            Welcome w = new Welcome
            {
                AssignedId = (byte)r.Id,
                Epoch = Epoch,
                Map = Map,
                Seed = Seed,
                Mode = (byte)Sim.Match.Mode,
                ServerTick = Sim.Tick,
                ServerTime = Sim.Time,
                BotCount = BotCount,
                Roster = roster,
                ServerFlags = ServerFlags,
                ConfigJson = ConfigJson,
                ServerName = ServerName,
                NextMap = NextMap,
                NextMode = NextMode,
                IntermissionSeconds = IntermissionSeconds,
                HumanCap = Byte(HumanCap),
            };
            _writer.Reset();
            w.Write(_writer);
            Channel.Send(r.Peer, _writer.Buffer, _writer.Length, true);
        }

        void OnReceived(int peer, byte[] data, int length)
        {
            try
            {
                _reader.Reset(data, length);
                // The first byte selects the message; each Read consumes the rest from the shared
                // reader.
                switch ((MessageKind)_reader.ReadByte())
                {
                    case MessageKind.Join:
                        OnJoin(peer, JoinRequest.Read(_reader));
                        break;
                    case MessageKind.Ready:
                        OnReady(peer, Ready.Read(_reader));
                        break;
                    case MessageKind.ClientInput:
                        OnInput(peer, ClientInput.Read(_reader));
                        break;
                    case MessageKind.Leave:
                        Remove(peer);
                        break;
                    default:
                        MalformedPackets++;
                        break;
                }
            }
            catch (Exception)
            {
                MalformedPackets++;
            }
        }

        void OnPeerLeft(int peer) => Remove(peer);

        void OnJoin(int peer, JoinRequest join)
        {
            Remote known = RemoteByPeer(peer);
            // A peer already admitted gets its welcome and lobby again instead of a second seat.
            if (known != null)
            {
                // A repeated Join is answered again, nothing more.
                if (known.Seated) SendWelcome(known);
                SendLobby();
                return;
            }
            // Checks run in order: protocol version, then join key, then room.
            if (join.ProtocolVersion != ProtocolVersion)
            {
                Refuse(peer, "protocol " + join.ProtocolVersion + " but this host speaks " + ProtocolVersion
                    + " - both sides need the same build");
                return;
            }
            if (!KeyMatches(JoinKey, join.JoinKey))
            {
                Refuse(peer, JoinRequest.WrongKeyReason);
                return;
            }
            if (!HasRoomForHuman(_remotes.Count, HumanCap, HostPlays))
            {
                Refuse(peer, FullReason(HumanCap));
                return;
            }
            // The requested team is kept as sent until Seat corrects it.
            Remote r = new Remote
            {
                Peer = peer,
                Name = string.IsNullOrEmpty(join.Name) ? "Player" : join.Name,
                Team = join.Team,
                ClassIndex = join.ClassIndex,
                Id = FreeLobbyId(),
            };
            _remotes.Add(r);
            // With no sim, the client waits unseated in the lobby until AttachSim seats it.
            if (Sim != null)
            {
                Seat(r);
                // Runs after Seat so that r.Id is already the combatant id.
                if (join.HasAttachTable) Sim.RequestAttachments(r.Id, join.AttachTable);
                SendWelcomes();
            }
            Joined?.Invoke(peer, r.Id, r.Name);
            SendLobby();
        }

        void OnReady(int peer, Ready ready)
        {
            Remote r = RemoteByPeer(peer);
            if (r == null)
                return;
            // The class is stored even in the lobby, and the next Seat uses it.
            r.Ready = ready.IsReady;
            r.ClassIndex = ready.ClassIndex;
            if (Sim != null && r.Seated)
            {
                Sim.RequestClass(r.Id, ready.ClassIndex);
                if (ready.HasAttachTable) Sim.RequestAttachments(r.Id, ready.AttachTable);
            }
            SendLobby();
        }

        void OnInput(int peer, ClientInput input)
        {
            Remote r = RemoteByPeer(peer);
            // Input is ignored from an unknown peer, an unseated one, or an older epoch.
            if (r == null || !r.Seated || Sim == null || input.Epoch != Epoch)
                return;
            r.PingMs4 = input.RttMs4;
            if (r.Id < Sim.Combatants.Count) Sim.Combatants[r.Id].PingMs4 = input.RttMs4;
            for (int i = 0; i < input.Count; i++)
            {
                WireCommand wire = input.At(i);
                int tick = wire.Tick;
                // NewestTick rises before the range filter, so ticks that are thrown away are
                // still acknowledged.
                if (tick > r.NewestTick) r.NewestTick = tick;
                // A tick already run, or one too far ahead for the ring, is not held.
                if (tick <= Sim.Tick || tick > Sim.Tick + RingCapacity)
                    continue;
                // With Sim.Tick 500, ticks 501..660 are kept. 660 shares slot 20 with 500, but 500
                // has already been run.
                int at = Index(tick);
                r.Commands[at] = wire.ToCommand();
                r.CommandTick[at] = tick;
            }
        }

        void Remove(int peer)
        {
            Remote r = RemoteByPeer(peer);
            if (r == null)
                return;
            _remotes.Remove(r);
            if (Sim != null && r.Seated)
            {
                // The combatant is marked absent, not removed, so Seat can hand that seat to a
                // later client.
                Sim.SetPresent(r.Id, false);
                SendWelcomes();
            }
            Left?.Invoke(peer, r.Id, r.Name);
            SendLobby();
        }

        // Into the sim: a seat a human left, else a new one at the roster's end.
        void Seat(Remote r)
        {
            int id = -1;
            for (int i = 0; i < Sim.Combatants.Count; i++)
            {
                CombatantState c = Sim.Combatants[i];
                // A seat can be reused if it is absent, not a bot, and not claimed by any remote.
                // If none is found, id stays -1.
                if (!c.Present && !c.IsBot && RemoteById(i) == null) { id = i; break; }
            }
            int team = r.Team;
            if (IsTeamMode((byte)Sim.Match.Mode))
            {
                // In team modes a team other than 0 or 1 goes to the smaller team; otherwise there
                // is no team.
                if (team != 0 && team != 1) team = SmallerTeam();
            }
            else
            {
                team = -1;
            }
            r.Team = team;
            CombatantState s = Sim.AddCombatant(r.Name, false, team, r.ClassIndex, id);
            r.Id = s.Id;
            r.Seated = true;
        }

        int SmallerTeam()
        {
            int a = 0, b = 0;
            for (int i = 0; i < Sim.Combatants.Count; i++)
            {
                CombatantState c = Sim.Combatants[i];
                if (!c.Present) continue;
                if (c.Team == 0) a++;
                else if (c.Team == 1) b++;
            }
            // Ties go to team 0.
            return b < a ? 1 : 0;
        }

        int FreeLobbyId()
        {
            // The lowest id no remote holds, starting at 1 when the host plays: with remotes at 1
            // and 2 the result is 3, and 1 again once that one leaves.
            for (int id = HostPlays ? 1 : 0; ; id++)
                if (RemoteById(id) == null) return id;
        }

        Remote RemoteByPeer(int peer)
        {
            for (int i = 0; i < _remotes.Count; i++)
                if (_remotes[i].Peer == peer) return _remotes[i];
            return null;
        }

        Remote RemoteById(int id)
        {
            for (int i = 0; i < _remotes.Count; i++)
                if (_remotes[i].Id == id) return _remotes[i];
            return null;
        }

        /// The peer that owns a combatant, or -1 for the host's own and the bots.
        public int PeerOf(int id)
        {
            Remote r = RemoteById(id);
            return r != null ? r.Peer : -1;
        }

        static void ResetCommands(Remote r)
        {
            for (int i = 0; i < RingCapacity; i++) r.CommandTick[i] = int.MinValue;
            r.NewestTick = -1;
            r.HasLast = false;
        }

        static int[] NewTicks()
        {
            int[] ticks = new int[RingCapacity];
            for (int i = 0; i < ticks.Length; i++) ticks[i] = int.MinValue;
            return ticks;
        }

        static bool IsTeamMode(byte mode)
            => (MatchMode)mode == MatchMode.TeamDeathmatch || (MatchMode)mode == MatchMode.KillConfirmed;

        /// <summary>
        /// Clamps to 0..255 instead of wrapping.
        /// </summary>
        static byte Byte(int v) => v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;

        static int Index(int tick)
        {
            // C# % keeps the sign, so -1 gives -1, which is shifted to 159.
            int i = tick % RingCapacity;
            return i >= 0 ? i : i + RingCapacity;
        }
    }
}
