/*
 * Runs a series of viewmodel pose photographs inside an ordinary game session when the command
 * line asks for one. Register reads the plan before the first scene loads and hooks every new
 * GameRunner so that this component sits on the runner's own object. Start passes control to the
 * Run coroutine, which waits for the clock, the local player and the viewmodel, then steps through
 * Pose for each pose in plan order. The log text builds up in memory and is written out only after
 * the last pose, just before the application quits.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    // Photographs the first-person gun's animation layers, one pose at a time
    // (AnimShotArgs has the grammar): the local player is handed the pose's
    // gun, brought to rest, given the pose's lead-in, the pose's layer is
    // started at its moment (AnimShotTimes) through WeaponAnimator.ForceStart,
    // the world is frozen, and the frame is kept as NN-name.png when
    // AnimShotRules finds the layer drawing. animshots.log holds a line per
    // pose; the exit code is 0 when every pose was shot, 3 when one failed,
    // 2 for a bad argument.
    public sealed class AnimShotRunner : MonoBehaviour
    {
        public const string LogName = "animshots.log";
        public const int ExitIncomplete = 3;
        /// <summary>
        /// All three waits count Time.unscaledDeltaTime, so they run in real time whatever the time
        /// scale is.
        /// </summary>
        public const float WarmupSeconds = 1.5f;
        public const float RestTimeoutSeconds = 6f;
        public const float LeadInSeconds = 1f;

        private AnimShotPlan _plan;
        private GameRunner _runner;
        private readonly StringBuilder _log = new StringBuilder();
        /// <summary>
        /// _failed alone decides the exit code, so a single failed pose turns the whole run into
        /// ExitIncomplete.
        /// </summary>
        private int _shot, _failed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            AnimShotPlan plan = AnimShotPlan.Prepare(Environment.GetCommandLineArgs());
            // A null plan means the command line asked for no shots, and the game starts as usual.
            if (plan == null) return;
            if (plan.Error != null)
            {
                Debug.LogError("[Solrivio] animshots refused: " + plan.Error);
                Application.Quit(plan.ExitCode);
                return;
            }
            GameRunner.OnRunnerCreated += r =>
            {
                // Skips a null runner and never adds a second copy to the same runner.
                if (r == null || r.GetComponent<AnimShotRunner>() != null) return;
                r.gameObject.AddComponent<AnimShotRunner>()._plan = plan;
            };
        }

        /// <summary>
        /// Each line goes both to the Unity log and to the text that becomes the log file.
        /// </summary>
        private void Line(string s) { _log.Append(s).Append('\n'); Debug.Log("[Solrivio] animshots: " + s); }

        private void Start()
        {
            _runner = GetComponent<GameRunner>();
            // Without a runner or a plan, the component switches itself off.
            if (_runner == null || _plan == null) { enabled = false; return; }
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            while (!_runner.ClockStarted || _runner.LocalPlayer == null || Viewmodel.Instance == null) yield return null;
            for (float waited = 0f; waited < WarmupSeconds; waited += Time.unscaledDeltaTime) yield return null;
            Directory.CreateDirectory(_plan.Args.Dir);
            if (_plan.Args.QualityTier >= 0) QualityTiers.Apply(_plan.Args.QualityTier);
            Line("animshots start map " + _runner.MapName + " poses " + _plan.Poses.Count);
            // Live input is turned off so that only the scripted input from Still moves the body.
            if (_runner.Input != null) _runner.Input.Enabled = false;
            for (int i = 0; i < _plan.Poses.Count; i++)
            {
                // The pose is stepped by hand, so a yield break inside Pose ends only that pose
                // and the loop goes on to the next one.
                IEnumerator one = Pose(_plan.Poses[i]);
                while (one.MoveNext()) yield return one.Current;
                // This reset runs after failed poses too, because Pose can leave sprint or the
                // lethal button held and the world paused.
                Still(Buttons.None, 0f);
                _runner.Paused = false;
            }
            Line("animshots end shot " + _shot + " failed " + _failed);
            File.WriteAllText(Path.Combine(_plan.Args.Dir, LogName), _log.ToString());
            Application.Quit(_failed == 0 ? 0 : ExitIncomplete);
        }

        private IEnumerator Pose(AnimShotDef def)
        {
            Sim.Sim sim = _runner.Sim;
            CombatantState me = _runner.LocalPlayer;
            // Pose 7 named reload gives the tag 07-reload.
            string tag = def.Number.ToString("00", CultureInfo.InvariantCulture) + "-" + def.Name;
            // The knife is chosen through ForcedSlot set to MeleeSlot + 1. Any other gun is handed
            // over by the sim, and a negative result counts as a failure.
            if (def.Gun == WeaponId.Knife) { if (_runner.Input != null) _runner.Input.ForcedSlot = WeaponDefs.MeleeSlot + 1; }
            else if (sim.GiveWeapon(me.Id, def.Gun, true) < 0) { Fail(tag, "the sim would not hand over the " + def.Gun); yield break; }

            // At rest with the pose's gun up, the layers quiet.
            string busy = "not looked at yet";
            for (float waited = 0f; waited < RestTimeoutSeconds; waited += Time.unscaledDeltaTime)
            {
                WeaponAnimFrame f = Viewmodel.Instance.LastAnimFrame;
                AnimOutput o = Viewmodel.Instance.LastAnimOutput;
                busy = AnimShotRules.Busy(def, ref f, ref o);
                if (busy == null) break;
                yield return null;
            }
            // busy keeps the last reason given, so the failure message says what was still moving
            // when time ran out.
            if (busy != null) { Fail(tag, "never came to rest: " + busy); yield break; }

            float t;
            string source, error;
            // The moment is resolved against the gun now held, so this step has to follow the
            // hand-over and the wait for rest.
            if (!AnimShotTimes.TryResolve(def, me.Def(sim.Config, me.CurrentSlot), out t, out source, out error)) { Fail(tag, error); yield break; }

            switch (def.LeadIn)
            {
                case AnimShotLeadIn.EmptyMagazine: me.Weapons[me.CurrentSlot].Rounds = 0; break;
                case AnimShotLeadIn.Sprint: Still(Buttons.Sprint, 1f); break;
                case AnimShotLeadIn.Cook: Still(Buttons.Lethal, 0f); break;
            }
            if (def.LeadIn != AnimShotLeadIn.None)
                for (float waited = 0f; waited < LeadInSeconds; waited += Time.unscaledDeltaTime) yield return null;

            // Comparing this count afterwards tells Problem whether the animator really took the
            // forced start.
            int taken = WeaponAnimator.ForcesTaken;
            if (!WeaponAnimator.ForceStart(def.Layer, t)) { Fail(tag, "WeaponAnimator.ForceStart refused the " + def.Layer + " layer"); yield break; }
            // The two frames let the forced layer draw before the world is frozen.
            yield return null;
            yield return null;
            _runner.Paused = true;
            // Waiting for the end of the frame makes the capture read the finished picture.
            yield return new WaitForEndOfFrame();
            WeaponAnimFrame frame = Viewmodel.Instance.LastAnimFrame;
            AnimOutput output = Viewmodel.Instance.LastAnimOutput;
            string problem = AnimShotRules.Problem(def, ref frame, ref output, WeaponAnimator.ForcesTaken > taken);
            if (problem != null) { Fail(tag, problem + " (" + AnimShotRules.Describe(ref frame, ref output) + ")"); yield break; }
            string file = tag + ".png";
            Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(_plan.Args.Dir, file), image.EncodeToPNG());
            Destroy(image);
            _shot++;
            Line("SHOT " + file + " layer " + def.Layer + " t " + t.ToString("F3", CultureInfo.InvariantCulture) + " (" + source + ")");
        }

        // The scripted input the body gets while the live inputs are off.
        private void Still(Buttons held, float moveZ)
        {
            if (_runner.Input != null) _runner.Input.SetScriptedInput(0f, moveZ, held, Buttons.None);
        }

        private void Fail(string tag, string why)
        {
            _failed++;
            Line("FAILED " + tag + ": " + why);
        }
    }
}
