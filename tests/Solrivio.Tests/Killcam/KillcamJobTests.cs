/*
 * Runs whole matches inside this process through PlayerLoopHost and watches them frame by frame.
 * Play sets MatchSettings as the menu would, then hooks GameRunner.OnRunnerCreated so each new
 * runner gets a Driver. The Driver's LateUpdate calls the fact's step, and the player loop quits
 * once the step returns true. Each step records what it sees in local variables, and the fact
 * asserts on them after Play returns. A frame cap or an exception from the step also stops the
 * run; Play then rethrows that exception. The static frame count and fault are shared and reset at
 * the start of each Play.
 */
using System;
using System.Reflection;
using Solrivio.Game;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using Xunit;

namespace Solrivio.Tests.Killcam
{
    /// <summary>Streak views, Kill Confirmed tags and the end of a match on a match the player loop runs in
    /// this process, started as the menu starts one (in batch mode with `--killcam` in force, or attended as
    /// a player runs it): the pieces join through GameRunner.OnRunnerCreated, and a driver reads them frame
    /// by frame.</summary>
    [Collection("Player")]
    public class KillcamJobTests
    {
        /// <summary>Calls the test's step once a frame after the scene's objects have run.</summary>
        sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// Step and Runner are filled in by Play's two OnRunnerCreated handlers: attach first
            /// adds the component and sets Runner, then guard sets Step.
            /// </summary>
            public Func<GameRunner, bool> Step;
            public GameRunner Runner;
            /// <summary>
            /// A true result quits the application with code 0, which ends the player loop run.
            /// </summary>
            void LateUpdate() { if (Step(Runner)) Application.Quit(0); }
        }

        /// <summary>
        /// Frames counted across every runner of one Play call, including map reloads, so one cap
        /// covers the whole run.
        /// </summary>
        static int _frames;
        /// <summary>
        /// The first exception from the step. Once it is set, the guard returns true at once and
        /// stops the loop.
        /// </summary>
        static Exception _fault;

        static void Play(string mode, Func<GameRunner, bool> step, int maxFrames, bool attended = false)
        {
            // Sets Application's private batch-mode field through reflection: batch mode unless
            // the match is attended.
            typeof(Application).GetField("s_BatchMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, !attended);
            // The match settings the menu would have applied: the given mode and three bots.
            MatchSettings.Applied = true;
            MatchSettings.Mode = mode;
            MatchSettings.BotCount = 3;
            _frames = 0;
            _fault = null;
            // attach is subscribed before guard, so by the time guard looks up the Driver, attach
            // has already added it.
            Action<GameRunner> attach = r => r.gameObject.AddComponent<Driver>().Runner = r;
            Action<GameRunner> guard = r => r.GetComponent<Driver>().Step = x =>
            {
                // The count goes up before the cap check, so the step runs on frames 1 to
                // maxFrames and the loop quits on the next frame.
                if (++_frames > maxFrames || _fault != null) return true;
                try { return step(x); }
                catch (Exception e) { _fault = e; return true; }
            };
            // Every scene load turns killcam recording on, so each map of the run records.
            UnityEngine.Events.UnityAction<Scene, LoadSceneMode> killcam = (s, m) => KillcamDirector.ForceRecording = true;
            GameRunner.OnRunnerCreated += attach;
            GameRunner.OnRunnerCreated += guard;
            SceneManager.sceneLoaded += killcam;
            try
            {
                // Prefs go to an in-memory store for the run. The player loop loads the given
                // scenes from the game's assembly.
                using (Prefs.UseMemoryForTests(new MemoryPrefs()))
                    PlayerLoopHost.Run(new[] { typeof(GameRunner).Assembly }, new[] { "Shipment", "Rust", "Nuketown", "Range", "Menu" });
            }
            finally
            {
                // The handlers are removed even if the run throws, so a later Play does not attach
                // a second Driver or step.
                GameRunner.OnRunnerCreated -= attach;
                GameRunner.OnRunnerCreated -= guard;
                SceneManager.sceneLoaded -= killcam;
                MatchSettings.Applied = false;
            }
            // Exceptions from the step, including failed assertions, are wrapped and rethrown here
            // once the loop has ended.
            if (_fault != null) throw new Exception("the test step threw", _fault);
        }

        /// <summary>True when an active child of the scene object <paramref name="root"/> is named with <paramref name="prefix"/>.</summary>
        static bool AnyOn(string root, string prefix)
        {
            // Only a direct parent's name is matched, so deeper descendants do not count, and an
            // empty prefix matches any child.
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>())
                if (t.parent != null && t.parent.name == root && t.name.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        static string Text(Transform root, string name)
        {
            Transform t = Hud.HudJobTests.Find(root, name);
            // Null when the child is missing or has no TMP text component.
            return t == null ? null : t.GetComponent<TMP_Text>()?.text;
        }

        /// <summary>The left mouse button, as the first click of an attended match gives it.</summary>
        static void Mouse(bool down)
        {
            // Queues a state event on the current mouse with the left button pressed or released.
            InputSystem.QueueStateEvent(UnityEngine.InputSystem.Mouse.current, new MouseState().WithButton(MouseButton.Left, down));
        }

        /// <summary>The local body (id 0) kills <paramref name="victim"/> with the kill limit at one, once the clock runs.</summary>
        static bool WinningKill(GameRunner r, int victim)
        {
            // Waits for tick 10, then sets the kill limit to one so this single kill ends the
            // match. The true result tells the caller to stop asking.
            if (r.Sim.Tick < 10) return false;
            r.Sim.Config.KillLimit = 1;
            r.Sim.KillForTest(victim, 0);
            return true;
        }

        [Fact]
        public void TheWinningKillEndsTheMatchIntoItsKillcamSplashEndScreenAndTheProfile()
        {
            bool asked = false, rewound = false;
            string splash = null, row = null, podium = null, xpFirst = null, xpLast = null, recent = null;
            float podiumHeight = 0f;
            int gained = -1, wins = -1;
            FinalKill kill = default;
            KillcamFinish result = KillcamFinish.None;
            int frame = 0;
            Play("FFA", r =>
            {
                frame++;
                // The left button goes down on frame 5 and comes up on frame 8, giving the first
                // click of the attended match.
                if (frame == 5 || frame == 8) Mouse(frame == 5);
                if (!asked) asked = WinningKill(r, 1);
                KillcamDirector director = KillcamDirector.Instance;
                // The kill is recorded only during the replay, and rewound turns true as soon as
                // any replayed tick comes before the kill's tick.
                if (KillcamDirector.IsReplaying && r.Killcam.Replaying)
                {
                    kill = director.Kill;
                    rewound |= r.Sim.Tick < kill.Tick;
                }
                if (director != null && director.State == KillcamDirector.Phase.Done) result = director.Result;
                if (MatchEndSplash.Holds) splash = MatchEndSplash.Instance.Line.Word;
                EndScreen end = r.GetComponent<EndScreen>();
                // Until the end screen shows, there is nothing more to read on this frame.
                if (end == null || !end.IsShown) return false;
                Transform ui = Hud.HudJobTests.Find(r.transform, "End Screen UI");
                row = Text(ui, "Row 0");
                Transform first = Hud.HudJobTests.Find(ui, "Place 1");
                podium = Text(first, "Name");
                // The tallest podium block seen is kept, because the block rises over several
                // frames.
                podiumHeight = Math.Max(podiumHeight, ((RectTransform)Hud.HudJobTests.Find(first, "Block")).sizeDelta.y);
                // xpFirst keeps the first XP text seen and xpLast the latest. Their difference
                // shows the readout counted up.
                xpFirst ??= Text(ui, "XP");
                xpLast = Text(ui, "XP");
                if (r.GetComponent<MatchStatsRecorder>().TryGetAward(out XpAward award)) gained = award.XpAfter - award.XpBefore;
                wins = PlayerStats.Profile.Wins;
                recent = PlayerStats.Profile.Recent.Count > 0 ? PlayerStats.Profile.Recent[0].Map : null;
                // The run ends once Next Map can be pressed and the XP text starts with the gain
                // the recorder awarded.
                return end.NextMapButton.Button.interactable && xpLast.StartsWith("+" + gained + " XP", StringComparison.Ordinal);
            }, 3000, attended: true);
            Assert.Equal(0, kill.Killer);
            Assert.Equal(1, kill.Victim);
            Assert.True(rewound, "the replay starts before the kill");
            Assert.Equal(KillcamFinish.Completed, result);
            Assert.Equal("VICTORY", splash);
            // The player's row reads first place, their name, and 1 kill to 0 deaths.
            Assert.StartsWith("1ST   " + MatchSettings.PlayerName + "   1 / 0", row);
            Assert.Equal(MatchSettings.PlayerName, podium);
            Assert.True(podiumHeight > 0f, "the podium rises");
            Assert.True(gained > 0, "xp " + gained);
            Assert.NotEqual(xpFirst, xpLast);
            Assert.StartsWith("+" + gained + " XP", xpLast);
            Assert.Equal(1, wins);
            Assert.Equal("Shipment", recent);
        }

        [Fact]
        public void RematchReloadsTheMapAndNextMapLoadsTheNextOne()
        {
            var maps = new System.Collections.Generic.List<string>();
            GameRunner last = null;
            bool asked = false;
            Play("FFA", r =>
            {
                // Each new runner is one map load. It is listed with " ended" if its match had
                // already ended, and the expected list has no such entry.
                if (r != last) { last = r; asked = false; maps.Add(r.MapName + (r.Sim.Match.Ended ? " ended" : "")); }
                // Three loads end the run: the first map, the rematch and the next map.
                if (maps.Count == 3) return true;
                if (!asked) asked = WinningKill(r, 1);
                EndScreen end = r.GetComponent<EndScreen>();
                if (end != null && end.IsShown && end.RematchButton.Button.interactable)
                    (maps.Count == 1 ? end.RematchButton : end.NextMapButton).Button.onClick.Invoke();
                return false;
            }, 6000);
            Assert.Equal(new[] { "Shipment", "Shipment", "Rust" }, maps);
        }

        [Fact]
        public void KillConfirmedTagsDropAndTheirConfirmAndDenyShow()
        {
            string confirm = null, deny = null;
            bool diamond = false, square = false, pip = false;
            int phase = 0, seen = 0;
            Play("KC", r =>
            {
                Sim.Sim sim = r.Sim;
                if (phase == 0 && sim.Tick > 10) { sim.KillForTest(1, 0); phase = 1; }         // Bot 1 (team 1) by the player
                if (phase == 2) { sim.KillForTest(2, 3); phase = 3; }                           // Bot 2 (team 0) by Bot 3
                // The tag to watch is victim 1's until the confirm shows, then victim 2's.
                int victim = phase == 1 ? 1 : 2;
                KillTagView view = r.GetComponent<KillTagView>();
                // For each active tag of the watched victim, the pool slot showing that tag id is
                // found, and its look is checked for the diamond or the square.
                for (int i = 0; i < sim.Tags.Length; i++)
                {
                    if (!sim.Tags[i].Active || sim.Tags[i].Victim != victim) continue;
                    for (int s = 0; s < view.PoolSize; s++)
                        if (view.SlotId(s) == sim.Tags[i].Id && view.SlotShown(s))
                        {
                            diamond |= view.SlotLook(s) == KillTagView.TagLook.Confirm && view.SlotShowsDiamond(s);
                            square |= view.SlotLook(s) == KillTagView.TagLook.Deny && view.SlotShowsSquare(s);
                        }
                    // The pip flag turns true once the kill-tag HUD has projected at least one
                    // tag.
                    pip |= r.GetComponent<KillTagHud>().LastProjections > 0;
                    // The player walks onto the tag a moment after it drops.
                    if (++seen % 30 == 0) r.LocalPlayer.Position = sim.Tags[i].Position;
                }
                // The moment text sits under the HUD canvas, and Text returns null while it is
                // absent.
                string moment = Text(HudRoot.Instance.Canvas.transform, "Tag Moment");
                // Seeing the confirm moves the run to phase 2, whose kill drops the tag the
                // player's pickup must deny. The deny text then ends the run.
                if (phase == 1 && moment != null && moment.Contains("CONFIRMED")) { confirm = moment; phase = 2; }
                if (phase == 3 && moment != null && moment.Contains("DENIED")) deny = moment;
                return deny != null;
            }, 4000);
            Assert.True(diamond && square && pip, "diamond " + diamond + " square " + square + " pip " + pip);
            Assert.Contains("KILL CONFIRMED", confirm);
            Assert.Contains("KILL DENIED", deny);
        }

        [Fact]
        public void EachStreakCalledFromItsSlotShowsItsView()
        {
            bool uav = false, jet = false, shells = false;
            int frame = 0;
            Play("FFA", r =>
            {
                frame++;
                CombatantState me = r.LocalPlayer;
                // On frame 300 the player is handed the UAV, mortar and airstrike streaks.
                if (frame == 300)
                    me.StreaksHeld = (byte)(Killstreaks.BitOf(StreakKind.Uav) | Killstreaks.BitOf(StreakKind.Mortar) | Killstreaks.BitOf(StreakKind.Airstrike));
                // Each streak is called from its slot (4-6) until the sim spends it; mortar and airstrike on the
                // floor the body looks at.
                if (frame > 320 && frame % 40 == 0 && me.Alive)
                {
                    // The pitch is whichever of 60 and -60 points the view down, so a call aimed
                    // at the floor lands on it.
                    r.Input.Pitch = SimMath.DirectionFromAngles(me.Yaw, 60f).Y < 0f ? 60f : -60f;
                    // Kind 0 is called as soon as it is held. Kind k is called only after frame
                    // 400 times k, one at a time through the forced slot 4 plus k, until the sim
                    // spends it.
                    for (int k = 0; k < 3; k++)
                        if (Killstreaks.Holds(me, (StreakKind)k) && (k == 0 || frame > 400 * k)) { r.Input.ForcedSlot = 4 + k; break; }
                }
                if (frame > 320 && frame % 10 == 0)
                {
                    // Every tenth frame the air views and the ground pool are checked for the UAV,
                    // the jet and any shell.
                    uav |= AnyOn("Streak Air Views", "UAV");
                    jet |= AnyOn("Streak Air Views", "Airstrike jet");
                    shells |= AnyOn("Streak Ground Pool", "");
                }
                return uav && jet && shells;
            }, 6000);
            Assert.True(uav && jet && shells, "uav " + uav + " jet " + jet + " shells " + shells);
        }
    }
}
