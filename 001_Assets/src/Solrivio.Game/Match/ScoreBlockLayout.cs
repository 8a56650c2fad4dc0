/*
 * Animates a score block's geometry from one layout to another. Glide records both ends and a
 * start time. At eases between them with an out-cubic curve and settles on the target once the
 * time has run out. Snap jumps straight to a layout.
 */
using UnityEngine;

namespace Solrivio.Game
{
    public struct ScoreBlockReflow
    {
        ScoreBlockGeometry _from;
        ScoreBlockGeometry _to;
        float _start;
        float _seconds;
        bool _moving;

        public bool Moving { get { return _moving; } }
        public ScoreBlockGeometry Target { get { return _to; } }

        public void Snap(in ScoreBlockGeometry g)
        {
            _from = g;
            _to = g;
            _moving = false;
        }

        public void Glide(in ScoreBlockGeometry from, in ScoreBlockGeometry to, float now, float seconds)
        {
            // A zero, negative or NaN duration fails this test and snaps instead, so At never
            // divides by a non-positive length.
            if (!(seconds > 0f)) { Snap(in to); return; }
            _from = from;
            _to = to;
            _start = now;
            _seconds = seconds;
            _moving = true;
        }

        public ScoreBlockGeometry At(float now)
        {
            if (!_moving) return _to;
            float u = (now - _start) / _seconds;
            if (float.IsNaN(u) || now >= _start + _seconds || u >= 1f)
            {
                _moving = false;
                return _to;
            }
            return ScoreBlockLayout.Lerp(in _from, in _to, UiMotion.OutCubic(u));
        }
    }
}
