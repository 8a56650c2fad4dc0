/*
 * Plays the range's audio cues for the local player by watching state change tick to tick. A hook
 * adds the component to range runners, and `Start` subscribes it to the runner's tick. Each tick
 * it reads the kill house, course, checkpoint and sparring round states. It compares them with the
 * values kept from the previous tick and plays a cue on each transition. It also plays a ting for
 * each dummy hit in the sim's events, and a fit click when an attachment changes on an unchanged
 * gun. `RangeCueRules.Silent` decides when nothing plays, and the previous-tick state is recorded
 * even then.
 */
using System;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>When the range's cues keep quiet.</summary>
    public static class RangeCueRules
    {
        /// <summary>Silent off the range, in photo mode, on a scripted run, during a killcam replay,
        /// while the local player is dead, or with no one to hear.</summary>
        public static bool Silent(bool onRange, bool photoMode, bool scriptedRun, bool killcam, bool dead, bool hasListener)
            => !onRange || photoMode || scriptedRun || killcam || dead || !hasListener;

        /// <summary>Whether the command line runs a QA script.</summary>
        public static bool ScriptedRun(string[] args)
        {
            // A null argument list counts as no script. Only an argument exactly equal to
            // `--script` counts.
            if (args == null) return false;
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--script") return true;
            return false;
        }
    }

    /// <summary>
    /// The range's audio cues for the local player: the kill house's start beep and finish, the course's
    /// checkpoint pip, a steel ting for each hit on a dummy, NEW BEST, the sparring round's result, and the
    /// gunsmith's fit click (the panel leaves it to the range while these cues listen).
    /// </summary>
    public sealed class RangeCues : MonoBehaviour
    {
        /// <summary>Live switches.</summary>
        public static class Tuning
        {
            /// <summary>
            /// Read on every tick, so switching it off mutes every cue at once.
            /// </summary>
            public static bool Enabled = true;
        }

        GameRunner _runner;
        RangeDummies _dummies;
        KillHouseState _house;
        CourseRunState _course;
        bool _checkpoint;
        RangeRoundState _round;
        bool _silencedByArgs;
        /// <summary>
        /// The previous tick's gun and attachment in each of the two loadout slots. The guns start
        /// at -1, so the first tick matches no recorded gun unless a slot itself holds -1.
        /// </summary>
        int _gun0 = -1, _gun1 = -1, _kit0, _kit1;

        /// <summary>
        /// Runs before the first scene loads, so the hook is in place before any runner is created.
        /// Only range runners get the component, and never a second copy.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r == null || !r.IsRange) return;
                if (r.GetComponent<RangeCues>() == null) r.gameObject.AddComponent<RangeCues>();
            };
        }

        void Start()
        {
            _runner = GameRunner.Instance;
            if (_runner == null || !_runner.IsRange) { enabled = false; return; }
            _dummies = _runner.GetComponent<RangeDummies>();
            // The command line is read once, so a scripted run stays silent for the component's
            // whole life.
            _silencedByArgs = RangeCueRules.ScriptedRun(Environment.GetCommandLineArgs());
            _runner.OnTick += OnTick;
        }

        void OnDestroy()
        {
            if (_runner != null) _runner.OnTick -= OnTick;
        }

        void OnTick(Sim.Sim sim)
        {
            var me = _runner.LocalPlayer;
            // `hasListener` is `me != null`, and `dead` is true when `me` is null. So when not
            // silent, there is always a living local player, and the block below uses `me` without
            // a null check.
            bool silent = !Tuning.Enabled || RangeCueRules.Silent(true, BenchRunner.PhotoMode, _silencedByArgs,
                KillcamDirector.IsReplaying, me == null || !me.Alive, me != null);
            var house = RangeKillHouse.Instance;
            var houseNow = house != null && house.Run != null ? house.Run.State : KillHouseState.Idle;
            var course = RangeCourse.Instance;
            var courseNow = course != null && course.Timer != null ? course.Timer.Run.State : CourseRunState.Idle;
            bool checkpoint = course != null && course.Timer != null && course.Timer.CheckpointHit;
            var roundNow = RangeRound.Current != null ? RangeRound.Current.State : RangeRoundState.Idle;
            // Each cue fires when the state differs from the one recorded last tick, so it plays
            // once per change. For example, the kill house going from Idle to Running plays the go
            // beep on that single tick.
            if (!silent)
            {
                if (houseNow == KillHouseState.Running && _house != KillHouseState.Running) UiAudio.Play(SoundId.UiCountGo, 1f, 0f, 0f);
                if (courseNow == CourseRunState.Timing && _course != CourseRunState.Timing) UiAudio.Play(SoundId.UiCountGo, 1f, 0f, 0f);
                if (checkpoint && !_checkpoint) UiAudio.Play(SoundId.UiCountTick, 1.5f, 0f, 0f);
                // A finish plays either the best sound or the plain tick, never both. `house` and
                // `course` are non-null here because a missing instance reads as Idle, which can
                // never match Finished.
                if ((houseNow == KillHouseState.Finished && _house == KillHouseState.Running && house.LastRunWasBest)
                    || (courseNow == CourseRunState.Finished && _course == CourseRunState.Timing && course.LastRunWasBest))
                    UiAudio.Play(SoundId.UiStreakEarned, 1f, 0f, 0f);
                else if ((houseNow == KillHouseState.Finished && _house == KillHouseState.Running)
                    || (courseNow == CourseRunState.Finished && _course == CourseRunState.Timing))
                    UiAudio.Play(SoundId.UiCountTick, 1f, 0f, 0f);
                if (roundNow == RangeRoundState.Ended && _round == RangeRoundState.Live)
                    UiAudio.Play(RangeRound.Current.Result == RangeRoundResult.Won ? SoundId.UiLeadTaken : SoundId.UiLeadLost, 1f, 0f, 0f);
                var events = sim.Events.Items;
                for (int i = 0; i < events.Count; i++)
                {
                    var e = events[i];
                    if (e.Kind == SimEventKind.Hit && e.Actor == me.Id && _dummies != null && _dummies.IsDummy(e.Target))
                        UiAudio.Play(SoundId.ImpactMetal, e.Part == BodyPart.Head ? 1.2f : 1f, -6f, 0f);
                }
                // The same gun in a slot with a different attachment than last tick plays the
                // click. A gun swap fails the first test, so it plays nothing.
                if ((me.Loadout[0] == _gun0 && me.Attach[0] != _kit0) || (me.Loadout[1] == _gun1 && me.Attach[1] != _kit1))
                    UiAudio.Play(SoundId.AttachClick, GunsmithPanel.AttachClickPitch, GunsmithPanel.AttachClickGainDb, 0f);
            }
            // Recorded even while silent, so a change made during a killcam or while dead plays no
            // cue once sound returns.
            if (me != null) { _gun0 = me.Loadout[0]; _gun1 = me.Loadout[1]; _kit0 = me.Attach[0]; _kit1 = me.Attach[1]; }
            _house = houseNow;
            _course = courseNow;
            _checkpoint = checkpoint;
            _round = roundNow;
        }
    }
}
