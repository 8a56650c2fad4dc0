/*
 * Animates a stack of HUD rows, each row addressed by its index and placed in a slot that sits
 * slot × Step down from the top. The mutators set a row's target slot and phase. Advance ages
 * every live row once per frame and then starts any waiting row that no entered row overlaps. The
 * readers turn those ages into positions, slides and fades through UiMotion's FeedEnter, FeedShift
 * and FeedExit curves. State is kept in parallel arrays of Capacity length, so an out-of-range row
 * is ignored by the mutators and reads as 0 or false.
 */
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Motion for a stack of HUD rows: each row slides in, shifts between slots and
    /// slides out. A new row waits to enter until no row already on screen overlaps it.
    /// </summary>
    public sealed class HudStackMotion
    {
        public const float OverlapSlack = 2f;

        /// <summary>Age that marks a shift as finished.</summary>
        private const float Long = 1e+06f;

        /// <summary>
        /// Target distance down for each row; the start of its current shift is kept alongside in
        /// _from.
        /// </summary>
        private readonly float[] _down;
        private readonly float[] _from;
        private readonly float[] _shiftAge;
        private readonly float[] _enterAge;
        private readonly float[] _exitAge;
        private readonly bool[] _live;
        /// <summary>
        /// False while a live row is waiting for room to enter; a waiting row has no alpha and does
        /// not block other rows.
        /// </summary>
        private readonly bool[] _started;
        private readonly bool[] _exiting;

        public HudStackMotion(int capacity, float step, float rowHeight)
        {
            // Non-positive or NaN arguments fall back: capacity to 1, step to 1, and row height to
            // the step.
            Capacity = capacity > 0 ? capacity : 1;
            Step = step > 0f ? step : 1f;
            RowHeight = rowHeight > 0f ? rowHeight : Step;
            _down = new float[Capacity];
            _from = new float[Capacity];
            _shiftAge = new float[Capacity];
            _enterAge = new float[Capacity];
            _exitAge = new float[Capacity];
            _live = new bool[Capacity];
            _started = new bool[Capacity];
            _exiting = new bool[Capacity];
        }

        public int Capacity { get; private set; }

        /// <summary>Distance between two slots.</summary>
        public float Step { get; private set; }

        public float RowHeight { get; private set; }

        public void Enter(int row, int slot)
        {
            if (!Valid(row))
            {
                return;
            }

            _live[row] = true;
            _exiting[row] = false;
            _exitAge[row] = 0f;
            _enterAge[row] = 0f;
            _down[row] = SlotDown(slot);
            _from[row] = _down[row];
            // This has to come before the Blocked check, because Blocked reads Down(row) and needs
            // it to return the new target instead of an interpolated value.
            _shiftAge[row] = Long;
            // The row starts at once if it has room; otherwise Advance starts it on the first
            // frame the overlap clears.
            _started[row] = !Blocked(row);
        }

        public void MoveTo(int row, int slot)
        {
            if (!Valid(row) || !_live[row])
            {
                return;
            }

            // Asking for the current target again returns here, so a shift that is already running
            // is not restarted.
            float target = SlotDown(slot);
            if (target == _down[row])
            {
                return;
            }

            // This is read before _down changes, because Down interpolates toward the old target.
            // An interrupted shift therefore continues from where the row is drawn, with no jump.
            _from[row] = Down(row);
            _down[row] = target;
            _shiftAge[row] = 0f;
        }

        /// <summary>Push the listed rows one slot down and enter a new row at the top.</summary>
        public void PushTop(int row, int[] order, int count)
        {
            if (order != null)
            {
                // A count larger than the array is cut down to the array's length; a count of zero
                // or less moves nothing.
                int n = Mathf.Min(count, order.Length);
                for (int i = 0; i < n; i++)
                {
                    // Rows are listed top first and each moves down one slot. The new row then
                    // enters at slot 0 while the old top row is still close by, so it usually
                    // stays blocked until that row has moved a full RowHeight away.
                    MoveTo(order[i], i + 1);
                }
            }

            Enter(row, 0);
        }

        public void Restack(int[] order, int count)
        {
            if (order == null)
            {
                return;
            }

            int n = Mathf.Min(count, order.Length);
            for (int i = 0; i < n; i++)
            {
                // Packs the listed rows into slots 0..n-1 in order, for example after a row in the
                // middle has left.
                MoveTo(order[i], i);
            }
        }

        public void Settle(int row)
        {
            if (!Valid(row) || !_live[row])
            {
                return;
            }

            // Ends any shift right away, so the row is drawn at its target.
            _from[row] = _down[row];
            _shiftAge[row] = Long;
        }

        public void Exit(int row)
        {
            // A repeated Exit returns here, so the exit age is not reset partway through.
            if (!Valid(row) || !_live[row] || _exiting[row])
            {
                return;
            }

            _exiting[row] = true;
            _exitAge[row] = 0f;
        }

        public void Release(int row)
        {
            if (!Valid(row))
            {
                return;
            }

            // Only the flags are cleared. The stale ages and positions left behind are overwritten
            // by the next Enter or Stage.
            _live[row] = false;
            _started[row] = false;
            _exiting[row] = false;
        }

        /// <summary>Install a row mid-motion. A negative age means that motion has not happened.</summary>
        public void Stage(int row, int slot, int fromSlot, float enterAge, float shiftAge, float exitAge)
        {
            if (!Valid(row))
            {
                return;
            }

            _live[row] = true;
            _down[row] = SlotDown(slot);
            _from[row] = SlotDown(fromSlot);
            _shiftAge[row] = shiftAge >= 0f ? shiftAge : Long;
            // Unlike Enter, this does not check for blocking. A row staged with a negative enter
            // age waits until Advance finds it room.
            _started[row] = enterAge >= 0f;
            _enterAge[row] = enterAge >= 0f ? enterAge : 0f;
            _exiting[row] = exitAge >= 0f;
            _exitAge[row] = exitAge >= 0f ? exitAge : 0f;
        }

        public void Advance(float dt)
        {
            // A zero, negative, NaN or infinite dt counts as 0, so no age changes, but the start
            // pass below still runs.
            if (!(dt > 0f) || float.IsInfinity(dt))
            {
                dt = 0f;
            }

            for (int i = 0; i < Capacity; i++)
            {
                if (_live[i])
                {
                    if (_started[i])
                    {
                        _enterAge[i] += dt;
                    }

                    if (_shiftAge[i] < Long)
                    {
                        _shiftAge[i] += dt;
                    }

                    if (_exiting[i])
                    {
                        _exitAge[i] += dt;
                    }
                }
            }

            // This is a second pass so that the checks use positions that already include this
            // frame's shifts. Rows are checked in index order, and a row started here blocks the
            // rows after it: of two waiting rows in the same spot, the lower index goes first.
            for (int i = 0; i < Capacity; i++)
            {
                if (_live[i] && !_started[i] && !_exiting[i] && !Blocked(i))
                {
                    _started[i] = true;
                }
            }
        }

        public bool IsLive(int row)
        {
            return Valid(row) && _live[row];
        }

        public bool HasEntered(int row)
        {
            return Valid(row) && _live[row] && _started[row];
        }

        public bool IsExiting(int row)
        {
            return Valid(row) && _live[row] && _exiting[row];
        }

        public bool ExitDone(int row)
        {
            // A row that never started was never visible, so its exit counts as finished straight
            // away.
            return IsExiting(row) && (!_started[row] || UiMotion.Done(UiMotion.FeedExit, _exitAge[row]));
        }

        public bool Settled(int row)
        {
            if (!IsLive(row) || !_started[row] || _exiting[row])
            {
                return false;
            }

            // A row that is not shifting counts as settled once its enter curve is done.
            return UiMotion.Done(UiMotion.FeedEnter, _enterAge[row])
                && (_shiftAge[row] >= Long || UiMotion.Done(UiMotion.FeedShift, _shiftAge[row]));
        }

        public float TargetDown(int row)
        {
            if (!Valid(row))
            {
                return 0f;
            }

            return _down[row];
        }

        /// <summary>The row's current distance down, mid-shift included.</summary>
        public float Down(int row)
        {
            if (!Valid(row))
            {
                return 0f;
            }

            if (_shiftAge[row] >= Long)
            {
                return _down[row];
            }

            // The shift curve's offset is scaled by the gap from the start to the target and added
            // to the target. For example, with Step 10, a move from slot 0 to slot 2 gives a span
            // of 0 − 20 = −20.
            Vector2 offset = UiMotion.OffsetAt(UiMotion.FeedShift, _shiftAge[row], new Vector2(0f, _from[row] - _down[row]));
            return _down[row] + offset.y;
        }

        public float SlideX(int row)
        {
            if (!Valid(row))
            {
                return 0f;
            }

            // A row that has not started is held at the enter curve's age-0 offset; the exit
            // offset is added on top of the enter offset.
            float x = UiMotion.OffsetAt(UiMotion.FeedEnter, _started[row] ? _enterAge[row] : 0f).x;
            if (_exiting[row])
            {
                x += UiMotion.OffsetAt(UiMotion.FeedExit, _exitAge[row]).x;
            }

            return x;
        }

        public float Alpha(int row)
        {
            if (!IsLive(row) || !_started[row])
            {
                return 0f;
            }

            float alpha = UiMotion.AlphaAt(UiMotion.FeedEnter, _enterAge[row]);
            if (_exiting[row])
            {
                // During an exit the two fades multiply, so a row that exits before it has fully
                // entered never reaches full alpha.
                alpha *= UiMotion.AlphaAt(UiMotion.FeedExit, _exitAge[row]);
            }

            return alpha;
        }

        public float BarGrow(int row)
        {
            if (!IsLive(row) || !_started[row])
            {
                return 0f;
            }

            if (UiMotion.Reduced)
            {
                // With reduced motion the bar is drawn full at once.
                return 1f;
            }

            return Mathf.Clamp01(UiMotion.Progress(UiMotion.FeedEnter, _enterAge[row]));
        }

        /// <summary>Seconds into a shift until the shifted rows have cleared one row height.</summary>
        public float WaitBeforeEnter()
        {
            float seconds = UiMotion.Seconds(UiMotion.FeedShift);
            if (UiMotion.Reduced || seconds <= 0f)
            {
                return 0f;
            }

            // Walks the shift curve in 1 ms steps to find when a row moving one Step has covered
            // RowHeight. For example, with Step 30 and RowHeight 24, this is the first t whose
            // progress is at least 0.8. If that point is never reached, the full duration is
            // returned.
            for (float t = 0f; t < seconds; t += 0.001f)
            {
                if (Step * UiMotion.Progress(UiMotion.FeedShift, t) >= RowHeight)
                {
                    return t;
                }
            }

            return seconds;
        }

        /// <summary>True when another entered row sits within a row height of this one.</summary>
        public bool Blocked(int row)
        {
            if (!Valid(row))
            {
                return false;
            }

            float down = Down(row);
            for (int i = 0; i < Capacity; i++)
            {
                // Measured from the drawn positions, shifts included. The test is strict, so two
                // rows exactly RowHeight apart do not block each other.
                if (i != row && _live[i] && _started[i] && Mathf.Abs(Down(i) - down) < RowHeight)
                {
                    return true;
                }
            }

            return false;
        }

        private float SlotDown(int slot)
        {
            // A negative slot is treated as slot 0.
            return (slot > 0 ? slot : 0) * Step;
        }

        private bool Valid(int row)
        {
            return row >= 0 && row < Capacity;
        }
    }
}
