/*
 * Implements ILobbySource with seats held in memory and filled from fixed tables, so lobby screens
 * can be drawn and tested without a network session. Every constructor and Stress lead to the
 * private constructor. It picks either the four-seat tables or the twelve-seat stress tables, sets
 * the local seat, and fills in default rules. Seat edits go through EditLocal, which writes the
 * edited seat back into the list and raises Changed. StartCount, LeaveCount and SettingsUpdates
 * count calls, so a test can check what a screen asked for.
 */
using System;
using System.Collections.Generic;
using Solrivio.Game.Net;
using Solrivio.Sim.Net;

namespace Solrivio.Game
{
    /// <summary>
    /// Lobby source with fixed seats, for screens and layout tests.
    /// </summary>
    public sealed class FakeLobbySource : ILobbySource
    {
        /// <summary>
        /// Raised by EditLocal, StartMatch and Leave. A host settings change is announced only
        /// through the class edit at the end of UpdateHostSettings.
        /// </summary>
        public event Action Changed;

        public bool IsStress { get; private set; }
        public bool IsHost { get; private set; }

        /// <summary>
        /// Capacity is the stress count, the larger of the two tables.
        /// </summary>
        readonly List<NetSession.LobbySeat> _seats = new List<NetSession.LobbySeat>(StressSeatCount);
        public IReadOnlyList<NetSession.LobbySeat> Seats { get { return _seats; } }

        public int LocalSeatId { get; private set; }
        public int Bots { get; private set; }
        public string Map { get; private set; }
        public string Mode { get; private set; }
        public LobbyRules Rules { get; private set; }
        public bool Started { get; private set; }
        public string Status { get; private set; }

        public bool AllReady
        {
            get
            {
                // Bots and the host seat are skipped, so only human guests can hold the lobby
                // back, and an empty list counts as ready. In the normal table seats 2 and 3 are
                // not ready, so this returns false.
                for (var i = 0; i < _seats.Count; i++)
                    if (!_seats[i].IsBot && !_seats[i].IsHost && !_seats[i].Ready) return false;
                return true;
            }
        }

        public bool LocalReady
        {
            // A host is ready by being there, so its own screen is never gated on the toggle.
            get { return IsHost || (LocalSeatId >= 0 && LocalSeatId < _seats.Count && _seats[LocalSeatId].Ready); }
        }

        public int StartCount { get; private set; }
        public int LeaveCount { get; private set; }
        public int SettingsUpdates { get; private set; }

        public void SetReady(bool ready)
        {
            // A host's readiness comes from LocalReady, so its toggle is ignored.
            if (IsHost) return;
            EditLocal(s => { s.Ready = ready; return s; });
        }

        public void RequestClass(int classIndex)
        {
            EditLocal(s => { s.ClassIndex = MatchSettings.SanitiseClass(classIndex); return s; });
        }

        /// <summary>A team pick. Locked once the match is started.</summary>
        public void RequestTeam(int team)
        {
            if (Started) return;
            // Clamps the team into -1..1, so 5 becomes 1 and -4 becomes -1.
            EditLocal(s => { s.Team = team < -1 ? -1 : team > 1 ? 1 : team; return s; });
        }

        public void UpdateHostSettings(string map, string mode, int bots, int classIndex)
        {
            if (!IsHost) return;
            Map = MatchSettings.SanitiseMap(map);
            Mode = MatchSettings.SanitiseMode(mode);
            // Negative bot counts become zero. No upper bound is applied here.
            Bots = bots < 0 ? 0 : bots;
            SettingsUpdates++;
            // RequestClass sanitises the class and raises Changed. That one event also covers the
            // map, mode and bot changes above.
            RequestClass(classIndex);
        }

        /// <summary>Four seats, seen as a guest.</summary>
        public FakeLobbySource() : this(false) { }

        public FakeLobbySource(bool asHost) : this(asHost, false) { }

        /// <summary>
        /// The stress form of the fake: twelve seats with long names.
        /// </summary>
        public static FakeLobbySource Stress(bool asHost)
        {
            return new FakeLobbySource(asHost, true);
        }

        public const int SeatCount = 4;
        public const int GuestSeat = 3;
        public const int BotCount = 8;
        public const int StressSeatCount = 12;
        public const int StressGuestSeat = 6;

        FakeLobbySource(bool asHost, bool stress)
        {
            IsStress = stress;
            IsHost = asHost;
            // The host always sits at seat 0, the only seat marked IsHost. A guest sits at seat 3
            // in the normal table or seat 6 in the stress table.
            LocalSeatId = asHost ? 0 : stress ? StressGuestSeat : GuestSeat;
            var names = stress ? StressNames : Names;
            var teams = stress ? StressTeams : Teams;
            var pings = stress ? StressPings : Pings;
            var readies = stress ? StressReadies : Readies;
            // The names table sets the seat count. The team, ping, ready and class tables are read
            // with the same index, so each must be at least as long.
            for (var i = 0; i < names.Length; i++)
            {
                var seat = new NetSession.LobbySeat();
                seat.Id = -1;
                seat.Name = names[i];
                seat.Team = teams[i];
                // Keeps the class index within 0..6. Stress seats cycle through the classes with i
                // % 7, so seat 8 gets class 1.
                seat.ClassIndex = stress ? i % 7 : Classes[i] % 7;
                seat.IsBot = false;
                seat.Ready = readies[i];
                seat.PingMs = pings[i];
                seat.IsHost = i == 0;
                _seats.Add(seat);
            }
            Map = "Rust";
            Mode = "TDM";
            // The stress lobby has no bots.
            Bots = stress ? 0 : BotCount;
            var rules = new LobbyRules();
            rules.Difficulty = 1;
            rules.TimeLimitSeconds = 600;
            rules.KillLimit = 30;
            rules.TeamKillLimit = 75;
            rules.FriendlyFire = false;
            rules.ConfirmLimit = 65;
            rules.RegenOff = false;
            rules.HardcoreHud = false;
            rules.BotGrenadesOff = false;
            rules.RespawnDelayTenths = 25;
            rules.MaxHealth = 100;
            rules.SpawnProtectionTenths = 10;
            rules.BotAggression = 0;
            rules.BotClassMask = BotOptions.AllClasses;
            rules.Preset = 0;
            Rules = rules;
            Status = asHost ? "hosting on 192.0.2.10:7777" : "waiting for the host to start";
        }

        /// <summary>Fixed addresses, shown on the host or the guest side.</summary>
        public string LanAddress { get { return IsHost ? "192.0.2.10:7777" : ""; } }
        /// <summary>
        /// Each address is empty on the side it does not apply to.
        /// </summary>
        public string PublicAddress { get { return IsHost ? "198.51.100.7:7777" : ""; } }
        public string JoinedAddress { get { return IsHost ? "" : "203.0.113.24:7777"; } }

        public void StartMatch()
        {
            // Guests cannot start, and nothing is counted or raised for them.
            if (!IsHost) return;
            Started = true;
            StartCount++;
            Status = "starting";
            Raise();
        }

        public void Leave()
        {
            // Leave is counted on either side and changes only the status.
            LeaveCount++;
            Status = "left the lobby";
            Raise();
        }

        void EditLocal(Func<NetSession.LobbySeat, NetSession.LobbySeat> edit)
        {
            // A local seat outside the list makes the edit a silent no-op with no event.
            if (LocalSeatId < 0 || LocalSeatId >= _seats.Count) return;
            _seats[LocalSeatId] = edit(_seats[LocalSeatId]);
            Raise();
        }

        void Raise()
        {
            var handler = Changed;
            if (handler != null) handler();
        }

        static readonly string[] Names = { "NightOwl", "IronSights", "Cascade_Runner", "CrateHopper" };
        static readonly int[] Teams = { 0, 0, -1, 1 };
        static readonly int[] Pings = { 0, 23, 41, 35 };
        static readonly bool[] Readies = { true, true, false, false };
        static readonly int[] Classes = { 1, 5, 2, 6 };

        /// <summary>
        /// The stress table: twelve names of the longest shapes.
        /// </summary>
        static readonly string[] StressNames =
        {
            "NightOwl_Sniper1", "Cascade_Runner02", "IronSights_Mike3", "BoxBreaker_Alpha",
            "Quiet_Footsteps4", "LongShotLarry_05", "WWWWWWWWWWWWWWWW", "CrateHopper_2026",
            "Tango_Down_Delta", "ReloadCancel_Pro", "FlashbangFrank07", "MantleMaster_888",
        };
        static readonly int[] StressTeams =
        {
            0, 1, 0, 1,
            0, 1, 1, 0,
            -1, 1, 0, -1,
        };
        static readonly int[] StressPings = { 0, 23, 41, 12, 87, 148, 35, 64, 19, 102, 55, 71 };
        /// <summary>
        /// Seats 2, 5, 6 and 9 are not ready here. So AllReady is false, and a guest at seat 6
        /// starts with LocalReady false.
        /// </summary>
        static readonly bool[] StressReadies = { true, true, false, true, true, false, false, true, true, false, true, true };

    }
}
