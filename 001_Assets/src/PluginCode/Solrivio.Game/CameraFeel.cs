using System;

namespace Solrivio.Game
{
    /// <summary>
    /// Tiny, engine-free building blocks for local camera feel.  They add to the aim
    /// the player already has; none of them writes aim, sensitivity, ADS state, or a
    /// hit/recoil value.  Keep decay per presentation frame and make impulses event
    /// owned: the caller fires an event once and samples the motion every frame.
    /// </summary>
    public static class CameraFeel
    {
        public const float HorPlusReferenceAspect = 16f / 9f;
        public const float DefaultAdsSensCoefficient = 1.33f;

        public static float Clamp01(float x) => x < 0f ? 0f : x > 1f ? 1f : x;

        public static float SmoothStep01(float x)
        {
            x = Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        public static float Lerp(float a, float b, float t)
            => a + (b - a) * Clamp01(t);

        public static float InverseLerp(float a, float b, float v)
        {
            if (Math.Abs(b - a) < 1e-6f) return v >= b ? 1f : 0f;
            return Clamp01((v - a) / (b - a));
        }

        public static float ShakeScale(float scale) => scale > 0f ? scale : 0f;

        /// <summary>Part of a step rise not covered by upward velocity over this sample.</summary>
        public static float StepExcess(float rise, float lastVy, float currVy, float dt)
        {
            float upward = Math.Max(0f, Math.Max(lastVy, currVy));
            return rise - upward * dt;
        }

        public static float StepOffset(float height, float age, float seconds)
        {
            if (height <= 0f || seconds <= 0f) return 0f;
            float t = 1f - Clamp01(age / seconds);
            return -height * t * t;
        }

        /// <summary>0..1 rise and complete-at-zero fall envelope for a one-shot event.</summary>
        public static float PulseEnvelope(float age, float rise, float fall)
        {
            if (age < 0f) return 0f;
            if (rise > 0f && age < rise) return SmoothStep01(age / rise);
            float after = age - Math.Max(0f, rise);
            if (fall <= 0f || after >= fall) return 0f;
            return 1f - SmoothStep01(after / fall);
        }

        /// <summary>
        /// Pitch-up, degrees.  This owns only the felt recoil pose: it never writes
        /// the aim, sensitivity, ADS state, or a hit/recoil value.  Pass the firing
        /// weapon's recoil amount as `recoilPitch`: a tiny SMG tap then reads accordingly.
        /// </summary>
        public static float ShotKickPitch(float recoilPitch, float ads,
            float baseDegrees, float perRecoilDegree, float minDegrees, float maxDegrees,
            float adsScale, float shakeScale)
        {
            float deg = baseDegrees + perRecoilDegree * Math.Max(0f, recoilPitch);
            if (deg < minDegrees) deg = minDegrees;
            if (deg > maxDegrees) deg = maxDegrees;
            return deg * Lerp(1f, adsScale, ads) * ShakeScale(shakeScale);
        }

        /// <summary>
        /// Client-only steadiness for a zoomed optic.  This only scales visual shake;
        /// it never writes the aim or sensitivity.  Non-reflex paths are exactly 1.
        /// </summary>
        public static float OpticAdsFeelScale(bool reflexOptic, float ads, float aimedScale)
            => reflexOptic ? Lerp(1f, Clamp01(aimedScale), SmoothStep01(ads)) : 1f;

        /// <summary>Fall-strength dip in degrees of pitch-up.</summary>
        public static float LandingDip(float fallSpeed, float minSpeed, float fullSpeed,
            float atMin, float atFull)
        {
            if (fallSpeed <= minSpeed) return 0f;
            return Lerp(atMin, atFull, InverseLerp(minSpeed, fullSpeed, fallSpeed));
        }

        /// <summary>One-hump curve over the remaining time: 0 at both ends, 1 halfway.</summary>
        public static float DipCurve(float remaining, float seconds)
        {
            if (remaining <= 0f || seconds <= 0f) return 0f;
            return (float)Math.Sin(Clamp01(remaining / seconds) * Math.PI);
        }

        /// <summary>Move toward target by at most dt/seconds; no arrival tail.</summary>
        public static float EaseToward(float current, float target, float seconds, float dt)
        {
            if (seconds <= 0f) return target;
            float max = dt / seconds;
            if (current < target) return Math.Min(target, current + max);
            if (current > target) return Math.Max(target, current - max);
            return current;
        }

        /// <summary>Degrees of sprint-only FOV to add for a smoothstep-eased blend.</summary>
        public static float SprintFovAdd(float blend, float degrees)
            => degrees * SmoothStep01(blend);

        /// <summary>Ease back to normal FOV, or sooner when using `fov_out`.</summary>
        public static float SprintFovOutSeconds(float fovSeconds, float sprintOut)
        {
            if (!(sprintOut > 0f)) return fovSeconds;
            return Math.Min(fovSeconds, sprintOut);
        }

        /// <summary>
        /// Zoomed-to-base sensitivity match for vertical fields of view (degrees):
        ///     scale = atan(coefficient * tan(zoom/2)) / atan(coefficient * tan(base/2))
        /// A non-positive coefficient falls back to the simulation's relative scale.
        /// This is presentation-sensitivity plumbing only and never touches gameplay values.
        /// </summary>
        public static float AdsSensitivityScale(float zoomVerticalFov, float baseVerticalFov,
            float coefficient)
        {
            if (!(coefficient > 0f))
                return Solrivio.Sim.SimMath.RelativeSensitivityScale(zoomVerticalFov, baseVerticalFov);
            double zoom = Math.Tan(zoomVerticalFov * 0.5 * Math.PI / 180.0);
            double baseline = Math.Tan(baseVerticalFov * 0.5 * Math.PI / 180.0);
            double denom = Math.Atan(coefficient * baseline);
            if (!(denom > 0.0) || !(zoom >= 0.0)) return 1f;
            return (float)(Math.Atan(coefficient * zoom) / denom);
        }

        /// <summary>
        /// Scope-like optics use their own steadiness scale while aimed;
        /// other optics use the shared optic scale.
        /// </summary>
        public static float AimedSteadiness(bool reflexOptic, bool @scoped, float ads,
            float opticScale, float scopeScale)
            => @scoped ? OpticAdsFeelScale(true, ads, scopeScale)
                       : OpticAdsFeelScale(reflexOptic, ads, opticScale);

        /// <summary>Authored SMG buzz frequency, raised so each shot holds its cycle count.</summary>
        public static float BuzzHzFor(float profileHz, float secondsPerShot, float cyclesPerShot)
        {
            if (!(secondsPerShot > 0f) || !(cyclesPerShot > 0f)) return profileHz;
            return Math.Max(profileHz, cyclesPerShot / secondsPerShot);
        }

        /// <summary>
        /// Bearing-only damage jolt strength.  It affects only the felt kick after the
        /// already-authoritative hit arrives; low-damage shots retain the configured
        /// floor so small hits remain noticeable.
        /// </summary>
        public static float DamageJoltStrength(float damage, float fullDamage, float minScale)
            => Lerp(minScale, 1f, InverseLerp(0f, fullDamage, damage));

        /// <summary>
        /// A missing, non-positive, or infinite curve entry yields 1.  A valid entry is
        /// not clamped above.
        /// </summary>
        public static float TableScale(float[] table, int index)
        {
            if (table == null || index < 0 || index >= table.Length) return 1f;
            float scale = table[index];
            return scale > 0f && !float.IsInfinity(scale) ? scale : 1f;
        }

        /// <summary>
        /// Map an already-computed, wrapped, right-positive relative bearing onto pitch,
        /// yaw, and roll.  Pitch-up follows the cosine of the bearing, yaw-right the
        /// negated sine, and roll the sine, each times its degrees and the strength.
        /// </summary>
        public static void DamageJolt(float relativeBearing, float strength,
            float pitchDegrees, float yawDegrees, float rollDegrees,
            out float pitchUp, out float yawRight, out float roll)
        {
            double r = relativeBearing * Math.PI / 180.0;
            float side = (float)Math.Sin(r);
            float front = (float)Math.Cos(r);
            float s = Math.Max(0f, strength);
            pitchUp = front * pitchDegrees * s;
            yawRight = -side * yawDegrees * s;
            roll = side * rollDegrees * s;
        }

        /// <summary>
        /// Weapon class for a local first-shot pitch jolt.  The weapon kind decides the
        /// class; pistols are split into HandCannon and Pistol by weapon id.
        /// </summary>
        public static KickClass KickClassOf(Solrivio.Sim.WeaponKind kind,
            Solrivio.Sim.WeaponId id)
        {
            switch (kind)
            {
                case Solrivio.Sim.WeaponKind.Rifle:
                    return KickClass.Rifle;
                case Solrivio.Sim.WeaponKind.Smg:
                    return KickClass.Smg;
                case Solrivio.Sim.WeaponKind.Pistol:
                    return id == Solrivio.Sim.WeaponId.DesertEagle
                        ? KickClass.HandCannon : KickClass.Pistol;
                case Solrivio.Sim.WeaponKind.Sniper:
                    return KickClass.Sniper;
                case Solrivio.Sim.WeaponKind.Shotgun:
                    return KickClass.Shotgun;
                default:
                    return KickClass.None;
            }
        }

        /// <summary>
        /// Presentation-only first-shot pitch.  If a nonzero reference recoil is supplied, the
        /// profile pitch is scaled by the first shot's recoil, bounded to half..double.
        /// </summary>
        public static float ProfileKickPitch(KickProfile p, float firstRecoilPitch)
        {
            float pitch = Math.Max(0f, p.Pitch);
            if (p.ReferenceRecoil > 0f)
            {
                float scale = Math.Max(0f, firstRecoilPitch) / p.ReferenceRecoil;
                if (scale < 0.5f) scale = 0.5f;
                if (scale > 2f) scale = 2f;
                pitch *= scale;
            }
            return pitch;
        }

        /// <summary>Sensitivity-match coefficients by preset.</summary>
        public static readonly float[] AdsSensMatchCoefficients
            = { 0f, 1f, DefaultAdsSensCoefficient, 1.78f };
    }

    /// <summary>
    /// One-shot aim-kick ease-out state.  The authoritative simulation remains the aim
    /// owner; this holds only a decaying local drawn offset and never writes a value back.
    /// Call Kick on a genuine shot, NextTick when the simulation consumes a command, then
    /// Drawn(target..., alpha, tickDt) every presentation frame.  seconds <= 0 is an
    /// exact pass-through, and a zero offset is byte-for-byte target.
    /// </summary>
    public struct AimKickEase
    {
        public bool Active;
        public float FromPitch;
        public float FromYaw;
        /// <summary>Simulation ticks since the last genuine shot.</summary>
        public int Ticks;

        /// <summary>
        /// Interpolation alpha at Kick time; the age is measured from it.
        /// </summary>
        public float StartAlpha;

        public void Reset() => this = default;

        public void Kick(float fromPitch, float fromYaw, float startAlpha = 0f)
        {
            Active = true;
            FromPitch = fromPitch;
            FromYaw = fromYaw;
            Ticks = 0;
            StartAlpha = CameraFeel.Clamp01(startAlpha);
        }

        /// <summary>Advance one completed simulation tick.</summary>
        public void NextTick()
        {
            const int MaxCertifiedTicks = 1 << 20;
            if (Active && Ticks < MaxCertifiedTicks) Ticks++;
        }

        public float Age(float alpha, float tickDt)
            => (Ticks + CameraFeel.Clamp01(alpha) - StartAlpha) * tickDt;

        /// <summary>
        /// Bounded ease from the shot direction back onto its target at age seconds.
        /// The returned angles always equal targets once the ease is complete.
        /// </summary>
        public void Drawn(float targetPitch, float targetYaw, float alpha, float tickDt, float seconds,
            out float pitch, out float yaw)
        {
            pitch = targetPitch;
            yaw = targetYaw;
            if (!Active || seconds <= 0f || tickDt <= 0f) return;
            float age = Age(alpha, tickDt);
            if (age >= seconds) return;
            if (age <= 0f) { pitch = FromPitch; yaw = FromYaw; return; }
            float p = CameraFeel.SmoothStep01(age / seconds);
            pitch = FromPitch + (targetPitch - FromPitch) * p;
            yaw = FromYaw + (targetYaw - FromYaw) * p;
        }
    }

    /// <summary>Local SMG automatic-fire buzz.  Presentation state only; never aim state.</summary>
    public struct SmgBuzz
    {
        /// <summary>Large sentinel meaning no shot.</summary>
        public const int NoShot = 1048576;

        public float Envelope;
        public float Phase;

        public void Reset() => this = default;

        public static int WindowTicks(float secondsPerShot, float tickDt)
        {
            if (tickDt <= 0f)
                return 0;
            return (int)Math.Ceiling(Math.Max(0f, secondsPerShot) / tickDt - 0.0001) + 1;
        }

        /// <summary>Advance one presentation frame: hold at full strength while firing, then fade.</summary>
        public void Advance(bool firing, float dt, float fadeSeconds)
        {
            if (firing) Envelope = 1f;
            else if (fadeSeconds <= 0f) Envelope = 0f;
            else Envelope = Math.Max(0f, Envelope - Math.Max(0f, dt) / fadeSeconds);
            if (Envelope > 0f) Phase += Math.Max(0f, dt);
            else Phase = 0f;
        }

        /// <summary>Bounded pitch/yaw offset for the current holding envelope.</summary>
        public void Sample(float degrees, float hz, out float pitchUp, out float yawRight)
        {
            if (Envelope <= 0f || degrees == 0f || hz <= 0f) { pitchUp = yawRight = 0f; return; }
            double angle = Phase * hz * 2.0 * System.Math.PI;
            float amp = degrees * Envelope;
            pitchUp = (float)Math.Cos(angle) * amp;
            yawRight = (float)Math.Sin(angle * 1.37 + 1.1) * amp * 0.6f;
        }
    }

    /// <summary>
    /// Vertical step-up smoothing for camera presentation.  Holds a decaying height offset
    /// that is subtracted from the camera after a step.
    /// </summary>
    public struct CameraStepSmoother
    {
        public float Height;
        public float Age;

        public void Reset()
        {
            Height = 0f;
            Age = 0f;
        }

        /// <summary>
        /// Exact pass-through when disabled (seconds&lt;=0), otherwise temporarily subtract an upward
        /// rise and decay it deterministically.  A large flight step or an explicit teleport snaps.
        /// </summary>
        public float Tick(float rise, float excess, float dt, float seconds,
            float minRise, float snapRise, bool snap)
        {
            Age += dt;
            float offset = CameraFeel.StepOffset(Height, Age, seconds);
            if (snap || rise > snapRise || seconds <= 0f)
            {
                Reset();
                return 0f;
            }
            if (rise < 0f)
            {
                // Descending correction: leftover height is applied downward.
                offset = Math.Min(0f, offset - rise);
            }
            else if (excess > minRise)
            {
                offset -= excess;
            }
            else
            {
                return offset;
            }
            if (offset < -snapRise)
                offset = -snapRise;
            Height = -offset;
            Age = 0f;
            return offset;
        }
    }

    /// <summary>
    /// One-shot camera impulse with a deterministic rise to a pitch/yaw/roll target and
    /// an optional smooth fall back to zero.  The caller owns event detection and applies
    /// these presentation-only values after its normal simulation rebuild.
    /// </summary>
    public struct CameraImpulse
    {
        public float StartPitch, StartYaw, StartRoll;
        public float TargetPitch, TargetYaw, TargetRoll;
        public float Age;
        public bool Active;
        /// <summary>Default timings retained by the one-argument Advance.</summary>
        public float Rise, Fall;
        public float Pitch, Yaw, Roll;

        public void Reset() => this = default;

        /// <summary>Start from the impulse's current offset; a new event replaces an active tail.</summary>
        public void Fire(float pitch, float yaw, float roll)
        {
            StartPitch = Pitch; StartYaw = Yaw; StartRoll = Roll;
            TargetPitch = pitch; TargetYaw = yaw; TargetRoll = roll;
            Age = 0f;
            Active = true;
        }

        public void Fire(float pitch, float yaw, float roll, float rise, float fall)
        {
            Fire(pitch, yaw, roll);
            Rise = rise;
            Fall = fall;
        }

        public void Advance(float dt)
            => Advance(dt, Rise, Fall);

        public void Advance(float dt, float rise, float fall)
        {
            if (!Active) { Pitch = Yaw = Roll = 0f; return; }
            Age += dt;
            if (Age >= Math.Max(0f, rise) + Math.Max(0f, fall))
            {
                float keepRise = Rise, keepFall = Fall;
                Reset();
                Rise = keepRise;
                Fall = keepFall;
                return;
            }
            Pitch = Value(StartPitch, TargetPitch, rise, fall);
            Yaw = Value(StartYaw, TargetYaw, rise, fall);
            Roll = Value(StartRoll, TargetRoll, rise, fall);
        }

        private float Value(float start, float target, float rise, float fall)
        {
            if (rise > 0f && Age < rise)
                return start + (target - start) * CameraFeel.SmoothStep01(Age / rise);
            return target * CameraFeel.PulseEnvelope(Age, rise, fall);
        }
    }

    /// <summary>
    /// Presentation-only death cam.  It holds yaw/pitch that turn toward a seen killer
    /// and a downward drop offset that grows over time.
    /// </summary>
    public struct DeathCamMotion
    {
        public bool Active;
        public float Age;
        public float StartYaw, StartPitch;
        public float Yaw, Pitch, Drop;
        /// <summary>Killer index plus one; zero means no killer.</summary>
        private int _killerPlusOne;
        private bool _seen;
        private float _seenAt;
        private float _prevAge;
        private float _lastYaw, _lastPitch;

        public int KillerId => _killerPlusOne - 1;  // −1, or the killer's avatar index

        public void Begin(float yaw, float pitch, int killerId)
        {
            this = default;
            Active = true;
            StartYaw = Yaw = yaw;
            StartPitch = Pitch = pitch;
            _killerPlusOne = killerId >= 0 ? killerId + 1 : 0;
        }

        /// <summary>
        /// Calling this again for the same avatar is idempotent; a different avatar
        /// restarts the sighting from the current pose.
        /// </summary>
        public void SetKiller(int killerId)
        {
            int encoded = killerId >= 0 ? killerId + 1 : 0;
            if (encoded == _killerPlusOne) return;
            _killerPlusOne = encoded;
            _seen = false;
            StartYaw = Yaw;
            StartPitch = Pitch;
        }

        /// <summary>Reclaim the camera for the next lifetime.</summary>
        public void End() => this = default;

        public void Tick(float dt, float dropMetres, float dropSeconds)
        {
            if (!Active) return;
            _prevAge = Age;
            Age += Math.Max(0f, dt);
            float t = dropSeconds > 0f ? CameraFeel.SmoothStep01(Age / dropSeconds) : 1f;
            Drop = -Math.Max(0f, dropMetres) * t;
        }

        public void Aim(bool hasTarget, float targetYaw, float targetPitch, float turnSeconds)
        {
            if (!Active) return;
            if (KillerId >= 0 && hasTarget)
            {
                if (!_seen) _seenAt = _prevAge;
                _seen = true;
                _lastYaw = targetYaw;
                _lastPitch = targetPitch;
            }
            // A killer that never came visible is no bond at all: the subject died without
            // seeing who did it.  Fall back to the lifetime's own line.
            if (KillerId < 0 || !_seen)
            {
                Yaw = StartYaw;
                Pitch = StartPitch;
                return;
            }
            float t = turnSeconds > 0f ? CameraFeel.SmoothStep01((Age - _seenAt) / turnSeconds) : 1f;
            Yaw = StartYaw + DeltaAngle(StartYaw, _lastYaw) * t;
            Pitch = StartPitch + (_lastPitch - StartPitch) * t;
        }

        public static float DeltaAngle(float from, float to)
        {
            float d = (to - from) % 360f;
            if (d > 180f) d -= 360f;
            else if (d <= -180f) d += 360f;
            return d;
        }

        /// <summary>
        /// Yaw/pitch from the engine-free avatar-eye-to-centre vector.  Yaw is clockwise
        /// from +z and pitch is positive up; a degenerate direction is
        /// reported and should retain the old target.
        /// </summary>
        public static bool LookAngles(float dx, float dy, float dz, out float yaw, out float pitch)
        {
            float horizontal = (float)Math.Sqrt(dx * dx + dz * dz);
            if (horizontal < 1e-4f && Math.Abs(dy) < 1e-4f)
            {
                yaw = pitch = 0f;
                return false;
            }
            yaw = horizontal < 1e-4f ? 0f : (float)(Math.Atan2(dx, dz) * 180.0 / Math.PI);
            pitch = (float)(Math.Atan2(dy, horizontal) * 180.0 / Math.PI);
            return true;
        }
    }

    /// <summary>Last authoritative killer known to the client before a local death begins.</summary>
    public struct DeathCamPendingKiller
    {
        private bool _held;
        private int _killerPlusOne;
        private float _age;

        public bool Held => _held;

        /// <summary>Store or replace the current hurt/death killer until death is applied.</summary>
        public void Hear(int killerId)
        {
            _held = true;
            _killerPlusOne = killerId >= 0 ? killerId + 1 : 0;
            _age = 0f;
        }

        public void Tick(float dt, float maxSeconds)
        {
            if (!_held) return;
            _age += Math.Max(0f, dt);
            if (_age > maxSeconds) Clear();
        }

        public int Take(int fallback)
        {
            int killer = _held ? _killerPlusOne - 1 : fallback;
            Clear();
            return killer;
        }

        public void Clear() => this = default;
    }
}
