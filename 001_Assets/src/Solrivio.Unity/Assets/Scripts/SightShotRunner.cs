using System;
using Solrivio.Game.Net;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The sights-and-lasers photo harness: `--sightshots DIR` (or `?sightshots=1` on a page this
    /// machine serves) puts the local player in each <see cref="SightPoses"/> pose and keeps a picture
    /// of it. `--lasers-all` hands every bot a laser.
    /// </summary>
    public sealed class SightShotRunner : MonoBehaviour
    {
        public const string LasersAllFlag = "--lasers-all";

        /// <summary>Holds one behaviour switched off and gives it back as it was.</summary>
        public sealed class BehaviourHold
        {
            private Behaviour _held;
            private bool _wasEnabled;

            public void Hold(Behaviour b)
            {
                if (b == null || b == _held) return;
                Release();
                _held = b;
                _wasEnabled = b.enabled;
                b.enabled = false;
            }

            public void Release()
            {
                if (_held == null) return;
                _held.enabled = _wasEnabled;
                _held = null;
            }
        }

        /// <summary>
        /// True when the page address says yes to <paramref name="key"/> (present, and not 0/false/no)
        /// and the page is served by this machine: a stranger's link switches no harness on.
        /// </summary>
        public static bool LocalYes(string url, string key)
        {
            string v = LaunchQuery.HarnessUrlValue(url, key);
            if (v == null) return false;
            v = v.Trim();
            return !(v == "0" || string.Equals(v, "false", StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, "no", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>`--lasers-all` on the command line, or `?lasers-all=1` on a local page.</summary>
        public static bool LasersAllAsked(string[] args, string url)
        {
            if (args != null && Array.IndexOf(args, LasersAllFlag) >= 0) return true;
            return LocalYes(url, "lasers-all");
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            if (LasersAllAsked(Environment.GetCommandLineArgs(), Application.absoluteURL)) BotBrain.ForceLaserAll = true;
        }
    }
}
