/*
 * Compiles shaders ahead of use in two parts: a variant collection loaded from Resources and a set
 * of pipeline states loaded from StreamingAssets for the current graphics device type. Both load
 * lazily on first access, and the result, even null, is cached for the process. A loading screen
 * calls WarmUpStep each frame and reads Progress until the step returns true, or calls WarmUpAll
 * to finish at once; the states warm runs as jobs, and a single static handle keeps at most one
 * batch in flight. Separately, a command-line flag starts a trace of pipeline states before the
 * first scene, and the trace is saved when the application quits.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrivio.Game
{
    /// <summary>
    /// Shader warm-up during loading: compiles the shader variant collection kept in
    /// Resources and the pipeline states traced for the running graphics API, kept in
    /// StreamingAssets. With the trace flag on the command line, the pipeline states
    /// used by the process are recorded and saved on quit.
    /// </summary>
    public static class ShaderWarmup
    {
        public const string ResourcePath = "ShaderWarmup/SolrivioVariants";

        /// <summary>Variants compiled per background step.</summary>
        public const int VariantsPerStep = 12;
        /// <summary>
        /// Pipeline states scheduled per job batch in WarmUpStep.
        /// </summary>
        public const int StatesPerStep = 48;

        public const string TraceFlag = "--trace-shaders";
        public const string TraceFolder = "Warmup";

        private static ShaderVariantCollection _collection;
        private static bool _collectionLoaded;
        private static GraphicsStateCollection _states;
        private static bool _statesLoaded;
        private static Unity.Jobs.JobHandle _statesJob;
        /// <summary>
        /// True while _statesJob holds a batch that has not yet been completed.
        /// </summary>
        private static bool _statesJobPending;
        /// <summary>
        /// Non-null only while tracing; SaveTrace clears it.
        /// </summary>
        private static GraphicsStateCollection _trace;
        private static string _tracePath;

        public static ShaderVariantCollection Collection
        {
            get
            {
                if (!_collectionLoaded)
                {
                    // Set before the load, so a missing asset is looked up only once and stays
                    // null.
                    _collectionLoaded = true;
                    _collection = Resources.Load<ShaderVariantCollection>(ResourcePath);
                }
                return _collection;
            }
        }

        /// <summary>
        /// The traced pipeline states for the running graphics API. The file is keyed
        /// by the device type, and a bundle recorded on another API is ignored.
        /// </summary>
        public static GraphicsStateCollection States
        {
            get
            {
                if (_statesLoaded)
                {
                    return _states;
                }
                _statesLoaded = true;
                // On WebGL there are no traced states, and Progress and the warm methods skip
                // them.
                if (Application.platform == RuntimePlatform.WebGLPlayer)
                {
                    return null;
                }
                try
                {
                    // The path is StreamingAssets/Warmup/<device type>.graphicsstate, for example
                    // Vulkan.graphicsstate.
                    string path = Path.Combine(Application.streamingAssetsPath, TraceFolder,
                        TraceFileName(SystemInfo.graphicsDeviceType));
                    if (!File.Exists(path))
                    {
                        return null;
                    }
                    GraphicsStateCollection loaded = new GraphicsStateCollection(path);
                    // A file whose recorded device type differs from the running one is discarded,
                    // and States stays null.
                    _states = loaded.graphicsDeviceType == SystemInfo.graphicsDeviceType ? loaded : null;
                }
                catch (Exception error)
                {
                    // Any read failure is logged and treated as no states; _statesLoaded is
                    // already set, so the read is not retried.
                    Debug.LogWarning("[Solrivio] Shader warm-up: could not read the traced pipeline states: "
                        + error.Message);
                    _states = null;
                }
                return _states;
            }
        }

        public static string TraceFileName(GraphicsDeviceType api)
        {
            return api + ".graphicsstate";
        }

        /// <summary>Done/total over both collections, for the loading screen.</summary>
        public static float Progress
        {
            get
            {
                // Weighted by count across both collections: 100 variants with 40 warmed plus 300
                // states with 60 done gives 100/400 = 0.25.
                float done = 0f;
                float total = 0f;
                ShaderVariantCollection variants = Collection;
                if (variants != null && variants.variantCount > 0)
                {
                    total += variants.variantCount;
                    done += variants.isWarmedUp ? variants.variantCount : variants.warmedUpVariantCount;
                }
                GraphicsStateCollection states = States;
                if (states != null && states.totalGraphicsStateCount > 0)
                {
                    total += states.totalGraphicsStateCount;
                    done += states.isWarmedUp ? states.totalGraphicsStateCount : states.completedWarmupCount;
                }
                // With nothing to warm, progress is reported as complete.
                return total <= 0f ? 1f : Mathf.Clamp01(done / total);
            }
        }

        /// <summary>One budgeted step of the background warm (call once per frame while
        /// loading); true when both collections are compiled.</summary>
        public static bool WarmUpStep()
        {
            bool doneVariants = true;
            ShaderVariantCollection coll = Collection;
            if (coll != null && !coll.isWarmedUp)
            {
                // Compiles up to VariantsPerStep variants on this call and reports whether the
                // collection is finished.
                doneVariants = coll.WarmUpProgressively(VariantsPerStep);
            }
            bool doneStates = true;
            GraphicsStateCollection trace = States;
            if (trace != null && !trace.isWarmedUp)
            {
                // A new batch starts only once the previous one is done.
                if (_statesJobPending && _statesJob.IsCompleted)
                {
                    // Completing the finished handle syncs that job before the handle is reused
                    // for the next batch.
                    _statesJob.Complete();
                    _statesJobPending = false;
                }
                if (!_statesJobPending && !trace.isWarmedUp)
                {
                    _statesJob = trace.WarmUpProgressively(StatesPerStep);
                    _statesJobPending = true;
                }
                // States finish over several frames, so this stays false until a later call sees
                // the collection fully warmed.
                doneStates = trace.isWarmedUp;
            }
            // A missing collection counts as done, so with neither present the first call returns
            // true.
            return doneVariants && doneStates;
        }

        /// <summary>Non-budgeted warm of both collections, waiting for the states job.</summary>
        public static void WarmUpAll()
        {
            ShaderVariantCollection coll = Collection;
            if (coll != null && !coll.isWarmedUp)
            {
                coll.WarmUp();
            }
            GraphicsStateCollection trace = States;
            if (trace != null && !trace.isWarmedUp)
            {
                // Any pending batch is completed first, so the full warm does not overlap it.
                if (_statesJobPending)
                {
                    _statesJob.Complete();
                    _statesJobPending = false;
                }
                // Blocks until every remaining state is compiled.
                trace.WarmUp(default(Unity.Jobs.JobHandle)).Complete();
            }
        }

        /// <summary>
        /// A single status line with variant and state counts, the device type and, while tracing,
        /// the trace path.
        /// </summary>
        public static string Describe()
        {
            ShaderVariantCollection variants = Collection;
            GraphicsStateCollection states = States;
            return "shader_warmup variants " + (variants != null ? variants.variantCount.ToString() : "none")
                + " warmed " + (variants != null ? (variants.isWarmedUp ? variants.variantCount : variants.warmedUpVariantCount).ToString() : "0")
                + " states " + (states != null ? states.totalGraphicsStateCount.ToString() : "none")
                + " api " + SystemInfo.graphicsDeviceType
                + (_trace != null ? " tracing " + _tracePath : "");
        }

        /// <summary>
        /// Traces the pipeline states produced over the whole process when the
        /// --trace-shaders flag is on the command line.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void MaybeStartTrace()
        {
            // Called before the first scene loads, so the trace covers states created from then
            // on; without a usable flag value nothing starts.
            string path = TracePathFrom(Environment.GetCommandLineArgs());
            if (path == null)
            {
                return;
            }
            try
            {
                _trace = new GraphicsStateCollection();
                _trace.BeginTrace();
                _tracePath = path;
                // Subscribed only after BeginTrace succeeds, so a failed start leaves nothing to
                // save.
                Application.quitting += SaveTrace;
                Debug.Log("[Solrivio] Shader warm-up: tracing pipeline states to " + path);
            }
            catch (Exception error)
            {
                Debug.LogWarning("[Solrivio] Shader warm-up: tracing is not available here: " + error.Message);
                _trace = null;
            }
        }

        /// <summary>The value after the trace flag, or null.</summary>
        public static string TracePathFrom(string[] args)
        {
            if (args == null)
            {
                return null;
            }
            // Requiring i + 1 < Length guarantees a following argument, so a flag at the very end
            // is ignored; "--trace-shaders out/Vulkan.graphicsstate" returns the path, while
            // "--trace-shaders -batchmode" skips that pair and keeps scanning.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == TraceFlag && !string.IsNullOrEmpty(args[i + 1]) && !args[i + 1].StartsWith("-"))
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        private static void SaveTrace()
        {
            if (_trace == null)
            {
                return;
            }
            try
            {
                _trace.EndTrace();
                // A relative trace path resolves against the working directory, and its parent
                // folder is created if missing.
                string directory = Path.GetDirectoryName(Path.GetFullPath(_tracePath));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // SaveToFile reports success as a bool, which only changes the log text.
                bool saved = _trace.SaveToFile(_tracePath);
                Debug.Log("[Solrivio] Shader warm-up: traced " + _trace.variantCount + " variants, "
                    + _trace.totalGraphicsStateCount + " states on " + SystemInfo.graphicsDeviceType
                    + (saved ? " -> " + _tracePath : " (save FAILED)"));
            }
            catch (Exception error)
            {
                Debug.LogWarning("[Solrivio] Shader warm-up: could not save the trace: " + error.Message);
            }
            // Cleared even after a failure, so any later call returns early.
            _trace = null;
        }
    }
}
