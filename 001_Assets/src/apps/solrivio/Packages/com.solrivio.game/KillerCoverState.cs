using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Whether the killer is out of sight. The first verdict is taken as it is; a changed
    /// verdict is only worded once it has outweighed the current one for
    /// <see cref="HoldSeconds"/>.
    /// </summary>
    public struct KillerCoverState
    {
        public const float HoldSeconds = 0.25f;
        private bool _primed;
        private bool _covered;
        private float _against;

        /// <summary>The last worded verdict.</summary>
        public bool Covered => _covered;

        /// <summary>Whether the very first look saw the killer.</summary>
        public bool FirstSeen { get; private set; }

        /// <summary>Seconds since the first observed look.</summary>
        public float SecondsSinceFirstLook { get; private set; }
        /// <summary>Looks that saw the killer.</summary>
        public int SeenLooks { get; private set; }
        /// <summary>Looks that did not.</summary>
        public int HiddenLooks { get; private set; }
        /// <summary>Verdict changes worded since the last reset.</summary>
        public int WordChanges { get; private set; }

        public void Reset() { this = default; }

        /// <summary>One observation. True = the verdict was worded now (first look or a change).</summary>
        public bool Step(bool seen, float dt)
        {
            bool hidden = !seen;
            if (seen) SeenLooks++; else HiddenLooks++;
            if (!_primed)
            {
                _primed = true;
                _covered = hidden;
                _against = 0f;
                FirstSeen = seen;
                SecondsSinceFirstLook = 0f;
                return true;
            }
            SecondsSinceFirstLook += Mathf.Max(0f, dt);
            if (hidden == _covered)
            {
                _against = Mathf.Max(0f, _against - dt);
                return false;
            }
            _against += dt;
            if (_against < HoldSeconds) return false;
            _covered = hidden;
            _against = 0f;
            WordChanges++;
            return true;
        }
    }
}
