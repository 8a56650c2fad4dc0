/*
 * Drives the small pin and spoon pieces on a held grenade in the first-person view, using
 * per-frame weapon animation data. Step runs Track, then an optional Force override, then
 * Evaluate, then Draw. Track turns cook and throw phases into a grenade lifecycle of new grenade
 * and release. Evaluate turns the stored start times into pin and spoon offsets plus a squeeze dip
 * for the hand. Draw builds cube parts under the grenade transform and poses them. All state is
 * static and shared, and while the spoon flies it is reparented to the grenade's grandparent,
 * where a GrenadeSpoonWatch on it puts it back if a frame passes without Draw.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Each tunable has a Default, and most have a Min and Max that the matching Set method clamps
    /// to; the timing math reads the live static fields, not the Default constants.
    /// </summary>
    public static class GrenadeHandParts
    {
        /// <summary>
        /// Part sizes are in flight-space units; EnsureBuilt divides them by the grenade's own axis
        /// lengths so the cubes keep this size whatever the grenade's scale.
        /// </summary>
        public static readonly Vector3 PinSizeMetres = new Vector3(0.012f, 0.012f, 0.003f);
        public static readonly Vector3 SpoonSizeMetres = new Vector3(0.006f, 0.03f, 0.004f);

        /// <summary>
        /// Seats are in grenade-local units; the embed fraction decides how much of the part sinks
        /// below its seat (see EnsureBuilt).
        /// </summary>
        public static readonly Vector3 PinSeat = new Vector3(0.180f, 0.500f, -0.300f);
        public const float PinSeatEmbed = 0.30f;

        public static readonly Vector3 SpoonSeat = new Vector3(0.180f, 0.060f, -0.500f);
        public const float SpoonSeatEmbed = 0.25f;

        /// <summary>
        /// Each colour is the palette entry multiplied by its scale, with alpha forced back to 1 in
        /// EnsureBuilt.
        /// </summary>
        public const int PinPaletteIndex = 13;
        public const float PinPaletteScale = 0.78f;
        public const int SpoonPaletteIndex = 1;
        public const float SpoonPaletteScale = 1.00f;

        public const string PinName = "Held Grenade Pin";
        public const string SpoonName = "Held Grenade Spoon";

        /// <summary>
        /// Fallbacks for Apply when no matching viewmodel frame or runner config exists.
        /// </summary>
        public const float DefaultReleaseProgress = 0.42f;
        public const float DefaultThrowTime = 0.50f;

        /// <summary>
        /// Full pin slide reached at progress 1, expressed in flight-space axes and converted to
        /// grenade-local in Draw; the setter limits each axis to ±0.15.
        /// </summary>
        public static readonly Vector3 PinTravelMetresDefault = new Vector3(0.050f, 0.020f, 0f);
        public static Vector3 PinTravelMetres = PinTravelMetresDefault;

        /// <summary>
        /// Time to reach full travel on a cooked pull; a quick pull scales it by FlashPinSeconds /
        /// PinHideSeconds in PinAt.
        /// </summary>
        public const float PinMoveSecondsDefault = 0.090f;
        public const float PinMoveSecondsMin = 0.03f;
        public const float PinMoveSecondsMax = 0.20f;
        public static float PinMoveSeconds = PinMoveSecondsDefault;

        /// <summary>
        /// On a cooked pull the pin stays visible this long after its start time.
        /// </summary>
        public const float PinHideSecondsDefault = 0.140f;
        public const float PinHideSecondsMin = 0.06f;
        public const float PinHideSecondsMax = 0.30f;
        public static float PinHideSeconds = PinHideSecondsDefault;

        public const float PinTurnDegDefault = 90.000f;
        public const float PinTurnDegMin = 0f;
        public const float PinTurnDegMax = 180f;
        public static float PinTurnDeg = PinTurnDegDefault;

        /// <summary>
        /// Hide time for the quick pull that NewGrenade picks when a grenade is thrown without
        /// cooking.
        /// </summary>
        public const float FlashPinSecondsDefault = 0.060f;
        public const float FlashPinSecondsMin = 0.03f;
        public const float FlashPinSecondsMax = 0.12f;
        public static float FlashPinSeconds = FlashPinSecondsDefault;

        /// <summary>
        /// Initial spoon velocity in flight-space units per second; gravity acts on y only, and the
        /// setter clamps each axis to ±4.
        /// </summary>
        public static readonly Vector3 SpoonVelocityDefault = new Vector3(0.60f, 1.20f, 0f);
        public static Vector3 SpoonVelocity = SpoonVelocityDefault;

        public const float SpoonGravityDefault = 9.800f;
        public const float SpoonGravityMin = 0f;
        public const float SpoonGravityMax = 20f;
        public static float SpoonGravity = SpoonGravityDefault;

        public const float SpoonSpinDegPerSecDefault = 900.000f;
        public const float SpoonSpinDegPerSecMin = 0f;
        public const float SpoonSpinDegPerSecMax = 1800f;
        public static float SpoonSpinDegPerSec = SpoonSpinDegPerSecDefault;

        /// <summary>
        /// Flight length; once it passes, Evaluate ends the flight and Draw reattaches the spoon,
        /// hidden because it is no longer on.
        /// </summary>
        public const float SpoonHideSecondsDefault = 0.350f;
        public const float SpoonHideSecondsMin = 0.10f;
        public const float SpoonHideSecondsMax = 0.60f;
        public static float SpoonHideSeconds = SpoonHideSecondsDefault;

        /// <summary>
        /// When false, an uncooked throw hides the spoon at release instead of flinging it.
        /// </summary>
        public const bool SpoonOnFlashDefault = true;
        public static bool SpoonOnFlash = SpoonOnFlashDefault;

        public const float SqueezeMetresDefault = 0.0015f;
        public const float SqueezeMetresMin = 0f;
        public const float SqueezeMetresMax = 0.004f;
        public static float SqueezeMetres = SqueezeMetresDefault;

        public const float SqueezeSecondsDefault = 0.080f;
        public const float SqueezeSecondsMin = 0.03f;
        public const float SqueezeSecondsMax = 0.20f;
        public static float SqueezeSeconds = SqueezeSecondsDefault;

        public const float SqueezeIntervalSecondsDefault = 1.000f;
        public const float SqueezeIntervalSecondsMin = 0.5f;
        public const float SqueezeIntervalSecondsMax = 2f;
        public static float SqueezeIntervalSeconds = SqueezeIntervalSecondsDefault;

        /// <summary>
        /// Per-grenade lifecycle state, cleared by DropGrenade on an epoch change; _grenades and
        /// _flights only count up until ResetState.
        /// </summary>
        static int _epoch;
        static bool _wasArmed;
        static bool _released;
        /// <summary>
        /// Negative infinity so no earlier throw end exists before the first release.
        /// </summary>
        static float _releasedThrowEnd = float.NegativeInfinity;
        static int _grenades;
        static bool _hasGrenade;
        static bool _cooked;
        /// <summary>
        /// NaN means no pin timeline yet, so Evaluate keeps the pin at rest.
        /// </summary>
        static float _pinOrigin = float.NaN;
        static bool _pinQuick;
        static bool _spoonOn = true;
        static bool _flying;
        static float _flightStart;
        static bool _launchPending;
        static int _flights;
        static Vector3 _pinOffset;
        static float _pinTurn;
        static bool _pinShown = true;
        static float _pinProgress;
        static Vector3 _spoonOffset;
        static float _spoonSpin;
        static float _flightSeconds;
        static float _handDip;
        static int _dipEpoch;
        /// <summary>
        /// NaN so HandDipFor never matches before the first Evaluate, since NaN compares unequal to
        /// everything.
        /// </summary>
        static float _dipSimNow = float.NaN;

        /// <summary>
        /// Scene objects made by EnsureBuilt; _flightSpace is the grenade's grandparent, the space
        /// the spoon flies in.
        /// </summary>
        static bool _built;
        static Transform _builtFor;
        static Transform _flightSpace;
        static Transform _pin;
        static Transform _spoon;
        static Vector3 _pinRest;
        static Vector3 _spoonRest;
        static Vector3 _spoonRestScale;
        /// <summary>
        /// True while the spoon is parented to _flightSpace rather than to the grenade.
        /// </summary>
        static bool _spoonInFlight;
        /// <summary>
        /// Spoon pose in flight space captured at launch; each frame's ballistic offset and spin
        /// are applied on top of it.
        /// </summary>
        static Vector3 _flightP0;
        static Quaternion _flightR0 = Quaternion.identity;
        /// <summary>
        /// Time.frameCount of the last Draw, read by Watch; -1 means none since the parts were
        /// forgotten.
        /// </summary>
        static int _lastDrawFrame = -1;

        /// <summary>
        /// Runs both resets so a first use holds the same values as after ResetOnLoad.
        /// </summary>
        static GrenadeHandParts()
        {
            ResetToDefaults();
            ResetState();
        }

        public static int Grenades => _grenades;
        public static bool Released => _released;

        public static bool PinShown => _pinShown;
        public static float PinProgress => _pinProgress;
        public static Vector3 PinOffset => _pinOffset;
        public static float PinTurnDegNow => _pinTurn;
        public static bool PinQuick => _pinQuick;
        public static float PinOrigin => _pinOrigin;

        public static bool SpoonOn => _spoonOn;
        public static bool SpoonFlying => _flying;
        public static float SpoonFlightSeconds => _flightSeconds;
        public static Vector3 SpoonOffset => _spoonOffset;
        public static float SpoonSpinDegNow => _spoonSpin;

        public static int Flights => _flights;

        /// <summary>
        /// Reads as zero whenever WeaponAnimator is disabled, whatever Evaluate computed.
        /// </summary>
        public static float HandDip => WeaponAnimator.Enabled ? _handDip : 0f;

        /// <summary>
        /// Returns the dip only for the exact frame Evaluate last stamped: same non-zero epoch and
        /// same sim time, so a query from any other frame, or after DropGrenade zeroed the stamp,
        /// gets 0.
        /// </summary>
        public static float HandDipFor(int epoch, float simNow)
        {
            if (!WeaponAnimator.Enabled || epoch == 0 || epoch != _dipEpoch || simNow != _dipSimNow) return 0f;
            return _handDip;
        }

        /// <summary>
        /// Null until EnsureBuilt has run and after DestroyParts or ResetOnLoad.
        /// </summary>
        public static Transform Pin => _built ? _pin : null;
        public static Transform Spoon => _built ? _spoon : null;
        public static Transform BuiltFor => _built ? _builtFor : null;
        public static bool SpoonInFlightSpace => _spoonInFlight;

        /// <summary>
        /// Pure pin timeline: returns the eased slide and turn at a time since the pull started,
        /// and whether the pin is still visible. With defaults a quick pull hides at 0.06 s and
        /// moves in 0.06 × 0.09 / 0.14 ≈ 0.039 s, keeping the cooked pull's move-to-hide ratio;
        /// move is never longer than hide.
        /// </summary>
        public static bool PinAt(float seconds, bool quick,
                                 out Vector3 offset, out float turnDeg, out float progress)
        {
            float hide = quick ? FlashPinSeconds : PinHideSeconds;
            float move = PinMoveSeconds;
            if (quick) move = PinHideSeconds > 0f ? FlashPinSeconds * (PinMoveSeconds / PinHideSeconds) : FlashPinSeconds;
            if (move > hide) move = hide;

            // NaN or negative time counts as 0, so a start time in the future keeps the pin
            // visible.
            float s = float.IsNaN(seconds) || seconds < 0f ? 0f : seconds;
            // A zero move time jumps straight to full travel.
            progress = move > 0f ? UiMotion.OutQuad(s / move) : 1f;
            offset = PinTravelMetres * progress;
            turnDeg = PinTurnDeg * progress;
            return s < hide;
        }

        /// <summary>
        /// Ballistic arc: velocity times t, minus half g t² on y. With defaults at 0.2 s x is 0.12,
        /// y is 0.24 − 0.196 = 0.044 and spin is 180°; by the 0.35 s hide time y is about −0.18.
        /// Returns false once the flight has run SpoonHideSeconds.
        /// </summary>
        public static bool SpoonAt(float seconds, out Vector3 displacement, out float spinDeg)
        {
            float s = float.IsNaN(seconds) || seconds < 0f ? 0f : seconds;
            displacement = SpoonVelocity * s;
            displacement.y -= 0.5f * SpoonGravity * s * s;
            spinDeg = SpoonSpinDegPerSec * s;
            return s < SpoonHideSeconds;
        }

        /// <summary>
        /// No dip in the first interval; at the start of each later interval a raised-cosine bump
        /// lasting SqueezeSeconds rises from 0 to SqueezeMetres and back. Defaults at cook time
        /// 1.04 s: index 1, wit 0.04 / 0.08 = 0.5, dip 0.0015 × 0.5 × (1 − cos π) = 0.0015; at 1.10
        /// s wit is 1.25, so 0.
        /// </summary>
        public static float SqueezeDip(float cookSeconds)
        {
            if (float.IsNaN(cookSeconds) || float.IsInfinity(cookSeconds)) return 0f;
            // Non-positive settings fall back to defaults so neither division below is by zero.
            float interval = SqueezeIntervalSeconds > 0f ? SqueezeIntervalSeconds : SqueezeIntervalSecondsDefault;
            float squeeze = SqueezeSeconds > 0f ? SqueezeSeconds : SqueezeSecondsDefault;

            float index = Mathf.Floor(cookSeconds / interval);
            if (index < 1f) return 0f;

            float wit = (cookSeconds - index * interval) / squeeze;
            // The negated test also rejects NaN; wit at or past 1 means this interval's squeeze is
            // over.
            if (!(wit >= 0f) || wit >= 1f) return 0f;
            return SqueezeMetres * 0.5f * (1f - Mathf.Cos((float)Math.PI * 2f * wit));
        }

        /// <summary>
        /// Packs a forced pose into one float for Force: pin codes run 0 to 9.99 seconds, spoon
        /// codes add 10, so a spoon 0.25 s into flight is 10.25. The 9.99 cap keeps a pin code out
        /// of the spoon range.
        /// </summary>
        public static float ForceCode(bool spoon, float seconds)
        {
            float s = float.IsNaN(seconds) || seconds < 0f ? 0f : seconds;
            if (s > 9.99f) s = 9.99f;
            return (spoon ? 10f : 0f) + s;
        }

        /// <summary>
        /// Takes the grenade transform and release progress from the viewmodel only when its last
        /// frame has f's epoch; otherwise the grenade is null and the default progress is used, so
        /// state still advances but nothing is drawn.
        /// </summary>
        public static void Apply(ref WeaponAnimFrame f)
        {
            Transform grenade = null;
            float progress = DefaultReleaseProgress;
            var view = Viewmodel.Instance;
            if (view != null && view.LastAnimFrame.Epoch == f.Epoch)
            {
                grenade = view.HeldGrenade;
                progress = view.GrenadeReleaseProgress;
            }
            var runner = GameRunner.Instance;
            float throwTime = (runner != null && runner.Config != null) ? runner.Config.ThrowTime : DefaultThrowTime;
            Step(ref f, grenade, throwTime, progress);
        }

        /// <summary>
        /// Order matters: Track sets the lifecycle from the frame, Force then overwrites pin or
        /// spoon timing so a forced pose wins, Evaluate reads the result, and Draw only uses what
        /// Evaluate stored.
        /// </summary>
        public static void Step(ref WeaponAnimFrame f, Transform heldGrenade,
                                float throwTime, float releaseProgress)
        {
            Track(ref f, throwTime, releaseProgress);
            if (f.ForceLayer == WeaponAnimLayer.GrenadeParts)
                Force(f.SimNow, f.ForceTime);
            Evaluate(ref f);
            if (heldGrenade != null) Draw(heldGrenade);
        }

        /// <summary>
        /// Starts a grenade on the rising edge of cooking-or-throwing, on a repeat throw, or on a
        /// new cook after a release, and releases it once throw progress reaches releaseProgress.
        /// </summary>
        static void Track(ref WeaponAnimFrame f, float throwTime, float releaseProgress)
        {
            // A new epoch drops all per-grenade state before this frame is read.
            if (f.Epoch != _epoch)
            {
                _epoch = f.Epoch;
                DropGrenade();
            }

            float now = f.SimNow;
            bool cook = f.CookStart >= 0f;
            bool throwing = f.Phase == WeaponPhase.Throwing;
            bool armed = cook || throwing;
            // The 0.01 s floor keeps the progress division below away from zero or negative
            // durations.
            float duration = throwTime > 0.01f ? throwTime : 0.01f;

            // Only the rising edge starts a grenade, so a cook that turns into a throw stays one
            // grenade.
            if (armed && !_wasArmed) NewGrenade(ref f, cook, throwing, duration);
            _wasArmed = armed;

            if (throwing)
            {
                // Already released and the phase end moved more than half a throw later means a
                // new throw began while still armed; with duration 0.5 and a previous end of 10.5
                // that takes an end after 10.75.
                if (_released && f.PhaseEndTime > _releasedThrowEnd + duration * 0.5f) NewGrenade(ref f, cook, true, duration);

                // Progress from time left: duration 0.5, end 10.5 and now 10.3 give 1 − 0.2 / 0.5
                // = 0.6, past the default 0.42.
                float wasProgress = 1f - (f.PhaseEndTime - now) / duration;
                if (Mathf.Clamp01(wasProgress) >= releaseProgress)
                {
                    // Release is dated to when progress crossed the threshold, 10.5 − 0.5 × 0.58 =
                    // 10.21, not to now, so a late frame still starts the spoon flight at the
                    // right moment.
                    if (!_released) Release(f.PhaseEndTime - duration * (1f - releaseProgress));
                    _released = true;
                    _releasedThrowEnd = f.PhaseEndTime;
                }
            }
            else if (cook && _released) NewGrenade(ref f, true, false, duration);
        }

        /// <summary>
        /// Bumps the count and resets per-grenade flags; an uncooked grenade gets the quick pin.
        /// The pin timeline starts at the cook start, else at the throw start (phase end minus
        /// duration), else now.
        /// </summary>
        static void NewGrenade(ref WeaponAnimFrame f, bool cooking, bool throwing, float duration)
        {
            _grenades++;
            _hasGrenade = true;
            _released = false;
            _cooked = cooking;
            _pinQuick = !cooking;
            _pinOrigin = cooking ? f.CookStart
                       : throwing ? f.PhaseEndTime - duration
                       : f.SimNow;
            _spoonOn = true;
            _flying = false;
            _launchPending = false;
        }

        /// <summary>
        /// Takes the spoon off; it only flies when the grenade was cooked or SpoonOnFlash is set,
        /// otherwise it just disappears. _launchPending asks Draw to reparent it once.
        /// </summary>
        static void Release(float releaseTime)
        {
            _spoonOn = false;
            if (_cooked || SpoonOnFlash)
            {
                _flying = true;
                _flightStart = releaseTime;
                _launchPending = true;
                _flights++;
            }
        }

        /// <summary>
        /// Decodes ForceCode: below 10 restarts the pin as a cooked-speed pull c seconds ago; 10 or
        /// more starts a spoon flight c − 10 seconds ago. Setting _hasGrenade lets Evaluate use the
        /// forced pin even with no tracked grenade.
        /// </summary>
        static void Force(float now, float code)
        {
            float c = float.IsNaN(code) || code < 0f ? 0f : code;
            _hasGrenade = true;
            if (c < 10f)
            {
                _pinOrigin = now - c;
                _pinQuick = false;
                return;
            }
            _spoonOn = false;
            _flying = true;
            _flightStart = now - (c - 10f);
            _launchPending = true;
            _flights++;
        }

        static void Evaluate(ref WeaponAnimFrame f)
        {
            float now = f.SimNow;

            // With no grenade or no pin start time the pin sits at rest and visible.
            if (_hasGrenade && !float.IsNaN(_pinOrigin))
                _pinShown = PinAt(now - _pinOrigin, _pinQuick, out _pinOffset, out _pinTurn, out _pinProgress);
            else
            {
                _pinShown = true;
                _pinOffset = Vector3.zero;
                _pinTurn = 0f;
                _pinProgress = 0f;
            }

            if (_flying)
            {
                _flightSeconds = now - _flightStart;
                // The flight ends once SpoonAt reports the hide time has passed.
                if (!SpoonAt(_flightSeconds, out _spoonOffset, out _spoonSpin))
                {
                    _flying = false;
                    _launchPending = false;
                }
            }
            // Tested separately rather than as an else, so a flight that ended just above is
            // zeroed in the same frame.
            if (!_flying)
            {
                _flightSeconds = 0f;
                _spoonOffset = Vector3.zero;
                _spoonSpin = 0f;
            }

            // MotionScale is clamped to 0–1, and NaN counts as full motion.
            float dipScale = float.IsNaN(f.MotionScale) ? 1f : Mathf.Clamp01(f.MotionScale);
            _handDip = f.CookStart >= 0f ? SqueezeDip(now - f.CookStart) * dipScale : 0f;
            // Stamps the frame so HandDipFor can reject reads from any other frame.
            _dipEpoch = f.Epoch;
            _dipSimNow = now;
        }

        /// <summary>
        /// Returns every per-grenade field to idle without touching the counters, _epoch or the
        /// built parts; spoon on and pin shown, as for a fresh grenade at rest.
        /// </summary>
        static void DropGrenade()
        {
            _wasArmed = false;
            _released = false;
            _releasedThrowEnd = float.NegativeInfinity;
            _hasGrenade = false;
            _cooked = false;
            _pinOrigin = float.NaN;
            _pinQuick = false;
            _spoonOn = true;
            _flying = false;
            _flightStart = 0f;
            _launchPending = false;
            _pinOffset = Vector3.zero;
            _pinTurn = 0f;
            _pinShown = true;
            _pinProgress = 0f;
            _spoonOffset = Vector3.zero;
            _spoonSpin = 0f;
            _flightSeconds = 0f;
            _handDip = 0f;
            _dipEpoch = 0;
            _dipSimNow = float.NaN;
        }

        static void Draw(Transform grenade)
        {
            // EnsureBuilt rebuilds the parts whenever this is a different grenade transform.
            if (!EnsureBuilt(grenade)) return;
            // Recorded for Watch, which treats a frame without Draw as a flight nobody is
            // updating.
            _lastDrawFrame = Time.frameCount;

            if (_pin.gameObject.activeSelf != _pinShown) _pin.gameObject.SetActive(_pinShown);
            if (_pinShown)
            {
                Vector3 at = _pinRest;
                // The offset is in flight-space units; converted to grenade-local so it adds to
                // the rest position.
                if (_pinOffset.x != 0f || _pinOffset.y != 0f || _pinOffset.z != 0f) at += ToGrenadeLocal(grenade, _pinOffset);
                _pin.localPosition = at;
                // Turns about flight-space forward expressed in the grenade's frame.
                _pin.localRotation = _pinTurn != 0f
                    ? Quaternion.AngleAxis(-_pinTurn, ViewAxisIn(grenade))
                    : Quaternion.identity;
            }

            if (_flying)
            {
                if (_launchPending)
                {
                    // One-shot per flight. A second launch must not capture the spoon's
                    // flown offset as its starting point, and must not re-parent an
                    // object that is already loose.
                    if (_spoonInFlight) Reattach(grenade);
                    // Launch captures the spoon's current pose as the flight start, which is why
                    // it must sit at rest first.
                    Launch();
                    _launchPending = false;
                }
                // Flight pose is in flight-space local coordinates: launch position plus ballistic
                // offset, spun about forward on top of the launch rotation.
                _spoon.localPosition = _flightP0 + _spoonOffset;
                _spoon.localRotation = Quaternion.AngleAxis(-_spoonSpin, Vector3.forward) * _flightR0;
                if (!_spoon.gameObject.activeSelf) _spoon.gameObject.SetActive(true);
            }
            else
            {
                // After a flight the spoon goes back under the grenade and shows only while still
                // on, so a released spoon stays hidden.
                if (_spoonInFlight) Reattach(grenade);
                if (_spoon.gameObject.activeSelf != _spoonOn) _spoon.gameObject.SetActive(_spoonOn);
            }
        }

        /// <summary>
        /// Reparents keeping world pose so the spoon starts where it sat on the grenade, then
        /// records that pose in flight-space terms.
        /// </summary>
        static void Launch()
        {
            _spoon.SetParent(_flightSpace, true);
            _flightP0 = _spoon.localPosition;
            _flightR0 = _spoon.localRotation;
            _spoonInFlight = true;
        }

        /// <summary>
        /// Restores the rest pose, including scale, since Launch's world-keeping reparent changed
        /// the local scale.
        /// </summary>
        static void Reattach(Transform grenade)
        {
            _spoon.SetParent(grenade, false);
            _spoon.localPosition = _spoonRest;
            _spoon.localRotation = Quaternion.identity;
            _spoon.localScale = _spoonRestScale;
            _spoonInFlight = false;
        }

        /// <summary>
        /// Flight-space forward in world, rotated into the grenade's frame; world forward when
        /// there is no flight space. Only rotation is undone, not scale.
        /// </summary>
        static Vector3 ViewAxisIn(Transform grenade)
        {
            var away = _flightSpace != null ? _flightSpace.forward : Vector3.forward;
            return Quaternion.Inverse(grenade.rotation) * away;
        }

        /// <summary>
        /// Treats the vector as flight-space, takes it to world, then into grenade-local, so scales
        /// on both sides count; with no flight space the input is taken as world.
        /// </summary>
        static Vector3 ToGrenadeLocal(Transform grenade, Vector3 metres)
        {
            var world = _flightSpace != null ? _flightSpace.TransformVector(metres) : metres;
            return grenade.InverseTransformVector(world);
        }

        /// <summary>
        /// Reuses parts while they exist for the same grenade; otherwise destroys old ones and
        /// builds new. Sizes are divided by the grenade's axis lengths in flight space, so a
        /// grenade 0.06 units wide on x gets a pin x scale of 0.012 / 0.06 = 0.2.
        /// </summary>
        static bool EnsureBuilt(Transform grenade)
        {
            if (_built && _builtFor == grenade && _pin != null && _spoon != null) return true;
            DestroyParts();

            Transform arm = grenade.parent;
            _flightSpace = arm != null ? arm.parent : null;

            Vector3 unit = UnitMetres(grenade, _flightSpace);
            Vector3 pinScale = Divide(PinSizeMetres, unit);
            Vector3 spoonScale = Divide(SpoonSizeMetres, unit);

            // Pin centre sits 0.2 of its height above the seat, so its bottom is 30% of its height
            // below it; the spoon moves back on z by a quarter of its depth.
            _pinRest = new Vector3(PinSeat.x, PinSeat.y + pinScale.y * (0.5f - PinSeatEmbed), PinSeat.z);
            _spoonRest = new Vector3(SpoonSeat.x, SpoonSeat.y, SpoonSeat.z - spoonScale.z * SpoonSeatEmbed);
            _spoonRestScale = spoonScale;

            var body = grenade.GetComponent<MeshRenderer>();
            // Parts reuse the grenade's material, tinted, and its layer so they render alongside
            // it.
            Material source = body != null ? body.sharedMaterial : null;
            int layer = grenade.gameObject.layer;

            Color pinColour = Palette.Get(PinPaletteIndex) * PinPaletteScale;
            pinColour.a = 1f;
            Color spoonColour = Palette.Get(SpoonPaletteIndex) * SpoonPaletteScale;
            spoonColour.a = 1f;

            _pin = Box(grenade, PinName, _pinRest, pinScale, pinColour, source, layer);
            _spoon = Box(grenade, SpoonName, _spoonRest, spoonScale, spoonColour, source, layer);
            _spoon.gameObject.AddComponent<GrenadeSpoonWatch>();

            _builtFor = grenade;
            _built = true;
            _spoonInFlight = false;
            // If rebuilt mid-flight, the Draw that called this launches the fresh spoon right
            // away.
            _launchPending = _flying;
            return true;
        }

        /// <summary>
        /// Length of each grenade local axis measured in flight-space units.
        /// </summary>
        static Vector3 UnitMetres(Transform t, Transform space)
        {
            return new Vector3(
                AxisMetres(t, space, Vector3.right),
                AxisMetres(t, space, Vector3.up),
                AxisMetres(t, space, Vector3.forward));
        }

        static float AxisMetres(Transform t, Transform space, Vector3 axis)
        {
            Vector3 v = t.TransformVector(axis);
            if (space != null) v = space.InverseTransformVector(v);
            float m = v.magnitude;
            // Tiny or NaN lengths count as 1 so Divide never divides by zero.
            if (!(m > 1e-6f) || float.IsNaN(m)) return 1f;
            return m;
        }

        static Vector3 Divide(Vector3 metres, Vector3 unit)
        {
            return new Vector3(metres.x / unit.x, metres.y / unit.y, metres.z / unit.z);
        }

        /// <summary>
        /// Builds a cube child with no collider and no shadows; Destroy is used in play mode,
        /// DestroyImmediate in edit mode.
        /// </summary>
        static Transform Box(Transform parent, string name, Vector3 position, Vector3 scale,
                             Color colour, Material source, int layer)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var collider = go.GetComponent<Collider>();
            if (collider != null)
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(collider);
                else UnityEngine.Object.DestroyImmediate(collider);
            }
            go.name = name;
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = scale;

            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = GunModels.TintedMaterial(source, colour);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// Called from the spoon's LateUpdate. If the spoon is out in flight space but Draw has not
        /// recorded this frame, the flight ends and the spoon goes back on its last grenade, so it
        /// is not left hanging where nothing moves it.
        /// </summary>
        public static void Watch(int frame)
        {
            if (!_spoonInFlight) return;
            if (frame == _lastDrawFrame) return;

            _flying = false;
            _launchPending = false;
            if (_built && _builtFor != null && _spoon != null)
            {
                Reattach(_builtFor);
                if (_spoon.gameObject.activeSelf != _spoonOn) _spoon.gameObject.SetActive(_spoonOn);
            }
        }

        /// <summary>
        /// Destroys both parts if present and clears every reference, so the next Draw rebuilds.
        /// </summary>
        public static void DestroyParts()
        {
            if (_pin != null) Kill(_pin.gameObject);
            if (_spoon != null) Kill(_spoon.gameObject);
            ForgetParts();
        }

        static void Kill(GameObject go)
        {
            if (Application.isPlaying) UnityEngine.Object.Destroy(go);
            else UnityEngine.Object.DestroyImmediate(go);
        }

        /// <summary>
        /// Clears references and flags only; DestroyParts calls it after destroying, ResetOnLoad
        /// calls it alone.
        /// </summary>
        static void ForgetParts()
        {
            _built = false;
            _builtFor = null;
            _flightSpace = null;
            _pin = null;
            _spoon = null;
            _spoonInFlight = false;
            _lastDrawFrame = -1;
        }

        /// <summary>
        /// Zeroes the epoch and counters, then drops the grenade; built parts stay.
        /// </summary>
        public static void ResetState()
        {
            _epoch = 0;
            _grenades = 0;
            _flights = 0;
            DropGrenade();
        }

        /// <summary>
        /// Each axis is clamped to ±0.15 and a NaN axis keeps its current value; the stored value
        /// is returned.
        /// </summary>
        public static Vector3 SetPinTravelMetres(Vector3 metres)
        {
            PinTravelMetres = Keep(metres, PinTravelMetres, 0.15f);
            return PinTravelMetres;
        }

        /// <summary>
        /// Clamped to its Min and Max, NaN leaves the value unchanged, and the stored value is
        /// returned; the float setters below follow the same pattern.
        /// </summary>
        public static float SetPinMoveSeconds(float seconds)
        {
            PinMoveSeconds = Clamp(seconds, PinMoveSecondsMin, PinMoveSecondsMax, PinMoveSeconds);
            return PinMoveSeconds;
        }

        public static float SetPinHideSeconds(float seconds)
        {
            PinHideSeconds = Clamp(seconds, PinHideSecondsMin, PinHideSecondsMax, PinHideSeconds);
            return PinHideSeconds;
        }

        public static float SetPinTurnDeg(float degrees)
        {
            PinTurnDeg = Clamp(degrees, PinTurnDegMin, PinTurnDegMax, PinTurnDeg);
            return PinTurnDeg;
        }

        public static float SetFlashPinSeconds(float seconds)
        {
            FlashPinSeconds = Clamp(seconds, FlashPinSecondsMin, FlashPinSecondsMax, FlashPinSeconds);
            return FlashPinSeconds;
        }

        /// <summary>
        /// Each axis is clamped to ±4; NaN axes keep their current value.
        /// </summary>
        public static Vector3 SetSpoonVelocity(Vector3 metresPerSecond)
        {
            SpoonVelocity = Keep(metresPerSecond, SpoonVelocity, 4f);
            return SpoonVelocity;
        }

        public static float SetSpoonGravity(float metresPerSecondSquared)
        {
            SpoonGravity = Clamp(metresPerSecondSquared, SpoonGravityMin, SpoonGravityMax, SpoonGravity);
            return SpoonGravity;
        }

        public static float SetSpoonSpinDegPerSec(float degreesPerSecond)
        {
            SpoonSpinDegPerSec = Clamp(degreesPerSecond, SpoonSpinDegPerSecMin, SpoonSpinDegPerSecMax, SpoonSpinDegPerSec);
            return SpoonSpinDegPerSec;
        }

        public static float SetSpoonHideSeconds(float seconds)
        {
            SpoonHideSeconds = Clamp(seconds, SpoonHideSecondsMin, SpoonHideSecondsMax, SpoonHideSeconds);
            return SpoonHideSeconds;
        }

        public static float SetSqueezeMetres(float metres)
        {
            SqueezeMetres = Clamp(metres, SqueezeMetresMin, SqueezeMetresMax, SqueezeMetres);
            return SqueezeMetres;
        }

        public static float SetSqueezeSeconds(float seconds)
        {
            SqueezeSeconds = Clamp(seconds, SqueezeSecondsMin, SqueezeSecondsMax, SqueezeSeconds);
            return SqueezeSeconds;
        }

        public static float SetSqueezeIntervalSeconds(float seconds)
        {
            SqueezeIntervalSeconds = Clamp(seconds, SqueezeIntervalSecondsMin, SqueezeIntervalSecondsMax, SqueezeIntervalSeconds);
            return SqueezeIntervalSeconds;
        }

        /// <summary>
        /// Resets tunables only; grenade state and parts are untouched.
        /// </summary>
        public static void ResetToDefaults()
        {
            PinTravelMetres = PinTravelMetresDefault;
            PinMoveSeconds = PinMoveSecondsDefault;
            PinHideSeconds = PinHideSecondsDefault;
            PinTurnDeg = PinTurnDegDefault;
            FlashPinSeconds = FlashPinSecondsDefault;
            SpoonVelocity = SpoonVelocityDefault;
            SpoonGravity = SpoonGravityDefault;
            SpoonSpinDegPerSec = SpoonSpinDegPerSecDefault;
            SpoonHideSeconds = SpoonHideSecondsDefault;
            SpoonOnFlash = SpoonOnFlashDefault;
            SqueezeMetres = SqueezeMetresDefault;
            SqueezeSeconds = SqueezeSecondsDefault;
            SqueezeIntervalSeconds = SqueezeIntervalSecondsDefault;
        }

        /// <summary>
        /// Floats compare exactly, but Unity's Vector3 == is approximate, so tiny vector
        /// differences still count as default.
        /// </summary>
        public static bool AtDefaults =>
            PinTravelMetres == PinTravelMetresDefault
            && PinMoveSeconds == PinMoveSecondsDefault
            && PinHideSeconds == PinHideSecondsDefault
            && PinTurnDeg == PinTurnDegDefault
            && FlashPinSeconds == FlashPinSecondsDefault
            && SpoonVelocity == SpoonVelocityDefault
            && SpoonGravity == SpoonGravityDefault
            && SpoonSpinDegPerSec == SpoonSpinDegPerSecDefault
            && SpoonHideSeconds == SpoonHideSecondsDefault
            && SpoonOnFlash == SpoonOnFlashDefault
            && SqueezeMetres == SqueezeMetresDefault
            && SqueezeSeconds == SqueezeSecondsDefault
            && SqueezeIntervalSeconds == SqueezeIntervalSecondsDefault;

        /// <summary>
        /// NaN returns keep; infinities clamp to the range ends.
        /// </summary>
        static float Clamp(float value, float min, float max, float keep)
        {
            return float.IsNaN(value) ? keep : Mathf.Clamp(value, min, max);
        }

        /// <summary>
        /// Per-axis Clamp with a symmetric limit; a NaN axis keeps the old axis.
        /// </summary>
        static Vector3 Keep(Vector3 value, Vector3 old, float limit)
        {
            return new Vector3(
                float.IsNaN(value.x) ? old.x : Mathf.Clamp(value.x, -limit, limit),
                float.IsNaN(value.y) ? old.y : Mathf.Clamp(value.y, -limit, limit),
                float.IsNaN(value.z) ? old.z : Mathf.Clamp(value.z, -limit, limit));
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, resetting statics that persist
        /// when domain reload is off; parts are only forgotten here, not destroyed.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOnLoad()
        {
            ResetToDefaults();
            ResetState();
            ForgetParts();
        }
    }

    /// <summary>
    /// Sits on the spoon cube and passes the frame count each LateUpdate, so Watch can catch a
    /// flight that Draw stopped updating.
    /// </summary>
    public sealed class GrenadeSpoonWatch : MonoBehaviour
    {
        void LateUpdate()
        {
            GrenadeHandParts.Watch(Time.frameCount);
        }
    }
}
