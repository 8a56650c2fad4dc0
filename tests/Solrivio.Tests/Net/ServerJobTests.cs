using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Solrivio.Tests
{
    /// <summary>The serving jobs as the player process runs them: the dedicated server and the
    /// network smoke check, on a free port of this machine.</summary>
    public class ServerJobTests
    {
        static readonly object BuildLock = new object();
        static string _player;

        static ushort FreePort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return (ushort)((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        static Process Start(string args)
        {
            string root = AppContext.BaseDirectory;
            while (root != null && !File.Exists(Path.Combine(root, "stubs", "UnityPlayer", "UnityPlayer.csproj")))
                root = Path.GetDirectoryName(root);
            Assert.NotNull(root);
            lock (BuildLock)
            {
                if (_player == null)
                {
                    var build = Process.Start(new ProcessStartInfo("dotnet", "build stubs/UnityPlayer -nologo -v q")
                        { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true });
                    build.StandardOutput.ReadToEnd();
                    build.WaitForExit();
                    Assert.Equal(0, build.ExitCode);
                    _player = Directory.GetFiles(Path.Combine(root, "stubs", "UnityPlayer", "bin"), "UnityPlayer.dll", SearchOption.AllDirectories)[0];
                }
            }
            return Process.Start(new ProcessStartInfo("dotnet", "\"" + _player + "\" -batchmode --prefs-namespace servertest " + args)
                { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true });
        }

        // The first line containing want, or null when the time runs out.
        static string WaitFor(Process p, string want, int seconds)
        {
            string found = null;
            var done = new ManualResetEventSlim();
            p.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) { done.Set(); return; }
                if (found == null && e.Data.Contains(want)) { found = e.Data; done.Set(); }
            };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            done.Wait(TimeSpan.FromSeconds(seconds));
            return found;
        }

        [Fact]
        public void TheNetSmokeCheckJoinsOverLoopbackAndPasses()
        {
            using (Process p = Start("--map Shipment --netsmoke --port " + FreePort()))
            {
                string line = WaitFor(p, "[Solrivio] netsmoke:", 90);
                Assert.True(p.WaitForExit(30000));
                Assert.Contains("netsmoke: ok", line);
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void TheDedicatedServerServesItsRotationWritesItsFilesAndStopsOnCommand()
        {
            ushort port = FreePort();
            DateTime started = DateTime.UtcNow.AddSeconds(-1);
            using (Process p = Start("--server --port " + port))
            {
                string dir = null;
                try
                {
                    Assert.NotNull(WaitFor(p, "[Solrivio] server event map", 90));
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Solrivio", "Solrivio");
                    string status = Path.Combine(dir, "status.json");
                    for (int i = 0; i < 50 && !(File.Exists(status) && File.GetLastWriteTimeUtc(status) > started); i++) Thread.Sleep(200);
                    Assert.Contains("\"online\":true", File.ReadAllText(status));
                    Assert.Contains("\"port\":" + port, File.ReadAllText(Path.Combine(dir, "server.lock")));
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
