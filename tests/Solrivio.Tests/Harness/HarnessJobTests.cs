/*
 * Starts the player as a separate process for each harness flag, through StartJobTests.Run, and
 * checks its stdout, its exit code and the files it writes. Most runs write into a fresh temp
 * folder and delete it after. The cases cover QA scripts, HUD poses, animation and sight shots,
 * films and stills, the bench soak, the UI test and the first-launch check. Bad arguments must be
 * refused with exit code 2. A second class runs matches in this process through HudJobTests.Play.
 * It queues keyboard and mouse state frame by frame to open the F1 tuning panel, switch pages and
 * save.
 */
using System;
using System.IO;
using Solrivio.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace Solrivio.Tests.Harness
{
    /// <summary>Each harness as the player runs it from its flag: it writes its files and log lines
    /// and quits with its own exit code; a bad argument is refused with the code's message.</summary>
    public class HarnessJobTests
    {
        /// <summary>Runs the player to its own Application.Quit and hands back (exit code, stdout).</summary>
        static (int, string) Run(string args)
        {
            // Passes no second argument and a 60-second limit. Each caller puts its own
            // --prefs-namespace into the arguments, so the runs keep separate stores.
            string output = Start.StartJobTests.Run(args, null, out int code, 60);
            return (code, output);
        }

        static string Out(string name)
        {
            // A GUID in N form (32 hex digits, no dashes) makes each folder name unique, so
            // repeated or parallel runs do not write over each other's files.
            string dir = Path.Combine(Path.GetTempPath(), "solrivio-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void AShippedQaScriptRunsToItsEndAndWritesItsLog()
        {
            (int code, string output) = Run("--prefs-namespace qa-server --map Shipment --bots 3 --script server");
            // The script is given by name, not by path, and its log is expected in
            // 001_Assets/bench/qa/server.log under the repository root.
            Assert.Contains("script end ok name=server", output);
            Assert.Equal(0, code);
            Assert.Contains("script end ok", File.ReadAllText(Path.Combine(Start.StartJobTests.Root, "001_Assets", "bench", "qa", "server.log")));
        }

        [Fact]
        public void AMissingScriptIsRefused()
        {
            (int code, string output) = Run("--prefs-namespace qa-noscript --map Shipment --bots 1 --script no-such-script");
            // The message names both places the harness looked in, the argument as a path and
            // Resources/qa. A missing script exits with 1, not the 2 used for refused arguments.
            Assert.Contains("no script at no-such-script and no Resources/qa/no-such-script", output);
            Assert.Equal(1, code);
        }

        [Fact]
        public void AHudPoseIsWritten()
        {
            string dir = Out("poses");
            (int code, string output) = Run("--prefs-namespace qa-hudpose --map Shipment --bots 1 --hudpose kill-single --hudposes-out \"" + dir + "\"");
            // "shot 1 failed 0" is the harness's own summary line. The png name carries the pose's
            // two-digit number, 02 for kill-single.
            Assert.Contains("shot 1 failed 0", output);
            Assert.Equal(0, code);
            Assert.True(File.Exists(Path.Combine(dir, "02-kill-single.png")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AHudPoseWhoseNeededPieceIsHiddenIsRefusedNotShot()
        {
            string dir = Out("poses-hidden");
            string table = Path.Combine(dir, "hudposes.json");
            // A two-pose table is written on the spot, and both poses need the deathcard piece.
            // Only the second sets health to 0 and shows the death card, so in the first the piece
            // draws nothing.
            File.WriteAllText(table, "{ \"version\": 1, \"poses\": [\n"
                + "{ \"n\": 1, \"name\": \"card-alive\", \"needs\": [\"deathcard\"], \"set\": {} },\n"
                + "{ \"n\": 2, \"name\": \"card-dead\", \"needs\": [\"deathcard\"], \"t\": 1, \"set\": { \"health\": 0, \"deathCard\": { \"shown\": true, \"killer\": \"VIPER\", \"killerTeam\": -1, \"weapon\": \"Mp5\", \"killerHealth\": 40, \"killerMaxHealth\": 100, \"facts\": \"12 M\", \"respawnSeconds\": 3 } } } ] }");
            (int code, string output) = Run("--prefs-namespace qa-hudpose --map Shipment --bots 1 --hudpose all --hudposes-file \"" + table + "\" --hudposes-out \"" + dir + "\"");
            // The pose whose piece drew nothing is reported as FAILED and is not written. The
            // other pose is still shot, and a run with any failure quits with 3.
            Assert.Contains("FAILED 01 card-alive needed piece 'deathcard' drew nothing", output);
            Assert.Contains("SHOT 02 card-dead file 02-card-dead.png", output);
            Assert.Contains("shot 1 failed 1", output);
            Assert.Equal(3, code);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AnAnimationShotIsWritten()
        {
            string dir = Out("anim");
            (int code, string output) = Run("--prefs-namespace qa-anim --map Shipment --bots 1 --animshots ak-raise --animshots-out \"" + dir + "\"");
            // As with the HUD poses, the summary line counts the shots and failures, and the file
            // name carries the pose's number, 06 for ak-raise.
            Assert.Contains("animshots end shot 1 failed 0", output);
            Assert.Equal(0, code);
            Assert.True(File.Exists(Path.Combine(dir, "06-ak-raise.png")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ASightShotIsWrittenAndABadPoseListRefused()
        {
            string dir = Out("sight");
            (int code, string output) = Run("--prefs-namespace qa-sight --sightshots \"" + dir + "\" --sight-poses laser-off");
            // A pose list must look like 3,7-9. 'laser-off' is a name, so the run is refused with
            // 2 before any shot is taken.
            Assert.Contains("sightshots refused: --sight-poses 'laser-off' is not a list like 3,7-9", output);
            Assert.Equal(2, code);
            (code, output) = Run("--prefs-namespace qa-sight --map Shipment --bots 2 --sightshots \"" + dir + "\" --sight-poses 2,18");
            // Poses are picked by number. Pose 2's line gives its map, lane, gun, laser, target
            // distance and dummy, and pose 18 is written as 18-laser-off.png.
            Assert.Contains("SHOT 02-sight-ship-ar-hip-enemy.png at Shipment north lane gun Ar15 laser target Enemy 10.0 m dummy 1 at 10.0 m", output);
            Assert.Contains("sightshots end shot 2 failed 0", output);
            Assert.Equal(0, code);
            Assert.True(File.Exists(Path.Combine(dir, "18-laser-off.png")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TheFilmAndTheStillsAreWritten()
        {
            string dir = Out("film");
            (int code, string output) = Run("--prefs-namespace qa-film --map Shipment --bots 1 --film shipment-flyover --film-out \"" + dir + "\" --fps 2");
            // At 2 fps the flyover writes png frames into the folder. The adshots run then writes
            // its still into a subfolder, so a single delete clears both runs.
            Assert.Contains("film: shipment-flyover", output);
            Assert.Equal(0, code);
            Assert.NotEmpty(Directory.GetFiles(dir, "*.png"));
            string stills = Path.Combine(dir, "stills");
            (code, output) = Run("--prefs-namespace qa-ad --map Shipment --bots 1 --adshots \"" + stills + "\" --adshots-count 1");
            Assert.Contains("adshots: 1 of 1 still(s)", output);
            Assert.Equal(0, code);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AShotSetsUpItsMatchAndAnEndScreenTakeAndAMenuTakeWriteTheirFrames()
        {
            // The shots are given as paths to JSON files. These runs pass no --map and no --bots,
            // so the Rust map, the Hard bots and the three bodies in the log are expected from
            // rust-endscreen.json.
            string shots = Path.Combine(Start.StartJobTests.Root, "tests", "Solrivio.Tests", "Harness", "film");
            string dir = Out("takes");
            (int code, string output) = Run("--prefs-namespace qa-film-end --film \"" + Path.Combine(shots, "rust-endscreen.json") + "\" --film-out \"" + dir + "\" --fps 20");
            Assert.Contains("bots: 2 brains difficulty=Hard", output);
            Assert.Contains("runner: match scene live map=Rust mode=FFA bodies=3 ", output);
            Assert.Contains("film: rust-endscreen 20 frame(s)", output);
            Assert.Equal(0, code);
            // Reads the seventh field of the first row after the header in events.csv.
            Assert.Equal("5", File.ReadAllLines(Path.Combine(dir, "events.csv"))[1].Split(',')[6]);   // recon's rifle holds 5, assault's 30
            string menu = Path.Combine(dir, "menu");
            (code, output) = Run("--prefs-namespace qa-film-menu --film \"" + Path.Combine(shots, "menu-hover.json") + "\" --film-out \"" + menu + "\" --fps 20");
            // At 20 fps the menu take's 60 frames span three seconds. Its log must show the Menu
            // scene loaded and one line where the cursor is over a control, naming play and then
            // settings.
            Assert.Contains("film: menu-hover 60 frame(s)", output);
            Assert.Equal(0, code);
            string log = File.ReadAllText(Path.Combine(menu, FilmRunner.LogName));
            Assert.Contains("loaded_map Menu", log);
            Assert.Matches("cursor over .*play.*settings\n", log);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ThePhotoBenchSoakWritesItsReportTheFlightRecorderDumpsAndTheShaderTraceIsSaved()
        {
            string dir = Out("bench");
            (int code, string output) = Run("--prefs-namespace qa-bench --map Shipment --bench 1 --soak --tiers Easy,Hard --photo --bench-out \"" + dir + "\""
                + " --trace-shaders \"" + Path.Combine(dir, "states.graphicsstate") + "\""
                + " --flight on --flight-dir \"" + dir + "\" --flight-dump-at-tick 30");
            // A one-second soak with the tiers Easy,Hard is expected to log them as
            // Easy,Hard,Easy,Hard. The report, the flight dumps asked for at tick 30 and the
            // shader trace all go into the same folder.
            Assert.Contains("report in " + Path.Combine(dir, "bench-Shipment.txt"), output);
            Assert.Contains("tiers=Easy,Hard,Easy,Hard", output);
            Assert.Equal(0, code);
            // The report's first line gives the map, the mode, the seconds to one decimal place
            // and the photo flag.
            Assert.StartsWith("bench map Shipment mode FFA seconds 1.0 photo 1", File.ReadAllText(Path.Combine(dir, "bench-Shipment.txt")));
            Assert.NotEmpty(Directory.GetFiles(dir, "flight-*.json"));
            Assert.Contains("Shader warm-up: traced", output);
            Assert.True(File.Exists(Path.Combine(dir, "states.graphicsstate")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TheUiTestPassesItsAuditsAndTheFlowShotsRideItsMatch()
        {
            string dir = Out("uitest");
            string flows = Path.Combine(dir, "flow");
            (int code, string output) = Run("--prefs-namespace qa-uitest --prefs-reset --uitest \"" + dir + "\" --flowshots \"" + flows + "\"");
            // The flow shots go in a subfolder of the UI test's folder, so one delete removes both
            // reports. The flow report must record that the match ended.
            Assert.Contains("uitest: ok, report in " + dir, output);
            Assert.Equal(0, code);
            Assert.Contains("\"ok\": true", File.ReadAllText(Path.Combine(dir, "uitest.json")));
            Assert.Contains("\"matchEnded\": true", File.ReadAllText(Path.Combine(flows, "flow.json")));
            Assert.True(File.Exists(Path.Combine(flows, "flow-deploy.png")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TheFirstLaunchCheckSeedsAQaStoreAndRefusesAnyOther()
        {
            string dir = Out("firstlaunch");
            (int code, string output) = Run("--prefs-namespace hh-firstlaunch --first-launch \"" + dir + "\" --first-launch-fixture tools/qa/fixtures/firstlaunch/old-install.json");
            // With any namespace other than qa-firstlaunch, the check is refused with code 2 and
            // names the namespace to use. The second run, with that namespace, passes and writes
            // the fixture's scenario with an empty refused field.
            Assert.Contains("Launch with --prefs-namespace qa-firstlaunch.", output);
            Assert.Equal(2, code);
            (code, output) = Run("--prefs-namespace qa-firstlaunch --prefs-reset --first-launch \"" + dir + "\" --first-launch-fixture tools/qa/fixtures/firstlaunch/old-install.json");
            Assert.Equal(0, code);
            string report = File.ReadAllText(Path.Combine(dir, "firstlaunch.json"));
            Assert.Contains("\"scenario\":\"old-install\"", report);
            Assert.Contains("\"refused\":\"\"", report);
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData("--map Shipment --bots 1 --hudpose nosuch --hudposes-out {0}", "hudposes refused: unknown pose 'nosuch'")]
        [InlineData("--map Shipment --bots 1 --animshots nosuch --animshots-out {0}", "animshots refused: unknown pose 'nosuch'")]
        [InlineData("--map Shipment --bots 1 --film no-such-shot", "film refused: no shot at no-such-shot")]
        [InlineData("--map Shipment --bots 1 --adshots {0} --adshots-count 0", "adshots refused: --adshots-count needs a whole number of stills, 1 or more")]
        [InlineData("--map Shipment --bots 1 --bench soon", "bench refused: --bench 'soon' is not a number of seconds above 0")]
        [InlineData("--prefs-namespace qa-badfixture --first-launch {0} --first-launch-fixture tools/qa/fixtures/firstlaunch/no-such.json", "could not read the fixture tools/qa/fixtures/firstlaunch/no-such.json")]
        public void ABadArgumentIsRefusedWithTheHarnesssOwnMessageAndCode2(string args, string message)
        {
            string dir = Out("refused");
            (int code, string output) = Run(string.Format(args, "\"" + dir + "\""));
            Assert.Contains(message, output);
            Assert.Equal(2, code);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TheMenuShotSwitchMarksTheMenuRunUnattended()
        {
            // An unattended run picks no quality tier for the player on a fresh store.
            string output = Start.StartJobTests.Run("--prefs-namespace qa-menushot --prefs-reset --menu-shot", null, out _, 8);
            // The limit here is 8 seconds. The build line shows the player started, and the
            // missing quality line is what the test takes as the sign of an unattended run.
            Assert.Contains("build commit=", output);
            Assert.DoesNotContain("first launch: quality", output);
        }
    }

    /// <summary>The F1 tuning panel on a match the player loop runs in this process.</summary>
    [Collection("Player")]
    public class TuningPanelJobTests
    {
        [Fact]
        public void F1OpensTheTuningPanelOverARunningMatchAndF1ClosesIt()
        {
            // The callback is called again and again until it returns true or the 1500 limit runs
            // out. The stage number carries the steps across calls: press F1, wait for the panel
            // to open, release the key, press F1 again, then wait for the panel to close.
            TuningPanel panel = null;
            int stage = 0, at = 0;
            bool inputOffWhileOpen = false, inputBack = false;
            CursorLockMode cursor = CursorLockMode.Locked;
            Hud.HudJobTests.Play("FFA", (r, n) =>
            {
                // Nothing is done until n reaches 20, which gives the match time to come up before
                // any key is queued.
                if (n < 20) return false;
                if (stage == 0) { panel = r.GetComponent<TuningPanel>(); InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(Key.F1)); stage = 1; }
                else if (stage == 1 && panel.IsOpen)
                {
                    // While the panel is open, the player's input is expected to be off and the
                    // cursor lock to be read as None.
                    inputOffWhileOpen = !r.Input.Enabled;
                    cursor = Cursor.lockState;
                    InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState());
                    stage = 2; at = Time.frameCount;
                }
                else if (stage == 2 && Time.frameCount > at + 2) { InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(Key.F1)); stage = 3; }
                else if (stage == 3 && !panel.IsOpen) { inputBack = r.Input.Enabled; InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState()); return true; }
                return false;
            }, 1500);
            Assert.NotNull(panel);
            // Reaching stage 3 with input back on means the panel both opened and closed, and gave
            // input back once it closed.
            Assert.True(stage == 3 && inputBack, "stage " + stage + " input back " + inputBack);
            Assert.True(inputOffWhileOpen);
            Assert.Equal(CursorLockMode.None, cursor);
            Assert.Contains("Game config", panel.SectionTitles());
        }

        [Fact]
        public void TheTuningPanelsFeelTabShowsTheFeelPageAndSaveWritesTheConfig()
        {
            // SAVE writes under the persistent data path: this run's lives in a home of its own.
            string home = Path.Combine(Path.GetTempPath(), "solrivio-tuning-" + Guid.NewGuid().ToString("N")), realHome = Environment.GetEnvironmentVariable("HOME");
            // The panel draws its captions in upper case, as GAME CONFIG shows, so the first feel
            // group's title is looked for upper-cased.
            string feelCaption = FeelTuning.Groups[0].Title.ToUpperInvariant();
            int stage = 0, at = 0;
            bool gameFirst = false, feelShown = false;
            Vector2 point = default;
            // Presses the left button over the control laid out with this text (IMGUI's y runs down from the top).
            bool Press(string text)
            {
                int i = GUI.laidOut.FindIndex(c => c.text == text);
                if (i < 0) return false;
                // Input System mouse positions count up from the bottom, so the centre's y is
                // subtracted from Screen.height.
                point = new Vector2(GUI.laidOut[i].rect.center.x, Screen.height - GUI.laidOut[i].rect.center.y);
                InputSystem.QueueStateEvent(Mouse.current, new MouseState { position = point, buttons = 1 });
                // The frame of the press is stored so the release can wait until later becomes
                // true.
                at = Time.frameCount;
                return true;
            }
            // HOME points at the temp folder for the whole play, so the persistent data path, and
            // the saved file with it, lands there. The finally block puts the real HOME back even
            // when an assert fails.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(home).FullName);
            try
            {
                Hud.HudJobTests.Play("FFA", (r, n) =>
                {
                    if (n < 20) return false;
                    // later is true once at least two frames have passed since the last press or
                    // release.
                    bool later = Time.frameCount > at + 1;
                    if (stage == 0) { InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(Key.F1)); stage = 1; }
                    else if (stage == 1 && r.GetComponent<TuningPanel>().IsOpen && Press("FEEL"))
                    {
                        InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState());
                        // If GAME CONFIG is laid out when FEEL is pressed, the game page was the
                        // one shown first.
                        gameFirst = GUI.laidOut.Exists(c => c.text == "GAME CONFIG");
                        stage = 2;
                    }
                    else if ((stage == 2 || stage == 4) && later) { InputSystem.QueueStateEvent(Mouse.current, new MouseState { position = point }); at = Time.frameCount; stage++; }
                    else if (stage == 3 && later && Press("SAVE")) { feelShown = GUI.laidOut.Exists(c => c.text == feelCaption); stage = 4; }
                    else if (stage == 5 && later) return true;
                    return false;
                }, 1500);
                Assert.True(stage == 5, "stage " + stage);
                Assert.True(gameFirst && feelShown, "game page first " + gameFirst + ", feel page " + feelShown);
                // The confirmation text must name ConfigStore.SavePath, and the file must exist
                // under the temp HOME's unity3d config folder.
                Assert.Contains(GUI.laidOut, c => c.text == "Saved to " + ConfigStore.SavePath);
                Assert.True(File.Exists(Path.Combine(home, ".config", "unity3d", "Solrivio", "Solrivio", ConfigStore.Folder, ConfigStore.FileName)));
            }
            finally
            {
                // Restores HOME before the temp folder is deleted, so later tests run with the
                // real HOME again.
                Environment.SetEnvironmentVariable("HOME", realHome);
                if (Directory.Exists(home)) Directory.Delete(home, true);
            }
        }
    }
}
