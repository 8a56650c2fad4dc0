using Solrivio.Sim;
using UnityEngine;
using UnityEngine.Audio;

namespace Solrivio.Game
{
    /// <summary>
    /// One-shot movement foley: steps, landings, jump push-offs and ladder
    /// rungs, played through a foley sink at the body's simulated position.
    /// Remote bodies beyond the cull distance keep their cadence running but
    /// stay silent. See SoundDefs for the levels.
    /// </summary>
    public sealed class FootstepEmitter
    {
        /// <summary>
        /// Remote movement is not played beyond this distance from the ears.
        /// </summary>
        public const float RemoteCullDistance = 30f;
        /// <summary>
        /// Reach of landings and ladder rungs from other bodies.
        /// </summary>
        public const float LandingAndRungDistance = 15f;
        /// <summary>
        /// Gait levels in dB: sprint above walk, crouched creeping well below.
        /// </summary>
        public const float SprintStepDb = 2f;
        public const float WalkStepDb = -2f;
        public const float CrouchStepDb = -12f;
        /// <summary>
        /// Stride lengths: horizontal distance travelled per step for each gait.
        /// </summary>
        public const float WalkStride = 1.9f;
        public const float SprintStride = 2.35f;
        public const float CrouchStride = 1.5f;
        /// <summary>Below this horizontal speed there are no steps (transitions).</summary>
        public const float MinFootstepSpeed = 0.8f;
        /// <summary>
        /// Ladder rung cadence: distance climbed per rung sound.
        /// </summary>
        public const float LadderRungSpacing = 0.6f;
        /// <summary>
        /// Impact speed (m/s) at which a landing becomes the hard thump.
        /// </summary>
        public const float HardLandingSpeed = 8.5f;
        /// <summary>
        /// The jump's push-off step level. Pitched slightly high (1.06) so it
        /// reads as a takeoff and not a second step in the gait.
        /// </summary>
        public const float TakeOffStepDb = -8f;
        public const float TakeOffPitch = 1.06f;
        /// <summary>
        /// The share of the sim's jump speed a body must leave the ground with for
        /// the push-off to play.
        /// </summary>
        public const float TakeOffMinShare = 0.8f;
        /// <summary>Movement knobs the emitter reads at runtime.</summary>
        public static MovementFoley Tuning = MovementFoley.Default;
        /// <summary>Current cadence's phase, in metres stepped.</summary>
        private float _stride;
        /// <summary>Distance climbed since the last rung sound.</summary>
        private float _ladder;
        /// <summary>Whether the body was alive last tick; a rebirth resets the cycle.</summary>
        private bool _wasAlive;
        /// <summary>
        /// Whether the body was grounded as of the last tick.
        /// </summary>
        private bool _wasGrounded = true;
        /// <summary>Vertical speed as of the last tick, the landing's impact speed.</summary>
        private float _lastVerticalSpeed;
        /// <summary>Feet position as of the last tick.</summary>
        private Vector3 _lastFeet;
        private bool _haveLastFeet;
        /// <summary>
        /// Sink that forwards one-shots to the game audio passed to Update.
        /// </summary>
        private readonly AudioSink _audioSink = new AudioSink();

        /// <summary>
        /// Clears the gait cycle and the airborne edge. A body that jumped
        /// right after its footsteps played would otherwise carry the
        /// run-up's walking phase straight into its take-off thud.
        /// </summary>
        public void Rebase()
        {
            _stride = 0f;
            _ladder = 0f;
            _wasGrounded = true;
            _lastVerticalSpeed = 0f;
            _haveLastFeet = false;
        }

        public void Update(CombatantState s, GameConfig cfg, CollisionWorld world, float dt,
            GameAudio audio, bool isLocal, Vector3 ears)
        {
            if (s == null || audio == null)
            {
                return;
            }
            _audioSink.Audio = audio;
            Update(s, cfg, world, dt, _audioSink, isLocal, ears);
        }

        public void Update(CombatantState s, GameConfig cfg, CollisionWorld world, float dt,
            IFoleySink sink, bool isLocal, Vector3 ears)
        {
            if (s == null || sink == null)
            {
                return;
            }
            Vector3 feet = SimConv.ToUnity(s.Position);
            float distanceToEars = isLocal ? 0f : Vector3.Distance(ears, feet);
            bool audible = isLocal || distanceToEars <= RemoteCullDistance;
            if (!_wasAlive && s.Alive)
            {
                _stride = 0f;
                _ladder = 0f;
                _wasGrounded = true;
                _lastVerticalSpeed = 0f;
                _haveLastFeet = false;
            }
            _wasAlive = s.Alive;
            if (!s.Alive)
            {
                return;
            }
            if (s.OnLadder)
            {
                UpdateLadder(s, dt, sink, isLocal, feet, audible);
                // Leaving a ladder mid-air is not a landing to thump.
                _wasGrounded = false;
                _lastVerticalSpeed = s.Velocity.Y;
                _lastFeet = feet;
                _haveLastFeet = true;
                return;
            }
            // Coming off the ground is the jump's own cue. Detected ahead of the landing so
            // the take-off edge is read before the grounded state is updated.
            UpdateTakeOff(s, cfg, world, dt, sink, isLocal, feet, audible);
            UpdateLanding(s, cfg, world, dt, sink, isLocal, feet, audible);
            UpdateSteps(s, world, dt, sink, isLocal, feet, audible);
            _lastVerticalSpeed = s.Velocity.Y;
            _lastFeet = feet;
            _haveLastFeet = true;
        }

        private void UpdateTakeOff(CombatantState s, GameConfig cfg, CollisionWorld world, float dt,
            IFoleySink sink, bool isLocal, Vector3 feet, bool audible)
        {
            if (!_wasGrounded || s.Grounded || !_haveLastFeet || cfg == null || !audible)
            {
                return;
            }
            // The step keys off the surface the feet left, as the gait steps do.
            float takeOff = TakeOffSpeed(s.Velocity.Y, feet.y - _lastFeet.y, cfg.Gravity, dt);
            // Only a launch near the sim's full jump speed plays the push-off.
            if (takeOff < Tuning.TakeOffMinShare * Movement.JumpVelocity(cfg))
            {
                return;
            }
            sink.PlayFoley(SoundDefs.Step(GroundUnder(world, _lastFeet)), isLocal, feet,
                Tuning.TakeOffStepDb, Tuning.TakeOffPitch, step: false);
        }

        private void UpdateLanding(CombatantState s, GameConfig cfg, CollisionWorld world, float dt,
            IFoleySink sink, bool isLocal, Vector3 feet, bool audible)
        {
            // The landing thud keys off the body's own ground contact.
            bool touchedDown = s.Grounded && !_wasGrounded;
            _wasGrounded = s.Grounded;
            if (!touchedDown || !audible)
            {
                return;
            }
            // A touchdown at low downward speed (a step's own dip, a shallow
            // slope) is not a landing.
            if (-_lastVerticalSpeed < 1.5f)
            {
                return;
            }
            // Impact speed from the last tick's speed and the drop since then.
            float impact = _haveLastFeet && cfg != null
                ? ImpactSpeed(_lastVerticalSpeed, _lastFeet.y - feet.y, cfg.Gravity, dt)
                : -_lastVerticalSpeed;
            float hard = Mathf.Max(0.1f, Tuning.HardLandingSpeed);
            float t = Mathf.Clamp01(impact / hard);
            // A hard landing swaps the thump clip; level and pitch scale with impact.
            SoundId landing = impact >= hard ? SoundId.LandHard : SoundId.LandSoft;
            sink.PlayFoley(landing, isLocal,
                feet, Mathf.Lerp(-10f, 0f, t), Mathf.Lerp(1.08f, 0.92f, t), step: false);
            sink.PlayFoley(SoundDefs.Step(GroundUnder(world, feet)), isLocal, feet,
                Mathf.Lerp(-6f, 2f, t), 0.9f, step: false);
            // A fresh cadence: no step cycle mid-air, and the first is the
            // full stride rather than whatever phase fell out of the fall.
            _stride = 0f;
        }

        /// <summary>
        /// Downward speed at touchdown: the speed carried from the last tick plus
        /// what gravity adds over the drop since, at least the last tick's
        /// downward speed and at most one tick of gravity above it.
        /// </summary>
        public static float ImpactSpeed(float lastVy, float dropSince, float gravity, float dt)
        {
            float above = Mathf.Max(0f, -lastVy);
            float carried = Mathf.Sqrt(Mathf.Max(0f,
                lastVy * lastVy + 2f * gravity * Mathf.Max(0f, dropSince)));
            return Mathf.Max(above,
                Mathf.Min(carried, above + gravity * Mathf.Max(0f, dt)));
        }

        /// <summary>
        /// Upward speed at the push-off: the current speed plus what gravity took
        /// over the rise since the last tick, at most one tick of gravity above
        /// the current upward speed.
        /// </summary>
        public static float TakeOffSpeed(float vy, float riseSince, float gravity, float dt)
        {
            return Mathf.Min(
                Mathf.Sqrt(Mathf.Max(0f, vy * vy + 2f * gravity * riseSince)),
                Mathf.Max(0f, vy) + gravity * Mathf.Max(0f, dt));
        }

        private void UpdateSteps(CombatantState s, CollisionWorld world, float dt,
            IFoleySink sink, bool isLocal, Vector3 feet, bool audible)
        {
            if (!s.Grounded)
            {
                // Walking off a ledge: the next step is the leg leaving the
                // ground, not a moment later.
                _stride = Mathf.Min(_stride, 1.14f);
                return;
            }
            float vx = s.Velocity.X;
            float vz = s.Velocity.Z;
            float speed = Mathf.Sqrt(vx * vx + vz * vz);
            if (speed < MinFootstepSpeed)
            {
                return; // standing, or the few ticks of a stop/start
            }
            _stride += speed * dt;
            float need = s.Sprinting ? SprintStride : s.IsCrouched ? CrouchStride : WalkStride;
            if (_stride < need)
            {
                return;
            }
            _stride -= need;
            // The cadence keeps running silently past the remote cull so its
            // first in-range step lands on a beat.
            if (!audible)
            {
                return;
            }
            float gait = s.Sprinting ? SprintStepDb : s.IsCrouched ? CrouchStepDb : WalkStepDb;
            sink.PlayFoley(SoundDefs.Step(GroundUnder(world, feet)), isLocal, feet, gait,
                Random.Range(0.92f, 1.08f), step: true);
        }

        private void UpdateLadder(CombatantState s, float dt, IFoleySink sink, bool isLocal,
            Vector3 feet, bool audible)
        {
            float spacing = Mathf.Max(0.05f, Tuning.LadderRungSpacing);
            _ladder += Mathf.Abs(s.Velocity.Y) * dt;
            if (_ladder < spacing)
            {
                return;
            }
            _ladder -= spacing;
            if (!audible)
            {
                return;
            }
            sink.PlayFoley(SoundId.LadderRung, isLocal, feet,
                extraDb: -4f, pitch: Random.Range(0.94f, 1.1f), step: false);
        }

        /// <summary>
        /// What is under the feet: Surfaces.At samples a point just below them;
        /// where that finds only Body, the general ground kind is used.
        /// </summary>
        private static SurfaceKind GroundUnder(CollisionWorld world, Vector3 feet)
        {
            Vector3 under = new Vector3(feet.x, feet.y - 0.02f, feet.z);
            SurfaceKind kind = Surfaces.At(world, under);
            if (kind != SurfaceKind.Body)
            {
                return kind;
            }
            return Surfaces.GroundKind;
        }

        /// <summary>Forwards one-shots to the game audio.</summary>
        private sealed class AudioSink : IFoleySink
        {
            public GameAudio Audio;

            public void PlayFoley(SoundId id, bool mine, Vector3 at, float extraDb, float pitch, bool step)
            {
                Audio.PlayFoley(id, mine, at, extraDb, pitch, step);
            }
        }

        /// <summary>Receiver of the emitter's movement one-shots.</summary>
        public interface IFoleySink
        {
            void PlayFoley(SoundId id, bool mine, Vector3 at, float extraDb, float pitch, bool step);
        }
    }
}
