/*
 * Lays out one settings tab by carrying a running y offset through every heading and row placed,
 * and that final y becomes the tab's Height. Build takes one of two paths. The Controls tab goes
 * through BuildControls and ControlRow, which make key rows from ControlsCatalog. Every other tab
 * goes through Heading and Row, with Slider, Toggle or Option chosen by each SettingDef's kind,
 * and the Audio tab gets a test-sound button at the end. Each settings row gets SettingsRowFocus
 * components on its rect and its selectables, so pointing at or selecting it reports its
 * SettingDef to the host.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// Builds one settings tab into its scroll content: a heading for each section, and a row for each
    /// setting the platform offers (a slider, a stepper or a toggle, by the setting's kind), wired to the
    /// setting through its <see cref="SettingsRowView"/>. The Controls tab lists the key bindings instead.
    /// </summary>
    public static class SettingsTabBuilder
    {
        /// <summary>
        /// Rows sit RowHeight + RowGap = 68 apart, and each heading takes HeadingHeight. Example:
        /// one section of two rows puts the heading at 0, the rows at 56 and 124, and gives a
        /// height of 192.
        /// </summary>
        public const float RowHeight = 64f;
        public const float RowGap = 4f;
        public const float HeadingHeight = 56f;
        public const float HeadingGap = 16f;
        /// <summary>The share of a row its label takes; the control has the rest.</summary>
        public const float LabelShare = 0.42f;
        /// <summary>
        /// The right-hand strip of a slider control holds the value text, and the slider band stops
        /// ReadoutWidth + 16 = 136 short of the control's right edge.
        /// </summary>
        public const float ReadoutWidth = 120f;
        public const float KeycapHeight = 40f;

        /// <summary>A keycap's edge while the pointer or the keyboard is on it.</summary>
        public static readonly Color KeycapHoverEdge = UiTheme.Accent;

        /// <summary>The Audio tab's test sound: a shot at the mix's level.</summary>
        public static readonly SettingAction TestSoundHelp = new SettingAction("OUTPUT", "TEST SOUND", "PLAY",
            "Plays a rifle shot through the mix as it is set now.",
            () => UiAudio.Play(SoundId.GunRifleClose, 1f, 0f, 0f), false);

        public static SettingsTabView Build(MenuUi ui, RectTransform content, SettingsTab tab, SettingPlatforms platform,
            ISettingsRowHost host)
        {
            var view = new SettingsTabView { Tab = tab, Content = content };
            float y = 0f;
            // The Controls tab returns before the SettingsCatalog loop, so it gets no view.Refresh
            // call; its rows come from ControlsCatalog instead.
            if (tab == SettingsTab.Controls)
            {
                BuildControls(ui, content, view, platform, ref y);
                view.Height = y;
                return view;
            }
            // Defs are taken in catalog order. A heading is emitted whenever Section differs from
            // the previous def's, so a section split by another section's rows gets two headings.
            // A leading def with a null Section matches the starting null and gets none.
            List<SettingDef> defs = SettingsCatalog.ForTab(tab, platform);
            string section = null;
            for (int i = 0; i < defs.Count; i++)
            {
                SettingDef def = defs[i];
                if (def.Section != section)
                {
                    section = def.Section;
                    Heading(ui, content, view, section, ref y);
                }
                SettingsRowView row = Row(ui, content, def, host, y);
                view.Rows.Add(row);
                y += RowHeight + RowGap;
            }
            // The test button sits HeadingGap below the last row, and its left anchor at
            // LabelShare lines it up with the controls column. With the 192 example above, it is
            // placed at 208 and the height becomes 276.
            if (tab == SettingsTab.Audio)
            {
                MenuButton test = ui.MakeButton(content, "Setting Test Sound", TestSoundHelp.ButtonLabel,
                    TestSoundHelp.Run, UiButtonStyle.Secondary);
                test.Help = TestSoundHelp.Help;
                test.OwnCue = true;
                test.Label.alignment = TextAlignmentOptions.Center;
                MenuUi.Row(test.Rect, y + HeadingGap, RowHeight);
                test.Rect.anchorMin = new Vector2(LabelShare, 1f);
                view.Extras.Add(test);
                y += HeadingGap + RowHeight + RowGap;
            }
            view.Height = y;
            view.Refresh();
            return view;
        }

        static void Heading(MenuUi ui, RectTransform content, SettingsTabView view, string section, ref float y)
        {
            // The gap goes only before the second and later headings, so the first heading starts
            // flush at the incoming y.
            if (view.SectionHeadings.Count > 0) y += HeadingGap;
            TextMeshProUGUI heading = ui.MakeText(content, "Heading " + section, 18f, TextAlignmentOptions.BottomLeft,
                UiTheme.TextDim, (section ?? "").ToUpperInvariant());
            MenuUi.Row(heading.rectTransform, y, HeadingHeight);
            view.SectionHeadings.Add(heading.rectTransform);
            view.Sections.Add(section ?? "");
            y += HeadingHeight;
        }

        static SettingsRowView Row(MenuUi ui, RectTransform content, SettingDef def, ISettingsRowHost host, float y)
        {
            // The label takes the left LabelShare of the row, inset 16 on both sides, and the
            // control group takes the rest with no inset.
            var row = new SettingsRowView { Def = def, Host = host };
            row.Rect = ui.MakeGroup(content, "Setting " + def.Label);
            MenuUi.Row(row.Rect, y, RowHeight);
            // The backing starts fully transparent.
            row.Backing = ui.MakeImage(row.Rect, "Backing", new Color(1f, 1f, 1f, 0f), false);
            row.Label = ui.MakeText(row.Rect, "Label", 24f, TextAlignmentOptions.Left, UiTheme.Text, def.Label);
            MenuUi.Slice(row.Label.rectTransform, 0f, LabelShare, 16f, 16f);
            MenuUi.SetHelp(row.Rect, def.Help, true);
            RectTransform control = ui.MakeGroup(row.Rect, "Control");
            MenuUi.Slice(control, LabelShare, 1f, 0f, 0f);
            // Any kind other than Slider or Toggle falls through to the stepper.
            switch (def.Kind)
            {
                case SettingKind.Slider: Slider(ui, control, row); break;
                case SettingKind.Toggle: Toggle(ui, control, row); break;
                default: Option(ui, control, row); break;
            }
            // Pointing at the row or moving the selection onto one of its controls shows its help.
            Watch(row.Rect.gameObject, row);
            List<Selectable> selectables = row.Selectables();
            for (int i = 0; i < selectables.Count; i++)
                if (selectables[i] != null) Watch(selectables[i].gameObject, row);
            return row;
        }

        static void Watch(GameObject go, SettingsRowView row)
        {
            var focus = go.AddComponent<SettingsRowFocus>();
            focus.Row = row;
        }

        static void Slider(MenuUi ui, RectTransform control, SettingsRowView row)
        {
            SettingDef def = row.Def;
            var s = new MenuSliderRow { Rect = control, Label = row.Label };
            RectTransform band = ui.MakeGroup(control, "Slider");
            band.offsetMax = new Vector2(-(ReadoutWidth + 16f), 0f);
            Image track = ui.MakeImage(band, "Track", UiTheme.Stroke, true);
            RectTransform fillArea = ui.MakeGroup(band, "Fill Area");
            Image fill = ui.MakeImage(fillArea, "Fill", QuietBarLook.SliderFill(false), false);
            RectTransform handleArea = ui.MakeGroup(band, "Handle Area");
            Image handle = ui.MakeImage(handleArea, "Handle", UiTheme.Text, true);
            // The handle is a 12-wide, full-height bar anchored at the left edge of the handle
            // area.
            handle.rectTransform.anchorMin = new Vector2(0f, 0f);
            handle.rectTransform.anchorMax = new Vector2(0f, 1f);
            handle.rectTransform.sizeDelta = new Vector2(12f, 0f);
            var slider = band.gameObject.AddComponent<UiStepSlider>();
            slider.targetGraphic = handle;
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.minValue = def.Min;
            slider.maxValue = def.Max;
            // Whole numbers are used only for an integral Step of at least 1. Step 1 or 5 gives
            // true; 0.5, 1.5 or 0 gives false.
            slider.wholeNumbers = def.Step >= 1f && Mathf.Approximately(def.Step, Mathf.Round(def.Step));
            // The start value comes from Read, or from Default when there is no reader, and is set
            // without raising onValueChanged.
            slider.SetValueWithoutNotify(def.Read != null ? def.Read() : def.Default);
            s.Slider = slider;
            // Block kit: the track turns transparent and the fill is disabled. The Blocks drawer
            // goes in at sibling index 1, between Track and Fill Area, so it draws above the track
            // and below the handle.
            if (UiTheme.Kit == KitStyle.Block)
            {
                track.color = new Color(1f, 1f, 1f, 0f);
                fill.enabled = false;
                var blocksGo = new GameObject("Blocks", typeof(RectTransform));
                var blocksRt = (RectTransform)blocksGo.transform;
                blocksRt.SetParent(band, false);
                MenuUi.Stretch(blocksRt);
                blocksRt.SetSiblingIndex(1);
                var blocks = blocksGo.AddComponent<UiBlockTrack>();
                blocks.Kind = QuietBarLook.Bar.Slider;
                s.Blocks = blocks;
                // The handle stays the slider's targetGraphic but is see-through. The BlockPlate
                // child draws the thumb and is no raycast target.
                handle.color = new Color(1f, 1f, 1f, 0f);
                s.Thumb = ui.MakeGroup(handle.rectTransform, "Block").gameObject.AddComponent<BlockPlate>();
                s.Thumb.raycastTarget = false;
                s.Thumb.Set(MenuUi.ThumbSwatch(false), 3f, 2f);
            }
            s.Detent = band.gameObject.AddComponent<MenuSliderDetents>();
            s.Detent.Attach(s);
            row.Readout = ui.MakeText(control, "Readout", 22f, TextAlignmentOptions.Right, UiTheme.Text, "");
            row.Readout.rectTransform.anchorMin = new Vector2(1f, 0f);
            row.Readout.rectTransform.offsetMin = new Vector2(-ReadoutWidth, 0f);
            s.Readout = row.Readout;
            row.Slider = s;
            // The listener is added only after the start value is set.
            slider.onValueChanged.AddListener(row.OnSlider);
            // Quiet and BusPreview are built from the finished slider row, with readout and blocks
            // already in place.
            row.Quiet = SettingsQuietSlider.Apply(ui, s);
            row.BusPreview = SettingsBusPreview.Attach(s, def);
        }

        static void Toggle(MenuUi ui, RectTransform control, SettingsRowView row)
        {
            var t = new MenuToggle { Rect = control, Label = row.Label };
            t.Switch = ui.MakeButton(control, "Switch", "", null, UiButtonStyle.Segment);
            t.Switch.OwnCue = true;
            // Clicks on the segment button go to MenuToggle.Press. The Box image is the moving
            // indicator, and the Value text is its child, so the text moves with it.
            t.Switch.Button.onClick.AddListener(t.Press);
            t.Box = ui.MakeImage(t.Switch.Rect, "Box", UiButton.SegmentChosenFill, false);
            t.Slide = UiSlideIndicator.On(t.Box.rectTransform);
            t.OffLabel = ui.MakeText(t.Switch.Rect, "Off", 22f, TextAlignmentOptions.Center, UiTheme.TextDim, "OFF");
            MenuUi.Slice(t.OffLabel.rectTransform, 0f, 0.5f, 0f, 0f);
            t.OnLabel = ui.MakeText(t.Switch.Rect, "On", 22f, TextAlignmentOptions.Center, UiTheme.TextDim, "ON");
            MenuUi.Slice(t.OnLabel.rectTransform, 0.5f, 1f, 0f, 0f);
            t.Value = ui.MakeText(t.Box.rectTransform, "Value", 22f, TextAlignmentOptions.Center, UiTheme.Text, "OFF");
            if (UiTheme.Kit == KitStyle.Block)
            {
                RectTransform capRt = ui.MakeGroup(t.Box.rectTransform, "Block");
                // In the block kit, the plate is made the Box's first child, so it draws behind
                // the Value text.
                capRt.SetAsFirstSibling();
                t.BoxBlock = capRt.gameObject.AddComponent<BlockPlate>();
                t.BoxBlock.raycastTarget = false;
            }
            t.Switch.Rect.gameObject.AddComponent<MenuToggleLook>().Toggle = t;
            t.OnChange = row.OnToggle;
            // Every toggle starts off here. The setting's stored value is not read in this method.
            t.Set(false, false);
            row.Toggle = t;
        }

        static void Option(MenuUi ui, RectTransform control, SettingsRowView row)
        {
            SettingDef def = row.Def;
            // The choices are captured from CurrentChoices when the row is built.
            var o = new MenuOptionRow { Rect = control, Label = row.Label, Options = def.CurrentChoices };
            o.Track = ui.MakeImage(control, "Track", UiTheme.Stroke, false);
            o.Prev = ui.MakeButton(control, "Prev", "", () => o.Step(-1), UiButtonStyle.Ghost);
            // Prev and Next are each RowHeight (64) wide, pinned to the control's left and right
            // ends. The Value text fills the space between them, inset 64 on each side.
            MenuUi.At(o.Prev.Rect, Vector2.zero, new Vector2(0f, 1f), Vector2.zero, new Vector2(RowHeight, 0f));
            o.PrevChevron = ui.MakeImage(o.Prev.Rect, "Chevron", UiTheme.TextDim, false);
            UiSprites.Apply(o.PrevChevron, UiSprites.ChevronL);
            o.Next = ui.MakeButton(control, "Next", "", () => o.Step(1), UiButtonStyle.Ghost);
            MenuUi.At(o.Next.Rect, new Vector2(1f, 0f), new Vector2(1f, 1f), Vector2.zero, new Vector2(RowHeight, 0f));
            o.NextChevron = ui.MakeImage(o.Next.Rect, "Chevron", UiTheme.TextDim, false);
            UiSprites.Apply(o.NextChevron, UiSprites.ChevronR);
            o.Prev.OwnCue = true;
            o.Next.OwnCue = true;
            o.Value = ui.MakeText(control, "Value", 22f, TextAlignmentOptions.Center, UiTheme.Text, "");
            o.Value.rectTransform.offsetMin = new Vector2(RowHeight, 0f);
            o.Value.rectTransform.offsetMax = new Vector2(-RowHeight, 0f);
            o.Slide = UiValueSlide.On(o.Value.rectTransform);
            o.OnChange = row.OnOption;
            row.Option = o;
            row.Swatch = SettingSwatch.Build(ui, o, def.Key);
        }

        // ---- the Controls tab ----

        static void BuildControls(MenuUi ui, RectTransform content, SettingsTabView view, SettingPlatforms platform, ref float y)
        {
            // The web layout applies only when Web is set and Desktop is not, so a platform with
            // both flags counts as desktop.
            bool web = (platform & SettingPlatforms.Web) != 0 && (platform & SettingPlatforms.Desktop) == 0;
            var controls = new SettingsControlsView(ui, content, web);
            // Key capture lives as a component on the content object, and each BuildControls call
            // adds one.
            var capture = content.gameObject.AddComponent<SettingsRebindCapture>();
            capture.View = controls;
            capture.Web = web;
            controls.Capture = capture;
            for (int g = 0; g < ControlsCatalog.Groups.Length; g++)
            {
                string group = ControlsCatalog.Groups[g];
                List<ControlEntry> entries = ControlsCatalog.InGroup(group, web);
                // A group with no entries on this platform gets no heading.
                if (entries.Count == 0) continue;
                Heading(ui, content, view, group, ref y);
                for (int i = 0; i < entries.Count; i++)
                {
                    controls.Rows.Add(ControlRow(ui, content, controls, entries[i], y));
                    y += RowHeight + RowGap;
                }
            }
            view.Controls = controls;
            // The controls view is registered before Relabel runs on the finished row list.
            SettingsControlsView.Register(controls);
            controls.Relabel();
        }

        static ControlRowView ControlRow(MenuUi ui, RectTransform content, SettingsControlsView controls, ControlEntry entry, float y)
        {
            var row = new ControlRowView { Id = entry.Id, View = controls, NoteText = entry.Note };
            row.Rect = ui.MakeGroup(content, "Control " + entry.Id);
            MenuUi.Row(row.Rect, y, RowHeight);
            row.Backing = ui.MakeImage(row.Rect, "Backing", new Color(1f, 1f, 1f, 0f), false);
            string[] bindings = ControlsCatalog.BindingIds(entry.Id);
            // One keycap is made per entry key. Bindings are matched by index, so keys beyond the
            // binding list get a null binding and no button.
            int keys = entry.Keys != null ? entry.Keys.Length : 0;
            for (int k = 0; k < keys; k++)
            {
                var cap = new ControlKeycap { Row = row };
                cap.Binding = bindings != null && k < bindings.Length ? bindings[k] : null;
                cap.Cap = ui.MakeImage(row.Rect, "Key", UiTheme.PanelRaised, true);
                cap.Cap.rectTransform.anchorMin = new Vector2(0f, 0.5f);
                cap.Cap.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                cap.Cap.rectTransform.pivot = new Vector2(0f, 0.5f);
                cap.Edge = ui.MakeImage(cap.Cap.rectTransform, "Edge", UiTheme.StrokeStrong, false);
                UiSprites.Apply(cap.Edge, UiSprites.RoundedOutline(UiTheme.RadiusControl, 1f));
                cap.Glyph = ui.MakeText(cap.Cap.rectTransform, "Glyph", 22f, TextAlignmentOptions.Center, UiTheme.Text, "");
                // Only keycaps with a rebindable binding become buttons. Their transition is None,
                // so the button does not tint the cap.
                if (cap.Binding != null && KeyBindings.IsRebindable(cap.Binding))
                {
                    var button = cap.Cap.gameObject.AddComponent<RebindKeycapButton>();
                    button.targetGraphic = cap.Cap;
                    button.transition = Selectable.Transition.None;
                    button.Keycap = cap;
                    ControlKeycap captured = cap;
                    button.onClick.AddListener(() => controls.BeginCapture(captured));
                    cap.Button = button;
                }
                cap.SetLabel(entry.Keys[k]);
                row.Keys.Add(cap);
            }
            row.Action = ui.MakeText(row.Rect, "Action", 24f, TextAlignmentOptions.Left, UiTheme.Text, entry.Action);
            // A note label is made only when the entry has one.
            if (entry.Note != null) row.Note = MakeControlNote(ui, row.Rect, entry.Note);
            return row;
        }

        /// <summary>The dim note after a control's action ("Hold", "Toggle").</summary>
        public static TextMeshProUGUI MakeControlNote(MenuUi ui, RectTransform rowRect, string text)
        {
            TextMeshProUGUI note = ui.MakeText(rowRect, "Note", 22f, TextAlignmentOptions.Left, UiTheme.TextDim, text ?? "");
            // Text that does not fit is cut with an ellipsis.
            note.overflowMode = TextOverflowModes.Ellipsis;
            return note;
        }

        /// <summary>A full-height column of a row: anchored across, with its left and right edges.</summary>
        public static void Columns(RectTransform rt, float anchorMin, float left, float anchorMax, float right)
        {
            // Example: Columns(rt, 0, 16, 0.42, -8) spans the left 42% of the row, inset 16 from
            // the left and 8 from the right, at full height.
            rt.anchorMin = new Vector2(anchorMin, 0f);
            rt.anchorMax = new Vector2(anchorMax, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.offsetMin = new Vector2(left, 0f);
            rt.offsetMax = new Vector2(right, 0f);
        }
    }

    /// <summary>Tells the settings screen which row the pointer or the selection is on.</summary>
    public sealed class SettingsRowFocus : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        [System.NonSerialized] public SettingsRowView Row;

        public void OnPointerEnter(PointerEventData eventData)
        {
            Tell();
        }

        public void OnSelect(BaseEventData eventData)
        {
            Tell();
        }

        void Tell()
        {
            // Pointer entry and selection both report the row's def here. Nothing is reported when
            // the row or its host is missing, and each new entry or selection reports again.
            if (Row != null && Row.Host != null) Row.Host.RowFocused(Row.Def);
        }
    }
}
