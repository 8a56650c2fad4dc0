/*
 * Builds the settings-panel rows for HUD, view and accessibility options and splices them into an
 * existing row list. Each row is a SettingDef whose Read and Write delegates reach straight into a
 * PlayerUiPrefs property, passing the value through the row's Sanitise, so the panel keeps no copy
 * of its own. Three builders (slider, choice, toggle) fill the kind-specific fields on top of Row,
 * which puts every row on the General tab. AddRows makes three InsertAfter calls, one per section.
 * Each call places its rows after an anchor key, or else at the end of the section or of General.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The eleven accessibility and HUD rows of SETTINGS > GENERAL.
    ///
    /// Each row reads and writes <see cref="PlayerUiPrefs"/> through
    /// <see cref="SettingDef.Read"/> / <see cref="SettingDef.Write"/>, so nothing
    /// holds a value of its own that could drift.
    /// </summary>
    public static class AccessibilitySettings
    {
        /// <summary>
        /// Section names the rows are filed under. InsertAfter matches them by exact string against
        /// the Section of rows already in the list, so changing one moves where the rows land.
        /// </summary>
        public const string HudSection = "HUD";
        public const string ViewSection = "VIEW";
        public const string AccessibilitySection = "ACCESSIBILITY";

        /// <summary>
        /// Row labels shown in the panel. Some help strings below refer to rows by these same
        /// words.
        /// </summary>
        public const string HudScaleLabel = "HUD SCALE";
        public const string HudOpacityLabel = "HUD OPACITY";
        public const string HudBoundsLabel = "HUD BOUNDS";
        public const string MagStripLabel = "MAG STRIP";
        public const string CrosshairSizeLabel = "CROSSHAIR SIZE";
        public const string WeaponMotionLabel = "WEAPON MOTION";
        public const string DamageEffectsLabel = "DAMAGE EFFECTS";
        public const string FlashbangLabel = "FLASHBANG";
        public const string ReduceMotionLabel = "REDUCE MOTION";
        public const string TeamColoursLabel = "TEAM COLOURS";
        public const string ColourVisionLabel = "COLOUR VISION";

        public const string NextMatchNote = "From the next match.";

        /// <summary>
        /// Help texts, one per row, handed to the row builders unchanged.
        /// </summary>
        public const string HudScaleHelp =
            "Sizes the score, clock, kill feed, minimap, ammo, health and streaks. " +
            "The crosshair, hitmarkers and scopes stay put. A narrow screen holds " +
            "the largest sizes back.";
        public const string HudOpacityHelp =
            "Fades the same readouts as HUD SCALE. The crosshair, hitmarkers, " +
            "damage arrows and scopes always draw at full strength.";
        public const string HudBoundsHelp =
            "Pulls the corner HUD in from the screen edges. 16:9 keeps it in a " +
            "normal-width area on ultrawide screens.";
        public const string MagStripHelp =
            "One block per round under your ammo count, popping as you fire. OFF " +
            "hides it and keeps the numbers; a reload still shows its progress.";
        public const string CrosshairSizeHelp =
            "How long the crosshair's strokes are and how far they sit from the " +
            "centre. Their thickness stays the same.";
        public const string WeaponMotionHelp =
            "How much your gun sways, bobs and kicks as you look, move, jump and " +
            "land. REDUCED is half; MINIMAL is nearly still. Recoil and reloads " +
            "are unchanged.";
        public const string DamageEffectsHelp =
            "REDUCED softens the red flash when you are hit and the low-health " +
            "edge, and drops the block blood. The arrows that point at the shooter " +
            "stay.";
        public const string FlashbangHelp =
            "DARK draws a flashbang's blinding in near-black instead of white: " +
            "the same coverage and timing, so no advantage, and easier on the eyes.";
        public const string ReduceMotionHelp =
            "Takes the overshoot, slides, blinks and shakes out of the HUD and the " +
            "menus: things fade in place instead. CAMERA SHAKE above is its own " +
            "setting.";
        public const string TeamColoursHelp =
            "FRIEND / FOE paints your side blue and the other side orange, whichever " +
            "team you are on. BY TEAM gives each team its own colour. From the next match.";
        public const string ColourVisionHelp =
            "RED-GREEN turns the orange side one bright yellow and puts your own " +
            "kill-feed rows on a plate, for red-green colour blindness. From the next match.";

        /// <summary>
        /// Returned by CrosshairSizeOffReason when the match is not what hides the crosshair.
        /// </summary>
        public const string CrosshairSizeOwnStyleOffReason =
            "The crosshair is OFF. Pick a CROSSHAIR style to size it.";

        /// <summary>The choice rows' display names, lowest value first: they are the value.</summary>
        public static readonly string[] HudBoundsNames =
            { "FULL", "95 %", "90 %", "16:9" };
        /// <summary>
        /// Each plain choice row stores its selected position, which is cast straight to its enum:
        /// for weapon motion 0 is FULL, 1 REDUCED and 2 MINIMAL. These arrays and their enums must
        /// therefore list the same options in the same order.
        /// </summary>
        public static readonly string[] WeaponMotionNames =
            { "FULL", "REDUCED", "MINIMAL" };
        public static readonly string[] DamageEffectsNames =
            { "FULL", "REDUCED" };
        public static readonly string[] FlashbangNames =
            { "WHITE", "DARK" };
        public static readonly string[] TeamColourNames =
            { "FRIEND / FOE", "BY TEAM" };
        public static readonly string[] ColourVisionNames =
            { "STANDARD", "RED-GREEN" };
        /// <summary>
        /// PercentStops(75, 150, 25) gives 75, 100, 125 and 150, because (150 - 75) / 25 + 1 = 4
        /// stops. Unlike the other choice rows, the crosshair row stores these numbers themselves,
        /// not their positions.
        /// </summary>
        public static readonly float[] CrosshairSizeValues = PercentStops(75, 150, 25);
        /// <summary>
        /// Built from CrosshairSizeValues, so that field must stay declared above this one. Static
        /// initialisers run in text order; if the two were swapped, PercentLabels would get null
        /// and throw.
        /// </summary>
        public static readonly string[] CrosshairSizeNames =
            PercentLabels(CrosshairSizeValues);

        /// <summary>
        /// Every key this file owns, all under <c>solrivio.ui.*</c>.
        /// </summary>
        public static readonly string[] RowKeys = new string[]
        {
            "solrivio.ui.weaponMotion", "solrivio.ui.damageEffects",
            "solrivio.ui.flashbang", "solrivio.ui.reducedMotion",
            "solrivio.ui.crosshairSize", "solrivio.ui.hudScale",
            "solrivio.ui.hudOpacity", "solrivio.ui.hudBounds",
            "solrivio.ui.magStrip", "solrivio.ui.teamColours",
            "solrivio.ui.colourVision",
        };

        /// <summary>
        /// Whether the key belongs to one of the rows here, all of which keep their
        /// value in <see cref="PlayerUiPrefs"/>.
        /// </summary>
        public static bool IsRow(string key)
        {
            // A null key answers false without searching; otherwise the match against RowKeys is
            // exact and case-sensitive.
            return key != null && System.Array.IndexOf(RowKeys, key) >= 0;
        }

        /// <summary>
        /// Whether this key's value is an integer. Every row here is.
        /// </summary>
        public static bool StoresInt(string key)
        {
            // Uses the same RowKeys lookup as IsRow, so a key counts as integer exactly when it is
            // one of these rows.
            return IsRow(key);
        }

        /// <summary>
        /// Whether <see cref="CrosshairSizeRow"/> edits a crosshair that is drawn
        /// right now. With the crosshair off there is no shape to resize.
        /// </summary>
        public static bool CrosshairSizeRowLive()
        {
            // Reads the saved crosshair style, 0 when none is saved, and asks
            // CrosshairLook.ColourRowLive about it, so the sizer is live under the same test that
            // method applies to the style.
            return CrosshairLook.ColourRowLive(
                Prefs.GetInt("solrivio.crosshair.style", 0));
        }

        /// <summary>
        /// Why the crosshair sizer is dimmed, naming the setting that has to change.
        /// </summary>
        public static string CrosshairSizeOffReason()
        {
            // If the match is not what hides the crosshair, the player's own style choice is the
            // cause, so the message points at the CROSSHAIR setting; otherwise it names the
            // match's HUD mode.
            if (!CrosshairLook.HiddenByMatch)
            {
                return CrosshairSizeOwnStyleOffReason;
            }
            return "This match's HUD is MINIMAL: no crosshair until it ends.";
        }

        /// <summary>
        /// Slot the rows into the panel's list: the VIEW rows after camera shake,
        /// the HUD rows after the crosshair colour, and ACCESSIBILITY at the end.
        /// </summary>
        public static void AddRows(List<SettingDef> rows)
        {
            // A null list is left alone and no rows are built.
            if (rows == null)
            {
                return;
            }
            // The four VIEW rows go in the order given, directly after the camera shake row.
            InsertAfter(rows,
                "solrivio.camerashake", ViewSection,
                WeaponMotionRow(), DamageEffectsRow(), FlashbangRow(), ReduceMotionRow());
            // The five HUD rows follow the crosshair colour row, with crosshair size first.
            InsertAfter(rows,
                "solrivio.crosshair.colour", HudSection,
                CrosshairSizeRow(), HudScaleRow(), HudOpacityRow(),
                HudBoundsRow(), MagStripRow());
            // ACCESSIBILITY has no row of its own to follow, so it closes GENERAL.
            InsertAfter(rows, null, AccessibilitySection,
                TeamColoursRow(), ColourVisionRow());
        }

        // ---------------------------------------------------------------------
        // The rows

        private static SettingDef HudScaleRow()
        {
            // Slider from 80 to 130 percent in steps of 5, default 100, stored as a whole percent.
            return PercentSlider("solrivio.ui.hudScale", HudSection,
                HudScaleLabel, HudScaleHelp,
                80, 130, 5,
                100,
                () => PlayerUiPrefs.HudScale,
                v => PlayerUiPrefs.HudScale = v);
        }

        private static SettingDef HudOpacityRow()
        {
            // Opacity runs from 40 to 100 percent in steps of 10, default 100.
            return PercentSlider("solrivio.ui.hudOpacity", HudSection,
                HudOpacityLabel, HudOpacityHelp,
                40, 100,
                10, 100,
                () => PlayerUiPrefs.HudOpacity,
                v => PlayerUiPrefs.HudOpacity = v);
        }

        private static SettingDef HudBoundsRow()
        {
            // The only row limited to desktop and browser builds; every other row uses
            // SettingPlatforms.All. The position 0 to 3 is cast straight to HudBoundsMode and
            // back.
            return ChoiceRow("solrivio.ui.hudBounds", HudSection,
                HudBoundsLabel, HudBoundsHelp,
                HudBoundsNames, null, 0,
                SettingPlatforms.Desktop | SettingPlatforms.Web,
                () => (int)PlayerUiPrefs.HudBounds,
                v => PlayerUiPrefs.HudBounds = (HudBoundsMode)v);
        }

        private static SettingDef MagStripRow()
        {
            // A toggle that starts on; ToggleRow turns the bool into 1 or 0.
            return ToggleRow("solrivio.ui.magStrip", HudSection,
                MagStripLabel, MagStripHelp, true,
                () => PlayerUiPrefs.MagStrip,
                v => PlayerUiPrefs.MagStrip = v);
        }

        private static SettingDef CrosshairSizeRow()
        {
            // Its Default of 100 is one of the CrosshairSizeValues, and its Min and Max become 75
            // and 150, because ChoiceRow takes them from the values array when one is given.
            SettingDef row = ChoiceRow("solrivio.ui.crosshairSize", HudSection,
                CrosshairSizeLabel, CrosshairSizeHelp,
                CrosshairSizeNames, CrosshairSizeValues,
                100, SettingPlatforms.All,
                () => PlayerUiPrefs.CrosshairSize,
                v => PlayerUiPrefs.CrosshairSize = v);
            // The method itself is stored, not its result, so whether the row is enabled is worked
            // out afresh from the current style each time the delegate is called.
            row.Enabled = CrosshairSizeRowLive;
            return row;
        }

        private static SettingDef WeaponMotionRow()
        {
            // Default 0 is FULL; the stored integer is the WeaponMotionMode value.
            return ChoiceRow("solrivio.ui.weaponMotion", ViewSection,
                WeaponMotionLabel, WeaponMotionHelp,
                WeaponMotionNames, null, 0,
                SettingPlatforms.All,
                () => (int)PlayerUiPrefs.WeaponMotion,
                v => PlayerUiPrefs.WeaponMotion = (WeaponMotionMode)v);
        }

        private static SettingDef DamageEffectsRow()
        {
            // Default 0 is FULL, the first of DamageEffectsNames.
            return ChoiceRow("solrivio.ui.damageEffects", ViewSection,
                DamageEffectsLabel, DamageEffectsHelp,
                DamageEffectsNames, null, 0,
                SettingPlatforms.All,
                () => (int)PlayerUiPrefs.DamageEffects,
                v => PlayerUiPrefs.DamageEffects = (DamageEffectsMode)v);
        }

        private static SettingDef FlashbangRow()
        {
            return ChoiceRow("solrivio.ui.flashbang", ViewSection,
                FlashbangLabel, FlashbangHelp,
                FlashbangNames, null, 0,
                SettingPlatforms.All,
                () => (int)PlayerUiPrefs.Flashbang,
                v => PlayerUiPrefs.Flashbang = (FlashbangMode)v);
        }

        private static SettingDef ReduceMotionRow()
        {
            // Starts off, so motion is reduced only once the player turns this on.
            return ToggleRow("solrivio.ui.reducedMotion", ViewSection,
                ReduceMotionLabel, ReduceMotionHelp,
                false,
                () => PlayerUiPrefs.ReducedMotion,
                v => PlayerUiPrefs.ReducedMotion = v);
        }

        private static SettingDef TeamColoursRow()
        {
            // Default 0 is FRIEND / FOE; the position casts to TeamColourMode.
            return ChoiceRow("solrivio.ui.teamColours", AccessibilitySection,
                TeamColoursLabel, TeamColoursHelp,
                TeamColourNames, null, 0,
                SettingPlatforms.All,
                () => (int)PlayerUiPrefs.TeamColours,
                v => PlayerUiPrefs.TeamColours = (TeamColourMode)v);
        }

        private static SettingDef ColourVisionRow()
        {
            // Default 0 is STANDARD; the position casts to ColourVisionMode.
            return ChoiceRow("solrivio.ui.colourVision", AccessibilitySection,
                ColourVisionLabel, ColourVisionHelp,
                ColourVisionNames, null, 0,
                SettingPlatforms.All,
                () => (int)PlayerUiPrefs.ColourVision,
                v => PlayerUiPrefs.ColourVision = (ColourVisionMode)v);
        }

        // ---------------------------------------------------------------------
        // Row builders: the shared fields live here rather than being repeated
        // for every row.

        private static SettingDef PercentSlider(string key, string section,
            string label, string help, int min, int max, int step, int dflt,
            Func<int> read, Action<int> write)
        {
            // Every slider is offered on every platform; only the range, step and default differ
            // between them.
            SettingDef row = Row(key, section, label, help, SettingKind.Slider, dflt,
                SettingPlatforms.All);
            row.Min = min;
            row.Max = max;
            row.Step = step;
            row.KeyStep = step;
            // Formats with no decimals and the invariant culture, so 90 shows as "90 %" whatever
            // the player's locale.
            row.Format = v => v.ToString("0", CultureInfo.InvariantCulture) + " %";
            // Both delegates capture row, so they see the fields set above. The stored value goes
            // through Sanitise on the way out as well as on the way in.
            row.Read = () => row.Sanitise(read());
            // Rounds the sanitised float to an integer because PlayerUiPrefs takes whole percents.
            // Mathf.RoundToInt sends an exact .5 to the even neighbour, so 2.5 becomes 2.
            row.Write = v => write(Mathf.RoundToInt(row.Sanitise(v)));
            return row;
        }

        private static SettingDef ChoiceRow(string key, string section,
            string label, string help, string[] choices, float[] values, int dflt,
            SettingPlatforms platforms, Func<int> read, Action<int> write)
        {
            SettingDef row = Row(key, section, label, help, SettingKind.Choice, dflt,
                platforms);
            row.Choices = choices;
            row.ChoiceValues = values;
            // With values, Min and Max span the values themselves, 75 to 150 for the crosshair.
            // Without them, they span positions, 0 to 3 for the four HudBoundsNames, and choices
            // must then be non-null or this throws.
            row.Min = values != null ? Mathf.Min(values) : 0f;
            row.Max = values != null ? Mathf.Max(values) : choices.Length - 1;
            row.Step = 1f;
            row.Read = () => row.Sanitise(read());
            // The int written is a position for plain choice rows and a value such as 125 for the
            // crosshair row.
            row.Write = v => write(Mathf.RoundToInt(row.Sanitise(v)));
            return row;
        }

        private static SettingDef ToggleRow(string key, string section,
            string label, string help, bool dflt,
            Func<bool> read, Action<bool> write)
        {
            SettingDef row = Row(key, section, label, help, SettingKind.Toggle,
                dflt ? 1f : 0f, SettingPlatforms.All);
            // All toggles share the names in SettingsCatalog.OnOff.
            row.Choices = SettingsCatalog.OnOff;
            row.Min = 0f;
            row.Max = 1f;
            row.Step = 1f;
            // Read skips Sanitise, since a bool can only give 0 or 1.
            row.Read = () => (read() ? 1f : 0f);
            // Anything sanitised to 0.5 or more counts as on, so 0.5 writes true and 0.49 writes
            // false.
            row.Write = v => write(row.Sanitise(v) >= 0.5f);
            return row;
        }

        private static SettingDef Row(string key, string section, string label,
            string help, SettingKind kind, float dflt, SettingPlatforms platforms)
        {
            // Every row built here lands on the General tab, the same tab InsertAfter's fallback
            // searches look at.
            return new SettingDef
            {
                Key = key,
                Tab = SettingsTab.General,
                Section = section,
                Label = label,
                Help = help,
                Kind = kind,
                Default = dflt,
                Platforms = platforms,
            };
        }

        // ---------------------------------------------------------------------
        // Section splicing

        /// <summary>
        /// Put <paramref name="add"/> straight after the row whose key is
        /// <paramref name="anchor"/>; a null anchor puts it at the end of
        /// <paramref name="section"/>'s run. Either falls back to the end of that
        /// section, then the end of the GENERAL rows, so the rows are never lost to
        /// a renamed anchor.
        /// </summary>
        private static void InsertAfter(List<SettingDef> rows, string anchor,
            string section, params SettingDef[] add)
        {
            // -1 means no position has been found yet. If all three searches fail, as with no
            // General rows at all, it stays -1 and the rows are inserted at index 0, the start of
            // the list.
            int at = -1;
            if (anchor != null)
            {
                // The first row with the anchor key wins, compared by exact string equality.
                for (int i = 0; i < rows.Count; i++)
                {
                    if (rows[i].Key == anchor)
                    {
                        at = i;
                        break;
                    }
                }
            }
            if (at < 0)
            {
                // Walks backward to find the last General row of the section, so the new rows go
                // at the end of that section's run.
                for (int i = rows.Count - 1; i >= 0; i--)
                {
                    if (rows[i].Tab == SettingsTab.General && rows[i].Section == section)
                    {
                        at = i;
                        break;
                    }
                }
            }
            if (at < 0)
            {
                // Last resort: after the last General row, whatever its section.
                for (int i = rows.Count - 1; i >= 0; i--)
                {
                    if (rows[i].Tab == SettingsTab.General)
                    {
                        at = i;
                        break;
                    }
                }
            }
            // InsertRange keeps add in the order passed, so the rows appear as listed in AddRows.
            rows.InsertRange(at + 1, add);
        }

        /// <summary>The whole-number stops from <paramref name="min"/> to <paramref name="max"/>.</summary>
        private static float[] PercentStops(int min, int max, int step)
        {
            // 75 to 150 by 25 gives 75 / 25 + 1 = 4 stops. Integer division drops a partial last
            // step, so 0 to 10 by 3 gives 0, 3, 6 and 9 without 10. A step of 0 or less, or a max
            // below min, yields the single stop min.
            int count = (step > 0 && max >= min) ? (max - min) / step + 1 : 1;
            float[] stops = new float[count];
            for (int i = 0; i < count; i++)
            {
                stops[i] = min + i * step;
            }
            return stops;
        }

        /// <summary>Whole-number percentage labels, one per stop.</summary>
        private static string[] PercentLabels(float[] values)
        {
            // One label per value at the same index, so labels[i] names values[i]; 125 becomes
            // "125 %".
            string[] labels = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                labels[i] = values[i].ToString("0", CultureInfo.InvariantCulture) + " %";
            }
            return labels;
        }
    }
}
