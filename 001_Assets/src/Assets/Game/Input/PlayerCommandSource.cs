using System;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Solrivio.Game
{
    /// <summary>
    /// Samples local input as movement axes plus the session buttons and
    /// hands one <see cref="InputCommand"/> per sim tick to the prediction sim.
    /// </summary>
    public sealed class PlayerCommandSource
    {
        /// <summary>PlayerPrefs key of the settings-menu mouse sensitivity.</summary>
        public const string SensitivityPref = "solrivio.sens";

        /// <summary>
        /// Degrees of look per mouse count at the base sensitivity — the
        /// Quake/Source rate.
        /// </summary>
        public const float DegreesPerCount = 0.022f;

        public const float MinAdsMultiplier = 0.5f;
        public const float MaxAdsMultiplier = 1.5f;
        public const float DefaultMaxCountsPerSecond = 60000f;
        public const float DefaultMinCountsPerFrame = 400f;
        public const float DefaultMaxClampFrameSeconds = 0.05f;

        public float Sensitivity = 2f;
        /// <summary>
        /// Settings-menu ADS look-sensitivity scale.
        /// </summary>
        public float AdsSensitivityScale = 1f;

        public float Yaw;
        public float Pitch;

        /// <summary>
        /// Crouch toggle state, stepped once per render frame in <see cref="Poll"/>.
        /// </summary>
        public bool CrouchToggled;

        /// <summary>
        /// Scripted slot-repick force: 1..6 requests that slot for the next
        /// command built while the live inputs are gated off, then the field
        /// clears. Zero requests nothing.
        /// </summary>
        public int ForcedSlot;

        /// <summary>
        /// Scripted input for the gated path of <see cref="Take"/>: movement
        /// axes and held bits, plus one-shot press bits that are consumed and
        /// cleared with the command.
        /// </summary>
        public Buttons ForcedHeld;
        public float ForcedMoveX;
        public float ForcedMoveZ;
        /// <summary>One-shot press bits — encoded, consumed, cleared.</summary>
        public Buttons ForcedPressed;

        private int _tapCallSlot;

        /// <summary>The accumulated raw look counts from the most recent
        /// <see cref="Poll"/>, after the anomalous-frame clamp. Zero on focus
        /// return and on a cold open.</summary>
        public Vector2 LastDelta;
        public float LastMoveX;
        public float LastMoveZ;
        public Buttons LastHeld;

        /// <summary>
        /// The whole ADS look-sensitivity factor: the settings-menu scale times
        /// the per-weapon multiplier, linearized by the ADS blend — hip
        /// look is unchanged and the full value applies only fully in.
        /// </summary>
        public static float AdsLookFactor(float adsSensitivityScale, float adsMultiplier, float blend)
            => Mathf.Lerp(1f, adsSensitivityScale * adsMultiplier, Mathf.Clamp01(blend));

        /// <summary>
        /// Lays a raw-count look delta into <see cref="Yaw"/>/<see cref="Pitch"/>.
        /// <see cref="Poll"/> owns production.
        /// </summary>
        public void ApplyLookDelta(Vector2 delta)
        {
            float factor = DegreesPerCount * Sensitivity
                                           * AdsLookFactor(AdsSensitivityScale, AdsMultiplier, AdsAimBlend);
            Yaw = SimMath.WrapAngle(Yaw + delta.x * factor);
            float dy = InvertY ? -delta.y : delta.y;
            Pitch = Mathf.Clamp(Pitch + dy * factor, -MaxPitch, MaxPitch);
        }

        /// <summary>ADS blend in [0, 1]; scales the ADS look factor.</summary>
        public float AdsAimBlend;

        /// <summary>
        /// Invert-Y for look. Flips the pitch sign only; yaw is untouched.
        /// </summary>
        public bool InvertY;
        /// <summary>Settings-menu ADS multiplier (0.5–1.5; 1 = off).</summary>
        public float AdsMultiplier = 1f;

        /// <summary>Settings-menu ADS toggle mode; changing it resets the latch.</summary>
        public bool AdsToggle
        {
            get => _adsToggle;
            set { if (_adsToggle != value) _adsLatch.Reset(); _adsToggle = value; }
        }
        private bool _adsToggle;
        private readonly AdsToggleLatch _adsLatch = new AdsToggleLatch();

        /// <summary>True while the ADS toggle mode is on and its latch is set.</summary>
        public bool AdsToggledOn => _adsToggle && _adsLatch.On;

        /// <summary>The look-jump guard: per-axis count cap base, unscaled by Sensitivity.</summary>
        public float MaxCountsPerSecond = DefaultMaxCountsPerSecond;

        /// <summary>The look-jump guard: per-axis absolute floor of the count cap; not scaled by Sensitivity.</summary>
        public float MinCountsPerFrame = DefaultMinCountsPerFrame;

        /// <summary>The look-jump guard: longest frame interval counted at the cap's base rate.</summary>
        public float MaxClampFrameSeconds = DefaultMaxClampFrameSeconds;

        /// <summary>
        /// The look-jump guard: pure per-axis count limit for a
        /// frame of <paramref name="frameSeconds"/> — the rate base
        /// (<paramref name="countsPerSecond"/>) times the clamped frame
        /// interval, with the floor (<paramref name="minPerFrame"/>) below it.
        /// A NaN or negative interval counts as zero.
        /// </summary>
        public static float FrameDeltaLimit(float frameSeconds, float countsPerSecond, float minPerFrame,
                                            float maxFrameSeconds)
        {
            if (float.IsNaN(frameSeconds) || frameSeconds < 0f) frameSeconds = 0f;
            float capped = Mathf.Min(frameSeconds, Mathf.Max(0f, maxFrameSeconds));
            return Mathf.Max(Mathf.Max(0f, minPerFrame), Mathf.Max(0f, countsPerSecond) * capped);
        }

        /// <summary>
        /// The look-jump guard: <paramref name="delta"/> with each
        /// axis magnitude bounded by <see cref="FrameDeltaLimit"/> for that
        /// frame's interval — a runaway count can never reach yaw/pitch.
        /// </summary>
        public static Vector2 ClampDelta(Vector2 delta, float frameSeconds, float countsPerSecond, float minPerFrame,
                                         float maxFrameSeconds)
        {
            float limit = FrameDeltaLimit(frameSeconds, countsPerSecond, minPerFrame, maxFrameSeconds);
            delta.x = Mathf.Clamp(delta.x, -limit, limit);
            delta.y = Mathf.Clamp(delta.y, -limit, limit);
            return delta;
        }

        /// <summary>
        /// False while the session inputs are gated off. false is the
        /// disabled state: every live bit zero, the sim idles.
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (!value) _adsLatch.Reset();
                // Re-enabling requires a full LMB release before Fire.
                if (value && !_enabled) _fireNeedsRelease = true;
                _enabled = value;
            }
        }

        private bool _enabled = true;
        /// <summary>Scripted movement, held bits and one-shot press bits for the gated path of <see cref="Take"/>.</summary>
        public void SetScriptedInput(float moveX, float moveZ, Buttons held, Buttons pressed)
        {
            ForcedMoveX = moveX; ForcedMoveZ = moveZ;
            ForcedHeld = held; ForcedPressed |= pressed;
        }

        /// <summary>
        /// Fire LMB latch: true while the button still belongs to the click that
        /// (re-)enabled the commands — that gesture never fires its weapon.
        /// </summary>
        private bool _fireNeedsRelease = true;
        private Buttons _pressedSinceTick;
        /// <summary>LMB's mid-tick press fraction, [0, 1] of the tick the click landed in.</summary>
        private float _firePressFraction;
        /// <summary>Latest slot pick this frame: 1..6 from the number keys; 0 = none.</summary>
        private int _slotRequest;
        /// <summary>Latest wheel step this frame (±1); consumed per tick into the command scroll index.</summary>
        private int _scrollRequest;
        private readonly WheelStepper _wheel = new WheelStepper();
        private bool _hadFocus;
        private bool _sawSprintStoodUp;

        public PlayerCommandSource()
        {
            Sensitivity = Mathf.Clamp(Prefs.GetFloat(SensitivityPref, 2f), 0.2f, 8f);
            AdsMultiplier = Mathf.Clamp(Prefs.GetFloat("solrivio.adsmult", 1f), MinAdsMultiplier, MaxAdsMultiplier);
            InvertY = Prefs.GetInt("solrivio.inverty", 0) != 0;
            _adsToggle = Prefs.GetInt("solrivio.ads.toggle", 0) != 0;
            _laserOn = Prefs.GetInt("solrivio.laser", 1) != 0;
            _laserEpoch = s_laserEpoch;
        }

        /// <summary>
        /// Arms the next command with a streak call by reusing the WeaponSlot
        /// slot space (4-6 only). One-shot, consumed and cleared wherever a
        /// tick's command is built; any other value is ignored.
        /// </summary>
        public void RequestStreakCall(int callSlot)
        {
            if (!IsCallSlot(callSlot)) return;
            _tapCallSlot = callSlot;
        }
        /// <summary>
        /// 1-3 repick, 4-6 streak call. Slot 0 means no pick.
        /// </summary>
        public static bool IsCallSlot(int slot) => slot >= 4 && slot <= 6;
        /// <summary>
        /// A keyed slot wins; otherwise the pending call is taken once and cleared.
        /// </summary>
        public static int PickSlot(int keyed, ref int pendingCall)
        {
            if (keyed != 0) return keyed;
            int call = pendingCall;
            pendingCall = 0;
            return call;
        }

        /// <summary>
        /// Pure key-to-slot latch for slot-repick: a pressed digit replaces the
        /// remembered slot; all-up keeps it.
        /// </summary>
        public static int SlotForKeys(bool d1, bool d2, bool d3, bool d4, bool d5, bool d6, int current)
        {
            if (d1) current = 1;
            if (d2) current = 2;
            if (d3) current = 3;
            if (d4) current = 4;
            if (d5) current = 5;
            if (d6) current = 6;
            return current;
        }
        /// <summary>
        /// Crouch toggle after the body step: a dead body clears it, and a fresh
        /// sprint stand-up clears it unless the toggle was pressed this frame.
        /// </summary>
        public static bool ToggleCrouchAfterBody(bool toggled, bool alive, bool sprintStoodUp, bool sawSprintStoodUp,
                                                 bool toggledThisFrame)
        {
            if (!alive) return false;
            if (!toggledThisFrame && sprintStoodUp && !sawSprintStoodUp) return false;
            return toggled;
        }
        /// <summary>
        /// The crouch toggle for one render frame: the toggle press, the clear
        /// press, a sprint press or a jump press, then the body-state clears.
        /// <paramref name="sawSprintStoodUp"/> carries the body's last stand-up state.
        /// </summary>
        public static bool StepCrouchToggle(bool toggled, bool togglePressed, bool clearPressed, bool shiftSprintPress,
                                            bool jumpPressed, Sim.CombatantState body, ref bool sawSprintStoodUp)
        {
            if (togglePressed) toggled = !toggled;
            if (clearPressed) toggled = false;
            if (shiftSprintPress) toggled = false;
            if (jumpPressed && !togglePressed) toggled = false;
            if (body == null) { sawSprintStoodUp = false; return toggled; }
            toggled = ToggleCrouchAfterBody(toggled, body.Alive, body.SprintStoodUp, sawSprintStoodUp, togglePressed);
            sawSprintStoodUp = body.SprintStoodUp;
            return toggled;
        }

        /// <summary>
        /// Overload without a jump press.
        /// </summary>
        public static bool StepCrouchToggle(bool toggled, bool togglePressed, bool clearPressed, bool shiftSprintPress,
                                            Sim.CombatantState body, ref bool sawSprintStoodUp)
            => StepCrouchToggle(toggled, togglePressed, clearPressed, shiftSprintPress, false, body, ref sawSprintStoodUp);

        /// <summary>The held crouch bit: the ctrl key or the toggled state.</summary>
        public static bool CrouchHeld(bool ctrlHeld, bool toggled) => ctrlHeld || toggled;

        // Pitch clamp in degrees.
        public float MaxPitch = 89f;

        /// <summary>
        /// The body whose state gates slot-call input (dead body → 0) and whose
        /// death clears the crouch toggle. When null, the runner's LocalPlayer is
        /// used only if this source is the runner's input.
        /// </summary>
        public CombatantState AimBody;

        /// <summary>The observed sim body, or null when none is observed.</summary>
        private CombatantState ObservedBody()
        {
            if (AimBody != null) return AimBody;
            GameRunner runner = GameRunner.Instance;
            if (runner == null || runner.Input != this) return null;
            return runner.LocalPlayer;
        }

        private bool StepAdsToggle(Mouse mouse, Keyboard kb, BoundKeys keys, bool wheelStepped)
        {
            CombatantState body = ObservedBody();
            bool anyWeapon = kb.digit1Key.wasPressedThisFrame || kb.digit2Key.wasPressedThisFrame
                             || kb.digit3Key.wasPressedThisFrame || wheelStepped;
            if (body == null)
                return _adsLatch.Step(mouse.rightButton.wasPressedThisFrame, true,
                                      keys.SprintPressed, false, keys.ReloadPressed, false, anyWeapon, -1);
            bool swapping = body.Phase == WeaponPhase.SwappingOut || body.Phase == WeaponPhase.SwappingIn;
            return _adsLatch.Step(mouse.rightButton.wasPressedThisFrame, body.Alive,
                                  keys.SprintPressed, body.Sprinting, false, body.Phase == WeaponPhase.Reloading,
                                  swapping, body.CurrentSlot);
        }

        /// <summary>Movement axes from the bound keys: forward/back on z, right/left on x.</summary>
        public static void MoveAxes(BoundKeys keys, out float x, out float z)
        {
            x = 0f; z = 0f;
            if (keys.ForwardHeld) z += 1f;
            if (keys.BackHeld) z -= 1f;
            if (keys.RightHeld) x += 1f;
            if (keys.LeftHeld) x -= 1f;
        }

        /// <summary>
        /// Key → Held bits: jump, crouch (held key or the crouch toggle), sprint,
        /// reload, interact, frag, and flash (held key or a flash press since
        /// the last tick).
        /// </summary>
        public static Buttons KeyHeldButtons(BoundKeys keys, bool crouchToggled, Buttons pressedSinceTick)
        {
            Buttons b = Buttons.None;
            if (keys.JumpHeld) b |= Buttons.Jump;
            if (CrouchHeld(keys.CrouchHeld, crouchToggled)) b |= Buttons.Crouch;
            if (keys.SprintHeld) b |= Buttons.Sprint;
            if (keys.ReloadHeld) b |= Buttons.Reload;
            if (keys.InteractHeld) b |= Buttons.Interact;
            if (keys.FragHeld) b |= Buttons.Lethal;
            if (keys.FlashHeld || (pressedSinceTick & Buttons.Tactical) != 0) b |= Buttons.Tactical;
            return b;
        }

        /// <summary>
        /// Key press edges → Pressed bits: jump, reload, frag, flash, interact.
        /// Fire comes from the mouse accumulator, not here.
        /// </summary>
        public static Buttons KeyPressedButtons(BoundKeys keys)
        {
            Buttons b = Buttons.None;
            if (keys.JumpPressed) b |= Buttons.Jump;
            if (keys.ReloadPressed) b |= Buttons.Reload;
            if (keys.FragPressed) b |= Buttons.Lethal;
            if (keys.FlashPressed) b |= Buttons.Tactical;
            if (keys.InteractPressed) b |= Buttons.Interact;
            return b;
        }

        /// <summary>
        /// Samples raw device input into the accumulators <see cref="Take"/> drains.
        /// Called once per render frame; Take is called once per sim tick.
        /// </summary>
        public void Poll(float tickFraction, bool adsHeld)
        {
            Mouse mouse = Mouse.current;
            Keyboard kb = Keyboard.current;
            if (mouse == null || kb == null || !Enabled) return;

            // A release clears the fire latch before the cursor-lock gate.
            if (!mouse.leftButton.isPressed) _fireNeedsRelease = false;
            if (!CursorLocked)
            {
                // A click while unlocked locks the cursor; this branch grants
                // no input.
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    SetLockState(CursorLockMode.Locked);
                    Cursor.visible = false;
                }
                _hadFocus = false;
                _fireNeedsRelease = true; // the acquire click must not fire a gun
                _adsLatch.Reset();        // ...and must not arm ADS either
                return;
            }

            // Escape releases the cursor.
            if (kb.escapeKey.wasPressedThisFrame)
            {
                SetLockState(CursorLockMode.None);
                Cursor.visible = true;
                _adsLatch.Reset();
                return; // the Escape-release frame applies no movement or look
            }

            BoundKeys keys = BoundKeys.Read(kb);
            Vector2 rawDelta = mouse.delta.ReadValue();
            if (!AppFocused) { _hadFocus = false; _adsLatch.Reset(); }
            if (!_hadFocus)
            {
                // Refocus / cold-open: the stale delta is discarded.
                rawDelta = Vector2.zero;
                _hadFocus = true;
            }
            rawDelta = ClampDelta(rawDelta, Time.unscaledDeltaTime, MaxCountsPerSecond, MinCountsPerFrame,
                                  MaxClampFrameSeconds);
            LastDelta = rawDelta;

            // The wheel feeds the scroll pick; a wheel step also counts as a
            // weapon change for the ADS toggle latch.
            Vector2 wheelStep = mouse.scroll.ReadValue();
            int scrollStep = _wheel.Step(wheelStep.y, Time.realtimeSinceStartup, CurrentScrollDetent());
            if (_adsToggle) StepAdsToggle(mouse, kb, keys, scrollStep != 0);
            ApplyLookDelta(rawDelta);

            // Fire press edge: the press fraction is taken from the first
            // fireable click since the last tick.
            if (mouse.leftButton.wasPressedThisFrame && !_fireNeedsRelease)
            {
                if ((_pressedSinceTick & Buttons.Fire) == 0)
                    _firePressFraction = Mathf.Clamp01(tickFraction);
                _pressedSinceTick |= Buttons.Fire;
            }
            _pressedSinceTick |= KeyPressedButtons(keys);
            if (keys.LaserPressed) ToggleLaser();

            // Crouch toggle: a forward sprint press without ADS or fire clears
            // it, as do the clear and jump presses and the observed body's state.
            CombatantState body = ObservedBody();
            bool shiftSprintPress = keys.SprintPressed && keys.ForwardHeld &&
                                    !(_adsToggle ? _adsLatch.On : mouse.rightButton.isPressed) &&
                                    !mouse.leftButton.isPressed;
            CrouchToggled = StepCrouchToggle(CrouchToggled, keys.CrouchTogglePressed, keys.CrouchPressed,
                                             shiftSprintPress, keys.JumpPressed, body, ref _sawSprintStoodUp);

            // Slot-repick: the latest press supersedes pending choices; held or
            // absent keys keep the remembered slot.
            _slotRequest = SlotForKeys(kb.digit1Key.wasPressedThisFrame, kb.digit2Key.wasPressedThisFrame,
                                       kb.digit3Key.wasPressedThisFrame, kb.digit4Key.wasPressedThisFrame,
                                       kb.digit5Key.wasPressedThisFrame, kb.digit6Key.wasPressedThisFrame,
                                       _slotRequest);
            if (scrollStep != 0) _scrollRequest = scrollStep;
        }

        /// <summary>
        /// Wheel travel per detent: only the platform-specific scroll range on
        /// Windows reports 120 units per notch; everything else uses 1.
        /// </summary>
        public static float ScrollDetent(InputSettings.ScrollDeltaBehavior behavior, RuntimePlatform platform)
            => behavior == InputSettings.ScrollDeltaBehavior.KeepPlatformSpecificInputRange
               && platform is RuntimePlatform.WindowsPlayer or RuntimePlatform.WindowsEditor
                   ? 120f
                   : 1f;

        public static float CurrentScrollDetent()
        {
            InputSettings settings = InputSystem.settings;
            return ScrollDetent(settings != null ? settings.scrollDeltaBehavior
                                                 : InputSettings.ScrollDeltaBehavior.UniformAcrossAllPlatforms,
                                Application.platform);
        }

        /// <summary>
        /// Drains the accumulators into one <see cref="InputCommand"/> for
        /// the given sim tick. Exactly once per sim tick.
        /// </summary>
        public InputCommand Take(int tick)
        {
            Mouse mouse = Mouse.current;
            Keyboard kb = Keyboard.current;
            InputCommand cmd = InputCommand.Idle(tick, Yaw, Pitch);
            if (mouse == null || kb == null || !CursorLocked || !Enabled)
            {
                _pressedSinceTick = Buttons.None;
                _slotRequest = 0;
                _scrollRequest = 0;
                // Scripted input still reaches the sim while the live inputs
                // are gated off: forced movement, held bits, and one-shot
                // edges — every other input stays inert.
                cmd.MoveX = ForcedMoveX;
                cmd.MoveZ = ForcedMoveZ;
                cmd.Held = ForcedHeld;
                cmd.Pressed = ForcedPressed;
                ForcedPressed = Buttons.None;
                if (!Enabled) _tapCallSlot = 0;
                cmd.WeaponSlot = (byte)PickSlot(Mathf.Clamp(ForcedSlot, 0, 6), ref _tapCallSlot);
                ForcedSlot = 0;
                return cmd;
            }

            // Movement from the bound keys.
            BoundKeys keys = BoundKeys.Read(kb);
            MoveAxes(keys, out float moveX, out float moveZ);
            cmd.MoveX = moveX;
            cmd.MoveZ = moveZ;

            Buttons held = Buttons.None;
            // LMB is Fire as a Held bit once the release latch is clear.
            if (mouse.leftButton.isPressed && !_fireNeedsRelease) held |= Buttons.Fire;
            // ADS: RMB held, or the toggle latch when the toggle setting is on.
            if (_adsToggle ? _adsLatch.On : mouse.rightButton.isPressed) held |= Buttons.Ads;
            held |= KeyHeldButtons(keys, CrouchToggled, _pressedSinceTick);
            held |= LaserHeldBits();
            cmd.Held = held | ForcedHeld;
            cmd.Pressed = _pressedSinceTick;
            LastMoveX = moveX;
            LastMoveZ = moveZ;
            LastHeld = held;
            // LMB's press fraction within the tick, scaled to a byte.
            cmd.FireSubTick = (byte)Mathf.RoundToInt(_firePressFraction * 255f);
            cmd.WeaponSlot = (byte)GateCallSlotForDeadBody(PickSlot(_slotRequest, ref _tapCallSlot), ObservedBody());
            cmd.Scroll = (sbyte)_scrollRequest;

            // Consume exactly once per drained tick.
            _pressedSinceTick = Buttons.None;
            _firePressFraction = 0f;
            _slotRequest = 0;
            _scrollRequest = 0;
            return cmd;
        }

        /// <summary>
        /// A dead body cannot request streak calls: the call slot is dropped.
        /// Repick slots (1-3) are weapon inputs and pass through.
        /// </summary>
        public static int GateCallSlotForDeadBody(int slot, CombatantState body)
            => IsCallSlot(slot) && body != null && !body.Alive ? 0 : slot;

        /// <summary>Persists the current sensitivity immediately.</summary>
        public void SaveSensitivity() => Prefs.SetFloat(SensitivityPref, Sensitivity);

        /// <summary>Player-laser toggle; persisted to the laser preference; true = on.</summary>
        public bool LaserOn
        {
            get
            {
                if (_laserEpoch != s_laserEpoch)
                {
                    _laserOn = Prefs.GetInt("solrivio.laser", 1) != 0;
                    _laserEpoch = s_laserEpoch;
                }
                return _laserOn;
            }
            // Setting the value marks this source as current with the preference.
            set { _laserOn = value; _laserEpoch = s_laserEpoch; }
        }
        public int LaserTogglePresses { get; private set; }
        /// <summary>
        /// Marks the laser preference as written elsewhere so every source rereads it.
        /// </summary>
        public static void LaserPreferenceWritten() => s_laserEpoch++;
        private static int s_laserEpoch;
        private bool _laserOn;
        private int _laserEpoch;

        /// <summary>The laser key edge — via <see cref="SettingsCatalog"/> when the laser row exists, so it paints and fans out like every other preference.</summary>
        public bool ToggleLaser()
        {
            bool next = !LaserOn;
            SettingDef row = SettingsCatalog.Find("solrivio.laser");
            if (row != null) row.Write(next ? 1f : 0f);
            else { Prefs.SetInt("solrivio.laser", next ? 1 : 0); LaserPreferenceWritten(); }
            LaserOn = next;
            LaserTogglePresses++;
            return next;
        }

        public Buttons LaserHeldBits() => LaserOn ? Buttons.Laser : Buttons.None;
        public bool CursorLocked
        {
            get => s_lockForTests is { } forced ? forced == CursorLockMode.Locked
                                                : Cursor.lockState == CursorLockMode.Locked;
        }
        public static IDisposable UseCursorLockForTests(CursorLockMode initial)
        {
            CursorLockMode? old = s_lockForTests;
            s_lockForTests = initial;
            return new RestoreCursorLock(old);
        }
        public static void SetCursorLockForTests(CursorLockMode mode)
        {
            if (s_lockForTests != null) s_lockForTests = mode;
        }
        private static CursorLockMode? s_lockForTests;
        private static void SetLockState(CursorLockMode mode)
        {
            // While a test override is active, the override takes the new state.
            if (s_lockForTests != null) s_lockForTests = mode;
            else Cursor.lockState = mode;
        }
        public static IDisposable UseFocusForTests(bool focused)
        {
            bool? old = s_focusedForTests;
            s_focusedForTests = focused;
            return new RestoreFocus(old);
        }
        private static bool? s_focusedForTests;
        private static bool AppFocused => s_focusedForTests ?? Application.isFocused;

        private sealed class RestoreCursorLock : IDisposable
        {
            private readonly CursorLockMode? _before;
            private bool _done;
            public RestoreCursorLock(CursorLockMode? before) { _before = before; }
            public void Dispose() { if (_done) return; _done = true; s_lockForTests = _before; }
        }

        private sealed class RestoreFocus : IDisposable
        {
            private readonly bool? _before;
            private bool _done;
            public RestoreFocus(bool? before) { _before = before; }
            public void Dispose() { if (_done) return; _done = true; s_focusedForTests = _before; }
        }
    }

    /// <summary>Uncached keyboard adapter for tests and stable non-hot callers.</summary>
    public struct KeyboardBoundKeyReader : IBoundKeyReader
    {
        public KeyboardBoundKeyReader(Keyboard kb) => _kb = kb;
        public bool Held(string action) => ControlFor(KeyBindings.Get(action), _kb)?.isPressed == true;
        public bool Pressed(string action) => ControlFor(KeyBindings.Get(action), _kb)?.wasPressedThisFrame == true;

        /// <summary>The physical control behind a logical key on this device, or null; cached by enum value.</summary>
        public static ButtonControl ControlFor(Key key, Keyboard kb)
        {
            if (kb == null || key == Key.None) return null;
            int i = (int)key;
            if (i < 0 || i >= CacheSize) return KeyBindings.ControlFor(key, kb);
            if (kb != s_cachedFor)
            {
                Array.Clear(s_controls, 0, CacheSize);
                Array.Clear(s_looked, 0, CacheSize);
                s_cachedFor = kb;
            }
            if (!s_looked[i]) { s_controls[i] = KeyBindings.ControlFor(key, kb); s_looked[i] = true; }
            return s_controls[i];
        }

        private const int CacheSize = 256;

        private static readonly ButtonControl[] s_controls = new ButtonControl[CacheSize];
        private static readonly bool[] s_looked = new bool[CacheSize];
        private static Keyboard s_cachedFor;
        private readonly Keyboard _kb;
    }

    /// <summary>One-frame readout of every logical key the session reads.</summary>
    public struct BoundKeys
    {
        public bool ForwardHeld;
        public bool LeftHeld;
        public bool BackHeld;
        public bool RightHeld;
        public bool SprintHeld;
        public bool SprintPressed;
        public bool JumpHeld;
        public bool JumpPressed;
        public bool CrouchHeld;
        public bool CrouchPressed;
        public bool CrouchTogglePressed;
        public bool ReloadHeld;
        public bool ReloadPressed;
        public bool InteractHeld;
        public bool InteractPressed;
        public bool LaserPressed;
        public bool FragHeld;
        public bool FragPressed;
        public bool FlashHeld;
        public bool FlashPressed;

        public static BoundKeys Read(Keyboard kb) => Read<KeyboardBoundKeyReader>(new KeyboardBoundKeyReader(kb));

        public static BoundKeys Read<T>(T reader) where T : IBoundKeyReader => new BoundKeys
        {
            ForwardHeld = reader.Held("move.forward"),
            LeftHeld = reader.Held("move.left"),
            BackHeld = reader.Held("move.back"),
            RightHeld = reader.Held("move.right"),
            SprintHeld = reader.Held("sprint"),
            SprintPressed = reader.Pressed("sprint"),
            JumpHeld = reader.Held("jump"),
            JumpPressed = reader.Pressed("jump"),
            CrouchHeld = reader.Held("crouch"),
            CrouchPressed = reader.Pressed("crouch"),
            CrouchTogglePressed = reader.Pressed("crouch.toggle"),
            ReloadHeld = reader.Held("reload"),
            ReloadPressed = reader.Pressed("reload"),
            InteractHeld = reader.Held("interact"),
            InteractPressed = reader.Pressed("interact"),
            LaserPressed = reader.Pressed("laser"),
            FragHeld = reader.Held("frag"),
            FragPressed = reader.Pressed("frag"),
            FlashHeld = reader.Held("flash"),
            FlashPressed = reader.Pressed("flash"),
        };
    }

    /// <summary>
    /// Turns raw scroll pieces, which device drivers report in rapid bursts,
    /// into one step per settled detent of travel within a burst. The first
    /// piece of a burst always steps; a gap or a direction change opens a new
    /// burst.
    /// </summary>
    public sealed class WheelStepper
    {
        /// <summary>At or below this |scroll.y| (Dead Zone) an event is ignored — no step, no travel.</summary>
        public const float DeadZone = 0.01f;
        /// <summary>A gap this long (or a direction change) opens a new burst.</summary>
        public const float BurstGapSeconds = 0.15f;
        /// <summary>Travel fraction a step costs of one notch: absorbs driver overshoot.</summary>
        public const float DetentSlack = 0.1f;
        public void Reset()
        {
            _travel = 0f;
            _stepped = 0;
            _inBurst = false;
        }
        /// <summary>Steps for one scroll event: -1 for upward travel, 1 for downward, 0 carries the travel.</summary>
        public int Step(float scrollY, float now, float detent)
        {
            if (!(Mathf.Abs(scrollY) > DeadZone)) return 0;
            if (!(detent > 0f)) detent = 1f; // NaN-safe
            if (!_inBurst || now - _lastPieceAt >= BurstGapSeconds || now < _lastPieceAt
                || (scrollY > 0f) != (_travel > 0f))
            {
                _travel = 0f;
                _stepped = 0;
            }
            _inBurst = true;
            _lastPieceAt = now;
            _travel += scrollY;
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(_travel) / detent - DetentSlack));
            if (steps <= _stepped) return 0;
            _stepped = steps;
            return scrollY > 0f ? -1 : 1;
        }

        private float _travel;
        private int _stepped;
        private float _lastPieceAt;
        private bool _inBurst;
    }


    /// <summary>ADS settings-toggle edge latch — pure state, no device.</summary>
    public sealed class AdsToggleLatch
    {
        public bool On { get; private set; }
        public void Reset() { On = false; _seen = false; }

        /// <summary>One observation: body state + RMB edge in, settled flag out.</summary>
        public bool Step(bool togglePressed, bool alive, bool sprintPressed, bool sprinting,
                         bool reloadPressed, bool reloading, bool swapping, int slot)
        {
            // Rising edges of sprint, reload and swap, and any slot change,
            // drop the latch; the first observation only records the state.
            bool sprintRise = _seen && sprinting && !_wasSprinting;
            bool reloadRise = _seen && reloading && !_wasReloading;
            bool swapRise = _seen && swapping && !_wasSwapping;
            bool slotChange = _seen && slot != _slot;
            _seen = true;
            _wasSprinting = sprinting;
            _wasReloading = reloading;
            _wasSwapping = swapping;
            _slot = slot;
            if (!alive) { On = false; return false; }
            if (sprintPressed || sprintRise || reloadPressed || reloadRise || swapRise || slotChange) On = false;
            if (togglePressed) On = !On;
            return On;
        }

        private bool _seen;
        private bool _wasSprinting;
        private bool _wasReloading;
        private bool _wasSwapping;
        private int _slot;
    }
}
