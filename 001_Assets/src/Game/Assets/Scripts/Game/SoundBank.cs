using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The sample envelope of a clip: the loudest absolute sample in each
    /// fixed-length block, the block length in seconds, and the clip peak.
    /// Immutable once built.
    /// </summary>
    public sealed class PeakEnvelope
    {
        public readonly float[] Blocks;
        public readonly float BlockSeconds;
        public readonly float Peak;

        public PeakEnvelope(float[] blocks, float blockSeconds)
        {
            Blocks = blocks ?? Array.Empty<float>();
            BlockSeconds = blockSeconds > 0f ? blockSeconds : SoundBank.EnvelopeBlockSeconds;
            float peak = 0f;
            for (int i = 0; i < Blocks.Length; i++)
            {
                if (Blocks[i] > peak) peak = Blocks[i];
            }
            Peak = peak;
        }

        /// <summary>
        /// The block's peak at clipSeconds in; the clip's last block once past the end
        /// (reads just past the end ride the tail).
        /// </summary>
        public float At(double clipSeconds)
        {
            if (Blocks.Length == 0) return 0f;
            if (clipSeconds <= 0d) return Blocks[0];
            double index = clipSeconds / BlockSeconds;
            // ratio check first: a huge double cast to int is undefined.
            if (index >= Blocks.Length) return Blocks[Blocks.Length - 1];
            return Blocks[(int)index];
        }
    }

    /// <summary>
    /// The sound registry's resolution layer. Every id's clip variations load
    /// from Resources at construction; an id with no recorded clip (or a
    /// synth-only one) takes the procedural fallback instead. Resolution
    /// failures are counters, not exceptions.
    /// </summary>
    public sealed class SoundBank
    {
        static SoundBank _shared;

        public static SoundBank Shared => _shared ?? (_shared = new SoundBank());

        /// <summary>
        /// Drop the cached bank and its envelopes; the next Shared rebuilds the bank.
        /// </summary>
        public static void Reset()
        {
            _shared = null;
            Envelopes.Clear();
        }

        // Load at boot: Resources.Load on the first play-time cue would hitch mid-match.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Warm() { var bank = Shared; }

        static readonly Dictionary<EntityId, PeakEnvelope> Envelopes = new Dictionary<EntityId, PeakEnvelope>();

        readonly AudioClip[][] _clips;
        // ids whose current takes are the procedural fallback (a synth-only id,
        // or a clip id whose variation set did not load). Fixed at construction.
        readonly bool[] _isFallback;
        // The last pick per id, so Pick never repeats it.
        readonly int[] _last;

        /// <summary>Clip ids (not synth-only) with no recorded clip behind them.</summary>
        public int FallbackCount { get; private set; }

        /// <summary>Registry ids with real recorded takes behind them.</summary>
        public int RecordedCount { get; private set; }

        /// <summary>
        /// The block length a built envelope's blocks span: 25 ms.
        /// </summary>
        public const float EnvelopeBlockSeconds = 0.025f;

        // GetData batch: eight blocks' frames a read, folded and discarded,
        // one scratch array reused for the whole envelope pass.
        private const int BlocksPerRead = 8;
        private static float[] _readBuffer;

        /// <summary>
        /// The clip's envelope, built on first ask from its loaded samples;
        /// null for a null clip, a clip not decompressed on load, or one whose
        /// samples could not be loaded or read.
        /// Cached per clip per process run.
        /// </summary>
        public static PeakEnvelope EnvelopeOf(AudioClip clip)
        {
            if (clip == null) return null;
            var id = clip.GetEntityId();
            if (Envelopes.TryGetValue(id, out var envelope)) return envelope;
            envelope = ReadEnvelope(clip);
            Envelopes[id] = envelope;
            return envelope;
        }

        static PeakEnvelope ReadEnvelope(AudioClip clip)
        {
            // WebGL: no sample readback; no envelope
            if (Application.platform == RuntimePlatform.WebGLPlayer) return null;
            // compressed clips would decode on every read; no envelope there
            if (clip.loadType != AudioClipLoadType.DecompressOnLoad) return null;
            // clips loading in background read Unloaded until something forces the load
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
            if (clip.loadState == AudioDataLoadState.Failed) return null;
            int channels = Mathf.Max(1, clip.channels);
            int total = clip.samples; // per channel
            int rate = clip.frequency;
            if (total <= 0 || rate <= 0) return null;
            int block = BlockFrames(rate);
            var blocks = new float[(total + block - 1) / block];
            // batched reads folded into a reused scratch array rather than
            // a buffer the size of the clip
            int span = block * BlocksPerRead;
            float[] buffer;
            if (total < span)
            {
                buffer = new float[total * channels];
            }
            else
            {
                if (_readBuffer == null || _readBuffer.Length != span * channels)
                    _readBuffer = new float[span * channels];
                buffer = _readBuffer;
            }
            int framesPerRead = buffer.Length / channels;
            for (int first = 0; first < total; first += framesPerRead)
            {
                if (!clip.GetData(buffer, first)) return null;
                Fold(blocks, block, buffer, channels, first, Mathf.Min(framesPerRead, total - first));
            }
            return new PeakEnvelope(blocks, (float)block / rate);
        }

        /// <summary>
        /// The envelope of an in-memory interleaved render: the same block
        /// folding over caller-built floats.
        /// </summary>
        public static PeakEnvelope EnvelopeOfSamples(float[] interleaved, int channels, int frequency)
        {
            channels = Mathf.Max(1, channels);
            if (interleaved == null || frequency <= 0)
                return new PeakEnvelope(Array.Empty<float>(), EnvelopeBlockSeconds);
            int total = interleaved.Length / channels;
            int block = BlockFrames(frequency);
            var blocks = new float[(total + block - 1) / block];
            Fold(blocks, block, interleaved, channels, 0, total);
            return new PeakEnvelope(blocks, (float)block / frequency);
        }

        static int BlockFrames(int rate)
        {
            return Mathf.Max(1, Mathf.RoundToInt(rate * EnvelopeBlockSeconds));
        }

        // channel max folded into blocks; a block's value is its LOUDEST
        // channel's peak, so a quiet channel never drags the loud one's
        // envelope down
        static void Fold(float[] blocks, int block, float[] buffer, int channels,
            int firstFrame, int frames)
        {
            for (int f = 0; f < frames; f++)
            {
                int index = (firstFrame + f) / block;
                if (index >= blocks.Length) return; // batch overshot the final block
                float value = blocks[index];
                int at = f * channels;
                for (int c = 0; c < channels; c++)
                {
                    float a = buffer[at + c];
                    if (a < 0f) a = -a;
                    if (a > value) value = a;
                }
                blocks[index] = value;
            }
        }

        // The procedural fallback's takes come from ProceduralAudio.FallbackVariations.
        public SoundBank()
            : this(ProceduralAudio.FallbackVariations) { }

        /// <summary>
        /// variations supplies an id's procedural takes when the clip set has
        /// none (ProceduralAudio.FallbackVariations the default).
        /// </summary>
        public SoundBank(Func<SoundId, AudioClip[]> variations)
        {
            int count = SoundDefs.Count;
            _clips = new AudioClip[count][];
            _isFallback = new bool[count];
            _last = new int[count];
            for (int i = 0; i < count; i++)
            {
                _last[i] = -1;
                SoundDef def = SoundDefs.All[i];
                AudioClip[] variationSet = def.SynthOnly ? null : LoadVariations(def.Path);
                if (variationSet != null && variationSet.Length > 0)
                {
                    _clips[i] = variationSet;
                    RecordedCount++;
                }
                else
                {
                    // no recorded clip (or a synth-only id): the procedural takes
                    _clips[i] = SynthesisedTakes(def.Id, variations);
                    _isFallback[i] = true;
                    // synth-only ids are not counted as missing recordings
                    if (!def.SynthOnly) FallbackCount++;
                }
                // build every take's envelope at boot
                for (int v = 0; v < _clips[i].Length; v++) EnvelopeOf(_clips[i][v]);
            }
        }

        // a take set is used only when every take is a real AudioClip;
        // otherwise the single procedural fallback clip
        static AudioClip[] SynthesisedTakes(SoundId id,
            Func<SoundId, AudioClip[]> variations)
        {
            var takes = variations?.Invoke(id);
            if (takes != null && takes.Length > 0)
            {
                int wired = 0;
                for (int t = 0; t < takes.Length; t++) if (takes[t] != null) wired++;
                if (wired == takes.Length) return takes;
            }
            return new[] { ProceduralAudio.Fallback(id) };
        }

        // sequentially-named variations (path_00, path_01, ...) from the
        // Resources root; with none, the single clip at the path itself.
        static AudioClip[] LoadVariations(string path)
        {
            const int MaxVariations = 8;
            var found = new AudioClip[MaxVariations];
            int count = 0;
            for (int index = 0; index < MaxVariations; index++)
            {
                var clip = Resources.Load<AudioClip>(path + "_" + index.ToString("00"));
                if (clip == null) break;
                found[count++] = clip;
            }
            if (count == 0)
            {
                var single = Resources.Load<AudioClip>(path);
                return single == null ? null : new[] { single };
            }
            var clips = new AudioClip[count];
            for (int i = 0; i < count; i++) clips[i] = found[i];
            return clips;
        }

        public int VariationCount(SoundId id)
        {
            var clips = _clips[(int)id];
            return clips == null ? 0 : clips.Length;
        }

        public bool IsFallback(SoundId id)
        {
            return _isFallback[(int)id];
        }

        public AudioClip At(SoundId id, int variation)
        {
            var clips = _clips[(int)id];
            if (clips == null || clips.Length == 0) return null;
            if (variation < 0) variation = 0;
            return clips[variation % clips.Length];
        }

        /// <summary>
        /// Random, never the same variation twice running.
        /// </summary>
        public AudioClip Pick(SoundId id)
        {
            int index = (int)id;
            var clips = _clips[index];
            if (clips == null || clips.Length == 0) return null;
            if (clips.Length == 1) return clips[0];
            int choice = UnityEngine.Random.Range(0, clips.Length);
            if (choice == _last[index]) choice = (choice + 1) % clips.Length;
            _last[index] = choice;
            return clips[choice];
        }
    }

    public struct SoundDef
    {
        public SoundId Id;
        public string Path;
        public SoundBus Bus;
        public float GainDb;
        public bool Loop;
        // No clip ships: the sound is synthesis-only.
        public bool SynthOnly;
        public bool HasFallback;

        public SoundDef(SoundId id, string path, SoundBus bus, float gainDb,
            bool loop = false, bool synthOnly = false)
        {
            Id = id;
            Path = path;
            Bus = bus;
            GainDb = gainDb;
            Loop = loop;
            SynthOnly = synthOnly;
            HasFallback = true;
        }
    }
}
