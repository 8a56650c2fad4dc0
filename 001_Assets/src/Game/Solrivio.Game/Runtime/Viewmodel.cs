using System;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The first-person gun. Builds every gun with <see cref="GunModels"/> on the runner's
    /// viewmodel layer under the viewmodel camera, shows the one the viewed body holds, steps
    /// <see cref="WeaponAnimator"/> each frame and lays its output, the kick spring, the bob,
    /// <see cref="ViewmodelMotion"/> and the reload track onto the gun, then lets
    /// <see cref="ViewmodelHands"/> follow.
    /// </summary>
    public sealed class Viewmodel : MonoBehaviour
    {
        public static Viewmodel Instance { get; private set; }

        // --- Kick spring (FeelTuning binds these by name) ---
        public float KickBack = 0.03f;
        public float KickUp = 0.008f;
        public float KickSide = 0.004f;
        public float KickPitchDegrees = 3.5f;
        public float KickRollDegrees = 1.5f;
        public float KickStiffness = 320f;
        public float KickDamping = 24f;
        public float KickAdsScale = 0.45f;

        // --- Optic steadiness: the breath's share through a reflex optic ---
        public float OpticAdsSteadyScale = 0.5f;

        // --- Bob ---
        public float BobAmplitude = 0.011f;
        public float BobReferenceSpeed = 4.6f;
        public float BobVerticalScale = 0.6f;
        public float BobRollDegrees = 1.2f;
        public float BobFadeTime = 0.15f;

        // --- Muzzle flash ---
        public float FlashSize = 0.08f;
        public float FlashLengthScale = 1.6f;
        public float FlashSideWidthScale = 0.5f;
        public float FlashForward = 0.02f;
        public float FlashSizeJitter = 0.25f;
        public float FlashSeconds = 0.05f;
        public float FlashIntensity = 2.5f;

        // --- Reload stroke: share of the recorded gun motion drawn ---
        public float ReloadStrokeScale = 1f;

        /// <summary>Per gun id, three values: kick stiffness, kick damping and the kick's size.
        /// The knife has no kick.</summary>
        private static float[] KickSpringTable =
        {
            300f, 22f, 1.00f,   // AK-47
            340f, 25f, 0.85f,   // AR-15
            380f, 26f, 0.70f,   // Glock
            360f, 25f, 0.75f,   // USP
            260f, 20f, 1.30f,   // Desert Eagle
            220f, 18f, 1.60f,   // AWP
            230f, 18f, 1.50f,   // M870
            400f, 28f, 0.65f,   // MP5
            420f, 30f, 0.70f,   // MAC-10
            410f, 29f, 0.60f,   // MP9
            0f, 0f, 0f,         // Knife
        };

        // Strides per step, metres.
        public const float WalkStride = 0.75f;
        public const float SprintStride = 1.05f;
        public const float CrouchStride = 0.5f;

        /// <summary>The aspect the hip poses were laid out for.</summary>
        public const float ReferenceAspect = 16f / 9f;

        /// <summary>ADS share from which the parts hidden while aimed are hidden.</summary>
        public const float AimedHideFrom = 0.5f;

        /// <summary>Seconds the off hand takes to come up when a grenade is cooked.</summary>
        public const float CookRaiseSeconds = 0.15f;

        /// <summary>Off-hand positions, view space: down out of sight and raised with the grenade.</summary>
        public static readonly Vector3 OffHandLowered = new Vector3(-0.16f, -0.34f, 0.3f);
        public static readonly Vector3 OffHandRaised = new Vector3(-0.14f, -0.12f, 0.34f);

        private GameRunner _runner;
        private Transform _holder;
        private GunModel[] _guns = new GunModel[0];
        private int[] _builtKits = new int[0];
        private ViewmodelHands _hands;
        private Transform _offHand;
        private Transform _heldGrenade;
        private Transform _flash;
        private Light _flashLight;
        private float _flashUntil = float.NegativeInfinity;
        private int _shown = -1;
        private int _subjectId = -1;
        private int _epoch;
        private int _gunEpoch;
        private int _sightEpoch;
        private bool _builtOwn = true;

        private WeaponAnimFrame _frame;
        private AnimOutput _output;
        private ViewmodelMotionState _motion = ViewmodelMotionState.Create();
        private SprintPoseBlend _sprint;
        private MotionSpring _kickBack;
        private MotionSpring _kickPitch;
        private MotionSpring _kickSide;
        private float _kickSign = 1f;
        private float _bobSteps;
        private float _bobAmount;

        // Counters the layers read, kept from the sim's events for the viewed body.
        private int _shotsPending;

        /// <summary>The gun shown this frame, or null.</summary>
        public GunModel ShownGun => _shown >= 0 && _shown < _guns.Length ? _guns[_shown] : null;

        /// <summary>The built gun for a gun id, or null.</summary>
        public GunModel GunAt(int index) => index >= 0 && index < _guns.Length ? _guns[index] : null;

        public int GunCount => _guns.Length;

        /// <summary>The frame last handed to the animation layers.</summary>
        public WeaponAnimFrame LastAnimFrame => _frame;

        /// <summary>What the layers asked for last frame.</summary>
        public AnimOutput LastAnimOutput => _output;

        /// <summary>The off hand's anchor: the grenade glove and the tablet hand.</summary>
        public Transform OffHand => _offHand;

        /// <summary>The grenade in the off hand while one is cooked or thrown.</summary>
        public Transform HeldGrenade => _heldGrenade;

        /// <summary>Share of the throw at which the grenade leaves the hand.</summary>
        public float GrenadeReleaseProgress = GrenadeHandParts.DefaultReleaseProgress;

        /// <summary>The viewmodel camera's field of view: the guns are laid out for it.</summary>
        public float ViewmodelBaseFov { get; private set; } = StreakTablet.DefaultViewmodelFov;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<Viewmodel>() == null) r.gameObject.AddComponent<Viewmodel>();
            };
        }

        private void Awake()
        {
            Instance = this;
            _runner = GetComponent<GameRunner>();
        }

        private void OnDestroy()
        {
            if (_runner != null) _runner.OnTick -= OnSimTick;
            if (Instance == this) Instance = null;
        }

        private void Start()
        {
            if (_runner == null) _runner = GameRunner.Instance;
            if (_runner == null) return;
            if (_runner.ViewmodelCamera != null) _runner.ViewmodelCamera.fieldOfView = ViewmodelBaseFov;
            _runner.OnTick += OnSimTick;
            _epoch = WeaponAnimator.NextEpoch();
            Build(null, true);
        }

        /// <summary>Drops every spring, blend and clip in flight: the view jumps (a respawn, a
        /// replay seek) and must not swing in from where it was.</summary>
        public void Snap()
        {
            _motion.Reset();
            _sprint.Reset();
            _kickBack.Reset();
            _kickPitch.Reset();
            _kickSide.Reset();
            _bobAmount = 0f;
            _shotsPending = 0;
            _flashUntil = float.NegativeInfinity;
            _epoch = WeaponAnimator.NextEpoch();
        }

        // ------------------------------------------------------------------ rules

        /// <summary>The gun id a body's model shows: its current slot's weapon, or -1.</summary>
        public static int GunShownFor(CombatantState s)
        {
            if (s == null || s.Loadout == null) return -1;
            int slot = s.CurrentSlot;
            if (slot < 0 || slot >= s.Loadout.Length) return -1;
            int gun = s.Loadout[slot];
            return gun >= 0 && gun < BodyRigSpec.GunCount ? gun : -1;
        }

        /// <summary>Whether a gun works its action by hand after each shot (bolt or pump).</summary>
        public static bool NeedsCycle(WeaponDef def)
        {
            return def != null && (def.Kind == WeaponKind.Sniper || def.Kind == WeaponKind.Shotgun);
        }

        /// <summary>Metres walked per step.</summary>
        public static float BobStride(bool sprinting, bool crouched)
        {
            if (crouched) return CrouchStride;
            return sprinting ? SprintStride : WalkStride;
        }

        /// <summary>The step phase after walking <paramref name="metres"/> at this stride,
        /// wrapped to the two steps of a stride cycle.</summary>
        public static float AdvanceBobSteps(float steps, float metres, float stride)
        {
            if (!(stride > 0f)) return CarryPoses.WrapSteps(steps);
            return CarryPoses.WrapSteps(steps + metres / stride);
        }

        /// <summary>
        /// How far right a view-space x at <paramref name="depth"/> moves so that it keeps its
        /// distance from the screen's right edge at this aspect: 0 at the reference aspect.
        /// </summary>
        public static float CornerAnchorShift(float depth, float tanHalfFov, float aspect)
        {
            if (!(aspect > 0f) || !(depth > 0f)) return 0f;
            return depth * tanHalfFov * (aspect - ReferenceAspect);
        }

        /// <summary>
        /// The forehand swing at <paramref name="melee01"/> through the swing: the blade thrusts
        /// out and back on a sine while it sweeps across by <paramref name="sweepDeg"/>; zero at
        /// both ends.
        /// </summary>
        public static void MeleeSwingOffset(float melee01, float thrust, float sweepDeg,
            out Vector3 position, out Vector3 euler)
        {
            float t = float.IsNaN(melee01) ? 0f : Mathf.Clamp01(melee01);
            float arc = Mathf.Sin(Mathf.PI * t);
            float across = (0.5f - t) * 2f;
            position = new Vector3(thrust * 0.35f * across * arc, thrust * 0.15f * arc, thrust * arc);
            euler = new Vector3(sweepDeg * 0.2f * arc, sweepDeg * across * arc, -sweepDeg * 0.3f * arc);
        }

        // ------------------------------------------------------------------ build

        /// <summary>Builds every gun under a fresh holder, each at the kit <paramref name="kits"/>
        /// gives it (the default where null or -1), with the sight it wears in that kit: the
        /// player's preference on its own guns (<paramref name="own"/>), the kit's elsewhere.</summary>
        private void Build(int[] kits, bool own)
        {
            if (_holder != null) Destroy(_holder.gameObject);
            int layer = _runner.ViewmodelLayer;
            Transform parent = _runner.ViewmodelCamera != null ? _runner.ViewmodelCamera.transform : transform;
            var holder = new GameObject("Viewmodel") { layer = layer };
            holder.transform.SetParent(parent, false);
            _holder = holder.transform;
            Material material = _runner.BodyMaterial;

            _sightEpoch = SightPrefs.Epoch;
            _builtOwn = own;
            _guns = new GunModel[BodyRigSpec.GunCount];
            _builtKits = new int[BodyRigSpec.GunCount];
            for (int i = 0; i < _guns.Length; i++)
            {
                int kit = kits != null && i < kits.Length ? kits[i] : -1;
                var id = (WeaponId)i;
                SightKind sight = SightLook.ForKit(_runner.Config, id, kit, own);
                GunModel gun = GunModels.Build(id, kit, sight, _holder, material, layer);
                _builtKits[i] = kit;
                _guns[i] = gun;
                if (gun == null || gun.Root == null) continue;
                GunModels.ShowArOwnViewRing(gun);
                for (int p = 0; p < gun.HiddenInOwnView.Count; p++)
                    if (gun.HiddenInOwnView[p] != null) gun.HiddenInOwnView[p].gameObject.SetActive(false);
                gun.Root.gameObject.SetActive(false);
            }
            _hands = new ViewmodelHands(_holder, material, layer, _guns);

            var off = new GameObject("OffHand") { layer = layer };
            off.transform.SetParent(_holder, false);
            off.transform.localPosition = OffHandLowered;
            _offHand = off.transform;
            var grenade = GameObject.CreatePrimitive(PrimitiveType.Cube);
            grenade.name = "HeldGrenade";
            grenade.layer = layer;
            grenade.transform.SetParent(_offHand, false);
            grenade.transform.localPosition = new Vector3(0f, 0.04f, 0.02f);
            grenade.transform.localScale = new Vector3(0.045f, 0.06f, 0.045f);
            grenade.GetComponent<MeshRenderer>().sharedMaterial = GunModels.TintedMaterial(material, Palette.Get(20));
            _heldGrenade = grenade.transform;
            _offHand.gameObject.SetActive(false);

            var flash = GameObject.CreatePrimitive(PrimitiveType.Cube);
            flash.name = "MuzzleFlash";
            flash.layer = layer;
            flash.transform.SetParent(_holder, false);
            flash.GetComponent<MeshRenderer>().sharedMaterial =
                GunModels.TintedMaterial(_runner.UnlitMaterial != null ? _runner.UnlitMaterial : material, new Color(1f, 0.78f, 0.38f));
            _flashLight = flash.AddComponent<Light>();
            _flashLight.type = LightType.Point;
            _flashLight.range = 2f;
            _flashLight.color = new Color(1f, 0.75f, 0.4f);
            _flashLight.intensity = 0f;
            flash.SetActive(false);
            _flash = flash.transform;

            _shown = -1;
            _gunEpoch++;
        }

        /// <summary>The kit each gun id takes from the body's loadout; -1 for guns it doesn't carry.</summary>
        private int[] KitsOf(CombatantState s, GameConfig cfg)
        {
            var kits = new int[BodyRigSpec.GunCount];
            for (int i = 0; i < kits.Length; i++) kits[i] = -1;
            if (s == null || s.Loadout == null || cfg == null) return kits;
            for (int slot = 0; slot < s.Loadout.Length; slot++)
            {
                int gun = s.Loadout[slot];
                if (gun < 0 || gun >= kits.Length) continue;
                kits[gun] = s.Kit(cfg, slot);
            }
            return kits;
        }

        private bool KitsDiffer(int[] kits)
        {
            for (int i = 0; i < kits.Length && i < _builtKits.Length; i++)
                if (kits[i] >= 0 && GunModels.ResolveKit((WeaponId)i, kits[i]) != GunModels.ResolveKit((WeaponId)i, _builtKits[i]))
                    return true;
            return false;
        }

        // ------------------------------------------------------------------ tick

        /// <summary>Counts this tick's shots of the viewed body, for the frame's counters and the kick.</summary>
        private void OnSimTick(Sim.Sim sim)
        {
            if (sim == null || _subjectId < 0) return;
            var events = sim.Events.Items;
            for (int i = 0; i < sim.Events.Count; i++)
            {
                SimEvent e = events[i];
                if (e.Actor != _subjectId) continue;
                switch (e.Kind)
                {
                    case SimEventKind.ShotFired:
                        _frame.Shots++;
                        _frame.LastShotTime = sim.Time;
                        _frame.LastShotTick = sim.Tick;
                        _shotsPending++;
                        break;
                    case SimEventKind.DryFire:
                        _frame.DryFires++;
                        _frame.LastDryFireTime = sim.Time;
                        break;
                    case SimEventKind.MeleeSwing:
                        _frame.KnifeSwings++;
                        _frame.LastKnifeSwingTime = sim.Time;
                        break;
                    case SimEventKind.Death:
                        if (e.Weapon == (int)WeaponId.Knife)
                        {
                            _frame.KnifeKills++;
                            _frame.LastKnifeKillTime = sim.Time;
                        }
                        break;
                    case SimEventKind.StreakCalled:
                        _frame.StreakCalls++;
                        _frame.LastStreakTime = sim.Time;
                        break;
                    case SimEventKind.Respawn:
                        _frame.Respawns++;
                        _frame.LastRespawnTime = sim.Time;
                        break;
                    case SimEventKind.WeaponPickedUp:
                        _frame.Pickups++;
                        _frame.LastPickupTime = sim.Time;
                        _frame.LastPickupGun = e.Weapon;
                        break;
                }
            }
        }

        // ------------------------------------------------------------------ frame

        private void LateUpdate()
        {
            if (_runner == null || _holder == null) return;
            Sim.Sim sim = _runner.Sim;
            GameConfig cfg = _runner.Config;
            CombatantState s = ViewTarget.Resolve(_runner);
            if (sim == null || cfg == null || s == null)
            {
                Show(-1);
                return;
            }
            if (s.Id != _subjectId)
            {
                _subjectId = s.Id;
                Snap();
            }

            int[] kits = KitsOf(s, cfg);
            bool own = SightLook.IsOwn(_runner, s);
            if (KitsDiffer(kits) || SightPrefs.Epoch != _sightEpoch || own != _builtOwn) Build(kits, own);

            int shown = s.Alive ? GunShownFor(s) : -1;
            if (shown != _shown)
            {
                Show(shown);
                _motion.Reset();
                _kickBack.Reset();
                _kickPitch.Reset();
                _kickSide.Reset();
                _gunEpoch++;
            }
            GunModel gun = ShownGun;
            float dt = Time.deltaTime;

            FillFrame(s, cfg, sim, gun, dt);
            if (WeaponAnimator.Enabled) WeaponAnimator.Step(ref _frame, ref _output);
            else _output = default(AnimOutput);

            if (gun == null || gun.Root == null)
            {
                _offHand.gameObject.SetActive(false);
                _flashUntil = float.NegativeInfinity;
                if (_flash.gameObject.activeSelf) _flash.gameObject.SetActive(false);
                _hands.Follow(-1, null, s.Team, false);
                return;
            }
            PoseGun(s, cfg, gun, dt);
            PoseParts(s, cfg, sim, gun);
            PoseOffHand(dt);
            Flash(gun, sim.Time, dt);
            _hands.Follow(_shown, _offHand.gameObject.activeSelf ? _offHand : null, s.Team, false);
        }

        private void Show(int gun)
        {
            for (int i = 0; i < _guns.Length; i++)
            {
                GunModel g = _guns[i];
                if (g == null || g.Root == null) continue;
                bool on = i == gun;
                if (g.Root.gameObject.activeSelf != on) g.Root.gameObject.SetActive(on);
            }
            _shown = gun;
        }

        /// <summary>Everything the layers read this frame.</summary>
        private void FillFrame(CombatantState s, GameConfig cfg, Sim.Sim sim, GunModel gun, float dt)
        {
            int slot = s.CurrentSlot;
            WeaponDef def = s.Def(cfg, slot);
            WeaponState weapon = s.CurrentWeapon;
            float now = sim.Time;

            _frame.Self = s;
            _frame.Weapon = def;
            _frame.Gun = gun;
            _frame.GunId = _shown;
            _frame.Class = WeaponAnimator.ClassOf(_shown);
            _frame.Recipe = _shown >= 0 ? ReloadRecipes.For((WeaponId)_shown) : null;
            _frame.SimNow = now;
            _frame.SimDt = sim.Dt;
            _frame.FrameDt = dt;
            _frame.SimTick = sim.Tick;
            _frame.Paused = _runner.Paused;
            _frame.Replaying = _runner.KillcamReplaying;
            _frame.ReplayRate = 1f;
            _frame.Phase = s.Phase;
            _frame.PhaseEndTime = s.PhaseEndTime;
            _frame.Rounds = weapon != null ? weapon.Rounds : 0;
            _frame.MagSize = def != null ? def.MagSize : 0;
            _frame.LastRound = weapon != null && weapon.Rounds <= 0;
            _frame.ReloadWasEmpty = s.ReloadWasEmpty;
            _frame.ShotsThisFrame = _shotsPending;
            _shotsPending = 0;

            _frame.Ads = gun != null && gun.CanAds ? Mathf.Clamp01(s.AdsBlend) : 0f;
            _sprint.Step(s.Sprinting, s.SprintEndTime, def != null ? def.SprintOut : 0f, now, dt, 0.12f);
            _frame.SprintWeight = _sprint.Value;
            _frame.Sprinting = s.Sprinting;
            _frame.Crouched = s.IsCrouched;
            _frame.Grounded = s.Grounded;
            _frame.OnLadder = s.OnLadder;

            float flat = new Vector2(s.Velocity.X, s.Velocity.Z).magnitude;
            bool walking = s.Grounded && !s.OnLadder && flat > 0.2f;
            if (walking) _bobSteps = AdvanceBobSteps(_bobSteps, flat * dt, BobStride(s.Sprinting, s.IsCrouched));
            float bobTarget = walking ? Mathf.Clamp01(flat / Mathf.Max(0.1f, BobReferenceSpeed)) : 0f;
            _bobAmount = Mathf.Lerp(_bobAmount, bobTarget, ViewmodelMotion.ExpBlend(dt, BobFadeTime));
            _frame.BobSteps = _bobSteps;
            _frame.BobAmount = _bobAmount;

            float progress = PhaseProgress(s, def, now);
            _frame.Lowered = s.Phase == WeaponPhase.SwappingIn ? 1f - progress
                : s.Phase == WeaponPhase.SwappingOut ? progress : 0f;
            _frame.Melee01 = s.Phase == WeaponPhase.MeleeSwing ? progress : 0f;
            _frame.CookStart = s.CookStart;
            _frame.Cook = s.CookStart >= 0f ? Mathf.Clamp01((now - s.CookStart) / CookRaiseSeconds) : 0f;
            _frame.ThrowArc = s.Phase == WeaponPhase.Throwing ? progress : 0f;
            _frame.GrenadeReleased = s.Phase == WeaponPhase.Throwing && progress >= GrenadeReleaseProgress;
            _frame.OwnView = _runner.LocalPlayer != null && s.Id == _runner.LocalPlayer.Id;
            _frame.Aspect = _runner.ViewmodelCamera != null ? _runner.ViewmodelCamera.aspect : ReferenceAspect;

            _frame.TodaySprint = gun != null ? gun.Sprint : default(GunPose);
            _frame.TodayDrawPos = _output.DrawPos;
            _frame.TodayDrawEuler = _output.DrawEuler;
            MeleeSwingOffset(_frame.Melee01, KnifeSwings.ForehandThrust, KnifeSwings.ForehandSweepDeg,
                out _frame.TodayKnifePos, out _frame.TodayKnifeEuler);
            // An action that locks open on empty stays parked open while the gun is empty.
            _frame.TodayResting = _frame.Recipe != null && _frame.Recipe.ActionOpenOnEmpty && _frame.LastRound ? 1f : 0f;
            _frame.MotionScale = PlayerUiPrefs.WeaponMotionScale;
            _frame.Epoch = _epoch;
            _frame.GunEpoch = _gunEpoch;
        }

        /// <summary>Progress 0..1 through the body's weapon phase; 1 outside a timed phase.</summary>
        private float PhaseProgress(CombatantState s, WeaponDef def, float now)
        {
            float duration;
            switch (s.Phase)
            {
                case WeaponPhase.SwappingOut: duration = def != null ? def.SwapOut : 0f; break;
                case WeaponPhase.SwappingIn: duration = def != null ? def.SwapIn : 0f; break;
                case WeaponPhase.Throwing: duration = _runner.Config.ThrowTime; break;
                case WeaponPhase.MeleeSwing: duration = def != null ? def.MeleeSwing : 0f; break;
                default: return 1f;
            }
            if (duration <= 0.0001f) return 1f;
            return Mathf.Clamp01(1f - (s.PhaseEndTime - now) / duration);
        }

        /// <summary>The gun's place in front of the eye: hip to aimed, sprint, reload track,
        /// the layers' root motion, draw and knife offsets, the motion sets, bob and kick.</summary>
        private void PoseGun(CombatantState s, GameConfig cfg, GunModel gun, float dt)
        {
            float ads = ViewmodelMotion.SmoothStep01(_frame.Ads);
            Vector3 position = Vector3.Lerp(gun.Hip.Position, gun.Ads.Position, ads);
            Vector3 euler = Vector3.Lerp(gun.Hip.Euler, gun.Ads.Euler, ads);

            GunPose sprint = _output.SprintSet ? _output.SprintPose : gun.Sprint;
            float sprintWeight = _frame.SprintWeight * (1f - ads);
            position = Vector3.Lerp(position, sprint.Position, sprintWeight);
            euler = Vector3.Lerp(euler, sprint.Euler, sprintWeight);

            // The hip pose keeps its corner at any aspect; the aimed pose stays on the axis.
            Camera cam = _runner.ViewmodelCamera;
            if (cam != null)
            {
                float tanHalf = Mathf.Tan(0.5f * ViewmodelBaseFov * Mathf.Deg2Rad);
                position.x += CornerAnchorShift(position.z, tanHalf, cam.aspect) * (1f - ads);
            }

            if (_output.HasRoot) { position += _output.RootPos; euler += _output.RootEuler; }
            if (_output.DrawSet) { position += _output.DrawPos; euler += _output.DrawEuler; }
            // The knife layer draws its own swings; the forehand it leaves to the viewmodel's.
            if (_output.KnifeSet) { position += _output.KnifePos; euler += _output.KnifeEuler; }
            else if (_frame.Melee01 > 0f) { position += _frame.TodayKnifePos; euler += _frame.TodayKnifeEuler; }

            if (TryReloadSample(s, cfg, out ReloadRecipe recipe, out ReloadSample sample))
            {
                position += new Vector3(sample.GunPos.X, sample.GunPos.Y, sample.GunPos.Z) * ReloadStrokeScale;
                euler += new Vector3(sample.GunEuler.X, sample.GunEuler.Y, sample.GunEuler.Z) * ReloadStrokeScale;
            }

            // Motion sets: inertia, stance, raise arc and breath.
            ViewmodelMotion.LocalFlatVelocity(s.Velocity.X, s.Velocity.Z, s.Yaw, out float right, out float forward);
            bool reflex = gun.Sight == SightKind.RedDot || gun.Sight == SightKind.Holo;
            var input = new ViewmodelMotionInput
            {
                Tick = _frame.SimTick,
                TickDt = _frame.SimDt,
                RightSpeed = right,
                ForwardSpeed = forward,
                VerticalSpeed = s.Velocity.Y,
                FeetY = s.Position.Y,
                Grounded = s.Grounded,
                OnLadder = s.OnLadder,
                SprintWeight = _frame.SprintWeight,
                CrouchBlend = s.CrouchBlend,
                Ads = _frame.Ads,
                OpticK = reflex ? 1f : 0f,
                OpticSteady = OpticAdsSteadyScale,
                BobAmount = _bobAmount,
                ArcRollDegrees = ViewmodelMotion.RaiseArcRollFor(gun.Kind, in ViewmodelMotion.Tuning),
            };
            _motion.Step(in input, in ViewmodelMotion.Tuning, dt);
            float motionScale = _frame.MotionScale;
            position += _motion.Position * motionScale;
            euler += _motion.Euler * motionScale;

            // Bob: a side sway each stride, a dip each step, faded out when aimed.
            float bob = _bobAmount * (1f - ads) * motionScale;
            float phase = Mathf.PI * _bobSteps;
            position += new Vector3(BobAmplitude * Mathf.Sin(phase) * bob,
                -BobAmplitude * BobVerticalScale * Mathf.Sin(phase) * Mathf.Sin(phase) * bob, 0f);
            euler.z += BobRollDegrees * Mathf.Sin(phase) * bob;

            // Kick: each shot kicks the springs, which settle back on their own.
            int id = Mathf.Clamp(_shown, 0, BodyRigSpec.GunCount - 1);
            float stiffness = KickSpringTable[id * 3] > 0f ? KickSpringTable[id * 3] : KickStiffness;
            float damping = KickSpringTable[id * 3 + 1] > 0f ? KickSpringTable[id * 3 + 1] : KickDamping;
            float size = KickSpringTable[id * 3 + 2] * gun.RecoilScale * Mathf.Lerp(1f, KickAdsScale, ads);
            for (int i = 0; i < _frame.ShotsThisFrame && size > 0f; i++)
            {
                _kickBack.Kick(ViewmodelMotion.KickVelocityForPeak(KickBack * size, stiffness, damping));
                _kickPitch.Kick(ViewmodelMotion.KickVelocityForPeak(KickPitchDegrees * size, stiffness, damping));
                _kickSide.Kick(_kickSign * ViewmodelMotion.KickVelocityForPeak(KickSide * size, stiffness, damping));
                _kickSign = -_kickSign;
            }
            _kickBack.Step(0f, stiffness, damping, dt);
            _kickPitch.Step(0f, stiffness, damping, dt);
            _kickSide.Step(0f, stiffness, damping, dt);
            float pitchShare = KickPitchDegrees > 0f ? _kickPitch.Value / KickPitchDegrees : 0f;
            position += new Vector3(_kickSide.Value, KickUp * pitchShare, -_kickBack.Value);
            euler += new Vector3(-_kickPitch.Value,
                0f, KickSide > 0f ? KickRollDegrees * _kickSide.Value / KickSide : 0f);

            gun.Root.localPosition = position;
            gun.Root.localRotation = Quaternion.Euler(euler);
        }

        /// <summary>The reload track's sample while the body reloads the shown gun.</summary>
        private bool TryReloadSample(CombatantState s, GameConfig cfg, out ReloadRecipe recipe, out ReloadSample sample)
        {
            recipe = _frame.Recipe;
            sample = default(ReloadSample);
            if (s.Phase != WeaponPhase.Reloading || recipe == null) return false;
            WeaponDef def = _frame.Weapon;
            ReloadTrack track = def != null ? ReloadRecipes.TrackFor(recipe, s.ReloadWasEmpty, s.ReloadStage) : null;
            if (track == null || track.Keys == null || track.Keys.Length == 0) return false;
            sample = ReloadRecipes.Evaluate(track, ReloadTimeline.StageProgress(def, s, _frame.SimNow));
            return true;
        }

        /// <summary>The moving parts: the reload track's, else the layers' action and hands;
        /// the parts hidden while aimed; the aimed stand-ins.</summary>
        private void PoseParts(CombatantState s, GameConfig cfg, Sim.Sim sim, GunModel gun)
        {
            if (TryReloadSample(s, cfg, out ReloadRecipe recipe, out ReloadSample sample))
            {
                if (_output.Action > sample.Action) sample.Action = _output.Action;
                GunModels.ApplyReloadParts(gun, recipe, in sample);
            }
            else
            {
                GunModels.ResetReloadParts(gun);
                float action = Mathf.Max(_output.Action, _output.RestingSet ? _output.Resting : _frame.TodayResting);
                if (gun.CyclePart != null)
                {
                    gun.CyclePart.localPosition = gun.CyclePartHome + Vector3.back * (gun.CycleTravel * action);
                    if (_output.HandWeight > 0f)
                        gun.CyclePart.localRotation = Quaternion.Euler(_output.ActionEuler * _output.HandWeight);
                }
                if (_output.HandWeight > 0f)
                {
                    if (gun.LeftHand != null) gun.LeftHand.localPosition = gun.LeftHandHome + _output.HandPos * _output.HandWeight;
                    if (gun.RightHand != null) gun.RightHand.localPosition = gun.RightHandHome + _output.RightHandPos * _output.HandWeight;
                }
            }

            bool aimed = _frame.Ads >= AimedHideFrom;
            for (int i = 0; i < gun.HiddenInOwnViewWhileAimed.Count; i++)
            {
                Transform part = gun.HiddenInOwnViewWhileAimed[i];
                if (part != null && part.gameObject.activeSelf == aimed) part.gameObject.SetActive(!aimed);
            }
            if (gun.SupportHandBox != null)
                gun.SupportHandBox.localPosition = gun.SupportHandBoxHome + gun.SupportHandAimedTuck * _frame.Ads;
            for (int i = 0; i < gun.AimedStandIns.Count; i++)
            {
                GunAimedStandIn standIn = gun.AimedStandIns[i];
                if (standIn.Box == null) continue;
                float k = standIn.MorphFrom < 1f ? Mathf.Clamp01((_frame.Ads - standIn.MorphFrom) / (1f - standIn.MorphFrom)) : 0f;
                standIn.Box.localPosition = Vector3.Lerp(standIn.RestPosition, standIn.CutPosition, k);
                standIn.Box.localScale = Vector3.Lerp(standIn.RestScale, standIn.CutScale, k);
            }
        }

        /// <summary>The off hand: the layers' request (the tablet), else up with a cooked or
        /// thrown grenade, else out of sight.</summary>
        private void PoseOffHand(float dt)
        {
            OffHandRequest request = _output.OffHand;
            bool grenade = _frame.CookStart >= 0f || (_frame.ThrowArc > 0f && !_frame.GrenadeReleased);
            if (request.Weight > 0f)
            {
                _offHand.localPosition = Vector3.Lerp(OffHandLowered, request.Position, request.Weight);
                _offHand.localRotation = Quaternion.Euler(request.Euler * request.Weight);
            }
            else if (grenade)
            {
                float raise = _frame.ThrowArc > 0f ? 1f : ViewmodelMotion.SmoothStep01(_frame.Cook);
                _offHand.localPosition = Vector3.Lerp(OffHandLowered, OffHandRaised, raise);
                _offHand.localRotation = Quaternion.identity;
            }
            bool on = request.Weight > 0f || grenade;
            if (_offHand.gameObject.activeSelf != on) _offHand.gameObject.SetActive(on);
            if (_heldGrenade.gameObject.activeSelf != grenade) _heldGrenade.gameObject.SetActive(grenade);
        }

        /// <summary>The muzzle flash: lit for FlashSeconds after a shot from an unsuppressed gun.</summary>
        private void Flash(GunModel gun, float now, float dt)
        {
            if (_frame.ShotsThisFrame > 0 && !gun.Suppressed && gun.MuzzleTip != null)
            {
                _flashUntil = Time.time + FlashSeconds;
                float jitter = 1f + FlashSizeJitter * (UnityEngine.Random.value * 2f - 1f);
                float size = FlashSize * jitter;
                _flash.position = gun.MuzzleTip.position + gun.MuzzleTip.forward * FlashForward;
                _flash.rotation = gun.MuzzleTip.rotation;
                _flash.localScale = new Vector3(size * FlashSideWidthScale, size * FlashSideWidthScale, size * FlashLengthScale);
            }
            bool on = Time.time < _flashUntil;
            if (_flash.gameObject.activeSelf != on) _flash.gameObject.SetActive(on);
            _flashLight.intensity = on ? FlashIntensity : 0f;
        }
    }
}
