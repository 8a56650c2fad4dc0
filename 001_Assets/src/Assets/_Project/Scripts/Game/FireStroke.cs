/*
 * Animates a gun's action for each shot, a held-open action on the last round, and a small
 * pitch-and-pullback twitch on dry fire, using a per-gun tunable spec table plus dry-twitch
 * tunables whose setters clamp values and ignore NaN. Each call to Run compares the frame's shot
 * and dry-fire counters with the last values it saw, and starts a stroke, a lock or a twitch when
 * a counter rises. It then evaluates those motions against SimNow and writes them into the
 * AnimOutput. All motion state is static, so it is shared by every caller, and it is cleared when
 * the frame's Epoch or GunEpoch changes.
 */
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>FireStroke layer: the per-shot action stroke, the last-round open hold and the
    /// dry-fire twitch.</summary>
    public static class FireStroke
    {
        /// <summary>
        /// Holds entries for ids 0 to 10, filled from DefaultSpecFor; SetSpec edits entries in
        /// place.
        /// </summary>
        private static readonly FireStrokeSpec[] _spec = BuildDefaults();
        public static float DryTwitchPitchDeg = DryTwitchPitchDegDefault;
        public static float DryTwitchPullback = DryTwitchPullbackDefault;
        public static float DryTwitchRiseSeconds = DryTwitchRiseSecondsDefault;
        public static float DryTwitchReturnSeconds = DryTwitchReturnSecondsDefault;
        /// <summary>
        /// Timing scales back plus forward down to at most 75% of the time between shots.
        /// </summary>
        public const float StrokeCapShareOfShot = 0.75f;
        /// <summary>
        /// Makes a scaled stroke land slightly under the cap rather than exactly on it.
        /// </summary>
        private const float CapFit = 0.9999f;
        /// <summary>
        /// Once the stroke fraction reaches 0.5, the stroke counts as shown, which turns off the
        /// latch for it.
        /// </summary>
        public const float PeakShownFraction = 0.5f;
        /// <summary>
        /// A stroke that ended unshown within 0.25 s past its length still gets one frame at full
        /// share.
        /// </summary>
        public const float LatchWindowSeconds = 0.25f;
        /// <summary>
        /// Elapsed times down to -0.05 s are tolerated; anything earlier ends the stroke, lock or
        /// twitch.
        /// </summary>
        private const float ClockSlackSeconds = 0.05f;
        public const float ShareMin = 0f, ShareMax = 1.5f;
        public const float BackSecondsMin = 0.004f, BackSecondsMax = 0.06f;
        public const float ForwardSecondsMin = 0.008f, ForwardSecondsMax = 0.120f;
        public const float DryTwitchPitchDegDefault = -0.6f;
        public const float DryTwitchPitchDegMin = -0.95f, DryTwitchPitchDegMax = 0f;
        public const float DryTwitchPullbackDefault = 0.0020f;
        public const float DryTwitchPullbackMin = 0f, DryTwitchPullbackMax = 0.004f;
        public const float DryTwitchRiseSecondsDefault = 0.025f;
        public const float DryTwitchRiseSecondsMin = 0.010f, DryTwitchRiseSecondsMax = 0.030f;
        public const float DryTwitchReturnSecondsDefault = 0.060f;
        public const float DryTwitchReturnSecondsMin = 0.030f, DryTwitchReturnSecondsMax = 0.060f;

        /// <summary>
        /// Unlisted ids get an all-zero spec, which ShareFor and PeakSeconds treat as having no
        /// stroke.
        /// </summary>
        public static FireStrokeSpec DefaultSpecFor(int gunId)
        {
            switch ((WeaponId)gunId)
            {
                case WeaponId.Glock: return new FireStrokeSpec(1.00f, 0.022f, 0.048f);
                case WeaponId.DesertEagle: return new FireStrokeSpec(1.00f, 0.018f, 0.040f);
                case WeaponId.Mac10: return new FireStrokeSpec(1.00f, 0.018f, 0.042f);
                case WeaponId.Mp9: return new FireStrokeSpec(1.00f, 0.020f, 0.048f);
                case WeaponId.Shotgun: return new FireStrokeSpec(1.00f, 0.030f, 0.070f);
                case WeaponId.Ak47: return new FireStrokeSpec(0.60f, 0.012f, 0.026f);
                case WeaponId.Awp: return new FireStrokeSpec(0f, 0.014f, 0.030f);
                default: return new FireStrokeSpec(0f, 0f, 0f);
            }
        }

        private static FireStrokeSpec[] BuildDefaults()
        {
            var table = new FireStrokeSpec[11];
            for (var i = 0; i < table.Length; i++) table[i] = DefaultSpecFor(i);
            return table;
        }

        /// <summary>
        /// Ids outside the table return the default spec instead of throwing.
        /// </summary>
        public static FireStrokeSpec SpecFor(int gunId)
            => gunId >= 0 && gunId < _spec.Length ? _spec[gunId] : default(FireStrokeSpec);

        /// <summary>Manual-cycle guns (bolt action, pump, revolver) are not fire-force gated, so their
        /// Share is protected: no preset, dev command, or malformed value reaches it. Timing stays
        /// tunable (the revolver's hammer is a stroke by design).</summary>
        public static bool IsManualCycle(int gunId)
            => (WeaponId)gunId == WeaponId.Awp || (WeaponId)gunId == WeaponId.Shotgun;

        /// <summary>
        /// Out-of-range ids are not stored. NaN fields keep their current value, and other values
        /// are clamped to the Min/Max constants. For example, Share 2 becomes 1.5 and BackSeconds
        /// 0.001 becomes 0.004. Manual-cycle guns always keep their Share. The stored result is
        /// returned so callers can see what was applied.
        /// </summary>
        public static FireStrokeSpec SetSpec(int gunId, FireStrokeSpec spec)
        {
            if (gunId < 0 || gunId >= _spec.Length) return default(FireStrokeSpec);
            var keep = _spec[gunId];
            keep.Share = IsManualCycle(gunId)
                ? keep.Share
                : Clamp(spec.Share, ShareMin, ShareMax, keep.Share);
            keep.BackSeconds = Clamp(spec.BackSeconds, BackSecondsMin, BackSecondsMax, keep.BackSeconds);
            keep.ForwardSeconds = Clamp(spec.ForwardSeconds, ForwardSecondsMin, ForwardSecondsMax, keep.ForwardSeconds);
            _spec[gunId] = keep;
            return keep;
        }

        /// <summary>
        /// This and the three setters below share one pattern: NaN leaves the value unchanged,
        /// other input is clamped, and the stored value is returned.
        /// </summary>
        public static float SetDryTwitchPitchDeg(float degrees)
        {
            DryTwitchPitchDeg = Clamp(degrees, DryTwitchPitchDegMin, DryTwitchPitchDegMax, DryTwitchPitchDeg);
            return DryTwitchPitchDeg;
        }

        public static float SetDryTwitchPullback(float metres)
        {
            DryTwitchPullback = Clamp(metres, DryTwitchPullbackMin, DryTwitchPullbackMax, DryTwitchPullback);
            return DryTwitchPullback;
        }

        public static float SetDryTwitchRiseSeconds(float seconds)
        {
            DryTwitchRiseSeconds = Clamp(seconds, DryTwitchRiseSecondsMin, DryTwitchRiseSecondsMax, DryTwitchRiseSeconds);
            return DryTwitchRiseSeconds;
        }

        public static float SetDryTwitchReturnSeconds(float seconds)
        {
            DryTwitchReturnSeconds = Clamp(seconds, DryTwitchReturnSecondsMin, DryTwitchReturnSecondsMax, DryTwitchReturnSeconds);
            return DryTwitchReturnSeconds;
        }

        /// <summary>
        /// Restores only the tunables; the runtime motion state is cleared separately by
        /// ResetState.
        /// </summary>
        public static void ResetToDefaults()
        {
            for (var i = 0; i < _spec.Length; i++) _spec[i] = DefaultSpecFor(i);
            DryTwitchPitchDeg = DryTwitchPitchDegDefault;
            DryTwitchPullback = DryTwitchPullbackDefault;
            DryTwitchRiseSeconds = DryTwitchRiseSecondsDefault;
            DryTwitchReturnSeconds = DryTwitchReturnSecondsDefault;
        }

        public static bool AtDefaults
        {
            get
            {
                for (var i = 0; i < _spec.Length; i++)
                {
                    var d = DefaultSpecFor(i);
                    // Uses exact float equality, so any tuned value that differs even slightly
                    // from the default reports false.
                    if (_spec[i].Share != d.Share || _spec[i].BackSeconds != d.BackSeconds ||
                        _spec[i].ForwardSeconds != d.ForwardSeconds) return false;
                }
                return DryTwitchPitchDeg == DryTwitchPitchDegDefault &&
                       DryTwitchPullback == DryTwitchPullbackDefault &&
                       DryTwitchRiseSeconds == DryTwitchRiseSecondsDefault &&
                       DryTwitchReturnSeconds == DryTwitchReturnSecondsDefault;
            }
        }

        /// <summary>
        /// Multiplies the spec Share by the class tuning factor. For pistols it then blends toward
        /// AimedPistolStrokeShare by a smoothstep of ads, where ads 0.5 gives a factor halfway
        /// between 1 and that value, and NaN ads counts as hip. The !(x &gt; 0) test returns 0 for
        /// a NaN or non-positive Share.
        /// </summary>
        public static float ShareFor(int gunId, float ads)
        {
            var spec = SpecFor(gunId);
            if (!(spec.Share > 0f)) return 0f;
            var cls = WeaponAnimator.ClassOf(gunId);
            var share = spec.Share * WeaponAnimTuning.FireStrokeShareFor(cls);
            if (cls == WeaponAnimClass.Pistol)
            {
                var e = float.IsNaN(ads) ? 0f : Mathf.SmoothStep(0f, 1f, ads);
                share *= Mathf.Lerp(1f, WeaponAnimTuning.AimedPistolStrokeShare, e);
            }
            return share > 0f ? share : 0f;
        }

        /// <summary>
        /// Negative times become 0. The cap is skipped when the total is 0 or the shot interval is
        /// non-positive, NaN or infinite. For example, 0.030 + 0.070 at 0.1 s per shot gives a cap
        /// of 0.075, a scale of about 0.7499, and about 0.0225 back plus 0.0525 forward, so the
        /// ratio between the two is kept.
        /// </summary>
        public static void Timing(FireStrokeSpec spec, float secondsPerShot,
                                  out float back, out float forward)
        {
            back = spec.BackSeconds > 0f ? spec.BackSeconds : 0f;
            forward = spec.ForwardSeconds > 0f ? spec.ForwardSeconds : 0f;
            var total = back + forward;
            if (!(total > 0f) || !(secondsPerShot > 0f) || float.IsInfinity(secondsPerShot)) return;
            var cap = StrokeCapShareOfShot * secondsPerShot;
            if (total <= cap) return;
            var scale = cap * CapFit / total;
            back *= scale;
            forward *= scale;
        }

        /// <summary>
        /// Returns 0 for a missing weapon or a non-positive Rpm, which makes Timing skip the cap.
        /// </summary>
        private static float SecondsPerShotOf(WeaponDef weapon)
            => weapon != null && weapon.Rpm > 0f ? weapon.SecondsPerShot : 0f;

        /// <summary>
        /// Returns the capped back time, which is how long the stroke takes to reach full travel;
        /// it is 0 for guns without a stroke share.
        /// </summary>
        public static float PeakSeconds(int gunId, float secondsPerShot)
        {
            if (!(SpecFor(gunId).Share > 0f)) return 0f;
            float back = 0f, forward = 0f;
            Timing(SpecFor(gunId), secondsPerShot, out back, out forward);
            return back;
        }

        /// <summary>
        /// Rises with OutQuad from `from` to 1 over `back`, then falls with InQuad to 0 over
        /// `forward`. Zero, negative or NaN t returns the clamped `from`. A zero back skips the
        /// rise.
        /// </summary>
        public static float StrokeFraction(float t, float back, float forward, float from = 0f)
        {
            if (!(t > 0f)) return Mathf.Clamp01(from);
            if (t < back) return from + (1f - from) * UiMotion.OutQuad(t / back);
            if (t >= back + forward) return 0f;
            return 1f - UiMotion.InQuad((t - back) / forward);
        }

        /// <summary>
        /// Rises on a sine from `from` to 1 over `back`, then stays at 1; there is no return phase.
        /// </summary>
        public static float LockFraction(float t, float back, float from = 0f)
        {
            if (!(t > 0f)) return Mathf.Clamp01(from);
            if (t >= back) return 1f;
            return from + (1f - from) * UiMotion.Sine(t / back);
        }

        /// <summary>Rise-and-return fraction: out-quad up over the rise window from `from`, then
        /// sine from the peak back to zero over the return window.</summary>
        public static float TwitchFraction(float t, float from = 0f)
        {
            var rise = DryTwitchRiseSeconds;
            var ret = DryTwitchReturnSeconds;
            if (!(t > 0f)) return Mathf.Clamp01(from);
            if (t < rise) return from + (1f - from) * UiMotion.OutQuad(t / rise);
            if (t >= rise + ret) return 0f;
            return 1f - UiMotion.Sine((t - rise) / ret);
        }

        public static float TwitchSeconds => DryTwitchRiseSeconds + DryTwitchReturnSeconds;
        public static bool StrokeRunning => _strokeActive;
        public static bool LockTravelling => _lockActive;

        /// <summary>
        /// The epochs mirror the frame's epochs, and the seen counters hold the last counts so that
        /// a rise in a count marks a new event.
        /// </summary>
        private static int _epoch;
        private static int _gunEpoch;
        private static int _seenShots;
        private static int _seenDryFires;
        /// <summary>
        /// _latchPending is set when an unshown stroke is restarted, so the next Run raises at
        /// least the full share once.
        /// </summary>
        private static bool _strokeActive, _strokeShown, _latchPending;
        /// <summary>
        /// _lastFraction is the last evaluated stroke position; a new shot on the same gun starts
        /// from it so the motion does not jump.
        /// </summary>
        private static float _strokeStart, _strokeBack, _strokeForward, _strokeFrom, _lastFraction;
        /// <summary>
        /// The last raised action amount, used as the starting point when a last-round lock
        /// interrupts a stroke.
        /// </summary>
        private static float _lastAction;
        private static int _strokeGun = -1;
        private static bool _lockActive;
        private static float _lockStart, _lockBack, _lockFrom;
        private static int _lockGun = -1;
        private static bool _twitchActive;
        private static float _twitchStart, _twitchFrom, _lastTwitch;

        /// <summary>
        /// Zeroes the counters and epochs and clears all motion, but leaves the tunables alone.
        /// </summary>
        public static void ResetState()
        {
            _epoch = 0;
            _gunEpoch = 0;
            _seenShots = 0;
            _seenDryFires = 0;
            ClearMotion();
        }

        /// <summary>
        /// Stops every motion without touching the counters, so deltas keep working across the
        /// clear.
        /// </summary>
        private static void ClearMotion()
        {
            EndStroke();
            _latchPending = false;
            _lastAction = 0f;
            _lockActive = false;
            _lockGun = -1;
            _twitchActive = false;
            _lastTwitch = 0f;
        }

        /// <summary>
        /// Zeroing _lastFraction keeps the next stroke from inheriting a starting fraction;
        /// _strokeShown is left as it was.
        /// </summary>
        private static void EndStroke()
        {
            _strokeActive = false;
            _strokeGun = -1;
            _lastFraction = 0f;
        }

        public static void Run(ref WeaponAnimFrame f, ref AnimOutput o)
        {
            // Counters are resynced here so that counts built up under an older epoch are not
            // replayed as new shots.
            if (f.Epoch != _epoch || f.GunEpoch != _gunEpoch)
            {
                ClearMotion();
                _epoch = f.Epoch;
                _gunEpoch = f.GunEpoch;
                _seenShots = f.Shots;
                _seenDryFires = f.DryFires;
            }
            var gun = f.GunId;

            // 1. Observe new facts: Shots counts real shots only; a shot released by the Reload
            // preempt stamps ForceLayer the same frame (observed after Reload winds down).
            var shotAmount = f.Shots - _seenShots;
            // Any positive delta starts a single stroke, however many shots it covers; a falling
            // count only resyncs.
            _seenShots = f.Shots;
            if (shotAmount > 0) StartShot(ref f, f.LastShotTime, false);
            // ForceTime is used as an age, so the stroke's elapsed time equals ForceTime. This can
            // run after a counted shot in the same frame, and forced strokes are marked shown.
            if (f.ForceLayer == WeaponAnimLayer.FireStroke) StartShot(ref f, f.SimNow - f.ForceTime, true);

            // 2. The live stroke drives the action axis.
            var share = ShareFor(gun, f.Ads);
            var live = 0f;
            if (_strokeActive)
            {
                var elapsed = f.SimNow - _strokeStart;
                var strokeLen = _strokeBack + _strokeForward;
                // The stroke ends when the gun has changed, when the clock is NaN, or when the
                // clock has moved back past the slack.
                if (_strokeGun != gun || float.IsNaN(elapsed) || elapsed < -ClockSlackSeconds)
                    EndStroke();
                else if (elapsed >= strokeLen)
                {
                    // Latch: a window survivor that was never shown gets one peak (covers a rebased
                    // replay moving the clock backward across a whole stroke).
                    if (!_strokeShown && elapsed < strokeLen + LatchWindowSeconds) live = share;
                    EndStroke();
                }
                else
                {
                    var fr = StrokeFraction(elapsed, _strokeBack, _strokeForward, _strokeFrom);
                    live = share * fr;
                    _lastFraction = fr;
                    // Marks the stroke shown so that later restarts and the latch leave it alone.
                    if (fr >= PeakShownFraction) _strokeShown = true;
                }
            }
            if (_latchPending)
            {
                // Ensures a restarted stroke still shows its earlier shot's peak for this one
                // frame.
                if (share > live) live = share;
                _latchPending = false;
            }
            _lastAction = live;
            // Only a positive amount is raised, so an idle gun leaves the action axis untouched.
            if (live > 0f) o.RaiseAction(live);

            // 3. Last round: the action holds open-ready, raised once, ending the frame parked.
            if (_lockActive)
            {
                // Gated like AddOpenHold, so a weapon that does not ride the manual open is
                // identical with or without a tick.
                var applies = f.Recipe != null && f.Recipe.ActionOpenOnEmpty;
                var elapsed = f.SimNow - _lockStart;
                // The lock ends once elapsed reaches _lockBack, so SetResting is only written
                // while the lock is travelling. During reload it stays active but writes nothing.
                if (!applies || !f.LastRound || _lockGun != gun ||
                    float.IsNaN(elapsed) || elapsed < -ClockSlackSeconds || elapsed >= _lockBack)
                {
                    _lockActive = false;
                    _lockGun = -1;
                }
                else if (f.Phase != WeaponPhase.Reloading)
                    o.SetResting(LockFraction(elapsed, _lockBack, _lockFrom));
            }

            // 4. Dry-fire twitch (FireBlend-scaled at the adapter via the PitchRad role).
            var dry = f.DryFires - _seenDryFires;
            _seenDryFires = f.DryFires;
            if (dry > 0)
            {
                // Reads the previous frame's _lastTwitch before it is reset below, so a repeat dry
                // fire starts from the current offset.
                _twitchFrom = _twitchActive ? _lastTwitch : 0f;
                _twitchStart = f.LastDryFireTime;
                _twitchActive = true;
            }
            // Reset so that an inactive twitch reports 0 and the next start begins from rest.
            _lastTwitch = 0f;
            if (_twitchActive)
            {
                var age = f.SimNow - _twitchStart;
                if (float.IsNaN(age) || age < -ClockSlackSeconds || age >= TwitchSeconds)
                    _twitchActive = false;
                else
                {
                    var tw = TwitchFraction(age, _twitchFrom);
                    _lastTwitch = tw;
                    // With the defaults and tw 1, this pulls back 0.002 along -z and pitches by
                    // -0.6 degrees.
                    if (tw > 0f)
                        o.AddRoot(new Vector3(0f, 0f, -DryTwitchPullback * tw),
                                  new Vector3(DryTwitchPitchDeg * tw, 0f, 0f));
                }
            }
        }

        private static void StartShot(ref WeaponAnimFrame f, float start, bool forced)
        {
            var gun = f.GunId;
            var spec = SpecFor(gun);

            // A manual-open last round replaces the cycle stroke with the held open (share == 0,
            // so the positive-share gate below would drop it before the lock ever ran).
            if (f.Recipe != null && f.Recipe.ActionOpenOnEmpty && f.LastRound)
            {
                // Continues the open from the last raised amount if a stroke on this gun was
                // running; otherwise it starts from closed.
                _lockFrom = _strokeActive && _strokeGun == gun ? Mathf.Clamp01(_lastAction) : 0f;
                _lockStart = start;
                // The lock time is not capped by Timing, but it is floored at 0.004 s so
                // LockFraction never divides by zero.
                _lockBack = spec.BackSeconds > BackSecondsMin ? spec.BackSeconds : BackSecondsMin;
                _lockGun = gun;
                _lockActive = true;
                EndStroke();
                _latchPending = false;
                return;
            }

            // Guns without a share end any running stroke instead of starting one.
            if (!(ShareFor(gun, f.Ads) > 0f)) { EndStroke(); return; }
            // An unforced shot that replaces a never-shown stroke sets the latch, so the earlier
            // shot still gets a peak frame.
            var restart = _strokeActive && !_strokeShown && !forced;
            if (restart) _latchPending = true;
            _strokeFrom = _strokeActive && _strokeGun == gun ? _lastFraction : 0f;
            // Writes the capped times directly into the stroke fields.
            Timing(spec, SecondsPerShotOf(f.Weapon), out _strokeBack, out _strokeForward);
            _strokeStart = start;
            _strokeGun = gun;
            _strokeActive = true;
            _strokeShown = forced;
        }

        /// <summary>
        /// NaN keeps the current value instead of being clamped into range.
        /// </summary>
        private static float Clamp(float value, float min, float max, float keep)
            => float.IsNaN(value) ? keep : Mathf.Clamp(value, min, max);

        /// <summary>
        /// Unity calls this at subsystem registration, restoring the defaults and clearing the
        /// state so that static values from an earlier run do not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad()
        {
            ResetToDefaults();
            ResetState();
        }
    }
}
