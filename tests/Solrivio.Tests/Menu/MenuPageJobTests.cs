using System;
using System.Reflection;
using Solrivio.Game;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace Solrivio.Tests.Menu
{
    /// <summary>The menu's jobs through MenuController as the Menu scene builds it: the start page's
    /// buttons pressed through their own handlers, Esc read by the page stack from the keyboard.</summary>
    [Collection("Prefs")]
    public class MenuPageJobTests
    {
        static void Click(MenuButton b)
        {
            b.Button.onClick.Invoke();
        }

        static void PressEscape(MenuController menu)
        {
            Keyboard kb = Keyboard.current;
            InputSystem.QueueStateEvent(kb, new KeyboardState(Key.Escape));
            InputSystem.Update();
            menu.Stack.Tick(0.016f);
            InputSystem.QueueStateEvent(kb, new KeyboardState());
            InputSystem.Update();
        }

        [Fact]
        public void TheStartPageLeadsToPlayAndClassesAndEscGoesBack()
        {
            using (Prefs.UseMemoryForTests(new MemoryPrefs()))
            {
                var menu = new UnityEngine.GameObject("Menu").AddComponent<MenuController>();
                var start = Assert.IsType<StartPage>(menu.Stack.Top);
                MenuButton[] column = { start.Play, start.Multiplayer, start.Range, start.Classes, start.Profile, start.Settings, start.Credits, start.Quit };
                Assert.Equal(new[] { "PLAY", "MULTIPLAYER", "FIRING RANGE", "CLASSES", "PROFILE", "SETTINGS", "CREDITS", "QUIT" },
                    Array.ConvertAll(column, b => b.Label.text));

                Click(start.Play);
                var play = Assert.IsType<PlayPage>(menu.Stack.Top);
                Assert.Equal("START MATCH", play.StartButton.Label.text);
                PressEscape(menu);
                Assert.Same(start, menu.Stack.Top);

                Click(start.Classes);
                var classes = Assert.IsType<ClassesPage>(menu.Stack.Top);
                Assert.Equal(7, classes.ClassRows.Length);
                Assert.All(classes.ClassRows, r => Assert.False(string.IsNullOrEmpty(r.Label.text)));
                Click(classes.Back);
                Assert.Same(start, menu.Stack.Top);
                Assert.Equal(1, menu.Stack.Depth);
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
                Click(profile.ResetButton);
                Assert.True(menu.Ui.HasOpenModal);
                Assert.Equal("RESET", profile.ResetConfirm.ConfirmButton.Label.text);
                PressEscape(menu);
                Assert.False(menu.Ui.HasOpenModal);
                Assert.Null(profile.ResetConfirm);
                Assert.Same(profile, menu.Stack.Top);
                PressEscape(menu);
                Assert.Same(start, menu.Stack.Top);
                UnityEngine.Object.DestroyImmediate(menu.gameObject);
            }
        }
        [Fact]
        public void StartMatchLoadsTheChosenMapAndQuitEndsThePlayer()
        {
            using (Prefs.UseMemoryForTests(new MemoryPrefs()))
            {
                var menu = new UnityEngine.GameObject("Menu").AddComponent<MenuController>();
                var start = (StartPage)menu.Stack.Top;
                Click(start.Play);
                var play = (PlayPage)menu.Stack.Top;
                string before = MatchSettings.Map;
                Click(play.Settings.MapRow.Next);
                Assert.NotEqual(before, MatchSettings.Map);
                Click(play.StartButton);
                Assert.Equal(MatchSettings.Map, MapLoader.LastRequested);
                Assert.False(MatchSettings.Networked);

                // The stand-in's player loop ends at the end of a frame once Quit was asked for.
                FieldInfo quit = typeof(UnityEngine.Application).GetField("s_QuitRequested", BindingFlags.NonPublic | BindingFlags.Static);
                menu.Stack.Pop();
                Click(start.Quit);
                Assert.True((bool)quit.GetValue(null));
                quit.SetValue(null, false);
                MatchSettings.Map = before;
                MatchSettings.Applied = false;
                UnityEngine.Object.DestroyImmediate(menu.gameObject);
            }
        }
    }
}
