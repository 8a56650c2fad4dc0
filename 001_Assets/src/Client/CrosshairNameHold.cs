namespace Solrivio.Game
{
    /// <summary>
    /// The eased hold behind a shown name box: remembers the name's last rect and eases a
    /// 0..1 hold toward 1 while the name is up and back to 0 when it is gone, so anything that
    /// steps above the name moves smoothly. Plain C#, testable headlessly.
    /// </summary>
    public sealed class CrosshairNameHold
    {
        /// <summary>
        /// 66 canvas px: the scale the hold is eased at, so the snap threshold applies in
        /// canvas units.
        /// </summary>
        public const float SpanPx = 66f;

        private bool _hasBox;
        private float _left;
        private float _right;
        private float _bottom;
        private float _top;

        /// <summary>The held input (0..1), exposed for tests and the inspector.</summary>
        public float Hold { get; private set; }

        /// <summary>
        /// One frame of the hold: records the rect while the name is up, eases toward 1 while
        /// up and 0 while gone, and forgets the rect once fully released so the next name is not
        /// compared against a stale one.
        /// </summary>
        public void Tick(bool nameUp, float left, float right, float bottom, float top, float dt, float seconds)
        {
            if (nameUp)
            {
                _hasBox = true;
                _left = left;
                _right = right;
                _bottom = bottom;
                _top = top;
            }

            Hold = EaseHold(Hold, nameUp ? 1f : 0f, dt, seconds);
            if (!nameUp && Hold == 0f)
            {
                _hasBox = false;
            }
        }

        /// <summary>
        /// The lift now: held input times the geometric step for the given rect.
        /// </summary>
        public float StepFor(float left, float right, float bottom, float top, float gap)
        {
            if (!_hasBox || !(Hold > 0f))
            {
                return 0f;
            }

            return Hold * TeammateMarkerRules.StepUp(left, right, bottom, top, _left, _right, _bottom, _top, gap);
        }

        /// <summary>
        /// Forget the name and rewind the hold.
        /// </summary>
        public void Reset()
        {
            Hold = 0f;
            _hasBox = false;
        }

        /// <summary>
        /// One frame of the hold: the step rule's own ease at SpanPx scale (EaseStep snaps a
        /// gap inside StepLandPx of that scale).
        /// </summary>
        public static float EaseHold(float current, float target, float dt, float seconds)
        {
            return TeammateMarkerRules.EaseStep(current * SpanPx, target * SpanPx, dt, seconds) / SpanPx;
        }
    }
}
