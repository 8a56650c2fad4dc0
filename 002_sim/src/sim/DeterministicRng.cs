using System;

namespace Solrivio.Sim
{
    /// <summary>
    /// A portable seeded generator for the deterministic simulation: owns its entire state — no engine API,
    /// so the sim holds it as a plain field. A 32-bit xorshift stream; seeds avalanche through a hash
    /// finalizer first, so small differences diverge everywhere. Not cryptographic.
    /// </summary>
    public sealed class DeterministicRng
    {
        uint _state;

        public DeterministicRng(uint seed)
        {
            uint z = seed + 0x9E3779B9u;
            z = (z ^ (z >> 16)) * 0x85EBCA6Bu;
            z = (z ^ (z >> 13)) * 0xC2B2AE35u;
            z ^= z >> 16;
            _state = z == 0 ? 0x1234567u : z;
        }

        /// <summary>Direct access to the internal xorshift word, for orchestration (round sync points etc.).</summary>
        public uint State {
            get => _state;
            set => _state = value == 0 ? 0x1234567u : value;
        }

        public uint NextUInt()
        {
            uint z = _state;
            z ^= z << 13;
            z ^= z >> 17;
            z ^= z << 5;
            _state = z;
            return z;
        }

        public float NextFloat() => (NextUInt() >> 8) * (1f / 16777216f);

        public float Range(float min, float max) => min + (max - min) * NextFloat();

        public int NextInt(int maxExclusive)
        {
            if (maxExclusive <= 0) throw new ArgumentOutOfRangeException(nameof(maxExclusive));
            return (int)(NextUInt() % (uint)maxExclusive);
        }

        public void InsideUnitCircle(out float x, out float y)
        {
            float radius = MathF.Sqrt(NextFloat());
            float angle = NextFloat() * MathF.PI * 2f;
            x = radius * MathF.Cos(angle);
            y = radius * MathF.Sin(angle);
        }
    }
}
