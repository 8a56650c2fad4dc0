// Stand-in for Unity's AudioListener and AudioSettings: the audio clock (dspTime) advances with
// the frames, and each frame the listener mixes every playing source into stereo blocks at the
// output rate and hands each block to OnAudioFilterRead on its GameObject's components, as
// Unity's audio thread does. There is no sound device: the mix goes nowhere else.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
        public AudioListener()
        {
            AudioSettings.Join();
        }

        /// <summary>The master gain applied to the mix.</summary>
        public static float volume { get; set; } = 1f;

        /// <summary>While paused, sources hold their place and the mix is silent.</summary>
        public static bool pause { get; set; }
    }

    public static class AudioSettings
    {
        const int OutputChannels = 2;
        const int BlockFrames = 1024;

        static double _owed;
        static float[] _block = new float[BlockFrames * OutputChannels];
        static readonly Dictionary<Type, MethodInfo> FilterReads = new Dictionary<Type, MethodInfo>();
        static readonly object[] FilterArgs = new object[2];

        internal static long DspSample;
        static bool _joined;

        /// <summary>Puts the audio step into the player loop's frame (after LateUpdate) once audio is in use.</summary>
        internal static void Join()
        {
            if (_joined) return;
            _joined = true;
            PlayerLoopHost.PostLateUpdate += () => Advance(Time.unscaledDeltaTime);
        }

        public static int outputSampleRate => 48000;

        /// <summary>Seconds of audio mixed since start, on the audio clock.</summary>
        public static double dspTime => (double)DspSample / outputSampleRate;

        /// <summary>
        /// The audio step, once a frame from the player loop: mixes the frame's worth of output (in
        /// blocks of up to 1024 frames), advancing every playing source and the clock.
        /// </summary>
        public static void Advance(float unscaledDeltaTime)
        {
            if (unscaledDeltaTime <= 0f) return;
            _owed += unscaledDeltaTime * (double)outputSampleRate;
            int frames = (int)Math.Floor(_owed);
            _owed -= frames;
            AudioListener listener = frames > 0 ? FindListener() : null;
            while (frames > 0)
            {
                int n = Math.Min(frames, BlockFrames);
                MixBlock(listener, n);
                frames -= n;
            }
        }

        static void MixBlock(AudioListener listener, int frames)
        {
            float[] data = frames == BlockFrames ? _block : new float[frames * OutputChannels];
            Array.Clear(data, 0, data.Length);
            List<AudioSource> sources;
            lock (AudioSource.Created)
            {
                AudioSource.Created.RemoveAll(s => s == null);
                sources = new List<AudioSource>(AudioSource.Created);
            }
            Vector3 ears = listener != null ? listener.transform.position : Vector3.zero;
            for (int i = 0; i < sources.Count; i++)
            {
                AudioSource s = sources[i];
                // a paused listener holds every source in place but those that ignore the pause
                if (!s.isPlaying || !s.isActiveAndEnabled || (AudioListener.pause && !s.ignoreListenerPause)) continue;
                float gain = Mathf.Max(0f, s.volume);
                if (s.spatialBlend > 0f && listener != null)
                {
                    float d = Vector3.Distance(s.transform.position, ears);
                    gain *= 1f + (s.Rolloff(d) - 1f) * Mathf.Clamp01(s.spatialBlend);
                }
                AudioLowPassFilter lowPass = s.GetComponent<AudioLowPassFilter>();
                if (lowPass != null && !lowPass.enabled) lowPass = null;
                if (s.Main != null && !MixVoice(s, s.Main, gain, lowPass, data, frames)) s.Main = null;
                for (int v = s.OneShots.Count - 1; v >= 0; v--)
                    if (!MixVoice(s, s.OneShots[v], gain, lowPass, data, frames)) s.OneShots.RemoveAt(v);
            }
            float master = Mathf.Max(0f, AudioListener.volume);
            if (master != 1f)
                for (int i = 0; i < data.Length; i++) data[i] *= master;
            DspSample += frames;
            if (listener != null) HandToFilters(listener, data);
        }

        static AudioListener FindListener()
        {
            AudioListener[] all = Object.FindObjectsByType<AudioListener>();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].isActiveAndEnabled) return all[i];
            return null;
        }

        /// <summary>Adds one voice's frames to the block; false once it has ended.</summary>
        static bool MixVoice(AudioSource s, AudioSource.Voice voice, float gain, AudioLowPassFilter lowPass, float[] data, int frames)
        {
            AudioClip clip = voice.Clip;
            if (clip == null) return false;
            int clipFrames = clip.samples;
            int ch = clip.channels;
            double step = Math.Abs(s.pitch) * clip.frequency / outputSampleRate;
            gain *= voice.Scale;
            float alpha = 1f;
            if (lowPass != null)
            {
                double rc = 1.0 / (2.0 * Math.PI * Math.Max(10f, lowPass.cutoffFrequency));
                double dt = 1.0 / outputSampleRate;
                alpha = (float)(dt / (rc + dt));
            }
            bool loop = s.loop && !voice.OneShot;
            for (int f = 0; f < frames; f++)
            {
                if (DspSample + f < voice.StartSample) continue;
                if (voice.Position >= clipFrames)
                {
                    if (!loop || clipFrames == 0) return false;
                    voice.Position %= clipFrames;
                }
                int at = (int)voice.Position;
                float l = clip.Sample(at, 0);
                float r = ch > 1 ? clip.Sample(at, 1) : l;
                if (alpha < 1f)
                {
                    lowPass.StateL += alpha * (l - lowPass.StateL);
                    lowPass.StateR += alpha * (r - lowPass.StateR);
                    l = lowPass.StateL;
                    r = lowPass.StateR;
                }
                data[f * OutputChannels] += l * gain;
                data[f * OutputChannels + 1] += r * gain;
                voice.Position += step;
            }
            return true;
        }

        /// <summary>Each enabled component on the listener's GameObject with OnAudioFilterRead gets
        /// the block in turn (each sees what the one before it left).</summary>
        static void HandToFilters(AudioListener listener, float[] data)
        {
            Component[] all = listener.GetComponents<Component>();
            for (int i = 0; i < all.Length; i++)
            {
                Component c = all[i];
                if (c == null || (c is Behaviour b && !b.enabled)) continue;
                Type type = c.GetType();
                if (!FilterReads.TryGetValue(type, out MethodInfo read))
                {
                    read = type.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new[] { typeof(float[]), typeof(int) }, null);
                    FilterReads[type] = read;
                }
                if (read == null) continue;
                FilterArgs[0] = data;
                FilterArgs[1] = OutputChannels;
                try { read.Invoke(c, FilterArgs); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }
}
