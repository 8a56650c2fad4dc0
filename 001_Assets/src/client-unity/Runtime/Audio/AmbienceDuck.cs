using System.Collections.Generic;
using System.Numerics;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The ambience bed's duck tuning. The shape is a twin of the music's <see cref="Ducking"/>,
    /// but the magnitudes and the sources are its own. The ambience is never a reward, so there is
    /// no positive arm at all, and the floor is the one bound.
    /// </summary>
    public static class AmbienceDuckTuning
    {
        public static void Reset()
        {
            OwnFireDb = DefaultOwnFireDb;
            OwnFireHoldSeconds = DefaultOwnFireHoldSeconds; OwnFireReleaseSeconds = DefaultOwnFireReleaseSeconds;
            NearFireDb = DefaultNearFireDb;
            NearFireHoldSeconds = DefaultNearFireHoldSeconds; NearFireReleaseSeconds = DefaultNearFireReleaseSeconds;
            NearFireRadius = DefaultNearFireRadius;
            AimDb = DefaultAimDb; LowHealthDb = DefaultLowHealthDb; FloorDb = DefaultFloorDb;
            AttackTau = DefaultAttackTau; ReleaseTau = DefaultReleaseTau; MaxSlewDbPerSecond = DefaultMaxSlewDbPerSecond;
        }

        public const float DefaultOwnFireDb = -6f;
        public const float DefaultOwnFireHoldSeconds = 0.8f;
        public const float DefaultOwnFireReleaseSeconds = 1.5f;
        public const float DefaultNearFireDb = -3f;
        public const float DefaultNearFireHoldSeconds = 0.6f;
        public const float DefaultNearFireReleaseSeconds = 1.5f;
        public const float DefaultNearFireRadius = 20f;
        public const float DefaultAimDb = -3f;                // while iron sights are raised (numerically identical to the near-fire duck, kept as its own knob)
        public const float DefaultLowHealthDb = -4f;
        public const float DefaultFloorDb = -9f;              // the one hard bound, at the last word
        public const float DefaultAttackTau = 0.04f;
        public const float DefaultReleaseTau = 0.25f;
        public const float DefaultMaxSlewDbPerSecond = 60f;

        // ------------------------------------------------------------------ tuning

        public static float OwnFireDb = DefaultOwnFireDb;
        public static float OwnFireHoldSeconds = DefaultOwnFireHoldSeconds;
        public static float OwnFireReleaseSeconds = DefaultOwnFireReleaseSeconds;
        public static float NearFireDb = DefaultNearFireDb;
        public static float NearFireHoldSeconds = DefaultNearFireHoldSeconds;
        public static float NearFireReleaseSeconds = DefaultNearFireReleaseSeconds;
        public static float NearFireRadius = DefaultNearFireRadius;
        public static float AimDb = DefaultAimDb;
        public static float LowHealthDb = DefaultLowHealthDb;
        public static float FloorDb = DefaultFloorDb;
        public static float AttackTau = DefaultAttackTau;
        public static float ReleaseTau = DefaultReleaseTau;
        public static float MaxSlewDbPerSecond = DefaultMaxSlewDbPerSecond;
    }

    public struct AmbienceDuckInputs
    {
        public static AmbienceDuckInputs Quiet => new AmbienceDuckInputs(AmbienceDuck.Never, 0f, AmbienceDuck.Never, 0f);

        /// <summary>Seconds since the local body fired, or AmbienceDuck.Never.</summary>
        public float SecondsSinceOwnShot;
        /// <summary>The ADS blend, 0..1.</summary>
        public float AdsBlend;
        /// <summary>Seconds since the nearest gunshot near the local body, or AmbienceDuck.Never.</summary>
        public float SecondsSinceNearFire;
        /// <summary>The heartbeat's level in [0,1]: zero when no beat is up.</summary>
        public float HeartbeatLevel;

        public AmbienceDuckInputs(float secondsSinceOwnShot, float adsBlend, float secondsSinceNearFire, float heartbeatLevel)
        {
            SecondsSinceOwnShot = secondsSinceOwnShot; AdsBlend = adsBlend; SecondsSinceNearFire = secondsSinceNearFire; HeartbeatLevel = heartbeatLevel;
        }
    }

    /// <summary>
    /// The pure core of the ambience ducking loop: the tuning's fields are its entire parameter
    /// set, and callers hold the state.
    /// </summary>
    public static class AmbienceDuck
    {
        public const float Never = 1e6f;

        /// <summary>
        /// One raw input's strength: db held from t = 0 through hold, eased linearly to nothing by
        /// t = hold + release. NaN and anything at or past Never are no input.
        /// </summary>
        public static float HeldThenReleased(float secondsSince, float db, float hold, float release)
        {
            if (float.IsNaN(secondsSince) || secondsSince >= Never) return 0f;
            float t = secondsSince < 0f ? 0f : secondsSince;
            if (t <= hold) return db;
            if (release <= 0f || t >= hold + release) return 0f;
            return db * (1f - (t - hold) / release);
        }

        /// <summary>The summed target, in dB: never positive, never below the floor.</summary>
        public static float TargetDb(in AmbienceDuckInputs inputs)
        {
            float total = HeldThenReleased(
                inputs.SecondsSinceOwnShot, AmbienceDuckTuning.OwnFireDb,
                AmbienceDuckTuning.OwnFireHoldSeconds, AmbienceDuckTuning.OwnFireReleaseSeconds)
                + HeldThenReleased(inputs.SecondsSinceNearFire, AmbienceDuckTuning.NearFireDb,
                    AmbienceDuckTuning.NearFireHoldSeconds, AmbienceDuckTuning.NearFireReleaseSeconds)
                + AmbienceDuckTuning.AimDb * Clamp01(inputs.AdsBlend)
                + AmbienceDuckTuning.LowHealthDb * Clamp01(inputs.HeartbeatLevel);
            if (total > 0f) total = 0f; // the bus only ever goes down
            return total < AmbienceDuckTuning.FloorDb ? AmbienceDuckTuning.FloorDb : total;
        }

        /// <summary>
        /// One observation: move the held state toward TargetDb(inputs) by a first-order lag with
        /// time constants in seconds, cap the step by the slew rate, store and return the new level.
        /// </summary>
        public static float Step(ref AmbienceDuckState state, in AmbienceDuckInputs inputs, float dt)
        {
            float current = state.DuckDb;
            if (float.IsNaN(current) || current > 0f) current = 0f;
            if (!(dt > 0f)) { state.DuckDb = current; return current; }

            float target = TargetDb(inputs);
            // Asymmetric rates: a deepened target bites at the attack rate, a relaxing target lets
            // go over the slower release.
            float tau = target < current ? AmbienceDuckTuning.AttackTau : AmbienceDuckTuning.ReleaseTau;
            float delta = tau > 0f
                ? (target - current) * (1f - UnityEngine.Mathf.Exp(-dt / tau))
                : (target - current);
            // The rate cap after the lag: a long frame can cross most of the band in one lag step,
            // and the cap, MaxSlewDbPerSecond * dt, bounds that independent of frame rate.
            float maxStep = AmbienceDuckTuning.MaxSlewDbPerSecond * dt;
            if (maxStep > 0f)
            {
                if (delta > maxStep) delta = maxStep;
                else if (delta < -maxStep) delta = -maxStep;
            }
            float level = current + delta;
            if (level > 0f) level = 0f;
            if (level < AmbienceDuckTuning.FloorDb) level = AmbienceDuckTuning.FloorDb;

            state.DuckDb = level;
            return level;
        }

        /// <summary>
        /// Seconds since the most recent shot by any other present, living body within the near-fire
        /// radius of the ears, or Never.
        /// </summary>
        public static float SecondsSinceNearFire(IReadOnlyList<CombatantState> bodies, int earsId, Vector3 earsPosition, float simTime)
        {
            if (bodies == null) return Never;
            float range = AmbienceDuckTuning.NearFireRadius;
            float rangeSq = range * range;
            float best = Never;
            for (int i = 0; i < bodies.Count; i++)
            {
                CombatantState body = bodies[i];
                if (body == null) continue;
                if (body.Id == earsId) continue; // the own-fire input's, never doubled here
                if (!body.Present || !body.Alive || body.LastShotTime <= -999f) continue;
                if (Vector3.DistanceSquared(body.Position, earsPosition) > rangeSq) continue;
                float since = simTime - body.LastShotTime;
                if (since < 0f) since = 0f;
                if (since < best) best = since;
            }
            return best;
        }

        private static float Clamp01(float v)
        {
            if (float.IsNaN(v) || v < 0f) return 0f;
            return v > 1f ? 1f : v;
        }
    }
}
