using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    using Sim = Solrivio.Sim.Sim;

    /// <summary>
    /// The range's timed run. It has a start pad, a finish pad, up to twelve pop-up targets read
    /// from map markers, a reset console and a clock.
    ///
    /// Targets are combatants kept absent, with no auto-respawn and no drops. A run raises them
    /// by placing them at their homes, and lowers them by flipping presence.
    ///
    /// The local player arms the run by stepping onto the start pad, and stops the clock on the
    /// finish pad. Walking away from the range, respawning mid-run, or dying aborts it.
    /// </summary>
    public sealed class RangeKillHouse : MonoBehaviour
    {
        public const int TargetCount = 12;
        /// <summary>Touch radius of the start and finish pads, metres.</summary>
        public const float PadRadius = 1.2f;
        /// <summary>Reach of the reset console, metres.</summary>
        public const float ConsoleRadius = 1.6f;
        /// <summary>How far behind the console a player counts as past the wall it stands against.</summary>
        public const float WallBehindConsole = 0.9f;
        /// <summary>The prompt offered at the reset console.</summary>
        public const string ResetPrompt = "F  RESET THE KILL HOUSE";
        /// <summary>Extra metres past the range's own edge before a run counts as walked away.</summary>
        public const float AbandonMargin = 6f;

        /// <summary>
        /// A player latched by a respawn must step this much nearer the house, in metres. Only
        /// then does standing on the start pad count as a fresh arrival.
        /// </summary>
        public const float RespawnStepIn = 0.25f;

        // ---- data-marker names ------------------------------------------------------

        /// <summary>Start marker: the touch pad the clock starts on.</summary>
        public const string StartMarker = "kh.start";

        /// <summary>Finish marker: the touch pad the clock stops on.</summary>
        public const string FinishMarker = "kh.finish";

        /// <summary>Reset marker: the console that re-arms the run.</summary>
        public const string ResetMarker = "kh.reset";

        GameRunner _runner;
        bool _subscribed;
        bool _haveReset;
        Vector3 _start;
        Vector3 _finish;
        bool _onStartPad;
        Vector3 _centre;
        GameConfig _config;
        bool _startedOnShippedNumbers;
        float _runSpawnTime;
        bool _latchedByRespawn;

        readonly KillHouseRun _run = new KillHouseRun();
        readonly List<int> _targetIds = new List<int>();
        readonly List<Vector3> _homes = new List<Vector3>();
        readonly List<float> _yaws = new List<float>();
        readonly List<Vector3> _resetConsole = new List<Vector3>(1);
        int _lastKillWeapon = -1;
        float _abandonRadius = float.PositiveInfinity;
        float _respawnHouseDistance = -1f;

        /// <summary>
        /// Whether feet can reach the reset console. The feet must be within its band and not
        /// behind the wall it stands against.
        /// </summary>
        public static bool ResetReachable(Vector3 console, Vector3 feet)
        {
            if (feet.Z < console.Z - WallBehindConsole) return false;
            float dx = console.X - feet.X;
            float dz = console.Z - feet.Z;
            return dx * dx + dz * dz <= ConsoleRadius * ConsoleRadius;
        }

        // ---- resolution ------------------------------------------------------------

        /// <summary>Target marker names: kh.target.00 .. kh.target.11.</summary>
        public static string TargetMarker(int n) => "kh.target." + n.ToString("00");

        /// <summary>
        /// The pads read from the map's markers.
        /// </summary>
        public struct Pads
        {
            public bool HaveStart;
            public bool HaveFinish;
            public bool HaveReset;
            public Vector3 Start;
            public Vector3 Finish;
            public Vector3 Reset;

            /// <summary>Start and finish both found; the reset pad is optional.</summary>
            public bool Complete => HaveStart && HaveFinish;
        }

        /// <summary>
        /// Every kh.* pad where the map's markers put it.
        /// </summary>
        public static Pads ReadPads(MapLayout layout)
        {
            var pads = new Pads();
            if (layout == null) return pads;
            if (layout.TryGetMarker(StartMarker, out var p)) { pads.Start = p.Position; pads.HaveStart = true; }
            if (layout.TryGetMarker(FinishMarker, out p)) { pads.Finish = p.Position; pads.HaveFinish = true; }
            if (layout.TryGetMarker(ResetMarker, out p)) { pads.Reset = p.Position; pads.HaveReset = true; }
            return pads;
        }

        /// <summary>Adds the kill house to every range runner as it is created.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r == null || !r.IsRange) return;
                if (r.GetComponent<RangeKillHouse>() == null) r.gameObject.AddComponent<RangeKillHouse>();
            };
        }

        // ---- singleton -------------------------------------------------------------

        /// <summary>The live kill house. Null off the range.</summary>
        public static RangeKillHouse Instance { get; private set; }

        /// <summary>The run itself, which says whether a clock is ticking.</summary>
        public KillHouseRun Run => _run;

        /// <summary>True once the pads and all targets resolved — the kill house is live.</summary>
        public bool Built { get; private set; }

        /// <summary>
        /// Sim time of the last finish, or negative infinity before one.
        /// </summary>
        public float FinishedAtSimTime { get; private set; }

        /// <summary>Whether the last finish set a new best time.</summary>
        public bool LastRunWasBest { get; private set; }

        /// <summary>
        /// The gun the last finished run was fought with. It is the gun of the last kill, or the
        /// gun in hand at the finish where no kill recorded one.
        /// </summary>
        public int LastRunWeapon { get; private set; }

        /// <summary>Whether the last finished run was on tuned numbers.</summary>
        public bool LastRunTuned { get; private set; }

        // ---- lifecycle -------------------------------------------------------------

        void Start()
        {
            var runner = GameRunner.Instance;
            if (runner == null || !runner.IsRange || runner.Sim == null || runner.Layout == null)
            {
                enabled = false;
                return;
            }
            _runner = runner;
            LastRunWeapon = -1;
            FinishedAtSimTime = float.NegativeInfinity;

            var pads = ReadPads(runner.Layout);
            if (!pads.HaveStart) RangeMarkers.Missing(StartMarker);
            if (!pads.HaveFinish) RangeMarkers.Missing(FinishMarker);
            if (!pads.HaveReset) RangeMarkers.Missing(ResetMarker);
            UsePads(pads);

            AddTargets(runner, runner.Layout);
            //live only with both pads and at least one target
            Built = pads.Complete && _targetIds.Count > 0;
            if (!Built) { enabled = false; return; }

            Settle(runner.Config);
            Instance = this;
            runner.OnTick += OnTick;
            _subscribed = true;
        }

        /// <summary>
        /// Take the pads the markers gave.
        /// </summary>
        void UsePads(Pads pads)
        {
            _start = pads.Start;
            _finish = pads.Finish;
            _haveReset = pads.HaveReset;
            _resetConsole.Clear();
            //a map with only the running pads built leaves the reset console with no home to stand at
            if (_haveReset) _resetConsole.Add(pads.Reset);
        }

        /// <summary>
        /// Works out the walk-away radius around the targets and pads, and keeps the config the
        /// run is judged on. The reset console is the reference where there is one; otherwise the
        /// start pad is.
        /// </summary>
        void Settle(GameConfig live)
        {
            Vector3 reference = _haveReset ? _resetConsole[0] : _start;
            _abandonRadius = AbandonRadiusFor(_homes, _start, _finish, reference, out _centre);
            _config = live;
        }

        /// <summary>
        /// How far a player may be from the range's centre and still be in it. The centre is the
        /// mean of the target homes. The radius reaches the farthest target or pad, plus
        /// AbandonMargin. It is infinite where there are no targets, so the fail never fires.
        /// </summary>
        public static float AbandonRadiusFor(IList<Vector3> homes, Vector3 start, Vector3 finish,
            Vector3 reset, out Vector3 centre)
        {
            centre = default;
            if (homes == null || homes.Count == 0) return float.PositiveInfinity;

            float cx = 0f, cz = 0f;
            for (int i = 0; i < homes.Count; i++) { cx += homes[i].X; cz += homes[i].Z; }
            centre = new Vector3(cx / homes.Count, 0f, cz / homes.Count);

            float far = 0f;
            for (int i = 0; i < homes.Count; i++) far = Mathf.Max(far, Flat(homes[i], centre));
            far = Mathf.Max(far, Flat(start, centre));
            far = Mathf.Max(far, Flat(finish, centre));
            far = Mathf.Max(far, Flat(reset, centre));

            return Mathf.Sqrt(far) + AbandonMargin;
        }

        void OnDestroy()
        {
            if (_subscribed && _runner != null) _runner.OnTick -= OnTick;
            _subscribed = false;
            if (Instance == this) Instance = null;
        }

        // ---- targets ----------------------------------------------------------------

        void AddTargets(GameRunner runner, MapLayout layout)
        {
            var dry = new StandingTarget();
            for (int i = 0; i < TargetCount; i++)
            {
                if (!RangeMarkers.TryGet(layout, TargetMarker(i), out var marker)) continue;
                Vector3 feet = marker.Position;
                runner.Sim.World.SnapToGround(ref feet, runner.Config.Radius, runner.Config.StandHeight, 0.5f);
                var s = runner.AddCombatant("Target " + i.ToString("00"), true, dry);
                Own(runner.Sim, s, feet, marker.YawDeg);
            }
        }

        /// <summary>
        /// Keeps a target out of the sim's automatic respawns and drops. The target stays lowered
        /// at its home until a run raises it.
        /// </summary>
        void Own(Sim sim, CombatantState s, Vector3 feet, float yaw)
        {
            s.NoAutoRespawn = true;
            s.NoDrop = true;
            sim.SetPresent(s.Id, false);

            _targetIds.Add(s.Id);
            _homes.Add(feet);
            _yaws.Add(yaw);
        }

        /// <summary>Every target up at its home.</summary>
        void RaiseAll(Sim sim)
        {
            for (int i = 0; i < _targetIds.Count; i++)
            {
                //a target that could not be placed stays down
                if (sim.PlaceAt(_targetIds[i], _homes[i], _yaws[i]) == null) continue;
                var s = sim.Combatants[_targetIds[i]];
                RangeRound.ReportMove(sim.Tick, s.Id, s.Position, s.Yaw);
                if (_runner != null && s.Id < _runner.Views.Count) _runner.Views[s.Id].PopUp(CombatantView.PopUpRise.Seconds);
            }
        }

        /// <summary>
        /// Every target down.
        /// </summary>
        void LowerAll(Sim sim)
        {
            for (int i = 0; i < _targetIds.Count; i++) sim.SetPresent(_targetIds[i], false);
        }

        int IndexOfTarget(int combatantId)
        {
            for (int i = 0; i < _targetIds.Count; i++)
                if (_targetIds[i] == combatantId) return i;
            return -1;
        }

        // ---- per tick ----------------------------------------------------------------

        void OnTick(Sim sim)
        {
            if (KillcamDirector.IsReplaying) return;
            var local = _runner.LocalPlayer;
            if (local == null) return;

            ReadDeaths(sim);

            if (local.Alive && local.Present)
            {
                HandleRekit(sim, local);
                //a respawn this tick latches the start pad instead of arming it
                if (RespawnedThisTick(sim, local.Id)) LatchForRespawn();
                else HandleStartPad(sim, local);
                HandleFinishPad(sim, local);
                HandleReset(sim, local);
                HandleWalkingOut(sim, local);
            }
            else
            {
                if (_run.State == KillHouseState.Running)
                {
                    _run.Abort();
                    LowerAll(sim);
                }
                LatchForRespawn();
            }
        }

        /// <summary>
        /// A respawn mid-run makes it a different run. The clock aborts and the targets go down.
        /// </summary>
        void HandleRekit(Sim sim, CombatantState local)
        {
            if (_run.State != KillHouseState.Running) return;
            if (local.LastSpawnTime != _runSpawnTime)
            {
                _run.Abort();
                _lastKillWeapon = -1;
                LowerAll(sim);
            }
        }

        /// <summary>
        /// A respawn onto the start pad must not arm a run by itself. The pad is held as already
        /// stood on until the player steps nearer the house.
        /// </summary>
        void LatchForRespawn()
        {
            _onStartPad = true;
            _latchedByRespawn = true;
            _respawnHouseDistance = -1f;
        }

        static bool RespawnedThisTick(Sim sim, int id)
        {
            var events = sim.Events;
            for (int n = events.Count, i = 0; i < n; i++)
            {
                var ev = events.Items[i];
                if (ev.Kind == SimEventKind.Respawn && ev.Actor == id) return true;
            }
            return false;
        }

        void HandleWalkingOut(Sim sim, CombatantState local)
        {
            if (_run.State != KillHouseState.Armed && _run.State != KillHouseState.Running) return;
            //the boundary is inclusive at _abandonRadius
            if (Flat(local.Position, _centre) <= _abandonRadius * _abandonRadius) return;

            //walking out closes the run; anything held resets with it
            _run.Abort();
            _lastKillWeapon = -1;
            LowerAll(sim);
        }

        // ---- reset console -------------------------------------------------------------

        void Update()
        {
            var local = _runner != null ? _runner.LocalPlayer : null;
            if (local == null || !local.Alive || !local.Present) return;
            //no console, no prompt
            if (!_haveReset) return;
            if (!ResetReachable(_resetConsole[0], local.Position)) return;

            var d = _resetConsole[0] - local.Position;
            RangePrompt.Offer(ResetPrompt, d.X * d.X + d.Z * d.Z);
        }

        /// <summary>
        /// Targets killed this tick go down and count toward the run.
        /// </summary>
        void ReadDeaths(Sim sim)
        {
            var events = sim.Events;
            for (int n = events.Count, i = 0; i < n; i++)
            {
                var ev = events.Items[i];
                if (ev.Kind != SimEventKind.Death) continue;
                int index = IndexOfTarget(ev.Target);
                if (index < 0) continue;

                //presence is the only liveness a target has
                sim.SetPresent(ev.Target, false);
                if (_run.TargetDown(sim.Time, index) && ev.Weapon >= 0) _lastKillWeapon = ev.Weapon;
            }
        }

        /// <summary>
        /// Stepping onto the start pad arms the run, raises the targets and starts the clock. A
        /// player latched by a respawn must first step nearer the house.
        /// </summary>
        void HandleStartPad(Sim sim, CombatantState local)
        {
            bool padded = Flat(local.Position, _start) <= PadRadius * PadRadius;
            //rising edge only: standing on the pad must not re-arm every tick
            bool arriving = padded && !_onStartPad;

            if (padded && _onStartPad && _latchedByRespawn)
            {
                float dist = Mathf.Sqrt(Flat(local.Position, _centre));
                if (_respawnHouseDistance < 0f) _respawnHouseDistance = dist;
                else if (dist <= _respawnHouseDistance - RespawnStepIn) arriving = true;
            }

            if (arriving)
            {
                _latchedByRespawn = false;
                _run.Abort();
                _lastKillWeapon = -1;
                if (_run.Arm(_targetIds.Count, true))
                {
                    RaiseAll(sim);
                    _run.Start(sim.Time);
                    _startedOnShippedNumbers = RunIsOnShippedNumbers();
                    _runSpawnTime = local.LastSpawnTime;
                }
            }

            //leaving the pad clears the respawn latch
            if (!padded) _latchedByRespawn = false;
            _onStartPad = padded;
        }

        void HandleFinishPad(Sim sim, CombatantState local)
        {
            if (_run.State != KillHouseState.Running) return;
            if (Flat(local.Position, _finish) > PadRadius * PadRadius) return;
            if (!_run.Finish(sim.Time)) return;

            //a run that is done no longer owns standing targets
            LowerAll(sim);
            FinishedAtSimTime = sim.Time;
            LastRunWeapon = _lastKillWeapon >= 0 ? _lastKillWeapon : GunInHand(local);
            LastRunTuned = !_startedOnShippedNumbers || !RunIsOnShippedNumbers();
            LastRunWasBest = !LastRunTuned && PlayerStats.RecordRangeRun(_run.FinalSeconds, LastRunWeapon);
            //one formatted line per finish for the scoreboard
            LastRunSummary = HudRangeTimer.SummaryLine(_run.TargetsDown, _run.TargetCount,
                _run.FinalSeconds, PlayerStats.RangeBestSeconds);
        }

        /// <summary>Time · targets · points for the scoreboard-only range line, set at finish.</summary>
        public string LastRunSummary { get; private set; }

        /// <summary>Whether the run's config equals the shipped numbers.</summary>
        bool RunIsOnShippedNumbers()
        {
            return IsOnShippedNumbers(_config);
        }

        /// <summary>
        /// Whether a live config equals the shipped one, lobby options aside. A null config
        /// counts as shipped.
        /// </summary>
        public static bool IsOnShippedNumbers(GameConfig live)
        {
            if (live == null) return true;
            var shipped = ConfigStore.Shipped();
            TuningPanel.CopyLobbyOptions(live, shipped);
            return string.Equals(ConfigText(shipped), ConfigText(live));
        }

        static string ConfigText(GameConfig cfg)
        {
            if (cfg == null) return null;
            return JsonUtility.ToJson(cfg);
        }

        void HandleReset(Sim sim, CombatantState local)
        {
            if (!_haveReset) return;
            if (!_runner.LastLocalCommand.WasPressed(Buttons.Interact)) return;
            if (!ResetReachable(_resetConsole[0], local.Position)) return;

            _run.Abort();
            _lastKillWeapon = -1;
            if (_run.Arm(_targetIds.Count, true)) RaiseAll(sim);
            //the next step onto the start pad counts as an arrival
            _onStartPad = false;
            _latchedByRespawn = false;
        }

        int GunInHand(CombatantState s)
        {
            if (s == null || s.Loadout == null) return -1;
            int slot = s.CurrentSlot;
            if (slot < 0 || slot >= s.Loadout.Length) return -1;
            return s.Loadout[slot];
        }

        static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return dx * dx + dz * dz;
        }

        /// <summary>Never moves, never shoots.</summary>
        sealed class StandingTarget : GameRunner.ICommandSource
        {
            //an idle command facing where the target already faces
            public InputCommand Take(int tick, CombatantState self, Sim sim)
                => InputCommand.Idle(tick, self != null ? self.Yaw : 0f, 0f);
        }
    }
}
