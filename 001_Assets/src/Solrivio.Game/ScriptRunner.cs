/*
 * Runs a scripted QA session inside a live match: a static hook made before the first scene load
 * creates one persistent component only when a script was asked for, and Start reads, parses and
 * checks that JSON before any step can run. Update then waits for a ready GameRunner, binds to it
 * (subscribing OnTick and taking over the look), and each frame runs the current step through Run,
 * which hands it to one handler per step kind. Handlers write shared driven state (move axes, held
 * buttons, a one-frame press mask, look angles) that Drive passes to the player's input source
 * after the step. Meanwhile OnTick counts sim events and watches the kill house for the until and
 * assert conditions that Unmet evaluates. A scene reload is accepted only during a step that asked
 * for one, and every ending goes through Pass or Fail into Close, which writes the transcript,
 * releases any queued key and quits with 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Reflection;
using Solrivio.Game.Net;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using Vector3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    /// <summary>
    /// Drives a player body itself, from a small JSON file, so a real session reaches the world
    /// and its menus with no input device: a body walks from one point to another, stands where a
    /// place is told, looks at a point, fires, takes damage and kills, asserts about state, and
    /// watches the event stream. This is a quality-assurance driver.
    ///
    /// It shares the one tick with everything else. GameRunner puts a fixed hook after its own
    /// input step and before the sim step, so a step's buttons are the ones the sim reads and a
    /// position a step sets is where the body starts the tick. The steps drive the body through
    /// PlayerCommandSource's scripted input when it has one, or through its forced buttons.
    ///
    /// A script is one object in the qa folder:
    ///
    ///   { "name": "ads-charge", "map": "Demo Map", "timeout": 90,
    ///     "steps": [ { "do": "wait", "seconds": 2 }, ... ] }
    ///
    /// Every step may set "timeout" (seconds, default 20) and "note" (carried into the failure
    /// line). A condition that is not met yet is waited for once per tick up to the step's
    /// timeout; a condition with the wrong TYPE fails the script at the moment it is read, because
    /// that is a spec-chain bug and it must not wait out a step timeout to surface.
    ///
    /// A failure prints one line,
    ///   [Solrivio] script: script fail step N name=... kind=... seconds=... reason=...
    /// writes the whole transcript to bench/qa/NAME.log, and quits the player non-zero.
    /// A script that runs to its end prints "[Solrivio] script: script end ok" and quits 0.
    /// A whole-script budget ("timeout", default 180 s) ends a script that stalls.
    ///
    /// Launch: --script with a file path , "script" , "route" , "flow" , "slice" , "server" or
    /// "slice --steps=N" (which selects a step limit).
    ///
    /// The player window a scripted run opens must own the OS keyboard: the Input System disables
    /// the keyboard device of every OTHER player window, so the same script fails to hold a key
    /// while the window it launched is in the background. That flake is the request to focus the
    /// window, not a silent skip of the key press.
    /// </summary>
    public sealed class ScriptRunner : MonoBehaviour, GameRunner.ILookOverride
    {
        /// <summary>
        /// The one component Register creates; BlocksPause reads it statically, and OnDestroy
        /// clears it only when the destroyed component is this same one, so a second stray instance
        /// cannot null it out.
        /// </summary>
        private static ScriptRunner _instance;

        // Optional scripted input on PlayerCommandSource: SetScriptedInput(moveX, moveZ,
        // Buttons held, Buttons pressed) feeds the body directly instead of the held pad, and
        // a ForcedSlot field asks for a switch to a slot. Both are optional: the steps fall
        // back to the source's forced buttons, and a slot step reports that the field is
        // missing instead of failing in silence.
        private const string ScriptedInputMethod = "SetScriptedInput";
        /// <summary>
        /// Looked up by reflection on each bind: a public instance int field of this name is tried
        /// first, then a public writable int property; a member of any other type counts as absent.
        /// </summary>
        private const string ForcedSlotMember = "ForcedSlot";

        /// <summary>
        /// The timeout Enter gives a step with no "timeout" of its own, and the floor a route
        /// step's computed timeout never drops below.
        /// </summary>
        private const float DefaultStepTimeout = 20f;
        /// <summary>
        /// Compared in Update against _elapsed, which counts unscaled frame seconds from the first
        /// step on; the wait for the first bind is not counted against it.
        /// </summary>
        private const float DefaultScriptTimeout = 180f;
        /// <summary>
        /// A flat (XZ) radius, shared by a walk's arrival, an "at" condition with no "within", and
        /// the arena respawn check.
        /// </summary>
        private const float DefaultArriveRadius = 1.2f;
        /// <summary>
        /// Seconds between the presses of a "shot" step when it gives no "gap"; DoShot clamps any
        /// gap to at least 0.02 s.
        /// </summary>
        private const float DefaultShotGap = 0.25f;
        /// <summary>
        /// How long Update waits, before the first bind, for a GameRunner that Ready accepts; later
        /// rebinds wait SceneWaitSeconds instead.
        /// </summary>
        private const float ArmTimeoutSeconds = 30f;
        /// <summary>
        /// How long a script waits for the next match scene to come up and bind: the world
        /// load, then the GameRunner's awake, first tick, and readiness.
        /// </summary>
        public const float SceneWaitSeconds = 45f;
        /// <summary>
        /// The step timeout a "menu" step gets when its action loads a match scene: the world
        /// load, the runner's ready wait, and the bot fill.
        /// </summary>
        private const float DefaultSceneStepTimeout = 60f;
        /// <summary>
        /// AtWaypoint treats a route waypoint as a cylinder: within 0.6 m on the ground plane and
        /// within 1.0 m of its height.
        /// </summary>
        private const float RouteReachFlat = 0.6f;
        private const float RouteReachVertical = 1.0f;
        /// <summary>
        /// A jump waypoint's press is repeated no sooner than this after the previous one, and only
        /// while the feet have not climbed RouteRisenBy above where the leg began.
        /// </summary>
        private const float RouteJumpRetrySeconds = 0.5f;
        private const float RouteRisenBy = 0.05f;
        /// <summary>
        /// Multiplies a route's MaxSeconds into its sim-time budget: a 12 s route with the default
        /// slack gets 18 s before DoRoute reports it STALLED.
        /// </summary>
        private const float DefaultRouteSlack = 1.5f;
        /// <summary>
        /// Sim seconds a route leg may go without RouteProgressMetres of gain before DoRoute
        /// reports STUCK; a step's "stuck" overrides it.
        /// </summary>
        private const float DefaultRouteStuckSeconds = 4f;
        // How far a leg has to move the body, in metres, to count as progress. A bot that parks on a
        // wall doubles its facing forever: that must stall, not count as walking.
        private const float RouteProgressMetres = 0.25f;
        /// <summary>
        /// Seconds a "key" step holds its key down before queuing the release, when the step gives
        /// no "hold".
        /// </summary>
        private const float DefaultKeyHold = 0.1f;
        public const float StepTimeoutMargin = 5f;
        /// <summary>
        /// Null while unbound. Update compares it as an object to tell a destroyed runner, which
        /// Unity's == reports as null, from a reference never set.
        /// </summary>
        private GameRunner _runner;
        /// <summary>
        /// Counts every Bind: 1 means the first scene, and DoMenu's scene steps finish when it
        /// grows past the _stepBinds snapshot taken at their entry.
        /// </summary>
        private int _binds;
        /// <summary>
        /// Unscaled seconds spent unbound since the last bind; Update fails the script when it
        /// reaches ArmTimeoutSeconds (first bind) or SceneWaitSeconds (later).
        /// </summary>
        private float _unboundWait;
        /// <summary>
        /// Bound to the current runner's input source on every bind; when null, Drive falls back to
        /// ForcedHeld, which carries only the held buttons.
        /// </summary>
        private Action<float, float, Buttons, Buttons> _scripted;
        /// <summary>
        /// At most one of this and the property below is set; HasForcedSlot is true when either is,
        /// and SetForcedSlot writes whichever exists.
        /// </summary>
        private FieldInfo _forcedSlotField;
        private PropertyInfo _forcedSlotProperty;

        /// <summary>
        /// The top-level "name" replaces this; Close also uses it as the log file stem when the
        /// source's own stem sanitizes to "script".
        /// </summary>
        private string _name = "script";
        /// <summary>
        /// The --script value or URL value as given, kept for log lines and for naming the
        /// transcript file.
        /// </summary>
        private string _source;
        /// <summary>
        /// Stays null until the script has read, parsed and passed every check, and Update does
        /// nothing while it is null, so no step runs on a rejected script.
        /// </summary>
        private Node _script;
        private List<Node> _steps = new List<Node>();
        /// <summary>
        /// From the top-level "match" (false when absent or not a bool); while false, each Bind on
        /// a host turns the sim's match rules off, and a "match" step can change it.
        /// </summary>
        private bool _keepMatch;
        /// <summary>
        /// From the top-level "pause"; BlocksPause forbids the pause menu while this is false and
        /// the script is running.
        /// </summary>
        private bool _allowPause;
        private float _scriptTimeout = DefaultScriptTimeout;

        /// <summary>
        /// Set on the first bound frame, when step 0 is entered; the whole-script budget only
        /// starts counting from then.
        /// </summary>
        private bool _started;
        private bool _finished;
        private float _elapsed;
        /// <summary>
        /// -1 until step 0 is entered; Fail and Unbind report it as the step number, and a value
        /// past the last step means the script passed.
        /// </summary>
        private int _index = -1;
        private float _stepElapsed;
        private float _stepTimeout = DefaultStepTimeout;
        /// <summary>
        /// Each handler uses this for its one-time setup on a step's first frame; Enter clears it
        /// for the next step.
        /// </summary>
        private bool _stepEntered;
        /// <summary>
        /// The latest reason a waiting step is not done yet, appended to the timeout failure so the
        /// log says what never came true.
        /// </summary>
        private string _lastUnmet;
        /// <summary>
        /// The bind count when the step began: a rematch or next_map step is done once _binds
        /// exceeds it.
        /// </summary>
        private int _stepBinds;
        /// <summary>
        /// True only while a scene-loading menu step waits; Update treats a rebind without it
        /// (after the first) as a failure.
        /// </summary>
        private bool _sceneStep;
        /// <summary>
        /// The sim tick at the current step's entry; Enter turns it into _lastStepTicks for the
        /// step that just ended, which the last_step_ticks conditions read.
        /// </summary>
        private int _stepStartTick;
        private int _lastStepTicks;

        // Driven state, overwritten every tick from here (GameRunner.ILookOverride).
        private float _moveX;
        private float _moveZ;
        private Buttons _held;
        /// <summary>
        /// A one-frame press mask: Update clears it before every Run, so a press reaches the input
        /// source through exactly one Drive.
        /// </summary>
        private Buttons _pressThisFrame;
        private float _lookYaw;
        private float _lookPitch;

        // A look that turns over time, and a walk that is in progress.
        private float _turnFrom;
        private float _turnTo;
        private float _turnPitchFrom;
        private float _turnPitchTo;
        private float _turnSeconds;
        /// <summary>
        /// Set by an "input" step; while true, Bind and Update stop turning the player's own input
        /// off.
        /// </summary>
        private bool _liveInput;
        /// <summary>
        /// True from a key step's key-down until its release is done; Update leaves the player's
        /// input on meanwhile so the held key is read.
        /// </summary>
        private bool _keyHolding;
        /// <summary>
        /// The position inside _route during a walk, or inside _points during a route; Enter resets
        /// it, and DoRoute starts it at 1.
        /// </summary>
        private int _routeIndex;
        private string _routeName;
        private List<string> _route = new List<string>();
        /// <summary>
        /// The chosen route's waypoints, copied in walking order (reversed when asked), so the rest
        /// of DoRoute never looks at the direction again.
        /// </summary>
        private readonly List<RouteWaypoint> _points = new List<RouteWaypoint>();
        /// <summary>
        /// Route timing runs on sim.Time, not on the unscaled frame time the step timeout uses.
        /// </summary>
        private float _routeStartTime;
        /// <summary>
        /// MaxSeconds times the slack; the route fails STALLED once the sim time since its start
        /// exceeds this.
        /// </summary>
        private float _routeBudget;
        private float _legStartY;
        /// <summary>
        /// When the last jump was pressed on the current leg; BeginLeg sets it to the leg's start,
        /// so a retry waits a full RouteJumpRetrySeconds after the first press.
        /// </summary>
        private float _lastJumpAt;
        /// <summary>
        /// The sim time and marks of the last progress; a leg counts progress when its flat
        /// distance drops, or its height rises, by more than RouteProgressMetres past these marks.
        /// </summary>
        private float _progressAt;
        private float _progressFlat;
        private float _progressY;
        /// <summary>
        /// True only on the first frame of each leg, when a jump waypoint presses jump without
        /// waiting for the retry rule.
        /// </summary>
        private bool _legFirstFrame;
        private int _shotsFired;
        /// <summary>
        /// Step time at which DoShot may press the next shot; 0 at entry, so the first shot goes
        /// out on the step's first frame.
        /// </summary>
        private float _nextShotAt;

        // An asserted kill: just these victims are killed, by this attacker, through the sim.
        private readonly List<int> _killQueue = new List<int>();
        /// <summary>
        /// The combatant id credited with every kill of the current step, resolved once from "by"
        /// on the step's first frame.
        /// </summary>
        private int _killer = -1;
        /// <summary>
        /// The sim tick at which the last victim was handed to KillForTest, or -1 when no kill is
        /// waiting; the result is read only after the tick counter moves past it.
        /// </summary>
        private int _killPendingTick = -1;
        private int _killPendingVictim = -1;

        // A key press: one key down, one tick held, one key up, one tick released.
        private Key _key;
        /// <summary>
        /// 0 idle, 1 after the key-down state was queued, 2 after the all-keys-up state was queued;
        /// the step finishes on the frame after phase 2 is reached.
        /// </summary>
        private int _keyPhase;

        // Event counts over the whole match: any combatant, the body whose steps drive it, and
        // the body it drove. A step snapshots the arrays when it begins; check an event since then
        // with "event" + "count"/"at_least"/"at_most". The total form checks one event across the
        // whole match: "event" + "at_least" (or just "event").
        private int[] _countAny;
        /// <summary>
        /// Indexed by the integer value of SimEventKind. Start sizes them and nothing clears them,
        /// so they total across every scene this component has bound.
        /// </summary>
        private int[] _countMine;
        private int[] _countAtMe;
        private int _markAny;
        private int _markMine;
        private int _markAtMe;

        // The Range's kill house run, watched over the whole session.
        private KillHouseState _khState;
        // The sim time of the Running and Finished switches of the last run, NaN if either was
        // never seen. The run's own time must agree with this difference.
        private float _khRunningAt = float.NaN;
        /// <summary>
        /// With _khRunningAt it brackets one run: a new Running clears this, so a finish is only
        /// paired with the Running that preceded it.
        /// </summary>
        private float _khFinishedAt = float.NaN;
        /// <summary>
        /// The course best store read in Start, before any run of this session; course_best_matches
        /// compares the store after a run with ExpectedCourseBest of this value.
        /// </summary>
        private float _courseBestAtStart;

        /// <summary>
        /// The whole transcript, filled by Line alongside the console and written to disk once in
        /// Close.
        /// </summary>
        private readonly StringBuilder _log = new StringBuilder(4096);
        /// <summary>
        /// The qa folder, resolved two levels above the data path; if Start cannot create it, Close
        /// still tries to write there and only warns on failure.
        /// </summary>
        private string _dir;
        private GUIStyle _banner;

        // "None" is the round word an assert or a wait writes when no round is installed on
        // this runner: requiring a round in play reads "round": "Live", asserting there is
        // none reads "round": "None".
        private const string NoRoundWord = "None";
        /// <summary>
        /// The arena_respawn condition probes the layout markers arena.respawn.0 up to
        /// arena.respawn.7 and stops at the first missing one, so the marks must be numbered from 0
        /// without gaps.
        /// </summary>
        private const int MaxArenaRespawns = 8;

        /// <summary>
        /// Points a script asked to register, keyed by the name a script refers to them by, each
        /// holding the feet of the body it stood and the scene it stood in.
        /// </summary>
        private struct NamedPoint
        {
            public Vector3 Feet;
            public float Yaw;
            public bool HasYaw;
            /// <summary>
            /// The active scene's name when the point was registered; every lookup ignores points
            /// registered in another scene, so a name can be reused per scene without leaking.
            /// </summary>
            public string Scene;
        }

        /// <summary>
        /// Static, so it outlives both scene loads and this component, with case-insensitive keys;
        /// registering a name again replaces its earlier point.
        /// </summary>
        private static readonly Dictionary<string, NamedPoint> Points =
            new Dictionary<string, NamedPoint>(StringComparer.OrdinalIgnoreCase);

        // The words a step may use, with the fields each one reads. A field not listed here does
        // not exist: a step that names someone else's field fails the script at the moment it is
        // read, since a misspelt field would otherwise read as its default and pass.
        /// <summary>
        /// The fields each step kind knows, so a field of another kind, or a misspelt one, is a
        /// load failure instead of a silent default.
        /// </summary>
        public static readonly string[][] StepFields = new string[][]
        {
            new string[] { "teleport", "at", "x", "y", "z", "yaw", "respawn" },
            new string[] { "look", "at", "x", "y", "z", "yaw", "pitch", "turn" },
            new string[] { "move", "x", "z" },
            new string[] { "hold", "buttons" },
            new string[] { "press", "buttons" },
            new string[] { "slot", "slot" },
            new string[] { "walk", "to", "route", "within" },
            new string[] { "route", "name", "reverse", "place", "slack", "stuck" },
            new string[] { "shot", "count", "gap" },
            new string[] { "wait", "seconds" },
            new string[] { "until", "seconds", "count", "by" },
            new string[] { "assert", "at_least", "at_most", "by" },
            new string[] { "kill", "victim", "by" },
            new string[] { "menu", "action" },
            new string[] { "key", "key", "hold" },
            new string[] { "input", "live" },
            new string[] { "match", "enabled", "end_in", "kill_limit", "grant_streak" },
            new string[] { "kit", "parts", "slot" }
        };

        /// <summary>
        /// Fields every step kind accepts besides its own; "timeout" is still type-checked as a
        /// number and must be positive.
        /// </summary>
        public static readonly string[] CommonFields = new string[] { "do", "timeout", "note" };

        /// <summary>
        /// Only "until" and "assert" steps accept these. Every one except "within", "in_slot" and
        /// "box", which qualify another condition, counts toward the check that such a step tests
        /// something.
        /// </summary>
        public static readonly string[] ConditionFields = new string[]
        {
            "alive", "weapon", "in_slot", "slot", "health_min", "health_max", "rounds_min", "at", "within",
            "grounded", "y_above", "y_below", "event", "speed_min", "speed_max", "map", "match_ended",
            "end_screen", "paused", "pause_open", "death_row", "class", "pending_class", "kills_min",
            "kills_max", "clock_max", "bots", "box", "killhouse", "kh_time_min", "kh_time_max",
            "kh_time_matches", "loose_drops_max", "last_step_ticks_min", "last_step_ticks_max",
            "reserve_full", "readout_kill", "readout_clean", "readout_paper_agrees", "bunker_readouts_min",
            "course", "course_best_matches", "round", "arena_respawn", "laser", "laser_as_started",
            "ads_min", "ads_max", "cooking", "phase", "streak_held", "world_voices_max", "rounds_max",
            "lethals_min", "lethals_max", "confirms_min", "denies_min", "gunsmith_open"
        };

        /// <summary>The type each value field must hold: the first word of a row names the type.</summary>
        public static readonly string[][] FieldTypes = new string[][]
        {
            new string[]
            {
                "bool", "alive", "grounded", "match_ended", "end_screen", "paused", "pause_open", "death_row",
                "reserve_full", "respawn", "reverse", "place", "live", "enabled", "readout_kill", "readout_clean",
                "arena_respawn", "laser", "laser_as_started", "cooking", "gunsmith_open"
            },
            new string[] { "true", "kh_time_matches", "readout_paper_agrees", "course_best_matches" },
            new string[]
            {
                "number", "in_slot", "slot", "health_min", "health_max", "rounds_min", "within", "y_above",
                "y_below", "speed_min", "speed_max", "kills_min", "kills_max", "clock_max", "bots", "kh_time_min",
                "kh_time_max", "loose_drops_max", "last_step_ticks_min", "last_step_ticks_max", "seconds", "count",
                "at_least", "timeout", "x", "y", "z", "yaw", "pitch", "turn", "gap", "hold", "slack", "stuck",
                "end_in", "kill_limit", "bunker_readouts_min", "at_most", "ads_min", "ads_max", "world_voices_max",
                "rounds_max", "lethals_min", "lethals_max", "confirms_min", "denies_min"
            },
            new string[]
            {
                "string", "weapon", "at", "event", "map", "killhouse", "by", "victim", "name", "action", "key",
                "to", "course", "round", "phase", "streak_held", "grant_streak"
            },
            new string[] { "name_or_number", "class", "pending_class" },
            new string[] { "pair", "box" },
            new string[] { "names", "route" },
            new string[] { "parts", "parts" }
        };

        /// <summary>
        /// The values "by" may take; CheckStep compares them lower-cased, and the event counters
        /// read "any", "at_me", and otherwise the body's own.
        /// </summary>
        public static readonly string[] EventOwners = new string[] { "me", "any", "at_me" };

        /// <summary>
        /// The top level is checked against this list only; within this class the runner reads
        /// "name", "map", "timeout", "steps", "match" and "pause".
        /// </summary>
        public static readonly string[] TopLevelFields = new string[]
        {
            "name", "map", "timeout", "steps", "match", "pause", "bots", "mode", "class", "about"
        };

        /// <summary>
        /// Compared lower-cased; "rematch" and "next_map" make Enter give the step
        /// DefaultSceneStepTimeout and let Update accept the scene rebind that follows.
        /// </summary>
        public static readonly string[] MenuActions = new string[] { "pause", "resume", "rematch", "next_map" };

        /// <summary>
        /// Registers without a facing: HasYaw stays false, so a teleport to this point keeps the
        /// body's current yaw instead of falling back to a layout marker's.
        /// </summary>
        public static void RegisterPoint(string name, Vector3 feet)
        {
            RegisterPoint(name, feet, 0f, false);
        }

        /// <summary>
        /// Registers a point with the body facing it records, so a teleport to it stands the body
        /// the way it faced.
        /// </summary>
        public static void RegisterPoint(string name, Vector3 feet, float yawDeg)
        {
            RegisterPoint(name, feet, yawDeg, true);
        }

        /// <summary>
        /// A null or empty name is ignored; otherwise the point is stamped with the scene active at
        /// this moment, which is the only scene that can resolve it.
        /// </summary>
        private static void RegisterPoint(string name, Vector3 feet, float yawDeg, bool hasYaw)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            Points[name] = new NamedPoint
            {
                Feet = feet,
                Yaw = yawDeg,
                HasYaw = hasYaw,
                Scene = SceneManager.GetActiveScene().name
            };
        }

        /// <summary>
        /// Drops every point of every scene; there is no per-scene clear.
        /// </summary>
        public static void ClearPoints()
        {
            Points.Clear();
        }

        /// <summary>
        /// The registered names of the loaded scene, sorted: the names a script's walk, route,
        /// teleport and "at" points all resolve. Read at a failure, when a misspelt point
        /// is why the step had no destination.
        /// </summary>
        public static List<string> RegisteredPointNames()
        {
            // Only points stamped with the active scene are listed, and the sort ignores case to
            // match how Points looks names up.
            string scene = SceneManager.GetActiveScene().name;
            List<string> names = new List<string>();
            foreach (KeyValuePair<string, NamedPoint> entry in Points)
            {
                if (entry.Value.Scene == scene)
                {
                    names.Add(entry.Key);
                }
            }

            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// Installs the script runner when the player was asked for one. --script takes a file path ,
        /// pass ".../script.json" or a shorthand , a shorthand resolves to the qa folder: "script"
        /// for bench/qa/script.json, "route", "flow", "slice", "server" and "slice --steps=N".
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Runs before the first scene loads, so the hook is in place before any GameRunner
            // exists; a launch with no requested script installs nothing.
            if (string.IsNullOrEmpty(RequestedScript()))
            {
                return;
            }

            // The handler stays subscribed for the whole session, so it runs again for every
            // runner a scene reload creates; the _instance check makes only the first one create
            // the host.
            GameRunner.OnRunnerCreated += delegate(GameRunner runner)
            {
                if (_instance != null)
                {
                    return;
                }

                GameObject host = new GameObject("Solrivio ScriptRunner");
                // Kept across scene loads, so the same component and its step position survive a
                // rematch and rebind to the next runner.
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<ScriptRunner>();
            };
        }

        /// <summary>
        /// True while a script with no "pause": true rule forbids the pause menu from opening. It
        /// is the one rule a script owns, since pressing Escape closes the pause menu it finds open
        /// and the player's unpause handler then unlocks the pointer: the captured window is left
        /// free with nothing that gives the pointer back.
        /// </summary>
        public static bool BlocksPause
        {
            // False before the script has passed its checks and after it has finished, so a
            // rejected or finished script never holds the pause menu shut.
            get { return _instance != null && !_instance._finished && _instance._script != null && !_instance._allowPause; }
        }

        /// <summary>
        /// The script file or shorthand the player was asked for: a --script argument in the
        /// command line first, then a script value in the launch URL, so a shipped WebGL
        /// build can be scripted from its link with no command line of its own.
        /// </summary>
        public static string RequestedScript()
        {
            // The first "--script" with a value after it wins; a "--script" that is the last
            // argument is skipped and the URL is consulted instead.
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--script")
                {
                    return args[i + 1];
                }
            }

            // On a platform with no launch URL this value depends on the helper below, which
            // decides what an empty or missing URL yields.
            return ScriptFromUrl(Application.absoluteURL);
        }

        /// <summary>
        /// The script value a launch link carries, either one a file path or the shorthand.
        /// </summary>
        public static string ScriptFromUrl(string url)
        {
            // Reads the "script" query value of the given URL through LaunchQuery's harness
            // parser.
            return LaunchQuery.HarnessUrlValue(url, "script");
        }

        private void Start()
        {
            // Start runs once per component; each failure below ends in Fail with step -1, which
            // Close turns into the log, then a quit with code 1.
            _source = RequestedScript();
            // The qa folder is resolved from the data path, not the working directory, so a
            // harness launched from anywhere writes to the same place.
            _dir = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "bench", "qa"));
            try
            {
                Directory.CreateDirectory(_dir);
            }
            catch (Exception ex)
            {
                // A failed create is only a warning: the run goes on, and Close later reports its
                // own warning if the log cannot be written.
                Debug.LogWarning("[Solrivio] script: could not make " + _dir + ": " + ex.Message);
            }

            // One counter per enum name, indexed by the kind's integer value; OnTick skips any
            // kind outside 0..enumCount-1 instead of growing the arrays.
            int enumCount = Enum.GetValues(typeof(SimEventKind)).Length;
            _countAny = new int[enumCount];
            _countMine = new int[enumCount];
            _countAtMe = new int[enumCount];

            // Register only installs the component when a script was asked for, so this guards a
            // value that reads empty here.
            if (string.IsNullOrEmpty(_source))
            {
                Fail(-1, "no --script was given");
                return;
            }

            string text;
            // ReadScript returns null on success with the text in its out value, or a message
            // naming the source that could not be found or read.
            string read = ReadScript(_source, out text);
            if (read != null)
            {
                Fail(-1, read);
                return;
            }

            string parseError;
            // Node.Parse returns null and an error message on any malformed text, empty input, or
            // trailing text after the first value.
            Node parsed = Node.Parse(text, out parseError);
            if (parsed == null)
            {
                Fail(-1, "unreadable script: " + parseError);
                return;
            }

            string check = LoadSteps(parsed);
            if (check != null)
            {
                Fail(-1, check);
                return;
            }
            // Set only after every check passed; from here Update may bind and run steps.
            _script = parsed;

            // Captured before any bind: the course and laser grades read the stores back from this mark.
            _courseBestAtStart = RangeCourseTimer.BestSeconds;
            // Recorded at load, before any step can flip it, so laser_as_started has a starting
            // value to compare against.
            _laserAtStart = RangeOptics.StoredLaserOn();
        }

        /// <summary>
        /// Runs the three checks every script gets: the top-level fields are the ones this
        /// runner knows, every step's fields are that step kind's, the values have the types
        /// the fields promise (an "alive": "yes" is a condition that can never pass), and every
        /// named thing a step points at exists. A script that fails this never runs a step.
        /// </summary>
        private string LoadSteps(Node script)
        {
            // CheckScript runs first, so every read below can rely on "steps" being a non-empty
            // list and on step fields having their promised types.
            string problem = CheckScript(script);
            if (problem != null)
            {
                return problem;
            }

            // A non-string "name" or "timeout" is left at its default instead of failing; only
            // step fields go through FieldTypeError.
            Node nameNode = script.Field("name");
            if (nameNode != null && nameNode.IsString)
            {
                _name = nameNode.Text;
            }

            // The whole-script budget in seconds; for example "timeout": 90 ends a stalled script
            // 90 s after its first step began.
            Node timeoutNode = script.Field("timeout");
            if (timeoutNode != null && timeoutNode.IsNumber)
            {
                _scriptTimeout = (float)timeoutNode.Number;
            }

            // Bool falls back to false for a missing field and for one that is not a bool.
            _keepMatch = Bool(script, "match", false);
            _allowPause = Bool(script, "pause", false);
            // The step list is kept by reference; steps are read from their nodes again on every
            // frame they run.
            _steps = script.Field("steps").Items;
            return null;
        }

        /// <summary>
        /// Checks a script's text the way launching it checks it, with nothing launched: the
        /// file must parse, and the same checks run over it. Null is a runnable script; a
        /// message is the reason it could not run.
        /// </summary>
        public static string Validate(string text)
        {
            // The same checks a launch makes, minus reading the file, the map match and the
            // run-time resolution of point, route and combatant names.
            string parseError;
            Node script = Node.Parse(text, out parseError);
            if (script == null)
            {
                return "unreadable script: " + parseError;
            }

            return CheckScript(script);
        }

        /// <summary>
        /// Stops at the first problem, so a script with several mistakes reports one per attempt.
        /// </summary>
        private static string CheckScript(Node script)
        {
            if (!script.IsObject)
            {
                return "the script's top level must be an object";
            }

            // Field names are compared with exact case here, and the parser keeps keys with
            // ordinal case too, so "Steps" is an unknown field.
            foreach (string field in script.Fields.Keys)
            {
                if (Array.IndexOf(TopLevelFields, field) < 0)
                {
                    return "the script's top level has a field this runner does not know: \"" + field + "\"";
                }
            }

            Node stepsNode = script.Field("steps");
            // An empty list is rejected as well as a missing one, so a loaded script has at least
            // one step and Enter(0) never passes at once.
            if (stepsNode == null || !stepsNode.IsArray || stepsNode.Items.Count == 0)
            {
                return "the script has no steps";
            }

            for (int i = 0; i < stepsNode.Items.Count; i++)
            {
                string stepProblem = CheckStep(stepsNode.Items[i]);
                if (stepProblem != null)
                {
                    // Step numbers are zero-based, the same numbering the runtime failure line
                    // uses for "step N".
                    return "step " + i + ": " + stepProblem;
                }
            }

            return null;
        }

        /// <summary>
        /// The order is: shape, kind, field names, field types, timeout rules, enum words, buttons,
        /// the relations of an until or assert, then what each kind must carry; the first problem
        /// found is returned.
        /// </summary>
        private static string CheckStep(Node step)
        {
            if (step == null || !step.IsObject)
            {
                return "a step must be an object";
            }

            Node doNode = step.Field("do");
            if (doNode == null || !doNode.IsString)
            {
                return "a step has no \"do\"";
            }

            // The kind word is matched case-insensitively, so "Wait" and "wait" are the same kind,
            // while the field names stay case-sensitive.
            string kind = doNode.Text.ToLowerInvariant();
            string[] known = null;
            for (int k = 0; k < StepFields.Length; k++)
            {
                if (StepFields[k][0] == kind)
                {
                    known = StepFields[k];
                    break;
                }
            }

            if (known == null)
            {
                return "unknown step kind \"" + doNode.Text + "\"";
            }

            // Counts what an until or assert actually tests: a bare {"do":"assert","within":2}
            // counts nothing, while {"do":"assert","event":"X"} counts one.
            bool assertLike = kind == "until" || kind == "assert";
            int conditions = 0;
            foreach (string field in step.Fields.Keys)
            {
                if (Array.IndexOf(CommonFields, field) >= 0)
                {
                    continue;
                }

                // The search starts at 1 because index 0 of each row is the kind word itself, not
                // a field; a field named after the step's kind is only accepted where the row
                // repeats it, as "slot" and "key" do.
                if (Array.IndexOf(known, field, 1) >= 0)
                {
                    // An until's "seconds" is its own field, but it is a real wait condition, so
                    // it counts toward "checks nothing".
                    if (kind == "until" && field == "seconds")
                    {
                        conditions = conditions + 1;
                    }

                    continue;
                }

                // An "until" or an assert reads the whole condition vocabulary; any other
                // step reads only its own fields.
                if (assertLike && Array.IndexOf(ConditionFields, field) >= 0)
                {
                    // These three only qualify "at", "weapon" and "bots", so a step holding only
                    // them would test nothing.
                    if (field != "within" && field != "in_slot" && field != "box")
                    {
                        conditions = conditions + 1;
                    }

                    continue;
                }

                // Any field that is neither common, the kind's own, nor a condition of an until or
                // assert is a load failure, which keeps a misspelt field from silently reading as
                // its default.
                return (kind == "assert" || kind == "until" ? "an " : "a ") + kind
                    + " step has a field it does not read: \"" + field + "\"";
            }

            // Runs over every field of the step, common ones included, so "timeout": "20" fails
            // here before its value is used below.
            string typeProblem = FieldTypeError(step);
            if (typeProblem != null)
            {
                return typeProblem;
            }

            // The type check above guarantees a present timeout is a number, so reading Number
            // here is reliable.
            Node timeoutNode = step.Field("timeout");
            if (timeoutNode != null && timeoutNode.Number <= 0)
            {
                return "timeout must be a positive number";
            }

            // A step whose own "seconds" can run past its "timeout" dies by its timeout and
            // falsely grades red, whatever the run proved.
            Node secondsForTimeout = step.Field("seconds");
            // Example: {"do":"wait","seconds":30,"timeout":20} is rejected here, since the step
            // would need 30 s and be killed at 20 s.
            if (timeoutNode != null && secondsForTimeout != null && timeoutNode.Number < secondsForTimeout.Number)
            {
                return "the step's timeout (" + Show(timeoutNode) + " s) is shorter than its own seconds (" + Show(secondsForTimeout) + ")";
            }

            // Enum words are checked at load time too, so a misspelt name fails before the run
            // instead of as a step failure minutes in; the run-time checks in Unmet stay as a
            // second guard.
            Node weaponNode = step.Field("weapon");
            if (weaponNode != null)
            {
                WeaponId id;
                if (!weaponNode.IsString || !TryParseEnum(weaponNode.Text, out id))
                {
                    return "no weapon called " + Show(weaponNode);
                }
            }

            Node eventNode = step.Field("event");
            if (eventNode != null)
            {
                SimEventKind eventKind;
                if (!eventNode.IsString || !TryParseEnum(eventNode.Text, out eventKind))
                {
                    return "no sim event called " + Show(eventNode);
                }
            }

            Node khNode = step.Field("killhouse");
            if (khNode != null)
            {
                KillHouseState kh;
                if (!khNode.IsString || !TryParseEnum(khNode.Text, out kh))
                {
                    return "no kill house state called " + Show(khNode);
                }
            }

            Node courseNode = step.Field("course");
            if (courseNode != null)
            {
                CourseRunState cs;
                if (!courseNode.IsString || !TryParseEnum(courseNode.Text, out cs))
                {
                    return "no course run state called " + Show(courseNode);
                }
            }

            Node roundNode = step.Field("round");
            if (roundNode != null)
            {
                RangeRoundState rs;
                // "None" (any case) is accepted as well as a RangeRoundState name, matching the
                // round check that reads None as no round installed.
                if (!roundNode.IsString || (!IsNoRound(roundNode.Text) && !TryParseEnum(roundNode.Text, out rs)))
                {
                    return "no round state called " + Show(roundNode) + " (Idle, Live, Ended, or None for no round installed)";
                }
            }

            // Phase, held streak, granted streak and parts words, each reported with the full list
            // of legal names.
            string edgeProblem = CheckEdgeCaseWords(step);
            if (edgeProblem != null)
            {
                return edgeProblem;
            }

            // A button name must parse as a Buttons value; ButtonMask repeats these checks at run
            // time, when the mask is built.
            Node buttonsNode = step.Field("buttons");
            if (buttonsNode != null)
            {
                if (!buttonsNode.IsArray)
                {
                    return "\"buttons\" must be a list of button names";
                }
                for (int i = 0; i < buttonsNode.Items.Count; i++)
                {
                    Buttons button;
                    if (!buttonsNode.Items[i].IsString || !TryParseEnum(buttonsNode.Items[i].Text, out button))
                    {
                        return "no button called " + Show(buttonsNode.Items[i]);
                    }
                }
            }

            // An until and an assert share the condition vocabulary, so these relations between
            // their fields hold for both.
            if (assertLike)
            {
                // "within" describes an "at" that sets nothing; "in_slot" describes a "weapon"; "box" describes a "bots" count.
                if (step.Field("within") != null && step.Field("at") == null)
                {
                    return "\"within\" needs an \"at\"";
                }

                if (step.Field("in_slot") != null && step.Field("weapon") == null)
                {
                    return "\"in_slot\" needs a \"weapon\"";
                }

                if (step.Field("box") != null && step.Field("bots") == null)
                {
                    return "\"box\" needs a \"bots\"";
                }

                // These four only describe event counting, so without "event" they would be read
                // by nothing.
                if (step.Field("count") != null || step.Field("by") != null || step.Field("at_least") != null || step.Field("at_most") != null)
                {
                    if (step.Field("event") == null)
                    {
                        return "\"count\", \"at_least\", \"at_most\" and \"by\" need an \"event\"";
                    }
                }

                Node atLeastCheck = step.Field("at_least");
                Node atMostCheck = step.Field("at_most");
                // Run time raises an "at_least" below 1 to 1, so the check does the same:
                // "at_least": 0 with "at_most": 0 compares 1 > 0 and is rejected as never passing.
                if (atLeastCheck != null && atMostCheck != null
                    && Math.Max(1d, atLeastCheck.Number) > atMostCheck.Number)
                {
                    return "\"at_least\" (" + Show(atLeastCheck) + ") is more than \"at_most\" (" + Show(atMostCheck)
                        + "): the assert could never pass";
                }

                Node byNode = step.Field("by");
                // FieldTypeError has already made "by" a string; the value is compared
                // lower-cased, as the counters later read it.
                if (byNode != null && Array.IndexOf(EventOwners, byNode.Text.ToLowerInvariant()) < 0)
                {
                    return "\"by\" is " + string.Join(", ", EventOwners) + " (got " + Show(byNode) + ")";
                }

                // Reached only for an until or assert; the count excludes the qualifier fields, so
                // a step that only qualifies is rejected here.
                if (conditions == 0)
                {
                    return "a" + (kind == "assert" ? "n assert" : "n until") + " step checks nothing";
                }
            }

            // The action is compared lower-cased, the same way DoMenu reads it through Text.
            if (kind == "menu")
            {
                Node actionNode = step.Field("action");
                if (actionNode == null || !actionNode.IsString
                    || Array.IndexOf(MenuActions, actionNode.Text.ToLowerInvariant()) < 0)
                {
                    return "a menu step needs an \"action\" of " + string.Join(", ", MenuActions);
                }
            }

            // An empty name is refused here; whether the map's layout has a route of that name is
            // only known once a scene is loaded.
            if (kind == "route")
            {
                Node nameNode = step.Field("name");
                if (nameNode == null || !nameNode.IsString || nameNode.Text.Length == 0)
                {
                    return "a route step needs a \"name\"";
                }
            }

            // "victim" is typed as a string already; this requires it to be present. Whether it
            // names anyone is checked at run time.
            if (kind == "kill")
            {
                Node victimNode = step.Field("victim");
                if (victimNode == null || !victimNode.IsString)
                {
                    return "a kill step needs a \"victim\"";
                }
            }

            // Key.None is rejected because a key step must hold down a real key; parsing ignores
            // case.
            if (kind == "key")
            {
                Node keyNode = step.Field("key");
                Key key;
                if (keyNode == null || !keyNode.IsString || !TryParseEnum(keyNode.Text, out key) || key == Key.None)
                {
                    return "a key step needs a \"key\" the Input System knows (Escape, Digit6, ...)";
                }
            }

            // An empty list passes PartsMask, so [] is a valid bare kit; only a missing "parts" is
            // refused.
            if (kind == "kit")
            {
                // The one thing a kit step CANNOT have is no parts: a bare gun is a real kit ([]).
                if (step.Field("parts") == null)
                {
                    return "a kit step needs \"parts\", the kit to fit ([] is a bare gun)";
                }

                Node slotNode = step.Field("slot");
                // The type check made "slot" a number; 1 and 2 are the two gun slots, and
                // fractions such as 1.5 fail this comparison.
                if (slotNode != null && slotNode.Number != 1 && slotNode.Number != 2)
                {
                    return "a kit step's \"slot\" is 1 or 2, the two guns (got " + Show(slotNode) + ")";
                }
            }

            return null;
        }

        /// <summary>
        /// The string-typed field words of the qa vocabulary: the weapon phase, held streak, the
        /// streak a match step grants, and the parts a kit step fits. A misspelt one is checked
        /// here at the spec chain, naming the legal set, like the weapon, event and kill-house words.
        /// </summary>
        private static string CheckEdgeCaseWords(Node step)
        {
            // These fields are typed as strings by FieldTypes, which ran first in CheckStep, so
            // reading Text on them is reliable.
            Node phaseNode = step.Field("phase");
            WeaponPhase phase;
            if (phaseNode != null && !TryParseEnum(phaseNode.Text, out phase))
            {
                return "no weapon phase called " + Show(phaseNode) + " (" + string.Join(", ", Enum.GetNames(typeof(WeaponPhase))) + ")";
            }

            // "None" is legal for the held-streak condition (no token held) but not for
            // grant_streak below, which must name a real streak.
            Node held = step.Field("streak_held");
            StreakKind kind;
            // The kind variable only serves as the parse target for both streak words.
            if (held != null && !IsNoStreak(held.Text) && !TryParseEnum(held.Text, out kind))
            {
                return "no streak called " + Show(held) + " (" + string.Join(", ", Enum.GetNames(typeof(StreakKind))) + ", or None for none held)";
            }

            // A granted streak must parse; DoMatch parses it again and also refuses it when
            // streaks are off in the match.
            Node grant = step.Field("grant_streak");
            if (grant != null && !TryParseEnum(grant.Text, out kind))
            {
                return "no streak called " + Show(grant) + " to grant (" + string.Join(", ", Enum.GetNames(typeof(StreakKind))) + ")";
            }

            // PartsMask builds the same mask DoKit will use, so a bad part name fails at load and
            // the mask itself is dropped.
            Node parts = step.Field("parts");
            if (parts != null)
            {
                int ignoredMask;
                string problem = PartsMask(parts, out ignoredMask);
                if (problem != null)
                {
                    return problem;
                }
            }

            return null;
        }

        /// <summary>
        /// Folds a step's "parts" list into one attachment mask, or names the member that is no
        /// attachment, or says the field is not a list of part names. An empty list is a legal mask
        /// (a bare gun).
        /// </summary>
        private static string PartsMask(Node parts, out int mask)
        {
            // The mask starts at zero, so an empty list yields 0, the bare gun.
            mask = 0;
            if (parts == null || !parts.IsArray)
            {
                return "\"parts\" must be a list of attachment names";
            }

            for (int i = 0; i < parts.Items.Count; i++)
            {
                AttachmentBits part;
                // AttachmentBits.None is refused even though it parses, because naming it adds
                // nothing and likely hides a mistake in the list.
                if (!parts.Items[i].IsString || !TryParseEnum(parts.Items[i].Text, out part) || part == AttachmentBits.None)
                {
                    return "no attachment called " + Show(parts.Items[i]) + " (Optic, Muzzle, Grip, Laser; [] is a bare gun)";
                }

                // Bits are ORed, so a repeated name is harmless: ["Optic","Grip","Optic"] gives
                // the same mask as ["Optic","Grip"].
                mask |= (byte)part;
            }

            return null;
        }

        /// <summary>
        /// Every known value field must hold the kind of thing the field promises. Null means
        /// every field checks out; otherwise the message names the first field that cannot be
        /// what it says it is.
        /// </summary>
        private static string FieldTypeError(Node step)
        {
            // Runs at load from CheckStep and again on every frame Unmet evaluates a step; the
            // first mismatch met in the dictionary's enumeration is reported.
            foreach (KeyValuePair<string, Node> pair in step.Fields)
            {
                string kind = null;
                // The first row listing the field decides its type; fields in no row, such as "do"
                // or "buttons", are not checked here.
                for (int k = 0; k < FieldTypes.Length && kind == null; k++)
                {
                    if (Array.IndexOf(FieldTypes[k], pair.Key, 1) >= 0)
                    {
                        kind = FieldTypes[k][0];
                    }
                }

                // Field names are checked elsewhere; this method only judges the values of typed
                // fields.
                if (kind == null)
                {
                    continue;
                }

                Node n = pair.Value;
                bool ok;
                switch (kind)
                {
                    case "bool": ok = n.IsBool; break;
                    // The "true" row holds fields that only make sense switched on, so false is
                    // refused rather than read as a check of nothing.
                    case "true": ok = n.IsBool && n.Bool; break;
                    case "number": ok = n.IsNumber; break;
                    case "string": ok = n.IsString; break;
                    case "name_or_number": ok = n.IsString || n.IsNumber; break;
                    case "names": ok = n.IsArray && n.Items.TrueForAll(delegate(Node item) { return item.IsString; }); break;
                    case "parts": ok = n.IsArray && n.Items.TrueForAll(delegate(Node item) { return item.IsString; }); break;
                    // The remaining row is "pair", used by "box": exactly two strings, each a
                    // point name.
                    default: ok = n.IsArray && n.Items.Count == 2 && n.Items[0].IsString && n.Items[1].IsString; break;
                }

                // The message names both what the field wants and what it got, through Show, so
                // "alive": "yes" reports a name in quotes where true or false was wanted.
                if (!ok)
                {
                    if (kind == "true")
                    {
                        return "\"" + pair.Key + "\" can only be true: false would check nothing";
                    }

                    string wants = kind == "bool" ? "true or false"
                        : kind == "number" ? "a number"
                        : kind == "string" ? "a name in quotes"
                        : kind == "name_or_number" ? "a name or an index"
                        : kind == "names" ? "a list of point names"
                        : kind == "parts" ? "a list of attachment names"
                        : "two point names, [corner, corner]";
                    return "\"" + pair.Key + "\" must be " + wants + " (got " + Show(n)
                        + "): a condition of the wrong type is never checked";
                }
            }

            return null;
        }

        /// <summary>
        /// How a value reads in a failure message: a quoted name is quoted back, a number keeps
        /// its own text, and a container says what it is, so a wrong type names its real self.
        /// </summary>
        private static string Show(Node n)
        {
            // Numbers use the invariant culture, so the failure text reads the same on any machine
            // locale.
            if (n.IsString) return "\"" + n.Text + "\"";
            if (n.IsNumber) return n.Number.ToString(CultureInfo.InvariantCulture);
            if (n.IsBool) return n.Bool ? "true" : "false";
            if (n.IsNull) return "null";
            if (n.IsArray) return "a list";
            if (n.IsObject) return "an object";
            return "a value that is not a name";
        }

        /// <summary>
        /// A script names either a path on disk (a file next to the player, or a path relative to the
        /// repository root, since a harness launches from anywhere) or a shorthand for one in the qa
        /// folder: the name alone resolves to a Resources/qa asset of that name in a player.
        /// </summary>
        private static string ReadScript(string source, out string text)
        {
            // Each branch returns null on success with the text set; the returned string is
            // otherwise the reason reading failed.
            text = null;
            try
            {
                // A path as given is tried first, relative to the working directory when not
                // absolute.
                if (File.Exists(source))
                {
                    text = File.ReadAllText(source);
                    return null;
                }

                // Then the same path from the repository root, three levels above the data path,
                // so a harness can pass a repo-relative path from any working directory.
                string fromRepoRoot = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "..", source));
                if (File.Exists(fromRepoRoot))
                {
                    text = File.ReadAllText(fromRepoRoot);
                    return null;
                }
            }
            catch (Exception ex)
            {
                return "could not read " + source + ": " + ex.Message;
            }

            // The last resort is a packaged text asset named after the file stem: "route" and
            // ".../route.json" both look for qa/route under Resources.
            string name = Path.GetFileNameWithoutExtension(source);
            // An IO exception above returns at once, so the Resources fallback is only tried when
            // neither file exists.
            TextAsset asset = Resources.Load<TextAsset>("qa/" + name);
            if (asset != null)
            {
                text = asset.text;
                return null;
            }

            return "no script at " + source + " and no Resources/qa/" + name;
        }

        /// <summary>
        /// True once the script may drive a body: a live runner, a sim, a local body, and the
        /// running clock that means the match's first tick has happened.
        /// </summary>
        private static bool Ready(GameRunner r)
        {
            // MapLoader.Busy must also be false, so a runner seen while a world is still loading
            // is not bound yet.
            return r != null && r.Sim != null && r.LocalPlayer != null
                && r.ClockStarted && !MapLoader.Busy;
        }

        private void Bind(GameRunner runner)
        {
            // The component binds once per scene; each bind subscribes to this runner's tick, and
            // Unbind or Close removes that subscription.
            _runner = runner;
            _binds++;
            _unboundWait = 0f;

            // The per-tick drive reads the press "this frame", and SetScriptedInput's Buttons
            // is that frame's single-shot mask: the GameRunner hook runs once for every
            // FixedUpdate the physics loop makes, and at a high machine frame rate that is
            // SEVERAL per display frame. vSync off keeps a script's taps deterministic.
            QualitySettings.vSyncCount = 0;

            // Every bind locks the pointer; a "menu" pause step later lets it go to open the pause
            // menu, and a "menu" resume checks that it was locked again.
            UnityEngine.Cursor.lockState = CursorLockMode.Locked;
            // The player's own input is off unless an "input" step asked for it live; Update
            // repeats this each frame because the resume path turns it back on.
            if (!_liveInput)
            {
                _runner.Input.Enabled = false;
            }

            // Match rules stay on only when the script or a "match" step kept them; a net client
            // leaves them alone because the host owns them.
            if (!_keepMatch && !_runner.IsNetClient)
            {
                _runner.Sim.MatchEnabled = false;
            }

            // From here the runner takes its look from TryGetLook, which returns this component's
            // angles while bound and unfinished.
            _runner.SetLookOverride(this);
            // A fresh runner comes with every bind, so this adds one subscription per runner;
            // Unbind and Close take it off again.
            _runner.OnTick += OnTick;

            // The driven state starts neutral on each bind, and the look starts from the body's
            // own angles so the first Drive does not snap the view.
            _moveX = 0f;
            _moveZ = 0f;
            _held = Buttons.None;
            _lookYaw = _runner.LocalPlayer.Yaw;
            _lookPitch = _runner.LocalPlayer.Pitch;
            // Reset to Idle so the first state this scene reports is logged as a transition, and
            // so a run from an earlier scene is never paired with one from this scene.
            _khState = KillHouseState.Idle;
            _khRunningAt = _khFinishedAt = float.NaN;

            // Both lookups are repeated because each new runner brings its own input source, which
            // the scripted delegate is bound to.
            BindScriptedInput();
            BindForcedSlot();

            Line((_binds == 1 ? "script start" : "scene bound")
                + " name=" + _name + " source=" + _source
                + " map=" + _runner.MapName + " steps=" + _steps.Count
                + " binds=" + _binds
                + " input=" + (_scripted != null ? "scripted" : "held")
                + " slots=" + (HasForcedSlot ? "yes" : "no")
                + " match=" + (_runner.Sim.MatchEnabled ? "on" : "off"));
            // The point list is printed only once, at the first bind, so a misspelt point name can
            // be compared against it in the transcript.
            if (_binds == 1)
            {
                Line("points " + string.Join(",", RegisteredPointNames().ToArray()));
            }
        }

        private void Unbind(string why)
        {
            // A destroyed runner still compares as non-null here only if it is alive; for a
            // destroyed one the unsubscribe is skipped, and the step index is kept so the step
            // resumes after the next bind.
            if (_runner != null)
            {
                _runner.OnTick -= OnTick;
            }

            // Movement and held buttons are cleared so nothing stays driven while no scene is
            // bound; the look angles are left as they were.
            _runner = null;
            _moveX = 0f;
            _moveZ = 0f;
            _held = Buttons.None;
            Line("scene unbound during step " + _index + ": " + why);
        }

        private void BindScriptedInput()
        {
            // Cleared first, so a runner whose input source lacks the method leaves the
            // held-buttons fallback in place.
            _scripted = null;
            MethodInfo method = typeof(PlayerCommandSource).GetMethod(
                ScriptedInputMethod,
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new Type[] { typeof(float), typeof(float), typeof(Buttons), typeof(Buttons) },
                null);
            // The lookup demands the exact parameter list (float, float, Buttons, Buttons); any
            // other overload counts as absent.
            if (method == null)
            {
                return;
            }

            // With throwOnBindFailure false, CreateDelegate returns null on a mismatch instead of
            // throwing, which again selects the fallback.
            _scripted = (Action<float, float, Buttons, Buttons>)Delegate.CreateDelegate(
                typeof(Action<float, float, Buttons, Buttons>), _runner.Input, method, false);
        }

        private void BindForcedSlot()
        {
            // Only a public instance field of type int is accepted; a field of any other type is
            // discarded so SetForcedSlot never writes a mismatched value.
            _forcedSlotField = typeof(PlayerCommandSource).GetField(
                ForcedSlotMember, BindingFlags.Instance | BindingFlags.Public);
            // A field of the right name but wrong type is treated as missing, and the property is
            // tried next.
            if (_forcedSlotField != null && _forcedSlotField.FieldType != typeof(int))
            {
                _forcedSlotField = null;
            }

            // The property is only consulted when no usable field exists, so at most one of the
            // two is set.
            if (_forcedSlotField == null)
            {
                _forcedSlotProperty = typeof(PlayerCommandSource).GetProperty(
                    ForcedSlotMember, BindingFlags.Instance | BindingFlags.Public);
                // A property must be an int and writable; a read-only one would fail when
                // SetForcedSlot writes it.
                if (_forcedSlotProperty != null && (_forcedSlotProperty.PropertyType != typeof(int)
                    || !_forcedSlotProperty.CanWrite))
                {
                    _forcedSlotProperty = null;
                }
            }
        }

        private bool HasForcedSlot
        {
            // DoSlot fails with a message when this is false, instead of silently not switching.
            get { return _forcedSlotField != null || _forcedSlotProperty != null; }
        }

        private void SetForcedSlot(int slot)
        {
            // The value goes on the current runner's input source, so the slot request reaches
            // whichever scene is bound now.
            if (_forcedSlotField != null)
            {
                _forcedSlotField.SetValue(_runner.Input, slot);
                return;
            }

            // When neither member exists, nothing is written; DoSlot checks HasForcedSlot before
            // calling.
            if (_forcedSlotProperty != null)
            {
                _forcedSlotProperty.SetValue(_runner.Input, slot, null);
            }
        }

        private void OnDestroy()
        {
            // Leaves the runner's tick clean if this component is destroyed while still bound.
            if (_runner != null)
            {
                _runner.OnTick -= OnTick;
            }

            // Only this instance clears the static, so a destroyed duplicate cannot unhook the
            // live one.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Tally every sim event of the tick, and watch the kill house run for the scene the body
        /// is standing in.
        /// </summary>
        private void OnTick(Sim.Sim sim)
        {
            // Ticks arriving after Unbind or Close are ignored; Close also unsubscribes, and
            // Unbind clears the runner first.
            if (_runner == null)
            {
                return;
            }

            // The events handed to presentation for this tick; a null list means no events are
            // counted for it.
            SimEventList feed = _runner.PresentationEvents;
            if (feed != null)
            {
                IReadOnlyList<SimEvent> events = feed.Items;
                // -1 when there is no local body, so no event's actor or target matches and only
                // the "any" counts move.
                int me = _runner.LocalPlayer != null ? _runner.LocalPlayer.Id : -1;
                for (int i = 0; i < events.Count; i++)
                {
                    // A kind outside the array, which Start sized from the enum's names, is
                    // skipped rather than growing the arrays.
                    int kind = (int)events[i].Kind;
                    if (kind < 0 || kind >= _countAny.Length)
                    {
                        continue;
                    }

                    // An event by the body against itself counts in both "mine" and "at me".
                    _countAny[kind]++;
                    if (events[i].Actor == me)
                    {
                        _countMine[kind]++;
                    }

                    if (events[i].Target == me)
                    {
                        _countAtMe[kind]++;
                    }
                }
            }

            // Checked on every tick, so only the tick a state changes is logged; the kill house is
            // looked up fresh each time because it belongs to the scene.
            RangeKillHouse house = RangeKillHouse.Instance;
            if (house != null && house.Run != null)
            {
                KillHouseState state = house.Run.State;
                // Example: Running seen at t=10.00 and Finished at t=24.50 leave a 14.50 s span
                // that kh_time_matches compares with the run's own reported time.
                if (state != _khState)
                {
                    // A new Running clears any finish from an earlier run, so a finish is only
                    // paired with the Running that came before it.
                    if (state == KillHouseState.Running)
                    {
                        _khRunningAt = sim.Time;
                        _khFinishedAt = float.NaN;
                    }

                    // Only the time of the switch is recorded; the run's own time stays in the
                    // kill house.
                    if (state == KillHouseState.Finished)
                    {
                        _khFinishedAt = sim.Time;
                    }

                    Line("kill house " + _khState + " -> " + state + " at t=" + F2(sim.Time));
                    _khState = state;
                }
            }
        }

        public bool TryGetLook(out float yaw, out float pitch)
        {
            // The angles are handed out even when false is returned; the false tells the runner to
            // ignore them.
            yaw = _lookYaw;
            pitch = _lookPitch;
            // True only while bound and unfinished; the runner takes its own look otherwise.
            return _runner != null && !_finished;
        }

        private void OnGUI()
        {
            // The banner is only drawn while a scene is bound and the script is still running.
            if (_runner == null || _finished)
            {
                return;
            }

            // Built on first use, inside OnGUI, since GUI.skin is only usable during a GUI call.
            if (_banner == null)
            {
                _banner = new GUIStyle(UnityEngine.GUI.skin.label)
                {
                    fontSize = 22,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = new Color(1f, 0.85f, 0.3f) }
                };
            }

            // The step number is shown one-based; "input live" appears while an input step or a
            // held key leaves the player's input on.
            UnityEngine.GUI.Label(new Rect(0f, Screen.height * 0.5f + 90f, Screen.width, 40f),
                "AUTOMATED SCRIPT  -  " + _name + "  step " + (_index + 1) + "/" + _steps.Count
                    + (_liveInput || _keyHolding ? "  -  input live" : "  -  input disabled"), _banner);
        }

        private void Update()
        {
            // Close disables the component as well, but this check also covers frames before a
            // script passed its checks.
            if (_finished || _script == null)
            {
                return;
            }

            // Unscaled time keeps step and script timers running while the game's time scale is
            // changed, for example while paused.
            float dt = Time.unscaledDeltaTime;
            if (_started)
            {
                _elapsed += dt;
            }

            // Checked before anything else on the frame, so a script stuck in a wait for its scene
            // also fails on the budget.
            if (_started && _elapsed > _scriptTimeout)
            {
                Fail(_index, "the whole script ran past its " + _scriptTimeout.ToString("F0", CultureInfo.InvariantCulture) + " s budget");
                return;
            }

            // A scene reload destroys the GameRunner and builds a fresh one: the binding
            // follows the new scene, and the step that asked for the rematch waits for exactly that.
            if ((object)_runner != null && (_runner == null || GameRunner.Instance != _runner))
            {
                // Either the runner was destroyed (Unity's == reports it null while the reference
                // remains) or another GameRunner became the instance; the step is kept and resumes
                // once a new runner binds.
                Unbind("the runner went away");
            }

            // The cast compares the reference itself, so this branch runs only once Unbind has set
            // the field to null or before any bind.
            if ((object)_runner == null)
            {
                GameRunner runner = GameRunner.Instance;
                // A runner that exists but is not Ready yet is waited for below, with the same
                // timeout as no runner at all.
                if (Ready(runner))
                {
                    // The first bind checks the script's "map"; on a mismatch MapMatches has
                    // already failed the script, so this frame just returns.
                    if (_binds == 0 && !MapMatches(runner))
                    {
                        return;
                    }

                    // Only the first bind and a step that asked for a scene load may bind a new scene.
                    bool persistent = _binds == 0 || _sceneStep;
                    // The new runner is bound even when the reload was not asked for, so the
                    // failure below is reported with its map name.
                    Bind(runner);
                    // A rebind is only legal at the first bind or while a rematch or next_map step
                    // waits for it; any other reload fails the step that was running.
                    if (!persistent)
                    {
                        Fail(_index, "the match scene reloaded (now " + runner.MapName + ") while step "
                            + _index + " (" + KindOf(_steps[_index]) + ") was running and nothing asked it to");
                        return;
                    }
                }
                else
                {
                    // Example: at the first bind the script fails after 30 s with no ready runner;
                    // after a rematch it waits up to 45 s.
                    _unboundWait += dt;
                    // Arming on the local body and its clock is immediate; the rematch
                    // load is not, so a rematch step gets the scene wait instead.
                    float wait = _binds == 0 ? ArmTimeoutSeconds : SceneWaitSeconds;
                    // Only when this wait fails does the frame fail; otherwise every unbound frame
                    // simply returns without running a step.
                    if (_unboundWait >= wait)
                    {
                        Fail(_index, _binds == 0
                            ? "no local body with a running clock appeared within " + wait + " s"
                            : "no match scene came back within " + wait + " s after step " + _index);
                    }

                    return;
                }
            }

            // Step 0 is entered on the first bound frame, not in Start, so its timeout and tick
            // count start when a body actually exists.
            if (!_started)
            {
                _started = true;
                // Enter can finish the script (Pass) only when the index is past the steps; the
                // check below is kept for that case.
                Enter(0);
                if (_finished)
                {
                    return;
                }
            }

            // A held tap finishes on its own ticks; disable-ing PlayerCommandSource.Update mid-tap, say a pause before the press has released, would strand a real device key.
            if (!_liveInput && !_keyHolding && _runner.Input.Enabled)
            {
                _runner.Input.Enabled = false;
            }

            // Elapsed time grows before the step runs, so a step never sees 0 s on a frame after
            // its first.
            _stepElapsed += dt;
            // Cleared every frame; a handler that presses sets it again, and Drive sends whatever
            // it holds at the end of this frame.
            _pressThisFrame = Buttons.None;

            bool done;
            // A non-null result is a failure. A waiting step returns null with done false, and a
            // finished one returns null with done true.
            string result = Run(_steps[_index], out done);
            if (result != null)
            {
                Fail(_index, result);
                return;
            }

            // A step's action can leave the runner gone by the time it returns; Drive dereferences
            // the runner, so it is skipped on such a frame.
            if (_runner == null)
            {
                return;
            }

            // Drive runs after the handler, so the state a step writes this frame is what the
            // input source receives this frame.
            Drive();

            // The next step is entered now but runs its first frame only on the next Update.
            if (done)
            {
                Line("step " + _index + " " + KindOf(_steps[_index]) + " ok after "
                    + _stepElapsed.ToString("F2", CultureInfo.InvariantCulture) + " s");
                Enter(_index + 1);
                return;
            }

            // Only a step that is not done can time out; the last unmet reason explains what it
            // was waiting for.
            if (_stepElapsed > _stepTimeout)
            {
                Fail(_index, "step timed out after " + _stepTimeout.ToString("F1", CultureInfo.InvariantCulture)
                    + " s" + (string.IsNullOrEmpty(_lastUnmet) ? "" : ": " + _lastUnmet));
            }
        }

        /// <summary>
        /// "map" names the scene the script runs in: a match launched the wrong way must not
        /// adopt the body of some other scene and pass a script the player never saw.
        /// </summary>
        private bool MapMatches(GameRunner r)
        {
            // A script with no "map" accepts whatever scene it binds first.
            Node mapNode = _script.Field("map");
            if (mapNode == null || !mapNode.IsString)
            {
                return true;
            }

            // Map names compare case-insensitively, so "demo map" matches "Demo Map".
            if (string.Equals(mapNode.Text, r.MapName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The failure uses step -1 since no step has run; the caller then returns without
            // binding.
            Fail(-1, "script is for map " + mapNode.Text + " and this scene is " + r.MapName);
            return false;
        }

        private void Enter(int index)
        {
            // The step that ends at this boundary is the one before it: from its start to here.
            int now = _runner != null && _runner.Sim != null ? _runner.Sim.Tick : 0;
            // Example: the previous step began at tick 100 and this boundary is tick 160, so
            // _lastStepTicks becomes 60. For step 0 the start is tick 0, the field's initial
            // value. The Max keeps a tick counter reset by a scene reload from giving a negative
            // span.
            _lastStepTicks = Math.Max(0, now - _stepStartTick);
            _stepStartTick = now;

            // Every field a step handler keeps between frames is reset here, so no setup leaks
            // from one step into the next.
            _index = index;
            _stepElapsed = 0f;
            _stepEntered = false;
            _lastUnmet = null;
            _sceneStep = false;
            _stepBinds = _binds;
            _routeIndex = 0;
            _shotsFired = 0;
            _nextShotAt = 0f;

            // Running past the last step is how a script passes.
            if (index >= _steps.Count)
            {
                Pass();
                return;
            }

            Node step = _steps[index];
            string kind = KindOf(step).ToLowerInvariant();
            // A rematch or next_map click loads a whole scene, so it defaults to the longer scene
            // step timeout.
            float defaultTimeout = kind == "menu" && (Text(step, "action", "") == "rematch" || Text(step, "action", "") == "next_map")
                ? DefaultSceneStepTimeout : DefaultStepTimeout;
            if (kind == "wait" || kind == "until")
            {
                // A long seconds step must not be killed by its own default timeout: the step gets
                // the seconds it asked for plus head-room. An explicit "timeout" still wins over either.
                if (step.Field("seconds") != null)
                {
                    defaultTimeout = Math.Max(defaultTimeout, Number(step, "seconds", 0f) + 5f);
                }
            }

            // An explicit "timeout" wins over both defaults. Example: "wait" with 30 seconds and
            // no timeout gets max(20, 35) = 35 s.
            _stepTimeout = Number(step, "timeout", defaultTimeout);

            // The event marks start at zero; an until with an "event" snapshots the real counts on
            // its first frame through MarkEvents.
            _markAny = 0;
            _markMine = 0;
            _markAtMe = 0;
        }

        private static string KindOf(Node step)
        {
            // "?" only shows in log text; CheckScript guarantees a string "do" on every step that
            // runs.
            Node doNode = step.Field("do");
            return doNode != null && doNode.IsString ? doNode.Text : "?";
        }

        /// <summary>Dispatch one step; true in done when the step has finished this tick.</summary>
        private string Run(Node step, out bool done)
        {
            // Each handler sets done itself; this default only covers the fallback at the end.
            done = false;
            // The kind is lower-cased before dispatch, matching the case-insensitive check at
            // load.
            string kind = KindOf(step).ToLowerInvariant();
            switch (kind)
            {
                case "teleport":
                    return DoTeleport(step, out done);
                case "look":
                    return DoLook(step, out done);
                case "move":
                    return DoMove(step, out done);
                case "hold":
                    return DoHold(step, out done);
                case "press":
                    return DoPress(step, out done);
                case "slot":
                    return DoSlot(step, out done);
                case "walk":
                    return DoWalk(step, out done);
                case "route":
                    return DoRoute(step, out done);
                case "shot":
                    return DoShot(step, out done);
                case "wait":
                    return DoWait(step, out done);
                case "until":
                    return DoUntil(step, out done);
                case "assert":
                    return DoAssert(step, out done);
                case "kill":
                    return DoKill(step, out done);
                case "menu":
                    return DoMenu(step, out done);
                case "key":
                    return DoKey(step, out done);
                case "input":
                    return DoInput(step, out done);
                case "match":
                    return DoMatch(step, out done);
                case "kit":
                    return DoKit(step, out done);
            }

            // LoadSteps rejects an unknown kind; a step that ran with no handler is a failure.
            return "unknown step kind \"" + kind + "\"";
        }

        private string DoTeleport(Node step, out bool done)
        {
            // A teleport completes on the frame it runs; any failure it returns still fails the
            // script.
            done = true;
            // On a client the host owns the body's position, so a local write would be overwritten
            // or rejected.
            if (_runner.IsNetClient)
            {
                return "a client cannot teleport its own body: the host owns it";
            }

            CombatantState me = _runner.LocalPlayer;
            if (me == null)
            {
                return "no local body";
            }

            Vector3 feet;
            string where = ResolvePoint(step, out feet);
            if (where != null)
            {
                return where;
            }

            // Yaw precedence: an explicit "yaw", then the facing recorded with the named point or
            // layout marker, then the body's current yaw.
            float yaw = Number(step, "yaw", float.NaN);
            if (float.IsNaN(yaw))
            {
                // A registered point keeps the facing its body stood at; facing a point is the
                // "look" step's job, not the teleport's.
                float pointYaw;
                yaw = TryPointYaw(step, out pointYaw) ? pointYaw : me.Yaw;
            }

            // "respawn": true goes through the sim's PlaceAt instead of a direct write; otherwise
            // position, velocity and yaw are set in place, with velocity zeroed so the body does
            // not keep sliding.
            if (Bool(step, "respawn", false))
            {
                _runner.Sim.PlaceAt(me.Id, feet, yaw, false);
            }
            else
            {
                // The direct write leaves pitch and the rest of the body's state untouched.
                me.Position = feet;
                me.Velocity = Vector3.Zero;
                me.Yaw = yaw;
            }

            // The look must not snap back to where it was on the next drive.
            _lookYaw = yaw;
            if (_runner.Input != null)
            {
                _runner.Input.Yaw = yaw;
            }

            return null;
        }

        private string DoLook(Node step, out bool done)
        {
            done = false;
            CombatantState me = _runner.LocalPlayer;
            if (me == null)
            {
                return "no local body";
            }

            // The target is computed once on the step's first frame; a turn then sweeps toward it
            // without re-reading moving targets.
            if (!_stepEntered)
            {
                _stepEntered = true;
                _turnFrom = _lookYaw;
                _turnPitchFrom = _lookPitch;
                _turnSeconds = Number(step, "turn", 0f);
                if (step.Field("at") != null)
                {
                    Vector3 target;
                    string where = ResolvePoint(step, out target);
                    if (where != null)
                    {
                        return where;
                    }

                    // The aim point is the target's feet plus the standing eye height, so looking
                    // at a standing body's point aims at its eye level.
                    Vector3 eye = me.EyePosition(_runner.Config);
                    Vector3 to = new Vector3(target.X - eye.X, target.Y + _runner.Config.StandEye - eye.Y,
                        target.Z - eye.Z);
                    // Yaw 0 faces +Z. Example: a target 3 m east and 4 m north of the eye at the
                    // same height gives atan2(3, 4) = 36.87 degrees and pitch 0.
                    _turnTo = SimMath.WrapAngle(Mathf.Atan2(to.X, to.Z) * Mathf.Rad2Deg);
                    float flat = Mathf.Sqrt(to.X * to.X + to.Z * to.Z);
                    // The floor of 0.001 m keeps a target straight above or below from dividing by
                    // zero; the pitch then comes out near ±90 degrees.
                    _turnPitchTo = Mathf.Atan2(to.Y, Mathf.Max(0.001f, flat)) * Mathf.Rad2Deg;
                }
                else
                {
                    // Without "at", a missing "yaw" or "pitch" keeps the current look angle, so a
                    // step may turn only one axis.
                    _turnTo = SimMath.WrapAngle(Number(step, "yaw", _lookYaw));
                    _turnPitchTo = Number(step, "pitch", _lookPitch);
                }
            }

            // A zero or negative "turn" snaps the look and finishes on the first frame.
            if (_turnSeconds <= 0f)
            {
                _lookYaw = _turnTo;
                _lookPitch = _turnPitchTo;
                done = true;
            }
            else
            {
                // t runs from 0 to 1 over the turn seconds of step time; the step is done on the
                // frame it reaches 1.
                float t = Mathf.Clamp01(_stepElapsed / _turnSeconds);
                // LerpAngle takes the short way round: from 170 to -170 degrees the look crosses
                // 180 and sweeps 20 degrees, not 340.
                _lookYaw = Mathf.LerpAngle(_turnFrom, _turnTo, t);
                _lookPitch = Mathf.Lerp(_turnPitchFrom, _turnPitchTo, t);
                done = t >= 1f;
            }

            // The input source's own yaw and pitch are kept in step so it does not fight the
            // override.
            if (_runner.Input != null)
            {
                _runner.Input.Yaw = _lookYaw;
                _runner.Input.Pitch = _lookPitch;
            }

            return null;
        }

        private string DoMove(Node step, out bool done)
        {
            // A move finishes at once, but the axes stay set until a later move, a walk or route,
            // or an unbind changes them.
            done = true;
            // Both axes are clamped to -1..1; a missing axis is 0.
            _moveX = Mathf.Clamp(Number(step, "x", 0f), -1f, 1f);
            _moveZ = Mathf.Clamp(Number(step, "z", 0f), -1f, 1f);
            return null;
        }

        private string DoHold(Node step, out bool done)
        {
            done = true;
            Buttons set;
            string error = ButtonMask(step, "buttons", out set);
            if (error != null)
            {
                return error;
            }

            // The held mask is replaced, not added to: "buttons": [] releases everything that was
            // held.
            _held = set;
            return null;
        }

        private string DoPress(Node step, out bool done)
        {
            done = false;
            Buttons set;
            string error = ButtonMask(step, "buttons", out set);
            if (error != null)
            {
                return error;
            }

            // The first frame sets the one-frame press and the next frame finishes, so the press
            // goes out through exactly one Drive.
            if (!_stepEntered)
            {
                _stepEntered = true;
                _pressThisFrame = set;

                // A hold button that is pressed this frame is already down after it; the
                // falling edge still arrives, a tick later.
                if ((set & Buttons.Lethal) != 0)
                {
                    _held = (Buttons)((ushort)_held | (ushort)Buttons.Lethal);
                }

                return null;
            }

            // The second frame finishes the step; the press mask was already cleared by Update
            // before this frame ran.
            done = true;
            return null;
        }

        private string DoSlot(Node step, out bool done)
        {
            done = true;
            // The slot is one-based; a fraction is truncated toward zero.
            int slot = (int)Number(step, "slot", 0f);
            // A number outside the weapon slots is still accepted when the input source's
            // IsCallSlot says it calls a streak.
            if (slot < 1 || slot > WeaponDefs.SlotCount)
            {
                if (!PlayerCommandSource.IsCallSlot(slot))
                {
                    return "slot must be 1.." + WeaponDefs.SlotCount + " for a weapon, or " + (WeaponDefs.SlotCount + 1)
                        + ".." + 6 + " to call a streak (got " + slot + ")";
                }
            }

            // The swap goes through the reflected ForcedSlot member, so an input source without
            // one fails here with a message.
            if (!HasForcedSlot)
            {
                return "PlayerCommandSource has no ForcedSlot yet, so a scripted weapon swap cannot be asked for (Phase 4)";
            }

            // The step finishes on the frame the request is written; whether the switch happened
            // is for a later until or assert to check.
            SetForcedSlot(slot);
            return null;
        }

        private string DoWalk(Node step, out bool done)
        {
            done = false;
            CombatantState me = _runner.LocalPlayer;
            if (me == null)
            {
                return "no local body";
            }

            // The list of names is built on the first frame only: every "route" name in order,
            // then "to" last.
            if (!_stepEntered)
            {
                _stepEntered = true;
                _route.Clear();
                // Non-string entries in "route" are skipped here; FieldTypeError has already
                // refused a list holding anything but names.
                Node routeNode = step.Field("route");
                if (routeNode != null && routeNode.IsArray)
                {
                    for (int i = 0; i < routeNode.Items.Count; i++)
                    {
                        if (routeNode.Items[i].IsString)
                        {
                            _route.Add(routeNode.Items[i].Text);
                        }
                    }
                }

                // Example: "route": ["door", "hall"] with "to": "stairs" walks door, then hall,
                // then stairs.
                Node toNode = step.Field("to");
                if (toNode != null && toNode.IsString)
                {
                    _route.Add(toNode.Text);
                }

                if (_route.Count == 0)
                {
                    return "a walk needs \"to\" or a \"route\"";
                }

                _routeIndex = 0;
            }

            // "within" is a flat radius; it defaults to DefaultArriveRadius for every point of the
            // walk.
            float within = Number(step, "within", DefaultArriveRadius);
            Vector3 goal;
            // The current name is resolved again every frame, so a moving target such as "nearest"
            // or "bot0" is followed as it moves.
            string where = ResolveName(_route[_routeIndex], out goal);
            if (where != null)
            {
                return where;
            }

            Vector3 feet = me.Position;
            float dx = goal.X - feet.X;
            float dz = goal.Z - feet.Z;
            float distance = Mathf.Sqrt(dx * dx + dz * dz);
            // Kept up to date every frame so a timeout names the point, the distance and where the
            // feet stood.
            _lastUnmet = "walking to " + _route[_routeIndex] + ", " + F2(distance) + " m away, feet at " + Where(feet);

            // Reaching a point advances the index without moving this frame; the next frame heads
            // for the next point.
            if (distance <= within)
            {
                // Only reaching the last point stops the axes and finishes the step.
                _routeIndex++;
                if (_routeIndex >= _route.Count)
                {
                    _moveX = 0f;
                    _moveZ = 0f;
                    done = true;
                }

                return null;
            }

            // The body turns to face the point and walks straight forward; it steers by yaw alone
            // and leaves pitch as it was.
            _lookYaw = SimMath.WrapAngle(Mathf.Atan2(dx, dz) * Mathf.Rad2Deg);
            if (_runner.Input != null)
            {
                _runner.Input.Yaw = _lookYaw;
            }

            // Full forward, no strafe: the turn each frame is what keeps the body on course.
            _moveX = 0f;
            _moveZ = 1f;
            return null;
        }

        /// <summary>
        /// Walks the body along a named route of the loaded map's layout, in order, stopping at the
        /// final waypoint. "reverse" walks the route's points back to front, which only a two-way
        /// route allows. Jump waypoints press jump on the leg's first frame, and a missed jump is
        /// retried while the body has not risen.
        /// </summary>
        private string DoRoute(Node step, out bool done)
        {
            done = false;
            CombatantState me = _runner.LocalPlayer;
            if (me == null)
            {
                return "no local body";
            }

            Sim.Sim sim = _runner.Sim;
            // The first frame finds and prepares the route, places the body and starts the first
            // leg; later frames only walk.
            if (!_stepEntered)
            {
                _stepEntered = true;
                string wanted = Text(step, "name", "");
                RouteDef found = null;
                List<RouteDef> mapRoutes = _runner.Layout != null ? _runner.Layout.Routes : null;
                if (mapRoutes != null)
                {
                    for (int i = 0; i < mapRoutes.Count; i++)
                    {
                        // Route names are matched case-insensitively against the loaded map's
                        // layout.
                        if (string.Equals(mapRoutes[i].Name, wanted, StringComparison.OrdinalIgnoreCase))
                        {
                            found = mapRoutes[i];
                            break;
                        }
                    }
                }

                if (found == null)
                {
                    return "the " + _runner.MapName + " layout has no route called \"" + wanted + "\"";
                }

                // A route needs a start to stand on and at least one point to walk to.
                if (found.Waypoints == null || found.Waypoints.Length < 2)
                {
                    return "route \"" + found.Name + "\" has fewer than two waypoints";
                }

                // A reversed one-way route is refused, since only a two-way route promises the
                // walk works backwards.
                bool reverse = Bool(step, "reverse", false);
                if (reverse && !found.TwoWay)
                {
                    return "route \"" + found.Name + "\" is one-way; its spec does not promise the reverse";
                }

                // The points are copied in walking order, so the rest of the handler never checks
                // direction again.
                _points.Clear();
                for (int i = 0; i < found.Waypoints.Length; i++)
                {
                    _points.Add(found.Waypoints[reverse ? found.Waypoints.Length - 1 - i : i]);
                }

                _routeName = found.Name + (reverse ? " (reversed)" : "");
                // Example: MaxSeconds 12 and the default slack 1.5 give an 18 s budget; without a
                // "timeout" the step then gets max(20, 23) = 23 s.
                _routeBudget = found.MaxSeconds * Number(step, "slack", DefaultRouteSlack);
                // An explicit "timeout" is a floor that wins; the default tracks the route's own
                // budget so a long route's walk time is not truncated by the generic step timeout.
                if (step.Field("timeout") == null)
                {
                    _stepTimeout = Mathf.Max(DefaultStepTimeout, _routeBudget + 5f);
                }
                else if (_stepTimeout < _routeBudget)
                {
                    return "the step's timeout (" + F2(_stepTimeout) + " s) is shorter than route \"" + found.Name
                        + "\"'s budget (" + F2(_routeBudget) + " s)";
                }

                // Unless told not to, the route stands the body on its first point, facing the second.
                if (Bool(step, "place", true))
                {
                    if (_runner.IsNetClient)
                    {
                        return "a client cannot place its own body: the host owns it";
                    }

                    // The first point is snapped to the ground before the body stands on it, and
                    // the body faces the second point.
                    Vector3 start = _points[0].Position;
                    sim.World.SnapToGround(ref start, _runner.Config.Radius, _runner.Config.StandHeight, 0.5f);
                    me.Position = start;
                    me.Velocity = Vector3.Zero;
                    me.Grounded = true;
                    me.Yaw = YawTo(start, _points[1].Position);
                }

                // Point 0 is where the body stands, so the first leg heads for point 1.
                _routeIndex = 1;
                // The budget and the stuck clock both count sim time from here.
                _routeStartTime = sim.Time;
                BeginLeg(me, sim.Time);
                Line("route " + _routeName + " begins at " + Where(me.Position)
                    + " budget " + F2(_routeBudget) + " s");
            }

            // The reach test runs before the budget and stuck checks, so arriving on the same
            // frame the budget runs out still counts.
            Vector3 target = _points[_routeIndex].Position;
            // Reaching a point starts the next leg at once and walks toward it in the same frame.
            if (AtWaypoint(me.Position, target))
            {
                Line("route " + _routeName + " waypoint " + _routeIndex + " of " + (_points.Count - 1)
                    + " reached at t+" + F2(sim.Time - _routeStartTime) + " s, feet " + Where(me.Position));
                _routeIndex++;
                if (_routeIndex >= _points.Count)
                {
                    _moveX = _moveZ = 0f;
                    done = true;
                    return null;
                }

                BeginLeg(me, sim.Time);
                target = _points[_routeIndex].Position;
            }

            // Elapsed here is sim time since the route began, which can differ from the step's
            // frame time.
            float elapsed = sim.Time - _routeStartTime;
            _lastUnmet = "route " + _routeName + " heading for waypoint " + _routeIndex + " of " + (_points.Count - 1)
                + " at " + Where(target) + ", feet at " + Where(me.Position)
                + " after " + F2(elapsed) + " s of " + F2(_routeBudget) + " s";

            // STALLED means the route as a whole took longer than its budget, whatever progress
            // each leg made.
            if (elapsed > _routeBudget)
            {
                return "STALLED: " + _lastUnmet;
            }

            // Example: with a progress mark of 5.0 m, a flat distance of 4.8 m is not progress
            // yet, and 4.7 m is, which moves the mark to 4.7.
            float flat = FlatDistance(me.Position, target);
            // Climbing also counts, so a leg up a ramp or a jump whose flat distance barely
            // changes is not taken as stuck.
            if (flat < _progressFlat - RouteProgressMetres || me.Position.Y > _progressY + RouteProgressMetres)
            {
                _progressFlat = flat;
                _progressY = me.Position.Y;
                _progressAt = sim.Time;
            }
            else if (sim.Time - _progressAt > Number(step, "stuck", DefaultRouteStuckSeconds))
            {
                return "STUCK: no progress for " + F2(sim.Time - _progressAt) + " s; " + _lastUnmet;
            }

            // The look is flattened to pitch 0 on a route, unlike walk, so the body looks straight
            // along its path.
            _lookYaw = YawTo(me.Position, target);
            _lookPitch = 0f;
            if (_runner.Input != null)
            {
                _runner.Input.Yaw = _lookYaw;
                _runner.Input.Pitch = 0f;
            }

            _moveX = 0f;
            _moveZ = 1f;
            // A jump point presses jump on the leg's first frame, then again every
            // RouteJumpRetrySeconds while the feet have not risen RouteRisenBy above the leg's
            // start.
            if (_points[_routeIndex].Jump && (_legFirstFrame
                || (sim.Time - _lastJumpAt >= RouteJumpRetrySeconds && me.Position.Y <= _legStartY + RouteRisenBy)))
            {
                _pressThisFrame |= Buttons.Jump;
                _lastJumpAt = sim.Time;
            }

            // Cleared at the end of every frame, so only the leg's first frame gets the
            // unconditional press.
            _legFirstFrame = false;
            return null;
        }

        private void BeginLeg(CombatantState me, float now)
        {
            // The leg's starting height is what a missed jump is measured against.
            _legStartY = me.Position.Y;
            _legFirstFrame = true;
            // Every progress and jump clock restarts on each leg, so the stuck time of one leg
            // never carries into the next.
            _lastJumpAt = now;
            _progressAt = now;
            _progressFlat = FlatDistance(me.Position, _points[_routeIndex].Position);
            _progressY = me.Position.Y;
        }

        private static bool AtWaypoint(Vector3 feet, Vector3 target)
        {
            // A flat radius plus a height band: 0.5 m away on the ground and 0.8 m lower still
            // counts as reached.
            float dx = feet.X - target.X;
            float dz = feet.Z - target.Z;
            return dx * dx + dz * dz <= RouteReachFlat * RouteReachFlat
                && Math.Abs(feet.Y - target.Y) <= RouteReachVertical;
        }

        private static float YawTo(Vector3 from, Vector3 to)
        {
            float dx = to.X - from.X;
            float dz = to.Z - from.Z;
            // When the two points almost coincide, the angle is undefined, so 0 is returned
            // instead of atan2's result on zeros.
            if (dx * dx + dz * dz < 1e-8f)
            {
                return 0f;
            }

            return SimMath.WrapAngle(Mathf.Atan2(dx, dz) * Mathf.Rad2Deg);
        }

        private string DoShot(Node step, out bool done)
        {
            done = false;
            // At least one shot and a gap of at least 0.02 s, whatever the step says.
            int count = Mathf.Max(1, (int)Number(step, "count", 1f));
            float gap = Mathf.Max(0.02f, Number(step, "gap", DefaultShotGap));
            // Example: count 3, gap 0.25 presses near 0, 0.25 and 0.5 s of step time, and the step
            // finishes on the next frame after the third, releasing Fire.
            if (_shotsFired >= count)
            {
                _held = (Buttons)((ushort)_held & ~(ushort)Buttons.Fire);
                done = true;
                return null;
            }

            // A shot both presses and holds Fire for that frame, so the input source sees the
            // rising edge and the button down together.
            if (_stepElapsed >= _nextShotAt)
            {
                _pressThisFrame |= Buttons.Fire;
                _held |= Buttons.Fire;
                _shotsFired++;
                _nextShotAt = _stepElapsed + gap;
            }
            else
            {
                // Between shots Fire is released, so each press is a fresh edge instead of one
                // long hold.
                _held = (Buttons)((ushort)_held & ~(ushort)Buttons.Fire);
            }

            return null;
        }

        private string DoWait(Node step, out bool done)
        {
            // Without "seconds" the wait is 1 s; the wait counts unscaled frame time, not sim
            // time.
            done = _stepElapsed >= Number(step, "seconds", 1f);
            return null;
        }

        private string DoUntil(Node step, out bool done)
        {
            done = false;
            // The event marks are taken once, on the first frame, so only events arriving during
            // this step are counted.
            if (!_stepEntered)
            {
                _stepEntered = true;
                MarkEvents(step);
            }

            if (_runner.LocalPlayer == null)
            {
                return "no local body";
            }

            string unmet;
            // An error fails the step at once; a non-null unmet only keeps it waiting.
            string error = Unmet(step, true, out unmet);
            if (error != null)
            {
                return error;
            }

            _lastUnmet = unmet;
            // Done the frame every condition holds; otherwise the reason is kept for a timeout
            // message.
            done = unmet == null;
            return null;
        }

        private string DoAssert(Node step, out bool done)
        {
            // An assert is judged once, on the frame it runs: anything unmet fails the script
            // instead of being waited for.
            done = true;
            if (_runner.LocalPlayer == null)
            {
                return "no local body";
            }

            string unmet;
            string error = Unmet(step, false, out unmet);
            // Unmet returns a hard error and an unmet condition through different channels; an
            // assert treats both as failure.
            return error != null ? error : unmet;
        }

        private string DoKill(Node step, out bool done)
        {
            done = false;
            Sim.Sim sim = _runner.Sim;
            // On a client the host owns every death, so the test kill would not be carried out.
            if (_runner.IsNetClient)
            {
                return "a client cannot kill anybody: the host owns every death";
            }

            // The victims are resolved once; the queue then drives one kill at a time over later
            // ticks.
            if (!_stepEntered)
            {
                _stepEntered = true;
                _killQueue.Clear();
                _killPendingTick = -1;
                _killPendingVictim = -1;

                // "by" is read lower-cased, so "Bot1" and "bot1" name the same killer; it defaults
                // to the local body.
                string who = Combatant(Text(step, "by", "me"), out _killer);
                if (who != null)
                {
                    return who;
                }

                string victim = step.Field("victim").Text;
                // "all:" takes every targetable combatant whose name starts with the rest of the
                // value, compared case-sensitively and excluding the killer.
                if (victim.StartsWith("all:", StringComparison.OrdinalIgnoreCase))
                {
                    string prefix = victim.Substring(4);
                    for (int i = 0; i < sim.Combatants.Count; i++)
                    {
                        CombatantState c = sim.Combatants[i];
                        // Untargetable or unnamed combatants are skipped, so bodies already down
                        // or protected are not queued.
                        if (c.Targetable && c.Name != null && c.Name.StartsWith(prefix, StringComparison.Ordinal)
                            && c.Id != _killer)
                        {
                            _killQueue.Add(c.Id);
                        }
                    }

                    if (_killQueue.Count == 0)
                    {
                        return "nobody alive is called \"" + prefix + "...\"";
                    }
                }
                else
                {
                    int target;
                    // A single victim is lower-cased and resolved like the killer: "me" or "botN".
                    who = Combatant(victim.ToLowerInvariant(), out target);
                    if (who != null)
                    {
                        return who;
                    }

                    _killQueue.Add(target);
                }

                Line("kill " + _killQueue.Count + " victim(s) by " + sim.Combatants[_killer].Name);
            }

            // A victim's kill is handed to the sim, which books it the next tick inside its match rules:
            // the script waits until the tick counter has turned before reading whether it landed.
            if (_killPendingTick >= 0)
            {
                // The sim books the kill on a later tick, so nothing is read until the tick
                // counter has moved past the handover.
                if (sim.Tick <= _killPendingTick)
                {
                    return null;
                }

                // The sim's flag reports whether the last test kill landed; a refusal fails the
                // step with the victim's state in the message.
                if (!sim.LastTestKillLanded)
                {
                    CombatantState refused = sim.Combatants[_killPendingVictim];
                    return "the sim refused to kill " + refused.Name + " (alive " + refused.Alive + ", present " + refused.Present + ", team " + refused.Team + "): a spawn protection window, a teammate, or a body already down";
                }

                _killPendingTick = -1;
            }

            // The step finishes only once the last kill has been confirmed and nothing is left in
            // the queue.
            if (_killQueue.Count == 0)
            {
                done = true;
                return null;
            }

            // One victim per handover: each kill waits for its own confirmation before the next is
            // given to the sim.
            _killPendingVictim = _killQueue[0];
            _killQueue.RemoveAt(0);
            // The kill goes through the sim's test entry, so its match rules decide whether it
            // lands.
            sim.KillForTest(_killPendingVictim, _killer);
            _killPendingTick = sim.Tick;
            _lastUnmet = "waiting for the sim to carry out the kill of " + sim.Combatants[_killPendingVictim].Name;
            return null;
        }

        /// <summary>A combatant named in a step: "me", or "botN" for the Nth bot present in the match.</summary>
        private string Combatant(string who, out int id)
        {
            id = -1;
            CombatantState me = _runner.LocalPlayer;
            // "me" needs a local body; any other word is tried as a bot index.
            if (who == "me")
            {
                if (me == null)
                {
                    return "no local body";
                }

                id = me.Id;
                return null;
            }

            int bot;
            // Bots are counted zero-based among present bots in combatant order: with bots A
            // (present), B (absent) and C (present), "bot1" is C.
            if (who.StartsWith("bot", StringComparison.Ordinal) && int.TryParse(who.Substring(3), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out bot))
            {
                int seen = 0;
                List<CombatantState> cs = _runner.Sim.Combatants;
                for (int i = 0; i < cs.Count; i++)
                {
                    // An absent bot is not counted, so the numbering shifts as bots join or leave.
                    if (cs[i].IsBot && cs[i].Present)
                    {
                        if (seen == bot)
                        {
                            id = cs[i].Id;
                            return null;
                        }

                        seen++;
                    }
                }

                return "there is no bot " + bot + " in this match (launch with \"bots\" in the script)";
            }

            return "\"" + who + "\" is not a combatant: say \"me\" or \"botN\"";
        }

        /// <summary>The menu step: pause the match, resume it and check nothing stuck, or click a scene-loading end screen button.</summary>
        private string DoMenu(Node step, out bool done)
        {
            // Each action decides when it is done; an unknown one fails at the end.
            done = false;
            string action = Text(step, "action", "");
            // The action was lower-cased by Text, so "Pause" and "pause" match.
            if (action == "pause")
            {
                PauseMenu menu = _runner.GetComponent<PauseMenu>();
                if (menu == null)
                {
                    return "this runner has no PauseMenu";
                }

                // The pointer is let go on the first frame only; later frames wait for the menu's
                // reaction.
                if (!_stepEntered)
                {
                    _stepEntered = true;
                    if (menu.IsOpen)
                    {
                        return "the pause menu is already open";
                    }

                    // The step relies on the pause menu opening in response to the pointer being
                    // let go, and waits up to its timeout for that.
                    UnityEngine.Cursor.lockState = CursorLockMode.None;
                    UnityEngine.Cursor.visible = true;
                }

                // Set each frame, so a timeout says the menu never opened after the pointer was
                // released.
                _lastUnmet = "the pause menu did not open when the pointer lock was let go";
                done = menu.IsOpen;
                return null;
            }

            // Resume clicks once and judges the result on the same frame, so everything it checks
            // must have settled inside the click.
            if (action == "resume")
            {
                done = true;
                PauseMenu menu = _runner.GetComponent<PauseMenu>();
                if (menu == null)
                {
                    return "this runner has no PauseMenu";
                }

                // Resume needs a menu that is open; asking for it with the menu shut fails rather
                // than doing nothing.
                if (!menu.IsOpen)
                {
                    return "RESUME asked for with the pause menu shut";
                }

                // The button is checked to exist, be visible and be interactable before it is
                // clicked, so a hidden button fails with a reason.
                MenuButton resume = menu.Main != null ? menu.Main.ResumeButton : null;
                string notClickable = Clickable(resume, "RESUME");
                if (notClickable != null)
                {
                    return notClickable;
                }

                // Through the button's own UnityEvent.
                resume.Button.onClick.Invoke();
                // Four results of the click are checked in turn: the menu shut, the sim unpaused,
                // the player's input back on, the pointer locked again.
                if (menu.IsOpen)
                {
                    return "RESUME was clicked and the pause menu is still open";
                }

                if (_runner.Paused)
                {
                    return "RESUME was clicked and the sim is still paused";
                }

                if (!_runner.Input.Enabled)
                {
                    return "RESUME was clicked and the player's input was left off";
                }

                if (UnityEngine.Cursor.lockState != CursorLockMode.Locked)
                {
                    return "RESUME was clicked and the pointer was not locked again";
                }

                return null;
            }

            // Both actions load a scene; the step clicks on its first frame and then waits for the
            // next bind.
            if (action == "rematch" || action == "next_map")
            {
                // The end screen must be up and the button clickable before anything is clicked.
                if (!_stepEntered)
                {
                    _stepEntered = true;
                    EndScreen end = _runner.GetComponent<EndScreen>();
                    if (end == null)
                    {
                        return "this runner has no EndScreen";
                    }

                    if (!end.IsShown)
                    {
                        return "the end screen is not up";
                    }

                    // The button is chosen by action; Clickable names it in the failure message.
                    MenuButton button = action == "rematch" ? end.RematchButton : end.NextMapButton;
                    string notClickable = Clickable(button, action == "rematch" ? "REMATCH" : "NEXT MAP");
                    if (notClickable != null)
                    {
                        return notClickable;
                    }

                    Line("menu " + action + " clicked on " + _runner.MapName);
                    // Set before the click, so a rebind caused by it is accepted by Update.
                    _sceneStep = true;
                    button.Button.onClick.Invoke();
                    return null;
                }

                _lastUnmet = "waiting for the scene " + action + " loads";
                // Done when the bind count has passed the snapshot Enter took, which happens only
                // after the new scene's runner is ready and bound.
                done = _binds > _stepBinds;
                if (done)
                {
                    _sceneStep = false;
                }

                return null;
            }

            return "unknown menu action \"" + action + "\"";
        }

        private static string Clickable(MenuButton b, string label)
        {
            // A missing component, button or rect is one failure: there is nothing to click.
            if (b == null || b.Button == null || b.Rect == null)
            {
                return "there is no " + label + " button";
            }

            // Visibility is the rect's game object being active in the hierarchy, so a button
            // under a hidden parent counts as hidden.
            if (!b.Rect.gameObject.activeInHierarchy)
            {
                return "the " + label + " button is hidden";
            }

            // A visible button that is not interactable cannot be clicked by a player either, so
            // the step fails.
            if (!b.Button.interactable)
            {
                return "the " + label + " button is not interactable";
            }

            return null;
        }

        /// <summary>The key step: drive one device key through the keyboard device, the way a player's key press does.</summary>
        private string DoKey(Node step, out bool done)
        {
            // The key step runs in three frames at least: key down, the hold, then key up and the
            // cleanup.
            done = false;
            Keyboard keyboard = Keyboard.current;
            // The keyboard is read from Keyboard.current each frame; a null at the start fails,
            // and a null later is reported as lost mid-press.
            if (!_stepEntered)
            {
                _stepEntered = true;
                if (keyboard == null)
                {
                    return "there is no keyboard device to press a key on";
                }

                // The Input System disables the keyboard device of every player window but the focused
                // one, and its key updates skip a disabled device, so a press queued here would simply
                // never arrive: the key step must own the keyboard, which a background window cannot do.
                if (!keyboard.enabled)
                {
                    return "the keyboard is disabled, which is what the Input System does to a player window without focus; run with the window in front";
                }

                // The parse was already checked at load; the Text value is lower-cased, which
                // TryParseEnum accepts.
                Key key;
                TryParseEnum(Text(step, "key", ""), out key);
                _key = key;
                _keyHolding = true;
                // The player's own input reads the key while it is held, unless the game is paused.
                if (!_runner.Paused)
                {
                    _runner.Input.Enabled = true;
                }

                // A keyboard state with only this key down is queued as an input event, the way a
                // real press arrives.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(_key));
                _keyPhase = 1;
                return null;
            }

            if (keyboard == null)
            {
                return "the keyboard went away mid-press";
            }

            // Release comes after "hold" seconds of step time, queuing a state with no keys down.
            if (_keyPhase == 1 && _stepElapsed >= Number(step, "hold", DefaultKeyHold))
            {
                // The empty state releases every key of the device, not just the one this step
                // pressed.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                _keyPhase = 2;
                return null;
            }

            // One frame after the release, input goes back off unless live, and the step finishes.
            if (_keyPhase == 2)
            {
                _keyPhase = 0;
                _keyHolding = false;

                // Input is only turned off when it is on and no "input" step asked for it live.
                if (!_liveInput && _runner.Input.Enabled)
                {
                    _runner.Input.Enabled = false;
                }

                done = true;
            }

            return null;
        }

        private string DoInput(Node step, out bool done)
        {
            // Finishes at once; the switch also persists across later steps until another "input"
            // step.
            done = true;
            _liveInput = Bool(step, "live", false);
            // Live input hands the body to the keyboard and mouse; Update stops turning it off
            // while this is set.
            _runner.Input.Enabled = _liveInput;
            Line("input " + (_liveInput ? "live: the keyboard and mouse own the body"
                : "scripted"));
            return null;
        }

        private string DoMatch(Node step, out bool done)
        {
            // The whole step is one frame; each present field is applied in order and then logged.
            done = true;
            if (_runner.IsNetClient)
            {
                return "a client's match rules are the host's";
            }

            Sim.Sim sim = _runner.Sim;
            string grant = "";
            // Enabling also sets _keepMatch, so the choice survives the next bind instead of being
            // reset to off.
            Node enabled = step.Field("enabled");
            if (enabled != null && enabled.IsBool)
            {
                sim.MatchEnabled = enabled.Bool;
                _keepMatch = enabled.Bool;
            }

            // Needs the match rules on, since the time limit is only read by a running match.
            Node endIn = step.Field("end_in");
            if (endIn != null && endIn.IsNumber)
            {
                if (!sim.MatchEnabled)
                {
                    return "end_in on a match whose rules are off: the clock would never be read (\"match\": true)";
                }
                // The limit is placed relative to the current clock: elapsed 42 s with "end_in": 5
                // gives a time limit of 47 s.
                sim.Config.TimeLimit = sim.Match.Elapsed + (float)endIn.Number;
            }

            Node killLimit = step.Field("kill_limit");
            if (killLimit != null && killLimit.IsNumber)
            {
                // The limit is at least 1; a fraction is truncated first.
                sim.Config.KillLimit = Math.Max(1, (int)killLimit.Number);
            }

            Node grantStreak = step.Field("grant_streak");
            if (grantStreak != null && grantStreak.IsString)
            {
                StreakKind kind;
                if (!TryParseEnum(grantStreak.Text, out kind))
                {
                    return "no streak called \"" + grantStreak.Text + "\" to grant";
                }

                // A match with streaks off would never let the body use the token it was granted.
                if (!Killstreaks.On(sim))
                {
                    return "grant_streak with streaks off in this match (the Range never has them; a script needs \"match\": true)";
                }

                CombatantState me = _runner.LocalPlayer;
                if (me == null)
                {
                    return "no local body to grant a streak to";
                }

                // The streak bit is ORed into what the body already holds, so an earlier grant is
                // kept.
                me.StreaksHeld = (byte)(me.StreaksHeld | Killstreaks.BitOf(kind));
                grant = " granted=" + kind;
            }

            Line("match rules " + (sim.MatchEnabled ? "on" : "off") + " time_limit=" + F2(sim.Config.TimeLimit)
                + " elapsed=" + F2(sim.Match.Elapsed) + " kill_limit=" + sim.Config.KillLimit + grant);
            return null;
        }

        /// <summary>
        /// The kit step: fit a gun's parts on the body through the sim's SetAttachments, refusing a
        /// part the gun cannot carry, and remember the kit the way the gunsmith does.
        /// </summary>
        private string DoKit(Node step, out bool done)
        {
            // A kit step finishes in one frame; its effect is logged with the kit before and
            // after.
            done = true;
            if (_runner.IsNetClient)
            {
                return "a client's kit is the host's to change";
            }

            CombatantState me = _runner.LocalPlayer;
            if (me == null)
            {
                return "no local body";
            }

            GameConfig cfg = _runner.Config;
            // The default slot is the one in hand, read one-based and turned zero-based: with the
            // knife in hand (index 2) the default becomes 2 and is refused.
            int slot = (int)Number(step, "slot", me.CurrentSlot + 1) - 1;
            // Only the two gun slots, indices 0 and 1, take a kit.
            if (slot != 0 && slot != 1)
            {
                return "a kit goes on slot 1 or 2, and the hand holds slot " + (slot + 1) + " (the knife takes none)";
            }

            int mask;
            // PartsMask was already run at load; it is run again here to get the mask itself.
            string problem = PartsMask(step.Field("parts"), out mask);
            if (problem != null)
            {
                return problem;
            }

            // The loadout entry indexes the config's weapon list; an index outside it means no gun
            // is in that slot.
            int leg = me.Loadout[slot];
            if (cfg.Weapons == null || leg < 0 || leg >= cfg.Weapons.Length)
            {
                return "slot " + (slot + 1) + " holds no gun";
            }

            WeaponId id = cfg.Weapons[leg].Id;
            // The weapon's allowed parts; any requested bit outside them is refused with the parts
            // named in the message.
            int allow = AttachmentDefs.AllowMask(id);
            // Example: a mask of Optic|Laser on a gun that allows only Optic leaves Laser outside
            // the allowed bits, so the step fails naming Laser.
            if ((mask & ~allow) != 0)
            {
                return "the " + id + " cannot carry " + (AttachmentBits)(byte)(mask & ~allow) + " (it takes " + (AttachmentBits)(byte)allow + ")";
            }

            // The kit before the change is kept for the log and for the refusal message.
            int before = me.Kit(cfg, slot);
            // The sim can still refuse; its false return becomes the failure with both kits named.
            if (!_runner.Sim.SetAttachments(me.Id, slot, mask))
            {
                return "the sim refused the kit " + (AttachmentBits)(byte)mask + " on the " + id
                    + " (it already carries " + (AttachmentBits)(byte)before + ", or the lobby locked kits)";
            }

            // After a successful fit, the kit is remembered through the gunsmith's own store so it
            // is treated like one chosen by a player.
            RangeGunsmith.RememberKit(me, slot, leg);
            Line("kit slot " + (slot + 1) + " " + id + " " + (AttachmentBits)(byte)before + " -> "
                + (AttachmentBits)(byte)me.Kit(cfg, slot) + " phase=" + me.Phase
                + " t=" + F2(_runner.Sim.Time));
            return null;
        }

        private string Unmet(Node step, bool isUntil, out string unmet)
        {
            // The result is a hard error (wrong type, bad name, missing scene object); the out
            // value is the first unmet condition, and null in both means everything holds.
            unmet = null;
            CombatantState me = _runner.LocalPlayer;
            GameConfig cfg = _runner.Config;
            Sim.Sim sim = _runner.Sim;

            // A field of the wrong TYPE is a spec-chain bug, not a condition that has not been met
            // yet: it fails at the first read instead of idling until the step's own timeout.
            string typeError = FieldTypeError(step);
            if (typeError != null)
            {
                return typeError;
            }

            // Only an until reads "seconds" here: it holds the step back until that much step time
            // has passed, before any other condition.
            if (isUntil)
            {
                Node seconds = step.Field("seconds");
                // Example: "seconds": 3 keeps the step unmet through 2.99 s of step time even when
                // every other condition already holds.
                if (seconds != null && seconds.IsNumber && _stepElapsed < (float)seconds.Number)
                {
                    return Miss(out unmet,
                        F2(_stepElapsed) + " of " + seconds.Number + " s");
                }
            }

            // A condition is only judged when its field has the right type; FieldTypeError above
            // has already failed a wrong one.
            Node aliveNode = step.Field("alive");
            if (aliveNode != null && aliveNode.IsBool && me.Alive != aliveNode.Bool)
            {
                return Miss(out unmet,
                    "alive is " + me.Alive + ", expected " + aliveNode.Bool);
            }

            Node weaponNode = step.Field("weapon");
            // "weapon" checks what a slot holds, by default the slot in hand; "in_slot" picks
            // another, one-based.
            if (weaponNode != null && weaponNode.IsString)
            {
                WeaponId id;
                if (!TryParseEnum(weaponNode.Text, out id))
                {
                    return "no weapon called \"" + weaponNode.Text + "\"";
                }

                // The default is the current slot turned one-based, then back: in hand slot index
                // 1 gives 2, then 1 again.
                int inSlot = (int)Number(step, "in_slot", me.CurrentSlot + 1) - 1;
                if (inSlot < 0 || inSlot >= WeaponDefs.SlotCount)
                {
                    return "in_slot must be 1.." + WeaponDefs.SlotCount;
                }

                // The slot's definition is read from the config through the body, so a slot can be
                // checked without being in hand.
                WeaponId held = me.Def(cfg, inSlot).Id;
                if (held != id)
                {
                    return Miss(out unmet,
                        "slot " + (inSlot + 1) + " holds " + held + ", expected " + id);
                }
            }

            // "slot" is one-based: "slot": 2 wants the body's CurrentSlot to be 1.
            Node slotNode = step.Field("slot");
            if (slotNode != null && slotNode.IsNumber && me.CurrentSlot != (int)slotNode.Number - 1)
            {
                return Miss(out unmet,
                    "slot is " + (me.CurrentSlot + 1) + ", expected " + (int)slotNode.Number);
            }

            // Full means the reserve of the gun in hand has reached the drop carry cap.
            Node reserveFull = step.Field("reserve_full");
            if (reserveFull != null && reserveFull.IsBool)
            {
                // Example: DropAmmoCap 2 and a ReserveStart of 60 give a cap of 120, so a reserve
                // of 120 reads full and 119 does not.
                int cap = (int)(cfg.DropAmmoCap * me.Def(cfg, me.CurrentSlot).ReserveStart);
                int reserve = me.Weapons[me.CurrentSlot].Reserve;
                // The same comparison serves both values: true wants reserve at or over the cap,
                // false wants it under.
                if ((reserve >= cap) != reserveFull.Bool)
                {
                    return Miss(out unmet,
                        "the reserve of the gun in hand is " + reserve + " of a carry cap of " + cap
                        + ", expected " + (reserveFull.Bool ? "full" : "short of it"));
                }
            }

            // Health bounds are inclusive: a body at exactly health_min passes.
            Node healthMin = step.Field("health_min");
            if (healthMin != null && healthMin.IsNumber && me.Health < (float)healthMin.Number)
            {
                return Miss(out unmet, "health " + me.Health.ToString("F0", CultureInfo.InvariantCulture)
                    + " is under " + healthMin.Number);
            }

            Node healthMax = step.Field("health_max");
            if (healthMax != null && healthMax.IsNumber && me.Health > (float)healthMax.Number)
            {
                return Miss(out unmet, "health " + me.Health.ToString("F0", CultureInfo.InvariantCulture)
                    + " is over " + healthMax.Number);
            }

            // A magazine count below the floor is unmet; the ceiling is checked by rounds_max
            // further on.
            Node roundsMin = step.Field("rounds_min");
            if (roundsMin != null && roundsMin.IsNumber
                && me.Weapons[me.CurrentSlot].Rounds < (int)roundsMin.Number)
            {
                return Miss(out unmet, "magazine holds " + me.Weapons[me.CurrentSlot].Rounds
                    + ", expected at least " + (int)roundsMin.Number);
            }

            // "at" resolves through ResolvePoint, so a step may name a point or give x and z; the
            // distance ignores height.
            if (step.Field("at") != null)
            {
                Vector3 goal;
                string where = ResolvePoint(step, out goal);
                if (where != null)
                {
                    return where;
                }

                // Flat distance only, so standing on a floor above the point still counts as being
                // at it.
                float distance = FlatDistance(me.Position, goal);
                float within = Number(step, "within", DefaultArriveRadius);
                if (distance > within)
                {
                    return Miss(out unmet, "standing " + F2(distance) + " m from the point, expected within "
                        + F2(within) + ", feet at " + Where(me.Position));
                }
            }

            // Grounded is compared with the body's own flag for this frame.
            Node groundedNode = step.Field("grounded");
            if (groundedNode != null && groundedNode.IsBool && me.Grounded != groundedNode.Bool)
            {
                return Miss(out unmet, "grounded is " + me.Grounded + ", expected " + groundedNode.Bool);
            }

            // Both height bounds are strict: a foot height equal to y_above or y_below does not
            // pass.
            Node yAbove = step.Field("y_above");
            if (yAbove != null && yAbove.IsNumber && me.Position.Y <= (float)yAbove.Number)
            {
                return Miss(out unmet, "feet at y " + F2(me.Position.Y) + ", expected above " + yAbove.Number);
            }

            Node yBelow = step.Field("y_below");
            if (yBelow != null && yBelow.IsNumber && me.Position.Y >= (float)yBelow.Number)
            {
                return Miss(out unmet, "feet at y " + F2(me.Position.Y) + ", expected below " + yBelow.Number);
            }

            // An event name that does not parse is a hard error, not a wait.
            Node eventNode = step.Field("event");
            if (eventNode != null && eventNode.IsString)
            {
                int kind;
                string bad = EventKind(eventNode.Text, out kind);
                if (bad != null)
                {
                    return bad;
                }

                // An until counts events since its first frame; an assert counts every event of
                // the kind in the whole run.
                if (isUntil)
                {
                    // An until needs at least one event, or "count" of them when given.
                    int needed = Mathf.Max(1, (int)Number(step, "count", 1f));
                    int seen = EventsSinceMark(step, kind);
                    if (seen < needed)
                    {
                        return Miss(out unmet, "saw " + seen + " " + eventNode.Text
                            + " events since the step began, waiting for " + needed);
                    }
                }
                else
                {
                    // The match-long form: a floor ("at_least", or one when neither bound is given)
                    // and a roof ("at_most") over every event of the kind in the match.
                    Node forbidden = step.Field("at_most");
                    // The floor is "at_least" raised to 1, or 1 when no bound is given, or 0 when
                    // only "at_most" is set: {"event":"Kill","at_most":0} asserts that none
                    // happened.
                    int floor = step.Field("at_least") != null
                        ? Mathf.Max(1, (int)Number(step, "at_least", 1f))
                        : (forbidden == null ? 1 : 0);
                    int total = EventsTotal(step, kind);
                    if (total < floor)
                    {
                        return Miss(out unmet, "saw " + total + " " + eventNode.Text + " events, expected at least " + floor);
                    }

                    // The roof applies only when "at_most" is given; equal to it passes.
                    if (forbidden != null && forbidden.IsNumber && total > (int)forbidden.Number)
                    {
                        return Miss(out unmet, "saw " + total + " " + eventNode.Text + " events, expected at most " + (int)forbidden.Number);
                    }
                }
            }

            // Horizontal speed only; falling or jumping does not count toward it.
            float speed = Mathf.Sqrt(me.Velocity.X * me.Velocity.X + me.Velocity.Z * me.Velocity.Z);
            Node speedMin = step.Field("speed_min");
            if (speedMin != null && speedMin.IsNumber && speed < (float)speedMin.Number)
            {
                return Miss(out unmet,
                    "moving at " + F2(speed) + " m/s, expected at least " + speedMin.Number);
            }

            Node speedMax = step.Field("speed_max");
            if (speedMax != null && speedMax.IsNumber && speed > (float)speedMax.Number)
            {
                return Miss(out unmet,
                    "moving at " + F2(speed) + " m/s, expected at most " + speedMax.Number);
            }

            // The map name compares case-insensitively, like the top-level "map".
            Node mapNode = step.Field("map");
            if (mapNode != null && mapNode.IsString
                && !string.Equals(mapNode.Text, _runner.MapName, StringComparison.OrdinalIgnoreCase))
            {
                return Miss(out unmet, "the map is " + _runner.MapName + ", expected " + mapNode.Text);
            }

            // With the match rules off, a match never reads as ended, so "match_ended": true can
            // only pass with rules on.
            Node matchEnded = step.Field("match_ended");
            if (matchEnded != null && matchEnded.IsBool)
            {
                // The rules being off forces ended to false even if the match state says
                // otherwise.
                bool ended = sim.MatchEnabled && sim.Match.Ended;
                if (ended != matchEnded.Bool)
                {
                    return Miss(out unmet, "match ended is " + ended + " (rules "
                        + (sim.MatchEnabled ? "on" : "off") + "), expected " + matchEnded.Bool);
                }
            }

            // The end screen is a component of the runner; a runner without one reads as not
            // shown.
            Node endScreen = step.Field("end_screen");
            if (endScreen != null && endScreen.IsBool)
            {
                EndScreen end = _runner.GetComponent<EndScreen>();
                bool shown = end != null && end.IsShown;
                if (shown != endScreen.Bool)
                {
                    return Miss(out unmet, "the end screen is " + (shown ? "up" : "not up")
                        + ", expected " + (endScreen.Bool ? "up" : "not up"));
                }
            }

            // Compared with the runner's pause flag, which can differ from whether the pause menu
            // is open.
            Node paused = step.Field("paused");
            if (paused != null && paused.IsBool && _runner.Paused != paused.Bool)
            {
                return Miss(out unmet, "the runner's Paused is " + _runner.Paused
                    + ", expected " + paused.Bool);
            }

            Node pauseOpen = step.Field("pause_open");
            if (pauseOpen != null && pauseOpen.IsBool)
            {
                PauseMenu menu = _runner.GetComponent<PauseMenu>();
                bool open = menu != null && menu.IsOpen;
                if (open != pauseOpen.Bool)
                {
                    return Miss(out unmet, "the pause menu is " + (open ? "open" : "shut")
                        + ", expected " + (pauseOpen.Bool ? "open" : "shut"));
                }
            }

            // The death screen's class row is read from the runner's component; no component means
            // hidden.
            Node deathRow = step.Field("death_row");
            if (deathRow != null && deathRow.IsBool)
            {
                DeathClassMenu row = _runner.GetComponent<DeathClassMenu>();
                bool shownRow = row != null && row.RowVisible;
                if (shownRow != deathRow.Bool)
                {
                    return Miss(out unmet, "the death screen's class row is " + (shownRow ? "showing" : "hidden")
                        + ", expected " + (deathRow.Bool ? "showing" : "hidden"));
                }
            }

            // A class is matched by index, after a name has been turned into one; "none" is
            // refused for the current class.
            Node classNode = step.Field("class");
            if (classNode != null)
            {
                int wanted;
                string bad = ClassIndex(classNode, cfg, false, out wanted);
                if (bad != null)
                {
                    return bad;
                }

                if (me.ClassIndex != wanted)
                {
                    return Miss(out unmet, "class is " + ClassName(cfg, me.ClassIndex)
                        + ", expected " + ClassName(cfg, wanted));
                }
            }

            // The pending class may also be -1 or "none", meaning no class was asked for next
            // spawn.
            Node pendingNode = step.Field("pending_class");
            if (pendingNode != null)
            {
                int wanted;
                string bad = ClassIndex(pendingNode, cfg, true, out wanted);
                if (bad != null)
                {
                    return bad;
                }

                if (me.PendingClassIndex != wanted)
                {
                    return Miss(out unmet, "the class asked for next spawn is "
                        + ClassName(cfg, me.PendingClassIndex) + ", expected " + ClassName(cfg, wanted));
                }
            }

            // The kill bounds read the body's own kill count, inclusive at both ends.
            Node killsMin = step.Field("kills_min");
            if (killsMin != null && killsMin.IsNumber && me.Kills < (int)killsMin.Number)
            {
                return Miss(out unmet, "kills " + me.Kills + ", expected at least " + (int)killsMin.Number);
            }

            Node killsMax = step.Field("kills_max");
            if (killsMax != null && killsMax.IsNumber && me.Kills > (int)killsMax.Number)
            {
                return Miss(out unmet, "kills " + me.Kills + ", expected at most " + (int)killsMax.Number);
            }

            // The match clock reads elapsed match time; a clock equal to clock_max passes.
            Node clockMax = step.Field("clock_max");
            if (clockMax != null && clockMax.IsNumber && sim.Match.Elapsed > (float)clockMax.Number)
            {
                return Miss(out unmet, "the match clock reads " + F2(sim.Match.Elapsed)
                    + " s, expected at most " + clockMax.Number);
            }

            // Counts targetable bots, optionally only inside "box"; a bad box name is a hard
            // error.
            Node botsNode = step.Field("bots");
            if (botsNode != null && botsNode.IsNumber)
            {
                int bots;
                string bad = CountBots(step, out bots);
                if (bad != null)
                {
                    return bad;
                }

                if (bots != (int)botsNode.Number)
                {
                    return Miss(out unmet, bots + " bots " + (step.Field("box") != null ? "in the box" : "present")
                        + ", expected " + (int)botsNode.Number);
                }
            }

            // Each of the three groups below returns either a hard error or an unmet reason;
            // either one ends the evaluation here.
            string range = KillHouseUnmet(step, sim, out unmet);
            if (range != null || unmet != null)
            {
                return range;
            }

            // The Range's own checks run only when their fields are present; otherwise the group
            // returns null for both.
            range = RangeUnmet(step, me, out unmet);
            if (range != null || unmet != null)
            {
                return range;
            }

            // The gun handling group also returns nulls when none of its fields appear in the
            // step.
            range = EdgeCaseUnmet(step, me, out unmet);
            if (range != null || unmet != null)
            {
                return range;
            }

            // A drop counts as loose when active and not one of the permanent drops.
            Node looseMax = step.Field("loose_drops_max");
            if (looseMax != null && looseMax.IsNumber)
            {
                int loose = 0;
                for (int i = 0; i < sim.Drops.Length; i++)
                {
                    // The drop is passed by reference so the permanence check reads the array
                    // element itself.
                    if (sim.Drops[i].Active && !DroppedWeapons.IsPermanent(ref sim.Drops[i]))
                    {
                        loose++;
                    }
                }

                if (loose > (int)looseMax.Number)
                {
                    return Miss(out unmet, loose + " loose guns on the floor, expected at most " + (int)looseMax.Number);
                }
            }

            // The previous step's span in sim ticks, measured by Enter; for step 0 it spans from
            // tick 0 to its entry.
            Node ticksMin = step.Field("last_step_ticks_min");
            if (ticksMin != null && ticksMin.IsNumber && _lastStepTicks < (int)ticksMin.Number)
            {
                return Miss(out unmet, "the previous step spanned " + _lastStepTicks
                    + " sim ticks, expected at least " + (int)ticksMin.Number);
            }

            Node ticksMax = step.Field("last_step_ticks_max");
            if (ticksMax != null && ticksMax.IsNumber && _lastStepTicks > (int)ticksMax.Number)
            {
                return Miss(out unmet, "the previous step spanned " + _lastStepTicks
                    + " sim ticks, expected at most " + (int)ticksMax.Number);
            }

            return null;
        }

        /// <summary>
        /// Overwritten in Start once the script passes its checks, which happens before any step
        /// can read it.
        /// </summary>
        private bool _laserAtStart = true;

        /// <summary>
        /// The kill house's conditions. "killhouse" reads the run's state, and the two time fields
        /// read the run's final time. "kh_time_matches" closes the loop the other way: the difference
        /// of the switch times must agree with the reported time by no more than two sim ticks, so a
        /// readout that drifts off the sim's own clock fails the run.
        /// </summary>
        private string KillHouseUnmet(Node step, Sim.Sim sim, out string unmet)
        {
            // Null for both results means the step asked nothing of the kill house.
            unmet = null;
            Node stateNode = step.Field("killhouse");
            Node minNode = step.Field("kh_time_min");
            Node maxNode = step.Field("kh_time_max");
            Node matchNode = step.Field("kh_time_matches");
            // A step with none of the four fields returns early, so scenes without a kill house
            // are only a failure when one is asked for.
            if (stateNode == null && minNode == null && maxNode == null && matchNode == null)
            {
                return null;
            }

            // A missing kill house is a hard error rather than a wait, since waiting cannot make
            // it appear.
            RangeKillHouse house = RangeKillHouse.Instance;
            if (house == null || house.Run == null)
            {
                return "there is no kill house in this scene (it exists only on the Range, and only when its spec is complete)";
            }

            KillHouseRun run = house.Run;
            if (stateNode != null && stateNode.IsString)
            {
                KillHouseState want;
                if (!TryParseEnum(stateNode.Text, out want))
                {
                    return "no kill house state called \"" + stateNode.Text + "\"";
                }

                if (run.State != want)
                {
                    return Miss(out unmet, "the kill house is " + run.State + " with " + run.TargetsDown
                        + " of " + run.TargetCount + " down, expected " + want);
                }
            }

            // The run's reported final time, used by both bounds and by the tick comparison.
            float s = run.FinalSeconds;
            if (minNode != null && minNode.IsNumber && s < (float)minNode.Number)
            {
                return Miss(out unmet,
                    "the kill house time reads " + F2(s) + " s, expected at least " + minNode.Number);
            }

            if (maxNode != null && maxNode.IsNumber && s > (float)maxNode.Number)
            {
                return Miss(out unmet,
                    "the kill house time reads " + F2(s) + " s, expected at most " + maxNode.Number);
            }

            // "kh_time_matches" needs both switch times from this script's own watching of the
            // kill house.
            if (matchNode != null && matchNode.IsBool && matchNode.Bool)
            {
                if (float.IsNaN(_khRunningAt) || float.IsNaN(_khFinishedAt))
                {
                    return Miss(out unmet, "this script never saw the kill house go from Running to Finished");
                }

                // The run's length on the sim clock, from the tick Running was seen to the tick
                // Finished was seen.
                float fromTicks = _khFinishedAt - _khRunningAt;
                // The tolerance is two sim ticks: at a Dt of 1/60 s it is about 0.0334 s, so 14.50
                // against 14.5167 passes.
                if (Math.Abs(fromTicks - s) > 2f * sim.Dt + 0.0001f)
                {
                    return Miss(out unmet, "the kill house time reads " + F2(s)
                        + " s and the run took " + F2(fromTicks) + " s of sim time");
                }
            }

            return null;
        }

        /// <summary>
        /// True when a round word names no round installed.
        /// </summary>
        private static bool IsNoRound(string word)
        {
            // Case-insensitive, so "none" and "NONE" both mean no round installed.
            return string.Equals(word, NoRoundWord, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Range's own conditions: the lanes readout's last kill and whether it agrees with paper,
        /// the bunker numbers the grenade field left, the timed course's run state and best store,
        /// the round installed in the scene (or None), the arena respawn marks, and the laser switch
        /// held against its stored row.
        /// </summary>
        private string RangeUnmet(Node step, CombatantState me, out string unmet)
        {
            // Each Range check runs only when its field is present and fails hard when its scene
            // object is missing.
            unmet = null;
            GameConfig cfg = _runner.Config;

            Node killPaper = step.Field("readout_paper_agrees");
            Node killClean = step.Field("readout_clean");
            Node killBooked = step.Field("readout_kill");
            // The three readout fields share one lookup; asking for any of them requires the lanes
            // readout.
            if (killBooked != null || killClean != null || killPaper != null)
            {
                RangeReadout book = RangeReadout.Instance;
                if (book == null || book.Book == null)
                {
                    return "there is no lanes readout in this scene (it exists only on the Range)";
                }

                RangeReadoutBook lanes = book.Book;
                if (killBooked != null && killBooked.IsBool && lanes.HasKill != killBooked.Bool)
                {
                    return Miss(out unmet, "the readout has " + (lanes.HasKill ? "a kill" : "no kill")
                        + " booked, expected " + (killBooked.Bool ? "one" : "none"));
                }

                // Clean and paper checks need a booked kill; before one exists they are unmet, not
                // errors.
                if ((killClean != null || killPaper != null) && !lanes.HasKill)
                {
                    return Miss(out unmet, "the readout has no kill booked yet");
                }

                RangeKill last = lanes.LastKill;
                if (killClean != null && killClean.IsBool && last.Clean != killClean.Bool)
                {
                    return Miss(out unmet, "the last kill reads " + (last.Clean ? "clean" : "PARTIAL")
                        + ", expected " + (killClean.Bool ? "clean" : "PARTIAL"));
                }

                // Only a clean kill is compared with paper; a partial one did not measure anything
                // to compare.
                if (killPaper != null && killPaper.IsBool && killPaper.Bool)
                {
                    if (!last.Clean)
                    {
                        return Miss(out unmet, "the last kill is PARTIAL, so it measured nothing to hold against paper");
                    }

                    // The gun of the last kill is found in the config; an unknown one is a hard
                    // error rather than a mismatch.
                    WeaponDef def = RangeScore.KillDef(cfg, last, null);
                    if (def == null)
                    {
                        return "the last kill names no gun the config has (" + last.Weapon + ")";
                    }

                    // The paper check replays the kill's hits from the weapon's numbers;
                    // disagreement names both hit counts.
                    RangePaperCheck check = RangeScore.Check(def, cfg, last);
                    if (!check.Agrees)
                    {
                        return Miss(out unmet, "the kill took " + last.Hits + " hits and paper says " + check.ReplayHits
                            + " (" + def.Name + ", " + F2(last.Distance) + " m, " + RangeScore.MixLabel(last) + ")");
                    }
                }
            }

            // Counts the bunker readouts that are active; the field requires the grenade field
            // component on the runner.
            Node bunker = step.Field("bunker_readouts_min");
            if (bunker != null && bunker.IsNumber)
            {
                RangeGrenades field = _runner.GetComponent<RangeGrenades>();
                if (field == null || field.Book == null)
                {
                    return "there is no grenade field readout in this scene (it exists only on the Range)";
                }

                int shown = 0;
                // Only active entries count as showing.
                GrenadeReadout[] numbers = field.Book.Bunker;
                for (int i = 0; i < numbers.Length; i++)
                {
                    if (numbers[i].Active)
                    {
                        shown++;
                    }
                }

                if (shown < (int)bunker.Number)
                {
                    return Miss(out unmet, shown + " bunker numbers showing, expected at least " + (int)bunker.Number);
                }
            }

            // Either course field requires the timed course and its timer.
            Node courseState = step.Field("course");
            Node courseBest = step.Field("course_best_matches");
            if (courseState != null || courseBest != null)
            {
                RangeCourse course = RangeCourse.Instance;
                if (course == null || course.Timer == null)
                {
                    return "there is no timed course in this scene (it exists only on the Range, and only when its pads are in the spec)";
                }

                CourseRun run = course.Timer.Run;
                if (courseState != null && courseState.IsString)
                {
                    CourseRunState want;
                    if (!TryParseEnum(courseState.Text, out want))
                    {
                        return "no course run state called \"" + courseState.Text + "\"";
                    }

                    if (run.State != want)
                    {
                        return Miss(out unmet, "the course run is " + run.State + " (checkpoint "
                            + (course.Timer.CheckpointHit ? "in" : "not in") + "), expected " + want);
                    }
                }

                // The best store is only compared after a finished run.
                if (courseBest != null && courseBest.IsBool && courseBest.Bool)
                {
                    if (run.State != CourseRunState.Finished)
                    {
                        return Miss(out unmet, "the course run is " + run.State + ", not Finished");
                    }

                    // The stored best is read now and compared with what it should hold given the
                    // value read at load.
                    float best = RangeCourseTimer.BestSeconds;
                    // Example: a best of 28.00 s at load and a run of 30.20 s expect 28.00; an
                    // unset best expects 30.20.
                    float expected = ExpectedCourseBest(_courseBestAtStart, run.FinalSeconds);
                    // A best that is not positive (or NaN) fails, and so does any difference over
                    // a millisecond.
                    if (!(best > 0f) || Math.Abs(best - expected) > 0.001f)
                    {
                        return Miss(out unmet, "the stored best is " + F2(best) + " s, the run took "
                            + F2(run.FinalSeconds) + " s and the best was "
                            + (_courseBestAtStart > 0f ? F2(_courseBestAtStart) + " s" : "unset")
                            + " when the script loaded, so " + F2(expected) + " s was expected"
                            + (course.LastRunTuned ? " (on tuned numbers, which are never booked)" : ""));
                    }
                }
            }

            // "round" is either None, asking that no round be installed, or a RangeRoundState name
            // that the installed round must have.
            Node roundState = step.Field("round");
            if (roundState != null && roundState.IsString)
            {
                RangeRound round = RangeRound.Current;
                // The word for the round currently installed, used in both branches' messages.
                string have = round == null ? NoRoundWord : round.State.ToString();
                if (IsNoRound(roundState.Text))
                {
                    if (round != null)
                    {
                        return Miss(out unmet, "a round is installed (" + have + "), expected none");
                    }
                }
                else
                {
                    RangeRoundState want;
                    if (!TryParseEnum(roundState.Text, out want))
                    {
                        return "no round state called \"" + roundState.Text + "\"";
                    }

                    if (round == null || round.State != want)
                    {
                        return Miss(out unmet, "the round is " + have + (round != null
                            ? " at " + round.PlayerKills + "-" + round.BotKills : "") + ", expected " + want);
                    }
                }
            }

            // True asks for the body to be alive and standing on one of the arena's respawn marks;
            // false asks for neither.
            Node arena = step.Field("arena_respawn");
            if (arena != null && arena.IsBool)
            {
                Sim.MapLayout layout = _runner.Layout;
                if (layout == null)
                {
                    return "there is no map layout to find the arena's respawn marks in";
                }

                int marks = 0;
                float nearest = float.MaxValue;
                Sim.Marker m = default(Sim.Marker);
                // Marks are probed in order and the probe stops at the first missing index.
                for (int i = 0; i < MaxArenaRespawns; i++)
                {
                    // The marker id is built with the invariant culture, so the digits match the
                    // layout's names on any locale.
                    if (!layout.TryGetMarker("arena.respawn." + i.ToString(CultureInfo.InvariantCulture), out m))
                    {
                        break;
                    }

                    marks++;
                    nearest = Math.Min(nearest, FlatDistance(me.Position, m.Position));
                }

                if (marks == 0)
                {
                    return "this map has no arena.respawn marks";
                }

                // A dead body is never counted as on a mark, whatever its distance.
                bool onOne = me.Alive && nearest <= DefaultArriveRadius;
                if (onOne != arena.Bool)
                {
                    return Miss(out unmet, (me.Alive ? "alive" : "dead") + ", " + F2(nearest)
                        + " m from the nearest arena respawn, feet at " + Where(me.Position)
                        + ", expected " + (arena.Bool ? "on one" : "on none"));
                }
            }

            // The live laser switch must first agree with the stored setting; only then is it
            // compared with the asked value.
            Node laser = step.Field("laser");
            if (laser != null && laser.IsBool)
            {
                bool live = RangeOptics.CurrentLaserOn(_runner.Input);
                bool stored = RangeOptics.StoredLaserOn();
                // A mismatch between the live switch and the stored setting is unmet before the
                // asked value is compared.
                if (live != stored)
                {
                    return Miss(out unmet, "the live laser switch is " + OnOff(live)
                        + " and the stored row says " + OnOff(stored));
                }

                if (live != laser.Bool)
                {
                    return Miss(out unmet, "the laser is " + OnOff(live) + ", expected " + OnOff(laser.Bool));
                }
            }

            // True asks for the laser to be where it was when the script loaded; false asks for it
            // flipped.
            Node laserStart = step.Field("laser_as_started");
            if (laserStart != null && laserStart.IsBool)
            {
                bool live = RangeOptics.CurrentLaserOn(_runner.Input);
                bool stored = RangeOptics.StoredLaserOn();
                if (live != stored)
                {
                    return Miss(out unmet, "the live laser switch is " + OnOff(live)
                        + " and the stored row says " + OnOff(stored));
                }

                // Example: the laser started on and is now off, so "laser_as_started": true is
                // unmet and false passes.
                if ((live == _laserAtStart) != laserStart.Bool)
                {
                    return Miss(out unmet, "the laser is " + OnOff(live) + " and was " + OnOff(_laserAtStart)
                        + " when the script loaded, expected it " + (laserStart.Bool ? "as it started" : "flipped"));
                }
            }

            return null;
        }

        /// <summary>
        /// What the best store must read after a run over a prior value: a best already held keeps
        /// the lower of itself and the run; an unset store takes the run's own time.
        /// </summary>
        public static float ExpectedCourseBest(float bestAtStart, float runSeconds)
        {
            // A stored best that is not positive, NaN included, is treated as unset.
            if (!(bestAtStart > 0f))
            {
                return runSeconds;
            }

            // A held best only improves: a slower run leaves it as it was.
            return Math.Min(bestAtStart, runSeconds);
        }

        private static string OnOff(bool on)
        {
            // Used in the laser messages.
            return on ? "on" : "off";
        }

        /// <summary>
        /// True when a streak word names no streak: the status field's None.
        /// </summary>
        private static bool IsNoStreak(string word)
        {
            // The none word is compared case-insensitively.
            return string.Equals(word, NoStreakWord, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The word the streak status field writes when no token is held.</summary>
        public const string NoStreakWord = "None";

        /// <summary>The common prefix of a pooled fire-and-forget voice's name.</summary>
        public const string PooledVoicePrefix = "Voice ";

        /// <summary>The common prefix of a parented looping voice's name.</summary>
        public const string LoopVoicePrefix = "Loop ";

        /// <summary>
        /// The floor a looping voice's volume must pass to count as heard.
        /// </summary>
        private const float AudibleLoopVolume = 0.001f;

        /// <summary>
        /// The name the gunsmith's modal driver sets on its overlay.
        /// </summary>
        public const string GunsmithModalName = "Modal Gunsmith";

        /// <summary>
        /// The pooled fire-and-forget and looping voices under the game audio that are playing: a
        /// pooled voice counts unless it is flat and bypasses reverb zones; a looping voice counts
        /// when it is louder than the audible floor and its sound is on neither the UI nor the
        /// ambience bus.
        /// </summary>
        private static int WorldVoicesPlaying(GameAudio audio, out string playing)
        {
            // Counts voices and builds their names in one pass for the message.
            int count = 0;
            StringBuilder names = new StringBuilder();
            // Inactive children are excluded, and sources not playing are skipped below.
            AudioSource[] sources = audio.GetComponentsInChildren<AudioSource>(false);
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource source = sources[i];
                if (source == null || !source.isPlaying)
                {
                    continue;
                }

                string objectName = source.gameObject.name;
                bool heard;
                // Pooled voices are named with the pooled prefix and counted whether or not they
                // are looping.
                if (objectName.StartsWith(PooledVoicePrefix, StringComparison.Ordinal))
                {
                    // A pooled voice is world sound unless it is fully 2D and bypasses reverb
                    // zones, the pattern treated here as not of the world.
                    heard = source.spatialBlend > 0f || !source.bypassReverbZones;
                }
                else
                {
                    SoundId sound;
                    // Anything named with neither prefix is skipped, and so is a looping voice at
                    // or under the audible floor or whose name suffix is not a SoundId.
                    if (!objectName.StartsWith(LoopVoicePrefix, StringComparison.Ordinal)
                        || source.volume <= AudibleLoopVolume
                        || !TryParseEnum(objectName.Substring(LoopVoicePrefix.Length), out sound))
                    {
                        continue;
                    }

                    // A looping voice's bus comes from its sound; UI and ambience buses are not
                    // counted.
                    SoundBus bus = SoundDefs.BusOf(sound);
                    heard = bus != SoundBus.Ui && bus != SoundBus.Ambience;
                }

                if (heard)
                {
                    count++;
                    if (names.Length > 0)
                    {
                        names.Append(", ");
                    }

                    // The clip's name is preferred in the list because it names the sound; the
                    // object name is used when no clip is set.
                    names.Append(source.clip != null ? source.clip.name : objectName);
                }
            }

            // "none" stands in the message when no voices count.
            playing = count == 0 ? "none" : names.ToString();
            return count;
        }

        /// <summary>
        /// True while the gunsmith's modal driver has its overlay open, found among the modal
        /// drivers the scene carries by its name.
        /// </summary>
        private static bool GunsmithOpen()
        {
            // Only active drivers are searched; an inactive overlay cannot count as open.
            UiModalDriver[] drivers = UnityEngine.Object.FindObjectsByType<UiModalDriver>(FindObjectsInactive.Exclude);
            for (int i = 0; i < drivers.Length; i++)
            {
                UiModalDriver driver = drivers[i];
                // The gunsmith is told apart from other modals by its game object's name.
                if (driver != null && driver.Modal != null && driver.Modal.IsOpen
                    && driver.gameObject.name == GunsmithModalName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The body's gun handling conditions: aim, a cooking frag, the weapon phase, magazine, frags, tags, held streaks, world voices and the gunsmith.</summary>
        private string EdgeCaseUnmet(Node step, CombatantState me, out string unmet)
        {
            // The checks run in a fixed order and stop at the first unmet one.
            unmet = null;

            // The aim blend bounds are inclusive at both ends.
            Node adsMin = step.Field("ads_min");
            if (adsMin != null && adsMin.IsNumber && me.AdsBlend < (float)adsMin.Number)
            {
                return Miss(out unmet, "aimed " + F2(me.AdsBlend) + " of the way, expected at least " + adsMin.Number);
            }

            Node adsMax = step.Field("ads_max");
            if (adsMax != null && adsMax.IsNumber && me.AdsBlend > (float)adsMax.Number)
            {
                return Miss(out unmet, "aimed " + F2(me.AdsBlend) + " of the way, expected at most " + adsMax.Number);
            }

            // Cooking needs the body alive with a cook start of zero or more; a negative start
            // means no pin is out.
            Node cooking = step.Field("cooking");
            if (cooking != null && cooking.IsBool)
            {
                // A dead body never cooks, even if its cook start was left set.
                bool cooksNow = me.Alive && me.CookStart >= 0f;
                if (cooksNow != cooking.Bool)
                {
                    return Miss(out unmet, (cooksNow ? "a frag is cooking" : "no frag is cooking")
                        + " (alive " + me.Alive + ", pin out at " + (me.CookStart >= 0f ? F2(me.CookStart) : "never") + "), expected " + (cooking.Bool ? "one" : "none"));
                }
            }

            // An unparsable phase is a hard error; a different phase only keeps the step waiting.
            Node phaseNode = step.Field("phase");
            if (phaseNode != null && phaseNode.IsString)
            {
                WeaponPhase phase;
                if (!TryParseEnum(phaseNode.Text, out phase))
                {
                    return "no weapon phase called \"" + phaseNode.Text + "\"";
                }

                if (me.Phase != phase)
                {
                    return Miss(out unmet, "the weapon is " + me.Phase + ", expected " + phase);
                }
            }

            // The magazine ceiling is read on the gun in hand, like rounds_min.
            Node roundsMax = step.Field("rounds_max");
            if (roundsMax != null && roundsMax.IsNumber && me.Weapons[me.CurrentSlot].Rounds > (int)roundsMax.Number)
            {
                return Miss(out unmet, "magazine holds " + me.Weapons[me.CurrentSlot].Rounds
                    + ", expected at most " + (int)roundsMax.Number);
            }

            // The frag bounds read the body's lethal count, inclusive at both ends.
            Node lethalsMin = step.Field("lethals_min");
            if (lethalsMin != null && lethalsMin.IsNumber && me.Lethals < (int)lethalsMin.Number)
            {
                return Miss(out unmet, me.Lethals + " frags left, expected at least " + (int)lethalsMin.Number);
            }

            Node lethalsMax = step.Field("lethals_max");
            if (lethalsMax != null && lethalsMax.IsNumber && me.Lethals > (int)lethalsMax.Number)
            {
                return Miss(out unmet, me.Lethals + " frags left, expected at most " + (int)lethalsMax.Number);
            }

            // Tag confirms and denies only have floors here.
            Node confirmsMin = step.Field("confirms_min");
            if (confirmsMin != null && confirmsMin.IsNumber && me.Confirms < (int)confirmsMin.Number)
            {
                return Miss(out unmet, me.Confirms + " tags confirmed, expected at least " + (int)confirmsMin.Number);
            }

            Node deniesMin = step.Field("denies_min");
            if (deniesMin != null && deniesMin.IsNumber && me.Denies < (int)deniesMin.Number)
            {
                return Miss(out unmet, me.Denies + " tags denied, expected at least " + (int)deniesMin.Number);
            }

            // "None" wants no streak bits at all; any streak name wants that one held, other held
            // streaks being allowed.
            Node heldNode = step.Field("streak_held");
            if (heldNode != null && heldNode.IsString)
            {
                // The none word is checked before parsing, since it is not a streak name.
                if (IsNoStreak(heldNode.Text))
                {
                    if (me.StreaksHeld != 0)
                    {
                        return Miss(out unmet, "holds " + HeldStreaks(me) + ", expected no streak");
                    }
                }
                else
                {
                    StreakKind want;
                    if (!TryParseEnum(heldNode.Text, out want))
                    {
                        return "no streak called \"" + heldNode.Text + "\"";
                    }

                    // Holding other streaks alongside the wanted one still passes.
                    if (!Killstreaks.Holds(me, want))
                    {
                        return Miss(out unmet, "holds " + HeldStreaks(me) + ", expected " + want);
                    }
                }
            }

            // Needs the game audio; a scene without it is a hard error.
            Node voicesMax = step.Field("world_voices_max");
            if (voicesMax != null && voicesMax.IsNumber)
            {
                GameAudio audio = GameAudio.Instance;
                if (audio == null)
                {
                    return "there is no GameAudio in this scene to count voices on";
                }

                string playing;
                // The count and the list of names come from the same pass.
                int voices = WorldVoicesPlaying(audio, out playing);
                if (voices > (int)voicesMax.Number)
                {
                    return Miss(out unmet, voices + " world voices playing (" + playing + "), expected at most " + (int)voicesMax.Number);
                }
            }

            // The open state is found by searching the scene's modal drivers, not through the
            // body, so the message adds the body's state to help explain a mismatch.
            Node gunsmithOpen = step.Field("gunsmith_open");
            if (gunsmithOpen != null && gunsmithOpen.IsBool)
            {
                bool open = GunsmithOpen();
                if (open != gunsmithOpen.Bool)
                {
                    return Miss(out unmet, "the GUNSMITH is " + (open ? "open" : "shut") + ", expected "
                        + (gunsmithOpen.Bool ? "open" : "shut") + " ("
                        + (me.Alive ? "alive" : "dead") + ", slot " + (me.CurrentSlot + 1)
                        + ", feet at " + Where(me.Position) + ")");
                }
            }

            return null;
        }

        private static string HeldStreaks(CombatantState me)
        {
            // "none" for an empty mask, so the message never shows an empty list.
            if (me.StreaksHeld == 0)
            {
                return "none";
            }

            List<string> names = new List<string>(3);
            // Every streak kind is tested against the held bits; the names are joined in enum
            // order.
            foreach (StreakKind kind in Enum.GetValues(typeof(StreakKind)))
            {
                if (Killstreaks.Holds(me, kind))
                {
                    names.Add(kind.ToString());
                }
            }

            return string.Join(", ", names.ToArray());
        }

        private string CountBots(Node step, out int count)
        {
            // Both outs start empty, so a hard error leaves the count at 0.
            count = 0;
            bool boxed = false;
            Vector3 corner = default(Vector3);
            Vector3 other = default(Vector3);
            Node boxNode = step.Field("box");
            // A box is two named points; any name ResolveName knows works as a corner.
            if (boxNode != null)
            {
                // The shape is checked again here even though FieldTypeError covers it at load.
                if (!boxNode.IsArray || boxNode.Items.Count != 2 || !boxNode.Items[0].IsString || !boxNode.Items[1].IsString)
                {
                    return "\"box\" must be two point names, [corner, corner]";
                }

                string bad = ResolveName(boxNode.Items[0].Text, out corner);
                if (bad != null)
                {
                    return bad;
                }

                bad = ResolveName(boxNode.Items[1].Text, out other);
                if (bad != null)
                {
                    return bad;
                }

                boxed = true;
            }

            // Counts every targetable bot; present but untargetable ones are skipped.
            List<CombatantState> bodies = _runner.Sim.Combatants;
            for (int i = 0; i < bodies.Count; i++)
            {
                CombatantState body = bodies[i];
                // Untargetable bots are not counted even inside the box.
                if (!body.IsBot || !body.Targetable)
                {
                    continue;
                }

                // The box is in XZ only, bounds inclusive, height ignored: corners (0, 0) and (10,
                // -4) hold X in 0..10 and Z in -4..0.
                if (boxed
                    && (body.Position.X < Math.Min(corner.X, other.X)
                        || body.Position.X > Math.Max(corner.X, other.X)
                        || body.Position.Z < Math.Min(corner.Z, other.Z)
                        || body.Position.Z > Math.Max(corner.Z, other.Z)))
                {
                    continue;
                }

                count++;
            }

            return null;
        }

        /// <summary>
        /// A "class" value is a class's name or its index; "none" is only legal where -1 is legal
        /// (a body's pending request), so a typo fails as a typo instead of a mismatch.
        /// </summary>
        private static string ClassIndex(Node n, GameConfig cfg, bool allowNone, out int index)
        {
            // -1 is the default, and is legal only for the pending class when allowNone is set.
            index = -1;
            int count = cfg.Classes != null ? cfg.Classes.Length : 0;
            // A number is truncated to an index and must be within the class list; -1 is accepted
            // only as none.
            if (n.IsNumber)
            {
                index = (int)n.Number;
                // The none index is returned before the range check, which would otherwise refuse
                // it.
                if (allowNone && index == -1)
                {
                    return null;
                }

                if (index < 0 || index >= count)
                {
                    return "class index " + index + " is not in the class list (0.." + (count - 1) + ")";
                }

                return null;
            }

            // Names are matched case-insensitively against the class list; the first match wins.
            if (n.IsString)
            {
                if (allowNone && string.Equals(n.Text, "none", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // An empty or missing class list gives a count of 0, so every name and index
                // fails.
                for (int i = 0; i < count; i++)
                {
                    if (string.Equals(cfg.Classes[i].Name, n.Text, StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        return null;
                    }
                }

                return "no class called \"" + n.Text + "\"";
            }

            return "a class is a name or an index";
        }

        private static string ClassName(GameConfig cfg, int index)
        {
            // Any negative index reads "none".
            if (index < 0)
            {
                return "none";
            }

            // An index past the list reads as its number instead of a name.
            if (cfg.Classes == null || index >= cfg.Classes.Length)
            {
                return index.ToString(CultureInfo.InvariantCulture);
            }

            return cfg.Classes[index].Name;
        }

        private static string Miss(out string unmet, string text)
        {
            // Returning null lets "return Miss(...)" end a check with no hard error while still
            // reporting what was unmet.
            unmet = text;
            return null;
        }

        /// <summary>Hand the driven state to whichever drive the input source has.</summary>
        private void Drive()
        {
            // The scripted delegate gets the whole driven state, movement and one-frame presses
            // included.
            if (_scripted != null)
            {
                _scripted(_moveX, _moveZ, _held, _pressThisFrame);
            }
            else if (_runner.Input != null)
            {
                // The fallback carries only the held buttons: movement axes and one-frame presses
                // do not reach the body without the scripted method.
                _runner.Input.ForcedHeld = _held;
            }
        }

        /// <summary>
        /// Counts start at the step's own boundary: an "until" waits for events that land inside
        /// the step that asked for them.
        /// </summary>
        private void MarkEvents(Node step)
        {
            // A step without a usable event leaves the marks at the zero Enter set.
            Node eventNode = step.Field("event");
            if (eventNode == null || !eventNode.IsString)
            {
                return;
            }

            int kind;
            if (EventKind(eventNode.Text, out kind) != null)
            {
                return;
            }

            // All three owners are marked, since "by" is read only when the counts are compared.
            _markAny = _countAny[kind];
            _markMine = _countMine[kind];
            _markAtMe = _countAtMe[kind];
        }

        private int EventsSinceMark(Node step, int kind)
        {
            // "by" defaults to "me", the body the steps drive.
            string by = Text(step, "by", "me");
            if (by == "any")
            {
                return _countAny[kind] - _markAny;
            }

            if (by == "at_me")
            {
                return _countAtMe[kind] - _markAtMe;
            }

            // Example: 3 events of the kind by the body when the step began and 5 now give 2 since
            // the mark.
            return _countMine[kind] - _markMine;
        }

        /// <summary>
        /// The running total of an event kind across the whole match, in the flavour the step's
        /// "by" names: the window an asserted step's at_least floor and at_most roof read.
        /// </summary>
        private int EventsTotal(Node step, int kind)
        {
            // Totals read from the same counters without subtracting a mark.
            string by = Text(step, "by", "me");
            if (by == "any")
            {
                return _countAny[kind];
            }

            if (by == "at_me")
            {
                return _countAtMe[kind];
            }

            return _countMine[kind];
        }

        private static string EventKind(string name, out int kind)
        {
            // A bad name leaves kind at 0; callers use it only when the result is null.
            kind = 0;
            SimEventKind enumKind;
            if (!TryParseEnum(name, out enumKind))
            {
                return "no sim event called \"" + name + "\"";
            }

            kind = (int)enumKind;
            return null;
        }

        /// <summary>
        /// Case-insensitive Enum.Parse, the one spot a name becomes a typed value: every
        /// weapon id, kill house state, button name and event kind a script may say goes
        /// through here, so widening one of those enums is the whole change the language
        /// needs to reach it.
        /// </summary>
        private static bool TryParseEnum<T>(string name, out T value) where T : struct
        {
            // Only declared names are accepted; unlike Enum.Parse, a numeric string such as "3"
            // never matches, and the match ignores case.
            foreach (string candidate in Enum.GetNames(typeof(T)))
            {
                if (string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))
                {
                    // The declared name is passed to Enum.Parse, so the parse itself cannot fail
                    // after a match.
                    value = (T)Enum.Parse(typeof(T), candidate);
                    return true;
                }
            }

            value = default(T);
            return false;
        }

        /// <summary>Planar distance between two points: height differences cost nothing.</summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            // Height is ignored; the walk, the "at" check and route progress all measure this way.
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static string F2(float v)
        {
            // Two decimals, invariant culture, for every number in the transcript.
            return v.ToString("F2", CultureInfo.InvariantCulture);
        }

        private static string Where(Vector3 p)
        {
            // Feet are printed with all three coordinates, even where only the flat distance
            // mattered.
            return "(" + F2(p.X) + ", " + F2(p.Y) + ", " + F2(p.Z) + ")";
        }

        /// <summary>A button list to its mask: an absent list is no buttons, a bad name is the error.</summary>
        private string ButtonMask(Node step, string key, out Buttons mask)
        {
            // An absent field gives an empty mask and no error.
            mask = Buttons.None;
            Node node = step.Field(key);
            // A missing list is not an error here: a "hold" with no buttons releases everything.
            if (node == null)
            {
                return null;
            }

            if (!node.IsArray)
            {
                return "\"" + key + "\" must be a list of button names";
            }

            for (int i = 0; i < node.Items.Count; i++)
            {
                if (!node.Items[i].IsString)
                {
                    return "\"" + key + "\" must hold button names";
                }

                Buttons button;
                if (!TryParseEnum(node.Items[i].Text, out button))
                {
                    return "no button called \"" + node.Items[i].Text + "\"";
                }

                // Listed buttons are ORed, so repeats are harmless.
                mask |= button;
            }

            return null;
        }

        /// <summary>A step's "at" (a point name) or its "x" and "z" (numbers, "y" beside them).</summary>
        private string ResolvePoint(Node step, out Vector3 point)
        {
            // A non-string "at" is not used; the x and z pair is tried instead.
            point = default(Vector3);
            Node at = step.Field("at");
            // A string "at" decides the point even when x and z are also present.
            if (at != null && at.IsString)
            {
                return ResolveName(at.Text, out point);
            }

            // Both x and z must be numbers; y defaults to 0.
            Node x = step.Field("x");
            Node z = step.Field("z");
            if (x != null && x.IsNumber && z != null && z.IsNumber)
            {
                point = new Vector3((float)x.Number, Number(step, "y", 0f), (float)z.Number);
                return null;
            }

            return "this step needs an \"at\" point or x and z";
        }

        private bool TryPointYaw(Node step, out float yaw)
        {
            // False means the caller keeps its own yaw.
            yaw = 0f;
            Node at = step.Field("at");
            if (at == null || !at.IsString)
            {
                return false;
            }

            NamedPoint registered;
            // A registered point of this scene decides on its own: a point registered without a
            // yaw returns false without consulting the layout.
            if (Points.TryGetValue(at.Text, out registered)
                && registered.Scene == SceneManager.GetActiveScene().name)
            {
                yaw = registered.Yaw;
                return registered.HasYaw;
            }

            Marker layoutMarker = default(Marker);
            // A layout marker always carries a yaw, so finding one returns true.
            if (_runner.Layout != null && _runner.Layout.TryGetMarker(at.Text, out layoutMarker))
            {
                yaw = layoutMarker.YawDeg;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A point's feet, whatever its name is: one the script registered, a map layout marker, a
        /// spawn, a bot, the "nearest" other targetable body, "me", or an "x,z" literal.
        /// </summary>
        private string ResolveName(string name, out Vector3 point)
        {
            // The names are tried in a fixed order: registered point of this scene, layout marker,
            // "me", spawnN, botN, "nearest", then an "x,z" or "x,y,z" literal. A registered point
            // or marker can therefore shadow the special words.
            point = default(Vector3);
            if (string.IsNullOrEmpty(name))
            {
                return "an empty point name";
            }

            // A point registered in another scene is skipped, even when its name matches.
            NamedPoint registered;
            if (Points.TryGetValue(name, out registered)
                && registered.Scene == SceneManager.GetActiveScene().name)
            {
                point = registered.Feet;
                return null;
            }

            // Layout markers are resolved by the layout itself, with whatever case rules it uses.
            Marker layoutMarker = default(Marker);
            if (_runner.Layout != null && _runner.Layout.TryGetMarker(name, out layoutMarker))
            {
                point = layoutMarker.Position;
                return null;
            }

            CombatantState me = _runner.LocalPlayer;

            // "me" is the body's feet right now.
            if (string.Equals(name, "me", StringComparison.OrdinalIgnoreCase))
            {
                if (me == null)
                {
                    return "no local body to resolve \"me\"";
                }

                point = me.Position;
                return null;
            }

            int index;
            // "spawnN" is zero-based over the sim map's spawn list; an index out of range fails
            // with the spawn count.
            if (name.StartsWith("spawn", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(name.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
            {
                IReadOnlyList<SpawnPoint> spawns = _runner.Sim.Map.Spawns;
                if (index < 0 || index >= spawns.Count)
                {
                    return "this map has " + spawns.Count + " spawns, so there is no " + name;
                }

                point = spawns[index].Position;
                return null;
            }

            int bot;
            // "botN" counts present bots in combatant order, zero-based, the same rule Combatant
            // uses.
            if (name.StartsWith("bot", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(name.Substring(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out bot))
            {
                int seen = 0;
                List<CombatantState> cs = _runner.Sim.Combatants;
                for (int i = 0; i < cs.Count; i++)
                {
                    if (cs[i].IsBot && cs[i].Present)
                    {
                        if (seen == bot)
                        {
                            point = cs[i].Position;
                            return null;
                        }

                        seen++;
                    }
                }

                return "there is no bot " + bot + " in this match";
            }

            // "nearest" is the closest other targetable body by flat distance; ties keep the first
            // found.
            if (string.Equals(name, "nearest", StringComparison.OrdinalIgnoreCase))
            {
                if (me == null)
                {
                    return "no local body to measure \"nearest\" from";
                }

                // The search starts at infinity, so any targetable body found replaces it.
                float best = float.MaxValue;
                bool found = false;
                List<CombatantState> cs = _runner.Sim.Combatants;
                for (int i = 0; i < cs.Count; i++)
                {
                    // The body itself and untargetable bodies are skipped.
                    if (cs[i].Id == me.Id || !cs[i].Targetable)
                    {
                        continue;
                    }

                    float distance = FlatDistance(me.Position, cs[i].Position);
                    if (distance < best)
                    {
                        best = distance;
                        point = cs[i].Position;
                        found = true;
                    }
                }

                if (!found)
                {
                    return "nobody else is alive to be \"nearest\"";
                }

                return null;
            }

            // A literal is two or three numbers: "4.5,-2" gives (4.5, 0, -2) and "1,2,3" gives (1,
            // 2, 3).
            string[] coords = name.Split(',');
            if (coords.Length == 2 || coords.Length == 3)
            {
                float x;
                float y = 0f;
                float z;
                bool parsed = float.TryParse(coords[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x);
                // The last number is z in both forms, and the middle one is y only in the
                // three-number form.
                parsed &= float.TryParse(coords[coords.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
                if (coords.Length == 3)
                {
                    parsed &= float.TryParse(coords[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
                }

                if (parsed)
                {
                    point = new Vector3(x, y, z);
                    return null;
                }
            }

            return "nothing in this scene is called \"" + name + "\": not a registered point ("
                + string.Join(",", RegisteredPointNames().ToArray()) + "), not a marker of the "
                + _runner.MapName + " layout, and not me / spawnN / botN / nearest / x,z";
        }

        private static float Number(Node step, string key, float fallback)
        {
            // A missing field or one that is not a number gives the fallback.
            Node node = step.Field(key);
            return node != null && node.IsNumber ? (float)node.Number : fallback;
        }

        private static bool Bool(Node step, string key, bool fallback)
        {
            // A missing field or one that is not a bool gives the fallback.
            Node node = step.Field(key);
            return node != null && node.IsBool ? node.Bool : fallback;
        }

        /// <summary>A string field, lower-cased so the rest of the step may match case-insensitively.</summary>
        private static string Text(Node step, string key, string fallback)
        {
            // Lower-casing lets callers compare against lower-case words; callers that need the
            // original case read the node directly.
            Node node = step.Field(key);
            return node != null && node.IsString ? node.Text.ToLowerInvariant() : fallback;
        }

        private void Line(string text)
        {
            // Every line goes both to the transcript and to the Unity console with the game's log
            // prefix.
            _log.AppendLine(text);
            Debug.Log("[Solrivio] script: " + text);
        }

        private void Pass()
        {
            // Only the first outcome counts; a later Pass or Fail is ignored once the script has
            // finished.
            if (_finished)
            {
                return;
            }

            Line("script end ok name=" + _name + " steps=" + _steps.Count
                + " seconds=" + _elapsed.ToString("F1", CultureInfo.InvariantCulture));
            Close(0);
        }

        private void Fail(int step, string reason)
        {
            if (_finished)
            {
                return;
            }

            // Step -1 marks a failure before any step ran, shown with kind "none".
            Line("script fail step " + step + " name=" + _name
                + " kind=" + (step >= 0 && step < _steps.Count ? KindOf(_steps[step]) : "none")
                + " seconds=" + _elapsed.ToString("F1", CultureInfo.InvariantCulture)
                + " reason=" + reason);
            Close(1);
        }

        private void Close(int code)
        {
            // Set first, so Update, OnGUI, TryGetLook and BlocksPause all stop treating the script
            // as running.
            _finished = true;
            if (_runner != null)
            {
                _runner.OnTick -= OnTick;
            }

            // A held key left open at the quit would leave the keyboard device holding a
            // key nothing ever releases: the same cleanup a released hold does.
            if (_keyHolding && Keyboard.current != null)
            {
                InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState());
            }

            try
            {
                // The log is named after the source's file stem, sanitized: "bench/qa/ADS
                // Charge.json" gives "adscharge".
                string stem = Sanitize(Path.GetFileNameWithoutExtension(_source ?? ""));
                // A shorthand "script", or a stem that sanitizes to nothing, is replaced by the
                // script's own name so logs do not overwrite each other.
                if (stem == "script")
                {
                    stem = Sanitize(_name);
                }

                // Without a folder from Start there is nowhere to write; a write failure is only a
                // warning, since the quit must still happen.
                if (_dir != null)
                {
                    File.WriteAllText(Path.Combine(_dir, stem + ".log"), _log.ToString());
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Solrivio] script: could not write the log: " + ex.Message);
            }

            // Disabling stops Update and OnGUI in case the quit does not end the process at once.
            enabled = false;
            // The exit code is 0 for a pass and 1 for a failure, for a harness to read.
            Application.Quit(code);
        }

        private static string Sanitize(string name)
        {
            // An empty or null name gives the "script" stem.
            if (string.IsNullOrEmpty(name))
            {
                return "script";
            }

            StringBuilder sb = new StringBuilder(name.Length);
            // Letters and digits are kept lower-cased, "-" and "_" kept as they are, everything
            // else dropped, up to 48 characters: "Ads Charge #2" gives "adscharge2".
            for (int i = 0; i < name.Length && sb.Length < 48; i++)
            {
                char c = name[i];
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
                else if (c == '-' || c == '_')
                {
                    sb.Append(c);
                }
            }

            return sb.Length > 0 ? sb.ToString() : "script";
        }

        #region Script file

        /// <summary>Scripts are JSON, read by this small parser.</summary>
        private sealed class Node
        {
            /// <summary>
            /// The parser sets exactly one of these flags on each node, with the value in the
            /// matching field.
            /// </summary>
            public bool IsObject;
            public bool IsArray;
            public bool IsString;
            public bool IsNumber;
            public bool IsBool;
            public bool IsNull;
            public string Text;
            public double Number;
            public bool Bool;
            /// <summary>
            /// Keys compare with ordinal case, so "Do" and "do" are different fields.
            /// </summary>
            public Dictionary<string, Node> Fields;
            public List<Node> Items;

            /// <summary>
            /// Null for a missing key or a node that is not an object, so callers can test any node
            /// without checking its kind first.
            /// </summary>
            public Node Field(string key)
            {
                Node value;
                return Fields != null && Fields.TryGetValue(key, out value) ? value : null;
            }

            public static Node Parse(string text, out string error)
            {
                // Null comes back with an error message instead of an exception for every format
                // problem.
                error = null;
                if (string.IsNullOrEmpty(text))
                {
                    error = "the file is empty";
                    return null;
                }

                // The cursor is shared by reference through every parse routine.
                int at = 0;
                try
                {
                    // One value is parsed, then only whitespace and comments may follow.
                    Node value = ParseValue(text, ref at);
                    SkipSpace(text, ref at);
                    // Anything left over, such as a second object, is an error naming where it
                    // starts.
                    if (at < text.Length)
                    {
                        throw new FormatException("trailing text at character " + at);
                    }

                    return value;
                }
                catch (FormatException ex)
                {
                    error = ex.Message;
                    return null;
                }
            }

            private static void SkipSpace(string s, ref int at)
            {
                // Whitespace, the byte order mark and "//" line comments are skipped, so script
                // files may carry comments.
                while (at < s.Length)
                {
                    char c = s[at];
                    if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\uFEFF')
                    {
                        at++;
                    }
                    else if (c == '/' && at + 1 < s.Length && s[at + 1] == '/')
                    {
                        // A line comment runs to the newline, which the next pass skips as
                        // whitespace.
                        while (at < s.Length && s[at] != '\n')
                        {
                            at++;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }

            private static Node ParseValue(string s, ref int at)
            {
                // Leading whitespace and comments are skipped before the value's first character.
                SkipSpace(s, ref at);
                if (at >= s.Length)
                {
                    throw new FormatException("the script ends where a value was expected");
                }

                char c = s[at];
                if (c == '{')
                {
                    return ParseObject(s, ref at);
                }

                if (c == '[')
                {
                    return ParseArray(s, ref at);
                }

                // Strings are the only way to write a name; keys go through the same reader.
                if (c == '"')
                {
                    return new Node { IsString = true, Text = ParseString(s, ref at) };
                }

                // The literals match by prefix, so "trueish" reads true and then fails where a
                // comma or closing bracket was expected.
                if (Match(s, ref at, "true"))
                {
                    return new Node { IsBool = true, Bool = true };
                }

                if (Match(s, ref at, "false"))
                {
                    return new Node { IsBool = true, Bool = false };
                }

                if (Match(s, ref at, "null"))
                {
                    return new Node { IsNull = true };
                }

                // Anything else is tried as a number; a bare word ends up as a number error at its
                // start.
                return new Node { IsNumber = true, Number = ParseNumber(s, ref at) };
            }

            private static bool Match(string s, ref int at, string word)
            {
                // A literal running past the end of the text does not match.
                if (at + word.Length > s.Length)
                {
                    return false;
                }

                // An exact ordinal comparison: "True" is not a literal.
                if (string.CompareOrdinal(s, at, word, 0, word.Length) != 0)
                {
                    return false;
                }

                at += word.Length;
                return true;
            }

            private static Node ParseObject(string s, ref int at)
            {
                // The object is created before its first key so an empty object returns at once.
                Node node = new Node { IsObject = true, Fields = new Dictionary<string, Node>(StringComparer.Ordinal) };
                // Steps over the opening brace.
                at++;
                SkipSpace(s, ref at);
                if (at < s.Length && s[at] == '}')
                {
                    at++;
                    return node;
                }

                while (true)
                {
                    SkipSpace(s, ref at);
                    if (at >= s.Length || s[at] != '"')
                    {
                        throw new FormatException("a key was expected at character " + at);
                    }

                    string key = ParseString(s, ref at);
                    SkipSpace(s, ref at);
                    if (at >= s.Length || s[at] != ':')
                    {
                        throw new FormatException("a colon was expected at character " + at);
                    }

                    at++;
                    // A repeated key is an error rather than a silent overwrite, so a step cannot
                    // say two different things.
                    if (node.Fields.ContainsKey(key))
                    {
                        throw new FormatException("the key \"" + key + "\" appears twice in one object, at character " + at);
                    }

                    node.Fields[key] = ParseValue(s, ref at);
                    SkipSpace(s, ref at);
                    if (at >= s.Length)
                    {
                        throw new FormatException("the object at the end of the file was never closed");
                    }

                    // After each value comes a comma or the closing brace; a trailing comma then
                    // fails at the missing key.
                    if (s[at] == ',')
                    {
                        at++;
                        continue;
                    }

                    if (s[at] == '}')
                    {
                        at++;
                        return node;
                    }

                    throw new FormatException("a comma or a closing brace was expected at character " + at);
                }
            }

            private static Node ParseArray(string s, ref int at)
            {
                // An empty list is returned at once, the form a bare kit uses.
                Node node = new Node { IsArray = true, Items = new List<Node>() };
                at++;
                SkipSpace(s, ref at);
                if (at < s.Length && s[at] == ']')
                {
                    at++;
                    return node;
                }

                while (true)
                {
                    node.Items.Add(ParseValue(s, ref at));
                    SkipSpace(s, ref at);
                    if (at >= s.Length)
                    {
                        throw new FormatException("the list at the end of the file was never closed");
                    }

                    if (s[at] == ',')
                    {
                        at++;
                        continue;
                    }

                    if (s[at] == ']')
                    {
                        at++;
                        return node;
                    }

                    throw new FormatException("a comma or a closing bracket was expected at character " + at);
                }
            }

            private static string ParseString(string s, ref int at)
            {
                // Steps over the opening quote; the closing quote ends the string.
                at++;
                StringBuilder sb = new StringBuilder();
                while (at < s.Length)
                {
                    // The cursor moves past each character as it is read.
                    char c = s[at++];
                    if (c == '"')
                    {
                        return sb.ToString();
                    }

                    if (c != '\\')
                    {
                        sb.Append(c);
                        continue;
                    }

                    // A backslash at the very end stops the loop, which then reports an unclosed
                    // string.
                    if (at >= s.Length)
                    {
                        break;
                    }

                    // The usual JSON escapes are turned into their characters.
                    char e = s[at++];
                    if (e == 'n') sb.Append('\n');
                    else if (e == 't') sb.Append('\t');
                    else if (e == 'r') sb.Append('\r');
                    else if (e == 'b') sb.Append('\b');
                    else if (e == 'f') sb.Append('\f');
                    else if (e == 'u')
                    {
                        if (at + 4 > s.Length)
                        {
                            throw new FormatException("a short \\u escape at character " + at);
                        }

                        // The four characters are read as hex; non-hex digits raise a
                        // FormatException, which Parse reports.
                        sb.Append((char)Convert.ToInt32(s.Substring(at, 4), 16));
                        at += 4;
                    }
                    else
                    {
                        // Any other escaped character is kept as it is, which covers \", \\ and
                        // \/.
                        sb.Append(e);
                    }
                }

                // Running out of text inside a string ends here.
                throw new FormatException("a string was never closed");
            }

            private static double ParseNumber(string s, ref int at)
            {
                // The scan takes every digit, sign, dot and exponent letter, then lets
                // double.TryParse judge the whole run.
                int start = at;
                while (at < s.Length)
                {
                    char c = s[at];
                    // The first other character ends the number; "1.5e2," stops at the comma and
                    // reads 150.
                    if (!char.IsDigit(c) && c != '-' && c != '+' && c != '.' && c != 'e' && c != 'E')
                    {
                        break;
                    }

                    at++;
                }

                double value;
                // An empty run or a malformed one, such as "1-2", fails with the position where
                // the number began.
                if (at > start && double.TryParse(s.Substring(start, at - start), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value))
                {
                    return value;
                }

                throw new FormatException("a number was expected at character " + start);
            }
        }

        #endregion
    }
}
