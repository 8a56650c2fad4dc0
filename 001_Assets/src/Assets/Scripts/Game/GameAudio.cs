using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Sim events routed to sound through the mixer, plus the flash muffle, the low-health
    /// heartbeat, the ambience duck and the map reverb.
    ///
    /// The ears belong to the watched body: while a view override is set (spectating or a killer
    /// cam replay) gunshots, hits and stingers are heard from that body instead of your own.
    /// </summary>
    public sealed class GameAudio : MonoBehaviour
    {
        public static GameAudio Instance { get; private set; }

        public const float DefaultWhizRadius = 2.5f;
        public const float DefaultOwnThumpDb = -10f;
        public const float DefaultHeartbeatBelowHealth = 30f;
        public const float DefaultHeartbeatMinLevel = 0.45f;
        public const float DefaultHeartbeatVolume = 1f;
        public const float DefaultHeartbeatPitchAtZero = 1.3f;
        public const float DefaultHeartbeatFadeSeconds = 0.3f;

        [Header("Flashbang")]
        [Tooltip("Loudness of the ringing at full blindness, linear.")]
        [Range(0f, 1f)] public float RingVolume = 0.55f;

        [Tooltip("How far everything else is pulled down at full blindness. " +
                 "0.7 means a fully flashed player hears the world at 30 %.")]
        [Range(0f, 1f)] public float FlashDuckAmount = 0.7f;

        [Header("Footsteps")]
        [Tooltip("Own vs enemy levels and the enemy distance curve. See FootstepMix for the " +
                 "shape and each field's range.")]
        public FootstepMix Footsteps = FootstepMix.Default;

        [Header("Own gun weight")]
        [Tooltip("Layer a synthesised low thump under the viewed body's own shots. It is what " +
                 "gives a shot weight in the browser, which has no reverb and no filters.")]
        public bool OwnThumpEnabled = true;

        [Tooltip("dB of the thump relative to its row (0 dB on the own-gun bus). -10 since " +
                 "2026-10-05: a short 78 Hz knock that weighs a third of a report in the limiter, " +
                 "not a 56 Hz boom at -4 that weighed 0.63 and vanished on laptop speakers " +
                 "(sound-design.md SD-1/SD-2). Range -18..0.")]
        [Range(-18f, 0f)] public float OwnThumpDb = DefaultOwnThumpDb;

        [Header("Low-health heartbeat")]
        [Tooltip("Below this much health the heartbeat and breath play; at or above it they stop. " +
                 "30 is the same line the old red pulse used. Range 10..60.")]
        [Range(10f, 60f)] public float HeartbeatBelowHealth = DefaultHeartbeatBelowHealth;

        [Tooltip("Level (0..1 of the loop's full gain) just under the threshold; it rises to 1 at " +
                 "0 HP. Starting well above 0 makes the moment you cross the line audible. Range 0..1.")]
        [Range(0f, 1f)] public float HeartbeatMinLevel = DefaultHeartbeatMinLevel;

        [Tooltip("Overall heartbeat volume, linear, on top of its row (-8 dB Ui bus + -10 dB trim " +
                 "= -18 dB at full, under the -10 dB hit tick). The design says quiet. Range 0..1.")]
        [Range(0f, 1f)] public float HeartbeatVolume = DefaultHeartbeatVolume;

        [Tooltip("Playback rate at 0 HP (1 = 75 bpm at the threshold): the heart quickens as health " +
                 "falls. Range 1..1.6.")]
        [Range(1f, 1.6f)] public float HeartbeatPitchAtZero = DefaultHeartbeatPitchAtZero;

        [Tooltip("Seconds to fade in, and to fade out once health climbs back over the line. Death " +
                 "cuts it at once. Range 0.05..1.")]
        [Range(0.05f, 1f)] public float HeartbeatFadeSeconds = DefaultHeartbeatFadeSeconds;

        private const float SpeedOfSound = 343f;
        private const int HitPriorityBody = 1;
        private const int HitPriorityHead = 2;
        private const float FlashCueDb = -4f;
        private const float FlashCuePitch = 1.4f;

        /// <summary>
        /// Gun volume by distance: below CloseGunDistance a remote gunshot is purely the close
        /// recording, above FarGunDistance purely the distant one, and the between is a crossfade
        /// of the two. Both thresholds scale down under suppression.
        /// </summary>
        [Tooltip("Below this a remote gun is purely its close recording.")]
        public float CloseGunDistance = 15f;

        [Tooltip("Above this it is purely the distant one. Between the two they crossfade.")]
        public float FarGunDistance = 40f;

        /// <summary>Past this a gunshot is not worth a voice.</summary>
        [Tooltip("Past this a gunshot is not worth a voice.")]
        public float GunAudibleDistance = 120f;

        /// <summary>How close a shot has to pass for the crack of it to register.</summary>
        [Tooltip("How close a shot has to pass for the crack of it to register. 2.5 m since " +
                 "2026-10-05 (sound-design.md SD-2; was 2).")]
        public float WhizRadius = DefaultWhizRadius;

        /// <summary>Inside this a frag is played flat, like the one in your own hand.</summary>
        [Tooltip("Metres inside which a frag is played flat, in your chest, instead of out in the " +
                 "world.")]
        public float FragNearDistance = 12f;

        /// <summary>Past this a blast is not worth a voice at all.</summary>
        [Tooltip("Metres past which a blast is not worth a voice at all.")]
        public float FragAudibleDistance = 70f;

        [Tooltip("Somebody else's reload, swap or dry click is not worth hearing further away than " +
                 "this.")]
        public float MechanicalAudibleDistance = 25f;

        [Tooltip("Past this, a bullet landing is not worth a voice.")]
        public float ImpactAudibleDistance = 45f;

        /// <summary>
        /// Impact speed (m/s) at which a grenade bounce is at its loudest and brightest. Below it
        /// the tink is quieter and duller.
        /// </summary>
        [Tooltip("Impact speed (m/s) at which a grenade bounce is at its loudest and brightest.")]
        public float BounceReferenceSpeed = 8f;

        private HitJitter _tickJitter = new HitJitter(0x7A11C0DEu);
        private HitJitter _damageJitter = new HitJitter(0x0DA3A6E5u);
        private HitSprayState _spray;
        private DamageCueState _damageCue;
        private RateGate _ownTailGate;
        /// <summary>One gate per actor for the remote tail, so every gun keeps its own spacing.</summary>
        private readonly List<RateGate> _remoteTailGates = new List<RateGate>();
        /// <summary>Confirm time of the last kill, so the callout never overlaps its own impact.</summary>
        private double _lastKillConfirmDsp = -1d;
        private bool _wasReplaying;
        /// <summary>Stingers earned this tick, played together after the tick's hit plan.</summary>
        private readonly List<StreakCue> _earnedThisTick = new List<StreakCue>();
        /// <summary>One footstep emitter and one reload emitter per body slot.</summary>
        private readonly List<FootstepEmitter> _feet = new List<FootstepEmitter>();
        private readonly List<ReloadCueEmitter> _reloads = new List<ReloadCueEmitter>();

        private SoundBank _bank;
        private SoundMixer _mixer;
        private Ambience _ambience;
        /// <summary>The ambience bed's duck state.</summary>
        private AmbienceDuckState _duckState;

        // Per-tick impact accumulators, so a burst on one victim merges into one sound.
        private readonly int[] _impactTarget = new int[MaxImpactsPerTick];
        private readonly Vector3[] _impactPoint = new Vector3[MaxImpactsPerTick];
        private readonly bool[] _impactHead = new bool[MaxImpactsPerTick];
        private int _impactCount;
        private const int MaxImpactsPerTick = 12;

        // Pending mechanical cycle cues after a shot, one per actor.
        private readonly List<PendingCycle> _cycles = new List<PendingCycle>();

        // Loops. _ring plays the flashbang ringing; _heart plays the low-health heartbeat.
        private LoopVoice _ring;
        private LoopVoice _heart;
        private float _heartLevel;

        private int _localId = -1;

        /// <summary>
        /// The combatant whose ears this is: the one you are watching while a view override is
        /// set, your own otherwise. Refreshed every tick and frame.
        /// </summary>
        private int _earsId = -1;
        /// <summary>True on WebGL.</summary>
        private bool _web;

        /// <summary>
        /// The body the pin-pull baseline belongs to. A new body rebases the baseline, so a body
        /// that is already cooking does not fire a pin from nowhere.
        /// </summary>
        private int _pinBodyId = -1;
        private bool _wasCooking;
        private readonly CookTickClock _cookTicks = new CookTickClock();

        /// <summary>The flash muffle cutoff handed to the mixer each frame.</summary>
        private float _muffleHz = 22000f;

        private GameRunner _runner;
        private GameConfig _config;
        private Sim.Sim _sim;
        private Transform _listener;
        /// <summary>Sim tick the footstep emitters last advanced to.</summary>
        private int _footTick;
        private bool _ready;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += runner =>
            {
                if (runner.GetComponent<GameAudio>() == null)
                    runner.gameObject.AddComponent<GameAudio>();
            };
        }

        internal static float CycleDelay(WeaponDef def)
            => Mathf.Max(0.08f, def != null ? Mathf.Min(CycleStrokeSeconds, def.SecondsPerShot * 0.8f) : CycleStrokeSeconds) * 0.5f;

        internal const float CycleStrokeSeconds = 0.45f;

        private void Start()
        {
            _runner = GameRunner.Instance;
            if (_runner == null)
                return;

            Instance = this;

            _web = Application.platform == RuntimePlatform.WebGLPlayer;
            _config = _runner.Config;
            _sim = _runner.Sim;
            _footTick = _sim.Tick;

            RefreshLocalId();
            _listener = _runner.PlayerCamera != null ? _runner.PlayerCamera.transform : transform;

            _bank = SoundBank.Shared;
            _mixer = new SoundMixer(transform);

            _ring = _mixer.CreateLoop(SoundId.FlashRing, _bank.At(SoundId.FlashRing, 0), false);

            _ambience = new Ambience(_mixer, _bank, _runner.MapName);
            BuildReverbZone();

            // One emitter per body slot, so every body keeps its own step and reload state.
            for (int i = 0; i < _sim.Combatants.Count; i++)
            {
                _feet.Add(new FootstepEmitter());
                _reloads.Add(new ReloadCueEmitter());
            }
            _statsHook = StatsLine;
            BenchRunner.ExtraStats.Add(_statsHook);
            _ready = true;
            _runner.OnTick += OnTick;
            HudFeedback.LowAmmoCue -= OnLowAmmoCue;
            HudFeedback.LowAmmoCue += OnLowAmmoCue;
        }

        private string StatsLine()
        {
            if (_mixer == null)
                return "audio not started";
            return _mixer.StatsLine(_bank);
        }

        private void OnDestroy()
        {
            HudFeedback.LowAmmoCue -= OnLowAmmoCue;
            if (_runner != null)
                _runner.OnTick -= OnTick;
            if (_statsHook != null)
                BenchRunner.ExtraStats.Remove(_statsHook);
            _statsHook = null;
            if (Instance == this)
                Instance = null;
        }
        private System.Func<string> _statsHook;

        /// <summary>
        /// One reverb zone spanning the map, sized from its bounds. Not built on web or on the
        /// range.
        /// </summary>
        private void BuildReverbZone()
        {
            if (_web || _runner.IsRange)
                return;
            GameObject zone = new GameObject("Map Reverb");
            zone.transform.SetParent(transform, false);
            MapLayout map = _sim.Map;
            Vector3 center = (SimConv.ToUnity(map.BoundsMin) + SimConv.ToUnity(map.BoundsMax)) * 0.5f;
            float extent = Mathf.Max(30f, Vector3.Distance(SimConv.ToUnity(map.BoundsMin),
                                                           SimConv.ToUnity(map.BoundsMax)) * 0.5f);
            zone.transform.position = center;
            AudioReverbZone rz = zone.AddComponent<AudioReverbZone>();
            ConfigureReverb(rz, _runner.MapName);
            rz.minDistance = extent * 0.2f;
            rz.maxDistance = extent * 1.6f;
        }

        /// <summary>
        /// One room texture per map: Rust takes the quarry preset, Nuketown a custom short slap
        /// into a dampened tail, every other map the city preset.
        /// </summary>
        public static void ConfigureReverb(AudioReverbZone zone, string mapName)
        {
            if (mapName == "Rust")
            {
                zone.reverbPreset = AudioReverbPreset.Quarry;
                return;
            }
            if (mapName == "Nuketown")
            {
                zone.reverbPreset = AudioReverbPreset.User;
                zone.room = NuketownReverb.Room;
                zone.roomHF = NuketownReverb.RoomHF;
                zone.decayTime = NuketownReverb.DecayTime;
                zone.decayHFRatio = NuketownReverb.DecayHFRatio;
                zone.reflections = NuketownReverb.Reflections;
                zone.reflectionsDelay = NuketownReverb.ReflectionsDelay;
                zone.reverb = NuketownReverb.Reverb;
                zone.reverbDelay = NuketownReverb.ReverbDelay;
                zone.diffusion = NuketownReverb.Diffusion;
                zone.density = NuketownReverb.Density;
                return;
            }
            zone.reverbPreset = AudioReverbPreset.City;
        }

        // The custom Nuketown reverb values.
        public static class NuketownReverb
        {
            public const int Room = -1000;
            public const int RoomHF = -1400;
            public const float DecayTime = 0.75f;
            public const float DecayHFRatio = 0.6f;
            public const int Reflections = -1500;
            public const float ReflectionsDelay = 0.035f;
            public const int Reverb = -2600;
            public const float ReverbDelay = 0.02f;
            public const float Diffusion = 40f;
            public const float Density = 60f;
        }

        // Whose ears these are: the view target while an override is set, otherwise the local
        // player. Resolved every call, not cached at Start.
        private Sim.CombatantState EarsCombatant()
        {
            if (_runner == null)
                return null;
            if (!ViewTarget.HasOverride)
                return _runner.LocalPlayer;
            return ViewTarget.Resolve(_runner);
        }

        private void RefreshLocalId()
        {
            if (_runner != null && _runner.LocalPlayer != null)
                _localId = _runner.LocalPlayer.Id;
            _earsId = ViewTarget.HasOverride && _runner != null
                ? ViewTarget.ResolveId(_runner.Sim, _localId) : _localId;
        }

        private void OnTick(Sim.Sim sim)
        {
            if (!_ready)
                return;

            RefreshLocalId();

            int selfImpact = 0;
            bool teammateImpact = false;
            bool damageOnEars = false;
            float damageInTick = 0f;
            bool killOnEars = false;

            _impactCount = 0;
            _earnedThisTick.Clear();

            // Whose hits, damage and stingers are heard: the watched body's during a killer cam,
            // your own otherwise.
            int me = KillcamDirector.IsReplaying ? _earsId : _localId;

            // Entering or leaving a replay drops the strike cues already claimed.
            if (GunshotRules.ReplayEdge(ref _wasReplaying, KillcamDirector.IsReplaying))
                _strikeSounds.Clear();

            var rs = sim.Events.Items;
            for (int k = 0; k < sim.Events.Count; k++)
            {
                var e = rs[k];
                switch (e.Kind)
                {
                    case SimEventKind.ShotFired:
                        OnShotFired(sim, e);
                        if (e.Actor == me)
                            killOnEars = true;          // this tick had a shot in it, maybe a miss
                        break;

                    case SimEventKind.Hit:
                        // A hit only makes a noise from inside somebody else's head.
                        if (e.Actor == me && e.Target != me && !e.Protected && !IsTeammate(sim, me, e.Target))
                        {
                            int p = e.Headshot ? HitPriorityHead : HitPriorityBody;
                            if (p > selfImpact) selfImpact = p;
                        }
                        if (e.Target == me && !e.Protected)
                        {
                            damageOnEars = true;
                            damageInTick += Mathf.Max(0f, e.Damage);
                        }
                        if (HitAudioRules.MakesFleshThump(in e, _earsId))
                            NoteBodyImpact(e);
                        break;

                    case SimEventKind.Death:
                        if (e.Actor == me && e.Target != me && !IsTeammate(sim, me, e.Target))
                            teammateImpact = true;
                        break;

                    case SimEventKind.MeleeSwing:
                        PlayForActor(sim, e.Actor, SoundId.KnifeSwing, 0f, MechanicalAudibleDistance);
                        break;

                    case SimEventKind.WeaponSwapped:
                        PlayForActor(sim, e.Actor, SoundId.WeaponSwap, 0f, MechanicalAudibleDistance,
                                     GunshotRules.SwapPitch(KindOf(sim, e)));
                        break;

                    case SimEventKind.DryFire:
                        PlayForActor(sim, e.Actor, SoundId.DryFire, 0f, MechanicalAudibleDistance,
                                     GunshotRules.DryFirePitch(KindOf(sim, e)));
                        break;

                    case SimEventKind.GrenadeThrown:
                        PlayForActor(sim, e.Actor, SoundId.NadeThrow, 0f, MechanicalAudibleDistance * 1.5f);
                        break;

                    case SimEventKind.GrenadeBounced:
                        OnGrenadeBounced(sim, e);
                        break;

                    case SimEventKind.GrenadeExploded:
                        OnGrenadeExploded(e);
                        break;

                    case SimEventKind.Flashed:
                        if (!GrenadeCues.IsFlashCue(in e, me, sim.Combatants))
                            break;
                        PlayFlashCue();
                        break;

                    case SimEventKind.TagCollected:
                        SoundId tagCue;
                        if (!TagCueFor(in e, me, out tagCue)) break;
                        _mixer.PlayFlat(tagCue, _bank.Pick(tagCue), 0f, 1f, 0, -1, false);
                        break;

                    case SimEventKind.StreakEarned:
                        StreakCue earned = StreakAudio.CueFor(in e, me, IsTeammate(sim, me, e.Actor));
                        if (!earned.Play)
                            break;
                        _earnedThisTick.Add(earned);
                        break;

                    case SimEventKind.StreakCalled:
                    case SimEventKind.UavSweep:
                        OnStreakEvent(sim, e, me);
                        break;

                    case SimEventKind.StrikeImpact:
                        OnStrikeImpact(e);
                        break;
                }
            }

            UpdateStrikeSounds(sim);
            OnPolishEvents(sim, me);
            UpdateReloads(sim);
            UpdateCycles(sim);
            PlayBodyImpacts();

            double now = AudioSettings.dspTime;
            PlayHits(HitAudioRules.Plan(selfImpact, teammateImpact, ref _spray, now),
                     HitAudioRules.TickStartDsp(now, killOnEars), now);

            if (damageOnEars)
                PlayDamageCue(damageInTick, now);

            // After the tick's own plan, so a stinger starts after a kill confirm in the same tick.
            PlayEarnedStingers(now);
        }

        /// <summary>
        /// Plays the stingers earned this tick, all starting at the shared callout time after the
        /// last kill confirm.
        /// </summary>
        private void PlayEarnedStingers(double now)
        {
            if (_earnedThisTick.Count == 0) return;
            double when = HitAudioRules.CalloutStartDsp(now, _lastKillConfirmDsp);
            for (int i = 0; i < _earnedThisTick.Count; i++)
            {
                var cue = _earnedThisTick[i];
                _mixer.PlayFlat(cue.Id, _bank.Pick(cue.Id), cue.ExtraDb,
                                cue.Pitch, when, -1, false);
            }
            _earnedThisTick.Clear();
        }

        private void OnPolishEvents(Sim.Sim sim, int cueId)
        {
            var rs = sim.Events.Items;
            for (int k = 0; k < sim.Events.Count; k++)
            {
                var e = rs[k];
                switch (e.Kind)
                {
                    case SimEventKind.WeaponPickedUp:
                        SoundId pickupCue;
                        if (!GunshotRules.PickupCueFor(in e, sim.Drops, out pickupCue)) break;
                        PlayForActor(sim, e.Actor, pickupCue, 0f, GunshotTuning.PickupAudibleMeters);
                        break;

                    case SimEventKind.Death:
                        OnWeaponDropped(sim, e);
                        break;

                    case SimEventKind.StreakRefused:
                        SoundId refusalCue;
                        if (!GunshotRules.RefusalCueFor(in e, cueId, out refusalCue)) break;
                        _mixer.PlayFlat(refusalCue, _bank.Pick(refusalCue), 0f, 1f, 0, -1, false);
                        break;

                    case SimEventKind.GrenadeThrown:
                        // Only a throw that releases a spoon plays it.
                        if (!GunshotRules.SpoonFor(in e)) break;
                        PlayForActor(sim, e.Actor, SoundId.NadeSpoon, 0f, GunshotTuning.SpoonAudibleMeters, 1f,
                                     GunshotTuning.SpoonDelaySeconds);
                        break;
                }
            }
        }

        /// <summary>A dropped weapon lands with the bounce sound of the surface under it.</summary>
        private void OnWeaponDropped(Sim.Sim sim, SimEvent e)
        {
            Vector3 at = SimConv.ToUnity(e.Point);
            float toListener = Vector3.Distance(ListenerPosition(), at);
            if (toListener > GunshotTuning.DropAudibleMeters)
                return;
            SoundId id = SoundDefs.Bounce(Surfaces.At(sim.World, at + Vector3.down * 0.05f));
            _mixer.PlayAt(id, _bank.Pick(id), at, GunshotTuning.DropDb,
                          GunshotTuning.DropPitch * Jitter(),
                          AudioSettings.dspTime + toListener / SpeedOfSound, 22000f, -1, false,
                          GunshotTuning.DropAudibleMeters, -1f, false, false);
        }

        private void PlayHits(HitPlan plan, double when, double now)
        {
            if (!plan.Any)
                return;

            if (plan.PlayKill)
            {
                _mixer.PlayFlat(SoundId.UiKill, _bank.Pick(SoundId.UiKill), 0f,
                                _tickJitter.Next(HitAudioTuning.TickJitter), when, -1, false);
                _lastKillConfirmDsp = when > 0 ? when : now;   // the callout has to start after THIS
                if (plan.PlayHeadLayer)
                {
                    _mixer.PlayFlat(SoundId.UiHeadshot, _bank.Pick(SoundId.UiHeadshot), plan.HeadLayerDb,
                                    _tickJitter.Next(HitAudioTuning.TickJitter), when, -1, false);
                }
            }
            else
            {
                PlayHitTick(plan.Tick, plan.TickDb, when);
            }
        }

        private void PlayDamageCue(float damage, double now)
        {
            if (!HitAudioRules.DamageCueDue(ref _damageCue, now))
                return;

            float maxHealth = _config != null ? _config.MaxHealth : 100f;
            _mixer.PlayFlat(SoundId.UiDamage, _bank.Pick(SoundId.UiDamage),
                            HitAudioRules.DamageCueDb(damage, maxHealth),
                            _damageJitter.Next(HitAudioTuning.DamageCueJitter), 0, -1, false);
        }

        /// <summary>The event's weapon kind, rifle when it cannot be told.</summary>
        private WeaponKind KindOf(Sim.Sim sim, SimEvent e)
        {
            WeaponDef d = DefOf(sim, e);
            return d != null ? d.Kind : WeaponKind.Rifle;
        }

        /// <summary>The event's weapon def, or the actor's held def when the event names none.</summary>
        private WeaponDef DefOf(Sim.Sim sim, SimEvent e)
        {
            if (_config != null && _config.Weapons != null && e.Weapon >= 0 && e.Weapon < _config.Weapons.Length)
                return _config.Weapons[e.Weapon];
            return HeldDef(sim, e.Actor);
        }

        // -- Reload cues --

        private void UpdateReloads(Sim.Sim sim)
        {
            for (int i = 0; i < sim.Combatants.Count; i++)
            {
                if (i >= _reloads.Count)
                    _reloads.Add(new ReloadCueEmitter());
                _reloads[i].LeadBank = _bank;
                _reloads[i].Update(sim.Combatants[i], HeldDef(sim, i), sim.Time, i == _earsId, ActorChest(sim, i), this);
            }
        }

        // -- Shots --

        private void OnShotFired(Sim.Sim sim, SimEvent e)
        {
            WeaponDef def = (_config != null && _config.Weapons != null
                && e.Weapon >= 0 && e.Weapon < _config.Weapons.Length)
                ? _config.Weapons[e.Weapon] : HeldDef(sim, e.Actor);
            WeaponKind kind = def != null ? def.Kind : WeaponKind.Rifle;
            WeaponId gun = def != null ? def.Id : WeaponId.Ak47;

            bool mine = e.Actor == _earsId;
            Vector3 muzzle = SimConv.ToUnity(e.Origin);

            if (mine)
                PlayOwnShot(e, gun, kind);
            else
                PlayRemoteShot(sim, e, gun, kind, muzzle);

            if (e.HitWorld)
                PlayWorldImpact(sim, e);

            Whiz(e, muzzle, kind);

            // Only mechanical guns cycle after firing.
            CycleAfterShot(sim, e.Actor, def, kind);
        }

        /// <summary>
        /// The ears' own trigger pull: the report (or the suppressed report over a quiet underlay),
        /// the low thump, the crack layer for guns that have one, and the shared tail.
        /// </summary>
        private void PlayOwnShot(SimEvent e, WeaponId gun, WeaponKind kind)
        {
            SoundId id = SoundDefs.GunClose(gun);
            SoundId report = id;
            bool quiet = e.Suppressed && GunshotRules.SuppressedReportFor(gun, out report);
            if (quiet)
            {
                _mixer.PlayFlat(report, _bank.Pick(report), GunshotTuning.SuppressedLayerDb,
                                GunshotRules.SuppressedPitch(gun) * Jitter(), 0, e.Actor, true);
                _mixer.PlayFlat(id, _bank.Pick(id), SuppressedOwnDbFor(true), Jitter(), 0, -1, false, true);
            }
            else
                _mixer.PlayFlat(id, _bank.Pick(id), e.Suppressed ? -4f : 0f, Jitter(), 0, e.Actor, true);

            float bandDb = quiet ? GunshotTuning.SuppressedLayerDb : 0f;

            if (OwnThumpEnabled)
            {
                _mixer.PlayFlat(SoundId.OwnGunThump, _bank.Pick(SoundId.OwnGunThump),
                                OwnThumpDb + bandDb,
                                GunshotRules.ThumpPitch(gun) * Jitter(), 0, -1, false, true);
            }

            float crackDb;
            if (!e.Suppressed && GunshotRules.CrackLayerDb(gun, out crackDb))
                _mixer.PlayFlat(SoundId.OwnGunCrack, _bank.Pick(SoundId.OwnGunCrack), crackDb, Jitter(), 0, -1, false, true);

            double now = AudioSettings.dspTime;
            if (GunshotRules.Due(ref _ownTailGate, now, GunshotTuning.OwnTailMinGapSeconds))
            {
                SoundId tail = GunshotRules.TailFor(MapName(), IsRange());
                float tailDb = GunshotRules.TailDb(MapName(), IsRange(), _web)
                    + GunshotRules.TailKindDb(kind, e.Suppressed);
                _mixer.PlayFlat(tail, _bank.Pick(tail), tailDb,
                                GunshotRules.TailPitch(kind) * Jitter(),
                                now + GunshotTuning.OwnTailDelaySeconds, -1, false, true);
            }
        }

        /// <summary>
        /// A shot by somebody else: the close and far recordings crossfaded by distance and placed
        /// at the muzzle, delayed by the speed of sound, muffled when the line of sight is blocked,
        /// then the shared tail behind it.
        /// </summary>
        private void PlayRemoteShot(Sim.Sim sim, SimEvent e, WeaponId gun, WeaponKind kind, Vector3 origin)
        {
            float distance = Vector3.Distance(ListenerPosition(), origin);
            if (distance > GunAudibleDistance * SuppressedReach(e.Suppressed))
                return;

            bool occluded = !HasLineOfSight(sim, origin);
            float closeAt = _web ? GunshotTuning.WebCloseGunDistance : CloseGunDistance;
            float farAt = _web ? GunshotTuning.WebFarGunDistance : FarGunDistance;
            var shape = ShapeRemoteShot(distance, e.Suppressed, _web, occluded,
                closeAt, farAt, GunAudibleDistance);

            if (!shape.Plays)
                return;

            float audible = shape.Audible;
            float blend = shape.Blend;

            double now = AudioSettings.dspTime;
            double when = now + distance / SpeedOfSound;
            float extraDb = shape.ExtraDb;
            float cutoff = shape.Cutoff;

            SoundId close = SoundDefs.GunClose(gun);
            float pitch = Jitter();

            // A suppressed gun plays its reduced report at both distances.
            SoundId report;
            if (e.Suppressed && GunshotRules.SuppressedReportFor(gun, out report))
            {
                close = report;
                pitch = GunshotRules.SuppressedPitch(gun) * Jitter();
            }
            SoundId far = SoundDefs.GunFar(gun);
            float farGain = 1f - blend;
            bool hasClose = farGain > 0.12f;
            bool hasFar = blend > 0.12f;
            if (hasClose)
                _mixer.PlayAt(close, _bank.Pick(close), origin, extraDb + Amount(farGain),
                              pitch, when, cutoff, e.Actor, true, audible, -1f, false, true);
            if (hasFar)
                _mixer.PlayAt(far, _bank.Pick(far), origin, extraDb + Amount(blend),
                              Jitter(), when, cutoff, e.Actor, !hasClose, audible, -1f, false, false);

            // One rate gate per actor, so one gun's tail never starves another's.
            if (GunshotRules.RemoteTailPlays(_web, distance, audible)
                && RemoteTailDue(e.Actor, now))
            {
                SoundId tail = GunshotRules.TailFor(MapName(), IsRange());
                float tailDb = GunshotRules.TailDb(MapName(), IsRange(), true)
                    + GunshotRules.TailKindDb(kind, e.Suppressed)
                    + GunshotRules.RemoteTailDistanceDb(distance, occluded);
                _mixer.PlayAt(tail, _bank.Pick(tail), origin, tailDb,
                              GunshotRules.TailPitch(kind) * Jitter(),
                              when + GunshotTuning.RemoteTailDelaySeconds,
                              22000f, -1, false, audible, -1f, true, true);
            }
        }

        /// <summary>One actor's remote-tail gate, created on demand (actors only grow).</summary>
        private bool RemoteTailDue(int actor, double now)
        {
            if (actor < 0)
                return false;
            while (_remoteTailGates.Count <= actor)
                _remoteTailGates.Add(new RateGate());
            RateGate gate = _remoteTailGates[actor];
            bool due = GunshotRules.Due(ref gate, now, GunshotTuning.RemoteTailMinGapSeconds);
            _remoteTailGates[actor] = gate;
            return due;
        }

        private string MapName()
        {
            return _runner != null ? _runner.MapName : null;
        }

        private bool IsRange()
        {
            return _runner != null && _runner.IsRange;
        }

        public struct RemoteShotShape
        {
            public bool Plays;
            public float Audible;
            public float Blend;
            public float Cutoff;
            public float ExtraDb;
        }

        /// <summary>How far the gun distances scale under suppression.</summary>
        public const float SuppressedRadiusMult = 0.4f;

        /// <summary>Low-pass ceiling for suppressed remote shots.</summary>
        public const float SuppressedCutoffHz = 2200f;

        public const float SuppressedOwnDb = -15f;

        public static float SuppressedReach(bool suppressed)
            => suppressed ? SuppressedRadiusMult : 1f;

        public static float SuppressedCutoffFor(float cutoff, bool suppressed)
        {
            if (!suppressed) return cutoff;
            return Mathf.Min(cutoff, SuppressedCutoffHz);
        }

        /// <summary>The level of the own report under a suppressed shot.</summary>
        public static float SuppressedOwnDbFor(bool suppressed)
            => suppressed ? GunshotTuning.SuppressedUnderlayDb : 0f;

        public static RemoteShotShape ShapeRemoteShot(float distance, bool suppressed, bool airFilter,
                                                      float closeDistance, float farDistance, float audibleDistance)
            => ShapeRemoteShot(distance, suppressed, !airFilter, false,
                               closeDistance, farDistance, audibleDistance);

        /// <summary>
        /// One shot's remote shaping, pure so it can be tested: audible range and crossfade scale
        /// with suppression, the air darkens the sound with distance off the web, and a blocked
        /// line of sight lowers it (web) or low-passes it (desktop).
        /// </summary>
        public static RemoteShotShape ShapeRemoteShot(float distance, bool suppressed, bool web,
                                                      bool occluded,
                                                      float closeDistance, float farDistance, float audibleDistance)
        {
            float reach = SuppressedReach(suppressed);
            var shape = new RemoteShotShape();
            shape.Audible = audibleDistance * reach;
            shape.Plays = distance <= shape.Audible;
            shape.Blend = Mathf.Clamp01(Mathf.InverseLerp(closeDistance * reach, farDistance * reach, distance));
            float cutoff = 22000f;
            if (!web && shape.Audible > 0f)
                cutoff = Mathf.Lerp(22000f, 1200f, Mathf.Clamp01(distance / shape.Audible));
            shape.Cutoff = SuppressedCutoffFor(cutoff, suppressed);
            shape.ExtraDb = 0f;
            if (occluded)
            {
                if (web)
                {
                    shape.ExtraDb = GunshotTuning.WebOccludedDb;
                    shape.Blend = Mathf.Clamp01(shape.Blend + GunshotTuning.WebOccludedBlend);
                }
                else
                {
                    shape.ExtraDb = GunshotTuning.DesktopOccludedDb;
                    shape.Cutoff = Mathf.Min(shape.Cutoff, GunshotTuning.DesktopOccludedCutoffHz);
                }
            }
            return shape;
        }

        private void Whiz(SimEvent e, Vector3 origin, WeaponKind kind)
        {
            if (e.Actor == _earsId)
                return;                       // never hears itself

            Vector3 point = SimConv.ToUnity(e.Point);

            Vector3 listener = ListenerPosition();
            Vector3 axis = point - origin;
            float length = axis.magnitude;
            if (length < 0.5f)
                return;
            axis /= length;

            float along = Mathf.Clamp(Vector3.Dot(listener - origin, axis), 0f, length);
            if (along >= length - 0.25f)
                return;                       // the round stopped short; the impact covers it

            Vector3 closest = origin + axis * along;
            float miss = Vector3.Distance(closest, listener);
            if (miss > WhizRadius)
                return;

            float strength = 1f - Mathf.Clamp01(miss / WhizRadius);
            SoundId id = kind == WeaponKind.Sniper ? SoundId.BulletWhiz : SoundId.BulletWhiz;
            _mixer.PlayAt(id, _bank.Pick(id), closest,
                          Mathf.Lerp(-12f, 0f, strength),
                          Mathf.Lerp(0.9f, 1.15f, strength), 0, 22000f, -1, false, 12f, -1f, false, false);
        }

        /// <summary>
        /// After a non-automatic shotgun or sniper shot, arm one cycle cue for that actor, due just before
        /// the gun is ready again.
        /// </summary>
        private void CycleAfterShot(Sim.Sim sim, int actor, WeaponDef def, WeaponKind kind)
        {
            if (def == null || def.Mode == FireMode.Auto)
                return;
            if (kind != WeaponKind.Shotgun && kind != WeaponKind.Sniper)
                return;
            if (actor < 0 || actor >= sim.Combatants.Count)
                return;
            while (_cycles.Count <= actor) _cycles.Add(default);
            _cycles[actor] = new PendingCycle
            {
                Armed = true,
                Due = sim.Time + CycleDelay(def) - ProceduralAudio.MechCycleLeadSeconds(
                    kind == WeaponKind.Sniper ? SoundId.MechAwpBolt : SoundId.MechM870Pump, _bank),
                Gun = Viewmodel.GunShownFor(sim.Combatants[actor]),
                Id = kind == WeaponKind.Sniper ? SoundId.MechAwpBolt : SoundId.MechM870Pump
            };
        }

        /// <summary>
        /// Plays each armed cycle once its due time has passed, unless the actor is gone or no
        /// longer holds the gun the cycle was armed for.
        /// </summary>
        private void UpdateCycles(Sim.Sim sim)
        {
            for (int i = 0; i < _cycles.Count; i++)
            {
                PendingCycle cycle = _cycles[i];
                if (!cycle.Armed)
                    continue;
                if (i >= sim.Combatants.Count)
                {
                    _cycles[i] = default;
                    continue;
                }
                bool owns = i == _earsId;

                // The cycle belongs to the gun that was held when it was armed.
                var held = sim.Combatants[i];
                bool gunOnHand = cycle.Gun >= 0 && Viewmodel.GunShownFor(held) == cycle.Gun;
                if (!gunOnHand)
                {
                    _cycles[i] = default;
                    continue;
                }

                if (!(sim.Time < cycle.Due))
                {
                    _cycles[i] = default;
                    if (owns)
                        _mixer.PlayFlat(cycle.Id, _bank.Pick(cycle.Id), -2f, Jitter(), 0, -1, false);
                    else
                    {
                        Vector3 at = ActorChest(sim, i);
                        float toListener = Vector3.Distance(ListenerPosition(), at);
                        if (toListener > MechanicalAudibleDistance)
                            continue;
                        _mixer.PlayAt(cycle.Id, _bank.Pick(cycle.Id), at, -2f,
                                      Jitter(), AudioSettings.dspTime + toListener / SpeedOfSound,
                                      22000f, -1, false, 60f, -1f, false, true);
                    }
                }
            }
        }

        // -- Impacts --

        /// <summary>Collects one body impact per victim this tick; a headshot upgrades it.</summary>
        private void NoteBodyImpact(SimEvent e)
        {
            for (int i = 0; i < _impactCount; i++)
            {
                if (_impactTarget[i] != e.Target)
                    continue;
                if (e.Headshot)
                    _impactHead[i] = true;
                return;
            }

            if (_impactCount >= MaxImpactsPerTick)
                return;

            _impactTarget[_impactCount] = e.Target;
            _impactPoint[_impactCount] = SimConv.ToUnity(e.Point);
            _impactHead[_impactCount] = e.Headshot;
            _impactCount++;
        }

        private void PlayBodyImpacts()
        {
            for (int i = 0; i < _impactCount; i++)
            {
                SoundId id = _impactHead[i] ? SoundId.ImpactHead : SoundId.ImpactBody;
                _mixer.PlayAt(id, _bank.Pick(id), _impactPoint[i], 0f, Jitter(), 0,
                              22000f, -1, false, ImpactAudibleDistance, -1f, false, false);
            }
            _impactCount = 0;
        }

        private void PlayWorldImpact(Sim.Sim sim, SimEvent e)
        {
            Vector3 point = SimConv.ToUnity(e.Point);
            float distance = Vector3.Distance(ListenerPosition(), point);
            if (distance > ImpactAudibleDistance)
                return;

            SurfaceKind surface = Surfaces.At(sim.World, point);
            if (surface == SurfaceKind.Body)
                return;

            SoundId id = SoundDefs.Impact(surface);
            _mixer.PlayAt(id, _bank.Pick(id), point, 0f, Jitter(),
                          AudioSettings.dspTime + distance / SpeedOfSound,
                          22000f, -1, false, ImpactAudibleDistance, -1f, false, false);
        }

        // -- Scripted cues --

        /// <summary>
        /// Plays one reload part: flat for your own, positioned at the body for somebody else's,
        /// and nothing past the mechanical audible distance.
        /// </summary>
        public void PlayReloadPart(SoundId id, bool mine, Vector3 at)
        {
            if (_mixer == null || _bank == null) return;
            if (mine)
            {
                _mixer.PlayFlat(id, _bank.Pick(id), 0f, Jitter(), 0, -1, false);
                return;
            }
            float toListener = Vector3.Distance(ListenerPosition(), at);
            if (toListener > MechanicalAudibleDistance) return;
            _mixer.PlayAt(id, _bank.Pick(id), at, 0f, Jitter(),
                          AudioSettings.dspTime + toListener / SpeedOfSound,
                          22000f, -1, false, MechanicalAudibleDistance, -1f, false, true);
        }

        /// <summary>A flat callout word, started after the last kill confirm.</summary>
        public void PlayCallout(SoundId id, float pitch = 1f)
        {
            if (_mixer == null || _bank == null) return;
            _mixer.PlayFlat(id, _bank.Pick(id), 0f, pitch,
                            HitAudioRules.CalloutStartDsp(AudioSettings.dspTime, _lastKillConfirmDsp), -1, false);
        }

        /// <summary>The ammo warning's voices: Low for the low tier, Last for the last round; the
        /// other tiers play nothing.</summary>
        public static bool LowAmmoSoundFor(LowAmmoLevel level, out SoundId id)
        {
            id = SoundId.UiLowAmmo;
            if (level == LowAmmoLevel.Low) return true;
            if (level == LowAmmoLevel.Last)
            {
                id = SoundId.UiLastRound;
                return true;
            }
            return false;
        }

        private void OnLowAmmoCue(LowAmmoLevel level)
        {
            if (!_ready || _mixer == null || _bank == null) return;
            SoundId id;
            if (!LowAmmoSoundFor(level, out id)) return;
            _mixer.PlayFlat(id, _bank.Pick(id), 0f, 1f, 0, -1, false);
        }

        private void OnStreakEvent(Sim.Sim sim, SimEvent e, int aliveActor)
        {
            StreakCue cue = StreakAudio.CueFor(in e, aliveActor, IsTeammate(sim, aliveActor, e.Actor));
            if (!cue.Play)
                return;

            _mixer.PlayFlat(cue.Id, _bank.Pick(cue.Id), cue.ExtraDb, cue.Pitch, 0, -1, false);
        }

        /// <summary>
        /// A strike shell landing: bombs and mortars each with their own sound, played flat when
        /// close and positioned with the speed-of-sound delay otherwise.
        /// </summary>
        private void OnStrikeImpact(SimEvent e)
        {
            if (!GunshotRules.StrikePlays(in e))
                return;

            bool bomb = e.Slot == -6;
            SoundId id = bomb ? SoundId.BombImpact : SoundId.MortarImpact;
            float bombDb = bomb ? StreakAudio.BombExtraDb(_strikeSounds.NextImpactIndex(e.Projectile)) : 0f;
            Vector3 at = SimConv.ToUnity(e.Point);
            float distance = Vector3.Distance(ListenerPosition(), at);
            StrikeBlastShape blast = StreakAudio.ShapeBlast(distance, _web);
            if (!blast.Plays) return;

            float pitch = blast.Pitch * BlastJitter();
            if (blast.Flat)
            {
                _mixer.PlayFlat(id, _bank.Pick(id), bombDb + GunshotRules.WalledBlastDb(true, BlastInSight(at)),
                                pitch, 0, -1, false);
                return;
            }
            _mixer.PlayAt(id, _bank.Pick(id), at, bombDb + blast.ExtraDb,
                          pitch, AudioSettings.dspTime + distance / SpeedOfSound, blast.CutoffHz,
                          -1, false, 110f, -1f, false, false);
        }

        /// <summary>Whether the ears can see a blast point, raised by the blast sight height.</summary>
        private bool BlastInSight(Vector3 point)
        {
            return _sim == null
                || HasLineOfSight(_sim, point + Vector3.up * GunshotTuning.BlastSightHeight);
        }

        /// <summary>Random pitch spread for blasts, so repeated shells do not sound identical.</summary>
        private static float BlastJitter()
        {
            float v = Mathf.Clamp(GunshotTuning.BlastJitter, 0f, 0.2f);
            return Random.Range(1f - v, 1f + v);
        }

        /// <summary>
        /// Incoming strike cues: each mortar shell whistles ahead of its own impact tick, and a
        /// bomb run plays one jet flyby. Each cue is claimed once per strike so a repeated tick
        /// never stacks a second copy.
        /// </summary>
        private void UpdateStrikeSounds(Sim.Sim sim)
        {
            Strike[] strikes = sim.Strikes;
            if (strikes == null) return;
            GameConfig config = sim.Config;
            int mortarLead = Mathf.RoundToInt(0.8f * config.TickRate);
            int tolerance = Mathf.RoundToInt(0.25f * config.TickRate);
            for (int i = 0; i < strikes.Length; i++)
            {
                if (!strikes[i].Active) continue;
                int count = StrikeSim.ImpactCount(config, strikes[i].Kind);
                if (count <= 0) continue;
                if (strikes[i].Kind == StrikeKind.Mortar)
                {
                    // The whistle rides each shell's own impact tick.
                    for (int shell = 0; shell < count; shell++)
                    {
                        int impactTick = strikes[i].CallTick + StrikeSim.ImpactTick(config, strikes[i].Kind, shell);
                        if (sim.Tick >= impactTick)
                            continue;     // already detonating or past it
                        if (!StreakAudio.Due(sim.Tick, impactTick - mortarLead, tolerance)
                            || !_strikeSounds.Claim(strikes[i].Id, shell))
                            continue;
                        Vector3 colAt = SimConv.ToUnity(
                            StrikeSim.ImpactColumn(config, ref strikes[i], shell));
                        colAt.y += 25f;
                        if (Vector3.Distance(ListenerPosition(), colAt) > 90f)
                            continue;
                        _mixer.PlayAt(SoundId.MortarWhistle,
                            _bank.Pick(SoundId.MortarWhistle), colAt,
                            0f, 1f, 0, 22000f, -1, false, 90f, -1f, false, false);
                    }
                    continue;
                }

                int first = StrikeSim.ImpactTick(config, strikes[i].Kind, 0);
                int last = StrikeSim.ImpactTick(config, strikes[i].Kind, count - 1);
                int arrivalLead = Mathf.RoundToInt(2.05f * config.TickRate);
                int start = strikes[i].CallTick + StreakAudio.JetStartOffsetTicks(first, last, arrivalLead);
                if (!StreakAudio.Due(sim.Tick, start, tolerance)
                    || !_strikeSounds.Claim(strikes[i].Id, 31))
                    continue;
                Vector3 target = SimConv.ToUnity(strikes[i].Target);
                target.y += 30f;
                if (Vector3.Distance(ListenerPosition(), target) > 160f)
                    continue;
                _mixer.PlayAt(SoundId.JetFlyby, _bank.Pick(SoundId.JetFlyby),
                    target, 0f, 1f, 0, 22000f, -1, false, 160f, -1f, false, false);
            }
        }

        /// <summary>
        /// Strike cues already played, so each (strike, cue) plays exactly once. Cleared on a
        /// replay edge.
        /// </summary>
        private readonly StrikeSoundLedger _strikeSounds = new StrikeSoundLedger();

        /// <summary>The confirmation sound for a tag the ears made themselves; nothing otherwise.</summary>
        public static bool TagCueFor(in SimEvent e, int earsId, out SoundId id)
        {
            id = SoundId.UiTagConfirm;
            if (e.Kind != SimEventKind.TagCollected || earsId < 0 || e.Actor != earsId)
                return false;
            id = e.Slot == 1 ? SoundId.UiTagConfirm : SoundId.UiTagDeny;
            return true;
        }

        /// <summary>A grenade bounce: the surface's bounce sound, louder and brighter the harder it hits.</summary>
        private void OnGrenadeBounced(Sim.Sim sim, SimEvent e)
        {
            Vector3 at = SimConv.ToUnity(e.Point);
            SoundId id = SoundDefs.Bounce(Surfaces.At(sim.World, at));
            float strength = Mathf.Clamp01(e.Strength / Mathf.Max(0.01f, BounceReferenceSpeed));
            _mixer.PlayAt(id, _bank.Pick(id), at, Mathf.Lerp(-12f, 0f, strength),
                          Mathf.Lerp(0.8f, 1.25f, strength), 0, 22000f, -1, false, 45f, -1f, false, false);
        }

        /// <summary>
        /// A grenade going off: flashbangs pop, frags play flat when near and as a darker,
        /// quieter far blast with distance.
        /// </summary>
        private void OnGrenadeExploded(SimEvent e)
        {
            Vector3 at = SimConv.ToUnity(e.Point);
            float distance = Vector3.Distance(ListenerPosition(), at);
            if (e.Slot == -3)
            {
                if (distance <= FragNearDistance * 0.5f)
                {
                    _mixer.PlayFlat(SoundId.FlashPop, _bank.Pick(SoundId.FlashPop),
                                    GunshotRules.WalledBlastDb(true, BlastInSight(at)), 1f, 0, -1, false);
                    return;
                }
                if (distance <= FragAudibleDistance)
                    _mixer.PlayAt(SoundId.FlashPop, _bank.Pick(SoundId.FlashPop), at, 0f, Jitter(),
                                  AudioSettings.dspTime + distance / SpeedOfSound, 22000f, -1, false,
                                  FragAudibleDistance, -1f, false, false);
                return;
            }

            if (distance <= FragNearDistance)
            {
                _mixer.PlayFlat(SoundId.FragNear, _bank.Pick(SoundId.FragNear),
                                GunshotRules.WalledBlastDb(true, BlastInSight(at)), BlastJitter(), 0, -1, false);
                return;
            }
            if (distance > FragAudibleDistance)
                return;

            float nearness = 1f - Mathf.InverseLerp(FragNearDistance, FragAudibleDistance, distance);
            _mixer.PlayAt(SoundId.FragFar, _bank.Pick(SoundId.FragFar), at,
                          Mathf.Lerp(-8f, 0f, nearness), Mathf.Lerp(0.88f, 1f, nearness) * BlastJitter(),
                          AudioSettings.dspTime + distance / SpeedOfSound,
                          _web ? 22000f : Mathf.Lerp(700f, 4500f, nearness), -1, false,
                          FragAudibleDistance, -1f, false, false);
        }

        private void PlayHitTick(SoundId id, float extraDb, double when)
        {
            _mixer.PlayFlat(id, _bank.Pick(id), extraDb, _tickJitter.Next(HitAudioTuning.TickJitter), when, -1, false);
        }

        // -- Frame --

        private void Update()
        {
            if (!_ready)
                return;

            RefreshLocalId();
            var me = EarsCombatant();
            UpdateFootsteps();
            if (me != null)
                UpdatePinPull(me);

            float flash = me != null ? UpdateFlash(me) : 1f;
            UpdateHeartbeat(_runner != null && !KillcamDirector.IsReplaying ? _runner.LocalPlayer : null,
                            Time.unscaledDeltaTime);

            UpdateAmbienceDuck(me, Time.unscaledDeltaTime);

            _mixer.Update(ListenerPosition(), flash, _muffleHz);
        }

        private float UpdateAmbienceDuck(Sim.CombatantState ears, float dt)
        {
            AmbienceDuckInputs inputs = _sim != null
                ? DuckInputsFor(ears, _sim.Combatants, _sim.Time, _heartLevel)
                : AmbienceDuckInputs.Quiet;
            float target = AmbienceDuck.Step(ref _duckState, in inputs, dt);
            if (_ambience != null) _ambience.Update(target);
            return target;
        }

        /// <summary>
        /// The duck's inputs from the game's own state: seconds since the ears' own shot (a large
        /// value when there is none), aim, the time since the nearest other body fired, and the
        /// heartbeat level. Dead or unbound ears go Quiet.
        /// </summary>
        public static AmbienceDuckInputs DuckInputsFor(Sim.CombatantState ears,
            IReadOnlyList<Sim.CombatantState> bodies, float simTime, float heartLevel)
        {
            if (ears == null || !ears.Alive) return AmbienceDuckInputs.Quiet;
            return new AmbienceDuckInputs(
                ears.LastShotTime <= -999f ? 1e6f : simTime - ears.LastShotTime,
                ears.AdsBlend,
                AmbienceDuck.SecondsSinceNearFire(bodies, ears.Id, ears.Position, simTime),
                heartLevel);
        }

        // Steps advance only on new sim ticks.
        private void UpdateFootsteps()
        {
            int ticks = _sim.Tick - _footTick;
            _footTick = _sim.Tick;
            // A backwards or long jump means a new sim: rebase rather than fire every cadence at once.
            if (ticks < 0 || ticks * _sim.Dt > 0.25f)
                for (int i = 0; i < _feet.Count; i++)
                    _feet[i].Rebase();
            if (ticks <= 0)
                return;

            float seconds = Mathf.Min(ticks * _sim.Dt, 0.25f);
            Vector3 listener = ListenerPosition();
            // The list grows on demand for bodies past those allocated at start.
            for (int i = 0; i < _sim.Combatants.Count; i++)
            {
                if (i >= _feet.Count)
                    _feet.Add(new FootstepEmitter());
                _feet[i].Update(_sim.Combatants[i], _config, _sim.World, seconds, this, i == _earsId, listener);
            }
        }

        // -- Grenade pin pull and cook ticks --

        /// <summary>
        /// Fires once per pin, when the body starts cooking after not cooking. A new body takes its
        /// current state as the baseline, so a body already cooking fires nothing.
        /// </summary>
        public static bool PinPulled(ref int baselineId, ref bool wasCooking, int bodyId, bool cooking)
        {
            if (bodyId != baselineId)
            {
                // A new body: take it as it stands, pin already out if it is.
                baselineId = bodyId;
                wasCooking = cooking;
            }
            bool pull = cooking && !wasCooking;
            wasCooking = cooking;
            return pull;
        }

        private void UpdatePinPull(Sim.CombatantState me)
        {
            bool cooking = me.Alive && me.CookStart >= 0f;
            if (PinPulled(ref _pinBodyId, ref _wasCooking, me.Id, cooking))
                _mixer.PlayFlat(SoundId.NadePin, _bank.Pick(SoundId.NadePin), 0f, 1f, 0, -1, false);

            if (!cooking)
            {
                _cookTicks.Reset();
                return;
            }

            float remaining = _config.FragFuse - (_sim.Time - me.CookStart);
            if (!_cookTicks.Poll(remaining))
                return;

            _mixer.PlayFlat(SoundId.NadeTick, _bank.Pick(SoundId.NadeTick), GunshotTuning.CookTickDb,
                            GunshotRules.CookTickPitch(GrenadeCues.CookUrgency(remaining)), 0, -1, false);
        }

        /// <summary>The flat cue when the ears are flashed.</summary>
        private void PlayFlashCue()
        {
            _mixer.PlayFlat(SoundId.UiHit, _bank.Pick(SoundId.UiHit), FlashCueDb, FlashCuePitch, 0, -1, false);
        }

        /// <summary>
        /// The flashbang treatment while the ears' body is blinded: the ringing loop, the muffle
        /// cutoff and the duck of everything else. Returns the world gain.
        /// </summary>
        private float UpdateFlash(Sim.CombatantState me)
        {
            float level = _sim != null ? Mathf.Clamp01(me.FlashLevel(_sim.Tick)) : 0f;

            if (_ring != null)
            {
                _ring.BaseGain = FlashRingGain(level, RingVolume);
                _ring.Source.pitch = _web ? Mathf.Lerp(0.92f, 1.05f, level)
                                          : 1f + 0.05f * level;
            }

            _muffleHz = GrenadeCues.FlashMuffleHz(level, _web, 22000f);
            // Web ducks a little harder, capped at 0.85.
            float duck = _web ? Mathf.Min(0.85f, FlashDuckAmount * 1.15f) : FlashDuckAmount;
            return 1f - duck * level;
        }

        /// <summary>The heartbeat eases in/out of its health line and quickens as health falls.</summary>
        private void UpdateHeartbeat(Sim.CombatantState local, float dt)
        {
            if (_mixer == null || _bank == null) return;

            float health = local != null ? local.Health : 0f;
            // Silent once the match result is final.
            bool alive = local != null && local.Alive && (_sim == null || !_sim.ResultFinal);
            float below = HeartbeatLine(HeartbeatBelowHealth,
                _config != null ? _config.MaxHealth : 100f);
            float target = HeartbeatTarget(health, alive, below, HeartbeatMinLevel);

            // Created lazily so a match that never dips below the line loads nothing.
            if (_heart == null)
            {
                if (target <= 0f) return;
                _heart = _mixer.CreateLoop(SoundId.LowHealthHeartbeat, _bank.At(SoundId.LowHealthHeartbeat, 0), true);
            }

            // Dying is immediate; coming back converges over HeartbeatFadeSeconds rather than cutting off.
            if (!alive)
                _heartLevel = 0f;
            else
                _heartLevel = Mathf.MoveTowards(_heartLevel, target, Mathf.Max(0f, dt) / Mathf.Max(0.01f, HeartbeatFadeSeconds));

            _heart.BaseGain = HeartbeatGain(_heartLevel, HeartbeatVolume);
            if (_heart.Source != null && target > 0f)
            {
                // Pitch climbs with the blood: 1 at the line, HeartbeatPitchAtZero at 0 HP.
                float maxHealth = Mathf.Max(1f, below);
                _heart.Source.pitch = Mathf.Lerp(1f, HeartbeatPitchAtZero, Mathf.Clamp01(1f - health / maxHealth));
            }
        }

        /// <summary>
        /// The heartbeat's trigger line scaled proportionally to the maximum health, with 100 as
        /// the reference maximum.
        /// </summary>
        public static float HeartbeatLine(float tuned, float maxHealth)
        {
            return maxHealth > 0f ? tuned * maxHealth / 100f : tuned;
        }

        public static float HeartbeatTarget(float health, bool alive, float below, float minLevel)
        {
            if (!alive || below <= 0f || health >= below) return 0f;
            float deficit = Mathf.Clamp01(1f - health / below);
            return Mathf.Lerp(Mathf.Clamp01(minLevel), 1f, deficit);
        }

        /// <summary>A heartbeat's playback gain: the scalar target scaled by the loop's own volume.</summary>
        public static float HeartbeatGain(float level, float volume)
            => Mathf.Clamp01(level) * Mathf.Clamp01(volume) * SoundDefs.LinearGain(SoundId.LowHealthHeartbeat);

        /// <summary>The flashbang ring's playback gain: level x volume x the asset's linear gain.</summary>
        public static float FlashRingGain(float level, float volume)
            => Mathf.Clamp01(level) * Mathf.Clamp01(volume) * SoundDefs.LinearGain(SoundId.FlashRing);

        /// <summary>
        /// A foley cue: flat for your own, positioned for somebody else's. Non-step cues reach
        /// 15 m; steps reach 30 m through the footstep curve and are low-passed behind walls off
        /// the web.
        /// </summary>
        public void PlayFoley(SoundId id, bool mine, Vector3 at, float extraDb, float pitch, bool step = true)
        {
            if (_mixer == null || _bank == null) return;
            if (mine)
            {
                _mixer.PlayFlat(id, _bank.Pick(id), extraDb + Footsteps.OwnDb, pitch, 0, -1, false);
                return;
            }

            float toListener = Vector3.Distance(ListenerPosition(), at);
            if (!step)
            {
                if (toListener > 15f) return;
                _mixer.PlayAt(id, _bank.Pick(id), at, extraDb, pitch, 0, 22000f, -1, false, 15f, -1f, false, false);
                return;
            }

            if (toListener > 30f)
                return;
            if (Footsteps.RemoteGain(extraDb, toListener, false) <= 0f)
                return;
            bool occluded = _sim != null && !HasLineOfSight(_sim, at + Vector3.up * 1f);
            float gain = Footsteps.RemoteGain(extraDb, toListener, occluded);
            if (gain <= 0f) return;

            float cutoff = occluded && !_web ? Mathf.Clamp(Footsteps.WallCutoffHz, 100f, 22000f) : 22000f;
            _mixer.PlayAt(id, _bank.Pick(id), at, 20f * Mathf.Log10(gain), pitch, 0, cutoff, -1, false,
                          30f, float.MaxValue, false, false);
        }

        public bool PlayOne(SoundId id, float extraDb)
        {
            if (_mixer == null || _bank == null) return false;
            AudioClip clip = _bank.Pick(id);
            if (clip == null) return false;
            _mixer.PlayFlat(id, clip, extraDb, 1f, 0, -1, false);
            return true;
        }

        // -- Helpers --

        /// <summary>Random playback scale ±4%.</summary>
        private static float Jitter()
        {
            return Random.Range(0.96f, 1.04f);
        }

        /// <summary>Share of a sound going to one of two recordings, in dB.</summary>
        private static float Amount(float share)
        {
            return 20f * Mathf.Log10(Mathf.Max(0.02f, share));
        }

        /// <summary>
        /// The weapon a body is holding right now, if there is one. A body with nothing on it
        /// fires nothing, and the caller knows.
        /// </summary>
        private WeaponDef HeldDef(Sim.Sim sim, int actor)
        {
            if (_config == null || actor < 0 || actor >= sim.Combatants.Count)
                return null;
            var c = sim.Combatants[actor];
            return c.Def(_config, c.CurrentSlot);
        }

        /// <summary>A combatant's chest point, where its interaction cues are placed.</summary>
        private static Vector3 ActorChest(Sim.Sim sim, int actor)
        {
            if (actor < 0 || actor >= sim.Combatants.Count)
                return Vector3.zero;
            Vector3 at = SimConv.ToUnity(sim.Combatants[actor].Position);
            at.y += 1.4f;
            return at;
        }

        /// <summary>
        /// Plays an actor's cue: flat (optionally delayed) for the ears' own body, otherwise at
        /// the actor's chest, gated on being audible at all.
        /// </summary>
        private void PlayForActor(Sim.Sim sim, int actor, SoundId id, float extraDb,
                                  float audibleDistance, float pitch = 1f, float delay = 0f)
        {
            double now = AudioSettings.dspTime;
            if (actor == _earsId)
            {
                _mixer.PlayFlat(id, _bank.Pick(id), extraDb, pitch * Jitter(),
                                delay > 0f ? now + delay : 0,
                                -1, false);
                return;
            }

            Vector3 at = ActorChest(sim, actor);
            float toListener = Vector3.Distance(ListenerPosition(), at);
            if (toListener > audibleDistance)
                return;

            _mixer.PlayAt(id, _bank.Pick(id), at, extraDb, pitch * Jitter(),
                          now + Mathf.Max(0f, delay) + toListener / SpeedOfSound, 22000f, -1, false,
                          audibleDistance, -1f, false, true);
        }

        /// <summary>
        /// Whether the ears' eye position sees a point. With no ears or no sim there is nothing to
        /// block it.
        /// </summary>
        private bool HasLineOfSight(Sim.Sim sim, Vector3 from)
        {
            Sim.CombatantState ears = EarsCombatant();
            if (ears == null || sim == null)
                return true;
            return sim.HasLineOfSight(ears.EyePosition(_config), SimConv.ToSim(from));
        }

        /// <summary>
        /// Where the ears are, for panning and distance: the camera when there is one, otherwise
        /// the ears' body.
        /// </summary>
        private Vector3 ListenerPosition()
        {
            if (_listener != null)
                return _listener.position;

            var ears = EarsCombatant();
            return ears != null ? SimConv.ToUnity(ears.Position) : Vector3.zero;
        }

        private static bool IsTeammate(Sim.Sim sim, int of, int id)
        {
            if (of < 0 || of >= sim.Combatants.Count || id < 0 || id >= sim.Combatants.Count)
                return false;
            int team = sim.Combatants[of].Team;
            return team >= 0 && sim.Combatants[id].Team == team;
        }

        private struct PendingCycle
        {
            public bool Armed;
            public float Due;
            /// <summary>The gun shown when the cycle was armed, or -1 when none was on hand.</summary>
            public int Gun;
            public SoundId Id;
        }

    }
}
