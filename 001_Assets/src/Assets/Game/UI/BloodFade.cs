using UnityEngine;

namespace Solrivio.Game
{
    /// How the blood moves between steps: crossfaded, or snapped with no motion while animation
    /// is settled. A crossfade leaves a solid level with a partial band painted over it.
    public sealed class BloodFade
    {
        int _from;
        int _to;
        float _start = float.NegativeInfinity;

        public int Target => _to;

        public void Snap(int step)
        {
            _from = step;
            _to = step;
            _start = float.NegativeInfinity;
        }

        public float Progress(float now)
        {
            float span = HurtEffectsTuning.BloodCrossfadeSeconds;
            if (_from == _to || HudAnim.Settled || !(span > 0f) || float.IsNegativeInfinity(_start))
            {
                return 1f;
            }
            return Mathf.Clamp01((now - _start) / span);
        }

        /// The renderer calls this to retarget while a glide is running, so the from-step is
        /// captured at the instant of the retarget, not the last render.
        public void SetTarget(int step, float now)
        {
            if (step == _to) { return; }
            if (Progress(now) >= 0.5f) { _from = _to; }
            _to = step;
            _start = now;
            if (_from == _to) { Snap(step); }
        }

        /// The solid level, and the partial band painted over it (alpha 0 ⇒ the band is nothing).
        public void Sample(float now, out int solid, out int lo, out int hi, out float bandAlpha)
        {
            float p = Progress(now);
            if (p >= 1f || _from == _to)
            {
                solid = _to; lo = hi = _to; bandAlpha = 0f;
                return;
            }
            solid = Mathf.Min(_from, _to);
            lo = solid;
            hi = Mathf.Max(_from, _to);
            bandAlpha = _to > _from ? p : 1f - p;
        }
    }
}
