/*
 * Binds settings definitions to menu widgets and keeps the two in step. Refresh pushes each
 * definition's stored value and enabled state into whichever widgets the row has, raising
 * _refreshing so the widget callbacks it triggers are ignored. User input arrives through
 * OnSlider, OnOption or OnToggle, which bracket the write with the host's BeforeRowChange and
 * AfterRowChange and save preferences. SettingsTabView groups a tab's rows, refreshes them
 * together and looks rows or backing images up by setting key.
 */
using System.Collections.Generic;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// One menu row for a single SettingDef; any subset of the widget fields may be set, and
    /// Refresh drives only those that are present.
    /// </summary>
    public sealed class SettingsRowView
    {
        public SettingDef Def;
        public UnityEngine.RectTransform Rect;
        public TMPro.TextMeshProUGUI Label;
        public UnityEngine.UI.Image Backing;

        public MenuSliderRow Slider;
        public MenuOptionRow Option;
        public MenuToggle Toggle;
        public MenuSegmented Segmented;
        public SettingSwatch Swatch;
        public SettingsQuietSlider Quiet;
        public SettingsBusPreview BusPreview;
        public TMPro.TextMeshProUGUI Readout;

        public UnityEngine.UI.Image Notch;
        public UnityEngine.UI.Image BoostZone;
        public TMPro.TextMeshProUGUI BoostTag;
        public TMPro.TextMeshProUGUI NotchTag;

        // Wired by the view so a live change can be announced.
        internal ISettingsRowHost Host;
        /// <summary>
        /// True only while Refresh runs, so callbacks fired by setting widget values there return
        /// early instead of writing back into Def.
        /// </summary>
        private bool _refreshing;

        // What a disabled row shows in place of its value.
        public const string CappedByVsync = "CAPPED BY VSYNC";
        public const string SetByBorderless = "SET BY BORDERLESS";

        /// <summary>
        /// Shared by every row and incremented on each preferences save that a row triggers.
        /// </summary>
        public static int RowSaveCount;
        /// <summary>
        /// _savedOnce makes the first slider change save even when the new value equals the initial
        /// _lastSaved of 0.
        /// </summary>
        private bool _savedOnce;
        private float _lastSaved;

        /// <summary>
        /// Gathers the row's navigable controls in order: slider, option prev/next buttons, toggle
        /// switch, then each non-null segment; the capacity of 2 is only a starting size.
        /// </summary>
        public List<UnityEngine.UI.Selectable> Selectables()
        {
            var list = new List<UnityEngine.UI.Selectable>(2);
            if (Slider != null && Slider.Slider != null) list.Add(Slider.Slider);
            if (Option != null)
            {
                if (Option.Prev != null) list.Add(Option.Prev.Button);
                if (Option.Next != null) list.Add(Option.Next.Button);
            }
            if (Toggle != null && Toggle.Switch != null) list.Add(Toggle.Switch.Button);
            if (Segmented != null && Segmented.Segments != null)
                for (var i = 0; i < Segmented.Segments.Length; i++)
                    if (Segmented.Segments[i] != null) list.Add(Segmented.Segments[i].Button);
            return list;
        }

        public void Refresh()
        {
            _refreshing = true;
            // Read once so every widget in the row agrees on the same enabled state.
            var enabled = Def.IsEnabled;
            var v = Def.Read();
            if (Slider != null)
            {
                Slider.Slider.SetValueWithoutNotify(v);
                Slider.PaintBlocks();
                Slider.Slider.interactable = enabled;
                if (Readout != null) { Readout.text = ReadoutText(Def, v); Readout.color = enabled ? UiTheme.Text : UiTheme.TextMute; }
            }
            if (Option != null)
            {
                // Derived choices (window sizes) change with display state: repopulate so the
                // current reality is always selectable.
                Option.Options = Def.CurrentChoices;
                Option.Enabled = enabled;
                // With a ChoicesSource the stored value is itself the index, so 2.0 becomes index
                // 2; otherwise the value is mapped to its position in the choice list, matching
                // how OnOption writes.
                var idx = Def.ChoicesSource != null
                    ? UnityEngine.Mathf.RoundToInt(v)
                    : Def.ChoiceIndexOf(v);
                Option.Set(idx, false);
                // The preset word for a QUALITY row.
                if (Def.Key == "solrivio.quality" && Option.Value != null) Option.Value.text = QualityTiers.PresetLabel();
                // A disabled row says why in place of its value.
                var why = enabled ? null : DisabledValue(Def);
                // Runs after the quality preset word, so a disabled reason replaces it.
                if (why != null && Option.Value != null) Option.Value.text = why;
                if (Swatch != null) Swatch.Paint(idx, enabled);
            }
            if (Segmented != null)
            {
                Segmented.Set(Def.ChoiceIndexOf(v), false);
                if (Segmented.Segments != null)
                    for (int i = 0; i < Segmented.Segments.Length; i++)
                        if (Segmented.Segments[i] != null && Segmented.Segments[i].Button != null)
                            Segmented.Segments[i].Button.interactable = enabled;
            }
            if (Toggle != null)
            {
                // Stored values of 0.5 and above count as on, so 1 shows on and 0.49 shows off.
                Toggle.Set(v >= 0.5f, false);
                if (Toggle.Switch != null) Toggle.Switch.Button.interactable = enabled;
            }
            // A disabled row's label is dimmed to 45% opacity rather than hidden.
            if (Label != null) Label.alpha = enabled ? 1f : 0.45f;
            _refreshing = false;
        }

        // Past 100% tells a new player what the range above max does, so name it
        // where the number already is rather than asking them to read a footnote.
        public static string ReadoutText(SettingDef def, float value)
        {
            var text = def.Display(value);
            // The small margin keeps a value of exactly 1.0 with float noise from being tagged;
            // 1.25 gets the BOOST suffix appended to its display text.
            if (def.Key == "solrivio.volume" && value > 1.0001f) text += "  BOOST";
            return text;
        }

        // What a disabled row says in place of its value. Null means the row is
        // not disabled for a reason this class knows about, and the caller has
        // to keep its own word.
        public static string DisabledValue(SettingDef def)
        {
            // Any key other than the two listed also yields null.
            if (def == null) return null;
            if (def.Key == "solrivio.fpscap") return CappedByVsync;
            if (def.Key == "solrivio.display.width") return SetByBorderless;
            return null;
        }

        /// <summary>
        /// Explains the borderless state; the desktop size is appended only when a driver exists
        /// and reports a positive width and height.
        /// </summary>
        public static string ResolutionOffReason()
        {
            var d = DisplaySettings.Driver;
            var size = d != null && d.DesktopWidth > 0 && d.DesktopHeight > 0
                ? ", " + DisplaySettings.SizeText(d.DesktopWidth, d.DesktopHeight) : "";
            return "BORDERLESS always runs at the desktop's own size" + size
                + ". Lower RENDER SCALE for more frames.";
        }

        internal void OnSlider(float raw)
        {
            if (_refreshing) return;
            if (Host != null) Host.BeforeRowChange(Def);
            Def.Write(raw);
            var now = Def.Read();
            // Write may adjust the raw value, so the stored value is read back and the handle is
            // moved onto it when they differ by more than 1e-5.
            if (UnityEngine.Mathf.Abs(Slider.Slider.value - now) > 1e-5f)
            {
                Slider.Slider.SetValueWithoutNotify(now);
                Slider.PaintBlocks();
            }
            if (Readout != null) Readout.text = ReadoutText(Def, now);
            // Don't thrash storage on continuous drags.
            if (!_savedOnce || now != _lastSaved) { _savedOnce = true; _lastSaved = now; SaveAfterWrite(); }
            if (Host != null) Host.AfterRowChange(Def);
        }

        private static void SaveAfterWrite()
        {
            RowSaveCount++;
            Prefs.Save();
        }

        internal void OnOption(int index)
        {
            if (_refreshing) return;
            if (Host != null) Host.BeforeRowChange(Def);
            // Mirrors Refresh: an index is stored directly when there is a ChoicesSource,
            // otherwise the value at that index.
            Def.Write(Def.ChoicesSource != null ? index : Def.ChoiceValue(index));
            SaveAfterWrite();
            // With no host attached, the row repaints itself so its widgets show what was just
            // written.
            if (Host != null) Host.AfterRowChange(Def);
            else Refresh();
        }

        internal void OnToggle(bool on)
        {
            if (_refreshing) return;
            if (Host != null) Host.BeforeRowChange(Def);
            Def.Write(on ? 1f : 0f);
            SaveAfterWrite();
            if (Host != null) Host.AfterRowChange(Def);
            else Refresh();
        }
    }

    /// <summary>
    /// Holds one settings tab's content, its rows, its extra buttons and their backings.
    /// </summary>
    public sealed class SettingsTabView
    {
        public SettingsTab Tab;
        public UnityEngine.RectTransform Content;
        public float Height;
        public readonly List<SettingsRowView> Rows = new List<SettingsRowView>();
        public readonly List<MenuButton> Extras = new List<MenuButton>();
        // Section headings the view placed.
        public readonly List<UnityEngine.RectTransform> SectionHeadings = new List<UnityEngine.RectTransform>();
        public readonly List<string> Sections = new List<string>();
        public SettingsControlsView Controls;
        public readonly Dictionary<string, UnityEngine.UI.Image> ExtraBackings = new Dictionary<string, UnityEngine.UI.Image>();

        public void Refresh()
        {
            // Rows are refreshed before the controls view relabels.
            for (int i = 0; i < Rows.Count; i++) Rows[i].Refresh();
            if (Controls != null) Controls.Relabel();
        }

        public SettingsRowView Find(string key)
        {
            // Returns the first row whose key matches, or null when none does.
            for (int i = 0; i < Rows.Count; i++) if (Rows[i].Def.Key == key) return Rows[i];
            return null;
        }

        public UnityEngine.UI.Image BackingFor(string key)
        {
            // A null key returns early, since Dictionary.TryGetValue throws on a null key.
            if (key == null) return null;
            var row = Find(key);
            // A row's backing takes precedence over an ExtraBackings entry with the same key.
            if (row != null) return row.Backing;
            UnityEngine.UI.Image backing;
            return ExtraBackings.TryGetValue(key, out backing) ? backing : null;
        }
    }
}
