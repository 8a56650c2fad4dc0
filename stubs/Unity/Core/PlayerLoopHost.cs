// Stand-in for Unity: the player loop of the headless player. It runs the game's
// [RuntimeInitializeOnLoadMethod] methods in Unity's order, loads the first scene of the build,
// then runs frames (OnGUI after LateUpdate) until Application.Quit, and returns Quit's exit code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoopHost
    {
        /// <summary>Start of a frame, after scene loads (input devices take their events here).</summary>
        internal static event Action EarlyUpdate;
        /// <summary>After LateUpdate (canvases, cameras and the audio mix run here).</summary>
        internal static event Action PostLateUpdate;

        static readonly RuntimeInitializeLoadType[] s_BeforeScene =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
        };

        /// <summary>Runs the player: <paramref name="scenes"/> is the build's scene list, the first
        /// one loaded at start. Returns the exit code given to Application.Quit.</summary>
        public static int Run(IEnumerable<Assembly> gameAssemblies, IList<string> scenes)
        {
            World.Clear();
            SceneManager.Reset(scenes);
            Time.Reset();
            Application.s_QuitRequested = false;
            Application.s_ExitCode = 0;

            bool hasScene = scenes != null && scenes.Count > 0;
            List<(MethodInfo method, RuntimeInitializeLoadType when)> inits = FindInitMethods(gameAssemblies);
            foreach (RuntimeInitializeLoadType stage in s_BeforeScene)
            {
                if (stage == RuntimeInitializeLoadType.BeforeSceneLoad && hasScene) SceneManager.BeginFirstScene(0);
                RunInits(inits, stage);
            }
            if (hasScene) SceneManager.EndFirstScene();
            RunInits(inits, RuntimeInitializeLoadType.AfterSceneLoad);

            var clock = Stopwatch.StartNew();
            double due = 0;
            while (!Application.s_QuitRequested)
            {
                float step = Time.FrameStep;
                RunFrame(step);
                // Batch mode runs frames back to back, unless a network link is up: its peers keep wall time.
                if (!Application.isBatchMode || Unity.Netcode.NetworkManager.s_Listening > 0)
                {
                    due += step;
                    double wait = due - clock.Elapsed.TotalSeconds;
                    if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
                    else if (wait < -1.0) due = clock.Elapsed.TotalSeconds;
                }
            }

            World.SendToAll(t => t.OnApplicationQuit);
            Application.RaiseQuitting();
            World.Clear();
            PlayerPrefs.Save();
            return Application.s_ExitCode;
        }

        static void RunFrame(float step)
        {
            Time.BeginFrame(step);
            SceneManager.ProcessPendingLoads();
            Raise(EarlyUpdate);
            World.RunStarts();
            while (Time.NextFixedStep())
            {
                try { World.RunFixedUpdate(); }
                finally { Time.EndFixedStep(); }
            }
            World.RunStarts();
            World.RunUpdate();
            World.StepCoroutines(Coroutine.WaitKind.NextFrame);
            World.RunLateUpdate();
            Raise(PostLateUpdate);
            World.RunOnGUI(GUI.FrameEvent());
            World.StepCoroutines(Coroutine.WaitKind.EndOfFrame);
            World.FlushDestroys();
        }

        static void Raise(Action hooks)
        {
            if (hooks == null) return;
            foreach (Action a in hooks.GetInvocationList())
            {
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static List<(MethodInfo, RuntimeInitializeLoadType)> FindInitMethods(IEnumerable<Assembly> assemblies)
        {
            var found = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Assembly asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type type in types)
                {
                    if (type.IsGenericTypeDefinition) continue;
                    foreach (MethodInfo m in type.GetMethods(flags))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr == null) continue;
                        if (m.GetParameters().Length != 0 || m.IsGenericMethodDefinition)
                        {
                            Debug.LogError("RuntimeInitializeOnLoadMethod " + type.FullName + "." + m.Name + " must be static and take no parameters.");
                            continue;
                        }
                        found.Add((m, attr.loadType));
                    }
                }
            }
            return found;
        }

        static void RunInits(List<(MethodInfo method, RuntimeInitializeLoadType when)> inits, RuntimeInitializeLoadType stage)
        {
            foreach (var init in inits)
            {
                if (init.when != stage) continue;
                try { init.method.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
