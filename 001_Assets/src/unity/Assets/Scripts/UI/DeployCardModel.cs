using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// What the card should do, read off
    /// facts that already exist: the input map, the pointer lock, whether
    /// a touch has begun, and whether anything outranks it on screen. No
    /// MonoBehaviour, no Unity Canvas type, no clock of its own — a test sets
    /// each field on this value and steps a clock by hand instead of standing up a
    /// scene.
    /// </summary>
    public struct DeployCardInputs
    {
        public bool PointerLocked;
        public bool Touch;
        public bool Touched;
        public bool InputEnabled;
        public bool Covered;
        public bool OtherScreen;
        public bool MatchOver;
        public bool PhotoMode;
        // The inputs while waiting for the first input: input enabled, nothing
        // else set.
        public static DeployCardInputs Waiting => new DeployCardInputs { InputEnabled = true };
    }

    /// <summary>
    /// <see cref="DeployCard"/>'s visible state as a plain class: the motion
    /// primitive run over the card's own timing, and what counts as "dismissed".
    /// No MonoBehaviour, no Unity Canvas type, so a test drives one directly off a
    /// clock the caller owns.
    ///
    /// Nothing here writes a colour or a pixel position: it produces a number in
    /// 0..1 and a pixel offset, and <see cref="DeployCard"/> applies them.
    /// </summary>
    public sealed class DeployCardModel
    {
        public DeployCardPhase Phase { get; private set; }

        /// <summary>Whole-card opacity, 0..1.</summary>
        public float Alpha { get; private set; }

        /// <summary>The card's drop or rise, in pixels.</summary>
        public float OffsetY { get; private set; }

        // The CTA's repeating blink is a separate wave running on top of the
        // one-shot fade in. It rides its own field so the card fade-in (Alpha)
        // and the blink never fight over one value.
        public float CtaAlpha { get; private set; } = 1f;

        private float _enterAt = float.NaN;
        private float _leaveAt;
        private float _leaveFrom;
        private float _lastAlpha;   // the last alpha actually written, so a dismissal picks its fade up from there

        public bool EverShown => !float.IsNaN(_enterAt);

        // False only once the dismissal fade has finished — one field instead of a
        // branch in every caller that asks "should this still be drawn at all".
        public bool Alive => Phase != DeployCardPhase.Gone;

        public void Reset()
        {
            Phase = DeployCardPhase.Waiting;
            _enterAt = float.NaN;
            _leaveAt = 0f;
            _leaveFrom = 0f;
            _lastAlpha = 0f;
            Alpha = 0f;
            OffsetY = 0f;
            CtaAlpha = 1f;
        }

        /// <summary>Whether the card should be on screen this frame at all, given nothing
        /// has dismissed it yet: input enabled, nothing covering it, no other
        /// screen, not in photo mode.</summary>
        public static bool Wanted(in DeployCardInputs i) =>
            !i.Covered && i.InputEnabled && !i.OtherScreen && !i.PhotoMode;

        /// <summary>What dismisses the card: the match ending, or else the pointer
        /// lock being caught (desktop) or a touch (touch).</summary>
        public static bool Leaves(in DeployCardInputs i)
        {
            if (i.MatchOver) return true;
            return i.Touch ? i.Touched : i.PointerLocked;
        }

        /// <summary>One frame of the card's own timing. <paramref name="now"/> is the
        /// clock the caller owns, so the dismissal fade runs on the same timeline
        /// as the entry.</summary>
        public void Step(in DeployCardInputs i, float now)
        {
            if (Phase == DeployCardPhase.Gone) { Alpha = 0f; OffsetY = 0f; return; }
            if (Phase != DeployCardPhase.Leaving && Leaves(in i))
            {
                // Nothing was ever drawn, so there is nothing to fade out of: mark
                // it dismissed outright rather than taking it through a fade that
                // sets no observable value.
                if (!(_lastAlpha > 0f)) { Finish(); return; }
                Phase = DeployCardPhase.Leaving;
                _leaveAt = now;
                _leaveFrom = _lastAlpha;
            }

            if (Phase == DeployCardPhase.Leaving)
            {
                var k = now - _leaveAt;
                var recipe = DeployCardTuning.Leave;
                if (UiMotion.Done(recipe, k))
                {
                    Finish();
                    return;
                }
                Alpha = _leaveFrom * UiMotion.AlphaAt(recipe, k);
                OffsetY = UiMotion.OffsetAt(recipe, k).y;
                _lastAlpha = Alpha;
                return;
            }

            if (!Wanted(in i)) { Alpha = 0f; OffsetY = 0f; _lastAlpha = 0f; return; }
            if (float.IsNaN(_enterAt)) { _enterAt = now; Phase = DeployCardPhase.Showing; }
            var t = now - _enterAt;
            Alpha = UiMotion.AlphaAt(UiMotion.Drop, t);
            OffsetY = UiMotion.OffsetAt(UiMotion.Drop, t).y;
            var pulse = DeployCardTuning.PulsePeriod;
            CtaAlpha = pulse > 0f ? UiMotion.PulseLive(t, 1f / pulse, 1f, DeployCardTuning.PulseLow) : 1f;
            _lastAlpha = Alpha;
        }

        void Finish()
        {
            Phase = DeployCardPhase.Gone;
            Alpha = 0f;
            OffsetY = 0f;
            _lastAlpha = 0f;
        }
    }

    /// <summary>
    /// The resume prompt shown once the deploy card is gone and the pointer is
    /// free, with a small fade so it never snaps on. Desktop only: it never shows
    /// on touch.
    ///
    /// A plain class like <see cref="DeployCardModel"/>: no MonoBehaviour, no
    /// Canvas type, so a test can compute it in isolation.
    /// </summary>
    public sealed class ResumePromptModel
    {
        /// <summary>Whole-prompt opacity, 0..1.</summary>
        public float Alpha { get; private set; }

        /// <summary>Whether the prompt currently wants to be on screen (true) or
        /// fading down to nothing (false) — independent of <see cref="Alpha"/>
        /// itself, so a test between the toggle and the settled fade can tell
        /// "shown/hidden, still fading" apart from "settled".</summary>
        public bool Wanted { get; private set; }

        public void Reset()
        {
            Alpha = 0f;
            Wanted = false;
        }

        /// <summary>Whether the prompt earns a place this frame, from the same inputs
        /// <see cref="DeployCardModel.Wanted"/> reads for the card itself.</summary>
        public static bool Shows(bool deployGone, in DeployCardInputs i) =>
            deployGone
            && !i.PointerLocked
            && i.InputEnabled
            && !i.OtherScreen
            && !i.Covered
            && !i.MatchOver
            && !i.Touch
            && !i.PhotoMode;

        /// <summary>One frame of the fade: steps <see cref="Alpha"/> toward 1 or 0,
        /// whichever <see cref="Shows"/> currently asks for, taking
        /// <see cref="DeployCardTuning.ResumeFadeSeconds"/> across the whole range.</summary>
        public void Step(bool deployGone, in DeployCardInputs i, float dt)
        {
            Wanted = Shows(deployGone, in i);
            var target = Wanted ? 1f : 0f;
            var fade = DeployCardTuning.ResumeFadeSeconds;
            if (!(fade > 0f))
            {
                Alpha = target;
                return;
            }
            var step = dt > 0f ? dt / fade : 0f;
            var alpha = Alpha;
            if (alpha < target) alpha = alpha + step >= target ? target : alpha + step;
            else if (alpha > target) alpha = alpha - step <= target ? target : alpha - step;
            Alpha = alpha;
        }
    }
}
