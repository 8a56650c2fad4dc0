using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// --audio-demo: every sound in the bundle, one at a time and in order, with its source, its
    /// bus and its dB on screen and in a log (bench/&lt;map&gt;/audio-demo.log). The match pauses, the
    /// input locks, and the demo quits the app when the list runs out.
    /// </summary>
    public sealed class AudioDemo : MonoBehaviour
    {
        /// <summary>The dB an ambience bed is raised by during its own demo step.</summary>
        private const float AmbienceDemoBoost = 24f;
        /// <summary>The extra dB a footstep is demoed at, so each one is loud enough to tune by ear.</summary>
        private const float FootstepDemoBoost = 6f;

        private void Start()
        {
            _runner = GameRunner.Instance;
            if (_runner == null) return;
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--gap")
                    float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out Gap);
            }
            _dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "..", "bench",
                _runner.MapName.ToLowerInvariant()));
            System.IO.Directory.CreateDirectory(_dir);
            _log.AppendLine("audio demo " + DateTime.Now.ToString("s") + " map " + _runner.MapName
                + " gap " + Gap.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            _runner.Paused = true;
            if (_runner.Input != null) _runner.Input.Enabled = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            _active = true;
            _timer = 1f;
        }

        private void Update()
        {
            if (!_active) return;
            _timer -= Time.unscaledDeltaTime;
            if (_timer > 0f) return;
            _timer = Gap;
            _index++;
            if (_index >= SoundDefs.Count) { Finish(); return; }
            PlayCurrent();
        }

        private void PlayCurrent()
        {
            // Ambience beds and footsteps get the demo's boost; the log records whether anything
            // actually played.
            SoundDef def = SoundDefs.All[_index];
            GameAudio audio = GameAudio.Instance;
            SoundBank bank = SoundBank.Shared;
            float boost = def.Bus == SoundBus.Ambience ? AmbienceDemoBoost
                : def.Bus == SoundBus.Footstep ? FootstepDemoBoost : 0f;
            bool plays = audio != null && audio.PlayOne(def.Id, boost);
            int variations = bank.VariationCount(def.Id);
            string source = def.SynthOnly ? "synth (by design)"
                : bank.IsFallback(def.Id) ? "FALLBACK synth" : "recording";
            // The step's dB: the bus column plus the sound's gain plus the demo's boost.
            float columnDb = SoundDefs.BusDb[(int)def.Bus] + def.GainDb + boost;
            _label = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}/{1}   {2}   {3}   {4} dB on {5}   x{6}",
                _index + 1, SoundDefs.Count, def.Id, source, columnDb, def.Bus, variations);
            string line = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0,2} {1,-20} {2,-18} bus {3,-9} {4,6:F1} dB  variations {5}  path {6}  {7}",
                _index + 1, def.Id, source, def.Bus, columnDb, variations, def.Path,
                plays ? "played" : "SILENT");
            _log.AppendLine(line);
            Debug.Log("[Solrivio audio] " + _label);
        }

        private void Finish()
        {
            _active = false;
            SoundBank bank = SoundBank.Shared;
            _log.AppendLine(string.Format(
                "totals recordings {0} fallbacks {1} of {2} sounds",
                bank.RecordedCount, bank.FallbackCount, SoundDefs.Count));
            _log.AppendLine("audio demo end ok");
            System.IO.File.WriteAllText(System.IO.Path.Combine(_dir, "audio-demo.log"), _log.ToString());
            _label = "done - see audio-demo.log";
            enabled = false;
            Application.Quit(0);
        }

        private void OnGUI()
        {
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 24,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = new Color(1f, 0.85f, 0.3f) }
                };
            GUI.Label(new Rect(0, Screen.height * 0.5f - 20f, Screen.width, 40f), _label, _style);
            GUI.Label(new Rect(0, Screen.height * 0.5f + 24f, Screen.width, 30f),
                "AUDIO DEMO  -  every sound in order  -  the match is paused", _style);
        }

        private bool _active;
        private int _index = -1;
        private float _timer;
        private string _label = "";
        private GUIStyle _style;
        private string _dir;
        private readonly System.Text.StringBuilder _log = new System.Text.StringBuilder();
        private GameRunner _runner;

        /// <summary>
        /// Adds the demo to each new runner, but only when --audio-demo is on the command line.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (!Wanted()) return;
                if (r.GetComponent<AudioDemo>() == null) r.gameObject.AddComponent<AudioDemo>();
            };
        }

        private static bool Wanted()
        {
            foreach (string a in System.Environment.GetCommandLineArgs())
                if (a == "--audio-demo") return true;
            return false;
        }

        /// <summary>The demo's pause between sounds, seconds; --gap overrides it.</summary>
        public float Gap = 1.25f;
    }
}
