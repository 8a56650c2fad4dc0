using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using Solrivio.Game.Net;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The sights-and-lasers photo harness: `--sightshots DIR` (or `?sightshots=1` on a page this
    /// machine serves) puts the local player in each <see cref="SightPoses"/> pose of the map it runs
    /// on - stood at the pose's spot and facing, the pose's gun and sight, laser, aim and crouch - and
    /// keeps NN-name.png of it in DIR with sightshots.log; the player's sight prefs are put back at the
    /// end. It quits 0 when every pose was shot, 3 when one failed, 2 for a bad argument; an address
    /// run holds the last pose on screen instead of quitting. `--lasers-all` hands every bot a laser.
    /// The bots are held still through the run (a quitting run gives them back at the end); a pose that
    /// wants a body stands one of them as its target dummy.
    /// </summary>
    public sealed class SightShotRunner : MonoBehaviour, GameRunner.ILookOverride
    {
        public const string LasersAllFlag = "--lasers-all";
        public const string LogName = "sightshots.log";
        public const int ExitIncomplete = 3;
        public const float WarmupSeconds = 1.5f;
        public const float SettleSeconds = 0.6f;
        /// <summary>Seconds from a pose's action (shot, reload, jump, raise) to the shutter, at the least.</summary>
        public const float ActionSeconds = 0.1f;

        private SightShotArgs _args;
        private bool _fromPage;
        private GameRunner _runner;
        private float _yaw;
        private float _pitch;
        private bool _hardcore;
        private BotManager _bots;
        private int _dummy = -1;
        private CombatantState _target;
        private bool _looking;
        private readonly SightPrefHold _prefs = new SightPrefHold();
        private readonly StringBuilder _log = new StringBuilder();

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
            SightShotArgs args = SightShotArgs.Parse(Environment.GetCommandLineArgs());
            bool fromPage = args == null;
            if (fromPage) args = SightShotArgs.FromUrl(Application.absoluteURL);
            if (args == null) return;
            if (args.Error != null)
            {
                Debug.LogError("[Solrivio] sightshots refused: " + args.Error);
                if (!fromPage) Application.Quit(2);
                return;
            }
            GameRunner.OnRunnerCreated += r =>
            {
                if (r == null || r.GetComponent<SightShotRunner>() != null) return;
                SightShotRunner s = r.gameObject.AddComponent<SightShotRunner>();
                s._args = args;
                s._fromPage = fromPage;
            };
        }

        public bool TryGetLook(out float yaw, out float pitch)
        {
            yaw = _yaw;
            pitch = _pitch;
            return _looking;
        }

        private void Line(string s) { _log.Append(s).Append('\n'); Debug.Log("[Solrivio] sightshots: " + s); }

        private void Start()
        {
            _runner = GetComponent<GameRunner>();
            if (_runner == null || _args == null) { enabled = false; return; }
            StartCoroutine(Run());
        }

        private void OnDestroy()
        {
            _prefs.Restore();
        }

        private IEnumerator Run()
        {
            while (!_runner.ClockStarted || _runner.LocalPlayer == null) yield return null;
            _bots = GetComponent<BotManager>();
            HoldBots(true);
            _hardcore = _runner.Config.HardcoreHud;
            for (float waited = 0f; waited < WarmupSeconds; waited += Time.unscaledDeltaTime) yield return null;
            SightPose[] poses = SightPoses.ForRun(_runner.MapName, _args.Poses, _args.Sight, _args.SightAsked);
            string dir = _fromPage || string.IsNullOrEmpty(_args.Dir) ? null : Path.GetFullPath(_args.Dir);
            if (dir != null) Directory.CreateDirectory(dir);
            if (_args.Width > 0) Screen.SetResolution(_args.Width, _args.Height, FullScreenMode.Windowed);
            if (_args.QualityTier >= 0) QualityTiers.Apply(_args.QualityTier);
            if (_args.NoHud && HudRoot.Instance != null) HudRoot.Instance.SetHidden(true);
            if (_runner.Input != null) _runner.Input.Enabled = false;
            _runner.SetLookOverride(this);
            Line("sightshots start map " + _runner.MapName + " poses " + poses.Length + " sight " + SightFits.Slug(_args.Sight));
            int shot = 0, failed = 0;
            for (int i = 0; i < poses.Length; i++)
            {
                SightPose p = poses[i];
                string file = p.Number.ToString("00", CultureInfo.InvariantCulture) + "-" + p.Name + ".png";
                string why = Stage(p);
                if (why != null) { failed++; Line("FAILED " + file + ": " + why); continue; }
                float hold = SettleSeconds + (_args.Hold ? _args.HoldSeconds : 0f);
                for (float waited = 0f; waited < hold; waited += Time.unscaledDeltaTime) yield return null;
                // The pose's action at the shutter: a shot's kick, a reload, a jump's landing, the aim's raise
                // (held at the pose's first RaiseAt fraction); the match is paused on it for the shot.
                Buttons act = p.Action == SightAction.Kick ? Buttons.Fire : p.Action == SightAction.Reload ? Buttons.Reload
                    : p.Action == SightAction.Land ? Buttons.Jump : p.Action == SightAction.Raise ? Buttons.Ads : Buttons.None;
                if (act != Buttons.None && _runner.Input != null)
                {
                    CombatantState me = _runner.LocalPlayer;
                    if (act == Buttons.Reload) me.Weapons[me.CurrentSlot].Rounds--;
                    _runner.Input.SetScriptedInput(0f, 0f, _runner.Input.ForcedHeld | (act & Buttons.Ads), act);
                    float rise = p.RaiseAt != null && p.RaiseAt.Length > 0 ? p.RaiseAt[0] : 0f;
                    for (float waited = 0f; waited < 2f && (waited < ActionSeconds || (act == Buttons.Jump && !me.Grounded) || me.AdsBlend < rise); waited += Time.unscaledDeltaTime)
                        yield return null;
                    _runner.Paused = true;
                }
                yield return new WaitForEndOfFrame();
                if (dir != null)
                {
                    Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(Path.Combine(dir, file), image.EncodeToPNG());
                    Destroy(image);
                }
                _runner.Paused = false;
                shot++;
                CombatantState d = _target;
                Line("SHOT " + file + " at " + p.Spot + " gun " + p.Gun + (p.Ads ? " ads" : "") + (p.Laser ? " laser" : "")
                    + " target " + p.Target + " " + p.Distance.ToString("F1", CultureInfo.InvariantCulture) + " m"
                    + (d != null ? " dummy " + d.Id + " at " + SimMath.FlatLength(d.Position - _runner.LocalPlayer.Position).ToString("F1", CultureInfo.InvariantCulture) + " m" : ""));
            }
            Line("sightshots end shot " + shot + " failed " + failed + " prefs_restored " + _prefs.Restore());
            if (_fromPage) yield break;
            _looking = false;
            _runner.SetLookOverride(null);
            HoldBots(false);
            _runner.Config.HardcoreHud = _hardcore;
            HudHardcore.Apply(_runner.Config);
            if (dir != null) File.WriteAllText(Path.Combine(dir, LogName), _log.ToString());
            Application.Quit(failed == 0 && poses.Length > 0 ? 0 : ExitIncomplete);
        }

        // Every seated bot's brain held off its body (the body idles where it stands), or given back.
        private void HoldBots(bool hold)
        {
            if (_bots == null) return;
            for (int i = 0; i < _bots.Brains.Count; i++) _runner.SetCommandSource(_bots.Brains[i].Id, hold ? null : _bots.Brains[i]);
        }

        // The body stood at the pose: its spot and facing, its gun, kit, sight and reticle, laser,
        // aim and crouch, the match's hardcore rule, and the target dummy. Null when staged, or why not.
        private string Stage(SightPose p)
        {
            Sim.Sim sim = _runner.Sim;
            CombatantState me = _runner.LocalPlayer;
            if (!me.Alive) return "the local body is dead";
            int slot = -1;
            if (p.Knife) { if (_runner.Input != null) _runner.Input.ForcedSlot = WeaponDefs.MeleeSlot + 1; }
            else if ((slot = sim.GiveWeapon(me.Id, p.Gun, true)) < 0) return "the sim would not hand over the " + p.Gun;
            if (slot >= 0 && p.Kit >= 0) sim.SetAttachments(me.Id, slot, p.Kit);
            _runner.Config.HardcoreHud = _hardcore || p.Hardcore;
            HudHardcore.Apply(_runner.Config);
            _prefs.Apply(p.Gun, p.Sight, p.Reticle);
            var feet = new System.Numerics.Vector3(p.X, me.Position.Y + 1f, p.Z);
            sim.World.SnapToGround(ref feet, sim.Config.Radius, sim.Config.StandHeight, 5f);
            me.Position = feet;
            me.Velocity = System.Numerics.Vector3.Zero;
            me.Yaw = _yaw = p.Yaw;
            _looking = true;
            if (_runner.Input != null) _runner.Input.Yaw = p.Yaw;
            me.LaserOn = p.Laser;
            _pitch = 0f;
            _target = null;
            if (p.Target == SightTarget.Enemy || p.Target == SightTarget.Glint || p.Target == SightTarget.SideBeam || p.Target == SightTarget.BodyGunClose)
            {
                // The dummy: a bot body Distance metres ahead (-1 leaves it where it stands), holding DummyGun,
                // facing the lens, or side-on by BodyFlank and turned BodyTurnToLens toward it for a passing
                // beam or its own gun up close; its laser on for a glint or a beam. The lens looks at the
                // point TargetRise above its feet.
                CombatantState d = _target = Dummy();
                if (p.Distance > 0f)
                {
                    System.Numerics.Vector3 ahead = SimMath.DirectionFromAngles(p.Yaw, 0f) * p.Distance;
                    var at = new System.Numerics.Vector3(feet.X + ahead.X, feet.Y + 1f, feet.Z + ahead.Z);
                    sim.World.SnapToGround(ref at, sim.Config.Radius, sim.Config.StandHeight, 5f);
                    bool side = p.Target == SightTarget.SideBeam || p.Target == SightTarget.BodyGunClose;
                    float yaw = side ? p.Yaw + p.BodyFlank * (90f + p.BodyTurnToLens) : p.Yaw + 180f;
                    if (!d.Alive) d.ResetForSpawn(sim.Config, at, yaw, 0f);
                    d.Position = at;
                    d.Velocity = System.Numerics.Vector3.Zero;
                    d.Yaw = d.PrevYaw = yaw;
                    d.Pitch = d.PrevPitch = 0f;
                    _pitch = (float)Math.Atan2(at.Y + p.TargetRise - feet.Y - me.EyeHeight(sim.Config), p.Distance) * SimMath.Rad2Deg;
                }
                sim.GiveWeapon(d.Id, p.DummyGun, true);
                d.LaserOn = p.Target == SightTarget.Glint || p.Target == SightTarget.SideBeam;
            }
            Buttons held = (p.Ads && p.Action != SightAction.Raise ? Buttons.Ads : Buttons.None) | (p.Crouch ? Buttons.Crouch : Buttons.None);
            if (_runner.Input != null) _runner.Input.SetScriptedInput(0f, 0f, held, Buttons.None);
            if (_runner.ViewmodelCamera != null) _runner.ViewmodelCamera.enabled = !p.HideViewmodel;
            return null;
        }

        // The target dummy: the first bot body, or one seated with no command source when the match has none.
        private CombatantState Dummy()
        {
            var all = _runner.Sim.Combatants;
            if (_dummy < 0)
                for (int i = 0; i < all.Count && _dummy < 0; i++)
                    if (all[i].IsBot && all[i].Present && all[i] != _runner.LocalPlayer) _dummy = i;
            if (_dummy < 0) _dummy = _runner.AddCombatant("Target", true, null).Id;
            return all[_dummy];
        }
    }
}
