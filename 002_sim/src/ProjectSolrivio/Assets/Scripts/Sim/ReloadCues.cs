using System.Numerics;

namespace Solrivio.Sim
{
    // Keys and cue points of one reload animation.
    public sealed class ReloadTrack
    {
        public ReloadKey[] Keys;
        public ReloadCuePoint[] Cues;

        public ReloadTrack()
        {
            // Empty arrays: a track nobody baked still yields a clean (no-key,
            // no-cue) view instead of a null deref in the sampler.
            Keys = System.Array.Empty<ReloadKey>();
            Cues = System.Array.Empty<ReloadCuePoint>();
        }
    }

    // Reload tuning per weapon.
    public sealed class ReloadRecipe
    {
        public WeaponId Id;
        public ReloadActionStyle Style;
        public Vector3 MagOutDir;
        public float MagTravel;
        public bool ActionOpenOnEmpty;
        public ReloadTrack Tactical;
        public ReloadTrack Empty;
        public ReloadTrack ShellOpen;
        public ReloadTrack ShellInsert;
        public ReloadTrack ShellClose;
        public ReloadTrack ShellPump;
    }
}
