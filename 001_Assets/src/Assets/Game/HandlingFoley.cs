using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The human cues: the laser's plastic click and the sprint's gear
    /// jostle, on the observed body. They are inferred from state edges—the
    /// laser toggle flip and Sprinting turning on. No ally rule, no
    /// visibility gate; the listener-to-body distance attenuation shapes the
    /// ring without any work here.
    /// </summary>
    public sealed class HandlingFoley : MonoBehaviour
    {
        /// <summary>Designer knob, Inspector-tunable.</summary>
        public static HandlingFoleyTuning Tuning = HandlingFoleyTuning.Default;

        private GameRunner _runner;
        private readonly HandlingFoleyEar _ear = new HandlingFoleyEar();
        private readonly GameAudioFoleySink _sink = new GameAudioFoleySink();

        // register at runtime load so the cue rides every runner with no
        // scene wiring.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<HandlingFoley>() == null) r.gameObject.AddComponent<HandlingFoley>();
            };
        }

        private void Start()
        {
            _runner = GetComponent<GameRunner>();
            if (_runner == null) _runner = GameRunner.Instance;
            if (_runner == null) return;
            _runner.OnTick += OnTick;
        }

        private void OnDestroy()
        {
            if (_runner != null) _runner.OnTick -= OnTick;
        }

        // Per-tick inference, once per sim tick—ticks are the state's own
        // clock, so no frame rate touches the reads.
        private void OnTick(Sim.Sim sim)
        {
            var target = ViewTarget.Resolve(_runner); // replay: the cam's body
            bool voiced = FoleyEars.Voiced(target, _runner.LocalPlayer, _runner.IsNetClient);
            var gameAudio = GameAudio.Instance;
            _sink.Audio = gameAudio;
            float ownFeetDb = gameAudio != null ? gameAudio.Footsteps.OwnDb : -5f;
            _ear.Tick(target, voiced, sim.Config, sim.Time, ownFeetDb, _sink);
        }
    }

    /// <summary>
    /// The ear's per-listener presentation state, pure of Unity and the sim:
    /// the transition rules, plus the seeded pitch jitter and the voicing
    /// decision.
    /// </summary>
    public sealed class HandlingFoleyEar
    {
        private readonly HandlingEdges _edges = new HandlingEdges();
        private FoleyJitter _jitter = new FoleyJitter(1511506142u);

        /// <summary>Drops the baseline: the next body's first sample only arms.</summary>
        public void Reset()
        {
            _edges.Reset();
        }

        /// <summary>The switch click's dB: the Inspector trim less the own feet's trim.</summary>
        public static float LaserCallDb(float clickDb, float ownFeetDb)
        {
            return clickDb - ownFeetDb;
        }

        /// <summary>
        /// One polled step: edges against the armed baseline, gates, one-shot
        /// voices (transients, never loops). Pitch jitter draws ONLY when a
        /// cue actually plays, so the stream's order follows the cue
        /// sequence.
        /// </summary>
        public void Tick(CombatantState ears, bool voiced, GameConfig cfg,
            float now, float ownFeetDb, FootstepEmitter.IFoleySink sink)
        {
            if (ears == null || !voiced) { _edges.Reset(); return; }

            var t = HandlingFoley.Tuning;
            bool module = (cfg == null || !cfg.HardcoreHud)
                && LaserSights.ModuleFitted(cfg, ears);
            var cues = _edges.Step(ears.Id, ears.Alive, ears.LastSpawnTime,
                ears.LaserOn, module, ears.Sprinting, ears.Grounded, now, in t);
            if (cues == HandlingCue.None || sink == null) return;

            Vector3 world = SimConv.ToUnity(ears.Position);
            if ((cues & HandlingCue.LaserToggle) != 0)
            {
                Vector3 aim = cfg != null ? SimConv.ToUnity(ears.EyePosition(cfg)) : world;
                sink.PlayFoley(SoundId.LaserToggle, true, aim,
                    LaserCallDb(t.LaserClickDb, ownFeetDb),
                    t.LaserClickPitch * _jitter.Next(t.LaserPitchJitter), false);
            }
            if ((cues & HandlingCue.SprintStart) != 0)
            {
                float pitch = t.SprintPitchFor(FoleyEars.HeldKind(cfg, ears))
                    * _jitter.Next(t.SprintPitchJitter);
                sink.PlayFoley(SoundId.SprintStart, true, world,
                    t.SprintStartDb, pitch, false);
            }
        }
    }

    /// <summary>
    /// The per-body edge state machine, pure C#. Baseline at arm-up and on
    /// every change of body, life or spawn time; transition edges only. The
    /// settle runs from the later of now and the body's own spawn time. Time
    /// going backward, or a gap over 0.25 s, re-baselines rather than
    /// clamping the rate gate shut.
    /// </summary>
    public sealed class HandlingEdges
    {
        private bool _have;
        private int _bodyId = -1;
        private bool _alive;
        private float _spawnTime;
        private float _lastNow;
        private bool _wasLaserOn;
        private bool _wasSprinting;
        private float _quietUntil;
        private bool _jostled;
        private float _lastJostleAt;

        public void Reset()
        {
            _have = false;
        }

        public HandlingCue Step(int bodyId, bool alive, float spawnTime, bool laserOn,
            bool hasLaserModule, bool sprinting, bool grounded, float now,
            in HandlingFoleyTuning t)
        {
            if (!_have || bodyId != _bodyId || alive != _alive || spawnTime != _spawnTime
                || now < _lastNow || now - _lastNow > 0.25f)
            {
                Baseline(bodyId, alive, spawnTime, laserOn, sprinting, now, in t);
                return HandlingCue.None;
            }
            _lastNow = now;
            bool flip = laserOn != _wasLaserOn;
            bool spin = sprinting && !_wasSprinting;
            _wasLaserOn = laserOn;
            _wasSprinting = sprinting;
            if (!alive) return HandlingCue.None;
            bool settled = now >= _quietUntil;
            HandlingCue cue = HandlingCue.None;
            if (flip && hasLaserModule && settled)
                cue |= HandlingCue.LaserToggle;
            if (spin && grounded && settled
                && (!_jostled || now < _lastJostleAt || now - _lastJostleAt >= t.SprintCooldownSeconds))
            {
                _jostled = true;
                _lastJostleAt = now;
                cue |= HandlingCue.SprintStart;
            }
            return cue;
        }

        private void Baseline(int bodyId, bool alive, float spawnTime, bool laserOn,
            bool sprinting, float now, in HandlingFoleyTuning t)
        {
            _have = true;
            _bodyId = bodyId;
            _alive = alive;
            _spawnTime = spawnTime;
            _lastNow = now;
            _wasLaserOn = laserOn;
            _wasSprinting = sprinting;
            float settle = Mathf.Max(0f, t.SettleSeconds);
            _quietUntil = Mathf.Max(now + settle, spawnTime + settle);
            if (_jostled && now < _lastJostleAt) _jostled = false;
        }
    }

    /// <summary>
    /// The presentation knobs: dB trims, per-cue pitch with seeded
    /// jitter, the sprint debounce, and the settle that keeps spawns and
    /// body swaps from reading as presses.
    /// </summary>
    [System.Serializable]
    public struct HandlingFoleyTuning
    {
        [Tooltip("dB on the laser switch click on top of its LaserToggle row (the row is its level: SD-1 measured it with nothing added). Range -18..6.")]
        public float LaserClickDb;

        [Tooltip("Pitch of the laser switch click. 1: the recipe as built. Range 0.7..1.4.")]
        public float LaserClickPitch;

        [Tooltip("Pitch jitter on the laser click, +/- this share. Small: a switch is the same switch every time. Range 0..0.1.")]
        public float LaserPitchJitter;

        [Tooltip("dB on the sprint gear jostle, on top of its SprintStart row and your own feet's trim. Range -18..6.")]
        public float SprintStartDb;

        [Tooltip("Seconds: at most one sprint jostle this often, so stutter-sprinting is not a rattle. 0.6 per the design. Range 0..2.")]
        public float SprintCooldownSeconds;

        [Tooltip("Pitch jitter on the sprint jostle, +/- this share. Range 0..0.1.")]
        public float SprintPitchJitter;

        [Tooltip("Seconds after a spawn, or the ears moving to a body, in which neither sound plays: a spawn with the laser on or the sprint key held is not a press. 0.25 per the design. Range 0..1.")]
        public float SettleSeconds;

        [Tooltip("Sprint jostle pitch per gun kind in hand: rifle, SMG, sniper, shotgun, pistol, knife. The weapon swap's table (SD-2). Range 0.7..1.4 each.")]
        public float[] SprintPitchByKind;

        public const float DefaultSprintCooldownSeconds = 0.6f;
        public const float DefaultSettleSeconds = 0.25f;
        public const float DefaultLaserPitchJitter = 0.02f;
        public const float DefaultSprintPitchJitter = 0.03f;

        public static float[] DefaultSprintPitchByKind()
        {
            return new[] { 1f, 1.06f, 0.9f, 0.92f, 1.15f, 1f };
        }

        public static HandlingFoleyTuning Default
        {
            get
            {
                return new HandlingFoleyTuning
                {
                    LaserClickDb = 0f,
                    LaserClickPitch = 1f,
                    LaserPitchJitter = DefaultLaserPitchJitter,
                    SprintStartDb = 0f,
                    SprintCooldownSeconds = DefaultSprintCooldownSeconds,
                    SprintPitchJitter = DefaultSprintPitchJitter,
                    SettleSeconds = DefaultSettleSeconds,
                    SprintPitchByKind = DefaultSprintPitchByKind(),
                };
            }
        }

        public float SprintPitchFor(WeaponKind kind)
        {
            int i = (int)kind;
            if (SprintPitchByKind == null || i < 0 || i >= SprintPitchByKind.Length) return 1f;
            float raw = SprintPitchByKind[i];
            return raw > 0f ? raw : 1f;
        }
    }
}
