/*
 * Runs a dedicated server whose state is split in two: static fields that outlive scene loads, and
 * one component per map. The statics hold the config, the rotation index, the count of rotations,
 * the hold clock and the queue of stdin commands. BeginServing sets these up, starts hosting and
 * calls Load, which stores the rotation index and match settings before loading the scene. When
 * the new runner appears, Ride attaches this component, and its Start reads that index. Update
 * drains the commands, steps the hold clock, moves to the next map after the intermission and
 * writes the status on timers. Join and leave events from the host core retire bots and bring them
 * back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Solrivio.Game.Net;
using Solrivio.Sim;
using Solrivio.Sim.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Solrivio.Game
{
    /// The dedicated server's launch: `--server` makes this process serve
    /// matches rather than play them.
    ///
    /// The serving session starts from the Menu scene (BeginServing) and loads
    /// the first rotation map; on each map this component rides the runner:
    /// it fills bots around the humans, holds an empty room, rotates maps at
    /// the time limit, obeys stdin commands and keeps status.json and
    /// server.lock in the persistent data folder.
    public sealed class ServerRunner : MonoBehaviour
    {
        public const string ServerFlag = "--server";
        public const string ConfigFile = "config.json";
        public const string StatusFile = "status.json";
        public const string LockFile = "server.lock";
        /// <summary>
        /// status.json is rewritten every second, and a status line is logged every ten.
        /// </summary>
        const float StatusEverySeconds = 1f;
        const float StatusLineEverySeconds = 10f;

        /// <summary>
        /// These are static because each map load destroys the runner and its ServerRunner, while
        /// serving goes on across maps.
        /// </summary>
        static ServerConfig _config;
        /// <summary>
        /// It stays -1 until the first Load; NextIndex given -1 starts from the top of the
        /// rotation.
        /// </summary>
        static int _rotationIndex = -1;
        static int _rotations;
        static bool _serving;
        static DateTime _startedUtc;
        static readonly ServerHoldClock _hold = new ServerHoldClock();
        /// <summary>
        /// The stdin thread fills this queue and Update drains it on the main thread, so a
        /// concurrent queue is needed between the two.
        /// </summary>
        static readonly ConcurrentQueue<string> _commands = new ConcurrentQueue<string>();
        static Thread _stdin;

        GameRunner _runner;
        ServerRotationEntry _entry;
        /// <summary>
        /// Starts at zero, so the first Update on a map writes the status at once; the status log
        /// line waits its full ten seconds.
        /// </summary>
        float _statusIn;
        float _statusLineIn = StatusLineEverySeconds;
        /// <summary>
        /// A negative value means the match has not yet been seen ended; the first ended frame sets
        /// it to 0 and later frames add unscaled time.
        /// </summary>
        float _endedFor = -1f;
        // Bots set aside for humans, to stand again as humans leave.
        readonly List<int> _retired = new List<int>();

        /// True when the command line asks this process to serve.
        public static bool ServerRequested()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Only an exact argument equal to the flag counts, not a prefix or another spelling.
            return args != null && Array.IndexOf(args, ServerFlag) >= 0;
        }

        /// When this machine booted, to the second the uptime clock allows;
        /// null where there is no uptime to read.
        public static DateTime? SystemBootUtc()
        {
            // TickCount64 counts milliseconds since boot, so an uptime of 3,600,000 places the
            // boot one hour before now.
            long up = Environment.TickCount64;
            if (up <= 0) return null;
            return DateTime.UtcNow - TimeSpan.FromMilliseconds(up);
        }

        public static bool Serving => _serving;

        static string PathOf(string file) => Path.Combine(Application.persistentDataPath, file);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook()
        {
            // Subscribes only in server processes; Ride also checks _serving, so runners created
            // before BeginServing succeeds get no ServerRunner.
            if (ServerRequested()) GameRunner.OnRunnerCreated += Ride;
        }

        static void Ride(GameRunner runner)
        {
            if (_serving && runner != null && runner.GetComponent<ServerRunner>() == null)
                runner.gameObject.AddComponent<ServerRunner>();
        }

        /// From the Menu scene: config, lock, the serving session and the first map.
        public static void BeginServing()
        {
            // A second call while serving does nothing, so the lock, the hosting and the stdin
            // thread are set up once.
            if (_serving) return;
            // Makes sure the data folder exists before the config, lock and status files in it are
            // used.
            Directory.CreateDirectory(Application.persistentDataPath);
            _config = ReadConfig();
            // Quits with code 1 when another live server's lock is found, before anything is
            // hosted.
            if (!TakeLock()) { Application.Quit(1); return; }
            _startedUtc = DateTime.UtcNow;
            // The first rotation entry whose scene can be loaded; -1 when none can.
            int first = ServerPlan.NextIndex(_config.rotation, -1, Application.CanStreamedLevelBeLoaded);
            if (first < 0)
            {
                UnityEngine.Debug.LogError("[Solrivio] server: no map of the rotation is playable");
                Application.Quit(1);
                return;
            }
            ServerRotationEntry entry = _config.rotation[first];
            if (!NetSession.StartHosting(ServerPlan.SceneFor(entry), ServerPlan.ModeFor(entry), 0, 0, true,
                    _config.humanCap, _config.joinKey, _config.name))
            {
                UnityEngine.Debug.LogError("[Solrivio] server: " + NetSession.Status);
                Application.Quit(1);
                return;
            }
            // Set only after hosting succeeds, so Ride starts attaching components to the runners
            // that come after it.
            _serving = true;
            WriteLock();
            // Releasing on quitting also covers exits that do not go through Stop; ReleaseLock
            // removes only this process's own lock.
            Application.quitting += ReleaseLock;
            StartReadingCommands();
            UnityEngine.Debug.Log(ServerPlan.EventLine("start", "name=" + _config.name.Replace(' ', '_')
                + " cap=" + _config.humanCap + " maps=" + _config.rotation.Length));
            // Load runs last, so the config, lock and command reader are ready when the first
            // map's runner starts.
            Load(first);
        }

        static ServerConfig ReadConfig()
        {
            string path = PathOf(ConfigFile);
            ServerConfig config = null;
            if (File.Exists(path))
            {
                // An unreadable config is logged and replaced with defaults, so serving goes
                // ahead; a missing file gives defaults without a warning.
                if (!ServerConfig.TryParse(File.ReadAllText(path), out config, out string problem))
                {
                    UnityEngine.Debug.LogWarning("[Solrivio] server: " + path + " is not usable (" + problem + "); serving the defaults");
                    config = null;
                }
            }
            if (config == null) config = new ServerConfig();
            // Sanitise runs on both parsed and default configs, so the rest of the class reads
            // only sanitised values.
            config.Sanitise();
            if (!string.IsNullOrEmpty(config.JoinKeyNote)) UnityEngine.Debug.LogWarning("[Solrivio] server: " + config.JoinKeyNote);
            return config;
        }

        static bool TakeLock()
        {
            string path = PathOf(LockFile);
            int pid = Environment.ProcessId;
            // With no lock file the lock is free; otherwise ServerPlan.LockHeldByAnother decides
            // from the file's text, this process's id, the live-process lookup and the boot time.
            if (File.Exists(path)
                && ServerPlan.LockHeldByAnother(File.ReadAllText(path), pid, LiveProcessStartUtc, SystemBootUtc()))
            {
                UnityEngine.Debug.LogError("[Solrivio] server: another server already serves from " + Application.persistentDataPath);
                return false;
            }
            return true;
        }

        // The lock names this process and the port it serves, so a game on this PC finds it.
        static void WriteLock()
        {
            // Written after hosting starts so that it records this process's id, start time and
            // configured port.
            File.WriteAllText(PathOf(LockFile), OnlineJoin.LocalLockJson(Environment.ProcessId,
                Process.GetCurrentProcess().StartTime.ToUniversalTime(), "127.0.0.1", NetBootstrap.ConfiguredPort));
        }

        static DateTime? LiveProcessStartUtc(int pid)
        {
            try
            {
                // Answers null when the process has exited, and the catch also answers null when
                // no process with that id can be read.
                using (Process p = Process.GetProcessById(pid))
                    return p.HasExited ? (DateTime?)null : p.StartTime.ToUniversalTime();
            }
            catch (Exception)
            {
                return null;
            }
        }

        static void ReleaseLock()
        {
            string path = PathOf(LockFile);
            try
            {
                // The file is deleted only when it names this process, so a lock written by
                // another server stays. Stop and the quitting event may both call this, and the
                // second call finds no file.
                if (File.Exists(path)
                    && ServerPlan.TryParseLock(File.ReadAllText(path), out int pid, out _)
                    && pid == Environment.ProcessId)
                    File.Delete(path);
            }
            catch (IOException) { }
        }

        static void StartReadingCommands()
        {
            if (_stdin != null) return;
            // Runs as a background thread so that it never keeps the process alive; a null line
            // means stdin has closed, which ends the loop.
            _stdin = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null) _commands.Enqueue(line);
                }
                catch (Exception) { }
            }) { IsBackground = true, Name = "server stdin" };
            _stdin.Start();
        }

        // One rotation entry: the lobby's match settings, then its scene.
        static void Load(int index)
        {
            // Stored before the scene loads, because Start on the new map reads the entry through
            // this index.
            _rotationIndex = index;
            ServerRotationEntry entry = _config.rotation[index];
            string scene = ServerPlan.SceneFor(entry);
            string mode = ServerPlan.ModeFor(entry);
            int humans = NetSession.HostCore != null ? NetSession.HostCore.RemoteCount : 0;
            MatchSettings.Map = scene;
            MatchSettings.Mode = mode;
            // Bots fill the mode's body target, capped at MaxBodies, given the humans already
            // connected; ServerPlan.BotsFor does the arithmetic.
            MatchSettings.BotCount = ServerPlan.BotsFor(Math.Min(_config.bodyTargets.For(mode), ServerConfig.MaxBodies), humans);
            MatchSettings.Difficulty = _config.botDifficulty;
            MatchSettings.Applied = true;
            MatchSettings.Networked = true;
            MatchOptions.TimeLimitSeconds = ServerPlan.TimeLimitFor(entry, _config);
            NetSession.UpdateHostSettings(scene, mode, MatchSettings.BotCount, 0);
            // The next playable entry after this one is told to the host core ahead of time; with
            // none, NextMap and the other values are left as they were.
            int next = ServerPlan.NextIndex(_config.rotation, index, Application.CanStreamedLevelBeLoaded);
            if (NetSession.HostCore != null && next >= 0)
            {
                NetSession.HostCore.NextMap = ServerPlan.SceneFor(_config.rotation[next]);
                NetSession.HostCore.NextMode = (byte)MatchSettings.ToMatchMode(ServerPlan.ModeFor(_config.rotation[next]));
                // Clamped to the ushort range before the cast, which drops the fraction, so 90.7
                // seconds becomes 90.
                NetSession.HostCore.IntermissionSeconds = (ushort)Mathf.Clamp(_config.intermissionSeconds, 0f, 65535f);
                NetSession.HostCore.Started = true;
            }
            UnityEngine.Debug.Log(ServerPlan.EventLine("map", "map=" + scene + " mode=" + mode + " bots=" + MatchSettings.BotCount));
            SceneManager.LoadScene(scene);
        }

        /// <summary>
        /// Relies on Load having set _rotationIndex before this scene loaded.
        /// </summary>
        void Start()
        {
            _runner = GetComponent<GameRunner>();
            _entry = _config.rotation[_rotationIndex];
            if (_runner != null && _runner.Config != null)
                _runner.Config.TimeLimit = ServerPlan.TimeLimitFor(_entry, _config);
            if (NetSession.HostCore != null)
            {
                // The host core outlives the map, so these handlers are removed in OnDestroy;
                // otherwise a destroyed map's component would still get the events.
                NetSession.HostCore.Joined += OnJoined;
                NetSession.HostCore.Left += OnLeft;
            }
            // The hold clock is static and shared, so it is reset for each new map.
            _hold.Reset();
        }

        void OnDestroy()
        {
            if (NetSession.HostCore != null)
            {
                NetSession.HostCore.Joined -= OnJoined;
                NetSession.HostCore.Left -= OnLeft;
            }
        }

        int Humans => NetSession.HostCore != null ? NetSession.HostCore.RemoteCount : 0;

        int PresentBots()
        {
            int bots = 0;
            if (_runner == null || _runner.Sim == null) return 0;
            foreach (CombatantState c in _runner.Sim.Combatants)
                if (c.IsBot && c.Present) bots++;
            return bots;
        }

        // A human into a full room: the right bot steps out.
        void OnJoined(int peer, int id, string name)
        {
            // Spaces in names become underscores, which keeps each event line's fields separated
            // by spaces.
            UnityEngine.Debug.Log(ServerPlan.EventLine("join", "id=" + id + " name=" + (name ?? "").Replace(' ', '_')));
            if (_runner == null || _runner.Sim == null) return;
            int target = Math.Min(_config.bodyTargets.For(_runner.Mode), ServerConfig.MaxBodies);
            if (!ServerPlan.ShouldRetireOnJoin(target, Humans, PresentBots())) return;
            // The joiner's team is read by using its id as an index into Combatants, or is -1 when
            // the id is out of range; PickRetire is given it.
            int team = id >= 0 && id < _runner.Sim.Combatants.Count ? _runner.Sim.Combatants[id].Team : -1;
            int bot = ServerPlan.PickRetire(ServerPlan.BodiesOf(_runner.Sim), team);
            if (bot < 0) return;
            _runner.Sim.SetPresent(bot, false);
            _retired.Add(bot);
            // Welcomes are sent again once a bot's presence has changed.
            NetSession.HostCore.SendWelcomes();
        }

        // A human gone: a bot set aside stands again while the room is short.
        void OnLeft(int peer, int id, string name)
        {
            // Nothing comes back unless a bot was retired earlier and BotsToAdd says the room is
            // short.
            UnityEngine.Debug.Log(ServerPlan.EventLine("leave", "id=" + id + " name=" + (name ?? "").Replace(' ', '_')));
            if (_runner == null || _runner.Sim == null || _retired.Count == 0) return;
            int target = Math.Min(_config.bodyTargets.For(_runner.Mode), ServerConfig.MaxBodies);
            if (ServerPlan.BotsToAdd(target, Humans, PresentBots()) <= 0) return;
            int bot = _retired[_retired.Count - 1];
            _retired.RemoveAt(_retired.Count - 1);
            _runner.Sim.SetPresent(bot, true);
            NetSession.HostCore.SendWelcomes();
        }

        void Update()
        {
            if (_runner == null || _runner.Sim == null) return;
            // Unscaled time keeps the intermission and status timers running whatever the time
            // scale is.
            float dt = Time.unscaledDeltaTime;
            while (_commands.TryDequeue(out string line))
                if (ServerPlan.TryParseCommand(line, out ServerCommandKind kind, out string argument))
                    if (Obey(kind, argument)) return;

            switch (_hold.Step(_runner.Held, Humans, dt))
            {
                case ServerHoldAction.Hold:
                    _runner.SetHeld(true);
                    UnityEngine.Debug.Log(ServerPlan.EventLine("hold", "map=" + _runner.MapName));
                    break;
                case ServerHoldAction.Release:
                    _runner.SetHeld(false);
                    UnityEngine.Debug.Log(ServerPlan.EventLine("release", "map=" + _runner.MapName));
                    break;
            }

            if (_runner.Sim.Match.Ended)
            {
                // With an intermission of 15 seconds, Next is called about 15 unscaled seconds
                // after the match ends; while no map is playable, Next returns without loading and
                // is tried again every frame.
                _endedFor = _endedFor < 0f ? 0f : _endedFor + dt;
                if (_endedFor >= _config.intermissionSeconds) { Next(); return; }
            }

            _statusIn -= dt;
            if (_statusIn <= 0f)
            {
                _statusIn = StatusEverySeconds;
                WriteStatus();
            }
            _statusLineIn -= dt;
            if (_statusLineIn <= 0f)
            {
                _statusLineIn = StatusLineEverySeconds;
                UnityEngine.Debug.Log(ServerPlan.StatusLine(Humans, PresentBots(), _runner.MapName, _runner.Mode, 1f,
                    dt > 0f ? (int)(1f / dt) : 0, 0, (int)(GC.GetTotalMemory(false) >> 20), _rotations, _runner.Held, false));
            }
        }

        // True when the map is going away.
        bool Obey(ServerCommandKind kind, string argument)
        {
            // Every parsed command is logged, even one this switch has no case for, and such a
            // command returns false.
            UnityEngine.Debug.Log(ServerPlan.EventLine("command", kind.ToString().ToLowerInvariant()
                + (string.IsNullOrEmpty(argument) ? "" : " " + argument.Replace(' ', '_'))));
            switch (kind)
            {
                case ServerCommandKind.Kick:
                    Kick(argument);
                    return false;
                case ServerCommandKind.Next:
                    Next();
                    return true;
                case ServerCommandKind.Restart:
                    // Restart reloads the same entry and does not add to the count of rotations,
                    // while Next adds one only when a map is found.
                    Load(_rotationIndex);
                    return true;
                case ServerCommandKind.Stop:
                    Stop();
                    return true;
            }
            return false;
        }

        // By combatant id or by name.
        void Kick(string who)
        {
            // Matches a present human either by the text of its id or by its name, ignoring case,
            // and stops at the first match even when that body has no peer to disconnect.
            if (NetSession.HostCore == null || NetBootstrap.Manager == null || string.IsNullOrEmpty(who)) return;
            foreach (CombatantState c in _runner.Sim.Combatants)
            {
                if (c.IsBot || !c.Present) continue;
                if (c.Id.ToString() != who && !string.Equals(c.Name, who, StringComparison.OrdinalIgnoreCase)) continue;
                int peer = NetSession.HostCore.PeerOf(c.Id);
                if (peer > 0) NetBootstrap.Manager.DisconnectClient((ulong)peer, "kicked by the server");
                return;
            }
        }

        void Next()
        {
            // When no entry is playable the map stays and the count of rotations is unchanged.
            int next = ServerPlan.NextIndex(_config.rotation, _rotationIndex, Application.CanStreamedLevelBeLoaded);
            if (next < 0) return;
            _rotations++;
            Load(next);
        }

        void Stop()
        {
            // _serving is cleared first, so no runner made during shutdown gets a ServerRunner; a
            // last offline status is written before the lock is released and the process quits
            // with code 0.
            UnityEngine.Debug.Log(ServerPlan.EventLine("stop", "rotations=" + _rotations));
            _serving = false;
            NetSession.Leave();
            WriteStatus(false);
            ReleaseLock();
            Application.Quit(0);
        }

        void WriteStatus(bool online = true)
        {
            var players = new List<string>();
            foreach (CombatantState c in _runner.Sim.Combatants)
                if (!c.IsBot && c.Present) players.Add(c.Name);
            // The time left is floored at zero and cut to whole seconds: a limit of 600 with 599.6
            // elapsed gives 0.
            int left = (int)Mathf.Max(0f, _runner.Config.TimeLimit - _runner.Sim.Match.Elapsed);
            var report = new ServerStatusReport
            {
                Name = _config.name,
                Online = online,
                Protocol = NetHostCore.ProtocolVersion,
                Humans = Humans,
                Cap = _config.humanCap,
                Bots = PresentBots(),
                Map = _runner.MapName,
                Mode = _runner.Mode,
                TimeLeft = left,
                NextMap = NetSession.HostCore != null ? NetSession.HostCore.NextMap : "",
                NextMode = NetSession.HostCore != null ? MatchSettings.FromMatchMode((MatchMode)NetSession.HostCore.NextMode) : "",
                Held = _runner.Held,
                Players = players.ToArray(),
                Updated = ServerPlan.Iso(DateTime.UtcNow),
            };
            // Write failures are ignored, so a status file that is busy or locked never stops
            // Update or Stop.
            try { File.WriteAllText(PathOf(StatusFile), ServerPlan.StatusJson(in report)); }
            catch (IOException) { }
        }
    }
}
