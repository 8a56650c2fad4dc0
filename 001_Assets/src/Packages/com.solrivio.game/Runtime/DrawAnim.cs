using Solrivio.Sim;
using UnityEngine;
namespace Solrivio.Game
{

// ====================================================================
//  DrawAnim: the draw and holster offsets of the held weapon.
//  Carries one start and one end DrawPose per weapon class. The raise
//  runs from the start pose to rest, the holster from where the hand
//  is toward its target, and a change of mind lowers back from what
//  was drawn last.
// ====================================================================

    public static class DrawAnim
    {
        // The editor's slider ranges.
        public const float LoweredEpsilon = 0.0001f;
        public const float MinPhaseSeconds = 0.01f;
        public const float RetimeSeconds = 0.234375f / 10f;     // 23.4375 ms
        public const float OffFrameSeconds = 1f / 30f;
        public const float OffFrameMaxShare = 0.5f;
        public const float PhotoMidShare = 0.25f;
        public const float PosMin = -0.35f;
        public const float PosMax = 0.35f;
        public const float EulerMin = -90f;
        public const float EulerMax = 90f;
        public const float PitchMin = 0f;
        public const float PitchMax = 60f;
        public const float PitchOvershootDefault = 0.8f;
        public const float PitchOvershootMin = 0f;
        public const float PitchOvershootMax = 0.9f;
        public const float ChangeOfMindDipShareDefault = 0.8f;
        public const float ChangeOfMindDipShareMin = 0.4f;
        public const float ChangeOfMindDipShareMax = 1.5f;
        public const float ChangeOfMindMinSeconds = 0.1f;

        private enum Mode
        {
            Home = 0,
            Raise = 1,
            Return = 2,
            Holster = 3,
            Forced = 4,
        }

        private static int _epoch;
        private static int _gunId = -1;
        private static WeaponPhase _phase;
        private static float _phaseEnd;
        private static Mode _mode;
        private static DrawPose _from;       // holster origin, or the moment of a turn
        private static float _fromProgress;  // how far the cut-in phase had come
        private static float _turnSeen;      // when the turn began
        private static Vector3 _lastPos;
        private static Vector3 _lastEuler;   // what was drawn last frame, for a turn
        private static float _forcedStart;   // when a forced draw began

        // ================================================================
        //  The preference values: two arrays, one start and one end post
        //  per class, and the two tunable numbers. Defaults fill at class
        //  init; SetStart/SetEnd/SetPitchOvershoot clamp what arrives. The
        //  UI and the persisting of these values are not here.
        // ================================================================

        public static DrawPose DefaultStartFor(WeaponAnimClass c)
        {
            switch (c)
            {
                case WeaponAnimClass.Smg: return new DrawPose(new Vector3(0.04f, -0.22f, -0.05f), new Vector3(35f, -8f, -35f));
                case WeaponAnimClass.Pistol: return new DrawPose(new Vector3(0.03f, -0.2f, -0.04f), new Vector3(55f, 0f, -20f));
                case WeaponAnimClass.LongGun: return new DrawPose(new Vector3(0.07f, -0.27f, -0.07f), new Vector3(30f, -15f, -38f));
                case WeaponAnimClass.Knife: return new DrawPose(new Vector3(-0.02f, -0.22f, -0.03f), new Vector3(20f, 25f, 60f));
                default: return new DrawPose(new Vector3(0.05f, -0.24f, -0.06f), new Vector3(40f, -10f, -30f));
            }
        }

        public static DrawPose DefaultEndFor(WeaponAnimClass c)
        {
            switch (c)
            {
                case WeaponAnimClass.Smg: return new DrawPose(new Vector3(0.04f, -0.22f, -0.05f), new Vector3(35f, -8f, 18f));
                case WeaponAnimClass.Pistol: return new DrawPose(new Vector3(0f, -0.2f, -0.04f), new Vector3(50f, 0f, 0f));
                case WeaponAnimClass.LongGun: return new DrawPose(new Vector3(0.07f, -0.27f, -0.07f), new Vector3(30f, -15f, 23f));
                case WeaponAnimClass.Knife: return new DrawPose(new Vector3(-0.02f, -0.22f, -0.03f), new Vector3(20f, 25f, -36f));
                default: return new DrawPose(new Vector3(0.05f, -0.24f, -0.06f), new Vector3(40f, -10f, 18f));
            }
        }

        private static DrawPose[] BuildDefaults(bool start)
        {
            var d = new DrawPose[5];
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = start ? DefaultStartFor((WeaponAnimClass)i) : DefaultEndFor((WeaponAnimClass)i);
            }

            return d;
        }

        private static readonly DrawPose[] _start = BuildDefaults(true);
        private static readonly DrawPose[] _end = BuildDefaults(false);

        public static float PitchOvershoot = PitchOvershootDefault;
        public static float ChangeOfMindDipShare = ChangeOfMindDipShareDefault;

        public static DrawPose StartFor(WeaponAnimClass c)
        {
            int i = (int)c;
            return i >= 0 && i < _start.Length ? _start[i] : _start[0];
        }

        public static DrawPose EndFor(WeaponAnimClass c)
        {
            int i = (int)c;
            return i >= 0 && i < _end.Length ? _end[i] : _end[0];
        }

        /// <summary>Clamp, store, return what is now stored; NaN or an
        /// unknown class keeps what is there, and no class moves another.
        /// Zero components are exactly no-movement at runtime.</summary>
        public static DrawPose SetStart(WeaponAnimClass c, DrawPose pose)
        {
            int i = (int)c;
            if (i < 0 || i >= _start.Length)
            {
                return StartFor(c);
            }

            _start[i] = ClampPose(pose, _start[i]);
            return _start[i];
        }

        public static DrawPose SetEnd(WeaponAnimClass c, DrawPose pose)
        {
            int i = (int)c;
            if (i < 0 || i >= _end.Length)
            {
                return EndFor(c);
            }

            _end[i] = ClampPose(pose, _end[i]);
            return _end[i];
        }

        public static float SetPitchOvershoot(float s)
        {
            PitchOvershoot = Clamp(s, PitchOvershootMin, PitchOvershootMax, PitchOvershoot);
            return PitchOvershoot;
        }

        /// <summary>One swap-out's change-of-mind dip: the dip share of it, floored.</summary>
        public static float ChangeOfMindSeconds(float swapOut)
        {
            float d = ChangeOfMindDipShare * swapOut;
            return d > ChangeOfMindMinSeconds ? d : ChangeOfMindMinSeconds;
        }

        public static float SetChangeOfMindDipShare(float share)
        {
            ChangeOfMindDipShare = Clamp(share, ChangeOfMindDipShareMin, ChangeOfMindDipShareMax, ChangeOfMindDipShare);
            return ChangeOfMindDipShare;
        }

        public static void ResetToDefaults()
        {
            for (int i = 0; i < _start.Length; i++)
            {
                _start[i] = DefaultStartFor((WeaponAnimClass)i);
                _end[i] = DefaultEndFor((WeaponAnimClass)i);
            }

            PitchOvershoot = PitchOvershootDefault;
            ChangeOfMindDipShare = ChangeOfMindDipShareDefault;
        }

        public static bool AtDefaults
        {
            get
            {
                for (int i = 0; i < _start.Length; i++)
                {
                    if (!Same(_start[i], DefaultStartFor((WeaponAnimClass)i)))
                    {
                        return false;
                    }

                    if (!Same(_end[i], DefaultEndFor((WeaponAnimClass)i)))
                    {
                        return false;
                    }
                }

                return PitchOvershoot == PitchOvershootDefault
                    && ChangeOfMindDipShare == ChangeOfMindDipShareDefault;
            }
        }

        /// <summary>
        ///  Slow-or-fast as a whole, endpoints held: a scale above 1
        ///  reaches the end at <c>1/scale</c> of the way; a scale below 1
        ///  runs as <c>t^(1/scale)</c>. The scale is clamped to 0.5..1.5.
        /// </summary>
        public static float Warp(float t, float scale)
        {
            if (float.IsNaN(t))
            {
                return 1f;
            }

            if (t <= 0f)
            {
                return 0f;
            }

            if (t >= 1f)
            {
                return 1f;
            }

            if (float.IsNaN(scale) || scale == 1f)
            {
                return t;
            }

            scale = Mathf.Clamp(scale, 0.5f, 1.5f);
            return scale > 1f
                ? Mathf.Min(1f, t * scale)
                : Mathf.Pow(t, 1f / scale);
        }

        /// <summary>
        ///  The raise's offset from the start pose at progress <c>t</c>:
        ///  position and yaw on an out-cubic, roll on an out-quart, pitch
        ///  on an out-back with the given overshoot. Zero at t=1.
        /// </summary>
        public static void RaiseOffset(DrawPose start, float overshoot, float t,
                                       out Vector3 pos, out Vector3 euler)
        {
            if (t >= 1f)
            {
                pos = Vector3.zero;
                euler = Vector3.zero;
                return;
            }

            if (!(t > 0f))
            {
                pos = start.Pos;
                euler = start.Euler;
                return;
            }

            float keep = 1f - UiMotion.OutCubic(t);       // position and yaw
            float fall = 1f - UiMotion.OutQuart(t);       // roll
            float turn = 1f - UiMotion.OutBack(t, overshoot);
            pos = start.Pos * keep;
            euler = new Vector3(start.Euler.x * turn, start.Euler.y * keep, start.Euler.z * fall);
        }

        public static void RaiseOffset(WeaponAnimClass c, float t, float swapIn,
                                       out Vector3 pos, out Vector3 euler)
        {
            RaiseOffset(StartFor(c), PitchOvershoot, RaiseProgress(t, swapIn), out pos, out euler);
        }

        /// <summary>
        ///  How much of a phase one off-frame takes: the frame time over
        ///  the phase, at most OffFrameMaxShare.
        /// </summary>
        public static float OffFrameShare(float phaseSeconds)
        {
            float safe = phaseSeconds > MinPhaseSeconds ? phaseSeconds : MinPhaseSeconds;
            float share = OffFrameSeconds / safe;
            return share < OffFrameMaxShare ? share : OffFrameMaxShare;
        }

        /// <summary>
        ///  Where a phase is held still before it shapes, within that
        ///  phase: 0 for the whole first share, then the rest mapped back
        ///  to 0 to 1. Applied before <see cref="Warp"/>.
        /// </summary>
        public static float HoldStart(float t, float share)
        {
            if (float.IsNaN(t) || t >= 1f)
            {
                return 1f;
            }

            if (!(share > 0f))
            {
                return t > 0f ? t : 0f;
            }

            return t <= share ? 0f : (t - share) / (1f - share);
        }

        /// <summary>
        ///  Where a phase arrives early: with r = q/(1-share) the progress
        ///  is q + share*r^3, reaching 1 at q = 1-share and held there
        ///  after. A share of zero is a straight landing.
        /// </summary>
        public static float Arrive(float q, float share)
        {
            if (float.IsNaN(q))
            {
                return 1f;
            }

            if (!(q > 0f))
            {
                return 0f;
            }

            if (!(share > 0f))
            {
                return q < 1f ? q : 1f;
            }

            float hold = 1f - share;
            if (q >= hold)
            {
                return 1f;
            }

            float r = q / hold;
            float t = q + share * r * r * r;
            return t < 1f ? t : 1f;
        }

        /// <summary>
        ///  A swap's raise progress: the off-frame hold first, then the
        ///  draw speed warp over the rest.
        /// </summary>
        public static float RaiseProgress(float t, float swapIn)
        {
            return Warp(HoldStart(t, OffFrameShare(swapIn)), WeaponAnimTuning.DrawSpeedScale);
        }

        /// <summary>The holster progress, arriving early by the off-frame
        /// share of the swap-out.</summary>
        public static float HolsterProgress(float q, float swapOut)
        {
            return Arrive(q, OffFrameShare(swapOut));
        }

        /// <summary>
        ///  One holster leg from one pose to another on an in-quad, a
        ///  smooth start.
        /// </summary>
        public static void HolsterOffset(DrawPose from, DrawPose end, float q,
                                         out Vector3 pos, out Vector3 euler)
        {
            if (q >= 1f)
            {
                pos = end.Pos;
                euler = end.Euler;
                return;
            }

            if (!(q > 0f))
            {
                pos = from.Pos;
                euler = from.Euler;
                return;
            }

            float a = UiMotion.InQuad(q);
            pos = from.Pos + (end.Pos - from.Pos) * a;
            euler = from.Euler + (end.Euler - from.Euler) * a;
        }

        /// <summary>
        ///  What a holster tweens toward: the end pose from rest, otherwise
        ///  whichever of the start and end poses is nearer in angle to
        ///  where the hand is.
        /// </summary>
        public static DrawPose HolsterTarget(WeaponAnimClass c, DrawPose from)
        {
            DrawPose end = EndFor(c);
            if (IsZero(from.Pos, from.Euler))
            {
                return end;
            }

            DrawPose start = StartFor(c);
            return Degrees(start.Euler - from.Euler) < Degrees(end.Euler - from.Euler) ? start : end;
        }

        /// <summary>What a change of mind lowers back to: the holster target, what the swap-out would aim for.</summary>
        public static DrawPose ReturnOrigin(WeaponAnimClass c, DrawPose from)
        {
            return HolsterTarget(c, from);
        }

        /// <summary>
        ///  One change-of-mind leg: a straight blend by weight <c>w</c>
        ///  from the pose last drawn to the raise's current pose.
        /// </summary>
        public static void ReturnOffset(DrawPose from, DrawPose raise, float w,
                                        out Vector3 pos, out Vector3 euler)
        {
            if (w >= 1f)
            {
                pos = raise.Pos;
                euler = raise.Euler;
                return;
            }

            if (!(w > 0f))
            {
                pos = from.Pos;
                euler = from.Euler;
                return;
            }

            pos = from.Pos + (raise.Pos - from.Pos) * w;
            euler = from.Euler + (raise.Euler - from.Euler) * w;
        }

        /// <summary>
        ///  The change of mind's blend weight: the elapsed share of the
        ///  blend time, or the rebased phase progress if that is further,
        ///  eased on a sine.
        /// </summary>
        public static float ReturnWeight(float elapsed, float blendSeconds, float rebased)
        {
            float share = blendSeconds > 0f ? elapsed / blendSeconds : 1f;
            if (float.IsNaN(share) || float.IsNaN(rebased))
            {
                return 1f;
            }

            float eased = share > rebased ? share : rebased;
            if (eased >= 1f)
            {
                return 1f;
            }

            return eased > 0f ? UiMotion.Sine(eased) : 0f;
        }

        /// <summary>
        ///  Where the phase's real fraction is, clamped to 0 to 1. The
        ///  guard avoids a zero-length divide; NaN reads as done.
        /// </summary>
        public static float Progress(float end, float now, float duration)
        {
            float total = duration > MinPhaseSeconds ? duration : MinPhaseSeconds;
            float p = 1f - (end - now) / total;
            return float.IsNaN(p) ? 1f : Mathf.Clamp01(p);
        }

        /// <summary>
        ///  Real progress <c>t</c> mapped linearly onto what is left after
        ///  <c>from</c>: 0 at <c>from</c>, 1 at the end.
        /// </summary>
        public static float Rebase(float t, float from)
        {
            if (t >= 1f || !(from < 1f))
            {
                return 1f;
            }

            if (!(from > 0f))
            {
                return t > 0f ? t : 0f;
            }

            float w = (t - from) / (1f - from);
            return w > 0f ? w : 0f;
        }

        /// <summary>
        ///  The seconds into a forced draw for a share of the weapon's
        ///  swap-in; zero without a weapon or for NaN.
        /// </summary>
        public static float ForceTimeFor(WeaponDef weapon, float share)
        {
            if (weapon == null || float.IsNaN(share))
            {
                return 0f;
            }

            return Mathf.Clamp01(share) * SwapInOf(weapon);
        }

        /// <summary>Is there an arc to draw this frame at all.</summary>
        public static bool Drawing
        {
            get { return _mode != Mode.Home; }
        }

        /// <summary>Did the current return or holster start from a drawn pose.</summary>
        public static bool Rebased
        {
            get { return (_mode == Mode.Return || _mode == Mode.Holster) && !IsZero(_from.Pos, _from.Euler); }
        }

        /// <summary>What was drawn last frame, the base of a change of mind.</summary>
        public static DrawPose LastDrawn
        {
            get { return new DrawPose(_lastPos, _lastEuler); }
        }

        /// <summary>For the preview gun.</summary>
        public static void ResetState()
        {
            _epoch = 0;
            _gunId = -1;
            _phase = WeaponPhase.Ready;
            _phaseEnd = 0f;
            _mode = Mode.Home;
            _from = default;
            _fromProgress = 0f;
            _turnSeen = 0f;
            _lastPos = Vector3.zero;
            _lastEuler = Vector3.zero;
            _forcedStart = 0f;
        }

        /// <summary>
        ///  One frame: follows the weapon's phase changes and writes the
        ///  draw offset.
        /// </summary>
        public static void Run(ref WeaponAnimFrame f, ref AnimOutput o)
        {
            if (f.Epoch != _epoch || f.GunId != _gunId)
            {
                _epoch = f.Epoch;
                _gunId = f.GunId;
                _phase = f.Phase;
                _phaseEnd = f.PhaseEndTime;
                _from = default;
                _fromProgress = 0f;
                _mode = f.Phase == WeaponPhase.SwappingIn ? Mode.Raise
                      : f.Phase == WeaponPhase.SwappingOut ? Mode.Holster
                      : Mode.Home;
            }
            else if (f.Phase != _phase || !(Mathf.Abs(f.PhaseEndTime - _phaseEnd) <= RetimeSeconds))
            {
                _phase = f.Phase;
                _phaseEnd = f.PhaseEndTime;
                _from = new DrawPose(_lastPos, _lastEuler);
                _fromProgress = 0f;

                if (f.Phase == WeaponPhase.SwappingIn)
                {
                    _mode = Mode.Return;
                    _fromProgress = Progress(f.PhaseEndTime, f.SimNow, SwapInOf(f.Weapon));
                    _turnSeen = f.SimNow;
                }
                else if (f.Phase == WeaponPhase.SwappingOut)
                {
                    _mode = Mode.Holster;
                }
                else if (_mode != Mode.Forced)
                {
                    _mode = Mode.Home;
                }
            }
            else
            {
                _phaseEnd = f.PhaseEndTime;
            }

            if (f.ForceLayer == WeaponAnimLayer.Draw)
            {
                _mode = Mode.Forced;
                _forcedStart = f.SimNow - f.ForceTime;
            }

            WeaponAnimClass c = f.Class;
            float swapIn = SwapInOf(f.Weapon);
            Vector3 pos = Vector3.zero;
            Vector3 euler = Vector3.zero;

            switch (_mode)
            {
                case Mode.Raise:
                    {
                        float prog = Progress(f.PhaseEndTime, f.SimNow, swapIn);
                        RaiseOffset(c, prog, swapIn, out pos, out euler);
                    }
                    break;

                case Mode.Return:
                    // The weapon was re-armed mid-switch: blend from what was last drawn into
                    // the raise from the holster target.
                    {
                        float p = Progress(f.PhaseEndTime, f.SimNow, swapIn);
                        var raiseFrom = ReturnOrigin(c, _from);
                        Vector3 raisePos, raiseEuler;
                        RaiseOffset(raiseFrom, PitchOvershoot, RaiseProgress(p, swapIn), out raisePos, out raiseEuler);
                        float w = ReturnWeight(f.SimNow - _turnSeen,
                                               ChangeOfMindSeconds(SwapOutOf(f.Weapon)),
                                               Rebase(p, _fromProgress));
                        ReturnOffset(_from, new DrawPose(raisePos, raiseEuler), w, out pos, out euler);
                    }
                    break;

                case Mode.Holster:
                    {
                        // The holster follows the switch-cooldown progress from the pose last
                        // drawn; from rest it runs to the end pose.
                        float swapOut = SwapOutOf(f.Weapon);
                        float p = Progress(f.PhaseEndTime, f.SimNow, swapOut);
                        HolsterOffset(_from, HolsterTarget(c, _from), HolsterProgress(p, swapOut), out pos, out euler);
                    }
                    break;

                case Mode.Forced:
                    {
                        float prog = (f.SimNow - _forcedStart) / swapIn;
                        if (f.ShotsThisFrame > 0 || float.IsNaN(prog) || prog >= 1f)
                        {
                            _mode = Mode.Home;         // the state changed under it: ride along from here
                        }
                        else
                        {
                            RaiseOffset(c, prog, swapIn, out pos, out euler);
                        }
                    }
                    break;
            }

            // Store negative zeros as plain zero.
            if (IsZero(pos, euler))
            {
                pos = Vector3.zero;
                euler = Vector3.zero;
            }

            _lastPos = pos;
            _lastEuler = euler;

            if (!IsZero(pos, euler) || f.Lowered > LoweredEpsilon)
            {
                o.SetDraw(pos, euler);
            }
        }

        private static float SwapInOf(WeaponDef weapon)
        {
            float s = weapon != null ? weapon.SwapIn : 0f;
            return s > MinPhaseSeconds ? s : MinPhaseSeconds;
        }

        private static float SwapOutOf(WeaponDef weapon)
        {
            float s = weapon != null ? weapon.SwapOut : 0f;
            return s > MinPhaseSeconds ? s : MinPhaseSeconds;
        }

        private static bool IsZero(Vector3 p, Vector3 e)
        {
            return p.x == 0f && p.y == 0f && p.z == 0f
                && e.x == 0f && e.y == 0f && e.z == 0f;
        }

        /// <summary>How far apart two poses are, in total angle.</summary>
        private static float Degrees(Vector3 e)
        {
            return Mathf.Abs(e.x) + Mathf.Abs(e.y) + Mathf.Abs(e.z);
        }

        private static bool Same(DrawPose a, DrawPose b)
        {
            return a.Pos.x == b.Pos.x && a.Pos.y == b.Pos.y && a.Pos.z == b.Pos.z
                && a.Euler.x == b.Euler.x && a.Euler.y == b.Euler.y && a.Euler.z == b.Euler.z;
        }

        private static DrawPose ClampPose(DrawPose pose, DrawPose keep)
        {
            return new DrawPose(new Vector3(
                Clamp(pose.Pos.x, PosMin, PosMax, keep.Pos.x),
                Clamp(pose.Pos.y, PosMin, PosMax, keep.Pos.y),
                Clamp(pose.Pos.z, PosMin, PosMax, keep.Pos.z)),
                new Vector3(
                Clamp(pose.Euler.x, PitchMin, PitchMax, keep.Euler.x),
                Clamp(pose.Euler.y, EulerMin, EulerMax, keep.Euler.y),
                Clamp(pose.Euler.z, EulerMin, EulerMax, keep.Euler.z)));
        }

        private static float Clamp(float value, float min, float max, float keep)
        {
            return float.IsNaN(value) ? keep : Mathf.Clamp(value, min, max);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad()
        {
            ResetToDefaults();
            ResetState();
        }
    }

    /// <summary>
    /// A fire stroke: a phase share and the seconds of its back and
    /// forward halves.
    /// </summary>
    public struct FireStrokeSpec
    {
        public float Share;
        public float BackSeconds;
        public float ForwardSeconds;

        public FireStrokeSpec(float share, float backSeconds, float forwardSeconds)
        {
            Share = share;
            BackSeconds = backSeconds;
            ForwardSeconds = forwardSeconds;
        }
    }
}
