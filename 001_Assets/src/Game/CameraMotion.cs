using System;

namespace Solrivio.Game
{
    /// <summary>
    /// Pure first-person camera-motion maths: step smoothing, the crouch eye ease and
    /// head bob. Presentation only.
    /// </summary>
    public static class CameraMotion
    {
        /// <summary>
        /// The visible part remaining of a downward step of the given height, easing out
        /// quadratically to zero over the given seconds.
        /// </summary>
        public static float StepDownOffset(float height, float age, float seconds)
        {
            if (height <= 0f || seconds <= 0f)
            {
                return 0f;
            }
            float ageFrac = 1f - CameraFeel.Clamp01(age / seconds);
            return height * ageFrac * ageFrac;
        }

        /// <summary>
        /// One render tick of both step corrections. A snap clears both. A drop only feeds
        /// the downward smoother with what the upward correction did not already absorb.
        /// </summary>
        public static float StepTick(ref CameraStepSmoother up, ref CameraStepDownSmoother down,
            float rise, float excess, bool groundedBefore, bool groundedNow, float dt,
            float upSeconds, float downSeconds, float minRise, float snapRise, bool snap)
        {
            if (snap)
            {
                up.Reset();
                down.Reset();
                return 0f;
            }
            float previous = CameraFeel.StepOffset(up.Height, up.Age + dt, upSeconds);
            float upNow = up.Tick(rise, excess, dt, upSeconds, minRise, snapRise, false);
            if (rise > snapRise)
            {
                down.Reset();
            }
            float dropRemainder = 0f;
            if (rise < 0f)
            {
                float drop = -rise;
                dropRemainder = Math.Max(0f, drop - Math.Max(0f, upNow - previous));
            }
            float downNow = down.Tick(dropRemainder, groundedBefore && groundedNow, dt,
                downSeconds, minRise, snapRise);
            return upNow + downNow;
        }

        /// <summary>
        /// Eased offset between the stand and crouch eye heights while a crouch blends:
        /// the difference between a smoothstep and the linear blend. Zero at both ends and
        /// when disabled.
        /// </summary>
        public static float CrouchEyeOffset(float blend, float standEye, float crouchEye, bool enabled)
        {
            if (!enabled)
            {
                return 0f;
            }
            float t = CameraFeel.Clamp01(blend);
            if (t <= 0f || t >= 1f)
            {
                return 0f;
            }
            return (crouchEye - standEye) * (CameraFeel.SmoothStep01(t) - t);
        }

        public static float CrouchEyeOffset(float blend, float standEye, float crouchEye)
        {
            return CrouchEyeOffset(blend, standEye, crouchEye, CameraMotionTuning.CrouchEase);
        }

        /// <summary>
        /// Vertical bob shape, one cycle per step: lowest at the footfall (whole steps),
        /// highest halfway between.
        /// </summary>
        public static float BobVerticalShape(float steps)
        {
            return -(float)Math.Cos(steps * 2.0 * Math.PI);
        }

        /// <summary>The rig sways to the side once a stride (every two steps).</summary>
        public static float BobLateralShape(float steps)
        {
            return (float)Math.Sin(steps * 2.0 * Math.PI / 2.0);
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (current < target)
            {
                return Math.Min(target, current + maxDelta);
            }
            if (current > target)
            {
                return Math.Max(target, current - maxDelta);
            }
            return current;
        }
    }

    /// <summary>One displayed tick's remaining downward visual step. Not serialised.</summary>
    public struct CameraStepDownSmoother
    {
        public float Height;
        public float Age;

        public void Reset()
        {
            Height = 0f;
            Age = 0f;
        }

        /// <summary>
        /// Age the current correction, then add a new drop to what remains and restart it.
        /// A drop above the snap limit clears the correction.
        /// </summary>
        public float Tick(float drop, bool groundedBothTicks, float dt,
            float seconds, float minDrop, float snapDrop)
        {
            Age += dt;
            float previous = CameraMotion.StepDownOffset(Height, Age, seconds);
            if (seconds <= 0f || drop > snapDrop)
            {
                Reset();
                return 0f;
            }
            // Only a grounded-to-grounded drop above the minimum starts a new correction;
            // otherwise the active one keeps decaying.
            if (!groundedBothTicks || drop <= minDrop)
            {
                return previous;
            }
            previous += drop;
            if (previous > snapDrop)
            {
                previous = snapDrop;
            }
            Height = previous;
            Age = 0f;
            return previous;
        }
    }

    /// <summary>Head bob displacement: sideways and vertical metres plus roll.</summary>
    public struct HeadBobPose
    {
        public float Lateral;
        public float Vertical;
        public float RollDegrees;

        public static readonly HeadBobPose Zero;

        public static HeadBobPose Lerp(HeadBobPose a, HeadBobPose b, float t)
        {
            t = CameraFeel.Clamp01(t);
            return new HeadBobPose
            {
                Lateral = a.Lateral + (b.Lateral - a.Lateral) * t,
                Vertical = a.Vertical + (b.Vertical - a.Vertical) * t,
                RollDegrees = a.RollDegrees + (b.RollDegrees - a.RollDegrees) * t,
            };
        }

        /// <summary>The pose as a world offset, the lateral part along the view's right for the given yaw.</summary>
        public UnityEngine.Vector3 WorldOffset(float yawDegrees)
        {
            double yaw = yawDegrees * (Math.PI / 180.0);
            float rightX = (float)Math.Cos(yaw);
            float rightZ = -(float)Math.Sin(yaw);
            return new UnityEngine.Vector3(rightX * Lateral, Vertical, rightZ * Lateral);
        }
    }

    /// <summary>
    /// Presentation-only stride cadence and its damped amounts, driven by distance walked
    /// rather than elapsed time. <see cref="Phase"/> counts footfalls; <see cref="StrideMetres"/>
    /// is the distance walked since the last footfall, <see cref="OtherFoot"/> which foot is
    /// planted next and <see cref="StrideLength"/> the stride that distance is measured in.
    /// Never serialised.
    /// </summary>
    public struct HeadBob
    {
        /// <summary>Landings at or above this impact speed restart the stride.</summary>
        public const float LandingResetSpeed = 1.5f;

        /// <summary>Whole footfalls since the phase began: its integer is the footfall count.</summary>
        public float Phase;

        /// <summary>Damped, ground-only effective bob strength.</summary>
        public float Amount;

        /// <summary>Damped vertical amplitude (metres) for the current gait.</summary>
        public float Gait;

        /// <summary>Damped sprint blend: the roll eases in and out with the gait rather than snapping.</summary>
        public float Sprint;

        /// <summary>Distance walked since the last footfall.</summary>
        public float StrideMetres;

        /// <summary>Which foot is planted next: a flip per footfall is the alternation.</summary>
        public bool OtherFoot;

        /// <summary>The stride length StrideMetres is measured in.</summary>
        public float StrideLength;

        bool _wasGrounded;

        const float MaxShare = 0.9999f;

        public float FootPhase
        {
            get
            {
                float stride = System.Math.Max(0.1f, StrideLength > 0f ? StrideLength : 1.9f);
                float share = StrideMetres / stride;
                if (share > MaxShare)
                {
                    share = MaxShare;
                }
                return (OtherFoot ? 1f : 0f) + share;
            }
        }

        /// <summary>Fresh stance: zero level, default stride, and the first foot planted.</summary>
        public void Reset()
        {
            Phase = 0f;
            Amount = 0f;
            Gait = 0f;
            Sprint = 0f;
            StrideMetres = 0f;
            OtherFoot = false;
            StrideLength = 1.9f;
            _wasGrounded = true;
        }

        /// <summary>The vertical bob amplitude for the stance: sprint, crouch or walk.</summary>
        public static float GaitMetres(bool sprinting, bool crouched)
        {
            if (sprinting)
            {
                return CameraMotionTuning.BobSprintMetres;
            }
            return crouched ? CameraMotionTuning.BobCrouchMetres : CameraMotionTuning.BobWalkMetres;
        }

        /// <summary>
        /// Advance one render tick. Walking on the ground banks distance towards the next
        /// footfall; airborne caps the banked distance; a hard landing restarts the stride;
        /// a ladder counts as airborne for the next landing.
        /// </summary>
        public void Tick(float flatSpeed, bool grounded, bool sprinting, bool crouched, float dt,
            float impactSpeed = System.Single.MaxValue, bool onLadder = false)
        {
            float fade = System.Math.Max(0.001f, CameraMotionTuning.BobFadeSeconds);
            float max = System.Math.Max(0f, CameraMotionTuning.BobMaxSpeedScale);
            bool walking = grounded && !onLadder && flatSpeed >= 0.8f;
            float stride = Viewmodel.BobStride(sprinting, crouched);
            if (onLadder)
            {
                _wasGrounded = false;
            }
            else
            {
                if (grounded && !_wasGrounded && impactSpeed >= LandingResetSpeed)
                {
                    StrideMetres = 0f;
                }
                _wasGrounded = grounded;

                if (!grounded)
                {
                    StrideMetres = System.Math.Min(StrideMetres, 1.14f);
                }
                else if (walking)
                {
                    StrideMetres += flatSpeed * dt;
                    if (StrideMetres >= stride)
                    {
                        StrideMetres -= stride;
                        OtherFoot = !OtherFoot;
                    }
                }
            }
            StrideLength = stride;

            bool gaitLocked = Amount <= 0f;
            float amountTarget = 0f;
            if (walking)
            {
                amountTarget = System.Math.Min(max, flatSpeed / System.Math.Max(0.1f, CameraMotionTuning.BobReferenceSpeed));
            }
            Amount = CameraMotion.MoveTowards(Amount, amountTarget, System.Math.Max(1f, max) * dt / fade);

            float gaitTarget = GaitMetres(sprinting, crouched);
            float sprintTarget = sprinting ? 1f : 0f;
            if (gaitLocked)
            {
                // No bob was showing: start straight at the current stance's gait and roll.
                Gait = gaitTarget;
                Sprint = sprintTarget;
            }
            else
            {
                float maxGait = System.Math.Max(CameraMotionTuning.BobSprintMetres, System.Math.Max(CameraMotionTuning.BobWalkMetres, CameraMotionTuning.BobCrouchMetres));
                Gait = CameraMotion.MoveTowards(Gait, gaitTarget, maxGait * dt / fade);
                Sprint = CameraMotion.MoveTowards(Sprint, sprintTarget, dt / fade);
            }

            float target = FootPhase;
            if (gaitLocked || Amount <= 0f)
            {
                Phase = target;
                return;
            }
            if (walking)
            {
                // The walked fraction of a stride this tick, nudged towards the foot phase
                // by at most BobPhaseLock of it.
                float advanced = flatSpeed * dt / System.Math.Max(0.1f, stride);
                float expected = Phase + advanced;
                float error = target - expected;
                error -= (float)System.Math.Floor(error + 0.5f);
                float maxCorrection = System.Math.Max(0f, CameraMotionTuning.BobPhaseLock) * advanced;
                if (error > maxCorrection)
                {
                    error = maxCorrection;
                }
                else if (error < -maxCorrection)
                {
                    error = -maxCorrection;
                }
                Phase = Viewmodel.AdvanceBobSteps(Phase, (advanced + error) * stride, stride);
            }
        }

        /// <summary>
        /// The damped displacement, faded out while aiming down sights and scaled by the
        /// shake setting. Zero when head bob is disabled.
        /// </summary>
        public HeadBobPose Pose(float ads, float shakeScale)
        {
            if (!CameraMotionTuning.HeadBob)
            {
                return HeadBobPose.Zero;
            }
            float effective = Amount * (1f - CameraFeel.SmoothStep01(ads)) * CameraFeel.ShakeScale(shakeScale);
            if (effective <= 0f)
            {
                return HeadBobPose.Zero;
            }
            float lateral = CameraMotion.BobLateralShape(Phase);
            return new HeadBobPose
            {
                Vertical = Gait * effective * CameraMotion.BobVerticalShape(Phase),
                Lateral = CameraMotionTuning.BobLateralMetres * effective * lateral,
                // The sprint roll follows the sideways sway.
                RollDegrees = -CameraMotionTuning.BobSprintRollDegrees * Sprint * effective * lateral,
            };
        }
    }
}
