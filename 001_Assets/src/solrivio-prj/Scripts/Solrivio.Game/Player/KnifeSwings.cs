using Solrivio.Game;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Menu-tunable knife swings: three variants cycled by swings since the last respawn
    /// (forehand, backhand, stab), applied over normal animations.  A knife kill starts a
    /// follow-through on the current swing, followed by a return to rest; a late kill plays
    /// an attenuated follow instead.
    ///
    /// Never mutates the Knife ScriptableObject.
    /// </summary>
    public static class KnifeSwings
    {
        // Variant selector: 0 = forehand, 1 = backhand, 2 = stab.
        public const int VariantCount = 3;
        public const int Forehand = 0;
        public const int Backhand = 1;
        public const int Stab = 2;

        // Melee values at or below this count as rest.
        public const float RestMelee = 0.0001f;

        // Forehand keeps Viewmodel.MeleeSwingOffset.
        public const float ForehandThrust = 0.22f;
        public const float ForehandSweepDeg = 34f;

        // Backhand peak pose and cock yaw; the cock is capped at the peak yaw (see BackhandYaw).
        public const float BackhandCockYawDegDefault = 20f;
        public const float BackhandCockYawDegMin = 0f;
        public const float BackhandCockYawDegMax = 25f;
        public static readonly Vector3 BackhandPeakPositionDefault = new Vector3(0.06f, 0f, 0.2f);
        public static readonly Vector3 BackhandPeakEulerDefault = new Vector3(0f, 30f, -25f);
        public static Vector3 BackhandPeakPosition = BackhandPeakPositionDefault;
        public static Vector3 BackhandPeakEuler = BackhandPeakEulerDefault;
        public static float BackhandCockYawDeg = BackhandCockYawDegDefault;

        public static readonly Vector3 StabPeakPositionDefault = new Vector3(0f, 0.02f, 0.28f);
        public static readonly Vector3 StabPeakEulerDefault = new Vector3(-12f, 0f, 0f);
        public static Vector3 StabPeakPosition = StabPeakPositionDefault;
        public static Vector3 StabPeakEuler = StabPeakEulerDefault;

        // Whether a knife kill starts a follow-through.
        public const bool FollowThroughEnabledDefault = true;
        public static bool FollowThroughEnabled = FollowThroughEnabledDefault;

        // Follow-through duration after a kill.
        public const float FollowSecondsDefault = 0.18f;
        public const float FollowSecondsMin = 0.05f;
        public const float FollowSecondsMax = 0.4f;
        public static float FollowSeconds = FollowSecondsDefault;

        // Return-to-rest duration after the follow-through.
        public const float ReturnSecondsDefault = 0.2f;
        public const float ReturnSecondsMin = 0.05f;
        public const float ReturnSecondsMax = 0.5f;
        public static float ReturnSeconds = ReturnSecondsDefault;

        // Follow-through yaw, signed by the variant's own peak yaw.
        public const float FollowYawDegDefault = 12f;
        public const float FollowYawDegMin = 0f;
        public const float FollowYawDegMax = 30f;
        public static float FollowYawDeg = FollowYawDegDefault;

        public const float FollowDropMetresDefault = 0.02f;
        public const float FollowDropMetresMin = 0f;
        public const float FollowDropMetresMax = 0.06f;
        public static float FollowDropMetres = FollowDropMetresDefault;

        // The stab follow-through pushes further forward.
        public const float StabFollowPushMetresDefault = 0.025f;
        public const float StabFollowPushMetresMin = 0f;
        public const float StabFollowPushMetresMax = 0.06f;
        public static float StabFollowPushMetres = StabFollowPushMetresDefault;

        // Late kills: up to FollowLateSeconds past contact counts as on time; beyond that the
        // follow gain ramps linearly down to 0 at FollowLateMaxSeconds.
        public const float FollowLateSecondsDefault = 0.02f;
        public const float FollowLateSecondsMin = 0f;
        public const float FollowLateSecondsMax = 0.08f;
        public static float FollowLateSeconds = FollowLateSecondsDefault;
        public const float FollowLateMaxSecondsDefault = 0.3f;
        public const float FollowLateMaxSecondsMin = 0.1f;
        public const float FollowLateMaxSecondsMax = 0.5f;
        public static float FollowLateMaxSeconds = FollowLateMaxSecondsDefault;

        private static int _epoch = 0;
        private static int _gunEpoch = 0;
        private static int _lifeBase = 0;
        private static int _seenSwings = 0;
        private static int _seenKills = 0;
        private static int _seenRespawns = 0;
        private static int _variant = Forehand;

        // The last drawn knife offset.
        private static Vector3 _drawnPos = Vector3.zero;
        private static Vector3 _drawnEuler = Vector3.zero;

        // Drawn pose at the start of a new swing, faded out across that swing.
        private static Vector3 _carryPos = Vector3.zero;
        private static Vector3 _carryEuler = Vector3.zero;

        // Pose and melee value latched during the swing's melee phase.
        private static Vector3 _latchPos = Vector3.zero;
        private static Vector3 _latchEuler = Vector3.zero;
        private static float _latchMelee = 0f;
        private static bool _swingOwned = false;

        // Follow-through state.
        private static bool _following = false;
        private static bool _holding = false;
        private static float _followStart = 0f;
        private static int _followVariant = Forehand;
        private static Vector3 _followFromPos = Vector3.zero;
        private static Vector3 _followFromEuler = Vector3.zero;
        private static bool _followLate = false;
        private static float _followGain = 0f;
        private static float _contactTime = float.NaN;
        private static float _prevContactTime = float.NaN;
        private static float _lastLateness = 0f;

        // Forced knife-layer pin.
        private static bool _pinned = false;
        private static float _pinCode = 0f;
        private static int _pinGunEpoch = 0;

        static KnifeSwings()
        {
            ResetToDefaults();
            ResetState();
        }

        public static int Variant
        {
            get { return _variant; }
        }

        // Knife swings started in the current life.
        public static int SwingsThisLife
        {
            get { return _seenSwings - _lifeBase; }
        }

        public static bool FollowingThrough
        {
            get { return _following; }
        }

        // The kill arrived after the contact window and got the partial follow-through.
        public static bool FollowingThroughLate
        {
            get { return _following && _followLate; }
        }

        // Last observed kill's lateness in seconds (0 when on time or no contact).
        public static float LastKillLateness
        {
            get { return _lastLateness; }
        }

        public static bool Pinned
        {
            get { return _pinned; }
        }

        /// <summary>Forehand, backhand, stab, … by swings since the last respawn.</summary>
        public static int VariantFor(int swingInLife)
        {
            return swingInLife > 0 ? (swingInLife - 1) % KnifeSwings.VariantCount : Forehand;
        }

        /// <summary>The variant's pose for a melee value 0..1.</summary>
        public static GunPose Pose(int variant, float melee01)
        {
            Vector3 position;
            Vector3 euler;
            Pose(variant, melee01, out position, out euler);
            return new GunPose(position, euler);
        }

        public static void Pose(int variant, float melee01,
            out Vector3 position, out Vector3 euler)
        {
            int v = WrapVariant(variant);
            if (v == Forehand)
            {
                Viewmodel.MeleeSwingOffset(melee01, ForehandThrust, ForehandSweepDeg, out position, out euler);
                return;
            }
            if (!(melee01 > RestMelee))
            {
                // At rest the knife sits at the neutral pose.
                position = Vector3.zero;
                euler = Vector3.zero;
                return;
            }
            float m = melee01 >= 1f ? 1f : melee01;
            if (v == Backhand)
            {
                // Position, pitch and roll scale with m; yaw follows BackhandYaw.
                position = BackhandPeakPosition * m;
                euler = new Vector3(
                    BackhandPeakEuler.x * m,
                    BackhandYaw(m, BackhandPeakEuler.y, BackhandCockYawDeg),
                    BackhandPeakEuler.z * m);
                return;
            }
            position = StabPeakPosition * m;
            euler = StabPeakEuler * m;
        }

        /// <summary>
        /// The backhand yaw (deg) at melee m: m·peak minus 4·a·m·(1−m), where a is derived
        /// from peak and the cock clamped to peak.  A non-positive cock or peak gives a plain
        /// m·peak.
        /// </summary>
        public static float BackhandYaw(float m, float peak, float cock)
        {
            if (!(cock > 0f) || !(peak > 0f))
            {
                return peak * m;
            }
            float delta = cock > peak ? peak : cock;
            float b = 8f * peak + 16f * delta;
            float a = (b + Mathf.Sqrt(b * b - 64f * peak * peak)) / 32f;
            return peak * m - 4f * a * m * (1f - m);
        }

        /// <summary>
        /// The extra pose a follow-through adds on top of the variant's peak pose: a drop,
        /// a yaw signed by the peak yaw, and a forward push for the stab.
        /// </summary>
        public static void FollowExtra(int variant,
            out Vector3 position, out Vector3 euler)
        {
            int v = WrapVariant(variant);
            Vector3 armPos;
            Vector3 armEuler;
            // The peak pose's yaw sign gives the follow direction.
            Pose(v, 1f, out armPos, out armEuler);
            float swingSign = armEuler.y > 0f ? 1f : armEuler.y < 0f ? -1f : 0f;
            position = new Vector3(0f, -FollowDropMetres,
                v == Stab ? StabFollowPushMetres : 0f);
            euler = new Vector3(0f, swingSign * FollowYawDeg, 0f);
        }

        /// <summary>
        /// The follow-through pose: eases from the given pose to the peak pose plus the
        /// scaled extra over FollowSeconds, then returns to rest over ReturnSeconds.
        /// False once both windows have elapsed.
        /// </summary>
        public static bool FollowPose(int variant,
            Vector3 fromPos, Vector3 fromEuler,
            float seconds, float motionScale,
            out Vector3 position, out Vector3 euler)
        {
            float attack = float.IsNaN(seconds) || seconds < 0f ? 0f : seconds;
            float scale = float.IsNaN(motionScale)
                ? 1f : Mathf.Clamp01(motionScale);
            Vector3 armPos;
            Vector3 armEuler;
            Pose(variant, 1f, out armPos, out armEuler);
            Vector3 extraPos;
            Vector3 extraEuler;
            FollowExtra(variant, out extraPos, out extraEuler);
            Vector3 followTarget = armPos + extraPos * scale;
            Vector3 followEuler = armEuler + extraEuler * scale;
            float follow = FollowSeconds > 0f ? FollowSeconds : 0f;
            float hold = ReturnSeconds > 0f ? ReturnSeconds : 0f;
            if (attack < follow)
            {
                float t = UiMotion.OutCubic(attack / follow);
                position = Vector3.LerpUnclamped(fromPos, followTarget, t);
                euler = Vector3.LerpUnclamped(fromEuler, followEuler, t);
                return true;
            }
            if (attack < follow + hold)
            {
                float t = 1f - UiMotion.Sine((attack - follow) / hold);
                position = followTarget * t;
                euler = followEuler * t;
                return true;
            }
            position = Vector3.zero;
            euler = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Gain of a late kill's follow: 1 up to FollowLateSeconds, then ramping linearly
        /// down to 0 at FollowLateMaxSeconds.
        /// </summary>
        public static float LateFollowGain(float lateness)
        {
            if (float.IsNaN(lateness) || lateness <= FollowLateSeconds)
            {
                return 1f;
            }
            float window = FollowLateMaxSeconds - FollowLateSeconds;
            return window > 0f
                ? Mathf.Clamp01(1f - (lateness - FollowLateSeconds) / window)
                : 0f;
        }

        /// <summary>
        /// The attenuated follow of a late kill: the extra pose without its forward push,
        /// scaled by the gain over the follow and return windows.  False once both
        /// windows have elapsed.
        /// </summary>
        public static bool LateFollowExtra(int variant,
            float seconds, float gain,
            out Vector3 position, out Vector3 euler)
        {
            float attack = float.IsNaN(seconds) || seconds < 0f ? 0f : seconds;
            float k = float.IsNaN(gain) ? 0f : Mathf.Clamp01(gain);
            float follow = FollowSeconds > 0f ? FollowSeconds : 0f;
            float hold = ReturnSeconds > 0f ? ReturnSeconds : 0f;
            float t;
            if (attack < follow)
            {
                t = UiMotion.OutCubic(attack / follow);
            }
            else if (attack < follow + hold)
            {
                t = 1f - UiMotion.Sine((attack - follow) / hold);
            }
            else
            {
                position = Vector3.zero;
                euler = Vector3.zero;
                return false;
            }
            Vector3 extraPos;
            Vector3 extraEuler;
            FollowExtra(variant, out extraPos, out extraEuler);
            extraPos.z = 0f;
            position = extraPos * (t * k);
            euler = extraEuler * (t * k);
            return true;
        }

        /// <summary>Pin code: variant (plus 3 for a kill) in the tens, progress below.</summary>
        public static float ForceCode(int variant, float progress, bool kill)
        {
            int code = WrapVariant(variant) + (kill ? 3 : 0);
            float p = float.IsNaN(progress) || progress < 0f
                ? 0f : progress;
            if (p > 9.99f)
            {
                p = 9.99f;
            }
            return 10f * code + p;
        }

        /// <summary>The pinned pose for a decoded code.</summary>
        public static void PinnedPose(float code,
            out Vector3 position, out Vector3 euler)
        {
            float c = float.IsNaN(code) || code < 0f ? 0f : code;
            int kind = Mathf.FloorToInt(c / 10f);
            if (kind > 5)
            {
                kind = 5;
            }
            float progress = c - 10f * kind;
            if (kind < 3)
            {
                Pose(kind, Mathf.Clamp01(progress), out position, out euler);
                return;
            }
            Vector3 armPos;
            Vector3 armEuler;
            Pose(kind - 3, 1f, out armPos, out armEuler);
            FollowPose(kind - 3, armPos, armEuler, progress, 1f, out position, out euler);
        }

        public static void ReleasePin()
        {
            _pinned = false;
            _pinCode = 0f;
            _pinGunEpoch = 0;
        }

        /// <summary>
        /// Applies the knife swing layer for this frame: tracks swings, kills and respawns,
        /// then draws the pinned, follow-through or swing pose.
        /// </summary>
        public static void Apply(ref WeaponAnimFrame f, ref AnimOutput o)
        {
            Track(ref f);

            if (f.ForceLayer == WeaponAnimLayer.Knife)
            {
                _pinned = true;
                _pinCode = f.ForceTime;
                _pinGunEpoch = f.GunEpoch;
            }

            if (f.Class != WeaponAnimClass.Knife)
            {
                LeaveToToday(ref f);
                return;
            }

            Vector3 pos;
            Vector3 eul;

            if (_pinned)
            {
                PinnedPose(_pinCode, out pos, out eul);
                Draw(ref o, pos, eul);
                return;
            }

            if (_following && !_followLate)
            {
                if (FollowPose(
                    _followVariant, _followFromPos, _followFromEuler,
                    f.SimNow - _followStart, f.MotionScale, out pos, out eul))
                {
                    Draw(ref o, pos, eul);
                    return;
                }
                // The on-time follow ended: hold at rest.
                _following = false;
                _holding = true;
            }

            float melee = f.Melee01;

            if (_holding)
            {
                // Outside the melee phase, a raised melee value keeps the knife at rest.
                if (f.Phase != WeaponPhase.MeleeSwing && melee > RestMelee)
                {
                    Draw(ref o, Vector3.zero, Vector3.zero);
                    return;
                }
                _holding = false;
            }

            if (f.Phase == WeaponPhase.MeleeSwing)
            {
                bool carry = !IsZero(_carryPos) || !IsZero(_carryEuler);
                if (_variant == Forehand && !carry)
                {
                    // The forehand without carry latches today's knife pose and draws nothing.
                    _swingOwned = false;
                    _latchPos = f.TodayKnifePos;
                    _latchEuler = f.TodayKnifeEuler;
                    _latchMelee = melee;
                    _drawnPos = f.TodayKnifePos;
                    _drawnEuler = f.TodayKnifeEuler;
                    return;
                }
                Pose(_variant, melee, out pos, out eul);
                if (carry)
                {
                    // The carried pose fades out as the melee value rises.
                    float fade = 1f - Mathf.Clamp01(melee);
                    pos = pos + _carryPos * fade;
                    eul = eul + _carryEuler * fade;
                }
                _swingOwned = true;
                _latchPos = pos;
                _latchEuler = eul;
                _latchMelee = melee;
                Draw(ref o, pos, eul);
                return;
            }

            // A running late follow adds its extra pose; once spent it ends.
            bool lateExtra = false;
            Vector3 lateExtraPos = Vector3.zero;
            Vector3 lateExtraEuler = Vector3.zero;
            if (_following)
            {
                lateExtra = LateFollowExtra(_followVariant,
                    f.SimNow - _followStart, f.MotionScale * _followGain,
                    out lateExtraPos, out lateExtraEuler);
                if (!lateExtra)
                {
                    _following = false;
                    _followLate = false;
                }
            }

            if (!(melee > RestMelee))
            {
                // At rest the swing is dropped.
                _swingOwned = false;
                _carryPos = Vector3.zero;
                _carryEuler = Vector3.zero;
                _drawnPos = Vector3.zero;
                _drawnEuler = Vector3.zero;
                if (lateExtra)
                {
                    Draw(ref o, lateExtraPos, lateExtraEuler);
                }
                return;
            }

            if (_swingOwned)
            {
                // Scale the latched pose back towards 0 with the falling melee value.
                float scale = _latchMelee > RestMelee
                    ? Mathf.Clamp01(melee / _latchMelee)
                    : 0f;
                if (lateExtra)
                {
                    Draw(ref o, _latchPos * scale + lateExtraPos,
                        _latchEuler * scale + lateExtraEuler);
                    return;
                }
                Draw(ref o, _latchPos * scale, _latchEuler * scale);
                return;
            }

            // No swing of its own: today's knife, plus any late follow extra.
            if (lateExtra)
            {
                Draw(ref o, f.TodayKnifePos + lateExtraPos,
                    f.TodayKnifeEuler + lateExtraEuler);
                return;
            }
            LeaveToToday(ref f);
        }

        private static void Track(ref WeaponAnimFrame f)
        {
            if (f.Epoch != _epoch)
            {
                _epoch = f.Epoch;
                _gunEpoch = f.GunEpoch;
                _lifeBase = f.KnifeSwings;
                _seenSwings = f.KnifeSwings;
                _seenKills = f.KnifeKills;
                _seenRespawns = f.Respawns;
                _variant = Forehand;
                DropMotion();
                ReleasePin();
            }

            if (f.GunEpoch != _gunEpoch)
            {
                _gunEpoch = f.GunEpoch;
                DropMotion();
                // A pin taken on another gun epoch is released.
                if (_pinned && _pinGunEpoch != f.GunEpoch)
                {
                    ReleasePin();
                }
            }

            // On respawn, a swing started after the respawn counts as the new life's first.
            if (f.Respawns != _seenRespawns)
            {
                _seenRespawns = f.Respawns;
                bool swung = f.KnifeSwings != _seenSwings
                    && f.LastKnifeSwingTime >= f.LastRespawnTime;
                _lifeBase = swung ? f.KnifeSwings - 1 : f.KnifeSwings;
                if (!swung)
                {
                    _seenSwings = f.KnifeSwings;
                }
                _variant = Forehand;
                DropMotion();
                ReleasePin();
            }

            if (f.KnifeSwings != _seenSwings)
            {
                _seenSwings = f.KnifeSwings;
                _variant = VariantFor(_seenSwings - _lifeBase);
                // The new swing carries the last drawn pose.
                _carryPos = _drawnPos;
                _carryEuler = _drawnEuler;
                _following = false;
                _followLate = false;
                _holding = false;
                _swingOwned = false;
                _latchMelee = 0f;
                // The previous swing's contact time is kept for kills that land before
                // this swing's contact.
                _prevContactTime = _contactTime;
                _contactTime = float.NaN;
                ReleasePin();
            }

            // The end of the melee phase is the contact time.
            if (f.Phase == WeaponPhase.MeleeSwing)
            {
                _contactTime = f.PhaseEndTime;
            }

            if (f.KnifeKills != _seenKills)
            {
                _seenKills = f.KnifeKills;
                if (FollowThroughEnabled && f.Class == WeaponAnimClass.Knife)
                {
                    if (SwingsThisLife > 0
                        && f.LastKnifeKillTime >= f.LastKnifeSwingTime)
                    {
                        float contact = ContactTime(ref f);
                        if (!float.IsNaN(contact)
                            && f.LastKnifeKillTime < contact - KnifeSwings.OlderSwingToleranceSeconds)
                        {
                            // The kill precedes this swing's contact: record its lateness
                            // against the previous swing's contact and play no follow.
                            _lastLateness = float.IsNaN(_prevContactTime)
                                ? 0f
                                : Mathf.Max(0f, f.LastKnifeKillTime - _prevContactTime);
                        }
                        else
                        {
                            float lateness = KillLateness(ref f);
                            _lastLateness = lateness;
                            bool late = lateness > FollowLateSeconds;
                            float gain = late ? LateFollowGain(lateness) : 1f;
                            if (gain > 0f)
                            {
                                _following = true;
                                _followLate = late;
                                _followGain = gain;
                                _holding = false;
                                _followStart = f.LastKnifeKillTime;
                                _followVariant = _variant;
                                _followFromPos = _drawnPos;
                                _followFromEuler = _drawnEuler;
                                ReleasePin();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// How far a kill may precede the current swing's contact and still count for it.
        /// </summary>
        public const float OlderSwingToleranceSeconds = 0.008f;

        // Seconds the kill ran past the swing's contact moment; 0 for an on-time or untimed kill.
        private static float KillLateness(ref WeaponAnimFrame f)
        {
            float contact = ContactTime(ref f);
            if (float.IsNaN(contact))
            {
                return 0f;
            }
            float lateness = f.LastKnifeKillTime - contact;
            return lateness > 0f ? lateness : 0f;
        }

        private static float ContactTime(ref WeaponAnimFrame f)
        {
            float contact = _contactTime;
            if (float.IsNaN(contact) && !object.ReferenceEquals(f.Weapon, null))
            {
                contact = f.LastKnifeSwingTime + f.Weapon.MeleeSwing;
            }
            return contact;
        }

        private static void LeaveToToday(ref WeaponAnimFrame f)
        {
            _drawnPos = f.TodayKnifePos;
            _drawnEuler = f.TodayKnifeEuler;
        }

        private static void Draw(ref AnimOutput o, Vector3 position, Vector3 euler)
        {
            o.SetKnife(position, euler);
            _drawnPos = position;
            _drawnEuler = euler;
        }

        private static void DropMotion()
        {
            _drawnPos = Vector3.zero;
            _drawnEuler = Vector3.zero;
            _carryPos = Vector3.zero;
            _carryEuler = Vector3.zero;
            _latchPos = Vector3.zero;
            _latchEuler = Vector3.zero;
            _latchMelee = 0f;
            _swingOwned = false;
            _following = false;
            _holding = false;
            _followStart = 0f;
            _followVariant = Forehand;
            _followFromPos = Vector3.zero;
            _followFromEuler = Vector3.zero;
            _followLate = false;
            _followGain = 0f;
            _contactTime = float.NaN;
            _prevContactTime = float.NaN;
        }

        /// <summary>Clears all tracked swing state.</summary>
        public static void ResetState()
        {
            _epoch = 0;
            _gunEpoch = 0;
            _lifeBase = 0;
            _seenSwings = 0;
            _seenKills = 0;
            _seenRespawns = 0;
            _variant = Forehand;
            _lastLateness = 0f;
            DropMotion();
            ReleasePin();
        }

        public static float SetFollowLateSeconds(float seconds)
        {
            FollowLateSeconds = Clamp(
                seconds, FollowLateSecondsMin, FollowLateSecondsMax, FollowLateSeconds);
            return FollowLateSeconds;
        }

        public static float SetFollowLateMaxSeconds(float seconds)
        {
            FollowLateMaxSeconds = Clamp(
                seconds, FollowLateMaxSecondsMin, FollowLateMaxSecondsMax,
                FollowLateMaxSeconds);
            return FollowLateMaxSeconds;
        }

        /// <summary>Range-checked set; NaN keeps the current value.  Returns the stored value.</summary>
        public static float SetBackhandCockYawDeg(float degrees)
        {
            BackhandCockYawDeg = Clamp(
                degrees, BackhandCockYawDegMin, BackhandCockYawDegMax, BackhandCockYawDeg);
            return BackhandCockYawDeg;
        }

        // NaN keeps the current value per component.
        public static void SetBackhandPeak(Vector3 position, Vector3 euler)
        {
            BackhandPeakPosition = Keep(position, BackhandPeakPosition);
            BackhandPeakEuler = Keep(euler, BackhandPeakEuler);
        }

        public static void SetStabPeak(Vector3 position, Vector3 euler)
        {
            StabPeakPosition = Keep(position, StabPeakPosition);
            StabPeakEuler = Keep(euler, StabPeakEuler);
        }

        public static float SetFollowSeconds(float seconds)
        {
            FollowSeconds = Clamp(seconds, FollowSecondsMin, FollowSecondsMax, FollowSeconds);
            return FollowSeconds;
        }

        public static float SetReturnSeconds(float seconds)
        {
            ReturnSeconds = Clamp(seconds, ReturnSecondsMin, ReturnSecondsMax, ReturnSeconds);
            return ReturnSeconds;
        }

        public static float SetFollowYawDeg(float degrees)
        {
            FollowYawDeg = Clamp(degrees, FollowYawDegMin, FollowYawDegMax, FollowYawDeg);
            return FollowYawDeg;
        }

        public static float SetFollowDropMetres(float metres)
        {
            FollowDropMetres = Clamp(
                metres, FollowDropMetresMin, FollowDropMetresMax, FollowDropMetres);
            return FollowDropMetres;
        }

        public static float SetStabFollowPushMetres(float metres)
        {
            StabFollowPushMetres = Clamp(
                metres, StabFollowPushMetresMin, StabFollowPushMetresMax, StabFollowPushMetres);
            return StabFollowPushMetres;
        }

        public static void ResetToDefaults()
        {
            BackhandPeakPosition = BackhandPeakPositionDefault;
            BackhandPeakEuler = BackhandPeakEulerDefault;
            BackhandCockYawDeg = BackhandCockYawDegDefault;
            StabPeakPosition = StabPeakPositionDefault;
            StabPeakEuler = StabPeakEulerDefault;
            FollowThroughEnabled = FollowThroughEnabledDefault;
            FollowSeconds = FollowSecondsDefault;
            ReturnSeconds = ReturnSecondsDefault;
            FollowYawDeg = FollowYawDegDefault;
            FollowDropMetres = FollowDropMetresDefault;
            StabFollowPushMetres = StabFollowPushMetresDefault;
            FollowLateSeconds = FollowLateSecondsDefault;
            FollowLateMaxSeconds = FollowLateMaxSecondsDefault;
            ReleasePin();
        }

        /// <summary>False once anything drifts from default.</summary>
        public static bool AtDefaults
        {
            get
            {
                return BackhandPeakPosition == BackhandPeakPositionDefault
                    && BackhandPeakEuler == BackhandPeakEulerDefault
                    && BackhandCockYawDeg == BackhandCockYawDegDefault
                    && StabPeakPosition == StabPeakPositionDefault
                    && StabPeakEuler == StabPeakEulerDefault
                    && FollowThroughEnabled == FollowThroughEnabledDefault
                    && FollowSeconds == FollowSecondsDefault
                    && ReturnSeconds == ReturnSecondsDefault
                    && FollowYawDeg == FollowYawDegDefault
                    && FollowDropMetres == FollowDropMetresDefault
                    && StabFollowPushMetres == StabFollowPushMetresDefault
                    && FollowLateSeconds == FollowLateSecondsDefault
                    && FollowLateMaxSeconds == FollowLateMaxSecondsDefault;
            }
        }

        private static int WrapVariant(int variant)
        {
            return variant > 0 ? variant % KnifeSwings.VariantCount : Forehand;
        }

        private static bool IsZero(Vector3 v)
        {
            return v.x == 0f && v.y == 0f && v.z == 0f;
        }

        private static float Clamp(float value, float min, float max, float keep)
        {
            return float.IsNaN(value) ? keep : Mathf.Clamp(value, min, max);
        }

        private static Vector3 Keep(Vector3 value, Vector3 old)
        {
            return new Vector3(
                float.IsNaN(value.x) ? old.x : value.x,
                float.IsNaN(value.y) ? old.y : value.y,
                float.IsNaN(value.z) ? old.z : value.z);
        }

        // Static fields can survive entering Play Mode when domain reload is disabled.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad()
        {
            ResetToDefaults();
            ResetState();
        }
    }
}
