/*
 * Builds a procedural body pose for one character from a BodyAnimInput and writes it into a
 * caller-owned BodyPose. Evaluate first resets the pose and applies the death collapse and burst
 * or the spawn pop. It then sums spine and neck angles from crouch, movement, aim, flinch, air and
 * ladder state, places the feet, and lowers the pelvis to what the legs can reach. It scales the
 * torso toward the head's target height, picks weapon offsets by phase, blends toward the aimed
 * anchor, and solves arms and legs with one shared two-bone solver. Tuning comes from public
 * constants plus the mutable static HitJolt and AdsRaise settings that every call reads.
 */
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    public static class BodyAnimator
    {
        /// <summary>
        /// At full crouch the spine leans 22 degrees and the neck turns back by CrouchNeckReturn of
        /// that, -13.2 degrees, so the head does not tip as far as the torso.
        /// </summary>
        public const float CrouchSpineLean = 22f;
        public const float CrouchNeckReturn = 0.6f;
        /// <summary>
        /// Aim pitch is shared between spine and neck and each share is capped: at pitch 30 the
        /// spine gets -10.5 and the neck -15; at pitch 60 the spine stops at -15 and the neck at
        /// -22.
        /// </summary>
        public const float SpinePitchShare = 0.35f;
        public const float SpinePitchCap = 15f;
        public const float NeckPitchShare = 0.5f;
        public const float NeckPitchCap = 22f;
        public const float YawLagCap = 25f;
        public const float YawLagTime = 0.12f;
        /// <summary>
        /// Stride is 0.2 + 0.095 * speed, clamped to [0.2, 0.7]: speed 4 gives 0.58, and the 0.7
        /// cap is reached near 5.26. CyclesPerMetre uses the same formula.
        /// </summary>
        public const float StrideMin = 0.2f;
        public const float StrideMax = 0.7f;
        public const float StridePerSpeed = 0.095f;
        /// <summary>
        /// Speed at which gaitScale reaches 1, the full weight for hip roll, move lean, foot lift,
        /// leg softness and arm swing.
        /// </summary>
        public const float GaitReferenceSpeed = 4.6f;
        public const float FootLift = 0.12f;
        public const float HeadBobFollow = 0.5f;
        /// <summary>
        /// The head drops by half the pelvis bob, but never by more than this many metres.
        /// </summary>
        public const float HeadBobCap = 0.025f;
        public const float LegSoftness = 0.02f;
        public const float HipRollDegrees = 5f;
        public const float MoveLeanDegrees = 6f;
        public const float StrafeRollDegrees = 5f;
        public const float SprintLeanDegrees = 12f;
        public const float AirTuck = 0.3f;
        public const float LadderStepHeight = 0.34f;
        /// <summary>
        /// Support-hand offset during a reload, scaled by ReloadHand for a recorded pose or by the
        /// dip wave otherwise.
        /// </summary>
        public static readonly Vector3 RigReloadHandReach = new Vector3(0.02f, -0.22f, -0.1f);
        /// <summary>
        /// Mutable and static, so any change reaches every body evaluated afterwards.
        /// </summary>
        public static HitJoltSettings HitJolt = HitJoltSettings.Default();
        public static AdsRaiseSettings AdsRaise = AdsRaiseSettings.Default();
        public const float RigReloadGestureScale = 0.6f;
        /// <summary>
        /// The flinch is a damped sine that runs for FlinchTime, with decay constant FlinchDecay
        /// and period FlinchPeriod. A quarter period in (t = 0.0225) it gives exp(-0.225) ≈ 0.80,
        /// so about 5.6 degrees of pitch and 3.2 of roll.
        /// </summary>
        public const float FlinchTime = 0.35f;
        public const float FlinchDecay = 0.1f;
        public const float FlinchPeriod = 0.09f;
        public const float FlinchPitchDegrees = 7f;
        public const float FlinchRollDegrees = 4f;

        /// <summary>
        /// The death timeline is a collapse lasting CollapseTime, then a burst lasting BurstTime,
        /// so the body is hidden at 2.4 s, which is the value of CorpseLifetime.
        /// </summary>
        public const float CollapseTime = 0.9f;
        public const float BurstTime = 1.5f;
        public const float CorpseLifetime = 2.4f;
        public const float CollapseAngle = 88f;
        /// <summary>
        /// Gravity and bounce factor that Ballistic uses for the burst cubes.
        /// </summary>
        public const float BurstGravity = 16f;
        public const float BurstRestitution = 0.35f;
        public const float BurstSpeedMin = 2f;
        public const float BurstSpeedMax = 4f;
        public const float HeadshotSpeedMult = 1.7f;
        public const float HeadshotUpBoost = 2.5f;
        public const float BurstSpinMin = 180f;
        public const float BurstSpinMax = 720f;
        public const float HeadshotSpinMult = 1.8f;

        /// <summary>
        /// On spawn the root scale eases from 0.55 up to 1 over 0.18 s.
        /// </summary>
        public const float SpawnPopTime = 0.18f;
        public const float SpawnPopScale = 0.55f;

        /// <summary>
        /// Fallback direction for SolveTwoBone when the target sits on the root.
        /// </summary>
        private static readonly Vector3 Down = new Vector3(0f, -1f, 0f);

        public const float HitboxSwingSlack = 0.02f;
        public const float ArmSwingSlack = 0.02f;
        /// <summary>
        /// Largest horizontal offset, in metres, that ClampBoneTilt lets a leg bone's end swing.
        /// </summary>
        public const float LegSwingSlack = 0.03f;
        /// <summary>
        /// Limits the head centre's x and z drift from the body axis.
        /// </summary>
        public const float HeadSlackXZ = 0.05f;
        /// <summary>
        /// Torso scale limits, as multiples of the height scale h.
        /// </summary>
        public const float TorsoScaleMin = 0.85f;
        public const float TorsoScaleMax = 1.3f;

        /// <summary>
        /// Recomputes the whole pose from input alone. The flags, root transform and burst arrays
        /// are reset first, so nothing in pose carries over between calls. Pose arrays must hold at
        /// least BodyRigSpec.CubeCount entries, and enough for every BodyJoint index written.
        /// </summary>
        public static void Evaluate(in BodyAnimInput input, ref BodyPose pose)
        {
            // h multiplies every rest height below, so out-of-range input cannot shrink or stretch
            // the rig past these limits.
            float h = Mathf.Clamp(input.HeightScale, 0.4f, 1.5f);
            float crouch = Mathf.Clamp01(input.Crouch);
            float speed = Mathf.Max(0f, input.Speed);
            float gaitScale = Mathf.Clamp01(speed / GaitReferenceSpeed);
            // Movement fades in over the first 0.4 m/s: speed 0.2 gives moveBlend 0.5.
            float moveBlend = Mathf.Clamp01(speed / 0.4f);
            // Wraps the cycle into [0,1): -0.25 becomes 0.75.
            float phase = Repeat01(input.CyclePhase);

            pose.HeightScale = h;
            pose.Hidden = false;
            pose.RootScale = 1f;
            pose.RootOffset = Vector3.zero;
            pose.RootRotation = Quaternion.identity;
            pose.GunVisible = true;
            pose.VisorPitch = 0f;
            pose.Bursting = false;
            // Burst transforms go back to identity every call and only EvaluateDeathBurst changes
            // them.
            for (int i = 0; i < BodyRigSpec.CubeCount; i++)
            {
                pose.CubeBurstOffset[i] = Vector3.zero;
                pose.CubeBurstRotation[i] = Quaternion.identity;
                pose.CubeBurstScale[i] = 1f;
            }

            float deathProgress = 0f;
            if (!input.Alive)
            {
                float sinceDeath = Mathf.Max(0f, input.TimeSinceDeath);
                // Eased collapse progress: at 0.45 s after death t = 0.5 and progress 0.5, so the
                // body tips 44 degrees and the root lifts 0.07.
                deathProgress = Ease(Mathf.Clamp01(sinceDeath / CollapseTime));
                Vector3 fall = new Vector3(input.DeathFallDir.x, 0f, input.DeathFallDir.z);
                // A fall direction with no horizontal part falls back to +Z, so normalising never
                // divides by zero.
                if (fall.sqrMagnitude < 1e-6f) fall = new Vector3(0f, 0f, 1f);
                fall = fall.normalized;
                // Horizontal axis at right angles to the fall direction (up × fall), so the
                // collapse tips the body within the vertical plane of the fall.
                Vector3 axis = new Vector3(fall.z, 0f, -fall.x);
                pose.RootRotation = Quaternion.AngleAxis(CollapseAngle * deathProgress, axis);
                pose.RootOffset = new Vector3(0f, 0.14f * deathProgress, 0f);

                // The burst starts only once the collapse is done: 1.65 s after death gives burstT
                // 0.5. At burstT 1 (2.4 s) the body is hidden.
                float burstT = Mathf.Clamp01((sinceDeath - CollapseTime) / BurstTime);
                if (burstT > 0f)
                {
                    pose.Bursting = true;
                    EvaluateDeathBurst(input, fall, burstT, ref pose);
                    if (burstT >= 1f)
                    {
                        pose.Hidden = true;
                    }
                }
            }
            else if (input.TimeSinceSpawn < SpawnPopTime)
            {
                // Halfway through the pop (0.09 s) the eased t is 0.5 and the scale 0.775. A
                // negative TimeSinceSpawn clamps to t = 0 and scale 0.55.
                float popT = Ease(Mathf.Clamp01(input.TimeSinceSpawn / Mathf.Max(0.001f, SpawnPopTime)));
                pose.RootScale = Mathf.Lerp(SpawnPopScale, 1f, popT);
            }

            // While collapsing, every gait term fades with the remaining life, so the walk cycle
            // dies out as the body tips.
            float living = 1f - deathProgress;
            if (!input.Alive)
            {
                gaitScale *= living;
                moveBlend *= living;
                speed *= living;
            }

            // Gait geometry — identical for every height.
            float stride = Mathf.Clamp(StrideMin + StridePerSpeed * speed, StrideMin, StrideMax);

            float twoPi = Mathf.PI * 2f;
            float aRight = twoPi * phase;
            // The left leg runs half a cycle behind the right.
            float aLeft = twoPi * (phase + 0.5f);
            // Only the horizontal move direction counts. Its x part drives the strafe roll and its
            // z part the forward lean, and a near-zero input leaves both at zero.
            Vector3 moveFlat = new Vector3(input.MoveDir.x, 0f, input.MoveDir.z);
            if (moveFlat.sqrMagnitude > 1e-6f) moveFlat = moveFlat.normalized;
            else moveFlat = Vector3.zero;

            float rootPitch = 0f;
            float rootYaw = 0f;
            // Hip roll swings once per cycle, up to ±5 degrees at full gait.
            float spineRoll = HipRollDegrees * gaitScale * Mathf.Sin(aRight);
            float crouchLean = CrouchSpineLean * crouch;
            float spineYaw = 0f;
            // At full gait a pure strafe (x = 1) rolls the spine -5 degrees and a pure forward
            // move (z = 1) leans it 6.
            float strafeAmount = -StrafeRollDegrees * moveFlat.x * gaitScale;
            crouchLean += MoveLeanDegrees * moveFlat.z * gaitScale;
            if (input.Sprinting)
            {
                // Sprint lean ramps in between speeds 4 and 6: speed 5 adds 6 degrees.
                crouchLean += SprintLeanDegrees * Mathf.Clamp01((speed - 4f) * 0.5f);
            }
            float neckCrouch = -CrouchSpineLean * CrouchNeckReturn * crouch;
            float neckYawOnly = 0f;
            float pitch = Mathf.Clamp(input.Pitch, -89f, 89f);
            crouchLean += Mathf.Clamp(SpinePitchShare * -pitch, -SpinePitchCap, SpinePitchCap);
            neckCrouch += Mathf.Clamp(NeckPitchShare * -pitch, -NeckPitchCap, NeckPitchCap);

            // The yaw offset is clamped to ±25. The root turns against it and spine plus neck take
            // 60% and 40% back, so the yaw terms cancel along the chain: for 20 the root gets -20,
            // the spine 12 and the neck 8.
            float yaw = Mathf.Clamp(input.AimYawOffset, -YawLagCap, YawLagCap);
            rootYaw -= yaw;
            spineYaw += yaw * 0.6f;
            neckYawOnly += yaw * 0.4f;

            float tHit = input.TimeSinceHit;
            // Only a living body flinches, and only for TimeSinceHit in [0, FlinchTime). A
            // negative value means no hit is running.
            if (input.Alive && tHit >= 0f && tHit < FlinchTime)
            {
                float flinch = Mathf.Exp(-tHit / FlinchDecay) * Mathf.Sin(tHit * twoPi / FlinchPeriod);
                crouchLean += FlinchPitchDegrees * flinch;
                strafeAmount += FlinchRollDegrees * flinch;
                neckCrouch += 3.5f * flinch;
            }

            float airborne = (!input.Grounded && !input.OnLadder) ? 1f : 0f;
            if (airborne > 0f)
            {
                // In the air, rising or slow falling leans the spine forward 8 degrees, falling at
                // 8 m/s or more leans it back 4, and -4 m/s gives 2.
                float fall = Mathf.Clamp01(-input.VerticalSpeed / 8f);
                crouchLean += 8f * (1f - fall) - 4f * fall;
            }
            if (input.OnLadder)
            {
                crouchLean += 6f;
            }

            // Death pulls the lean toward 18 degrees and the neck toward 12 and removes roll. The
            // clamps after it limit the sum of every contribution above.
            crouchLean = Mathf.Lerp(crouchLean, 18f, deathProgress);
            neckCrouch = Mathf.Lerp(neckCrouch, SprintLeanDegrees, deathProgress);
            strafeAmount = Mathf.Lerp(strafeAmount, 0f, deathProgress);
            spineRoll = Mathf.Lerp(spineRoll, 0f, deathProgress);
            crouchLean = Mathf.Clamp(crouchLean, -35f, 35f);
            neckCrouch = Mathf.Clamp(neckCrouch, -35f, 35f);
            strafeAmount = Mathf.Clamp(strafeAmount, -20f, 20f);
            spineRoll = Mathf.Clamp(spineRoll, -20f, 20f);

            Quaternion rootR = Quaternion.Euler(rootPitch, rootYaw, spineRoll);
            Quaternion spineR = Quaternion.Euler(crouchLean, spineYaw, strafeAmount);
            Quaternion neckRx = Quaternion.Euler(neckCrouch, neckYawOnly, 0f);

            // The root rotation is the spine's local frame, and each link composes onto its parent
            // to give world frames for spine and neck.
            Quaternion spineLocalRot = rootR;
            Quaternion spineWorldRot = spineLocalRot * spineR;
            Quaternion neckWorldRot = spineWorldRot * neckRx;

            // Hips are placed at ground level with yaw only, so roll and pitch of the root never
            // tilt the foot targets.
            Quaternion yawOnly = Quaternion.Euler(0f, rootYaw, 0f);
            Vector3 hipWorldR = yawOnly * new Vector3(BodyRigSpec.HipX, 0f, 0f);
            Vector3 hipWorldL = yawOnly * new Vector3(-BodyRigSpec.HipX, 0f, 0f);
            // The right foot is driven by the left angle and the reverse. Lift applies only while
            // the sine is positive, so each foot rises during one half of the cycle. At speed 4.6
            // the stride half is about 0.32 m and the peak lift 0.12.
            float strideHalf = stride * 0.5f * moveBlend;
            float footDrive = gaitScale * moveBlend;
            Vector3 legStrideR = moveFlat * (-strideHalf * Mathf.Cos(aLeft));
            Vector3 legStrideL = moveFlat * (-strideHalf * Mathf.Cos(aRight));
            float rightLift = FootLift * footDrive * Mathf.Max(0f, Mathf.Sin(aLeft));
            float leftLift = FootLift * footDrive * Mathf.Max(0f, Mathf.Sin(aRight));
            if (input.OnLadder)
            {
                // On a ladder both feet stay 0.16 forward and step between StrideMin and StrideMin
                // + 0.34 in height, half a cycle apart.
                legStrideR = new Vector3(0f, 0f, 0.16f);
                legStrideL = new Vector3(0f, 0f, 0.16f);
                rightLift = LadderStepHeight * (0.5f + 0.5f * Mathf.Sin(aLeft)) + StrideMin;
                leftLift = LadderStepHeight * (0.5f + 0.5f * Mathf.Sin(aRight)) + StrideMin;
            }
            else if (airborne > 0f)
            {
                // At vertical speed 0 the tuck is 0.3 * 0.4 = 0.12: the right foot lifts 0.12 and
                // the left 0.084, and both feet pull back by different amounts.
                float tuck = AirTuck * Mathf.Clamp01(0.4f + Mathf.Abs(input.VerticalSpeed) / 10f);
                rightLift += tuck;
                leftLift += tuck * StrideMax;
                legStrideR += new Vector3(0f, 0f, -0.1f);
                legStrideL += new Vector3(0f, 0f, -0.04f);
            }

            // Caps the lift so a raised foot stays below the hip. A small or negative budget
            // becomes zero.
            float standLift = Mathf.Max(0f,
                BodyRigSpec.HipHeight * h - 0.28f - FlinchPeriod);
            rightLift = Mathf.Min(rightLift, standLift);
            leftLift = Mathf.Min(leftLift, standLift);

            // Foot targets sit FlinchPeriod metres above ground plus the lift.
            Vector3 footR = hipWorldR + legStrideR + new Vector3(0f, FlinchPeriod + rightLift, 0f);
            Vector3 footL = hipWorldL + legStrideL + new Vector3(0f, FlinchPeriod + leftLift, 0f);

            if (deathProgress > 0f)
            {
                // Height at which a fully stretched leg hangs below the collapsed hip. The dead
                // feet blend there as the collapse progresses.
                float collapse = BodyRigSpec.PelvisHeight * h + BodyRigSpec.HipLocalY * h - BodyRigSpec.LegReach + 0.02f;
                footR = Vector3.Lerp(footR, hipWorldR + new Vector3(0f, collapse, FlinchDecay), deathProgress);
                footL = Vector3.Lerp(footL, hipWorldL + new Vector3(0f, collapse, -0.02f), deathProgress);
            }
            pose.FootTargetR = footR;
            pose.FootTargetL = footL;

            // Retract the pelvis (bob) until both feet can reach the ground.
            float ceiling = float.MaxValue;
            // Each leg bounds how high the hip may sit and still reach its foot, and the pelvis
            // takes the lower bound.
            ceiling = Mathf.Min(ceiling, HipCeiling(hipWorldR, footR));
            ceiling = Mathf.Min(ceiling, HipCeiling(hipWorldL, footL));
            float pelvisY = Mathf.Min(
                BodyRigSpec.PelvisHeight * h,
                ceiling - BodyRigSpec.HipLocalY * h);
            // bobMetres is how far the pelvis dropped below its rest height, and feeds the head
            // drop below.
            float bobMetres = BodyRigSpec.PelvisHeight * h - pelvisY;

            // Scale the torso chain so the head reaches its target height; what
            // the scale clamp leaves over moves the pelvis instead.
            float upZ = (spineLocalRot * Vector3.up).y * BodyRigSpec.SpineLink;
            // Vertical extent of each unit-scale link under the current rotations; their sum is
            // the chain height per unit of torso scale.
            float upN = (spineWorldRot * Vector3.up).y * BodyRigSpec.NeckLink;
            float upH = (neckWorldRot * Vector3.up).y * BodyRigSpec.HeadLink;
            float uprightChain = upZ + upN + upH;

            float torsoTop = BodyRigSpec.HeadHeight * h - Mathf.Min(bobMetres * 0.5f, HeadBobCap);
            float desiredChain = torsoTop - pelvisY;
            // When the chain is almost horizontal (under 0.15) the ratio would blow up, so the
            // scale falls back to h.
            float torsoS0 = uprightChain > 0.15f ? desiredChain / uprightChain : h;
            torsoS0 = Mathf.Clamp(torsoS0, TorsoScaleMin * h, TorsoScaleMax * h);
            // Whatever the clamp cuts off moves the pelvis instead. With h = 1, an upright chain
            // of 0.5 and a desired chain of 0.7, the ratio 1.4 clamps to 1.3, the chain covers
            // 0.65, and the pelvis rises 0.05, within [0.25, 1.25].
            float chainSlack = desiredChain - torsoS0 * uprightChain;
            pelvisY = Mathf.Clamp(pelvisY + chainSlack, 0.25f, 1.25f);

            pose.TorsoScale = torsoS0;

            // Forward kinematics of the solved chain, used for the grip, the arms and the dead
            // pose.
            Vector3 pelvisPos = new Vector3(0f, pelvisY, 0f);
            Vector3 spinePos = pelvisPos + spineLocalRot * new Vector3(0f, BodyRigSpec.SpineLink * torsoS0, 0f);
            Vector3 neckPos = spinePos + spineWorldRot * new Vector3(0f, BodyRigSpec.NeckLink * torsoS0, 0f);
            Vector3 headPos = neckPos + neckWorldRot * new Vector3(0f, BodyRigSpec.HeadLink * torsoS0, 0f);
            // The head centre keeps the target height exactly; only its horizontal drift follows
            // the chain, within ±HeadSlackXZ.
            Vector3 headLocal = new Vector3(
                Mathf.Clamp(headPos.x, -HeadSlackXZ, HeadSlackXZ),
                torsoTop,
                Mathf.Clamp(headPos.z, -HeadSlackXZ, HeadSlackXZ));
            // The head offset is expressed in the neck's local frame.
            pose.HeadLocalPos = Quaternion.Inverse(neckWorldRot) * (headLocal - neckPos);
            pose.HeadCentreLocal = headLocal;

            // Solved joint values, kept for the dead pose and replaced below for a living body.
            pose.JointPos[(int)BodyJoint.Pelvis] = pelvisPos;
            pose.JointRot[(int)BodyJoint.Pelvis] = rootR;
            pose.JointPos[(int)BodyJoint.Spine] = new Vector3(0f, BodyRigSpec.SpineLink * torsoS0, 0f);
            pose.JointRot[(int)BodyJoint.Spine] = spineR;
            pose.JointPos[(int)BodyJoint.Neck] = new Vector3(0f, BodyRigSpec.NeckLink * torsoS0, 0f);
            pose.JointRot[(int)BodyJoint.Neck] = neckRx;

            // Live bodies render an upright torso; only the dead pose keeps the
            // solved chain.
            Vector3 renderedPelvisPos;
            Quaternion renderedPelvisRot;
            Vector3 renderedSpinePos;
            Quaternion renderedSpineRot;
            // A living body renders an upright rest chain at scale h. The grip and arms are still
            // found from the solved, leaning spine and then re-expressed in this upright frame, so
            // lean still shows in the arms.
            if (input.Alive)
            {
                Vector3 alivePelvisPos = new Vector3(0f, BodyRigSpec.PelvisHeight * h, 0f);
                Vector3 aliveSpinePos = new Vector3(0f, BodyRigSpec.SpineLink * h, 0f);
                Vector3 aliveNeckPos = new Vector3(0f, BodyRigSpec.NeckLink * h, 0f);
                Vector3 aliveHeadPos = new Vector3(0f, BodyRigSpec.HeadLink * h, 0f);
                pose.TorsoScale = h;
                pose.JointPos[(int)BodyJoint.Pelvis] = alivePelvisPos;
                pose.JointRot[(int)BodyJoint.Pelvis] = Quaternion.identity;
                pose.JointPos[(int)BodyJoint.Spine] = aliveSpinePos;
                pose.JointRot[(int)BodyJoint.Spine] = Quaternion.identity;
                pose.JointPos[(int)BodyJoint.Neck] = aliveNeckPos;
                pose.JointRot[(int)BodyJoint.Neck] = Quaternion.identity;
                pose.HeadLocalPos = aliveHeadPos;
                pose.HeadCentreLocal = new Vector3(0f, BodyRigSpec.HeadHeight * h, 0f);
                renderedPelvisPos = alivePelvisPos;
                renderedPelvisRot = Quaternion.identity;
                renderedSpinePos = alivePelvisPos + aliveSpinePos;
                renderedSpineRot = Quaternion.identity;
            }
            else
            {
                renderedPelvisPos = pelvisPos;
                renderedPelvisRot = rootR;
                renderedSpinePos = spinePos;
                renderedSpineRot = spineR;
            }

            // The weapon anchor's height scales with the torso.
            Vector3 gripLocal = new Vector3(
                BodyRigSpec.WeaponAnchorLocal.x,
                BodyRigSpec.WeaponAnchorLocal.y * torsoS0,
                BodyRigSpec.WeaponAnchorLocal.z);
            // gripGun is the gun's offset inside the anchor, reachAlong its Euler rotation in
            // degrees, and supportReach an extra offset for the support hand.
            Vector3 gripGun = Vector3.zero;
            Vector3 reachAlong = Vector3.zero;
            Vector3 supportReach = Vector3.zero;
            float gripReplacement = Mathf.Clamp01(input.PhaseProgress);

            // The ladder pose wins over any weapon phase and is used whether or not the body is
            // alive.
            if (input.OnLadder)
            {
                gripGun = new Vector3(-0.34f, -0.08f, -0.44f);
                reachAlong = new Vector3(0f, 105f, 22f);
            }
            else if (input.Alive)
            {
                switch (input.Phase)
                {
                    case WeaponPhase.Reloading:
                        if (input.HasReloadPose)
                        {
                            // The recorded reload pose, scaled down for the body rig.
                            gripGun = input.ReloadGunPos * RigReloadGestureScale;
                            reachAlong = input.ReloadGunEuler * RigReloadGestureScale;
                            supportReach = RigReloadHandReach * input.ReloadHand;
                        }
                        else
                        {
                            // No recorded pose: a generic dip of the gun.
                            float wave = Mathf.Sin(gripReplacement * Mathf.PI);
                            gripGun = new Vector3(-0.02f * wave, -0.05f * wave, -0.03f * wave);
                            reachAlong = new Vector3(10f * wave, 0f, 26f * wave);
                            supportReach = RigReloadHandReach * wave;
                        }
                        break;

                    case WeaponPhase.SwappingOut:
                    case WeaponPhase.SwappingIn:
                        {
                            // Swapping out, the weight grows from 0 to 1; swapping in, it shrinks
                            // from 1 to 0. At full weight the gun is 0.2 lower, 0.06 back and
                            // pitched 45 degrees.
                            float weight = input.Phase == WeaponPhase.SwappingOut ? gripReplacement : 1f - gripReplacement;
                            gripGun = new Vector3(0f, -0.2f * weight, -0.06f * weight);
                            reachAlong = new Vector3(45f * weight, 0f, 0f);
                            break;
                        }

                    case WeaponPhase.MeleeSwing:
                        {
                            float wave = Mathf.Sin(gripReplacement * Mathf.PI);
                            // The melee swing moves the anchor itself, not the gun inside it,
                            // peaking at mid-swing.
                            gripLocal += new Vector3(-0.1f * wave, 0.04f * wave, AirTuck * wave);
                            reachAlong = new Vector3(-20f * wave, -30f * wave, 0f);
                            break;
                        }

                    case WeaponPhase.MeleeRecover:
                        {
                            float putAway = 1f - gripReplacement;
                            gripLocal += new Vector3(-0.04f * putAway, 0.02f * putAway, 0.1f * putAway);
                            break;
                        }

                    case WeaponPhase.Throwing:
                        {
                            // The draw rises to 1 at progress 0.45 and falls back to 0 at 1:
                            // progress 0.225 and 0.725 both give 0.5. At progress 1 the z term
                            // ends at +0.3.
                            float draw = gripReplacement < 0.45f
                                ? gripReplacement / 0.45f
                                : 1f - (gripReplacement - 0.45f) / (1f - 0.45f);
                            gripLocal += new Vector3(0.1f * draw, 0.22f * draw,
                                -0.26f * draw + AirTuck * (1f - draw) * gripReplacement);
                            reachAlong = new Vector3(0f, -25f * draw, 0f);
                            break;
                        }
                }

                // The reload-ease offsets are added in every phase except Reloading, which sets
                // its own offsets above.
                if (input.Phase != WeaponPhase.Reloading)
                {
                    gripGun += input.ReloadEaseGunPos * RigReloadGestureScale;
                    reachAlong += input.ReloadEaseGunEuler * RigReloadGestureScale;
                }
            }

            // aim is zero when dead, on a ladder or not aiming, so the aimed path below runs only
            // while aim is above zero.
            float aim = AimWeight(input);
            Quaternion shoulderFrameWorld = spineWorldRot;
            Vector3 aimedAnchorWorld = Vector3.zero;
            if (aim > 0f)
            {
                AimedAnchor(pitch, gripLocal, torsoS0, h, renderedSpinePos, renderedSpineRot,
                    out aimedAnchorWorld, out Quaternion aimedFrame);
                // The shoulder frame turns from the solved spine toward the aimed frame by the
                // eased aim weight.
                shoulderFrameWorld = Quaternion.Slerp(spineWorldRot, aimedFrame, aim);
                pose.VisorPitch = AdsRaise.HeadPitchDegrees * aim;
            }

            Quaternion gunFrameWorld = shoulderFrameWorld;
            Vector3 hitPush = Vector3.zero;
            if (input.Alive && !input.OnLadder)
            {
                float jolt = HitJolt.Envelope(input.TimeSinceHit);
                if (jolt > 0f)
                {
                    // The side of the hit sets the sign of the jolt's yaw and roll, and the push
                    // always points toward -Z of the frame it is applied in.
                    float side = Mathf.Clamp(input.HitFromSide, -1f, 1f);
                    gunFrameWorld = shoulderFrameWorld * Quaternion.Euler(
                        HitJolt.PitchDegrees * jolt,
                        -HitJolt.YawDegrees * side * jolt,
                        HitJolt.RollDegrees * side * jolt);
                    hitPush = new Vector3(0f, 0f, -HitJolt.BackMetres * jolt);
                }
            }

            // While aiming, the grip blends from the rest anchor to the aimed anchor and the push
            // uses the shoulder frame; otherwise the push is applied in the spine frame.
            Vector3 gripWorld = aim > 0f
                ? Vector3.Lerp(spinePos + spineWorldRot * gripLocal, aimedAnchorWorld, aim)
                    + shoulderFrameWorld * hitPush
                : spinePos + spineWorldRot * (gripLocal + hitPush);
            // The anchor is stored relative to the rendered spine, so it matches the upright torso
            // of a living body.
            pose.JointPos[(int)BodyJoint.WeaponAnchor] = Quaternion.Inverse(renderedSpineRot) * (gripWorld - renderedSpinePos);
            pose.JointRot[(int)BodyJoint.WeaponAnchor] = Quaternion.Inverse(renderedSpineRot) * gunFrameWorld;
            pose.GunLocalPos = gripGun;
            pose.GunLocalRot = Quaternion.Euler(reachAlong);

            Vector3 handTargetR;
            Vector3 handTargetL;
            if (input.OnLadder)
            {
                // Ladder hands climb half a cycle apart with amplitude 0.34 * 0.7 ≈ 0.24, 0.42
                // above the pelvis and 0.34 forward.
                float rStep = Mathf.Sin(aLeft) * LadderStepHeight * StrideMax;
                float lStep = Mathf.Sin(aRight) * LadderStepHeight * StrideMax;
                handTargetR = new Vector3(StrideMin, pelvisY + 0.42f + rStep, LadderStepHeight);
                handTargetL = new Vector3(-0.2f, pelvisY + 0.42f + lStep, LadderStepHeight);
            }
            else
            {
                handTargetR = gripWorld + gunFrameWorld * new Vector3(0f, -0.02f, 0.02f);
                // A supplied support grip is carried through the gun's own offset and rotation;
                // the fixed fallback is not.
                Vector3 supportNominal = input.HasSupportGrip
                    ? pose.GunLocalPos + pose.GunLocalRot * input.SupportGripGun
                    : new Vector3(-0.12f, -0.03f, 0.22f);
                handTargetL = gripWorld + gunFrameWorld * (supportNominal + supportReach);

                // Up to 0.06 m of fore-and-aft hand swing at full gait, scaled toward
                // AdsRaise.ArmSwingScale while aiming, with the hands in opposite phase.
                float armSwing = 0.06f * gaitScale * moveBlend;
                if (aim > 0f) armSwing *= Mathf.Lerp(1f, AdsRaise.ArmSwingScale, aim);
                handTargetR += spineWorldRot * new Vector3(0f, 0f, -armSwing * Mathf.Cos(aRight));
                handTargetL += spineWorldRot * new Vector3(0f, 0f, -armSwing * Mathf.Cos(aLeft));
            }

            // The raised pose tucks the active arm in.
            float trigger = aim > 0f ? AdsRaise.TriggerElbowLift * aim : 0f;

            // Only the right arm gets the elbow lift; the left pole stays at its default.
            SolveArm(pose.JointPos, pose.JointRot, spinePos, spineWorldRot, renderedSpinePos, renderedSpineRot,
                torsoS0, 1f, handTargetR, trigger, BodyJoint.ShoulderR, BodyJoint.ElbowR);
            SolveArm(pose.JointPos, pose.JointRot, spinePos, spineWorldRot, renderedSpinePos, renderedSpineRot,
                torsoS0, -1f, handTargetL,
                0f, BodyJoint.ShoulderL, BodyJoint.ElbowL);

            // Leg softness grows with gait, so standing legs are solved without softening or tilt
            // clamping.
            float legSoft = LegSoftness * gaitScale;
            SolveLeg(pose.JointPos, pose.JointRot, pelvisPos, rootR, renderedPelvisPos, renderedPelvisRot, h, 1f, footR, legSoft,
                BodyJoint.HipR, BodyJoint.KneeR);
            SolveLeg(pose.JointPos, pose.JointRot, pelvisPos, rootR, renderedPelvisPos, renderedPelvisRot, h, -1f, footL, legSoft,
                BodyJoint.HipL, BodyJoint.KneeL);
        }

        /// <summary>
        /// Highest hip height at which a leg of LegReach still touches the foot: foot y +
        /// sqrt(reach² − horizontal²). For a reach of 0.9 and a horizontal gap of 0.3 that is 0.849
        /// above the foot. Beyond reach it returns the foot's height.
        /// </summary>
        private static float HipCeiling(Vector3 hipGround, Vector3 footTarget)
        {
            float dx = footTarget.x - hipGround.x;
            float dz = footTarget.z - hipGround.z;
            float inPlane = BodyRigSpec.LegReach * BodyRigSpec.LegReach - (dx * dx + dz * dz);
            return footTarget.y + (inPlane > 0f ? Mathf.Sqrt(inPlane) : 0f);
        }

        /// <summary>
        /// Eased ADS weight: a blend of 0.25 gives 0.156 and 0.5 gives 0.5.
        /// </summary>
        public static float AimWeight(in BodyAnimInput input)
        {
            if (!input.Alive || input.OnLadder || input.AdsBlend <= 0f) return 0f;
            return Ease(Mathf.Clamp01(input.AdsBlend));
        }

        /// <summary>
        /// Finds the aimed anchor in world space and its frame. The rest anchor at torso scale k is
        /// subtracted first, so phase offsets already added to anchorLocal carry over. The pivot is
        /// moved in and up at height scale s. The gun pitches about a seat PocketBackMetres behind
        /// the pivot by a capped share of the aim pitch. For a negative angle the anchor slides
        /// forward by UpLookSlideShare * PocketBackMetres * (1 − cos angle). The result is placed
        /// in the rendered spine frame.
        /// </summary>
        private static void AimedAnchor(
            float pitch,
            Vector3 anchorLocal,
            float k,
            float s,
            Vector3 renderedSpinePos,
            Quaternion renderedSpineRot,
            out Vector3 anchorWorld,
            out Quaternion frame)
        {
            var c = AdsRaise;
            Vector3 restNeck = new Vector3(BodyRigSpec.WeaponAnchorLocal.x, BodyRigSpec.WeaponAnchorLocal.y * k, BodyRigSpec.WeaponAnchorLocal.z);
            Vector3 restOffset = anchorLocal - restNeck;
            Vector3 pivotLocal = new Vector3(
                BodyRigSpec.WeaponAnchorLocal.x - c.InMetres,
                (BodyRigSpec.WeaponAnchorLocal.y + c.UpMetres) * s,
                BodyRigSpec.WeaponAnchorLocal.z);

            float cap = Mathf.Max(0f, c.GunPitchCapDegrees);
            float angle = Mathf.Clamp(-c.GunPitchShare * pitch, -cap, cap);
            Quaternion gunPitch = Quaternion.Euler(angle, 0f, 0f);
            Vector3 gripSeat = pivotLocal + new Vector3(0f, 0f, -c.PocketBackMetres);
            Vector3 anchorShoulder = gripSeat + gunPitch * (pivotLocal - gripSeat) + restOffset;
            if (angle < 0f)
            {
                anchorShoulder.z += c.UpLookSlideShare * c.PocketBackMetres
                    * (1f - Mathf.Cos(angle * Mathf.Deg2Rad));
            }

            anchorWorld = renderedSpinePos + renderedSpineRot * anchorShoulder;
            frame = renderedSpineRot * gunPitch;
        }

        /// <summary>
        /// Throws each cube on a ballistic path that depends only on DeathSeed and the cube index,
        /// so the same death replays identically every frame. Each cube reads four hashes, salts
        /// i*4 to i*4+3, and the spin reuses them. Index 2 counts as the head on a headshot.
        /// </summary>
        private static void EvaluateDeathBurst(in BodyAnimInput input, Vector3 fall, float burstT, ref BodyPose pose)
        {
            int seed = input.DeathSeed;
            // Cube scale eases from 1 down to 0 over the burst.
            float burstAlpha = Mathf.Clamp01(1f - Ease(burstT));
            float burstAge = burstT * BurstTime;
            Vector3 up = Vector3.up;
            Vector3 side = Vector3.Cross(up, fall);
            for (int i = 0; i < BodyRigSpec.CubeCount; i++)
            {
                bool isHead = input.Headshot && i == 2;

                // Launch direction spreads around the fall direction and is pulled toward it by
                // forwardFactor, 0.3 to 0.9. Speed is 2 to 4 m/s, with an upward part 0.5 to 1.1
                // times the speed; a headshot head goes 1.7 times faster and gets 2.5 more up
                // factor.
                float yawSpread = HashFloat01(seed, i * 4) * Mathf.PI * 2f;
                float forwardFactor = AirTuck + 0.6f * HashFloat01(seed, i * 4 + 1);
                float pieceSpeed = Mathf.Lerp(BurstSpeedMin, BurstSpeedMax, HashFloat01(seed, i * 4 + 2));
                float pieceUp = 0.5f + 0.6f * HashFloat01(seed, i * 4 + 3);

                if (isHead)
                {
                    pieceSpeed *= HeadshotSpeedMult;
                    pieceUp += HeadshotUpBoost;
                }

                Vector3 flatDir = fall * Mathf.Cos(yawSpread) + side * Mathf.Sin(yawSpread);
                Vector3 dir = Vector3.Lerp(fall, flatDir, forwardFactor);
                if (dir.sqrMagnitude < 1e-6f) dir = fall;
                else dir = dir.normalized;

                Vector3 launchVel = dir * pieceSpeed + new Vector3(0f, pieceSpeed * pieceUp, 0f);
                pose.CubeBurstOffset[i] = Ballistic(launchVel, burstAge, BurstGravity, BurstRestitution);

                // Spin is 180 to 720 degrees per second with a hashed sign, 1.8 times faster for a
                // headshot head, about a hashed axis with +Y as fallback.
                float spin = Mathf.Lerp(BurstSpinMin, BurstSpinMax, HashFloat01(seed, i * 4 + 1));
                if (HashFloat01(seed, i * 4 + 2) < 0.5f) spin = -spin;
                if (isHead) spin *= HeadshotSpinMult;

                Vector3 spinAxis = new Vector3(
                    HashFloat01(seed, i * 4 + 3) - 0.5f,
                    HashFloat01(seed, i * 4) - 0.5f,
                    HashFloat01(seed, i * 4 + 1) - 0.5f);
                spinAxis = spinAxis.sqrMagnitude > 1e-6f ? spinAxis.normalized : Vector3.up;

                pose.CubeBurstRotation[i] = Quaternion.AngleAxis(spin * burstAge, spinAxis);
                pose.CubeBurstScale[i] = burstAlpha;
            }
        }

        /// <summary>
        /// Horizontal motion stays linear throughout. The name tPeak holds the time the piece falls
        /// back to y = 0, after which it bounces once at v0.y * restitution and stays at 0 after
        /// landing again. v0.y = 4 with g = 16 lands at 0.5 s, then rebounds at 1.4 m/s and lands
        /// again at 0.675 s.
        /// </summary>
        private static Vector3 Ballistic(Vector3 v0, float t, float gravity, float restitution)
        {
            float x = v0.x * t;
            float z = v0.z * t;

            float tPeak = v0.y > 0f ? 2f * v0.y / gravity : 0f;
            float y;
            if (t <= tPeak)
            {
                y = v0.y * t - 0.5f * gravity * t * t;
            }
            else
            {
                float vLand = v0.y * restitution;
                float s = t - tPeak;
                y = vLand * s - 0.5f * gravity * s * s;
                if (y < 0f) y = 0f;
            }

            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Deterministic hash of seed and salt; the multiplications wrap under unchecked. The low
        /// 24 bits divided by 2^24 give a value in [0, 1).
        /// </summary>
        private static float HashFloat01(int seed, int salt)
        {
            unchecked
            {
                int h = seed * 374761393 + salt * 668265263 + 1;
                h = (h ^ (int)((uint)h >> 15)) * -2048144777;
                h = (h ^ (int)((uint)h >> 13)) * -1028477379;
                h = h ^ (int)((uint)h >> 16);
                return ((uint)h & 0xFFFFFF) / 16777216f;
            }
        }

        /// <summary>
        /// Places the shoulder at the solved spine position plus an unrotated offset at torso scale
        /// k. The pole points behind and below in the spine frame and is raised by poleLift. The
        /// results are stored relative to the rendered spine, and the elbow sits UpperArmLength
        /// down the upper bone's local -Y.
        /// </summary>
        private static void SolveArm(Vector3[] jointPos, Quaternion[] jointRot,
            Vector3 spinePos, Quaternion spineWorld,
            Vector3 renderedSpinePos, Quaternion renderedSpineRot,
            float k, float side, Vector3 handTarget, float poleLift,
            BodyJoint shoulder, BodyJoint elbow)
        {
            Vector3 shoulderLocal = new Vector3(side * BodyRigSpec.ShoulderX, BodyRigSpec.ShoulderLocalY * k, 0f);
            Vector3 shoulderWorld = spinePos + shoulderLocal;
            Vector3 pole = spineWorld * new Vector3(side * SpawnPopScale, -0.35f + poleLift, -1f);

            SolveTwoBone(shoulderWorld, handTarget, pole, BodyRigSpec.UpperArmLength, BodyRigSpec.ForearmLength, 0f,
                out Vector3 upperDir, out Vector3 foreDir, out Vector3 bendNormal);

            Quaternion upperWorld = BoneRotation(upperDir, bendNormal);
            Quaternion foreWorld = BoneRotation(foreDir, bendNormal);

            jointPos[(int)shoulder] = Quaternion.Inverse(renderedSpineRot) * (shoulderWorld - renderedSpinePos);
            jointRot[(int)shoulder] = Quaternion.Inverse(renderedSpineRot) * upperWorld;
            jointPos[(int)elbow] = new Vector3(0f, -BodyRigSpec.UpperArmLength, 0f);
            jointRot[(int)elbow] = Quaternion.Inverse(upperWorld) * foreWorld;
        }

        /// <summary>
        /// Solves a leg from the solved pelvis toward its foot target with a forward pole, so the
        /// knee bends forward. When soft is positive, ClampBoneTilt limits each bone's swing: the
        /// thigh is clamped first and the shin is re-aimed from the new knee toward the foot the
        /// unclamped solve reached. Results are stored relative to the rendered pelvis.
        /// </summary>
        private static void SolveLeg(Vector3[] jointPos, Quaternion[] jointRot,
            Vector3 pelvisPos, Quaternion pelvisWorld,
            Vector3 renderedPelvisPos, Quaternion renderedPelvisRot,
            float s, float side, Vector3 footTarget, float soft,
            BodyJoint hip, BodyJoint knee)
        {
            Vector3 hipLocal = new Vector3(side * BodyRigSpec.HipX, BodyRigSpec.HipLocalY * s, 0f);
            Vector3 hipWorld = pelvisPos + hipLocal;
            Vector3 pole = pelvisWorld * new Vector3(side * FlinchDecay, 0f, 1f);

            SolveTwoBone(hipWorld, footTarget, pole, BodyRigSpec.ThighLength, BodyRigSpec.ShinLength, soft,
                out Vector3 upperDir, out Vector3 lowerDir, out Vector3 bendNormal);

            if (soft > 1e-6f)
            {
                Vector3 footSurface = hipWorld + upperDir * BodyRigSpec.ThighLength
                    + lowerDir * BodyRigSpec.ShinLength;
                upperDir = ClampBoneTilt(upperDir, BodyRigSpec.ThighLength, LegSwingSlack);
                Vector3 kneePos = hipWorld + upperDir * BodyRigSpec.ThighLength;
                Vector3 span = footSurface - kneePos;
                float span0 = span.magnitude;
                lowerDir = span0 > 1e-5f
                    ? ClampBoneTilt(span / span0, BodyRigSpec.ShinLength, LegSwingSlack)
                    : ClampBoneTilt(lowerDir, BodyRigSpec.ShinLength, LegSwingSlack);
            }

            Quaternion upperWorld = BoneRotation(upperDir, bendNormal);
            Quaternion lowerWorld = BoneRotation(lowerDir, bendNormal);

            jointPos[(int)hip] = Quaternion.Inverse(renderedPelvisRot) * (hipWorld - renderedPelvisPos);
            jointRot[(int)hip] = Quaternion.Inverse(renderedPelvisRot) * upperWorld;
            jointPos[(int)knee] = new Vector3(0f, -BodyRigSpec.ThighLength, 0f);
            jointRot[(int)knee] = Quaternion.Inverse(upperWorld) * lowerWorld;
        }

        /// <summary>
        /// Smoothstep on clamped t: 0.25 gives 0.15625, and 0 and 1 map to themselves.
        /// </summary>
        public static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Fractional part of v; the second branch keeps the result from going negative.
        /// </summary>
        private static float Repeat01(float v)
        {
            v -= Mathf.Floor(v);
            return v < 0f ? v + 1f : v;
        }

        /// <summary>
        /// One walk cycle covers two strides: speed 4 gives stride 0.58 and about 0.862 cycles per
        /// metre.
        /// </summary>
        public static float CyclesPerMetre(float speed)
        {
            float stride = Mathf.Clamp(
                StrideMin + StridePerSpeed * Mathf.Max(0f, speed),
                StrideMin, StrideMax);
            return 1f / (2f * stride);
        }

        /// <summary>
        /// Limits the horizontal part of a unit bone direction to maxLateral / boneLength, relaxed
        /// toward no limit as the bone nears horizontal (|y| below StrideMin). With a 0.45 bone and
        /// 0.03 slack the limit is 0.0667, so (0.2, -0.98, 0) becomes (0.0667, -0.998, 0). The
        /// result stays unit length and keeps the sign of y.
        /// </summary>
        private static Vector3 ClampBoneTilt(Vector3 dir, float boneLength, float maxLateral)
        {
            if (boneLength <= 1e-5f) return dir;

            float planar = Mathf.Clamp01(maxLateral / boneLength);
            float grounded = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Abs(dir.y) / StrideMin);
            planar = Mathf.Lerp(planar, 1f, grounded);
            if (planar >= 0.9999f) return dir;

            float px = dir.x, pz = dir.z;
            float planarSq = px * px + pz * pz;
            if (planarSq <= planar * planar) return dir; // already within the cone

            float planarLen = Mathf.Sqrt(planarSq);
            float scale = planarLen > 1e-6f ? planar / planarLen : 0f;
            float nx = px * scale;
            float nz = pz * scale;
            float ny2 = Mathf.Max(0f, 1f - nx * nx - nz * nz);
            float ny = dir.y >= 0f ? Mathf.Sqrt(ny2) : -Mathf.Sqrt(ny2);
            return new Vector3(nx, ny, nz);
        }

        /// <summary>
        /// Two-bone solve by the law of cosines. A target on the root falls back to straight down
        /// at full reach. With soft, distances past reach − soft approach reach exponentially: soft
        /// 0.02, reach 1, dist 1 gives 0.9926. The distance is then clamped between |l1 − l2| +
        /// 0.005 and reach. The upper bone turns from the target line toward the pole by the root
        /// angle, with +Z then +X as pole fallbacks.
        /// </summary>
        private static void SolveTwoBone(
            Vector3 root, Vector3 target, Vector3 poleDir,
            float l1, float l2, float soft,
            out Vector3 upperDir, out Vector3 lowerDir, out Vector3 bendNormal)
        {
            Vector3 toTarget = target - root;
            float dist = toTarget.magnitude;
            if (dist < 1e-4f)
            {
                toTarget = Down * (l1 + l2);
                dist = l1 + l2;
            }

            Vector3 forward = toTarget / dist;
            float reach = l1 + l2;

            if (soft > 1e-6f && dist > reach - soft)
            {
                dist = reach - soft * Mathf.Exp(-(dist - (reach - soft)) / soft);
            }
            dist = Mathf.Clamp(dist, Mathf.Abs(l1 - l2) + 0.005f, reach);

            Vector3 wrist = root + forward * dist;

            float cosKneeInterior = (l1 * l1 + dist * dist - l2 * l2) / (2f * l1 * dist);
            float interior = Mathf.Acos(Mathf.Clamp(cosKneeInterior, -1f, 1f));

            Vector3 poleProjected = Vector3.ProjectOnPlane(poleDir, forward);
            if (poleProjected.sqrMagnitude < 1e-8f)
            {
                poleProjected = Vector3.ProjectOnPlane(new Vector3(0f, 0f, 1f), forward);
            }
            if (poleProjected.sqrMagnitude < 1e-8f)
            {
                poleProjected = Vector3.ProjectOnPlane(new Vector3(1f, 0f, 0f), forward);
            }
            poleProjected = poleProjected.normalized;

            upperDir = forward * Mathf.Cos(interior) + poleProjected * Mathf.Sin(interior);

            Vector3 elbow = root + upperDir * l1;
            Vector3 lowerVec = wrist - elbow;
            float lowerVecMag = lowerVec.magnitude;
            lowerDir = lowerVecMag > 1e-5f ? lowerVec / lowerVecMag : upperDir;
            bendNormal = Vector3.Cross(poleProjected, forward).normalized;
        }

        /// <summary>
        /// Builds a rotation whose local -Y points along the bone and whose forward axis is
        /// bendNormal × -dir, matching the elbow and knee offsets down -Y. A bend normal parallel
        /// to the bone gives identity.
        /// </summary>
        private static Quaternion BoneRotation(Vector3 dir, Vector3 bendNormal)
        {
            Vector3 lookDir = -dir;
            Vector3 up = Vector3.Cross(bendNormal, lookDir);
            if (up.sqrMagnitude < 1e-8f) return Quaternion.identity;
            return Quaternion.LookRotation(up.normalized, lookDir);
        }
    }
}
