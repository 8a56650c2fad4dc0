using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// The bench run, `--bench [SECONDS] [--bench-out DIR]`: it plays the match it is
    /// launched into for SECONDS after the clock starts (30 by default), samples every
    /// frame into FrameStats, notes each first use of an event, a gun or a drop and the
    /// hitches after them, then writes bench-MAP.txt (frame times, hitches, the extra
    /// stats lines) into DIR (bench/ by default) and quits 0; a bad SECONDS quits 2.
    public sealed partial class BenchRunner
    {
        public const string BenchFlag = "--bench";
        public const string OutFlag = "--bench-out";
        public const float DefaultSeconds = 30f;

        float _seconds;
        string _dir;
        GameRunner _runner;
        FrameStats _stats;
        readonly HitchRecorder _hitches = new HitchRecorder();
        FirstUseTracker _firsts;
        float _played = -1f;
        bool _done;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, BenchFlag);
            if (at < 0) return;
            float seconds = DefaultSeconds;
            string v = at + 1 < args.Length && !args[at + 1].StartsWith("--", StringComparison.Ordinal) ? args[at + 1] : null;
            if (v != null && (!float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds <= 0f))
            {
                Debug.LogError("[Solrivio] bench refused: " + BenchFlag + " '" + v + "' is not a number of seconds above 0");
                Application.Quit(2);
                return;
            }
            string dir = Value(args, OutFlag) ?? Path.Combine(Application.dataPath, "..", "..", "bench");
            GameRunner.OnRunnerCreated += r =>
            {
                if (r == null || r.GetComponent<BenchRunner>() != null) return;
                BenchRunner b = r.gameObject.AddComponent<BenchRunner>();
                b._seconds = seconds;
                b._dir = Path.GetFullPath(dir);
            };
        }

        void Start()
        {
            _runner = GetComponent<GameRunner>();
            if (_runner == null || _seconds <= 0f) { enabled = false; return; }
            _stats = new FrameStats(FrameStats.DefaultWarmupSeconds);
            _firsts = new FirstUseTracker(WeaponDefs.SlotCount);
            _runner.OnAuthoritativeEvents += OnEvents;
        }

        void OnDestroy()
        {
            if (_runner != null) _runner.OnAuthoritativeEvents -= OnEvents;
            if (_stats != null) _stats.Dispose();
        }

        void OnEvents(IReadOnlyList<SimEvent> events)
        {
            if (_played < 0f || events == null) return;
            CombatantState me = _runner.LocalPlayer;
            for (int i = 0; i < events.Count; i++)
            {
                SimEvent e = events[i];
                _hitches.NoteFirstUse(_firsts.Event(e.Kind, e.Slot), _played);
                if (me != null && e.Actor == me.Id && e.Kind == SimEventKind.ShotFired && me.Loadout != null
                    && me.CurrentSlot >= 0 && me.CurrentSlot < me.Loadout.Length)
                    _hitches.NoteFirstUse(_firsts.Fired(me.Loadout[me.CurrentSlot]), _played);
            }
        }

        void Update()
        {
            if (_done || !_runner.ClockStarted) return;
            float dt = Time.unscaledDeltaTime;
            _played = _played < 0f ? 0f : _played + dt;
            _stats.Sample(dt, _played);
            _hitches.Frame(_played, dt * 1000f, GC.CollectionCount(0));
            CombatantState me = _runner.LocalPlayer;
            if (me != null && me.Loadout != null && me.CurrentSlot >= 0 && me.CurrentSlot < me.Loadout.Length)
                _hitches.NoteFirstUse(_firsts.Held(me.Loadout[me.CurrentSlot]), _played);
            if (_played >= _seconds) Finish();
        }

        void Finish()
        {
            _done = true;
            var sb = new StringBuilder();
            sb.Append("bench map ").Append(_runner.MapName).Append(" mode ").Append(_runner.Mode)
                .Append(" seconds ").Append(_played.ToString("F1", CultureInfo.InvariantCulture))
                .Append(" photo ").Append(PhotoMode ? 1 : 0).Append('\n');
            _stats.Write(sb);
            sb.Append('\n').Append(_hitches.Report(_firsts.Count)).Append('\n');
            for (int i = 0; i < ExtraStats.Count; i++)
            {
                string line;
                try { line = ExtraStats[i](); }
                catch (Exception e) { line = "extra stats threw: " + e.Message; }
                if (!string.IsNullOrEmpty(line)) sb.Append(line).Append('\n');
            }
            string path = Path.Combine(_dir, "bench-" + _runner.MapName + ".txt");
            int code = 0;
            try
            {
                Directory.CreateDirectory(_dir);
                File.WriteAllText(path, sb.ToString());
                Debug.Log("[Solrivio] bench: " + _stats.Frames + " frames, p95 "
                    + _stats.P95Ms.ToString("F2", CultureInfo.InvariantCulture) + " ms, report in " + path);
            }
            catch (Exception e)
            {
                Debug.LogError("[Solrivio] bench: could not write " + path + ": " + e.Message);
                code = 1;
            }
            Application.Quit(code);
        }
    }
}
