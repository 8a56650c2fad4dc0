using System;
using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Key = UnityEngine.InputSystem.Key;

namespace Solrivio.Game
{
    /// <summary>
    /// The data behind SOLRIVIO's configurable controls: one table of actions
    /// keyed by a stable id, the effective key for each, and the rules for which
    /// keys a player may bind. Call sites read through <see cref="Get"/>,
    /// <see cref="Pressed"/> and <see cref="Held"/>, so a rebind cannot miss a read.
    ///
    ///  * A rebind changes <b>which physical key produces an existing action</b>,
    ///    never what an action is.
    ///  * A rebind onto a key another action holds <b>swaps</b> the two keys, so
    ///    no key ever drives two actions.
    ///  * Only the differences from the shipped layout are stored, under
    ///    <see cref="PrefKey"/>.
    ///  * Reads resolve through <see cref="ControlFor"/>, which uses the combined
    ///    shift/ctrl/alt controls for the modifiers.
    ///
    /// Declaration order of the actions is the display order; <see cref="Rebindable"/>
    /// and <see cref="All"/> preserve it.
    /// </summary>
    public static class KeyBindings
    {
        /// <summary>PlayerPrefs key. One string for the whole profile; see
        /// <see cref="Serialize"/> for the format.</summary>
        public const string PrefKey = "solrivio.keys.v1";

        /// <summary>
        /// Longest label the display row is sized for. Keys with longer names are
        /// truncated at this width so a row never reflows when the binding changes
        /// at runtime.
        /// </summary>
        public const int MaxLabelChars = 5;

        /// <summary>Display-only label for the fire slot. Never an assignable key (see <see cref="Defs"/>).</summary>
        public const string LeftMouseLabel = "LMB";
        /// <summary>Display-only label for the aim slot. Never an assignable key (see <see cref="Defs"/>).</summary>
        public const string RightMouseLabel = "RMB";
        /// <summary>Display-only label for the cycle slot. Never an assignable key (see <see cref="Defs"/>).</summary>
        public const string WheelLabel = "WHEEL";

        // Stable action ids. These are the strings written to PlayerPrefs and the
        // strings every call site reads, so they never change once shipped.

        /// <summary>id for MOVE FORWARD.</summary>
        public const string MoveForward = "move.forward";
        /// <summary>id for MOVE LEFT.</summary>
        public const string MoveLeft = "move.left";
        /// <summary>id for MOVE BACK.</summary>
        public const string MoveBack = "move.back";
        /// <summary>id for MOVE RIGHT.</summary>
        public const string MoveRight = "move.right";
        /// <summary>id for SPRINT.</summary>
        public const string Sprint = "sprint";
        /// <summary>id for JUMP.</summary>
        public const string Jump = "jump";
        /// <summary>id for CROUCH.</summary>
        public const string Crouch = "crouch";
        /// <summary>id for CROUCH TOGGLE.</summary>
        public const string CrouchToggle = "crouch.toggle";
        /// <summary>id for RELOAD.</summary>
        public const string Reload = "reload";
        /// <summary>id for INTERACT.</summary>
        public const string Interact = "interact";
        /// <summary>id for LASER.</summary>
        public const string Laser = "laser";
        /// <summary>id for FRAG.</summary>
        public const string Frag = "frag";
        /// <summary>id for FLASHBANG.</summary>
        public const string Flash = "flash";
        /// <summary>id for INSPECT.</summary>
        public const string Inspect = "inspect";
        /// <summary>id for SCOREBOARD.</summary>
        public const string Scoreboard = "scoreboard";
        /// <summary>id for FIRE.</summary>
        public const string Fire = "fire";
        /// <summary>id for AIM DOWN SIGHTS.</summary>
        public const string Aim = "aim";
        /// <summary>id for NEXT WEAPON.</summary>
        public const string CycleWeapons = "cycle";
        /// <summary>id for PRIMARY.</summary>
        public const string Slot1 = "slot.1";
        /// <summary>id for SECONDARY.</summary>
        public const string Slot2 = "slot.2";
        /// <summary>id for KNIFE.</summary>
        public const string Slot3 = "slot.3";
        /// <summary>id for UAV.</summary>
        public const string StreakUav = "streak.uav";
        /// <summary>id for MORTAR.</summary>
        public const string StreakMortar = "streak.mortar";
        /// <summary>id for AIRSTRIKE.</summary>
        public const string StreakAirstrike = "streak.airstrike";
        /// <summary>id for PAUSE.</summary>
        public const string Pause = "pause";
        /// <summary>id for FULLSCREEN.</summary>
        public const string Fullscreen = "fullscreen";
        /// <summary>id for TUNING PANEL.</summary>
        public const string TuningPanel = "tuning";
        /// <summary>id for GUNSMITH.</summary>
        public const string Gunsmith = "gunsmith";

        // ---- the catalogue -------------------------------------------------

        /// <summary>One row of the catalogue. Kept as one table (not a parallel
        /// pair) so the display name and the default cannot disagree.</summary>
        private struct ActionDef
        {
            public string Id;
            public string Name;
            public Key Default;
            public bool Rebindable;
            /// <summary>Non-null for the three mouse-only slots; their key field
            /// is unused and the label is shown instead.</summary>
            public string MouseLabel;

            /// <summary>Create an entry.</summary>
            /// <param name="rebindable">Rebindable.</param>
            /// <param name="mouseLabel">Mouse label.</param>
            public ActionDef(string id, string name, Key key, bool rebindable, string mouseLabel)
            {
                Id = id; Name = name; Default = key; Rebindable = rebindable; MouseLabel = mouseLabel;
            }
        }

        static readonly ActionDef[] Defs =
        {
            new ActionDef(MoveForward, "MOVE FORWARD", Key.W, true, null),
            new ActionDef(MoveLeft, "MOVE LEFT", Key.A, true, null),
            new ActionDef(MoveBack, "MOVE BACK", Key.S, true, null),
            new ActionDef(MoveRight, "MOVE RIGHT", Key.D, true, null),
            new ActionDef(Sprint, "SPRINT", Key.LeftShift, true, null),
            new ActionDef(Jump, "JUMP", Key.Space, true, null),
            new ActionDef(Crouch, "CROUCH", Key.LeftCtrl, true, null),
            new ActionDef(CrouchToggle, "CROUCH TOGGLE", Key.C, true, null),
            new ActionDef(Reload, "RELOAD", Key.R, true, null),
            new ActionDef(Interact, "INTERACT", Key.F, true, null),
            new ActionDef(Laser, "LASER", Key.T, true, null),
            new ActionDef(Frag, "FRAG", Key.G, true, null),
            new ActionDef(Flash, "FLASHBANG", Key.Q, true, null),
            new ActionDef(Inspect, "INSPECT", Key.I, true, null),
            new ActionDef(Scoreboard, "SCOREBOARD", Key.Tab, true, null),

            // Mouse slots. Display-only; their key is None and the label is shown.
            new ActionDef(Fire, "FIRE", Key.None, false, LeftMouseLabel),
            new ActionDef(Aim, "AIM DOWN SIGHTS", Key.None, false, RightMouseLabel),
            new ActionDef(CycleWeapons, "NEXT WEAPON", Key.None, false, WheelLabel),

            // Weapon slots and streaks stay on the number row.
            new ActionDef(Slot1, "PRIMARY", Key.Digit1, false, null),
            new ActionDef(Slot2, "SECONDARY", Key.Digit2, false, null),
            new ActionDef(Slot3, "KNIFE", Key.Digit3, false, null),
            new ActionDef(StreakUav, "UAV", Key.Digit4, false, null),
            new ActionDef(StreakMortar, "MORTAR", Key.Digit5, false, null),
            new ActionDef(StreakAirstrike, "AIRSTRIKE", Key.Digit6, false, null),

            new ActionDef(Pause, "PAUSE", Key.Escape, false, null),
            new ActionDef(Fullscreen, "FULLSCREEN", Key.F11, false, null),
            new ActionDef(TuningPanel, "TUNING PANEL", Key.F1, false, null),
            new ActionDef(Gunsmith, "GUNSMITH", Key.V, false, null),
        };

        /// <summary>
        /// Keys that may never be given to a rebindable action. Tab is NOT here:
        /// it is merely the scoreboard key, so it rebinds.
        /// </summary>
        static readonly Key[] FixedKeyList =
        {
            Key.Escape, Key.Enter, Key.NumpadEnter,
            Key.F11,                                         // fullscreen
            Key.Digit1, Key.Digit2, Key.Digit3,              // weapon slots
            Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7,  // number row
            Key.F1,                                          // tuning
            Key.Backquote,
            Key.F2, Key.F3,
            Key.Backspace,
            Key.V,                                           // gunsmith
        };

        /// <summary>
        /// The browser build's own reserved keys. <see cref="BrowserCtrlChordList"/>
        /// only matters while Ctrl is held; it is split from the bare list so
        /// <see cref="RefusalToast"/> can say <i>why</i>.
        /// </summary>
        static readonly Key[] BrowserKeyList = { Key.F5, Key.F12 };
        static readonly Key[] BrowserCtrlChordList =
        {
            Key.W, Key.T, Key.N, Key.Tab,
        };

        // ---- store ---------------------------------------------------------

        /// <summary>Rebindable ids, in catalogue order. Not allocated on read.</summary>
        static readonly string[] _rebindable;
        /// <summary>All ids, in catalogue order. Not allocated on read.</summary>
        static readonly string[] _all;

        /// <summary>Effective key per action. Parallel array: index == catalogue
        /// position, so <see cref="ActionOn"/> needs no dictionary scan.</summary>
        static readonly Key[] _current = new Key[Defs.Length];
        static bool _loaded;
        /// <summary>Movement action ids, one per direction.</summary>
        public static readonly string[] MoveIds = { MoveForward, MoveLeft, MoveBack, MoveRight };
        /// <summary>The three streak action ids.</summary>
        public static readonly string[] StreakIds = { StreakUav, StreakMortar, StreakAirstrike };
        /// <summary>Which key codes the enum defines, indexed by code; built on
        /// first use by <see cref="BuildDefinedKeys"/>.</summary>
        static bool[] _definedKeys;

        /// <summary>Build the catalogue's rebindable / all id arrays.</summary>
        static KeyBindings()
        {
            var rebindable = new List<string>();
            _all = new string[Defs.Length];
            for (int i = 0; i < Defs.Length; i++)
            {
                _all[i] = Defs[i].Id;
                if (Defs[i].Rebindable) rebindable.Add(Defs[i].Id);
            }
            _rebindable = rebindable.ToArray();
        }

        /// <summary>
        /// Raised with the new action's id on a successful <see cref="Set"/>, and
        /// with <c>null</c> on a <see cref="ResetAll"/> or reload. Subscribers must
        /// treat <c>null</c> as "everything changed".
        /// </summary>
        public static event Action<string> Changed;

        /// <summary>The real-key actions, in display order.</summary>
        public static IList<string> Rebindable { get { return Array.AsReadOnly(_rebindable); } }
        /// <summary>Every action, rebindable or not, in display order.</summary>
        public static IList<string> All { get { return Array.AsReadOnly(_all); } }

        /// <summary>True when <paramref name="id"/> names a known action.</summary>
        public static bool Knows(string id) { return IndexOf(id) >= 0; }

        /// <summary>True when <paramref name="id"/> names a rebindable action.</summary>
        public static bool IsRebindable(string id)
        {
            int i = IndexOf(id);
            return i >= 0 && Defs[i].Rebindable;
        }

        /// <summary>The key currently bound to an action, or None for an unknown
        /// id / a mouse binding. The one accessor every call site reads through.</summary>
        public static Key Get(string id)
        {
            int i = IndexOf(id);
            if (i < 0) return Key.None;
            EnsureLoaded(); return _current[i];
        }

        /// <summary>The shipped binding for an action.</summary>
        public static Key Default(string id)
        {
            int i = IndexOf(id);
            return i >= 0 ? Defs[i].Default : Key.None;
        }

        /// <summary>Display name for a settings row and a toast.</summary>
        public static string Name(string id)
        {
            int i = IndexOf(id);
            return i >= 0 ? Defs[i].Name : "";
        }

        /// <summary>
        /// The action's binding as drawn on the Input tab: the mouse label for a
        /// mouse slot, otherwise the caption of its current key.
        /// </summary>
        public static string Label(string id)
        {
            int i = IndexOf(id);
            if (i < 0) return "";
            if (Defs[i].MouseLabel != null) return Defs[i].MouseLabel;
            EnsureLoaded();
            return LabelFor(_current[i]);
        }

        /// <summary>
        /// The (single) action currently bound to a key, or null. A key is bound
        /// to at most one action because <see cref="Set"/> swaps instead of
        /// rebinding. Mouse actions are never returned.
        /// </summary>
        public static string ActionOn(Key key)
        {
            Key k = Normalise(key);
            if (k == Key.None) return null;
            EnsureLoaded();
            for (int i = 0; i < Defs.Length; i++)
                if (Defs[i].MouseLabel == null && _current[i] == k) return Defs[i].Id;
            return null;
        }

        /// <summary>Whether <paramref name="id"/>'s bound key went down this frame on
        /// <c>Keyboard.current</c>. A missing keyboard reads false.</summary>
        /// <param name="id">Action id.</param>
        public static bool Pressed(string id) { return Pressed(id, Keyboard.current); }
        /// <summary>Whether <paramref name="id"/>'s bound key is currently held.</summary>
        public static bool Held(string id) { return Held(id, Keyboard.current); }
        /// <summary>Pressed-this-frame read against a given keyboard.</summary>
        /// <param name="id">Action id.</param>
        /// <param name="kb">Keyboard to read.</param>
        public static bool Pressed(string id, Keyboard kb)
        {
            ButtonControl c = ControlFor(Get(id), kb);
            return c != null && c.wasPressedThisFrame;
        }

        /// <summary>Held-state read against a given keyboard.</summary>
        /// <param name="id">Action id.</param>
        /// <param name="kb">Keyboard to read.</param>
        public static bool Held(string id, Keyboard kb)
        {
            ButtonControl c = ControlFor(Get(id), kb);
            return c != null && c.isPressed;
        }

        /// <summary>
        /// Resolves a binding to its control. The modifiers read through the
        /// combined <c>Keyboard.shiftKey</c>, <c>ctrlKey</c> and <c>altKey</c>, so
        /// either side counts.
        /// </summary>
        public static ButtonControl ControlFor(Key key, Keyboard kb)
        {
            if (kb == null || !IsRealKey(key)) return null;
            switch (Normalise(key))
            {
                case Key.LeftShift: return kb.shiftKey;
                case Key.LeftCtrl: return kb.ctrlKey;
                case Key.LeftAlt: return kb.altKey;
                default: return kb[key];
            }
        }

        /// <summary>
        /// Validates a candidate binding without applying it, so a refused key can
        /// still be toasted by name.
        /// </summary>
        public static BindRefusal Check(string id, Key key, bool ctrlHeld, bool web)
        {
            int i = IndexOf(id);
            if (i < 0) return BindRefusal.UnknownAction;
            if (!Defs[i].Rebindable) return BindRefusal.FixedAction;
            return CheckKey(key, ctrlHeld, web);
        }

        /// <summary>
        /// The key-only half of <see cref="Check"/>: fixed keys first, then the
        /// system's keys, then (on the browser build) the browser's.
        /// </summary>
        public static BindRefusal CheckKey(Key key, bool ctrlHeld, bool web)
        {
            if (!IsRealKey(key) || key == Key.None) return BindRefusal.NotAKey;
            Key norm = Normalise(key);

            if (IsFixedKey(norm)) return BindRefusal.FixedKey;
            if (IsSystemKey(norm)) return BindRefusal.SystemKey;
            if (web)
            {
                if (System.Array.IndexOf(BrowserKeyList, norm) >= 0) return BindRefusal.BrowserReserved;
                if (ctrlHeld && System.Array.IndexOf(BrowserCtrlChordList, norm) >= 0) return BindRefusal.BrowserReserved;
            }
            return BindRefusal.None;
        }

        /// <summary>Rebind with no Ctrl held and the build's own web flag.</summary>
        /// <param name="id">Action id.</param>
        /// <param name="key">Key.</param>
        public static Rebind Set(string id, Key key) { return Set(id, key, false, IsWebPlayer); }

        /// <summary>
        /// Validate and apply a rebind. On success the pref is written and
        /// <see cref="Changed"/> raised; the result says what was refused or
        /// which action was displaced.
        /// </summary>
        /// <param name="id">Action id.</param>
        /// <param name="key">Key.</param>
        /// <param name="ctrlHeld">Ctrl held.</param>
        /// <param name="web">Web.</param>
        public static Rebind Set(string id, Key key, bool ctrlHeld, bool web)
        {
            // The id is kept even when the action is unknown, so a toast under the
            // capture prompt can name what was being rebound.
            Rebind r = new Rebind { Action = id, Key = Normalise(key), CtrlHeld = ctrlHeld };

            int i = IndexOf(id);
            // Previous stays None for an unknown id.
            if (i >= 0)
            {
                EnsureLoaded();
                r.Previous = _current[i];
            }

            r.Refusal = Check(id, key, ctrlHeld, web);
            if (!r.Ok) return r;
            if (r.Key == r.Previous) return r;

            int idx = Apply(i, r.Key);
            if (idx >= 0) r.Displaced = Defs[idx].Id;
            Write();
            Raise(id);
            return r;
        }

        /// <summary>Restore every binding, the Input tab's <c>RESET DEFAULT KEYS</c>.</summary>
        public static void ResetAll()
        {
            for (int i = 0; i < Defs.Length; i++) _current[i] = Defs[i].Default;
            _loaded = true;
            Prefs.DeleteKey(PrefKey);
            Raise(null);
        }

        /// <summary>True when every action is on its shipped key.</summary>
        public static bool AllDefault
        {
            get
            {
                EnsureLoaded();
                for (int i = 0; i < Defs.Length; i++)
                    if (_current[i] != Defs[i].Default) return false;
                return true;
            }
        }

        /// <summary>
        /// Re-read <see cref="PrefKey"/> from the store, discarding in-memory state.
        /// </summary>
        public static void ReloadFromPrefs()
        {
            Load();
            Raise(null);
        }

        /// <summary>
        /// Forget the in-memory load so the next read re-runs <see cref="Load"/>.
        /// </summary>
        public static void Unload()
        {
            _loaded = false;
        }

        // ---- pure formatting -----------------------------------------------

        /// <summary>
        /// The toast half of a swap: "&lt;key&gt; WAS &lt;action&gt;: &lt;action&gt; IS NOW
        /// &lt;old key&gt;". Empty when nothing was displaced.
        /// </summary>
        public static string SwapToast(Rebind r)
        {
            if (!r.Swapped) return "";
            string them = Name(r.Displaced);
            return LabelFor(r.Key) + " WAS " + them + ": "
                + them + " IS NOW " + LabelFor(r.Previous);
        }

        /// <summary>
        /// Why a candidate key is unusable, worded for the toast.
        /// </summary>
        public static string RefusalToast(Rebind r)
        {
            string key = LabelFor(r.Key);
            switch (r.Refusal)
            {
                case BindRefusal.FixedAction: return Name(r.Action) + " CANNOT BE CHANGED";
                case BindRefusal.FixedKey: return key + " IS RESERVED";
                case BindRefusal.SystemKey: return key + " BELONGS TO THE SYSTEM";
                case BindRefusal.BrowserReserved:
                    return (r.CtrlHeld && System.Array.IndexOf(BrowserCtrlChordList, r.Key) >= 0 ? "CTRL + " : "")
                        + key + " BELONGS TO THE BROWSER";
                case BindRefusal.UnknownAction:
                case BindRefusal.NotAKey: return "THAT KEY CANNOT BE USED";
                default: return "";
            }
        }

        // ---- labels --------------------------------------------------------

        /// <summary>
        /// The short caption a key is drawn as — "`" rather than "Backquote",
        /// "NUM8" for the keypad form.
        /// </summary>
        public static string LabelFor(Key key)
        {
            switch (key)
            {
                case Key.None: return "";
                case Key.Space: return "SPACE";
                case Key.Enter:
                case Key.NumpadEnter: return "ENTER";
                case Key.Tab: return "TAB";
                case Key.Backquote: return "`";
                case Key.Quote: return "'";
                case Key.Semicolon: return ";";
                case Key.Comma: return ",";
                case Key.Period: return ".";
                case Key.Slash: return "/";
                case Key.Backslash: return "\\";
                case Key.LeftBracket: return "[";
                case Key.RightBracket: return "]";
                case Key.Minus: return "-";
                case Key.Equals: return "=";
                case Key.LeftShift:
                case Key.RightShift: return "SHIFT";
                case Key.LeftAlt:
                case Key.RightAlt: return "ALT";
                case Key.LeftCtrl:
                case Key.RightCtrl: return "CTRL";
                case Key.LeftMeta:
                case Key.RightMeta: return "WIN";
                case Key.ContextMenu: return "MENU";
                case Key.Escape: return "ESC";
                case Key.LeftArrow: return "LEFT";
                case Key.RightArrow: return "RIGHT";
                case Key.UpArrow: return "UP";
                case Key.DownArrow: return "DOWN";
                case Key.Backspace: return "BKSP";
                case Key.PageDown: return "PGDN";
                case Key.PageUp: return "PGUP";
                case Key.Home: return "HOME";
                case Key.End: return "END";
                case Key.Insert: return "INS";
                case Key.Delete: return "DEL";
                case Key.CapsLock: return "CAPS";
                case Key.NumLock: return "NUMLK";
                case Key.PrintScreen: return "PRTSC";
                case Key.ScrollLock: return "SCRLK";
                case Key.Pause: return "PAUSE";
                case Key.NumpadDivide: return "NUM/";
                case Key.NumpadMultiply: return "NUM*";
                case Key.NumpadPlus: return "NUM+";
                case Key.NumpadMinus: return "NUM-";
                case Key.NumpadPeriod: return "NUM.";
                case Key.NumpadEquals: return "NUM=";
                case Key.Play: return "PLAY";
                case Key.Rewind: return "REW";
                case Key.Forward: return "FWD";
            }

            if (key >= Key.A && key <= Key.Z) return ((char)('A' + (key - Key.A))).ToString();
            if (key >= Key.Digit1 && key <= Key.Digit9) return ((char)('1' + (key - Key.Digit1))).ToString();
            if (key == Key.Digit0) return "0";
            if (key >= Key.Numpad0 && key <= Key.Numpad9) return "NUM" + ((char)('0' + (key - Key.Numpad0)));

            // Everything else uses its enum name, truncated so it fits the row.
            string name = key.ToString().ToUpperInvariant();
            return name.Length <= MaxLabelChars ? name : name.Substring(0, MaxLabelChars);
        }

        // ---- serialization -------------------------------------------------

        /// <summary>
        /// Only the deltas from the shipped layout, in catalogue order, as
        /// <c>"id=Key;id=Key"</c>. Storing diffs means a new action added later
        /// simply takes its default, and an all-default map writes nothing.
        /// <see cref="Load"/> re-validates every token rather than trusting the blob.
        /// </summary>
        public static string Serialize()
        {
            EnsureLoaded();

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < Defs.Length; i++)
            {
                if (!Defs[i].Rebindable) continue;
                if (_current[i] == Defs[i].Default) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(Defs[i].Id).Append('=').Append(_current[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parse a stored key name back to a <c>Key</c>, or None when the token is
        /// not exactly a defined key name.
        /// </summary>
        public static Key ParseKeyName(string name)
        {
            // Reject anything Enum.TryParse would still accept — whitespace,
            // numbers and comma-separated lists — so a corrupted blob cannot
            // stumble into a valid mapping.
            if (string.IsNullOrEmpty(name)) return Key.None;
            char c0 = name[0];
            if (!((c0 >= 'A' && c0 <= 'Z') || (c0 >= 'a' && c0 <= 'z')))
                return Key.None;
            if (name.IndexOf(',') >= 0) return Key.None;

            Key result;
            if (!Enum.TryParse(name, false, out result) || !Enum.IsDefined(typeof(Key), result)) return Key.None;
            return result;
        }

        // ---- helpers -------------------------------------------------------

        /// <summary>True on the WebGL build, where the browser reserves some keys.</summary>
        static bool IsWebPlayer { get { return Application.platform == RuntimePlatform.WebGLPlayer; } }

        /// <summary>Catalogue position of an action id, or <c>-1</c> for an
        /// unknown id.</summary>
        static int IndexOf(string id)
        {
            if (id == null) return -1;
            for (int i = 0; i < Defs.Length; i++)
                if (Defs[i].Id == id) return i;
            return -1;
        }

        /// <summary>
        /// Collapse the <c>Right*</c> modifiers onto the <c>Left*</c> keys, so
        /// either side of Shift, Ctrl or Alt is the same binding.
        /// </summary>
        static Key Normalise(Key key)
        {
            switch (key)
            {
                case Key.RightShift: return Key.LeftShift;
                case Key.RightCtrl: return Key.LeftCtrl;
                case Key.RightAlt: return Key.LeftAlt;
                default: return key;
            }
        }

        /// <summary>True when <paramref name="key"/> maps to a real keyboard
        /// button. <c>Key.IMESelected</c> has no button, and None is not a
        /// binding.</summary>
        static bool IsRealKey(Key key)
        {
            if (key == Key.IMESelected) return false;
            if (key == Key.None) return false;
            bool[] defined = _definedKeys ?? (_definedKeys = BuildDefinedKeys());
            // Derived from the enum rather than enumerated by hand, so the list
            // cannot go stale.
            int i = (int)key;
            return i >= 0 && i < defined.Length && defined[i];
        }

        /// <summary>Build the flag array consulted by <see cref="IsRealKey"/>.</summary>
        static bool[] BuildDefinedKeys()
        {
            System.Array values = System.Enum.GetValues(typeof(Key));
            int top = 0;
            foreach (object o in values)
            {
                int i = (int)(Key)o;
                if (i > top) top = i;
            }
            bool[] set = new bool[top + 1];
            foreach (object o in values)
            {
                int i = (int)(Key)o;
                if (i >= 0) set[i] = true;
            }
            return set;
        }

        /// <summary>True when <paramref name="key"/> is on the fixed list.</summary>
        static bool IsFixedKey(Key key)
        {
            return System.Array.IndexOf(FixedKeyList, key) >= 0;
        }

        /// <summary>The platform's own keys, refused outright.</summary>
        static bool IsSystemKey(Key key)
        {
            return key == Key.LeftMeta || key == Key.RightMeta   // OS overlay
                || key == Key.PrintScreen                         // OS screenshot
                || key == Key.Play || key == Key.Rewind || key == Key.Forward; // media
        }

        /// <summary>
        /// Swap-not-rebind: the rebindable action previously on the chosen key
        /// takes this action's old key, so two actions never share a key.
        /// Returns the displaced action's index, or -1.
        /// </summary>
        static int Apply(int i, Key key)
        {
            Key old = _current[i];
            int swapped = -1;
            for (int j = 0; j < Defs.Length; j++)
            {
                if (j == i || !Defs[j].Rebindable) continue;
                if (_current[j] == key) { swapped = j; break; }
            }
            _current[i] = key;
            if (swapped >= 0) _current[swapped] = old;
            return swapped;
        }

        // ---- persistence ---------------------------------------------------

        static void EnsureLoaded() { if (!_loaded) Load(); }

        static void Load()
        {
            // Reset, then overlay: an action absent from the blob keeps its default,
            // which is exactly what makes the stored form a diff.
            for (int i = 0; i < Defs.Length; i++) _current[i] = Defs[i].Default;
            _loaded = true;

            string blob = Prefs.GetString(PrefKey, "");
            if (string.IsNullOrEmpty(blob)) return;

            string[] pairs = blob.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int p = 0; p < pairs.Length; p++)
            {
                int eq = pairs[p].IndexOf('=');
                if (eq <= 0) continue;

                int idx = IndexOf(pairs[p].Substring(0, eq).Trim());
                if (idx < 0 || !Defs[idx].Rebindable) continue; // skip, never halt

                Key key = ParseKeyName(pairs[p].Substring(eq + 1).Trim());

                // Re-validate on load: ParseKeyName rejects bad tokens, not bad
                // bindings, and the pref can be edited by hand.
                if (CheckKey(key, false, false) != BindRefusal.None) continue;

                Apply(idx, Normalise(key));
            }
        }

        static void Write()
        {
            // An all-default map deletes the pref rather than storing "".
            if (Serialize().Length == 0) Prefs.DeleteKey(PrefKey);
            else Prefs.SetString(PrefKey, Serialize());
        }

        /// <summary>One subscriber's exception must not skip the rest.</summary>
        static void Raise(string id)
        {
            Action<string> a = Changed;
            if (a == null) return;
            Delegate[] subs = a.GetInvocationList();
            for (int i = 0; i < subs.Length; i++)
            {
                try { ((Action<string>)subs[i])(id); }
                catch (Exception e)
                {
                    Debug.LogError("[Solrivio] KeyBindings: a Changed subscriber threw on "
                        + (id == null ? "reset" : id) + ": " + e);
                }
            }
        }
    }
}
