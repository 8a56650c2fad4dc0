using System;
using System.Collections.Generic;
using Solrivio.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>One real keycap: a NAMED object <c>Key {Label}</c>, sized to its
    /// own label, and the button a capture starts from. A keycap with no button
    /// cannot be rebound.</summary>
    public sealed class ControlKeycap
    {
        public ControlRowView Row;
        public string Binding;
        public string Label;
        public Image Cap;
        public Image Edge;
        public TextMeshProUGUI Glyph;
        public RebindKeycapButton Button;
        public float Width;

        public bool Rebindable => Button != null;

        /// <summary>True while this keycap is the one its view's capture listens for.</summary>
        public bool Capturing =>
            Row != null && Row.View != null && Row.View.Capture != null
            && Row.View.Capture.Active == this;

        /// <summary>Width for a label: its text plus padding, never below the minimum cap.</summary>
        public float Measure(string label)
        {
            float w = Glyph != null && !string.IsNullOrEmpty(label)
                ? Glyph.GetPreferredValues(label).x
                : 0f;
            if (float.IsNaN(w) || w < 0f) w = 0f;
            return Mathf.Max(44f, Mathf.Ceil(w) + 24f);
        }

        public void SetLabel(string label)
        {
            label = label ?? "";
            if (label != Label)
            {
                Label = label;
                if (Cap != null) Cap.name = "Key " + label;
            }
            Width = Measure(label);
            if (Glyph != null) Glyph.SetText(Capturing ? "" : label);
        }

        public void Place(float x)
        {
            if (Cap == null) return;
            var rt = Cap.rectTransform;
            rt.anchoredPosition = new Vector2(x, 0f);
            rt.sizeDelta = new Vector2(Width, 40f);
        }

        /// <summary>Edge colour for hover or focus; left alone while capturing.</summary>
        public void Paint()
        {
            if (Edge == null || Capturing) return;
            bool lit = Button != null && Button.Lit;
            Edge.color = lit ? SettingsTabBuilder.KeycapHoverEdge : UiTheme.StrokeStrong;
        }
    }

    /// <summary>One action's visible row: its keycaps, the action name, and a
    /// note that a capture prompt takes over while listening. The bindings live
    /// in KeyBindings; this only shows them.</summary>
    public sealed class ControlRowView
    {
        public readonly List<ControlKeycap> Keys = new List<ControlKeycap>();
        public string Id;
        public RectTransform Rect;
        public SettingsControlsView View;
        public Image Backing;
        public TextMeshProUGUI Action;
        public TextMeshProUGUI Note;
        public string NoteText;
        public bool Prompting { get; private set; }

        /// <summary>Show the prompt in the row's note slot, in accent. A row the
        /// controller built without a note still gets one.</summary>
        public void ShowPrompt(string prompt)
        {
            if (Note == null && View != null && View.Ui != null)
                Note = SettingsTabBuilder.MakeControlNote(View.Ui, Rect, prompt);
            if (Note == null) return;
            Prompting = true;
            Note.SetText(prompt);
            Note.color = UiTheme.Accent;
            Note.gameObject.SetActive(true);
        }

        /// <summary>Put the reading back: dim, and gone when the row has none.</summary>
        public void ShowNote()
        {
            Prompting = false;
            if (Note == null)
            {
                if (NoteText == null || View == null || View.Ui == null) return;
                Note = SettingsTabBuilder.MakeControlNote(View.Ui, Rect, NoteText);
            }
            Note.SetText(NoteText ?? "");
            Note.color = UiTheme.TextDim;
            Note.gameObject.SetActive(NoteText != null);
        }
    }

    /// <summary>The Settings Controls listing: one action per row, its keys drawn
    /// as keycaps that are rebound by pressing, with a note where the row has one.
    /// Settings rebuilds it on every return; every live instance is relabelled when
    /// the bindings change. Writes go through KeyBindings.</summary>
    public sealed class SettingsControlsView
    {
        public readonly MenuUi Ui;
        public readonly RectTransform Content;
        public readonly bool Web;
        public SettingsRebindCapture Capture;
        public readonly List<ControlRowView> Rows = new List<ControlRowView>();

        static readonly List<SettingsControlsView> Live = new List<SettingsControlsView>();
        static bool _listening;

        /// <summary>Left edge of the action column: the widest run of keycaps plus
        /// a gap, shared by every row.</summary>
        public float ActionX { get; private set; }

        public SettingsControlsView(MenuUi ui, RectTransform content, bool web)
        {
            Ui = ui;
            Content = content;
            Web = web;
        }

        /// <summary>The single row for an action, if the controller built it.</summary>
        public ControlRowView Find(string id)
        {
            for (int i = 0; i < Rows.Count; i++)
                if (Rows[i].Id == id) return Rows[i];
            return null;
        }

        /// <summary>The cap that currently answers for a binding string, if any.</summary>
        public ControlKeycap KeycapFor(string binding)
        {
            for (int i = 0; i < Rows.Count; i++)
                for (int k = 0; k < Rows[i].Keys.Count; k++)
                    if (Rows[i].Keys[k].Binding == binding) return Rows[i].Keys[k];
            return null;
        }

        /// <summary>Start capture from a cap: the prompt shows and the next key is
        /// the one.</summary>
        public void BeginCapture(ControlKeycap cap)
        {
            if (Capture != null) Capture.Begin(cap);
        }

        /// <summary>Revert every binding, save, and put the listing back.</summary>
        public void ResetBindings()
        {
            if (Capture != null) Capture.Cancel();
            KeyBindings.ResetAll();
            Prefs.Save();
            Relabel();
        }

        /// <summary>Re-letter every keycap from the current binding, restore the
        /// notes of rows not prompting, and lay the rows out again.</summary>
        public void Relabel()
        {
            for (int g = 0; g < ControlsCatalog.Groups.Length; g++)
            {
                List<ControlEntry> entries = ControlsCatalog.InGroup(ControlsCatalog.Groups[g], Web);
                for (int i = 0; i < entries.Count; i++)
                {
                    ControlEntry entry = entries[i];
                    ControlRowView row = Find(entry.Id);
                    if (row == null) continue;
                    for (int k = 0; k < row.Keys.Count && entry.Keys != null && k < entry.Keys.Length; k++)
                        row.Keys[k].SetLabel(entry.Keys[k]);
                    row.NoteText = entry.Note;
                    if (!row.Prompting) row.ShowNote();
                }
            }
            Layout();
        }

        /// <summary>Place each row's keycaps, set the shared action column past the
        /// widest keycap run, and start each note just after its action text.
        /// Idempotent, so it is safe after every shape change.</summary>
        public void Layout()
        {
            float widest = 0f;
            for (int i = 0; i < Rows.Count; i++)
            {
                var row = Rows[i];
                float x = 0f;
                for (int k = 0; k < row.Keys.Count; k++)
                {
                    row.Keys[k].Place(x);
                    x += row.Keys[k].Width + 8f;
                }
                if (row.Keys.Count > 0) widest = Mathf.Max(widest, x - 8f);
            }
            ActionX = Mathf.Ceil(widest) + 24f;

            for (int i = 0; i < Rows.Count; i++)
            {
                var row = Rows[i];
                if (row.Action == null) continue;
                if (row.Note == null)
                {
                    SettingsTabBuilder.Columns(row.Action.rectTransform, 0f, ActionX, 1f, 0f);
                    continue;
                }
                float textWidth = Mathf.Ceil(row.Action.GetPreferredValues(row.Action.text).x) + 4f;
                float actionWidth = Mathf.Max(textWidth, UiTextFloor.WidthAtFloor(row.Action, row.Action.text));
                SettingsTabBuilder.Columns(row.Action.rectTransform, 0f, ActionX, 0f, ActionX + actionWidth);
                SettingsTabBuilder.Columns(row.Note.rectTransform, 0f, ActionX + textWidth + 24f, 1f, 0f);
            }
        }

        /// <summary>Register a view for bind notifications. KeyBindings.Changed
        /// relabels every still-live view; views whose content root was destroyed
        /// are pruned instead of repainted.</summary>
        public static void Register(SettingsControlsView view)
        {
            if (view == null) return;
            Prune();
            if (!Live.Contains(view)) Live.Add(view);
            if (_listening) return;
            _listening = true;
            KeyBindings.Changed += OnBindingsChanged;
        }

        /// <summary>Live instances still subscribed (content root not destroyed).</summary>
        public static int LiveCount { get { return Live.Count; } }

        static void Prune()
        {
            for (int i = Live.Count - 1; i >= 0; i--)
                if (Live[i] == null || Live[i].Content == null) Live.RemoveAt(i);
        }

        static void OnBindingsChanged(string id)
        {
            Prune();
            for (int i = Live.Count - 1; i >= 0; i--)
                Live[i].Relabel();
        }
    }
}
