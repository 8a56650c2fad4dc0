using System;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace Solrivio.Game
{
    /// <summary>
    /// The one way any match enters a map. The scene loads asynchronously behind a loading
    /// page; its activation is held back until shader warmup (<see cref="ShaderWarmup"/>)
    /// has finished or timed out, so the warmup's freeze hides behind the page. After
    /// activation the page stays up until the match clock starts (or the settle timeout
    /// runs out), then fades away. The phases are driven by <see cref="MapLoadPlan"/>.
    /// </summary>
    public sealed class MapLoader : MonoBehaviour
    {
        static MapLoader _active;

        string _scene;
        bool _showPage;
        MenuUi _ui;
        LoadingPage _page;
        AsyncOperation _op;
        readonly MapLoadPlan _plan = new MapLoadPlan();
        bool _waitsForWarmup = true;

        /// <summary>
        /// The last map any caller asked to load — recorded even when the request is dropped.
        /// </summary>
        public static string LastRequested { get; private set; }

        /// <summary>
        /// True once a load's shader warmup finished before its scene was activated; a
        /// warmup that timed out does not set it.
        /// </summary>
        public static bool WarmedThisLoad { get; set; }

        /// <summary>A load is in flight — the browser intro's launch gate
        /// (BootFlow.ReadyToLaunch) waits on this.</summary>
        public static bool Busy => _active != null;

        /// <summary>Should this load warm shaders? Not headless (batchmode) and not without
        /// a graphics device — neither has a rendering context.</summary>
        public static bool WaitsForWarmup(bool batchMode, bool nullGraphicsDevice) => !batchMode && !nullGraphicsDevice;

        public static bool WaitsForWarmupHere() => WaitsForWarmup(
            Application.isBatchMode, SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null);

        /// <summary>
        /// Load <paramref name="scene"/> behind a loading page (none on an unattended run).
        /// Returns false if a load is already in flight (the request is dropped; the
        /// in-flight one wins).
        /// </summary>
        public static bool Load(string scene)
        {
            LastRequested = scene;
            if (!Application.isPlaying) return false;
            if (_active != null) return false;     // a load is already in flight
            var go = new GameObject("Map Loader");
            DontDestroyOnLoad(go);
            go.AddComponent<MapLoader>().Begin(scene, showPage: !VideoSettings.IsUnattendedRun);
            return true;
        }

        void Begin(string scene, bool showPage)
        {
            _active = this;
            _scene = scene;
            _showPage = showPage;
            if (_showPage)
            {
                var ui = MenuUi.Create("Loading UI", LoadingPage.SortingOrder, UiScaleRule.Expand);
                DontDestroyOnLoad(ui.gameObject);
                ShowPage(scene, ui);
                // No clicks reach the scene being left while the page is up.
                if (EventSystem.current != null) EventSystem.current.enabled = false;
            }

            _waitsForWarmup = WaitsForWarmupHere();
            _op = SceneManager.LoadSceneAsync(scene);
            if (_op == null)
            {
                Debug.LogError("[Solrivio] MapLoader: '" + scene + "' could not be loaded asynchronously");
                Finish();
                SceneManager.LoadScene(scene);
                return;
            }
            // Activation waits for the warmup; without one the scene may activate at once.
            _op.allowSceneActivation = !_waitsForWarmup;
        }

        void Update()
        {
            if (_op == null) return;

            bool warmDone = _plan.Phase == MapLoadPhase.Warming && (!_waitsForWarmup || ShaderWarmup.WarmUpStep());
            var runner = GameRunner.Instance;
            bool sceneActive = _op.isDone;
            var phaseBefore = _plan.Phase;

            var inputs = new MapLoadInputs
            {
                WarmDone = warmDone || _plan.Phase != MapLoadPhase.Warming,
                WarmProgress = _waitsForWarmup ? ShaderWarmup.Progress : 1f,
                LoadProgress = _op.progress,
                SceneActive = sceneActive,
                HasRunner = runner != null,
                ClockStarted = runner != null && runner.ClockStarted,
                Dt = Time.unscaledDeltaTime,
            };
            _plan.Advance(in inputs);

            if (phaseBefore == MapLoadPhase.Warming && _plan.Phase != MapLoadPhase.Warming)
            {
                if (_waitsForWarmup && !_plan.WarmTimedOut) WarmedThisLoad = true;
                _op.allowSceneActivation = true;
            }

            if (_page != null)
            {
                string status = _plan.Phase == MapLoadPhase.Warming
                    ? (ShaderWarmup.Progress < 1f ? "PREPARING SHADERS" : "LOADING MAP")
                    : _plan.Phase == MapLoadPhase.Activating ? "LOADING MAP" : "GET READY";
                _page.SetProgress(_plan.Progress, status);
                _page.Tick(Time.unscaledDeltaTime);
            }

            if (_plan.Phase == MapLoadPhase.Done) Finish();
        }

        void ShowPage(string scene, MenuUi ui)
        {
            _ui = ui;
            _page = new LoadingPage();
            _page.Build(_ui, _ui.Stage, null);
            _page.OnShow(scene);
        }

        void Finish()
        {
            if (_active == this) _active = null;
            if (_page != null) _page.SnapBar();
            // The page canvas fades out on its own; this loader goes at once.
            if (_ui != null) LoadingFadeOut.Begin(_ui.gameObject);
            _ui = null;
            _page = null;
            _op = null;
            Kill(gameObject);
        }

        static void Kill(GameObject go)
        {
            if (go == null) return;
            if (Application.isPlaying) Destroy(go);
            else DestroyImmediate(go);
        }

        public LoadingPage Page => _page;
        public MenuUi PageCanvas => _ui;

        /// <summary>
        /// Test harness: put the page in front of the LIVE scene WITHOUT loading, and
        /// return the loader for synchronous <see cref="Page"/> stepping — with no load
        /// in flight its Update does nothing, so the test drives the page explicitly.
        /// <see cref="FinishForTest"/> ends it.
        /// </summary>
        public static MapLoader BeginForTest(string scene, MenuUi ui)
        {
            if (ui == null) return null;
            var loader = new GameObject("Map Loader (test)").AddComponent<MapLoader>();
            _active = loader;          // Busy true, exactly as a real load
            loader._scene = scene;
            loader._showPage = true;
            loader.ShowPage(scene, ui);
            return loader;
        }

        public void FinishForTest() => Finish();

        void OnDestroy() { if (_active == this) _active = null; if (_ui != null) Destroy(_ui.gameObject); }
    }
}
