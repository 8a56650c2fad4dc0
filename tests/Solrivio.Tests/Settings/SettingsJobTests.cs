/*
 * Tests the settings and profile code end to end against an in-memory store instead of the real
 * player prefs. Each test opens one or more Prefs.UseMemoryForTests scopes over a MemoryPrefs and
 * writes through the same calls the pages use. It then opens a fresh scope over the same
 * MemoryPrefs to check what survived, which stands in for a restart. Some tests plant raw values
 * in the store first, to check the fallbacks for bad saves. Others cover command-line pref flags,
 * a separate prefs namespace, the v1-to-v2 profile migration, and menus opening on the requested
 * settings tab.
 */
using System;
using System.Collections.Generic;
using Solrivio.Game;
using Solrivio.Sim;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace Solrivio.Tests.Settings
{
    /// <summary>The SETTINGS and PROFILE jobs through the rows, bindings and stores the pages call.
    /// A MemoryPrefs store outlives its scope the way PlayerPrefs outlives a run of the player.</summary>
    [Collection("Prefs")]
    public class SettingsJobTests
    {
        /// <summary>
        /// One row per settings tab, each with a value away from its default, so a row that failed
        /// to save or reload would show up as a mismatch.
        /// </summary>
        static readonly (string Key, float Value)[] TabRows =
        {
            ("solrivio.sens", 3.5f), ("solrivio.fov", 95f), ("solrivio.volume", 0.4f),
            ("solrivio.quality", 1f), ("solrivio.display.mode", 2f), ("solrivio.ui.colourVision", 1f),
            ("solrivio.ui.hudScale", 120f), ("solrivio.crosshair.style", 2f),
        };

        [Fact]
        public void ASettingOnEachTabIsAppliedAndKeptAcrossARestart()
        {
            var disk = new MemoryPrefs();
            using (Prefs.UseMemoryForTests(disk))
            {
                // Writing volume 0.4 must already have moved the mixer's master level inside the
                // same scope, before any restart.
                foreach (var row in TabRows) SettingsCatalog.Find(row.Key).Write(row.Value);
                Assert.Equal(0.4f, SoundMixer.MasterLevel, 3);
            }
            using (Prefs.UseMemoryForTests(disk))
            {
                // The second scope re-reads the UI prefs so that HudScale comes from the store
                // written in the first scope rather than from what is already held in memory.
                PlayerUiPrefs.Reload();
                foreach (var row in TabRows) Assert.Equal(row.Value, SettingsCatalog.Find(row.Key).Read(), 3);
                Assert.Equal(120, PlayerUiPrefs.HudScale);
            }
        }

        [Fact]
        public void AnOutOfRangeOrUnreadableSavedValueFallsBack()
        {
            var disk = new MemoryPrefs();
            // The bad values are written to the store directly, bypassing SettingDef.Write, so
            // they look like a damaged save that Read has to cope with.
            disk.SetFloat("solrivio.fov", 500f);
            disk.SetFloat("solrivio.sens", float.NaN);
            disk.SetInt("solrivio.display.mode", 9);
            using (Prefs.UseMemoryForTests(disk))
            {
                Assert.Equal(120f, SettingsCatalog.Find("solrivio.fov").Read());          // clamped to the row's top
                Assert.Equal(2f, SettingsCatalog.Find("solrivio.sens").Read());           // the row's default
                Assert.Equal(2f, SettingsCatalog.Find("solrivio.display.mode").Read());   // the nearest mode kept
            }
        }

        [Fact]
        public void ARebindDrivesTheActionAndIsKeptAcrossARestart()
        {
            var disk = new MemoryPrefs();
            using (Prefs.UseMemoryForTests(disk))
            {
                // Unloading first makes the bindings load from this scope's empty store, so Set
                // starts from defaults.
                KeyBindings.Unload();
                Rebind r = KeyBindings.Set(KeyBindings.Reload, Key.T, false, false);
                Assert.True(r.Changed);
                Assert.Equal(KeyBindings.Reload, KeyBindings.ActionOn(Key.T));

                var kb = InputSystem.AddDevice<Keyboard>();
                // A real keyboard state event with T down checks that Pressed follows the rebound
                // key on the device, not just the binding table.
                InputSystem.QueueStateEvent(kb, new KeyboardState(Key.T));
                InputSystem.Update();
                Assert.True(KeyBindings.Pressed(KeyBindings.Reload, kb));
                // The release event leaves the added keyboard with no key held once the scope
                // ends.
                InputSystem.QueueStateEvent(kb, new KeyboardState());
                InputSystem.Update();
            }
            using (Prefs.UseMemoryForTests(disk))
            {
                // Unloading again forces Get to load from the store, proving the rebind to T was
                // saved in the first scope.
                KeyBindings.Unload();
                Assert.Equal(Key.T, KeyBindings.Get(KeyBindings.Reload));
                KeyBindings.ResetAll();
            }
            // Dropped again outside any memory scope so that bindings loaded from the test store
            // do not stay in memory.
            KeyBindings.Unload();
        }

        [Fact]
        public void APrefFlagOverridesOneRunAndIsNeverSaved()
        {
            var disk = new MemoryPrefs();
            disk.SetFloat("solrivio.fov", 100f);
            var lines = new List<string>();
            using (PrefOverrides.UseForTests(lines))
            using (Prefs.UseMemoryForTests(disk))
            {
                // Apply returns how many overrides it took: the leading "game" argument is passed
                // over and the one valid pair counts as 1.
                Assert.Equal(1, PrefOverrides.Apply(new[] { "game", "--pref", "solrivio.fov=90" }, SettingsCatalog.All));
                SettingDef fov = SettingsCatalog.Find("solrivio.fov");
                Assert.Equal(90f, fov.Read());
                fov.Write(115f);                                  // the flag holds the run
                Assert.Equal(90f, fov.Read());
                // An unknown key is refused, applies nothing and logs a line starting with the
                // refused prefix.
                Assert.Equal(0, PrefOverrides.Apply(new[] { "--pref", "solrivio.nope=1" }, SettingsCatalog.All));
                Assert.Contains(lines, l => l.StartsWith(PrefOverrides.RefusedLinePrefix, StringComparison.Ordinal));
            }
            // After the scopes close, the store still holds 100. Neither the flag value 90 nor the
            // write of 115 reached it.
            Assert.Equal(100f, disk.GetFloat("solrivio.fov", 0f));
        }

        [Fact]
        public void APrefFlagIsInForceFromTheStart()
        {
            // Runs the startup path with these arguments until the override summary line appears.
            // The line must count both pairs: one applied and one refused.
            string line = Start.StartJobTests.RunUntil("--pref solrivio.fov=90 --pref solrivio.nope=1", PrefOverrides.SummaryLinePrefix);
            Assert.Contains("1 applied, 1 refused", line);
        }

        [Fact]
        public void ANamespaceKeepsItsOwnStoreAndResetClearsOnlyIt()
        {
            // The namespace is lower-cased, so "QA" and "qa" name the same store. The "=" form is
            // accepted too.
            Assert.Equal("qa", Prefs.ParseNamespace(new[] { "game", "--prefs-namespace", "QA" }));
            Assert.Equal("qa", Prefs.ParseNamespace(new[] { "--prefs-namespace=qa" }));
            // A value that is itself a flag is rejected and yields InvalidNamespace rather than
            // being taken as a name.
            Assert.Equal(Prefs.InvalidNamespace, Prefs.ParseNamespace(new[] { "--prefs-namespace", "--prefs-reset" }));

            var disk = new MemoryPrefs();
            disk.SetFloat("solrivio.fov", 100f);
            using (Prefs.UseMemoryForTests(disk, "qa"))
            {
                // Inside the "qa" namespace, keys are prefixed with "ns.qa.". The unprefixed 100
                // is therefore invisible, and the row gives 110 instead.
                Assert.Equal(110f, SettingsCatalog.Find("solrivio.fov").Read());   // the real value is not read
                SettingsCatalog.Find("solrivio.fov").Write(85f);
                Assert.Equal(85f, disk.GetFloat("ns.qa.solrivio.fov", 0f));
                // ClearNamespace removes only prefixed keys, so the unprefixed "solrivio.fov" of
                // 100 is still there afterwards.
                Assert.True(Prefs.ClearNamespace());
                Assert.False(disk.HasKey("ns.qa.solrivio.fov"));
            }
            Assert.Equal(100f, disk.GetFloat("solrivio.fov", 0f));
            using (Prefs.UseMemoryForTests(disk))
            {
                // With no namespace in force, there is nothing of its own to clear, so the call
                // reports false.
                Assert.False(Prefs.ClearNamespace());                              // the player's own settings stay
            }
        }

        [Fact]
        public void AV1ProfileMigratesOnceAndAFinishedMatchShowsOnTheProfile()
        {
            var disk = new MemoryPrefs();
            // Only v1-style stat keys are planted, with no v2 profile, so LoadProfile has to
            // migrate.
            disk.SetInt("solrivio.stats.matches", 5);
            disk.SetInt("solrivio.stats.wins", 3);
            disk.SetInt("solrivio.stats.losses", 1);
            disk.SetInt("solrivio.stats.kills", 40);
            disk.SetInt("solrivio.stats.headshots", 10);
            disk.SetInt("solrivio.stats.assists", 4);
            disk.SetString("solrivio.stats.recent.0.map", "Shipment");
            disk.SetString("solrivio.stats.recent.0.mode", "FFA");
            disk.SetInt("solrivio.stats.recent.0.kills", 12);
            using (Prefs.UseMemoryForTests(disk))
            {
                PlayerStats.LoadProfile();
                Assert.Equal(ProfileSource.Migrated, PlayerStats.LastSource);
                ProfileData p = PlayerStats.Profile;
                Assert.Equal(1, p.MigratedFrom);
                // Draws are derived: 5 matches minus 3 wins minus 1 loss gives 1.
                Assert.Equal(1, p.Draws);
                // Career score is rebuilt from the v1 totals: 40 kills at 100, 10 headshots at 25
                // and 4 assists at 50 make 4000 + 250 + 200 = 4450.
                Assert.Equal(40 * 100 + 10 * 25 + 4 * 50, p.CareerScore);
                Assert.Equal("Shipment", p.Recent[0].Map);

                var stats = new MatchStats(11) { Kills = 7, Deaths = 2, Score = 700 };
                var match = new MatchSummary { Map = "Rust", Mode = "TDM", Result = PlayerStatsCore.ResultWin, Seconds = 300f, Stats = stats };
                Assert.True(PlayerStats.RecordMatch(in match));
                match.Map = "Range";
                // Recording the same summary again with only the map changed returns false. The
                // reload below shows Rust, not Range, at the top of the recent list.
                Assert.False(PlayerStats.RecordMatch(in match));
            }
            using (Prefs.UseMemoryForTests(disk))
            {
                PlayerStats.LoadProfile();
                Assert.Equal(ProfileSource.Saved, PlayerStats.LastSource);
                // The second load reads the saved v2 profile, not the v1 keys. Kills are 40 + 7 =
                // 47 and wins are 3 + 1 = 4.
                Assert.Equal(47, PlayerStats.Profile.Kills);
                Assert.Equal(4, PlayerStats.Profile.Wins);
                Assert.Equal("Rust", PlayerStats.Profile.Recent[0].Map);
            }
        }

        [Fact]
        public void AnUnreadableProfileFallsBackToItsBackup()
        {
            var disk = new MemoryPrefs();
            // The main profile is not complete JSON, while the ".bak" copy is, so the load must
            // fall back to the backup's 9 kills.
            disk.SetString("solrivio.profile.v2", "{\"Kills\":3");
            disk.SetString("solrivio.profile.v2.bak", "{\"Kills\":9,\"SchemaVersion\":2}");
            using (Prefs.UseMemoryForTests(disk))
            {
                PlayerStats.LoadProfile();
                Assert.Equal(ProfileSource.Backup, PlayerStats.LastSource);
                Assert.Equal(9, PlayerStats.Profile.Kills);
            }
        }

        [Fact]
        public void TheMenuAndThePauseMenuOpenSettingsOnTheTabAskedFor()
        {
            using (Prefs.UseMemoryForTests(new MemoryPrefs()))
            {
                var menu = new UnityEngine.GameObject("Menu").AddComponent<MenuController>();
                // The route names the tab after the colon, and the settings page must open on
                // Audio rather than on its first tab.
                menu.Open("settings:audio");
                var settings = Assert.IsType<SettingsPage>(menu.Stack.Top);
                Assert.Equal(SettingsTab.Audio, settings.Screen.CurrentTab);
                foreach (SettingsTab tab in Enum.GetValues(typeof(SettingsTab)))
                {
                    settings.Screen.SelectTab(tab);
                    SettingsTabView view = settings.Screen.View(tab);
                    // Every tab must offer either setting rows or a controls view, and every
                    // slider row must have a thumb block.
                    Assert.True(view.Rows.Count > 0 || view.Controls != null, tab + " has nothing to set");
                    Assert.All(view.Rows, r => Assert.True(r.Slider == null || r.Slider.Thumb != null, r.Def.Key + " has no block thumb"));
                }
                menu.Open("profile");
                Assert.All(Assert.IsType<ProfilePage>(menu.Stack.Top).Tiles, t => Assert.NotNull(t.Block));
                // The menu's GameObject is destroyed before the pause menu is built, so the two
                // never share the scene.
                UnityEngine.Object.DestroyImmediate(menu.gameObject);

                var pause = new UnityEngine.GameObject("Runner").AddComponent<PauseMenu>();
                // The pause menu takes the same route form and must put its own settings page on
                // top of its stack.
                pause.OpenForTest("settings:controls");
                Assert.Same(pause.Settings, pause.Stack.Top);
                Assert.Equal(SettingsTab.Controls, pause.Settings.Screen.CurrentTab);
                UnityEngine.Object.DestroyImmediate(pause.gameObject);
            }
        }

        [Fact]
        public void AFeelGroupBindsTheFieldsItListsInOrder()
        {
            // The first feel group must bind its four camera fields in the order it lists them.
            FeelGroup smoothing = FeelTuning.Groups[0];
            FeelBinding[] bindings = FeelTuning.Bindings(smoothing);
            Assert.Equal(new[] { "Camera.StepSmoothing", "Camera.StepSmoothSeconds", "Camera.StepMinRise", "Camera.StepSnapRise" },
                Array.ConvertAll(bindings, b => b.Key));
        }
    }
}
