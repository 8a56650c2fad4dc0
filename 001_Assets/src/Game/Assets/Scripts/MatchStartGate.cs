using System;

namespace Solrivio.Game
{
    /// Holds the host's match clock until the scene has settled. Before the
    /// start no sim time is owed, so the loading hitch is never spent as a
    /// burst of ticks; after it each frame owes its delta, capped.
    public sealed class MatchStartGate
    {
        public bool Started { get; private set; }

        /// Starts the clock; later calls change nothing.
        public void Start()
        {
            Started = true;
        }

        /// Sim time owed for a frame of unscaledDelta seconds.
        public float Owed(float unscaledDelta, float maxFrameSeconds)
        {
            if (!Started || unscaledDelta <= 0f) return 0f;
            return unscaledDelta < maxFrameSeconds ? unscaledDelta : maxFrameSeconds;
        }
    }
}
