/*
 * Keeps one hidden watcher object alive across scene loads in processes that are not dedicated and
 * have a graphics device. Each frame it passes every cached active MenuUi to GunsmithPreview.Scan.
 * The cache is rebuilt on enable, after any scene load, when the cursor leaves the locked state,
 * and otherwise on a timer: every 0.25 seconds, or every second while the cursor is locked.
 * Between rebuilds the cached list is reused as it is.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Solrivio.Game
{
    public sealed class GunsmithPreviewWatcher : MonoBehaviour
    {
        public const float RescanSeconds = 0.25f;

        // Rescan more slowly while the cursor is locked.
        public const float LockedRescanSeconds = 1f;

        readonly List<MenuUi> _canvases = new List<MenuUi>(4);

        bool _rescan = true;
        float _nextScan;
        /// <summary>
        /// The previous frame's lock state; a change from Locked to anything else counts as a
        /// release.
        /// </summary>
        CursorLockMode _lastLock;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (GameRunner.IsDedicatedProcess)
            {
                return;
            }

            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            // Skips creating a second watcher if one already exists.
            if (FindAnyObjectByType<GunsmithPreviewWatcher>() != null)
            {
                return;
            }

            var go = new GameObject("Gunsmith Preview Watcher");
            go.hideFlags = HideFlags.HideInHierarchy;
            DontDestroyOnLoad(go);
            go.AddComponent<GunsmithPreviewWatcher>();
        }

        void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            _rescan = true;
        }

        void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            _rescan = true;
        }

        void LateUpdate()
        {
            // Unscaled time keeps the rescan timer running while Time.timeScale is zero.
            var now = Time.unscaledTime;
            var locked = Cursor.lockState == CursorLockMode.Locked;
            var released = !locked && _lastLock == CursorLockMode.Locked;
            _lastLock = Cursor.lockState;

            // Releasing the cursor rescans right away instead of waiting out the slow back-off.
            if (_rescan || released || now >= _nextScan)
            {
                _rescan = false;
                // For example, a rescan at 10 seconds with the cursor locked schedules the next
                // one at 11; unlocked, at 10.25.
                _nextScan = now + (locked ? LockedRescanSeconds : RescanSeconds);
                _canvases.Clear();
                var all = FindObjectsByType<MenuUi>(FindObjectsInactive.Exclude);
                for (var i = 0; i < all.Length; i++)
                {
                    var ui = all[i];
                    if (ui != null)
                    {
                        _canvases.Add(ui);
                    }
                }
            }

            for (var i = 0; i < _canvases.Count; i++)
            {
                var ui = _canvases[i];
                // A MenuUi destroyed since the last rebuild compares equal to null and is skipped.
                if (ui == null)
                {
                    continue;
                }

                GunsmithPreview.Scan(ui);
            }
        }
    }
}
