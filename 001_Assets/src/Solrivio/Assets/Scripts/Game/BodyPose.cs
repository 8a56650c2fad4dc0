using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// One body's pose as <see cref="BodyAnimator.Evaluate"/> writes it and <see cref="BodyRig.Apply"/>
    /// reads it: joint transforms, the root, head, held gun and the cubes of a death burst.
    /// </summary>
    public struct BodyPose
    {
        public Vector3[] JointPos;
        public Quaternion[] JointRot;
        public Vector3 RootOffset;
        public Quaternion RootRotation;
        public float RootScale;
        public float HeightScale;
        public float TorsoScale;
        public Vector3 HeadLocalPos;
        public Vector3 HeadCentreLocal;
        public float VisorPitch;
        public Vector3 GunLocalPos;
        public Quaternion GunLocalRot;
        public bool GunVisible;
        public Vector3 FootTargetL;
        public Vector3 FootTargetR;
        /// <summary>Death only: the body has burst and faded.</summary>
        public bool Hidden;
        public bool Bursting;
        public Vector3[] CubeBurstOffset;
        public Quaternion[] CubeBurstRotation;
        public float[] CubeBurstScale;

        /// <summary>A rest pose with its arrays made once, so evaluating it allocates nothing.</summary>
        public static BodyPose Create()
        {
            var pose = new BodyPose
            {
                JointPos = new Vector3[BodyRigSpec.JointCount],
                JointRot = new Quaternion[BodyRigSpec.JointCount],
                RootRotation = Quaternion.identity,
                RootScale = 1f,
                HeightScale = 1f,
                TorsoScale = 1f,
                GunLocalRot = Quaternion.identity,
                GunVisible = true,
                CubeBurstOffset = new Vector3[BodyRigSpec.CubeCount],
                CubeBurstRotation = new Quaternion[BodyRigSpec.CubeCount],
                CubeBurstScale = new float[BodyRigSpec.CubeCount],
            };
            for (int i = 0; i < BodyRigSpec.JointCount; i++)
            {
                pose.JointPos[i] = BodyRigSpec.JointRestPosition((BodyJoint)i);
                pose.JointRot[i] = Quaternion.identity;
            }
            for (int i = 0; i < BodyRigSpec.CubeCount; i++)
            {
                pose.CubeBurstRotation[i] = Quaternion.identity;
                pose.CubeBurstScale[i] = 1f;
            }
            return pose;
        }
    }

    /// <summary>What a body shows this frame: motion, aim, weapon phase, reload gesture, hits and death.</summary>
    public struct BodyAnimInput
    {
        public float Speed;
        public Vector3 MoveDir;
        public float VerticalSpeed;
        public float CyclePhase;
        public float Crouch;
        public float HeightScale;
        public float Pitch;
        public float AimYawOffset;
        public bool Grounded;
        public bool OnLadder;
        public bool Sprinting;
        public WeaponPhase Phase;
        public float PhaseProgress;
        public bool HasReloadPose;
        public Vector3 ReloadGunPos;
        public Vector3 ReloadGunEuler;
        public float ReloadHand;
        public Vector3 ReloadEaseGunPos;
        public Vector3 ReloadEaseGunEuler;
        public bool HasSupportGrip;
        public Vector3 SupportGripGun;
        public float AdsBlend;
        public bool Alive;
        public float TimeSinceDeath;
        public Vector3 DeathFallDir;
        public int DeathSeed;
        public bool Headshot;
        public float TimeSinceHit;
        public float HitFromSide;
        public float TimeSinceSpawn;

        /// <summary>Standing still, alive, weapon ready, long past any spawn or hit.</summary>
        public static BodyAnimInput Rest()
        {
            return new BodyAnimInput
            {
                HeightScale = 1f,
                Grounded = true,
                Phase = WeaponPhase.Ready,
                PhaseProgress = 1f,
                Alive = true,
                DeathFallDir = new Vector3(0f, 0f, 1f),
                TimeSinceHit = 1000f,
                TimeSinceSpawn = 1000f,
            };
        }
    }

    /// <summary>How a third-person body raises its gun to aim.</summary>
    public struct AdsRaiseSettings
    {
        /// <summary>Gun pivot moved in toward the centre line.</summary>
        public float InMetres;
        /// <summary>Gun pivot raised toward the eye.</summary>
        public float UpMetres;
        /// <summary>How far the grip seat sits behind the pivot.</summary>
        public float PocketBackMetres;
        /// <summary>Share of the view pitch the gun follows, and its cap.</summary>
        public float GunPitchShare;
        public float GunPitchCapDegrees;
        /// <summary>Share of the pocket the gun slides forward when looking up.</summary>
        public float UpLookSlideShare;
        public float HeadPitchDegrees;
        /// <summary>Arm swing while aimed, as a share of the walking swing.</summary>
        public float ArmSwingScale;
        public float TriggerElbowLift;

        public static AdsRaiseSettings Default()
        {
            return new AdsRaiseSettings
            {
                InMetres = 0.12f,
                UpMetres = 0.08f,
                PocketBackMetres = 0.06f,
                GunPitchShare = 1f,
                GunPitchCapDegrees = 60f,
                UpLookSlideShare = 0.5f,
                HeadPitchDegrees = 8f,
                ArmSwingScale = 0.3f,
                TriggerElbowLift = 0.35f,
            };
        }
    }

    /// <summary>The gun's jolt on a body that takes a hit: a fast kick that dies away.</summary>
    public struct HitJoltSettings
    {
        public float RiseSeconds;
        public float FallSeconds;
        public float PitchDegrees;
        public float YawDegrees;
        public float RollDegrees;
        public float BackMetres;

        public static HitJoltSettings Default()
        {
            return new HitJoltSettings
            {
                RiseSeconds = 0.04f,
                FallSeconds = 0.26f,
                PitchDegrees = 9f,
                YawDegrees = 6f,
                RollDegrees = 5f,
                BackMetres = 0.04f,
            };
        }

        /// <summary>0..1: up over the rise, down over the fall, 0 before the hit and after.</summary>
        public float Envelope(float sinceHit)
        {
            if (!(sinceHit >= 0f)) return 0f;
            if (sinceHit < RiseSeconds) return RiseSeconds > 0f ? sinceHit / RiseSeconds : 1f;
            float fall = sinceHit - RiseSeconds;
            if (fall >= FallSeconds) return 0f;
            float k = 1f - fall / FallSeconds;
            return k * k;
        }
    }
}
