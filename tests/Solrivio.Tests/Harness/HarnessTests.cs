/*
 * Checks the game's QA and capture tools against the shipped data folder and against small
 * hand-written inputs. Each fact either loads a shipped file located through Root, or passes an
 * inline JSON string or argument list and asserts on the error text, exit code or values that come
 * back. Root is the only helper the facts share, and they keep no state between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Solrivio.Game;
using Solrivio.Sim;
using Xunit;

namespace Solrivio.Tests.Harness
{
    /// <summary>The QA and capture harnesses: the pose table, the QA scripts, the first-launch
    /// fixtures, the demo profile, the film's shot and cursor, the sight-shot switches, the bench's
    /// first uses, the tuning panel's save and the UI test's seam.</summary>
    public class HarnessTests
    {
        /// <summary>
        /// Walks up from the test binary's folder one parent at a time until it finds a folder
        /// holding 001_Assets/src. Past the drive root GetDirectoryName returns null, so the loop
        /// stops there and the assert fails the test rather than spinning.
        /// </summary>
        static string Root()
        {
            string dir = AppContext.BaseDirectory;
            while (dir != null && !Directory.Exists(Path.Combine(dir, "001_Assets", "src"))) dir = Path.GetDirectoryName(dir);
            Assert.NotNull(dir);
            return dir;
        }

        /// <summary>
        /// Every shipped-file fact reads its input from under this folder, so moving the Assets
        /// folder breaks all of them at once.
        /// </summary>
        static string DataPath() => Path.Combine(Root(), "001_Assets", "src", "Assets");

        [Fact]
        public void TheShippedPoseTableIsFoundAboveTheDataFolderAndEveryPoseBuilds()
        {
            // Asking for "all" makes the plan take every pose in the table, so its chosen list
            // must be exactly as long as the table's pose list.
            HudPosePlan plan = HudPosePlan.Prepare(new[] { "--hudpose", "all", "--hudposes-out", "out" }, DataPath());
            Assert.Null(plan.Error);
            Assert.Equal(plan.Table.Poses.Count, plan.Poses.Count);
            foreach (HudPoseDef def in plan.Poses)
            {
                // The name given to TryBuild is the one the kill-single pose must put in its first
                // feed row as the killer.
                Assert.True(def.TryBuild("RIVET", out HudPose pose, out string error), def.Name + ": " + error);
                if (def.Name == "kill-single") Assert.Equal("RIVET", pose.Feed0.Killer);
                if (def.Name == "death-card") Assert.True(pose.DeathCard.Shown);
            }
        }

        [Fact]
        public void AnUnknownPoseIsRefusedWithTheTablesNames()
        {
            HudPosePlan plan = HudPosePlan.Prepare(new[] { "--hudpose", "nosuch", "--hudposes-out", "out" }, DataPath());
            Assert.Contains("unknown pose 'nosuch'", plan.Error);
            Assert.Contains("death-card", plan.Error);
            // A refused pose name gives exit code 2, and the error lists the table's own pose
            // names, including death-card.
            Assert.Equal(2, plan.ExitCode);
        }

        [Fact]
        public void APoseSetsOnlyHudPoseFieldsOfTheirOwnType()
        {
            // Shared prefix of a one-pose table; each case below closes it with its own set
            // object.
            const string head = "{\"version\":1,\"poses\":[{\"n\":1,\"name\":\"a\",\"needs\":[\"ammo\"],\"set\":";
            // A misspelled key is still valid JSON, so Parse accepts it and only TryBuild refuses
            // it, naming the bad key.
            HudPoseTable typo = HudPoseTable.Parse(head + "{\"helth\":5}}]}", out string error);
            Assert.Null(error);
            Assert.False(typo.Poses[0].TryBuild("ME", out _, out error));
            Assert.Contains("helth", error);
            // The values' types are checked at build time, and the error names both fields in
            // their capitalised form, Weapon and Mag.
            HudPoseTable word = HudPoseTable.Parse(head + "{\"weapon\":\"Ak\",\"mag\":1.5}}]}", out error);
            Assert.False(word.Poses[0].TryBuild("ME", out _, out error));
            Assert.Contains("Weapon", error);
            Assert.Contains("Mag", error);
            // This text stops before its closing braces, so Parse itself fails and returns null
            // with an error.
            Assert.Null(HudPoseTable.Parse(head + "{\"health\":5", out error));
            Assert.NotNull(error);
        }

        [Fact]
        public void APoseKeptToAMapTakesTheGamesMapName()
        {
            // A maps list limits the pose to the named maps, so OnMap is true for Shipment and
            // false for any other name.
            HudPoseTable t = HudPoseTable.Parse("{\"version\":1,\"poses\":[{\"n\":1,\"name\":\"a\",\"needs\":[\"ammo\"],\"maps\":[\"Shipment\"],\"set\":{}}]}", out string error);
            Assert.Null(error);
            Assert.True(t.Poses[0].OnMap("Shipment"));
            Assert.False(t.Poses[0].OnMap("Rust"));
        }

        [Fact]
        public void EveryShippedQaScriptPassesTheRunnersOwnChecks()
        {
            string[] files = Directory.GetFiles(Path.Combine(DataPath(), "Resources", "qa"), "*.json");
            // Exactly five scripts are shipped; adding or removing one means changing this count.
            Assert.Equal(5, files.Length);
            // Validate returns null for a good script; on failure the message repeats the call so
            // it shows the runner's error text.
            foreach (string f in files) Assert.True(ScriptRunner.Validate(File.ReadAllText(f)) == null, f + ": " + ScriptRunner.Validate(File.ReadAllText(f)));
        }

        [Fact]
        public void TheFirstLaunchFixturesParseAndABadOneIsRefused()
        {
            foreach (string f in Directory.GetFiles(Path.Combine(Root(), "tools", "qa", "fixtures", "firstlaunch"), "*.json"))
            {
                var errors = new List<string>();
                Assert.NotNull(FirstLaunchCheck.ParseFixture(File.ReadAllText(f), errors));
                Assert.Empty(errors);
            }
            var bad = new List<string>();
            // One fixture with two faults: a non-integer value for an int key and the same key
            // listed twice. Both errors end up in the list, so ParseFixture keeps checking after
            // the first fault.
            FirstLaunchCheck.ParseFixture("{\"name\":\"x\",\"keys\":[{\"key\":\"a\",\"type\":\"int\",\"value\":\"1.5\"},{\"key\":\"a\",\"type\":\"int\",\"value\":\"2\"}]}", bad);
            Assert.Contains(bad, e => e.Contains("not an int"));
            Assert.Contains(bad, e => e.Contains("listed twice"));
        }

        [Fact]
        public void TheDemoProfileFoldsEveryRowWithItsLongestRifleKill()
        {
            MatchSummary[] matches = ProfileFixture.Matches();
            Assert.Equal(ProfileFixture.MatchCount, matches.Length);
            ProfileData p = ProfileFixture.Build();
            // Each fixture match must count as exactly one of a win, a loss or a draw.
            Assert.Equal(ProfileFixture.MatchCount, p.Wins + p.Losses + p.Draws);
            int kills = 0;
            foreach (MatchSummary m in matches) kills += m.Stats.Kills;
            Assert.Equal(kills, p.Kills);
            // The profile's longest kill must equal the fixture's longest AWP kill.
            Assert.Equal(ProfileFixture.LongestAwpKill, p.LongestKill);
            Assert.True(matches[0].Stats.Score > 0);
        }

        [Fact]
        public void TheMenuCursorMovesThenHoldsOverEachPlace()
        {
            // Traced timeline: the cursor rests until 1 s, then moves to "play" over 0.5 s and
            // holds it for 1 s until 2.5 s, then moves to "settings" until 3 s and stays. So 0.5 s
            // gives rest/rest with u 0, 1.25 s is halfway to play with u 0.5, 2 s is holding play
            // with u 1, 2.75 s is halfway to settings, and 9 s is past the end and stays on
            // settings.
            var shot = new FilmShot { Hover = new[] { "play", "settings" }, CursorInSeconds = 1f, CursorMoveSeconds = 0.5f, HoverSeconds = 1f };
            FilmCursorLeg[] legs = FilmMenuPlan.Legs(shot);
            FilmMenuPlan.Sample(legs, 0.5f, out string a, out string b, out float u);
            Assert.Equal(("rest", "rest", 0f), (a, b, u));
            FilmMenuPlan.Sample(legs, 1.25f, out a, out b, out u);
            Assert.Equal(("rest", "play", 0.5f), (a, b, u));
            FilmMenuPlan.Sample(legs, 2f, out a, out b, out u);
            Assert.Equal(("play", "play", 1f), (a, b, u));
            FilmMenuPlan.Sample(legs, 2.75f, out a, out b, out u);
            Assert.Equal(("play", "settings"), (a, b));
            FilmMenuPlan.Sample(legs, 9f, out a, out b, out u);
            Assert.Equal(("settings", "settings"), (a, b));
        }

        [Fact]
        public void TheShippedShotReadsAndAMissingOneIsRefused()
        {
            FilmShot shot = FilmRunner.ReadShot(Path.Combine(DataPath(), "Resources", "film", "shipment-flyover.json"), out string error);
            Assert.Null(error);
            Assert.Equal(FilmShot.KindFly, shot.Kind);
            Assert.Equal(3, shot.Path.Length);
            // The first path point's height of 12 comes from the shipped flyover file, so changing
            // that file breaks this check.
            Assert.Equal(12f, shot.Path[0].Pos.y);
            Assert.Null(FilmRunner.ReadShot(Path.Combine(Root(), "no-such-shot.json"), out error));
            // A path with no file gives null plus an error that begins with "no shot at".
            Assert.Contains("no shot at", error);
        }

        [Fact]
        public void OnlyALocalPageSwitchesTheSightHarnessOn()
        {
            // LocalYes needs both a loopback host and the parameter set to 1; the same parameter
            // on a public host is refused.
            Assert.True(SightShotRunner.LocalYes("http://127.0.0.1:8080/?sightshots=1", "sightshots"));
            Assert.False(SightShotRunner.LocalYes("http://127.0.0.1:8080/?sightshots=0", "sightshots"));
            Assert.False(SightShotRunner.LocalYes("https://example.com/?sightshots=1", "sightshots"));
            // The command-line flag alone turns all lasers on, but a URL parameter on a non-local
            // page does not.
            Assert.True(SightShotRunner.LasersAllAsked(new[] { "--lasers-all" }, null));
            Assert.False(SightShotRunner.LasersAllAsked(null, "https://example.com/?lasers-all=1"));
        }

        [Fact]
        public void AFlashThrowAndAFragThrowAreSeparateFirstUses()
        {
            // The tracker reports the first use of each event and tag pair once, so the frag and
            // the flash each get a line, and a repeated flash gives null.
            var firsts = new FirstUseTracker(WeaponDefs.SlotCount);
            Assert.Equal("first GrenadeThrown frag", firsts.Event(SimEventKind.GrenadeThrown, WeaponDefs.LethalTag));
            Assert.Equal("first GrenadeThrown flash", firsts.Event(SimEventKind.GrenadeThrown, WeaponDefs.TacticalTag));
            Assert.Null(firsts.Event(SimEventKind.GrenadeThrown, WeaponDefs.TacticalTag));
        }

        [Fact]
        public void TheTuningPanelsSaveKeepsTheSavedFilesLobbyOptionsAndTheLiveRest()
        {
            // The writer callback copies whatever it is handed into written by a JsonUtility round
            // trip, so written shows exactly what the panel would save.
            GameConfig live = ConfigStore.Shipped(), saved = ConfigStore.Shipped(), written = new GameConfig();
            live.TimeLimit = 99f;
            live.Gravity = 5f;
            Assert.True(TuningPanel.WriteWithoutLobbyOptions(live, saved, c => { UnityEngine.JsonUtility.FromJsonOverwrite(UnityEngine.JsonUtility.ToJson(c), written); return true; }));
            // TimeLimit comes from the saved file as a lobby option and Gravity from the live
            // config. Live still reads 99 afterwards, so the panel writes a merged copy and does
            // not change live.
            Assert.Equal((saved.TimeLimit, 5f), (written.TimeLimit, written.Gravity));
            Assert.Equal(99f, live.TimeLimit);
        }

        [Fact]
        public void TheUiTestsEndSplashSeamResolves()
        {
            // Missing returns null when the seam is found.
            Assert.Null(UiTestRunner.EndInUnattendedRuns.Missing());
        }
    }
}
