/*
 * Immutable value describing one UI sound request: the sound, a pitch, a gain in dB and a delay in
 * seconds. Equality compares all four fields exactly.
 */
using System;

namespace Solrivio.Game
{
    public readonly struct UiSoundEvent : IEquatable<UiSoundEvent>
    {
        public readonly SoundId Id;

        public readonly float Pitch;

        public readonly float GainDb;

        public readonly float Delay;

        public UiSoundEvent(SoundId id, float pitch, float gainDb, float delay)
        {
            Id = id;
            Pitch = pitch;
            GainDb = gainDb;
            Delay = delay;
        }

        public bool Equals(UiSoundEvent other)
        {
            if (Id == other.Id && Pitch == other.Pitch && GainDb == other.GainDb)
            {
                return Delay == other.Delay;
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj is UiSoundEvent)
            {
                UiSoundEvent other = (UiSoundEvent)obj;
                return Equals(other);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Folds the fields in order as ((Id*397 ^ Pitch)*397 ^ GainDb)*397 ^ Delay, the same
            // fields that Equals compares.
            return ((((int)Id * 397) ^ Pitch.GetHashCode()) * 397 ^ GainDb.GetHashCode()) * 397 ^ Delay.GetHashCode();
        }

        public override string ToString()
        {
            // Example: pitch 1.25, gain -6 and delay 0.1 render as "Id (pitch 1.25, -6 dB, +0.1
            // s)".
            return string.Concat(Id.ToString(), " (pitch ", Pitch.ToString("0.###"), ", ", GainDb.ToString("0.#"), " dB, +", Delay.ToString("0.###"), " s)");
        }
    }
}
