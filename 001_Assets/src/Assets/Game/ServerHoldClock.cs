namespace Solrivio.Game
{
    // The hold decided from the human count, with its dwell: with no humans for ten seconds the
    // match is held so an empty room costs nothing, and any human releases it.
    public sealed class ServerHoldClock
    {
        public const float HoldAfterEmptySeconds = 10f;

        public float EmptySeconds { get; private set; }

        public ServerHoldAction Step(bool held, int humans, float dt)
        {
            if (humans > 0)
            {
                EmptySeconds = 0f;
                return held ? ServerHoldAction.Release : ServerHoldAction.None;
            }

            if (held)
            {
                EmptySeconds = 0f;
                return ServerHoldAction.None;
            }

            EmptySeconds += dt > 0f ? dt : 0f;
            if (EmptySeconds < HoldAfterEmptySeconds)
            {
                return ServerHoldAction.None;
            }

            EmptySeconds = 0f;
            return ServerHoldAction.Hold;
        }

        public void Reset()
        {
            EmptySeconds = 0f;
        }
    }
}
