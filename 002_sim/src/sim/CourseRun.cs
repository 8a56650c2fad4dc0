namespace Solrivio.Sim
{
    /// Where a movement-course run stands.
    public enum CourseRunState
    {
        Idle,
        Armed,
        Timing,
        Finished,
    }

    /// <summary>
    /// The movement-course timer as a pure state machine: standing on the start pad arms it, stepping off starts
    /// the clock, reaching the finish closes it. Every step takes its clock from the caller.
    /// </summary>
    public sealed class CourseRun
    {
        public CourseRunState State { get; private set; } = CourseRunState.Idle;

        public float StartTime { get; private set; }
        public float FinishTime { get; private set; }

        /// <summary>Seconds the run took; zero unless Finished.</summary>
        public float FinalSeconds => State == CourseRunState.Finished ? FinishTime - StartTime : 0f;

        /// <summary>
        /// Advances one tick. On the start pad the run is (re)armed; leaving it starts the clock; the finish
        /// while timing closes the run. Returns true on the tick the run finishes.
        /// </summary>
        public bool Update(float time, bool onStart, bool atFinish)
        {
            if (onStart)
            {
                if (State != CourseRunState.Armed)
                {
                    State = CourseRunState.Armed;
                    StartTime = 0f;
                    FinishTime = 0f;
                }
                return false;
            }
            if (State == CourseRunState.Armed)
            {
                StartTime = time;
                FinishTime = time;
                State = CourseRunState.Timing;
            }
            if (State == CourseRunState.Timing && atFinish)
            {
                FinishTime = time;
                State = CourseRunState.Finished;
                return true;
            }
            return false;
        }

        /// <summary>Cancel and forget the run.</summary>
        public void Abort()
        {
            State = CourseRunState.Idle;
            StartTime = 0f;
            FinishTime = 0f;
        }
    }
}
