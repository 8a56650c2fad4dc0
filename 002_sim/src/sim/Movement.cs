/*
 * Advances one combatant's body by one tick. The view comes first, then sprint and crouch, then a
 * wish velocity built from the held weapon's speed. Then either the ladder rules or ground and air
 * acceleration, jump and gravity set the velocity, and the move is resolved against the
 * CollisionWorld. Update reads sim.Dt, sim.Time and sim.Tick and writes everything back to the
 * CombatantState, so next tick's Grounded, CrouchBlend, OnLadder and LadderExitTick depend on this
 * one.
 */
using System;
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>
    /// Body movement for one tick: view, crouch, sprint, walking acceleration, jumping, gravity, ladders,
    /// and collision with the map through <see cref="CollisionWorld"/>. Speeds come from the held weapon
    /// (<see cref="WeaponDef.MoveSpeed"/>), scaled by aiming, sprint and crouch.
    /// </summary>
    public static class Movement
    {
        /// <summary>Take-off speed that reaches <see cref="GameConfig.JumpHeight"/> under gravity.</summary>
        public static float JumpVelocity(GameConfig cfg) => MathF.Sqrt(2f * cfg.Gravity * cfg.JumpHeight);

        /// <summary>
        /// The order of the steps matters: crouch reads the Sprinting flag set just above it, and
        /// the target speed uses the CrouchBlend already moved this tick.
        /// </summary>
        public static void Update(Sim sim, CombatantState s, in InputCommand cmd)
        {
            GameConfig cfg = sim.Config;
            CollisionWorld world = sim.World;
            float dt = sim.Dt;
            float now = sim.Time;

            // ---- view ----
            s.PrevYaw = s.Yaw;
            s.PrevPitch = s.Pitch;
            // Yaw is wrapped and pitch is clamped to ±MaxPitch, whatever the command sends.
            s.Yaw = SimMath.WrapAngle(cmd.Yaw);
            s.Pitch = SimMath.Clamp(cmd.Pitch, -cfg.MaxPitch, cfg.MaxPitch);

            float mx = cmd.MoveX, mz = cmd.MoveZ;
            float len = MathF.Sqrt(mx * mx + mz * mz);
            // Diagonal input is capped at length 1, so it is no faster than straight input: (1,1)
            // has len 1.414 and becomes (0.707,0.707). Smaller analog inputs are left as they are.
            if (len > 1f) { mx /= len; mz /= len; len = 1f; }

            // ---- sprint: forward, on the ground, not aiming, not blinded ----
            bool wantSprint = cmd.IsHeld(Buttons.Sprint) && mz > 0.1f && s.Grounded && !s.OnLadder
                              && !cmd.IsHeld(Buttons.Ads) && s.FlashLevel(sim.Tick) < cfg.FlashSprintLockLevel
                              && s.Phase != WeaponPhase.Reloading && s.Phase != WeaponPhase.Throwing
                              && s.CookStart < 0f;
            // SprintEndTime is written only on the tick a sprint stops; it keeps that value until
            // the next sprint ends.
            if (s.Sprinting && !wantSprint) s.SprintEndTime = now;
            s.Sprinting = wantSprint;

            // ---- crouch: a sprint stands the body up; standing needs headroom ----
            bool crouchHeld = cmd.IsHeld(Buttons.Crouch);
            s.SprintOverCrouch = s.Sprinting && crouchHeld;
            bool wantCrouch = crouchHeld && !s.Sprinting;
            // A body that is even partly crouched stays crouching, sprint or not, while there is
            // no room to stand.
            if (!wantCrouch && s.CrouchBlend > 0f && !world.HasHeadroom(s.Position, cfg.Radius, cfg.StandHeight, cfg.StepOffset))
                wantCrouch = true;
            s.SprintStoodUp = s.Sprinting && s.CrouchBlend > 0f;
            // Fraction of a full crouch per tick: with dt 1/64 and a 0.25 s transition it is
            // 0.0625, so 16 ticks. A zero transition time snaps at once.
            float crouchRate = cfg.CrouchTransitionTime > 0f ? dt / cfg.CrouchTransitionTime : 1f;
            s.CrouchBlend = SimMath.MoveTowards(s.CrouchBlend, wantCrouch ? 1f : 0f, crouchRate);

            // ---- target speed ----
            WeaponDef w = s.Def(cfg, s.CurrentSlot);
            float speed = w.MoveSpeed;
            // Lerps the multiplier from 1 to AdsMoveMult by AdsBlend: with AdsMoveMult 0.6 and
            // blend 0.5 the speed is scaled by 0.8. Crouch uses the same form at 344.
            speed *= 1f + (w.AdsMoveMult - 1f) * s.AdsBlend;
            if (s.Sprinting) speed *= cfg.SprintMult;
            speed *= 1f + (cfg.CrouchMult - 1f) * s.CrouchBlend;
            Vector3 wish = SimMath.RotateY(new Vector3(mx, 0f, mz), s.Yaw) * speed;

            Vector3 v = s.Velocity;

            // ---- ladder: forward input climbs, jump lets go ----
            bool ladder = world.OverlapsLadder(s.Position, cfg.Radius, out Box ladderBox)
                          && sim.Tick - s.LadderExitTick > (int)(cfg.TickRate * 0.25f);
            if (ladder && cmd.WasPressed(Buttons.Jump))
            {
                // Push-off is horizontal, away from the ladder box's center. SafeNormalize covers
                // the case of standing on the center.
                Vector3 away = SimMath.SafeNormalize(SimMath.Flat(s.Position - ladderBox.Center));
                v = away * cfg.LadderExitPush;
                s.LadderExitTick = sim.Tick;
                ladder = false;
            }
            else if (ladder)
            {
                // On a ladder, horizontal wish is halved, forward input drives the climb rate, and
                // gravity and acceleration are skipped.
                v = new Vector3(wish.X * 0.5f, mz * cfg.LadderClimbSpeed, wish.Z * 0.5f);
            }
            s.OnLadder = ladder;

            if (!ladder)
            {
                // ---- horizontal acceleration ----
                Vector3 flat = SimMath.Flat(v);
                float accel;
                if (s.Grounded) accel = len > 0f ? (s.Sprinting ? cfg.SprintAccel : cfg.GroundAccel) : cfg.GroundDecel;
                else accel = cfg.AirAccel;
                // In the air with no input the horizontal velocity is kept as it is. With input it
                // moves toward the wish at AirAccel.
                if (!s.Grounded && len <= 0f) flat = SimMath.Flat(v);     // air keeps its momentum
                else flat = SimMath.MoveTowards(flat, wish, accel * dt);
                v = new Vector3(flat.X, v.Y, flat.Z);

                // ---- jump and gravity ----
                if (s.Grounded && cmd.WasPressed(Buttons.Jump))
                {
                    // Take-off speed is sqrt(2·g·h): gravity 20 and height 1.2 give about 6.93.
                    v.Y = JumpVelocity(cfg);
                    s.Grounded = false;
                }
                else if (!s.Grounded)
                {
                    // Falling speed grows by Gravity·dt each tick and stops at TerminalVelocity.
                    v.Y = MathF.Max(v.Y - cfg.Gravity * dt, -cfg.TerminalVelocity);
                }
                else if (v.Y < 0f) v.Y = 0f;
            }

            // ---- move and collide ----
            Vector3 from = s.Position;
            Vector3 feet = from + v * dt;
            float height = s.Height(cfg);
            // ResolveBody adjusts feet in place; the last argument is true for a grounded or
            // climbing body.
            var res = world.ResolveBody(ref feet, from, cfg.Radius, height, cfg.StepOffset, s.Grounded || ladder);
            if (res.HitCeiling && v.Y > 0f) v.Y = 0f;
            if (res.HitWall && dt > 0f)
            {
                // After a wall hit, horizontal velocity becomes the displacement actually
                // achieved, so the body doesn't keep building speed into the wall. The dt check
                // guards the division.
                Vector3 moved = (feet - from) / dt;
                v = new Vector3(moved.X, v.Y, moved.Z);
            }

            bool wasGrounded = s.Grounded;
            // Only a body that isn't rising can land, so the tick a jump starts doesn't ground it
            // again.
            bool grounded = v.Y <= 0f && world.IsGrounded(feet, cfg.Radius, height);
            // walking off a step keeps the feet on the ground below, within the step height
            if (!grounded && wasGrounded && v.Y <= 0f && !ladder
                && world.SnapToGround(ref feet, cfg.Radius, height, cfg.StepOffset))
                grounded = true;
            if (grounded)
            {
                world.SnapToGround(ref feet, cfg.Radius, height, cfg.StepOffset);    // rest on the surface, not above it
                if (v.Y < 0f) v.Y = 0f;
            }
            // Downward velocity is zeroed when the body was pushed up, so it doesn't keep
            // accumulating.
            if (res.PushedUp && v.Y < 0f) v.Y = 0f;

            s.Position = feet;
            s.Velocity = v;
            // A ladder counts as grounded; that feeds next tick's ResolveBody flag and the ground
            // acceleration choice.
            s.Grounded = grounded || ladder;
            s.LastHeld = cmd.Held;
        }
    }
}
