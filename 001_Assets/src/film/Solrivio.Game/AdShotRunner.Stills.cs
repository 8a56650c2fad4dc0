/*
 * Registration runs before the first scene loads: it reads the command line and, when the flag is
 * valid, hooks runner creation so that every new GameRunner gets one AdShotRunner with the folder
 * and count. Start then launches the Shoot coroutine, which waits for the clock and a local player
 * before handing the runner this object as its look override. While a still is taken, TryGetLook
 * supplies the yaw that Shoot computed. Results build up in a shared log that is written to disk
 * only after the override is released.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// `--adshots DIR [--adshots-count N]`: once the match's clock has run its warmup, the local
    /// player turns to face each of the first N bots in turn (3 by default) and a still is kept of
    /// each, HUD and gun in frame, as adshot-NN.png in DIR, with adshots.log beside them. It quits
    /// 0 when every still was kept, 1 when some were not, and 2 for a bad argument.
    /// </summary>
    public sealed partial class AdShotRunner : GameRunner.ILookOverride
    {
        public const string Flag = "--adshots";
        public const string CountFlag = "--adshots-count";
        public const string LogName = "adshots.log";
        public const int DefaultCount = 3;
        public const float WarmupSeconds = 3f;
        public const float SettleSeconds = 0.5f;

        private string _dir;
        private int _count;
        private GameRunner _runner;
        private float _yaw;
        private bool _looking;
        private readonly StringBuilder _log = new StringBuilder();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, Flag);
            if (at < 0) return;
            // The folder is the next argument unless that starts with "--", so "--adshots
            // --adshots-count 2" is refused for having no folder.
            string dir = at + 1 < args.Length && !args[at + 1].StartsWith("--", StringComparison.Ordinal) ? args[at + 1] : null;
            int count = DefaultCount;
            int c = Array.IndexOf(args, CountFlag);
            string error = dir == null ? Flag + " needs a folder" : null;
            // A bad count replaces any folder error. A missing value, a non-number, or 0 all fail
            // here.
            if (c >= 0 && (c + 1 >= args.Length || !int.TryParse(args[c + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 1))
                error = CountFlag + " needs a whole number of stills, 1 or more";
            if (error != null)
            {
                Debug.LogError("[Solrivio] adshots refused: " + error);
                // On a refusal nothing is hooked, so no runner ever gets the component.
                Application.Quit(2);
                return;
            }
            GameRunner.OnRunnerCreated += r =>
            {
                // The GetComponent check keeps a runner from getting a second component if the
                // event fires for it again.
                if (r == null || r.GetComponent<AdShotRunner>() != null) return;
                AdShotRunner a = r.gameObject.AddComponent<AdShotRunner>();
                // A relative folder is resolved against the working directory at the moment the
                // runner is created.
                a._dir = Path.GetFullPath(dir);
                a._count = count;
            };
        }

        /// <summary>
        /// Pitch is always level. The call reports false until Shoot has aimed at the first bot.
        /// </summary>
        public bool TryGetLook(out float yaw, out float pitch)
        {
            yaw = _yaw;
            pitch = 0f;
            return _looking;
        }

        private void Start()
        {
            _runner = GetComponent<GameRunner>();
            if (_runner == null || _dir == null) { enabled = false; return; }
            StartCoroutine(Shoot());
        }

        private IEnumerator Shoot()
        {
            while (!_runner.ClockStarted || _runner.LocalPlayer == null) yield return null;
            // Time is counted unscaled, so a paused or slowed time scale does not stretch the
            // warmup.
            for (float waited = 0f; waited < WarmupSeconds; waited += Time.unscaledDeltaTime) yield return null;
            Capturing = true;
            Directory.CreateDirectory(_dir);
            _runner.SetLookOverride(this);
            int kept = 0, bot = 0;
            var all = _runner.Sim.Combatants;
            for (int i = 0; i < all.Count && bot < _count; i++)
            {
                if (!all[i].IsBot) continue;
                bot++;
                CombatantState me = _runner.LocalPlayer;
                float dx = all[i].Position.X - me.Position.X, dz = all[i].Position.Z - me.Position.Z;
                // Atan2(dx, dz) gives the yaw from +Z towards +X. For example, a bot at dx = 1, dz
                // = 1 gives 45 degrees.
                _yaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
                _looking = true;
                for (float waited = 0f; waited < SettleSeconds; waited += Time.unscaledDeltaTime) yield return null;
                // Waiting for the end of the frame lets the capture include the fully drawn HUD.
                yield return new WaitForEndOfFrame();
                string file = "adshot-" + bot.ToString("00", CultureInfo.InvariantCulture) + ".png";
                try
                {
                    Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
                    // The texture is destroyed even when the write throws, and that exception is
                    // logged as FAILED.
                    try { File.WriteAllBytes(Path.Combine(_dir, file), tex.EncodeToPNG()); }
                    finally { UnityEngine.Object.Destroy(tex); }
                    // The kept count rises only after the file has been written.
                    kept++;
                    _log.Append("SHOT ").Append(file).Append(" facing ").Append(all[i].Name)
                        .Append(" yaw ").Append(_yaw.ToString("F1", CultureInfo.InvariantCulture)).Append('\n');
                }
                catch (Exception e) { _log.Append("FAILED ").Append(file).Append(": ").Append(e.Message).Append('\n'); }
            }
            // With fewer bots than requested, kept stays below the count, so the quit code is 1.
            if (bot < _count) _log.Append("only ").Append(bot).Append(" bot(s) in the match for ").Append(_count).Append(" still(s)\n");
            _looking = false;
            _runner.SetLookOverride(null);
            Capturing = false;
            // This write sits outside any try, so an exception here ends the coroutine before the
            // quit call.
            File.WriteAllText(Path.Combine(_dir, LogName), _log.ToString());
            Debug.Log("[Solrivio] adshots: " + kept + " of " + _count + " still(s) in " + _dir);
            Application.Quit(kept == _count ? 0 : 1);
        }
    }
}
