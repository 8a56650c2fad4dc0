/*
 * These tests start the player as a separate dotnet process in batch mode with its own prefs
 * namespace, read its output lines and type console commands into its stdin. Some also run a
 * client inside this test process through PlayerLoopHost and the static NetSession and
 * NetBootstrap. Start, WaitFor and Pump are shared: Start gathers output into a locked list,
 * WaitFor polls that list, and Pump advances this process's NetworkManager and client core. Tests
 * that change HOME write the server config into a temporary home before starting the server, then
 * restore HOME and delete that home in finally. The NetSession collection keeps them from running
 * in parallel with other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Solrivio.Game;
using Solrivio.Game.Net;
using Solrivio.Sim;
using Solrivio.Sim.Net;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Xunit;

namespace Solrivio.Tests.Net
{
    /// <summary>The serving jobs as the player process runs them: the dedicated server and the
    /// network smoke check, on a free port of this machine.</summary>
    [Collection("NetSession")]
    public class ServerJobTests
    {
        /// <summary>
        /// Binding to port 0 lets the operating system pick a free loopback port, which is returned
        /// once the socket closes.
        /// </summary>
        static ushort FreePort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return (ushort)((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        static readonly MethodInfo ManagerUpdate = typeof(NetworkManager).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// One frame for the in-process client: the manager's private Update, 10 ms of client core
        /// time, and a 5 ms pause.
        /// </summary>
        static void Pump()
        {
            ManagerUpdate.Invoke(NetBootstrap.Manager, null);
            if (NetSession.ClientCore != null) NetSession.ClientCore.Update(0.01f);
            Thread.Sleep(5);
        }

        // Starts the player; its output lines gather in lines.
        static Process Start(string args, List<string> lines)
        {
            // Runs the player's assembly through dotnet in batch mode under the servertest prefs
            // namespace. Stdin is redirected so tests can send console commands such as kick, next
            // and stop.
            Process p = Process.Start(new ProcessStartInfo("dotnet", "\"" + Solrivio.Tests.Start.StartJobTests.Player() + "\" -batchmode --prefs-namespace servertest " + args)
                { WorkingDirectory = Solrivio.Tests.Start.StartJobTests.Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true });
            // Only stdout lines are kept. Stderr is read so its pipe is drained, but its lines are
            // dropped.
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        // The first line containing want, or null when the time runs out.
        static string WaitFor(List<string> lines, string want, int seconds)
        {
            // Polls every 50 ms until the deadline and rescans all lines each time, so a line
            // printed before the call still matches. The lock guards against the output handler
            // adding lines on another thread.
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(50))
                lock (lines)
                    foreach (string line in lines)
                        if (line.Contains(want)) return line;
            return null;
        }

        [Fact]
        public void TheNetSmokeCheckJoinsOverALoopbackTheImpairmentFlagsSlowAndPasses()
        {
            var lines = new List<string>();
            // The flags ask for a smoke check with 40 ms lag, 10 % loss and a fixed impairment
            // seed of 7.
            using (Process p = Start("--map Shipment --netsmoke --port " + FreePort() + " --lag 40 --loss 10 --netseed 7", lines))
            {
                // Waits up to 20 s for the result line, then up to 30 s for the process to exit.
                string line = WaitFor(lines, "[Solrivio] netsmoke:", 20);
                Assert.True(p.WaitForExit(30000));
                Assert.Contains("netsmoke: ok", line);
                Assert.Equal(0, p.ExitCode);
                Assert.NotNull(WaitFor(lines, "LINK IMPAIRMENT ARMED - 40 ms one-way latency on every send, 10 % of unreliable datagrams dropped, seed 7.", 1));
                // Both ends hold each send 40 ms: the round trip is at least their sum.
                string rtt = line.Substring(line.IndexOf("rtt_ms=") + 7).Split(' ')[0];
                // Takes the number after rtt_ms= up to the next space and parses it in the
                // invariant culture. For example, rtt_ms=83.5 gives 83.5, which passes the 80 ms
                // floor.
                Assert.True(float.Parse(rtt, System.Globalization.CultureInfo.InvariantCulture) >= 80f, line);
            }
        }

        // The client player's menu, stepped once a frame: MULTIPLAYER, JOIN, the server's address, JOIN;
        // once it plays, a second join finds the room full.
        sealed class JoinThroughMenu : UnityEngine.MonoBehaviour
        {
            /// <summary>
            /// Port is the server's port, and Step is the next menu action; each acting branch
            /// advances it by one.
            /// </summary>
            public ushort Port;
            public int Step;
            /// <summary>
            /// FullReason holds the refusal reason the late second client receives.
            /// </summary>
            public string FullReason;
            /// <summary>
            /// EndedAt is the first map's match time, read when the second runner takes over.
            /// </summary>
            public float EndedAt;
            /// <summary>
            /// Maps and Limits record each playing map's name and time limit.
            /// </summary>
            public readonly List<string> Maps = new List<string>();
            public readonly List<float> Limits = new List<float>();
            /// <summary>
            /// The deadline is fixed when the component is created: 120 s of real time.
            /// </summary>
            readonly float _until = UnityEngine.Time.realtimeSinceStartup + 120f;
            GameRunner _runner;
            NetworkManager _second;

            void Update()
            {
                // Quitting with code 1 makes the test's exit-code check fail.
                if (UnityEngine.Time.realtimeSinceStartup > _until) { UnityEngine.Application.Quit(1); return; }
                GameRunner runner = FindObjectOfType<GameRunner>();
                // A runner counts as a new map only once it is a network client and at least one
                // snapshot has arrived. When a second runner arrives, the previous runner's
                // elapsed match time is stored in EndedAt.
                if (runner != null && runner != _runner && runner.IsNetClient && NetSession.ClientCore.SnapshotsReceived > 0) { if ((object)_runner != null) EndedAt = _runner.Sim.Match.Elapsed; _runner = runner; Maps.Add(runner.MapName); Limits.Add(runner.Config.TimeLimit); }
                MenuController menu = FindObjectOfType<MenuController>();
                // Steps 0 to 2 click through the start page, the multiplayer page and the join
                // dialog, one per frame, each acting only once the previous step has run.
                if (Step == 0 && menu != null) ((StartPage)menu.Stack.Top).Multiplayer.Button.onClick.Invoke();
                else if (Step == 1) ((MultiplayerPage)menu.Stack.Top).JoinButton.Button.onClick.Invoke();
                else if (Step == 2)
                {
                    JoinDialog.Current.Address.Set("127.0.0.1:" + Port);
                    JoinDialog.Current.JoinButton.Button.onClick.Invoke();
                }
                else if (Step == 3 && Maps.Count == 1)
                {
                    // Once the first map plays, a second client joins with a raw NetworkManager
                    // and join request. Under the config's human cap of 1, it expects a refusal.
                    var writer = new NetWriter(64);
                    new JoinRequest { ProtocolVersion = NetHostCore.ProtocolVersion, Name = "late", Team = -1 }.Write(writer);
                    _second = new UnityEngine.GameObject("late").AddComponent<NetworkManager>();
                    var transport = _second.gameObject.AddComponent<UnityTransport>();
                    transport.SetConnectionData(true, "127.0.0.1", Port, "127.0.0.1");
                    _second.NetworkConfig = new NetworkConfig { NetworkTransport = transport, ConnectionApproval = true, ConnectionData = writer.Buffer.AsSpan(0, writer.Length).ToArray() };
                    // Keeps the late client alive across the scene load to the next map.
                    DontDestroyOnLoad(_second.gameObject);
                    _second.StartClient();
                }
                else if (Step == 4 && !_second.IsListening) FullReason = _second.DisconnectReason;
                else if (Step == 5 && Maps.Count == 2) UnityEngine.Application.Quit(0);
                else return;
                // Only a branch that acted reaches this line; otherwise the same step is tried
                // again next frame.
                Step++;
            }
        }

        [Fact]
        public void AClientPlayerJoinsTheServerFromItsMenuAndFollowsTheRotationAtTheTimeLimit()
        {
            // This run's persistent data (the server's config, the client's prefs) lives in a home of its own.
            string home = Path.Combine(Path.GetTempPath(), "solrivio-net-" + Guid.NewGuid().ToString("N")), realHome = Environment.GetEnvironmentVariable("HOME");
            // The server process inherits HOME, so it reads its config from this directory in the
            // temporary home.
            string data = Directory.CreateDirectory(Path.Combine(home, ".config", "unity3d", "Solrivio", "Solrivio")).FullName;
            // Cap of one human, no intermission and a 30 s time limit, rotating from shipment
            // free-for-all to rust team deathmatch.
            File.WriteAllText(Path.Combine(data, ServerRunner.ConfigFile), "{\"humanCap\":1,\"intermissionSeconds\":0,\"timeLimitSeconds\":30,"
                + "\"rotation\":[{\"map\":\"shipment\",\"mode\":\"ffa\"},{\"map\":\"rust\",\"mode\":\"tdm\"}]}");
            Environment.SetEnvironmentVariable("HOME", home);
            ushort port = FreePort();
            var lines = new List<string>();
            JoinThroughMenu driver = null;
            // Creates the menu driver on the first scene load only and keeps it across later
            // loads.
            UnityEngine.Events.UnityAction<UnityEngine.SceneManagement.Scene, UnityEngine.SceneManagement.LoadSceneMode> loaded = (scene, mode) =>
            {
                if (driver != null) return;
                driver = new UnityEngine.GameObject("join").AddComponent<JoinThroughMenu>();
                driver.Port = port;
                UnityEngine.Object.DontDestroyOnLoad(driver.gameObject);
            };
            Process p = Start("--server --port " + port, lines);
            try
            {
                Assert.NotNull(WaitFor(lines, "[Solrivio] server event map map=Shipment", 20));
                // Sets the private static s_BatchMode field on UnityEngine.Application to true
                // through reflection before the in-process player runs.
                typeof(UnityEngine.Application).GetField("s_BatchMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += loaded;
                // Runs the player in this process over the listed scenes until it quits, returning
                // the exit code.
                int code = UnityEngine.PlayerLoopHost.Run(new[] { typeof(GameRunner).Assembly }, new[] { "Menu", "Shipment", "Rust", "Nuketown", "Range" });
                Assert.True(code == 0, "stopped at step " + driver.Step + ", maps " + string.Join(",", driver.Maps) + ", status " + NetSession.Status);
                Assert.Equal(new[] { "Shipment", "Rust" }, driver.Maps);   // each loaded on a Welcome, with snapshots coming
                Assert.Equal("playing on 127.0.0.1:" + port, NetSession.Status);
                // The first map must have ended between 30 and 31 s of match time.
                Assert.InRange(driver.EndedAt, 30f, 31f);   // the first map's match ran to the config's time limit
                Assert.Equal(new[] { 30f, 30f }, driver.Limits);   // which the Welcome told the client
                // The late client's refusal must match the host's full-room reason for a cap of 1.
                Assert.Equal(NetHostCore.FullReason(1), driver.FullReason);
                Assert.NotNull(WaitFor(lines, "[Solrivio] server event join id=", 1));
                Assert.NotNull(WaitFor(lines, "[Solrivio] server event map map=Rust", 1));
            }
            finally
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= loaded;
                NetSession.Leave();
                // Resets the static match flags so later tests in this process do not inherit
                // them.
                MatchSettings.Networked = MatchSettings.Applied = false;
                // Kills the server's whole process tree before HOME is restored and the temporary
                // home deleted.
                p.Kill(true);
                p.WaitForExit();
                Environment.SetEnvironmentVariable("HOME", realHome);
                Directory.Delete(home, true);
            }
        }

        // A client player in this process joins a server whose sends drop loss %: its HUD's CONNECTION
        // row shows while snapshots are late and hides as they arrive; over a clean link it never shows.
        [Theory]
        [InlineData(90)]
        [InlineData(0)]
        public void AClientShowsTheConnectionWarningOnlyWhileALossyLinksSnapshotsAreLate(int loss)
        {
            ushort port = FreePort();
            var lines = new List<string>();
            // ticks counts runner ticks; shows and hides count the row's transitions.
            int ticks = 0, shows = 0, hides = 0;
            bool built = false;
            UnityEngine.Events.UnityAction<UnityEngine.SceneManagement.Scene, UnityEngine.SceneManagement.LoadSceneMode> loaded = (scene, mode) =>
            {
                if (scene.name == "Menu") NetSession.Join("127.0.0.1:" + port, 0, "guest");
            };
            // Every runner created during the run gets this per-tick check of the HUD's connection
            // row.
            Action<GameRunner> attach = r => r.OnTick += s =>
            {
                UnityEngine.Transform row = HudRoot.Instance == null ? null : Solrivio.Tests.Hud.HudJobTests.Find(HudRoot.Instance.Canvas.transform, "Connection Row");
                // built records that the HUD has created the row at least once.
                built |= row != null;
                // Shows and hides alternate: a show counts only when the two are equal, and a hide
                // only when shows lead. For example, shown for ten ticks and then hidden gives
                // shows 1 and hides 1.
                if (row != null && row.gameObject.activeSelf) shows += shows == hides ? 1 : 0;
                else hides += shows > hides ? 1 : 0;
                // Quits after 1800 ticks in any case. The lossy run also quits at its first hide,
                // and the clean run after 600 ticks.
                if (++ticks >= 1800 || (loss > 0 ? hides > 0 : ticks >= 600)) UnityEngine.Application.Quit(0);
            };
            Process p = Start("--server --port " + port + " --loss " + loss, lines);
            try
            {
                Assert.NotNull(WaitFor(lines, "[Solrivio] server event map map=Shipment", 20));
                typeof(UnityEngine.Application).GetField("s_BatchMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += loaded;
                GameRunner.OnRunnerCreated += attach;
                // The timer quits with code 1 after 120 s in case the tick check never ends the
                // run.
                using (new Timer(_ => UnityEngine.Application.Quit(1), null, 120000, Timeout.Infinite))
                    UnityEngine.PlayerLoopHost.Run(new[] { typeof(GameRunner).Assembly }, new[] { "Menu", "Shipment", "Rust", "Nuketown", "Range" });
                // The lossy run must see the row hide after showing. The clean run must last 600
                // ticks without the row ever showing.
                Assert.True(built && (loss > 0 ? hides > 0 : ticks >= 600 && shows == 0), "ticks " + ticks + ", shown " + shows + ", hidden " + hides);
            }
            finally
            {
                GameRunner.OnRunnerCreated -= attach;
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= loaded;
                NetSession.Leave();
                MatchSettings.Networked = MatchSettings.Applied = false;
                p.Kill(true);
                p.WaitForExit();
            }
        }

        [Fact]
        public void APlayerStartedFromAPageAskingToJoinTheServerOnThisMachineJoinsIt()
        {
            ushort port = FreePort();
            List<string> served = new List<string>(), played = new List<string>();
            Process server = Start("--server --port " + port, served), player = null;
            try
            {
                Assert.NotNull(WaitFor(served, "[Solrivio] server event map map=Shipment", 20));
                // The page URL's join query names the local server.
                player = Start("-page-url http://127.0.0.1:8080/play/?join=127.0.0.1:" + port, played);
                Assert.NotNull(WaitFor(played, "[Solrivio] net: the page asks to join another host (127.0.0.1): joining", 20));
                Assert.NotNull(WaitFor(served, "[Solrivio] server event join id=", 20));
            }
            finally
            {
                if (player != null) player.Kill(true);
                server.Kill(true);
            }
        }

        [Fact]
        public void TheOperatorsConfigAndASavedTuningConfigLiveSideBySide()
        {
            string home = Path.Combine(Path.GetTempPath(), "solrivio-net-" + Guid.NewGuid().ToString("N")), realHome = Environment.GetEnvironmentVariable("HOME");
            string data = Directory.CreateDirectory(Path.Combine(home, ".config", "unity3d", "Solrivio", "Solrivio")).FullName;
            // The operator's file sets a name with spaces and a cap of 2.
            File.WriteAllText(Path.Combine(data, ServerRunner.ConfigFile), "{\"name\":\"Side By Side\",\"humanCap\":2}");
            Environment.SetEnvironmentVariable("HOME", home);
            var lines = new List<string>();
            Process p = null;
            try
            {
                // The tuning panel's SAVE, which a match then plays.
                GameConfig tuned = ConfigStore.Shipped();
                // Saves a tuned config to the same data directory through ConfigStore, then reads
                // it back.
                tuned.KillLimit = 7;
                Assert.True(ConfigStore.Save(tuned, null));
                Assert.Equal(7, ConfigStore.Load().KillLimit);
                p = Start("--server --port " + FreePort(), lines);
                // The server writes the name with underscores, "Side By Side" becoming
                // "Side_By_Side", and a cap of 2, so it took the operator's file even with the
                // tuned config saved beside it.
                Assert.NotNull(WaitFor(lines, "[Solrivio] server event start name=Side_By_Side cap=2", 20));
            }
            finally
            {
                if (p != null) { p.Kill(true); p.WaitForExit(); }
                Environment.SetEnvironmentVariable("HOME", realHome);
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void TheDedicatedServerServesASessionWritesItsFilesAndObeysKickNextAndStop()
        {
            ushort port = FreePort();
            // Backdated by a second, so a status file written in the launch second still counts as
            // fresh.
            DateTime started = DateTime.UtcNow.AddSeconds(-1);
            var lines = new List<string>();
            using (Process p = Start("--server --port " + port, lines))
            {
                string dir = null;
                try
                {
                    Assert.NotNull(WaitFor(lines, "[Solrivio] server event map map=Shipment", 20));
                    // This test does not change HOME, so the server's files are in the real user
                    // profile.
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Solrivio", "Solrivio");
                    string status = Path.Combine(dir, "status.json");
                    // Waits up to 50 × 200 ms = 10 s for a status.json written after the launch.
                    for (int i = 0; i < 50 && !(File.Exists(status) && File.GetLastWriteTimeUtc(status) > started); i++) Thread.Sleep(200);
                    Assert.Contains("\"online\":true", File.ReadAllText(status));
                    Assert.Contains("\"port\":" + port, File.ReadAllText(Path.Combine(dir, "server.lock")));

                    // A session joins, is welcomed to the running map, and hears its kick by name.
                    NetSession.Join("127.0.0.1:" + port, 0, "guest");
                    // Pumps up to 1000 frames until the lobby has started and more than 5
                    // snapshots have arrived.
                    for (int i = 0; i < 1000 && !(NetSession.LobbyStarted && NetSession.ClientCore.SnapshotsReceived > 5); i++) Pump();
                    Assert.Equal("Shipment", MapLoader.LastRequested);
                    Assert.True(NetSession.ClientCore.HostIsDedicated);
                    // Kicks the guest by name through the server's console.
                    p.StandardInput.WriteLine("kick guest");
                    for (int i = 0; i < 1000 && !NetSession.HostDropped; i++) Pump();
                    // The kick reaches the client as a host drop, with the reason in the session
                    // status.
                    Assert.Equal("the host left: kicked by the server", NetSession.Status);
                    NetSession.Leave();

                    // next advances the rotation to Rust, and stop must end the server with exit
                    // code 0 and remove its lock file.
                    p.StandardInput.WriteLine("next");
                    Assert.NotNull(WaitFor(lines, "[Solrivio] server event map map=Rust", 20));
                    p.StandardInput.WriteLine("stop");
                    Assert.True(p.WaitForExit(30000));
                    Assert.Equal(0, p.ExitCode);
                    Assert.False(File.Exists(Path.Combine(dir, "server.lock")));
                }
                finally
                {
                    // A server that did not stop is killed with its whole process tree.
                    if (!p.HasExited) p.Kill(true);
                }
            }
        }
    }
}
