using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Solrivio.Game
{
    /// Builds what each scene holds as it loads. A map scene (Shipment, Rust,
    /// Nuketown, Range) gets its GameRunner, wired the way GameRunner's
    /// "Wiring" fields expect: the player camera, the viewmodel camera, the
    /// body and unlit materials, the sun and an EventSystem. The Menu scene
    /// gets the menu's root, a camera and an EventSystem; on the first Menu
    /// load a `--map` request is forwarded to that map, which GameRunner.Awake
    /// then serves. Runners load their config through ConfigStore.
    public static class SceneBuilder
    {
        public const string MenuScene = "Menu";
        public static readonly string[] MapScenes = { "Shipment", "Rust", "Nuketown", "Range" };

        public const string BodyShader = "Universal Render Pipeline/Simple Lit";
        public const string UnlitShader = "Universal Render Pipeline/Unlit";

        static bool _mapRequestForwarded;
        static bool _firstSceneLoaded;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            _mapRequestForwarded = false;
            _firstSceneLoaded = false;
            // A match plays the player's saved config when there is one.
            GameRunner.ConfigLoader = ConfigStore.Load;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void FirstSceneLoaded() => _firstSceneLoaded = true;

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == MenuScene) BuildMenu();
            // A map that is the first scene is loaded again on the next frame, so the
            // HUD pieces that subscribe to HudRoot.Built at AfterSceneLoad see its runner.
            else if (Array.IndexOf(MapScenes, scene.name) >= 0 && !_firstSceneLoaded) SceneManager.LoadScene(scene.name);
            else if (Array.IndexOf(MapScenes, scene.name) >= 0) BuildMap(scene.name);
        }

        /// The menu's root, camera and EventSystem. A launch that asked for a
        /// map goes there straight from the first Menu load: to the named
        /// scene when the build ships it, else to the fallback map, where
        /// GameRunner.Awake keeps the scene it was loaded into.
        public static void BuildMenu()
        {
            if (!_mapRequestForwarded)
            {
                _mapRequestForwarded = true;
                // A serving process goes from here to its first rotation map.
                if (ServerRunner.ServerRequested())
                {
                    ServerRunner.BeginServing();
                    return;
                }
                string map = GameRunner.IsDedicatedProcess ? null : GameRunner.RequestedMap();
                if (map != null)
                {
                    SceneManager.LoadScene(Application.CanStreamedLevelBeLoaded(map) ? map : Solrivio.Sim.MapLayouts.Fallback);
                    return;
                }
            }

            var cameraObject = new GameObject("Menu Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<AudioListener>();
            BuildEventSystem();

            var root = new GameObject("Menu");
            root.AddComponent<MenuController>();
        }

        /// A map scene's runner and what it reads. The runner's GameObject
        /// stays inactive while it is wired, so GameRunner.Awake finds every
        /// field set.
        public static GameRunner BuildMap(string sceneName)
        {
            var runnerObject = new GameObject("GameRunner");
            runnerObject.SetActive(false);
            var runner = runnerObject.AddComponent<GameRunner>();
            runnerObject.AddComponent<DebugHud>();
            runner.MapName = sceneName;

            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            RenderSettings.sun = sun;

            int viewmodelBit = 1 << runner.ViewmodelLayer;
            var cameraObject = new GameObject("PlayerCamera");
            cameraObject.tag = "MainCamera";
            var worldCamera = cameraObject.AddComponent<Camera>();
            worldCamera.cullingMask = ~viewmodelBit;
            cameraObject.AddComponent<AudioListener>();
            var playerCamera = cameraObject.AddComponent<PlayerCamera>();
            playerCamera.Cam = worldCamera;

            // The gun draws in its own pass over the world, stacked on the
            // world camera, so it never clips into walls.
            var viewmodelObject = new GameObject("ViewmodelCamera");
            viewmodelObject.transform.SetParent(cameraObject.transform, false);
            var viewmodelCamera = viewmodelObject.AddComponent<Camera>();
            viewmodelCamera.cullingMask = viewmodelBit;
            viewmodelCamera.GetUniversalAdditionalCameraData().renderType = CameraRenderType.Overlay;
            worldCamera.GetUniversalAdditionalCameraData().cameraStack.Add(viewmodelCamera);

            runner.PlayerCamera = playerCamera;
            runner.ViewmodelCamera = viewmodelCamera;
            runner.BodyMaterial = new Material(Shader.Find(BodyShader)) { name = "Body" };
            runner.UnlitMaterial = new Material(Shader.Find(UnlitShader)) { name = "Unlit" };

            BuildEventSystem();

            runnerObject.SetActive(true);
            return runner;
        }

        static void BuildEventSystem()
        {
            var eventObject = new GameObject("EventSystem");
            eventObject.AddComponent<EventSystem>();
            eventObject.AddComponent<InputSystemUIInputModule>();
        }
    }
}
