using System;

namespace Solrivio.Sim.Net
{
    // The online client's tick clock. It banks wall time into ticks and keeps the tick it predicts
    // (TargetTick) ahead of the host by a round trip and a small input buffer, so each command
    // reaches the host before the host runs its tick. Snapshots steer it: the host's input buffer
    // depth leans the rate a little, and a lead gone far wrong is set straight at once (a resync).
    public sealed class NetClock
    {
        // Commands the host should hold beyond its own tick.
        const int WantedDepth = 2;
        // Past this many ticks short of the wanted lead the clock jumps instead of steering, and
        // past this many ticks over it the clock holds back.
        const int ResyncTicks = 4;
        const int HoldBackTicks = 16;
        // Rate lean per tick of lead short or over, and its bound either way.
        const float LeanPerTick = 0.02f;
        const float MaxLean = 0.1f;
        // Remote bodies are drawn this many ticks behind the newest snapshot (Remotes.Apply in
        // NetClientCore), which is how far the host rewinds for what the player saw.
        const int RemoteDelayTicks = 3;
        // A weight of 1/8 for each new round trip sample.
        const float RttSmoothing = 0.125f;
        const int SentRing = 256;

        float _dt = 1f / 128f;
        float _wall;
        // Wall seconds owed as ticks, scaled by the rate; below zero while holding back.
        float _bank;
        float _rate = 1f;
        int _newestTick = int.MinValue;
        // The first command tick sent after the last resync; acks older than it do not steer.
        int _settledFrom = int.MinValue;
        readonly int[] _sentTick = NewSentRing();
        readonly float[] _sentAt = new float[SentRing];

        public int TargetTick { get; private set; }
        public float RttMilliseconds { get; private set; }
        public int Resyncs { get; private set; }
        public int BankedTicks => _bank > 0f ? (int)(_bank / _dt) : 0;

        static int[] NewSentRing()
        {
            int[] ring = new int[SentRing];
            for (int i = 0; i < ring.Length; i++) ring[i] = int.MinValue;
            return ring;
        }

        // Ticks the target stands ahead of the newest snapshot: the round trip, then the buffer.
        int LeadTicks() => (int)MathF.Ceiling(RttMilliseconds / 1000f / _dt) + WantedDepth;

        public void Start(int serverTick, float dt, float rttSeedMs)
        {
            _dt = dt > 0f ? dt : 1f / 128f;
            _bank = 0f;
            _rate = 1f;
            RttMilliseconds = rttSeedMs > 0f ? rttSeedMs : 0f;
            for (int i = 0; i < SentRing; i++) _sentTick[i] = int.MinValue;
            _newestTick = serverTick;
            _settledFrom = int.MinValue;
            TargetTick = serverTick + LeadTicks();
        }

        public void Advance(float wallSeconds)
        {
            if (!(wallSeconds > 0f))
                return;
            _wall += wallSeconds;
            _bank += wallSeconds * _rate;
        }

        public bool TryTakeTick()
        {
            if (_bank < _dt)
                return false;
            _bank -= _dt;
            TargetTick++;
            return true;
        }

        public void SyncTarget(int tick)
        {
            TargetTick = tick;
        }

        // The first placed frame: the target never starts behind the wanted lead.
        public void PlaceJoin()
        {
            if (_newestTick == int.MinValue)
                return;
            int wanted = _newestTick + LeadTicks();
            if (TargetTick < wanted) TargetTick = wanted;
        }

        // Banked too long before the first snapshot: the bank goes and the lead counts from it.
        public void Rebase(int serverTick)
        {
            _bank = 0f;
            if (serverTick > _newestTick) _newestTick = serverTick;
            TargetTick = serverTick + LeadTicks();
        }

        public void MarkSent(int tick)
        {
            int i = Slot(tick);
            _sentTick[i] = tick;
            _sentAt[i] = _wall;
        }

        // Ticks between a command and the host tick of the remote bodies its player saw.
        public byte ViewLagFor(int tick)
        {
            if (_newestTick == int.MinValue)
                return 0;
            int lag = tick - (_newestTick - RemoteDelayTicks);
            return (byte)(lag < 0 ? 0 : lag > 255 ? 255 : lag);
        }

        // The host's tick, the newest command it holds from us and how many of ours wait past its
        // tick. The shortfall is how many ticks more lead the host wants: the buffer missing, or,
        // when the newest command is already behind the host, that gap and the whole buffer.
        public void OnSnapshot(int tick, int ackInputTick, byte inputBufferDepth)
        {
            if (tick > _newestTick) _newestTick = tick;
            if (ackInputTick < 0)
                return;
            int i = Slot(ackInputTick);
            if (_sentTick[i] == ackInputTick)
            {
                float sample = (_wall - _sentAt[i]) * 1000f;
                _sentTick[i] = int.MinValue;
                RttMilliseconds = RttMilliseconds > 0f
                    ? RttMilliseconds + (sample - RttMilliseconds) * RttSmoothing
                    : sample;
            }
            // What the host says now was sent before the last resync took effect.
            if (ackInputTick < _settledFrom)
                return;
            int shortfall = ackInputTick >= tick ? WantedDepth - inputBufferDepth : WantedDepth + tick - ackInputTick;
            if (shortfall > ResyncTicks)
            {
                // Far behind: jump; the client core predicts the ticks skipped.
                TargetTick += shortfall;
                Resync();
                return;
            }
            if (shortfall < -HoldBackTicks)
            {
                // Far ahead: hold the ticks back until the host has caught up.
                _bank = shortfall * _dt;
                Resync();
                return;
            }
            float lean = shortfall * LeanPerTick;
            _rate = 1f + (lean < -MaxLean ? -MaxLean : lean > MaxLean ? MaxLean : lean);
        }

        void Resync()
        {
            _rate = 1f;
            _settledFrom = TargetTick + 1;
            Resyncs++;
        }

        static int Slot(int tick)
        {
            int i = tick % SentRing;
            return i >= 0 ? i : i + SentRing;
        }
    }
}
