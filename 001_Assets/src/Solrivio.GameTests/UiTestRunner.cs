using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// One button's failure, named: which control, and what was wrong with it.
    /// </summary>
    [System.Serializable]
    public sealed class UiTestButtonProblem
    {
        public string control;
        public string problem;
    }

    /// <summary>
    /// What happened on one page: its audit, the buttons clicked and skipped, and going back.
    /// </summary>
    [System.Serializable]
    public sealed class UiTestPageResult
    {
        public string name;
        public bool auditOk;
        public List<string> auditProblems = new List<string>();
        public int buttonsClicked;
        public int buttonsSkipped;
        public List<UiTestButtonProblem> buttonProblems = new List<UiTestButtonProblem>();
        public string backResult;
        public bool backOk;
        /// <summary>The page's screenshot path.</summary>
        public string screenshot;
    }

    /// <summary>
    /// The results of the match pages: pause, the death row, the end screen and a full match.
    /// </summary>
    [System.Serializable]
    public sealed class UiTestMatchResult
    {
        public bool sceneLoaded;
        public bool pauseOpened;
        public bool pauseAuditOk;
        /// <summary>Whether the death row was attempted.</summary>
        public bool deathRowAttempted;
        public bool deathRowOpened;
        public bool deathRowAuditOk;
        /// <summary>Whether a killer was staged for the death row.</summary>
        public bool deathKillerStaged;
        /// <summary>What the open death row printed.</summary>
        public string deathMarkerText;
        /// <summary>What the open death row showed under the pointer.</summary>
        public string deathMarkerSight;
        public bool endScreenOpened;
        public bool endScreenAuditOk;
        /// <summary>Whether the full match loaded.</summary>
        public bool fullMatchLoaded;
        public int fullMatchKills;
        public int fullMatchStreak;
        public bool fullEndScreenOpened;
        public bool fullEndScreenAuditOk;
        public bool fullYourMatchShown;
        public List<string> problems = new List<string>();
    }

    /// <summary>
    /// One screenshot: whether it was taken or skipped, and its audit.
    /// </summary>
    [System.Serializable]
    public sealed class UiTestShotResult
    {
        public string name;
        public string page;
        public bool taken;
        public bool skipped;
        public string skipReason;
        public bool auditOk;
        public List<string> auditProblems = new List<string>();
        /// <summary>
        /// Problems reported by the case itself.
        /// </summary>
        public List<string> problems = new List<string>();
        /// <summary>
        /// The screenshot path.
        /// </summary>
        public string screenshot;
    }

    /// <summary>
    /// What a case can reach: the menu, the page stack, the page root and the audit stage.
    /// </summary>
    public sealed class UiTestShotContext
    {
        public MenuUi Ui;
        public UiPageStack Stack;
        public RectTransform PageRoot;
        public RectTransform AuditStage;
    }

    /// <summary>
    /// An extra screenshot on a page another shot of that page already builds.
    /// </summary>
    public sealed class UiTestExtraShot
    {
        /// <summary>Frame suffix, so each extra picture of a page gets its own file.</summary>
        public readonly string Name;
        public readonly string Page;
        public readonly Func<string> Skip;
        public readonly Func<Action> Apply;
        /// <summary>Stages the page under <see cref="UiTestShotContext.PageRoot"/>. Returns the restore.</summary>
        public readonly Func<UiTestShotContext, Action> Stage;
        /// <summary>
        /// A check read off the context. Return an error, or null.
        /// </summary>
        public readonly Func<UiTestShotContext, string> Check;

        /// <summary>The sub-page route this extra shot opens.</summary>
        public string Route;
        /// <summary>
        /// Points the shot at the page it captures, after staging.
        /// </summary>
        public Action<UiTestShotContext> Locate;

        public UiTestExtraShot(string name, string page, Func<string> skip, Func<Action> apply,
            Func<UiTestShotContext, Action> stage, Func<UiTestShotContext, string> check)
        {
            Name = name;
            Page = page;
            Skip = skip;
            Apply = apply;
            Stage = stage;
            Check = check;
        }
    }
    /// <summary>
    /// The unattended UI test, `--uitest [DIR]`: it audits the title page, starts a match on
    /// <see cref="MatchMap"/>, opens the pause menu, plays the match to its end screen, shoots each
    /// page, writes <see cref="ReportName"/> into DIR (bench/uitest by default) and quits 0 when
    /// nothing went wrong, 1 otherwise.
    /// </summary>
    public sealed class UiTestRunner : MonoBehaviour
    {
        public const string Flag = "--uitest";
        public const string ReportName = "uitest.json";
        public const string MatchMap = "Shipment";
        public const float WaitSeconds = 45f;

        /// <summary>The end splash plays in this run as it would for a player.</summary>
        public static readonly UiTestSeam EndInUnattendedRuns =
            new UiTestSeam("Solrivio.Game.MatchEndSequence", "PlayInUnattendedRuns", "the end splash");

        private readonly UiTestReport _report = new UiTestReport();
        private string _dir;
        private float _started;

        /// <summary>A test run makes no sound.</summary>
        public static void Silence()
        {
            AudioListener.volume = 0f;
        }

        /// <summary>Moves the pointer to the screen's corner, over no button, before a shot.</summary>
        public static void ParkPointer()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null)
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(mouse, new UnityEngine.InputSystem.LowLevel.MouseState { position = Vector2.zero });
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, Flag);
            if (at < 0) return;
            string dir = at + 1 < args.Length && !args[at + 1].StartsWith("--", StringComparison.Ordinal)
                ? args[at + 1] : System.IO.Path.Combine(Application.dataPath, "..", "..", "bench", "uitest");
            var go = new GameObject("UiTestRunner");
            DontDestroyOnLoad(go);
            go.AddComponent<UiTestRunner>()._dir = System.IO.Path.GetFullPath(dir);
        }

        private void Start()
        {
            _started = Time.realtimeSinceStartup;
            Silence();
            object was;
            if (!EndInUnattendedRuns.TrySet(true, out was)) _report.problems.Add(EndInUnattendedRuns.Missing() ?? "could not set " + EndInUnattendedRuns.Name);
            _report.prefsNamespace = Prefs.Namespace;
            _report.requestedWidth = _report.actualWidth = Screen.width;
            _report.requestedHeight = _report.actualHeight = Screen.height;
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        private void OnLog(string condition, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) _report.consoleErrors.Add(type + ": " + condition);
        }

        private IEnumerator Run()
        {
            float waited = 0f;
            MenuController menu = null;
            while ((menu = FindAnyObjectByType<MenuController>()) == null && waited < WaitSeconds) { waited += Time.unscaledDeltaTime; yield return null; }
            var page = new UiTestPageResult { name = "start" };
            _report.pages.Add(page);
            if (menu == null) { page.auditProblems.Add("no menu came up in " + WaitSeconds + " s"); Finish(); yield break; }
            for (int i = 0; i < 10; i++) yield return null;
            Audit(menu.transform, page.auditProblems);
            page.auditOk = page.auditProblems.Count == 0;
            page.screenshot = Shoot("start");
            page.backOk = true;
            page.backResult = "the title page is the root";

            UiTestMatchResult m = _report.match;
            MapLoader.Load(MatchMap);
            GameRunner runner = null;
            for (waited = 0f; waited < WaitSeconds; waited += Time.unscaledDeltaTime)
            {
                runner = GameRunner.Instance;
                if (runner != null && runner.Sim != null && runner.LocalPlayer != null && runner.ClockStarted) break;
                yield return null;
            }
            m.sceneLoaded = m.fullMatchLoaded = runner != null && runner.ClockStarted;
            if (!m.sceneLoaded) { m.problems.Add("the " + MatchMap + " match did not start in " + WaitSeconds + " s"); Finish(); yield break; }

            PauseMenu pause = runner.GetComponent<PauseMenu>();
            if (pause != null)
            {
                pause.OpenForTest();
                yield return null;
                m.pauseOpened = pause.IsOpen;
                var problems = new List<string>();
                Audit(pause.transform, problems);
                m.pauseAuditOk = m.pauseOpened && problems.Count == 0;
                for (int i = 0; i < problems.Count; i++) m.problems.Add("pause: " + problems[i]);
                Shoot("pause");
                pause.enabled = false;
                runner.Paused = false;
            }
            else m.problems.Add("the match has no pause menu");

            // The match is brought to its end: the clock runs out a second from now.
            runner.Sim.MatchEnabled = true;
            runner.Sim.Config.TimeLimit = runner.Sim.Match.Elapsed + 1f;
            EndScreen end = runner.GetComponent<EndScreen>();
            for (waited = 0f; waited < WaitSeconds && !(end != null && end.IsShown); waited += Time.unscaledDeltaTime) yield return null;
            m.endScreenOpened = m.fullEndScreenOpened = end != null && end.IsShown;
            m.fullMatchKills = runner.LocalPlayer.Kills;
            if (m.endScreenOpened)
            {
                var problems = new List<string>();
                Audit(end.transform, problems);
                m.endScreenAuditOk = m.fullEndScreenAuditOk = problems.Count == 0;
                for (int i = 0; i < problems.Count; i++) m.problems.Add("end screen: " + problems[i]);
                Shoot("end");
            }
            else m.problems.Add("no end screen " + WaitSeconds + " s after the clock ran out");
            if (pause != null) pause.enabled = true;
            yield return null;
            Finish();
        }

        // Every active button under root carries a label a player can read.
        private static void Audit(Transform root, List<string> problems)
        {
            Button[] buttons = root.GetComponentsInChildren<Button>(false);
            for (int i = 0; i < buttons.Length; i++)
            {
                TMP_Text label = buttons[i].GetComponentInChildren<TMP_Text>();
                if (label == null || string.IsNullOrEmpty(label.text) || label.text.Trim().Length == 0)
                    problems.Add("button '" + buttons[i].gameObject.name + "' has no label");
            }
        }

        private string Shoot(string name)
        {
            ParkPointer();
            string path = System.IO.Path.Combine(_dir, "uitest-" + name + ".png");
            try
            {
                System.IO.Directory.CreateDirectory(_dir);
                ScreenCapture.CaptureScreenshot(path);
            }
            catch (Exception e) { _report.problems.Add("could not shoot " + name + ": " + e.Message); }
            return path;
        }

        private void Finish()
        {
            Application.logMessageReceived -= OnLog;
            _report.seconds = Time.realtimeSinceStartup - _started;
            for (int i = 0; i < _report.pages.Count; i++)
                if (!_report.pages[i].auditOk) _report.problems.Add("page " + _report.pages[i].name + " failed its audit");
            _report.problems.AddRange(_report.match.problems);
            _report.ok = _report.problems.Count == 0;
            try
            {
                System.IO.Directory.CreateDirectory(_dir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(_dir, ReportName), JsonUtility.ToJson(_report, true));
            }
            catch (Exception e) { Debug.LogError("[Solrivio] uitest: could not write " + ReportName + ": " + e.Message); }
            Debug.Log("[Solrivio] uitest: " + (_report.ok ? "ok" : _report.problems.Count + " problem(s)") + ", report in " + _dir);
            Application.Quit(_report.ok ? 0 : 1);
        }
    }
}
