/*
 * Runs NetSession's client against a Netcode for GameObjects host on loopback UDP, with a
 * NetHostCore on an NgoChannel behind it. Frames pumps both managers, the host core and the client
 * core by hand. One test follows a join through the lobby, the match start, the host shutting
 * down, and a refused wrong key. The other serves the public-address lookup from a local HTTP
 * listener that the online config names. NetSession is reached through static members, and the
 * NetSession collection keeps these tests from running in parallel with each other.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Solrivio.Game;
using Solrivio.Game.Net;
using Solrivio.Sim.Net;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Xunit;

namespace Solrivio.Tests.Net
{
    // The session's client half against a host on this machine's loopback.
    [Collection("NetSession")]
    public class NetSessionTests : IDisposable
    {
        /// <summary>
        /// NetworkManager's non-public Update, invoked by reflection so the test steps the managers
        /// itself.
        /// </summary>
        static readonly MethodInfo ManagerUpdate = typeof(NetworkManager).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance);

        NetworkManager _host;
        NgoChannel _channel;
        NetHostCore _core;
        string _key = "";

        // A host whose approval reads the join request's key.
        ushort Host()
        {
            // Binding to port 0 lets the system pick a free port; the socket is closed again
            // before the host uses it.
            ushort port;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = (ushort)((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var go = new UnityEngine.GameObject("host");
            _host = go.AddComponent<NetworkManager>();
            var transport = go.AddComponent<UnityTransport>();
            transport.SetConnectionData(true, "127.0.0.1", port, "127.0.0.1");
            _host.NetworkConfig = new NetworkConfig { NetworkTransport = transport, ConnectionApproval = true };
            // The host's own connection is approved outright. For others, the payload's first
            // byte, the message kind, is skipped before the JoinRequest is read, and approval
            // rests only on its key matching _key.
            _host.ConnectionApprovalCallback = (request, response) =>
            {
                if (request.ClientNetworkId == NetworkManager.ServerClientId) { response.Approved = true; return; }
                var reader = new NetReader(request.Payload, request.Payload.Length);
                reader.ReadByte();
                response.Approved = NetHostCore.KeyMatches(_key, JoinRequest.Read(reader).JoinKey);
                response.Reason = response.Approved ? null : JoinRequest.WrongKeyReason;
            };
            Assert.True(_host.StartHost());
            _channel = new NgoChannel(_host);
            // The lobby offers Rust with one bot; no sim is attached until START below.
            _core = new NetHostCore(_channel) { Map = "Rust", BotCount = 1 };
            return port;
        }

        /// <summary>
        /// Pumps up to 500 rounds and stops as soon as done holds; callers assert afterwards, so
        /// running out of rounds shows as a failed assert rather than a hang. The 1 ms sleep gives
        /// socket traffic time between rounds.
        /// </summary>
        void Frames(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++)
            {
                ManagerUpdate.Invoke(_host, null);
                // NetBootstrap.Manager is the client's manager once Join has made one.
                if (NetBootstrap.Manager != null) ManagerUpdate.Invoke(NetBootstrap.Manager, null);
                _core.Poll();
                if (NetSession.ClientCore != null) NetSession.ClientCore.Update(0.01f);
                Thread.Sleep(1);
            }
        }

        [Fact]
        public void AJoinReachesTheLobbyLoadsTheStartedMapHearsTheHostLeaveAndAWrongKeyIsRefused()
        {
            // An unresolvable host fails at once, with a status the join dialog treats as a
            // failure.
            NetSession.Join("bad host", 0, "me");
            Assert.StartsWith("could not join: ", NetSession.Status);
            Assert.True(JoinDialog.IsFailureStatus(NetSession.Status));

            ushort port = Host();
            NetSession.Join("127.0.0.1:" + port, 2, "me");
            Frames(() => NetSession.InLobby);
            Assert.Equal("Rust", NetSession.LobbyMap);
            Assert.Equal(1, NetSession.LocalSeatId);
            Assert.Equal("in the lobby of 127.0.0.1:" + port, NetSession.Status);
            NetSession.SetReady(true);
            Frames(() => NetSession.LobbyAllReady);
            Assert.True(NetSession.LobbyAllReady);

            // START: the host's match welcomes the seat and the client loads its map.
            var sim = new global::Solrivio.Sim.Sim(new Solrivio.Sim.GameConfig(), Solrivio.Sim.ShipmentLayout.Build(), 3);
            sim.AddCombatant("host", false);
            _core.AttachSim(sim);
            Frames(() => NetSession.LobbyStarted);
            Assert.Equal(1, NetSession.LocalCombatantId);
            Assert.Equal("Rust", MapLoader.LastRequested);

            // The host shutting down must reach the client as a drop with a failure status; Leave
            // and disposing the channel come before a second host is built.
            _host.Shutdown();
            Frames(() => NetSession.HostDropped);
            Assert.True(JoinDialog.IsFailureStatus(NetSession.Status));
            NetSession.Leave();
            _channel.Dispose();

            _key = "secret";
            port = Host();
            // HookDialogs is non-public and invoked by reflection before JoinDialog.KeyApplier
            // sets the guessed key, which the approval callback then refuses, dropping the session
            // back to role None.
            typeof(NetSession).GetMethod("HookDialogs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            JoinDialog.KeyApplier("guess");
            NetSession.Join("127.0.0.1:" + port, 0, "me");
            Frames(() => NetSession.Role == NetRole.None);
            Assert.Equal("refused: " + JoinRequest.WrongKeyReason, NetSession.Status);
        }

        [Fact]
        public void TheHostsPublicAddressIsAskedOfTheServerOnlineJsonNames()
        {
            ushort port;
            // A TcpListener on port 0 picks a free port and is stopped before the HttpListener
            // takes it.
            using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port; }
            using (var official = new HttpListener())
            {
                official.Prefixes.Add("http://127.0.0.1:" + port + "/");
                official.Start();
                // Answers the first request with a fixed plain-text body and closes the response.
                official.BeginGetContext(ar =>
                {
                    HttpListenerContext c = official.EndGetContext(ar);
                    byte[] body = System.Text.Encoding.ASCII.GetBytes("203.0.113.7");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }, null);
                // The online config names the listener's port with a ws scheme, and the assert on
                // seen shows the lookup still reaches this HTTP listener.
                OnlineConfig.LoadFrom("{\"server\":\"ws://127.0.0.1:" + port + "\"}");
                string seen = null;
                // The lookup starts when a scene loads and quits the loop once an address arrives;
                // Run then returns, and the config is reloaded in finally.
                UnityEngine.Events.UnityAction<UnityEngine.SceneManagement.Scene, UnityEngine.SceneManagement.LoadSceneMode> loaded = (scene, mode) =>
                    NetBootstrap.EnsureCreated().FetchPublicAddress(a => { seen = a; UnityEngine.Application.Quit(0); });
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += loaded;
                try { UnityEngine.PlayerLoopHost.Run(new Assembly[0], new[] { "Menu" }); }
                finally { UnityEngine.SceneManagement.SceneManager.sceneLoaded -= loaded; OnlineConfig.Reload(); }
                Assert.Equal("203.0.113.7", seen);
            }
        }

        /// <summary>
        /// Runs after each test, even a failed one, leaving the session and shutting down any host
        /// and channel so the next test starts with none open.
        /// </summary>
        public void Dispose()
        {
            NetSession.Leave();
            _host?.Shutdown();
            _channel?.Dispose();
        }
    }
}
