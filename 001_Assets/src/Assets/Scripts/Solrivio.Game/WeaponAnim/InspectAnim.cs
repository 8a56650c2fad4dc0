namespace Solrivio.Game
{
    using UnityEngine;

    /// <summary>
    /// The inspect-weapon clips and the runner that plays them.
    /// </summary>
    public static class InspectAnim
    {
        /// <summary>
        /// Cancel deadline after firing, a dry trigger pull, a knife swing or aiming.
        /// </summary>
        public const float FireCancelSeconds = 0.07f;
        /// <summary>
        /// Cancel deadline after a streak call or any other block that leaves the gun
        /// otherwise inspectable (sprint, cook, ladder, ...).
        /// </summary>
        public const float BlockCancelSeconds = 0.12f;
        /// <summary>
        /// `Ads` above which the gun counts as aimed: a small dead zone, never an
        /// identity test against zero.
        /// </summary>
        public const float AimedFrom = 0.02f;
        /// <summary>
        /// Margin added to the weapon's seconds-per-shot during which a shot (or a
        /// dry trigger pull) still counts as recent, so holding fire never lets a
        /// clip start between shots.
        /// </summary>
        public const float FireHeldMarginSeconds = 0.15f;
        /// <summary>
        /// Seconds after a streak call during which the inspect button stays busy.
        /// </summary>
        public const float TabletHoldSeconds = 0.8f;
        /// <summary>
        /// Tolerance for ages and clip times that read slightly negative because of
        /// clock jitter.
        /// </summary>
        private const float ClockSlackSeconds = 0.05f;

        /// <summary>Default tweak values, settable by the tuning panel at runtime.</summary>
        public const float EarlyPressShareDefault = 0.6f;
        public const float EarlyPressShareMin = 0.3f;
        public const float EarlyPressShareMax = 0.9f;
        public const float RestartBlendSecondsDefault = 0.25f;
        public const float RestartBlendSecondsMin = 0.1f;
        public const float RestartBlendSecondsMax = 0.5f;
        public const float SpeedDefault = 1f;
        public const float SpeedMin = 0.75f;
        public const float SpeedMax = 1.33f;

        /// <summary>Test seam: a non-null sink swallows every cue instead of playing it.</summary>
        public static System.Action<SoundId, float> CueSinkForTests;

        /// <summary>
        /// Fraction of a clip played before re-pressing it restarts it:
        /// before that point R finishes; at or after, it restarts. A design choice,
        /// tuned in playtests, not research-derived.
        /// </summary>
        public static float EarlyPressShare = EarlyPressShareDefault;

        /// <summary>
        /// The restart's short re-entry blend: the fresh clip's delta from the pose
        /// being left ramps from 0 over this many seconds.
        /// </summary>
        public static float RestartBlendSeconds = RestartBlendSecondsDefault;

        /// <summary>Speed multiplier applied to clips at start. NaN is ignored.</summary>
        public static float Speed = SpeedDefault;

        private static float _holdOffUntil = float.NegativeInfinity;
        private static int _epoch;
        private static int _gunEpoch;
        private static int _seenShots;
        private static int _seenStreaks;
        private static int _seenDryFires;
        private static int _seenSwings;
        private static bool _active;
        private static InspectClip _clip;
        private static int _gun = -1;
        private static float _start;
        private static float _speed = 1f;
        private static float _cueTime;
        private static bool _flipOn;
        private static bool _cancelling;
        private static float _cancelFrom;
        private static float _cancelTo;
        private static float _weightFrom;
        // Cancel and restart hand-over state: the flip captured when a cancel
        // began, and the pose a restart carries over from the clip it left.
        private static float _flipFrom;
        private static bool _carrying;
        private static Vector3 _carryPos;
        private static Vector3 _carryEuler;
        private static float _carryAction;
        private static float _carryLift;
        // What Draw produced last frame, kept for the frame being re-entered.
        private static Vector3 _lastPos;
        private static Vector3 _lastEuler;
        private static float _lastAction;
        private static float _lastLift;
        private static float _lastFlip;
        private static float _lastClipTime;
        private static float _lastWeight;

        /// <summary>Validating setters: NaN keeps the current value, out-of-range values are clamped.</summary>
        public static float SetEarlyPressShare(float share)
        {
            EarlyPressShare = Clamp(share, EarlyPressShareMin, EarlyPressShareMax, EarlyPressShare);
            return EarlyPressShare;
        }

        public static float SetRestartBlendSeconds(float seconds)
        {
            RestartBlendSeconds = Clamp(seconds, RestartBlendSecondsMin, RestartBlendSecondsMax, RestartBlendSeconds);
            return RestartBlendSeconds;
        }

        public static float SetSpeed(float speed)
        {
            Speed = Clamp(speed, SpeedMin, SpeedMax, Speed);
            return Speed;
        }

        public static void ResetToDefaults()
        {
            EarlyPressShare = EarlyPressShareDefault;
            RestartBlendSeconds = RestartBlendSecondsDefault;
            Speed = SpeedDefault;
            InspectClips.ResetToDefaults();
        }

        public static bool AtDefaults => EarlyPressShare == EarlyPressShareDefault
            && RestartBlendSeconds == RestartBlendSecondsDefault
            && Speed == SpeedDefault && InspectClips.AtDefaults;

        /// <summary>
        /// <see cref="InspectBlock.None"/> when the inspect button may act, else
        /// the reason it can't (the first that applies) —
        /// <c>starting = false</c> is the while-playing test, where pausing and a
        /// recent trigger pull do not block.
        /// </summary>
        public static InspectBlock Blocker(ref WeaponAnimFrame f, bool starting)
        {
            if (f.Self == null) return InspectBlock.NoBody;
            if (f.GunId < 0 || f.GunId >= 11) return InspectBlock.NoGun;
            if (!f.OwnView) return InspectBlock.NotOwnView;
            if (f.Replaying) return InspectBlock.Replaying;
            if (!WeaponAnimTuning.InspectEnabled) return InspectBlock.Disabled;
            if (!f.Self.Alive) return InspectBlock.Dead;
            if (starting && f.Paused) return InspectBlock.Paused;
            if (f.Phase != Solrivio.Sim.WeaponPhase.Ready) return InspectBlock.NotReady;
            if (f.ShotsThisFrame > 0) return InspectBlock.Firing;
            if (starting && TriggerRecent(ref f)) return InspectBlock.Firing;
            if (f.Ads > AimedFrom || f.Self.AdsBlend > AimedFrom) return InspectBlock.Aimed;
            if (f.Sprinting) return InspectBlock.Sprinting;
            if (f.CookStart >= 0f) return InspectBlock.Cooking;
            if (f.OnLadder) return InspectBlock.OnLadder;
            if (CosmeticBusy(ref f)) return InspectBlock.Busy;
            return InspectBlock.None;
        }

        /// <summary>
        /// A shot or dry trigger pull landed within the last shot interval plus
        /// <see cref="FireHeldMarginSeconds"/>. A stamp in the future does not count.
        /// </summary>
        public static bool TriggerRecent(ref WeaponAnimFrame f)
        {
            float secondsPerShot = f.Weapon != null && f.Weapon.Rpm > 0f ? f.Weapon.SecondsPerShot : 0f;
            float window = secondsPerShot + FireHeldMarginSeconds;
            if (f.Shots > 0 && Younger(f.SimNow - f.LastShotTime, window)) return true;
            if (f.DryFires > 0 && Younger(f.SimNow - f.LastDryFireTime, window)) return true;
            return false;
        }

        /// <summary>
        /// True for ages in [0, window); negative and NaN ages are not young.
        /// </summary>
        private static bool Younger(float age, float window) => age >= 0f && age < window;

        /// <summary><see cref="Blocker"/> is none — the button may load the clip.</summary>
        public static bool CanStart(ref WeaponAnimFrame f) => Blocker(ref f, true) == InspectBlock.None;

        /// <summary>
        /// The cancel time a block sets on a running clip:
        /// -1 — not a block (nothing to fade), 0 — cut now, else the fade length.
        /// </summary>
        public static float CancelSecondsFor(InspectBlock b)
        {
            switch (b)
            {
                // None never cuts, and pausing leaves a running clip alone.
                case InspectBlock.None:
                case InspectBlock.Paused:
                    return -1f;
                case InspectBlock.NoBody:
                case InspectBlock.NoGun:
                case InspectBlock.NotOwnView:
                case InspectBlock.Replaying:
                    return 0f;
                case InspectBlock.Firing:
                case InspectBlock.Aimed:
                    return FireCancelSeconds;
                default:
                    return BlockCancelSeconds;
            }
        }

        /// <summary>
        /// The cosmetic gates: an active hold-off, or a streak call
        /// younger than <see cref="TabletHoldSeconds"/>.
        /// </summary>
        private static bool CosmeticBusy(ref WeaponAnimFrame f)
        {
            if (f.SimNow < _holdOffUntil) return true;
            if (f.StreakCalls <= 0) return false;
            float age = f.SimNow - f.LastStreakTime;
            return age >= -ClockSlackSeconds && age < TabletHoldSeconds;
        }

        /// <summary>
        /// Keeps the inspect button busy until <paramref name="simTime"/>; an earlier
        /// or NaN time never shortens an existing hold-off.
        /// </summary>
        public static void HoldOff(float simTime)
        {
            if (float.IsNaN(simTime) || simTime <= _holdOffUntil) return;
            _holdOffUntil = simTime;
        }

        /// <summary>True in the middle of a clip.</summary>
        public static bool Running => _active;
        /// <summary>True while the blend-out tail plays.</summary>
        public static bool Cancelling => _active && _cancelling;
        /// <summary>The clip's clock this frame — and the last frame's once it stops.</summary>
        public static float ClipTime => _lastClipTime;
        /// <summary>The overlay's weight this frame; 1 while playing, easing to 0 over the cancel.</summary>
        public static float Weight => _active ? _lastWeight : 0f;
        /// <summary>When the running cancel ends, sim seconds; +∞ outside a cancel.</summary>
        public static float CancelDeadline => _active && _cancelling ? _cancelTo : float.PositiveInfinity;
        public static int ActiveGun => _active ? _gun : -1;
        /// <summary>Clips started since the last reset (harness).</summary>
        public static int Starts { get; private set; }

        /// <summary>Drop state — call at match transitions.</summary>
        public static void ResetState()
        {
            _epoch = 0;
            _gunEpoch = 0;
            _seenShots = 0;
            _seenStreaks = 0;
            _seenDryFires = 0;
            _seenSwings = 0;
            _holdOffUntil = float.NegativeInfinity;
            Stop();
            _lastClipTime = 0f;
            _lastWeight = 0f;
        }

        /// <summary>
        /// Ends the clip and forgets the carried pose and last-frame pose, so a later
        /// restart carries nothing from it.
        /// </summary>
        private static void Stop()
        {
            _active = false;
            _cancelling = false;
            _carrying = false;
            _gun = -1;
            _lastPos = Vector3.zero;
            _lastEuler = Vector3.zero;
            _lastAction = 0f;
            _lastLift = 0f;
            _lastFlip = 0f;
        }

        /// <summary>
        /// Run as a late pass after the weapon poses, reading the simulation only
        /// and adding onto the frame it was handed.
        /// </summary>
        /// <param name="f">Everything the gesture needs to know about this gun this frame.</param>
        /// <param name="o">Accumulates the overlay's pose.</param>
        public static void Run(ref WeaponAnimFrame f, ref AnimOutput o) => Run(ref f, ref o, InspectInput.Poll());

        /// <summary>The replay seam: pass the button state instead of polling it.</summary>
        public static void Run(ref WeaponAnimFrame f, ref AnimOutput o, bool pressed)
        {
            if (f.Epoch != _epoch || f.GunEpoch != _gunEpoch)
            {
                if (f.Epoch != _epoch)
                {
                    // A new match clears the hold-off; a gun swap alone does not.
                    _holdOffUntil = float.NegativeInfinity;
                }
                Stop();
                _epoch = f.Epoch;
                _gunEpoch = f.GunEpoch;
                _seenShots = f.Shots;
                _seenStreaks = f.StreakCalls;
                _seenDryFires = f.DryFires;
                _seenSwings = f.KnifeSwings;
            }
            // The pushed counters: how many of each happened since last frame.
            int shots = f.Shots - _seenShots;
            _seenShots = f.Shots;
            int streaks = f.StreakCalls - _seenStreaks;
            _seenStreaks = f.StreakCalls;
            int dryFires = f.DryFires - _seenDryFires;
            _seenDryFires = f.DryFires;
            int swings = f.KnifeSwings - _seenSwings;
            _seenSwings = f.KnifeSwings;
            bool fired = shots > 0 || dryFires > 0 || swings > 0;

            float now = f.SimNow;
            if (_active)
            {
                InspectBlock blocked = Blocker(ref f, false);
                float elapsed = now - _start;
                // NaN fails every keep-condition and the clip stops.
                bool keep = CancelSecondsFor(blocked) != 0f
                    && f.GunId == _gun && !float.IsNaN(elapsed) && elapsed >= -ClockSlackSeconds
                    // A clock that jumped back before the cancel began stops the clip.
                    && !(_cancelling && now < _cancelFrom - ClockSlackSeconds);
                if (!keep)
                {
                    Stop();
                }
                else
                {
                    if (shots > 0) CancelBy(f.LastShotTime + FireCancelSeconds, now);
                    if (dryFires > 0) CancelBy(f.LastDryFireTime + FireCancelSeconds, now);
                    if (swings > 0) CancelBy(f.LastKnifeSwingTime + FireCancelSeconds, now);
                    if (streaks > 0) CancelBy(now + BlockCancelSeconds, now);

                    float cancel = CancelSecondsFor(blocked);
                    if (cancel > 0f) CancelBy(now + cancel, now);
                }
            }

            if (f.ForceLayer == WeaponAnimLayer.Inspect)
            {
                // A forced inspect is a harness seam: it bypasses the button and the
                // pushed fire counters and restarts the clip at the injected time,
                // but still needs no blocker to apply.
                if (Blocker(ref f, false) == InspectBlock.None) Start(ref f, f.ForceTime, true);
            }
            else if (pressed && !fired && CanStart(ref f))
            {
                // A press before the early-press share of a playing clip is ignored;
                // at or after it (or while cancelling) the clip restarts.
                if (!(_active && !_cancelling && (now - _start) * _speed < EarlyPressShare * _clip.Duration))
                {
                    Start(ref f, 0f, false);
                }
            }

            if (_active) Draw(ref f, ref o);
        }

        /// <summary>
        /// Starts or shortens the fade-out toward <paramref name="deadline"/>. A later
        /// deadline than a running cancel's is ignored; an earlier one restarts the
        /// fade from the weight and flip of this moment.
        /// </summary>
        private static void CancelBy(float deadline, float now)
        {
            if (float.IsNaN(deadline)) deadline = now;
            if (_cancelling)
            {
                if (deadline >= _cancelTo) return;
                float left = WeightAt(now);
                _flipFrom = FlipAt(now, ClipTimeAt(now));
                _weightFrom = left;
            }
            else
            {
                // The flip at the moment the cancel begins, the start the undo eases from.
                _flipFrom = FlipAt(now, ClipTimeAt(now));
                _weightFrom = 1f;
                _cancelling = true;
            }
            _cancelFrom = now;
            _cancelTo = deadline;
            // A deadline already behind the clock is a cut.
            if (!(_cancelTo > now)) Stop();
        }

        private static void Start(ref WeaponAnimFrame f, float clipTime, bool forced)
        {
            InspectClip clip = InspectClips.For(f.GunId);
            if (clip == null) return;

            // A restart carries the pose being left, with the flip folded into the
            // roll, and blends it out over the restart blend.
            if (_active && !forced)
            {
                _carryPos = _lastPos;
                _carryEuler = _lastEuler;
                _carryEuler.z = Wrap180(_carryEuler.z + _lastFlip);
                _carryAction = _lastAction;
                _carryLift = _lastLift;
                _carrying = !IsZero(_carryPos) || !IsZero(_carryEuler)
                    || _carryAction > 0f || _carryLift > 0f;
            }
            else
            {
                _carrying = false;
            }
            _speed = Speed > 0f ? Speed : 1f;
            _clip = clip;
            _gun = f.GunId;
            _start = f.SimNow - clipTime / _speed;
            _cueTime = forced ? clipTime : -1f;
            _flipOn = !(f.MotionScale < 0.999f);
            _cancelling = false;
            _active = true;
            Starts++;
        }

        /// <summary>The clip's clock at <paramref name="now"/> — the one arithmetic every reader and the cue pass share.</summary>
        private static float ClipTimeAt(float now) => (now - _start) * _speed;

        /// <summary>The overlay's weight at <paramref name="now"/>: 1 while playing, the eased fade, 0 after.</summary>
        private static float WeightAt(float now)
        {
            if (!_cancelling) return 1f;
            float span = _cancelTo - _cancelFrom;
            if (!(span > 0f) || now >= _cancelTo) return 0f;
            float u = (now - _cancelFrom) / span;
            return _weightFrom * (1f - UiMotion.Sine(u));
        }

        /// <summary>
        /// The flip the placement adds at <paramref name="now"/>/<paramref name="clipTime"/>.
        /// While playing this is the clip's own flip; during a cancel the flip
        /// captured when the cancel began eases to a whole turn the shorter way
        /// round over the fade window.
        /// </summary>
        private static float FlipAt(float now, float clipTime)
        {
            if (!_flipOn || _clip == null || !_clip.HasFlip) return 0f;
            if (!_cancelling) return _clip.Flip(clipTime);
            float span = _cancelTo - _cancelFrom;
            float u = span > 0f ? UiMotion.Sine((now - _cancelFrom) / span) : 1f;
            float residual = _flipFrom - 360f * Mathf.Floor(_flipFrom / 360f);
            // The shorter way round: a residual past 180° unwinds up to 360°,
            // anything else back to 0°.
            if (residual > 180f) return residual + (360f - residual) * u;
            return residual * (1f - u);
        }

        /// <summary>This frame's contribution, added onto the frame's pose.</summary>
        private static void Draw(ref WeaponAnimFrame f, ref AnimOutput o)
        {
            float now = f.SimNow;
            InspectClip clip = _clip;
            float clipTime = ClipTimeAt(now);

            float weight = 1f;
            if (_cancelling)
            {
                if (now >= _cancelTo)
                {
                    Stop();
                    return;
                }
                weight = WeightAt(now);
            }
            else if (clipTime >= clip.Duration)
            {
                Stop();
                return;
            }

            // Sample within the clip: before its start reads its start, past its
            // end (while a cancel fades) reads its end.
            float sampleTime = clipTime < clip.Duration
                ? (clipTime > 0f ? clipTime : 0f)
                : clip.Duration;
            clip.Sample(sampleTime, out PoseSample sample);
            Vector3 pos = sample.Pos;
            Vector3 ang = sample.Euler;

            float action = sample.Action;
            // The clip's action is scaled by the gun's press-check share.
            action *= InspectClips.PressCheckShareFor(_gun);
            float lift = clip.Lift(sampleTime);

            // The restart transition: the carried pose decays to nothing
            // over the restart blend — action and lift included, each taking the
            // larger of the carried and the clip's own value.
            float carry = 0f;
            if (_carrying)
            {
                carry = 1f - UiMotion.Sine((now - _start) / RestartBlendSecondsSafe());
                if (carry <= 0f)
                {
                    _carrying = false;
                }
                else
                {
                    pos = pos + _carryPos * carry;
                    ang = ang + _carryEuler * carry;
                    if (_carryAction * carry > action) action = _carryAction * carry;
                    if (_carryLift * carry > lift) lift = _carryLift * carry;
                }
            }

            if (weight != 1f)
            {
                pos *= weight;
                ang *= weight;
                action *= weight;
                lift *= weight;
            }

            float flip = FlipAt(now, sampleTime);
            _lastPos = pos;
            _lastEuler = ang;
            _lastAction = action;
            _lastLift = lift;
            _lastFlip = flip;
            _lastClipTime = sampleTime;
            _lastWeight = weight;
            // The flip is added after the weight, so the fade does not scale it;
            // its own cancel easing in FlipAt brings it home by the deadline.
            ang.z += flip;

            if (!IsZero(pos) || !IsZero(ang))
            {
                // While reloading the overlay only sets the draw pose, and only if
                // nothing set it yet, weighted by the root weight.
                if (f.Phase == Solrivio.Sim.WeaponPhase.Reloading)
                {
                    if (!o.DrawSet)
                    {
                        float rootWeight = WeaponAnimator.RootWeight(f.Ads, f.MotionScale);
                        o.SetDraw(pos * rootWeight, ang * rootWeight);
                    }
                }
                else
                {
                    o.AddRoot(pos, ang);
                }
            }

            if (action > 0f)
            {
                // Raised onto the kit's accent, capped at 0.4.
                o.RaiseAction(action > 0.4f ? 0.4f : action);
            }

            // The lift drives the hands' rotation at full hand weight.
            bool liftOn = lift > 0f && clip.HasLift;
            if (liftOn) o.SetHands(Vector3.zero, Vector3.zero, clip.LiftEuler * lift, 1f);
            // During a reload, any action or lift from the clip marks the reload tail.
            if (f.Phase == Solrivio.Sim.WeaponPhase.Reloading && (action > 0f || liftOn))
            {
                o.MarkReloadTail();
            }

            if (!_cancelling) PlayCues(clip, sampleTime);
        }

        /// <summary>The blend's transition time; zero, negative or NaN stands for the default.</summary>
        private static float RestartBlendSecondsSafe() => RestartBlendSeconds > 0f ? RestartBlendSeconds : RestartBlendSecondsDefault;

        /// <summary>
        /// Each foley cue once, the frame its time is passed.
        /// </summary>
        private static void PlayCues(InspectClip clip, float clipTime)
        {
            if (!(clipTime > _cueTime)) return;
            InspectCue[] cues = clip.Cues;
            for (int i = 0; i < cues.Length; i++)
            {
                if (cues[i].T > _cueTime && cues[i].T <= clipTime)
                {
                    Play(cues[i].Id, InspectClips.DbFor(cues[i].Kind));
                }
            }
            _cueTime = clipTime;
        }

        /// <summary>Plays a foley cue, or hands it to the test sink when one is set.</summary>
        private static void Play(SoundId id, float db)
        {
            if (CueSinkForTests != null)
            {
                CueSinkForTests.Invoke(id, db);
                return;
            }
            GameAudio audio = GameAudio.Instance;
            if (audio != null) audio.PlayFoley(id, true, Vector3.zero, db, 1f, true);
        }

        private static bool IsZero(Vector3 v) => v.x == 0f && v.y == 0f && v.z == 0f;

        /// <summary>Wraps a roll into [-180, 180) so a carried roll can never take the long way.</summary>
        private static float Wrap180(float degrees) => degrees - 360f * Mathf.Floor((degrees + 180f) / 360f);

        /// <summary>Clamps a tuning value; NaN keeps the current one, never the default.</summary>
        private static float Clamp(float value, float min, float max, float keep)
        {
            if (float.IsNaN(value)) return keep;
            return Mathf.Clamp(value, min, max);
        }

        /// <summary>Static state survives play sessions when domain reload is off; reset it.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad()
        {
            ResetToDefaults();
            ResetState();
            CueSinkForTests = null;
        }
    }

    public struct InspectCue
    {
        public float T;
        public SoundId Id;
        public InspectCueKind Kind;
        public InspectCue(float t, SoundId id, InspectCueKind kind)
        {
            T = t;
            Id = id;
            Kind = kind;
        }
    }

    /// <summary>
    /// A loaded inspect clip: pose keys, foley cues, an optional flip window and
    /// an optional hand-lift leg.
    /// </summary>
    public sealed class InspectClip
    {
        /// <summary>The gun id this clip belongs to.</summary>
        public readonly int GunId;
        public readonly WeaponAnimClass Class;
        public readonly PoseKey[] Keys;
        public readonly InspectCue[] Cues;
        public readonly float Duration;
        /// <summary>Open window of the hand flip.</summary>
        public readonly float FlipFrom;
        public readonly float FlipTo;
        /// <summary>The extreme of the gesture: zero when the clause was empty.</summary>
        public readonly float FlipDegrees;
        /// <summary>Holster's lift leg: lift rides from UpFrom to UpTo,
        /// holds, and eases back to nothing from DownFrom to DownTo.</summary>
        public readonly float LiftUpFrom;
        public readonly float LiftUpTo;
        public readonly float LiftDownFrom;
        public readonly float LiftDownTo;
        public readonly Vector3 LiftEuler;

        public InspectClip(int gunId, PoseKey[] keys, InspectCue[] cues,
            float flipFrom, float flipTo, float flipDegrees,
            float liftUpFrom, float liftUpTo, float liftDownFrom, float liftDownTo, Vector3 liftEuler)
        {
            GunId = gunId;
            Class = WeaponAnimator.ClassOf(gunId);
            Keys = keys;
            Cues = cues ?? new InspectCue[0];
            Duration = AnimCurves.Duration(keys);
            FlipFrom = flipFrom;
            FlipTo = flipTo;
            FlipDegrees = flipDegrees;
            LiftUpFrom = liftUpFrom;
            LiftUpTo = liftUpTo;
            LiftDownFrom = liftDownFrom;
            LiftDownTo = liftDownTo;
            LiftEuler = liftEuler;
        }

        /// <summary>True for clips that carry a flip.</summary>
        public bool HasFlip => FlipDegrees != 0f && FlipTo > FlipFrom;
        /// <summary>True for clips that carry the holster's lift leg.</summary>
        public bool HasLift => LiftUpTo > LiftUpFrom && LiftEuler != Vector3.zero;

        /// <summary>The clip's pose at <paramref name="t"/>, sampled by <see cref="AnimCurves"/>.</summary>
        public void Sample(float t, out PoseSample s)
        {
            AnimCurves.Sample(Keys, t, out s);
        }

        /// <summary>
        /// The flip at <paramref name="t"/> in degrees: zero outside the window,
        /// easing from 0 toward <see cref="FlipDegrees"/> across it.
        /// </summary>
        public float Flip(float t)
        {
            if (!HasFlip || !(t > FlipFrom) || !(t < FlipTo)) return 0f;
            return FlipDegrees * UiMotion.Sine((t - FlipFrom) / (FlipTo - FlipFrom));
        }

        /// <summary>
        /// The holster lift's share at <paramref name="t"/>: eases to
        /// 1 by LiftUpTo, holds until LiftDownFrom, eases to 0 by LiftDownTo.
        /// </summary>
        public float Lift(float t)
        {
            if (!HasLift || !(t > LiftUpFrom) || t >= LiftDownTo) return 0f;
            if (t < LiftUpTo) return UiMotion.Sine((t - LiftUpFrom) / (LiftUpTo - LiftUpFrom));
            if (t <= LiftDownFrom) return 1f;
            return 1f - UiMotion.Sine((t - LiftDownFrom) / (LiftDownTo - LiftDownFrom));
        }
    }
}
