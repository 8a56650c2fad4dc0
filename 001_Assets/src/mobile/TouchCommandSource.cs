using System;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
using Vector3 = System.Numerics.Vector3;

namespace Solrivio.Game
{
    /// <summary>
    /// One action contract, two ways to produce it: the keyboard+mouse rig, or the same actions
    /// as on-screen controls on a phone. <see cref="PlayerCommandSource"/> accumulates an
    /// <see cref="InputCommand"/> however it likes; <see cref="Take"/> is that seam.
    ///
    /// Movement and the camera share the screen, which is why the stick is floating rather
    /// than fixed: wherever the thumb goes down, that is the stick's centre, and the camera
    /// owns a finger that went down on the look area.
    /// </summary>
    public sealed class TouchCommandSource
    {
        /// <summary>PlayerPrefs key for the swipe sensitivity.</summary>
        public const string SensitivityPref = "solrivio.touch.sens";

        /// <summary>
        /// How far a swipe that covers one screen height turns the camera, in degrees.
        /// The same stroke length means the same angle on every phone.
        /// </summary>
        public const float LookDegreesPerScreenHeight = 220f;

        /// <summary>Default multiplier on <see cref="LookDegreesPerScreenHeight"/>.</summary>
        public const float DefaultSensitivity = 1.0f;

        /// <summary>Stick deflection below which it produces nothing at all.</summary>
        public const float StickDeadZone = 0.18f;

        /// <summary>Two stick-downs this close together latch sprint.</summary>
        public const float SprintDoubleTapSeconds = 0.28f;

        /// <summary>
        /// Forward must be pushed past this, not merely past the release threshold, to latch
        /// sprint. Releasing has its own, lower bar, so a stick sitting almost forward holds the
        /// sprint it earned instead of flickering on and off.
        /// </summary>
        public const float SprintForwardThreshold = 0.6f;

        /// <summary>The stick counts as back to neutral once forward falls below this.</summary>
        public const float SprintReleaseThreshold = 0.35f;

        public const float MaxPitchDegrees = 89f;

        /// <summary>Angle from the crosshair within which aim assist considers a target.</summary>
        public const float AssistConeDegrees = 6f;

        /// <summary>Turn-speed multiplier when the view is dead on a target.</summary>
        public const float AssistMinSlowdown = 0.4f;

        public const float AssistMagnetismDegreesPerSecond = 15f;
        public const float AssistMaxRangeMetres = 60f;

        /// <summary>Magnetism only pulls while the player is actually turning by more than this.</summary>
        public const float AssistTurnThresholdDegrees = 0.02f;

        private const int MaxFingers = 5;
        private const int MaxZones = 24;

        /// <summary>Finger id used for the mouse when there is no touchscreen to be the real thing.</summary>
        private const int MouseFingerId = -7;

        private const int ActionCount = 15;

        private static string _lastReason = "";

        /// <summary>
        /// Live zone layout: each zone's rectangle and the action it maps to.
        /// <see cref="ClearZones"/> then <see cref="DefineZone"/>.
        /// </summary>
        private readonly Rect[] _zoneRects = new Rect[MaxZones];
        private readonly TouchAction[] _zoneActions = new TouchAction[MaxZones];
        private int _zoneCount;

        public void ClearZones()
        {
            _zoneCount = 0;
            // A zone that went away under a finger leaves that finger assigned to nothing; clear
            // the assignments too, or a button stays "held" with nothing left to release it.
            for (int i = 0; i < ActionCount; i++)
            {
                _owner[i] = -1;
            }
            _stickFinger = -1;
            _lookFinger = -1;
            StickActive = false;
            _moveX = 0;
            _moveZ = 0;
            _sprintLatched = false;
        }

        /// <summary>Register one control's rectangle in screen pixels.</summary>
        public void DefineZone(TouchAction action, Rect screenRect)
        {
            if (_zoneCount >= MaxZones)
            {
                return;
            }
            _zoneActions[_zoneCount] = action;
            _zoneRects[_zoneCount] = screenRect;
            _zoneCount++;
        }

        /// <summary>Where a touch began decides what it is, once, and it never changes owner.</summary>
        public TouchAction ZoneAt(Vector2 point)
        {
            for (int i = 0; i < _zoneCount; i++)
            {
                if (_zoneRects[i].Contains(point))
                {
                    return _zoneActions[i];
                }
            }
            return TouchAction.None;
        }

        /// <summary>Where the stick rests, and how wide its travel is, in pixels.</summary>
        public void SetStickGeometry(Vector2 restCentre, float radiusPixels)
        {
            _stickRest = restCentre;
            _stickRadiusPixels = Mathf.Max(1f, radiusPixels);
            StickCentre = restCentre;
            StickKnob = restCentre;
        }

        public bool IsHeld(TouchAction action)
        {
            int index = (int) action;
            if (index < 0 || index >= ActionCount)
            {
                return false;
            }
            if (action == TouchAction.Ads)
            {
                return AdsHeld;
            }
            if (action == TouchAction.Crouch)
            {
                return CrouchToggled;
            }
            if (action == TouchAction.Sprint)
            {
                return _sprintLatched || _owner[index] >= 0;
            }
            if (action == TouchAction.Scoreboard)
            {
                return ScoreboardOpen;
            }
            return _owner[index] >= 0;
        }
        public float AdsLookFactor => PlayerCommandSource.AdsLookFactor(AdsSensitivityScale, AdsMultiplier, AdsAimBlend);

        public bool AdsHeld { get; private set; }
        public bool ScoreboardOpen { get; private set; }

        /// <summary>Where the floating stick was put down, and where the knob has got to.</summary>
        public Vector2 StickCentre { get; private set; }
        public Vector2 StickKnob { get; private set; }
        public bool StickActive { get; private set; }

        public float Sensitivity = DefaultSensitivity;
        public float AdsSensitivityScale = 1f;
        public float AdsMultiplier = 1f;
        public bool Enabled = true;
        public float AdsAimBlend;
        public float Yaw;
        public float Pitch;
        public bool CrouchToggled;

        public Buttons ForcedHeld;

        public int AssistTargetId { get; private set; } = -1;

        public bool PauseRequested;

        /// <summary>Whether the touch controls should be shown for this build and device.</summary>
        public static bool WantsTouch()
        {
            if (!_flagged.HasValue)
            {
                _forcedOff = UrlAsks("touch=0");
                _flagged = !_forcedOff.Value && FlagOrPlatformAsksForTouch();
            }
            bool wants;
            string reason;
            if (_forcedOff.Value)
            {
                wants = false;
                reason = "?touch=0";
            }
            else if (_flagged.Value)
            {
                wants = true;
                reason = "--touch, ?touch=1 or a mobile browser";
            }
            else if (Application.platform != RuntimePlatform.WebGLPlayer)
            {
                wants = false;
                reason = "not a browser";
            }
            else if (SystemInfo.deviceType == DeviceType.Handheld)
            {
                wants = true;
                reason = "a handheld device";
            }
            else if (Touchscreen.current != null && PrimaryPointerIsCoarse())
            {
                wants = true;
                reason = "a touchscreen that is the main pointer";
            }
            else
            {
                wants = false;
                reason = Touchscreen.current != null
                    ? "a touchscreen, but a mouse or trackpad is the main pointer"
                    : "no touchscreen";
            }
            if (reason != _lastReason)
            {
                _lastReason = reason;
                if (Application.platform == RuntimePlatform.WebGLPlayer)
                {
                    Debug.Log("[Solrivio] touch controls " + (wants ? "on" : "off") + ": " + reason);
                }
            }
            return wants;
        }

        /// <summary>
        /// Whether the browser's primary pointer is <c>coarse</c>. Always answered as precise,
        /// so only the checks before it in <see cref="WantsTouch"/> turn touch on.
        /// </summary>
        public static bool PrimaryPointerIsCoarse()
        {
            return false;
        }

        /// <summary>A case-insensitive <c>pair</c> match on the page URL, the way <c>?touch=0</c> reads.</summary>
        private static bool UrlAsks(string pair)
        {
            string url = Application.absoluteURL;
            return !string.IsNullOrEmpty(url) && url.IndexOf(pair, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool FlagOrPlatformAsksForTouch()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--touch")
                {
                    return true;
                }
            }
            if (UrlAsks("touch=1"))
            {
                return true;
            }
            // A phone with no touchscreen device reported yet still wants these controls.
            return Application.isMobilePlatform;
        }

        private static bool? _flagged;
        private static bool? _forcedOff;

        private bool _crouchTapped;
        private bool _sawSprintStoodUp;

        /// <summary>True when there is no touchscreen, so the mouse stands in for a finger.</summary>
        public static bool MouseIsTheFinger => Touchscreen.current == null;

        /// <summary>
        /// The fingers this frame.
        ///
        /// On a phone these are the real <see cref="Touchscreen"/>'s touches. With a mouse and
        /// no touchscreen the mouse becomes one finger: <c>leftButton</c> held is a finger down,
        /// and the movement between frames is that finger's drag.
        /// </summary>
        private int _fingerCount;
        private readonly int[] _ids = new int[MaxFingers];
        private readonly Vector2[] _pos = new Vector2[MaxFingers];
        private readonly bool[] _began = new bool[MaxFingers];

        public void Poll(float tickFraction, CombatantState self, Sim.Sim sim, GameConfig cfg)
        {
            if (!Enabled)
            {
                ReleaseEverything();
                return;
            }
            ScanFingers();
            ReleaseLostFingers();
            _crouchTapped = false;
            AssignNewFingers(tickFraction);
            UpdateStick();
            UpdateLook(self, sim, cfg);
            if (self != null)
            {
                CrouchToggled = PlayerCommandSource.ToggleCrouchAfterBody(
                    CrouchToggled, self.Alive, self.SprintStoodUp, _sawSprintStoodUp, _crouchTapped);
                _sawSprintStoodUp = self.SprintStoodUp;
            }
            else
            {
                _sawSprintStoodUp = false;
            }
        }

        private void ReleaseEverything()
        {
            for (int i = 0; i < ActionCount; i++)
            {
                _owner[i] = -1;
            }
            _stickFinger = -1;
            _lookFinger = -1;
            StickActive = false;
            StickCentre = _stickRest;
            StickKnob = _stickRest;
            _moveX = 0;
            _moveZ = 0;
            _sprintLatched = false;
            AssistTargetId = -1;
        }

        private void ScanFingers()
        {
            _fingerCount = 0;
            Touchscreen screen = Touchscreen.current;
            if (screen != null)
            {
                ReadOnlyArray<TouchControl> touches = screen.touches;
                for (int i = 0; i < touches.Count && _fingerCount < MaxFingers; i++)
                {
                    TouchControl t = touches[i];
                    bool pressed = t.press.isPressed || t.press.wasPressedThisFrame;
                    if (!pressed)
                    {
                        continue;
                    }
                    _ids[_fingerCount] = t.touchId.ReadValue();
                    _pos[_fingerCount] = t.position.ReadValue();
                    _began[_fingerCount] = t.press.wasPressedThisFrame;
                    _fingerCount++;
                }
                return;
            }
            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                return;
            }
            if (!_mousePointerSeeded)
            {
                _mousePointer = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                _mousePointerSeeded = true;
            }
            // Accumulate rather than read position directly: with the cursor locked the
            // position stays put and only delta moves.
            Vector2 move = mouse.delta.ReadValue();
            _mousePointer.x = Mathf.Clamp(_mousePointer.x + move.x, 0f, Screen.width);
            _mousePointer.y = Mathf.Clamp(_mousePointer.y + move.y, 0f, Screen.height);
            bool held = mouse.leftButton.isPressed;
            bool begin = mouse.leftButton.wasPressedThisFrame;
            if (!held && !begin)
            {
                return;
            }
            _ids[0] = MouseFingerId;
            _pos[0] = _mousePointer;
            _began[0] = begin;
            _fingerCount = 1;
        }

        /// <summary>The mouse, as a finger position; or <c>(0,0)</c> on its bottom-left edge on a phone.</summary>
        private Vector2 _mousePointer;
        private bool _mousePointerSeeded;
        public Vector2 MousePointer => _mousePointer;

        /// <summary>The finger currently held to each action; <c>-1</c> means nobody.</summary>
        private readonly int[] _owner = new int[ActionCount];
        private int _stickFinger = -1;
        private float _stickRadiusPixels = 1f;

        private int _lookFinger = -1;
        private Vector2 _lookLast;
        private float _lastStickDownTime = -100f;

        public TouchCommandSource()
        {
            Sensitivity = Mathf.Clamp(Prefs.GetFloat(SensitivityPref, DefaultSensitivity), 0.2f, 8f);
            for (int i = 0; i < ActionCount; i++)
            {
                _owner[i] = -1;
            }
        }

        public void SaveSensitivity() => Prefs.SetFloat(SensitivityPref, Sensitivity);

        private int IndexOfFinger(int id)
        {
            for (int i = 0; i < _fingerCount; i++)
            {
                if (_ids[i] == id)
                {
                    return i;
                }
            }
            return -1;
        }

        private void ReleaseLostFingers()
        {
            for (int i = 0; i < ActionCount; i++)
            {
                if (_owner[i] != -1 && IndexOfFinger(_owner[i]) < 0)
                {
                    _owner[i] = -1;
                }
            }
            if (_stickFinger != -1 && IndexOfFinger(_stickFinger) < 0)
            {
                _stickFinger = -1;
                StickActive = false;
                _moveX = 0;
                _moveZ = 0;
                _sprintLatched = false;
                StickCentre = _stickRest;
                StickKnob = _stickRest;
            }
            if (_lookFinger != -1 && IndexOfFinger(_lookFinger) < 0)
            {
                _lookFinger = -1;
            }
        }

        /// <summary>
        /// Every finger that went down this frame gets the thing under it, once.
        ///
        /// Presses are edges, not levels, and the edge is stamped with <paramref name="tickFraction"/>
        /// so the simulation sees the moment within the tick the button was pressed.
        /// </summary>
        private void AssignNewFingers(float tickFraction)
        {
            for (int f = 0; f < _fingerCount; f++)
            {
                if (!_began[f])
                {
                    continue;
                }
                int id = _ids[f];
                Vector2 p = _pos[f];
                TouchAction zone = ZoneAt(p);
                switch (zone)
                {
                    case TouchAction.Fire:
                        _owner[(int) zone] = id;
                        _presses.Press(Buttons.Fire, tickFraction);
                        break;
                    case TouchAction.Jump:
                        _owner[(int) zone] = id;
                        _presses.Press(Buttons.Jump, tickFraction);
                        break;
                    case TouchAction.Reload:
                        _owner[(int) zone] = id;
                        _presses.Press(Buttons.Reload, tickFraction);
                        break;
                    case TouchAction.Lethal:
                        _owner[(int) zone] = id;
                        _presses.Press(Buttons.Lethal, tickFraction);
                        break;
                    case TouchAction.Tactical:
                        _owner[(int) zone] = id;
                        _presses.Press(Buttons.Tactical, tickFraction);
                        break;
                    case TouchAction.Interact:
                        _owner[(int) zone] = id;
                        _presses.Press(Buttons.Interact, tickFraction);
                        break;
                    case TouchAction.Sprint:
                        // Held, not pressed: a finger resting on it is sprint, same as Shift.
                        _owner[(int) zone] = id;
                        break;
                    case TouchAction.Ads:
                        // A toggle, not a hold: a thumb can't stay pressed on ADS while firing
                        // with the same hand.
                        AdsHeld = !AdsHeld;
                        break;
                    case TouchAction.Crouch:
                        CrouchToggled = !CrouchToggled;
                        _crouchTapped = true;
                        break;
                    case TouchAction.Scoreboard:
                        ScoreboardOpen = !ScoreboardOpen;
                        break;
                    case TouchAction.Pause:
                        PauseRequested = true;
                        break;
                    case TouchAction.SwapWeapon:
                        // Resolved in UpdateLook, where the current slot is known.
                        _pendingSwap = true;
                        break;
                    case TouchAction.Stick:
                        BeginStick(id, p);
                        break;
                    case TouchAction.Look when _lookFinger == -1:
                        // The first free finger on the look area carries the camera.
                        _lookFinger = id;
                        _lookLast = p;
                        break;
                }
            }
        }

        private void BeginStick(int id, Vector2 p)
        {
            if (_stickFinger != -1)
            {
                return;
            }
            _stickFinger = id;
            // Floating stick: it starts wherever the thumb landed, clamped so its travel stays
            // on screen. A double-tap inside the window latches sprint for as long as the
            // stick then holds forward.
            _stickOrigin = new Vector2(
                Mathf.Clamp(p.x, _stickRadiusPixels, Screen.width - _stickRadiusPixels),
                Mathf.Clamp(p.y, _stickRadiusPixels, Screen.height - _stickRadiusPixels));
            StickCentre = _stickOrigin;
            StickKnob = p;
            StickActive = true;
            float now = Time.unscaledTime;
            _doubleTapArmed = (now - _lastStickDownTime) <= SprintDoubleTapSeconds;
            _lastStickDownTime = now;
        }

        private Vector2 _stickOrigin;
        private Vector2 _stickRest;

        private bool _doubleTapArmed;
        private bool _sprintLatched;

        private void UpdateStick()
        {
            if (_stickFinger == -1)
            {
                StickCentre = _stickRest;
                StickKnob = _stickRest;
                return;
            }
            int idx = IndexOfFinger(_stickFinger);
            if (idx < 0)
            {
                return;
            }
            Vector2 offset = _pos[idx] - _stickOrigin;
            StickAxes(offset, _stickRadiusPixels, out _moveX, out _moveZ);
            Vector2 clampedKnob = offset;
            float knobMag = offset.magnitude;
            if (knobMag > _stickRadiusPixels)
            {
                clampedKnob *= _stickRadiusPixels / knobMag;
            }
            StickKnob = _stickOrigin + clampedKnob;
            StickCentre = _stickOrigin;

            // Latch only once forward is *past* the high threshold, then hold until it falls
            // well back below the release threshold. The hysteresis band between the two is
            // deliberate: a thumb settling a couple of percent off "full forward" must not
            // flicker sprint on and off.
            if (_doubleTapArmed && _moveZ >= SprintForwardThreshold)
            {
                _sprintLatched = true;
            }
            if (_sprintLatched && _moveZ < SprintReleaseThreshold)
            {
                _sprintLatched = false;
            }
        }

        private void UpdateLook(CombatantState self, Sim.Sim sim, GameConfig cfg)
        {
            if (_pendingSwap)
            {
                RequestSwap(self);
                _pendingSwap = false;
            }
            Vector2 delta = Vector2.zero;
            if (_lookFinger != -1)
            {
                int idx = IndexOfFinger(_lookFinger);
                if (idx >= 0)
                {
                    delta = _pos[idx] - _lookLast;
                    _lookLast = _pos[idx];
                }
            }
            LookDelta(delta, Screen.height, Sensitivity, AdsLookFactor, out float yawDelta, out float pitchDelta);

            AssistTargetId = -1;
            CombatantState target = FindAssistTarget(self, sim, cfg);
            float angle = 0f;
            Vector3 eye = Vector3.Zero;
            Vector3 aim = Vector3.Zero;
            if (target != null)
            {
                eye = self.EyePosition(cfg);
                aim = ChestOf(cfg, target);
                angle = AimAngleDegrees(Yaw, Pitch, eye, aim);
                AssistTargetId = target.Id;
                float slow = LookSlowdown(angle);
                yawDelta *= slow;
                pitchDelta *= slow;
            }

            Yaw = SimMath.WrapAngle(Yaw + yawDelta);
            Pitch = Mathf.Clamp(Pitch + pitchDelta, -MaxPitchDegrees, MaxPitchDegrees);

            if (target == null || !AdsHeld)
            {
                return;
            }
            if (Mathf.Abs(yawDelta) + Mathf.Abs(pitchDelta) <= AssistTurnThresholdDegrees)
            {
                return;
            }
            float step = MagnetismDegrees(angle, Time.unscaledDeltaTime);
            if (step <= 0f)
            {
                return;
            }
            AnglesTo(eye, aim, out float wantYaw, out float wantPitch);
            Yaw = SimMath.WrapAngle(Yaw + SimMath.Clamp(SimMath.WrapAngle(wantYaw - Yaw), -step, step));
            Pitch = SimMath.Clamp(Pitch + SimMath.Clamp(wantPitch - Pitch, -step, step), -MaxPitchDegrees, MaxPitchDegrees);
        }

        private CombatantState FindAssistTarget(CombatantState self, Sim.Sim sim, GameConfig cfg)
        {
            if (self == null || sim == null || cfg == null || !self.Alive)
            {
                return null;
            }
            Vector3 eye = self.EyePosition(cfg);

            // Among enemies inside the cone with a clear line, the one nearest the crosshair wins.
            CombatantState best = null;
            float bestAngle = AssistConeDegrees;
            for (int i = 0; i < sim.Combatants.Count; i++)
            {
                CombatantState other = sim.Combatants[i];
                if (other == null || other == self || !other.Targetable)
                {
                    continue;
                }
                if (self.Team >= 0 && other.Team == self.Team)
                {
                    continue;
                }
                Vector3 aim = ChestOf(cfg, other);
                Vector3 to = aim - eye;
                float dist = to.Length();
                if (dist > AssistMaxRangeMetres)
                {
                    continue;
                }
                if (dist < 0.01f)
                {
                    continue;
                }
                float angle = AimAngleDegrees(Yaw, Pitch, eye, aim);
                if (angle >= bestAngle)
                {
                    continue;
                }
                // Assist is not a wallhack: a target behind cover is invisible, so assisting
                // "toward" it would hand the player exactly that information.
                if (!sim.HasLineOfSight(eye, aim))
                {
                    continue;
                }
                best = other;
                bestAngle = angle;
            }
            return best;
        }

        /// <summary>Chest height of a combatant, the point aim assist pulls toward.</summary>
        private static Vector3 ChestOf(GameConfig cfg, CombatantState s)
        {
            return s.Position + new Vector3(0f, s.Height(cfg) * 0.5f, 0f);
        }

        /// <summary>Asks for slot 2 when slot 0 is out, otherwise for slot 1.</summary>
        private void RequestSwap(CombatantState self)
        {
            _slotRequest = self != null && self.CurrentSlot == 0
                ? 2
                : 1;
        }

        /// <summary>
        /// Turn a frame's finger state into one <see cref="InputCommand"/>.
        ///
        /// Pressed is <b>taken</b>, not copied: it is an edge and the next tick must not see it
        /// again. Held, the stick and the look <b>are not</b> taken — those are states.
        /// </summary>
        public InputCommand Take(int tick)
        {
            InputCommand c = InputCommand.Idle(tick, Yaw, Pitch);
            Buttons pressed = _presses.Take(out byte sub);
            if (!Enabled)
            {
                _slotRequest = 0;
                c.Held = ForcedHeld;
                return c;
            }
            c.MoveX = _moveX;
            c.MoveZ = _moveZ;
            Buttons held = Buttons.None;
            if (_owner[(int) TouchAction.Fire] >= 0)
            {
                held |= Buttons.Fire;
            }
            if (AdsHeld)
            {
                held |= Buttons.Ads;
            }
            if (_owner[(int) TouchAction.Jump] >= 0)
            {
                held |= Buttons.Jump;
            }
            if (CrouchToggled)
            {
                held |= Buttons.Crouch;
            }
            if (_sprintLatched || _owner[(int) TouchAction.Sprint] >= 0)
            {
                held |= Buttons.Sprint;
            }
            if (_owner[(int) TouchAction.Reload] >= 0)
            {
                held |= Buttons.Reload;
            }
            if (_owner[(int) TouchAction.Interact] >= 0)
            {
                held |= Buttons.Interact;
            }
            if (_owner[(int) TouchAction.Lethal] >= 0)
            {
                held |= Buttons.Lethal;
            }
            if (_owner[(int) TouchAction.Tactical] >= 0 || (pressed & Buttons.Tactical) != 0)
            {
                held |= Buttons.Tactical;
            }
            c.Held = held | ForcedHeld;
            c.Pressed = pressed;
            c.FireSubTick = sub;
            c.WeaponSlot = (byte) _slotRequest;
            c.Scroll = 0;
            _slotRequest = 0;
            return c;
        }

        /// <summary>
        /// One tick's presses, plus the fraction of the tick at which fire was first pressed,
        /// as a byte where 255 is the tick's end. It is a value so a test can build finger
        /// streams without a device.
        ///
        /// A press is a latch, not a level: it is set at the first press and only cleared by
        /// <see cref="Take"/>, so a tap released before the next tick is never lost.
        /// </summary>
        public struct PressBuffer
        {
            private Buttons _pressed;
            private float _fireFraction;

            public void Press(Buttons button, float tickFraction)
            {
                if (button == Buttons.Fire && (_pressed & Buttons.Fire) == 0)
                {
                    _fireFraction = Mathf.Clamp01(tickFraction);
                }
                _pressed |= button;
            }

            public Buttons Peek => _pressed;

            public Buttons Take(out byte fireSubTick)
            {
                Buttons result = _pressed;
                fireSubTick = (byte) Mathf.RoundToInt(_fireFraction * 255f);
                _pressed = Buttons.None;
                _fireFraction = 0f;
                return result;
            }
        }

        private PressBuffer _presses;

        private float _moveX;
        private float _moveZ;

        /// <summary>A weapon-slot request for the next command — one request at most, and it never repeats.</summary>
        private int _slotRequest;

        private bool _pendingSwap;

        /// <summary>The stick offset as movement axes, with a dead zone and a ramp past it.</summary>
        public static void StickAxes(Vector2 offsetPixels, float radiusPixels, out float moveX, out float moveZ)
        {
            moveX = 0f;
            moveZ = 0f;
            if (radiusPixels <= 0f)
            {
                return;
            }
            float mag = offsetPixels.magnitude;
            if (mag <= 0f)
            {
                return;
            }
            float deflection = mag / radiusPixels;
            if (deflection <= StickDeadZone)
            {
                return;
            }
            // Re-map past the dead zone so the stick starts producing motion at the edge of the
            // dead zone rather than jumping to a minimum; a thumb should ramp, not snap.
            float mapped = Mathf.Clamp01((deflection - StickDeadZone) / (1f - StickDeadZone));
            moveX = (offsetPixels.x / mag) * mapped;
            moveZ = (offsetPixels.y / mag) * mapped;
        }

        /// <summary>
        /// Camera delta for one frame of look drag, in degrees.
        ///
        /// One screen height is one stroke: the same gesture is the same angle on a short phone
        /// and a tall one. The ADS factor is applied here rather than by the caller.
        /// </summary>
        public static void LookDelta(
            Vector2 dragPixels,
            float screenHeight,
            float sensitivity,
            float adsScale,
            out float yawDegrees,
            out float pitchDegrees)
        {
            yawDegrees = 0f;
            pitchDegrees = 0f;
            if (screenHeight <= 0f)
            {
                return;
            }
            float degreesPerPixel = LookDegreesPerScreenHeight / screenHeight * sensitivity * adsScale;
            yawDegrees = dragPixels.x * degreesPerPixel;
            pitchDegrees = dragPixels.y * degreesPerPixel;
        }

        /// <summary>
        /// Angle between where the view points and where it would point if it looked straight at
        /// <paramref name="target"/> — 0 on target, growing linearly with how wrong it is.
        /// </summary>
        public static float AimAngleDegrees(float yawDegrees, float pitchDegrees, Vector3 eye, Vector3 target)
        {
            Vector3 look = SimMath.DirectionFromAngles(yawDegrees, pitchDegrees);
            Vector3 to = target - eye;
            float dist = to.Length();
            if (dist < 0.0001f)
            {
                return 0f;
            }
            to /= dist;
            double dot = SimMath.Clamp(Vector3.Dot(look, to), -1f, 1f);
            return (float) (Math.Acos(dot) * (180.0 / Math.PI));
        }

        /// <summary>Yaw and pitch, in the simulation's degrees, that point a view from <paramref name="eye"/> at <paramref name="target"/>.</summary>
        public static void AnglesTo(Vector3 eye, Vector3 target, out float yawDegrees, out float pitchDegrees)
        {
            Vector3 direction = SimMath.SafeNormalize(target - eye);
            SimMath.AnglesFromDirection(direction, out yawDegrees, out pitchDegrees);
        }

        /// <summary>
        /// Multiplier the camera's turn speed takes near a target: 1.0 outside
        /// <see cref="AssistConeDegrees"/>, <see cref="AssistMinSlowdown"/> dead on, linear across
        /// what is left.
        /// </summary>
        public static float LookSlowdown(float angleDegrees)
        {
            if (angleDegrees >= AssistConeDegrees)
            {
                return 1f;
            }
            if (angleDegrees <= 0f)
            {
                return AssistMinSlowdown;
            }
            float t = angleDegrees / AssistConeDegrees;
            return AssistMinSlowdown + (1f - AssistMinSlowdown) * t;
        }

        /// <summary>How far the aim may turn toward the target over <paramref name="dt"/>, in degrees; 0 outside the cone.</summary>
        public static float MagnetismDegrees(float angleDegrees, float dt)
        {
            if (dt <= 0f || angleDegrees >= AssistConeDegrees)
            {
                return 0f;
            }
            float weight = 1f - Mathf.Clamp01(Mathf.Max(0f, angleDegrees) / AssistConeDegrees);
            return AssistMagnetismDegreesPerSecond * weight * dt;
        }
    }
}
