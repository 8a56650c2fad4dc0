/*
 * Draws a debug overlay of raw numbers for the local player from the GameRunner singleton. OnTick,
 * subscribed in Start, counts the local player's hits and kills from each tick's sim events.
 * Update applies the F3 toggle through NextShow, winds down the flash timers, and refreshes the
 * cached equipment line only while the overlay is open. OnGUI then draws a spread-sized crosshair
 * and the label rows. The build check can be overridden for tests by a disposable guard that puts
 * the earlier value back.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Raw numbers overlay, toggled with F3. IMGUI, so it needs no font assets, and it is only shown in
    /// the editor and development builds. F3 is read through the Input System's keyboard.
    /// </summary>
    public sealed class DebugHud : MonoBehaviour
    {
        string _lastEvent = "";
        GUIStyle _style;
        GUIStyle _big;
        /// <summary>
        /// Seconds left on the hit and kill flashes. They are counted down in Update and drawn
        /// while above zero.
        /// </summary>
        float _hitFlash;
        float _killFlash;
        /// <summary>
        /// Running totals for the component's lifetime. Nothing resets them.
        /// </summary>
        int _hits;
        int _kills;
        bool _show;

        // The equipment line is rebuilt only when its figures change and, unless the grenade counts
        // moved, at most ten times a second.
        readonly System.Text.StringBuilder _equipSb = new System.Text.StringBuilder(96);
        string _equipLine = "";
        /// <summary>
        /// Figures of the line as last built, compared on each refresh to skip an unneeded rebuild.
        /// For cook and flash, -1 means none.
        /// </summary>
        int _equipLethals = -1;
        int _equipTacticals = -1;
        int _equipLive = -1;
        int _equipCookTenths = -1;
        int _equipFlashHundredths = -1;
        /// <summary>
        /// The earliest unscaled time at which the line may rebuild when the grenade and live
        /// counts have not moved.
        /// </summary>
        float _nextEquipTime;

        /// <summary>
        /// True in an editor or debug build, false in a release one. A shipped build gets no diagnostic
        /// overlay.
        /// </summary>
        public static bool DevelopmentBuild
        {
            get
            {
                // -1 means no override. Otherwise 1 forces a development build and 0 a release
                // build.
                if (_buildOverride < 0)
                {
                    return Debug.isDebugBuild;
                }
                return _buildOverride == 1;
            }
        }

        static int _buildOverride = -1;

        /// <summary>Tests only: what a development build flag of <paramref name="debugBuild"/> makes
        /// <see cref="DevelopmentBuild"/> and everything gated on it answer, until the guard is disposed.</summary>
        public static System.IDisposable UseBuildForTests(bool debugBuild)
        {
            // The guard keeps the earlier value, so nested overrides unwind correctly when
            // disposed innermost first.
            int before = _buildOverride;
            _buildOverride = debugBuild ? 1 : 0;
            return new BuildOverride(before);
        }

        /// <summary>The F3 rule: in a release build a press does nothing and the overlay stays shut.</summary>
        public static bool NextShow(bool showing, bool f3Pressed, bool developmentBuild)
        {
            if (!developmentBuild)
            {
                return false;
            }
            // In a development build a press flips the state, so closed becomes open and a second
            // press closes it. Without a press the state is kept.
            return f3Pressed ? !showing : showing;
        }

        /// <summary>True while the overlay is toggled on in a development build.</summary>
        public bool Showing => _show && DevelopmentBuild;

        /// <summary>
        /// Dispose acts once. A repeated call would otherwise write back a stale value over a later
        /// override.
        /// </summary>
        sealed class BuildOverride : IDisposable
        {
            readonly int _before;
            bool _done;

            public BuildOverride(int before)
            {
                _before = before;
            }

            public void Dispose()
            {
                if (_done)
                {
                    return;
                }
                _done = true;
                _buildOverride = _before;
            }
        }

        void Start()
        {
            // GameRunner.Instance must exist by Start. OnDestroy checks for null because the
            // runner can already be gone.
            GameRunner.Instance.OnTick += OnTick;
        }

        void OnDestroy()
        {
            if (GameRunner.Instance != null)
            {
                GameRunner.Instance.OnTick -= OnTick;
            }
        }

        /// <summary>
        /// Every Hit event by the local player counts, including several in one tick. Only the
        /// latest one is described in _lastEvent.
        /// </summary>
        void OnTick(global::Solrivio.Sim.Sim sim)
        {
            int me = GameRunner.Instance.LocalPlayer.Id;
            for (int i = 0; i < sim.Events.Count; i++)
            {
                SimEvent e = sim.Events.Items[i];
                if (e.Kind == SimEventKind.Hit && e.Actor == me)
                {
                    _hits++;
                    _hitFlash = 0.12f;
                    // F0 shows the damage rounded to a whole number, for example "hit <part> 34".
                    _lastEvent = (e.Headshot ? "HEADSHOT " : "hit ") + e.Part + " " + e.Damage.ToString("F0");
                    if (e.Killed)
                    {
                        _kills++;
                        _killFlash = 0.5f;
                    }
                }
            }
        }

        void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // With no keyboard attached, Keyboard.current is null and F3 reads as not pressed.
            bool pressed = keyboard != null && keyboard[Key.F3].wasPressedThisFrame;

            _show = NextShow(_show, pressed, DevelopmentBuild);
            // Unscaled time keeps the flashes fading while time scale is zero. The timers just go
            // on below zero, which hides them.
            _hitFlash -= Time.unscaledDeltaTime;
            _killFlash -= Time.unscaledDeltaTime;

            if (_show)
            {
                RefreshEquipmentLine();
            }
        }

        /// <summary>
        /// The local player's grenade counts, cook time and flash level, and the number of live grenades,
        /// on one line for the panel. Cook time and flash are left out while there is none.
        /// </summary>
        void RefreshEquipmentLine()
        {
            GameRunner runner = GameRunner.Instance;
            if (runner == null || runner.LocalPlayer == null || runner.Sim == null)
            {
                return;
            }

            CombatantState self = runner.LocalPlayer;
            int live = ProjectileSim.ActiveCount(runner.Sim);

            // A change in grenade or live counts skips the 0.1-second throttle and shows at once.
            // Cook and flash changes wait for the throttle.
            bool rowsChanged = self.Lethals != _equipLethals
                               || self.Tacticals != _equipTacticals
                               || live != _equipLive;
            if (!rowsChanged && Time.unscaledTime < _nextEquipTime)
            {
                return;
            }
            _nextEquipTime = Time.unscaledTime + 0.1f;

            // Tenths of a second in, -1 when nobody is cooking. NaN never passes through the compare.
            int cookTenths = -1;
            if (self.CookStart >= 0.0f)
            {
                // For example, a sim time of 12.34 with a cook start of 12.0 gives 3 tenths, shown
                // as "cooking 0.3s". A negative difference is clamped to 0.
                cookTenths = (int)((runner.Sim.Time - self.CookStart) * 10.0f);
                if (cookTenths < 0)
                {
                    cookTenths = 0;
                }
            }

            float flash = self.FlashLevel(runner.Sim.Tick);
            // For example, a flash of 0.456 gives 45, shown as "flash 0.45". A flash of zero or
            // less shows no flash part.
            int flashHundredths = flash > 0.0f ? (int)(flash * 100.0f) : -1;

            // Even past the throttle, nothing is rebuilt unless a shown figure changed, which
            // avoids making a new string.
            if (!rowsChanged && cookTenths == _equipCookTenths && flashHundredths == _equipFlashHundredths)
            {
                return;
            }

            _equipLethals = self.Lethals;
            _equipTacticals = self.Tacticals;
            _equipLive = live;
            _equipCookTenths = cookTenths;
            _equipFlashHundredths = flashHundredths;

            // Setting Length to 0 empties the builder while keeping its buffer for reuse.
            _equipSb.Length = 0;
            _equipSb.Append("lethal ").Append(self.Lethals).Append("   tactical ").Append(self.Tacticals);

            if (cookTenths >= 0)
            {
                _equipSb.Append("   cooking ").Append(cookTenths / 10).Append('.').Append(cookTenths % 10).Append('s');
            }

            if (flashHundredths >= 0)
            {
                _equipSb.Append("   flash ").Append(flashHundredths / 100).Append('.');
                int cents = flashHundredths % 100;
                if (cents < 10)
                {
                    // The hundredths are padded to two digits, so 105 shows as "1.05" rather than
                    // "1.5".
                    _equipSb.Append('0');
                }
                _equipSb.Append(cents);
            }

            _equipSb.Append("   live grenades ").Append(live);
            _equipLine = _equipSb.ToString();
        }

        void OnGUI()
        {
            GameRunner runner = GameRunner.Instance;
            if (runner == null || runner.LocalPlayer == null || !Showing)
            {
                return;
            }

            // The styles are built lazily here because GUI.skin can only be used inside OnGUI.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 16,
                    normal = { textColor = Color.white },
                };
                _big = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 28,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = Color.white },
                };
            }

            CombatantState p = runner.LocalPlayer;
            GameConfig cfg = runner.Config;
            // w and h are the screen centre, in GUI pixels.
            float w = Screen.width * 0.5f;
            float h = Screen.height * 0.5f;

            // The crosshair's gap follows the spread cone of the held weapon.
            WeaponDef def = p.Def(cfg, p.CurrentSlot);
            float cone = WeaponSim.SpreadCone(cfg, p, def);
            // For example, a 2° cone gives a gap of 6 + 12 = 18 px. Each 8 px arm starts that far
            // from the centre.
            float gap = 6.0f + cone * 6.0f;
            Color ch = _hitFlash > 0 ? Color.red : Color.white;
            DrawBox(w - 1f, h - gap - 8f, 2f, 8f, ch);
            DrawBox(w - 1f, h + gap, 2f, 8f, ch);
            DrawBox(w - gap - 8f, h - 1f, 8f, 2f, ch);
            DrawBox(w + gap, h - 1f, 8f, 2f, ch);
            // Two white bars above and below the centre mark a recent hit.
            if (_hitFlash > 0)
            {
                DrawBox(w - 10f, h - 10f, 20f, 2f, Color.white);
                DrawBox(w - 10f, h + 8f, 20f, 2f, Color.white);
            }

            GUI.Label(new Rect(12f, 8f, 600f, 24f),
                $"fps {runner.Fps:F0}   tick {runner.Sim.Tick}   pos {p.Position.X:F1},{p.Position.Y:F2},{p.Position.Z:F1}   {(p.Grounded ? "ground" : "air")}{(p.Sprinting ? " sprint" : "")}{(p.IsCrouched ? " crouch" : "")}", _style);
            GUI.Label(new Rect(12f, 30f, 900f, 24f),
                $"health {p.Health:F0}   armor {p.Armor:F0}   {ClassName(cfg, p)} / {def.Kind}   {def.Name}  {p.CurrentWeapon.Rounds} | {p.CurrentWeapon.Reserve}   {p.Phase}   ads {p.AdsBlend:F2}", _style);
            GUI.Label(new Rect(12f, 52f, 600f, 24f),
                $"hits {_hits}   kills {_kills}   {_lastEvent}", _style);
            GUI.Label(new Rect(12f, 74f, 600f, 24f),
                $"fov {runner.PlayerCamera.HorizontalFov:F0}h / {runner.PlayerCamera.CurrentVerticalFov:F1}v   sens {runner.Input.Sensitivity:F2}   cone {cone:F2}°", _style);
            GUI.Label(new Rect(12f, 96f, 900f, 24f),
                $"input {(runner.Input.Enabled ? "on" : "OFF")}   cursor {(runner.Input.CursorLocked ? "locked" : "free")}   mouse {runner.Input.LastDelta.x:F0},{runner.Input.LastDelta.y:F0}   yaw {runner.Input.Yaw:F1} pitch {runner.Input.Pitch:F1}   move {runner.Input.LastMoveX:F0},{runner.Input.LastMoveZ:F0}   held {runner.Input.LastHeld}", _style);
            GUI.Label(new Rect(12f, 118f, 900f, 24f), _equipLine, _style);
            if (_killFlash > 0)
            {
                GUI.Label(new Rect(w - 200f, h - 120f, 400f, 40f), "KILL (debug)", _big);
            }
        }

        /// <summary>
        /// Missing config, an out-of-range class index or an unnamed class each show "?", so the
        /// label line never throws.
        /// </summary>
        static string ClassName(GameConfig cfg, CombatantState p)
        {
            if (cfg == null || cfg.Classes == null)
            {
                return "?";
            }
            if (p.ClassIndex < 0 || p.ClassIndex >= cfg.Classes.Length)
            {
                return "?";
            }
            ClassDef def = cfg.Classes[p.ClassIndex];
            if (def == null || def.Name == null)
            {
                return "?";
            }
            return def.Name;
        }

        static void DrawBox(float x, float y, float w, float h, Color color)
        {
            // GUI.color is put back afterwards so the tint does not carry over to the labels drawn
            // later.
            Color before = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
            GUI.color = before;
        }
    }
}
