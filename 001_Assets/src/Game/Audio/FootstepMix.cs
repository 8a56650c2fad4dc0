using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// How movement noise is mixed. The gait levels themselves are constants in
    /// <see cref="FootstepEmitter"/>; this is the scene's say over what the
    /// listener can actually hear on top: the player's own feet, and everybody
    /// else's. The carrier's copy is inspector-editable, with Default as the
    /// fallback when nothing is configured.
    /// </summary>
    [Serializable]
    public struct FootstepMix
    {
        [Tooltip("dB on your own steps. -4 to -6 per the design; your feet must never mask an enemy's. Range -12..0.")]
        public float OwnDb;

        [Tooltip("dB on everybody else's steps. +3 to +4 per the design: hearing them is the gameplay. Range 0..6.")]
        public float EnemyDb;

        [Tooltip("Metres out to which an enemy step is at full level. ~3 m per the design. Range 1..6.")]
        public float FullDistance;

        [Tooltip("An enemy step whose level (gait + EnemyDb + falloff + wall) falls under this many dB is dropped. Sets how far each gait carries. Range -24..-6.")]
        public float FloorDb;

        [Tooltip("The last this-many dB above FloorDb fade linearly to silence, so the audible edge is a fade and not a cliff. Keep it under 4 or a crouch at arm's length starts to fade. Range 1..12.")]
        public float FadeDb;

        [Tooltip("dB taken off a step when the sim says there is a wall between you. Same -6 dB as a gunshot behind a wall. Range -18..0.")]
        public float WallDb;

        [Tooltip("Low-pass on a walled step on desktop (the browser has no filters). Same 900 Hz as a gunshot behind a wall. Range 300..22000.")]
        public float WallCutoffHz;

        // Defaults. They are not the clamp ranges.
        public const float DefaultOwnDb = -5f;
        public const float DefaultEnemyDb = 3.5f;
        public const float DefaultFullDistance = 3f;
        public const float DefaultFloorDb = -12.5f;
        public const float DefaultFadeDb = 3f;
        public const float DefaultWallDb = -6f;
        public const float DefaultWallCutoffHz = 900f;

        public static FootstepMix Default => new FootstepMix
        {
            OwnDb = DefaultOwnDb,
            EnemyDb = DefaultEnemyDb,
            FullDistance = DefaultFullDistance,
            FloorDb = DefaultFloorDb,
            FadeDb = DefaultFadeDb,
            WallDb = DefaultWallDb,
            WallCutoffHz = DefaultWallCutoffHz,
        };

        /// <summary>
        /// Inverse-distance falloff, written in dB so it adds onto the gait level:
        /// -20*log10 (d / FullDistance), zero inside the full distance, -6 dB per
        /// doubling of distance.
        /// </summary>
        public float FalloffDb(float distance)
        {
            float full = Mathf.Max(0.1f, FullDistance);
            if (distance <= full)
            {
                return 0f;
            }
            return -20f * Mathf.Log10(distance / full);
        }

        /// <summary>
        /// Gain of your own step: the step's level scaled by OwnDb, with no
        /// falloff, wall or floor.
        /// </summary>
        public float OwnGain(float gaitDb)
        {
            return SoundDefs.Db(gaitDb + OwnDb);
        }

        /// <summary>
        /// An enemy step's gain: the step, scaled by EnemyDb, by dB falloff with
        /// distance, cut by WallDb when the sim says there is a wall between. Zero
        /// at or below FloorDb.
        /// </summary>
        public float RemoteGain(float gaitDb, float distance, bool behindWall)
        {
            float audibleDb = gaitDb + EnemyDb + FalloffDb(distance) + (behindWall ? WallDb : 0f);
            if (audibleDb <= FloorDb)
            {
                return 0f;
            }
            // The fade: over the last FadeDb above the floor the gain ramps down
            // linearly to silence, so the audible edge is not a cliff.
            float fade = Mathf.Clamp01((audibleDb - FloorDb) / Mathf.Max(0.01f, FadeDb));
            return SoundDefs.Db(audibleDb) * fade;
        }

        /// <summary>
        /// Distance at which an enemy step's level reaches FloorDb, with no wall
        /// in between.
        /// </summary>
        public float AudibleDistance(float gaitDb)
        {
            // FalloffDb(d) = -20*log10(d/FullDistance) >= FloorDb - gaitDb - EnemyDb
            //   => d <= FullDistance * 10^((gaitDb + EnemyDb - FloorDb) / 20)
            float headroom = gaitDb + EnemyDb - FloorDb;
            if (headroom <= 0f)
            {
                return 0f; // gait is not even above the floor at zero distance
            }
            return Mathf.Max(0.1f, FullDistance) * Mathf.Pow(10f, headroom / 20f);
        }
    }
}
