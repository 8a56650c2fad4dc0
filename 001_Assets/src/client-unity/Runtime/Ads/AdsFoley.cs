using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    public sealed class AdsFoley : MonoBehaviour
    {
        public static AdsFoleyTuning Tuning = AdsFoleyTuning.Default;

        private readonly AdsFoleyEar _ear = new AdsFoleyEar();
        private readonly GameAudioFoleySink _sink = new GameAudioFoleySink();
        private GameRunner _runner;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<AdsFoley>() == null) r.gameObject.AddComponent<AdsFoley>();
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

        private void OnTick(Sim.Sim sim)
        {
            CombatantState ears = ViewTarget.Resolve(_runner);
            bool voiced = FoleyEars.Voiced(ears, _runner.LocalPlayer, _runner.IsNetClient);
            _sink.Audio = GameAudio.Instance; // the instance turns up mid-match now and then
            _ear.Tick(ears, voiced, sim.Config, sim.Time, _sink);
        }
    }

    /// <summary>
    /// "ADS foley": one rustle on each true edge of the ADS blend, in as the sights come up, out as
    /// they go back down, pitched by the held weapon's kind and jittered per play. One cue per edge,
    /// and the rate gate keeps a spam-clicked ADS button to at most one rustle per transition.
    /// </summary>
    public sealed class AdsFoleyEar
    {
        private readonly AimEdges _edges = new AimEdges();
        private FoleyJitter _jitter = new FoleyJitter(0xA1D5_F01Eu);

        public void Reset() => _edges.Reset();

        /// True edges of the ADS blend, voiced foley. The jitter is local state only (no match state, no sim risk).
        public void Tick(CombatantState ears, bool voiced, GameConfig cfg, float now, FootstepEmitter.IFoleySink sink)
        {
            if (ears == null || !voiced) { _edges.Reset(); return; } // spectator, unattached: no stream, no stale baseline
            AdsFoleyTuning t = AdsFoley.Tuning;
            AimCue cue = _edges.Step(ears.Id, ears.Alive, ears.LastSpawnTime, ears.AdsBlend, now, t);
            if (cue == AimCue.None || sink == null) return;
            WeaponKind kind = FoleyEars.HeldKind(cfg, ears);
            // The jitter stream steps once per voiced cue.
            float pitch = t.PitchFor(kind) * _jitter.Next(t.PitchJitter);
            SoundId id = cue == AimCue.AimIn ? SoundId.AimIn : SoundId.AimOut;
            float db = cue == AimCue.AimIn ? t.AimInDb : t.AimOutDb;
            Vector3 at = cfg != null ? SimConv.ToUnity(ears.EyePosition(cfg)) : SimConv.ToUnity(ears.Position);
            sink.PlayFoley(id, true, at, db, pitch, step: true);
        }
    }

    /// <summary>
    /// True-edge sensing on the ADS blend. Travel is measured from the direction's own last
    /// extreme, not the last sample, so a jump between samples cannot outrun a threshold, and the
    /// hysteresis band keeps a small correction of the blend from counting as a reversal. A new
    /// body, a death or respawn, a rewind or a long gap re-baselines instead of cueing, and a dead
    /// body never cues.
    /// </summary>
    public sealed class AimEdges
    {
        /// <summary>A gap longer than this re-baselines instead of cueing: a reset, a demo seek, a match change.</summary>
        public const float RebaseGapSeconds = 0.25f;

        private enum Direction : byte { Unknown, Rising, Falling }

        private bool _have;
        private int _bodyId = -1;
        private bool _alive;
        private float _spawnTime;
        private float _lastNow;
        private Direction _dir;
        private float _extreme;
        private bool _cued;
        private float _lastCueAt;

        public void Reset() => _have = false;

        /// <summary>
        /// One sample of the watched body's ADS blend. A change of body, of life or of spawn time
        /// starts a fresh stream.
        /// </summary>
        public AimCue Step(int bodyId, bool alive, float spawnTime, float blend, float now, in AdsFoleyTuning t)
        {
            if (!_have || bodyId != _bodyId || alive != _alive || spawnTime != _spawnTime || now < _lastNow || now - _lastNow > RebaseGapSeconds)
            {
                Baseline(bodyId, alive, spawnTime, blend, now);
                return AimCue.None;
            }
            _lastNow = now;
            if (!alive) return AimCue.None;
            float hyst = Mathf.Max(0f, t.ReverseHysteresis);
            switch (_dir)
            {
                case Direction.Unknown:
                    {
                        bool rising = blend > _extreme + hyst;
                        bool falling = blend < _extreme - hyst;
                        if (rising) { _dir = Direction.Rising; _extreme = blend; }
                        else if (falling) { _dir = Direction.Falling; _extreme = blend; }
                        return AimCue.None;
                    }
                case Direction.Rising:
                    {
                        if (blend >= _extreme) { _extreme = blend; return AimCue.None; }
                        if (blend > _extreme - hyst) return AimCue.None;
                        float peak = _extreme;
                        _dir = Direction.Falling; _extreme = blend;
                        if (!(peak > t.LowerFloor)) return AimCue.None;
                        return Gate(AimCue.AimOut, now, t);
                    }
                default:
                    {
                        if (blend <= _extreme) { _extreme = blend; return AimCue.None; }
                        if (blend < _extreme + hyst) return AimCue.None;
                        float trough = _extreme;
                        _dir = Direction.Rising; _extreme = blend;
                        if (!(trough < t.RaiseCeiling)) return AimCue.None;
                        return Gate(AimCue.AimIn, now, t);
                    }
            }
        }

        /// <summary>
        /// The rate floor, one gate over both cues: a minimum gap between aim cues, whichever
        /// asked, so a spam-clicked button cannot stack rustles.
        /// </summary>
        private AimCue Gate(AimCue cue, float now, in AdsFoleyTuning t)
        {
            if (_cued && now >= _lastCueAt && now - _lastCueAt < t.MinGapSeconds) return AimCue.None;
            _cued = true; _lastCueAt = now;
            return cue;
        }

        private void Baseline(int bodyId, bool alive, float spawnTime, float blend, float now)
        {
            _have = true;
            _bodyId = bodyId;
            _alive = alive;
            _spawnTime = spawnTime;
            if (_cued && now < _lastCueAt) _cued = false; // a rewind forgets the last cue
            _lastNow = now;
            _extreme = blend;
            // A fresh stream commits falling at an empty blend, so the first raise is heard, rising
            // at a full one, so the first lower is heard, and Unknown in between, so the first real
            // move decides.
            if (blend <= 0f) _dir = Direction.Falling;
            else if (blend >= 1f) _dir = Direction.Rising;
            else _dir = Direction.Unknown;
        }
    }
}
