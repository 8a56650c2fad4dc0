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
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData m_Data;

        internal Scene(SceneData data) { m_Data = data; }

        public string name { get { return m_Data == null ? null : m_Data.Name; } }
        public int buildIndex { get { return m_Data == null ? -1 : m_Data.BuildIndex; } }
        public bool IsValid() { return m_Data != null; }

        public static bool operator ==(Scene a, Scene b) { return a.m_Data == b.m_Data; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Data != b.m_Data; }
        public override bool Equals(object other) { return other is Scene s && s.m_Data == m_Data; }
        public bool Equals(Scene other) { return other.m_Data == m_Data; }
        public override int GetHashCode() { return m_Data == null ? 0 : m_Data.Handle; }
    }

    public static class SceneManager
    {
        static readonly List<string> s_BuildScenes = new List<string>();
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

        /// <summary>The scene new objects go to: the active one, or an untitled one before any load.</summary>
        internal static SceneData ActiveSceneData
        {
            get
            {
                if (s_Active == null)
                {
                    s_Active = new SceneData { Name = "", BuildIndex = -1 };
                }
                return s_Active;
            }
        }

        internal static SceneData DontDestroyOnLoadScene
        {
            get
            {
                if (s_DontDestroy == null) s_DontDestroy = new SceneData { Name = "DontDestroyOnLoad", BuildIndex = -1 };
                return s_DontDestroy;
            }
        }

        /// <summary>The player's start: the build's scene list, nothing loaded.</summary>
        internal static void Reset(IList<string> buildScenes)
        {
            s_BuildScenes.Clear();
            if (buildScenes != null) s_BuildScenes.AddRange(buildScenes);
            s_Pending.Clear();
            s_Active = null;
            s_DontDestroy = null;
        }

        public static Scene GetActiveScene() { return new Scene(ActiveSceneData); }

        internal static int BuildIndexOf(string sceneName)
        {
            for (int i = 0; i < s_BuildScenes.Count; i++)
                if (string.Equals(s_BuildScenes[i], sceneName, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode) { Queue(IndexOrError(sceneName), mode, null); }

        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            int index = IndexOrError(sceneName);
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

        static void Queue(int index, LoadSceneMode mode, AsyncOperation op)
        {
            if (index < 0) return;
            s_Pending.Enqueue(new PendingLoad { BuildIndex = index, Mode = mode, Operation = op });
        }

        /// <summary>Start of a frame: finish the loads asked for before it, in order. An async
        /// load held back by allowSceneActivation = false waits at 90% and holds the ones behind it.</summary>
        internal static void ProcessPendingLoads()
        {
            // Loads asked for while these load (from sceneLoaded) wait for the next frame.
            for (int n = s_Pending.Count; n > 0; n--)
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

        /// <summary>The first scene is loaded: raise sceneLoaded for it.</summary>
        internal static void EndFirstScene()
        {
            Raise(sceneLoaded, new Scene(s_Active), LoadSceneMode.Single);
        }

        /// <summary>Loads a scene of the build: the objects of the loaded scenes go (for Single),
        /// an empty scene of that name comes in, and sceneLoaded lets the game fill it.</summary>
        internal static void LoadNow(int buildIndex, LoadSceneMode mode)
        {
            var scene = new SceneData { Name = s_BuildScenes[buildIndex], BuildIndex = buildIndex };
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in new List<GameObject>(World.LiveObjects()))
                    if (go.transform.parent == null && go.m_Scene != s_DontDestroy && !go.m_Destroyed)
                        World.DestroyGameObject(go);
                s_Active = null;
            }
            if (mode == LoadSceneMode.Single || s_Active == null) s_Active = scene;
            Raise(sceneLoaded, new Scene(scene), mode);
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
