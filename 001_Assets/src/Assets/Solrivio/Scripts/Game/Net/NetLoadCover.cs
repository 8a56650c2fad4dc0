using System;
using Solrivio.Game.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// The loading-progress cover a network match runs behind from the Join press
    /// to the first frame.
    ///
    /// It holds at `HeldProgress` while the scene loads, then fills to 100% as
    /// the scene settles (client) or the match clock starts (dedicated), and
    /// lifts. It lives on no scene: it is raised from the menu before the
    /// scene loads, and survives the load.
    /// </summary>
    public sealed class NetLoadCover : MonoBehaviour
    {
        /// <summary>How much of the bar the cover holds while the scene loads.</summary>
        public static float HeldProgress = 0.9f;

        /// <summary>How long a client's scene must run settled frames before the cover drops.</summary>
        public static float ClientSettleSeconds = 0.35f;

        /// <summary>The longest frame that still counts as a settled frame.</summary>
        public static float SettledFrameSeconds = 0.05f;

        /// <summary>The cover lifts after this many seconds whatever happens.</summary>
        public static float CapSeconds = 8f;

        /// <summary>
        /// A frame longer than this just after the scene lands is load work,
        /// not a frame of the running scene; it is also the most one tick of
        /// the page advances.
        /// </summary>
        public static float FreezeFrameSeconds = 0.25f;

        /// <summary>Whether a cover is up.</summary>
        public static bool Up { get { return _active != null; } }

        /// <summary>The scene the cover was raised for.</summary>
        public static string Scene { get; private set; }

        /// <summary>The cover that is up, or null.</summary>
        public static NetLoadCover Active { get { return _active; } }

        private static NetLoadCover _active;
        private static bool _hooked;

        private MenuUi _ui;
        private LoadingPage _page;
        private readonly NetLoadCoverPlan _plan = new NetLoadCoverPlan();
        private bool _sceneLive;

        /// <summary>Test seam: the canvas factory, so a test can build its own
        /// canvas. Nothing in the game sets it.</summary>
        public static Func<MenuUi> CanvasFactory;

        public LoadingPage Page { get { return _page; } }
        public MenuUi Canvas { get { return _ui; } }
        public NetLoadCoverPlan Plan { get { return _plan; } }

        /// <summary>
        /// Raises the cover for a scene. An unattended run or a dedicated
        /// server gets no cover.
        /// </summary>
        /// <returns>true if a cover is up.</returns>
        public static bool Show(string scene)
        {
            return Show(scene, VideoSettings.IsUnattendedRun, GameRunner.IsDedicatedProcess,
                NetSession.Role == NetRole.Client);
        }

        /// <summary>The decision `Show` uses, exposed so it is testable without
        /// building UI: an unattended instance or a dedicated server gets no cover.</summary>
        public static bool ShouldShow(bool unattended, bool dedicated)
        {
            return !unattended && !dedicated;
        }

        public static bool Show(string scene, bool unattended, bool dedicated, bool client)
        {
            if (!ShouldShow(unattended, dedicated)) return false;
            Scene = scene ?? "";
            if (!Application.isPlaying && CanvasFactory == null) return false;
            Hook();
            NetLoadCover cover = _active;
            if (cover == null)
            {
                MenuUi ui = CanvasFactory != null
                    ? CanvasFactory()
                    : MenuUi.Create("Net Load Cover UI", 390, UiScaleRule.Expand);
                if (ui == null) return false;

                var go = new GameObject("Net Load Cover");
                if (Application.isPlaying)
                {
                    DontDestroyOnLoad(go);
                    DontDestroyOnLoad(ui.gameObject);
                }

                cover = go.AddComponent<NetLoadCover>();
                cover._ui = ui;
                cover._page = new LoadingPage();
                cover._page.Build(ui, ui.Stage, null);
                _active = cover;
            }
            cover.Begin(Scene, client);
            return true;
        }

        private void Begin(string scene, bool client)
        {
            _plan.Reset(client);
            _sceneLive = false;
            if (_page == null) return;
            ScaleNow(_ui);
            _page.OnShow(scene);
            // Arriving from a screen must not fade in from nothing.
            _page.SkipFadeIn();
            ApplyPlan();
            FitNow();
        }

        /// <summary>
        /// Re-bake the scaler NOW instead of one frame late, by toggling it.
        /// Only a screen canvas whose scaler is active is touched.
        /// </summary>
        private static void ScaleNow(MenuUi ui)
        {
            if (!IsScreenCanvas(ui)) return;
            CanvasScaler scaler = ui.GetComponent<CanvasScaler>();
            if (scaler == null || !scaler.isActiveAndEnabled) return;
            scaler.enabled = false;
            scaler.enabled = true;
        }

        /// <summary>
        /// Fit the page's picture now, to the canvas size of the display the
        /// canvas renders on, rather than on the canvas's first resize.
        /// </summary>
        private void FitNow()
        {
            if (_page == null || !IsScreenCanvas(_ui)) return;
            Vector2 size = DisplaySizeOf(_ui.Canvas);
            if (size.x <= 0f || size.y <= 0f) return;
            _page.FitPictureTo(CanvasSizeFor(size, _ui.Canvas.scaleFactor));
        }

        /// <summary>
        /// The canvas size for a screen size: the screen divided by the canvas's
        /// scale factor. A screen with no size gives 1920 x 1080.
        /// </summary>
        public static Vector2 CanvasSizeFor(Vector2 screen, float scaleFactor)
        {
            if (screen.x <= 0f || screen.y <= 0f) return new Vector2(1920f, 1080f);
            float f = scaleFactor > 0.0001f ? scaleFactor : 1f;
            return new Vector2(screen.x / f, screen.y / f);
        }

        private static Vector2 DisplaySizeOf(Canvas canvas)
        {
            Vector2 size = canvas.renderingDisplaySize;
            int target = canvas.targetDisplay;
            if (target > 0 && target < Display.displays.Length)
            {
                Display d = Display.displays[target];
                size = new Vector2(d.renderingWidth, d.renderingHeight);
            }
            return size;
        }

        private static bool IsScreenCanvas(MenuUi ui)
        {
            return ui != null
                && !ui.IsTestCanvas
                && ui.Canvas != null
                && ui.Canvas.renderMode != RenderMode.WorldSpace;
        }

        private void ApplyPlan()
        {
            if (_page == null) return;
            _page.SetProgress(_plan.Progress, _plan.Status);
            _page.SnapBar();
        }

        private void Update()
        {
            GameRunner runner = GameRunner.Instance;
            Step(Time.unscaledDeltaTime, _sceneLive,
                runner != null, runner != null && runner.ClockStarted);
        }

        /// <returns>false once the cover has lifted: nothing is left to spin.</returns>
        public bool Step(float unscaledDt, bool sceneLive, bool hasRunner, bool clockStarted)
        {
            if (_active != this) return false;
            _plan.Advance(new NetLoadCoverInputs
            {
                SceneLive = sceneLive,
                HasRunner = hasRunner,
                ClockStarted = clockStarted,
                Dt = unscaledDt
            });

            if (_plan.LastFrameLive && _plan.Phase != NetLoadCoverPhase.Done && _page != null)
            {
                _page.Tick(Mathf.Min(unscaledDt, FreezeFrameSeconds > 0f ? FreezeFrameSeconds : unscaledDt));
            }

            ApplyPlan();
            if (_plan.Phase != NetLoadCoverPhase.Done) return true;

            Lift();
            return false;
        }

        private void Lift()
        {
            if (_active == this) _active = null;
            MenuUi ui = _ui;
            _ui = null;
            _page = null;
            if (ui != null) LoadingFadeOut.Begin(ui.gameObject);
            Kill(gameObject);
        }

        /// <summary>Gone at once, WITHOUT the fade.</summary>
        public static void HideNow()
        {
            NetLoadCover cover = _active;
            _active = null;
            if (cover == null) return;
            if (cover._ui != null) Kill(cover._ui.gameObject);
            cover._ui = null;
            cover._page = null;
            Kill(cover.gameObject);
        }

        /// <summary>Test seam: marks the scene as loaded without the global
        /// scene event.</summary>
        public void NoteSceneLoadedForTest() { _sceneLive = true; }

        private static void Hook()
        {
            if (_hooked || !Application.isPlaying) return;
            _hooked = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (_active != null) _active._sceneLive = true;
        }

        private void OnDestroy()
        {
            if (_active == this) _active = null;
            if (_ui != null) Kill(_ui.gameObject);
        }

        private static void Kill(GameObject go)
        {
            if (go == null) return;
            if (Application.isPlaying) Destroy(go);
            else DestroyImmediate(go);
        }
    }

    /// <summary>
    /// The bar's target and the cover's phase as data, advanced one frame at a
    /// time.
    /// </summary>
    public sealed class NetLoadCoverPlan
    {
        /// <summary>
        /// How many long frames just after the scene lands still count as load
        /// work rather than frames of the running scene.
        /// </summary>
        public const int LateFreezeFrames = 1;

        private int _lateFreezeLeft;

        /// <summary>
        /// A client drops the cover once its scene has run
        /// <see cref="NetLoadCover.ClientSettleSeconds"/> of settled frames; a
        /// dedicated server drops it once the match clock starts or there is
        /// no runner.
        /// </summary>
        public bool Client { get; private set; }

        /// <summary>Which thing this plan is currently showing.</summary>
        public NetLoadCoverPhase Phase { get; private set; }

        /// <summary>Real seconds counted toward <see cref="NetLoadCover.CapSeconds"/>.</summary>
        public float Seconds { get; private set; }

        /// <summary>Seconds spent on the landing frame and the late load frames after it.</summary>
        public float LoadSeconds { get; private set; }
        public bool LastFrameLive { get; private set; }

        /// <summary>Seconds the scene has run since it landed, late load frames excluded.</summary>
        public float LiveSeconds { get; private set; }

        /// <summary>Seconds of settled frames since the last long one.</summary>
        public float SettledSeconds { get; private set; }

        public bool TimedOut { get; private set; }
        public float Progress { get; private set; }

        public string Status
        {
            get { return Phase == NetLoadCoverPhase.Loading ? "LOADING MAP" : "GET READY"; }
        }

        public NetLoadCoverPlan()
        {
            Reset(false);
        }

        public void Reset(bool client)
        {
            Client = client;
            Phase = NetLoadCoverPhase.Loading;
            Seconds = 0f;
            LoadSeconds = 0f;
            LastFrameLive = false;
            _lateFreezeLeft = 0;
            LiveSeconds = 0f;
            SettledSeconds = 0f;
            TimedOut = false;
            Progress = Clamp01(NetLoadCover.HeldProgress);
        }

        /// <summary>
        /// One frame: moves the phase on, fills the bar while settling, and
        /// lifts at the cap.
        /// </summary>
        public void Advance(in NetLoadCoverInputs i)
        {
            LastFrameLive = false;
            if (Phase == NetLoadCoverPhase.Done) return;

            float dt = i.Dt > 0f ? i.Dt : 0f;

            if (Phase == NetLoadCoverPhase.Loading && i.SceneLive)
            {
                Phase = NetLoadCoverPhase.Settling;
                LoadSeconds = dt;
                _lateFreezeLeft = LateFreezeFrames;
            }
            else if (Phase == NetLoadCoverPhase.Settling && _lateFreezeLeft > 0
                && dt > NetLoadCover.FreezeFrameSeconds)
            {
                // A long frame right after landing is still load work.
                _lateFreezeLeft--;
                LoadSeconds += dt;
                SettledSeconds = 0f;
            }
            else if (Phase == NetLoadCoverPhase.Settling)
            {
                _lateFreezeLeft = 0;
                LastFrameLive = true;
                Seconds += dt;
                LiveSeconds += dt;
                if (dt <= NetLoadCover.SettledFrameSeconds) SettledSeconds += dt;
                else SettledSeconds = 0f;
            }
            else
            {
                Seconds += dt;
            }

            if (Phase == NetLoadCoverPhase.Settling)
            {
                bool arrived = Client
                    ? SettledSeconds >= NetLoadCover.ClientSettleSeconds
                    : !i.HasRunner || i.ClockStarted;
                if (arrived)
                {
                    Phase = NetLoadCoverPhase.Done;
                    Progress = 1f;
                    return;
                }

                // From the hold toward 1: a client over its settle time, a
                // dedicated server over half a second of live time.
                float fraction = Client
                    ? SettledSeconds / Mathf.Max(0.0001f, NetLoadCover.ClientSettleSeconds)
                    : LiveSeconds / 0.5f;
                float held = Clamp01(NetLoadCover.HeldProgress);
                float target = held + (1f - held) * Clamp01(fraction);
                if (target > Progress) Progress = target;
            }

            if (Seconds >= NetLoadCover.CapSeconds)
            {
                Phase = NetLoadCoverPhase.Done;
                Progress = 1f;
                TimedOut = true;
            }
        }

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }
    }
}
