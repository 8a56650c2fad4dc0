using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The own-hit dress: the kill-head layer, the multi-hit spray's
    /// steps, and the damage cue's own gates. Registry style
    /// (MovementTuning): channels read here, Reset() restores defaults for
    /// the SimMedia preset.
    /// </summary>
    public static class HitAudioTuning
    {
        // the own kill's confirm layer beneath a headshot, held one step
        // under the body
        public const float DefaultKillHeadLayerDb = -4f;

        // spray distinctions
        public const float DefaultSprayWindowSeconds = 0.2f;
        public const float DefaultSprayStepDb = 1f;
        public const float DefaultSprayFloorDb = -4f;
        // inside ±0.025 of the authored 1.0 (the footstep microvariation)
        public const float DefaultTickJitter = 0.025f;
        // the impact render delay
        public const float DefaultHitTickDelaySeconds = 0.025f;
        // minimum gap between damage cues
        public const float DefaultDamageCueMinGapSeconds = 0.09f;
        // damage cue quiet level and shares
        public const float DefaultDamageCueQuietDb = -3f;
        public const float DefaultDamageCueQuietShare = 0.1f;
        public const float DefaultDamageCueFullShare = 0.4f;
        public const float DefaultDamageCueJitter = 0.04f;
        // callout delay after a kill
        public const float DefaultCalloutAfterKillSeconds = 0.14f;

        /// <summary>Restores the defaults.</summary>
        public static void Reset()
        {
            KillHeadLayerDb = DefaultKillHeadLayerDb;
            SprayWindowSeconds = DefaultSprayWindowSeconds;
            SprayStepDb = DefaultSprayStepDb;
            SprayFloorDb = DefaultSprayFloorDb;
            TickJitter = DefaultTickJitter;
            HitTickDelaySeconds = DefaultHitTickDelaySeconds;
            DamageCueMinGapSeconds = DefaultDamageCueMinGapSeconds;
            DamageCueQuietDb = DefaultDamageCueQuietDb;
            DamageCueQuietShare = DefaultDamageCueQuietShare;
            DamageCueFullShare = DefaultDamageCueFullShare;
            DamageCueJitter = DefaultDamageCueJitter;
            CalloutAfterKillSeconds = DefaultCalloutAfterKillSeconds;
        }

        public static float KillHeadLayerDb = DefaultKillHeadLayerDb;
        public static float SprayWindowSeconds = DefaultSprayWindowSeconds;
        public static float SprayStepDb = DefaultSprayStepDb;
        public static float SprayFloorDb = DefaultSprayFloorDb;
        public static float TickJitter = DefaultTickJitter;
        public static float HitTickDelaySeconds = DefaultHitTickDelaySeconds;
        public static float DamageCueMinGapSeconds = DefaultDamageCueMinGapSeconds;
        public static float DamageCueQuietDb = DefaultDamageCueQuietDb;
        public static float DamageCueQuietShare = DefaultDamageCueQuietShare;
        public static float DamageCueFullShare = DefaultDamageCueFullShare;
        public static float DamageCueJitter = DefaultDamageCueJitter;
        public static float CalloutAfterKillSeconds = DefaultCalloutAfterKillSeconds;
    }

    /// <summary>
    /// One own confirmed hit's feedback plan: which layers, how loud. Pure
    /// data: no Unity, no UI assembly.
    /// </summary>
    public struct HitPlan
    {
        public bool PlayTick;
        public SoundId Tick;
        public float TickDb;
        public bool PlayKill;
        public bool PlayHeadLayer;

        // the head layer's level under the kill confirm
        public float HeadLayerDb;

        public bool Any { get { return PlayTick || PlayKill; } }
    }

    /// <summary>
    /// The seeded pitch microvariation. Deterministic: the same seed draws
    /// the same stream. Presentation randomness only: it never feeds the
    /// sim.
    /// </summary>
    public struct HitJitter
    {
        private uint _state;

        public HitJitter(uint seed)
        {
            _state = seed != 0u ? seed : 0x9E3779B9u;
        }

        /// <summary>A multiplier in [1 - width, 1 + width] (xorshift32).</summary>
        public float Next(float width)
        {
            if (_state == 0u) _state = 0x9E3779B9u;
            uint x = _state;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            _state = x;
            float unit = (x >> 8) * (1f / 16777216f);
            return width > 0f ? 1f - width + (2f * width * unit) : 1f;
        }
    }
}
