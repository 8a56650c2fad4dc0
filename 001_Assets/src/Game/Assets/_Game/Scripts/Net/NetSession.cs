using System;
using Solrivio.Sim;
using Solrivio.Sim.Net;

namespace Solrivio.Game.Net
{
    /// The process's network session: its role (none, host, client), the
    /// cores that move commands and snapshots, and the seed and config every
    /// sim of the session is built from. With no session (Role None) a runner
    /// plays offline: it is not pumped, owns its sim and seeds it afresh.
    public static partial class NetSession
    {
        /// One seat of a lobby's roster as the lobby page shows it.
        public struct LobbySeat
        {
            public int Id;
            public string Name;
            /// -1 for none (a free-for-all), else 0 or 1.
            public int Team;
            public int ClassIndex;
            public bool Ready;
            public bool IsBot;
            public bool IsHost;
            public int PingMs;
        }

        /// Host, client, or None for an offline match.
        public static NetRole Role { get; private set; } = NetRole.None;

        /// True while a host or client session is up.
        public static bool Active => Role != NetRole.None;

        /// True for a dedicated serving process (no local body).
        public static bool IsDedicated { get; private set; }

        /// The host's config a client adopts; null offline and on the host.
        public static GameConfig HostConfig { get; private set; }

        /// The seed every sim of this session is built from; offline, one
        /// drawn for this process.
        public static uint Seed { get; private set; } = NewSeed();

        /// The client's prediction core; null unless Role is Client.
        public static NetClientCore ClientCore { get; private set; }

        /// The host's core; null unless Role is Host.
        public static NetHostCore HostCore { get; private set; }

        /// How far the host's last correction moved the local body; zero
        /// offline.
        public static UnityEngine.Vector3 CorrectionError { get; private set; }

        /// The combatant the host assigned this client, -1 until assigned.
        public static int LocalCombatantId { get; private set; } = -1;

        /// The runner of the live match scene, if any.
        static GameRunner _runner;

        public static void AttachRunner(GameRunner runner)
        {
            _runner = runner;
            AttachSession(runner);
        }

        public static void DetachRunner(GameRunner runner)
        {
            if (_runner == runner) _runner = null;
            DetachSession(runner);
        }

        /// Moves the session's traffic for this frame; nothing without a session.
        public static void Pump()
        {
            if (!Active) return;
            PumpSession();
        }

        /// Ends the session, if any, and returns to offline play with a new seed.
        public static void Leave()
        {
            if (Active) LeaveSession();
            Role = NetRole.None;
            ClientCore = null;
            HostCore = null;
            HostConfig = null;
            LocalCombatantId = -1;
            CorrectionError = UnityEngine.Vector3.zero;
            Seed = NewSeed();
        }

        /// A prefs namespace of the session's own for this launch, or null to
        /// use the player's settings: a serving process keeps its own.
        public static string DefaultPrefsNamespaceFor(string[] args)
        {
            return args != null && Array.IndexOf(args, ServerRunner.ServerFlag) >= 0 ? "server" : null;
        }

        static uint NewSeed()
        {
            return (uint)Guid.NewGuid().GetHashCode();
        }

        static partial void PumpSession();
        static partial void LeaveSession();
        static partial void AttachSession(GameRunner runner);
        static partial void DetachSession(GameRunner runner);
    }
}
