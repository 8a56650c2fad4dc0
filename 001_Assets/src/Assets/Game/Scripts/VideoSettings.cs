using System;
using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Solrivio.Game
{
    /// <summary>
    /// Video settings apply: the single place settings take effect at runtime. Every settings
    /// key the screen can change has an "apply" arm in <see cref="ApplyFor"/>. Boot applies the
    /// saved quality rows and, on a desktop that was not launched into a forced window mode, the
    /// saved display mode and frame limits.
    /// </summary>
    public static class VideoSettings
    {
        // ---------------------------------------------- the menu's FPS + ping

#pragma warning disable SA1310
        public const string MigratedPref = "solrivio.settings.v5";
#pragma warning restore SA1310

        public static bool ShowFpsCounter
        {
            get
            {
                EnsureHudLoaded();
                return _hudFps && !IsUnattendedRun;
            }
        }

        public static bool ShowPingCounter
        {
            get
            {
                EnsureHudLoaded();
                return _hudPing && !IsUnattendedRun;
            }
        }

        /// <summary>
        /// The user's counter choice, which is what the settings page edits: unattended runs read
        /// <see cref="ShowFpsCounter"/>/<see cref="ShowPingCounter"/>, which mask the flag off so a
        /// spawned capture has no text on screen.
        /// </summary>
        public static bool HudFpsSetting
        {
            get
            {
                EnsureHudLoaded();
                return _hudFps;
            }
        }

        public static bool HudPingSetting
        {
            get
            {
                EnsureHudLoaded();
                return _hudPing;
            }
        }

        /// <summary>
        /// The counters' flags are read from their settings rows once, on first use.
        /// </summary>
        private static void EnsureHudLoaded()
        {
            if (_hudLoaded)
            {
                return;
            }

            LoadHudFlags();
        }

        private static void LoadHudFlags()
        {
            _hudLoaded = true;
            _hudFps = ReadRow("solrivio.hud.fps", 0f) >= 0.5f;
            _hudPing = ReadRow("solrivio.hud.ping", 0f) >= 0.5f;

            // The crosshair's shape and colour are read once, here, the same way the counters'
            // flags are: the screen that picks them is in Game, the HUD that draws them is in Sim.
            CrosshairLook.SetStyle(Mathf.RoundToInt(ReadRow("solrivio.crosshair.style", 0f)));
            CrosshairLook.SetColour(Mathf.RoundToInt(ReadRow("solrivio.crosshair.colour", 0f)));
        }

        /// <summary>
        /// Camera feel from prefs: sprint-zoom switch, shake scale, ADS-match coefficient.
        /// Applied at match start.
        /// </summary>
        public static void ApplyCameraFeel()
        {
            PlayerCamera cam = LivePlayerCamera();
            if (cam == null)
            {
                return;
            }

            cam.SprintFov = ReadRow("solrivio.sprintzoom", 1f) >= 0.5f;
            cam.CameraShakeScale =
                SettingsCatalog.CameraShakeScale(Mathf.RoundToInt(ReadRow("solrivio.camerashake", 0f)));
            cam.AdsSensCoefficient =
                SettingsCatalog.AdsSensMatchCoefficient(Mathf.RoundToInt(ReadRow("solrivio.ads.match", 2f)));
        }

        // ---------------------------------------------- boot + apply

        // The command-line switches that mark a run as unattended (driven by a tool, not a human).
        public static readonly string[] UnattendedSwitches =
        {
            "-screen-fullscreen",
            "--bench",
            "--photo",
            "--netsmoke",
            "--menu-shot",
            "--uitest",
            "--script",
            "--audio-probe",
            "--film",
            "--adshots",
            "--sightshots",
        };

        public static bool IsUnattendedCommandLine(string[] args)
        {
            if (args == null)
            {
                return false;
            }

            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == null)
                {
                    continue;
                }

                for (int k = 0; k < UnattendedSwitches.Length; k++)
                {
                    if (a == UnattendedSwitches[k])
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True for a run driven by a tool rather than a human: a test-installed environment
        /// decides first, then photo mode, then the command line or a sight-shot URL (computed
        /// once per process).
        /// </summary>
        public static bool IsUnattendedRun
        {
            get
            {
                TestEnvironment env = CurrentEnvironment;
                if (env != null)
                {
                    return env.Unattended;
                }

                if (BenchRunner.PhotoMode)
                {
                    return true;
                }

                if (_cmdUnattended < 0)
                {
                    string[] argv;
                    try
                    {
                        argv = Environment.GetCommandLineArgs();
                    }
                    catch (Exception)
                    {
                        argv = new string[0];
                    }

                    // Sight shots may arrive through the URL instead of a switch in argv.
                    bool url = SightShotArgs.FromUrl(Application.absoluteURL) != null;
                    _cmdUnattended = IsUnattendedCommandLine(argv) || url ? 1 : 0;
                }

                return _cmdUnattended == 1;
            }
        }

        /// <summary>
        /// Launch forced a window mode by command line; a test-installed environment overrides it.
        /// </summary>
        public static bool WindowModeForced
        {
            get
            {
                TestEnvironment env = CurrentEnvironment;
                if (env != null)
                {
                    return env.WindowForced;
                }

                return SettingsScreen.WindowModeForcedOnCommandLine();
            }
        }

        /// <summary>
        /// Boot: migrate old prefs once, then apply the persisted quality settings. On desktop,
        /// unless launch forced a window mode, the saved display mode and frame limits follow.
        /// </summary>
        public static void ApplyAtBoot()
        {
            if (EnsureMigrated())
            {
                Prefs.Save();
            }

            LoadHudFlags();
            SettingPlatforms platform = SettingsCatalog.CurrentPlatform;

            // Desktop only: measure the machine BEFORE any settings apply, so the preset (and
            // anything still at its default) lands on the measured tier.
            if (platform == SettingPlatforms.Desktop)
            {
                QualityAutoDetect.RunAtBoot();
            }

            ApplyBootQuality(platform);

            if (platform != SettingPlatforms.Desktop)
            {
                return;
            }

            // A launch-forced window mode is never overridden by the saved choice.
            if (WindowModeForced)
            {
                return;
            }

            DisplaySettings.ApplySaved();
            ApplyFrameLimits(SettingPlatforms.Desktop);
        }

        /// <summary>
        /// The quality rows' boot apply. Web boots the fixed browser look; desktop boots the
        /// stored tier's rows.
        /// </summary>
        public static void ApplyBootQuality(SettingPlatforms platform)
        {
            // Handheld keeps the asset's own values.
            if (platform == SettingPlatforms.Handheld)
            {
                return;
            }

            if (platform == SettingPlatforms.Web)
            {
                UniversalRenderPipelineAsset urp = Urp;
                if (urp != null)
                {
                    urp.msaaSampleCount = 1;
                    urp.supportsHDR = false; // the browser trim, every boot (mirror: ApplyBrowserLook)
                }

                ApplyRenderScale(BrowserRenderScale());
                ApplyTextures(Mathf.RoundToInt(ReadRow("solrivio.textures", 0f)));
                MapLook.ApplyAmbientOcclusionFor(true);
                return;
            }

            ApplyQualityRows(QualityTiers.CurrentRows(), QualityTiers.StoredTier(), platform);
        }

        /// <summary>
        /// Match start: re-apply the HUD flags, camera feel, frame limits and the platform's look.
        /// </summary>
        public static void ApplyForMatch()
        {
            EnsureMigrated();
            LoadHudFlags();
            ApplyCameraFeel();
            SettingPlatforms platform = SettingsCatalog.CurrentPlatform;

            // Handheld owns its own look + frame policy.
            if (platform == SettingPlatforms.Handheld)
            {
                return;
            }

            ApplyFrameLimits(platform);

            if (platform == SettingPlatforms.Web)
            {
                ApplyTextures(Mathf.RoundToInt(ReadRow("solrivio.textures", 0f)));
                ApplyBrowserLook();
                return;
            }

            ApplyQualityRows(QualityTiers.CurrentRows(), QualityTiers.StoredTier(), platform);
        }

        /// <summary>
        /// The frame-limit policy, read from prefs. Frame limits only apply on desktop: a browser
        /// owns its own pacing, and a forced window mode leaves the frame rate uncapped.
        /// Handheld skips entirely.
        /// </summary>
        public static void ApplyFrameLimits()
        {
            ApplyFrameLimits(SettingsCatalog.CurrentPlatform);
        }

        private static void ApplyFrameLimits(SettingPlatforms platform)
        {
            if (platform == SettingPlatforms.Handheld)
            {
                return;
            }

            if (platform == SettingPlatforms.Web || WindowModeForced)
            {
                Application.targetFrameRate = -1;
                return;
            }

            bool vsync = ReadRow("solrivio.vsync", 1f) >= 0.5f;
            int cap = Mathf.RoundToInt(ReadRow("solrivio.fpscap", 0f));
            QualitySettings.vSyncCount = vsync ? 1 : 0;
            Application.targetFrameRate = !vsync && cap > 0 ? cap : -1;
        }

        // ---------------------------------------------- live apply (the wiring mirror)

        /// <summary>
        /// Live apply, called the instant a setting changes.
        /// </summary>
        public static void Apply(string key, float value)
        {
            ApplyFor(SettingsCatalog.CurrentPlatform, key, value);
        }

        public static void ApplyFor(SettingPlatforms platform, string key, float value)
        {
            bool web = platform == SettingPlatforms.Web;
            bool desktop = platform == SettingPlatforms.Desktop;
            switch (key)
            {
                case "solrivio.fov":
                {
                    PlayerCamera cam = LivePlayerCamera();
                    if (cam != null)
                    {
                        cam.HorizontalFov = Mathf.Clamp(value, 80f, 120f);
                    }

                    break;
                }

                case "solrivio.sens":
                {
                    PlayerCommandSource input = LiveInput();
                    if (input != null)
                    {
                        input.Sensitivity = Mathf.Clamp(value, 0.2f, 8f);
                    }

                    break;
                }

                case "solrivio.adsmult":
                {
                    PlayerCommandSource input = LiveInput();
                    if (input != null)
                    {
                        input.AdsMultiplier = Mathf.Clamp(value, 0.5f, 1.5f);
                    }

                    break;
                }

                case "solrivio.inverty":
                {
                    PlayerCommandSource input = LiveInput();
                    if (input != null)
                    {
                        input.InvertY = value >= 0.5f;
                    }

                    break;
                }

                case "solrivio.hud.fps":
                    _hudLoaded = true;
                    _hudFps = value >= 0.5f;
                    break;
                case "solrivio.hud.ping":
                    _hudLoaded = true;
                    _hudPing = value >= 0.5f;
                    break;
                case "solrivio.sprintzoom":
                {
                    PlayerCamera cam = LivePlayerCamera();
                    if (cam != null)
                    {
                        cam.SprintFov = value >= 0.5f;
                    }

                    break;
                }

                case "solrivio.camerashake":
                {
                    PlayerCamera cam = LivePlayerCamera();
                    if (cam != null)
                    {
                        cam.CameraShakeScale = SettingsCatalog.CameraShakeScale(Mathf.RoundToInt(value));
                    }

                    break;
                }

                case "solrivio.crosshair.style":
                    CrosshairLook.SetStyle(Mathf.RoundToInt(value));
                    break;
                case "solrivio.crosshair.colour":
                    CrosshairLook.SetColour(Mathf.RoundToInt(value));
                    break;
                case "solrivio.ads.toggle":
                {
                    PlayerCommandSource input = LiveInput();
                    if (input != null)
                    {
                        input.AdsToggle = value >= 0.5f;
                    }

                    break;
                }

                case "solrivio.ads.match":
                {
                    PlayerCamera cam = LivePlayerCamera();
                    if (cam != null)
                    {
                        cam.AdsSensCoefficient = SettingsCatalog.AdsSensMatchCoefficient(Mathf.RoundToInt(value));
                    }

                    break;
                }

                // The reticle pick; out-of-range values fall back to the first reticle.
                case "solrivio.reticle.v1":
                    int reticle = Mathf.RoundToInt(value);
                    if (reticle < 0 || reticle >= 4)
                    {
                        reticle = 0;
                    }

                    if (SightPrefs.ReticleIndex != reticle)
                    {
                        SightPrefs.ReticleIndex = reticle;
                    }

                    break;
                case "solrivio.display.mode":
                case "solrivio.display.width":
                case "solrivio.display.height":
                    // Only a desktop run without a launch-forced window mode applies the saved
                    // display settings; the flag records whether that apply went through.
                    LastDisplayChangeApplied = desktop && !WindowModeForced
                                               && DisplaySettings.ApplySaved();
                    break;
                case "solrivio.vsync":
                case "solrivio.fpscap":
                    ApplyFrameLimits(platform);
                    break;

                // Render rows: the desktop rows skip the web, the web scale row skips the desktop.
                case "solrivio.quality":
                    if (!web)
                    {
                        QualityTiers.WritePreset(Mathf.RoundToInt(value));
                    }

                    break;
                case "solrivio.shadows":
                    if (!web)
                    {
                        ApplyShadows(Mathf.RoundToInt(value), QualityTiers.StoredTier());
                    }

                    break;
                case "solrivio.msaa":
                    if (!web)
                    {
                        _lookTier = QualityTiers.StoredTier();
                        ApplyMsaa(Mathf.RoundToInt(value));
                    }

                    break;
                case "solrivio.renderscale":
                    if (!web)
                    {
                        ApplyRenderScale(value);
                    }

                    break;
                case "solrivio.renderscale.web":
                    if (web)
                    {
                        ApplyRenderScale(value);
                    }

                    break;
                case "solrivio.ao":
                    if (!web)
                    {
                        ApplyAmbientOcclusion(value >= 0.5f);
                    }

                    break;
                case "solrivio.post":
                    if (!web)
                    {
                        _lookTier = QualityTiers.StoredTier();
                        ApplyPostProcessing(value >= 0.5f);
                    }

                    break;
                case "solrivio.textures":
                    ApplyTextures(Mathf.RoundToInt(value));
                    break;
            }
        }

        /// <summary>
        /// Whether the last display change was applied: false on non-desktop platforms, under a
        /// launch-forced window mode, or when DisplaySettings.ApplySaved reports it did not apply.
        /// </summary>
        public static bool LastDisplayChangeApplied { get; private set; }

        // ---------------------------------------------- the URP look

        private static UniversalRenderPipelineAsset Urp
        {
            get { return GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset; }
        }

        /// <summary>
        /// Applies a tier's quality rows. The web only takes the texture row.
        /// </summary>
        public static void ApplyQualityRows(QualityTiers.TierRows rows, int tier, SettingPlatforms platform)
        {
            if (platform != SettingPlatforms.Web)
            {
                _lookTier = QualityTiers.Clamp(tier);
                ApplyShadows(rows.Shadows, tier);
                ApplyMsaa(rows.Msaa);
                ApplyRenderScale(rows.RenderScale);
                ApplyAmbientOcclusion(rows.AmbientOcclusion);
                ApplyPostProcessing(rows.PostProcessing);
                QualityTiers.TierDef def = QualityTiers.Def(tier);
                ApplyDynamicLights(def.AdditionalLights, def.MuzzleLights);
            }

            ApplyTextures(rows.Textures);
        }

        public static void ApplyDynamicLights(int perObjectLimit, bool muzzleLights)
        {
            int limit = Mathf.Clamp(perObjectLimit, 0, 8);
            DynamicLightsOn = muzzleLights;
            UniversalRenderPipelineAsset urp = Urp;
            if (urp != null)
            {
                urp.maxAdditionalLightsCount = limit;
            }
        }

        public static void ApplyShadows(int shadowsRow, int tier)
        {
            QualityTiers.ShadowSpec spec = QualityTiers.ShadowsFor(shadowsRow, tier);
            UniversalRenderPipelineAsset urp = Urp;
            if (urp != null)
            {
                urp.shadowDistance = spec.Distance;
                urp.mainLightShadowmapResolution = spec.Resolution;
                urp.shadowCascadeCount = Mathf.Clamp(spec.Cascades, 1, 4);
            }

            Camera cam = LiveRenderCamera();
            if (cam != null)
            {
                cam.GetUniversalAdditionalCameraData().renderShadows = spec.On;
            }

            Light sun = LiveSun();
            if (sun != null)
            {
                sun.shadows = !spec.On ? LightShadows.None : spec.Soft ? LightShadows.Soft : LightShadows.Hard;
            }
        }

        public static void ApplyMsaa(int samples)
        {
            int snapped = SnapMsaa(samples);
            UniversalRenderPipelineAsset urp = Urp;
            if (urp != null)
            {
                urp.msaaSampleCount = snapped;
            }

            RefreshRenderLook(snapped, null);
        }

        /// <summary>
        /// Snaps a requested sample count down to 1, 2, 4 or 8.
        /// </summary>
        public static int SnapMsaa(int samples)
        {
            if (samples >= 8)
            {
                return 8;
            }

            if (samples >= 4)
            {
                return 4;
            }

            return samples >= 2 ? 2 : 1;
        }

        public static void ApplyRenderScale(float scale)
        {
            UniversalRenderPipelineAsset urp = Urp;
            if (urp != null)
            {
                urp.renderScale = Mathf.Clamp(scale, 0.5f, 1f);
            }
        }

        public static void ApplyAmbientOcclusion(bool on)
        {
            MapLook.SetAmbientOcclusion(on);
        }

        public static void ApplyPostProcessing(bool on)
        {
            UniversalRenderPipelineAsset urp = Urp;
            if (urp != null)
            {
                urp.supportsHDR = on;
            }

            Camera cam = LiveRenderCamera();
            if (cam != null)
            {
                cam.GetUniversalAdditionalCameraData().renderPostProcessing = on;
            }

            RefreshRenderLook(null, on);
        }

        /// <summary>
        /// The map post values behind the two grade options: tonemapping mode, bloom threshold
        /// and intensity, and vignette intensity.
        /// </summary>
        public struct MapPostValues
        {
            public TonemappingMode Tonemap;
            public float BloomThreshold;
            public float BloomIntensity;
            public float VignetteIntensity;
        }

        public const float OptionCBloomThreshold = 1.0f;

        public const float OptionCBloomIntensity = 0.3f;
        public const float OptionCVignetteIntensity = 0.13f;
        public const float OptionABloomThreshold = 0.75f;
        public const float OptionABloomIntensity = 0.55f;
        public const float OptionAVignetteIntensity = 0.22f;

        /// <summary>
        /// The browser look's internal resolution default: 100% on a desktop pointer, 80% for a
        /// touch screen; a saved row overrides either.
        /// </summary>
        public const float BrowserDesktopRenderScale = 1f;

        public const float BrowserTouchRenderScale = 0.8f;

        /// <summary>
        /// The shape of the post chain a look asks for.
        /// </summary>
        public enum PostChain
        {
            /// <summary>The full post chain.</summary>
            Full,

            /// <summary>The cheap chain.</summary>
            Cheap,
        }

        /// <summary>
        /// Option C maps with the neutral tonemapper, Option A with ACES. Pure, so the tests pin it
        /// without a live scene.
        /// </summary>
        public static MapPostValues MapPostFor(bool optionC)
        {
            return new MapPostValues
            {
                Tonemap = optionC ? TonemappingMode.Neutral : TonemappingMode.ACES,
                BloomThreshold = optionC ? OptionCBloomThreshold : OptionABloomThreshold,
                BloomIntensity = optionC ? OptionCBloomIntensity : OptionABloomIntensity,
                VignetteIntensity = optionC ? OptionCVignetteIntensity : OptionAVignetteIntensity,
            };
        }

        /// <summary>
        /// The post-stack builder: a pure table from (browser?, postRow, msaaRow, tier, option) to
        /// everything the live appliers write, so the mapping is testable with no pipeline objects.
        /// </summary>
        public struct RenderLook
        {
            /// <summary>Desired chain shape: Full when the desktop post row is on, else Cheap.</summary>
            public PostChain Chain;

            /// <summary>The world camera's own post.</summary>
            public bool WorldCameraPost;

            /// <summary>The viewmodel camera's per-camera post.</summary>
            public bool ViewmodelCameraPost;

            /// <summary>HDR targets.</summary>
            public bool Hdr;

            /// <summary>Tonemap overrides active.</summary>
            public bool Tonemapping;

            /// <summary>Color-adjustment overrides active.</summary>
            public bool Grade;

            /// <summary>Bloom on the override set.</summary>
            public bool Bloom;

            /// <summary>Vignette on the override set.</summary>
            public bool Vignette;

            /// <summary>FXAA on the world camera.</summary>
            public bool Fxaa;

            /// <summary>URP pipeline asset MSAA sample count (1/2/4/8).</summary>
            public int Msaa;

            /// <summary>Internal render scale 0.5..1.0.</summary>
            public float RenderScale;
        }

        public static RenderLook LookFor(bool browser, bool postRow, int msaaRow)
        {
            return LookFor(browser, postRow, msaaRow, 2, PostOptionC);
        }

        public static RenderLook LookFor(bool browser, bool postRow, int msaaRow, int tier, bool optionC)
        {
            // The full chain only runs on a desktop with the post row on.
            bool post = !browser && postRow;

            // The browser always runs without multisampling.
            int msaa = browser ? 1 : SnapMsaa(msaaRow);
            return new RenderLook
            {
                Chain = post ? PostChain.Full : PostChain.Cheap,
                WorldCameraPost = post,
                ViewmodelCameraPost = !post,
                Hdr = post,
                Tonemapping = post || optionC,
                Grade = post || optionC,
                Bloom = post && (!optionC || QualityTiers.Clamp(tier) >= 2),
                Vignette = post,

                // FXAA only when the chain is off and no MSAA runs.
                Fxaa = !post && msaa <= 1,
                Msaa = msaa,
                RenderScale = 1f,
            };
        }

        public static RenderLook DesktopLook(bool postRow, int msaaRow, float renderScaleRow)
        {
            return DesktopLook(postRow, msaaRow, renderScaleRow, 2, PostOptionC);
        }

        public static RenderLook DesktopLook(
            bool postRow,
            int msaaRow,
            float renderScaleRow,
            int tier,
            bool optionC)
        {
            RenderLook look = LookFor(false, postRow, msaaRow, tier, optionC);
            look.RenderScale = renderScaleRow;
            return look;
        }

        /// <summary>
        /// A tier's whole look. Pure; equals DesktopLook over the tier's rows.
        /// </summary>
        public static RenderLook LookForTier(int tier)
        {
            return LookForTier(tier, PostOptionC);
        }

        public static RenderLook LookForTier(int tier, bool optionC)
        {
            QualityTiers.TierRows rows = QualityTiers.Def(tier).Rows;
            return DesktopLook(
                rows.PostProcessing,
                rows.Msaa,
                rows.RenderScale,
                tier,
                optionC);
        }

        /// <summary>
        /// The browser's whole look as data: scale default (desktop 100%, touch 80%; saved row
        /// wins), MSAA 1x, HDR off, FXAA on. Pure.
        /// </summary>
        public static RenderLook BrowserLook(bool coarsePointer, bool hasSavedScale, float savedScale)
        {
            return BrowserLook(coarsePointer, hasSavedScale, savedScale, PostOptionC);
        }

        public static RenderLook BrowserLook(
            bool coarsePointer,
            bool hasSavedScale,
            float savedScale,
            bool optionC)
        {
            RenderLook look = LookFor(true, false, 1, 2, optionC);
            look.RenderScale = BrowserRenderScale(coarsePointer, hasSavedScale, savedScale);
            return look;
        }

        // True when the last applied look tonemaps with ACES.
        public static bool ActiveLookTonemaps { get; private set; }

        // Does the look leave out any of bloom, vignette, tonemap or grade, so the override
        // volume has to switch them off?
        public static bool NeedsPostOverride(RenderLook look)
        {
            return !look.Bloom || !look.Vignette || !look.Tonemapping || !look.Grade;
        }

        /// <summary>
        /// The browser's internal-resolution default, device-aware: no saved row → 100% on a
        /// desktop pointer, 80% for a touch screen; a saved row always wins. Pure.
        /// </summary>
        public static float BrowserRenderScale(bool coarsePointer, bool hasSavedScale, float savedScale)
        {
            return hasSavedScale ? savedScale : BrowserDefaultRenderScale(coarsePointer);
        }

        /// <summary>
        /// The no-saved-row default by capability: 100% on a desktop pointer, 80% for coarse
        /// pointers. Pure.
        /// </summary>
        public static float BrowserDefaultRenderScale(bool coarsePointer)
        {
            return coarsePointer ? BrowserTouchRenderScale : BrowserDesktopRenderScale;
        }

        /// <summary>
        /// No-saved-row default by device class, read from the live pointer.
        /// </summary>
        public static float BrowserDefaultRenderScale()
        {
            return BrowserDefaultRenderScale(TouchCommandSource.WantsTouch());
        }

        /// <summary>
        /// The browser's render scale from the saved row, or the device default without one.
        /// </summary>
        public static float BrowserRenderScale()
        {
            bool saved = Prefs.HasKey("solrivio.renderscale.web");
            float value = saved ? ReadRow("solrivio.renderscale.web", BrowserTouchRenderScale) : 0f;
            return BrowserRenderScale(TouchCommandSource.WantsTouch(), saved, value);
        }

        /// <summary>
        /// True when the viewmodel camera is live and renders its own post.
        /// </summary>
        public static bool CheapChainLive()
        {
            Camera viewmodel = LiveViewmodelCamera();
            return viewmodel != null
                   && viewmodel.isActiveAndEnabled
                   && viewmodel.GetUniversalAdditionalCameraData().renderPostProcessing;
        }

        /// <summary>
        /// True when the camera renders HDR post: the pipeline supports HDR, the camera has post
        /// on, and its renderer's data carries post-process data.
        /// </summary>
        public static bool RendersHdrPost(Camera cam)
        {
            if (cam == null)
            {
                return false;
            }

            UniversalRenderPipelineAsset urp = Urp;
            if (urp == null || !urp.supportsHDR)
            {
                return false;
            }

            UniversalAdditionalCameraData data = cam.GetUniversalAdditionalCameraData();
            if (data == null || !data.renderPostProcessing)
            {
                return false;
            }

            ScriptableRenderer renderer = data.scriptableRenderer;
            if (renderer == null)
            {
                return false;
            }

            ReadOnlySpan<ScriptableRendererData> list = urp.rendererDataList;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] != null && urp.GetRenderer(i) == renderer)
                {
                    UniversalRendererData rendererData = list[i] as UniversalRendererData;
                    return rendererData != null && rendererData.postProcessData != null;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the browser look to the pipeline asset and the live cameras.
        /// </summary>
        public static void ApplyBrowserLook()
        {
            RenderLook look = BrowserLook(
                TouchCommandSource.WantsTouch(),
                Prefs.HasKey("solrivio.renderscale.web"),
                ReadRow("solrivio.renderscale.web", BrowserTouchRenderScale));
            UniversalRenderPipelineAsset urp = Urp;
            if (urp != null)
            {
                urp.msaaSampleCount = look.Msaa;
                urp.supportsHDR = look.Hdr;
            }

            ApplyRenderScale(look.RenderScale);
            ApplyRenderLook(look);
        }

        /// <summary>
        /// Writes a look to the live cameras and the override volume.
        /// </summary>
        public static void ApplyRenderLook(RenderLook look)
        {
            ActiveLookTonemaps = look.Tonemapping && MapPostFor(PostOptionC).Tonemap == TonemappingMode.ACES;
            Camera world = LiveRenderCamera();
            if (world != null)
            {
                world.GetUniversalAdditionalCameraData().antialiasing =
                    look.Fxaa ? AntialiasingMode.FastApproximateAntialiasing : AntialiasingMode.None;
            }

            Camera viewmodel = LiveViewmodelCamera();
            if (viewmodel != null)
            {
                viewmodel.GetUniversalAdditionalCameraData().renderPostProcessing = look.ViewmodelCameraPost;
            }

            SetCheapPostOverride(NeedsPostOverride(look) && world != null, look);
        }

        // Desktop only: rebuilds the look from the changed row and the current state of the other.
        private static void RefreshRenderLook(int? msaa, bool? post)
        {
            if (SettingsCatalog.CurrentPlatform != SettingPlatforms.Desktop)
            {
                return;
            }

            Camera cam = LiveRenderCamera();
            if (cam == null)
            {
                return;
            }

            UniversalRenderPipelineAsset urp = Urp;
            int samples = msaa ?? (urp != null ? urp.msaaSampleCount : 1);
            bool postOn = post ?? cam.GetUniversalAdditionalCameraData().renderPostProcessing;
            ApplyRenderLook(LookFor(false, postOn, samples, _lookTier, PostOptionC));
        }

        // A global override volume that switches off whatever the look leaves out.
        private static void SetCheapPostOverride(bool on, RenderLook look)
        {
            if (!on)
            {
                if (_cheapPostVolume != null) _cheapPostVolume.enabled = false;

                return;
            }

            if (!Application.isPlaying)
            {
                return; // EditMode: no scene objects are created
            }

            if (_cheapPostProfile == null)
            {
                _cheapPostProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                _cheapPostProfile.name = "Post-Override (takes off what the look leaves out: bloom, vignette, tonemap, grade)";
                _cheapPostProfile.hideFlags = HideFlags.DontSave;
            }

            ConfigureCheapPostProfile(_cheapPostProfile, look);
            if (_cheapPostVolume == null)
            {
                _cheapPostVolume = new GameObject("Post Processing (cheap chain)").AddComponent<Volume>();
                _cheapPostVolume.isGlobal = true;
                _cheapPostVolume.priority = CheapPostPriority;
                _cheapPostVolume.sharedProfile = _cheapPostProfile;
            }

            _cheapPostVolume.enabled = true;
        }

        public static void ConfigureCheapPostProfile(VolumeProfile profile, RenderLook look)
        {
            if (profile == null)
            {
                return;
            }

            Bloom bloom = GetOrAddOverride<Bloom>(profile);
            bloom.intensity.Override(0f);
            bloom.active = !look.Bloom;
            Vignette vignette = GetOrAddOverride<Vignette>(profile);
            vignette.intensity.Override(0f);
            vignette.active = !look.Vignette;
            Tonemapping tonemap = GetOrAddOverride<Tonemapping>(profile);
            tonemap.mode.Override(TonemappingMode.None);
            tonemap.active = !look.Tonemapping;
            ColorAdjustments grade = GetOrAddOverride<ColorAdjustments>(profile);
            grade.postExposure.Override(0f);
            grade.contrast.Override(0f);
            grade.saturation.Override(0f);
            grade.hueShift.Override(0f);
            grade.colorFilter.Override(Color.white);
            grade.active = !look.Grade;
        }

        private static T GetOrAddOverride<T>(VolumeProfile profile)
            where T : VolumeComponent
        {
            if (profile.TryGet(out T existing) && existing != null)
            {
                return existing;
            }

            return profile.Add<T>(overrides: false);
        }

        public static void ApplyTextures(int mipLimit)
        {
            QualitySettings.globalTextureMipmapLimit = Mathf.Clamp(mipLimit, 0, 2);
        }

        // ---------------------------------------------- migration

        /// <summary>
        /// Migrates old prefs once: solrivio.fullscreen → solrivio.display.mode (1→0, 0→2);
        /// solrivio.shadows 1 → 2. Runs once under the migrated marker; an unattended run in the
        /// default prefs namespace never migrates.
        /// </summary>
        public static bool EnsureMigrated()
        {
            // A spawned unattended run must not persist a user profile.
            bool unattended = IsUnattendedRun && Prefs.IsDefaultNamespace;
            if (unattended || Prefs.GetInt(MigratedPref, 0) >= 1)
            {
                return false;
            }

            if (!Prefs.HasKey("solrivio.display.mode") && Prefs.HasKey("solrivio.fullscreen"))
            {
                Prefs.SetInt("solrivio.display.mode",
                    Prefs.GetInt("solrivio.fullscreen", 1) != 0 ? 0 : 2);
            }

            if (Prefs.HasKey("solrivio.shadows") && Prefs.GetInt("solrivio.shadows", 2) == 1)
            {
                Prefs.SetInt("solrivio.shadows", 2);
            }

            Prefs.SetInt(MigratedPref, 1);
            return true;
        }

        private static float ReadRow(string key, float fallback)
        {
            SettingDef def = SettingsCatalog.Find(key);
            if (def != null)
            {
                return def.Read();
            }

            // Rows the catalog does not carry fall back to the caller's value.
            return fallback;
        }

        /// <summary>
        /// The match's camera: a test-installed match first, else the running GameRunner's.
        /// </summary>
        private static PlayerCamera LivePlayerCamera()
        {
            MatchTargets match = CurrentMatch;
            if (match != null)
            {
                return match.Camera;
            }
            GameRunner runner = GameRunner.Instance;
            return runner != null ? runner.PlayerCamera : null;
        }

        private static Camera LiveRenderCamera()
        {
            PlayerCamera cam = LivePlayerCamera();
            return cam != null ? cam.Cam : null;
        }

        private static Camera LiveViewmodelCamera()
        {
            MatchTargets match = CurrentMatch;
            if (match != null)
            {
                return match.Viewmodel;
            }
            GameRunner runner = GameRunner.Instance;
            return runner != null ? runner.ViewmodelCamera : null;
        }

        private static PlayerCommandSource LiveInput()
        {
            MatchTargets match = CurrentMatch;
            if (match != null)
            {
                return match.Input;
            }
            GameRunner runner = GameRunner.Instance;
            return runner != null ? runner.Input : null;
        }

        private static Light LiveSun()
        {
            MatchTargets match = CurrentMatch;
            if (match != null)
            {
                return match.Sun;
            }

            // No running match: no sun to touch.
            if (GameRunner.Instance == null)
            {
                return null;
            }

            // The scene's sun if it is directional, else the first directional light found.
            Light sun = RenderSettings.sun;
            if (sun != null && sun.type == LightType.Directional)
            {
                return sun;
            }

            Light[] all = UnityEngine.Object.FindObjectsByType<Light>();
            foreach (Light l in all)
            {
                if (l.type == LightType.Directional)
                {
                    return l;
                }
            }

            return null;
        }

        private static MatchTargets CurrentMatch
        {
            get
            {
                return _matches.Count > 0 ? _matches[_matches.Count - 1] : null;
            }
        }

        private static TestEnvironment CurrentEnvironment
        {
            get
            {
                return _environments.Count > 0 ? _environments[_environments.Count - 1] : null;
            }
        }

        /// <summary>
        /// Tests only: retarget live video writes at a test-owned player graph.
        /// </summary>
        public sealed class MatchTargets
        {
            public PlayerCamera Camera;
            public PlayerCommandSource Input;
            public Light Sun;
            public Camera Viewmodel;
        }

        public sealed class TestEnvironment
        {
            public bool Unattended;
            public bool WindowForced;
        }

        private sealed class Scope : IDisposable
        {
            private Action _undo;

            public Scope(Action undo)
            {
                _undo = undo;
            }

            public void Dispose()
            {
                Action undo = _undo;
                _undo = null;
                undo?.Invoke();
            }
        }

        public static IDisposable UseMatchForTests(PlayerCamera camera, PlayerCommandSource input, Light sun)
        {
            return UseMatchForTests(camera, input, sun, viewmodel: null);
        }

        public static IDisposable UseMatchForTests(
            PlayerCamera camera,
            PlayerCommandSource input,
            Light sun,
            Camera viewmodel)
        {
            MatchTargets match = new MatchTargets
            {
                Camera = camera,
                Input = input,
                Sun = sun,
                Viewmodel = viewmodel,
            };
            _matches.Add(match);
            return new Scope(() => _matches.Remove(match));
        }

        public static IDisposable UseEnvironmentForTests(bool unattended, bool windowForced)
        {
            TestEnvironment env = new TestEnvironment
            {
                Unattended = unattended,
                WindowForced = windowForced,
            };
            _environments.Add(env);
            return new Scope(() => _environments.Remove(env));
        }

        // Whether the active quality tier enables muzzle lights.
        public static bool DynamicLightsOn { get; private set; } = true;

        private static int _cmdUnattended = -1;

        private static int _lookTier = 2;
        private static bool _hudLoaded;
        private static bool _hudFps;
        private static bool _hudPing;

        public static readonly bool PostOptionC = false;
        private static readonly List<MatchTargets> _matches = new List<MatchTargets>();
        private static readonly List<TestEnvironment> _environments = new List<TestEnvironment>();

        // The override volume, kept apart from the scene's own volumes.
        private static Volume _cheapPostVolume;
        public const float CheapPostPriority = 100f;
        private static VolumeProfile _cheapPostProfile;
    }
}
