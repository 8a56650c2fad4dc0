/*
 * Builds the rest layout of a blocky character rig: a tree of twelve joints plus sixteen boxes
 * hung on those joints, sized from the simulation's hitbox table after conversion to Unity space.
 * A few hitbox centres and half-extents become joint heights, the heights become link lengths, and
 * those lengths fill the joint and cube tables built during type initialization. Callers read
 * entries through the accessor methods, which cast the enum value to an array index. Static fields
 * initialize top to bottom, so each derived value must be declared above the builder that reads
 * it, or the builder sees zero.
 */
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    public static class BodyRigSpec
    {
        public const int JointCount = 12;
        public const int CubeCount = 16;
        public const int RendererCount = CubeCount;
        public const int TransformCount = 30;
        public const int GunCount = 11;

        /// <summary>
        /// Indices into the Hitboxes table. Only one arm box and one leg box are read, and their
        /// dimensions serve both sides of the body.
        /// </summary>
        private const int HitHead = 0;
        private const int HitUpperTorso = 1;
        private const int HitLowerTorso = 2;
        private const int HitArmR = 4;
        private const int HitLegR = 6;
        /// <summary>
        /// Ground-to-ankle height. It is both the boot height and the lower end of the shin, so
        /// changing it resizes the shin and moves the boot.
        /// </summary>
        public const float AnkleHeight = 0.09f;

        /// <summary>
        /// Returns -1 for the root. Every other parent index is lower than its child's index, so a
        /// single forward pass over the joints can compose world transforms.
        /// </summary>
        public static int JointParent(BodyJoint j) => JointParents[(int)j];

        public static Vector3 JointRestPosition(BodyJoint j) => JointRest[(int)j];

        public static BodyJoint CubeParent(BodyCube c) => (BodyJoint)CubeParents[(int)c];

        public static Vector3 CubePosition(BodyCube c) => CubeRestPosition[(int)c];

        public static Vector3 CubeSize(BodyCube c) => CubeRestSize[(int)c];

        public static BodyTint CubeTint(BodyCube c) => CubeTints[(int)c];

        public static bool CubeCastsShadows(BodyCube c) => CubeCastsShadow[(int)c];

        public static readonly Vector3 HeadHalf = SimConv.ToUnity(Hitboxes.LocalHalf(HitHead));
        public static readonly Vector3 ChestHalf = SimConv.ToUnity(Hitboxes.LocalHalf(HitUpperTorso));
        public static readonly Vector3 HipsHalf = SimConv.ToUnity(Hitboxes.LocalHalf(HitLowerTorso));
        public static readonly Vector3 ArmHalf = SimConv.ToUnity(Hitboxes.LocalHalf(HitArmR));
        public static readonly Vector3 LegHalf = SimConv.ToUnity(Hitboxes.LocalHalf(HitLegR));

        static readonly Vector3 HeadCentre = SimConv.ToUnity(Hitboxes.LocalCenter(HitHead));
        static readonly Vector3 ChestCentre = SimConv.ToUnity(Hitboxes.LocalCenter(HitUpperTorso));
        static readonly Vector3 HipsCentre = SimConv.ToUnity(Hitboxes.LocalCenter(HitLowerTorso));
        static readonly Vector3 ArmCentre = SimConv.ToUnity(Hitboxes.LocalCenter(HitArmR));
        static readonly Vector3 LegCentre = SimConv.ToUnity(Hitboxes.LocalCenter(HitLegR));

        /// <summary>
        /// Joint heights sit on box edges or centres: the spine at the top of the hips box, the
        /// neck at the top of the chest box, the shoulder and hip at the tops of the arm and leg
        /// boxes, and the knee at the middle of the leg box.
        /// </summary>
        public static readonly float PelvisHeight = HipsCentre.y;
        public static readonly float SpineHeight = HipsCentre.y + HipsHalf.y;
        public static readonly float NeckHeight = ChestCentre.y + ChestHalf.y;
        public static readonly float HeadHeight = HeadCentre.y;
        public static readonly float ShoulderHeight = ArmCentre.y + ArmHalf.y;
        public static readonly float HipHeight = LegCentre.y + LegHalf.y;
        public static readonly float KneeHeight = LegCentre.y;

        /// <summary>
        /// Each link is the difference of two consecutive heights, so summing links upward from the
        /// pelvis gives back each absolute height.
        /// </summary>
        public static readonly float SpineLink = SpineHeight - PelvisHeight;
        public static readonly float NeckLink = NeckHeight - SpineHeight;
        public static readonly float HeadLink = HeadHeight - NeckHeight;
        public static readonly float TorsoRise = SpineLink + NeckLink + HeadLink;

        public static readonly float ShoulderX = ArmCentre.x;
        public static readonly float ShoulderLocalY = ShoulderHeight - SpineHeight;
        /// <summary>
        /// The upper arm and forearm each take half the arm box height, so the span from shoulder
        /// to the forearm's end covers the whole arm box.
        /// </summary>
        public static readonly float UpperArmLength = ArmHalf.y;
        public static readonly float ForearmLength = ArmHalf.y;

        public static readonly float HipX = LegCentre.x;
        public static readonly float HipLocalY = HipHeight - PelvisHeight;
        public static readonly float ThighLength = LegHalf.y;
        /// <summary>
        /// Trace for the knee: PelvisHeight + HipLocalY − ThighLength = HipHeight − LegHalf.y =
        /// KneeHeight. The shin then runs down to AnkleHeight.
        /// </summary>
        public static readonly float ShinLength = KneeHeight - AnkleHeight;
        public static readonly float LegReach = ThighLength + ShinLength;

        public static readonly Vector3 WeaponAnchorLocal = new(0.16f, 0.16f, 0.20f);

        /// <summary>
        /// Parent index for each joint, in BodyJoint order, with -1 marking the root.
        /// </summary>
        static readonly int[] JointParents =
        {
            -1,
            0,
            1,
            1,
            3,
            1,
            5,
            0,
            7,
            0,
            9,
            1,
        };

        /// <summary>
        /// Rest offsets are given in each joint's parent frame, not in world space.
        /// </summary>
        static readonly Vector3[] JointRest = BuildJointRest();

        /// <summary>
        /// The joint each cube hangs from. This table, like the tint and shadow tables, is
        /// positional and must keep BodyCube order with exactly CubeCount entries.
        /// </summary>
        static readonly int[] CubeParents =
        {
            (int)BodyJoint.Pelvis,
            (int)BodyJoint.Spine,
            (int)BodyJoint.Neck,
            (int)BodyJoint.Neck,
            (int)BodyJoint.ShoulderR,
            (int)BodyJoint.ElbowR,
            (int)BodyJoint.ElbowR,
            (int)BodyJoint.ShoulderL,
            (int)BodyJoint.ElbowL,
            (int)BodyJoint.ElbowL,
            (int)BodyJoint.HipR,
            (int)BodyJoint.KneeR,
            (int)BodyJoint.KneeR,
            (int)BodyJoint.HipL,
            (int)BodyJoint.KneeL,
            (int)BodyJoint.KneeL,
        };

        static readonly Vector3[] CubeRestPosition = BuildCubeRestPosition();
        static readonly Vector3[] CubeRestSize = BuildCubeRestSize();

        static readonly BodyTint[] CubeTints =
        {
            BodyTint.Team,
            BodyTint.Team,
            BodyTint.Skin,
            BodyTint.Dark,
            BodyTint.Team,
            BodyTint.Team,
            BodyTint.Skin,
            BodyTint.Team,
            BodyTint.Team,
            BodyTint.Skin,
            BodyTint.Team,
            BodyTint.Team,
            BodyTint.Dark,
            BodyTint.Team,
            BodyTint.Team,
            BodyTint.Dark,
        };

        static readonly bool[] CubeCastsShadow =
        {
            true,
            true,
            true,
            false,
            true,
            false,
            false,
            true,
            false,
            false,
            true,
            false,
            false,
            true,
            false,
            false,
        };

        static Vector3[] BuildJointRest()
        {
            // Trace of the chain: entry 0 is the root at PelvisHeight. Entry 1 adds SpineLink to
            // reach SpineHeight. Entry 3, whose parent is 1, adds ShoulderLocalY to reach
            // ShoulderHeight. Entries 3 and 5 mirror each other across x, as do entries 7 and 9.
            // The last entry places the weapon anchor relative to entry 1.
            return new[]
            {
                new Vector3(0f, PelvisHeight, 0f),
                new Vector3(0f, SpineLink, 0f),
                new Vector3(0f, NeckLink, 0f),
                new Vector3(-ShoulderX, ShoulderLocalY, 0f),
                new Vector3(0f, -UpperArmLength, 0f),
                new Vector3(ShoulderX, ShoulderLocalY, 0f),
                new Vector3(0f, -UpperArmLength, 0f),
                new Vector3(-HipX, HipLocalY, 0f),
                new Vector3(0f, -ThighLength, 0f),
                new Vector3(HipX, HipLocalY, 0f),
                new Vector3(0f, -ThighLength, 0f),
                WeaponAnchorLocal,
            };
        }

        static Vector3[] BuildCubeRestPosition()
        {
            // Each cube position is relative to its parent joint and is assigned by enum name
            // rather than by position.
            var position = new Vector3[CubeCount];
            position[(int)BodyCube.Hips] = Vector3.zero;
            // The chest centre sits half its height above the spine joint, so its bottom rests on
            // the spine, which is the top of the hips box.
            position[(int)BodyCube.Chest] = new Vector3(0f, ChestHalf.y, 0f);
            position[(int)BodyCube.Head] = new Vector3(0f, HeadLink, 0f);
            // The visor sits on the head's +z face, at HeadHalf.z from the centre, and is raised
            // 0.03.
            position[(int)BodyCube.Visor] = new Vector3(0f, HeadLink + 0.03f, HeadHalf.z);

            var upperArmCentre = new Vector3(0f, -UpperArmLength * 0.5f, 0f);
            var forearmCentre = new Vector3(0f, -ForearmLength * 0.5f, 0f);
            // The hand is 0.10 tall (see the sizes below), so a centre 0.05 past the forearm's end
            // puts the top of the hand at that end.
            var handCentre = new Vector3(0f, -(ForearmLength + 0.05f), 0f);

            position[(int)BodyCube.UpperArmR] = upperArmCentre;
            position[(int)BodyCube.ForearmR] = forearmCentre;
            position[(int)BodyCube.HandR] = handCentre;
            position[(int)BodyCube.UpperArmL] = upperArmCentre;
            position[(int)BodyCube.ForearmL] = forearmCentre;
            position[(int)BodyCube.HandL] = handCentre;

            var thighCentre = new Vector3(0f, -ThighLength * 0.5f, 0f);
            var shinCentre = new Vector3(0f, -ShinLength * 0.5f, 0f);
            // Boot centre world height is KneeHeight − ShinLength − 0.045 = AnkleHeight − 0.045 =
            // 0.045. That is half of the 0.09 boot height, so the sole rests at y = 0. The z
            // offset shifts the boot toward +z.
            var bootCentre = new Vector3(0f, -(ShinLength + 0.045f), 0.045f);

            position[(int)BodyCube.ThighR] = thighCentre;
            position[(int)BodyCube.ShinR] = shinCentre;
            position[(int)BodyCube.FootR] = bootCentre;
            position[(int)BodyCube.ThighL] = thighCentre;
            position[(int)BodyCube.ShinL] = shinCentre;
            position[(int)BodyCube.FootL] = bootCentre;

            return position;
        }

        static Vector3[] BuildCubeRestSize()
        {
            // These are full extents, so the hitbox-derived parts double their half-extents. The
            // visor and hand use fixed sizes.
            var size = new Vector3[CubeCount];
            size[(int)BodyCube.Hips] = HipsHalf * 2f;
            size[(int)BodyCube.Chest] = ChestHalf * 2f;
            size[(int)BodyCube.Head] = HeadHalf * 2f;
            size[(int)BodyCube.Visor] = new Vector3(0.20f, 0.06f, 0.03f);

            // The forearm reuses this size, whose length is UpperArmLength. That matches only
            // because ForearmLength equals UpperArmLength.
            var armSize = new Vector3(ArmHalf.x * 2f, UpperArmLength, ArmHalf.z * 2f);
            var handSize = new Vector3(0.14f, 0.10f, 0.16f);
            size[(int)BodyCube.UpperArmR] = armSize;
            size[(int)BodyCube.ForearmR] = armSize;
            size[(int)BodyCube.HandR] = handSize;
            size[(int)BodyCube.UpperArmL] = armSize;
            size[(int)BodyCube.ForearmL] = armSize;
            size[(int)BodyCube.HandL] = handSize;

            // The thigh and shin cross-sections are fixed, while their lengths match the joint
            // links, so each cube spans from one joint to the next.
            var thighSize = new Vector3(0.20f, ThighLength, 0.22f);
            var shinSize = new Vector3(0.20f, ShinLength, 0.22f);
            var bootSize = new Vector3(0.20f, AnkleHeight, 0.30f);
            size[(int)BodyCube.ThighR] = thighSize;
            size[(int)BodyCube.ShinR] = shinSize;
            size[(int)BodyCube.FootR] = bootSize;
            size[(int)BodyCube.ThighL] = thighSize;
            size[(int)BodyCube.ShinL] = shinSize;
            size[(int)BodyCube.FootL] = bootSize;

            return size;
        }
    }
}
