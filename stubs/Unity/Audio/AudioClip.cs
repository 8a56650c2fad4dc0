// Stand-in for Unity's AudioClip: a clip holds its interleaved float samples in memory (set with
// SetData, read with GetData); every clip is decompressed on load and already loaded.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    public sealed class AudioClip : Object
    {
        float[] _data;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        /// <summary>A silent clip of lengthSamples frames per channel.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        public bool LoadAudioData() => true;

        /// <summary>Writes interleaved samples from frame offsetSamples on, wrapping past the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int at = offsetSamples * channels;
            for (int i = 0; i < data.Length && i < _data.Length; i++) _data[(at + i) % _data.Length] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples from frame offsetSamples on, wrapping past the end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int at = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(at + i) % _data.Length];
            return true;
        }

        /// <summary>One channel's sample at a frame (the mixer's read).</summary>
        internal float Sample(int frame, int channel) => _data[frame * channels + channel];
    }
}
