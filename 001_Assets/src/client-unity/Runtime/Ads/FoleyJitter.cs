using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>A small xorshift stream of pitch factors around 1, local to one ear.</summary>
    public struct FoleyJitter
    {
        private uint _state;

        public FoleyJitter(uint seed)
        {
            _state = seed != 0u ? seed : 0x9E37_79B9u;
        }

        /// <summary>A factor in [1 - share, 1 + share]; a negative share is no jitter.</summary>
        public float Next(float share)
        {
            if (_state == 0u) _state = 0x9E37_79B9u;
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            float unit = (_state & 0xFF_FFFFu) / 16777215f;
            return 1f + (unit * 2f - 1f) * Mathf.Max(0f, share);
        }
    }
}
