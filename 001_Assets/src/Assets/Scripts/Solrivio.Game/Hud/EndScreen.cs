/*
 * Puts the end-of-match overlay on every runner that is not the range, and raises it once. Update
 * waits for the match to end, for any killcam to let go and for the splash time (skipped after a
 * killcam or with instant motion); then Show builds the whole page in one pass. From then on each
 * frame advances the XP count-up and the staged reveal, and turns on the two buttons only when the
 * reveal allows it. The static Covering flag tells other code that an end screen is up, while
 * IsShown belongs to this instance. The static helpers at the end judge draws, places and distance
 * text for the results.
 */
using System.Collections.Generic;
using System.Globalization;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Solrivio.Game
{
    /// <summary>
    /// The end-of-match screen on the runner. Once the match has ended, the
    /// splash has had its time and no killcam holds it back, it comes up over
    /// the frozen match: the verdict, the podium, the final placings, the XP
    /// the match earned, and REMATCH / NEXT MAP.
    /// </summary>
    public sealed partial class EndScreen : MonoBehaviour
    {
        const int SortingOrder = 200;
        /// <summary>
        /// Vertical step between placings: row i sits at -240 - i * 34, so the fourth row (i = 3)
        /// starts at -342.
        /// </summary>
        const float RowHeight = 34f;

        /// <summary>True while any end screen covers the match.</summary>
        public static bool Covering { get; private set; }

        /// <summary>
        /// Both are created in Show and stay null until then; Update only touches them after
        /// IsShown is true, and Show sets that first.
        /// </summary>
        public MenuButton RematchButton { get; private set; }
        public MenuButton NextMapButton { get; private set; }

        GameRunner _runner;
        MenuUi _ui;
        /// <summary>
        /// Stays null in team modes, which also turns the reveal's podium stage off.
        /// </summary>
        Podium _podium;
        TextMeshProUGUI _xp;
        /// <summary>
        /// _count drives the XP line and _reveal staggers the page's parts in; both live as long as
        /// the component and are started in Show.
        /// </summary>
        readonly XpCountUp _count = new XpCountUp();
        readonly EndScreenReveal _reveal = new EndScreenReveal();
        /// <summary>
        /// _counting holds from the award's Begin until the count-up reports Done; _ownsNext marks
        /// a runner that may pick what follows; _mouseSeenUp latches once the left button has been
        /// seen released after the screen came up.
        /// </summary>
        bool _counting;
        bool _ownsNext;
        bool _mouseSeenUp;
        // A final killcam already followed the splash: the screen comes up as it closes.
        bool _afterKillcam;
        /// <summary>
        /// The frame-clock time at which the ended match was first seen here, -1 until then, so the
        /// splash wait is measured from this; _shownAt is when Show ran and is the zero of the XP
        /// count-up.
        /// </summary>
        float _endedAt = -1f;
        float _shownAt;
        // The records as they stood before this match was booked.
        PersonalBests _before;

        /// <summary>
        /// Clears the static flag before any scene loads, so a Covering left from an earlier play
        /// session does not carry over when statics are not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Covering = false; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Removing the handler first keeps a single subscription if Register runs more than
            // once.
            GameRunner.OnRunnerCreated -= Attach;
            GameRunner.OnRunnerCreated += Attach;
        }

        static void Attach(GameRunner runner)
        {
            // The range gets no end screen, and a runner that already has one keeps it.
            if (runner == null || runner.IsRange) return;
            if (runner.GetComponent<EndScreen>() == null)
                runner.gameObject.AddComponent<EndScreen>();
        }

        void Awake()
        {
            _runner = GetComponent<GameRunner>();
            // Without a runner the component switches itself off, so Update never runs against a
            // null _runner.
            if (_runner == null) { enabled = false; return; }
            // Snapshot of the records taken before the match, so the report can tell which bests
            // this match beat.
            _before = PersonalBests.From(PlayerStats.Profile);
        }

        void OnDestroy()
        {
            // Only the instance that raised Covering lowers it.
            if (IsShown) Covering = false;
        }

        void Update()
        {
            Sim.Sim sim = _runner.Sim;
            if (IsShown)
            {
                // While counting, the time since Show becomes the shown gain and level each frame,
                // until the count-up says it is done.
                if (_counting)
                {
                    XpCountFrame f = _count.Advance(FrameClock.Now - _shownAt);
                    _xp.SetText("+" + f.GainedShown.ToString(CultureInfo.InvariantCulture) + " XP  ·  LEVEL "
                        + f.TextLevel.ToString(CultureInfo.InvariantCulture));
                    _counting = !_count.Done;
                }
                _reveal.Tick();
                Mouse mouse = Mouse.current;
                // Once the button is seen up, or there is no mouse, the flag stays set for as long
                // as the screen is up.
                if (mouse == null || !mouse.leftButton.isPressed) _mouseSeenUp = true;
                // A click held from the match lands on nothing until the reveal settles.
                bool live = _ownsNext && EndScreenReveal.ButtonsLive(_reveal.Age, _reveal.Settled, _mouseSeenUp);
                // Both buttons share one state, and a joiner's stay off because _ownsNext is
                // false.
                RematchButton.Button.interactable = live;
                NextMapButton.Button.interactable = live;
                return;
            }
            // Nothing shows while a killcam holds or replays; if the match has already ended, the
            // splash wait is skipped once the killcam lets go.
            if (KillcamDirector.HoldsEndScreen || KillcamDirector.IsReplaying)
            {
                if (sim != null && sim.MatchEnabled && sim.Match.Ended) _afterKillcam = true;
                return;
            }
            if (sim == null || !sim.MatchEnabled || !sim.Match.Ended) return;
            // Stamped on the first frame the ended match is seen here, not at the sim's own end
            // time.
            if (_endedAt < 0f) _endedAt = FrameClock.Now;
            // Shows on the first frame at least SplashSeconds after _endedAt, unless a killcam
            // already followed the splash or motion is instant.
            if (FrameClock.Now - _endedAt < MatchEndSequence.SplashSeconds && !_afterKillcam && !UiMotion.Instant) return;
            Show(sim);
        }

        void Show(Sim.Sim sim)
        {
            // IsShown is set before anything is built, so Show runs once: the next Update takes
            // the shown branch.
            IsShown = true;
            Covering = true;
            _shownAt = FrameClock.Now;
            EndSummary summary = EndSummary.From(_runner, Net.NetSession.Active && Net.NetSession.HostDropped);
            MatchEndLine line = MatchEndWords.For(summary);
            bool teams = ModeRules.For(sim.Match.Mode).HasTeams;

            _ui = MenuUi.Create("End Screen UI", SortingOrder, UiScaleRule.Expand);
            _ui.transform.SetParent(transform, false);
            RectTransform root = _ui.Root;
            MenuUi.Stretch(_ui.MakeImage(root, "Scrim", UiTheme.Scrim, raycast: true).rectTransform);

            TextMeshProUGUI word = _ui.MakeDisplayText(root, "Verdict", 72f, TextAlignmentOptions.Center, UiTheme.Text);
            // An empty verdict falls back to MATCH OVER, and the sub-line adds the dot and map
            // title only when there is a title.
            word.SetText(string.IsNullOrEmpty(line.Word) ? "MATCH OVER" : line.Word);
            MenuUi.At(word.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -90f), new Vector2(1400f, 90f));
            TextMeshProUGUI sub = _ui.MakeText(root, "Sub", 24f, TextAlignmentOptions.Center, UiTheme.TextDim);
            sub.SetText((line.Sub ?? "") + (string.IsNullOrEmpty(summary.MapTitle) ? "" : MatchEndWords.Dot + summary.MapTitle));
            MenuUi.At(sub.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -160f), new Vector2(1400f, 36f));

            // -1 when there is no local player, so no row is drawn in the accent colour.
            int localId = _runner.LocalPlayer != null ? _runner.LocalPlayer.Id : -1;
            // Only modes without teams get a podium; the reveal is told about it so it can stage
            // it.
            if (!teams)
            {
                _podium = Podium.Build(_ui, root);
                MenuUi.At(_podium.Root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -60f), PodiumRules.Size);
                _podium.Present(sim.Combatants, localId, false);
                _reveal.UsePodium(_podium);
            }
            _reveal.Add(RevealPart.Page, root);
            _reveal.Add(RevealPart.Title, word.rectTransform);
            _reveal.Add(RevealPart.Header, sub.rectTransform);

            List<CombatantState> board = MatchRules.Scoreboard(sim.Combatants);
            // Rows past RowCap are left off the page; the board's order decides who is kept.
            int rows = board.Count < EndScreenReveal.RowCap ? board.Count : EndScreenReveal.RowCap;
            for (int i = 0; i < rows; i++)
            {
                CombatantState c = board[i];
                TextMeshProUGUI row = _ui.MakeText(root, "Row " + i, 22f, TextAlignmentOptions.Left, UiTheme.Text);
                row.SetText(ScoreboardLook.Ordinal(i + 1) + "   " + PlayerNameText.Clean(c.Name ?? "")
                    + "   " + c.Kills.ToString(CultureInfo.InvariantCulture) + " / " + c.Deaths.ToString(CultureInfo.InvariantCulture)
                    + "   " + c.Score.ToString(CultureInfo.InvariantCulture));
                // The local player is drawn in accent, a teamed player in its team colour, and
                // everyone else (or anyone with a negative team) in plain text.
                row.color = c.Id == localId ? UiTheme.Accent
                    : teams && c.Team >= 0 ? HudContrast.TeamText(c.Team) : UiTheme.Text;
                MenuUi.At(row.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(200f, -240f - i * RowHeight), new Vector2(760f, RowHeight));
                _reveal.Add(RevealPart.Row, row.rectTransform, i);
            }

            _xp = _ui.MakeText(root, "XP", 24f, TextAlignmentOptions.Center, UiTheme.Accent);
            MenuUi.At(_xp.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 190f), new Vector2(900f, 36f));
            var recorder = GetComponent<MatchStatsRecorder>();
            // With an award the count-up starts after its delay and the reveal learns when it will
            // finish; without one the XP line is left blank.
            if (recorder != null && recorder.TryGetAward(out XpAward award))
            {
                _count.Begin(award, XpCountUp.DelaySeconds, UiMotion.Instant);
                _counting = true;
                _reveal.NoteXp(_count.EndsAt);
            }
            else _xp.SetText("");
            _reveal.Add(RevealPart.Placement, _xp.rectTransform);
            // The personal report needs a tracker that started during this match.
            if (recorder != null && recorder.Tracker.Started) ShowReport(root, recorder, localId);

            RematchButton = _ui.MakeButton(root, "Rematch", "REMATCH", Rematch, UiButtonStyle.Primary);
            MenuUi.At(RematchButton.Rect, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-170f, 100f), new Vector2(300f, 60f));
            NextMapButton = _ui.MakeButton(root, "Next Map", "NEXT MAP", NextMap, UiButtonStyle.Secondary);
            MenuUi.At(NextMapButton.Rect, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(170f, 100f), new Vector2(300f, 60f));
            // Neither button leads anywhere for a joiner: the host picks what comes next.
            _ownsNext = !_runner.IsNetClient;
            // Both buttons start disabled; Update turns them on once the reveal allows it.
            RematchButton.Button.interactable = false;
            NextMapButton.Button.interactable = false;
            // The podium stage plays only when the podium holds at least PodiumMinPlayers.
            _reveal.Begin(MatchEndSequence.ChoreographedNow,
                _podium != null && _podium.Count >= EndScreenReveal.PodiumMinPlayers);

            // Match input is switched off and the cursor is unlocked and shown, so the buttons can
            // be clicked.
            if (_runner.Input != null) _runner.Input.Enabled = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Debug.Log("[Solrivio] end screen: " + word.text + "  " + sub.text);
        }

        /// <summary>The player's own numbers, the records they beat, accolades and medals earned.</summary>
        void ShowReport(RectTransform root, MatchStatsRecorder recorder, int localId)
        {
            // The profile is passed only when the match was recorded to it; otherwise the report
            // gets null.
            MatchReport report = MatchReport.From(recorder.Tracker.Stats, _before, recorder.Tracker.Field, localId,
                recorder.Recorded ? PlayerStats.Profile : null);
            // Without stats, no report text is drawn at all.
            if (!report.HasStats) return;
            var lines = new List<string>();
            // Accuracy is shown only when shots were fired; 0.437 prints as ACCURACY 44%.
            if (report.HasShots)
                lines.Add("ACCURACY " + Mathf.RoundToInt(report.Accuracy * 100f).ToString(CultureInfo.InvariantCulture) + "%"
                    + (report.AccuracyBest ? "  NEW BEST" : ""));
            lines.Add("BEST STREAK " + report.BestStreak.ToString(CultureInfo.InvariantCulture) + (report.StreakBest ? "  NEW BEST" : ""));
            // The longest kill appears only when some kill had a distance above zero.
            if (report.LongestKill > 0f)
                lines.Add("LONGEST KILL " + Metres(report.LongestKill) + (report.LongestBest ? "  NEW BEST" : ""));
            for (int i = 0; i < report.Accolades.Count; i++) lines.Add(Accolades.Title(report.Accolades[i]));
            for (int i = 0; i < report.Earned.Count; i++) lines.Add("EARNED  " + report.Earned[i]);
            TextMeshProUGUI text = _ui.MakeText(root, "Report", 20f, TextAlignmentOptions.TopLeft, UiTheme.Text);
            text.SetText(string.Join("\n", lines.ToArray()));
            MenuUi.At(text.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-560f, -560f),
                new Vector2(520f, 260f));
        }

        void Rematch()
        {
            GameRunner.RestartMatch();
        }

        void NextMap()
        {
            MapLoader.Load(NextMapAfter(_runner.MapName));
        }

        /// <summary>The map after <paramref name="scene"/> in the rotation; the first one after any other.</summary>
        static string NextMapAfter(string scene)
        {
            // The index wraps around: with three maps, index 2 gives (2 + 1) % 3 = 0, the first
            // map, and an index of -1 also gives 0.
            string[] rotation = MapCatalog.Rotation;
            int i = MapCatalog.IndexOf(scene);
            return rotation[(i + 1) % rotation.Length];
        }

        /// <summary>
        /// A free-for-all ends level when nobody won, or when someone else
        /// stands level with the winner on score and kills.
        /// </summary>
        public static bool IsFreeForAllDraw(IReadOnlyList<CombatantState> roster, int winnerId)
        {
            // A missing roster, a negative winner id or a winner not found on the roster all count
            // as a draw.
            if (roster == null || winnerId < 0) return true;
            CombatantState winner = null;
            for (int i = 0; i < roster.Count; i++)
                if (roster[i] != null && roster[i].Id == winnerId) winner = roster[i];
            if (winner == null) return true;
            for (int i = 0; i < roster.Count; i++)
            {
                CombatantState c = roster[i];
                // Players who left are skipped, so only someone still present can tie the winner.
                if (c == null || c == winner || !c.Present) continue;
                // A tie needs equal score and equal kills: 20 points with 15 kills against 20
                // points with 14 kills is not a draw.
                if (c.Score == winner.Score && c.Kills == winner.Kills) return true;
            }
            return false;
        }

        /// <summary>
        /// <paramref name="me"/>'s place on the final board (1 is first), among
        /// everyone present or only <paramref name="teamOnly"/> its own team;
        /// <paramref name="field"/> is how many were placed, and
        /// <paramref name="clockOut"/> says <paramref name="me"/> had left before the end.
        /// </summary>
        public static int PlaceIn(IReadOnlyList<CombatantState> combatants, CombatantState me, bool teamOnly,
            out int field, out bool clockOut)
        {
            field = 0;
            // clockOut is set before the null checks, so it is filled in even when the list is
            // null.
            clockOut = me != null && !me.Present;
            if (combatants == null || me == null) return 0;
            List<CombatantState> board = teamOnly ? MatchRules.TeamScoreboard(combatants, me.Team)
                : MatchRules.Scoreboard(combatants);
            field = board.Count;
            int at = board.IndexOf(me);
            // When found on the board, the place is its index plus one.
            if (at >= 0) return at + 1;
            // Gone before the end: placed by the same order among those who stayed.
            int place = 1;
            for (int i = 0; i < board.Count; i++)
            {
                CombatantState c = board[i];
                // Example: me on 10 points and 4 kills, against a board of 12, 10 with 6 kills, 10
                // with 3 kills and 8; two rank above, so place 3 and field 4 + 1 = 5.
                if (c.Score > me.Score || c.Score == me.Score && c.Kills > me.Kills) place++;
            }
            field++;
            return place;
        }

        /// <summary>A distance, as the results show it: metres, or kilometres from one thousand up.</summary>
        public static string Metres(float m)
        {
            // 1234 prints as 1.2 KM, and 850.4 prints as 850 M.
            if (m >= 1000f) return (m / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " KM";
            return Mathf.RoundToInt(m).ToString(CultureInfo.InvariantCulture) + " M";
        }
    }
}
