using System;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Rolls a displayed number to its new value instead of swapping it. Small steps and
    /// instant motion snap straight to the value, and a roll that lands pulses the label.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UiTicker : MonoBehaviour
    {
        /// <summary>
        /// Steps of this many units or fewer land at once instead of rolling.
        /// </summary>
        public static int InstantSteps = 1;

        // shared, not per instance
        public static void ResetTuning() { InstantSteps = 1; }

        /// <summary>
        /// Whether a roll that lands pulses the label's scale.
        /// </summary>
        public bool Kicks = true;
        /// <summary>
        /// The clock every roll here reads. NaN means the real one.
        /// </summary>
        public float PinnedNow = float.NaN;

        public float Now
        {
            get
            {
                return float.IsNaN(PinnedNow) ? FrameClock.Now : PinnedNow;
            }
        }
        // Caps how often tick cues fire during a roll; zero or less uses the shared motion interval.
        public int MaxTicksPerSecond;

        public bool Rolling { get { return _rolling; } }
        /// <summary>The number being counted toward, or the shown one when no roll is running.</summary>
        public int TargetUnits { get { return _rolling ? _toUnits : _shownUnits; } }
        public int ShownUnits { get { return _shownUnits; } }
        public float ShownValue { get { return (_shownFormat ?? _format).ValueOf(_shownUnits); } }
        public bool HasShown { get { return _hasShown; } }
        /// <summary>The format the current value is counted in.</summary>
        public UiTickerFormat Format { get { return _format; } }
        /// <summary>Body length in seconds of the last started roll.</summary>
        public float RollSeconds { get { return _seconds; } }
        /// <summary>Tick cues emitted during the last started roll.</summary>
        public int Ticks { get; private set; }
        /// <summary>Rolls that reached their value through <see cref="Land"/>.</summary>
        public int Lands { get; private set; }
        /// <summary>How many times the text actually took a value.</summary>
        public int Writes { get; private set; }

        private ITickerTarget _target;
        private bool _resolved;
        private string _formatSource;
        private UiTickerFormat _format = UiTickerFormat.Plain;

        private bool _hasShown;
        private int _shownUnits;
        /// <summary>
        /// The format <see cref="_shownUnits"/> was written with, so a format change rewrites
        /// the text even when the units are unchanged.
        /// </summary>
        private UiTickerFormat _shownFormat;

        private bool _rolling;
        private int _fromUnits;
        private int _toUnits;
        private float _start;
        private float _delay;
        private float _seconds;
        private float _lastTick;
        private bool _ticked;

        // The landing pulse runs through the shared animator.
        private UiAnimator _animator;
        private int _kickHandle;

        /// <summary>
        /// The scale the label rests at, which the landing pulse starts from and returns to.
        /// </summary>
        private float _kickRest = 1f;

        /// <summary>
        /// The ticker on the text's object, bound to that text.
        /// </summary>
        public static UiTicker On(TMP_Text text)
        {
            if (text == null) return null;
            var host = Host(text.gameObject);
            // rebind when the host drives no text yet or a different one
            var existing = host._target as TmpTickerTarget;
            if (existing == null || existing.Text != text)
                host.Bind(new TmpTickerTarget(text));
            return host;
        }

        public static UiTicker On(BlockText text)
        {
            if (text == null) return null;
            var host = Host(text.gameObject);
            var existing = host._target as BlockTextTickerTarget;
            if (existing == null || existing.Text != text)
                host.Bind(new BlockTextTickerTarget(text));
            return host;
        }

        private static UiTicker Host(GameObject go)
        {
            var ticker = go.GetComponent<UiTicker>();
            if (ticker == null)
            {
                ticker = go.AddComponent<UiTicker>();
                // born off; a roll enables it
                ticker.enabled = false;
            }
            return ticker;
        }

        /// <summary>
        /// Binds explicitly, for a value kept outside the text component's <c>text</c> string.
        /// </summary>
        public void Bind(ITickerTarget target)
        {
            _target = target;
            _resolved = true;
            if (_hasShown && _target != null)
            {
                // the new target shows the value already presented
                _target.Show(_shownUnits, _shownFormat);
                Writes++;
            }
        }

        // Resolution is lazy: the target is looked up on first use.
        private void Resolve()
        {
            _resolved = true;
            var tmp = GetComponent<TMP_Text>();
            if (tmp != null) { _target = new TmpTickerTarget(tmp); return; }
            var block = GetComponent<BlockText>();
            if (block != null) _target = new BlockTextTickerTarget(block);
        }

        /// <summary>The target this drives, or null when neither text type is on the same object.</summary>
        public ITickerTarget Target { get { if (!_resolved) Resolve(); return _target; } }

        /// <summary>Rolls to <paramref name="value"/> in whole <paramref name="format"/> units.</summary>
        public void SetValue(int value, string format = null, float delay = 0f, float seconds = 0f)
        {
            UseFormat(format);
            RollUnits(_format.UnitsOf(value), delay, seconds);
        }

        /// <summary>Rolls to a fractional <paramref name="value"/> in whole <paramref name="format"/> units.</summary>
        public void SetValue(float value, string format = null, float delay = 0f, float seconds = 0f)
        {
            UseFormat(format);
            RollUnits(_format.UnitsOf(value), delay, seconds);
        }

        /// <summary>Prints <paramref name="value"/> now, no motion.</summary>
        public void Snap(int value, string format = null)
        {
            UseFormat(format);
            SnapUnits(_format.UnitsOf(value));
        }

        public void Snap(float value, string format = null)
        {
            UseFormat(format);
            SnapUnits(_format.UnitsOf(value));
        }

        /// <summary>Rolls from <paramref name="from"/> to <paramref name="to"/>, start and all — a count-up must never open on its own destination.</summary>
        public void RollFrom(int from, int to, string format = null, float delay = 0f,
            float seconds = 0f)
        {
            UseFormat(format);
            SnapUnits(_format.UnitsOf(from));
            RollUnits(_format.UnitsOf(to), delay, seconds);
        }

        public void RollFrom(float from, float to, string format = null, float delay = 0f,
            float seconds = 0f)
        {
            UseFormat(format);
            SnapUnits(_format.UnitsOf(from));
            RollUnits(_format.UnitsOf(to), delay, seconds);
        }

        /// <summary>Lands on the current target at once, through the same single writer an exhausted roll uses.</summary>
        public void Finish()
        {
            if (!_rolling) return;
            if (UiMotion.Instant) SnapUnits(_toUnits);
            else Land();
        }

        /// <summary>Stops rolling and unhooks the update, leaving whatever was presented.</summary>
        public void Stop()
        {
            _rolling = false;
            enabled = false;
        }

        private void LateUpdate() { Tick(Now); }

        /// <summary>Runs one step on this ticker's clock, so a test can drive the write path deterministically.</summary>
        public void Tick() { Tick(Now); }

        // The format string is parsed only when a different string arrives.
        private void UseFormat(string format)
        {
            if (format == null || ReferenceEquals(format, _formatSource)) return;
            _formatSource = format;
            _format = UiTickerFormat.Of(format);
        }

        /// <summary>One step of the motion, with the clock passed in rather than read off the instance.</summary>
        public void Tick(float now)
        {
            if (!_rolling) { enabled = false; return; }
            if (UiMotion.Instant) { SnapUnits(_toUnits); return; }

            var elapsed = now - _start;
            if (float.IsNaN(elapsed)) elapsed = 0f;
            if (elapsed >= _delay + _seconds) { Land(); return; }
            if (elapsed < _delay) return;

            var progress = UiMotion.Ease(UiMotion.TickerEase, (elapsed - _delay) / _seconds, UiMotion.BackOvershoot);
            long span = (long)_toUnits - _fromUnits;
            long magnitude = (long)Math.Truncate((double)span * progress);
            // the final unit is left to Land
            if (magnitude == span) magnitude += span > 0 ? -1 : 1;
            var candidate = (int)(_fromUnits + magnitude);
            if (candidate == _shownUnits) return;          // not a character yet

            Write(candidate);
            // tick cues are paced on the same clock the roll reads
            if (_ticked && now >= _lastTick && now - _lastTick < MinTickInterval) return;
            _lastTick = now;
            _ticked = true;
            Ticks++;
            UiFeedback.Emit(UiCue.TickerTick, span != 0
                ? (float)(magnitude / (double)span) : 1f);
        }

        public float MinTickInterval
        {
            get
            {
                return MaxTicksPerSecond > 0
                    ? 1f / MaxTicksPerSecond
                    : UiMotion.TickerMinInterval;
            }
        }

        /// <summary>
        /// Rolls to <paramref name="to"/>, or snaps when nothing was shown yet or motion is instant.
        /// </summary>
        private void RollUnits(int to, float delay, float seconds)
        {
            if (!_hasShown || UiMotion.Instant)
            {
                SnapUnits(to);
                return;
            }
            // Already rolling to this value: only a format change is written.
            if (_rolling && to == _toUnits)
            {
                if (!ReferenceEquals(_format, _shownFormat)) Write(_shownUnits);
                return;
            }
            if (to == _shownUnits)
            {
                // an identical value still ends any roll in flight
                _rolling = false;
                Write(to);
                enabled = false;
                return;
            }

            if (float.IsNaN(delay) || delay < 0f) delay = 0f;
            long span = (long)to - _shownUnits;
            if (span < 0) span = -span;

            _fromUnits = _shownUnits;
            _toUnits = to;
            _start = Now;
            _delay = delay;

            // Small steps land without a body.
            if (span <= InstantSteps) _seconds = 0f;
            // A caller-chosen duration goes through the HUD timing.
            else if (seconds > 0f && !float.IsInfinity(seconds))
            {
                _seconds = HudAnim.SecondsOf(null, seconds);
            }
            else
            {
                // Otherwise the duration follows the size of the change in displayed values.
                _seconds = UiMotion.TickerSeconds(span / (double)_format.Scale);
            }
            Ticks = 0;
            _rolling = true;

            // Relabel before any body: a unit change is not part of the animation.
            if (!ReferenceEquals(_format, _shownFormat)) Write(_shownUnits);

            // No wait and no duration: land now instead of running an empty roll.
            if (_delay <= 0f && _seconds <= 0f) { Land(); return; }

            enabled = true;
        }

        /// <summary>Writes <paramref name="units"/> at once and ends any roll.</summary>
        private void SnapUnits(int units)
        {
            _rolling = false;
            Write(units);
            enabled = false;
        }

        // A roll's end: writes the target, emits the landing cue and pulses the label.
        private void Land()
        {
            _rolling = false;
            Write(_toUnits);
            Lands++;
            UiFeedback.Emit(UiCue.TickerLand, 1f);
            Kick();
            enabled = false;
        }

        /// <summary>
        /// Pulses the label's scale when a roll lands. A pulse still running from this ticker
        /// is finished first; a scale animation from elsewhere on the same rect is left alone
        /// and no pulse is played. The pulse starts from and returns to the label's resting scale.
        /// </summary>
        private void Kick()
        {
            if (!Kicks)
                return;
            if (!(transform is RectTransform rt))
                return;
            if (_animator == null)
                _animator = UiAnimator.For(this);
            // no animator available: no pulse
            if (_animator == null)
                return;
            if (_kickHandle != 0 && _animator.IsLive(_kickHandle))
            {
                _animator.Finish(_kickHandle);
            }
            else
            {
                if (_animator.IsAnimating(rt, UiTweenKind.Scale))
                    return;
                _kickRest = rt.localScale.x;
            }
            var recipe = UiMotion.Kick;
            _kickHandle = _animator.Scale(rt, _kickRest * recipe.ScaleFrom,
                _kickRest * recipe.ScaleTo, recipe, 0f, 0f);
        }

        /// <summary>
        /// The single writer of the text. Skips a write that repeats the shown value in the
        /// same format.
        /// </summary>
        private void Write(int units)
        {
            if (_hasShown && units == _shownUnits
                && ReferenceEquals(_format, _shownFormat)) return;
            _hasShown = true;
            _shownUnits = units;
            _shownFormat = _format;
            var target = Target;
            if (target == null) return;
            target.Show(units, _format);
            Writes++;
        }
    }
}
