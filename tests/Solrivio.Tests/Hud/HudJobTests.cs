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
            typeof(Application).GetField("s_BatchMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            MatchSettings.Applied = true;
            MatchSettings.Mode = mode;
            MatchSettings.BotCount = 3;
            int runners = 0;
            Action<GameRunner> attach = r =>
            {
                int n = 0, id = ++runners;
                r.OnTick += s => { ++n; if ((id == runners && tick(r, n)) || n >= maxTicks) Application.Quit(0); };
            };
            GameRunner.OnRunnerCreated += attach;
            try { PlayerLoopHost.Run(new[] { typeof(GameRunner).Assembly }, new[] { "Shipment", "Rust", "Nuketown", "Range", "Menu" }); }
            finally { GameRunner.OnRunnerCreated -= attach; MatchSettings.Applied = false; }
        }

        /// <summary>The first object called <paramref name="name"/> under <paramref name="root"/>.</summary>
        internal static Transform Find(Transform root, string name)
        {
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
        static bool On(string name) { Transform t = Hud(name); return t != null && t.gameObject.activeInHierarchy; }
        static string Text(string name) { Transform t = Hud(name); return t == null ? null : t.GetComponent<TMP_Text>()?.text ?? t.GetComponent<BlockText>()?.Text; }

        [Fact]
        public void ATeamMatchsHudShowsScoresKillsAmmoHurtAndTheBoard()
        {
            string modeTag = null, clock = null, feed = null, score = null, teamKills = null, streak = null, lowAmmo = null, death = null;
            bool marker = false, medal = false, asked = false, killed = false, flash = false, board = false;
            int magFull = -1, magLow = 99, at = 0;
            Play("TDM", (r, n) =>
            {
                Sim.Sim sim = r.Sim;
                if (n == 20) { modeTag = Text("Mode Tag Text"); clock = Text("Clock Digits"); magFull = int.Parse(Text("Mag Digits")); }
                // A kill by the local body: hitmarker, medal, feed row, team score and streak count.
                if (n == 200) sim.KillForTest(1, 0);
                if (n > 200 && n < 260)
                {
                    marker |= Hud("Hitmarker").GetComponent<CanvasGroup>().alpha > 0f;
                    medal |= On("Medal Tile 0");
                    if (On("Feed Row 0")) feed = Text("Feed Text");
                    score = Text("Digits");
                    teamKills = sim.Match.TeamKills[0].ToString();
                    streak = Text("Streak Label");
                }
                // The trigger held until the magazine runs low and the prompt asks to reload.
                if (n >= 260 && at == 0)
                {
                    r.Input.SetScriptedInput(0f, 0f, Buttons.Fire, Buttons.None);
                    if (int.TryParse(Text("Mag Digits"), out int mag)) magLow = Math.Min(magLow, mag);
                    if (On("Low Ammo Prompt")) lowAmmo = Text("Low Ammo Words");
                    if (lowAmmo != null || n > 2000) at = n;
                }
                // The scoreboard held open on Tab.
                if (n == at + 1 && at > 0) { r.Input.SetScriptedInput(0f, 0f, Buttons.None, Buttons.None); InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(Key.Tab)); }
                if (at > 0 && n > at + 1 && n < at + 60) board |= On("Scoreboard");
                if (n == at + 60 && at > 0) InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState());
                // Killed by Bot 1: the hurt flash and the death card.
                if (at > 0 && n >= at + 60 && death == null)
                {
                    killed |= asked && sim.LastTestKillLanded;
                    if (killed) flash |= On("Hit Flash Rim") || On("Blood Solid");
                    else if (r.LocalPlayer.Alive) { sim.KillForTest(0, 1); asked = true; }
                    if (killed && On("Death Card")) death = Text("Heading") + " " + Text("Killer Line");
                }
                return death != null;
            }, 3500);
            Assert.Equal("TDM · FIRST TO 75", modeTag);
            Assert.Matches("^\\d+:\\d\\d$", clock);
            Assert.True(marker && medal, "hitmarker " + marker + " medal " + medal);
            Assert.Contains("Player", feed);
            Assert.Contains("Bot 1", feed);
            Assert.Equal(teamKills, score);
            Assert.Equal("NEXT 1/7", streak);
            Assert.True(magLow < magFull, "mag " + magFull + " -> " + magLow);
            Assert.Contains("RELOAD", lowAmmo);
            Assert.True(board, "scoreboard on Tab");
            Assert.True(flash, "hurt flash");
            Assert.Contains("KILLED BY", death);
            Assert.Contains("Bot 1", death);
        }
    }
}
