using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Eases the crosshair's gap across a change of gun. Within one gun the gap follows its
    /// spread as the sim gives it; when another gun comes up, the gap slides from where it was
    /// drawn to the new gun's over EaseSeconds instead of jumping. Forget (the crosshair hidden)
    /// makes the next step start at its target.
    /// </summary>
    public sealed class CrosshairGapEase
    {
        public const float EaseSeconds = 0.15f;

        private bool _known;
        private int _key;
        private float _shown;
        private float _from;
        private float _since;

        /// <summary>One key per gun in a slot.</summary>
        public static int GunKey(int slot, int gun)
        {
            return slot * 1024 + gun;
        }

        public float Step(int key, float target, float now)
        {
            if (!_known)
            {
                _known = true;
                _key = key;
                _since = float.NegativeInfinity;
            }
            else if (key != _key)
            {
                _key = key;
                _from = _shown;
                _since = now;
            }
            float t = EaseSeconds > 0f ? (now - _since) / EaseSeconds : 1f;
            _shown = t >= 1f || t < 0f ? target : Mathf.Lerp(_from, target, Mathf.SmoothStep(0f, 1f, t));
            return _shown;
        }

        public void Forget()
        {
            _known = false;
        }
    }
}
