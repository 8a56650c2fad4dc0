using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The player-facing streak cues—earned, UAV up/ping, strike
    /// called/inbound—plus the strike-attack mapping: blast distance bands,
    /// whistle and jet reach. Sits beside SoundRouter.
    /// </summary>
    public static class StreakAudio
    {
        // kind indices follow Sim.StreakKinds (Uav 0, Mortar 1, Airstrike 2)
        public const int KindUav = 0;
        public const int KindMortar = 1;
        public const int KindAirstrike = 2;

        // UAV and strike events route to every living body, so a teammate's
        // is the same event at a lower voice.
        public const float TeammateUavDb = -6f;
        public const float TeammateInboundDb = -4f;
        // bombs from FullLevelBombs on play at this level
        public const float LateBombDb = -3f;
        public const int FullLevelBombs = 2;

        // blast bands: the flat close-in layer up to 20 m, then a
        // DOPPLER-free fade to 110 m
        public const float BlastNearMeters = 20f;
        public const float BlastAudibleMeters = 110f;
        // drone whistle: loops ≤ 90 m, head height 25 m
        public const float WhistleAudibleMeters = 90f;
        public const float WhistleHeightMetres = 25f;
        // jet pass: fly-by ≤ 160 m, 30 m
        public const float JetAudibleMeters = 160f;
        public const float JetHeightMetres = 30f;
        // a small grace on the start; in-flight strikes past it stay silent
        public const float StartGraceSeconds = 0.25f;

        public static bool IsKind(int slot) { return slot >= KindUav && slot <= KindAirstrike; }

        // per-slot earned pitch: a rounder note in the call ladder
        // (design: 1.0 → 1.12 → 1.26)
        public static readonly float[] EarnedPitch = { 1f, 1.12f, 1.26f };

        /// <summary>
        /// The player-facing reading of a sim event: what, how loud a step,
        /// what pitch. Nothing is emitted for events the streak system does
        /// not own.
        /// </summary>
        public static StreakCue CueFor(in Solrivio.Sim.SimEvent e, int earsId, bool actorIsTeammateOfEars)
        {
            var none = default(StreakCue);
            if (earsId < 0) return none;

            bool own = e.Actor == earsId;
            switch (e.Kind)
            {
                case Solrivio.Sim.SimEventKind.StreakEarned:
                    if (!own || !IsKind(e.Slot)) return none;
                    return Make(SoundId.UiStreakEarned, 0f, EarnedPitch[e.Slot]);

                case Solrivio.Sim.SimEventKind.UavSweep:
                    if (!own) return none;
                    return Make(SoundId.UavPing, 0f, 1f);

                case Solrivio.Sim.SimEventKind.StreakCalled:
                    if (!IsKind(e.Slot)) return none;
                    if (e.Slot == KindUav)
                        return own
                            ? Make(SoundId.UavUp, 0f, 1f)
                            : actorIsTeammateOfEars
                                ? Make(SoundId.UavUp, TeammateUavDb, 1f)
                                : Make(SoundId.UavEnemy, 0f, 1f);
                    return own
                        ? Make(SoundId.UiStreakCalled, 0f, 1f)
                        : Make(SoundId.StrikeInbound, actorIsTeammateOfEars ? TeammateInboundDb : 0f, 1f);
            }
            return none;
        }

        private static StreakCue Make(SoundId id, float extraDb, float pitch)
        {
            var c = default(StreakCue);
            c.Play = true;
            c.Id = id;
            c.ExtraDb = extraDb;
            c.Pitch = pitch;
            return c;
        }

        /// <summary>
        /// Per-detonation dB off the launch's bomb index: the first two bombs
        /// land at full level, later ones at LateBombDb.
        /// </summary>
        public static float BombExtraDb(int index) { return index >= FullLevelBombs ? LateBombDb : 0f; }

        /// <summary>
        /// Distance → the close-in blast: flat inside 20 m, then DOPPLER-free
        /// fade-and-low-pass to 110 m. On web the low-pass stays open.
        /// </summary>
        public static StrikeBlastShape ShapeBlast(float distance, bool web)
        {
            var shape = default(StrikeBlastShape);
            shape.Pitch = 1f;
            shape.CutoffHz = 22000f;
            if (distance > BlastAudibleMeters) return shape;
            shape.Plays = true;
            if (distance <= BlastNearMeters) { shape.Flat = true; return shape; }
            float t = 1f - (distance - BlastNearMeters) / (BlastAudibleMeters - BlastNearMeters);
            shape.ExtraDb = Mathf.Lerp(-10f, 0f, t);
            shape.Pitch = Mathf.Lerp(0.9f, 1f, t);
            shape.CutoffHz = web ? 22000f : Mathf.Lerp(700f, 4500f, t);
            return shape;
        }

        /// <summary>
        /// Grace rule: an effect opens within a small start window; one
        /// restored in flight later stays silent.
        /// </summary>
        public static bool Due(int tick, int startTick, int graceTicks)
        {
            return tick >= startTick && tick < startTick + graceTicks;
        }

        /// <summary>
        /// The plane's start offset: the midpoint between first and last
        /// predicted impact, minus the peak travel time, never below zero.
        /// </summary>
        public static int JetStartOffsetTicks(int firstImpactTick, int lastImpactTick, int peakTicks)
        {
            int offset = (firstImpactTick + lastImpactTick) / 2 - peakTicks;
            return offset < 0 ? 0 : offset;
        }
    }

    /// <summary>
    /// The shared strike-attack shape: one blast per (strike, bit). A
    /// four-slot ledger of recent strikes. true only for a FRESH key—re-sent
    /// or double-posted positions never play twice.
    /// </summary>
    public sealed class StrikeSoundLedger
    {
        private const int Slots = 4;
        private readonly int[] _id = new int[Slots];
        private readonly bool[] _used = new bool[Slots];
        private readonly uint[] _claimed = new uint[Slots];
        private readonly int[] _impacts = new int[Slots];
        private int _next;

        private int Find(int strikeId)
        {
            for (int i = 0; i < Slots; i++)
                if (_used[i] && _id[i] == strikeId) return i;
            int slot = _next;
            _next = (_next + 1) % Slots;
            _used[slot] = true;
            _id[slot] = strikeId;
            _claimed[slot] = 0u;
            _impacts[slot] = 0;
            return slot;
        }

        public bool Claim(int strikeId, int bit)
        {
            int i = Find(strikeId);
            uint mask = 1u << bit;
            if ((_claimed[i] & mask) != 0u) return false;
            _claimed[i] |= mask;
            return true;
        }

        public int NextImpactIndex(int strikeId)
        {
            int i = Find(strikeId);
            return _impacts[i]++;
        }

        public void Clear()
        {
            for (int i = 0; i < Slots; i++) { _used[i] = false; _id[i] = 0; _claimed[i] = 0u; _impacts[i] = 0; }
            _next = 0;
        }
    }
}
