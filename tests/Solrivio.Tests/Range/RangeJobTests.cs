using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Solrivio.Tests.Range
{
    /// <summary>Each range job as the player runs it from `--map Range`: a QA script drives the local body
    /// through the station and its own checks decide; the player ends with the script's verdict.</summary>
    public class RangeJobTests
    {
        static readonly object BuildLock = new object();
        static string _player;

        static string RunScript(string script)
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
            string path = Path.Combine(root, "tests", "Solrivio.Tests", "Range", "qa", script + ".json");
            var start = new ProcessStartInfo("dotnet", "\"" + _player + "\" -batchmode --prefs-namespace rangetest-" + script
                + " --map Range --script \"" + path + "\"")
                { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(start))
            {
                p.ErrorDataReceived += (_, e) => { };
                p.BeginErrorReadLine();
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000)) p.Kill(true);
                return output;
            }
        }

        [Theory]
        [InlineData("lanes")]
        [InlineData("course")]
        [InlineData("killhouse")]
        [InlineData("stations")]
        [InlineData("gunrack")]
        [InlineData("grenades")]
        [InlineData("arena")]
        public void TheStationsJobRunsFromTheRange(string script)
        {
            string output = RunScript(script);
            int fail = output.IndexOf("script fail", StringComparison.Ordinal);
            Assert.True(output.Contains("script end ok name=" + script), fail >= 0 ? output.Substring(fail) : output);
        }
    }
}
