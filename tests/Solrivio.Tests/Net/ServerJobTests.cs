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
        static ushort FreePort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return (ushort)((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        static readonly MethodInfo ManagerUpdate = typeof(NetworkManager).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance);

        static void Pump()
        {
            ManagerUpdate.Invoke(NetBootstrap.Manager, null);
            if (NetSession.ClientCore != null) NetSession.ClientCore.Update(0.01f);
            Thread.Sleep(5);
        }

        // Starts the player; its output lines gather in lines.
        static Process Start(string args, List<string> lines)
        {
            Process p = Process.Start(new ProcessStartInfo("dotnet", "\"" + Solrivio.Tests.Start.StartJobTests.Player() + "\" -batchmode --prefs-namespace servertest " + args)
                { WorkingDirectory = Solrivio.Tests.Start.StartJobTests.Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true });
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        // The first line containing want, or null when the time runs out.
        static string WaitFor(List<string> lines, string want, int seconds)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(50))
                lock (lines)
                    foreach (string line in lines)
                        if (line.Contains(want)) return line;
            return null;
        }

        [Fact]
        public void TheNetSmokeCheckJoinsOverLoopbackAndPasses()
        {
            var lines = new List<string>();
            using (Process p = Start("--map Shipment --netsmoke --port " + FreePort(), lines))
            {
                string line = WaitFor(lines, "[Solrivio] netsmoke:", 20);
                Assert.True(p.WaitForExit(30000));
                Assert.Contains("netsmoke: ok", line);
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void TheDedicatedServerServesASessionWritesItsFilesAndObeysKickNextAndStop()
        {
            ushort port = FreePort();
            DateTime started = DateTime.UtcNow.AddSeconds(-1);
            var lines = new List<string>();
            using (Process p = Start("--server --port " + port, lines))
            {
                string dir = null;
                try
                {
                    Assert.NotNull(WaitFor(lines, "[Solrivio] server event map map=Shipment", 20));
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Solrivio", "Solrivio");
                    string status = Path.Combine(dir, "status.json");
                    for (int i = 0; i < 50 && !(File.Exists(status) && File.GetLastWriteTimeUtc(status) > started); i++) Thread.Sleep(200);
                    Assert.Contains("\"online\":true", File.ReadAllText(status));
                    Assert.Contains("\"port\":" + port, File.ReadAllText(Path.Combine(dir, "server.lock")));

                    // A session joins, is welcomed to the running map, and hears its kick by name.
                    NetSession.Join("127.0.0.1:" + port, 0, "guest");
                    for (int i = 0; i < 1000 && !(NetSession.LobbyStarted && NetSession.ClientCore.SnapshotsReceived > 5); i++) Pump();
                    Assert.Equal("Shipment", MapLoader.LastRequested);
                    Assert.True(NetSession.ClientCore.HostIsDedicated);
                    p.StandardInput.WriteLine("kick guest");
                    for (int i = 0; i < 1000 && !NetSession.HostDropped; i++) Pump();
                    Assert.Equal("the host left: kicked by the server", NetSession.Status);
                    NetSession.Leave();

                    p.StandardInput.WriteLine("next");
                    Assert.NotNull(WaitFor(lines, "[Solrivio] server event map map=Rust", 20));
                    p.StandardInput.WriteLine("stop");
                    Assert.True(p.WaitForExit(30000));
                    Assert.Equal(0, p.ExitCode);
                    Assert.False(File.Exists(Path.Combine(dir, "server.lock")));
                }
                finally
                {
                    if (!p.HasExited) p.Kill(true);
                }
            }
        }
    }
}
