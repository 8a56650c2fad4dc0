using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// DryFlourish display clip: one source frame is one design frame (per-weapon FPS), played on
    /// authored real timing — never stretched to the reload. Hold runs never enter this code.
    /// </summary>
    public sealed class FlourishClip
    {
        public readonly int GunId;
        public readonly FlourishShape Shape;
        public readonly ReloadTrack Track;              // the sim entry's track — matches FlourishPlan

        // Per displayed key, in play order (Duration times):
        public readonly PoseKey[] Keys;                 // the exact Euler tracks the exporter wrote
        public readonly Vector3[] HandPos;              // left-flank matched-IK target (null-safe zero)
        public readonly Vector3[] RightHandPos;         // right-flank target; zero = seated (no right)
        public readonly Vector3[] ActionEuler;          // per-key frame-local additive (pump slide layer)
        public readonly int[] Source;                   // source indices, play order (hold's back is 0)
        public readonly FlourishKeyKind[] Kinds;
        public readonly float Duration;
        public readonly float NaturalSeconds;
        public readonly float PeakTime, ReleaseTime;
        public readonly float CueTime;
        public readonly SoundId Cue;
        public readonly int SeatKey, PeakKey, ReleaseKey; // -1 when that shape has no such key

        public FlourishClip(int gunId, FlourishShape shape, ReloadTrack track,
                            PoseKey[] keys, Vector3[] handPos, Vector3[] rightHandPos,
                            Vector3[] actionEuler, int[] source, FlourishKeyKind[] kinds,
                            float naturalSeconds, float peakTime, float releaseTime,
                            float cueTime, SoundId cue, int seatKey, int peakKey, int releaseKey)
        {
            GunId = gunId;
            Shape = shape;
            Track = track;
            Keys = keys;
            HandPos = handPos;
            RightHandPos = rightHandPos;
            ActionEuler = actionEuler;
            Source = source;
            Kinds = kinds;
            Duration = AnimCurves.Duration(keys);
            NaturalSeconds = naturalSeconds;
            PeakTime = peakTime;
            ReleaseTime = releaseTime;
            CueTime = cueTime;
            Cue = cue;
            SeatKey = seatKey;
            PeakKey = peakKey;
            ReleaseKey = releaseKey;
        }

        /// <summary>Full evaluation at time t (clamped to the clip range).</summary>
        public void Sample(float t, out FlourishSample s)
        {
            s = default;
            if (Keys == null || Keys.Length == 0) return;
            if (float.IsNaN(t)) t = 0f;
            var n = Keys.Length;
            PoseSample ps;
            AnimCurves.Sample(Keys, t, out ps);
            s.Pos = ps.Pos;
            s.Euler = ps.Euler;
            var last = n - 1;
            if (t <= Keys[0].T) { Parts(0, 0, 0f, ref s); return; }
            if (t >= Keys[last].T) { Parts(last, last, 0f, ref s); return; }
            var hi = 0;
            while (hi < last - 1 && t >= Keys[hi + 1].T) hi++;
            var span = Keys[hi + 1].T - Keys[hi].T;
            var u = span > 0f ? (t - Keys[hi].T) / span : 1f;
            Parts(hi, hi + 1, u, ref s);
        }

        private void Parts(int a, int b, float u, ref FlourishSample s)
        {
            s.Action = Keys[a].Action + (Keys[b].Action - Keys[a].Action) * u;
            s.HandPos = HandPos[a] + (HandPos[b] - HandPos[a]) * u;
            s.RightHandPos = RightHandPos[a] + (RightHandPos[b] - RightHandPos[a]) * u;
            s.ActionEuler = ActionEuler[a] + (ActionEuler[b] - ActionEuler[a]) * u;
        }

        public float TimeOf(int index) => Keys[index].T;
    }
}
