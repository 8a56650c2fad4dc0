/*
 * Drives an automated HUD photo run from the command line. HudPoseArgs.Parse reads the flags.
 * Register, at startup, either refuses the run or attaches a HudPoseRunner to each GameRunner as
 * it is created. The runner steps through a stage machine in Update: it waits for the match clock
 * and a warm-up, lets the view settle and freezes the world, then for each planned pose resizes
 * the window if needed, stages the pose through HudPoseRunCore, captures a PNG at end of frame and
 * moves on. HudPose and its row structs hold a pose's HUD state as plain values, and HudPreviews
 * finds the scene's IHudPreview pieces in a stable order; Finish and OnDestroy give back the
 * pause, cursor, HUD bounds and pause menu the run took over.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    // One streak pair, as the pose reads it.
    public struct HudPoseStreak
    {
        public StreakTileState State; public float Fraction;

        public HudPoseStreak(StreakTileState state, float fraction)
        { State = state; Fraction = fraction; }
    }

    // One kill-feed row, as the pose reads it. Shown == false is an empty row.
    public struct HudPoseFeedRow
    {
        public bool Shown; public string Killer; public int KillerTeam;
        public string Victim; public int VictimTeam;
        public WeaponId Weapon; public bool Headshot;
        public bool YouKilled; public bool YouDied; public float AgeSeconds;

        /// <summary>
        /// Returns a new value on every read, so a row copied from it can be edited without
        /// touching others; the -1 teams and empty names go with Shown being false.
        /// </summary>
        public static HudPoseFeedRow Empty
        {
            get { return new HudPoseFeedRow { Shown = false, Killer = "", KillerTeam = -1,
                Victim = "", VictimTeam = -1, Weapon = WeaponId.Ak47, Headshot = false,
                YouKilled = false, YouDied = false, AgeSeconds = 0f }; }
        }

        /// <summary>
        /// Starts from Empty and then sets every field, so the result is always Shown. A null
        /// killer or victim name becomes an empty string, so a row built here never carries a null
        /// name.
        /// </summary>
        public static HudPoseFeedRow Kill(string killer, int killerTeam, string victim, int victimTeam,
            WeaponId weapon, bool headshot, bool youKilled, bool youDied, float ageSeconds)
        {
            HudPoseFeedRow row = Empty;
            row.Shown = true;
            row.Killer = killer ?? "";
            row.KillerTeam = killerTeam;
            row.Victim = victim ?? "";
            row.VictimTeam = victimTeam;
            row.Weapon = weapon;
            row.Headshot = headshot;
            row.YouKilled = youKilled;
            row.YouDied = youDied;
            row.AgeSeconds = ageSeconds;
            return row;
        }
    }

    // The on-death card, as the poses fill it.
    public struct HudPoseDeathCard
    {
        public bool Shown;
        public string Killer; public int KillerTeam; public WeaponId Weapon;
        public float KillerHealth, KillerMaxHealth;
        public string Facts;
        public float RespawnSeconds;

        /// <summary>
        /// KillerMaxHealth is 100 rather than 0, so the ratio of the two health fields is defined
        /// (100/100 = 1) even on the hidden card.
        /// </summary>
        public static HudPoseDeathCard None
        {
            get { return new HudPoseDeathCard { Shown = false, Killer = "", KillerTeam = -1,
                Weapon = WeaponId.Ak47, KillerHealth = 100f, KillerMaxHealth = 100f,
                Facts = "", RespawnSeconds = 0f }; }
        }
    }

    // What this pose looks like: a plain value, not a reference into the sim.
    // Rest is the first frame of a round: full health, the whole match time,
    // not mid-intro and nothing on the death screen.
    public struct HudPose
    {
        public const float Off = -1f;        // a sentinel below zero for fractions, lifetimes, clocks
        public const int NoMedal = -1;
        public const float SettledSeconds = 10f;
        public const int IntroFight = -1;
        /// <summary>
        /// FeedRows and MedalSlots match the four Feed fields and the three Medal fields; FeedRow
        /// and Medal accept indexes 0 to FeedRows-1 and 0 to MedalSlots-1.
        /// </summary>
        public const int FeedRows = 4;
        public const int MedalSlots = 3;

        public float Health, MaxHealth;
        public float ProtectedFor;
        public bool RegenOff, RegenActive;
        public float ChipFrom;                       // seconds since the last chip; < 0 quiet
        public float HeartbeatPhase;                 // 0..1 one cycle of the beat

        public WeaponId Weapon;
        public int Mag, MagSize, Reserve;
        public string SightLabel;
        public float ReloadFrac;                     // < 0 steady; 0 just started; 1 reloaded
        public float SwapFrac;

        public int Frags, Flashes;
        public float CookFrac;                       // < 0 no fuse in hand

        public HudPoseStreak Uav, Mortar, Airstrike;
        public int StreakPips, StreakPipsTotal;

        public MatchMode Mode;
        public int LocalTeam;                        // 0 / 1 / -1
        public int Score, LeaderScore, Limit;
        public int TeamScore0, TeamScore1;           // team modes
        public float ClockSeconds;
        public int Placement; public bool PlacementTied;

        public bool IsRange;
        public bool Hardcore;
        public int IntroStep;                        // -1 FIGHT, 0/1/2 the countdown numbers
        public int KillChainCount, KillChainTotal;
        public string KillVictim;
        public int KillVictimTeam;
        public bool KillHeadshot;

        public int Medal0, Medal1, Medal2;           // -1 empty
        public CalloutKind Callout;
        public int CalloutTier;

        public HudPoseFeedRow Feed0, Feed1, Feed2, Feed3;
        public HudPoseDeathCard DeathCard;

        public bool EnemyUav;
        public HudPoseResult Result;

        public string PickupLabel;
        public bool JoinedLate;
        public bool Deploy;

        public int UavBlips;
        public const int MaxUavBlips = 4;

        /// <summary>
        /// Maps an index to its field; any index outside 0..3 gives a hidden Empty row instead of
        /// throwing. The row is a struct copy, so edits to it reach the pose only through
        /// SetFeedRow.
        /// </summary>
        public HudPoseFeedRow FeedRow(int i)
        {
            switch (i)
            {
                case 0: return Feed0;
                case 1: return Feed1;
                case 2: return Feed2;
                case 3: return Feed3;
                default: return HudPoseFeedRow.Empty;
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored silently. HudPose is a struct, so calling this on a
        /// copy, for example one read from a property, leaves the original unchanged.
        /// </summary>
        public void SetFeedRow(int i, HudPoseFeedRow row)
        {
            switch (i)
            {
                case 0: Feed0 = row; break;
                case 1: Feed1 = row; break;
                case 2: Feed2 = row; break;
                case 3: Feed3 = row; break;
            }
        }

        /// <summary>
        /// An index outside 0..2 reads as NoMedal, the same -1 that marks an empty slot.
        /// </summary>
        public int Medal(int i)
        {
            switch (i)
            {
                case 0: return Medal0;
                case 1: return Medal1;
                case 2: return Medal2;
                default: return NoMedal;
            }
        }

        /// <summary>
        /// Writes to indexes outside 0..2 are dropped.
        /// </summary>
        public void SetMedal(int i, int medal)
        {
            switch (i)
            {
                case 0: Medal0 = medal; break;
                case 1: Medal1 = medal; break;
                case 2: Medal2 = medal; break;
            }
        }

        /// <summary>
        /// Every kind other than Mortar and Airstrike reads the Uav tile.
        /// </summary>
        public HudPoseStreak Streak(StreakKind kind)
        {
            switch (kind)
            {
                case StreakKind.Mortar: return Mortar;
                case StreakKind.Airstrike: return Airstrike;
                default: return Uav;
            }
        }

        /// <summary>
        /// Mirrors Streak: every kind other than Mortar and Airstrike writes Uav, so reading back a
        /// tile just set always finds it.
        /// </summary>
        public void SetStreak(StreakKind kind, HudPoseStreak tile)
        {
            switch (kind)
            {
                case StreakKind.Mortar: Mortar = tile; break;
                case StreakKind.Airstrike: Airstrike = tile; break;
                default: Uav = tile; break;
            }
        }

        /// <summary>
        /// Builds a new value on each read, so callers can edit the result freely. The timers and
        /// fractions (ChipFrom, ReloadFrac, SwapFrac, CookFrac) start at Off, which means idle; the
        /// clock starts at 600 seconds, that is ten minutes.
        /// </summary>
        public static HudPose Rest
        {
            get
            {
                return new HudPose
                {
                    Health = 100f, MaxHealth = 100f,
                    ProtectedFor = 0f, RegenOff = false, RegenActive = false, ChipFrom = Off,
                    HeartbeatPhase = 0f,
                    Weapon = WeaponId.Ak47, 
                    Mag = 30, MagSize = 30, Reserve = 90, SightLabel = "AK-47",
                    ReloadFrac = Off, SwapFrac = Off,
                    Frags = 2, Flashes = 2, CookFrac = Off,
                    Uav = new HudPoseStreak(StreakTileState.Locked, 0f),
                    Mortar = new HudPoseStreak(StreakTileState.Locked, 0f),
                    Airstrike = new HudPoseStreak(StreakTileState.Locked, 0f),
                    StreakPips = 0, StreakPipsTotal = 7,
                    Mode = MatchMode.FreeForAll, LocalTeam = -1, Score = 0, LeaderScore = 0, Limit = 30,
                    TeamScore0 = 0, TeamScore1 = 0, ClockSeconds = 600f,
                    Placement = 1, PlacementTied = false,
                    IsRange = false, Hardcore = false, IntroStep = 0,
                    KillChainCount = 0, KillChainTotal = 0, KillVictim = "", KillVictimTeam = -1, KillHeadshot = false,
                    Medal0 = NoMedal, Medal1 = NoMedal, Medal2 = NoMedal,
                    Callout = CalloutKind.None, CalloutTier = 0,
                    Feed0 = HudPoseFeedRow.Empty, Feed1 = HudPoseFeedRow.Empty,
                    Feed2 = HudPoseFeedRow.Empty, Feed3 = HudPoseFeedRow.Empty,
                    DeathCard = HudPoseDeathCard.None,
                    EnemyUav = false, Result = HudPoseResult.None,
                    PickupLabel = "", JoinedLate = false, Deploy = false,
                    UavBlips = 0,
                };
            }
        }

        // The fields whose value in Rest is their type's default.
        public static readonly string[] FieldsZeroAtRest = new string[]
        {
            "ProtectedFor", "RegenOff", "RegenActive", "HeartbeatPhase", "Weapon",
            "Uav", "Mortar", "Airstrike", "StreakPips",
            "Mode", "Score", "LeaderScore", "TeamScore0", "TeamScore1", "PlacementTied", "IsRange", "Hardcore",
            "IntroStep", "KillChainCount", "KillChainTotal", "KillHeadshot",
            "Callout", "CalloutTier", "EnemyUav", "Result", "JoinedLate", "Deploy", "UavBlips",
        };
    }

    public static class HudPreviews
    {
        /// <summary>
        /// Changed only through Hold and Release. HudPoseRunner.OnDestroy calls Release, and
        /// ResetStatics clears the flag at subsystem registration.
        /// </summary>
        public static bool Holding { get; private set; }

        public static void Hold() { Holding = true; }
        public static void Release() { Holding = false; }

        // Filled into the caller's list, sorted by PreviewKey and then by
        // object name.
        public static int Collect(List<IHudPreview> into)
        {
            // A null list gives 0 and nothing else happens. Otherwise the list is cleared first,
            // so its old contents never survive a call.
            if (into == null) return 0;
            into.Clear();
            // Inactive objects are included, so a HUD piece on a disabled object is still found.
            MonoBehaviour[] all = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(
                UnityEngine.FindObjectsInactive.Include);
            for (int i = 0; i < all.Length; i++)
            {
                // The interface is tested on each MonoBehaviour, so one object with several
                // implementing components contributes each of them.
                IHudPreview p = all[i] as IHudPreview;
                if (p != null) into.Add(p);
            }
            // Sorting through Compare makes the order independent of the order the scene search
            // returns, so every run lists and picks the pieces the same way.
            into.Sort((a, b) => Compare(a, b));
            return into.Count;
        }

        // By key, case-insensitive.
        public static IHudPreview Find(List<IHudPreview> pieces, string key)
        {
            // A null list or an empty key finds nothing. Only the first match counts; in a list
            // filled by Collect, that is the piece whose object name sorts lowest among equal
            // keys.
            if (pieces == null || string.IsNullOrEmpty(key)) return null;
            for (int i = 0; i < pieces.Count; i++)
            {
                IHudPreview p = pieces[i];
                if (p != null && string.Equals(p.PreviewKey, key,
                    StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            return null;
        }

        // Every type in the assembly that implements the contract, by
        // reflection, sorted by full name.
        public static List<Type> ImplementingTypes(System.Reflection.Assembly assembly = null)
        {
            // With no argument, searches the assembly that declares IHudPreview.
            System.Reflection.Assembly a = assembly ?? typeof(IHudPreview).Assembly;
            List<Type> into = new List<Type>();
            Type[] all;
            // When some types fail to load, GetTypes throws ReflectionTypeLoadException. Its Types
            // array still holds the types that did load, with null in place of each one that did
            // not, which is why nulls are skipped below.
            try { all = a.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { all = e.Types; }
            for (int i = 0; i < all.Length; i++)
            {
                Type t = all[i];
                if (t == null) continue;
                // Only concrete classes and structs count, since abstract classes and interfaces
                // cannot be instantiated.
                if (t.IsAbstract || t.IsInterface) continue;
                if (!typeof(IHudPreview).IsAssignableFrom(t)) continue;
                into.Add(t);
            }
            // An ordinal compare of full names gives the same order on every machine and culture.
            into.Sort((x, y) => string.CompareOrdinal(x.FullName, y.FullName));
            return into;
        }

        /// <summary>
        /// Keys compare ignoring case, as in Find, and ties fall back to an ordinal compare of
        /// GameObject names. A piece that is not a Component gets an empty name, so it sorts before
        /// named pieces with the same key. Example: keys 'Feed' and 'feed' tie, and objects 'B' and
        /// 'a' then order 'B' first, because ordinal comparison puts uppercase letters before
        /// lowercase ones.
        /// </summary>
        private static int Compare(IHudPreview a, IHudPreview b)
        {
            int c = string.Compare(a.PreviewKey, b.PreviewKey, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            Component ca = a as Component, cb = b as Component;
            string na = ca != null ? ca.gameObject.name : "";
            string nb = cb != null ? cb.gameObject.name : "";
            return string.CompareOrdinal(na, nb);
        }

        /// <summary>
        /// Runs at subsystem registration, before scenes load, so Holding starts false in each play
        /// session even when statics survive between sessions in the editor.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { Holding = false; }
    }

    // Photographs the HUD: it puts the match in one pose at a time and keeps
    // the screenshots.
    //
    // --hudpose NAMES --hudposes-out DIR [--res WxH|1080p|1440p|4k] [--touch]
    //              [--quality T] [--hudposes-file PATH]
    //
    // NAMES is a comma list of names and 1-based index ranges ("2-5"), or
    // "all" for the whole table.
    public sealed class HudPoseRunner : MonoBehaviour, GameRunner.ILookOverride
    {
        /// <summary>
        /// Parse compares these flags exactly, case included. Finish quits with ExitIncomplete when
        /// SetUp never created the core.
        /// </summary>
        public const string Flag = "--hudpose";
        public const string OutFlag = "--hudposes-out";
        public const string FileFlag = "--hudposes-file";
        public const string ResFlag = "--res";
        public const string TouchFlag = "--touch";
        public const string QualityFlag = "--quality";
        public const string LogName = "hudposes.log";
        public const int ExitOk = 0;
        public const int ExitBadArgs = 2;
        public const int ExitIncomplete = 3;

        public HudPoseRunner() : base() { }

        /// <summary>
        /// Update moves through these in order. Waiting lasts until the warm-up ends and Leveling
        /// until the frame settles; then each pose goes through Next, an optional Resizing,
        /// Settling and Capturing, back to Next, and the run reaches Finished when the poses run
        /// out. Capturing has no case in Update, so nothing advances while the capture coroutine
        /// runs.
        /// </summary>
        private enum Stage { Waiting, Leveling, Next, Resizing, Settling, Capturing, Finished }

        /// <summary>
        /// Set by the Register handler right after AddComponent; Start disables the runner if it is
        /// still null or carries an error.
        /// </summary>
        private HudPosePlan _plan;

        // Without a HUD-pose argument no runner is created.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            HudPosePlan plan = HudPosePlan.Prepare(Environment.GetCommandLineArgs(), Application.dataPath);
            if (plan == null) return;              // no HUD-pose argument: inert
            // A plan with an error never subscribes; Refuse logs it and quits instead.
            if (plan.Error != null) { Refuse(plan); return; }
            GameRunner.OnRunnerCreated += r =>
            {
                // Skips a null runner and a runner that already has a HudPoseRunner, so a repeated
                // event never attaches two photographers.
                if (r == null || r.GetComponent<HudPoseRunner>() != null) return;
                HudPoseRunner added = r.gameObject.AddComponent<HudPoseRunner>();
                // The lambda captures the single plan, so every runner created in the process
                // shares the same plan instance.
                added._plan = plan;
            };
        }

        /// <summary>
        /// Logs the refusal to the Unity log. When the parsed arguments name a folder, it also
        /// creates that folder and appends the refusal to hudposes.log there; a failed write is
        /// logged, not thrown. Outside the editor the player quits with the plan's exit code, while
        /// in the editor play continues with no runner attached.
        /// </summary>
        private static void Refuse(HudPosePlan plan)
        {
            string line = "hudposes refused: " + plan.Error;
            Debug.LogError("[Solrivio] " + line);
            string dir = plan.Args != null ? plan.Args.Dir : null;
            if (!string.IsNullOrEmpty(dir))
            {
                try { Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, LogName), line + "\n"); }
                catch (Exception e) { Debug.LogError("[Solrivio] hudposes: cannot write the log: " + e.Message); }
            }
            if (!Application.isEditor) Application.Quit(plan.ExitCode);
        }

        private GameRunner _runner;
        /// <summary>
        /// Starts at -1 so the first NextPose moves to pose 0.
        /// </summary>
        private int _index = -1;
        private Stage _stage;
        private float _t;                        // seconds in the current stage
        /// <summary>
        /// Go resets this to 0 at every stage change, and Resizing times out on it. _t is never
        /// reset in this class and only gates the warm-up.
        /// </summary>
        private float _stageT;
        /// <summary>
        /// Counts the Leveling frames that pass before the settle watch starts observing.
        /// </summary>
        private int _levelFrames;
        private int _homeW, _homeH;              // the screen the run started at
        private int _targetW, _targetH;          // the pose in flight

        // The look override: the photographed player looks here instead of
        // wherever the mouse last was.
        private float _yaw, _pitch;
        /// <summary>
        /// TryGetLook reports a look only while this is true, from SetUp until Finish.
        /// </summary>
        private bool _lookOn;
        /// <summary>
        /// True only while this runner is the one that paused the game, so SetPaused never lifts a
        /// pause it did not set.
        /// </summary>
        private bool _pausedByMe;
        /// <summary>
        /// Holds the lock state found at the first LockCursor(true), so repeated locks keep the
        /// original state to restore.
        /// </summary>
        private CursorLockMode _cursorBefore;
        private bool _cursorSaved;

        /// <summary>
        /// Created in SetUp and null until then; Finish turns a null core into ExitIncomplete.
        /// </summary>
        private HudPoseRunCore _core;

        /// <summary>
        /// Reset at the end of SetUp and fed one observation per Leveling frame once the first
        /// LevelFrames frames have passed.
        /// </summary>
        private readonly PhotoSettleWatch _settle = new PhotoSettleWatch();

        /// <summary>
        /// Given to GameRunner.SetLookOverride in SetUp. The yaw and pitch out values are filled
        /// either way, but the result turns false once Finish clears _lookOn.
        /// </summary>
        public bool TryGetLook(out float yaw, out float pitch)
        {
            yaw = _yaw; pitch = _pitch;
            return _lookOn;
        }

        private static bool Web { get { return Application.platform == RuntimePlatform.WebGLPlayer; } }

        /// <summary>
        /// Each line goes both to the Unity log and to _log, which Finish appends to hudposes.log
        /// in a single write.
        /// </summary>
        private void Line(string s) { _log.AppendLine(s); Debug.Log("[Solrivio] hudposes: " + s); }

        private void Start()
        {
            _runner = GetComponent<GameRunner>();
            // With no plan, or a plan with an error, the component stays disabled, so Update never
            // runs.
            if (_plan == null || _plan.Error != null) { enabled = false; return; }
            if (Web)
            {
                // A web build has no folder to write into.
                Debug.Log("[Solrivio] hudposes: a page has nowhere to write a PNG; run the Windows player (tools/hudposes/run.py)");
                enabled = false;
                return;
            }
            HudPoseArgs a = _plan.Args;
            // The folder is created first so the deletes below and the marker have somewhere to
            // work.
            Directory.CreateDirectory(a.Dir);
            // Every pose's own file is removed before anything is shot; others
            // are never touched.
            int cleared = 0;
            for (int i = 0; i < _plan.Poses.Count; i++)
            {
                string p = Path.Combine(a.Dir, _plan.Poses[i].FileName);
                try { if (File.Exists(p)) { File.Delete(p); cleared++; } }
                catch (Exception e) { Line("warning could not clear " + p + ": " + e.Message); }
            }
            if (cleared > 0) Line("cleared " + cleared + " earlier picture(s) of this run's poses");
            PhotoRunFiles.WriteMarker(a.Dir, "hudposes", "??-*.png", "poses " + _plan.Poses.Count, _log);
            // Only an explicit --res resizes here; a width of 0 keeps the window as found.
            if (a.Width > 0) Screen.SetResolution(a.Width, a.Height, FullScreenMode.Windowed);
            // -1, meaning no --quality was given, leaves the saved quality alone.
            if (a.QualityTier >= 0) QualityTiers.Apply(a.QualityTier);
            // The start line records the settings that change what the pictures show, and warns
            // when UI motion is instant or reduced.
            Line("hudposes start " + DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture)
                + " platform " + Application.platform
                + " map " + (_runner != null ? _runner.MapName : "?")
                + " mode " + (_runner != null ? _runner.Mode : "?")
                + " poses " + _plan.Poses.Count
                + " table " + _plan.TablePath
                + " quality " + (a.QualityTier >= 0 ? QualityTiers.Names[a.QualityTier] : "saved")
                + " touch_flag " + (a.Touch ? 1 : 0)
                + " motion " + (UiMotion.Instant ? "instant (WARNING every moment pose shows its settled frame)"
                                : UiMotion.Reduced ? "reduced (WARNING moment poses show the reduced-motion frames)" : "full")
                + " prefs_namespace " + (Prefs.IsDefaultNamespace ? "default (the player's own: HUD BOUNDS is put back at the end)" : Prefs.Namespace));
        }

        private void OnDestroy()
        {
            HudPreviews.Release();
            _bounds.Restore();
            SetPaused(false);
            LockCursor(false);
            _pauseMenuHold.Release();
        }

        private void Update()
        {
            // Until the runner, its sim and the local player all exist, no time accumulates and no
            // stage advances.
            if (_runner == null || _runner.Sim == null || _runner.LocalPlayer == null) return;
            float dt = FrameClock.Delta;
            _t += dt;
            _stageT += dt;
            switch (_stage)
            {
                default: break;
                case Stage.Waiting:
                    // Waits for the match clock to start, then for WarmupSeconds (1.5 by default)
                    // of time counted since the runner became ready.
                    if (!_runner.ClockStarted || _t < HudPoseRunTuning.WarmupSeconds) break;
                    SetUp();
                    break;
                case Stage.Leveling:
                {
                    _levelFrames++;
                    // The first LevelFrames frames (4 by default) pass before the settle watch
                    // sees anything.
                    if (_levelFrames < HudPoseRunTuning.LevelFrames) break;
                    Viewmodel vm = Viewmodel.Instance;
                    // The viewmodel counts as shown only when it and its camera are active and
                    // enabled. When it is not shown, the at-rest flag passed below is false too,
                    // and the short-circuit means vm is never dereferenced.
                    bool shown = vm != null && vm.isActiveAndEnabled && _runner.ViewmodelCamera != null
                        && _runner.ViewmodelCamera.enabled && _runner.ViewmodelCamera.gameObject.activeInHierarchy;
                    _settle.Observe(shown, shown && PhotoSettle.AnimAtRest(vm.LastAnimOutput), PhotoSettle.CrosshairAlpha(), dt);
                    // Moves on once the frame settles, or after SettleCapSeconds (4 by default) of
                    // waiting even if it is still moving, so a jittery scene can delay the run but
                    // not stall it.
                    if (!_settle.Settled && _settle.Waited < HudPoseRunTuning.SettleCapSeconds) break;
                    Line(_settle.Describe() + (_settle.Settled ? "" : " (WARNING the frame was still moving when it froze: the viewmodel or the crosshair in every pose is caught mid-motion)"));
                    // The world is paused once, before the first pose, so every pose is shot over
                    // the same frozen frame.
                    SetPaused(true);
                    bool alive = _runner.LocalPlayer.Alive;
                    Line("world frozen local_alive " + (alive ? 1 : 0)
                        + (alive ? "" : " (WARNING the photographer died during the warm-up: the world behind every pose is the death view)"));
                    Go(Stage.Next);
                    break;
                }
                case Stage.Next:
                    NextPose();
                    break;
                case Stage.Resizing:
                    // Begins the pose once the screen reports the target size, or after
                    // ResizeTimeoutSeconds (4 by default) counted from the SetResolution call,
                    // whichever comes first; a pose that times out is shot at whatever size the
                    // screen has.
                    if (ScreenIs(_targetW, _targetH) || _stageT >= HudPoseRunTuning.ResizeTimeoutSeconds)
                        BeginPose();
                    break;
                case Stage.Settling:
                    // Frame returning true means the pose is ready to shoot. A pose that fails
                    // CheckDrawn is skipped without a picture, and one that stops being Staged
                    // before it is ready is dropped as well.
                    if (_core.Frame())
                    {
                        if (!_core.CheckDrawn(HudPoseDrawProbe.Draws)) { Go(Stage.Next); break; }
                        Go(Stage.Capturing);
                        // The stage changes to Capturing before the coroutine starts, so the next
                        // Update cannot start a second capture of the same pose.
                        StartCoroutine(Capture());
                    }
                    else if (!_core.Staged)
                        Go(Stage.Next);       // the pose was refused
                    break;
            }
        }

        /// <summary>
        /// Every stage change goes through here, so _stageT always measures time spent in the
        /// current stage.
        /// </summary>
        private void Go(Stage s) { _stage = s; _stageT = 0f; }

        private void SetUp()
        {
            GameRunner r = _runner;
            Solrivio.Sim.CombatantState me = r.LocalPlayer;

            // The home size is the --res size when given, otherwise the screen at setup; poses
            // without their own size return to it.
            _homeW = _plan.Args.Width > 0 ? _plan.Args.Width : Screen.width;
            _homeH = _plan.Args.Width > 0 ? _plan.Args.Height : Screen.height;
            // Player input is turned off here; BeginPose sets it again for each pose as InputOnFor
            // says.
            if (r.Input != null) r.Input.Enabled = false;
            PauseMenu pm = r.GetComponent<PauseMenu>();
            bool menuWasOpen = pm != null && pm.IsOpen;
            _pauseMenuHold.Hold(pm);
            LockCursor(true);
            // Yaw keeps the direction the player faced; pitch is set to LookPitch, which is 0 by
            // default.
            _yaw = me.Yaw; _pitch = HudPoseRunTuning.LookPitch;
            _lookOn = true;
            r.SetLookOverride(this);
            _core = new HudPoseRunCore(MeName(), Line);
            Line("callsign " + MeName()
                + (_plan.Table != null && _plan.Table.Callsign != null ? " (the table's)" : " (the local body's name: the table has no callsign)"));
            Line("screen " + Screen.width + "x" + Screen.height
                + " home " + _homeW + "x" + _homeH
                + " device " + SystemInfo.graphicsDeviceName
                + " touch " + (TouchCommandSource.WantsTouch() ? 1 : 0)
                + " cursor_locked " + (Cursor.lockState == CursorLockMode.Locked ? 1 : 0)
                + " pause_menu " + (pm == null ? "none" : "held off" + (menuWasOpen ? " (WARNING it was already open)" : "")));

            // Pieces and implementing types are logged before any pose, so a missing HUD piece
            // shows up in the log even if every pose fails.
            HudPreviews.Collect(_pieces);
            Line("pieces " + _pieces.Count + ": " + HudPoseRunCore.Describe(_pieces));
            List<System.Type> implementers = HudPreviews.ImplementingTypes();
            StringBuilder ib = new StringBuilder();
            for (int i = 0; i < implementers.Count; i++) ib.Append(i == 0 ? "" : ", ").Append(implementers[i].Name);
            Line("implementers " + implementers.Count + ": " + (implementers.Count == 0
                ? "none (no HUD piece in this build implements IHudPreview: every pose will FAIL)"
                : ib.ToString()));

            _levelFrames = 0;
            _settle.Reset();
            Go(Stage.Leveling);
        }

        private void NextPose()
        {
            _index++;
            // Running past the last pose ends the run; with an empty pose list, the first call
            // finishes right away.
            if (_index >= _plan.Poses.Count) { Finish(); return; }
            HudPoseDef pose = _plan.Poses[_index];
            // ResW alone decides the size. Example: ResW 2560 with ResH 1440 targets 2560x1440,
            // while ResW 0 falls back to the home size even if ResH is set.
            _targetW = pose.ResW > 0 ? pose.ResW : _homeW;
            _targetH = pose.ResW > 0 ? pose.ResH : _homeH;
            // HUD bounds are applied for each pose before any resize, and are put back only in
            // Finish or OnDestroy.
            _bounds.Apply(pose.Bounds);
            if (_targetW > 0 && !ScreenIs(_targetW, _targetH))
            {
                // Go is called before SetResolution so the resize timeout counts from the request.
                Go(Stage.Resizing);
                Screen.SetResolution(_targetW, _targetH, FullScreenMode.Windowed);
            }
            else
                BeginPose();
        }

        private void BeginPose()
        {
            HudPoseDef pose = _plan.Poses[_index];
            // Pieces are collected again for every pose, so each pose works on the objects present
            // at that moment.
            HudPreviews.Collect(_pieces);
            if (_runner.Input != null) _runner.Input.Enabled = HudPoseRunCore.InputOnFor(pose);
            // A pose that Begin refuses is skipped straight to the next one without a picture.
            if (_core.Begin(pose, _pieces, Env()))
                Go(Stage.Settling);
            else
                Go(Stage.Next);
        }

        private HudPoseEnv Env()
        {
            Solrivio.Sim.CombatantState me = _runner.LocalPlayer;
            HudPoseEnv env = new HudPoseEnv
            {
                ScreenW = Screen.width, ScreenH = Screen.height,
                TargetW = _targetW, TargetH = _targetH,
                Touch = TouchCommandSource.WantsTouch(), Map = _runner.MapName,
                LocalAlive = me.Alive, HasLiveWeapon = false, LiveWeapon = WeaponId.Ak47,
            };
            // The live weapon is reported only when a config exists and CurrentSlot indexes the
            // loadout; otherwise HasLiveWeapon stays false and LiveWeapon keeps its Ak47 value.
            int slot = me.CurrentSlot;
            if (_runner.Config != null && slot >= 0 && slot < me.Loadout.Length)
            {
                env.HasLiveWeapon = true;
                env.LiveWeapon = AttachmentDefs.IdAt(_runner.Config, me.Loadout[slot]);
            }
            return env;
        }

        private string MeName()
        {
            Solrivio.Sim.CombatantState me = _runner.LocalPlayer;
            // A missing local player passes null, so MeNameFor decides the name from the table
            // alone.
            return HudPoseRunCore.MeNameFor(_plan.Table, me != null ? me.Name : null);
        }

        private IEnumerator Capture()
        {
            // Waits until the frame is fully rendered, which CaptureScreenshotAsTexture needs in
            // order to capture the finished image, HUD included.
            yield return new WaitForEndOfFrame();
            HudPoseDef pose = _core.Current;

            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            string path = Path.Combine(_plan.Args.Dir, pose.FileName);
            string error = null;
            // An encoding or write error is caught and recorded as a failed pose instead of ending
            // the run.
            try { File.WriteAllBytes(path, ImageConversion.EncodeToPNG(shot)); }
            catch (Exception e) { error = e.Message; }
            int w = shot != null ? shot.width : 0, h = shot != null ? shot.height : 0;
            // The texture is destroyed after its size is read, so each capture frees its memory.
            if (shot != null) Destroy(shot);
            if (error != null) _core.CaptureFailed("cannot write " + pose.FileName + ": " + error);
            else
            {
                _core.Shoot(pose.FileName, " image " + w + "x" + h
                    + " cursor_locked " + (Cursor.lockState == CursorLockMode.Locked ? 1 : 0)
                    + " hud_scale " + PlayerUiPrefs.HudScale
                    + " applied_scale " + (HudRoot.Instance != null
                        ? HudRoot.Instance.AppliedScale.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : "?"));
            }
            // Whether the capture succeeded or failed, the runner moves on to the next pose.
            Go(Stage.Next);
        }

        private readonly SightShotRunner.BehaviourHold _pauseMenuHold = new SightShotRunner.BehaviourHold();
        private readonly HudBoundsHold _bounds = new HudBoundsHold();
        private readonly List<IHudPreview> _pieces = new List<IHudPreview>();
        /// <summary>
        /// Collects every Line for the single append in Finish.
        /// </summary>
        private readonly StringBuilder _log = new StringBuilder();

        private void Finish()
        {
            // Guards against a second call, so the exit code and the log append happen once.
            if (_stage == Stage.Finished) return;
            _stage = Stage.Finished;
            // The exit code comes from the core's tally; with no core, meaning SetUp never ran, it
            // is ExitIncomplete.
            int clean = _core == null ? ExitIncomplete : _core.Finish();
            bool restored = _bounds.Restore();
            Line("hud_bounds " + (restored ? "put back to what the run found" : "untouched"));
            SetPaused(false);
            _lookOn = false;
            LockCursor(false);
            _pauseMenuHold.Release();
            // The log is appended to, not replaced, so several runs into one folder keep their
            // earlier lines.
            try { File.AppendAllText(Path.Combine(_plan.Args.Dir, LogName), _log.ToString()); }
            catch (Exception e) { Debug.LogError("[Solrivio] hudposes: cannot write the log: " + e.Message); }
            if (clean != ExitOk)
                Debug.LogWarning("[Solrivio] hudposes: " + (_core != null ? _core.Failed : 0) + " pose(s) FAILED; see hudposes.log");
            enabled = false;
            // Quits with the tally's code; in the editor Application.Quit has no effect, so the
            // component is simply left disabled.
            Application.Quit(clean);
        }

        private static bool ScreenIs(int w, int h)
        {
            // A zero or negative width always matches, so a pose with no target size never waits
            // for a resize. Since && binds tighter than ||, a positive width needs both width and
            // height to match.
            return w <= 0 || Screen.width == w && Screen.height == h;
        }

        private void SetPaused(bool on)
        {
            if (_runner == null) return;
            // Only an unpause that matches this runner's own pause goes through, so repeated
            // calls, and the OnDestroy call after Finish, change nothing.
            if (on && !_pausedByMe) { _runner.Paused = true; _pausedByMe = true; }
            else if (!on && _pausedByMe) { _runner.Paused = false; _pausedByMe = false; }
        }

        private void LockCursor(bool on)
        {
            // Locking saves the lock state only on the first lock. Unlocking restores that state,
            // shows the cursor unless it was locked before, then forgets the saved state, so a
            // second unlock changes nothing.
            if (on)
            {
                if (!_cursorSaved) { _cursorBefore = Cursor.lockState; _cursorSaved = true; }
                Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            }
            else if (_cursorSaved)
            {
                Cursor.lockState = _cursorBefore;
                Cursor.visible = _cursorBefore != CursorLockMode.Locked;
                _cursorSaved = false;
            }
        }
    }

    public static class HudPoseRunTuning
    {
        /// <summary>
        /// Process-wide values read where they are used, so changing one before or during a run
        /// affects the stages that read it afterwards.
        /// </summary>
        public static float WarmupSeconds = 1.5f;
        public static int LevelFrames = 4;           // the look-up clamp before the first frame
        public static float LookPitch = 0f;
        public static int SettleFrames = 3;
        public static float ResizeTimeoutSeconds = 4f;
        public static float SettleCapSeconds = 4f;
    }

    public sealed class HudPoseArgs
    {
        public string PoseList;          // "all" or a comma list of names and 1-based indexes

        public string Dir;
        public int Width, Height;        // 0 x 0 = the window as it is
        public bool Touch;

        public string TableFile;         // --hudposes-file: an exported table, else the embedded one

        public int QualityTier=-1;

        /// <summary>
        /// Holds the last problem found, and null when the arguments parsed.
        /// </summary>
        public string Error;

        public static HudPoseArgs Parse(string[] args)
        {
            // Returns null rather than an error when args are null or the flag is absent, which is
            // how a normal launch stays untouched.
            if (args == null) return null;
            int i = Array.IndexOf(args, HudPoseRunner.Flag);
            if (i < 0) return null;
            HudPoseArgs a = new HudPoseArgs();
            // The value after the first --hudpose must exist, be non-empty and not start with --;
            // otherwise parsing stops here with only that error.
            if (!HasValue(args, i)) { a.Error = HudPoseRunner.Flag + " needs a pose: a name, a list like 1,3-5 or kill-single,death-card, or all"; return a; }
            a.PoseList = args[i + 1];
            // Every argument is scanned, so flag order does not matter. A repeated flag keeps its
            // last value, each new problem overwrites Error, and a later valid value does not
            // clear an earlier error. Example: --hudpose all --hudposes-out shots --touch gives
            // PoseList all, Dir shots and Touch true, with no error.
            for (int k = 0; k < args.Length; k++)
            {
                string next = k + 1 < args.Length ? args[k + 1] : null;
                if (args[k] == HudPoseRunner.OutFlag) { if (!HasValue(args, k)) a.Error = HudPoseRunner.OutFlag + " needs a folder"; else a.Dir = next; }
                else if (args[k] == HudPoseRunner.ResFlag)
                    { if (!SightShotArgs.ParseRes(next, out a.Width, out a.Height)) a.Error = HudPoseRunner.ResFlag + " '" + next + "' is not WIDTHxHEIGHT, 1080p, 1440p or 4k"; }
                else if (args[k] == HudPoseRunner.QualityFlag)
                    { a.QualityTier = SightShotArgs.TierIndex(next); if (a.QualityTier < 0) a.Error = "--quality '" + next + "' is not LOW, MEDIUM, HIGH or ULTRA"; }
                else if (args[k] == HudPoseRunner.FileFlag) { if (!HasValue(args, k)) a.Error = HudPoseRunner.FileFlag + " needs a path to hudposes.json"; else a.TableFile = next; }
                else if (args[k] == HudPoseRunner.TouchFlag) a.Touch = true;
            }
            // A missing output folder is reported only when nothing else failed.
            if (a.Error == null && string.IsNullOrEmpty(a.Dir)) a.Error = HudPoseRunner.Flag + " needs --hudposes-out DIR (where the PNGs go)";
            return a;
        }

        /// <summary>
        /// Example: for --hudpose --touch the check fails because --touch starts with --, and it
        /// also fails when the flag is the last argument.
        /// </summary>
        private static bool HasValue(string[] a, int at) { return at + 1 < a.Length && !string.IsNullOrEmpty(a[at + 1]) && !a[at + 1].StartsWith("--", StringComparison.Ordinal); }
    }
}
