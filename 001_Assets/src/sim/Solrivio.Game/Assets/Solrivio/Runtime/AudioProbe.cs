using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Solrivio.Game.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Solrivio.Game
{
    /// <summary>
    /// Listens to the finished mix and reports, every run, the loudness that reached the listener's
    /// ears, the loudest sample, how many samples clipped and how long the output sat below a whisper.
    /// Together they catch the two ways a mix goes wrong on a headset - so quiet the player turns the
    /// game up and then deafens themselves when something loud lands, and so hot it clips.
    ///
    /// It reads what the listener is handed, not what is played, so a sound that failed to load or a
    /// source that was never switched on still shows: the listener adds silence in that case and
    /// nothing has to report it.
    /// </summary>
    public sealed class AudioProbe : MonoBehaviour
    {
        /// <summary>A sample this close to 1.0 is clipping, or so close that it will once gain is added.</summary>
        public const float ClipLevel = 0.999f;

        /// <summary>Below this the mix counts as silent for silence_seconds.</summary>
        public const float SilenceRms = 0.001f;

        /// <summary>The floor of the gate, in dBFS. Lower than this and the player cannot hear a footstep.</summary>
        public const float GateMinRmsDb = -46f;

        /// <summary>The ceiling of the gate, in dBFS. All the clip counters answer for hard clipping, never for this.</summary>
        public const float GateMaxRmsDb = -10f;

        public const float FloorDb = -120f;

        public static bool Enabled;

        const float LogEverySeconds = 10f;
        const float OrderCheckSeconds = 5f;

        static readonly object Gate = new object();

        static double _sumSquares;
        static long _samples;
        static double _peak;
        static long _clipped;
        static long _fullScale;
        static double _silentSeconds;
        static long _blocks;
        static int _channels;
        static int _rate;
        static bool _registered;
        static string _order = "no_boost";
        static float _listenerMin = -1f;

        int _reattachments;
        float _nextLog;
        float _checkUntil;
        bool _dead;

        /// <summary>
        /// Turns the probe on when the run asks for it. Before the scene loads, so the listener that
        /// arrives with the first scene is listened from the first sample.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            if (!Asked())
            {
                return;
            }
            Enabled = true;
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                Attach();
            };
            Attach();
        }

        /// <summary>
        /// Either spelling is enough. WebGL has no command line to read, so the harness reads the
        /// URL it loaded; native reads the command line, which needs no page to be involved at all.
        /// </summary>
        public static bool Asked()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--audio-probe") >= 0)
            {
                return true;
            }
            return AskedByUrl(Application.absoluteURL);
        }

        /// <summary>
        /// The harness's query string, read the way LaunchQuery reads it.
        /// </summary>
        public static bool AskedByUrl(string url)
        {
            string v = LaunchQuery.HarnessUrlValue(url, "audioprobe");
            return v != null && v.Trim() == "1";
        }

        /// <summary>
        /// Puts a probe on every AudioListener in the scene that does not have one yet.
        /// </summary>
        public static void Attach()
        {
            if (!Enabled)
            {
                return;
            }
            AudioListener[] listeners = UnityEngine.Object.FindObjectsByType<AudioListener>();
            for (int i = 0; i < listeners.Length; i++)
            {
                if (listeners[i] == null)
                {
                    continue;
                }
                if (listeners[i].GetComponent<AudioProbe>() != null)
                {
                    continue;
                }
                listeners[i].gameObject.AddComponent<AudioProbe>();
            }
        }

        /// <summary>The warmup becomes excluded rather than waited out, and every later report counts from here.</summary>
        public static void ResetWindow()
        {
            lock (Gate)
            {
                _sumSquares = 0.0;
                _samples = 0L;
                _peak = 0.0;
                _clipped = 0L;
                _fullScale = 0L;
                _silentSeconds = 0.0;
                _blocks = 0L;
            }
            _listenerMin = -1f;
        }

        /// <summary>
        /// The lowest AudioListener.volume read since ResetWindow, or -1 if it was never read at all.
        /// It is a floor rather than the reading at report time, so a volume that dropped and came
        /// back before the report still shows.
        /// </summary>
        public static float ListenerMin
        {
            get { return _listenerMin; }
        }

        /// <summary>RMS over the window since ResetWindow, in dBFS. -120 when nothing was measured.</summary>
        public static float RmsDb
        {
            get
            {
                double sum;
                long n;
                lock (Gate)
                {
                    sum = _sumSquares;
                    n = _samples;
                }
                if (n <= 0L)
                {
                    return FloorDb;
                }
                return ToDb(Math.Sqrt(sum / n));
            }
        }

        /// <summary>The highest sample in the window, in dBFS. -120 when it was entirely silent.</summary>
        public static float PeakDb
        {
            get
            {
                double p;
                lock (Gate)
                {
                    p = _peak;
                }
                return ToDb(p);
            }
        }

        public static float SilentSeconds
        {
            get
            {
                lock (Gate)
                {
                    return (float)_silentSeconds;
                }
            }
        }

        public static long ClippedSamples
        {
            get
            {
                lock (Gate)
                {
                    return _clipped;
                }
            }
        }

        /// <summary>
        /// How much audio the window has actually seen, in seconds, which is the samples counted over
        /// the channels and the rate. This is not the run's length.
        /// </summary>
        public static float MeasuredSeconds
        {
            get
            {
                long n;
                int ch;
                int rate;
                lock (Gate)
                {
                    n = _samples;
                    ch = _channels;
                    rate = _rate;
                }
                if (n <= 0L || ch <= 0 || rate <= 0)
                {
                    return 0f;
                }
                return n / ((float)ch * (float)rate);
            }
        }

        /// <summary>
        /// The gate: something was measured, the mean sits between the floor and the ceiling, and no
        /// sample clipped.
        /// </summary>
        public static bool Passes(out string reason)
        {
            long n;
            lock (Gate)
            {
                n = _samples;
            }
            if (n <= 0L)
            {
                reason = "no audio was measured at all";
                return false;
            }
            float db = RmsDb;
            if (db < GateMinRmsDb)
            {
                reason = "the mix is too quiet: " + db.ToString("F1", CultureInfo.InvariantCulture) + " dBFS is under " + GateMinRmsDb.ToString("F0", CultureInfo.InvariantCulture);
                return false;
            }
            if (db > GateMaxRmsDb)
            {
                reason = "the mix is too loud: " + db.ToString("F1", CultureInfo.InvariantCulture) + " dBFS is over " + GateMaxRmsDb.ToString("F0", CultureInfo.InvariantCulture);
                return false;
            }
            long clipped = ClippedSamples;
            if (clipped > 0L)
            {
                reason = clipped + " samples clipped";
                return false;
            }
            reason = "ok";
            return true;
        }

        /// <summary>
        /// The line that BenchRunner adds to its extra stats, and that the probe logs on its own.
        /// One line of keys each followed by its value.
        /// </summary>
        public static string StatsLine()
        {
            long n;
            long clipped;
            long full;
            long blocks;
            int ch;
            int rate;
            lock (Gate)
            {
                n = _samples;
                clipped = _clipped;
                full = _fullScale;
                blocks = _blocks;
                ch = _channels;
                rate = _rate;
            }
            if (n <= 0L)
            {
                return "audio_out silent"
                    + " rms_db " + FloorDb.ToString("F1", CultureInfo.InvariantCulture)
                    + " peak_db " + FloorDb.ToString("F1", CultureInfo.InvariantCulture)
                    + " silent_seconds 0.0"
                    + " clipped_samples 0 blocks 0";
            }
            string reason;
            bool pass = Passes(out reason);
            return "audio_out"
                + " rms_db " + RmsDb.ToString("F1", CultureInfo.InvariantCulture)
                + " peak_db " + PeakDb.ToString("F1", CultureInfo.InvariantCulture)
                + " silent_seconds " + SilentSeconds.ToString("F1", CultureInfo.InvariantCulture)
                + " clipped_samples " + clipped
                + " full_scale_samples " + full
                + " master " + MasterLevel().ToString("F2", CultureInfo.InvariantCulture)
                + " boost " + OutputBoost.Gain.ToString("F2", CultureInfo.InvariantCulture)
                + " listener_min " + (_listenerMin < 0f ? "na" : _listenerMin.ToString("F2", CultureInfo.InvariantCulture))
                + " seconds " + MeasuredSeconds.ToString("F1", CultureInfo.InvariantCulture)
                + " blocks " + blocks
                + " channels " + ch
                + " rate " + rate
                + " order " + _order
                + " gate " + (pass ? "ok" : "fail")
                + " reason " + reason.Replace(' ', '_');
        }

        /// <summary>
        /// The SoundMixer's master level, read by reflection under its current name or its older one.
        /// The property's name and shape are checked and every failure reads as full volume.
        /// </summary>
        public static float MasterLevel()
        {
            Type t = typeof(SoundMixer);
            BindingFlags f = BindingFlags.Public | BindingFlags.Static;
            PropertyInfo p = t.GetProperty("MasterLevel", f);
            if (p != null && p.PropertyType == typeof(float) && p.CanRead)
            {
                return (float)p.GetValue(null);
            }
            PropertyInfo old = t.GetProperty("MasterVolume", f);
            if (old != null && old.PropertyType == typeof(float) && old.CanRead)
            {
                return (float)old.GetValue(null);
            }
            return 1f;
        }

        static float ToDb(double linear)
        {
            if (linear <= 0.0)
            {
                return FloorDb;
            }
            float db = (float)(20.0 * Math.Log10(linear));
            return db < FloorDb ? FloorDb : db;
        }

        void Start()
        {
            if (!_registered)
            {
                _registered = true;
                BenchRunner.ExtraStats.Add(StatsLine);
            }
            _nextLog = LogEverySeconds;
            _checkUntil = Time.unscaledTime + OrderCheckSeconds;
        }

        void Update()
        {
            float v = AudioListener.volume;
            if (_listenerMin < 0f || v < _listenerMin)
            {
                _listenerMin = v;
            }
            if (Time.unscaledTime > _checkUntil)
            {
                if (Time.unscaledTime < _nextLog)
                {
                    return;
                }
                _nextLog = Time.unscaledTime + LogEverySeconds;
                Debug.Log("[Solrivio] " + StatsLine());
                return;
            }
            if (_reattachments < 2 && SitsBeforeBoost())
            {
                _reattachments++;
                GameObject host = gameObject;
                _dead = true;
                Destroy(this);
                host.AddComponent<AudioProbe>()._reattachments = _reattachments;
                return;
            }
            _order = Order();
            if (Time.unscaledTime < _nextLog)
            {
                return;
            }
            _nextLog = Time.unscaledTime + LogEverySeconds;
            Debug.Log("[Solrivio] " + StatsLine());
        }

        /// <summary>
        /// The two can arrive in either order, because they ride different scenes. Moving is only
        /// worth it while the boost is actually after this probe, and it is tried at most twice.
        /// </summary>
        bool SitsBeforeBoost()
        {
            Component[] all = GetComponents<Component>();
            int me = -1;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == this)
                {
                    me = i;
                }
                else if (me >= 0 && all[i] != null && all[i].GetType().Name == "OutputBoost")
                {
                    return true;
                }
            }
            return false;
        }

        string Order()
        {
            Component[] all = GetComponents<Component>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].GetType().Name == "OutputBoost")
                {
                    return SitsBeforeBoost() ? "before_boost" : "after_boost";
                }
            }
            return "no_boost";
        }

        /// <summary>
        /// The finished sum, on the audio thread, after every source and every mixer group. RMS and a
        /// running peak as doubles, which accumulates without the precision loss that squaring many
        /// samples in floats costs. The samples are only read: anything that writes them back changes the mix.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            if (_dead || data == null || data.Length <= 0)
            {
                return;
            }
            double sumSquares = 0.0;
            double localPeak = 0.0;
            long localClipped = 0L;
            long localFull = 0L;
            for (int i = 0; i < data.Length; i++)
            {
                float f = data[i];
                double a = f < 0f ? -f : f;
                sumSquares += a * a;
                if (a > localPeak)
                {
                    localPeak = a;
                }
                if (a >= ClipLevel)
                {
                    localClipped++;
                }
                if (a >= 1.0)
                {
                    localFull++;
                }
            }
            double localRms = Math.Sqrt(sumSquares / data.Length);
            int rate = AudioSettings.outputSampleRate;
            double localSeconds = channels > 0 && rate > 0 ? (double)(data.Length / channels) / rate : 0.0;
            lock (Gate)
            {
                _sumSquares += sumSquares;
                _samples += data.Length;
                if (localPeak > _peak)
                {
                    _peak = localPeak;
                }
                _clipped += localClipped;
                _fullScale += localFull;
                if (localRms < SilenceRms)
                {
                    _silentSeconds += localSeconds;
                }
                _blocks++;
                _channels = channels;
                _rate = rate;
            }
        }
    }
}
