// Stand-in for Unity: UnityEngine.SceneManagement. The scenes in the build are the player's
// list; loading a scene unloads the objects of the loaded ones (not DontDestroyOnLoad ones),
// makes a new empty scene of that name active and raises sceneLoaded, where the game's own
// code builds what the scene holds.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        static int s_NextHandle;
        public readonly int Handle = ++s_NextHandle;
        public string Name;
        public int BuildIndex;
        public bool Loaded;
        public string Path { get { return BuildIndex < 0 ? "" : "Assets/Scenes/" + Name + ".unity"; } }
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData m_Data;

        internal Scene(SceneData data) { m_Data = data; }

        internal SceneData Data { get { return m_Data; } }

        public int handle { get { return m_Data == null ? 0 : m_Data.Handle; } }
        public string name { get { return m_Data == null ? null : m_Data.Name; } }
        public string path { get { return m_Data == null ? null : m_Data.Path; } }
        public int buildIndex { get { return m_Data == null ? -1 : m_Data.BuildIndex; } }
        public bool isLoaded { get { return m_Data != null && m_Data.Loaded; } }
        public bool IsValid() { return m_Data != null; }
        public int rootCount { get { return GetRootGameObjects().Length; } }

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            if (m_Data == null) return roots.ToArray();
            foreach (GameObject go in World.LiveObjects())
                if (go.transform.parent == null && go.m_Scene == m_Data) roots.Add(go);
            return roots.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) { return a.m_Data == b.m_Data; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Data != b.m_Data; }
        public override bool Equals(object other) { return other is Scene s && s.m_Data == m_Data; }
        public bool Equals(Scene other) { return other.m_Data == m_Data; }
        public override int GetHashCode() { return handle; }
    }

    public static class SceneManager
    {
        static readonly List<string> s_BuildScenes = new List<string>();
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static readonly Queue<PendingLoad> s_Pending = new Queue<PendingLoad>();
        static SceneData s_Active;
        static SceneData s_DontDestroy;

        sealed class PendingLoad
        {
            public int BuildIndex;
            public LoadSceneMode Mode;
            public AsyncOperation Operation;
        }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount { get { return s_Loaded.Count; } }
        public static int sceneCountInBuildSettings { get { return s_BuildScenes.Count; } }

        /// <summary>The scene new objects go to: the active one, or an untitled one before any load.</summary>
        internal static SceneData ActiveSceneData
        {
            get
            {
                if (s_Active == null)
                {
                    s_Active = new SceneData { Name = "", BuildIndex = -1, Loaded = true };
                    s_Loaded.Add(s_Active);
                }
                return s_Active;
            }
        }

        internal static SceneData DontDestroyOnLoadScene
        {
            get
            {
                if (s_DontDestroy == null) s_DontDestroy = new SceneData { Name = "DontDestroyOnLoad", BuildIndex = -1, Loaded = true };
                return s_DontDestroy;
            }
        }

        /// <summary>The player's start: the build's scene list, nothing loaded.</summary>
        internal static void Reset(IList<string> buildScenes)
        {
            s_BuildScenes.Clear();
            if (buildScenes != null) s_BuildScenes.AddRange(buildScenes);
            s_Loaded.Clear();
            s_Pending.Clear();
            s_Active = null;
            s_DontDestroy = null;
        }

        public static Scene GetActiveScene() { return new Scene(ActiveSceneData); }

        public static bool SetActiveScene(Scene scene)
        {
            if (scene.Data == null || !s_Loaded.Contains(scene.Data)) return false;
            SceneData old = s_Active;
            s_Active = scene.Data;
            if (old != s_Active) RaiseActiveChanged(old, s_Active);
            return true;
        }

        public static Scene GetSceneAt(int index) { return new Scene(s_Loaded[index]); }

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData s in s_Loaded)
                if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) return new Scene(s);
            return default(Scene);
        }

        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            foreach (SceneData s in s_Loaded)
                if (s.BuildIndex == buildIndex) return new Scene(s);
            return default(Scene);
        }

        internal static int BuildIndexOf(string sceneName)
        {
            for (int i = 0; i < s_BuildScenes.Count; i++)
                if (string.Equals(s_BuildScenes[i], sceneName, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode) { Queue(IndexOrError(sceneName), mode, null); }
        public static void LoadScene(int sceneBuildIndex) { LoadScene(sceneBuildIndex, LoadSceneMode.Single); }
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { Queue(CheckIndex(sceneBuildIndex), mode, null); }

        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            int index = IndexOrError(sceneName);
            if (index < 0) return null;
            var op = new AsyncOperation();
            Queue(index, mode, op);
            return op;
        }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { return LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            int index = CheckIndex(sceneBuildIndex);
            if (index < 0) return null;
            var op = new AsyncOperation();
            Queue(index, mode, op);
            return op;
        }

        static int IndexOrError(string sceneName)
        {
            int index = BuildIndexOf(sceneName);
            if (index < 0)
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return index;
        }

        static int CheckIndex(int index)
        {
            if (index < 0 || index >= s_BuildScenes.Count)
            {
                Debug.LogError("Cannot load scene: Invalid scene index " + index + ". Use a number from 0 to " + (s_BuildScenes.Count - 1) + ".");
                return -1;
            }
            return index;
        }

        static void Queue(int index, LoadSceneMode mode, AsyncOperation op)
        {
            if (index < 0) return;
            s_Pending.Enqueue(new PendingLoad { BuildIndex = index, Mode = mode, Operation = op });
        }

        /// <summary>Start of a frame: finish the loads asked for earlier, in order. An async
        /// load held back by allowSceneActivation = false waits at 90% and holds the ones behind it.</summary>
        internal static void ProcessPendingLoads()
        {
            while (s_Pending.Count > 0)
            {
                PendingLoad next = s_Pending.Peek();
                if (next.Operation != null && !next.Operation.allowSceneActivation)
                {
                    next.Operation.m_Progress = 0.9f;
                    return;
                }
                s_Pending.Dequeue();
                LoadNow(next.BuildIndex, next.Mode);
                if (next.Operation != null) next.Operation.Complete();
            }
        }

        /// <summary>The player's first scene becomes the active one before the BeforeSceneLoad
        /// methods run, so what they create belongs to it (as in Unity).</summary>
        internal static void BeginFirstScene(int buildIndex)
        {
            SceneData scene = ActiveSceneData;
            scene.Name = s_BuildScenes[buildIndex];
            scene.BuildIndex = buildIndex;
        }

        /// <summary>The first scene is loaded: raise activeSceneChanged and sceneLoaded for it.</summary>
        internal static void EndFirstScene()
        {
            RaiseActiveChanged(null, s_Active);
            Raise(sceneLoaded, new Scene(s_Active), LoadSceneMode.Single);
        }

        /// <summary>Loads a scene of the build: the objects of the loaded scenes go (for Single),
        /// an empty scene of that name comes in, and sceneLoaded lets the game fill it.</summary>
        internal static void LoadNow(int buildIndex, LoadSceneMode mode)
        {
            var scene = new SceneData { Name = s_BuildScenes[buildIndex], BuildIndex = buildIndex };
            SceneData oldActive = s_Active;
            if (mode == LoadSceneMode.Single)
            {
                SceneData[] unloading = s_Loaded.ToArray();
                foreach (GameObject go in new List<GameObject>(World.LiveObjects()))
                    if (go.transform.parent == null && go.m_Scene != s_DontDestroy && !go.m_Destroyed)
                        World.DestroyGameObject(go);
                s_Loaded.Clear();
                s_Active = null;
                foreach (SceneData s in unloading)
                {
                    s.Loaded = false;
                    Raise(sceneUnloaded, new Scene(s));
                }
            }
            scene.Loaded = true;
            s_Loaded.Add(scene);
            if (mode == LoadSceneMode.Single || s_Active == null)
            {
                s_Active = scene;
                RaiseActiveChanged(oldActive, scene);
            }
            Raise(sceneLoaded, new Scene(scene), mode);
        }

        static void RaiseActiveChanged(SceneData from, SceneData to)
        {
            Raise(activeSceneChanged, new Scene(from), new Scene(to));
        }

        // Each handler on its own: one that throws is logged and the rest still run.
        static void Raise(Delegate handlers, params object[] args)
        {
            if (handlers == null) return;
            foreach (Delegate d in handlers.GetInvocationList())
            {
                try { d.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
