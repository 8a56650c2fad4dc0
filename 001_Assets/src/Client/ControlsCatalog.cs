/*
 * Holds the default control layout as an array of ControlEntry values and hands it out whole, by
 * group or by id. Wherever BindingIds maps an entry's id to bindings, its printed keys are swapped
 * for the current binding labels. Entries are structs, so each lookup works on a copy and the
 * array itself is never rewritten. On a browser build, InGroup also passes every entry through
 * WebNote, which replaces or extends the note for controls on left Ctrl, fullscreen and the
 * gunsmith. An unknown id gives a default entry and empty key text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Solrivio.Game
{
    /// <summary>
    /// One control of the layout, for the lobby's CONTROLS screen: the keys
    /// printed as they read, what the key does, and a place for the caveats -
    /// hold versus toggle, where a control behaves differently in a browser.
    /// </summary>
    public struct ControlEntry
    {
        /// <summary>
        /// Id is matched against the constants below and decides, through BindingIds, which
        /// bindings supply the keys.
        /// </summary>
        public string Id;
        /// <summary>
        /// Group must exactly equal one of Groups for InGroup to return the entry.
        /// </summary>
        public string Group;
        /// <summary>
        /// Keys hold the printed defaults; a bound control gets a fresh array of binding labels in
        /// their place.
        /// </summary>
        public string[] Keys;
        public string Action;
        /// <summary>
        /// Note is null when there is nothing to add.
        /// </summary>
        public string Note;

        public ControlEntry(string id, string group, string[] keys, string action,
            string note)
        {
            Id = id;
            Group = group;
            Keys = keys;
            Action = action;
            Note = note;
        }
    }

    /// <summary>
    /// The controls the CONTROLS screen lists.
    /// </summary>
    public static class ControlsCatalog
    {
        /// <summary>
        /// Catalog ids. A single-key control's id is also the KeyBindings id its key is read from.
        /// </summary>
        public const string MoveKeys = "move";
        public const string Sprint = "sprint";
        public const string Jump = "jump";
        public const string Crouch = "crouch";
        public const string CrouchToggle = "crouch.toggle";
        public const string Fire = "fire";
        public const string Aim = "aim";
        public const string Reload = "reload";
        public const string WeaponSlots = "slots";
        public const string StreakCalls = "streaks";
        public const string CycleWeapons = "cycle";
        public const string Interact = "interact";
        public const string LaserToggle = "laser";
        public const string Inspect = "inspect";
        public const string Frag = "frag";
        public const string Flash = "flash";
        public const string Scoreboard = "scoreboard";
        public const string Pause = "pause";
        public const string ClassSelect = "class";
        public const string Fullscreen = "fullscreen";
        public const string TuningPanel = "tuning";
        public const string Gunsmith = "gunsmith";

        /// <summary>
        /// Reads exactly as WebCrouchHoldNoteFor("C") does.
        /// </summary>
        public const string WebCrouchHoldNote =
            "Hold. In a browser use C: Ctrl + W can close the tab";
        public const string WebCrouchToggleNote =
            "Toggle. The crouch key in a browser";
        public const string WebFullscreenNote =
            "In a browser use the page's Fullscreen button";
        public const string WebCtrlNote = "In a browser Ctrl + W can close the tab";
        public const string WebGunsmithNote =
            "Firing Range armoury only; in a browser V or DONE closes it";

        /// <summary>
        /// The crouch-hold caveat names the toggle, so it always says the right key.
        /// </summary>
        public static string WebCrouchHoldNoteFor(string toggleKey)
        {
            // A toggle labelled X gives "Hold. In a browser use X: Ctrl + W can close the tab".
            return "Hold. In a browser use " + toggleKey
                + ": Ctrl + W can close the tab";
        }

        /// <summary>
        /// Each entry's Group uses one of these strings.
        /// </summary>
        public static readonly string[] Groups =
            { "MOVEMENT", "COMBAT", "EQUIPMENT", "MATCH", "WINDOW" };

        /// <summary>The default layout.</summary>
        public static readonly ControlEntry[] All = new ControlEntry[]
        {
            new ControlEntry(MoveKeys, "MOVEMENT", new string[] { "W", "A", "S", "D" }, "MOVE", null),
            new ControlEntry(Sprint, "MOVEMENT", new string[] { "SHIFT" }, "SPRINT", "Hold"),
            new ControlEntry(Jump, "MOVEMENT", new string[] { "SPACE" }, "JUMP",
                "Also climbs onto ledges"),
            new ControlEntry(Crouch, "MOVEMENT", new string[] { "CTRL" }, "CROUCH", "Hold"),
            new ControlEntry(CrouchToggle, "MOVEMENT", new string[] { "C" }, "CROUCH", "Toggle"),
            new ControlEntry(Fire, "COMBAT", new string[] { "LMB" }, "FIRE", null),
            new ControlEntry(Aim, "COMBAT", new string[] { "RMB" }, "AIM DOWN SIGHTS",
                "Hold, or toggle in GENERAL > AIM DOWN SIGHTS"),
            new ControlEntry(Reload, "COMBAT", new string[] { "R" }, "RELOAD", null),
            new ControlEntry(WeaponSlots, "COMBAT", new string[] { "1", "2", "3" },
                "PRIMARY / SECONDARY / KNIFE", null),
            new ControlEntry(StreakCalls, "COMBAT", new string[] { "4", "5", "6" },
                "UAV / MORTAR / AIRSTRIKE", "Calls a killstreak you hold"),
            new ControlEntry(CycleWeapons, "COMBAT", new string[] { "WHEEL" },
                "NEXT / PREVIOUS WEAPON", null),
            new ControlEntry(Interact, "COMBAT", new string[] { "F" }, "PICK UP WEAPON",
                "Swaps the gun you are standing on"),
            new ControlEntry(LaserToggle, "COMBAT", new string[] { "T" },
                "LASER ON / OFF", "Enemies can see it"),
            new ControlEntry(Inspect, "COMBAT", new string[] { "I" }, "INSPECT WEAPON",
                "Only you see it"),
            new ControlEntry(Frag, "EQUIPMENT", new string[] { "G" }, "FRAG GRENADE",
                "Hold to cook, release to throw"),
            new ControlEntry(Flash, "EQUIPMENT", new string[] { "Q" }, "FLASHBANG", null),
            new ControlEntry(Scoreboard, "MATCH", new string[] { "TAB" }, "SCOREBOARD", "Hold"),
            new ControlEntry(Pause, "MATCH", new string[] { "ESC" }, "PAUSE MENU", null),
            new ControlEntry(ClassSelect, "MATCH", new string[] { "1 - 7" },
                "CHOOSE CLASS", "On the death screen"),
            new ControlEntry(TuningPanel, "MATCH", new string[] { "F1", "`" },
                "TUNING PANEL", "Firing Range only; ` in a browser, where F1 is help"),
            new ControlEntry(Gunsmith, "MATCH", new string[] { "V" },
                "OPEN GUNSMITH", "Firing Range armoury only"),
            new ControlEntry(Fullscreen, "WINDOW", new string[] { "F11" },
                "FULLSCREEN / WINDOW", "Alt + Enter does the same"),
        };

        /// <summary>
        /// One binding id per weapon slot, matching keys 1, 2 and 3 in order.
        /// </summary>
        private static readonly string[] SlotIds = new string[] { "slot.1", "slot.2", "slot.3" };

        /// <summary>The group's controls in order, with keys drawn from the bindings.</summary>
        public static List<ControlEntry> InGroup(string group)
        {
            // Only a WebGL player counts as a browser.
            return InGroup(group, Application.platform == RuntimePlatform.WebGLPlayer);
        }

        /// <summary>
        /// The same, with the platform said in, so the browser notes can be tested;
        /// <see cref="InGroup(String)"/> is this on the real platform.
        /// </summary>
        public static List<ControlEntry> InGroup(string group, bool web)
        {
            // Entries keep their order in All. A group with no entries, or an unknown name, gives
            // an empty list.
            List<ControlEntry> list = new List<ControlEntry>();
            for (int i = 0; i < All.Length; i++)
            {
                if (All[i].Group != group)
                {
                    continue;
                }
                // All[i] is copied here, so Bound and the note change below touch only this copy.
                ControlEntry entry = Bound(All[i]);
                if (web)
                {
                    // In a browser a control on Ctrl carries the Ctrl + W warning.
                    entry.Note = WebNote(entry);
                }
                list.Add(entry);
            }
            return list;
        }

        /// <summary>
        /// Every control in the catalog, with its keys read from the bindings.
        /// </summary>
        public static List<ControlEntry> AllBound()
        {
            // No browser notes here: every entry keeps the note written in All.
            List<ControlEntry> list = new List<ControlEntry>(All.Length);
            for (int i = 0; i < All.Length; i++)
            {
                list.Add(Bound(All[i]));
            }
            return list;
        }

        /// <summary>One control by <see cref="ControlEntry.Id"/>, keys from the bindings.</summary>
        public static ControlEntry Find(string id)
        {
            // The first entry with a matching id is returned; every id in All is distinct, so it
            // is the only one.
            for (int i = 0; i < All.Length; i++)
            {
                if (All[i].Id == id)
                {
                    return Bound(All[i]);
                }
            }
            // An unknown id returns default, with a null Id, Keys and Note.
            return default;
        }

        /// <summary>
        /// A control's keys as one readable line.
        /// </summary>
        public static string KeyText(string id)
        {
            ControlEntry entry = Find(id);
            // Keys are joined by single spaces, so W, A, S and D read "W A S D". An unknown id,
            // with null Keys, gives an empty string.
            return entry.Keys != null ? string.Join(" ", entry.Keys) : "";
        }

        /// <summary>
        /// The bindings a catalog id reads its keys from, or null when the control
        /// is not bound at all: the grouped rows ride along rather than each
        /// binding becoming a row of its own.
        /// </summary>
        public static string[] BindingIds(string id)
        {
            // Grouped controls read several bindings but stay one row.
            if (id == MoveKeys)
            {
                return KeyBindings.MoveIds;
            }
            if (id == StreakCalls)
            {
                return KeyBindings.StreakIds;
            }
            if (id == WeaponSlots)
            {
                return SlotIds;
            }
            // The tuning panel keeps its printed F1 and ` keys, because this check comes before
            // the KeyBindings lookup.
            if (id == TuningPanel)
            {
                return null;
            }
            // Ids that KeyBindings does not know keep their printed keys.
            if (!KeyBindings.Knows(id))
            {
                return null;
            }
            return new string[] { id };
        }

        private static ControlEntry Bound(ControlEntry e)
        {
            // Null means the printed keys stand.
            string[] ids = BindingIds(e.Id);
            if (ids == null)
            {
                return e;
            }
            // One label per binding id in the same order, for example three labels for the slot
            // ids.
            string[] keys = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                keys[i] = KeyBindings.Label(ids[i]);
            }
            e.Keys = keys;
            return e;
        }

        private static string WebNote(ControlEntry e)
        {
            // Only a left Ctrl on the hold-crouch binding counts; a right Ctrl binding gets no
            // browser crouch note.
            bool ctrlCrouch = KeyBindings.Get(Crouch) == Key.LeftCtrl;
            if (e.Id == Crouch && ctrlCrouch)
            {
                // The hold-crouch note names the toggle's current key rather than a fixed C.
                return WebCrouchHoldNoteFor(KeyBindings.Label(CrouchToggle));
            }
            // When hold crouch is not on left Ctrl, the toggle falls through to the generic checks
            // below.
            if (e.Id == CrouchToggle && ctrlCrouch)
            {
                return WebCrouchToggleNote;
            }
            // Fullscreen and gunsmith notes are replaced in a browser whatever they are bound to.
            if (e.Id == Fullscreen)
            {
                return WebFullscreenNote;
            }
            if (e.Id == Gunsmith)
            {
                return WebGunsmithNote;
            }
            // Any other rebindable control on left Ctrl keeps its note and gains the warning.
            // Sprint rebound there turns "Hold" into "Hold. In a browser Ctrl + W can close the
            // tab"; a null note becomes the warning alone.
            if (KeyBindings.IsRebindable(e.Id)
                && KeyBindings.Get(e.Id) == Key.LeftCtrl)
            {
                return (e.Note != null ? e.Note + ". " : "") + WebCtrlNote;
            }
            // Otherwise the note from All is kept, null included.
            return e.Note;
        }
    }
}
