using System.Text.RegularExpressions;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Which graphics tier THIS machine should start on.
    ///
    /// <para>The picker reads the machine's own report once per install:
    /// <see cref="SystemInfo.graphicsMemorySize"/>, <see cref="SystemInfo.graphicsDeviceName"/>,
    /// system memory, core count and battery. Integrated names and cards under 2 GB of VRAM
    /// start at the lowest tier, real VRAM at the middle or top tier, and laptops, weak CPUs
    /// and low system memory are held below the top. A safety net then measures the machine
    /// once and may step the tier down — it never raises it.</para>
    ///
    /// <para>Only desktop builds take part.</para>
    /// </summary>
    public static class QualityAutoDetect
    {
        /// <summary>
        /// The tier the picker chose — the safety net's proof that the stored tier is the
        /// automatic one.
        /// </summary>
        public const string AutoPickedPref = "solrivio.quality.auto";

        /// <summary>
        /// Set when the safety net has measured and concluded for this install, so it is
        /// never run a second time.
        /// </summary>
        public const string AutotunedPref = "solrivio.quality.autotuned";

        /// <summary>Below this, a card starts on the lowest tier.</summary>
        public const int LowVramMb = 2048;

        /// <summary>At or above this real VRAM, a non-integrated card gets the top tier.</summary>
        public const int HighVramMb = 6144;

        // The score constants additionally read MB less than their nominal GB: Unity reports
        // device-memory binary — an 8 GB machine says 7987 MB.
        public const int MinCoresForHigh = 4;
        public const int MinSystemMemoryMbForHigh = 7000;

        /// <summary>Integrated-graphics device name patterns.</summary>
        public static readonly Regex IntegratedName = new Regex(
            @"Intel.*(HD|UHD|Iris)"
            + "|"
            + @"Radeon(\(TM\))? ((\d{3}M|R\d) )?Graphics"
            + "|"
            + @"(?<!RX )Vega \d+"
            + "|"
            + @"Arc(\(TM\))? Graphics"
            + "|"
            + @"Arc(\(TM\))? \d{3}[VT] GPU"
            + "|"
            + @"Intel(\(R\))? Graphics"
            + "|"
            + @"Radeon(\(TM\))? \d{3,4}[MS]\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The prefs keys that show the graphics settings were stored before.</summary>
        public static readonly string[] QualityKeys =
        {
            "solrivio.quality",
            "solrivio.shadows",
            "solrivio.msaa",
            "solrivio.renderscale",
            "solrivio.ao",
            "solrivio.post",
            "solrivio.textures",
        };

        /// <summary>True when the device name matches an integrated-graphics pattern.</summary>
        public static bool IsIntegratedName(string gpuName) =>
            !string.IsNullOrEmpty(gpuName) && IntegratedName.IsMatch(gpuName);

        /// <summary>
        /// The safe first tier: lowest off the desktop, for integrated names and under 2 GB
        /// of VRAM; else by VRAM, held below the top on battery or on a weak machine.
        /// Pure of the machine — the platform and her figures arrive as parameters.
        /// </summary>
        public static int Pick(
            string gpuName, int vramMb, int sysMemMb, int cores, bool hasBattery, RuntimePlatform platform)
        {
            if (!IsDesktop(platform)) return 0;
            if (IsIntegratedName(gpuName)) return 0;
            if (vramMb < LowVramMb) return 0;

            var tier = vramMb >= HighVramMb ? 2 : 1;
            if (hasBattery && tier > 1) tier = 1;
            if (((cores > 0 && cores < MinCoresForHigh)
                    || (sysMemMb > 0 && sysMemMb < MinSystemMemoryMbForHigh))
                && tier > 1) tier = 1;
            return tier;
        }

        /// <summary>Only desktop runtimes, player or editor, pick.</summary>
        public static bool IsDesktop(RuntimePlatform platform) =>
            platform == RuntimePlatform.WindowsPlayer
            || platform == RuntimePlatform.WindowsEditor
            || platform == RuntimePlatform.LinuxPlayer
            || platform == RuntimePlatform.LinuxEditor
            || platform == RuntimePlatform.OSXPlayer
            || platform == RuntimePlatform.OSXEditor;

        /// <summary>
        /// A battery is the laptop proper; desktops report no battery and read as unknown.
        /// </summary>
        public static bool HasBattery() =>
            HasBattery(SystemInfo.batteryStatus, SystemInfo.batteryLevel);

        /// <summary>
        /// Whether the reported battery state and level show a battery. Pure of the
        /// static reader.
        /// </summary>
        public static bool HasBattery(BatteryStatus status, float level) =>
            status != BatteryStatus.Unknown && level >= 0f;

        /// <summary>What this machine reports about itself, through the picker's own rules.</summary>
        public static int PickForThisMachine() => Pick(
            SystemInfo.graphicsDeviceName,
            SystemInfo.graphicsMemorySize,
            SystemInfo.systemMemorySize,
            SystemInfo.processorCount,
            HasBattery(),
            Application.platform);

        /// <summary>
        /// The picker's door: no graphics pref key from an earlier launch, so this is the
        /// install's first run.
        /// </summary>
        public static bool IsFreshInstall()
        {
            for (var i = 0; i < QualityKeys.Length; i++)
            {
                if (Prefs.HasKey(QualityKeys[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the picked tier through the settings catalogue, so the engine level is
        /// what renders the first match. `quality.auto` records that this is still the
        /// machine's pick.
        /// </summary>
        public static bool ApplyFirstLaunch(int tier)
        {
            if (!IsFreshInstall()) return false;
            var def = SettingsCatalog.Find("solrivio.quality");
            if (def == null) return false;
            var clamped = Mathf.Clamp(tier, 0, 2);
            def.Write(clamped);
            Prefs.SetInt(AutoPickedPref, clamped);
            return true;
        }

        /// <summary>
        /// The boot-time entry: on a fresh desktop install, picks the tier for this machine,
        /// applies and saves it.
        /// </summary>
        public static bool RunAtBoot()
        {
            if (VideoSettings.IsUnattendedRun) return false;
            if (SettingsCatalog.CurrentPlatform != SettingPlatforms.Desktop) return false;
            if (!IsFreshInstall()) return false;
            var tier = PickForThisMachine();
            if (!ApplyFirstLaunch(tier)) return false;
            Prefs.Save();
            Debug.Log(
                $"[Solrivio] first launch: quality {QualityTiers.Names[QualityTiers.Clamp(tier)]} "
                + $"for {SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsMemorySize} MB)");
            return true;
        }

        // -------------------------------------------------- the safety net

        /// <summary>
        /// The net's door: it acts only on an automatic pick that still matches the stored
        /// tier, and only once per install. Unattended runs and non-desktop platforms never arm it.
        /// </summary>
        public static bool SafetyNetArmed()
        {
            if (VideoSettings.IsUnattendedRun) return false;
            if (SettingsCatalog.CurrentPlatform != SettingPlatforms.Desktop) return false;
            if (!Prefs.HasKey(AutoPickedPref) || Prefs.HasKey(AutotunedPref)) return false;
            var stored = QualityTiers.StoredTier();
            if (stored != Prefs.GetInt(AutoPickedPref, -1)) return false;
            return QualityTiers.Matches(stored, QualityTiers.CurrentRows());
        }

        /// <summary>
        /// Concludes the net: too slow lowers the stored tier one step (never below the
        /// lowest); otherwise the stored tier is kept. Either way the install is marked as
        /// measured.
        /// </summary>
        public static int Conclude(bool tooSlow)
        {
            var stored = QualityTiers.StoredTier();
            if (!tooSlow || stored <= 0)
            {
                Prefs.SetInt(AutotunedPref, 0);
                Prefs.Save();
                return stored;
            }
            var lowered = stored - 1;
            var def = SettingsCatalog.Find("solrivio.quality");
            def?.Write(lowered); // the catalogue's one write path
            Prefs.SetInt(AutoPickedPref, lowered);
            Prefs.SetInt(AutotunedPref, 1);
            Prefs.Save();
            return lowered;
        }

        /// <summary>The one line the player reads when the net lowers her tier.</summary>
        public static string ToastText(int newTier) =>
            "GRAPHICS SET TO " + QualityTiers.Names[QualityTiers.Clamp(newTier)] + " FOR A SMOOTHER GAME";

        /// <summary>
        /// The settled frame-average measurement: after a settle period, the average frame
        /// time over a fixed window.
        /// </summary>
        public sealed class SettledFrameAverage
        {
            /// <summary>Startup and the first paints never count.</summary>
            public const float SettleSeconds = 2f;

            /// <summary>The window measured after settle.</summary>
            public const float WindowSeconds = 5f;

            /// <summary>20 ms = 50 FPS; strictly worse than this lowers one step.</summary>
            public const float LimitMs = 20f;

            /// <summary>
            /// The longest single frame counted: a hitch cannot carry its whole weight into the window.
            /// </summary>
            public const float MaxFrameSeconds = 0.25f;

            /// <summary>
            /// Allowance above the vertical-sync interval, so a machine holding its synced
            /// cadence does not sit exactly on the line.
            /// </summary>
            public const float PacedHeadroom = 1.1f;

            private bool _done;
            private double _settled;
            private double _window;
            private int _frames;

            /// <summary>True once the window completed — the measurement is then inert.</summary>
            public bool Done => _done;

            /// <summary>Whether the completed window broke <see cref="LimitMs"/>.</summary>
            public bool TooSlow { get; private set; }

            /// <summary>The window's average frame time in ms; 0 before it completes.</summary>
            public float AverageMs =>
                _frames == 0 ? 0f : (float)(_window / _frames * 1000.0);

            /// <summary>Frames counted across the completed window.</summary>
            public int WindowFrames => _frames;

            /// <summary>
            /// Feed one frame delta in seconds. Returns true on the frame the window completes
            /// (the caller concludes and goes inert); ignored once done.
            /// </summary>
            public bool Feed(float seconds)
            {
                if (_done) return false;
                if (!(seconds > 0f)) return false;
                // A hitch may be paid inside a long frame, but may not carry its whole weight forward.
                var frame = seconds < MaxFrameSeconds ? seconds : MaxFrameSeconds;

                if (_settled < SettleSeconds)
                {
                    _settled += frame; // settle past startup and the first paints
                    return false;
                }
                _window += frame;
                _frames++;
                if (_window < WindowSeconds) return false;

                _done = true;
                TooSlow = IsTooSlow(_window, _frames);
                return true;
            }

            /// <summary>
            /// Feeds a frame only while the application is focused and the game clock has
            /// started; otherwise the frame is ignored.
            /// </summary>
            public bool FeedFrame(float seconds, bool focused, bool clockStarted)
            {
                if (!focused || !clockStarted) return false;
                return Feed(seconds);
            }

            /// <summary>Average frame time strictly above 20 ms lowers one step.</summary>
            public static bool IsTooSlow(double seconds, int frames) =>
                IsTooSlow(seconds, frames, LimitMs);

            /// <summary>The window test against a given line.</summary>
            public static bool IsTooSlow(double seconds, int frames, float limitMs)
            {
                return frames > 0 && seconds / frames * 1000.0 > limitMs;
            }

            /// <summary>
            /// Whether the completed window missed <paramref name="limitMs"/>; false while
            /// the window is running.
            /// </summary>
            public bool TooSlowAgainst(float limitMs) =>
                _done && IsTooSlow(_window, _frames, limitMs);

            /// <summary>
            /// The deadline line: the vertical-sync interval times the sync count plus
            /// <see cref="PacedHeadroom"/>, never below the 20 ms floor.
            /// Vsync off or an unknown rate reads the floor.
            /// </summary>
            public static float LimitMsFor(int vSyncCount, double refreshHz)
            {
                if (vSyncCount <= 0 || !(refreshHz > 0)) return LimitMs;
                var allowed = vSyncCount * 1000.0 / refreshHz * PacedHeadroom;
                return allowed > LimitMs ? (float)allowed : LimitMs;
            }

            /// <summary>
            /// The everyday path: her vertical-sync count against the display's desktop
            /// refresh rate. No display reads the floor.
            /// </summary>
            public static float LimitMsFor(int vSyncCount, IDisplayDriver display)
            {
                return LimitMsFor(vSyncCount, display != null ? display.DesktopRefresh.value : 0.0);
            }
        }
    }

    /// <summary>
    /// The automatic pick's safety net, added to each game runner while
    /// QualityAutoDetect.SafetyNetArmed() holds. It measures one settled window, may lower
    /// the tier one step, and shows a toast when it does.
    /// </summary>
    public sealed class QualitySafetyNet : MonoBehaviour
    {
        /// <summary>How long the toast stays up: enough to be noticed, never to linger.</summary>
        public const float ToastSeconds = 4f;

        private GameRunner _runner;
        private readonly QualityAutoDetect.SettledFrameAverage _average =
            new QualityAutoDetect.SettledFrameAverage();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (!QualityAutoDetect.SafetyNetArmed()) return;
                if (r.GetComponent<QualitySafetyNet>() == null) r.gameObject.AddComponent<QualitySafetyNet>();
            };
        }

        private void Awake()
        {
            _runner = GetComponent<GameRunner>();
        }

        /// <summary>
        /// Feeds unscaled frame deltas while focused and once the runner's clock has
        /// started; when the window completes, concludes once and disables itself.
        /// </summary>
        private void Update()
        {
            // A scene without a runner has no clock to defer to: it settles on every frame.
            var clockStarted = _runner == null || _runner.ClockStarted;
            if (!_average.FeedFrame(Time.unscaledDeltaTime, Application.isFocused, clockStarted)) return;
            enabled = false;
            if (!QualityAutoDetect.SafetyNetArmed()) return;

            var limit = QualityAutoDetect.SettledFrameAverage.LimitMsFor(
                QualitySettings.vSyncCount,
                DisplaySettings.Driver);
            var stored = QualityTiers.StoredTier();
            var lowered = QualityAutoDetect.Conclude(_average.TooSlowAgainst(limit));
            Debug.Log(
                $"[Solrivio] quality safety net: {_average.AverageMs:F1} ms "
                + $"(line {limit:F1}) over {_average.WindowFrames} settled frames, {QualityTiers.Names[stored]}"
                + (lowered < stored ? $" lowered to {QualityTiers.Names[lowered]}" : " kept"));
            // Quality drops happen for a reason the player should SEE.
            if (lowered < stored) UiToast.Show(QualityAutoDetect.ToastText(lowered), ToastSeconds);
        }
    }
}
