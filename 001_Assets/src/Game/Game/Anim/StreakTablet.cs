using Solrivio.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrivio.Game
{
    /// <summary>
    /// The tablet a pilot pulls out when a streak launches: raise it into the off hand, hold it
    /// while the marker appears on the minimap, then lower it back out of sight.
    /// </summary>
    /// <remarks>
    /// <see cref="ViewmodelAnimator.Compute"/> meets <see cref="WeaponAnimLayer.Tablet"/> in the
    /// force layer. Everything reads off fields <see cref="WeaponAnimFrame"/> already carries:
    /// <see cref="WeaponAnimFrame.SimNow"/>, <see cref="WeaponAnimFrame.Epoch"/> and the layer
    /// counters. The pose is a function of present state: no component of the applied pose is
    /// stored across frames, so a pause or a hitch changes nothing about where the tablet goes.
    /// </remarks>
    public static class StreakTablet
    {
        // ------------------------------------------------------------------ the tablet

        /// <summary>Body: a flat panel. Height into the grip.</summary>
        public static readonly Vector3 BodySizeMetres = new Vector3(0.100f, 0.065f, 0.007f);

        /// <summary>Screen: set proud of the body.</summary>
        public static readonly Vector3 ScreenSizeMetres = new Vector3(0.088f, 0.054f, 0.001f);

        /// <summary>How far the screen stands off the body's face, on top of half each face's size.</summary>
        public const float ScreenProudMetres = 0.0005f;

        /// <summary>
        /// The grip's position in the tablet's own space, metres from the body's centre: left
        /// across, down, and in depth.
        /// </summary>
        public static readonly Vector3 HandInTablet = new Vector3(-0.040f, -0.025f, 0.026f);

        /// <summary>The gunmetal tablet; the screen takes a kind colour on its own material.</summary>
        public static readonly Color BodyColour = new Color(0.070f, 0.075f, 0.080f, 1f);

        /// <summary>UAV marker green.</summary>
        public static readonly Color UavScreen = new Color(0.30f, 0.75f, 0.45f, 1f);

        /// <summary>Mortar marker amber.</summary>
        public static readonly Color MortarScreen = new Color(0.95f, 0.60f, 0.20f, 1f);

        /// <summary>Airstrike marker red.</summary>
        public static readonly Color AirstrikeScreen = new Color(0.95f, 0.30f, 0.25f, 1f);

        /// <summary>Shown on the player's own viewmodel: not a name.</summary>
        public const string RootName = "Streak Tablet";

        /// <summary>The body alone, for a test to reach by name without walking the tree.</summary>
        public const string BodyName = "Streak Tablet Body";

        /// <summary>The screen alone, the same way.</summary>
        public const string ScreenName = "Streak Tablet Screen";

        // ------------------------------------------------------------------ body-frame metres, FOV 55

        /// <summary>Fallback viewmodel frame 55.</summary>
        public const float DefaultViewmodelFov = 55f;

        /// <summary>No grenade hand rises above this.</summary>
        public const float GrenadeHandUp = 0.001f;

        /// <summary>Default for Pose's HoldPosition.</summary>
        public static readonly Vector3 HoldPositionDefault = new Vector3(-0.08f, -0.12f, 0.28f);

        /// <summary>Default for Pose's HoldEuler.</summary>
        public static readonly Vector3 HoldEulerDefault = new Vector3(55f, 0f, 0f);

        /// <summary>Tunable Hold position; Pose's default.</summary>
        public static Vector3 HoldPosition = HoldPositionDefault;

        /// <summary>Tunable Hold rotation; Pose's default.</summary>
        public static Vector3 HoldEuler = HoldEulerDefault;

        /// <summary>Out of sight: at the off-hand side, below the screen's edge.</summary>
        public static readonly Vector3 LowPositionDefault = new Vector3(-0.08f, -0.40f, 0.24f);

        /// <summary>Screen down toward the weapon.</summary>
        public static readonly Vector3 LowEulerDefault = new Vector3(80f, 0f, 0f);

        /// <summary>Tunable Low position; Pose's default.</summary>
        public static Vector3 LowPosition = LowPositionDefault;

        /// <summary>Tunable Low rotation; Pose's default.</summary>
        public static Vector3 LowEuler = LowEulerDefault;

        /// <summary>Seconds Raising lasts from call one: pull, bring it up.</summary>
        public const float RaiseSecondsDefault = 0.16f;

        /// <summary>Tunable Raising: lower bound.</summary>
        public const float RaiseSecondsMin = 0.05f;

        /// <summary>Tunable Raising: upper bound.</summary>
        public const float RaiseSecondsMax = 0.40f;

        /// <summary>Tunable Raising, applied.</summary>
        public static float RaiseSeconds = RaiseSecondsDefault;

        /// <summary>The hold: from the raise's end to the lower's start.</summary>
        public const float HoldSecondsDefault = 0.42f;

        /// <summary>Tunable hold.</summary>
        public const float HoldSecondsMin = 0.15f;

        /// <summary>Tunable hold: upper bound.</summary>
        public const float HoldSecondsMax = 1.50f;

        /// <summary>Tunable hold, applied.</summary>
        public static float HoldSeconds = HoldSecondsDefault;

        /// <summary>Seconds Lowering lasts to the moment the hand and the weapon are free.</summary>
        public const float LowerSecondsDefault = 0.22f;

        /// <summary>Tunable Lowering: lower bound.</summary>
        public const float LowerSecondsMin = 0.05f;

        /// <summary>Tunable Lowering.</summary>
        public const float LowerSecondsMax = 0.50f;

        /// <summary>Tunable Lowering, applied.</summary>
        public static float LowerSeconds = LowerSecondsDefault;

        /// <summary>
        /// Seconds a cancel takes to complete, from mid-raise or mid-hold. Tunable only
        /// downward.
        /// </summary>
        public const float CancelSecondsDefault = 0.09f;

        /// <summary>Tunable Cancelled lower: lower bound.</summary>
        public const float CancelSecondsMin = 0.03f;

        /// <summary>Tunable Cancelled lower: upper bound.</summary>
        public const float CancelSecondsMax = 0.09f;

        /// <summary>Tunable Cancelled lower, applied.</summary>
        public static float CancelSeconds = CancelSecondsDefault;

        /// <summary>Seconds after the hold starts when the look lands.</summary>
        public const float TapAtSecondsDefault = 0.20f;

        /// <summary>Tunable tap moment: lower bound.</summary>
        public const float TapAtSecondsMin = 0.00f;

        /// <summary>Tunable tap moment: upper bound.</summary>
        public const float TapAtSecondsMax = 1.50f;

        /// <summary>Tunable tap moment, applied.</summary>
        public static float TapAtSeconds = TapAtSecondsDefault;

        /// <summary>Seconds the press-and-release takes.</summary>
        public const float TapSecondsDefault = 0.12f;

        /// <summary>Tunable tap: lower bound.</summary>
        public const float TapSecondsMin = 0.04f;

        /// <summary>Tunable tap: upper bound.</summary>
        public const float TapSecondsMax = 0.30f;

        /// <summary>Tunable tap, applied.</summary>
        public static float TapSeconds = TapSecondsDefault;

        /// <summary>Degrees of roll at the tap's peak; Pose's TapRollDeg.</summary>
        public const float TapRollDegDefault = 6f;

        /// <summary>Tunable tap roll: lower bound.</summary>
        public const float TapRollDegMin = 0f;

        /// <summary>Tunable tap roll.</summary>
        public const float TapRollDegMax = 15f;

        /// <summary>Tunable tap roll, applied.</summary>
        public static float TapRollDeg = TapRollDegDefault;

        /// <summary>The look's click in dB.</summary>
        public const float TapGainDbDefault = -18f;

        /// <summary>Tunable tap gain: quietest.</summary>
        public const float TapGainDbMin = -40f;

        /// <summary>Tunable tap gain: loudest.</summary>
        public const float TapGainDbMax = 0f;

        /// <summary>Tunable tap gain, applied.</summary>
        public static float TapGainDb = TapGainDbDefault;

        /// <summary>How far the gun dips while the tablet is up.</summary>
        public const float GunDipMetresDefault = 0.025f;

        /// <summary>Tunable gun dip: no dip at all.</summary>
        public const float GunDipMetresMin = 0f;

        /// <summary>Tunable gun dip: upper bound.</summary>
        public const float GunDipMetresMax = 0.06f;

        /// <summary>Tunable gun dip, applied.</summary>
        public static float GunDipMetres = GunDipMetresDefault;

        /// <summary>The gun's roll, about the sight line.</summary>
        public const float GunRollDegDefault = 5f;

        /// <summary>Tunable gun roll: flat means the weapon never turns.</summary>
        public const float GunRollDegMin = 0f;

        /// <summary>Tunable gun roll.</summary>
        public const float GunRollDegMax = 12f;

        /// <summary>Tunable gun roll, applied.</summary>
        public static float GunRollDeg = GunRollDegDefault;

        /// <summary>The ADS blend above which a pull is cancelled or skipped.</summary>
        public const float AdsCancelBlendDefault = 0.05f;

        /// <summary>Tunable ADS cancel: lower bound.</summary>
        public const float AdsCancelBlendMin = 0.01f;

        /// <summary>Tunable ADS cancel: upper bound.</summary>
        public const float AdsCancelBlendMax = 0.50f;

        /// <summary>Tunable ADS cancel, applied.</summary>
        public static float AdsCancelBlend = AdsCancelBlendDefault;

        // ------------------------------------------------------------------ state

        // the frame's epoch and layer counters last seen; an epoch change says the arrays were rebuilt
        private static int _epoch;
        private static int _calls;
        private static int _shots;
        private static int _dryFires;

        private static bool _active;
        private static float _start;
        private static StreakKind _kind;
        private static bool _cancelled;
        private static float _cancelTime;
        private static float _cancelWeight;
        private static TabletCancel _cancelReason;
        private static bool _handGone;
        private static bool _tapPlayed;

        // instrumentation: how often a pull ran, was skipped at the door, died midway
        private static int _tablets;
        private static int _skipped;
        private static int _cancels;
        private static int _taps;

        // last evaluated frame
        private static float _weight;
        private static float _requestWeight;
        private static float _pulse;
        private static Vector3 _handPos;
        private static Vector3 _handEuler;
        private static Vector3 _rootPos;
        private static Vector3 _rootEuler;

        // built parts: one root parented to the off hand, its scale compensated for the hand's own
        private static bool _built;
        private static Transform _builtFor;
        private static Transform _root;
        private static Transform _body;
        private static Transform _screen;
        private static MeshRenderer _screenRenderer;
        private static Vector3 _unscaledFor;
        private static readonly Material[] _screenMaterials = new Material[3];
        private static int _screenShows = -1;

        static StreakTablet()
        {
            ResetToDefaults();
            ResetState();
        }

        // ------------------------------------------------------------------ read side

        /// <summary>Instrumentation and for the media captures: a pull is under way.</summary>
        public static bool Active { get { return _active; } }

        /// <summary>The pull's effective weight.</summary>
        public static float Weight { get { return _weight; } }

        /// <summary>Weight that asked for the off-hand slot.</summary>
        public static float RequestWeight { get { return _requestWeight; } }

        /// <summary>Where Pose put the hand; Instrumentation only.</summary>
        public static Vector3 HandPosition { get { return _handPos; } }

        /// <summary>How Pose turned the hand; the tap reads from it.</summary>
        public static Vector3 HandEuler { get { return _handEuler; } }

        /// <summary>What was added to the viewmodel root; Instrumentation only.</summary>
        public static Vector3 RootPosition { get { return _rootPos; } }

        /// <summary>What was added to the viewmodel root.</summary>
        public static Vector3 RootEuler { get { return _rootEuler; } }

        /// <summary>The tap's own weight, and nothing else: Pose's pulse modulates roll alone.</summary>
        public static float TapPulseNow { get { return _pulse; } }

        /// <summary>Which marker this pull is for; Instrumentation only.</summary>
        public static StreakKind Kind { get { return _kind; } }

        /// <summary>The current pull's start time.</summary>
        public static float StartTime { get { return _start; } }

        /// <summary>Something killed this pull part way through.</summary>
        public static bool Cancelled { get { return _cancelled; } }

        /// <summary>Why <see cref="Cancelled"/>; none while a pull runs to the end.</summary>
        public static TabletCancel CancelReason { get { return _cancelReason; } }

        /// <summary>Streak calls rendered, including restarts over a still-running pull.</summary>
        public static int Tablets { get { return _tablets; } }

        /// <summary>Calls that never rendered because a blocker was up at the call.</summary>
        public static int Skipped { get { return _skipped; } }

        /// <summary>Pulls cut short by a grenade, aim, a shot or a phase change.</summary>
        public static int Cancels { get { return _cancels; } }

        /// <summary>Look-at-screen cues actually played; at most one per pull.</summary>
        public static int Taps { get { return _taps; } }

        /// <summary>The root's built transform; null before a tablet draws one.</summary>
        public static Transform Root { get { return _built ? _root : null; } }

        /// <summary>Body part.</summary>
        public static Transform Body { get { return _built ? _body : null; } }

        /// <summary>Screen part.</summary>
        public static Transform Screen { get { return _built ? _screen : null; } }

        /// <summary>The hand transform the root is parented to; for handoff reporting.</summary>
        public static Transform BuiltFor { get { return _built ? _builtFor : null; } }

        /// <summary>A full pull's duration, for a media capture's own needs.</summary>
        public static float TotalSeconds { get { return RaiseSeconds + HoldSeconds + LowerSeconds; } }

        /// <summary>The tap's own duration; at most the hold's.</summary>
        public static float TapSpan { get { return Mathf.Min(TapSeconds > 0f ? TapSeconds : TapSecondsDefault, HoldSeconds); } }

        /// <summary>
        /// When the press arrives within the hold, for a media capture to hold still at; the
        /// raise has already put the tablet where <see cref="Pose"/> puts it.
        /// </summary>
        public static float TapTime
        {
            get
            {
                float half = 0.5f * TapSpan;
                return RaiseSeconds + Mathf.Clamp(TapAtSeconds, half, Mathf.Max(half, HoldSeconds - half));
            }
        }

        /// <summary>The pull's weight <paramref name="age"/> seconds in.</summary>
        public static float NaturalWeight(float age)
        {
            if (!(age > 0f)) return 0f;
            float raise = RaiseSeconds > 0f ? RaiseSeconds : RaiseSecondsDefault;
            if (age < raise) return UiMotion.OutCubic(age / raise);
            float held = raise + HoldSeconds;
            if (age < held) return 1f;
            float low = LowerSeconds > 0f ? LowerSeconds : LowerSecondsDefault;
            if (age >= held + low) return 0f;
            return 1f - UiMotion.InQuad((age - held) / low);
        }

        /// <summary>
        /// The Cancelled path's collapse: from wherever the cancel landed to the floor. A NaN
        /// since-cancel (nobody clocked the cancel) starts the collapse at the cancel weight.
        /// </summary>
        public static float CancelledWeight(float cancelWeight, float sinceCancel)
        {
            float span = CancelSeconds > 0f ? CancelSeconds : CancelSecondsDefault;
            float p = float.IsNaN(sinceCancel) ? 0f : sinceCancel / span;
            if (p >= 1f) return 0f;
            return cancelWeight * (1f - UiMotion.OutQuad(p));
        }

        /// <summary>Inverse of <see cref="NaturalWeight"/> on its rising edge; 0 outside it.</summary>
        public static float RaiseAgeFor(float weight)
        {
            if (!(weight > 0f)) return 0f;
            float raise = RaiseSeconds > 0f ? RaiseSeconds : RaiseSecondsDefault;
            if (weight >= 1f) return raise;
            return raise * (1f - Mathf.Pow(1f - weight, 1f / 3f));
        }

        /// <summary>The tap's Sine(1 - |2b - 1|) curve; 0 outside its span, 1 at the middle.</summary>
        public static float TapPulse(float age)
        {
            if (float.IsNaN(age)) return 0f;
            float span = TapSpan;
            if (!(span > 0f)) return 0f;
            float b = (age - (TapTime - span * 0.5f)) / span;
            if (!(b > 0f) || b >= 1f) return 0f;
            return UiMotion.Sine(1f - Mathf.Abs(2f * b - 1f));
        }

        /// <summary>The screen's colour for one marker kind.</summary>
        public static Color ScreenColour(StreakKind kind)
        {
            switch (kind)
            {
                case StreakKind.Mortar: return MortarScreen;
                case StreakKind.Airstrike: return AirstrikeScreen;
                default: return UavScreen;
            }
        }

        /// <summary>
        /// The tablet's pose in the viewmodel frame, corner anchored. Every value is
        /// caller-supplied; no settings read and no Unity object touched.
        /// </summary>
        public static void Pose(float weight, float pulse, float aspect, float fovDeg,
            out Vector3 tabletCentre, out Vector3 tabletEuler, out Vector3 handPosition, out Vector3 handEuler)
        {
            float w = float.IsNaN(weight) ? 0f : Mathf.Clamp01(weight);
            tabletCentre = Vector3.Lerp(LowPosition, HoldPosition, w);
            tabletEuler = Vector3.Lerp(LowEuler, HoldEuler, w);

            // The same corner anchor the gun takes.
            float aspectValue = aspect > 0f ? aspect : 16f / 9f;
            float fovValue = fovDeg > 1f && fovDeg < 179f ? fovDeg : DefaultViewmodelFov;
            float depth = tabletCentre.z;
            float tanHalf = Mathf.Tan(0.5f * fovValue * Mathf.Deg2Rad);
            tabletCentre.x += Viewmodel.CornerAnchorShift(depth, tanHalf, aspectValue);

            // the grip goes through the same rotation, so whatever roll the hold carries turns
            // the grip with the screen instead of leaving the hand axis-aligned in a turned box
            handPosition = tabletCentre + RotateEuler(tabletEuler, HandInTablet);

            // The tap rolls the hand about the sight line and back.
            float p = float.IsNaN(pulse) ? 0f : Mathf.Clamp01(pulse);
            handEuler = tabletEuler + new Vector3(0f, 0f, -TapRollDeg * p);
        }

        /// <summary>
        /// A vector through an Euler rotation: roll about z first, then pitch about x, then yaw
        /// about y.
        /// </summary>
        public static Vector3 RotateEuler(Vector3 eulerDeg, Vector3 v)
        {
            float pitch = eulerDeg.x * Mathf.Deg2Rad;
            float yaw = eulerDeg.y * Mathf.Deg2Rad;
            float roll = eulerDeg.z * Mathf.Deg2Rad;

            float cr = Mathf.Cos(roll), sr = Mathf.Sin(roll);
            Vector3 afterRoll = new Vector3(cr * v.x - sr * v.y, sr * v.x + cr * v.y, v.z);

            float cp = Mathf.Cos(pitch), sp = Mathf.Sin(pitch);
            Vector3 afterPitch = new Vector3(afterRoll.x, cp * afterRoll.y - sp * afterRoll.z,
                sp * afterRoll.y + cp * afterRoll.z);

            float cy = Mathf.Cos(yaw), sy = Mathf.Sin(yaw);
            return new Vector3(cy * afterPitch.x + sy * afterPitch.z, afterPitch.y,
                -sy * afterPitch.x + cy * afterPitch.z);
        }

        /// <summary>Force code: 10 * kind + seconds elapsed, seconds capped at 9.99.</summary>
        public static float ForceCode(StreakKind kind, float seconds)
        {
            float f = float.IsNaN(seconds) || seconds < 0f ? 0f : seconds;
            if (f > 9.99f) f = 9.99f;
            int k = (int)kind;
            if (k < 0 || k > 2) k = 0;
            return 10f * k + f;
        }

        // ------------------------------------------------------------------ layer

        /// <summary>The animator's per-frame entry: render one command's tablet.</summary>
        public static void Apply(ref WeaponAnimFrame f, ref AnimOutput o)
        {
            Transform hand = null;
            float fov = DefaultViewmodelFov;
            Viewmodel vm = Viewmodel.Instance;
            if (vm != null && vm.LastAnimFrame.Epoch == f.Epoch)
            {
                hand = vm.OffHand;
                fov = vm.ViewmodelBaseFov;
            }
            Step(ref f, ref o, hand, fov);
        }

        /// <summary>Apply with the hand and the FOV given; Automation drives a pull through here.</summary>
        public static void Step(ref WeaponAnimFrame f, ref AnimOutput o, Transform offHand, float viewmodelFov)
        {
            Track(ref f);
            if (f.ForceLayer == WeaponAnimLayer.Tablet)
                Force(ref f, f.ForceTime);

            Evaluate(ref f, viewmodelFov);

            if (_weight > 0f)
            {
                o.AddRoot(_rootPos, _rootEuler);
            }

            if (_requestWeight > 0f)
            {
                Transform grip = offHand != null ? Draw(offHand) : null;
                o.RequestOffHand(_requestWeight, _handPos, _handEuler, grip);
            }
        }

        private static void Track(ref WeaponAnimFrame f)
        {
            if (f.Epoch != _epoch)
            {
                _epoch = f.Epoch;
                Drop();
                // A new epoch's counters are taken as the baseline: a call missed on the way in
                // is not fired on the way out.
                _calls = f.StreakCalls;
                _shots = f.Shots;
                _dryFires = f.DryFires;
                return;
            }

            if (f.StreakCalls != _calls)
            {
                _calls = f.StreakCalls;
                Begin(ref f);
            }

            // A pull already killed waits out its collapse: re-killing it would rebase the
            // clock to the weight it is holding and undo the collapse.
            if (_active && !_cancelled)
                CheckCancels(ref f);

            _shots = f.Shots;
            _dryFires = f.DryFires;
        }

        /// <summary>One command received: replace or skip.</summary>
        private static void Begin(ref WeaponAnimFrame f)
        {
            float now = f.SimNow;
            TabletCancel blocker = Blocker(ref f);
            if (blocker != TabletCancel.None)
            {
                _skipped++;
                return;
            }

            float issued = f.LastStreakTime;
            if (float.IsNaN(issued) || issued > now) issued = now;

            // A handoff over a live pull starts high: at the raise age of the live weight.
            float weight = _active ? WeightAt(now) : 0f;
            _start = weight > 0f ? Mathf.Min(issued, now - RaiseAgeFor(weight)) : issued;
            _kind = f.LastStreak;
            _active = true;
            _cancelled = false;
            _cancelReason = TabletCancel.None;
            _handGone = false;
            _tapPlayed = false;
            _tablets++;
        }

        /// <summary>Why one call may not render; None when it may.</summary>
        private static TabletCancel Blocker(ref WeaponAnimFrame f)
        {
            // A grenade in the hand outranks the tablet.
            if (f.CookStart >= 0f || f.Phase == WeaponPhase.Throwing || f.Cook > GrenadeHandUp || f.ThrowArc > GrenadeHandUp)
                return TabletCancel.Grenade;
            if (Aimed(ref f))
                return TabletCancel.Aim;
            if (f.Phase != WeaponPhase.Ready)
                return TabletCancel.Phase;
            return TabletCancel.None;
        }

        /// <summary>ADS at the moment of the command: frame blend or the engine's eased value.</summary>
        private static bool Aimed(ref WeaponAnimFrame f)
        {
            float blend = float.IsNaN(f.Ads) ? 0f : f.Ads;
            if (f.Self != null && f.Self.AdsBlend > blend) blend = f.Self.AdsBlend;
            return blend > AdsCancelBlend;
        }

        /// <summary>Mid-pull kills: a grenade takes the hand, a shot or dry fire, aim or any phase change.</summary>
        private static void CheckCancels(ref WeaponAnimFrame f)
        {
            float now = f.SimNow;
            TabletCancel blocker = Blocker(ref f);
            if (blocker == TabletCancel.Grenade)
            {
                Cancel(now, TabletCancel.Grenade, true);
                return;
            }
            if (f.Shots != _shots && f.LastShotTime >= _start)
            {
                Cancel(Mathf.Min(f.LastShotTime, now), TabletCancel.Shot, false);
                return;
            }
            if (f.DryFires != _dryFires && f.LastDryFireTime >= _start)
            {
                Cancel(Mathf.Min(f.LastDryFireTime, now), TabletCancel.Shot, false);
                return;
            }
            if (blocker != TabletCancel.None)
                Cancel(now, blocker, false);
        }

        private static void Cancel(float at, TabletCancel reason, bool handGone)
        {
            _cancelWeight = NaturalWeight(at - _start);
            _cancelTime = at;
            _cancelled = true;
            _cancelReason = reason;
            _handGone = handGone;
            _cancels++;
        }

        /// <summary>The layer's forced code: tens digit kind, ones seconds elapsed.</summary>
        private static void Force(ref WeaponAnimFrame f, float code)
        {
            float c = float.IsNaN(code) || code < 0f ? 0f : code;
            int kind = Mathf.Clamp(Mathf.FloorToInt(c / 10f), 0, 2);
            float elapsed = c - 10f * kind;
            _kind = (StreakKind)(byte)kind;
            _start = f.SimNow - elapsed;
            _active = true;
            _cancelled = false;
            _cancelReason = TabletCancel.None;
            _handGone = false;
            _tapPlayed = elapsed >= TapTime;
            _shots = f.Shots;
            _dryFires = f.DryFires;
            _tablets++;
        }

        private static float WeightAt(float now)
        {
            float w = NaturalWeight(now - _start);
            if (_cancelled) w = Mathf.Min(w, CancelledWeight(_cancelWeight, now - _cancelTime));
            return w;
        }

        /// <summary>The frame's terms: idempotent, built from scratch each frame.</summary>
        private static void Evaluate(ref WeaponAnimFrame f, float viewmodelFov)
        {
            _weight = 0f;
            _requestWeight = 0f;
            _pulse = 0f;
            _rootPos = Vector3.zero;
            _rootEuler = Vector3.zero;

            if (!_active) return;

            float now = f.SimNow;
            float age = now - _start;
            if (!(age >= -1e-4f))
            {
                // a start that sits in the future contributes nothing
                Drop();
                return;
            }

            float weight = WeightAt(now);
            if (_cancelled ? !(now - _cancelTime < CancelSeconds) : age >= TotalSeconds)
            {
                _active = false;
                weight = 0f;
            }
            if (!(weight > 0f)) weight = 0f;

            // Look at the screen once, at the tap time. A pull cancelled before then, or
            // reaching it after the hold, plays none.
            float look = TapTime;
            if (!_tapPlayed && age >= look)
            {
                _tapPlayed = true;
                if (!_cancelled && age < RaiseSeconds + HoldSeconds)
                {
                    _taps++;
                    UiAudio.Play(SoundId.UiClick, 1f, TapGainDb, 0f);
                }
            }

            if (!(weight > 0f)) return;

            _weight = weight;
            _pulse = _cancelled ? 0f : TapPulse(age);
            Vector3 centre, euler;
            Pose(weight, _pulse, f.Aspect, viewmodelFov, out centre, out euler, out _handPos, out _handEuler);
            _requestWeight = _handGone ? 0f : weight;

            // the weapon's own dip and roll, sharing the weight
            _rootPos = new Vector3(0f, -GunDipMetres * weight, 0f);
            _rootEuler = new Vector3(0f, 0f, -GunRollDeg * weight);
        }

        private static void Drop()
        {
            _active = false;
            _start = 0f;
            _cancelled = false;
            _cancelTime = 0f;
            _cancelWeight = 0f;
            _cancelReason = TabletCancel.None;
            _handGone = false;
            _tapPlayed = false;
            _weight = 0f;
            _requestWeight = 0f;
            _pulse = 0f;
            _handPos = Vector3.zero;
            _handEuler = Vector3.zero;
            _rootPos = Vector3.zero;
            _rootEuler = Vector3.zero;
        }

        // ------------------------------------------------------------------ part

        /// <summary>Ensure the parts exist, show the marker colour, return the root.</summary>
        private static Transform Draw(Transform hand)
        {
            if (!EnsureBuilt(hand)) return null;

            Vector3 unit = UnitMetres(hand);
            if (unit != _unscaledFor) Unscale(unit);

            // The screen's material is swapped by reference, and only when the kind changes.
            int kind = (int)_kind;
            if (kind < 0 || kind > 2) kind = 0;
            if (kind != _screenShows)
            {
                _screenShows = kind;
                Material material = _screenMaterials[kind];
                if (material != null && _screenRenderer != null) _screenRenderer.sharedMaterial = material;
            }

            return _root;
        }

        private static bool EnsureBuilt(Transform hand)
        {
            if (_built && _builtFor == hand && _root != null && _body != null && _screen != null) return true;

            DestroyParts();

            MeshRenderer handMesh = hand.GetComponent<MeshRenderer>();
            Material handMaterial = handMesh != null ? handMesh.sharedMaterial : null;
            int layer = hand.gameObject.layer;

            GameObject rootObject = new GameObject(RootName) { layer = layer };
            rootObject.SetActive(false);
            rootObject.transform.SetParent(hand, false);
            rootObject.transform.localRotation = Quaternion.identity;
            _root = rootObject.transform;

            _body = Box(_root, BodyName, Vector3.zero, BodySizeMetres,
                GunModels.TintedMaterial(handMaterial, BodyColour), layer);

            // The screen stands proud of the body's face.
            float gripDepth = -0.5f * BodySizeMetres.z - ScreenProudMetres + 0.5f * ScreenSizeMetres.z;
            for (int kind = 0; kind < _screenMaterials.Length; kind++)
                _screenMaterials[kind] = GunModels.TintedMaterial(handMaterial, ScreenColour((StreakKind)(byte)kind));
            _screen = Box(_root, ScreenName, new Vector3(0f, 0f, gripDepth), ScreenSizeMetres,
                _screenMaterials[0], layer);
            _screenRenderer = _screen.GetComponent<MeshRenderer>();
            _screenShows = 0;

            _builtFor = hand;
            _built = true;
            Unscale(UnitMetres(hand));
            return true;
        }

        /// <summary>Size and grip offset for one hand scale; reapplied when the hand's scale moves.</summary>
        private static void Unscale(Vector3 unit)
        {
            _unscaledFor = unit;
            if (_root == null) return;
            _root.localScale = new Vector3(1f / unit.x, 1f / unit.y, 1f / unit.z);
            _root.localPosition = new Vector3(-HandInTablet.x / unit.x, -HandInTablet.y / unit.y, -HandInTablet.z / unit.z);
        }

        /// <summary>The hand's per-axis size in metres, in its parent's space.</summary>
        private static Vector3 UnitMetres(Transform hand)
        {
            Transform under = hand.parent;
            return new Vector3(
                AxisMetres(hand, under, Vector3.right),
                AxisMetres(hand, under, Vector3.up),
                AxisMetres(hand, under, Vector3.forward));
        }

        private static float AxisMetres(Transform t, Transform space, Vector3 axis)
        {
            Vector3 v = t.TransformVector(axis);
            if (space != null) v = space.InverseTransformVector(v);
            float m = v.magnitude;
            if (!(m > 1e-6f) || float.IsNaN(m)) return 1f;
            return m;
        }

        private static Transform Box(Transform parent, string name, Vector3 position, Vector3 scale, Material material, int layer)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Collider c = go.GetComponent<Collider>();
            if (c != null)
            {
                if (Application.isPlaying) Object.Destroy(c);
                else Object.DestroyImmediate(c);
            }
            go.name = name;
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = scale;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (material != null) mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go.transform;
        }

        /// <summary>Destroy the tablet's parts.</summary>
        public static void DestroyParts()
        {
            if (_root != null)
            {
                if (Application.isPlaying) Object.Destroy(_root.gameObject);
                else Object.DestroyImmediate(_root.gameObject);
            }
            ForgetParts();
        }

        private static void ForgetParts()
        {
            _built = false;
            _builtFor = null;
            _root = null;
            _body = null;
            _screen = null;
            _screenRenderer = null;
            _unscaledFor = Vector3.zero;
            for (int i = 0; i < _screenMaterials.Length; i++) _screenMaterials[i] = null;
            _screenShows = -1;
        }

        // ------------------------------------------------------------------ process lifetime

        /// <summary>
        /// Clears the layer's counters and any pull under way, so a scene load cannot carry one
        /// over. The tunables are left alone.
        /// </summary>
        public static void ResetState()
        {
            _epoch = 0;
            _calls = 0;
            _shots = 0;
            _dryFires = 0;
            _kind = StreakKind.Uav;
            _tablets = 0;
            _skipped = 0;
            _cancels = 0;
            _taps = 0;
            Drop();
        }

        // ------------------------------------------------------------------ tunables

        /// <summary>Tunable Hold position; <paramref name="metres"/>' NaN components keep their value.</summary>
        public static Vector3 SetHoldPosition(Vector3 metres)
        {
            HoldPosition = Keep(metres, HoldPosition, 0.6f);
            return HoldPosition;
        }

        /// <summary>Tunable Hold rotation, degrees; NaN components keep their value.</summary>
        public static Vector3 SetHoldEuler(Vector3 degrees)
        {
            HoldEuler = Keep(degrees, HoldEuler, 180f);
            return HoldEuler;
        }

        /// <summary>Tunable Low position.</summary>
        public static Vector3 SetLowPosition(Vector3 metres)
        {
            LowPosition = Keep(metres, LowPosition, 0.6f);
            return LowPosition;
        }

        /// <summary>Tunable Low rotation, degrees.</summary>
        public static Vector3 SetLowEuler(Vector3 degrees)
        {
            LowEuler = Keep(degrees, LowEuler, 180f);
            return LowEuler;
        }

        /// <summary>Tunable Raising, seconds; NaN keeps the value.</summary>
        public static float SetRaiseSeconds(float seconds)
        {
            RaiseSeconds = Clamp(seconds, RaiseSecondsMin, RaiseSecondsMax, RaiseSeconds);
            return RaiseSeconds;
        }

        /// <summary>Tunable hold, seconds; NaN keeps the value.</summary>
        public static float SetHoldSeconds(float seconds)
        {
            HoldSeconds = Clamp(seconds, HoldSecondsMin, HoldSecondsMax, HoldSeconds);
            return HoldSeconds;
        }

        /// <summary>Tunable Lowering, seconds; NaN keeps the value.</summary>
        public static float SetLowerSeconds(float seconds)
        {
            LowerSeconds = Clamp(seconds, LowerSecondsMin, LowerSecondsMax, LowerSeconds);
            return LowerSeconds;
        }

        /// <summary>Tunable cancelled collapse, seconds; NaN keeps the value.</summary>
        public static float SetCancelSeconds(float seconds)
        {
            CancelSeconds = Clamp(seconds, CancelSecondsMin, CancelSecondsMax, CancelSeconds);
            return CancelSeconds;
        }

        /// <summary>Tunable tap moment, seconds into the hold; NaN keeps the value.</summary>
        public static float SetTapAtSeconds(float seconds)
        {
            TapAtSeconds = Clamp(seconds, TapAtSecondsMin, TapAtSecondsMax, TapAtSeconds);
            return TapAtSeconds;
        }

        /// <summary>Tunable tap span, seconds; NaN keeps the value.</summary>
        public static float SetTapSeconds(float seconds)
        {
            TapSeconds = Clamp(seconds, TapSecondsMin, TapSecondsMax, TapSeconds);
            return TapSeconds;
        }

        /// <summary>Tunable tap roll, degrees; NaN keeps the value.</summary>
        public static float SetTapRollDeg(float degrees)
        {
            TapRollDeg = Clamp(degrees, TapRollDegMin, TapRollDegMax, TapRollDeg);
            return TapRollDeg;
        }

        /// <summary>Tunable tap cue gain, dB; NaN keeps the value.</summary>
        public static float SetTapGainDb(float db)
        {
            TapGainDb = Clamp(db, TapGainDbMin, TapGainDbMax, TapGainDb);
            return TapGainDb;
        }

        /// <summary>Tunable gun dip, metres; NaN keeps the value.</summary>
        public static float SetGunDipMetres(float metres)
        {
            GunDipMetres = Clamp(metres, GunDipMetresMin, GunDipMetresMax, GunDipMetres);
            return GunDipMetres;
        }

        /// <summary>Tunable gun roll, degrees; NaN keeps the value.</summary>
        public static float SetGunRollDeg(float degrees)
        {
            GunRollDeg = Clamp(degrees, GunRollDegMin, GunRollDegMax, GunRollDeg);
            return GunRollDeg;
        }

        /// <summary>Tunable ADS cancel weight; NaN keeps the value.</summary>
        public static float SetAdsCancelBlend(float blend)
        {
            AdsCancelBlend = Clamp(blend, AdsCancelBlendMin, AdsCancelBlendMax, AdsCancelBlend);
            return AdsCancelBlend;
        }

        /// <summary>Restore every tunable to its default.</summary>
        public static void ResetToDefaults()
        {
            HoldPosition = HoldPositionDefault;
            HoldEuler = HoldEulerDefault;
            LowPosition = LowPositionDefault;
            LowEuler = LowEulerDefault;
            RaiseSeconds = RaiseSecondsDefault;
            HoldSeconds = HoldSecondsDefault;
            LowerSeconds = LowerSecondsDefault;
            CancelSeconds = CancelSecondsDefault;
            TapAtSeconds = TapAtSecondsDefault;
            TapSeconds = TapSecondsDefault;
            TapRollDeg = TapRollDegDefault;
            TapGainDb = TapGainDbDefault;
            GunDipMetres = GunDipMetresDefault;
            GunRollDeg = GunRollDegDefault;
            AdsCancelBlend = AdsCancelBlendDefault;
        }

        /// <summary>Every tunable is at its default.</summary>
        public static bool AtDefaults
        {
            get
            {
                return HoldPosition == HoldPositionDefault && HoldEuler == HoldEulerDefault
                    && LowPosition == LowPositionDefault && LowEuler == LowEulerDefault
                    && RaiseSeconds == RaiseSecondsDefault && HoldSeconds == HoldSecondsDefault && LowerSeconds == LowerSecondsDefault
                    && CancelSeconds == CancelSecondsDefault
                    && TapAtSeconds == TapAtSecondsDefault && TapSeconds == TapSecondsDefault && TapRollDeg == TapRollDegDefault
                    && TapGainDb == TapGainDbDefault
                    && GunDipMetres == GunDipMetresDefault && GunRollDeg == GunRollDegDefault && AdsCancelBlend == AdsCancelBlendDefault;
            }
        }

        private static float Clamp(float value, float min, float max, float keep)
        {
            if (float.IsNaN(value)) return keep;
            return Mathf.Clamp(value, min, max);
        }

        private static Vector3 Keep(Vector3 value, Vector3 old, float limit)
        {
            return new Vector3(
                float.IsNaN(value.x) ? old.x : Mathf.Clamp(value.x, -limit, limit),
                float.IsNaN(value.y) ? old.y : Mathf.Clamp(value.y, -limit, limit),
                float.IsNaN(value.z) ? old.z : Mathf.Clamp(value.z, -limit, limit));
        }

        /// <summary>Load-time reset: tunables restored, layer state and runtime parts cleared.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad()
        {
            ResetToDefaults();
            ResetState();
            ForgetParts();
        }
    }
}
