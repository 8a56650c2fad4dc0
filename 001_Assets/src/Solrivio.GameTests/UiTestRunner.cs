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
}
