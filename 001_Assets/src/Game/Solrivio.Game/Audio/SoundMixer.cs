/*
 * Mixes one-shot sounds and looping beds through a fixed pool of Unity AudioSources, with a flat
 * (2D) block first and a spatial (3D) block after it. User volumes per bus and a master level are
 * stored through Prefs. Play records per-voice bookkeeping arrays after Acquire picks a slot or
 * steals one. Update must then run each frame: it moves the listener, estimates the summed peak of
 * everything sounding, and drives a soft limiter whose gain drops at once and recovers over
 * LimiterReleaseSeconds. It then pushes the resulting attenuation and muffle cutoff onto playing
 * voices and loops. Every mixer instance shares the static bus-volume cache and the master level.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Handle for one looping source made by CreateLoop. Callers change BaseGain, and Update turns
    /// that into the source's volume, starting or stopping playback around a 0.0005 threshold.
    /// </summary>
    public sealed class LoopVoice
    {
        public AudioSource Source;

        public SoundId Id;

        public SoundBus Bus;

        public float BaseGain;

        /// <summary>
        /// When false, LoopGain ignores the limiter and duck attenuation for this loop, so it keeps
        /// full level.
        /// </summary>
        public bool Duckable = true;
    }

    public sealed class SoundMixer
    {

        public const string VolumePref = "solrivio.volume";

        /// <summary>
        /// Pool sizes: desktop gets 12 flat plus 20 spatial, so 32 voices, and WebGL gets 6 plus 8,
        /// so 14.
        /// </summary>
        private const int FlatVoicesDesktop = 12;

        private const int SpatialVoicesDesktop = 20;

        private const int FlatVoicesWeb = 6;

        private const int SpatialVoicesWeb = 8;

        private const float DefaultMinDistance = 4f;

        private const float DefaultMaxDistance = 60f;

        /// <summary>
        /// Cutoff that means no filtering. Play and Update take the lower of a voice's cutoff and
        /// the muffle value, so this value leaves the filter fully open.
        /// </summary>
        public const float OpenCutoff = 22000f;

        /// <summary>
        /// Soft-knee limiter bounds: summed peaks up to KneeStart pass unchanged, and above it
        /// Pullback curves the output toward KneeLimit without reaching it.
        /// </summary>
        private const float KneeStart = 0.5f;

        private const float KneeLimit = 0.891f;

        public const float DefaultLimiterReleaseSeconds = 0.3f;

        /// <summary>
        /// Static and writable, so a change applies to every mixer on its next Update.
        /// </summary>
        public static float LimiterReleaseSeconds = DefaultLimiterReleaseSeconds;

        /// <summary>
        /// Minimum change in attenuation before Update rewrites every playing one-shot volume.
        /// </summary>
        private const float VolumeWriteStep = 0.005f;

        /// <summary>
        /// Cached user bus volumes indexed by (int)SoundBus; null means reload from Prefs on the
        /// next access.
        /// </summary>
        private static float[] _busVolume;

        /// <summary>
        /// Upper bound of the master level: 2 off WebGL, which allows boost above unity, and 1 on
        /// WebGL.
        /// </summary>
        public static float MasterMax
        {
            get
            {
                if (Application.platform != RuntimePlatform.WebGLPlayer)
                {
                    return 2f;
                }
                return 1f;
            }
        }

        /// <summary>
        /// Loaded lazily from Prefs on first read (the -1 sentinel), with default 0.8 and clamped
        /// to 0..MasterMax. The setter clamps the value and persists it immediately.
        /// </summary>
        public static float MasterLevel
        {
            get
            {
                if (_masterLevel < 0f)
                {
                    _masterLevel = Mathf.Clamp(Prefs.GetFloat(VolumePref, 0.8f), 0f, MasterMax);
                }
                return _masterLevel;
            }
            set
            {
                _masterLevel = Mathf.Clamp(value, 0f, MasterMax);
                Prefs.SetFloat(VolumePref, _masterLevel);
            }
        }

        /// <summary>
        /// Master level capped at 1; this is the multiplier applied to every source volume. Setting
        /// it writes MasterLevel, so a value above 1 is kept as boost. Example: level 1.5 gives
        /// MasterVolume 1 and MasterBoost 1.5.
        /// </summary>
        public static float MasterVolume
        {
            get
            {
                return Mathf.Min(MasterLevel, 1f);
            }
            set
            {
                MasterLevel = value;
            }
        }

        /// <summary>
        /// The part of the master level at or above unity; returns 1 whenever the level is below 1.
        /// </summary>
        public static float MasterBoost
        {
            get
            {
                return Mathf.Max(MasterLevel, 1f);
            }
        }

        /// <summary>
        /// Default user volume per bus, indexed by (int)SoundBus; its length also sizes the
        /// bus-volume cache.
        /// </summary>
        private static readonly float[] BusDefault = new float[6] { 1f, 1f, 1f, 1f, 1f, 0.35f };

        /// <summary>
        /// Negative until MasterLevel first reads Prefs.
        /// </summary>
        private static float _masterLevel = -1f;

        public const string MixVersionPref = "solrivio.audio.mixv2";

        /// <summary>
        /// Fills the cache once, reading each bus's stored value with its default as fallback and
        /// clamping it to 0..1.
        /// </summary>
        private static void EnsureBusVolumeLoaded()
        {
            if (_busVolume != null)
            {
                return;
            }
            _busVolume = new float[BusDefault.Length];
            for (int i = 0; i < _busVolume.Length; i++)
            {
                _busVolume[i] = Mathf.Clamp01(Prefs.GetFloat(BusVolumePrefKey((SoundBus)i), BusDefault[i]));
            }
        }

        /// <summary>
        /// One-time migration gated by the MixVersionPref marker. A stored ambience volume higher
        /// than its default is deleted so the default applies; lower values and NaN are kept.
        /// Returns true only on the run that writes the marker, and false on every run after that.
        /// </summary>
        public static bool ApplyMixVersionReset()
        {
            if (Prefs.HasKey(MixVersionPref))
            {
                return false;
            }
            string key = BusVolumePrefKey(SoundBus.Ambience);
            float defaultLevel = BusDefault[(int)SoundBus.Ambience];
            if (Prefs.HasKey(key))
            {
                float stored = Prefs.GetFloat(key, defaultLevel);
                if (!float.IsNaN(stored) && stored > defaultLevel)
                {
                    Prefs.DeleteKey(key);
                }
            }
            Prefs.SetInt(MixVersionPref, 1);
            return true;
        }

        /// <summary>
        /// Unity calls this after the first scene loads. When the migration ran, the cache is
        /// dropped so the deleted key is read again as its default.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void RunStartupMixReset()
        {
            if (ApplyMixVersionReset())
            {
                _busVolume = null;
            }
        }

        /// <summary>
        /// Forces the next bus-volume read to come from Prefs again.
        /// </summary>
        public static void ForgetBusVolumes()
        {
            _busVolume = null;
        }

        /// <summary>
        /// The key is the enum member's name, lowercased, after a fixed prefix, so renaming a
        /// SoundBus member changes which stored value it reads.
        /// </summary>
        public static string BusVolumePrefKey(SoundBus bus)
        {
            return "solrivio.vol." + bus.ToString().ToLowerInvariant();
        }

        public static float DefaultBusVolume(SoundBus bus)
        {
            return BusDefault[(int)bus];
        }

        public static float GetBusVolume(SoundBus bus)
        {
            EnsureBusVolumeLoaded();
            return _busVolume[(int)bus];
        }

        /// <summary>
        /// Writes the clamped value to the cache and to Prefs together. One-shots already playing
        /// keep the bus volume baked into their stored gain, while loops read it again on each
        /// Update.
        /// </summary>
        public static void SetBusVolume(SoundBus bus, float value)
        {
            EnsureBusVolumeLoaded();
            float clamped = Mathf.Clamp01(value);
            _busVolume[(int)bus] = clamped;
            Prefs.SetFloat(BusVolumePrefKey(bus), clamped);
        }

        /// <summary>
        /// Loop volume is base gain times master times user bus volume, times attenuation only for
        /// duckable loops. Example: 0.5 * 0.8 * 0.35 * 0.9 = 0.126; a null loop yields 0.
        /// </summary>
        public static float LoopGain(LoopVoice loop, float masterVolume, float attenuation)
        {
            if (loop == null)
            {
                return 0f;
            }
            float duckGain = (loop.Duckable ? attenuation : 1f);
            return loop.BaseGain * masterVolume * GetBusVolume(loop.Bus) * duckGain;
        }

        /// <summary>
        /// Parallel per-voice arrays that all share the voice slot index: indices below _flatCount
        /// are 2D, and the rest are 3D.
        /// </summary>
        private readonly AudioSource[] _src;

        private readonly AudioLowPassFilter[] _lowPass;

        /// <summary>
        /// Gain from OneShotGain, stored before master volume and limiter attenuation are applied.
        /// </summary>
        private readonly float[] _base;

        /// <summary>
        /// DSP start time and the time the clip ends. A voice counts as sounding only within
        /// [startAt, freeAt), and it is free from freeAt on.
        /// </summary>
        private readonly double[] _startAt;

        private readonly double[] _freeAt;

        /// <summary>
        /// Actor that played the voice, or -1 for none; together with _gun it caps simultaneous gun
        /// voices per actor.
        /// </summary>
        private readonly int[] _actor;

        private readonly bool[] _gun;

        /// <summary>
        /// Yielding voices never steal a busy slot, and they are the first voices to be stolen.
        /// </summary>
        private readonly bool[] _yields;

        private readonly Vector3[] _at;

        private readonly float[] _maxDistance;

        private readonly float[] _minDistance;

        private readonly int _flatCount;

        private readonly int _spatialCount;

        private readonly List<LoopVoice> _loops = new List<LoopVoice>();

        /// <summary>
        /// Cutoff requested at Play, kept so a later muffle change can be combined with it.
        /// </summary>
        private readonly float[] _cutoff;

        /// <summary>
        /// Per-voice peak envelope, which Update uses to estimate the instantaneous level.
        /// </summary>
        private readonly PeakEnvelope[] _env;

        private readonly float[] _pitch;

        private readonly Transform _parent;

        /// <summary>
        /// Listener position from the last Update; Audibility measures distance from it.
        /// </summary>
        private Vector3 _listener;

        /// <summary>
        /// Round-robin start points for the flat and spatial blocks, counted from each block's
        /// first slot.
        /// </summary>
        private int _nextFlat;

        private int _nextSpatial;

        /// <summary>
        /// _duck is the clamped duck input, _knee is the limiter gain and _attenuation is their
        /// product. The _applied fields record what was last written to sources, so Update can skip
        /// frames where nothing changed.
        /// </summary>
        private float _duck = 1f;

        private float _knee = 1f;

        private float _appliedKnee = 1f;

        private float _attenuation = 1f;

        private float _appliedAttenuation = 1f;

        private float _muffle = OpenCutoff;

        private float _appliedMuffle = OpenCutoff;

        public const float NoEngineRolloff = float.MaxValue;

        public int Steals { get; private set; }

        public int Drops { get; private set; }

        public int PeakVoices { get; private set; }

        /// <summary>
        /// Estimated summed output peak after master and attenuation from the latest Update, and
        /// the highest value seen so far.
        /// </summary>
        public float PeakEstimate { get; private set; }

        public float PeakEstimateMax { get; private set; }

        public float LimiterGain
        {
            get
            {
                return _knee;
            }
        }

        public int VoiceCount
        {
            get
            {
                return _src.Length;
            }
        }

        /// <summary>
        /// Builds the voice pool under parent. Spatial voices get logarithmic rolloff with default
        /// distances, doppler is off for every voice, and low-pass filters are added only off
        /// WebGL, which leaves the _lowPass slots null there.
        /// </summary>
        public SoundMixer(Transform parent)
        {
            _parent = parent;
            bool isWeb = Application.platform == RuntimePlatform.WebGLPlayer;
            _flatCount = (isWeb ? FlatVoicesWeb : FlatVoicesDesktop);
            _spatialCount = (isWeb ? SpatialVoicesWeb : SpatialVoicesDesktop);
            int voiceCount = _flatCount + _spatialCount;
            _src = new AudioSource[voiceCount];
            _lowPass = new AudioLowPassFilter[voiceCount];
            _base = new float[voiceCount];
            _startAt = new double[voiceCount];
            _freeAt = new double[voiceCount];
            _actor = new int[voiceCount];
            _gun = new bool[voiceCount];
            _yields = new bool[voiceCount];
            _at = new Vector3[voiceCount];
            _maxDistance = new float[voiceCount];
            _minDistance = new float[voiceCount];
            _cutoff = new float[voiceCount];
            _env = new PeakEnvelope[voiceCount];
            _pitch = new float[voiceCount];
            for (int i = 0; i < voiceCount; i++)
            {
                bool spatial = i >= _flatCount;
                GameObject gameObject = new GameObject(spatial ? ("Voice 3D " + (i - _flatCount)) : ("Voice 2D " + i));
                gameObject.transform.SetParent(parent, false);
                AudioSource audioSource = gameObject.AddComponent<AudioSource>();
                audioSource.playOnAwake = false;
                audioSource.loop = false;
                audioSource.dopplerLevel = 0f;
                audioSource.spatialBlend = (spatial ? 1f : 0f);
                if (spatial)
                {
                    audioSource.rolloffMode = AudioRolloffMode.Logarithmic;
                    audioSource.minDistance = DefaultMinDistance;
                    audioSource.maxDistance = DefaultMaxDistance;
                }
                if (!isWeb)
                {
                    AudioLowPassFilter audioLowPassFilter = gameObject.AddComponent<AudioLowPassFilter>();
                    audioLowPassFilter.cutoffFrequency = OpenCutoff;
                    _lowPass[i] = audioLowPassFilter;
                }
                _src[i] = audioSource;
                // -1 marks no owning actor. Because the freeAt entries start at zero, each slot
                // counts as free from the start.
                _actor[i] = -1;
                _maxDistance[i] = DefaultMaxDistance;
                _minDistance[i] = DefaultMinDistance;
                _cutoff[i] = OpenCutoff;
                _pitch[i] = 1f;
            }
        }

        /// <summary>
        /// Creates a silent, looping 2D source registered with this mixer. It stays stopped until
        /// the caller raises BaseGain and Update finds the resulting gain above 0.0005.
        /// </summary>
        public LoopVoice CreateLoop(SoundId id, AudioClip clip, bool duckable)
        {
            GameObject gameObject = new GameObject("Loop " + id);
            gameObject.transform.SetParent(_parent, false);
            AudioSource audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.loop = true;
            audioSource.spatialBlend = 0f;
            audioSource.dopplerLevel = 0f;
            audioSource.clip = clip;
            audioSource.volume = 0f;
            audioSource.bypassReverbZones = BypassesReverb(id);
            LoopVoice loopVoice = new LoopVoice
            {
                Source = audioSource,
                Id = id,
                Bus = SoundDefs.BusOf(id),
                BaseGain = 0f,
                Duckable = duckable
            };
            _loops.Add(loopVoice);
            return loopVoice;
        }

        /// <summary>
        /// Sounds on the Ui and Ambience buses skip reverb zones; every other bus goes through
        /// them.
        /// </summary>
        public static bool BypassesReverb(SoundId id)
        {
            SoundBus soundBus = SoundDefs.BusOf(id);
            if (soundBus != SoundBus.Ui)
            {
                return soundBus == SoundBus.Ambience;
            }
            return true;
        }

        /// <summary>
        /// Flat one-shots ignore position, use the open cutoff and play on their sound's own bus,
        /// because theirs is false.
        /// </summary>
        public void PlayFlat(SoundId id, AudioClip clip, float extraDb = 0f, float pitch = 1f, double when = 0.0, int actor = -1, bool isGun = false, bool yields = false)
        {
            Play(id, clip, false, Vector3.zero, extraDb, pitch, when, OpenCutoff, actor, isGun, DefaultMaxDistance, -1f, yields);
        }

        public void PlayAt(SoundId id, AudioClip clip, Vector3 position, float extraDb = 0f, float pitch = 1f, double when = 0.0, float cutoffHz = OpenCutoff, int actor = -1, bool isGun = false, float maxDistance = DefaultMaxDistance, float minDistance = -1f, bool yields = false, bool theirs = false)
        {
            Play(id, clip, true, position, extraDb, pitch, when, cutoffHz, actor, isGun, maxDistance, minDistance, yields, theirs);
        }

        /// <summary>
        /// Only OwnGun is rerouted: a remote player's own-gun sound plays on RemoteGun, so it takes
        /// that bus's level and user volume.
        /// </summary>
        public static SoundBus BusFor(SoundId id, bool theirs)
        {
            SoundBus soundBus = SoundDefs.BusOf(id);
            if (!theirs || soundBus != SoundBus.OwnGun)
            {
                return soundBus;
            }
            return SoundBus.RemoteGun;
        }

        /// <summary>
        /// Combines the bus dB, the sound's GainDb and extraDb through SoundDefs.Db, then scales
        /// the result by the user volume of the chosen bus.
        /// </summary>
        public static float OneShotGain(SoundId id, float extraDb, bool theirs)
        {
            SoundBus soundBus = BusFor(id, theirs);
            return SoundDefs.Db(SoundDefs.BusDb[(int)soundBus] + SoundDefs.Of(id).GainDb) * SoundDefs.Db(extraDb) * GetBusVolume(soundBus);
        }

        /// <summary>
        /// A negative minDistance means use the default of 4, and the result is kept just under
        /// maxDistance. Example: min -1 with max 3 gives min(4, 2.997) = 2.997.
        /// </summary>
        internal static float ResolveMinDistance(float minDistance, float maxDistance)
        {
            if (minDistance < 0f)
            {
                minDistance = DefaultMinDistance;
            }
            return Mathf.Min(minDistance, maxDistance * 0.999f);
        }

        /// <summary>
        /// Does nothing for a null clip, zero master volume, or a gain at or below 0.0005.
        /// Otherwise it asks Acquire for a slot and counts a Drop if none is found. It then records
        /// the voice's state and starts it immediately or at the scheduled DSP time.
        /// </summary>
        private void Play(SoundId id, AudioClip clip, bool spatial, Vector3 position, float extraDb, float pitch, double when, float cutoffHz, int actor, bool isGun, float maxDistance, float minDistance = -1f, bool yields = false, bool theirs = false)
        {
            if (!(clip == null) && !(MasterVolume <= 0f))
            {
                float gain = OneShotGain(id, extraDb, theirs);
                if (!(gain <= 0.0005f))
                {
                    double dspTime = AudioSettings.dspTime;
                    double startAt = ((when > 0.0) ? when : dspTime);
                    // Real playback length follows pitch, with the pitch magnitude floored at
                    // 0.05. Example: a 2 s clip at pitch 0.5 occupies the voice for 4 s.
                    double duration = (double)clip.length / Mathf.Max(0.05f, Mathf.Abs(pitch));
                    float resolvedMinDistance = ResolveMinDistance(minDistance, maxDistance);
                    int voice = Acquire(spatial, position, gain, maxDistance, resolvedMinDistance, actor, isGun, yields, dspTime);
                    if (voice < 0)
                    {
                        Drops++;
                        return;
                    }
                    AudioSource audioSource = _src[voice];
                    audioSource.clip = clip;
                    audioSource.pitch = pitch;
                    audioSource.bypassReverbZones = BypassesReverb(id);
                    _base[voice] = gain;
                    _actor[voice] = actor;
                    _gun[voice] = isGun;
                    _yields[voice] = yields;
                    _at[voice] = position;
                    _maxDistance[voice] = maxDistance;
                    _minDistance[voice] = resolvedMinDistance;
                    _startAt[voice] = startAt;
                    _freeAt[voice] = startAt + duration;
                    _cutoff[voice] = cutoffHz;
                    _env[voice] = SoundBank.EnvelopeOf(clip);
                    _pitch[voice] = Mathf.Max(0.05f, Mathf.Abs(pitch));
                    // Uses the current attenuation so a new voice matches the limiter before the
                    // next Update runs.
                    audioSource.volume = gain * MasterVolume * _attenuation;
                    if (spatial)
                    {
                        audioSource.transform.position = position;
                        audioSource.maxDistance = maxDistance;
                        audioSource.minDistance = resolvedMinDistance;
                    }
                    if (_lowPass[voice] != null)
                    {
                        // Muffle can only lower the cutoff requested here.
                        _lowPass[voice].cutoffFrequency = Mathf.Min(cutoffHz, _muffle);
                    }
                    if (when > 0.0)
                    {
                        audioSource.PlayScheduled(when);
                    }
                    else
                    {
                        audioSource.Play();
                    }
                }
            }
        }

        /// <summary>
        /// Chooses a slot in the flat or spatial block, trying these steps in order. If the same
        /// actor already has two or more gun voices sounding, steal the oldest. Otherwise take the
        /// next free slot, round-robin. If the new sound yields, give up. Next, steal the quietest
        /// yielding voice. As a last step, steal the quietest voice only when it is strictly
        /// quieter than the newcomer; otherwise return -1.
        /// </summary>
        private int Acquire(bool spatial, Vector3 position, float gain, float maxDistance, float minDistance, int actor, bool isGun, bool yields, double now)
        {
            int from = (spatial ? _flatCount : 0);
            int to = (spatial ? _src.Length : _flatCount);
            if (isGun && actor >= 0)
            {
                int gunCount = 0;
                int oldest = -1;
                double oldestStart = double.MaxValue;
                for (int i = from; i < to; i++)
                {
                    // Counts only voices actually sounding now, so scheduled shots that have not
                    // started are ignored.
                    if (_gun[i] && _actor[i] == actor && !(now < _startAt[i]) && !(now >= _freeAt[i]))
                    {
                        gunCount++;
                        if (_startAt[i] < oldestStart)
                        {
                            oldestStart = _startAt[i];
                            oldest = i;
                        }
                    }
                }
                if (gunCount >= 2 && oldest >= 0)
                {
                    _src[oldest].Stop();
                    Steals++;
                    return Advance(spatial, oldest);
                }
            }
            for (int offset = 0; offset < to - from; offset++)
            {
                // Starts from the block's round-robin cursor and wraps within the block.
                int voice = from + ((spatial ? _nextSpatial : _nextFlat) + offset) % (to - from);
                if (!(now < _freeAt[voice]))
                {
                    return Advance(spatial, voice);
                }
            }
            if (yields)
            {
                return -1;
            }
            int sweetener = QuietestIn(from, to, spatial, true);
            if (sweetener >= 0)
            {
                _src[sweetener].Stop();
                Steals++;
                return Advance(spatial, sweetener);
            }
            float incoming = Audibility(gain, spatial, position, maxDistance, minDistance);
            int quietest = QuietestIn(from, to, spatial, false);
            if (quietest < 0)
            {
                return -1;
            }
            // Ties keep the existing voice, so equal audibility drops the newcomer.
            if (Audibility(_base[quietest], spatial, _at[quietest], _maxDistance[quietest], _minDistance[quietest]) >= incoming)
            {
                return -1;
            }
            _src[quietest].Stop();
            Steals++;
            return Advance(spatial, quietest);
        }

        /// <summary>
        /// Returns the slot with the lowest Audibility in the range, optionally counting only
        /// yielding slots, or -1 if no slot qualifies.
        /// </summary>
        private int QuietestIn(int from, int to, bool spatial, bool sweetenersOnly)
        {
            int result = -1;
            float lowest = float.MaxValue;
            for (int i = from; i < to; i++)
            {
                if (!sweetenersOnly || _yields[i])
                {
                    float audibility = Audibility(_base[i], spatial, _at[i], _maxDistance[i], _minDistance[i]);
                    if (audibility < lowest)
                    {
                        lowest = audibility;
                        result = i;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Moves the block's cursor to the slot after voice, wrapping at the end. Example on
        /// desktop: spatial voice 31 gives (31 - 12 + 1) % 20 = 0.
        /// </summary>
        private int Advance(bool spatial, int voice)
        {
            int from = (spatial ? _flatCount : 0);
            int count = (spatial ? _src.Length : _flatCount) - from;
            int next = (voice - from + 1) % count;
            if (spatial)
            {
                _nextSpatial = next;
            }
            else
            {
                _nextFlat = next;
            }
            return voice;
        }

        /// <summary>
        /// Rough linear estimate of loudness at the listener: full gain inside minDistance, zero
        /// beyond maxDistance and linear in between. Example: gain 1, min 4, max 60 and distance 32
        /// give 28 / 56 = 0.5. Flat voices return their gain unchanged.
        /// </summary>
        private float Audibility(float gain, bool spatial, Vector3 position, float maxDistance, float minDistance)
        {
            if (!spatial)
            {
                return gain;
            }
            float distance = Vector3.Distance(_listener, position);
            if (distance <= minDistance)
            {
                return gain;
            }
            if (distance >= maxDistance)
            {
                return 0f;
            }
            return gain * (maxDistance - distance) / Mathf.Max(0.01f, maxDistance - minDistance);
        }

        /// <summary>
        /// Uses unscaled delta time, so the limiter release does not depend on Time.timeScale.
        /// </summary>
        public void Update(Vector3 listener, float duck, float muffleHz)
        {
            Update(listener, duck, muffleHz, Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Per-frame pass with dt passed explicitly. It estimates the summed peak, moves the
        /// limiter, updates stats and loops, and rewrites one-shot volumes and cutoffs only when
        /// they have moved enough.
        /// </summary>
        public void Update(Vector3 listener, float duck, float muffleHz, float dt)
        {
            _listener = listener;
            _duck = Mathf.Clamp01(duck);
            _muffle = muffleHz;
            double dspTime = AudioSettings.dspTime;
            float sum = 0f;
            int activeVoices = 0;
            for (int i = 0; i < _src.Length; i++)
            {
                if (!(dspTime < _startAt[i]) && !(dspTime >= _freeAt[i]))
                {
                    activeVoices++;
                    float gain = Audibility(_base[i], i >= _flatCount, _at[i], _maxDistance[i], _minDistance[i]);
                    // _base already includes the bus volume, so only distance and the envelope are
                    // applied here.
                    sum += VoicePeak(gain, _env[i], dspTime - _startAt[i], _pitch[i]);
                }
            }
            for (int j = 0; j < _loops.Count; j++)
            {
                LoopVoice loopVoice = _loops[j];
                if (!(loopVoice.BaseGain <= 0.001f))
                {
                    // Loop BaseGain does not include bus volume, so it is multiplied in here;
                    // loops at or below 0.001 are skipped.
                    sum += LoopPeak(loopVoice) * GetBusVolume(loopVoice.Bus);
                }
            }
            // The limiter target uses a duck of 1. The duck is applied separately below, so it
            // does not pass through the release curve.
            float target = ComputeAttenuation(sum, 1f, MasterVolume);
            // The limiter gain drops instantly and recovers over LimiterReleaseSeconds.
            _knee = ReleaseToward(_knee, target, dt, LimiterReleaseSeconds);
            _attenuation = _knee * _duck;
            float peak = sum * MasterVolume * _attenuation;
            PeakEstimate = peak;
            if (peak > PeakEstimateMax)
            {
                PeakEstimateMax = peak;
            }
            if (activeVoices > PeakVoices)
            {
                PeakVoices = activeVoices;
            }
            for (int k = 0; k < _loops.Count; k++)
            {
                LoopVoice loop = _loops[k];
                if (!(loop.Source == null))
                {
                    // Loops are updated every frame, regardless of the write thresholds below.
                    float loopGain = LoopGain(loop, MasterVolume, _attenuation);
                    if (loopGain > 0.0005f)
                    {
                        loop.Source.volume = loopGain;
                        if (!loop.Source.isPlaying && loop.Source.clip != null)
                        {
                            loop.Source.Play();
                        }
                    }
                    else if (loop.Source.isPlaying)
                    {
                        loop.Source.Stop();
                    }
                }
            }
            // Forces one last write when the knee has just reached 1, so small leftover steps
            // under VolumeWriteStep do not leave voices slightly attenuated.
            bool kneeReleased = _knee >= 1f && _appliedKnee < 1f;
            bool writeVolume = Mathf.Abs(_attenuation - _appliedAttenuation) >= VolumeWriteStep || kneeReleased;
            // The cutoff is rewritten only after a change of 20 Hz or more.
            bool writeMuffle = Mathf.Abs(_muffle - _appliedMuffle) >= 20f;
            if (!writeVolume && !writeMuffle)
            {
                return;
            }
            if (writeVolume)
            {
                _appliedAttenuation = _attenuation;
                _appliedKnee = _knee;
            }
            if (writeMuffle)
            {
                _appliedMuffle = _muffle;
            }
            for (int l = 0; l < _src.Length; l++)
            {
                // Only playing sources are touched; stopped voices get fresh values at their next
                // Play.
                if (_src[l].isPlaying)
                {
                    if (writeVolume)
                    {
                        _src[l].volume = _base[l] * MasterVolume * _attenuation;
                    }
                    if (writeMuffle && _lowPass[l] != null)
                    {
                        _lowPass[l].cutoffFrequency = Mathf.Min(_cutoff[l], _muffle);
                    }
                }
            }
        }

        /// <summary>
        /// Samples the envelope at clip time, which is elapsed DSP time times the pitch magnitude
        /// (floored at 0.05). With no envelope, the gain itself counts as the peak.
        /// </summary>
        public static float VoicePeak(float gain, PeakEnvelope envelope, double elapsedSeconds, float pitch)
        {
            if (envelope == null)
            {
                return gain;
            }
            return gain * envelope.At(elapsedSeconds * Mathf.Max(0.05f, Mathf.Abs(pitch)));
        }

        /// <summary>
        /// Uses the envelope's overall peak, or 1 when the clip has no envelope or the source is
        /// gone.
        /// </summary>
        private static float LoopPeak(LoopVoice loop)
        {
            PeakEnvelope peakEnvelope = ((loop.Source != null) ? SoundBank.EnvelopeOf(loop.Source.clip) : null);
            return loop.BaseGain * ((peakEnvelope != null) ? peakEnvelope.Peak : 1f);
        }

        /// <summary>
        /// Gain smoother that works in decibels. A target at or below the current value, or a
        /// non-positive release time, is taken at once; a higher target is approached
        /// exponentially. Example: 0.5 toward 1 with dt 0.1 and release 0.3 gives -6.02 dB *
        /// e^-0.333 ≈ -4.31 dB ≈ 0.608. Within 0.01 dB it snaps to the target, and a dt of 0 or
        /// less holds the current value.
        /// </summary>
        public static float ReleaseToward(float applied, float target, float dt, float releaseSeconds)
        {
            target = Mathf.Clamp(target, 0.0001f, 1f);
            if (target <= applied || releaseSeconds <= 0f)
            {
                return target;
            }
            if (dt <= 0f)
            {
                return applied;
            }
            float appliedDb = 20f * Mathf.Log10(Mathf.Max(applied, 0.0001f));
            float targetDb = 20f * Mathf.Log10(target);
            float nextDb = targetDb + (appliedDb - targetDb) * Mathf.Exp(-dt / releaseSeconds);
            if (targetDb - nextDb < 0.01f)
            {
                return target;
            }
            return Mathf.Pow(10f, nextDb / 20f);
        }

        /// <summary>
        /// Gain factor that maps sum to a soft-limited level. Example: sum 1 gives 0.5 + 0.391 * (1
        /// - e^-1.279) ≈ 0.782, so the factor is 0.782.
        /// </summary>
        private static float Pullback(float sum)
        {
            if (sum <= KneeStart)
            {
                return 1f;
            }
            float range = KneeLimit - KneeStart;
            float limited = KneeStart + range * (1f - Mathf.Exp(-(sum - KneeStart) / range));
            return limited / sum;
        }

        /// <summary>
        /// Negative sums are treated as 0 and get no pullback; duck is clamped to 0..1.
        /// </summary>
        public static float LimiterAttenuation(float rawSum, float duck)
        {
            return Mathf.Clamp01(duck) * Pullback(Mathf.Max(0f, rawSum));
        }

        /// <summary>
        /// Returns LimiterAttenuation for the given sum and duck.
        /// </summary>
        public static float ComputeAttenuation(float rawSum, float duck, float masterVolume)
        {
            return LimiterAttenuation(rawSum, duck);
        }

        /// <summary>
        /// One-line diagnostics; the recorded and fallback counts read 0 when bank is null.
        /// </summary>
        public string StatsLine(SoundBank bank)
        {
            object[] values = new object[8]
            {
                _src.Length,
                PeakVoices,
                Steals,
                Drops,
                PeakEstimate,
                PeakEstimateMax,
                (bank != null) ? bank.RecordedCount : 0,
                (bank != null) ? bank.FallbackCount : 0
            };
            return $"audio voices {values[0]} peak_voices {values[1]} steals {values[2]} drops {values[3]} peak_est {(float)values[4]:F2} peak_est_max {(float)values[5]:F2} recorded {values[6]} fallback {values[7]}";
        }
    }
}
