using System.Numerics;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// A seeded stream of jiggle hold times. The same seed always gives the same sequence, and the
    /// stream advances once per flip rather than once per tick.
    /// </summary>
    public sealed class JigglePattern
    {
        public const float MinSeconds = 0.35f;
        public const float MaxSeconds = 0.55f;

        private readonly uint _seed;
        private uint _state;

        public JigglePattern(uint seed)
        {
            // Xorshift never leaves zero, so a zero seed is swapped for a fixed non-zero one.
            _seed = seed == 0u ? 0x9E3779B9u : seed;
            _state = _seed;
        }

        /// <summary>Back to the start of the sequence.</summary>
        public void Restart()
        {
            _state = _seed;
        }

        public void CopyStateFrom(JigglePattern other)
        {
            if (other != null) _state = other._state;
        }

        /// <summary>The next hold, between <see cref="MinSeconds"/> and <see cref="MaxSeconds"/>.</summary>
        public float NextSeconds()
        {
            uint x = _state;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            _state = x;
            float unit = (x >> 8) / 16777215f;
            return MinSeconds + (MaxSeconds - MinSeconds) * unit;
        }

        /// <summary>The next hold in ticks, never less than one.</summary>
        public int NextTicks(float tickRate)
        {
            int ticks = Mathf.RoundToInt(NextSeconds() * tickRate);
            return ticks >= 1 ? ticks : 1;
        }
    }

    /// <summary>
    /// The track setting's wanderer, which tests pure motion. It walks along its rail, turns at
    /// each end, and carries on, always in full view. It is a real <see cref="InputCommand"/>
    /// source — movement is applied by the simulation's own code, not set by fiat — and it never
    /// shoots, so the range's zero-kill contract holds across every stance.
    ///
    /// The jiggle is random so it cannot be learned, but it must be repeatable, so
    /// [JigglePattern] is seeded. The stream advances once per flip rather than once per tick, so
    /// the pattern does not depend on how often it is sampled.
    /// </summary>
    public sealed class RangeTrackDummy : GameRunner.ICommandSource
    {
        private readonly float _minX, _maxX, _facingYaw, _rightX;
        private readonly JigglePattern _jiggle;
        private readonly int _startDir;
        private int _dir = 1;
        private int _nextFlipTick = -1;

        /// <summary>Starts headed up-track (+X).</summary>
        public RangeTrackDummy(float minX, float maxX, float facingYaw, uint seed)
            : this(minX, maxX, facingYaw, seed, +1) { }

        /// <param name="startDirection">
        /// The direction the rail starts headed: negative for down-track (-X), otherwise up-track.
        /// </param>
        public RangeTrackDummy(float minX, float maxX, float facingYaw, uint seed, int startDirection)
        {
            _minX = Mathf.Min(minX, maxX);
            _maxX = Mathf.Max(minX, maxX);
            _facingYaw = facingYaw;
            _rightX = Mathf.Cos(facingYaw * Mathf.Deg2Rad) >= 0f ? 1f : -1f;
            _jiggle = new JigglePattern(seed);
            _startDir = startDirection < 0 ? -1 : 1;
            _dir = _startDir;
        }

        public RangeTrackSpeed Speed { get; private set; }
        public bool Held { get; set; }

        /// <summary>1 when travelling up-track (+X), -1 when travelling down-track.</summary>
        public int Direction => _dir;

        /// <summary>The direction this rail starts travelling in.</summary>
        public int StartDirection => _startDir;

        /// <summary>The rail's centre.</summary>
        public float MiddleX => (_minX + _maxX) * 0.5f;

        /// <summary>
        /// Where the body is parked: behind the rail's middle, against the direction it starts in,
        /// by 2.5 m or a quarter of the rail, whichever is less.
        /// </summary>
        public float ParkX => MiddleX - _startDir * Mathf.Min(2.5f, 0.25f * (_maxX - _minX));

        public void SetSpeed(RangeTrackSpeed speed, int tick)
        {
            Speed = speed;
            _jiggle.Restart();
            _nextFlipTick = -1;
        }

        /// <summary>Back to the starting direction with a fresh jiggle sequence.</summary>
        public void Reset(int tick)
        {
            _dir = _startDir;
            _jiggle.Restart();
            _nextFlipTick = -1;
        }

        /// <summary>
        /// Puts this rail in step with <paramref name="partner"/>'s: headed the other way, with the
        /// same jiggle state and next flip. Without a partner it simply resets.
        /// </summary>
        public void MirrorOf(RangeTrackDummy partner)
        {
            if (partner == null) { Reset(0); return; }
            _dir = -partner._dir;
            _jiggle.CopyStateFrom(partner._jiggle);
            _nextFlipTick = partner._nextFlipTick;
        }

        /// <summary>
        /// Where this rail's body must be put so the pair are mirrors of each other: the partner's
        /// fraction along its rail, flipped across this rail.
        /// </summary>
        public float MirrorX(RangeTrackDummy partner, float partnerX)
        {
            if (partner == null) return MiddleX;
            float span = partner._maxX - partner._minX;
            float along = span > 0.0001f ? Mathf.Clamp01((partnerX - partner._minX) / span) : 0.5f;
            return _maxX - along * (_maxX - _minX);
        }

        public InputCommand Take(int tick, CombatantState self, Sim.Sim sim)
        {
            if (Speed == RangeTrackSpeed.Off || Held)
                return InputCommand.Idle(tick, _facingYaw, 0f);

            GameConfig cfg = sim != null ? sim.Config : null;
            float tickRate = cfg != null ? cfg.TickRate : 128f;
            float accel = cfg != null && cfg.GroundAccel > 0f ? cfg.GroundAccel : 60f;

            if (Speed == RangeTrackSpeed.Jiggle)
            {
                if (_nextFlipTick < 0) _nextFlipTick = tick + _jiggle.NextTicks(tickRate);
                if (tick >= _nextFlipTick)
                {
                    _dir = -_dir;
                    _nextFlipTick = tick + _jiggle.NextTicks(tickRate);
                }
            }

            // Turn around when the point the body would stop at reaches the rail's end, so braking
            // keeps it on the rail rather than overshooting.
            float vx = self.Velocity.X;
            float stop = self.Position.X + vx * Mathf.Abs(vx) / (2f * accel);
            if (_dir > 0 && stop >= _maxX) _dir = -1;
            else if (_dir < 0 && stop <= _minX) _dir = +1;

            InputCommand cmd;
            // Sprint drives by yaw, not by MoveX: it runs forward along the track and a yaw flip
            // turns it around.
            if (Speed == RangeTrackSpeed.Sprint)
            {
                cmd = InputCommand.Idle(tick, _dir > 0 ? 90f : 270f, 0f);
                cmd.MoveZ = 1f;
                cmd.Held = Buttons.Sprint;
            }
            else
            {
                cmd = InputCommand.Idle(tick, _facingYaw, 0f);
                cmd.MoveX = _dir * _rightX;
                if (Speed == RangeTrackSpeed.Crouch)
                    cmd.Held = Buttons.Crouch;
            }
            return cmd;
        }
    }
}
