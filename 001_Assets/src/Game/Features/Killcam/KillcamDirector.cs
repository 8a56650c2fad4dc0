using System;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Solrivio.Game
{
    /// <summary>
    /// The end-game killcam. Attached to a runner that keeps a killcam
    /// recorder: when that runner's sim ends a match on a replayable kill, the
    /// run holds its end screen, then replays the recorded window from a few
    /// seconds before the kill, following the killer with a slowed clock.
    /// When a range round is won, its recorded window replays the same way;
    /// the director, not the round, times the cut back to the range.
    /// Escape (or skip) cuts the replay straight to black and closes.
    /// </summary>
    [DefaultExecutionOrder(-850)]
    public sealed class KillcamDirector : MonoBehaviour
    {
        /// <summary>Package-only: record even where the rules would not.</summary>
        public static bool ForceRecording;
        public const string Flag = "--killcam";

        /// <summary>How far back from the kill the replay starts.</summary>
        public const float LeadSeconds = 5f;

        /// <summary>How long the finished match sits before the replay starts.</summary>
        public const float PostRollSeconds = 1f;

        public const float SkipGraceSeconds = 0.3f;
        public static bool KillcamEnabled = true;

        public static int EscapeAnsweredFrame { get; private set; } = -1;
        public enum Phase { Watching, PostRoll, Replaying, Done }

        public static bool IsReplaying { get; private set; }

        /// <summary>
        /// Asked during the post-roll; while it returns true the cut to the
        /// replay keeps waiting a full dip.
        /// </summary>
        public static Func<bool> ReplayHeld;
        public static bool HoldsEndScreen { get; private set; }
        public static KillcamDirector Instance { get; private set; }
        public Phase State { get; private set; } = Phase.Watching;
        public FinalKill Kill { get; private set; }
        public KillcamFinish Result { get; private set; }
        public KillcamSchedule Schedule => _show;
        public KillcamOverlay Overlay => _overlay;

        /// <summary>0 at the replay's first drawn tick, 1 at the kill.</summary>
        public float Progress { get; private set; }

        private GameRunner _runner;
        private int _postRollUntil;
        private KillcamOverlay _overlay;
        private int _cutTick;
        private bool _dataDone;
        private bool _closing;
        private bool _range;
        private RangeRound _watched;
        private bool _hudHiddenByUs;
        private bool _inputDisabledByUs;
        private readonly KillcamSchedule _show = new KillcamSchedule();

        /// <summary>Test seam: clear the statics a play session leaves behind.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            IsReplaying = false;
            HoldsEndScreen = false; Instance = null; KillcamEnabled = true;
            ForceRecording = false; ReplayHeld = null; FreezeAtProgress = -1f;
            EscapeAnsweredFrame = -1;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated -= Attach;
            GameRunner.OnRunnerCreated += Attach;
        }

        private static void Attach(GameRunner runner)
        {
            // A fresh run abandons an unfinished replay: the clock comes back.
            IsReplaying = false; HoldsEndScreen = false; ReplayClock.End();
            if (runner == null || runner.Killcam == null)
            {
                return;
            }
            if (runner.GetComponent<KillcamDirector>() == null)
            {
                runner.gameObject.AddComponent<KillcamDirector>();
            }
        }

        /// <summary>
        /// Whether the game should keep a killcam recorder for this runner,
        /// as the killcam rules decide from the session, the range, an
        /// unattended run, a requested script and the force flag.
        /// </summary>
        public static bool ShouldRecord(GameRunner runner)
        {
            if (runner == null)
            {
                return false;
            }
            return KillcamRules.ShouldKeepRecorder(
                Net.NetSession.Active || runner.IsNetClient, runner.IsRange,
                MatchStatsRecorder.IsUnattendedRun(),
                !string.IsNullOrEmpty(ScriptRunner.RequestedScript()),
                ForceRecording || HasFlag());
        }

        private static bool HasFlag()
        {
            string[] args;
            try { args = Environment.GetCommandLineArgs(); }
            catch (Exception) { return false; }
            return Array.IndexOf(args, Flag) >= 0;
        }

        private void Awake()
        {
            _runner = GetComponent<GameRunner>();
            if (_runner == null)
            {
                enabled = false;
                return;
            }
            Instance = this;
            State = Phase.Watching;
            _runner.OnTick += OnTick;
            if (_runner.IsRange && _runner.Killcam != null)
            {
                _range = true;
                _runner.Killcam.RecordWhile = RangeRecording;
                _runner.Killcam.WatchOutOfBand = true;
                RangeRound.MoveReported += OnMoveReported;
            }
        }

        /// <summary>While a round is live or its kill is in the post-roll;
        /// off between rounds.</summary>
        private bool RangeRecording()
        {
            return KillcamRules.ShouldRecord(
                false, true,
                RangeRound.AnyLive || State == Phase.PostRoll, false, false, false);
        }

        private void OnMoveReported(RangeOutOfBandMove move)
        {
            if (_runner != null && _runner.Killcam != null)
            {
                _runner.Killcam.NoteMove(move);
            }
        }

        /// <summary>One round watched at a time, by reference.</summary>
        private void WatchRound()
        {
            RangeRound round = RangeRound.Current;
            if (ReferenceEquals(round, _watched))
            {
                return;
            }
            if (_watched != null)
            {
                _watched.Ended -= OnRoundEnded;
            }
            _watched = round;
            if (_watched != null)
            {
                _watched.Ended += OnRoundEnded;
            }
        }

        /// <summary>A range round ended: play its kill back when the rules
        /// show a killcam for the local player.</summary>
        private void OnRoundEnded(RangeRoundEnd end)
        {
            if (!_range || State != Phase.Watching || IsReplaying)
            {
                return;
            }
            CombatantState local = _runner != null ? _runner.LocalPlayer : null;
            if (local == null || !KillcamRules.ShowsRangeKillcam(end, local.Id))
            {
                return;
            }
            PlayRangeKill(end);
        }

        #region test seams

        /// <summary>Package-only: play a round's recorded kill back outside a
        /// real round end. False when the killcam is off, a replay is already
        /// going, the window overflowed, or the result's kill is not in it.</summary>
        public bool PlayRangeKill(RangeRoundEnd result)
        {
            if (!_range || State != Phase.Watching || IsReplaying || !KillcamEnabled)
            {
                return false;
            }
            if (_runner == null || _runner.Sim == null || _runner.Killcam == null
                || _runner.Killcam.Overflowed)
            {
                return false;
            }
            Sim.Sim sim = _runner.Sim;
            FinalKill kill;
            if (!KillcamRules.TryFindRangeKill(
                    result, sim.Events.Items, sim.Events.Count, sim.Tick, out kill))
            {
                return false;
            }
            Kill = kill;
            State = Phase.PostRoll;
            HoldsEndScreen = true;
            _postRollUntil = Math.Max(sim.Tick, kill.Tick + KillcamRecorder.TicksFor(sim, PostRollSeconds));
            BeginPostRoll(sim);
            return true;
        }

        /// <summary>The cut waits for both the post-roll and a full dip.</summary>
        private void BeginPostRoll(Sim.Sim sim)
        {
            _cutTick = Math.Max(_postRollUntil, sim.Tick + KillcamTiming.DipTicks(sim.Dt));
            _dataDone = false;
            _closing = false;
            Progress = 0f;
            _show.BeginDip();
            EnsureOverlay();
        }

        #endregion

        private void OnDestroy()
        {
            if (_runner != null)
            {
                _runner.OnTick -= OnTick;
            }
            if (_range)
            {
                RangeRound.MoveReported -= OnMoveReported;
                if (_watched != null)
                {
                    _watched.Ended -= OnRoundEnded;
                }
                _watched = null;
            }
            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
                if (State == Phase.Replaying || State == Phase.PostRoll)
                {
                    ViewTarget.Clear();
                }
                // Never leak the camera or the clock past this runner.
                IsReplaying = false; HoldsEndScreen = false; ReplayClock.End();
            }
            if (_overlay != null)
            {
                _overlay.Destroy();
            }
            _overlay = null;
        }

        private void OnTick(Sim.Sim sim)
        {
            if (State != Phase.Watching || sim == null)
            {
                return;
            }
            if (_range)
            {
                // Rounds are hooked as they spawn; the killcam itself waits
                // for the round's end.
                WatchRound();
                return;
            }
            if (!sim.MatchEnabled || !sim.Match.Ended)
            {
                return;
            }
            FinalKill kill;
            if (!KillcamEnabled || _runner.Killcam == null || _runner.Killcam.Overflowed
                || !KillcamRules.TryFindFinalKill(
                    sim.Events.Items, sim.Events.Count, sim.Tick, sim.Match,
                    sim.Combatants, out kill))
            {
                // No replayable kill: nothing to show for this match.
                State = Phase.Done;
                return;
            }
            Kill = kill;
            State = Phase.PostRoll;
            HoldsEndScreen = true;
            _postRollUntil = sim.Tick + KillcamRecorder.TicksFor(sim, PostRollSeconds);
            BeginPostRoll(sim);
            // The dead player's controls and HUD stop at the round's end.
            if (_runner.Input != null)
            {
                _runner.Input.Enabled = false;
            }
            HudRoot hud = HudRoot.Instance;
            if (hud != null)
            {
                hud.SetHidden(true);
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
        }

        private void Update()
        {
            if (_runner == null || _runner.Sim == null)
            {
                return;
            }
            if (_range && State == Phase.Watching)
            {
                WatchRound();
            }
            switch (State)
            {
                case Phase.PostRoll:
                    // The dip starts exactly where the finished match's own
                    // transition would have landed, so the two never stack.
                    if (!_runner.Paused)
                    {
                        HoldCutWhileHeld(_runner.Sim);
                        if (_runner.Sim.Tick >= _cutTick)
                        {
                            StartReplay();
                        }
                    }
                    break;
                case Phase.Replaying:
                    // Once the runner stops replaying, the replay is over
                    // whatever ended it. A skip ends the replay too and cuts
                    // straight to the close.
                    if (!_dataDone)
                    {
                        if (!_runner.KillcamReplaying)
                        {
                            _show.CutToBlack();
                            EndReplay();
                        }
                        else if (!_runner.Paused
                                 && SkipPressed(_show.SkipLive))
                        {
                            _show.CutToBlack();
                            EndReplay();
                        }
                        else if (_runner.Killcam.ReplayDone(_runner.Sim))
                        {
                            _show.BeginEnding(!_range);
                            EndReplay();
                        }
                        else
                        {
                            PaceReplay();
                        }
                    }
                    _show.Instant = UiMotion.Instant;
                    if (_dataDone && !_closing && _show.EndFadeDone)
                    {
                        Close();
                    }
                    break;
            }
        }

        private void HoldCutWhileHeld(Sim.Sim sim)
        {
            var held = ReplayHeld;
            if (held == null)
            {
                return;
            }
            bool replayHeld;
            try
            {
                replayHeld = held();
            }
            catch (Exception e)
            {
                Debug.LogError($"[Solrivio] killcam: ReplayHeld threw, ignored: {e.Message}");
                ReplayHeld = null;
                return;
            }
            if (!replayHeld)
            {
                return;
            }
            int dip = KillcamTiming.DipTicks(sim.Dt);
            if (sim.Tick + dip > _cutTick)
            {
                _cutTick = sim.Tick + dip;
            }
        }

        private void PaceReplay()
        {
            Sim.Sim sim = _runner.Sim;
            ReplayClock.Rate = KillcamTiming.ClockRate(
                (sim.Tick + _runner.Alpha - Kill.Tick) * sim.Dt,
                Progress, FreezeAtProgress);
        }

        static public float FreezeAtProgress = -1f;

        private void LateUpdate()
        {
            if (_runner == null || _runner.Sim == null || _overlay == null)
            {
                return;
            }
            Sim.Sim sim = _runner.Sim;
            _show.Instant = UiMotion.Instant;
            _show.Reduced = UiMotion.Reduced;
            if (State == Phase.PostRoll)
            {
                if (!_runner.Paused)
                {
                    HoldCutWhileHeld(sim);
                }
                _show.SetDip(KillcamTiming.DipAt(sim.Tick + _runner.Alpha, _cutTick, sim.Dt));
            }
            else
            {
                // Frame time: a pause stops the schedule instead of ticking it.
                _show.Advance(_runner.Paused ? 0f : FrameClock.Delta);
            }
            if (State == Phase.Replaying && !_dataDone && _runner.KillcamReplaying
                && _runner.Killcam != null)
            {
                int rfrom = _runner.Killcam.ReplayFromTick;
                int rend = _runner.Killcam.ReplayEndTick;
                Progress = KillcamTiming.Progress(rfrom, sim.Tick, rend);
                if (!_show.Beaten && sim.Tick >= Kill.Tick)
                {
                    _show.Beat(Kill.Headshot && !Kill.Confirm);
                }
                if (!_range && _show.Stage == KillcamStage.Replay
                    && KillcamTiming.RealSecondsLeftAtMost(
                           sim.Tick, rend, Kill.Tick, sim.Dt, KillcamTiming.EndFadeSeconds))
                {
                    _show.BeginEnding(true);
                }
            }
            // Once the close lets the HUD return, the range round goes back.
            if (_closing && _range && State == Phase.Replaying && _show.HudMayReturn)
            {
                GiveBackRange();
            }
            _overlay.Apply(_show.Evaluate(), Progress);
            if (_closing && _show.Closed)
            {
                // The end of the close ends the cycle.
                if (_range && State == Phase.Replaying)
                {
                    GiveBackRange();
                }
                _closing = false;
                _show.Reset();
                _overlay.Apply(_show.Evaluate(), Progress);
            }
        }

        private void StartReplay()
        {
            Sim.Sim sim = _runner.Sim;
            // Start the lead time before the kill.
            int from = Kill.Tick - KillcamRecorder.TicksFor(sim, LeadSeconds);
            bool began = _runner.BeginKillcamReplay(from);
            if (!began)
            {
                Result = KillcamFinish.None;
                _show.BeginClosing(false);
                _closing = true;
                Release();
                return;
            }
            IsReplaying = true;
            State = Phase.Replaying;
            // The replay clock starts at the rate for the first replayed tick.
            ReplayClock.Begin(KillcamTiming.RateAtTick(sim.Tick, Kill.Tick, sim.Dt));
            _show.BeginReplay();
            if (_range)
            {
                HudRoot hud = HudRoot.Instance;
                _hudHiddenByUs = hud != null && !hud.Hidden;
                if (_hudHiddenByUs)
                {
                    hud.SetHidden(true);
                }
                _inputDisabledByUs = _runner.Input != null && _runner.Input.Enabled;
                if (_inputDisabledByUs)
                {
                    _runner.Input.Enabled = false;
                }
            }
            // The camera follows the killer.
            ViewTarget.Set(Kill.Killer);
            // The local player's body must be present in the replay too.
            CombatantState local = _runner.LocalPlayer;
            if (local != null && local.Id != Kill.Killer
                && local.Id < _runner.Views.Count && _runner.Views[local.Id] != null)
            {
                _runner.Views[local.Id].EnsureBody();
            }
            Progress = 0f;
            EnsureOverlay();
            _overlay.Show(KillcamOverlay.ContentFor(sim, Kill, _range, local != null ? local.Id : -1));
            Debug.Log($"[Solrivio] killcam: replaying ticks {from} to "
                      + $"{_runner.Killcam.ReplayEndTick}, the kill at {Kill.Tick} by "
                      + KillerLine(sim, Kill));
        }

        private void EndReplay()
        {
            _dataDone = true;
            KillcamFinish finished = _runner.EndKillcamReplay(UnityEngine.Debug.isDebugBuild);
            Result = finished;
            IsReplaying = false;
            ReplayClock.End();
            if (finished == KillcamFinish.Diverged)
            {
                // The end snapshot kept the screen correct, and the diagnosis
                // must be impossible to miss.
                Debug.LogError($"[Solrivio] killcam: the replay did not land on "
                               + $"the live end state (tick {_runner.Killcam.ReplayEndTick}); "
                               + $"the saved end snapshot was restored");
            }
            else
            {
                Debug.Log($"[Solrivio] killcam: finished ({finished})");
            }
        }

        private void Close()
        {
            _closing = true;
            ViewTarget.Clear();
            _show.BeginClosing(_range);
            if (_range)
            {
                // The replay ticks were not recorded, so re-warm the window.
                if (_runner.Killcam != null)
                {
                    _runner.Killcam.Rearm();
                }
            }
            else
            {
                Release();
            }
        }

        /// <summary>
        /// Give the player back the HUD and controls the replay took.
        /// </summary>
        private void GiveBackRange()
        {
            HudRoot hud = HudRoot.Instance;
            if (_hudHiddenByUs && hud != null)
            {
                hud.SetHidden(false);
            }
            if (_inputDisabledByUs && _runner.Input != null)
            {
                _runner.Input.Enabled = true;
            }
            _hudHiddenByUs = false;
            _inputDisabledByUs = false;
            Release();
        }

        private void Release()
        {
            HoldsEndScreen = false;
            State = _range ? Phase.Watching : Phase.Done;
        }

        /// <summary>Escape, Space or a fire click cuts the current cycle.</summary>
        private static bool SkipPressed(bool skipLive)
        {
            Keyboard keyboard = Keyboard.current;
            bool escape = keyboard != null && keyboard.escapeKey.wasPressedThisFrame;
            if (escape)
            {
                EscapeAnsweredFrame = Time.frameCount;
            }
            if (escape || !skipLive)
            {
                return KillcamTiming.Skips(escape, false, skipLive);
            }
            bool cut = keyboard != null && (keyboard.spaceKey.wasPressedThisFrame
                                            || KeyBindings.Pressed("jump", keyboard));
            Mouse mouse = Mouse.current;
            if (!cut && mouse != null && mouse.leftButton.wasPressedThisFrame)
            {
                cut = true;
            }
            Touchscreen touch = Touchscreen.current;
            if (!cut && touch != null && touch.primaryTouch.press.wasPressedThisFrame)
            {
                cut = true;
            }
            return KillcamTiming.Skips(false, cut, skipLive);
        }

        private void EnsureOverlay()
        {
            if (_overlay != null)
            {
                return;
            }
            HudRoot hud = HudRoot.Instance;
            bool touch = (_runner != null && _runner.UsingTouch)
                         || TouchCommandSource.WantsTouch();
            TMPro.TMP_FontAsset font = hud != null ? hud.Font : null;
            _overlay = KillcamOverlay.Build(transform, touch, font);
        }

        /// <summary>
        /// Who made the kill and with what: the killer's name, when known,
        /// and the weapon clause.
        /// </summary>
        public static string KillerLine(Sim.Sim sim, FinalKill kill)
        {
            string name = sim != null && kill.Killer >= 0 && kill.Killer < sim.Combatants.Count
                ? PlayerNameText.Clean(sim.Combatants[kill.Killer].Name)
                : "";
            string weapon;
            if (kill.Confirm)
            {
                weapon = "KILL CONFIRMED";
            }
            else if (kill.Slot == -2)
            {
                weapon = "FRAG";
            }
            else if (kill.Slot == -3)
            {
                weapon = "FLASH";
            }
            else if (HudKillFeed.StreakKillName(kill.Slot) != null)
            {
                weapon = HudKillFeed.StreakKillName(kill.Slot);
            }
            else
            {
                weapon = HudKillFeed.WeaponName(sim != null ? sim.Config : null,
                                               kill.Weapon);
            }
            return string.IsNullOrEmpty(name)
                ? weapon
                : $"{name.ToUpperInvariant()}  ·  {weapon}";
        }
    }
}
