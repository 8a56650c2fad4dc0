using System.Collections.Generic;
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>One built gun: its root, the parts that move, their rest positions, the sight it
    /// wears and the poses the viewmodel holds it in.</summary>
    public sealed class GunModel
    {
        public Transform Root;
        public WeaponKind Kind;
        /// <summary>Attachment kit the gun was built with; -1 is the default kit.</summary>
        public int Mask = -1;
        public bool CanAds;
        public float RecoilScale = 1f;
        public bool Suppressed;

        // Sight.
        public float SightHeight;
        public SightKind Sight;
        public OpticSpec Optic;
        public Vector2 OpticWindow;
        public Transform OpticLens;
        public Transform RedDot;
        public Transform OpticTubeRear;
        public Transform ScopeEyepiece;
        public Transform LaserEmitter;

        // Moving parts and their homes.
        public Transform Magazine;
        public Vector3 MagazineHome;
        public Transform CyclePart;
        public Vector3 CyclePartHome;
        public float CycleTravel;
        public Transform LeftHand;
        public Vector3 LeftHandHome;
        public Transform RightHand;
        public Vector3 RightHandHome;
        public Transform Shell;
        public Transform Grip;
        public Transform SupportHandBox;
        public Vector3 SupportHandBoxHome;
        public Vector3 SupportHandAimedTuck;

        // Muzzle.
        public Transform Muzzle;
        public Transform MuzzleTip;
        public Transform Ejection;

        // Poses, relative to the view.
        public GunPose Hip;
        public GunPose Ads;
        public GunPose Sprint;

        /// <summary>Trees the owner never sees.</summary>
        public readonly List<Transform> HiddenInOwnView = new List<Transform>();
        /// <summary>Trees the owner doesn't see while aimed.</summary>
        public readonly List<Transform> HiddenInOwnViewWhileAimed = new List<Transform>();
        /// <summary>Cut-down boxes shown in place of parts hidden while aimed.</summary>
        public readonly List<GunAimedStandIn> AimedStandIns = new List<GunAimedStandIn>();
    }

    /// <summary>A gun's place in front of the eye: position and euler angles.</summary>
    public struct GunPose
    {
        public Vector3 Position;
        public Vector3 Euler;

        public GunPose(Vector3 position, Vector3 euler)
        {
            Position = position;
            Euler = euler;
        }
    }

    /// <summary>A box standing in for a part while aimed: at rest it matches the part, aimed it
    /// shrinks to the cut that stays under the sight window.</summary>
    public sealed class GunAimedStandIn
    {
        public Transform Box;
        public Vector3 RestPosition;
        public Vector3 RestScale;
        public Vector3 CutPosition;
        public Vector3 CutScale;
        /// <summary>ADS share from which the box morphs from rest to cut.</summary>
        public float MorphFrom;
    }
}
