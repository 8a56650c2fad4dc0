using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Solrivio.Sim;
using Solrivio.Game.Net;

namespace Solrivio.Game
{
    /// Owns the fixed simulation loop. Accumulates frame time, steps the sim at
    /// its configured tick rate, rolls view snapshots, and polls local input
    /// once per frame before stepping.
    /// Combatant 0 is the local person; every other combatant is driven by an
    /// ICommandSource (a bot, and later a remote client). The combat resolver
    /// never knows who is local.
    public sealed class GameRunner : MonoBehaviour
    {
        public int ViewmodelLayer = 10;
        [Header("Wiring (set by the scene builder)")]
        public PlayerCamera PlayerCamera;
        public Camera ViewmodelCamera;
        public Material BodyMaterial;
        /// Unlit capsule material.
        public Material UnlitMaterial;
        [Header("Match")]
        public string MapName = "Shipment";
        public int BotCount = 8;
        public string Difficulty = "Normal";
        public bool BotGrenades = true;
        public BotOptions.Aggression BotAggression;
        public byte BotClassMask = 0;
        public string Mode = "FFA";
        /// While set, the sim does not step and the accumulator stays empty.
        public bool Paused;
        public IBotNavigation Navigation;
        /// The layout the sim was built from.
        public MapLayout Layout;

        readonly List<CombatantView> _views = new List<CombatantView>();
        readonly List<InputCommand> _commands = new List<InputCommand>();
        readonly List<ICommandSource> _sources = new List<ICommandSource>();
        /// Reused merge buffer for client prediction events (MergeServerEvents).
        readonly List<SimEvent> _predicted = new List<SimEvent>(16);
        int _localCombatantId = -1;
        readonly MatchStartGate _clock = new MatchStartGate();
        /// Set once the first run has served its requested map, so a reload
        /// keeps the scene it was loaded into.
        static bool _commandLineMapServed;
        float _accumulator;
        float _fpsAccum;
        int _fpsFrames;

        ILookOverride _lookOverride;

        bool _headlessRunner;

        // ── Handheld profile (mobile / low power) ─────────────────────────
        //
        // Handheld force-applies a cheaper profile for iOS/Android player
        // builds, overriding the user's saved video settings.
        //
        /// 0 = Low on this linear 0..3 scale.
        const int HandheldQualityTier = 0;
        /// URP render scale: the frame renders into a buffer this fraction of
        /// the panel's linear dimensions, handheld-only.
        const float HandheldRenderScale = 0.75f;
        /// MSAA sample count for handheld builds.
        const int HandheldMsaa = 2;
        /// Shadow distance for handheld builds.
        const float HandheldShadowDistance = 30f;
        /// Frame rate target for handheld builds.
        const int HandheldTargetFps = 60;

        /// Catch-up ceiling for sim ticks per rendered frame: the ticks in the
        /// longest real frame allowed (MaxFrameSeconds) plus one, scaled by
        /// the bench catch-up factor.
        static int MaxCatchUpTicks =>
            ((int)(MaxFrameSeconds / GameConfig.Default().TickDt) + 1) * BenchRunner.SimSpeedCatchUpFactor;

        /// The runner in the live scene (null before Awake/after OnDestroy).
        public static GameRunner Instance { get; private set; }

        /// True for a build that is serving rather than playing: server launch
        /// or the dedicated net role.
        public static bool IsDedicatedProcess =>
            NetSession.IsDedicated || ServerRunner.ServerRequested();

        /// Fires after this instance finishes building its sim, combatants and
        /// kits.
        public static event Action<GameRunner> OnRunnerCreated;

        /// True for a serving process running in batch mode (no display).
        public static bool IsHeadless => Application.isBatchMode && IsDedicatedProcess;

        public const int BatchFrameRate = 250;
        public const int HeldFrameRate = 10;

        /// One place for the batch-mode frame caps: a held runner drops to
        /// HeldFrameRate, a running one uses BatchFrameRate.
        public static void ApplyBatchFrameCap(bool held)
        {
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = held ? HeldFrameRate : BatchFrameRate;
        }

        /// Batch-mode hold: the sim does not step while set.
        public bool Held { get; private set; }

        /// Entering or leaving a hold zeroes the accumulator so stored time is
        /// never spent in a burst; in batch mode the frame cap follows.
        public void SetHeld(bool held)
        {
            Held = held;
            _accumulator = 0f;
            if (Application.isBatchMode)
            {
                ApplyBatchFrameCap(held);
            }
        }

        /// Bot-team assignment. With a local body, bots alternate starting on
        /// the team opposite the local one; a bodyless host alternates from 0.
        public static int BotTeamFor(int botIndex, bool teams, bool hasLocalBody, int localTeam)
        {
            if (!teams) return -1;
            return hasLocalBody ? (botIndex + 1 + localTeam) % 2 : botIndex % 2;
        }

        /// The serving config: a dedicated process reads the shipped config,
        /// everyone else the loader; the defaults are the fallback.
        public static Func<GameConfig> ConfigLoader;
        public static GameConfig OwnConfig(bool dedicated)
        {
            var cfg = dedicated ? ConfigStore.Shipped() : ConfigLoader?.Invoke();
            return cfg ?? GameConfig.Default();
        }

        /// True for a team rule on a real map (the firing range is never a
        /// team arena).
        public bool IsTeamMatch => MatchSettings.RulesFor(Mode).HasTeams && !IsRange;

        public Sim.Sim Sim { get; private set; }
        public GameConfig Config { get; private set; }
        public CombatantState LocalPlayer { get; private set; }
        public PlayerCommandSource Input { get; private set; }
        /// Touch joystick+buttons on mobile; null on keyboard/mouse platforms.
        public TouchCommandSource Touch { get; private set; }
        /// True when the negotiated source is the touch backend (mobile).
        public bool UsingTouch => Touch != null;
        public float Alpha { get; private set; }
        public float Fps { get; private set; }

        public IReadOnlyList<CombatantView> Views => _views;
        public bool IsRange => MapName == "Range";
        /// Client role ⇒ this runner drives a peer-hosted authoritative sim.
        public bool IsNetClient => NetSession.Role == NetRole.Client;
        /// The live sim's event buffer; null before the sim exists.
        public SimEventList PresentationEvents => Sim?.Events;
        /// Fires after each sim step, on the host path and on the client's
        /// authoritative apply.
        public event Action<Sim.Sim> OnTick;
        /// Fires with settled authoritative events: the host's step, or the
        /// client core's server events before MergeServerEvents consumes them.
        public event Action<IReadOnlyList<SimEvent>> OnAuthoritativeEvents;
        /// Clients always count as started; the host reads its start gate.
        public bool ClockStarted => IsNetClient || _clock.Started;
        public MatchStartGate ClockGate => _clock;

        void SeedLook(float yaw, float pitch)
        {
            if (Input == null) return;
            Input.Yaw = yaw;
            Input.Pitch = pitch;
            if (Touch != null)
            {
                Touch.Yaw = yaw;
                Touch.Pitch = pitch;
            }
        }

        /// Applies the player's own match options to a config: the range gets
        /// only the limits and never friendly fire.
        public static void ApplyOwnOptions(GameConfig cfg, bool isRange)
        {
            if (cfg == null) return;
            if (isRange) MatchOptions.ApplyLimits(cfg);
            else MatchOptions.Apply(cfg);
            if (isRange) cfg.FriendlyFire = false;
        }

        /// Pick the quality path for this runtime platform and apply it.
        /// Desktop keeps the saved settings; web turns off camera shadows and
        /// post-processing; handheld force-applies the cheaper profile.
        void ApplyPlatformQuality()
        {
            switch (QualityPathFor(Application.platform, Application.isMobilePlatform))
            {
                case PlatformQualityPath.Handheld:
                    ApplyHandheldQuality();
                    break;
                case PlatformQualityPath.Web:
                    if (PlayerCamera != null && PlayerCamera.Cam != null)
                    {
                        var cameraData = PlayerCamera.Cam.GetUniversalAdditionalCameraData();
                        cameraData.renderShadows = false;
                        cameraData.renderPostProcessing = false;
                    }
                    VideoSettings.ApplyBrowserLook();
                    break;
            }
        }

        /// Which quality path `ApplyPlatformQuality` takes on the running
        /// platform. Desktop is the default case.
        public enum PlatformQualityPath { Desktop, Web, Handheld }

        public static PlatformQualityPath QualityPathFor(RuntimePlatform platform, bool isMobilePlatform)
        {
            if (platform == RuntimePlatform.WebGLPlayer)
                return PlatformQualityPath.Web;
            if (isMobilePlatform)
                return PlatformQualityPath.Handheld;
            return PlatformQualityPath.Desktop;
        }

        void ApplyHandheldQuality()
        {
            QualityTiers.Apply(HandheldQualityTier);

            // Levers below that tier, applied on top.
            var urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (urp != null)
            {
                urp.renderScale = HandheldRenderScale;
                urp.msaaSampleCount = HandheldMsaa;
                urp.shadowDistance = HandheldShadowDistance;
                urp.supportsHDR = false;
            }

            var data = PlayerCamera != null && PlayerCamera.Cam != null
                ? PlayerCamera.Cam.GetUniversalAdditionalCameraData()
                : null;
            if (data != null)
            {
                data.renderShadows = true;
                data.renderPostProcessing = false;
            }

            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = HandheldTargetFps;
        }

        void Awake()
        {
            // The first run serves the requested map (--map, else ?map=);
            // later runs keep the scene they were loaded into.
            string desired = (_commandLineMapServed || IsDedicatedProcess) ? null
                : (RequestedMap() ?? MapFromUrl(Application.absoluteURL));
            if (desired != null && desired != MapName)
            {
                // Only a scene this build ships is loaded: a typo in the
                // request must not strand the player on a missing scene.
                if (Application.CanStreamedLevelBeLoaded(desired))
                {
                    SceneManager.LoadScene(desired);
                    return; // the destination scene builds its own runner
                }
            }
            _commandLineMapServed = true;

            Instance = this;
            bool headless = IsHeadless;
            bool dedicated = IsDedicatedProcess;
            _headlessRunner = headless;
            if (Application.isBatchMode)
            {
                ApplyBatchFrameCap(Held);
            }
            else
            {
                VideoSettings.ApplyFrameLimits();
            }
            Application.runInBackground = true;
            MapLook.Apply(MapName);
            ApplyPlatformQuality();

            if (headless) StripPresentation();

            // Settings negotiated in the menu apply before first spawn.
            if (MatchSettings.Applied && !IsRange)
            {
                BotCount = MatchSettings.BotCount;
                Difficulty = MatchSettings.Difficulty;
            }
            string dd = dedicated ? null : RequestedDifficulty();
            if (dd != null) Difficulty = dd;
            ResolveBotOptions(MatchSettings.Applied && !IsRange,
                              dedicated ? null : Environment.GetCommandLineArgs(),
                              dedicated ? null : Application.absoluteURL);
            string requestedMode = dedicated ? null : RequestedMode();
            if (requestedMode == null)
                requestedMode = MatchSettings.Applied && !IsRange ? MatchSettings.Mode : "FFA";
            Mode = requestedMode;
            int mc = dedicated ? -1 : RequestedBots();
            if (mc >= 0) BotCount = mc;
            if (IsRange) BotCount = 0; // the range has no hostiles
            bool teams = IsTeamMatch;
            bool offline = !NetSession.Active && !dedicated;
            if (teams && offline)
            {
                // An odd bot count plus the local body fills both teams evenly.
                if (BotCount % 2 == 0) BotCount += 1;
                BotCount = Mathf.Clamp(BotCount, 1, 11);
            }
            // A client adopts the host's config; everyone else uses its own.
            Config = (NetSession.Role == NetRole.Client && NetSession.HostConfig != null)
                     ? NetSession.HostConfig : OwnConfig(dedicated);
            if (NetSession.Role != NetRole.Client)
                ApplyOwnOptions(Config, IsRange);
            // Every sim seeds from the session seed.
            MapLayout rmap = MapLayouts.Build(MapLayouts.Has(MapName) ? MapName : MapLayouts.Fallback);
            Layout = rmap;
            Sim = new Sim.Sim(Config, rmap, NetSession.Seed)
            {
                // The firing range never runs a match.
                MatchEnabled = !IsRange,
                Match =
                {
                    Mode = IsRange                               ? MatchMode.FreeForAll
                    : MatchSettings.ToMatchMode(Mode),
                },
            };

            if (!headless)
                Input = new PlayerCommandSource();
            if (!headless && TouchCommandSource.WantsTouch())
            {
                Touch = new TouchCommandSource();
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            int classCount = Config.Classes != null ? Config.Classes.Length : 0;
            int classIndex = MatchSettings.Applied && !IsRange
                ? MatchSettings.ClassIndex
                : RequestedClass() ?? 0;
            classIndex = classCount > 0
                ? Mathf.Clamp(classIndex, 0, classCount - 1)
                : 0;

            // A client waits for its assigned body; a dedicated host has no
            // local body; otherwise combatant 0 is the local player.
            if (NetSession.Role == NetRole.Client)
            {
                SeedLook(0f, 0f);
            }
            else if (dedicated)
            {
                _localCombatantId = -1;
                SeedLook(0f, 0f);
                for (int i = 0; i < BotCount; i++)
                {
                    var cls = BotRoster.ClassFor(i, BotClassMask, classCount < 7 ? classCount : 7);
                    AddCombatant($"Bot {i + 1}", isBot: true, source: null,
                        team: BotTeamFor(i, teams, hasLocalBody: false, localTeam: 0), classIndex: cls);
                }
            }
            else
            {
                _localCombatantId = 0;
                string localName = string.IsNullOrEmpty(MatchSettings.PlayerName)
                    ? "Player" : MatchSettings.PlayerName;
                // In a team match the local body joins its preferred team.
                int localTeam = teams ? (MatchSettings.TeamPreference == 1 ? 1 : 0) : -1;
                LocalPlayer = AddCombatant(localName, isBot: false, source: null, team: localTeam, classIndex: classIndex);
                BookLocalKits(LocalPlayer);
                SeedLook(LocalPlayer.Yaw, 0f);
                for (int i = 0; i < BotCount; i++)
                {
                    var cls = BotRoster.ClassFor(i, BotClassMask, classCount < 7 ? classCount : 7);
                    AddCombatant($"Bot {i + 1}", isBot: true, source: null,
                        team: BotTeamFor(i, teams, hasLocalBody: true, localTeam: localTeam), classIndex: cls);
                }
            }
            // Publish-on-attach before any Update tick.
            NetSession.AttachRunner(this);
            SyncViews();

            if (PlayerCamera != null && LocalPlayer != null)
                PlayerCamera.Snap(LocalPlayer, Config);

            // Kill replay rewinds this sim in place; whether to record is
            // KillcamDirector's call.
            if (KillcamDirector.ShouldRecord(this))
                Killcam = new KillcamRecorder(Sim);

            // Crash flight recorder.
            Flight = FlightRecorderUnity.CreateFor(
                Sim, NetSession.Seed,
                MapLayouts.Has(MapName) ? MapName : MapLayouts.Fallback,
                isClient: NetSession.Role == NetRole.Client);

            if (headless) HeadlessSubscribers.InvokeKept(OnRunnerCreated, this);
            else OnRunnerCreated?.Invoke(this);

            // Phase marker for the batch log, written before any tick steps.
            if (Application.isBatchMode)
            {
                ApplyBatchFrameCap(Held);
                Debug.Log("[Solrivio] runner: match scene live map=" + MapName
                    + " mode=" + Mode
                    + " bodies=" + Sim.Combatants.Count
                    + " headless=" + (headless ? 1 : 0)
                    + " local_body=" + (LocalPlayer != null ? 1 : 0)
                    + " fps_cap=" + Application.targetFrameRate);
            }
        }

        /// A headless runner has no presentation: cameras off, debug HUD off,
        /// audio paused and muted.
        void StripPresentation()
        {
            if (PlayerCamera != null) { PlayerCamera.gameObject.SetActive(false); PlayerCamera = null; }
            if (ViewmodelCamera != null) { ViewmodelCamera.gameObject.SetActive(false); ViewmodelCamera = null; }
            var hud = GetComponent<DebugHud>();
            if (hud != null) hud.enabled = false;
            AudioListener.pause = true;
            AudioListener.volume = 0f;
        }

        void OnDestroy()
        {
            NetSession.DetachRunner(this);
            if (Flight != null) FlightRecorderUnity.Detach();
            if (Instance == this) Instance = null;
        }

        /// Requests the local body's attachment table from the sim and, when
        /// the body is alive with an attachment pending, respawns it in place
        /// so the kit applies. Bots get none of this.
        void BookLocalKits(CombatantState body)
        {
            if (body == null || Sim == null) return;
            // Bench runs may override the table from the command line;
            // otherwise the player's saved table is used.
            if (!BenchRunner.TryAttachTableOverride(Environment.GetCommandLineArgs(),
                    Config, body.Name, out ulong table))
            {
                table = AttachmentPrefs.Table(Config);
            }
            Sim.RequestAttachments(body.Id, table);
            if (!body.Alive || !body.HasPendingAttach) return;
            body.ResetForSpawn(Config, body.Position, body.Yaw, Sim.Time);
            body.PrevYaw = body.Yaw;
            body.PrevPitch = body.Pitch;
        }

        /// Adds a combatant and its view (unless headless) and maps its
        /// command source.
        public CombatantState AddCombatant(string name, bool isBot,
                                           ICommandSource source,
                                           int team = -1,
                                           int classIndex = 0,
                                           int id = -1)
        {
            var s = Sim.AddCombatant(name, isBot, team, classIndex, id);
            SyncViews();
            SetCommandSource(s.Id, source);
            return s;
        }

        public CombatantView AttachViewFor(CombatantState s, bool isLocal) =>
            CombatantView.Create(s, BodyMaterial, isLocal, ViewmodelLayer, s.Team);

        void SyncViews()
        {
            if (Sim == null) return;
            bool needsViews = !_headlessRunner;
            while (_commands.Count < Sim.Combatants.Count)
            {
                var s = Sim.Combatants[_commands.Count];
                if (needsViews) _views.Add(AttachViewFor(s, s.Id == _localCombatantId));
                _commands.Add(InputCommand.Idle(0, s.Yaw, 0f));
                _sources.Add(null);
            }
        }

        public void SetLocalCombatant(int id)
        {
            if (Sim == null || id < 0 || id >= Sim.Combatants.Count) return;
            _localCombatantId = id;
            LocalPlayer = Sim.Combatants[id];
            SyncViews();
            if (id < _views.Count && _views[id] != null) _views[id].MakeLocal();
            SeedLook(LocalPlayer.Yaw, 0f);
            if (PlayerCamera != null)
                PlayerCamera.Snap(LocalPlayer, Config);
        }

        /// Registers what drives a combatant. The local player is polled
        /// directly, so a source on its slot is not used.
        public void SetCommandSource(int combatantId, ICommandSource source)
        {
            if (combatantId >= 0 && combatantId < _sources.Count)
                _sources[combatantId] = source;
        }

        /// Produces one tick's command for a non-local combatant.
        public interface ICommandSource
        {
            InputCommand Take(int tick, CombatantState self, Sim.Sim sim);
        }

        /// External target for yaw/pitch driven by a harness. When one is
        /// installed, its pose replaces whatever the local input asked for.
        public interface ILookOverride
        {
            bool TryGetLook(out float yaw, out float pitch);
        }

        public void SetLookOverride(ILookOverride o) => _lookOverride = o;

        // ── HUD / menu helpers ────────────────────────────────────────────
        /// Return to the title menu and leave the session.
        public static void ReturnToMenu()
        {
            NetSession.Leave();
            SceneManager.LoadScene("Menu");
        }

        /// Reload the active scene: a fresh map, bots and crosshair state.
        public static void RestartMatch()
        {
            SceneManager.LoadScene(SceneManager.GetActiveScene().name);
        }

        // ── Scene / option pickers (desktop launchers pass CLI args) ──────
        public static string RequestedMap()
        {
            string[] a = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < a.Length; i++)
                if (a[i] == "--map") return Normalize(a[i + 1]);
            return MapFromUrl(Application.absoluteURL);
        }

        public static string MapFromUrl(string url)
        {
            string v = LaunchQuery.UrlValue(url, "map");
            return v == null ? null : Normalize(v);
        }

        static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim().ToLowerInvariant();
            if (s.Length == 0) return null;
            string scene = Solrivio.Sim.MapLayouts.SceneForWord(s);
            return scene != null ? scene : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// Game mode from `--mode`, else `?mode=`; null when absent.
        public static string RequestedMode()
        {
            string[] a = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < a.Length; i++)
                if (a[i] == "--mode") return NormalizeMode(a[i + 1]);
            return ModeFromUrl(Application.absoluteURL);
        }

        /// `?mode=` word, or null when absent.
        public static string ModeFromUrl(string url)
        {
            string v = LaunchQuery.UrlValue(url, "mode");
            return v == null ? null : NormalizeMode(v);
        }

        /// Canonical mode code (ModeRules.Code), or null when the word
        /// names no mode.
        public static string NormalizeMode(string s)
        {
            return Solrivio.Sim.ModeRules.ForWord(s)?.Code;
        }

        /// `--bots 0..11`, or -1 when omitted (use the map default BotCount).
        public static int RequestedBots()
        {
            string[] a = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < a.Length; i++)
                if (a[i] == "--bots") return ParseBots(a[i + 1]);
            string url = Application.absoluteURL;
            int k = string.IsNullOrEmpty(url) ? -1
                : url.IndexOf("bots=", StringComparison.OrdinalIgnoreCase);
            if (k >= 0)
            {
                string v = url.Substring(k + 5);
                int amp = v.IndexOf('&');
                return ParseBots(amp >= 0 ? v.Substring(0, amp) : v);
            }
            return -1;
        }

        static int ParseBots(string s)
        {
            if (string.IsNullOrEmpty(s) ||
                !int.TryParse(s.Trim(), out int n)) return -1;
            return Mathf.Clamp(n, 0, 11);
        }

        /// Local player class index from `--class` or ?class=, or null to use
        /// class 0.
        public static int? RequestedClass()
        {
            string[] a = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < a.Length; i++)
                if (a[i] == "--class") return NormalizeClass(a[i + 1]);
            string url = Application.absoluteURL;
            int k = string.IsNullOrEmpty(url) ? -1
                : url.IndexOf("class=", StringComparison.OrdinalIgnoreCase);
            if (k >= 0)
            {
                string v = url.Substring(k + 6);
                int amp = v.IndexOf('&');
                return NormalizeClass(amp >= 0 ? v.Substring(0, amp) : v);
            }
            return null;
        }

        /// Bot difficulty from `--difficulty` / ?difficulty=.
        public static string RequestedDifficulty() =>
            DifficultyFromArgs(Environment.GetCommandLineArgs(), Application.absoluteURL);

        /// CLI args win; else ?difficulty=; else null (keep the lobby default).
        public static string DifficultyFromArgs(string[] args, string url)
        {
            if (args != null)
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "--difficulty") return NormalizeDifficulty(args[i + 1]);
            int k = string.IsNullOrEmpty(url) ? -1
                : url.IndexOf("difficulty=", StringComparison.OrdinalIgnoreCase);
            if (k >= 0)
            {
                string v = url.Substring(k + "difficulty=".Length);
                int amp = v.IndexOf('&');
                return NormalizeDifficulty(amp >= 0 ? v.Substring(0, amp) : v);
            }
            return null;
        }

        /// Canonical difficulty word, or null for an unknown word.
        public static string NormalizeDifficulty(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim().ToLowerInvariant();
            if (s == "easy") return "Easy";
            if (s == "normal") return "Normal";
            if (s == "hard") return "Hard";
            if (s == "veteran") return "Veteran";
            if (s == "mixed") return "Mixed";
            return null;
        }

        /// Menu options first, then CLI/URL overrides on top.
        public void ResolveBotOptions(bool fromMenu, string[] args, string url)
        {
            if (fromMenu)
            {
                BotGrenades    = BotOptions.Grenades;
                BotAggression  = BotOptions.BotAggression;
                BotClassMask   = BotOptions.ClassMask;
            }
            var g = BotOptions.GrenadesFromArgs(args, url);
            if (g != null) BotGrenades = g.Value;
            var a = BotOptions.AggressionFromArgs(args, url);
            if (a != null) BotAggression = a.Value;
            var m = BotOptions.ClassMaskFromArgs(args, url);
            if (m != null) BotClassMask = m.Value;
        }

        /// Class word to class index (0–6); unknown names stay null.
        public static int? NormalizeClass(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim().ToLowerInvariant();
            if (s == "assault") return 0;
            if (s == "commando") return 1;
            if (s == "rush") return 2;
            if (s == "raider") return 3;
            if (s == "striker") return 4;
            if (s == "recon") return 5;
            if (s == "cqb") return 6;
            return null;
        }

        /// Fraction of a tick the accumulator holds, for sub-tick input
        /// sampling; 1 when the tick length is not positive.
        public static float SubTickFraction(float accumulator, float dt)
        {
            if (dt <= 0f) return 1f;
            return Mathf.Clamp01(accumulator / dt);
        }

        void PollLocalInput(float tickFraction)
        {
            if (Input == null) return;
            if (Touch != null)
            {
                Touch.Enabled = Input.Enabled;
                Touch.ForcedHeld = Input.ForcedHeld;
                Touch.AdsSensitivityScale = Input.AdsSensitivityScale;
                Touch.AdsAimBlend = Input.AdsAimBlend;
                Touch.AdsMultiplier = Input.AdsMultiplier;
                Touch.Poll(tickFraction, LocalPlayer, Sim, Config);
                Input.Yaw = Touch.Yaw;
                Input.Pitch = Touch.Pitch;
                Input.CrouchToggled = Touch.CrouchToggled;
                return;
            }
            var mouse = UnityEngine.InputSystem.Mouse.current;
            Input.Poll(tickFraction, mouse != null && mouse.rightButton.isPressed);
        }

        /// The last command taken for the local player.
        public InputCommand LastLocalCommand { get; private set; }

        InputCommand TakeLocalCommand(int tick)
        {
            var cmd = Touch != null ? Touch.Take(tick) : Input.Take(tick);
            LastLocalCommand = cmd;
            return cmd;
        }

        /// Longest real frame whose time is owed to the sim; anything beyond
        /// it is dropped and counted in LostSeconds.
        public const float MaxFrameSeconds = 0.25f;
        float _replayPrevYaw, _replayPrevPitch, _replaySavedYaw, _replaySavedPitch;

        /// Sim time owed for one frame: a client caps the delta at
        /// MaxFrameSeconds, the host asks its start gate.
        public static float FrameOwed(bool isNetClient, MatchStartGate gate, float unscaledDelta)
        {
            if (isNetClient) return Mathf.Min(unscaledDelta, MaxFrameSeconds);
            return gate.Owed(unscaledDelta, MaxFrameSeconds);
        }

        /// Time dropped by the frame cap: zero for a client or before the
        /// clock has started, else the part of the delta above MaxFrameSeconds.
        public static float FrameLost(bool isNetClient, bool clockWasRunning,
                                      float unscaledDelta)
        {
            if (isNetClient || !clockWasRunning) return 0f;
            if (unscaledDelta <= MaxFrameSeconds) return 0f;
            return unscaledDelta - MaxFrameSeconds;
        }

        /// Total time dropped by the frame cap this session.
        public double LostSeconds { get; private set; }

        void Update()
        {
            if (Sim == null) return;
            if (NetSession.Active) NetSession.Pump();
            if (Paused || Held)
            {
                // No stored fixed-tick time survives a pause or hold.
                _accumulator = 0f;
                return;
            }
            SyncNetworkRoster();
            float dt = Sim.Dt;
            bool clockWasRunning = _clock.Started;
            float unscaledDelta = FrameClock.Delta;
            float owedThisFrame = BenchRunner.ScaleOwed(FrameOwed(IsNetClient, _clock, unscaledDelta));
            // Kill replay runs at its own pace, never on a network client.
            if (!IsNetClient && KillcamReplaying)
                owedThisFrame *= ReplayClock.FrameScale;
            _accumulator += owedThisFrame;
            LostSeconds += FrameLost(IsNetClient, clockWasRunning, unscaledDelta);

            float tickFraction = SubTickFraction(_accumulator, dt);
            PollLocalInput(tickFraction);

            if (IsNetClient)
            {
                var core = NetSession.ClientCore;
                // Never advance until adoption wires the local body into the sim.
                bool adopted = core != null && Sim.PredictOnlyId >= 0;
                if (!adopted)
                    _accumulator = 0f;
                int drain = 0;
                while (adopted && drain++ < 40 && core.TryTakeTick())
                {
                    StepOnce();
                    _accumulator -= dt;
                }
                if (_accumulator < 0f) _accumulator = 0f;
                else if (_accumulator > dt) _accumulator = dt;
            }
            else if (KillcamReplaying)
            {
                int safety = 0;
                while (_accumulator >= dt && safety++ < MaxCatchUpTicks
                       && ReplayStepOnce())
                    _accumulator -= dt;
                if (_accumulator > dt) _accumulator = dt;
            }
            else
            {
                int safety = 0;
                while (_accumulator >= dt
                       && safety++ < MaxCatchUpTicks
                       && Sim.Tick < BenchRunner.SimTickLimit)
                {
                    StepOnce();
                    _accumulator -= dt;
                }
            }

            Alpha = _accumulator / dt;

            for (int i = 0; i < _views.Count; i++)
                _views[i].Apply(Alpha);

            float yaw = Input != null ? Input.Yaw : 0f;
            float pitch = Input != null ? Input.Pitch : 0f;
            if (KillcamReplaying && LocalPlayer != null)
            {
                // The local body is the replayed viewpoint: the camera follows
                // its interpolated pose.
                yaw = Mathf.LerpAngle(_replayPrevYaw, LocalPlayer.Yaw, Alpha);
                pitch = Mathf.Lerp(_replayPrevPitch, LocalPlayer.Pitch, Alpha);
            }
            else if (_lookOverride != null && _lookOverride.TryGetLook(out float ovYaw, out float ovPitch))
            {
                yaw = ovYaw;
                pitch = ovPitch;
                SeedLook(ovYaw, ovPitch);
            }

            if (PlayerCamera != null)
                PlayerCamera.Apply(Alpha, yaw, pitch, Config, LocalPlayer, Input);

            // FPS readout, sampled every 500 ms.
            _fpsAccum += Time.unscaledDeltaTime;
            _fpsFrames++;
            if (_fpsAccum >= 0.5f) {
                Fps = _fpsFrames / _fpsAccum;
                _fpsAccum = 0f; _fpsFrames = 0;
            }
        }

        void StepOnce()
        {
            int nextTick = Sim.Tick + 1;
            for (int i = 0; i < _views.Count; i++) _views[i].BeginTick();
            if (PlayerCamera != null) PlayerCamera.BeginTick();

            var core = IsNetClient ? NetSession.ClientCore : null;
            if (core != null)
            {
                var take = TakeLocalCommand(nextTick);
                take.ViewLag = core.ViewLag;
                core.SubmitAndPredict(in take);
                if (OnAuthoritativeEvents != null)
                    OnAuthoritativeEvents(core.ServerEvents);
                MergeServerEvents(core);
            }
            else
            {
                var host = NetSession.Role == NetRole.Host ? NetSession.HostCore : null;
                int n = Sim.Combatants.Count < _commands.Count ? Sim.Combatants.Count : _commands.Count;
                for (int i = 0; i < n; i++)
                {
                    var s = Sim.Combatants[i];
                    if (s == LocalPlayer)
                    {
                        _commands[i] = TakeLocalCommand(nextTick);
                    }
                    else if (_sources[i] != null)
                    {
                        _commands[i] = _sources[i].Take(nextTick, s, Sim);
                    }
                    else
                    {
                        _commands[i] = InputCommand.Idle(nextTick, s.Yaw, s.Pitch);
                    }
                }
                if (host != null) host.GatherRemoteCommands(_commands, nextTick);

                // Kill replay records only a local (non-hosted) timeline.
                if (Killcam != null && host == null)
                    Killcam.BeforeStep(Sim, _commands);

                // Flight recorder capture: baseline before the sim mutates,
                // append after.
                if (Flight != null) Flight.BeforeStep(_commands);
                try
                {
                    Sim.Step(_commands);
                }
                catch (Exception e)
                {
                    // Save the record before the exception unwinds.
                    FlightRecorderUnity.StepThrew(Flight, e);
                    throw;
                }
                if (Flight != null) Flight.AfterStep();
                if (Killcam != null && host == null)
                    Killcam.AfterStep(Sim);

                if (OnAuthoritativeEvents != null)
                    OnAuthoritativeEvents(Sim.Events.Items);

                if (host != null) host.SendSnapshots();
            }
            SyncViews();

            for (int i = 0; i < _views.Count && i < Sim.Combatants.Count; i++)
                _views[i].EndTick(Sim.Combatants[i], Config);

            if (PlayerCamera != null && LocalPlayer != null)
                PlayerCamera.EndTick(LocalPlayer, Config);

            OnTick?.Invoke(Sim);
        }

        /// Kill replay recorder; null when recording is off.
        public KillcamRecorder Killcam { get; private set; }
        /// Crash flight recorder; null where none was created.
        public FlightRecorder Flight { get; private set; }
        public bool KillcamReplaying => Killcam != null && Killcam.Replaying;

        /// Offline only: rewind to the window's opening tick and hand the
        /// timeline to the replay path.
        public bool BeginKillcamReplay(int fromTick)
        {
            if (Killcam == null || Sim == null || NetSession.Active) return false;
            // Keep the player's look pose from before the rewind so it can be
            // restored when the replay ends.
            float preYaw = Input.Yaw, prePitch = Input.Pitch;
            if (!Killcam.BeginReplay(Sim, fromTick)) return false;
            _replaySavedYaw = preYaw;
            _replaySavedPitch = prePitch;
            SnapViewsToSim();
            _accumulator = 0f;
            return true;
        }

        /// Finish the replay, snap views back to the sim and restore the
        /// player's look pose.
        public KillcamFinish EndKillcamReplay(bool verify)
        {
            if (!KillcamReplaying) return KillcamFinish.None;
            var outcome = Killcam.FinishReplay(Sim, verify);
            SnapViewsToSim();
            SeedLook(_replaySavedYaw, _replaySavedPitch);
            _accumulator = 0f;
            return outcome;
        }

        void SnapViewsToSim()
        {
            SyncViews();
            int n = _views.Count < Sim.Combatants.Count ? _views.Count : Sim.Combatants.Count;
            for (int i = 0; i < n; i++)
                _views[i].Snap(Sim.Combatants[i], Config);
            if (PlayerCamera != null && LocalPlayer != null)
                PlayerCamera.Snap(LocalPlayer, Config);
            var vm = GetComponent<Viewmodel>();
            if (vm != null) vm.Snap();
            if (LocalPlayer != null)
            {
                _replayPrevYaw = LocalPlayer.Yaw;
                _replayPrevPitch = LocalPlayer.Pitch;
            }
        }

        /// One replay tick: poses are taken before the timeline advances, so
        /// the camera and bodies interpolate across the step.
        bool ReplayStepOnce()
        {
            if (!KillcamReplaying || Killcam.ReplayDone(Sim)) return false;
            for (int i = 0; i < _views.Count; i++) _views[i].BeginTick();
            if (PlayerCamera != null) PlayerCamera.BeginTick();
            if (LocalPlayer != null)
            {
                _replayPrevYaw = LocalPlayer.Yaw;
                _replayPrevPitch = LocalPlayer.Pitch;
            }
            if (!Killcam.StepReplay(Sim)) return false;
            SyncViews();
            int n = _views.Count < Sim.Combatants.Count ? _views.Count : Sim.Combatants.Count;
            for (int i = 0; i < n; i++)
                _views[i].EndTick(Sim.Combatants[i], Config);
            if (PlayerCamera != null && LocalPlayer != null)
                PlayerCamera.EndTick(LocalPlayer, Config);
            OnTick?.Invoke(Sim);
            return true;
        }

        /// Prediction reconciliation: locally-predicted rows survive; host-only rows adopt.
        void MergeServerEvents(Solrivio.Sim.Net.NetClientCore core)
        {
            _predicted.Clear();
            var items = Sim.Events.Items;
            for (int i = 0; i < Sim.Events.Count; i++)
            {
                var e = items[i];
                if (IsLocallyPredicted(e.Kind) && e.Actor == _localCombatantId)
                    _predicted.Add(e);
            }
            Sim.Events.Clear();
            for (int i = 0; i < _predicted.Count; i++)
            {
                var e = _predicted[i];
                Sim.Events.Add(ref e);
            }

            var queue = core.ServerEvents;
            int floorSwapGun = -1; // same-tick SlotSwap clear names the dropped gun
            for (int i = 0; i < queue.Count; i++)
            {
                var e = queue[i];
                if (e.Kind == SimEventKind.WeaponPickedUp && e.Actor == _localCombatantId)
                    floorSwapGun = e.Strength >= Slots.Floor ? e.Slot : -1;
                if (IsLocallyPredicted(e.Kind) && e.Actor == _localCombatantId)
                {
                    // The local prediction already produced this row; only the
                    // host-only floor-swap clear is adopted.
                    if (HostOnlyFloorSwap(in e, ref floorSwapGun)) Sim.Events.Add(ref e);
                    continue;
                }
                Sim.Events.Add(ref e);
            }
            queue.Clear();
        }

        /// True once for the SlotClear that names the gun a same-tick SlotSwap
        /// dropped to the floor.
        static bool HostOnlyFloorSwap(in SimEvent e, ref int floorSwapGun)
        {
            if (e.Kind != SimEventKind.WeaponSwapped || floorSwapGun < 0 || e.Weapon != floorSwapGun) return false;
            floorSwapGun = -1;
            return true;
        }

        static bool IsLocallyPredicted(SimEventKind kind)
        {
            switch (kind)
            {
                case SimEventKind.ShotFired:
                case SimEventKind.ReloadStarted:
                case SimEventKind.ShellInserted:
                case SimEventKind.WeaponSwapped:
                case SimEventKind.GrenadeThrown:
                case SimEventKind.MeleeSwing:
                    return true;
                default:
                    return false;
            }
        }

        /// Client roster: bind the persistent Sim's slot list to local views.
        void SyncNetworkRoster()
        {
            if (!NetSession.Active) return;
            SyncViews();
            if (LocalPlayer != null || IsDedicatedProcess) return;
            int id = NetSession.LocalCombatantId;
            if (id >= 0 && id < Sim.Combatants.Count) SetLocalCombatant(id);
        }

    }
}
