/*
 * Holds the settings screen's catalogue of rows as a static list that Build fills on the first
 * read of All. Most rows come from the Slider, Toggle and Choice helpers, whose Read and Write
 * delegates close over the row's Prefs key. A Write sanitises the value, stores it in Prefs, then
 * hands it to Target, which sends audio-tab rows to AudioPrefs and every other row to
 * VideoSettings. ForTab and Find search that list. ResetTab pushes defaults back through the same
 * Write delegates. Alongside sit label and help strings, index-to-multiplier helpers, and the
 * GENERAL tab's log-folder and credits action rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The whole of what the settings screen can change: one row per setting, naming the tab it sits on,
    /// the platforms it shows on, how it draws, its range, and how to read and write it.
    /// </summary>
    public static class SettingsCatalog
    {
        /// <summary>The DPI the sensitivity shown beside the slider is measured at: a typical gaming mouse.</summary>
        public const float AssumedDpi = 800f;

        /// <summary>
        /// Null until All is first read, then the one list Build returned, which every later
        /// ForTab, Find and ResetTab walks.
        /// </summary>
        static List<SettingDef> _all;

        public const string OpenLogFolderLabel = "OPEN LOG FOLDER";
        public const string LogFolderRowLabel = "LOG FILE";
        public const string LogFolderSection = "SUPPORT";
        public const string OpenLogFolderHelp =
            "Opens the folder that holds the game's log in Explorer. Send the log with a bug report.";

        /// <summary>
        /// Section shared by the rows LaserRow and ReticleColourRow build.
        /// </summary>
        public const string WeaponSection = "WEAPON";
        public const string LaserLabel = "LASER SIGHT";
        public const string LaserHelp =
            "A laser on your gun at the hip: tighter hip fire, but others see the beam. Off while " +
            "aiming or sprinting, and in Hardcore. T switches it.";

        public const string FovHelp =
            "How wide the view is, measured across a 16:9 screen; wider screens see more at the sides. " +
            "Wider shows more of the map; narrower makes targets bigger.";

        /// <summary>
        /// The labels every Toggle row shows: index 0 for the stored 0 and index 1 for the stored
        /// 1.
        /// </summary>
        public static readonly string[] OnOff = new[] { "OFF", "ON" };

        public const string CameraShakeHelp =
            "How much blasts, landings, hits and your own shots move the view, and the head bob while you move. " +
            "REDUCED is half; OFF keeps it still.";
        /// <summary>
        /// Indexed by the stored CAMERA SHAKE value, so the order must stay in step with the cases
        /// in CameraShakeScale.
        /// </summary>
        public static readonly string[] CameraShakeNames = new[] { "FULL", "REDUCED", "OFF" };

        /// The multiply applied to the camera's shake for a stored CAMERA SHAKE index. Left at 1 for an index
        /// it does not know.
        public static float CameraShakeScale(int index)
        {
            // For example, a stored 1 (REDUCED) halves the shake. A stored 2 (OFF) zeroes it. A 0,
            // a negative or a 3 falls to the default of 1.
            switch (index)
            {
                case 1: return 0.5f;
                case 2: return 0f;
                default: return 1f;
            }
        }

        /// Where on the screen an aimed turn matches a hip turn.
        public const string AdsSensMatchLabel = "ADS SENS MATCH";
        public const string AdsSensMatchHelp =
            "Where on the screen an aimed turn matches your hip turn. CENTRE matches at the crosshair; " +
            "1.00 at the top of the screen; 1.33, the default, at the edge of a 4:3 picture; 1.78 at the " +
            "side edge.";
        /// <summary>
        /// Labels for stored indices 0 to 3. The row keeps no ChoiceValues, so the stored int is
        /// the index itself.
        /// </summary>
        public static readonly string[] AdsSensMatchNames = new[] { "CENTRE", "1.00", "1.33", "1.78" };

        /// The entry in the list a new install starts on.
        public const int AdsSensMatchDefaultIndex = 2;

        /// What a stored index means as the multiply ADS applies. An index outside the list is clamped to
        /// the list's nearest end.
        public static float AdsSensMatchCoefficient(int index)
        {
            // The coefficients come from CameraFeel, looked up by the same index the labels use.
            var coefficients = CameraFeel.AdsSensMatchCoefficients;
            // With a four-entry array, a stored 7 reads entry 3 and a stored -1 reads entry 0.
            return coefficients[Mathf.Clamp(index, 0, coefficients.Length - 1)];
        }

        public const string ReticleColourLabel = "RETICLE COLOUR";
        public const string ReticleColourHelp =
            "The colour of your sight's dot, the holo's ring and the 2.5X's chevron, shared with the " +
            "GUNSMITH's RETICLE row. GREEN or CYAN suit red-green colour blindness.";

        public const string AimLabel = "AIM DOWN SIGHTS";

        /// <summary>
        /// Read in this class only to word AmbienceHelp; it sets no level here.
        /// </summary>
        public const int AmbienceDbUnderRifle = 30;

        public const string CreditsRowLabel = "ABOUT AND CREDITS";
        public const string CreditsButtonLabel = "OPEN";
        public const string CreditsSection = "SUPPORT";
        public const string CreditsHelp =
            "Who made Solrivio, the maps it is inspired by, and the sounds and fonts it uses, with their licences.";

        /// <summary>
        /// Rebuilt on every get, so the percentage follows SoundMixer's ambience default. The
        /// AMBIENCE row takes one copy of the string when Build runs.
        /// </summary>
        public static string AmbienceHelp
        {
            get
            {
                return "The map's background sound, heard in a match, not in the menus: about " +
                    AmbienceDbUnderRifle.ToString(CultureInfo.InvariantCulture) +
                    " dB under your own rifle at the default " + Percent(SoundMixer.DefaultBusVolume(SoundBus.Ambience)) + ".";
            }
        }

        /// <summary>
        /// Slider copies these into each row's KeyStep during Build, so changing them after All is
        /// first read leaves built rows untouched.
        /// </summary>
        public static float FovKeyStep = 1f;
        public static float SensitivityKeyStep = 0.05f;
        public static float AdsSensitivityKeyStep = 0.05f;
        public static float VolumeKeyStep = 0.05f;

        /// <summary>Every row, built once on first use.</summary>
        public static IReadOnlyList<SettingDef> All
        {
            get
            {
                // Build runs only while _all is null, so the rows and their closures are made once
                // and then shared.
                if (_all == null)
                {
                    _all = Build();
                }
                return _all;
            }
        }

        /// <summary>The platform this client runs on, as the rows name platforms.</summary>
        public static SettingPlatforms CurrentPlatform
        {
            get
            {
                // Tested before isMobilePlatform, so a WebGL build reports Web whatever the mobile
                // flag says.
                if (Application.platform == RuntimePlatform.WebGLPlayer)
                {
                    return SettingPlatforms.Web;
                }
                if (Application.isMobilePlatform)
                {
                    return SettingPlatforms.Handheld;
                }
                return SettingPlatforms.Desktop;
            }
        }

        /// <summary>
        /// Filters by the running platform; the two-argument overload lets a caller ask about
        /// another platform.
        /// </summary>
        public static List<SettingDef> ForTab(SettingsTab tab)
        {
            return ForTab(tab, CurrentPlatform);
        }

        /// <summary>
        /// The rows one tab shows on one platform, in their own order. A tab with no rows is an empty list.
        /// </summary>
        public static List<SettingDef> ForTab(SettingsTab tab, SettingPlatforms platform)
        {
            // A new list on each call, so a caller may change it without touching All.
            var rows = new List<SettingDef>();
            var all = All;
            for (int i = 0; i < all.Count; i++)
            {
                // Keeps All's order, so rows show in the order Build added them.
                if (all[i].Tab == tab && all[i].AvailableOn(platform))
                {
                    rows.Add(all[i]);
                }
            }
            return rows;
        }

        /// <summary>
        /// Linear search by exact, case-sensitive key. If two rows shared a key the first would
        /// win. Returns null when none matches.
        /// </summary>
        public static SettingDef Find(string key)
        {
            var all = All;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].Key == key)
                {
                    return all[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Puts every row on a tab back to its own default.
        /// </summary>
        public static void ResetTab(SettingsTab tab)
        {
            // Uses the running platform's rows, so rows hidden on this platform keep whatever they
            // hold.
            var rows = ForTab(tab);
            // When the auto-detector stored a quality tier, the quality rows go back to that tier rather
            // than to their own defaults.
            SettingDef autoDefault = null;
            // PRESET is a Desktop-only row. On Web it is not in rows, autoDefault stays null, and
            // every row goes to its own default.
            if (tab == SettingsTab.Video && Prefs.HasKey("solrivio.quality.auto"))
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    if (rows[i].Key == "solrivio.quality")
                    {
                        autoDefault = rows[i];
                    }
                }
            }
            for (int i = 0; i < rows.Count; i++)
            {
                // While an auto tier is in use, every row whose key is in
                // QualityAutoDetect.QualityKeys is skipped here and not written by this loop.
                if (autoDefault != null && System.Array.IndexOf(QualityAutoDetect.QualityKeys, rows[i].Key) >= 0)
                {
                    continue;
                }
                // The default goes through the row's own Write, so it is sanitised, stored and
                // applied like a player's change. The laser row's wrapper also runs.
                rows[i].Write(rows[i].Default);
            }
            if (autoDefault != null)
            {
                // Clamped to 0..2, so a stored tier of 3 is written as 2, HIGH, never ULTRA. The
                // fallback of 2 only matters if the key vanished since HasKey.
                int tier = Mathf.Clamp(Prefs.GetInt("solrivio.quality.auto", 2), 0, 2);
                autoDefault.Write(tier);
            }
        }

        public static void ApplyAtBoot()
        {
        }

        public static void ApplyForMatch()
        {
        }

        /// <summary>Where the folder opener is offered: the Windows player and the Windows editor.</summary>
        public static bool OffersLogFolder(RuntimePlatform platform)
        {
            return platform == RuntimePlatform.WindowsPlayer || platform == RuntimePlatform.WindowsEditor;
        }

        public static bool OffersLogFolderHere
        {
            get { return OffersLogFolder(Application.platform); }
        }

        /// <summary>The folder a log path names, null where there is none to name: no path yet, or one with no
        /// directory part.</summary>
        public static string LogFolderOf(string logPath)
        {
            // Null or empty paths stop here, before Path is called.
            if (string.IsNullOrEmpty(logPath))
            {
                return null;
            }
            try
            {
                // A bare file name such as "game.log" has an empty directory part and gives null.
                // "C:\Logs\game.log" gives "C:\Logs".
                string folder = System.IO.Path.GetDirectoryName(logPath);
                return string.IsNullOrEmpty(folder) ? null : folder;
            }
            catch (Exception)
            {
                // Any exception from GetDirectoryName, such as one for characters it rejects,
                // becomes null rather than reaching the settings screen.
                return null;
            }
        }

        /// <summary>This session's log folder, asked of Unity. Null where Unity names no log file.</summary>
        public static string LogFolder
        {
            // Application.consoleLogPath is empty where Unity keeps no log file, and LogFolderOf
            // turns that into null.
            get { return LogFolderOf(Application.consoleLogPath); }
        }

        /// The opener the log folder row uses; replaceable so the row can be exercised without a window.
        public static Func<string, bool> FolderOpener = DefaultFolderOpener;

        static bool DefaultFolderOpener(string folder)
        {
            Application.OpenURL("file:///" + folder.Replace('\\', '/'));
            // Always reports success; whether the folder really opened is not checked.
            return true;
        }

        /// <summary>The row's Apply: open the log folder now. False where the row is not offered, or the
        /// folder is not there.</summary>
        public static bool OpenLogFolder()
        {
            // Checks run in order: platform, then whether the folder exists, then the opener. A
            // null FolderOpener gives false instead of throwing.
            if (!OffersLogFolderHere)
            {
                return false;
            }
            string folder = LogFolder;
            if (folder == null || !System.IO.Directory.Exists(folder))
            {
                return false;
            }
            return FolderOpener != null && FolderOpener(folder);
        }

        /// <summary>
        /// The action rows a tab shows, top to bottom. Only GENERAL has any: the log folder row where it is
        /// offered, and the credits row on every build.
        /// </summary>
        public static List<SettingAction> ActionsForTab(SettingsTab tab, bool windows)
        {
            // Capacity 2 is the most rows this method adds.
            var rows = new List<SettingAction>(2);
            if (tab != SettingsTab.General)
            {
                return rows;
            }
            // The caller decides this flag; the one-argument overload passes OffersLogFolderHere.
            // The row's lambda discards OpenLogFolder's result.
            if (windows)
            {
                rows.Add(new SettingAction("SUPPORT", LogFolderRowLabel, OpenLogFolderLabel,
                    OpenLogFolderHelp, () => { OpenLogFolder(); }));
            }
            // Added on every platform and after the log row, so credits sit last.
            rows.Add(new SettingAction("SUPPORT", CreditsRowLabel, CreditsButtonLabel,
                CreditsHelp, () => { CreditsModal.OpenOnMenu(); }, false));
            return rows;
        }

        /// <summary>The action rows a tab shows on this client.</summary>
        public static List<SettingAction> ActionsForTab(SettingsTab tab)
        {
            return ActionsForTab(tab, OffersLogFolderHere);
        }

        /// <summary>cm of mouse travel for one full turn at this sensitivity and the assumed DPI.</summary>
        public static float CmPer360(float sensitivity)
        {
            // 0.022 degrees per count at a sensitivity of 1.
            float degreesPerCount = 0.022f * sensitivity;
            // The Max keeps a zero or negative sensitivity from dividing by zero. The SENSITIVITY
            // row's text calls this. At sensitivity 2: 0.044 degrees a count gives 8181.8 counts,
            // 10.23 inches at 800 DPI, so about 26 cm is shown.
            float counts360 = 360f / Mathf.Max(0.0001f, degreesPerCount);
            // That text writes "800 DPI" as its own literal, apart from AssumedDpi.
            return counts360 / AssumedDpi * 2.54f;
        }

        static List<SettingDef> Build()
        {
            // 32 is only a starting capacity; the list grows as rows are added.
            var rows = new List<SettingDef>(32);
            // Read once, when Build runs; it picks only the MASTER row's help text.
            bool web = Application.platform == RuntimePlatform.WebGLPlayer;

            // VIEW
            rows.Add(Slider("solrivio.fov", SettingsTab.General, "VIEW", "FIELD OF VIEW", FovHelp,
                80f, 120f, 1f, 110f, SettingPlatforms.All,
                v => v.ToString("0", CultureInfo.InvariantCulture) + "°", FovKeyStep));
            rows.Add(Toggle("solrivio.sprintzoom", SettingsTab.General, "VIEW", "SPRINT ZOOM",
                "Widens the view a few degrees while you sprint, and eases it back when you stop.",
                true, SettingPlatforms.All));
            // No ChoiceValues, so the stored int is the CameraShakeNames index; default 0 is FULL.
            rows.Add(Choice("solrivio.camerashake", SettingsTab.General, "VIEW", "CAMERA SHAKE",
                CameraShakeHelp,
                CameraShakeNames, null, 0f, SettingPlatforms.All));

            // MOUSE
            rows.Add(Slider("solrivio.sens", SettingsTab.General, "MOUSE", "SENSITIVITY",
                "How far the view turns per mouse count: 0.022 degrees at 1, the unit most PC shooters share.",
                0.2f, 8f, 0.01f, 2f, SettingPlatforms.All,
                v => v.ToString("0.00", CultureInfo.InvariantCulture) + "   ≈ "
                     + CmPer360(v).ToString("0", CultureInfo.InvariantCulture) + " cm/360 @ 800 DPI",
                SensitivityKeyStep));
            // Range 0.5 to 1.5 with default 1, shown as "1.00 x".
            rows.Add(Slider("solrivio.adsmult", SettingsTab.General, "MOUSE", "ADS SENSITIVITY",
                "Multiplies your sensitivity while aiming down sights, on top of the zoom matching " +
                "ADS SENS MATCH sets.", 0.5f, 1.5f, 0.01f, 1f, SettingPlatforms.All,
                v => v.ToString("0.00", CultureInfo.InvariantCulture) + " x",
                AdsSensitivityKeyStep));
            // Starts new installs on index 2, the 1.33 entry.
            rows.Add(Choice("solrivio.ads.match", SettingsTab.General, "MOUSE", AdsSensMatchLabel,
                AdsSensMatchHelp, AdsSensMatchNames, null, AdsSensMatchDefaultIndex, SettingPlatforms.All));
            rows.Add(Toggle("solrivio.inverty", SettingsTab.General, "MOUSE", "INVERT Y",
                "Pushing the mouse forward looks down instead of up.", false, SettingPlatforms.All));
            // Built as a Choice, not a Toggle, so it shows HOLD and TOGGLE rather than OFF and ON.
            // It stores 0 or 1 and shows on Desktop and Web only.
            rows.Add(Choice("solrivio.ads.toggle", SettingsTab.General, "MOUSE", AimLabel,
                "HOLD aims while the right button is down. TOGGLE clicks aim on and off; a sprint, reload, " +
                "swap or death ends it.", new[] { "HOLD", "TOGGLE" }, null, 0f,
                SettingPlatforms.Desktop | SettingPlatforms.Web));

            // HUD
            SettingDef crosshairStyle = Choice("solrivio.crosshair.style", SettingsTab.General, "HUD",
                "CROSSHAIR",
                "DYNAMIC opens with your spread. STATIC stays one size. DOT is a single dot. OFF draws nothing.",
                CrosshairLook.StyleNames, null, 0f, SettingPlatforms.All);
            // Choice leaves Enabled alone, so it is set here from CrosshairLook.
            crosshairStyle.Enabled = CrosshairLook.StyleRowLive;
            rows.Add(crosshairStyle);
            SettingDef crosshairColour = Choice("solrivio.crosshair.colour", SettingsTab.General, "HUD",
                "CROSSHAIR COLOUR",
                "The crosshair's colour. Every colour has a dark outline so it reads on bright sky and sand.",
                CrosshairLook.ColourNames, null, 0f, SettingPlatforms.All);
            // Reads the stored style each time it is asked, so a change to CROSSHAIR affects this
            // row with no more wiring. Its fallback of 0 matches the style row's default.
            crosshairColour.Enabled = () => CrosshairLook.ColourRowLive(Prefs.GetInt("solrivio.crosshair.style", 0));
            rows.Add(crosshairColour);
            rows.Add(Toggle("solrivio.hud.fps", SettingsTab.General, "HUD", "SHOW FPS",
                "Frames per second in the top right corner during a match.", false, SettingPlatforms.All));
            rows.Add(Toggle("solrivio.hud.ping", SettingsTab.General, "HUD", "SHOW PING",
                "Your round trip to the host in milliseconds, next to the frame rate. The host reads HOST.",
                false, SettingPlatforms.All));
            rows.Add(LaserRow());
            rows.Add(ReticleColourRow());

            // DISPLAY
            AccessibilitySettings.AddRows(rows);
            // Values 0, 1 and 2 match the label order, so BORDERLESS is 0. That is the value
            // RESOLUTION's Enabled tests.
            rows.Add(Choice("solrivio.display.mode", SettingsTab.Video, "DISPLAY", "DISPLAY MODE",
                "Borderless fills the screen and alt-tabs instantly. Fullscreen takes the monitor over. " +
                "Windowed is a window.", new[] { "BORDERLESS", "FULLSCREEN", "WINDOWED" },
                new[] { 0f, 1f, 2f }, 0f, SettingPlatforms.Desktop));
            // A borderless window always draws at the desktop's own resolution, so the row is only
            // enabled in the other modes.
            rows.Add(new SettingDef
            {
                Key = "solrivio.display.width", Tab = SettingsTab.Video, Section = "DISPLAY",
                Label = "RESOLUTION",
                Help = "Borderless always uses the desktop's own size; lower RENDER SCALE instead to trade " +
                       "sharpness for frames.",
                Kind = SettingKind.Choice, Default = 0f, Platforms = SettingPlatforms.Desktop,
                ChoicesSource = DisplaySettings.ResolutionLabels,
                Read = DisplaySettings.ReadResolutionIndex, Write = DisplaySettings.WriteResolutionIndex,
                Enabled = () => Prefs.GetInt("solrivio.display.mode", 0) != 0
            });
            // Defaults on, which the FPS LIMIT row's fallback of 1 depends on.
            rows.Add(Toggle("solrivio.vsync", SettingsTab.Video, "DISPLAY", "VSYNC",
                "Waits for the monitor between frames: no tearing, a little more input delay. Turns the " +
                "frame limit off.", true, SettingPlatforms.Desktop));
            // Choice takes Min 0 and Max 240 from these values, not from the five labels.
            SettingDef fpsCap = Choice("solrivio.fpscap", SettingsTab.Video, "DISPLAY", "FPS LIMIT",
                "The most frames a second the game will draw. Only used while VSYNC is off.",
                new[] { "UNLIMITED", "60", "120", "144", "240" }, new[] { 0f, 60f, 120f, 144f, 240f },
                0f, SettingPlatforms.Desktop);
            // Enabled only while VSYNC is stored as 0. The fallback of 1 matches VSYNC's default
            // of on.
            fpsCap.Enabled = () => Prefs.GetInt("solrivio.vsync", 1) == 0;
            rows.Add(fpsCap);

            // QUALITY
            rows.Add(Choice("solrivio.quality", SettingsTab.Video, "QUALITY", "PRESET",
                "Sets every row below at once. Moving one of them afterwards makes the preset read CUSTOM.",
                new[] { "LOW", "MEDIUM", "HIGH", "ULTRA" }, null, 2f, SettingPlatforms.Desktop));
            // Values 0 to 2 match the label order; the default 2 is HIGH.
            rows.Add(Choice("solrivio.shadows", SettingsTab.Video, "QUALITY", "SHADOWS",
                "LOW draws shadows to 25 m; HIGH as far as the preset reaches.",
                new[] { "OFF", "LOW", "HIGH" }, new[] { 0f, 1f, 2f }, 2f, SettingPlatforms.Desktop));
            // Floats turns SettingsScreen's int values into the float[] that Choice expects; the
            // default is 8.
            rows.Add(Choice("solrivio.msaa", SettingsTab.Video, "QUALITY", "ANTI-ALIASING",
            "Smooths jagged edges. Each step costs more on a busy map.",
                SettingsScreen.MsaaLabels, Floats(SettingsScreen.MsaaValues), 8f, SettingPlatforms.Desktop));
            // Percent shows the 0.5 to 1 range as 50 % to 100 %, in 0.05 steps.
            rows.Add(Slider("solrivio.renderscale", SettingsTab.Video, "QUALITY", "RENDER SCALE",
                "Draws the world at a fraction of the screen's resolution and scales it up. The HUD stays sharp.",
                0.5f, 1f, 0.05f, 1f, SettingPlatforms.Desktop, Percent));
            // Its own key, apart from the desktop row, so each keeps its own value. Its default is
            // fetched from VideoSettings once, when Build runs.
            rows.Add(Slider("solrivio.renderscale.web", SettingsTab.Video, "QUALITY", "RENDER SCALE",
                "Draws the world at a fraction of the page's resolution. The browser's renderer is fixed; this is " +
                "the lever it leaves.", 0.5f, 1f, 0.05f, VideoSettings.BrowserDefaultRenderScale(),
                SettingPlatforms.Web, Percent));
            rows.Add(Toggle("solrivio.ao", SettingsTab.Video, "QUALITY", "AMBIENT OCCLUSION",
                "Darkens corners and contact points so boxes sit on the ground instead of floating.",
                true, SettingPlatforms.Desktop));
            rows.Add(Toggle("solrivio.post", SettingsTab.Video, "QUALITY", "POST-PROCESSING",
                "Colour grading and tone mapping.", true, SettingPlatforms.Desktop));
            // The values run 2, 1, 0 against LOW, MED, HIGH, the reverse of the label order. Min 0
            // and Max 2 come from them.
            rows.Add(Choice("solrivio.textures", SettingsTab.Video, "QUALITY", "TEXTURES",
                "Surface detail. LOW and MED use smaller copies of every texture.",
                new[] { "LOW", "MED", "HIGH" }, new[] { 2f, 1f, 0f }, 0f,
                SettingPlatforms.Desktop | SettingPlatforms.Web));

            // AUDIO: the master track, then one row per sound bus.
            float masterMax = AudioPrefs.MasterMax;
            // Tops out at AudioPrefs.MasterMax, not 1 like the bus rows. The default 0.8 shows as
            // "80 %".
            rows.Add(Slider("solrivio.volume", SettingsTab.Audio, "VOLUME", "MASTER",
                web ? "Everything the game plays."
                    : "Everything the game plays. Above 100 % is a boost after the mix, and loud sounds are softly limited.",
                0f, masterMax,
                0.01f, 0.8f, SettingPlatforms.All, Percent, VolumeKeyStep));
            // Each bus row starts at SoundMixer's own default for that bus.
            rows.Add(Bus("solrivio.vol.owngun", SoundBus.OwnGun, "MY WEAPON", "Your own gun and its mechanics."));
            rows.Add(Bus("solrivio.vol.remotegun", SoundBus.RemoteGun, "OTHER WEAPONS", "Everybody else's guns."));
            rows.Add(Bus("solrivio.vol.impact", SoundBus.Impact, "IMPACTS AND EXPLOSIONS",
                "Bullets landing, bodies, grenades."));
            rows.Add(Bus("solrivio.vol.footstep", SoundBus.Footstep, "FOOTSTEPS", "Feet, landings and ladders."));
            rows.Add(Bus("solrivio.vol.ui", SoundBus.Ui, "INTERFACE", "Menu clicks, hitmarkers and kill ticks."));
            rows.Add(Bus("solrivio.vol.ambience", SoundBus.Ambience, "AMBIENCE", AmbienceHelp));
            // Defaults on, and shows on every platform.
            rows.Add(Toggle("solrivio.audio.mutebg", SettingsTab.Audio, "OPTIONS", "MUTE WHEN UNFOCUSED",
                "Silences the game while another window is in front.", true, SettingPlatforms.All));

            return rows;
        }

        /// <summary>The laser sight's row: a plain toggle that also tells the command source when it is
        /// written.</summary>
        static SettingDef LaserRow()
        {
            SettingDef row = Toggle("solrivio.laser", SettingsTab.General, WeaponSection, LaserLabel, LaserHelp,
                true, SettingPlatforms.All);
            // Keeps the Toggle's original Write before replacing it. A wrapper that called
            // row.Write would call itself.
            Action<float> store = row.Write;
            row.Write = delegate(float v)
            {
                store(v);
                // Runs after the value is stored and applied, so the command source sees the new
                // preference.
                PlayerCommandSource.LaserPreferenceWritten();
            };
            return row;
        }

        /// <summary>
        /// The reticle colour row, read from and written to the sight preferences rather than a key of its own.
        /// </summary>
        static SettingDef ReticleColourRow()
        {
            // The key and the Choice's Read and Write are replaced just below. The key is still
            // what Find and ResetTab match on.
            var row = Choice("solrivio.reticle.v1", SettingsTab.General, WeaponSection, ReticleColourLabel,
                ReticleColourHelp, SightDefs.ReticleColourWords, null,
                0f,
                SettingPlatforms.All);
            row.Read = () => SightPrefs.ReticleIndex;
            row.Write = delegate(float v)
            {
                // Rounds, so 1.6 becomes 2. Target then gets the index read back from SightPrefs,
                // not the raw value.
                SightPrefs.ReticleIndex = Mathf.RoundToInt(v);
                Target(row, SightPrefs.ReticleIndex);
            };
            return row;
        }

        /// <summary>
        /// Widens each int to a float in the same order; an empty array gives an empty array.
        /// </summary>
        static float[] Floats(int[] values)
        {
            var floats = new float[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                floats[i] = values[i];
            }
            return floats;
        }

        /// <summary>
        /// 0.8 shows as "80 %" and 1.25 as "125 %". The invariant culture keeps the format the same
        /// in every locale.
        /// </summary>
        static string Percent(float v)
        {
            return (v * 100f).ToString("0", CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>One volume row for a sound bus, starting at the bus's own default.</summary>
        static SettingDef Bus(string key, SoundBus bus, string label, string help)
        {
            // Range 0 to 1, so a bus cannot go past 100 % as MASTER can.
            return Slider(key, SettingsTab.Audio, "VOLUME", label, help, 0f, 1f, 0.01f,
                SoundMixer.DefaultBusVolume(bus), SettingPlatforms.All, Percent, VolumeKeyStep);
        }

        static SettingDef Slider(string key, SettingsTab tab, string section, string label, string help,
            float min, float max, float step, float dflt, SettingPlatforms platforms,
            Func<float, string> format, float keyStep = 0f)
        {
            // Row sets the shared fields; this adds the range, the key step and the formatter.
            SettingDef row = Row(key, tab, section, label, help, SettingKind.Slider, dflt, platforms);
            row.Min = min;
            row.Max = max;
            row.Step = step;
            row.KeyStep = keyStep;
            row.Format = format;
            // Reads fall back to the default when the key is unset and pass through Sanitise
            // either way.
            row.Read = () => row.Sanitise(Prefs.GetFloat(key, dflt));
            row.Write = delegate(float v)
            {
                float value = row.Sanitise(v);
                Prefs.SetFloat(key, value);
                Target(row, value);
            };
            return row;
        }

        static SettingDef Toggle(string key, SettingsTab tab, string section, string label, string help,
            bool dflt, SettingPlatforms platforms)
        {
            // The default is stored as 1 or 0, matching the OnOff index.
            SettingDef row = Row(key, tab, section, label, help, SettingKind.Toggle, dflt ? 1f : 0f, platforms);
            row.Choices = OnOff;
            row.Min = 0f;
            row.Max = 1f;
            row.Step = 1f;
            // Any nonzero stored int reads as 1; the read is not sanitised.
            row.Read = () => Prefs.GetInt(key, dflt ? 1 : 0) != 0 ? 1f : 0f;
            row.Write = delegate(float v)
            {
                float value = row.Sanitise(v);
                // The cut is at 0.5, so a written 0.5 stores as on.
                Prefs.SetInt(key, value >= 0.5f ? 1 : 0);
                Target(row, value);
            };
            return row;
        }

        static SettingDef Choice(string key, SettingsTab tab, string section, string label, string help,
            string[] choices, float[] values, float dflt, SettingPlatforms platforms)
        {
            SettingDef row = Row(key, tab, section, label, help, SettingKind.Choice, dflt, platforms);
            row.Choices = choices;
            row.ChoiceValues = values;
            // With values, the range spans them, so FPS LIMIT is 0 to 240. Without values it spans
            // the indices, so CAMERA SHAKE is 0 to 2.
            row.Min = values != null ? Mathf.Min(values) : 0f;
            row.Max = values != null ? Mathf.Max(values) : choices.Length - 1;
            row.Step = 1f;
            // Stored as an int, so a fractional default or value is rounded before it reaches
            // Prefs.
            row.Read = () => row.Sanitise(Prefs.GetInt(key, Mathf.RoundToInt(dflt)));
            row.Write = delegate(float v)
            {
                float value = row.Sanitise(v);
                Prefs.SetInt(key, Mathf.RoundToInt(value));
                Target(row, value);
            };
            return row;
        }

        static SettingDef Row(string key, SettingsTab tab, string section, string label, string help,
            SettingKind kind, float dflt, SettingPlatforms platforms)
        {
            // Only the fields every kind shares; each caller fills in range, choices, Read and
            // Write.
            return new SettingDef
            {
                Key = key, Tab = tab, Section = section, Label = label, Help = help,
                Kind = kind, Default = dflt, Platforms = platforms
            };
        }

        /// <summary>
        /// Sends a changed value to whichever store it belongs to: the audio rows to AudioPrefs, every other
        /// row to VideoSettings.
        /// </summary>
        static void Target(SettingDef row, float value)
        {
            // Routing goes by tab, not key, so a row's store follows the tab it is placed on.
            if (row.Tab == SettingsTab.Audio)
            {
                AudioPrefs.Apply(row.Key, value);
                return;
            }
            VideoSettings.Apply(row.Key, value);
        }
    }
}
