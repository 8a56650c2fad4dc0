using System.Numerics;

namespace Solrivio.Sim
{
    // One key of a reload track: the pose at normalised time T. Positions are
    // offsets from the weapon's rest pose; Mag, Action and Hand run 0..1.
    public struct ReloadKey
    {
        public float T;
        public Vector3 GunPos;
        public Vector3 GunEuler;
        public Vector3 MagEuler;
        public float Mag;
        public float Action;
        public float Hand;
        public Vector3 HandPos;
        public Vector3 MagPos;
        public Vector3 RightHandPos;
        public Vector3 ActionEuler;
    }

    // A reload track evaluated at one time (`ReloadRecipes.Evaluate`).
    public struct ReloadSample
    {
        public Vector3 GunPos;
        public Vector3 GunEuler;
        public Vector3 MagEuler;
        public float Mag;
        public float Action;
        public float Hand;
        public Vector3 HandPos;
        public Vector3 MagPos;
        public Vector3 RightHandPos;
        public Vector3 ActionEuler;
    }

    // A sound cue at normalised time T of a reload track.
    public struct ReloadCuePoint
    {
        public float T;
        public ReloadCue Cue;
    }

    // The sounds a reload makes.
    public enum ReloadCue : byte
    {
        MagOut,
        MagIn,
        ActionOpen,
        Action,
        ShellInsert,
    }

    // How a weapon's action is worked at the end of a reload.
    public enum ReloadActionStyle : byte
    {
        PistolSlideRelease,
        BoltAction,
        PumpRack,
        DeagleSlingshot,
        AkSideBolt,
        ArBoltCatch,
        Mp5LockAndSlap,
        Mac10TopKnob,
        Mp9RearHandle,
    }
}
