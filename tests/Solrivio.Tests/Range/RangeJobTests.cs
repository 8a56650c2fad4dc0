/*
 * Runs the range jobs end to end in two ways. RunScript starts the player on a QA script and reads
 * back the script's verdict line. Play runs the player loop in this process with a memory prefs
 * store and calls a list of step closures on every sim tick. Each step returns true when it is
 * done, and Play then moves on to the next one. The step index is shared by every runner the loop
 * creates, but only the newest runner's ticks drive it. The run quits when all steps are done or
 * after 6000 ticks of one runner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Solrivio.Game;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using Xunit;
using Vec = System.Numerics.Vector3;

namespace Solrivio.Tests.Range
{
    /// <summary>Each range job as the player runs it from `--map Range`: a QA script drives the local body
    /// through the station and its own checks decide; the player ends with the script's verdict. The jobs the
    /// script cannot read (the HUD, an attended run's cards and numbers, the stations' own counts) run on the
    /// Range in this process, the body driven by steps through the player's own input.</summary>
    [Collection("Player")]
    public class RangeJobTests
    {
        /// <summary>
        /// Each script runs in its own prefs namespace named after it, so scripted runs do not read
        /// or write one another's saved values. The call returns the player's output up to the
        /// "script end" line.
        /// </summary>
        static string RunScript(string script)
        {
            // The player runs from the repository root.
            return Start.StartJobTests.Run("--prefs-namespace rangetest-" + script + " --map Range --script tests/Solrivio.Tests/Range/qa/" + script + ".json", "script end", out _, 120);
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
            // When the verdict is missing, the assertion message starts at the first "script fail"
            // line so the reason comes first; if there is no such line, the whole output is shown.
            int fail = output.IndexOf("script fail", StringComparison.Ordinal);
            Assert.True(output.Contains("script end ok name=" + script), fail >= 0 ? output.Substring(fail) : output);
        }

        /// <summary>Runs the player loop on the Range with <paramref name="prefs"/>, each step called after every
        /// sim step until it answers true, then the next, all of them within 6000 steps.</summary>
        static void Play(MemoryPrefs prefs, params Func<GameRunner, bool>[] steps)
        {
            // Forces Application's private static batch-mode field to true through reflection
            // before the loop starts; being static, it stays set for the rest of the process.
            typeof(Application).GetField("s_BatchMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            // runners counts the runners created during this Play call; step is the shared index
            // of the next step to call.
            int runners = 0, step = 0;
            Action<GameRunner> attach = r =>
            {
                // Each runner captures its own id when it is created and keeps its own tick count
                // n, so the 6000 cap is counted per runner.
                int n = 0, id = ++runners;
                r.OnTick += s =>
                {
                    // A tick from any runner that is no longer the newest returns at once, so an
                    // older runner can neither advance nor repeat a step.
                    if (id != runners) return;
                    // A step is called on every tick until it answers true, so at most one step
                    // finishes per tick.
                    if (step < steps.Length && steps[step](r)) step++;
                    // Quitting ends the loop so that PlayerLoopHost.Run returns and the step count
                    // can be checked below.
                    if (step == steps.Length || ++n >= 6000) Application.Quit(0);
                };
            };
            // The handler is removed in finally even if Run throws, so a later Play does not also
            // have this run's steps driven.
            GameRunner.OnRunnerCreated += attach;
            using (Prefs.UseMemoryForTests(prefs))
            {
                try { PlayerLoopHost.Run(new[] { typeof(GameRunner).Assembly }, new[] { "Range", "Menu" }); }
                finally { GameRunner.OnRunnerCreated -= attach; }
            }
            // If the loop quit on the 6000-tick cap, step is short of the list's length and the
            // message names the step that never answered true.
            Assert.True(step == steps.Length, "the Range stalled at step " + step);
        }

        // The steps: put the body on a point, aim it at one, press or hold buttons, wait.
        static Func<GameRunner, bool> To(Vec feet) => r =>
        {
            // Moves the body and zeroes its velocity so no earlier motion carries it off the
            // point. The step answers true at once, so it takes one tick.
            CombatantState me = r.LocalPlayer;
            me.Position = feet; me.Velocity = Vec.Zero;
            return true;
        };
        /// <summary>
        /// Looks up a named marker in the runner's layout and moves the body to its position in the
        /// same tick.
        /// </summary>
        static Func<GameRunner, bool> To(string marker) => r => { r.Layout.TryGetMarker(marker, out Marker m); return To(m.Position)(r); };
        static Func<GameRunner, bool> Aim(Vec at) => r =>
        {
            Vec to = at - r.LocalPlayer.EyePosition(r.Config);
            // Yaw comes from atan2(x, z), so 0 degrees faces +Z and 90 faces +X.
            r.Input.Yaw = Mathf.Atan2(to.X, to.Z) * Mathf.Rad2Deg;
            // Pitch is the angle above the horizontal. For example, a point 1 m above the eye and
            // 1 m away on the ground gives atan2(1, 1) = 45 degrees.
            r.Input.Pitch = Mathf.Atan2(to.Y, Mathf.Sqrt(to.X * to.X + to.Z * to.Z)) * Mathf.Rad2Deg;
            return true;
        };
        /// <summary>
        /// Press sets the buttons as newly pressed with nothing held, which gives a single press
        /// edge. Hold sets them as held with nothing newly pressed, and Hold(None) releases
        /// everything. Both pass 0 for the first two arguments.
        /// </summary>
        static Func<GameRunner, bool> Press(Buttons b) => r => { r.Input.SetScriptedInput(0f, 0f, Buttons.None, b); return true; };
        static Func<GameRunner, bool> Hold(Buttons b) => r => { r.Input.SetScriptedInput(0f, 0f, b, Buttons.None); return true; };
        /// <summary>
        /// The counter lives in the closure, so each Wait instance counts its own ticks only once.
        /// For example, Wait(5) answers true on its fifth call.
        /// </summary>
        static Func<GameRunner, bool> Wait(int ticks) { int n = 0; return r => ++n >= ticks; }
        // Single shots at a point, each aimed afresh once the kick has settled, until done.
        static Func<GameRunner, bool> Tap(Vec at, Func<GameRunner, bool> done)
        {
            int n = 0;
            return r =>
            {
                // done is checked before any shot, and fire is released once it holds, so the next
                // step starts with nothing held.
                if (done(r)) { Hold(Buttons.None)(r); return true; }
                // The shot fires on calls 0, 20, 40 and so on, and fire is released on every other
                // call. Each shot is therefore a fresh press, aimed again after 19 ticks without
                // firing.
                if (n++ % 20 == 0) { Aim(at)(r); Press(Buttons.Fire)(r); }
                else Hold(Buttons.None)(r);
                return false;
            };
        }

        static Transform Hud(string name) => Tests.Hud.HudJobTests.Find(HudRoot.Instance.Canvas.transform, name);
        /// <summary>
        /// True only when the named HUD transform exists and is active in the hierarchy.
        /// </summary>
        static bool On(string name) { Transform t = Hud(name); return t != null && t.gameObject.activeInHierarchy; }

        [Fact]
        public void TheSitePlanConsoleShowsTheWelcomeCard()
        {
            var prefs = new MemoryPrefs();
            // The profile already has the welcome card marked as seen, so the card must stay down
            // until the console is used.
            prefs.SetInt("solrivio.stats.range.welcome.seen", 1);
            bool before = true;
            string card = null;
            // before is read 20 ticks into the run. The last step keeps polling until the card is
            // up and its text can be read.
            Play(prefs, Wait(20), r => { before = On("Range Welcome Card"); return true; },
                To("hub.siteplan"), Wait(5), Press(Buttons.Interact),
                r => (card = On("Range Welcome Card") ? Hud("Range Welcome Text").GetComponent<TMP_Text>().text : null) != null);
            Assert.False(before, "the card came up again on a profile that has seen it");
            Assert.Contains("THE RANGE", card);
        }

        [Fact]
        public void TheMovingDummiesRunTheirTrackAndTheConsoleChangesTheirPace()
        {
            RangeDummies dummies = null;
            float from = 0f, to = 0f;
            RangeTrackSpeed speed = RangeTrackSpeed.Off;
            // Reads the x position of the first dummy on the moving track. The dummies reference
            // is filled by the first step, before this is called.
            Func<GameRunner, float> trackA = r => r.Sim.Combatants[dummies.IdOf(RangeDummyRole.Moving, 0)].Position.X;
            // The dummy must move more than 1 unit over 128 ticks. One interact at the console
            // must then leave the speed at Sprint.
            Play(new MemoryPrefs(), r => { dummies = r.GetComponent<RangeDummies>(); from = trackA(r); return true; },
                Wait(128), r => { to = trackA(r); return true; },
                To("moving.console"), Wait(5), Press(Buttons.Interact), Wait(5), r => { speed = dummies.Speed; return true; });
            Assert.True(Math.Abs(to - from) > 1f, "track A stood at " + from + " then " + to);
            Assert.Equal(RangeTrackSpeed.Sprint, speed);
        }

        [Fact]
        public void TheOpticsSpreadWallReportsTheGroupAndItsMoa()
        {
            SpreadWall wall = null;
            string board = null;
            // Aims at a point on the spread wall and waits 64 ticks, then holds fire for 48 ticks
            // and releases.
            Play(new MemoryPrefs(), To(RangeLayout.OpticsFiringPosition), Aim(new Vec(-12.6f, 1.6f, 13f)), Wait(64),
                Hold(Buttons.Fire), Wait(48), Hold(Buttons.None), Wait(10),
                r => { wall = r.GetComponent<SpreadWall>(); board = wall.BoardLabel.text; return true; });
            Assert.True(wall.GroupSampleCount >= 2, board);
            Assert.Matches("^GROUP \\d+ CM  \\d+ MOA\n\\d+ SHOTS AT \\d+\\.\\d M$", board);
            // The MOA figure is the text after the double space, up to the next space. For
            // example, "GROUP 12 CM  4 MOA\n..." splits on the double space into "4 MOA\n...",
            // whose first word is 4. That figure must equal the rounded GroupMinutes.
            Assert.Equal(Mathf.RoundToInt(wall.GroupMinutes), int.Parse(board.Split("  ")[1].Split(' ')[0]));
        }

        [Fact]
        public void TheKillHousePlayedByShootingReachesTheFinishPadWithItsTimeBooked()
        {
            var prefs = new MemoryPrefs();
            RangeKillHouse house = null;
            MapLayout map = RangeLayout.Build();
            // Each room's targets from where the room shows them: the start pad, the middle room, the west room.
            Vec pad = new Vec(-23.2f, 3f, -25f), middle = new Vec(-28f, 3f, -28.5f), north = new Vec(-28f, 3f, -22f), west = new Vec(-33.5f, 3f, -22f);
            // Each pair is a target index and the point to shoot it from, and the list order is
            // the order the targets are shot in.
            var plan = new[] { (7, pad), (11, pad), (3, pad), (2, pad), (6, middle), (10, north), (8, west), (9, west), (4, west), (5, west), (0, west), (1, west) };
            // The body first stands at the kill house's station, so a death would put it back there.
            var steps = new List<Func<GameRunner, bool>>
            {
                To("station.kh"), Wait(5), To(RangeKillHouse.StartMarker), r => (house = RangeKillHouse.Instance).Run.State == KillHouseState.Running
            };
            foreach (var (t, from) in plan)
            {
                // Uses a freshly built layout only to find each target's marker, and aims 1.3
                // above it.
                map.TryGetMarker(RangeKillHouse.TargetMarker(t), out Marker m);
                steps.Add(To(from));
                // A target counts as down when its combatant, named with a two-digit index such as
                // "Target 07", is no longer Present.
                steps.Add(Tap(m.Position + new Vec(0f, 1.3f, 0f), r => !r.Sim.Combatants.First(c => c.Name == "Target " + t.ToString("00")).Present));
            }
            steps.Add(To(RangeKillHouse.FinishMarker));
            // Stepping onto the finish must take the run out of Running before Play ends.
            steps.Add(r => house.Run.State != KillHouseState.Running);
            Play(prefs, steps.ToArray());
            Assert.Equal(KillHouseState.Finished, house.Run.State);
            // The store starts empty, so the first finished run must be booked as the best time
            // with exactly its final seconds.
            Assert.Equal(house.Run.FinalSeconds, prefs.GetFloat(PlayerStats.RangeBestKey, 0f));
        }

        [Fact]
        public void LaneHitsPutUpFloatingNumbersAndTheHudReadout()
        {
            string number = null, panel = null;
            // Aims 1.3 above the first lane target's position.
            Vec target = RangeLayout.LaneTargetPositions()[0] + new Vec(0f, 1.3f, 0f);
            Play(new MemoryPrefs(), To("lane.fire.0"), Aim(target), Wait(64),
                Tap(target, r => (number = RangeDamageNumbers.Instance?.Labels.FirstOrDefault(l => l != null && l.enabled)?.text) != null),
                Tap(target, r => r.GetComponent<RangeReadout>().Book.HasKill), Wait(10),
                r => (panel = On("Range Readout") ? Tests.Hud.HudJobTests.Find(Hud("Range Readout"), "Readout").GetComponent<TMP_Text>().text : null) != null);
            Assert.Matches("^\\d+", number);
            Assert.Contains("LAST KILL  ", panel);
            // A booked kill must show real values: no "-" for the last kill and no zero damage.
            Assert.DoesNotContain("LAST KILL  -", panel);
            Assert.DoesNotContain("DAMAGE  0", panel);
        }

        [Fact]
        public void AFlashThroughTheBoothWindowReadsTheBounceAndTheFlash()
        {
            RangeGrenadeBook book = null;
            // Stands 6 m west of the aim point and 2.3 m below it, throws one tactical, and waits
            // until both a first bounce and a booth entry are active.
            Play(new MemoryPrefs(), To(new Vec(28f, 0f, -15f)), Aim(new Vec(34f, 2.3f, -15f)), Wait(20),
                Press(Buttons.Tactical),
                r => (book = r.GetComponent<RangeGrenades>().Book).FirstBounce.Active && book.Booth.Any(b => b.Active));
            Assert.StartsWith("FIRST BOUNCE ", book.FirstBounce.Text);
            Assert.StartsWith("FLASHED ", book.Booth.First(b => b.Active).Text);
        }

        [Fact]
        public void TheGunRackHoldsTenGunsAndShowsTheCardOfTheOneAtHand()
        {
            int awp = WeaponDefs.IndexOf(WeaponId.Awp), placed = 0;
            string card = null, name = null;
            // The rack is read 5 ticks in, and the AWP's display name comes from the runner's
            // config.
            Play(new MemoryPrefs(), Wait(5), r => { placed = r.GetComponent<RangeGunRack>().PlacedCount; name = r.Config.Weapons[awp].Name; return true; },
                To("rack.stand." + awp), r => (card = r.GetComponent<RangeGunRack>().HudCardShowing) != null);
            Assert.Equal(RangeGunRack.RackCount, placed);
            // Both sides are upper-cased, so the card may show the name in any case.
            Assert.Contains(name.ToUpperInvariant(), card.ToUpperInvariant());
        }

        [Fact]
        public void TheAmmoCansStandOnTheLaneCounterTop()
        {
            MapLayout map = RangeLayout.Build();
            // Builds the dressing from a layout outside the player loop; the root is destroyed in
            // finally so the objects do not outlive the test.
            Transform root = RangeDressing.Build(null, map, null);
            try
            {
                float top = map.Boxes.First(b => b.Name == "lanes counter L1").Top;
                // The can's centre must sit half its height above the counter top, to three
                // decimals, so that its base rests on the counter.
                Assert.Equal(top + RangeDressing.CanSize.y / 2, root.Find("Ammo can 1.0").position.y, 3);
            }
            finally { UnityEngine.Object.DestroyImmediate(root.gameObject); }
        }

        [Fact]
        public void TheArenaConsolesSetTheBotsAndTheTierAndTheRoundIsFirstToTen()
        {
            RangeBots bots = null;
            int count = 0;
            string tier = null;
            // Each tick kills the first living bot, credited to the local player, until the round
            // is no longer live.
            Func<GameRunner, bool> kill = r =>
            {
                if (!bots.RoundLive) return true;
                CombatantState bot = r.Sim.Combatants.FirstOrDefault(c => c.Alive && c.Name.StartsWith("Bot "));
                if (bot != null) r.Sim.KillForTest(bot.Id, r.LocalPlayer.Id);
                return false;
            };
            // The first step waits until the arena has bots. Each console is then pressed once,
            // and its value is read 5 ticks later.
            Play(new MemoryPrefs(), r => (bots = r.GetComponent<RangeBots>()).ArenaBotCount > 0,
                To("arena.console.bots"), Wait(5), Press(Buttons.Interact), Wait(5), r => { count = bots.ArenaBotCount; return true; },
                To("arena.console.difficulty"), Wait(5), Press(Buttons.Interact), Wait(5), r => { tier = bots.Difficulty; return true; },
                To("arena.console.round"), Wait(5), Press(Buttons.Interact), r => bots.RoundLive, kill);
            Assert.Equal(4, count);
            Assert.Equal("Hard", tier);
            // The round must end won, with the player's kills equal to the round's kill target.
            Assert.Equal(RangeRoundResult.Won, bots.Round.Result);
            Assert.Equal(RangeRound.KillTarget, bots.Round.PlayerKills);
        }
    }
}
