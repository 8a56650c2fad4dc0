using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// One body's reload sounds: each tick it walks the held gun's reload track (the stage's own
    /// track, ReloadRecipes.TrackFor) from where it was to where it is now, and every cue crossed
    /// plays the gun's own part (SoundDefs.ReloadPart) through GameAudio. With a LeadBank the walk
    /// looks ahead by the parts' lead, so each clip's click lands on its mark rather than after it.
    /// </summary>
    public sealed class ReloadCueEmitter
    {
        /// <summary>The bank whose clips' leads start the cues early; none, no lead.</summary>
        public SoundBank LeadBank;

        private readonly ReloadCue[] _crossed = new ReloadCue[8];
        private ReloadTrack _track;
        private float _passEnd = float.NaN;
        private float _walked;
        private float _lead;

        public void Update(CombatantState s, WeaponDef def, float simTime, bool mine, Vector3 chest, GameAudio audio)
        {
            if (s == null || def == null || !s.Alive || s.Phase != WeaponPhase.Reloading)
            {
                _track = null;
                return;
            }
            ReloadTrack track = ReloadRecipes.TrackFor(ReloadRecipes.For(def.Id), s.ReloadWasEmpty, s.ReloadStage);
            if (track == null)
            {
                _track = null;
                return;
            }
            // A new stage, or the same stage run again (the next shell), starts its walk over; a
            // small shift of the stage's end (a correction from the server) does not.
            float duration = Mathf.Max(ReloadTimeline.MinDuration, ReloadTimeline.Duration(def, s));
            if (track != _track || !(Mathf.Abs(s.PhaseEndTime - _passEnd) < duration * 0.5f))
            {
                _track = track;
                _passEnd = s.PhaseEndTime;
                _walked = -1f;
                _lead = LeadOf(track, def.Id) / duration;
            }
            float to = Mathf.Min(1f, ReloadTimeline.StageProgress(def, s, simTime) + _lead);
            if (to <= _walked)
                return;
            int n = ReloadRecipes.CuesCrossed(track, _walked, to, _crossed);
            _walked = to;
            for (int i = 0; i < n; i++)
            {
                if (audio != null)
                    audio.PlayReloadPart(SoundDefs.ReloadPart(def.Id, _crossed[i]), mine, chest);
            }
        }

        // The longest lead among the track's parts, in seconds.
        private float LeadOf(ReloadTrack track, WeaponId gun)
        {
            if (LeadBank == null || track.Cues == null)
                return 0f;
            float lead = 0f;
            for (int i = 0; i < track.Cues.Length; i++)
                lead = Mathf.Max(lead, ProceduralAudio.MechCycleLeadSeconds(SoundDefs.ReloadPart(gun, track.Cues[i].Cue), LeadBank));
            return lead;
        }
    }
}
