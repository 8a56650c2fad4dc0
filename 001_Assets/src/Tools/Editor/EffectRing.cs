namespace Solrivio.Game
{
    /// <summary>
    /// Fixed-size overwrite ring for short-lived effects: oldest evicted first, burst-proof.
    /// Each slot holds its remaining life in seconds.
    /// </summary>
    public sealed class EffectRing
    {
        /// <summary>Remaining life per slot, in seconds; zero is free.</summary>
        public readonly float[] Life;
        public readonly float[] MaxLife;
        private int _next;

        public EffectRing(int size)
        {
            if (size < 1)
            {
                size = 1;
            }

            Life = new float[size];
            MaxLife = new float[size];
        }

        public int Size => Life.Length;

        /// <summary>
        /// The next slot a claim takes — the ring's single oldest, which still-live or not
        /// is the eviction. Claim walks this same index and advances it.
        /// </summary>
        public int Oldest => _next;

        public int Claim(float seconds)
        {
            int slot = _next;
            _next = (_next + 1) % Life.Length;
            float max = seconds > 0.0001f ? seconds : 0.0001f;
            Life[slot] = max;
            MaxLife[slot] = max;
            return slot;
        }

        public bool Alive(int slot) => Life[slot] > 0f;

        public float Age(int slot) => MaxLife[slot] - Life[slot];

        /// <summary>Advance one slot; false once it has just expired.</summary>
        public bool Step(int slot, float dt)
        {
            if (Life[slot] <= 0f)
            {
                return false;
            }

            Life[slot] -= dt;
            if (Life[slot] <= 0f)
            {
                Life[slot] = 0f;
                return false;
            }

            return true;
        }

        public void Kill(int slot) => Life[slot] = 0f;

        public int LiveCount()
        {
            int n = 0;
            for (int i = 0; i < Life.Length; i++)
            {
                if (Life[i] > 0f)
                {
                    n++;
                }
            }

            return n;
        }
    }
}
