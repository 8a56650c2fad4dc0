/*
 * Drives the menu's pages in two ways. In the direct tests, a MenuController is built, button
 * handlers are invoked and simulated keyboard states are fed in before the page stack is ticked.
 * In the player-loop tests, a Steps component runs a list of frame-by-frame steps until the last
 * one quits the application. The player-loop tests record what they see in captured locals, and
 * the asserts read them only after PlayerLoopHost.Run returns. Each test points Prefs at a fresh
 * MemoryPrefs, and the Prefs collection keeps these tests from running in parallel with other
 * tests in that collection.
 */
using System;
using System.Reflection;
using Solrivio.Game;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace Solrivio.Tests.Menu
{
    /// <summary>The menu's jobs through MenuController as the Menu scene builds it: the start page's
    /// buttons pressed through their own handlers, keys read by the page stack from the keyboard, and a
    /// match started from PLAY in the player loop and left through the pause menu.</summary>
    [Collection("Prefs")]
    public class MenuPageJobTests
    {
        /// <summary>
        /// Calls the button's onClick listeners directly, so a press needs no pointer event or
        /// rendered frame.
        /// </summary>
        static void Click(MenuButton b)
        {
            b.Button.onClick.Invoke();
        }

        /// <summary>
        /// Holds one key down for exactly one page-stack tick: the key state is queued and applied
        /// by InputSystem.Update, Tick reads it, then an all-keys-up state is queued and applied so
        /// the next Press begins from released keys and counts as a fresh press. Escape is the
        /// default because it is the back key throughout these tests.
        /// </summary>
        static void Press(MenuController menu, Key key = Key.Escape)
        {
            Keyboard kb = Keyboard.current;
            InputSystem.QueueStateEvent(kb, new KeyboardState(key));
            InputSystem.Update();
            // A 0.016 second step, about one frame at 60 frames a second.
            menu.Stack.Tick(0.016f);
            InputSystem.QueueStateEvent(kb, new KeyboardState());
            InputSystem.Update();
        }

        [Fact]
        public void TheStartPageLeadsToPlayAndClassesAndEscGoesBack()
        {
            using (Prefs.UseMemoryForTests(new MemoryPrefs()))
            {
                // Adding the component is enough to build the menu; the start page is on top of
                // the stack right away, as the next line checks.
                var menu = new UnityEngine.GameObject("Menu").AddComponent<MenuController>();
                var start = Assert.IsType<StartPage>(menu.Stack.Top);
                // Listed in the order of the expected labels below, so the two arrays are compared
                // element by element and a moved or renamed button fails here.
                MenuButton[] column = { start.Play, start.Multiplayer, start.Range, start.Classes, start.Profile, start.Settings, start.Credits, start.Quit };
                Assert.Equal(new[] { "PLAY", "MULTIPLAYER", "FIRING RANGE", "CLASSES", "PROFILE", "SETTINGS", "CREDITS", "QUIT" },
                    Array.ConvertAll(column, b => b.Label.text));

                Click(start.Play);
                var play = Assert.IsType<PlayPage>(menu.Stack.Top);
                Assert.Equal("START MATCH", play.StartButton.Label.text);
                // E moves the settings tabs one forward and Q one back, each read by a single
                // Tick; the index is compared with where it began rather than with a fixed value.
                int tab = play.Settings.Tabs.Index;
                Press(menu, Key.E);
                Assert.Equal(tab + 1, play.Settings.Tabs.Index);
                Press(menu, Key.Q);
                Assert.Equal(tab, play.Settings.Tabs.Index);
                // Escape with no modal open pops the play page, and the start page on top is the
                // same object as before.
                Press(menu);
                Assert.Same(start, menu.Stack.Top);

                Click(start.Multiplayer);
                Assert.IsType<MultiplayerPage>(menu.Stack.Top);
                Press(menu);
                Click(start.Credits);
                // The credits open as a modal tracked in CreditsModal.Current rather than as a
                // page, so Escape clears Current while the stack top stays the start page.
                Assert.Contains(CreditsModal.Current.Texts, t => t.text.Contains("Liberation Sans"));
                Press(menu);
                Assert.Null(CreditsModal.Current);
                Assert.Same(start, menu.Stack.Top);

                Click(start.Classes);
                var classes = Assert.IsType<ClassesPage>(menu.Stack.Top);
                Assert.Equal(7, classes.ClassRows.Length);
                Assert.All(classes.ClassRows, r => Assert.False(string.IsNullOrEmpty(r.Label.text)));
                string gun = classes.Primary.Name.text;
                // Selecting row 3 must change the primary weapon's name from the first class's and
                // show at least one positive stock bar.
                Click(classes.ClassRows[3]);
                Assert.NotEqual(gun, classes.Primary.Name.text);
                Assert.Contains(classes.Primary.StockBars, v => v > 0);
                // Gunsmith opens a modal kept in OpenGunsmith; Escape closes that modal first and
                // sets OpenGunsmith to null while the classes page stays.
                Click(classes.Primary.Gunsmith);
                Assert.True(classes.OpenGunsmith.Modal.IsOpen);
                Press(menu);
                Assert.Null(classes.OpenGunsmith);
                // Equip writes the chosen row, 3, to the shared MatchSettings.ClassIndex once the
                // following Tick has run, and leaves the play page on top. The index is restored
                // at once because MatchSettings outlives this test.
                int classBefore = MatchSettings.ClassIndex;
                Click(classes.Equip);
                menu.Stack.Tick(0.016f);
                Assert.Equal(3, MatchSettings.ClassIndex);
                MatchSettings.ClassIndex = classBefore;
                Assert.Same(play, menu.Stack.Top);
                // Back on the play page returns to the start page, and a depth of 1 shows the
                // stack holds the start page alone.
                Click(play.Back);
                Assert.Same(start, menu.Stack.Top);
                Assert.Equal(1, menu.Stack.Depth);
                // DestroyImmediate removes the menu now rather than at the end of a frame, so
                // nothing of it is left for another test.
                UnityEngine.Object.DestroyImmediate(menu.gameObject);
            }
        }

        [Fact]
        public void AConfirmOpensOverItsPageAndEscClosesItFirst()
        {
            using (Prefs.UseMemoryForTests(new MemoryPrefs()))
            {
                var menu = new UnityEngine.GameObject("Menu").AddComponent<MenuController>();
                var start = (StartPage)menu.Stack.Top;
                Click(start.Profile);
                var profile = Assert.IsType<ProfilePage>(menu.Stack.Top);
                // Reset opens a confirm modal over the profile page without pushing a page. The
                // first Escape closes only that modal and clears ResetConfirm; the second pops the
                // profile page.
                Click(profile.ResetButton);
                Assert.True(menu.Ui.HasOpenModal);
                Assert.Equal("RESET", profile.ResetConfirm.ConfirmButton.Label.text);
                Press(menu);
                Assert.False(menu.Ui.HasOpenModal);
                Assert.Null(profile.ResetConfirm);
                Assert.Same(profile, menu.Stack.Top);
                Press(menu);
                Assert.Same(start, menu.Stack.Top);
                UnityEngine.Object.DestroyImmediate(menu.gameObject);
            }
        }

        /// <summary>Tries the step it is on once a frame, in the player loop; a stuck run quits after 4000 frames.</summary>
        sealed class Steps : UnityEngine.MonoBehaviour
        {
            /// <summary>
            /// Steps run in order; a step returning false is tried again next frame, and one
            /// returning true moves on.
            /// </summary>
            public Func<bool>[] List;
            /// <summary>
            /// Index of the current step, and after the run the count of finished steps; tests
            /// compare it with the list length.
            /// </summary>
            public int Done;

            void Update()
            {
                // Past frame 4000 the run is ended with exit code 1, so a step that never returns
                // true cannot hang the test.
                if (UnityEngine.Time.frameCount > 4000) UnityEngine.Application.Quit(1);
                // At most one step a frame, so key states queued by one step are applied by the
                // input update before the next step runs.
                if (Done < List.Length && List[Done]()) Done++;
            }
        }

        /// <summary>
        /// Queues a keyboard state with exactly these keys down, or all keys up when called with
        /// none; the player loop's next input update applies it.
        /// </summary>
        static void Keys(params Key[] down)
        {
            InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(down));
        }

        [Fact]
        public void ThePauseMenuAnswersDownDownAndEnter()
        {
            // Filled in by the steps during the run and read by the asserts once
            // PlayerLoopHost.Run returns.
            PauseMenu pause = null;
            UnityEngine.GameObject focused = null;
            // Each key goes down on one frame and up on the next, so the pause menu sees separate
            // presses. Escape opens it, two DownArrow presses move the selection, and the selected
            // object is saved just before Enter.
            Func<bool>[] steps =
            {
                () =>
                {
                    GameRunner runner = GameRunner.Instance;
                    // Waits for a runner and 30 simulation ticks so the match is running before
                    // Escape is sent.
                    if (runner == null || runner.Sim.Tick < 30) return false;
                    pause = runner.GetComponent<PauseMenu>();
                    Keys(Key.Escape);
                    return true;
                },
                () => { Keys(); return pause.IsOpen; },
                () => { Keys(Key.DownArrow); return true; },
                () => { Keys(); return true; },
                () => { Keys(Key.DownArrow); return true; },
                () => { Keys(); return true; },
                () => { focused = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject; Keys(Key.Enter); return true; },
                () => { Keys(); return true; },
                () => { UnityEngine.Application.Quit(0); return true; },
            };
            Steps driver = null;
            // Adds the step driver to each runner as it is created; the handler is removed in
            // finally so later runners get none.
            Action<GameRunner> join = r =>
            {
                driver = r.gameObject.AddComponent<Steps>();
                driver.List = steps;
            };
            using (Prefs.UseMemoryForTests(new MemoryPrefs()))
            {
                // Sets Application's private static s_BatchMode field to true through reflection
                // before the scenes run.
                typeof(UnityEngine.Application).GetField("s_BatchMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
                GameRunner.OnRunnerCreated += join;
                // Runs the player loop over the Shipment and Menu scenes until a step calls Quit.
                try { UnityEngine.PlayerLoopHost.Run(new[] { typeof(GameRunner).Assembly }, new[] { "Shipment", "Menu" }); }
                finally { GameRunner.OnRunnerCreated -= join; }
            }
            // Done equal to the list length shows every step ran, rather than the run ending at
            // the frame-4000 limit.
            Assert.Equal(steps.Length, driver.Done);
            // Two presses down landed on the class button, and Enter on it pushed the classes page
            // onto the pause menu's own stack.
            Assert.Same(pause.Main.ClassButton.Button.gameObject, focused);
            Assert.Same(pause.Classes, pause.Stack.Top);
        }

        [Fact]
        public void StartMatchPlaysTheChosenMapAndThePauseMenuLeadsBackToTheMenu()
        {
            MenuController menu = null;
            GameRunner runner = null;
            PauseMenu pause = null;
            string chosen = null, played = null;
            // Flags, counts and names set during the run; the asserts read them after the player
            // loop ends.
            bool loading = false, paused = false, resumed = false, onClasses = false, onSettings = false, backAtStart = false;
            int bots = 0, tick = 0, chosenClass = -1;
            Func<bool>[] steps =
            {
                () =>
                {
                    menu = UnityEngine.Object.FindObjectOfType<MenuController>();
                    if (menu == null) return false;
                    // Clicks are direct, so PLAY, the map row's Next and START MATCH all happen
                    // within this one frame.
                    Click(((StartPage)menu.Stack.Top).Play);
                    var play = (PlayPage)menu.Stack.Top;
                    Click(play.Settings.MapRow.Next);
                    // The map after Next, compared later with the map the runner plays and with
                    // the map before the test.
                    chosen = MatchSettings.Map;
                    Click(play.StartButton);
                    // Right after the click the loader must be busy and showing a loading page.
                    loading = MapLoader.Busy && UnityEngine.Object.FindObjectOfType<MapLoader>().Page != null;
                    return true;
                },
                () =>
                {
                    runner = GameRunner.Instance;
                    // Waits for a runner, for loading to finish and for 60 ticks before counting
                    // bots and opening the pause menu.
                    if (runner == null || MapLoader.Busy || runner.Sim.Tick < 60) return false;
                    played = runner.MapName;
                    foreach (Solrivio.Sim.CombatantState c in runner.Sim.Combatants) if (c.IsBot) bots++;
                    pause = runner.GetComponent<PauseMenu>();
                    Keys(Key.Escape);
                    return true;
                },
                () =>
                {
                    if (!pause.IsOpen) return false;
                    Keys();
                    // The pause menu must open on its main page with the runner paused; Resume
                    // must close it and unpause in the same frame.
                    paused = runner.Paused && pause.Stack.Top == pause.Main;
                    Click(pause.Main.ResumeButton);
                    resumed = !pause.IsOpen && !runner.Paused;
                    // Tick saved so the next step waits 10 ticks, showing the sim runs again after
                    // Resume.
                    tick = runner.Sim.Tick;
                    return true;
                },
                () => { if (runner.Sim.Tick < tick + 10) return false; Keys(Key.Escape); return true; },
                () =>
                {
                    if (!pause.IsOpen) return false;
                    Keys();
                    Click(pause.Main.ClassButton);
                    onClasses = pause.Stack.Top == pause.Classes;
                    // Choosing card 2 must close the pause menu; if it stays open, chosenClass
                    // stays -1 and the assert on 2 fails.
                    Click(pause.Classes.Cards[2]);
                    chosenClass = pause.IsOpen ? -1 : MatchSettings.ClassIndex;
                    return true;
                },
                () => { Keys(Key.Escape); return true; },
                () =>
                {
                    if (!pause.IsOpen) return false;
                    Keys();
                    Click(pause.Main.SettingsButton);
                    onSettings = pause.Stack.Top == pause.Settings;
                    // Settings is popped by hand to get back to the main page before LEAVE.
                    pause.Stack.Pop();
                    Click(pause.Main.LeaveButton);
                    return true;
                },
                () =>
                {
                    menu = UnityEngine.Object.FindObjectOfType<MenuController>();
                    // The menu counts as back only when a MenuController exists and no runner is
                    // left; then the start page must be on top, and QUIT ends the run.
                    if (menu == null || GameRunner.Instance != null) return false;
                    backAtStart = menu.Stack.Top is StartPage;
                    Click(((StartPage)menu.Stack.Top).Quit);
                    return true;
                },
            };
            Steps driver = null;
            // Created once, on the first scene load, and kept across loads by DontDestroyOnLoad,
            // so one driver follows the run from the menu into the match and back; later loads
            // find driver set and return.
            UnityEngine.Events.UnityAction<UnityEngine.SceneManagement.Scene, UnityEngine.SceneManagement.LoadSceneMode> join = (s, m) =>
            {
                if (driver != null) return;
                driver = new UnityEngine.GameObject("Steps").AddComponent<Steps>();
                driver.List = steps;
                UnityEngine.Object.DontDestroyOnLoad(driver.gameObject);
            };
            int code;
            // Map and class are restored in finally, and Applied is cleared, whatever the run
            // does, since MatchSettings is shared with other tests.
            string before = MatchSettings.Map;
            int classBefore = MatchSettings.ClassIndex;
            using (Prefs.UseMemoryForTests(new MemoryPrefs()))
            {
                typeof(UnityEngine.Application).GetField("s_BatchMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += join;
                // Exit code 0 is asserted below, which the frame-4000 limit, quitting with 1,
                // would not give.
                try { code = UnityEngine.PlayerLoopHost.Run(new[] { typeof(GameRunner).Assembly }, new[] { "Menu", "Shipment", "Rust", "Nuketown", "Range" }); }
                finally { UnityEngine.SceneManagement.SceneManager.sceneLoaded -= join; MatchSettings.Map = before; MatchSettings.ClassIndex = classBefore; MatchSettings.Applied = false; }
            }
            Assert.Equal(steps.Length, driver.Done);
            Assert.NotEqual(before, chosen);
            Assert.True(loading, "loading page");
            Assert.Equal(chosen, played);
            Assert.Equal(MatchSettings.BotCount, bots);
            Assert.True(paused && resumed, "paused " + paused + " resumed " + resumed);
            Assert.True(onClasses && onSettings, "classes " + onClasses + " settings " + onSettings);
            Assert.Equal(2, chosenClass);
            Assert.True(backAtStart, "start page after MAIN MENU");
            Assert.Equal(0, code);
        }
    }
}
