using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The per-map room tone: one looping bed per map, silent at the start and eased up to its
    /// per-map gain over four seconds, with an optional duck applied on top.
    /// </summary>
    public sealed class Ambience
    {
        /// <summary>The bed's resting level.</summary>
        public const float TargetBedDb = -30f;

        /// <summary>Per-map trim on the bed.</summary>
        public const float RustBedGainDb = -25.5f;

        /// <summary>Per-map trim on the bed.</summary>
        public const float ShipmentBedGainDb = -20.5f;

        /// <summary>Nuketown's suburb bed, quiet enough that gameplay sounds still win.</summary>
        public const float NuketownBedGainDb = -25f;

        private const float FadeInSeconds = 4f;

        public static float BedGainDbFor(string mapName)
        {
            if (mapName == "Rust") return RustBedGainDb;
            if (mapName == "Shipment") return ShipmentBedGainDb;
            if (mapName == "Nuketown") return NuketownBedGainDb;
            return 0f; // no bed, no trim
        }

        /// <summary>
        /// The per-map gain on the bed clip, linear.
        /// </summary>
        public static float BedGainFor(string mapName)
            => SoundDefs.Db(BedGainDbFor(mapName));

        /// <summary>Linear level at a moment: fade-in eased to full, times the map's gain.</summary>
        public static float BedLevel(float elapsed, float gain)
            => Mathf.Clamp01(elapsed / FadeInSeconds) * gain;

        public SoundId Id { get; private set; }
        /// <summary>False when the map has no bed or the bank has no clip for it: nothing plays.</summary>
        public bool Enabled => _voice != null;
        private readonly LoopVoice _voice;
        private readonly float _gain;
        private float _elapsed;

        /// <summary>Null when the mix does not carry this bed at all.</summary>
        public static SoundId? BedFor(string mapName)
        {
            if (mapName == "Rust") return SoundId.AmbWind;
            if (mapName == "Shipment") return SoundId.AmbPort;
            if (mapName == "Nuketown") return SoundId.AmbSuburb;
            return null;
        }

        public Ambience(SoundMixer mixer, SoundBank bank, string mapName)
        {
            SoundId? bed = BedFor(mapName);
            if (bed == null) return;
            Id = bed.Value;
            _gain = BedGainFor(mapName);
            AudioClip clip = bank.At(bed.Value, 0);
            if (clip == null) return;
            _voice = mixer.CreateLoop(bed.Value, clip, duckable: true);
        }

        // --------------------------------------------------------------- the duck

        /// <summary>
        /// The bed's duck as a linear gain. NaN, zero and above are no duck, because the bus's own
        /// direction is always down; a request below the floor is held at the floor.
        /// </summary>
        public static float DuckGain(float duckDb)
        {
            if (float.IsNaN(duckDb) || duckDb >= 0f) return 1f;
            float floor = AmbienceDuckTuning.FloorDb; // the hard bound, never above zero
            if (floor > 0f) floor = 0f;
            return SoundDefs.Db(duckDb < floor ? floor : duckDb);
        }

        /// <summary>
        /// The linear level at a moment with the duck applied: fade times gain times the duck gain.
        /// <see cref="Update(float)"/> only feeds it.
        /// </summary>
        public static float DuckedBedLevel(float elapsed, float gain, float duckDb)
            => BedLevel(elapsed, gain) * DuckGain(duckDb);

        public void Update() => Update(0f);

        /// <summary>
        /// The frame's write: advance the fade on unscaled time and set the bed's level with the
        /// given duck. Zero is no duck.
        /// </summary>
        public void Update(float duckDb)
        {
            if (_voice == null) return;
            _elapsed += Time.unscaledDeltaTime; // unscaled, so the fade also runs while paused
            _voice.BaseGain = DuckedBedLevel(_elapsed, _gain, duckDb);
        }
    }
}
