using System;
using System.Numerics;
using Solrivio.Sim;
using UnityEngine;
using Vec3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    /// <summary>
    /// Times one run of the Range course: from the start pad, up onto the elevated checkpoint, to the finish pad. Also reads and writes
    /// the install's best time and builds the board text that shows it.
    /// </summary>
    public sealed class RangeCourseTimer
    {
        public static readonly float CheckpointFeetBelow = RangeLayout.CourseCheckpoint.Y - 8.8f;

        // Pad halves on X and Z, and the feet height band around each pad's centre.
        public const float StartHalfX = 0.8f;
        public const float StartHalfZ = 0.6f;
        public const float FinishHalfX = 0.8f;
        public const float FinishHalfZ = 0.7f;
        public const float PadHeightBand = 0.5f;

        /// <summary>
        /// How far south of the start pad's centre the feet may go before a run under way is abandoned.
        /// </summary>
        public const float AbandonMargin = 6f;

        /// <summary>
        /// The par for the course, in simmed seconds.
        /// </summary>
        public const float ParSeconds = 33.2f;
        public static bool HasPar => true;

        private readonly Vec3 _start, _checkpoint, _finish;
        private readonly CourseRun _run = new CourseRun();

        public RangeCourseTimer(Vec3 start, Vec3 checkpoint, Vec3 finish)
        {
            _start = start;
            _checkpoint = checkpoint;
            _finish = finish;
        }

        public static RangeCourseTimer FromContract() =>
            new RangeCourseTimer(RangeLayout.CourseStart, RangeLayout.CourseCheckpoint, RangeLayout.CourseFinish);

        public CourseRun Run => _run;

        /// <summary>Whether the run has been up the ramp and onto the elevated segment since leaving the start pad.</summary>
        public bool CheckpointHit { get; private set; }

        public bool OnStartPad(Vec3 feet) => InBox(feet, _start, StartHalfX, StartHalfZ) && Math.Abs(feet.Y - _start.Y) <= PadHeightBand;

        public bool OnFinishPad(Vec3 feet) => InBox(feet, _finish, FinishHalfX, FinishHalfZ) && Math.Abs(feet.Y - _finish.Y) <= PadHeightBand;

        /// <summary>
        /// Whether the feet are on the elevated segment: inside the checkpoint's box and above its floor, so a run walking the lane below
        /// does not count.
        /// </summary>
        public bool OnCheckpoint(Vec3 feet) => InBox(feet, _checkpoint, StartHalfX, StartHalfZ) && feet.Y >= _checkpoint.Y - CheckpointFeetBelow;

        /// <summary>
        /// Whether the feet are on the course at all: east of the near bank and no further south of the start pad than the abandon margin.
        /// </summary>
        public bool InCourseArea(Vec3 feet) => feet.X >= 17.5f && feet.Z >= _start.Z - AbandonMargin;

        /// <summary>Advances one tick. Returns true on the tick the run finishes.</summary>
        public bool Step(float time, Vec3 feet, bool alive)
        {
            if (!alive)
            {
                if (_run.State == CourseRunState.Timing || _run.State == CourseRunState.Armed) _run.Abort();
                CheckpointHit = false;
                return false;
            }
            if (_run.State == CourseRunState.Timing && !InCourseArea(feet))
            {
                _run.Abort();
                CheckpointHit = false;
                return false;
            }
            bool start = OnStartPad(feet);
            if (start) CheckpointHit = false; // A fresh run, or a second pass of the first pad: the waypoint has to be bagged again.
            else if (_run.State == CourseRunState.Timing && OnCheckpoint(feet)) CheckpointHit = true;
            bool finish = CheckpointHit && OnFinishPad(feet);
            return _run.Update(time, start, finish);
        }

        private static bool InBox(Vec3 feet, Vec3 centre, float halfX, float halfZ) =>
            Math.Abs(feet.X - centre.X) <= halfX && Math.Abs(feet.Z - centre.Z) <= halfZ;

        // The install's record. It only ever goes down.
        public static float BestSeconds => Prefs.GetFloat("solrivio.stats.range.course.best", 0f);

        /// <summary>Writes the better of the stored record and this run. Returns true when the record was set.</summary>
        public static bool RecordBest(float seconds)
        {
            if (!(seconds > 0f)) return false;
            float best = BestSeconds;
            if (best > 0f && seconds >= best) return false;
            if (!Prefs.IsTestStore && !PlayerStats.WritesAllowed(false, Application.isEditor, Application.isPlaying)) return false;
            Prefs.SetFloat("solrivio.stats.range.course.best", seconds);
            Prefs.Save();
            return true;
        }

        /// <summary>
        /// The board under the marker: the marker text, then the best time and the par when they are set.
        /// </summary>
        public static string BoardText(string markerText, float bestSeconds) => BoardText(markerText, bestSeconds, ParSeconds);

        public static string BoardText(string markerText, float bestSeconds, float parSeconds)
        {
            string line = "";
            if (bestSeconds > 0f) line = "BEST  " + HudRangeTimer.Format(bestSeconds);
            if (parSeconds > 0f) line += (line.Length > 0 ? "   " : "") + ParText(parSeconds);
            return line.Length > 0 ? markerText + "\n" + line : markerText;
        }

        public static string ParText(float parSeconds) => "PAR  " + HudRangeTimer.Format(parSeconds) + " S";
    }

    /// <summary>
    /// The Range course: the start, checkpoint and finish positions it times, found by marker name in the runner's layout; without all three
    /// the course is not timed. Each tick it steps the timer on the local player's pose, and when a run finishes it notes whether the run was
    /// on shipped numbers and records the install's best.
    /// </summary>
    public sealed class RangeCourse : MonoBehaviour
    {
        public const string StartMarker = "course.start";
        public const string CheckpointMarker = "course.checkpoint";
        public const string FinishMarker = "course.finish";

        public static RangeCourse Instance { get; private set; }

        private GameRunner _runner;
        private bool _subscribed;
        private bool _startedOnShippedNumbers;

        public RangeCourseTimer Timer { get; private set; }

        /// <summary>The sim time the last run finished, or negative infinity until then.</summary>
        public float FinishedAtSimTime { get; private set; }

        /// <summary>Whether the last finished run set the install's best.</summary>
        public bool LastRunWasBest { get; private set; }

        /// <summary>
        /// Whether the last finished run was off the shipped numbers at its start or at its end; such a run is not recorded.
        /// </summary>
        public bool LastRunTuned { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r == null || !r.IsRange) return;
                if (r.GetComponent<RangeCourse>() == null) r.gameObject.AddComponent<RangeCourse>();
            };
        }

        private void Start()
        {
            var runner = GameRunner.Instance;
            if (runner == null || !runner.IsRange || runner.Sim == null || runner.Layout == null) { enabled = false; return; }
            _runner = runner;
            FinishedAtSimTime = float.NegativeInfinity;
            if (!runner.Layout.TryGetMarker(StartMarker, out Marker start) |
                !runner.Layout.TryGetMarker(CheckpointMarker, out Marker checkpoint) |
                !runner.Layout.TryGetMarker(FinishMarker, out Marker finish))
            {
                string missing = "";
                if (!runner.Layout.TryGetMarker(StartMarker, out _)) missing += " " + StartMarker;
                if (!runner.Layout.TryGetMarker(CheckpointMarker, out _)) missing += " " + CheckpointMarker;
                if (!runner.Layout.TryGetMarker(FinishMarker, out _)) missing += " " + FinishMarker;
                Debug.LogWarning("RangeCourse: the Range spec has no marker called" + missing + "; the course is not timed.");
                enabled = false;
                return;
            }
            Timer = new RangeCourseTimer(start.Position, checkpoint.Position, finish.Position);
            Instance = this;
            runner.OnTick += OnTick;
            _subscribed = true;
        }

        private void OnDestroy()
        {
            if (_subscribed && _runner != null) _runner.OnTick -= OnTick;
            _subscribed = false;
            if (Instance == this) Instance = null;
        }

        private void OnTick(Sim.Sim sim)
        {
            if (KillcamDirector.IsReplaying) return;
            var local = _runner.LocalPlayer;
            if (local == null || Timer == null) return;
            bool presence = local.Alive && local.Present;
            var start = Timer.Run.State;
            bool finished = Timer.Step(sim.Time, local.Position, presence);
            // Was the install on its shipped numbers when the run started timing?
            if (start != CourseRunState.Timing && Timer.Run.State == CourseRunState.Timing) _startedOnShippedNumbers = RangeKillHouse.IsOnShippedNumbers(_runner.Config);
            if (!finished) return;
            FinishedAtSimTime = sim.Time;
            LastRunTuned = !_startedOnShippedNumbers || !RangeKillHouse.IsOnShippedNumbers(_runner.Config);
            LastRunWasBest = !LastRunTuned && RangeCourseTimer.RecordBest(Timer.Run.FinalSeconds);
        }
    }
}
