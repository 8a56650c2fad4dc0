using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// What the animation layers ask of the viewmodel in one frame. <see cref="WeaponAnimator.Step"/>
    /// clears it, every layer adds its part, and the viewmodel applies the sum.
    /// </summary>
    public struct AnimOutput
    {
        // Root motion added to the gun's pose.
        public bool HasRoot;
        public Vector3 RootPos;
        public Vector3 RootEuler;

        // How far the cycling part is back, 0..1; the largest request wins.
        public float Action;

        // A cycling part held back at rest (locked open on an empty magazine).
        public bool RestingSet;
        public float Resting;

        // Hand targets, blended in at HandWeight.
        public float HandWeight;
        public Vector3 HandPos;
        public Vector3 RightHandPos;
        public Vector3 ActionEuler;

        // A sprint pose in place of the gun's own.
        public bool SprintSet;
        public GunPose SprintPose;

        // A raise offset from the draw or inspect clip.
        public bool DrawSet;
        public Vector3 DrawPos;
        public Vector3 DrawEuler;

        // The knife's swing offset.
        public bool KnifeSet;
        public Vector3 KnifePos;
        public Vector3 KnifeEuler;

        // A prop for the off hand.
        public OffHandRequest OffHand;

        // A layer is drawing the tail of a reload.
        public bool ReloadTail;

        /// <summary>True when no layer asked for anything.</summary>
        public bool IsNeutral =>
            !HasRoot && !(Action > 0f) && !RestingSet && !(HandWeight > 0f) && !SprintSet
            && !DrawSet && !KnifeSet && !(OffHand.Weight > 0f) && OffHand.Prop == null;

        public void AddRoot(Vector3 position, Vector3 euler)
        {
            RootPos += position;
            RootEuler += euler;
            HasRoot = true;
        }

        public void RaiseAction(float action)
        {
            if (action > Action) Action = action;
        }

        public void SetResting(float resting)
        {
            Resting = resting;
            RestingSet = true;
        }

        public void SetHands(Vector3 handPos, Vector3 rightHandPos, Vector3 actionEuler, float weight)
        {
            HandPos = handPos;
            RightHandPos = rightHandPos;
            ActionEuler = actionEuler;
            HandWeight = weight;
        }

        public void SetSprint(GunPose pose)
        {
            SprintPose = pose;
            SprintSet = true;
        }

        public void SetDraw(Vector3 position, Vector3 euler)
        {
            DrawPos = position;
            DrawEuler = euler;
            DrawSet = true;
        }

        public void SetKnife(Vector3 position, Vector3 euler)
        {
            KnifePos = position;
            KnifeEuler = euler;
            KnifeSet = true;
        }

        public void RequestOffHand(float weight, Vector3 position, Vector3 euler, Transform prop)
        {
            OffHand = new OffHandRequest { Weight = weight, Position = position, Euler = euler, Prop = prop };
        }

        public void MarkReloadTail()
        {
            ReloadTail = true;
        }
    }

    /// <summary>The animation layers' tunables, with their defaults.</summary>
    public static class WeaponAnimTuning
    {
        public const float AimedPistolStrokeShareDefault = 0.35f;
        public const float DrawSpeedScaleDefault = 1f;
        public const float StrideSwingDegDefault = 2.5f;

        private static readonly float[] _fireStrokeShare = { 1f, 1f, 1f, 1f, 1f };

        public static bool InspectEnabled = true;
        public static float AimedPistolStrokeShare { get; private set; } = AimedPistolStrokeShareDefault;
        public static float DrawSpeedScale { get; private set; } = DrawSpeedScaleDefault;
        public static float StrideSwingDeg { get; private set; } = StrideSwingDegDefault;

        /// <summary>Scale on the fire stroke for a class; 1 outside the classes.</summary>
        public static float FireStrokeShareFor(WeaponAnimClass c)
        {
            int i = (int)c;
            return i >= 0 && i < _fireStrokeShare.Length ? _fireStrokeShare[i] : 1f;
        }

        public static void SetFireStrokeShare(WeaponAnimClass c, float share)
        {
            int i = (int)c;
            if (i >= 0 && i < _fireStrokeShare.Length) _fireStrokeShare[i] = Mathf.Max(0f, share);
        }

        public static void SetAimedPistolStrokeShare(float share) { AimedPistolStrokeShare = Mathf.Clamp01(share); }

        public static void SetDrawSpeedScale(float scale) { DrawSpeedScale = Mathf.Max(0.1f, scale); }

        public static void SetStrideSwingDeg(float degrees) { StrideSwingDeg = Mathf.Max(0f, degrees); }

        public static void ResetToDefaults()
        {
            for (int i = 0; i < _fireStrokeShare.Length; i++) _fireStrokeShare[i] = 1f;
            AimedPistolStrokeShare = AimedPistolStrokeShareDefault;
            DrawSpeedScale = DrawSpeedScaleDefault;
            StrideSwingDeg = StrideSwingDegDefault;
            InspectEnabled = true;
        }
    }
}
