using System.Collections.Generic;

namespace Solrivio.Sim
{
    /// <summary>
    /// The kill-house timer as a PURE state machine — start = the run begun, finish = the last target
    /// confirmed down (or the finish pad reached, when one is required).
    ///
    /// Every mutator takes its clock from the caller, so replays and headless runs stay deterministic.
    /// </summary>
    public sealed class KillHouseRun
    {
        readonly List<int> _counted = new List<int>(16);

        public KillHouseState State { get; private set; } = KillHouseState.Idle;

        /// <summary>Targets the room was armed with (0 while idle).</summary>
        public int TargetCount { get; private set; }

        /// <summary>When set, the run only finishes at the finish pad once every target is down.</summary>
        public bool FinishPadRequired { get; private set; }

        public bool AwaitingFinishPad
        {
            get { return State == KillHouseState.Running && FinishPadRequired && TargetsDown >= TargetCount; }
        }

        /// <summary>Targets confirmed down by THIS run so far.</summary>
        public int TargetsDown { get; private set; }

        public float StartTime { get; private set; }
        public float FinishTime { get; private set; }

        /// <summary>Seconds the run took; zero unless Finished.</summary>
        public float FinalSeconds => State == KillHouseState.Finished ? FinishTime - StartTime : 0f;

        /// <summary>Open a run for this many targets. Refused while one is already Running or for no targets.</summary>
        public bool Arm(int targetCount, bool finishPadRequired = false)
        {
            if (State == KillHouseState.Running) return false;
            if (targetCount <= 0) return false;
            TargetCount = targetCount;
            TargetsDown = 0;
            StartTime = 0f;
            FinishTime = 0f;
            FinishPadRequired = finishPadRequired;
            _counted.Clear();
            State = KillHouseState.Armed;
            return true;
        }

        /// <summary>Start the clock. Only from Armed — a timer that is not loaded cannot run.</summary>
        public bool Start(float time)
        {
            if (State != KillHouseState.Armed) return false;
            StartTime = time;
            FinishTime = time;
            State = KillHouseState.Running;
            return true;
        }

        /// <summary>
        /// Count one confirmed kill. The targetIndex overload ignores the same target twice, so a duplicate
        /// report cannot finish a run early; -1 always counts. Completes the run -> Finished when every target
        /// is down and no finish pad is required. Ignored outside Running.
        /// </summary>
        public bool TargetDown(float time, int targetIndex = -1)
        {
            if (State != KillHouseState.Running) return false;
            if (targetIndex >= 0)
            {
                for (int i = 0; i < _counted.Count; i++)
                    if (_counted[i] == targetIndex) return false;
                _counted.Add(targetIndex);
            }
            TargetsDown++;
            FinishTime = time;
            if (TargetsDown >= TargetCount)
            {
                TargetsDown = TargetCount; // never more than the targets armed
                if (!FinishPadRequired)
                    State = KillHouseState.Finished;
            }
            return true;
        }

        /// <summary>Close the clock from a verified finish pad. A kill confirmation is not enough.</summary>
        public bool Finish(float time)
        {
            if (State != KillHouseState.Running) return false;
            if (TargetsDown < TargetCount) return false;
            FinishTime = time;
            State = KillHouseState.Finished;
            return true;
        }

        /// <summary>
        /// Cancel and forget the run. A KEPT final time is discarded with it: "stop" means the room reads
        /// "not run" again.
        /// </summary>
        public void Abort()
        {
            State = KillHouseState.Idle;
            TargetCount = 0;
            TargetsDown = 0;
            StartTime = 0f;
            FinishTime = 0f;
            FinishPadRequired = false;
            _counted.Clear();
        }

        /// <summary>
        /// The endscreen reading: seconds so far while Running (clock minus start), the final
        /// seconds once Finished, 0 while Idle or Armed. Clamped at zero so a caller clock that lags the
        /// start can never show a negative number.
        /// </summary>
        public float Elapsed(float now)
        {
            float elapsed;
            if (State == KillHouseState.Finished) elapsed = FinalSeconds;
            else if (State == KillHouseState.Running) elapsed = now - StartTime;
            else return 0f;
            return elapsed > 0f ? elapsed : 0f;
        }
    }
}
