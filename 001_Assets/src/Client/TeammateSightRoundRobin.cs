namespace Solrivio.Game
{
    /// <summary>
    /// Per-player round-robin sight query policy, plain C#, testable headlessly. Up to two
    /// players are picked per frame, continuing after the last id picked, with unknown players
    /// filling before known ones. A player missing from the visible set is forgotten so a later
    /// return probes fresh; Reset clears everything.
    ///
    /// The scene owns the sim truth and the world raycast; this class owns only the memory and
    /// the pick, keyed by player id.
    /// </summary>
    public sealed class TeammateSightRoundRobin
    {
        private int _lastId = -1;

        private bool[] _known = new bool[16];
        private bool[] _clear = new bool[16];

        /// <summary>
        /// Writes up to the frame cap of player ids, starting after the last id picked, unknown
        /// ids before known ones. A null source or null buffer or non-positive count writes
        /// nothing; the count clamps to the shorter array. Returns the number written.
        /// </summary>
        public int Pick(int[] ids, int count, int[] picks)
        {
            if (ids == null || picks == null || count <= 0)
            {
                return 0;
            }

            if (count > ids.Length)
            {
                count = ids.Length;
            }

            int cap = TeammateMarkerRules.MaxSightQueriesPerFrame;
            if (cap > count)
            {
                cap = count;
            }

            if (cap > picks.Length)
            {
                cap = picks.Length;
            }

            int start = 0;
            for (int i = 0; i < count; i++)
            {
                if (ids[i] > _lastId)
                {
                    start = i;
                    break;
                }
            }

            int written = 0;
            for (int i = 0; i < count && written < cap; i++)
            {
                int id = ids[(start + i) % count];
                if (!IsKnown(id))
                {
                    picks[written++] = id;
                }
            }

            for (int i = 0; i < count && written < cap; i++)
            {
                int id = ids[(start + i) % count];
                if (IsKnown(id))
                {
                    picks[written++] = id;
                }
            }

            if (written > 0)
            {
                _lastId = picks[written - 1];
            }

            return written;
        }

        /// <summary>
        /// Forget every remembered id absent from the first [count] entries of the supplied set.
        /// A null source reads empty; the count clamps to the array's length.
        /// </summary>
        public void KeepOnly(int[] ids, int count)
        {
            if (ids == null)
            {
                count = 0;
            }
            else if (count > ids.Length)
            {
                count = ids.Length;
            }

            for (int id = 0; id < _known.Length; id++)
            {
                if (!_known[id])
                {
                    continue;
                }

                bool visible = false;
                for (int index = 0; index < count; index++)
                {
                    if (ids[index] == id)
                    {
                        visible = true;
                        break;
                    }
                }

                if (!visible)
                {
                    _known[id] = false;
                }
            }
        }

        public void Record(int id, bool clear)
        {
            if (id < 0)
            {
                return;
            }

            Grow(id);
            _known[id] = true;
            _clear[id] = clear;
        }

        public bool IsKnown(int id)
        {
            return id >= 0 && id < _known.Length && _known[id];
        }

        public bool IsClear(int id)
        {
            return IsKnown(id) && _clear[id];
        }

        public void Forget(int id)
        {
            if (id >= 0 && id < _known.Length)
            {
                _known[id] = false;
            }
        }

        public void Reset()
        {
            _lastId = -1;
            for (int i = 0; i < _known.Length; i++)
            {
                _known[i] = false;
            }
        }

        private void Grow(int id)
        {
            if (id < _known.Length)
            {
                return;
            }

            int size = _known.Length;
            while (size <= id)
            {
                size *= 2;
            }

            System.Array.Resize(ref _known, size);
            System.Array.Resize(ref _clear, size);
        }
    }
}
