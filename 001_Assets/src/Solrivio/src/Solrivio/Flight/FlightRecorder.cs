using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The crash flight recorder. It keeps the last RingSeconds of the match as a keyframe (the
    /// sim's rollback snapshot, as FlightState leaves) plus every tick's commands since, so that a fault can be
    /// replayed from the keyframe up to the tick it happened on. A dump writes that window, the
    /// reason and the exception as one JSON file. Kept Unity-free; FlightRecorderUnity does the
    /// logging.
    /// </summary>
    public sealed class FlightRecorder
    {
        struct Keyframe
        {
            public int Tick;
            public List<FlightState.Leaf> Leaves;
            public ulong Hash;
        }

        struct Frame
        {
            public int Tick;
            public InputCommand[] Commands;
        }

        readonly Sim.Sim _sim;
        readonly uint _seed;
        readonly string _map;
        readonly FlightOptions _options;
        readonly int _keyframeTicks;
        readonly int _ringTicks;

        // Oldest first. The window starts at the oldest keyframe still held.
        readonly List<Keyframe> _keyframes = new List<Keyframe>();
        readonly List<Frame> _frames = new List<Frame>();
        int _dumps;

        /// <summary>Why the last dump wrote nothing, or the last keyframe failed; null when all is well.</summary>
        public string LastProblem { get; private set; }

        public FlightRecorder(Sim.Sim sim, uint seed, string mapName, FlightOptions options)
        {
            _sim = sim;
            _seed = seed;
            _map = mapName ?? "";
            _options = options ?? new FlightOptions();
            float rate = sim != null && sim.Config != null ? sim.Config.TickRate : 128f;
            _keyframeTicks = Math.Max(1, (int)(_options.KeyframeSeconds * rate));
            _ringTicks = Math.Max(_keyframeTicks, (int)(_options.RingSeconds * rate));
        }

        /// <summary>
        /// Before the sim steps: a keyframe when one is due, then this tick's commands. A fault asked
        /// for on the command line is raised here, before the tick runs.
        /// </summary>
        public void BeforeStep(List<InputCommand> commands)
        {
            if (_sim == null) return;
            int next = _sim.Tick + 1;
            if (_keyframes.Count == 0 || next - _keyframes[_keyframes.Count - 1].Tick >= _keyframeTicks)
                TakeKeyframe(next);
            _frames.Add(new Frame { Tick = next, Commands = commands != null ? commands.ToArray() : new InputCommand[0] });
            Trim(next);
            if (_options.FaultAtTick >= 0 && next == _options.FaultAtTick)
                throw new InvalidOperationException("flight: fault injected at tick " + next.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>After the sim stepped: a dump asked for at this tick is written now.</summary>
        public void AfterStep()
        {
            if (_sim == null) return;
            if (_options.DumpAtTick >= 0 && _sim.Tick == _options.DumpAtTick)
                DumpNow("dump asked for at tick " + _sim.Tick.ToString(CultureInfo.InvariantCulture), null);
        }

        /// <summary>A step that threw: the window up to that tick, with the exception.</summary>
        public string OnStepException(Exception e)
        {
            return DumpNow("step threw at tick " + (_sim != null ? _sim.Tick + 1 : -1).ToString(CultureInfo.InvariantCulture), e);
        }

        /// <summary>
        /// Writes the window to a new file in the options' directory and returns its path; null, with
        /// LastProblem saying why, when nothing was written.
        /// </summary>
        public string DumpNow(string reason, Exception logged)
        {
            if (_dumps >= _options.MaxDumps)
            {
                LastProblem = "already wrote " + _options.MaxDumps.ToString(CultureInfo.InvariantCulture) + " dumps this run";
                return null;
            }
            if (_keyframes.Count == 0)
            {
                LastProblem = "no keyframe yet";
                return null;
            }
            if (string.IsNullOrEmpty(_options.Directory))
            {
                LastProblem = "no flight directory";
                return null;
            }
            try
            {
                Directory.CreateDirectory(_options.Directory);
                string name = "flight-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                    + "-" + _dumps.ToString(CultureInfo.InvariantCulture) + ".json";
                string path = Path.Combine(_options.Directory, name);
                File.WriteAllText(path, Json(reason, logged));
                _dumps++;
                PruneFiles(path);
                LastProblem = null;
                return path;
            }
            catch (Exception e)
            {
                LastProblem = "could not write the dump: " + e.Message;
                return null;
            }
        }

        void TakeKeyframe(int tick)
        {
            try
            {
                var snap = _sim.NewSnapshot(_sim.Combatants.Count);
                _sim.Capture(snap);
                var leaves = FlightState.Write(snap);
                _keyframes.Add(new Keyframe { Tick = tick, Leaves = leaves, Hash = FlightState.Hash(leaves) });
            }
            catch (Exception e)
            {
                LastProblem = "keyframe at tick " + tick.ToString(CultureInfo.InvariantCulture) + " failed: " + e.Message;
            }
        }

        // Keyframes older than the ring go, as long as a newer one still covers the window; frames
        // before the oldest kept keyframe go with them.
        void Trim(int tick)
        {
            while (_keyframes.Count > 1 && tick - _keyframes[1].Tick >= _ringTicks)
                _keyframes.RemoveAt(0);
            int from = _keyframes.Count > 0 ? _keyframes[0].Tick : tick;
            int drop = 0;
            while (drop < _frames.Count && _frames[drop].Tick < from) drop++;
            if (drop > 0) _frames.RemoveRange(0, drop);
        }

        void PruneFiles(string keep)
        {
            var files = new List<string>(Directory.GetFiles(_options.Directory, "flight-*.json"));
            files.Sort(StringComparer.Ordinal);
            for (int i = 0; i + _options.MaxFiles < files.Count; i++)
                if (files[i] != keep) File.Delete(files[i]);
        }

        string Json(string reason, Exception logged)
        {
            var key = _keyframes[0];
            var b = new StringBuilder();
            b.Append("{\n\"build\": ");
            FlightJson.Quote(b, _options.Build);
            b.Append(",\n\"map\": ");
            FlightJson.Quote(b, _map);
            b.Append(",\n\"seed\": ").Append(_seed.ToString(CultureInfo.InvariantCulture));
            b.Append(",\n\"tick\": ").Append((_sim != null ? _sim.Tick : -1).ToString(CultureInfo.InvariantCulture));
            b.Append(",\n\"reason\": ");
            FlightJson.Quote(b, reason);
            b.Append(",\n\"exception\": ");
            if (logged == null) b.Append("null");
            else FlightJson.Quote(b, logged.GetType().Name + ": " + logged.Message + "\n" + logged.StackTrace);
            b.Append(",\n\"keyframe\": {\"tick\": ").Append(key.Tick.ToString(CultureInfo.InvariantCulture));
            b.Append(", \"hash\": \"").Append(key.Hash.ToString("x16", CultureInfo.InvariantCulture)).Append("\", \"leaves\": [");
            for (int i = 0; i < key.Leaves.Count; i++)
            {
                if (i > 0) b.Append(',');
                Leaf(b, key.Leaves[i]);
            }
            b.Append("]},\n\"frames\": [");
            for (int f = 0; f < _frames.Count; f++)
            {
                if (f > 0) b.Append(",\n");
                b.Append("{\"tick\": ").Append(_frames[f].Tick.ToString(CultureInfo.InvariantCulture)).Append(", \"commands\": [");
                var commands = _frames[f].Commands;
                for (int c = 0; c < commands.Length; c++)
                {
                    if (c > 0) b.Append(',');
                    var leaves = FlightState.Write(commands[c]);
                    b.Append('[');
                    for (int i = 0; i < leaves.Count; i++)
                    {
                        if (i > 0) b.Append(',');
                        Leaf(b, leaves[i]);
                    }
                    b.Append(']');
                }
                b.Append("]}");
            }
            b.Append("]\n}\n");
            return b.ToString();
        }

        static void Leaf(StringBuilder b, FlightState.Leaf leaf)
        {
            b.Append('[');
            FlightJson.Quote(b, leaf.Path);
            b.Append(',');
            FlightJson.Quote(b, leaf.Kind);
            b.Append(',');
            FlightJson.Quote(b, leaf.Value);
            b.Append(']');
        }
    }
}
