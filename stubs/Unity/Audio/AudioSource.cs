// Stand-in for Unity's AudioSource and the filters and zones beside it: a source plays its clip in
// time with the audio clock (AudioSettings), at its pitch and volume, attenuated by distance to
// the listener, and its samples go to the listener's mix. There is no sound device.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public enum AudioReverbPreset
    {
        Off = 0, Generic = 1, PaddedCell = 2, Room = 3, Bathroom = 4, Livingroom = 5, Stoneroom = 6,
        Auditorium = 7, Concerthall = 8, Cave = 9, Arena = 10, Hangar = 11, CarpetedHallway = 12, Hallway = 13,
        StoneCorridor = 14, Alley = 15, Forest = 16, City = 17, Mountains = 18, Quarry = 19, Plain = 20,
        ParkingLot = 21, SewerPipe = 22, Underwater = 23, Drugged = 24, Dizzy = 25, Psychotic = 26, User = 27,
    }

    public class AudioSource : Behaviour
    {
        internal static readonly List<AudioSource> Created = new List<AudioSource>();

        /// <summary>One sound being played: the source's own clip, or a one-shot beside it.</summary>
        internal sealed class Voice
        {
            public AudioClip Clip;
            public double Position;   // in clip frames
            public long StartSample;  // on AudioSettings' clock
            public float Scale = 1f;
            public bool OneShot;
        }

        internal Voice Main;
        internal readonly List<Voice> OneShots = new List<Voice>();

        public AudioSource()
        {
            lock (Created) Created.Add(this);
            AudioSettings.Join();
        }

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        /// <summary>True from Play (or PlayScheduled, before its start) until the clip ends or Stop,
        /// and while a one-shot sounds.</summary>
        public bool isPlaying => Main != null || OneShots.Count > 0;

        public void Play() => PlayScheduled(0.0);

        /// <summary>Starts at dspTime `time` on the audio clock (at once if that has passed).</summary>
        public void PlayScheduled(double time)
        {
            long at = (long)System.Math.Round(time * AudioSettings.outputSampleRate);
            Main = clip == null ? null : new Voice
            {
                Clip = clip,
                StartSample = at > AudioSettings.DspSample ? at : AudioSettings.DspSample,
            };
        }

        /// <summary>Plays a clip once over whatever the source plays, at volumeScale of its volume.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            OneShots.Add(new Voice { Clip = clip, StartSample = AudioSettings.DspSample, Scale = volumeScale, OneShot = true });
        }

        public void Stop()
        {
            Main = null;
            OneShots.Clear();
        }

        /// <summary>The share of the source heard at a distance, by its rolloff (before spatialBlend).</summary>
        internal float Rolloff(float distance)
        {
            float min = Mathf.Max(0.0001f, minDistance);
            float max = Mathf.Max(min, maxDistance);
            if (rolloffMode == AudioRolloffMode.Linear)
                return distance <= min ? 1f : distance >= max ? 0f : (max - distance) / (max - min);
            float d = Mathf.Min(Mathf.Max(distance, min), max);
            return min / d;
        }
    }

    /// <summary>A one-pole low-pass on the source beside it.</summary>
    public sealed class AudioLowPassFilter : Behaviour
    {
        internal float StateL, StateR;

        public float cutoffFrequency { get; set; } = 5000f;
    }

    /// <summary>Keeps its room settings; no reverb is rendered.</summary>
    public sealed class AudioReverbZone : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.Generic;
        public float minDistance { get; set; } = 10f;
        public float maxDistance { get; set; } = 15f;
        public int room { get; set; } = -1000;
        public int roomHF { get; set; } = -100;
        public float decayTime { get; set; } = 1.49f;
        public float decayHFRatio { get; set; } = 0.83f;
        public int reflections { get; set; } = -2602;
        public float reflectionsDelay { get; set; }
        public int reverb { get; set; } = 200;
        public float reverbDelay { get; set; } = 0.011f;
        public float diffusion { get; set; } = 100f;
        public float density { get; set; } = 100f;
    }
}

namespace UnityEngine.Audio
{
    /// <summary>The namespace the game's audio files import; no mixer asset is used.</summary>
    public sealed class AudioMixer : Object
    {
    }
}
