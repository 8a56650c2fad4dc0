using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// One named frame of the match-flow walk: a camera frame taken once the match had reached
    /// the moment its name describes.
    /// </summary>
    [Serializable]
    public sealed class UiTestFlowFrame
    {
        /// <summary>The moment this exists to show; also the file name stem. One of the walk's fixed steps.</summary>
        public string name;

        /// <summary>The PNG written for it.</summary>
        public string file;

        /// <summary>The match clock the frame was taken at, in the simulation's own seconds.</summary>
        public float matchClock;

        /// <summary>Wall-clock seconds since the walk started when the frame was taken.</summary>
        public float realSeconds;

        /// <summary>
        /// True when the moment's source was on screen when the frame was taken. Only the deploy
        /// frame is checked; every other frame reports true.
        /// </summary>
        public bool onScreen = true;
    }

    /// <summary>
    /// What a flow run reports back, written beside the PNGs.
    /// </summary>
    [Serializable]
    public sealed class UiTestFlowReport
    {
        /// <summary>The map that was being played.</summary>
        public string map;

        /// <summary>True once the match had reached its end.</summary>
        public bool matchEnded;

        /// <summary>What was seen during the run, in order taken.</summary>
        public List<UiTestFlowFrame> frames = new List<UiTestFlowFrame>();

        /// <summary>Things worth knowing about the run that are not themselves frames or problems.</summary>
        public List<string> notes = new List<string>();

        /// <summary>What went wrong in it.</summary>
        public List<string> problems = new List<string>();
    }

    /// <summary>
    /// A controlled look at a real match from every angle its lifecycle shows: the deploy card, a
    /// frame inside the intro, the local player's first kill and first death, the Tab scoreboard,
    /// and the end overlay at its three beats.
    ///
    /// A named moment that never comes is never taken: the walk keeps waiting for it.
    /// </summary>
    public sealed class UiTestFlowShots : MonoBehaviour
    {
        /// <summary>Switch on the command line that turns this walk on. The argument after it is the directory the PNGs and the report go to.</summary>
        public const string Flag = "--flowshots";

        /// <summary>The report's file name, beside the PNGs.</summary>
        public const string ReportName = "flow.json";

        /// <summary>What the PNGs are called: <see cref="FilePrefix"/> plus one of <see cref="MomentNames"/> plus `.png`.</summary>
        public const string FilePrefix = "flow-";

        /// <summary>The walk's fixed moments, in the order they are listed.</summary>
        public static readonly string[] MomentNames = { Deploy, IntroThree, IntroFight, FirstKill, FirstDeath, Tab, EndEarly, EndMid, EndLate };

        /// <summary>The three frames the end card is proved with, in wall-clock seconds after the match ended.</summary>
        public static readonly float[] EndBeatSeconds = { 0.3f, 1.2f, 2.7f };

        /// <summary>Each beat's file-name tail, one per <see cref="EndBeatSeconds"/> entry.</summary>
        public static readonly string[] EndBeatNames = { EndEarly, EndMid, EndLate };

        /// <summary>The middle of intro step <paramref name="step"/>, in match-clock seconds; each step is 0.8 seconds long.</summary>
        public static float IntroStepMiddle(int step) => 0.8f * (step + 0.5f);

        /// <summary>Whether <paramref name="clock"/> lies in step <paramref name="step"/>'s half-open 0.8-second window.</summary>
        public static bool InIntroStep(float clock, int step) => clock >= 0.8f * step && clock < 0.8f * (step + 1);

        /// <summary>The step whose frame is named <see cref="IntroFight"/>.</summary>
        public static int FightStep => 3;

        /// <summary>The deploy card.</summary>
        public const string Deploy = "deploy";

        /// <summary>The first intro step.</summary>
        public const string IntroThree = "intro-3";

        /// <summary>The FIGHT step of the intro.</summary>
        public const string IntroFight = "intro-fight";

        /// <summary>The first frame after the local player's kills ticked past the value it joined with.</summary>
        public const string FirstKill = "first-kill";

        /// <summary>The first frame after the local player's deaths ticked past the value it joined with.</summary>
        public const string FirstDeath = "first-death";

        /// <summary>The Tab scoreboard, once Tab has been held for <see cref="TabSettleSeconds"/>.</summary>
        public const string Tab = "tab";

        /// <summary>The end card at 0.3 seconds.</summary>
        public const string EndEarly = "end-0300ms";

        /// <summary>The end card at 1.2 seconds.</summary>
        public const string EndMid = "end-1200ms";

        /// <summary>The end card at 2.7 seconds.</summary>
        public const string EndLate = "end-2700ms";

        /// <summary>How long after the kill happened to take the frame, wall-clock.</summary>
        public const float KillSettleSeconds = 0.15f;

        /// <summary>How long after the death to take the frame, wall-clock.</summary>
        public const float DeathSettleSeconds = 0.9f;

        /// <summary>How long Tab has to be held before the board's frame is taken.</summary>
        public const float TabSettleSeconds = 0.35f;

        /// <summary>
        /// Frames after a runner is adopted that this one holds still before taking the adopted
        /// match's first frame, so the HUD has rebound to it before anything is captured.
        /// </summary>
        public const int BindSettleFrames = 3;

        /// <summary>The name fragment that marks the deploy card's UI elements.</summary>
        public const string DeployToken = "Deploy";

        string _dir;
        float _started;

        // What the walk waits on, captured when it is first seen.
        float _killAt = -1f;
        float _deathAt = -1f;
        float _tabAt = -1f;
        float _endAt = -1f;

        // The runner the match is watched on, and how many frames have gone by since it was adopted.
        GameRunner _bound;
        int _boundFrames;

        // Local-player tallies when the match was first seen, so a frame can be waited on as
        // "the count moved past what it was" rather than "reached this number".
        int _kills0;
        int _deaths0;

        readonly UiTestFlowReport _report = new UiTestFlowReport();
        readonly HashSet<string> _taken = new HashSet<string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            string[] args;
            try { args = Environment.GetCommandLineArgs(); }
            catch (Exception) { return; }

            string dir = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == Flag) dir = args[i + 1];
            }
            if (string.IsNullOrEmpty(dir)) return;
            var go = new GameObject("UiTestFlowShots");
            DontDestroyOnLoad(go);
            go.AddComponent<UiTestFlowShots>()._dir = dir;
        }

        /// <summary>
        /// Whether any active RectTransform under a Canvas has a name containing
        /// <see cref="DeployToken"/>, ignoring case.
        /// </summary>
        public static bool DeployCardShowing()
        {
            foreach (var rect in FindObjectsOfType<RectTransform>())
            {
                if (rect == null || !rect.gameObject.activeInHierarchy) continue;
                if (rect.name == null || rect.name.IndexOf(DeployToken, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (rect.GetComponentInParent<Canvas>() != null) return true;
            }
            return false;
        }

        void Start()
        {
            UiTestRunner.Silence();
            _started = Time.realtimeSinceStartup;
            {
                object setting;
                if (!UiTestRunner.EndInUnattendedRuns.TrySet(true, out setting))
                    _report.notes.Add(UiTestRunner.EndInUnattendedRuns.Missing() ?? ("could not set " + UiTestRunner.EndInUnattendedRuns.Name));
            }
            StartCoroutine(Drive());
        }

        IEnumerator Drive()
        {
            // A step of the walk can throw. Report it and stop, rather than leaving the run with
            // a partial set of PNGs and nothing saying where the set ends.
            var steps = Watch();
            for (;;)
            {
                bool next;
                try { next = steps.MoveNext(); }
                catch (Exception e)
                {
                    _report.problems.Add("the flow camera threw and stopped: " + e.GetType().Name + ": " + e.Message);
                    Write();
                    break;
                }
                if (!next) break;
                yield return steps.Current;
            }
        }

        IEnumerator Watch()
        {
            while (_taken.Count < MomentNames.Length)
            {
                GameRunner live = GameRunner.Instance;
                CombatantState player = live != null ? live.LocalPlayer : null;
                if (live == null || live.Sim == null || player == null)
                {
                    // Not connected yet, or gone. Keep watching.
                    yield return null;
                    continue;
                }
                if (!ReferenceEquals(live, _bound))
                {
                    // The first bind records the baselines; a rebind keeps them and restarts the
                    // settle count on the newly bound runner.
                    if (_bound == null)
                    {
                        _kills0 = player.Kills;
                        _deaths0 = player.Deaths;
                    }
                    _bound = live;
                    _boundFrames = 0;
                    _report.map = live.MapName;
                }
                if (_boundFrames < BindSettleFrames)
                {
                    _boundFrames++;
                    yield return null;
                    continue;
                }

                float now = Time.realtimeSinceStartup;
                float clock = live.Sim.Match.Elapsed;

                if (_killAt < 0 && player.Kills > _kills0) _killAt = now;
                if (_deathAt < 0 && player.Deaths > _deaths0) _deathAt = now;

                Keyboard keys = Keyboard.current;
                bool tabHeld = keys != null && keys.tabKey.isPressed;
                if (tabHeld && _tabAt < 0) _tabAt = now;
                else if (!tabHeld && !_taken.Contains(Tab)) _tabAt = -1f; // released before it was shot: it did not happen.

                if (_endAt < 0 && live.Sim.Match.Ended)
                {
                    _endAt = now;
                    _report.matchEnded = true;
                }

                string due = Due(clock, now);
                if (due == null)
                {
                    yield return null;
                    continue;
                }

                bool onScreen = due != Deploy || DeployCardShowing();

                UiTestRunner.ParkPointer();
                // Wait two more update boundaries for the frame to finish compositing before
                // capturing it.
                yield return null;
                yield return null;

                string path = Path.Combine(_dir, FilePrefix + due + ".png");
                Directory.CreateDirectory(_dir);
                ScreenCapture.CaptureScreenshot(path);

                _report.frames.Add(new UiTestFlowFrame
                {
                    name = due,
                    file = path,
                    matchClock = live != null && live.Sim != null ? live.Sim.Match.Elapsed : clock,
                    realSeconds = Time.realtimeSinceStartup - _started,
                    onScreen = onScreen,
                });
                _taken.Add(due);
                Write();
                yield return null;
            }

            Write();
        }

        /// <summary>
        /// The first frame in the walk's order whose condition currently holds and which has not
        /// been taken: deploy, the intro frames, first kill, first death, Tab, the three end beats.
        /// </summary>
        string Due(float clock, float now)
        {
            if (!_taken.Contains(Deploy)) return Deploy;

            if (!_taken.Contains(IntroThree)
                && clock >= IntroStepMiddle(0) && InIntroStep(clock, 0)) return IntroThree;
            if (!_taken.Contains(IntroFight)
                && clock >= IntroStepMiddle(FightStep) && InIntroStep(clock, FightStep)) return IntroFight;

            if (!_taken.Contains(FirstKill) && _killAt >= 0 && now - _killAt >= KillSettleSeconds) return FirstKill;
            if (!_taken.Contains(FirstDeath) && _deathAt >= 0 && now - _deathAt >= DeathSettleSeconds) return FirstDeath;
            if (!_taken.Contains(Tab) && _tabAt >= 0 && now - _tabAt >= TabSettleSeconds) return Tab;

            for (int i = 0; i < EndBeatNames.Length; i++)
            {
                if (!_taken.Contains(EndBeatNames[i]) && _endAt >= 0 && now - _endAt >= EndBeatSeconds[i])
                    return EndBeatNames[i];
            }

            return null;
        }

        void Write()
        {
            try
            {
                Directory.CreateDirectory(_dir);
                File.WriteAllText(Path.Combine(_dir, ReportName), JsonUtility.ToJson(_report, true));
            }
            catch (Exception e)
            {
                Debug.LogError("[Solrivio] flowshots: could not write " + ReportName + ": " + e.Message);
            }
        }
    }
}
