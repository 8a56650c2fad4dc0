/*
 * delays, drops, duplicates and reorders outgoing packets to simulate a bad network link, with
 * every random choice drawn from seeded generators so a run can be repeated. Without chaos
 * settings it is a fixed-lag ring buffer: Enqueue copies a packet into the tail slot with a due
 * time of now plus lag, and Drain releases from the head while the head is due. With chaos
 * settings it uses a free stack of slots plus an _order array kept sorted by due time and then
 * sequence, so jitter, reorder, duplicate and retransmit delays can move packets out of arrival
 * order. Random and manual stalls hold back release. ShouldDrop, Enqueue and Drain each branch on
 * _chaosOn, and Clear resets whichever structure is in use.
 */
using System;

namespace Solrivio.Sim.Net
{
    public sealed class LinkImpairment
    {
        public const int QueueCapacity = 512;
        private const int SlotBufferSize = 1600;

        //jitter random-loss burst stalls and reorder chaos.
        public struct Chaos
        {
            public int JitterMilliseconds;
            public float ReorderPercent;
            public int ReorderMilliseconds;
            public float DuplicatePercent;
            public float BurstEnterPercent;
            public float BurstExitPercent;
            public int StallEveryMilliseconds;
            public int StallMilliseconds;
            public bool InOrder;
            public int RetransmitMilliseconds;

            public bool Any
            {
                get
                {
                    // chaos turns on only through these fields. ReorderMilliseconds,
                    // BurstExitPercent or RetransmitMilliseconds set on their own leave it off,
                    // and a stall needs both its interval and its length above zero.
                    return JitterMilliseconds > 0 || ReorderPercent > 0f || DuplicatePercent > 0f || BurstEnterPercent > 0f || (StallEveryMilliseconds > 0 && StallMilliseconds > 0) || InOrder;
                }
            }
        }

        public const int MaxLagMilliseconds = 2000;
        /// <summary>
        /// GrowChaosQueue doubles the chaos slot arrays from QueueCapacity up to this cap: 512,
        /// 1024, 2048, 4096, 8192.
        /// </summary>
        public const int MaxChaosHeld = 8192;

        /// <summary>
        /// _head and _tail drive only the fixed-lag ring buffer. In chaos mode _count is the number
        /// of live entries at the front of _order.
        /// </summary>
        private int _head;
        private int _tail;
        private int _count;
        /// <summary>
        /// _rng draws only the loss rolls, while _chaosRng draws the jitter, reorder, duplicate,
        /// burst and stall rolls, so chaos draws never shift the loss sequence.
        /// </summary>
        private readonly DeterministicRng _rng;
        private readonly double _lagSeconds;
        private readonly float _lossPercent;
        private readonly uint _seed;

        private readonly bool _chaosOn;
        private readonly Chaos _chaos;
        private readonly DeterministicRng _chaosRng;
        /// <summary>
        /// in chaos mode this is a stack of unused slot indices. Its length also records the
        /// current slot capacity, which Clear reads after growth.
        /// </summary>
        private int[] _free = new int[QueueCapacity];
        private int _freeCount;
        /// <summary>
        /// stamps each held packet so that entries with equal due times release in enqueue order.
        /// </summary>
        private long _nextSequence;
        private bool _burstBad;
        /// <summary>
        /// these start at MinValue so the first packet is never clamped. They keep the latest due
        /// time handed to reliable packets and, in InOrder mode, to all packets.
        /// </summary>
        private double _lastReliableDue = double.MinValue;
        private double _lastDue = double.MinValue;
        /// <summary>
        /// an empty stall window is encoded as start MaxValue and end MinValue, so no time falls
        /// inside it. NaN in _nextStallAt means the first random stall is not scheduled yet.
        /// </summary>
        private double _stallStart = double.MaxValue;
        private double _stallUntil = double.MinValue;
        private double _nextStallAt = double.NaN;

        /// <summary>
        /// the chained constructor runs first, so lag and loss are already clamped and
        /// LagMilliseconds is set when the retransmit default reads it. If no chaos field is
        /// active, the instance stays in plain ring-buffer mode with default chaos settings.
        /// </summary>
        public LinkImpairment(int lagMilliseconds, float lossPercent, uint seed, Chaos chaos) : this(lagMilliseconds, lossPercent, seed)
        {
            if (!chaos.Any)
            {
                return;
            }
            if (chaos.JitterMilliseconds < 0) chaos.JitterMilliseconds = 0;
            if (chaos.JitterMilliseconds > MaxLagMilliseconds) chaos.JitterMilliseconds = MaxLagMilliseconds;
            chaos.ReorderPercent = ClampPercent(chaos.ReorderPercent);
            // a reorder with no delay set still pushes the packet back 20 ms.
            if (chaos.ReorderMilliseconds <= 0) chaos.ReorderMilliseconds = 20;
            if (chaos.ReorderMilliseconds > MaxLagMilliseconds) chaos.ReorderMilliseconds = MaxLagMilliseconds;
            chaos.DuplicatePercent = ClampPercent(chaos.DuplicatePercent);
            chaos.BurstEnterPercent = ClampPercent(chaos.BurstEnterPercent);
            chaos.BurstExitPercent = ClampPercent(chaos.BurstExitPercent);
            // a burst with no exit chance would never leave the bad state, so exit defaults to 25
            // percent per roll.
            if (chaos.BurstEnterPercent > 0f && chaos.BurstExitPercent <= 0f) chaos.BurstExitPercent = 25f;
            if (chaos.StallEveryMilliseconds < 0) chaos.StallEveryMilliseconds = 0;
            if (chaos.StallMilliseconds < 0) chaos.StallMilliseconds = 0;
            if (chaos.StallMilliseconds > 20000) chaos.StallMilliseconds = 20000;
            // the default retransmit delay is 200 ms plus two lags, so a 100 ms lag gives 400 ms.
            if (chaos.RetransmitMilliseconds <= 0) chaos.RetransmitMilliseconds = 200 + 2 * LagMilliseconds;
            _chaos = chaos;
            _chaosOn = true;
            // mixing the seed with a constant gives the chaos generator a stream separate from
            // _rng.
            _chaosRng = new DeterministicRng(seed ^ 0xA5C3F00Du);
            // the stack is filled in reverse so slot 0 is popped first: _free[511] holds 0.
            for (int i = 0; i < QueueCapacity; i++) _free[i] = (QueueCapacity - 1) - i;
            _freeCount = QueueCapacity;
        }

        private static float ClampPercent(float percent)
        {
            // the negated comparisons send NaN to zero as well as negative values.
            if (!(percent > 0f)) return 0f;
            if (!(percent > 100f)) return percent;
            return 100f;
        }

        public Chaos ChaosSettings { get { return _chaos; } }
        public int Duplicated { get; private set; }
        public int Reordered { get; private set; }
        public int BurstLost { get; private set; }
        public int Retransmitted { get; private set; }
        public int Stalls { get; private set; }

        /// <summary>
        /// true only while nowSeconds lies inside the current stall window; the start is inclusive
        /// and the end exclusive.
        /// </summary>
        public bool StalledAt(double nowSeconds)
        {
            return _chaosOn && nowSeconds >= _stallStart && nowSeconds < _stallUntil;
        }
        private Held[] _queue = new Held[QueueCapacity];
        private byte[][] _buffers = new byte[QueueCapacity][];
        private long[] _sequence = new long[QueueCapacity];
        private int[] _order = new int[QueueCapacity];

        public LinkImpairment(int lagMilliseconds, float lossPercent, uint seed)
        {
            if (lagMilliseconds < 0) lagMilliseconds = 0;
            if (lagMilliseconds > MaxLagMilliseconds) lagMilliseconds = MaxLagMilliseconds;
            if (lossPercent < 0) lossPercent = 0;
            if (lossPercent > 100) lossPercent = 100;
            LagMilliseconds = lagMilliseconds;
            _lagSeconds = lagMilliseconds / 1000.0;
            _lossPercent = lossPercent;
            _seed = seed;
            _rng = new DeterministicRng(seed);
        }

        public int LagMilliseconds { get; private set; }
        public float LossPercent { get { return _lossPercent; } }
        public uint Seed { get { return _seed; } }
        public bool HoldsSends { get { return LagMilliseconds > 0 || _chaosOn; } }
        public int Dropped { get; private set; }
        public int Delayed { get; private set; }
        public int Overflowed { get; private set; }
        public int OverflowDropped { get; private set; }
        public int HeldCount { get { return _count; } }

        /// <summary>
        /// in plain mode reliable packets are never dropped, and unreliable ones drop with
        /// probability LossPercent. Chaos mode defers to ChaosShouldDrop.
        /// </summary>
        public bool ShouldDrop(bool reliable)
        {
            if (_chaosOn)
            {
                return ChaosShouldDrop(reliable);
            }
            if (reliable || _lossPercent <= 0f) return false;
            bool drop = _rng.NextFloat() * 100f < _lossPercent;
            if (drop) Dropped++;
            return drop;
        }

        /// <summary>
        /// the bytes are copied, so the caller may reuse data right away. Plain mode returns false
        /// when the ring is full and counts Overflowed; the chaos path returns true even when it
        /// discards the packet.
        /// </summary>
        public bool Enqueue(int peer, byte[] data, int length, bool reliable, double nowSeconds)
        {
            if (data == null || length <= 0) return false;
            if (_chaosOn)
            {
                return ChaosEnqueue(peer, data, length, reliable, nowSeconds);
            }
            if (_count >= QueueCapacity)
            {
                Overflowed++;
                return false;
            }
            int slot = _tail;
            byte[] buf = _buffers[slot];
            // slot buffers are kept and reused. One is replaced only when it is too small, and a
            // new one is at least 1600 bytes.
            if (buf == null || buf.Length < length) _buffers[slot] = buf = new byte[length > SlotBufferSize ? length : SlotBufferSize];
            Array.Copy(data, 0, buf, 0, length);
            _queue[slot] = new Held
            {
                DueSeconds = nowSeconds + _lagSeconds,
                Peer = peer,
                Length = length,
                Reliable = reliable
            };
            _tail = (_tail + 1) % QueueCapacity;
            _count++;
            Delayed++;
            return true;
        }

        /// <summary>
        /// with one fixed lag and non-decreasing now values, due times grow in enqueue order.
        /// Stopping at the first head that is not yet due therefore releases everything that is
        /// due.
        /// </summary>
        public int Drain(double nowSeconds, Action<int, byte[], int, bool> transmit)
        {
            if (_chaosOn)
            {
                return ChaosDrain(nowSeconds, transmit);
            }
            int released = 0;
            while (_count > 0)
            {
                int idx = _head;
                Held held = _queue[idx];
                if (held.DueSeconds > nowSeconds) break;
                _head = (_head + 1) % QueueCapacity;
                _count--;
                if (transmit != null)
                {
                    // transmit gets the slot's own buffer, which later enqueues into the same slot
                    // overwrite, so the bytes are valid only during the call.
                    transmit(held.Peer, _buffers[idx], held.Length, held.Reliable);
                }
                released++;
            }
            return released;
        }

        /// <summary>
        /// drops every held packet. In chaos mode it rebuilds the free stack over the full
        /// capacity, which may have grown, and resets the due clamps and the stall window.
        /// </summary>
        public void Clear()
        {
            _head = _tail = _count = 0;
            if (_chaosOn)
            {
                int capacity = _free.Length;
                for (int i = 0; i < capacity; i++) _free[i] = (capacity - 1) - i;
                _freeCount = capacity;
                _lastDue = _lastReliableDue = double.MinValue;
                _stallStart = double.MaxValue;
                _stallUntil = double.MinValue;
            }
        }

        /// <summary>
        /// a stall that starts while one is running only extends the end if its end is later, so
        /// overlapping stalls merge into one window. Stalls counts the request either way.
        /// </summary>
        public void BeginStall(double nowSeconds, int milliseconds)
        {
            if (!_chaosOn || milliseconds <= 0)
            {
                return;
            }
            double end = nowSeconds + milliseconds / 1000.0;
            if (nowSeconds < _stallUntil && nowSeconds >= _stallStart)
            {
                if (end > _stallUntil) _stallUntil = end;
            }
            else
            {
                _stallStart = nowSeconds;
                _stallUntil = end;
            }
            Stalls++;
        }

        /// <summary>
        /// the loop catches up on every stall whose scheduled start passed since the last call. It
        /// starts each stall at its scheduled time rather than at now, and schedules the next one a
        /// random gap after the current window ends.
        /// </summary>
        private void RandomStalls(double nowSeconds)
        {
            if (_chaos.StallEveryMilliseconds <= 0 || _chaos.StallMilliseconds <= 0)
            {
                return;
            }
            if (double.IsNaN(_nextStallAt)) _nextStallAt = nowSeconds + StallGap();
            while (nowSeconds >= _nextStallAt)
            {
                BeginStall(_nextStallAt, _chaos.StallMilliseconds);
                _nextStallAt = _stallUntil + StallGap();
            }
        }

        private double StallGap()
        {
            double u = _chaosRng.NextFloat();
            // inverse-transform sampling of an exponential gap whose mean is
            // StallEveryMilliseconds: with 5000 ms and u = 0.5 the gap is ln 2 * 5 ≈ 3.47 s. The 1
            // ms floor keeps the catch-up loop in RandomStalls advancing.
            double gap = -Math.Log(1.0 - u) * _chaos.StallEveryMilliseconds / 1000.0;
            return gap < 0.001 ? 0.001 : gap;
        }

        /// <summary>
        /// a two-state loss model. Each call makes one roll that may leave the bad state with
        /// BurstExitPercent or enter it with BurstEnterPercent, then returns whether the link is
        /// now bad, so losses come in runs.
        /// </summary>
        private bool BurstStep()
        {
            if (_chaos.BurstEnterPercent <= 0f)
            {
                return false;
            }
            float roll = _chaosRng.NextFloat() * 100f;
            if (_burstBad)
            {
                if (roll < _chaos.BurstExitPercent) _burstBad = false;
            }
            else if (roll < _chaos.BurstEnterPercent)
            {
                _burstBad = true;
            }
            return _burstBad;
        }

        /// <summary>
        /// InOrder mode never drops here, because ChaosEnqueue turns its losses into retransmit
        /// delays. For unreliable packets the plain loss roll is tried first, and the burst model
        /// is stepped only when that roll keeps the packet.
        /// </summary>
        private bool ChaosShouldDrop(bool reliable)
        {
            if (_chaos.InOrder || reliable) return false;
            if (_lossPercent > 0f && _rng.NextFloat() * 100f < _lossPercent)
            {
                Dropped++;
                return true;
            }
            if (BurstStep())
            {
                BurstLost++;
                Dropped++;
                return true;
            }
            return false;
        }

        private bool ChaosEnqueue(int peer, byte[] data, int length, bool reliable, double nowSeconds)
        {
            RandomStalls(nowSeconds);
            double delay = _lagSeconds;
            if (_chaos.JitterMilliseconds > 0)
            {
                // jitter is uniform within plus or minus JitterMilliseconds: lag 100 ms, jitter 30
                // ms and a roll of 0.25 give 100 + (0.5 - 1) * 30 = 85 ms. Negative totals floor
                // at zero.
                delay += (_chaosRng.NextFloat() * 2f - 1f) * _chaos.JitterMilliseconds / 1000.0;
            }
            if (delay < 0) delay = 0;

            // in InOrder mode a loss roll or a bad burst state does not drop the packet. It delays
            // the packet by the retransmit time and counts it as Retransmitted.
            if (_chaos.InOrder)
            {
                bool lost = _lossPercent > 0f && _rng.NextFloat() * 100f < _lossPercent;
                if (BurstStep())
                {
                    lost = true;
                    BurstLost++;
                }
                if (lost)
                {
                    delay += _chaos.RetransmitMilliseconds / 1000.0;
                    Retransmitted++;
                }
            }
            else if (!reliable && _chaos.ReorderPercent > 0f && _chaosRng.NextFloat() * 100f < _chaos.ReorderPercent)
            {
                // only unreliable packets outside InOrder mode can be reordered, and this adds
                // ReorderMilliseconds to their delay.
                delay += _chaos.ReorderMilliseconds / 1000.0;
                Reordered++;
            }

            double due = nowSeconds + delay;
            if (_chaos.InOrder)
            {
                //a later packet never releases before an earlier one; equal dues keep enqueue order.
                if (due < _lastDue) due = _lastDue;
                _lastDue = due;
            }
            else if (reliable)
            {
                // reliable packets outside InOrder mode keep their relative order the same way.
                // One due at 1.090 after an earlier reliable one due at 1.120 is held to 1.120,
                // then released behind it by sequence.
                if (due < _lastReliableDue) due = _lastReliableDue;
                _lastReliableDue = due;
            }

            // on a full queue Overflowed is counted. Reliable or InOrder packets may grow the slot
            // arrays to stay held; others are discarded and counted in OverflowDropped, yet the
            // method still returns true.
            if (!Hold(peer, data, length, reliable, due, false))
            {
                Overflowed++;
                if ((reliable || _chaos.InOrder) && Hold(peer, data, length, reliable, due, true))
                {
                    Delayed++;
                    return true;
                }
                OverflowDropped++;
                return true;
            }
            Delayed++;

            // a duplicate is made only for unreliable packets outside InOrder mode. It gets its
            // own jitter roll from now but no reorder delay, is held as unreliable and may not
            // grow the queue.
            if (!reliable && !_chaos.InOrder && _chaos.DuplicatePercent > 0f
                && _chaosRng.NextFloat() * 100f < _chaos.DuplicatePercent)
            {
                double gap = _lagSeconds;
                if (_chaos.JitterMilliseconds > 0)
                {
                    gap += (_chaosRng.NextFloat() * 2f - 1f) * _chaos.JitterMilliseconds / 1000.0;
                }
                if (gap < 0) gap = 0;
                if (Hold(peer, data, length, false, nowSeconds + gap, false)) Duplicated++;
            }
            return true;
        }

        /// <summary>
        /// pops a free slot, copies the packet into its buffer and stamps the next sequence number.
        /// It then inserts the slot into _order by scanning back from the end past every entry that
        /// releases later, so a packet due after all held ones needs no shifting. It returns false
        /// when no slot is free and growth is not allowed or fails.
        /// </summary>
        private bool Hold(int peer, byte[] data, int length, bool reliable, double due, bool mayGrow)
        {
            if (_freeCount == 0 && (!mayGrow || !GrowChaosQueue()))
            {
                return false;
            }
            int slot = _free[--_freeCount];
            byte[] buf = _buffers[slot];
            if (buf == null || buf.Length < length) _buffers[slot] = buf = new byte[length > SlotBufferSize ? length : SlotBufferSize];
            Array.Copy(data, 0, buf, 0, length);
            _queue[slot] = new Held
            {
                DueSeconds = due,
                Peer = peer,
                Length = length,
                Reliable = reliable
            };
            _sequence[slot] = _nextSequence++;
            int at = _count;
            while (at > 0 && Later(_order[at - 1], slot)) at--;
            if (at < _count) Array.Copy(_order, at, _order, at + 1, _count - at);
            _order[at] = slot;
            _count++;
            return true;
        }

        /// <summary>
        /// runs only when the free stack is empty, so the new _free holds just the added indices,
        /// pushed so the lowest new index pops first. Existing slots keep their indices and
        /// contents through Array.Resize.
        /// </summary>
        private bool GrowChaosQueue()
        {
            int old = _free.Length;
            if (old >= MaxChaosHeld) return false;
            int next = old * 2;
            if (next > MaxChaosHeld) next = MaxChaosHeld;
            Array.Resize(ref _queue, next);
            Array.Resize(ref _buffers, next);
            Array.Resize(ref _sequence, next);
            Array.Resize(ref _order, next);
            _free = new int[next];
            _freeCount = 0;
            for (int i = next - 1; i >= old; i--) _free[_freeCount++] = i;
            return true;
        }

        //true when slot a releases after slot b by time then by sequence.
        private bool Later(int a, int b)
        {
            double da = _queue[a].DueSeconds;
            double db = _queue[b].DueSeconds;
            if (da != db) return da > db;
            return _sequence[a] > _sequence[b];
        }

        /// <summary>
        /// releases from the front of _order. During a stall, packets due before the stall began
        /// still go out, and the loop halts at the first packet due at or after the stall start or
        /// not yet due. Each slot returns to the free stack only after transmit returns, so
        /// transmit sees its bytes intact.
        /// </summary>
        private int ChaosDrain(double nowSeconds, Action<int, byte[], int, bool> transmit)
        {
            RandomStalls(nowSeconds);
            bool stalled = nowSeconds >= _stallStart && nowSeconds < _stallUntil;
            int released = 0;
            while (_count > 0)
            {
                int idx = _order[0];
                Held held = _queue[idx];
                if (held.DueSeconds > nowSeconds || (stalled && held.DueSeconds >= _stallStart)) break;
                _count--;
                if (_count > 0) Array.Copy(_order, 1, _order, 0, _count);
                if (transmit != null)
                {
                    transmit(held.Peer, _buffers[idx], held.Length, held.Reliable);
                }
                _free[_freeCount++] = idx;
                released++;
            }
            return released;
        }

        /// <summary>
        /// reads options as key and value pairs. Every argument except the last is tried as a key,
        /// so a trailing key without a value is ignored, and a later valid repeat overrides an
        /// earlier one. Bad values leave the default: lag must be positive and is capped at 2000,
        /// and loss must lie in (0, 100].
        /// </summary>
        public static Options ParseCommandLine(string[] args)
        {
            Options options = default(Options);
            if (args == null) return options;
            for (int i = 0; i < args.Length - 1; i++)
            {
                string key = args[i];
                string value = args[i + 1];
                if (key == "--lag")
                {
                    int lag;
                    if (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out lag) && lag > 0)
                    {
                        options.LagMilliseconds = lag > MaxLagMilliseconds ? MaxLagMilliseconds : lag;
                    }
                    continue;
                }
                if (key == "--loss")
                {
                    float loss;
                    if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out loss) && loss > 0f && loss <= 100f)
                    {
                        options.LossPercent = loss;
                    }
                    continue;
                }
                if (key == "--netseed")
                {
                    uint parsed;
                    if (uint.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                    {
                        // SeedGiven marks that a seed was parsed, since zero is a value the parse
                        // accepts.
                        options.Seed = parsed;
                        options.SeedGiven = true;
                    }
                }
            }
            return options;
        }

        /// <summary>
        /// per-slot metadata; the packet bytes live in _buffers at the same index.
        /// </summary>
        private struct Held
        {
            public double DueSeconds;
            public int Peer;
            public int Length;
            public bool Reliable;
        }

        public struct Options
        {
            public int LagMilliseconds;
            public float LossPercent;
            public uint Seed;
            public bool SeedGiven;

            public bool Any
            {
                // a seed on its own does not count as an option being set.
                get { return LagMilliseconds > 0 || LossPercent > 0f; }
            }
        }
    }
}
