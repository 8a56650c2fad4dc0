using System;
using Solrivio.Sim;
using Solrivio.Game.Net;
using UnityEngine;

// The first person camera: the one place that maps sim state onto a Camera, with its feel layers
// (eye height, step and mantle smoothing, the shot kick, ADS zoom, correction blend, the aim kick
// ease, head bob, landing dip, explosion shake and the death cam). This is also the one place to
// tune the feel.
//
// Presentation only: it may freely read FrameClock (the view moves on the display clock). Nothing
// here touches the sim or the wire: the aim kick, shake and ease offsets are applied to the drawn
// rotation only.
namespace Solrivio.Game
{
    public sealed class PlayerCamera : MonoBehaviour
    {
        public const string FovPref = "solrivio.fov";
        public const float MinFov = 80f;
        public const float MaxFov = 120f;

        // Opening: 110. Horizontal degrees, measured at the screen's aspect up to 16:9
        // (FovReferenceAspect).
        public float HorizontalFov = 110f;

        // Kick scale per weapon id. Index IS WeaponId (0..10).
        public static readonly float[] KickScaleDefaults =
            { 1f, 1f, 0.92f, 1.15f, 1f, 1f, 1f, 1f, 1.1f, 0.96f, 1f };
        public static readonly float[] KickScaleById = (float[])KickScaleDefaults.Clone();

        // SMG buzz scale per weapon id, applied on top of CameraShakeScale. Only a profile with a
        // buzz feels it, so the rest of the roster stays neutral whatever you put here.
        public static readonly float[] BuzzScaleDefaults =
            { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 7f / 6f, 1f, 1f };
        public static readonly float[] BuzzScaleById = (float[])BuzzScaleDefaults.Clone();

        // Restores every multiplier above to its shipping value. The tables mutate in place, so
        // assigning the defaults arrays would detach them from anything already holding a
        // reference; this refills them instead.
        public static void ResetGunIdentity()
        {
            Array.Copy(KickScaleDefaults, KickScaleById, KickScaleById.Length);
            Array.Copy(BuzzScaleDefaults, BuzzScaleById, BuzzScaleById.Length);
        }

        // The def's slot, or 1 for none.
        public static float KickScaleFor(WeaponDef def)
        {
            return def == null ? 1f : KickScaleFor(def.Id);
        }

        public static float KickScaleFor(WeaponId id)
        {
            return CameraFeel.TableScale(KickScaleById, (int)id);
        }

        // Buzz scale per def (None-safe, like KickScaleFor).
        public static float BuzzScaleFor(WeaponDef def)
        {
            return def == null ? 1f : CameraFeel.TableScale(BuzzScaleById, (int)def.Id);
        }

        public bool DeathCamActive => _death.Active;

        public int DeathCamKillerId => _death.Active ? _death.KillerId : -1;

        // Explosion shake: an explosion shakes the camera by its distance, full inside
        // ShakeFullDistance and nothing past ShakeMaxDistance; a flashbang gets only
        // FlashShakeScale of it.
        [Header("Explosion shake")]
        [Tooltip("Seconds a blast keeps rocking the view.")]
        public float ShakeSeconds = 0.35f;
        [Tooltip("Metres inside which a frag shakes at full strength.")]
        public float ShakeFullDistance = 3f;
        [Tooltip("Metres past which a frag does not shake the view at all. Since Beta 5 this deliberately OUTREACHES the damage (FragRadius is 7 m): a near miss should still rock the view, so you feel how close it was.")]
        public float ShakeMaxDistance = 12f;
        [Tooltip("Peak pitch and yaw of the rock, in degrees, at full strength.")]
        public float ShakeDegrees = 2.4f;
        [Tooltip("Peak roll of the rock, in degrees, at full strength.")]
        public float ShakeRollDegrees = 1.6f;
        [Tooltip("Rocks per second. High enough to read as a concussion rather than a camera pan.")]
        public float ShakeFrequency = 24f;
        [Tooltip("Share of a frag's shake a flashbang gets. A flash is light and noise, not blast: it should nudge, not throw.")]
        public float FlashShakeScale = 0.28f;

        // The one master dial over every rocking motion: the shot kick, the SMG buzz, the damage
        // jolt, the landing dip and tilt, the head bob and the explosion shake, through
        // CameraFeel.ShakeScale at every use. 1 ships the tuned magnitudes unchanged.
        [Header("Camera shake scale (settings)")]
        [Tooltip("One dial over every rocking motion: shot kick, damage jolt, landing tilt and the grenade shake. 1 = as tuned, 0.5 = reduced, 0 = off. For a later settings row; motion-sensitive players need an off switch.")]
        public float CameraShakeScale = 1f;

        // Stair and mantle smoothing: the camera eases to the stepped eye instead of snapping
        // (CameraMotion.StepTick). Picture only: the sim and the wire keep the true eye.
        [Header("Step and mantle smoothing")]
        [Tooltip("Off snaps the camera up every step exactly as the sim does (the 1.0 behaviour). On because every ramp in both maps is stepped boxes and a 0.25-0.45 m snap per step reads as a stutter.")]
        public bool StepSmoothing = true;
        [Tooltip("Seconds the camera takes to ease up to the eye after a step-up or mantle. 80-100 ms per the design doc: long enough to hide the snap, short enough that the eye is never visibly late.")]
        public float StepSmoothSeconds = 0.09f;
        [Tooltip("Metres a tick's rise must exceed what velocity explains before it counts as a step. Above one tick of crouch-stand or ladder travel, below the smallest drawn stair.")]
        public float StepMinRise = 0.04f;
        [Tooltip("Metres of rise in one tick above which the camera snaps instead of easing: past the sim's 0.5 m step it is a teleport or a respawn, and sliding to it would be a lie.")]
        public float StepSnapRise = 0.5f;

        // Per-shot picture kick: every shot kicks the drawn view up (pitch), to a random side (yaw)
        // and rolls it, then returns to exactly zero. Picture only: it is added to the drawn
        // rotation after the aim, so the shot leaves the crosshair exactly as drawn. A gun with a
        // class profile (KickProfileFor) is kicked by that profile; the constants below are the
        // fallback for the rest.
        [Header("Shot kick")]
        [Tooltip("Degrees of picture kick every shot starts from, before the gun's own recoil adds to it.")]
        public float ShotKickBaseDegrees = 0.3f;
        [Tooltip("Degrees of picture kick per degree of the gun's first recoil step, so an AWP or a shotgun thumps harder than a MAC-10 without a per-gun table to keep in step.")]
        public float ShotKickPerRecoilDegree = 0.3f;
        [Tooltip("Floor of the pitch kick in degrees (design doc: 0.4). Keeps an SMG from firing with no kick at all.")]
        public float ShotKickMinDegrees = 0.4f;
        [Tooltip("Ceiling of the pitch kick in degrees (design doc: 1.2). Keeps a slug from throwing the picture off the target.")]
        public float ShotKickMaxDegrees = 1.2f;
        [Tooltip("Peak random yaw and roll per shot in degrees (design doc: +-0.3), so a burst reads as a gun, not a metronome.")]
        public float ShotKickSideDegrees = 0.3f;
        [Tooltip("Share of the kick left when fully aimed. Aimed fire should read steadier, and the picture must not hide the target through a scope.")]
        public float ShotKickAdsScale = 0.5f;
        [Tooltip("Share of the picture-only shot kick AND landing tilt left when fully aimed through a reflex optic (AR-15, MP5, MAC-10, MP9), on top of ShotKickAdsScale (1.1 sights, A3 kick budget). The dot is drawn on the aim while the gun rides the picture, so every degree of this feel moves the dot against the glass; at 1 a hard landing's 1.8 degree tilt pushed the dot out of the glass. 0.15 (until R4, 2026-10-03) left an aimed red-dot kick at about 0.6 px, invisible; 0.40 (recoil.md 3.2c, E7) gives a visible tick and is gated by ReflexSightTests.AdsKickKeepsTheDotInTheGlass, stepping down by 0.05 if that ever fails. The hip, the irons and the AWP's scope never read it.")]
        public float OpticAdsFeelScale = 0.40f;
        [Tooltip("Share of the grenade shake AND the damage jolt left when fully aimed through a reflex optic (1.1 sights, refix of gate 14). Both rotate the picture, and so the glass, while the dot stays on the aim: a full-strength blast at 1 rocked the dot about 42 px against a 26 px budget on the MP9. Its own dial, larger than OpticAdsFeelScale, so a nearby grenade or a hit still reads through the glass. The hip, the irons and the AWP's scope never read it.")]
        public float OpticAdsShakeScale = 0.30f;
        [Tooltip("Seconds from the shot to the peak of the kick. Short, so the kick lands on the same frame as the flash.")]
        public float ShotKickRiseSeconds = 0.02f;
        [Tooltip("Seconds from the peak back to exactly zero. Rise plus return is 100 ms, inside the doc's 60-120 ms, so a 600 rpm burst never stacks its kicks.")]
        public float ShotKickReturnSeconds = 0.08f;

        // The per-class kick profiles (KickProfileFor). They do NOT take
        // ShotKickBaseDegrees/PerRecoilDegree: that pair is the fallback's curve alone.
        [Header("Kick profiles (R4, recoil.md 3.2b)")]
        [Tooltip("AK-47 and AR-15. Pitch is for a gun whose first recoil step is ReferenceRecoil (the AK's 0.70); the AR's 0.75x pattern gets 0.75x the pitch.")]
        public KickProfile KickRifle =
            new KickProfile { Pitch = 0.55f, Side = 0.25f, Roll = 0.35f, RiseSeconds = 0.018f, ReturnSeconds = 0.085f, ReferenceRecoil = 0.7f };
        [Tooltip("MP5, MAC-10, MP9: a small kick gone before the next shot (rise + return 45 ms < the MAC-10's 50 ms at 1200 rpm, D4), plus a buzz while the trigger is held. Pitch 0.33, not recoil.md's 0.30 (R4 refix): at the 0.40 optic dial an aimed MAC-10 kick at 0.30 is 0.95 px, under the 1 px ReflexSightTests.AnAimedRedDotKickMovesThePictureAtLeastOnePixel asks for (its wider 0.85 ADS FOV has the fewest pixels per degree); 0.33 gives 1.04 px. The minimum is 0.317.")]
        public KickProfile KickSmg =
            new KickProfile { Pitch = 0.33f, Side = 0.15f, Roll = 0.20f, RiseSeconds = 0.010f, ReturnSeconds = 0.035f, BuzzDegrees = 0.06f, BuzzHz = 28f };
        [Tooltip("Glock and USP: a snap with a wrist roll.")]
        public KickProfile KickPistol =
            new KickProfile { Pitch = 0.65f, Side = 0.20f, Roll = 0.60f, RiseSeconds = 0.012f, ReturnSeconds = 0.070f };
        [Tooltip("Desert Eagle: a heavy snap with a 1.5 degree FOV punch.")]
        public KickProfile KickHandCannon =
            new KickProfile { Pitch = 1.10f, Side = 0.30f, Roll = 1.00f, RiseSeconds = 0.020f, ReturnSeconds = 0.160f, FovPunchDegrees = 1.5f };
        [Tooltip("AWP: a thump that settles long before the bolt (0.25 s against a 0.90 s cycle), 2.5 degree FOV punch.")]
        public KickProfile KickSniper =
            new KickProfile { Pitch = 1.20f, Side = 0.20f, Roll = 0.80f, RiseSeconds = 0.030f, ReturnSeconds = 0.220f, FovPunchDegrees = 2.5f };
        [Tooltip("M870: a shove, 3 degree FOV punch.")]
        public KickProfile KickShotgun =
            new KickProfile { Pitch = 1.20f, Side = 0.50f, Roll = 0.90f, RiseSeconds = 0.025f, ReturnSeconds = 0.200f, FovPunchDegrees = 3f };

        [Tooltip("Seconds the SMG buzz takes to fade to exactly nothing once the trigger is released or the gun stops firing. 50 ms, so even a release seen one 7.8 ms tick late is silent inside 60 ms.")]
        public float BuzzFadeSeconds = 0.05f;

        // SMG buzz cycles per shot: the buzz runs at this many times the gun's shots per second,
        // so it follows the fire rate. The KickProfile's BuzzHz stays the floor.
        [Tooltip("SMG buzz cycles per shot (gunplay-tune.md 4.2 GT-2): the buzz runs at this many times the gun's shots per second, so it follows the fire rate (MP5 28.7 Hz, MAC-10 40, MP9 30). The profile's BuzzHz stays the floor. 0 = the profile's BuzzHz for every SMG (the R4 buzz). F1 range 0..4.")]
        public float BuzzCyclesPerShot = 2f;

        // Aim kick ease: the drawn recoil eases over this many seconds instead of snapping across
        // one tick (AimKickEase). Picture only: the sim's aim and the wire are untouched.
        [Header("Aim kick ease (R4, D4)")]
        [Tooltip("Seconds the drawn aim takes to follow a shot's recoil kick, SmoothStep, instead of snapping across one 7.8 ms tick. Picture only: the sim's aim is untouched, and the ease is over long before any gun can fire again (AimKickEaseFitsInsideTheFastestFireInterval: at most 0.45 of the fastest SecondsPerShot, 0.0225 s for the MAC-10 at 1200 rpm). 0 = today's tick lerp.")]
        public float AimKickEaseSeconds = 0.02f;

        // Sprint FOV and ADS zoom. Both widen or narrow the lens without touching the sim; the
        // zoom scale comes from SightDefs.AdsFovScale.
        [Header("Sprint FOV and ADS zoom")]
        [Tooltip("Off keeps the field of view still while sprinting. For a later settings row: some players dislike FOV changes.")]
        public bool SprintFov = true;
        [Tooltip("Horizontal degrees added while sprinting (design doc: +5-8). Sells the speed without moving the aim.")]
        public float SprintFovDegrees = 6f;
        [Tooltip("Seconds the sprint FOV takes to ease in or out (design doc: ~0.2 s). Faster pops; slower lags behind the legs. On the way OUT it is never longer than the held gun's SprintOut (CameraFeel.SprintFovOutSeconds, polish ADS-CAM), so the view is back to its normal width the instant the gun can fire: an SMG's 0.15 s, a pistol's 0.18 s.")]
        public float SprintFovSeconds = 0.2f;

        // ADS sensitivity coefficient: the monitor distance at which an aimed turn matches the hip
        // turn, as a multiple of the 16:9 half-height (CameraFeel.AdsSensitivityScale).
        [Header("ADS sensitivity and scope feel (polish ADS-CAM)")]
        [Tooltip("ADS sensitivity's monitor-distance coefficient (ads.md 3.3, E-B): where on the screen an aimed turn matches the hip turn, as a multiple of the 16:9 picture's half-height. 0 or below = the screen centre, the tan ratio of the two vertical FOVs (every build until 2026-10-05, bit for bit); 1 = the top edge; 1.33 = the 4:3 side edge, Call of Duty's MW2019 default (INFERRED) and ours; 1.78 = the 16:9 side edge. Higher makes aimed turns faster: at 110 degrees a red-dot rifle 0.614 -> 0.709 of the hip, the AWP scoped 0.154 -> 0.199. A PLAYER SETTING (the ADS SENS MATCH row, package SET, written through VideoSettings), not an F1 feel number.")]
        public float AdsSensCoefficient = CameraFeel.DefaultAdsSensCoefficient;

        // Scope feel: under a scope the damage jolt, the landing tilt and the grenade shake are
        // attenuated by this dial (CameraFeel.AimedSteadiness), in place of the reflex optic's two.
        [Tooltip("Share of the damage jolt, the landing tilt and the grenade shake left when fully aimed through a SCOPE: the AWP's own and the 2.5X (SightDefs.Scoped). The scope's reticle is drawn on the aim point while those layers swing the picture, and at 5.8x a full jolt swung the world 88 px under the hairline, a landing 102 px and a nearby blast 164 px (ads.md 3.2); 0.35 makes that 31, 36 and 57 px, still clearly felt. Its own dial beside the reflex optic's two; it takes their place under a scope. The shot kick does not read it. F1 range 0..1.")]
        public float ScopeAdsFeelScale = 0.35f;

        // Landing dip: by the downward speed the body had the tick before it landed, in metres
        // per second.
        [Header("Landing")]
        [Tooltip("Fall speed in m/s below which a landing is not felt (the 1.0 threshold). A plain step off a kerb should not dip.")]
        public float LandingDipMinSpeed = 4f;
        [Tooltip("Fall speed in m/s at which the landing is full strength. About a drop off a container roof.")]
        public float LandingDipFullSpeed = 10f;
        public float LandingDipSeconds = 0.12f;
        [Tooltip("Metres the camera dips on the softest felt landing (design doc: 3 cm).")]
        public float LandingDipMinDepth = 0.03f;
        [Tooltip("Metres the camera dips on the hardest landing (design doc: 12 cm).")]
        public float LandingDipMaxDepth = 0.12f;
        [Tooltip("Degrees the view tips down on the softest felt landing (design doc: 1). Scaled by CameraShakeScale.")]
        public float LandingTiltMinDegrees = 1f;
        [Tooltip("Degrees the view tips down on the hardest landing (design doc: 2). Scaled by CameraShakeScale.")]
        public float LandingTiltMaxDegrees = 2f;

        // Damage jolt: turns the view AWAY from whoever shot you, so being hit tells you where
        // from, not only how much. Detected on the sim's own Damaged event, directed by the
        // shooter's bearing against the drawn yaw - no sim change.
        [Header("Damage jolt")]
        [Tooltip("Degrees the view turns away from the attacker's side when hit. Small: it tells you where it came from, it must not spin you off your own aim picture.")]
        public float DamageJoltYawDegrees = 1f;
        [Tooltip("Degrees the view tips back when hit from the front (forward when hit from behind).")]
        public float DamageJoltPitchDegrees = 0.8f;
        [Tooltip("Degrees the view rolls away from the attacker's side.")]
        public float DamageJoltRollDegrees = 1.2f;
        [Tooltip("Damage at which the jolt is full size; smaller hits jolt less, down to DamageJoltMinScale. 60 since the polish wave (gunplay-tune.md 4.2 GT-2, was 50), so the damage tiers read apart: a four-shot SMG hit (25.5) jolts 0.60, a three-shot AK or USP hit (34) 0.70, a Desert Eagle (55) 0.94, the AWP 1.")]
        public float DamageJoltFullDamage = 60f;
        [Tooltip("Share of the jolt a tiny hit still gets, so a chip of damage is still felt. 0.3 since the polish wave (GT-2, was 0.5): at 0.5 every gun's hit jolted within 0.24 of every other.")]
        public float DamageJoltMinScale = 0.3f;
        [Tooltip("Seconds from the hit to the jolt's peak.")]
        public float DamageJoltRiseSeconds = 0.03f;
        [Tooltip("Seconds from the peak back to exactly zero. Longer than a shot kick: being hit should feel heavier than firing.")]
        public float DamageJoltReturnSeconds = 0.14f;

        // Death cam: on death the camera sinks a little from the dead eye and turns to the killer,
        // then follows him until the respawn.
        [Header("Death cam")]
        [Tooltip("Off leaves the camera exactly where the dead player was looking (the 1.0 behaviour).")]
        public bool DeathCam = true;
        [Tooltip("Metres the camera sinks from the dead player's eye, so the view reads as fallen rather than frozen.")]
        public float DeathCamDropMetres = 0.5f;
        [Tooltip("Seconds the sink takes.")]
        public float DeathCamDropSeconds = 0.4f;
        [Tooltip("Seconds the view takes to turn from where the player was looking to the killer's eye; after that it follows him.")]
        public float DeathCamTurnSeconds = 0.4f;

        public UnityEngine.Camera Cam;
        public float CurrentVerticalFov { get; private set; }
        public float BaseVerticalFov { get; private set; }
        public Quaternion AimRotation { get; private set; } = Quaternion.identity;

        // The drawn correction blend this frame (UpdateCorrection).
        public Vector3 CorrectionOffset { get; private set; }

        public float BuzzEnvelope => _buzz.Envelope;
        public float FovPunchNow => _fovPunch.Pitch;

        private const float WideAspect = 16f / 9f;
        private const float CorrectionBlendSeconds = 0.1f;

        private bool _wasGrounded = true;
        private float _dipDepth = 0.06f;

        // The eye, recoil, ADS, yaw/pitch, step, bob and crouch pairs, advanced on every tick
        // boundary and lerped by Apply.
        private Vector3 _prevEye, _currEye;
        private float _prevRecoilPitch, _currRecoilPitch;
        private float _prevRecoilYaw, _currRecoilYaw;
        private float _prevAds, _currAds;
        private float _prevYaw, _currYaw;
        private float _prevPitch, _currPitch;
        private CameraStepSmoother _step;
        private CameraStepDownSmoother _stepDown;
        private float _prevStepOffset, _currStepOffset;
        private HeadBob _bob;
        private HeadBobPose _prevBob, _currBob;
        private float _prevCrouch, _currCrouch;

        // Landing dip: seconds left, and the tilt it tips down by.
        private float _dip;
        private float _dipTilt;
        private float _lastVy;

        // The correction blend (UpdateCorrection).
        private Vector3 _correctionStart;
        private Vector3 _correctionSeen;
        private float _correctionAge;

        private bool _localWasAlive;
        private float _lastGoodAspect = WideAspect;

        private struct SightMemo
        {
            private bool _valid;
            private int _epoch;
            private int _weapon;
            private int _attach;
            private bool _own;
            private GameConfig _cfg;
            private SightKind _kind;

            public SightKind For(GameConfig cfg, CombatantState body, bool own)
            {
                if (body == null) return SightKind.Irons;
                own = own && SightLook.PrefsApply(cfg);
                int slot = body.CurrentSlot;
                if (slot < 0 || slot >= body.Loadout.Length || slot >= body.Attach.Length)
                    return SightLook.For(cfg, body, slot, own);
                int weapon = body.Loadout[slot];
                int attach = body.Attach[slot];
                int epoch = SightPrefs.Epoch;
                if (_valid && weapon == _weapon && attach == _attach && own == _own
                    && epoch == _epoch && ReferenceEquals(cfg, _cfg))
                    return _kind;
                _kind = SightLook.For(cfg, body, slot, own);
                _valid = true;
                _weapon = weapon;
                _attach = attach;
                _own = own;
                _epoch = epoch;
                _cfg = cfg;
                return _kind;
            }
        }

        private SightMemo _eyesSight, _ownSight;

        // The last correction error the step smoothing saw: a changed one snaps the step
        // instead of easing it.
        private Vector3 _stepCorrectionSeen;

        private CameraImpulse _kick, _jolt, _fovPunch;
        private AimKickEase _aimEase;
        private SmgBuzz _buzz;
        private bool _buzzFireHeld;
        private int _buzzWindowTicks;
        private int _buzzShotTicks = 1 << 20; // ticks since the last shot; huge = no recent shot
        private float _buzzDegrees;
        private float _buzzHz;

        // How close the drawn FOV is to the sprint FOV, in [0,1]; eased toward 1 while sprinting.
        private float _sprintBlend;
        private float _tickDt = 1f / 128f;
        private readonly System.Random _kickRng = new System.Random(0x5EED);

        // The horizontal yaw the picture is drawn at, recorded every frame so the damage jolt can
        // work out which way the attacker was from without touching the sim.
        private float _viewYaw;

        // Explosion shake: 0..1, decays to 0 over ShakeSeconds.
        private float _shake;
        private float _shakePhase;

        private DeathCamMotion _death;
        private DeathCamPendingKiller _pendingKiller;
        private Vector3 _deathEye; // the dead eye the sink counts from (world position, no offsets)
        private float _drawnYaw, _drawnPitch;

        private GameRunner _runner;
        // Spectator view: while ViewTarget.HasOverride names someone else we ride their ticks
        // instead of our own. _following latches on the first followed tick so a later clear
        // knows to snap back.
        private bool _following;
        private int _followId = -1;

        private void Awake()
        {
            if (Cam == null) Cam = GetComponent<UnityEngine.Camera>();
            // What the player asked for last time (clamped: a value from an older build or a
            // hand-edited prefs file could be anything).
            HorizontalFov = Mathf.Clamp(Prefs.GetFloat(FovPref, 110f), MinFov, MaxFov);
        }

        private void Start()
        {
            var r = GameRunner.Instance;
            if (r == null) return;
            _runner = r;
            _runner.OnTick += OnTick;
        }

        private void OnDestroy()
        {
            if (_runner != null) _runner.OnTick -= OnTick;
        }

        // The viewed body's shots and hits, nearby explosions, and the local player's death.
        private void OnTick(Solrivio.Sim.Sim sim)
        {
            int view = ViewTarget.ResolveId(_runner);
            for (int i = 0; i < sim.Events.Count; i++)
            {
                var e = sim.Events.Items[i];
                switch (e.Kind)
                {
                    case SimEventKind.Hit:
                        // The viewed body took a real hit: jolt the view away from the attacker.
                        // Protected hits and hits that did no damage get no jolt.
                        if (view >= 0 && e.Target == view && !e.Protected && e.Damage > 0f)
                            DamageJolt(sim, e);
                        break;

                    case SimEventKind.GrenadeExploded:
                        // Distance from the blast, full until ShakeFullDistance. A frag and a
                        // flashbang share the event and differ by Slot.
                        float dist = Vector3.Distance(transform.position, SimConv.ToUnity(e.Point));
                        float strength = Mathf.InverseLerp(ShakeMaxDistance, ShakeFullDistance, dist);

                        // A flash is not blast: same falloff, a fraction of the shake.
                        if (e.Slot == -3) strength *= FlashShakeScale;
                        AddShake(strength);
                        break;

                    case SimEventKind.ShotFired:
                        if (view < 0 || e.Actor != view) break;
                        NoteShot(sim, e);
                        break;

                    case SimEventKind.Death:
                        var local = _runner.LocalPlayer;
                        if (local == null || e.Target != local.Id) break;
                        if (KillcamDirector.IsReplaying) break; // a replayed death must not re-arm

                        // The kill can arrive while the body still reads alive: hold the killer
                        // until the death cam begins.
                        int killer = e.Actor >= 0 && e.Actor != e.Target ? e.Actor : -1;
                        if (local.Alive) _pendingKiller.Hear(killer);
                        else BeginDeathCam(local, _runner.Config, killer);
                        break;
                }
            }
        }

        // Picture only, never the sim: the drawn ease is primed from the previous recoil state
        // HERE, before Kick, and Apply eases from that primed value to the kicked pattern.
        private void NoteShot(Solrivio.Sim.Sim sim, SimEvent e)
        {
            _aimEase.Drawn(_prevRecoilPitch, _prevRecoilYaw, 0f, _tickDt, AimKickEaseSeconds,
                out float primedPitch, out float primedYaw);
            _aimEase.Kick(primedPitch, primedYaw, ShotAlpha(sim, e));
            ShotKick(sim, e);
        }

        // How far into this tick the shot fell, 0..1, when the config asks for sub-tick aim;
        // 0 otherwise.
        private static float ShotAlpha(Solrivio.Sim.Sim sim, SimEvent e)
        {
            if (sim == null || sim.Config == null || !sim.Config.SubTickAim || sim.Dt <= 0f) return 0f;
            if (e.Actor < 0 || e.Actor >= sim.Combatants.Count) return 0f;
            var shooter = sim.Combatants[e.Actor];
            if (shooter == null) return 0f;
            float now = sim.Time;
            float prev = now - sim.Dt;
            float last = shooter.LastShotTime;
            if (last <= prev || last >= now) return 0f;
            return Mathf.Clamp01((last - prev) / sim.Dt);
        }

        // The shot's own kick, scaled by the gun's cut and the ADS lerp.
        private void ShotKick(Solrivio.Sim.Sim sim, SimEvent e)
        {
            var cfg = _runner != null ? _runner.Config : sim?.Config;
            if (cfg == null || e.Actor < 0 || e.Actor >= sim.Combatants.Count) return;
            var shooter = sim.Combatants[e.Actor];
            var def = KickDefFor(cfg, shooter, e);
            FireShotKickInKit(def, shooter != null ? shooter.AdsBlend : 0f, KickKitFor(cfg, shooter, e));
        }

        public static int KickKitFor(GameConfig cfg, CombatantState shooter, SimEvent e)
        {
            if (cfg == null || shooter == null || e.Weapon < 0)
                return -1;
            int slot = e.Slot;
            if (slot >= 0 && slot < shooter.Loadout.Length && shooter.Loadout[slot] == e.Weapon)
                return shooter.Kit(cfg, slot);
            for (int i = 0; i < shooter.Loadout.Length; i++)
                if (shooter.Loadout[i] == e.Weapon)
                    return shooter.Kit(cfg, i);
            return -1;
        }

        // The def the shot was fired with: the event's slot first, then any slot holding this
        // gun, then Weapons[e.Weapon], then the current slot.
        public static WeaponDef KickDefFor(GameConfig cfg, CombatantState shooter, SimEvent e)
        {
            if (cfg == null)
                return null;
            if (shooter != null && e.Weapon >= 0)
            {
                int slot = e.Slot;
                if (slot >= 0 && slot < shooter.Loadout.Length && shooter.Loadout[slot] == e.Weapon)
                    return shooter.Def(cfg, slot);
                for (int i = 0; i < shooter.Loadout.Length; i++)
                    if (shooter.Loadout[i] == e.Weapon)
                        return shooter.Def(cfg, i);
            }
            if (cfg.Weapons != null && e.Weapon >= 0 && e.Weapon < cfg.Weapons.Length && cfg.Weapons[e.Weapon] != null)
                return cfg.Weapons[e.Weapon];
            return shooter == null ? null : shooter.Def(cfg, shooter.CurrentSlot);
        }

        private void FireShotKick(WeaponDef def, float ads)
        {
            FireShotKickInKit(def, ads, -1);
        }

        private void FireShotKickInKit(WeaponDef def, float ads, int kit)
        {
            float recoil = def != null && def.Recoil != null ? def.Recoil.At(0).Pitch : 0.6f;

            // The single dial over everything this method adds (CameraShakeScale).
            float shake = CameraFeel.ShakeScale(CameraShakeScale);

            float adsScale = Mathf.Lerp(1f, ShotKickAdsScale, ads);
            float sightOptic = CameraFeel.OpticAdsFeelScale(CrosshairLook.HasReflexOptic(def, kit),
                                                            ads, OpticAdsFeelScale);
            if (KickProfileFor(def, out var profile))
            {
                float scale = adsScale * shake * sightOptic * KickScaleFor(def);
                float pitch = CameraFeel.ProfileKickPitch(profile, recoil) * scale;
                float side = Mathf.Max(0f, profile.Side) * scale;
                float roll = Mathf.Max(0f, profile.Roll) * scale;
                float yaw = ((float)_kickRng.NextDouble() * 2f - 1f) * side;
                float tilt = ((float)_kickRng.NextDouble() * 2f - 1f) * roll;
                _kick.Fire(pitch, yaw, tilt, profile.RiseSeconds, profile.ReturnSeconds);

                // FOV punch: a field of view spike riding this same kick pulse.
                if (profile.FovPunchDegrees > 0f)
                    _fovPunch.Fire(profile.FovPunchDegrees * scale, 0f, 0f,
                        profile.RiseSeconds, profile.ReturnSeconds);

                // SMG buzz: re-arm the while-held window from THIS gun's fire rate, with its own
                // per-gun cut (BuzzScaleFor).
                if (profile.BuzzDegrees > 0f && profile.BuzzHz > 0f)
                {
                    _buzzDegrees = profile.BuzzDegrees * BuzzScaleFor(def);
                    _buzzHz = CameraFeel.BuzzHzFor(profile.BuzzHz, def.SecondsPerShot, BuzzCyclesPerShot);
                    _buzzShotTicks = 0;
                    _buzzWindowTicks = SmgBuzz.WindowTicks(def.SecondsPerShot, _tickDt);
                }
                return;
            }

            // No profile: the generic curve.
            float kickPitch = CameraFeel.ShotKickPitch(recoil, ads,
                ShotKickBaseDegrees, ShotKickPerRecoilDegree, ShotKickMinDegrees, ShotKickMaxDegrees,
                ShotKickAdsScale, shake) * sightOptic;
            float kickSide = ShotKickSideDegrees * adsScale * shake * sightOptic;
            float yawKick = ((float)_kickRng.NextDouble() * 2f - 1f) * kickSide;
            float rollKick = ((float)_kickRng.NextDouble() * 2f - 1f) * kickSide;
            _kick.Fire(kickPitch, yawKick, rollKick, ShotKickRiseSeconds, ShotKickReturnSeconds);
        }

        // A gun's profile by kick class (CameraFeel.KickClassOf). A def with no profile takes
        // the generic constants.
        public bool KickProfileFor(WeaponDef def, out KickProfile profile)
        {
            profile = default;
            if (def == null) return false;
            switch (CameraFeel.KickClassOf(def.Kind, def.Id))
            {
                case KickClass.Rifle: profile = KickRifle; break;
                case KickClass.Smg: profile = KickSmg; break;
                case KickClass.Pistol: profile = KickPistol; break;
                case KickClass.HandCannon: profile = KickHandCannon; break;
                case KickClass.Sniper: profile = KickSniper; break;
                case KickClass.Shotgun: profile = KickShotgun; break;
                default: return false;
            }
            return true;
        }

        // The pitch kick one shot puts on the picture, in degrees: the gun's class profile times
        // the ADS easing, the settings feel and optic dials and the per-gun cut; 0 for a gun
        // with no profile.
        public float ProfileKickDegrees(WeaponDef def, float ads, int kit)
        {
            if (!KickProfileFor(def, out var profile)) return 0f;
            float recoil = def.Recoil != null ? def.Recoil.At(0).Pitch : 0.6f;
            float scale = Mathf.Lerp(1f, ShotKickAdsScale, ads)
                          * CameraFeel.ShakeScale(CameraShakeScale)
                          * CameraFeel.OpticAdsFeelScale(
                              CrosshairLook.HasReflexOptic(def, kit), ads, OpticAdsFeelScale)
                          * KickScaleFor(def);
            return CameraFeel.ProfileKickPitch(profile, recoil) * scale;
        }

        // Turns the view away from the attacker's side. The strength rides the damage.
        private void DamageJolt(Solrivio.Sim.Sim sim, SimEvent e)
        {
            if (e.Target < 0 || e.Target >= sim.Combatants.Count) return;
            var target = sim.Combatants[e.Target];
            float side = 0f;
            if (target != null && e.Actor >= 0 && e.Actor != e.Target && e.Actor < sim.Combatants.Count)
            {
                var attacker = sim.Combatants[e.Actor];
                if (attacker != null)
                {
                    float dx = attacker.Position.X - target.Position.X;
                    float dz = attacker.Position.Z - target.Position.Z;
                    if (dx * dx + dz * dz > 1e-6f)
                        side = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg - _viewYaw;
                }
            }

            float strength = CameraFeel.DamageJoltStrength(e.Damage, DamageJoltFullDamage, DamageJoltMinScale)
                             * CameraFeel.ShakeScale(CameraShakeScale);
            CameraFeel.DamageJolt(side, strength, DamageJoltPitchDegrees, DamageJoltYawDegrees,
                                  DamageJoltRollDegrees, out float pitch, out float yaw, out float roll);
            _jolt.Fire(pitch, yaw, roll);
        }

        // Shake is a 0..1 strength, not a direction: several blasts in one frame just keep the
        // strongest, so two nearby frags never stack into a spin.
        public void AddShake(float strength)
        {
            strength = Mathf.Clamp01(strength);
            if (strength <= 0.001f) return;
            if (strength > _shake) _shake = strength;
        }

        // Called by the options menu when the slider moves. Clamped and saved; Apply reads it on
        // the next frame.
        public void SetHorizontalFov(float hfov)
        {
            HorizontalFov = Mathf.Clamp(hfov, MinFov, MaxFov);
            Prefs.SetFloat(FovPref, HorizontalFov);
        }

        public void BeginTick()
        {
            _prevEye = _currEye;
            _prevRecoilPitch = _currRecoilPitch;
            _prevRecoilYaw = _currRecoilYaw;
            _prevAds = _currAds;
            _prevYaw = _currYaw;
            _prevPitch = _currPitch;
            _prevStepOffset = _currStepOffset;
            _prevBob = _currBob;
            _prevCrouch = _currCrouch;

            _aimEase.NextTick();

            // Saturate rather than wrap: past the window nothing here reads the value again.
            if (_buzzShotTicks < (1 << 20)) _buzzShotTicks++;
        }

        public void EndTick(CombatantState s, GameConfig cfg)
        {
            if (_death.Active && s != null && s.Alive) EndDeathCam(s, cfg);
            s = FollowSubject(s, cfg);

            // The cadence-relative feel below reads the real step each tick.
            if (cfg != null && cfg.TickDt > 0f) _tickDt = cfg.TickDt;

            // Track the fire button as the body held it this tick, so the buzz knows whether a
            // gun is still running.
            _buzzFireHeld = s.Alive && s.LastHeld.HasFlag(Buttons.Fire);

            _currYaw = s.Yaw;
            _currPitch = s.Pitch;
            _currEye = SimConv.ToUnity(s.EyePosition(cfg));

            // The recoil pair advances with everything else on the tick boundary; the view kick
            // adds on top of it (neither the sim nor the snapshot sees it).
            _currRecoilPitch = s.RecoilPitch;
            _currRecoilYaw = s.RecoilYaw;

            // ADS blend rides the tick boundary, same rule.
            _currAds = s.AdsBlend;

            // Arm the landing dip the tick the body lands, scaled between the thresholds: a kerb
            // step barely registers, a container drop dips. Scaled by the shake dial too, so 0
            // turns it off with the other rocking motions.
            if (!_wasGrounded && s.Grounded && -_lastVy > LandingDipMinSpeed)
            {
                float impact = -_lastVy;
                _dip = LandingDipSeconds;
                _dipDepth = CameraFeel.LandingDip(impact, LandingDipMinSpeed, LandingDipFullSpeed,
                    LandingDipMinDepth, LandingDipMaxDepth) * CameraFeel.ShakeScale(CameraShakeScale);
                _dipTilt = CameraFeel.LandingDip(impact, LandingDipMinSpeed, LandingDipFullSpeed,
                    LandingTiltMinDegrees, LandingTiltMaxDegrees) * CameraFeel.ShakeScale(CameraShakeScale);
            }
            _currCrouch = s.CrouchBlend;

            // More than 5 m in one tick is a teleport or a respawn: snap rather than slide, and
            // restart the bob from level.
            float rise = _currEye.y - _prevEye.y;
            bool teleported = (_currEye - _prevEye).sqrMagnitude > 25f;

            // A fresh correction snaps the step instead of easing it.
            Vector3 correctionError = NetSession.CorrectionError;
            bool correctionChanged = correctionError != _stepCorrectionSeen;
            _stepCorrectionSeen = correctionError;

            if (teleported)
            {
                _prevEye = _currEye;
                _step.Reset();
                _stepDown.Reset();
                _prevStepOffset = _currStepOffset = 0f;
                _bob.Reset();
                _prevBob = _currBob = HeadBobPose.Zero;
                _prevCrouch = _currCrouch;
            }
            else
            {
                // A tick's rise beyond what velocity explains is a step-up or a mantle.
                float excess = CameraFeel.StepExcess(rise, _lastVy, s.Velocity.Y, cfg.TickDt);
                bool snap = !StepSmoothing || correctionChanged && !_following;
                _currStepOffset = CameraMotion.StepTick(ref _step, ref _stepDown, rise, excess,
                    _wasGrounded, s.Grounded, cfg.TickDt, StepSmoothSeconds,
                    CameraMotionTuning.StepDownSmoothSeconds, StepMinRise, StepSnapRise, snap);
            }

            _bob.Tick(SimMath.FlatLength(s.Velocity), s.Grounded, s.Sprinting, s.IsCrouched,
                cfg.TickDt, -_lastVy, s.OnLadder);
            _currBob = _bob.Pose(0f, CameraShakeScale);

            _wasGrounded = s.Grounded;
            _lastVy = s.Velocity.Y;
        }

        private void ResetFeel()
        {
            _step.Reset();
            _stepDown.Reset();
            _prevStepOffset = _currStepOffset = 0f;

            _bob.Reset();
            _prevBob = _currBob = HeadBobPose.Zero;

            // A still-running impulse must not flinch the freshly snapped view.
            _kick.Reset();
            _jolt.Reset();
            _dip = 0f;
            _dipTilt = 0f;
            _sprintBlend = 0f;
            ResetShotFeel();
        }

        private void ResetShotFeel()
        {
            _aimEase.Reset();
            _fovPunch.Reset();
            _buzz.Reset();
            _buzzShotTicks = 1 << 20;
            _buzzFireHeld = false;
        }

        public void Snap(CombatantState s, GameConfig cfg)
        {
            _currEye = _prevEye = SimConv.ToUnity(s.EyePosition(cfg));
            _currAds = _prevAds = s.AdsBlend;
            _currRecoilPitch = _prevRecoilPitch = 0f;
            _currRecoilYaw = _prevRecoilYaw = 0f;
            _shake = 0f;
            _shakePhase = 0f;

            // A snap is discontinuous by definition (a respawn, or the first frame a body exists),
            // so any blend in flight must not carry across it as a visible slide.
            _correctionStart = Vector3.zero;
            _correctionSeen = Vector3.zero;
            _correctionAge = 0f;
            CorrectionOffset = Vector3.zero;
            _stepCorrectionSeen = Vector3.zero;

            ResetFeel();

            // The crouch follows the eye straight rather than sliding.
            _currCrouch = _prevCrouch = s.CrouchBlend;
            _death.End();
            _pendingKiller.Clear();
            _following = false;
            _followId = -1;
        }

        // The body the camera draws from: the own body, or the one ViewTarget names while
        // spectating. A switch of subject snaps the view.
        private CombatantState FollowSubject(CombatantState local, GameConfig cfg)
        {
            if (!ViewTarget.HasOverride && !_following) return local; // the common case: own body
            var runner = _runner != null ? _runner : GameRunner.Instance;
            var subject = ViewTarget.Resolve(runner);
            if (subject == null) subject = local;
            if (subject == null) return null;
            bool following = subject != local;
            if (following == _following)
            {
                if (!following || subject.Id == _followId) return subject;
            }
            _following = following;
            _followId = following ? subject.Id : -1;
            SnapView(subject, cfg);
            return subject;
        }

        // A subject switch is discontinuous: the same hard re-basing as Snap, eyes snap, every
        // eased layer resets.
        private void SnapView(CombatantState s, GameConfig cfg)
        {
            _currEye = _prevEye = SimConv.ToUnity(s.EyePosition(cfg));
            _currAds = _prevAds = s.AdsBlend;
            _currRecoilPitch = _prevRecoilPitch = s.RecoilPitch;
            _currRecoilYaw = _prevRecoilYaw = s.RecoilYaw;
            _currYaw = _prevYaw = s.Yaw; // the drawn yaw must not inherit the last subject's
            _currPitch = _prevPitch = s.Pitch;
            ResetFeel();
            _currCrouch = _prevCrouch = s.CrouchBlend;
            _wasGrounded = s.Grounded;
            _lastVy = s.Velocity.Y;
        }

        // Draws this frame: the eye lerped between ticks plus the feel layers, the rotation with
        // the kick, shake and jolt, the field of view, and the ADS sensitivity for the input.
        public void Apply(float alpha, float lookYaw, float lookPitch, GameConfig cfg, CombatantState me,
            PlayerCommandSource input)
        {
            var body = me;
            if (ViewTarget.HasOverride || _following)
            {
                body = FollowSubject(me, cfg);
                if (_following)
                {
                    lookYaw = Mathf.LerpAngle(_prevYaw, _currYaw, alpha);
                    lookPitch = Mathf.LerpAngle(_prevPitch, _currPitch, alpha);
                }
            }

            var def = body != null ? body.Def(cfg, body.CurrentSlot) : null;
            int kit = body != null ? body.Kit(cfg, body.CurrentSlot) : -1;
            bool reflex = CrosshairLook.HasReflexOptic(def, kit);
            SightKind sight = _eyesSight.For(cfg, body, IsOwnBody(body, me));
            bool scoped = SightDefs.Scoped(def, sight);
            float zoom = SightDefs.AdsFovScale(def, kit, sight, HorizontalFov, cfg);

            // The sensitivity follows the player's own gun, even while the picture shows another.
            var ownDef = body == me ? def : me != null ? me.Def(cfg, me.CurrentSlot) : null;
            float ownZoom = body == me
                ? zoom
                : SightDefs.AdsFovScale(ownDef, me != null ? me.Kit(cfg, me.CurrentSlot) : -1,
                    _ownSight.For(cfg, me, true), HorizontalFov, cfg);
            float zoomSens = ownDef != null && ownDef.ZoomSensitivityScale > 0f ? ownDef.ZoomSensitivityScale : 1f;

            float recoilPitch = Mathf.Lerp(_prevRecoilPitch, _currRecoilPitch, alpha);
            float recoilYaw = Mathf.Lerp(_prevRecoilYaw, _currRecoilYaw, alpha);
            _aimEase.Drawn(recoilPitch, recoilYaw, alpha, _tickDt, AimKickEaseSeconds,
                out recoilPitch, out recoilYaw);
            float ads = Mathf.Lerp(_prevAds, _currAds, alpha);
            float dt = FrameClock.Delta;
            Vector3 eye = Vector3.Lerp(_prevEye, _currEye, alpha);

            bool dead = DeathCamFrame(me, cfg, dt, ref lookYaw, ref lookPitch, ref eye);
            if (dead)
            {
                recoilPitch = recoilYaw = 0f;
                ads = 0f;
            }
            else
            {
                _drawnYaw = lookYaw + recoilYaw;
                _drawnPitch = Mathf.Clamp(lookPitch + recoilPitch, -cfg.MaxPitch, cfg.MaxPitch);
            }
            _viewYaw = lookYaw;

            if (!dead) eye.y += Mathf.Lerp(_prevStepOffset, _currStepOffset, alpha);

            // Crouch height and head bob; the bob fades out as the gun comes up.
            float bobRoll = 0f;
            if (!dead)
            {
                eye.y += CameraMotion.CrouchEyeOffset(Mathf.Lerp(_prevCrouch, _currCrouch, alpha),
                    cfg.StandEye, cfg.CrouchEye);
                HeadBobPose bob = HeadBobPose.Lerp(_prevBob, _currBob, alpha);
                float hipShare = 1f - CameraFeel.SmoothStep01(ads);
                eye += bob.WorldOffset(lookYaw) * hipShare;
                bobRoll = bob.RollDegrees * hipShare;
            }

            float feelSteady = CameraFeel.AimedSteadiness(reflex, scoped, ads, OpticAdsFeelScale, ScopeAdsFeelScale);
            float shakeSteady = CameraFeel.AimedSteadiness(reflex, scoped, ads, OpticAdsShakeScale, ScopeAdsFeelScale);

            float landTilt = 0f;
            if (_dip > 0f && !dead)
            {
                float curve = CameraFeel.DipCurve(_dip, LandingDipSeconds);
                eye.y -= _dipDepth * curve;
                landTilt = _dipTilt * curve * feelSteady;
                _dip -= dt;
            }

            Vector3 correction = UpdateCorrection(FrameClock.Delta);
            if (_following | dead)
            {
                correction = Vector3.zero;
                CorrectionOffset = Vector3.zero;
            }
            transform.position = eye + correction;

            AimRotation = SimConv.Look(lookYaw + recoilYaw,
                Mathf.Clamp(lookPitch + recoilPitch, -cfg.MaxPitch, cfg.MaxPitch));
            bool buzzing = !dead && _buzzFireHeld && _buzzShotTicks <= _buzzWindowTicks;
            float buzzScale = Mathf.Lerp(1f, ShotKickAdsScale, ads)
                              * CameraFeel.ShakeScale(CameraShakeScale)
                              * CameraFeel.OpticAdsFeelScale(reflex, ads, OpticAdsFeelScale);
            Quaternion rotation = AimRotation * ShakeRotation(shakeSteady)
                                  * FeelRotation(dt, landTilt, shakeSteady, buzzing, buzzScale);
            transform.rotation = bobRoll != 0f ? rotation * Quaternion.Euler(0f, 0f, bobRoll) : rotation;

            // Sprint widening; on the way out never slower than the gun's SprintOut.
            bool sprinting = SprintFov && body != null && body.Alive && body.Sprinting;
            float sprintSeconds = sprinting
                ? SprintFovSeconds
                : CameraFeel.SprintFovOutSeconds(SprintFovSeconds, def != null ? def.SprintOut : 0f);
            _sprintBlend = CameraFeel.EaseToward(_sprintBlend, sprinting ? 1f : 0f, sprintSeconds, dt);
            float sprintAdd = CameraFeel.SprintFovAdd(_sprintBlend, SprintFovDegrees);

            float aspect = ResolveAspect(Cam.aspect, _lastGoodAspect);
            _lastGoodAspect = aspect;
            float referenceAspect = FovReferenceAspect(aspect);
            BaseVerticalFov = UnityEngine.Camera.HorizontalToVerticalFieldOfView(HorizontalFov, referenceAspect);
            float horizontal = Mathf.Min(170f,
                (HorizontalFov + sprintAdd) * Mathf.Lerp(1f, zoom, CameraFeel.SmoothStep01(ads))
                + Mathf.Max(0f, _fovPunch.Pitch));
            CurrentVerticalFov = UnityEngine.Camera.HorizontalToVerticalFieldOfView(horizontal, referenceAspect);
            Cam.fieldOfView = CurrentVerticalFov;

            // The sensitivity match is measured on the 16:9 picture, whatever the screen.
            float hipVertical = UnityEngine.Camera.HorizontalToVerticalFieldOfView(HorizontalFov, WideAspect);
            float adsVertical = UnityEngine.Camera.HorizontalToVerticalFieldOfView(HorizontalFov * ownZoom, WideAspect);
            input.AdsSensitivityScale = CameraFeel.AdsSensitivityScale(adsVertical, hipVertical, AdsSensCoefficient) * zoomSens;
            input.AdsAimBlend = CameraFeel.SmoothStep01(ads);
        }

        // Screens wider than 16:9 keep the 16:9 vertical field of view and see more at the sides.
        public static float FovReferenceAspect(float aspect)
        {
            return aspect > WideAspect ? WideAspect : aspect;
        }

        public static float AdsZoomScaleFor(GameConfig cfg, CombatantState body, bool own, float horizontalFov)
        {
            if (cfg == null) return 1f;
            if (body == null) return cfg.AdsFovScale;
            int slot = body.CurrentSlot;
            return SightDefs.AdsFovScale(body.Def(cfg, slot), body.Kit(cfg, slot),
                SightLook.For(cfg, body, slot, own), horizontalFov, cfg);
        }

        private bool IsOwnBody(CombatantState body, CombatantState me)
        {
            if (body == null) return false;
            if (body == me) return true;
            return _runner != null && SightLook.IsOwn(_runner, body);
        }

        // A minimised or resizing window can report a zero or infinite aspect: keep the last good one.
        public static float ResolveAspect(float aspect, float lastGood)
        {
            if (!(aspect > 0.01f) || float.IsInfinity(aspect)) return lastGood;
            return aspect;
        }

        private void BeginDeathCam(CombatantState local, GameConfig cfg, int killer)
        {
            if (!DeathCam || local == null || cfg == null) return;
            if (_death.Active)
            {
                _death.SetKiller(killer);
                return;
            }
            float yaw = _following ? local.Yaw : _drawnYaw;
            float pitch = _following ? local.Pitch : _drawnPitch;
            _deathEye = SimConv.ToUnity(local.EyePosition(cfg));
            _death.Begin(yaw, pitch, killer);
            _kick.Reset();
            _jolt.Reset();
            ResetShotFeel();
            _dip = 0f;
            _dipTilt = 0f;
        }

        private void EndDeathCam(CombatantState me, GameConfig cfg)
        {
            _death.End();
            if (me != null && cfg != null && !_following) SnapView(me, cfg);
        }

        // True while the death cam owns the view this frame; then it sets the look and the eye.
        private bool DeathCamFrame(CombatantState me, GameConfig cfg, float dt,
            ref float lookYaw, ref float lookPitch, ref Vector3 eye)
        {
            bool wasAlive = _localWasAlive;
            _localWasAlive = me != null && me.Alive;

            if (KillcamDirector.IsReplaying)
            {
                if (_death.Active) _death.End();
                _pendingKiller.Clear();
                return false;
            }
            if (me == null)
            {
                _death.End();
                _pendingKiller.Clear();
                return false;
            }
            if (me.Alive)
            {
                if (_death.Active) EndDeathCam(me, cfg);
                _pendingKiller.Tick(dt, cfg != null ? cfg.RespawnDelay : 2.5f);
                return false;
            }
            if (!_death.Active)
            {
                // Only a death seen happening starts the cam.
                if (!wasAlive || !me.Present) return false;
                BeginDeathCam(me, cfg, _pendingKiller.Take(me.LastAttackerId != me.Id ? me.LastAttackerId : -1));
                if (!_death.Active) return false;
            }
            if (_following) return false;

            _death.Tick(dt, DeathCamDropMetres, DeathCamDropSeconds);
            Vector3 deadEye = _deathEye + new Vector3(0f, _death.Drop, 0f);
            float yaw = 0f;
            float pitch = 0f;
            bool seesKiller = KillerEye(_death.KillerId, cfg, out Vector3 killerEye)
                              && DeathCamMotion.LookAngles(killerEye.x - deadEye.x, killerEye.y - deadEye.y,
                                  killerEye.z - deadEye.z, out yaw, out pitch);
            _death.Aim(seesKiller, yaw, Mathf.Clamp(pitch, -cfg.MaxPitch, cfg.MaxPitch), DeathCamTurnSeconds);
            lookYaw = _death.Yaw;
            lookPitch = _death.Pitch;
            eye = deadEye;
            return true;
        }

        // The killer's drawn eye, from his view when there is one; false while he is dead or gone.
        private bool KillerEye(int id, GameConfig cfg, out Vector3 eye)
        {
            eye = Vector3.zero;
            var runner = _runner != null ? _runner : GameRunner.Instance;
            if (runner == null || !ViewTarget.Exists(runner.Sim, id)) return false;
            var killer = runner.Sim.Combatants[id];
            if (!killer.Alive) return false;
            var views = runner.Views;
            if (views != null && id < views.Count && views[id] != null)
                eye = views[id].transform.position + new Vector3(0f, killer.EyeHeight(cfg), 0f);
            else
                eye = SimConv.ToUnity(killer.EyePosition(cfg));
            return true;
        }

        // Blends a fresh prediction correction out over CorrectionBlendSeconds instead of
        // showing it as a jump; past a metre it is shown at once.
        private Vector3 UpdateCorrection(float dt)
        {
            Vector3 error = NetSession.CorrectionError;
            if (error != _correctionSeen)
            {
                _correctionSeen = error;
                _correctionAge = 0f;
                _correctionStart = error.magnitude > 1f ? Vector3.zero : error;
            }
            if (_correctionStart == Vector3.zero)
            {
                CorrectionOffset = Vector3.zero;
                return Vector3.zero;
            }
            _correctionAge += dt;
            float t = Mathf.Clamp01(_correctionAge / CorrectionBlendSeconds);
            CorrectionOffset = _correctionStart * (1f - t);
            if (t >= 1f) _correctionStart = Vector3.zero;
            return CorrectionOffset;
        }

        private Quaternion ShakeRotation(float opticScale)
        {
            if (_shake <= 0f) return Quaternion.identity;
            float dt = FrameClock.Delta;
            _shakePhase += dt;
            _shake -= dt / Mathf.Max(0.01f, ShakeSeconds);
            if (_shake <= 0f)
            {
                _shake = 0f;
                _shakePhase = 0f;
                return Quaternion.identity;
            }
            float amount = _shake * _shake * CameraFeel.ShakeScale(CameraShakeScale) * opticScale;
            if (amount <= 0f) return Quaternion.identity;
            float phase = _shakePhase * ShakeFrequency * 2f * Mathf.PI;
            float pitch = Mathf.Sin(phase) * ShakeDegrees * amount;
            float yaw = Mathf.Sin(phase * 1.37f + 1.1f) * ShakeDegrees * amount;
            float roll = Mathf.Sin(phase * 0.83f + 2.3f) * ShakeRollDegrees * amount;
            return Quaternion.Euler(pitch, yaw, roll);
        }

        // The shot kick, the damage jolt, the SMG buzz and the landing tilt, advanced by this frame.
        private Quaternion FeelRotation(float dt, float landTiltDown, float joltScale, bool buzzing, float buzzScale)
        {
            _kick.Advance(dt);
            _fovPunch.Advance(dt);
            _jolt.Advance(dt, DamageJoltRiseSeconds, DamageJoltReturnSeconds);
            _buzz.Advance(buzzing, dt, BuzzFadeSeconds);
            _buzz.Sample(_buzzDegrees * buzzScale, _buzzHz, out float buzzPitch, out float buzzYaw);
            float pitch = _kick.Pitch + _jolt.Pitch * joltScale + buzzPitch;
            float yaw = _kick.Yaw + _jolt.Yaw * joltScale + buzzYaw;
            float roll = _kick.Roll + _jolt.Roll * joltScale;
            if (pitch == 0f && yaw == 0f && roll == 0f && landTiltDown == 0f) return Quaternion.identity;
            return Quaternion.Euler(-pitch + landTiltDown, yaw, roll);
        }
    }
}
