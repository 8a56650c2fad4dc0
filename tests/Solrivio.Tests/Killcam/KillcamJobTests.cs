using System;
using System.Reflection;
using Solrivio.Game;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Solrivio.Tests.Killcam
{
    /// <summary>Streak views on a match the player loop runs in
    /// this process, started as the menu starts one with `--killcam` in force: the pieces join through
    /// GameRunner.OnRunnerCreated, and a driver reads them frame by frame.</summary>
    [Collection("Player")]
    public class KillcamJobTests
    {
        /// <summary>Calls the test's step once a frame after the scene's objects have run.</summary>
        sealed class Driver : MonoBehaviour
        {
            public Func<GameRunner, bool> Step;
            public GameRunner Runner;
            void LateUpdate() { if (Step(Runner)) Application.Quit(0); }
        }

        static int _frames;
        static Exception _fault;

        static void Play(string mode, Func<GameRunner, bool> step, int maxFrames)
        {
            typeof(Application).GetField("s_BatchMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            MatchSettings.Applied = true;
            MatchSettings.Mode = mode;
            MatchSettings.BotCount = 3;
            _frames = 0;
            _fault = null;
            Action<GameRunner> attach = r => r.gameObject.AddComponent<Driver>().Runner = r;
            Action<GameRunner> guard = r => r.GetComponent<Driver>().Step = x =>
            {
                if (++_frames > maxFrames || _fault != null) return true;
                try { return step(x); }
                catch (Exception e) { _fault = e; return true; }
            };
            UnityEngine.Events.UnityAction<Scene, LoadSceneMode> killcam = (s, m) => KillcamDirector.ForceRecording = true;
            GameRunner.OnRunnerCreated += attach;
            GameRunner.OnRunnerCreated += guard;
            SceneManager.sceneLoaded += killcam;
            try { PlayerLoopHost.Run(new[] { typeof(GameRunner).Assembly }, new[] { "Shipment", "Rust", "Nuketown", "Range", "Menu" }); }
            finally
            {
                GameRunner.OnRunnerCreated -= attach;
                GameRunner.OnRunnerCreated -= guard;
                SceneManager.sceneLoaded -= killcam;
                MatchSettings.Applied = false;
            }
            if (_fault != null) throw new Exception("the test step threw", _fault);
        }

        /// <summary>True when an active child of the scene object <paramref name="root"/> is named with <paramref name="prefix"/>.</summary>
        static bool AnyOn(string root, string prefix)
        {
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>())
                if (t.parent != null && t.parent.name == root && t.name.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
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
                if (frame == 300)
                    me.StreaksHeld = (byte)(Killstreaks.BitOf(StreakKind.Uav) | Killstreaks.BitOf(StreakKind.Mortar) | Killstreaks.BitOf(StreakKind.Airstrike));
                // Each streak is called from its slot (4-6) until the sim spends it; mortar and airstrike on the
                // floor the body looks at.
                if (frame > 320 && frame % 40 == 0 && me.Alive)
                {
                    r.Input.Pitch = SimMath.DirectionFromAngles(me.Yaw, 60f).Y < 0f ? 60f : -60f;
                    for (int k = 0; k < 3; k++)
                        if (Killstreaks.Holds(me, (StreakKind)k) && (k == 0 || frame > 400 * k)) { r.Input.ForcedSlot = 4 + k; break; }
                }
                if (frame > 320 && frame % 10 == 0)
                {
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
