using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// Viewmodel motion tuning: the strafe and move inertia, the jump, crouch and mantle kicks, the
    /// crouch pose and the airborne pose, plus the ADS raise arc, settle and breath. Every field is a
    /// plain number tunable live, and every field defaults to the shipped value. A distance in metres,
    /// an angle in degrees, a speed in metres per second, a spring in its own rate units.
    [System.Serializable]
    public struct ViewmodelMotionTuning
    {
        // ---- Strafe and move inertia -----------------------------------------------------------

        [Header("Strafe and move inertia (MV3)")]
        [Tooltip("Degrees the gun rolls toward a full-speed strafe (the top leans the way you move). 3 per the design. Range 0..8.")]
        public float StrafeRollDegrees;
        [Tooltip("Metres the gun lags sideways against a full-speed strafe. 0.010 per the design. Range 0..0.03.")]
        public float StrafeLagMetres;
        [Tooltip("Metres moving forward pulls the gun back toward the eye at full speed. 0.006 per the design. Range 0..0.02.")]
        public float ForwardPullMetres;
        [Tooltip("Metres backpedalling pushes the gun out, away from the eye, at full speed. 0.004 per the design. Range 0..0.02.")]
        public float BackpedalPushMetres;
        [Tooltip("Flat speed (m/s) that counts as full inertia: the AK's run, the same reference the bob uses. Range 2..8.")]
        public float InertiaReferenceSpeed;
        [Tooltip("Cap on speed / reference, so a knife sprint (7.7 m/s) leans a little further than a run but not 1.7x. 1.3 per the design. Range 1..2.")]
        public float InertiaMaxRatio;
        [Tooltip("Spring stiffness chasing the inertia target. 70 per the design: 50 % of a step in 0.2 s, 90 % in 0.44 s (about 220 with damping 30 for a 0.25 s settle). Range 20..200.")]
        public float InertiaStiffness;
        [Tooltip("Spring damping on the inertia. 16 is near critical at 70 (zeta 0.96). Range 4..40.")]
        public float InertiaDamping;
        [Tooltip("Share of the inertia left while sprinting: the sprint pose already dominates. 0.5 per the design. Range 0..1.")]
        public float InertiaSprintScale;
        [Tooltip("Share of the inertia, the jump, crouch and mantle kicks and the airborne pose left fully aimed, times k x steadiness on a reflex optic. 0.10 per the design. Range 0..1.")]
        public float InertiaAdsScale;

        // ---- Jump, crouch and mantle kicks -----------------------------------------------------

        [Header("Jump, crouch and mantle (MV3)")]
        [Tooltip("Metres (signed, + up) the take-off kicks the gun: negative, it lags the lift. -0.018 per the design. Range -0.05..0.")]
        public float JumpKickY;
        [Tooltip("A take-off is grounded to airborne with vertical speed above this share of the jump speed, so walking off a ledge never kicks. 0.5 per the design. Range 0.1..0.9.")]
        public float JumpTakeOffShare;
        [Tooltip("Metres (signed, + up) the gun sits while airborne. -0.010 per the design. Range -0.03..0.")]
        public float AirborneY;
        [Tooltip("Degrees the muzzle tips DOWN while airborne. 2.5 per the design (its 'pitch -2.5'). Range 0..6.")]
        public float AirborneMuzzleDownDegrees;
        [Tooltip("Seconds to ease into (and back out of) the airborne pose. 0.15 per the design. Range 0.05..0.5.")]
        public float AirborneEaseSeconds;
        [Tooltip("Metres (signed, + up) the gun is kicked when a crouch starts. -0.012 per the design. Range -0.04..0.")]
        public float CrouchKickY;
        [Tooltip("Metres (signed, + up) the gun is kicked when standing up starts. +0.008 per the design. Range 0..0.03.")]
        public float StandKickY;
        [Tooltip("Metres (signed, + up) the gun sits lower while crouched, on SmoothStep(CrouchBlend), none aimed. -0.006 per the design. Range -0.02..0.")]
        public float CrouchPoseY;
        [Tooltip("Degrees of roll while crouched (Unity Z: negative leans the top right), on SmoothStep(CrouchBlend), none aimed. -2.5 per the design. Range -6..6.")]
        public float CrouchRollDegrees;
        [Tooltip("Metres (signed, + up) an airborne step-up (a mantle onto a ledge) kicks the gun: the hands planting. -0.02 per the design. Range -0.05..0.")]
        public float MantleKickY;
        [Tooltip("An airborne tick whose rise beats its velocity by more than this many metres is a mantle (the camera's StepExcess test). 0.15 per the design. Range 0.05..0.5.")]
        public float MantleMinExcess;
        [Tooltip("Spring stiffness of the jump, crouch and mantle kicks: the landing spring's 160, so every vertical knock settles alike. Range 60..600.")]
        public float KickStiffness;
        [Tooltip("Spring damping of the kicks: the landing spring's 20 (zeta 0.79, one small rebound). Range 5..60.")]
        public float KickDamping;

        // ---- ADS raise arc, settle and breath ---------------------------------------------------

        [Header("Raise arc, settle and breath (ADS-VM2)")]
        [Tooltip("Degrees of roll at the middle of a raise on a rifle, the AWP and the M870 (Unity Z: negative leans the top right). -5 per the design. Range -10..10.")]
        public float RaiseArcRollRifleDegrees;
        [Tooltip("The same on an SMG. -4 per the design. Range -10..10.")]
        public float RaiseArcRollSmgDegrees;
        [Tooltip("The same on a pistol. -3 per the design. Range -10..10.")]
        public float RaiseArcRollPistolDegrees;
        [Tooltip("Metres (signed, + up) the gun dips at the middle of a raise. -0.008 per the design. Range -0.02..0.")]
        public float RaiseArcY;
        [Tooltip("Metres (signed, + right) the gun swings outward at the middle of a raise. +0.005 per the design. Range -0.02..0.02.")]
        public float RaiseArcX;
        [Tooltip("Share of the arc the aim-OUT runs (the drop is quicker and plainer). 0.6 per the design. Range 0..1.")]
        public float RaiseArcOutScale;
        [Tooltip("Seconds for the arc's in/out share to cross over when a raise is reversed half way, so the gun never jumps. Range 0.01..0.2.")]
        public float RaiseArcCrossSeconds;
        [Tooltip("Metres (signed, + forward) the arrival settle peaks at: negative, the gun seats toward the eye as the sights arrive. -0.002 per the design. Range -0.006..0.")]
        public float SettleZ;
        [Tooltip("Settle spring stiffness. 900 per the design. Range 200..3000.")]
        public float SettleStiffness;
        [Tooltip("Settle spring damping. 60 per the design: zeta 1.0 at 900. Range 10..150.")]
        public float SettleDamping;
        [Tooltip("The settle kicks once when the render ADS blend rises through this. 0.97 per the design. Range 0.8..0.999.")]
        public float SettleArriveAds;
        [Tooltip("The settle re-arms once the blend has dropped below this, so a jittering blend near the top never kicks twice. Range 0.5..0.97.")]
        public float SettleRearmAds;
        [Tooltip("Breaths a second: one vertical cycle every 3.6 s, the side sway at half the rate. 0.28 per the design. Range 0.1..0.6.")]
        public float BreathHz;
        [Tooltip("Metres of vertical breath at the hip. 0.0015 per the design. Range 0..0.005.")]
        public float BreathY;
        [Tooltip("Metres of sideways breath at the hip. 0.0010 per the design. Range 0..0.005.")]
        public float BreathX;
        [Tooltip("Degrees the muzzle rises and falls with the breath at the hip. 0.20 per the design. Range 0..1.")]
        public float BreathPitchDegrees;
        [Tooltip("Share of the breath left fully aimed on iron sights. 0.10 per the design (about 1 px). A reflex optic multiplies it by its k x steadiness (k x 0.15), sub-pixel. Range 0..1.")]
        public float BreathAdsScale;
        [Tooltip("Share of the breath left fully crouched. 0.7 per the design. Range 0..1.")]
        public float BreathCrouchScale;

        /// The shipped default of every setting above.
        public const float DefaultStrafeRollDegrees = 3f;
        public const float DefaultStrafeLagMetres = 0.010f;
        public const float DefaultForwardPullMetres = 0.006f;
        public const float DefaultBackpedalPushMetres = 0.004f;
        public const float DefaultInertiaReferenceSpeed = 4.6f;
        public const float DefaultInertiaMaxRatio = 1.3f;
        public const float DefaultInertiaStiffness = 70f;
        public const float DefaultInertiaDamping = 16f;
        public const float DefaultInertiaSprintScale = 0.5f;
        public const float DefaultInertiaAdsScale = 0.1f;
        public const float DefaultJumpKickY = -0.018f;
        public const float DefaultJumpTakeOffShare = 0.5f;
        public const float DefaultAirborneY = -0.010f;
        public const float DefaultAirborneMuzzleDownDegrees = 2.5f;
        public const float DefaultAirborneEaseSeconds = 0.15f;
        public const float DefaultCrouchKickY = -0.012f;
        public const float DefaultStandKickY = 0.008f;
        public const float DefaultCrouchPoseY = -0.006f;
        public const float DefaultCrouchRollDegrees = -2.5f;
        public const float DefaultMantleKickY = -0.02f;
        public const float DefaultMantleMinExcess = 0.15f;
        public const float DefaultKickStiffness = 160f;
        public const float DefaultKickDamping = 20f;
        public const float DefaultRaiseArcRollRifleDegrees = -5f;
        public const float DefaultRaiseArcRollSmgDegrees = -4f;
        public const float DefaultRaiseArcRollPistolDegrees = -3f;
        public const float DefaultRaiseArcY = -0.008f;
        public const float DefaultRaiseArcX = 0.005f;
        public const float DefaultRaiseArcOutScale = 0.6f;
        public const float DefaultRaiseArcCrossSeconds = 0.06f;
        public const float DefaultSettleZ = -0.002f;
        public const float DefaultSettleStiffness = 900f;
        public const float DefaultSettleDamping = 60f;
        public const float DefaultSettleArriveAds = 0.97f;
        public const float DefaultSettleRearmAds = 0.9f;
        public const float DefaultBreathHz = 0.28f;
        public const float DefaultBreathY = 0.0015f;
        public const float DefaultBreathX = 0.001f;
        public const float DefaultBreathPitchDegrees = 0.2f;
        public const float DefaultBreathAdsScale = 0.1f;
        public const float DefaultBreathCrouchScale = 0.7f;

        /// The shipped defaults, in one struct.
        public static ViewmodelMotionTuning Default => new ViewmodelMotionTuning
        {
            StrafeRollDegrees = DefaultStrafeRollDegrees,
            StrafeLagMetres = DefaultStrafeLagMetres,
            ForwardPullMetres = DefaultForwardPullMetres,
            BackpedalPushMetres = DefaultBackpedalPushMetres,
            InertiaReferenceSpeed = DefaultInertiaReferenceSpeed,
            InertiaMaxRatio = DefaultInertiaMaxRatio,
            InertiaStiffness = DefaultInertiaStiffness,
            InertiaDamping = DefaultInertiaDamping,
            InertiaSprintScale = DefaultInertiaSprintScale,
            InertiaAdsScale = DefaultInertiaAdsScale,
            JumpKickY = DefaultJumpKickY,
            JumpTakeOffShare = DefaultJumpTakeOffShare,
            AirborneY = DefaultAirborneY,
            AirborneMuzzleDownDegrees = DefaultAirborneMuzzleDownDegrees,
            AirborneEaseSeconds = DefaultAirborneEaseSeconds,
            CrouchKickY = DefaultCrouchKickY,
            StandKickY = DefaultStandKickY,
            CrouchPoseY = DefaultCrouchPoseY,
            CrouchRollDegrees = DefaultCrouchRollDegrees,
            MantleKickY = DefaultMantleKickY,
            MantleMinExcess = DefaultMantleMinExcess,
            KickStiffness = DefaultKickStiffness,
            KickDamping = DefaultKickDamping,
            RaiseArcRollRifleDegrees = DefaultRaiseArcRollRifleDegrees,
            RaiseArcRollSmgDegrees = DefaultRaiseArcRollSmgDegrees,
            RaiseArcRollPistolDegrees = DefaultRaiseArcRollPistolDegrees,
            RaiseArcY = DefaultRaiseArcY,
            RaiseArcX = DefaultRaiseArcX,
            RaiseArcOutScale = DefaultRaiseArcOutScale,
            RaiseArcCrossSeconds = DefaultRaiseArcCrossSeconds,
            SettleZ = DefaultSettleZ,
            SettleStiffness = DefaultSettleStiffness,
            SettleDamping = DefaultSettleDamping,
            SettleArriveAds = DefaultSettleArriveAds,
            SettleRearmAds = DefaultSettleRearmAds,
            BreathHz = DefaultBreathHz,
            BreathY = DefaultBreathY,
            BreathX = DefaultBreathX,
            BreathPitchDegrees = DefaultBreathPitchDegrees,
            BreathAdsScale = DefaultBreathAdsScale,
            BreathCrouchScale = DefaultBreathCrouchScale,
        };
    }

    /// A second-order spring, the inertia's and the settle's follower: one added value x with velocity
    /// v chasing a target, a = k(target - x) - d v, integrated with the EXACT solution of that linear
    /// equation so the response never depends on the frame rate, and so a long stalled frame cannot
    /// blow the spring out.
    public struct MotionSpring
    {
        public float Value;
        public float Velocity;

        /// Advances one dt towards this frame's target.
        public void Step(float target, float stiffness, float damping, float dt)
        {
            if (dt <= 0f)
            {
                return;
            }

            double k = stiffness;
            double c = damping > 0f ? damping : 0f;
            double x0 = Value - target;
            double v0 = Velocity;
            double h = dt;
            double x;
            double v;

            if (k <= 0d)
            {
                // No stiffness: pure decay (the same exact law with the stiffness term dropped).
                double e = System.Math.Exp(-c * h);
                v = v0 * e;
                x = x0 + (c > 1e-9 ? v0 * (1d - e) / c : v0 * h);
            }
            else
            {
                // Exact solution of x'' + c x' + k x = 0, split by the sign of its discriminant.
                const double RepeatedRoot = 1e-6;
                double a = 0.5 * c;
                double disc = a * a - k;
                if (System.Math.Abs(disc) <= RepeatedRoot * k)
                {
                    double e = System.Math.Exp(-a * h);
                    double b = v0 + a * x0;
                    x = (x0 + b * h) * e;
                    v = (v0 - a * b * h) * e;
                }
                else if (disc < 0d)
                {
                    double w = System.Math.Sqrt(-disc);
                    double e = System.Math.Exp(-a * h);
                    double cos = System.Math.Cos(w * h);
                    double sin = System.Math.Sin(w * h);
                    x = e * (x0 * cos + (v0 + a * x0) / w * sin);
                    v = e * (v0 * cos - (a * v0 + k * x0) / w * sin);
                }
                else
                {
                    double root = System.Math.Sqrt(disc);
                    double r1 = -a + root;
                    double r2 = -a - root;
                    double c1 = (v0 - r2 * x0) / (r1 - r2);
                    double c2 = x0 - c1;
                    double e1 = System.Math.Exp(r1 * h);
                    double e2 = System.Math.Exp(r2 * h);
                    x = c1 * e1 + c2 * e2;
                    v = r1 * c1 * e1 + r2 * c2 * e2;
                }
            }

            Value = (float)(target + x);
            Velocity = (float)v;
        }

        /// Adds a one-tick velocity (metres per second) the next Step integrates from.
        public void Kick(float velocity)
        {
            Velocity += velocity;
        }

        /// Rests the spring at zero: respawn and weapon switch.
        public void Reset()
        {
            Value = 0f;
            Velocity = 0f;
        }
    }

    /// The sprint pose's weight. While sprinting it eases toward 1; when a sprint ends on the clock
    /// (a sprint-end stamp at or after the last seen sprinting frame and a positive sprint-out time)
    /// it follows SprintOutWeight's curve, scaled so it continues from where it was; otherwise it
    /// eases back toward 0.
    public struct SprintPoseBlend
    {
        /// Slack, in seconds, on the last-seen-sprinting stamp when judging a sprint-end stamp.
        public const float StampSlack = 0.05f;

        public float Value;
        private float _lastSprintingAt;
        private bool _sawSprinting;
        // In-flight sprint-end clock: the stamp and the sprint-out seconds it was started with, and the
        // scale that makes the curve continue from the value at release. A change of either restarts it.
        private float _clockStamp;
        private float _clockSprintOut;
        private bool _clockActive;
        private float _clockScale;

        /// True while a clocked sprint release is settling the blend; false once the signals hold it.
        public bool OnTheClock => _clockActive;

        /// Advances one render frame. `sprinting` is the sprint flag; `sprintEndTime` is the sprint-end
        /// stamp; `sprintOut` is zero off the clock, which settles on the exponential. `now` is the clock.
        public void Step(bool sprinting, float sprintEndTime, float sprintOut, float now, float dt, float blendTime)
        {
            if (sprinting)
            {
                _sawSprinting = true;
                _lastSprintingAt = now;
                _clockActive = false;
                Value = Mathf.Lerp(Value, 1f, ViewmodelMotion.ExpBlend(dt, blendTime));
                return;
            }

            float sinceEnd = now - sprintEndTime;
            if (_sawSprinting && sprintOut > 0f && sinceEnd >= 0f && sprintEndTime >= _lastSprintingAt - StampSlack)
            {
                if (!_clockActive || sprintEndTime != _clockStamp || sprintOut != _clockSprintOut)
                {
                    _clockActive = true;
                    _clockStamp = sprintEndTime;
                    _clockSprintOut = sprintOut;
                    float onTheLine = ViewmodelMotion.SprintOutWeight(sinceEnd, sprintOut);
                    _clockScale = onTheLine > 1e-4f ? Mathf.Max(0f, Value / onTheLine) : 1f;
                }

                Value = _clockScale * ViewmodelMotion.SprintOutWeight(sinceEnd, sprintOut);
                return;
            }

            _clockActive = false;
            Value = Mathf.Lerp(Value, 0f, ViewmodelMotion.ExpBlend(dt, blendTime));
        }

        /// Rests the blend: respawn and weapon switch start with no history.
        public void Reset()
        {
            Value = 0f;
            _sawSprinting = false;
            _lastSprintingAt = 0f;
            _clockActive = false;
            _clockStamp = 0f;
            _clockSprintOut = 0f;
            _clockScale = 0f;
        }
    }

    /// The viewmodel motion controller's state: the inertia springs, the jump/crouch/mantle kicks and
    /// the airborne pose, the raise arc, the arrival settle and the breath phase, rebuilt every render
    /// frame by Step.
    public struct ViewmodelMotionState
    {
        /// Added local position offset, metres: the sum of the sets below.
        public Vector3 Position;
        /// Added local euler, degrees: the sum of the sets below.
        public Vector3 Euler;

        /// The inertia set, the scaled values.
        public Vector3 InertiaPosition;
        public Vector3 InertiaEuler;
        /// The jump/crouch/mantle/airborne set, the scaled values.
        public Vector3 StancePosition;
        public Vector3 StanceEuler;
        /// The raise-arc set, the scaled values.
        public Vector3 ArcPosition;
        public Vector3 ArcEuler;
        /// The arrival settle set (position only).
        public Vector3 SettlePosition;
        /// The breath set, the damped values.
        public Vector3 BreathPosition;
        public Vector3 BreathEuler;

        /// Counts the jump, crouch and mantle springs' kicks since Reset.
        public int KickCount;
        /// The latest of those kicks.
        public MotionKick LastKick;

        private MotionSpring _right;
        private MotionSpring _forward;
        private MotionSpring _kick;
        private MotionSpring _settle;
        private float _airborne;
        private float _breathTime;
        private float _arcOutness;
        private bool _arcDropping;
        private bool _haveAds;
        private float _lastAds;
        private bool _settleSpent;
        private bool _haveTick;
        private int _lastTick;
        private bool _lastGrounded;
        private bool _lastOnLadder;
        private float _lastFeetY;
        private float _lastVy;
        private float _lastCrouch;
        private int _crouchTrend;

        /// The felt flat velocity's right and forward parts, as the inertia springs hold them.
        public float FeltRight => _right.Value;
        public float FeltForward => _forward.Value;

        /// The airborne factor's eased 0..1.
        public float Airborne => _airborne;

        /// Fresh state: centred, at rest, no edges judged yet.
        public static ViewmodelMotionState Create()
        {
            ViewmodelMotionState state = default;
            state.Reset();
            return state;
        }

        /// Rests everything: respawn and weapon switch start with no history and no kick in flight.
        public void Reset()
        {
            Position = Euler = InertiaPosition = InertiaEuler = Vector3.zero;
            StancePosition = StanceEuler = ArcPosition = ArcEuler = Vector3.zero;
            SettlePosition = BreathPosition = BreathEuler = Vector3.zero;
            KickCount = 0;
            LastKick = MotionKick.None;
            _right.Reset();
            _forward.Reset();
            _kick.Reset();
            _settle.Reset();
            _airborne = 0f;
            _breathTime = 0f;
            _arcOutness = 0f;
            _arcDropping = false;
            _haveAds = false;
            _lastAds = 0f;
            _settleSpent = false;
            _haveTick = false;
            _lastTick = 0;
            _lastGrounded = false;
            _lastOnLadder = false;
            _lastFeetY = 0f;
            _lastVy = 0f;
            _lastCrouch = 0f;
            _crouchTrend = 0;
        }

        /// Advances one render frame. dt is the render delta; the springs step on the exact solution so
        /// the framerate does not change them.
        public void Step(in ViewmodelMotionInput input, in ViewmodelMotionTuning t, float dt)
        {
            if (dt <= 0f)
            {
                return;
            }

            float ads = ViewmodelMotion.SmoothStep01(input.Ads);
            float opticShare = input.OpticK * input.OpticSteady;

            // Edge detection on the simulation ticks, to tell a real jump or a real mantle from a
            // grounding: at most one of each per tick, across every render frame at it.
            JudgeTickEdges(in input, in t);

            // A. Strafe and move inertia.
            float maxRatio = Mathf.Max(0f, t.InertiaMaxRatio);
            float reference = Mathf.Max(0.1f, t.InertiaReferenceSpeed);
            float rightTarget = Mathf.Clamp(input.RightSpeed / reference, -maxRatio, maxRatio);
            float forwardTarget = Mathf.Clamp(input.ForwardSpeed / reference, -maxRatio, maxRatio);
            _right.Step(rightTarget, t.InertiaStiffness, t.InertiaDamping, dt);
            _forward.Step(forwardTarget, t.InertiaStiffness, t.InertiaDamping, dt);

            float inertiaShare = Mathf.Lerp(1f, t.InertiaSprintScale, Mathf.Clamp01(input.SprintWeight))
                * ViewmodelMotion.AimedShare(t.InertiaAdsScale, opticShare, input.Ads);
            ViewmodelMotion.InertiaOffset(_right.Value, _forward.Value, in t, out Vector3 inertiaPosition, out Vector3 inertiaEuler);
            InertiaPosition = inertiaPosition * inertiaShare;
            InertiaEuler = inertiaEuler * inertiaShare;

            // B. The airborne and stance set: take-off kicks through their own spring, the airborne
            //    pose eased on the edges, the crouch pose on the render blend.
            _kick.Step(0f, t.KickStiffness, t.KickDamping, dt);
            bool wantsAir = !input.Grounded && !input.OnLadder;
            _airborne = Mathf.MoveTowards(_airborne, wantsAir ? 1f : 0f, dt / Mathf.Max(0.01f, t.AirborneEaseSeconds));
            float air = ViewmodelMotion.SmoothStep01(_airborne);
            // The crouch pose is the hip stance and fades out as the gun is aimed.
            float crouch = ViewmodelMotion.SmoothStep01(input.CrouchBlend) * (1f - ads);
            float stanceShare = ViewmodelMotion.AimedShare(t.InertiaAdsScale, opticShare, input.Ads);
            StancePosition = new Vector3(0f, (_kick.Value + t.AirborneY * air) * stanceShare + t.CrouchPoseY * crouch, 0f);
            StanceEuler = new Vector3(t.AirborneMuzzleDownDegrees * air * stanceShare, 0f, t.CrouchRollDegrees * crouch);

            // C. The raise arc and the arrival settle.
            if (!_haveAds)
            {
                _haveAds = true;
                _lastAds = input.Ads;
                _settleSpent = input.Ads >= t.SettleRearmAds;
            }

            // The direction is eased through a cross time so a raise reversed at the arc's top never steps:
            // the outness eases from the share it left to the other pole over RaiseArcCrossSeconds.
            if (input.Ads > _lastAds + 1e-5f)
            {
                _arcDropping = false;
            }
            else if (input.Ads < _lastAds - 1e-5f)
            {
                _arcDropping = true;
            }

            _arcOutness = Mathf.MoveTowards(_arcOutness, _arcDropping ? 1f : 0f, dt / Mathf.Max(1e-3f, t.RaiseArcCrossSeconds));
            float out_ = Mathf.Lerp(1f, t.RaiseArcOutScale, _arcOutness);
            ViewmodelMotion.RaiseArc(input.Ads, input.ArcRollDegrees, out_, in t, out Vector3 arcPosition, out Vector3 arcEuler);
            ArcPosition = arcPosition;
            ArcEuler = arcEuler;

            // One settle kick per aim arrival, on the velocity that lands its peak on SettleZ.
            if (!_settleSpent && _lastAds < t.SettleArriveAds && input.Ads >= t.SettleArriveAds)
            {
                _settle.Kick(ViewmodelMotion.KickVelocityForPeak(t.SettleZ, t.SettleStiffness, t.SettleDamping));
                _settleSpent = true;
            }
            else if (_settleSpent && input.Ads < t.SettleRearmAds)
            {
                _settleSpent = false;
            }

            _settle.Step(0f, t.SettleStiffness, t.SettleDamping, dt);
            SettlePosition = new Vector3(0f, 0f, _settle.Value);
            _lastAds = input.Ads;

            // D. The hip breath: the clock wraps on the side sway's full period.
            _breathTime += dt;
            float period = t.BreathHz > 0f ? 2f / t.BreathHz : 0f;
            if (period > 0f && _breathTime >= period)
            {
                _breathTime -= period * Mathf.Floor(_breathTime / period);
            }

            float breathWeight = ViewmodelMotion.BreathScale(input.Ads, input.OpticK, input.OpticSteady, input.BobAmount, input.CrouchBlend, in t);
            ViewmodelMotion.Breath(_breathTime, in t, out Vector3 breathPosition, out Vector3 breathEuler);
            BreathPosition = breathPosition * breathWeight;
            BreathEuler = breathEuler * breathWeight;

            // E. The sum.
            Position = InertiaPosition + StancePosition + ArcPosition + SettlePosition + BreathPosition;
            Euler = InertiaEuler + StanceEuler + ArcEuler + BreathEuler;
        }

        private void JudgeTickEdges(in ViewmodelMotionInput input, in ViewmodelMotionTuning t)
        {
            // A reset, a tick restart or a long gap resyncs instead of firing.
            if (!_haveTick
                || input.Tick < _lastTick
                || input.Tick - _lastTick > ViewmodelMotion.MaxEdgeTickGap)
            {
                Resync(in input);
                return;
            }

            int ticks = input.Tick - _lastTick;
            if (ticks == 0)
            {
                // New render frame inside the same simulation tick: the edge was judged once already.
                return;
            }

            // Take-off: grounded to airborne with a real vertical speed (walking off a ledge never kicks).
            if (_lastGrounded && !_lastOnLadder && !input.Grounded && !input.OnLadder
                && input.VerticalSpeed > t.JumpTakeOffShare * input.JumpSpeed)
            {
                Knock(MotionKick.Jump, t.JumpKickY, in t);
            }

            // Step-up: airborne whose rise beats its velocity by more than the camera's StepExcess,
            // below MantleMaxRise (a mantle, never a long drop or a jump's own arc).
            if (!_lastGrounded && !_lastOnLadder && !input.OnLadder)
            {
                float rise = input.FeetY - _lastFeetY;
                float climbMax = Mathf.Max(0f, Mathf.Max(_lastVy, input.VerticalSpeed)) * input.TickDt * ticks;
                if (rise - climbMax > t.MantleMinExcess && rise < ViewmodelMotion.MantleMaxRise)
                {
                    Knock(MotionKick.Mantle, t.MantleKickY, in t);
                }
            }

            // Crouch or stand on a real signed trend of the crouch blend (+ is crouching down).
            float delta = input.CrouchBlend - _lastCrouch;
            int trend = delta > 1e-4f ? 1 : delta < -1e-4f ? -1 : _crouchTrend;
            if (trend != _crouchTrend && trend != 0)
            {
                Knock(trend > 0 ? MotionKick.Crouch : MotionKick.Stand, trend > 0 ? t.CrouchKickY : t.StandKickY, in t);
            }

            _crouchTrend = trend;
            if (input.CrouchBlend <= 0f || input.CrouchBlend >= 1f)
            {
                // At a stance endpoint a repeat press of the same crouch kicks again.
                _crouchTrend = 0;
            }

            Remember(in input);
        }

        private void Knock(MotionKick kind, float metres, in ViewmodelMotionTuning t)
        {
            _kick.Kick(ViewmodelMotion.KickVelocityForPeak(metres, t.KickStiffness, t.KickDamping));
            KickCount++;
            LastKick = kind;
        }

        private void Resync(in ViewmodelMotionInput input)
        {
            _haveTick = true;
            _crouchTrend = 0;
            Remember(in input);
        }

        private void Remember(in ViewmodelMotionInput input)
        {
            _lastTick = input.Tick;
            _lastGrounded = input.Grounded;
            _lastOnLadder = input.OnLadder;
            _lastFeetY = input.FeetY;
            _lastVy = input.VerticalSpeed;
            _lastCrouch = input.CrouchBlend;
        }
    }

    /// The viewmodel motion shapes: the inertia lean, the jump/crouch/mantle/airborne stance, and
    /// the raise arc, settle and breath, all in Unity-local units (a distance in metres, an angle in
    /// degrees, a speed in metres per second, a spring in its own rate units), pure functions so they
    /// can be checked without a Unity frame loop.
    public static class ViewmodelMotion
    {
        /// Ticks between two judged frames above which the edge detection resyncs instead of firing.
        public const int MaxEdgeTickGap = 16;

        /// Metres of rise at or above which an airborne step-up is not counted as a mantle.
        public const float MantleMaxRise = 1f;

        /// Puts every live tunable back to its shipped default.
        public static void ResetTuningToDefaults()
        {
            Tuning = ViewmodelMotionTuning.Default;
        }

        /// The sprint pose's weight `sinceEnd` seconds after a sprint ended: 1 at the end, easing on a
        /// SmoothStep to 0 at `sprintOut` seconds; 0 when there is no sprint-out time.
        public static float SprintOutWeight(float sinceEnd, float sprintOut)
        {
            if (sprintOut <= 0f || sinceEnd >= sprintOut)
            {
                return 0f;
            }

            if (sinceEnd <= 0f)
            {
                return 1f;
            }

            return 1f - SmoothStep01(sinceEnd / sprintOut);
        }

        /// What the aim fade does to the motion sets: a SmoothStep on the aim blend, from full at the hip
        /// to the aimed share times the optic's share fully aimed.
        public static float AimedShare(float aimedScale, float opticShare, float ads)
        {
            return Mathf.Lerp(1f, aimedScale * opticShare, SmoothStep01(ads));
        }

        /// The flat velocity in the gun's yaw frame, metres per second: `right` is the component
        /// along the eye's right (+right), `forward` along its forward (+forward).
        public static void LocalFlatVelocity(float vx, float vz, float yawDegrees, out float right, out float forward)
        {
            float k = yawDegrees * Mathf.Deg2Rad;
            float sin = Mathf.Sin(k);
            float cos = Mathf.Cos(k);
            right = vx * cos - vz * sin;   // the yaw-right (cos, -sin) dotted with the flat velocity
            forward = vx * sin + vz * cos; // the yaw-forward (sin, cos) dotted with the flat velocity
        }

        /// The inertia offset for the felt velocity: strafing right lags the gun left and rolls
        /// the top to the right, forward movement pulls the gun in (toward the eye), backpedalling
        /// pushes it out.
        public static void InertiaOffset(float feltRight, float feltForward, in ViewmodelMotionTuning t, out Vector3 position, out Vector3 euler)
        {
            float forwardTerm = feltForward >= 0f
                ? -t.ForwardPullMetres * feltForward
                : -t.BackpedalPushMetres * feltForward;
            position = new Vector3(-t.StrafeLagMetres * feltRight, 0f, forwardTerm);
            euler = new Vector3(0f, 0f, -t.StrafeRollDegrees * feltRight);
        }

        public static float RaiseArcRollFor(WeaponKind kind, in ViewmodelMotionTuning t)
        {
            return kind switch
            {
                WeaponKind.Rifle or WeaponKind.Sniper or WeaponKind.Shotgun => t.RaiseArcRollRifleDegrees,
                WeaponKind.Smg => t.RaiseArcRollSmgDegrees,
                WeaponKind.Pistol => t.RaiseArcRollPistolDegrees,
                _ => 0f,
            };
        }

        /// One peak per aim change, none at rest: sin(π·u), u being the smoothed aim weight's distance
        /// from the nearer end, so it is symmetric about the middle and 0 at both ends. It depends on
        /// the aim weight only, never on the elapsed time, so a reversal never steps.
        public static float RaiseArcBump(float ads)
        {
            float x = SmoothStep01(ads);
            float u = x < 0.5f ? x : 1f - x;
            if (u <= 0f)
            {
                return 0f;
            }

            return Mathf.Sin(Mathf.PI * u);
        }

        /// The raise arc for the aim weight: the move dips aside with a slight roll, scaled by `share`.
        public static void RaiseArc(float ads, float rollDegrees, float share, in ViewmodelMotionTuning t, out Vector3 position, out Vector3 euler)
        {
            float bump = RaiseArcBump(ads) * share;
            position = new Vector3(t.RaiseArcX * bump, t.RaiseArcY * bump, 0f);
            euler = new Vector3(0f, 0f, rollDegrees * bump);
        }

        /// The breath's amplitude at this aim weight: full on the hip, the aimed share fully aimed
        /// (a reflex optic multiplies it by its k x steadiness), reduced as the bob sways the gun,
        /// scaled down while crouched.
        public static float BreathScale(float ads, float opticK, float opticSteady, float bobAmount, float crouchBlend, in ViewmodelMotionTuning t)
        {
            float aimed = AimedShare(t.BreathAdsScale, opticK * opticSteady, ads);
            float gun = 1f - Mathf.Clamp01(bobAmount);
            float stance = Mathf.Lerp(1f, t.BreathCrouchScale, SmoothStep01(crouchBlend));
            return aimed * gun * stance;
        }

        /// The breath at a clock that always advances: vertical a full sine cycle every 1/f seconds
        /// (3.6 s at f 0.28), sideways at half that rate. The caller scales it by BreathScale.
        public static void Breath(float time, in ViewmodelMotionTuning t, out Vector3 position, out Vector3 euler)
        {
            float phase = 2f * Mathf.PI * t.BreathHz * time;
            float vertical = Mathf.Sin(phase);
            float side = Mathf.Sin(phase * 0.5f);
            position = new Vector3(t.BreathX * side, t.BreathY * vertical, 0f);
            euler = new Vector3(-t.BreathPitchDegrees * vertical, 0f, 0f);
        }

        /// The initial velocity whose peak excursion from rest is exactly `metres`: a kick through a
        /// spring with that velocity peaks once at `metres` and settles back to zero.
        public static float KickVelocityForPeak(float metres, float stiffness, float damping)
        {
            float peakPerUnit = PeakPerUnitVelocity(stiffness, damping);
            if (!(peakPerUnit > 1e-9f))
            {
                return 0f;
            }

            return metres / peakPerUnit;
        }

        /// The peak displacement from rest per unit of initial velocity for a kicked spring with
        /// x'' + d·x' + k·x = 0, x(0) = 0, x'(0) = v: the exact transient maximum for every damping
        /// regime.
        public static float PeakPerUnitVelocity(float stiffness, float damping)
        {
            if (stiffness <= 0f)
            {
                return 0f;
            }

            float w = Mathf.Sqrt(stiffness);
            float zeta = Mathf.Max(0f, damping) / (2f * w);
            if (Mathf.Abs(zeta - 1f) < 1e-4f)
            {
                // Critically damped: the maximum of v·t·e^(-w·t).
                return 1f / (w * Mathf.Exp(1f));
            }

            if (zeta < 1f)
            {
                float wd = w * Mathf.Sqrt(1f - zeta * zeta);
                float tp = Mathf.Atan2(wd, zeta * w) / wd;
                return Mathf.Exp(-zeta * w * tp) * Mathf.Sin(wd * tp) / wd;
            }

            // Overdamped: the maximum of (e^(r1·t) - e^(r2·t)) / (r1 - r2).
            float root = Mathf.Sqrt(zeta * zeta - 1f);
            float r1 = -w * (zeta - root);
            float r2 = -w * (zeta + root);
            float tp2 = Mathf.Log(r2 / r1) / (r1 - r2);
            return (Mathf.Exp(r1 * tp2) - Mathf.Exp(r2 * tp2)) / (r1 - r2);
        }

        public static float SmoothStep01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// The render frame's exponential blend factor: 1 - e^(-dt / time), or 1 for a near-zero time.
        public static float ExpBlend(float dt, float time)
        {
            if (time <= 1e-4f)
            {
                return 1f;
            }

            return 1f - Mathf.Exp(-dt / time);
        }

        /// The live tunables, starting at the shipped defaults.
        public static ViewmodelMotionTuning Tuning = ViewmodelMotionTuning.Default;
    }

    /// One key of a recorded viewmodel pose path. T is the clock in seconds, Pos the local position
    /// offset in metres, Euler the local euler in degrees, Action and Mag two recorded amounts that
    /// default to zero.
    public struct PoseKey
    {
        public float T;
        public Vector3 Pos;
        public Vector3 Euler;
        public float Action;
        public float Mag;

        public PoseKey(float t, Vector3 pos, Vector3 euler, float action = 0f, float mag = 0f)
        {
            T = t;
            Pos = pos;
            Euler = euler;
            Action = action;
            Mag = mag;
        }
    }
}
