/*
 * Runs real matches through the Unity player loop inside the test process and checks what the HUD
 * shows by reading its canvas objects by name. Play puts Application into batch mode, applies the
 * menu's match settings, hooks each GameRunner as it is created and calls the test's callback
 * after every sim step. The callback scripts input, forces kills with KillForTest, records text,
 * visibility and alpha, and returns true to end the match. Find, Hud, On, Alpha and Text search
 * the HUD canvas depth first and treat a missing or inactive object as off. The tests change
 * static MatchSettings, rules and input state and put them back in finally blocks.
 */
using System;
using System.Reflection;
using Solrivio.Game;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace Solrivio.Tests.Hud
{
    /// <summary>The HUD's jobs on a match the player loop runs in this process, started the way the menu
    /// starts one: the pieces join through GameRunner.OnRunnerCreated and HudRoot.Built, and the test
    /// reads the HUD canvas after sim steps of its own choosing.</summary>
    [Collection("Player")]
    public class HudJobTests
    {
        /// <summary>Runs the player loop on Shipment in <paramref name="mode"/> with the menu's settings,
        /// calling <paramref name="tick"/> after each sim step until it returns true (or the ticks run out).</summary>
        internal static void Play(string mode, Func<GameRunner, int, bool> tick, int maxTicks)
        {
            // Writes Application's private static batch-mode field by reflection. If the field is
            // not found, GetField returns null and SetValue throws before any match starts.
            typeof(Application).GetField("s_BatchMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            // Applied marks the settings as chosen, the way the menu would; the finally below
            // clears it again.
            MatchSettings.Applied = true;
            MatchSettings.Mode = mode;
            MatchSettings.BotCount = 3;
            // runners counts the GameRunners created so far. Each runner gets its own id and tick
            // count n.
            int runners = 0;
            Action<GameRunner> attach = r =>
            {
                int n = 0, id = ++runners;
                // Only the newest runner calls the test's callback, because the && skips tick once
                // a later runner exists. Every runner still quits the loop once its own count
                // reaches maxTicks, which bounds a test that never returns true.
                r.OnTick += s => { ++n; if ((id == runners && tick(r, n)) || n >= maxTicks) Application.Quit(0); };
            };
            GameRunner.OnRunnerCreated += attach;
            // Run blocks while the loop runs and receives the scene names it may load. The finally
            // unhooks attach so later tests do not add to these counters.
            try { PlayerLoopHost.Run(new[] { typeof(GameRunner).Assembly }, new[] { "Shipment", "Rust", "Nuketown", "Range", "Menu" }); }
            finally { GameRunner.OnRunnerCreated -= attach; MatchSettings.Applied = false; }
        }

        /// <summary>The first object called <paramref name="name"/> under <paramref name="root"/>.</summary>
        internal static Transform Find(Transform root, string name)
        {
            // Depth-first, pre-order search: the root is checked before its children and children
            // in index order, so the first match in that order wins.
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform t = Find(root.GetChild(i), name);
                if (t != null) return t;
            }
            return null;
        }

        static Transform Hud(string name) => Find(HudRoot.Instance.Canvas.transform, name);
        static float Alpha(string name) => Alpha(Hud(name));
        /// <summary>
        /// A missing or inactive object reads as alpha 0; an active one is read through its
        /// CanvasGroup.
        /// </summary>
        static float Alpha(Transform t) => t != null && t.gameObject.activeInHierarchy ? t.GetComponent<CanvasGroup>().alpha : 0f;

        /// <summary>The first other living body of the local player's team (<paramref name="mate"/>) or of another.</summary>
        static CombatantState Other(GameRunner r, bool mate)
        {
            // Gives null when no other living body fits.
            foreach (CombatantState c in r.Sim.Combatants)
                if (c != r.LocalPlayer && c.Alive && (c.Team == r.LocalPlayer.Team) == mate) return c;
            return null;
        }

        /// <summary>Turns the local player's look onto <paramref name="body"/>'s chest.</summary>
        static void Aim(GameRunner r, CombatantState body)
        {
            // Aims 1.2 above the body's position from the local eye. Yaw is atan2(x, z), so d =
            // (1, 0, 1) gives 45°; pitch is atan2 of the height over the horizontal distance, so d
            // = (0, 1, 1) gives 45° up.
            System.Numerics.Vector3 d = body.Position + new System.Numerics.Vector3(0f, 1.2f, 0f) - r.LocalPlayer.EyePosition(r.Sim.Config);
            r.Input.Yaw = Mathf.Atan2(d.X, d.Z) * Mathf.Rad2Deg;
            r.Input.Pitch = Mathf.Atan2(d.Y, Mathf.Sqrt(d.X * d.X + d.Z * d.Z)) * Mathf.Rad2Deg;
        }

        /// <summary>A left click (down on <paramref name="down"/>, up otherwise), the click that takes the pointer.</summary>
        static void Click(bool down) => InputSystem.QueueStateEvent(Mouse.current, new MouseState().WithButton(MouseButton.Left, down));
        static bool On(string name) { Transform t = Hud(name); return t != null && t.gameObject.activeInHierarchy; }
        static string Text(string name) => Text(Hud(name));
        /// <summary>
        /// Tries TMP_Text first, then BlockText; null if the object or both components are missing.
        /// </summary>
        static string Text(Transform t) => t == null ? null : t.GetComponent<TMP_Text>()?.text ?? t.GetComponent<BlockText>()?.Text;

        [Fact]
        public void ATeamMatchsHudShowsScoresKillsAmmoHurtAndTheBoard()
        {
            string modeTag = null, clock = null, feed = null, score = null, teamKills = null, streak = null, lowAmmo = null, death = null;
            bool marker = false, medal = false, asked = false, killed = false, flash = false, board = false;
            int magFull = -1, magLow = 99, at = 0;
            // at holds the tick on which the reload prompt first showed (or tick 2000 passed). The
            // scoreboard and death phases are timed from it and wait while it is 0.
            Play("TDM", (r, n) =>
            {
                Sim.Sim sim = r.Sim;
                // int.Parse throws if the magazine text is not plain digits on tick 20.
                if (n == 20) { modeTag = Text("Mode Tag Text"); clock = Text("Clock Digits"); magFull = int.Parse(Text("Mag Digits")); }
                // A kill by the local body: hitmarker, medal, feed row, team score and streak count.
                if (n == 100) sim.KillForTest(1, 0);
                // The effects fade, so they are sampled on every tick of the window and kept with
                // |= once seen.
                if (n > 100 && n < 160)
                {
                    marker |= Hud("Hitmarker").GetComponent<CanvasGroup>().alpha > 0f;
                    medal |= On("Medal Tile 0");
                    if (On("Feed Row 0")) feed = Text("Feed Text");
                    score = Text("Digits");
                    teamKills = sim.Match.TeamKills[0].ToString();
                    streak = Text("Streak Label");
                }
                // The trigger held until the magazine runs low and the prompt asks to reload.
                if (n >= 160 && at == 0)
                {
                    // Fire is held on every tick of this phase; magLow keeps the lowest count
                    // read.
                    r.Input.SetScriptedInput(0f, 0f, Buttons.Fire, Buttons.None);
                    if (int.TryParse(Text("Mag Digits"), out int mag)) magLow = Math.Min(magLow, mag);
                    if (On("Low Ammo Prompt")) lowAmmo = Text("Low Ammo Words");
                    // The 2000-tick bound lets later phases start even without a prompt, in which
                    // case lowAmmo stays null and its assert fails.
                    if (lowAmmo != null || n > 2000) at = n;
                }
                // The scoreboard held open on Tab.
                if (n == at + 1 && at > 0) { r.Input.SetScriptedInput(0f, 0f, Buttons.None, Buttons.None); InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(Key.Tab)); }
                if (at > 0 && n > at + 1 && n < at + 60) board |= On("Scoreboard");
                // An empty keyboard state releases Tab.
                if (n == at + 60 && at > 0) InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState());
                // Killed by Bot 1: the hurt flash and the death card.
                if (at > 0 && n >= at + 60 && death == null)
                {
                    // The kill is asked for on every tick while the local body lives; killed turns
                    // true only after an ask has been made and the last test kill landed.
                    killed |= asked && sim.LastTestKillLanded;
                    if (killed) flash |= On("Hit Flash Rim") || On("Blood Solid");
                    else if (r.LocalPlayer.Alive) { sim.KillForTest(0, 1); asked = true; }
                    if (killed && On("Death Card")) death = Text("Heading") + " " + Text("Killer Line");
                }
                // Returning true ends the match; the asserts run after Play returns.
                return death != null;
            }, 3500);
            Assert.Equal("TDM · FIRST TO 75", modeTag);
            Assert.Matches("^\\d+:\\d\\d$", clock);
            Assert.True(marker && medal, "hitmarker " + marker + " medal " + medal);
            Assert.Contains(MatchSettings.PlayerName, feed);
            Assert.Contains("Bot 1", feed);
            // The score digits must match team 0's kills read on the same ticks.
            Assert.Equal(teamKills, score);
            Assert.Equal("NEXT 1/7", streak);
            Assert.True(magLow < magFull, "mag " + magFull + " -> " + magLow);
            Assert.Contains("RELOAD", lowAmmo);
            Assert.True(board, "scoreboard on Tab");
            Assert.True(flash, "hurt flash");
            Assert.Contains("KILLED BY", death);
            Assert.Contains("Bot 1", death);
        }

        [Fact]
        public void TheCardGivesWayToTheCrosshairAndTheMatchShowsMatesNamesWedgesAPickupAndTheScope()
        {
            string card = null, name = null, pickup = null;
            bool cardGone = false, cross = false, mate = false, wedge = false, scope = false;
            // Kept so the finally can put the player's class back.
            int classIndex = MatchSettings.ClassIndex, victim = -1;
            MatchSettings.ClassIndex = 5;   // RECON: a scoped rifle and none of the bots' guns
            // The using wraps the whole try, so the cursor stays unlocked for the match and the
            // lock override is undone at the end.
            using (PlayerCommandSource.UseCursorLockForTests(CursorLockMode.None))
            try
            {
                Play("TDM", (r, n) =>
                {
                    CombatantState me = r.LocalPlayer;
                    // The deploy card at spawn, then the click that takes the pointer.
                    if (n == 20) { card = Text(Find(Hud("Deploy Card"), "Mode")) + " " + Text("Map"); Click(true); }
                    if (n == 22) Click(false);
                    if (n > 22 && n < 100) { cardGone |= !On("Deploy Card"); cross |= Alpha("Crosshair") > 0f; }
                    // A teammate's marker, and his name under the crosshair laid on him; then the scope held up.
                    mate |= Alpha(Find(Hud("Teammate Marker 0"), "Diamond")) > 0f;
                    // The local body is aimed at a teammate every tick while alive, so the name
                    // under the crosshair is a mate's.
                    if (n > 30 && n < 150 && me.Alive) { Aim(r, Other(r, true)); if (On("Enemy Name")) name = Text("Enemy Name"); }
                    // Aim-down-sights is held for ticks 150 to 249 and released on every other
                    // tick.
                    r.Input.SetScriptedInput(0f, 0f, n >= 150 && n < 250 ? Buttons.Ads : Buttons.None, Buttons.None);
                    scope |= On("Scope");
                    // Shot by the enemy: a wedge points at him. Then a killed enemy's gun: standing on it asks to pick it up.
                    for (int k = 0; k < 4; k++) wedge |= Alpha("Damage Wedge " + k) > 0f;
                    // Once a wedge has shown after tick 250, the first living enemy is killed
                    // once. Setting victim inside the call stops a repeat on later ticks.
                    if (wedge && victim < 0 && n > 250) r.Sim.KillForTest(victim = Other(r, false).Id, 0);
                    // On every tick the local body is moved onto each active drop owned by the
                    // victim, so it stands on the dropped gun.
                    for (int i = 0; victim >= 0 && i < r.Sim.Drops.Length; i++)
                        if (r.Sim.Drops[i].Active && r.Sim.Drops[i].OwnerId == victim) me.Position = r.Sim.Drops[i].Position;
                    if (victim >= 0 && On("Pickup Prompt")) pickup = Text("Pickup Prompt Words");
                    return pickup != null;
                }, 3000);
            }
            finally { MatchSettings.ClassIndex = classIndex; }
            Assert.Equal("TEAM DEATHMATCH SHIPMENT", card);
            Assert.True(cardGone && cross, "card gone " + cardGone + " crosshair " + cross);
            Assert.StartsWith("PICK UP ", pickup);
            Assert.True(mate, "teammate marker");
            // The name under the crosshair is upper-case, unlike the feed's "Bot 1".
            Assert.Equal("BOT 2", name);
            Assert.True(scope, "scope");
            Assert.True(wedge, "damage wedge");
        }

        [Fact]
        public void TwoQuickKillsCallADoubleAndAThirdReadiesTheUavTile()
        {
            var called = new System.Collections.Generic.List<string>();
            string ready = null, label = null;
            bool uavKey = false, mortarKey = true;
            Play("FFA", (r, n) =>
            {
                // The first two kills are one tick apart and make the double; the third, 49 ticks
                // later, brings the count to three.
                if (n == 100) r.Sim.KillForTest(1, 0);
                if (n == 101) r.Sim.KillForTest(2, 0);
                if (n == 150) r.Sim.KillForTest(3, 0);
                // Each banner text is recorded once, in order. The exact list asserted below fails
                // if any other callout shows, such as a triple.
                if (On("Callout Banner") && !called.Contains(Text("Words"))) called.Add(Text("Words"));
                if (n == 190)
                {
                    ready = On("Ready Tag") ? Text("Ready Tag Words") : null;
                    label = Text("Streak Label");
                    uavKey = On("Streak Tile UAV Keycap");
                    mortarKey = On("Streak Tile MORTAR Keycap");
                }
                return n >= 190;
            }, 300);
            Assert.Equal(new[] { "DOUBLE KILL", "UAV READY" }, called);
            Assert.Equal("UAV READY", ready);
            Assert.Equal("NEXT 3/7", label);
            // At three kills only the UAV tile shows a keycap and the mortar tile does not.
            Assert.True(uavKey && !mortarKey, "uav keycap " + uavKey + " mortar keycap " + mortarKey);
        }

        [Fact]
        public void AKillShowsTheKillCardAndASecondInsideTheWindowAddsToItsTotal()
        {
            string first = null, second = null;
            int points = 0;
            string Card() => On("Kill Card") ? Text("Kill Victim") + " " + Text("Kill Total") : null;
            Play("FFA", (r, n) =>
            {
                // The points for a plain kill (both flags false) are read from the match's config,
                // so the asserts follow the tuning.
                points = ScoreSheet.PointsForKill(r.Sim.Config, false, false);
                if (n == 100) r.Sim.KillForTest(1, 0);
                // The card is read 30 ticks after each kill. If a kill were worth 100, the first
                // read gives "Bot 1 +100" and the second "Bot 2 +200": the card shows the newest
                // victim and the running total.
                if (n == 130) { first = Card(); r.Sim.KillForTest(2, 0); }
                if (n == 160) second = Card();
                return n >= 160;
            }, 300);
            Assert.Equal("Bot 1 +" + points, first);
            Assert.Equal("Bot 2 +" + 2 * points, second);
        }

        [Fact]
        public void HardcoreRulesHideHealthAmmoCrosshairAndNamesButKeepTheScoreAndFeed()
        {
            string goal = null, feed = null;
            bool shown = false, score = true;
            MatchOptions.Apply(GameConfig.Default());   // the saved rules are read once, before the choice
            // Kept so the finally can put back the rules chosen before this test.
            RulesPreset rules = MatchRulesChoice.Current();
            MatchRulesChoice.SetPresetByName(RulesPreset.HardcoreName);
            using (PlayerCommandSource.UseCursorLockForTests(CursorLockMode.None))
            try
            {
                Play("TDM", (r, n) =>
                {
                    if (n == 20) { goal = Text("Goal"); Click(true); }
                    if (n == 22) Click(false);
                    // shown records any hardcore-hidden piece seen on any tick after 30, while
                    // score requires the score block on every one of those ticks.
                    if (n > 30) { Aim(r, Other(r, true)); shown |= On("Health Panel") || On("Ammo Panel") || Alpha("Crosshair") > 0f || On("Enemy Name"); score &= On("Score Block"); }
                    // One enemy is killed on tick 60 so a feed row appears.
                    if (n == 60) r.Sim.KillForTest(Other(r, false).Id, 0);
                    if (On("Feed Row 0")) feed = Text("Feed Text");
                    return n >= 250;
                }, 300);
            }
            finally { MatchRulesChoice.Restore(rules); }
            Assert.Contains("HARDCORE", goal);
            Assert.False(shown, "a hardcore-hidden piece showed");
            Assert.True(score, "score block");
            Assert.Contains(MatchSettings.PlayerName, feed);
        }

        [Fact]
        public void TheTouchHudShowsItsButtonsAndATapDeploys()
        {
            // Both private statics of TouchCommandSource are set by reflection; the finally sets
            // them back to null.
            FieldInfo flagged = typeof(TouchCommandSource).GetField("_flagged", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo forcedOff = typeof(TouchCommandSource).GetField("_forcedOff", BindingFlags.NonPublic | BindingFlags.Static);
            string deploy = null, fire = null;
            bool gone = false;
            CursorLockMode lockWas = Cursor.lockState;   // the touch runner locks the cursor itself
            flagged.SetValue(null, true);   // as --touch reads on the first ask
            forcedOff.SetValue(null, false);
            try
            {
                Play("TDM", (r, n) =>
                {
                    // The FIRE button is searched under the runner's own transform, not the HUD
                    // canvas.
                    if (n == 20) { deploy = Text(Find(Hud("Deploy Card"), "Words")); fire = Text(Find(Find(r.transform, "FIRE Button"), "Label")); Click(true); }
                    if (n == 22) Click(false);
                    // Any tick after the release with the card gone counts as a deploy.
                    gone |= n > 22 && !On("Deploy Card");
                    return n >= 80;
                }, 100);
            }
            finally { flagged.SetValue(null, null); forcedOff.SetValue(null, null); Cursor.lockState = lockWas; }
            Assert.Equal("TAP TO DEPLOY", deploy);
            Assert.Equal("FIRE", fire);
            Assert.True(gone, "a tap deploys");
        }
    }
}
