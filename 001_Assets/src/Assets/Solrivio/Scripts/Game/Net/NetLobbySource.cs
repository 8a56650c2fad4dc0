using System;
using System.Collections.Generic;
using Solrivio.Game.Net;
using Solrivio.Sim.Net;

namespace Solrivio.Game
{
    /// <summary>
    /// The Match panel's seam onto <c>NetSession</c>, for a networked match. The
    /// menu builds against <c>ILobbySource</c> and these are the answers it gets.
    /// </summary>
    public sealed class NetLobbySource : ILobbySource
    {
        /// <summary>True on the host's machine.</summary>
        public bool IsHost => NetSession.Role == NetRole.Host;

        public IReadOnlyList<NetSession.LobbySeat> Seats => NetSession.LobbyRoster;
        public int LocalSeatId => NetSession.LocalSeatId;

        public int Bots => NetSession.LobbyBots;
        public string Map => NetSession.LobbyMap;
        public string Mode => NetSession.LobbyMode;
        public LobbyRules Rules => NetSession.LobbyRules;
        public bool AllReady => NetSession.LobbyAllReady;
        public bool Started => NetSession.LobbyStarted;

        /// <summary>The host always reads as ready; a client reads its own
        /// ready flag from the session.</summary>
        public bool LocalReady => IsHost || NetSession.LocalReady;

        public string Status => NetSession.Status;

        public event Action Changed
        {
            add
            {
                bool wasEmpty = _changed == null;
                _changed += value;
                if (wasEmpty && _changed != null)
                {
                    // Both lobby and status changes reach the menu as one feed.
                    NetSession.LobbyChanged += Raise;
                    NetSession.StatusChanged += Raise;
                }
            }
            remove
            {
                _changed -= value;
                if (_changed == null)
                {
                    NetSession.LobbyChanged -= Raise;
                    NetSession.StatusChanged -= Raise;
                }
            }
        }

        private Action _changed;

        public void SetReady(bool ready) => NetSession.SetReady(ready);
        public void RequestClass(int classIndex) => NetSession.RequestClass(classIndex);
        public void RequestTeam(int team) => NetSession.RequestTeam(team);

        /// <summary>
        /// A host editing the map, mode, bot count or class is a lobby change
        /// every member must see; it is passed on to the session.
        /// </summary>
        public void UpdateHostSettings(string map, string mode, int bots, int classIndex)
        {
            NetSession.UpdateHostSettings(map, mode, bots, classIndex);
        }
        public void StartMatch() => NetSession.StartMatch();
        public void Leave() => NetSession.Leave();

        private void Raise()
        {
            var handler = _changed;
            if (handler != null) handler();
        }

        /// <returns>The host's LAN address, for the panel to copy. Empty for clients.</returns>
        public string LanAddress => IsHost ? NetSession.LanAddress : "";
        /// <summary>The host's public address, with the default port added when
        /// it has none. Reading it starts the public-address fetch. Empty for
        /// clients.</summary>
        public string PublicAddress
        {
            get
            {
                if (!IsHost) return "";
                NetSession.EnsurePublicAddressFetch();
                return WithPort(NetSession.PublicAddress);
            }
        }
        /// <summary>The address this client joined. Empty on a host.</summary>
        public string JoinedAddress => IsHost ? "" : NetSession.JoinedAddress;

        /// <summary>
        /// Adds the default port to an address that has none. Anything that
        /// does not look like an address passes through unchanged.
        /// </summary>
        private static string WithPort(string address)
        {
            if (!NetBootstrap.LooksLikeAddress(address) || address.IndexOf(':') >= 0)
                return address ?? "";
            return address + ":" + 7777;
        }
    }
}
