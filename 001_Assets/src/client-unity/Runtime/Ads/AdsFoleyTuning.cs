using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The ADS foley's knobs, declared in code with the design's numbers.
    /// </summary>
    [System.Serializable]
    public struct AdsFoleyTuning
    {
        public const float DefaultMinGapSeconds = 0.10f;
        public const float DefaultRaiseCeiling = 0.95f;   // an aim-in is heard only from below 0.95: a re-press at 0.97 is not a raise
        public const float DefaultLowerFloor = 0.15f;     // and an aim-out only from above 0.15: a tap that barely moved the gun is silent on the way down
        public const float DefaultReverseHysteresis = 0.02f; // under one tick's travel on every gun, large enough for a corrected tick on a LAN client not to fire a lower and a raise
        public const float DefaultPitchJitter = 0.03f;   // +-3 percent per play, so no two raises are the same take
        public const float DefaultRiflePitch = 0.95f;    // AK, AR
        public const float DefaultSmgPitch = 1.04f;      // MP5, MAC-10, MP9
        public const float DefaultSniperPitch = 0.90f;   // AWP, the heaviest raise
        public const float DefaultShotgunPitch = 0.95f;  // M870
        public const float DefaultPistolPitch = 1.10f;   // Glock, USP, Deagle, the lightest raise

        public static AdsFoleyTuning Default => new AdsFoleyTuning
        {
            AimInDb = 0f, AimOutDb = 0f,
            MinGapSeconds = DefaultMinGapSeconds,
            RaiseCeiling = DefaultRaiseCeiling, LowerFloor = DefaultLowerFloor,
            ReverseHysteresis = DefaultReverseHysteresis, PitchJitter = DefaultPitchJitter,
            RiflePitch = DefaultRiflePitch, SmgPitch = DefaultSmgPitch,
            SniperPitch = DefaultSniperPitch, ShotgunPitch = DefaultShotgunPitch, PistolPitch = DefaultPistolPitch,
        };

        /// <summary>dB on the aim-in rustle, on top of its AimIn row and your own feet's trim. 0: the row is the level. Range -18..6.</summary>
        [UnityEngine.Tooltip("dB on the aim-in rustle, on top of its AimIn row and your own feet's trim. 0: the row is the level. Range -18..6.")] public float AimInDb;
        /// <summary>dB on the aim-out rustle, on top of its AimOut row and your own feet's trim. 0: the row is the level. Range -18..6.</summary>
        [UnityEngine.Tooltip("dB on the aim-out rustle, on top of its AimOut row and your own feet's trim. 0: the row is the level. Range -18..6.")] public float AimOutDb;
        /// <summary>Seconds: at most one aim cue this often, however fast the button is spammed. 0.10 per the design. Range 0..0.3.</summary>
        [UnityEngine.Tooltip("Seconds: at most one aim cue this often, however fast the button is spammed. 0.10 per the design. Range 0..0.3.")] public float MinGapSeconds;
        /// <summary>A raise is heard only from below this blend: a re-press at 0.97 is not a raise. 0.95 per the design. Range 0.5..1.</summary>
        [UnityEngine.Tooltip("A raise is heard only from below this blend: a re-press at 0.97 is not a raise. 0.95 per the design. Range 0.5..1.")] public float RaiseCeiling;
        /// <summary>A lower is heard only from above this blend: a tap that barely moved the gun is silent on the way down. 0.15 per the design. Range 0..0.5.</summary>
        [UnityEngine.Tooltip("A lower is heard only from above this blend: a tap that barely moved the gun is silent on the way down. 0.15 per the design. Range 0..0.5.")] public float LowerFloor;
        /// <summary>Blend travel past a turning point before it counts as a reversal, so a corrected tick on a LAN client is not a lower and a raise. 0.02, under one tick's travel on every gun. Range 0..0.1.</summary>
        [UnityEngine.Tooltip("Blend travel past a turning point before it counts as a reversal, so a corrected tick on a LAN client is not a lower and a raise. 0.02, under one tick's travel on every gun. Range 0..0.1.")] public float ReverseHysteresis;
        /// <summary>Pitch jitter, +/- this share, so no two raises are the same take. 0.03 per the design. Range 0..0.1.</summary>
        [UnityEngine.Tooltip("Pitch jitter, +/- this share, so no two raises are the same take. 0.03 per the design. Range 0..0.1.")] public float PitchJitter;
        /// <summary>Pitch with a rifle in hand (AK, AR). 0.95 per the design. Range 0.7..1.4.</summary>
        [UnityEngine.Tooltip("Pitch with a rifle in hand (AK, AR). 0.95 per the design. Range 0.7..1.4.")] public float RiflePitch;
        /// <summary>Pitch with an SMG (MP5, MAC-10, MP9). 1.04 per the design. Range 0.7..1.4.</summary>
        [UnityEngine.Tooltip("Pitch with an SMG (MP5, MAC-10, MP9). 1.04 per the design. Range 0.7..1.4.")] public float SmgPitch;
        /// <summary>Pitch with the AWP: the heaviest raise. 0.90 per the design. Range 0.7..1.4.</summary>
        [UnityEngine.Tooltip("Pitch with the AWP: the heaviest raise. 0.90 per the design. Range 0.7..1.4.")] public float SniperPitch;
        /// <summary>Pitch with the M870. 0.95 per the design. Range 0.7..1.4.</summary>
        [UnityEngine.Tooltip("Pitch with the M870. 0.95 per the design. Range 0.7..1.4.")] public float ShotgunPitch;
        /// <summary>Pitch with a pistol (Glock, USP, Deagle): the lightest raise. 1.10 per the design. Range 0.7..1.4.</summary>
        [UnityEngine.Tooltip("Pitch with a pistol (Glock, USP, Deagle): the lightest raise. 1.10 per the design. Range 0.7..1.4.")] public float PistolPitch;

        /// <summary>The sights' pitch for a weapon kind: a raise is heavier on the big guns. Any other kind plays at 1.</summary>
        public float PitchFor(WeaponKind kind)
        {
            switch (kind)
            {
                case WeaponKind.Rifle: return RiflePitch;
                case WeaponKind.Smg: return SmgPitch;
                case WeaponKind.Sniper: return SniperPitch;
                case WeaponKind.Shotgun: return ShotgunPitch;
                case WeaponKind.Pistol: return PistolPitch;
                default: return 1f;
            }
        }
    }
}
