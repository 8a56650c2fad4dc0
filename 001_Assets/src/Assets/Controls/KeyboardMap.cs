using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// Draws a keyboard and the mouse buttons. Bound keys are shown, and the keys of the focused control
    /// are lit. Bindings that have no place on the board are drawn in a tray.
    ///
    /// It shows where keys are. It does not own bindings (<see cref="KeyBindings"/> does).
    ///
    /// Every part is a <see cref="BlockPlate"/>, shaded between a bound and a lit swatch.
    /// </summary>
    public sealed class KeyboardMap : MonoBehaviour
    {
        /// <summary>Name prefix given to each rendered board key.</summary>
        public const string KeyPrefix = "Key ";

        /// <summary>Name prefix given to a binding drawn in the tray.</summary>
        public const string TrayPrefix = "Tray ";

        /// <summary>Name prefix given to each rendered mouse button.</summary>
        public const string MousePrefix = "Mouse ";

        /// <summary>Name of the glyph child under a cap.</summary>
        public const string LabelName = "Label";

        /// <summary>Name of the outline child under a cap.</summary>
        public const string RingName = "Ring";

        // The lit control, shared by every map. Hover and selection are kept apart, so releasing one
        // falls back to the other.
        private static bool _subscribed;
        private static string _focused;
        private static string _hovered;
        private static string _selected;

        [NonSerialized] private RectTransform _rect;
        [NonSerialized] private readonly List<Cap> _board = new List<Cap>(48);
        [NonSerialized] private readonly List<Cap> _tray = new List<Cap>(8);
        [NonSerialized] private readonly Cap[] _mouse = new Cap[4];
        [NonSerialized] private readonly List<Key> _scratchKeys = new List<Key>(8);

        // One list per catalog row, held here so a changed binding rebuilds them without fresh collections.
        [NonSerialized] private List<Cap>[] _rowCaps;
        [NonSerialized] private KeyboardMapMouse[] _rowMouse;

        // The row last shown, so repeated Show calls against one row do nothing.
        [NonSerialized] private string _shown;

        // Tick clock, in seconds on Time.unscaledTime.
        [NonSerialized] private float _now;

        // Whether any cap is between shades, so an idle keyboard is never repainted.
        [NonSerialized] private bool _moving;

        // Per-rebuild scratch, held here rather than reallocated: keys bound outside the board, the keys
        // the tray placed, their labels, and where each was placed this time.
        [NonSerialized] private readonly List<Key> _trayKeys = new List<Key>(8);
        [NonSerialized] private readonly List<Key> _trayPlaced = new List<Key>(8);
        [NonSerialized] private readonly List<string> _trayLabels = new List<string>(8);
        [NonSerialized] private readonly List<Rect> _trayFaces = new List<Rect>(8);
        [NonSerialized] private int _trayDropped;

        /// <summary>
        /// Every live map. A static list rather than a FindObjectsByType call, so moving the cursor does
        /// not walk the scene.
        /// </summary>
        private static readonly List<KeyboardMap> Live = new List<KeyboardMap>(2);

        /// <summary>The lit control, or null when none.</summary>
        public static string Focused => _focused;

        /// <summary>The selected control, or null when none.</summary>
        public static string Selected => _selected;

        /// <summary>Moves the cursor highlight to a catalogue entry; null turns the highlight off.</summary>
        public static void Focus(string controlId)
        {
            if (controlId == null)
                _selected = null;
            _hovered = controlId;
            Light(controlId);
        }

        /// <summary>Releases the cursor highlight if it is <paramref name="controlId"/>.</summary>
        public static void Unfocus(string controlId)
        {
            if (controlId == null)
                return;
            if (_hovered == controlId)
                _hovered = null;
            if (_focused == controlId)
                Light(_selected);
        }

        /// <summary>Selects a control for keyboard bind capture. Null is ignored.</summary>
        public static void Select(string controlId)
        {
            if (controlId == null)
                return;
            _selected = controlId;
            Light(controlId);
        }

        /// <summary>Releases selection if it is <paramref name="controlId"/>.</summary>
        public static void Deselect(string controlId)
        {
            if (controlId == null)
                return;
            if (_selected == controlId)
                _selected = null;
            if (_focused == controlId)
                Light(_hovered);
        }

        private static void Light(string controlId)
        {
            _focused = controlId;
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                KeyboardMap map = Live[i];
                if (map == null)
                {
                    Live.RemoveAt(i);
                    continue;
                }

                map.Show(controlId);
            }
        }

        /// <summary>How many maps are live. Diagnostics and tests only.</summary>
        public static int LiveCount => Live.Count;

        /// <summary>
        /// Builds a keyboard map under <paramref name="parent"/>: it builds everything a map needs to
        /// render, subscribes to binding changes, reads <see cref="KeyBindings"/> and lights the control
        /// that is focused at the time.
        /// </summary>
        public static KeyboardMap Create(RectTransform parent)
        {
            var go = new GameObject("Keyboard Map", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            if (parent != null)
                rt.SetParent(parent, worldPositionStays: false);
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(440f, 220f);

            var map = go.AddComponent<KeyboardMap>();
            map._rect = rt;
            map._now = Time.unscaledTime;
            map.Build();
            Register(map);
            map.Refresh();
            return map;
        }

        private void Build()
        {
            var board = KeyboardMapLook.Board;
            for (int i = 0; i < board.Length; i++)
            {
                var cap = MakeCap(KeyPrefix + board[i].Key.ToString(), KeyboardMapLook.FaceOf(board[i]), labelled: true);
                cap.Key = board[i].Key;
                cap.Ring = MakeRing(cap.Rect);
                _board.Add(cap);
            }

            _mouse[0] = MakeMouse(KeyboardMapMouse.Left, nameof(KeyboardMapMouse.Left));
            _mouse[1] = MakeMouse(KeyboardMapMouse.Right, nameof(KeyboardMapMouse.Right));
            _mouse[2] = MakeMouse(KeyboardMapMouse.Wheel, nameof(KeyboardMapMouse.Wheel));
            _mouse[3] = MakeMouse(KeyboardMapMouse.None, "Body");

            int rows = ControlsCatalog.All.Length;
            _rowCaps = new List<Cap>[rows];
            _rowMouse = new KeyboardMapMouse[rows];
            for (int i = 0; i < rows; i++)
                _rowCaps[i] = new List<Cap>(4);
        }

        private Cap MakeMouse(KeyboardMapMouse part, string name)
        {
            string end = part == KeyboardMapMouse.Left ? "L"
                : part == KeyboardMapMouse.Right ? "R"
                : null;
            var cap = MakeCap(MousePrefix + name, KeyboardMapLook.MousePart(part), labelled: end != null);
            cap.Fixed = end;
            cap.Mouse = part;
            cap.Bound = true;
            cap.Plate.Set(KeyboardMapLook.Bound, KeyboardMapLook.Depth, KeyboardMapLook.Lip);
            return cap;
        }

        private Cap MakeCap(string name, Rect face, bool labelled)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(_rect, worldPositionStays: false);
            Place(rt, face);

            var cap = new Cap { Rect = rt, Plate = go.AddComponent<BlockPlate>() };
            cap.Plate.raycastTarget = false;
            if (labelled)
                cap.Label = MakeLabel(rt);
            return cap;
        }

        /// <summary>
        /// The outline an unbound key is drawn with instead of a shaded plate. Built hidden;
        /// <see cref="Paint"/> shows it while the key is unbound.
        /// </summary>
        private static Image MakeRing(RectTransform parent)
        {
            var go = new GameObject(RingName, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, worldPositionStays: false);
            rt.SetAsFirstSibling();
            MenuUi.Stretch(rt);

            var img = go.AddComponent<Image>();
            UiSprites.Apply(img, UiSprites.RoundedOutline(0f, KeyboardMapLook.UnboundOutline));
            img.color = KeyboardMapLook.UnboundRing;
            img.raycastTarget = false;
            go.SetActive(false);
            return img;
        }

        private static void Place(RectTransform rt, Rect face)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(face.x, -face.y);
            rt.sizeDelta = new Vector2(face.width, face.height);
        }

        /// <summary>
        /// A stretched TMP label for a cap's glyph, hidden until it is given text.
        /// </summary>
        private static TextMeshProUGUI MakeLabel(RectTransform parent)
        {
            var go = new GameObject(LabelName, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, worldPositionStays: false);
            MenuUi.Stretch(rt);

            var tmp = go.AddComponent<TextMeshProUGUI>();
            var font = UiTheme.BodyFont;
            if (font != null)
                tmp.font = font;
            tmp.fontSize = KeyboardMapLook.LabelSize;
            tmp.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            tmp.alignment = TextAlignmentOptions.CenterGeoAligned;
            tmp.color = KeyboardMapLook.LabelColour;
            tmp.characterSpacing = 0f;
            tmp.enableAutoSizing = false;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.margin = Vector4.zero;
            tmp.raycastTarget = false;
            tmp.text = "";
            tmp.enabled = false;
            return tmp;
        }

        /// <summary>
        /// Reads <see cref="KeyBindings"/> and repaints every cap: marks the board keys any binding uses,
        /// places a tray cap for each bound key off the board, and collects each row's caps and mouse
        /// buttons. Called at build and when a binding changes.
        /// </summary>
        public void Refresh()
        {
            if (_rect == null)
                return;

            for (int i = 0; i < _board.Count; i++)
                _board[i].Bound = false;
            _trayKeys.Clear();

            var all = ControlsCatalog.All;
            for (int i = 0; i < all.Length; i++)
            {
                _rowMouse[i] = KeyboardMapKeys.Resolve(all[i].Id, _scratchKeys);
                for (int k = 0; k < _scratchKeys.Count; k++)
                {
                    Key key = _scratchKeys[k];
                    int board = KeyboardMapLook.BoardIndexOf(key);
                    if (board >= 0)
                        _board[board].Bound = true;
                    else if (!_trayKeys.Contains(key))
                        _trayKeys.Add(key);
                }
            }

            // A fixed order, so a key sits in the same place whichever row filled the tray first.
            _trayKeys.Sort();
            RebuildTray();

            for (int i = 0; i < all.Length; i++)
            {
                var lit = _rowCaps[i];
                lit.Clear();
                KeyboardMapKeys.Resolve(all[i].Id, _scratchKeys);
                for (int k = 0; k < _scratchKeys.Count; k++)
                {
                    Cap cap = CapOf(_scratchKeys[k]);
                    if (cap != null)
                        lit.Add(cap);
                }

                for (int m = 0; m < 3; m++)
                {
                    if ((_rowMouse[i] & _mouse[m].Mouse) != KeyboardMapMouse.None)
                        lit.Add(_mouse[m]);
                }
            }

            for (int i = 0; i < _board.Count; i++)
                Paint(_board[i]);
            for (int i = 0; i < _tray.Count; i++)
                Paint(_tray[i]);
            for (int i = 0; i < _mouse.Length; i++)
                Paint(_mouse[i]);

            // Clears the shown row, so the next Show pass reaches every cap.
            _shown = null;
            Show(_focused);
        }

        /// <summary>
        /// Sizes and places the tray from this time's out-of-board bindings. Existing caps are reused;
        /// surplus ones are destroyed.
        /// </summary>
        private void RebuildTray()
        {
            _trayLabels.Clear();
            for (int i = 0; i < _trayKeys.Count; i++)
                _trayLabels.Add(KeyBindings.LabelFor(_trayKeys[i]));

            int placed = KeyboardMapLook.LayTray(_trayKeys, _trayLabels, _trayFaces);
            _trayDropped = _trayKeys.Count - placed;

            _trayPlaced.Clear();
            int kept = 0;
            for (int i = 0; i < _trayFaces.Count; i++)
            {
                if (_trayFaces[i].width <= 0f)
                    continue;
                _trayPlaced.Add(_trayKeys[i]);
                _trayFaces[kept++] = _trayFaces[i];
            }

            while (_tray.Count > placed)
            {
                Cap surplus = _tray[_tray.Count - 1];
                _tray.RemoveAt(_tray.Count - 1);
                if (surplus.Rect != null)
                    DestroySafe(surplus.Rect.gameObject);
            }

            for (int i = 0; i < placed; i++)
            {
                Cap cap;
                if (i < _tray.Count)
                {
                    cap = _tray[i];
                    Place(cap.Rect, _trayFaces[i]);
                }
                else
                {
                    cap = MakeCap(TrayPrefix, _trayFaces[i], labelled: true);
                    cap.Tray = true;
                    _tray.Add(cap);
                }
                cap.Key = _trayPlaced[i];
                cap.Rect.gameObject.name = TrayPrefix + _trayPlaced[i];
                cap.Bound = true;
                cap.Target = false;
                cap.Amount = cap.From = cap.To = 0f;
            }
        }

        /// <summary>
        /// Settles a cap at its state: the glyph and its colour for bound or unbound, the outline, then
        /// the plate's shade.
        /// </summary>
        private static void Paint(Cap c)
        {
            if (c.Label != null)
            {
                string text = c.Fixed ?? KeyBindings.LabelFor(c.Key);
                if (c.Label.text != text)
                    c.Label.text = text;
                c.Label.enabled = text.Length > 0;

                Color colour = c.Bound ? KeyboardMapLook.LabelColour : KeyboardMapLook.UnboundLabelColour;
                if (c.Label.color != colour)
                    c.Label.color = colour;
            }

            if (c.Ring != null && c.Ring.gameObject.activeSelf == c.Bound)
                c.Ring.gameObject.SetActive(!c.Bound);

            if (!c.Bound)
            {
                c.Amount = c.From = c.To = 0f;
                c.Plate.Set(KeyboardMapLook.Unbound, 0f, 0f);
                return;
            }

            var shade = KeyboardMapLook.Blend(KeyboardMapLook.Bound, KeyboardMapLook.Lit, c.Amount);
            c.Plate.Set(shade, KeyboardMapLook.Depth, KeyboardMapLook.Lip);
        }

        private Cap CapOf(Key key)
        {
            int board = KeyboardMapLook.BoardIndexOf(key);
            if (board >= 0)
                return _board[board];
            for (int i = 0; i < _tray.Count; i++)
            {
                if (_tray[i].Key == key)
                    return _tray[i];
            }
            return null;
        }

        /// <summary>
        /// Aims every cap at the row of <paramref name="controlId"/>: its bound caps toward lit, all
        /// others toward dark. Does nothing when that row is already shown.
        /// </summary>
        private void Show(string controlId)
        {
            if (_rect == null)
                return;
            if (controlId == _shown)
                return;
            _shown = controlId;

            List<Cap> lit = null;
            var all = ControlsCatalog.All;
            if (controlId != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i].Id == controlId)
                    {
                        lit = _rowCaps[i];
                        break;
                    }
                }
            }

            for (int i = 0; i < _board.Count; i++)
                Aim(_board[i], lit);
            for (int i = 0; i < _tray.Count; i++)
                Aim(_tray[i], lit);
            for (int i = 0; i < 3; i++)
                Aim(_mouse[i], lit);

            if (UiMotion.Instant)
                Settle();
        }

        private void Aim(Cap c, List<Cap> lit)
        {
            bool target = lit != null && lit.Contains(c) && c.Bound;
            if (target == c.Target)
                return;
            c.Target = target;
            c.From = c.Amount;
            c.To = target ? 1f : 0f;
            c.Start = _now;
            _moving = true;
        }

        /// <summary>Moves every cap that is between shades toward its target, at time <paramref name="now"/>.</summary>
        public void Tick(float now)
        {
            _now = now;
            if (!_moving)
                return;

            bool moving = false;
            float seconds = UiMotion.Seconds(UiMotion.Lift);
            for (int i = 0; i < _board.Count; i++)
                moving |= Step(_board[i], seconds);
            for (int i = 0; i < _tray.Count; i++)
                moving |= Step(_tray[i], seconds);
            for (int i = 0; i < 3; i++)
                moving |= Step(_mouse[i], seconds);
            _moving = moving;
        }

        private bool Step(Cap c, float seconds)
        {
            if (c.Amount == c.To)
                return false;
            float t = seconds <= 0f ? 1f : UiMotion.Progress(UiMotion.Lift, _now - c.Start);
            c.Amount = t >= 1f ? c.To : c.From + (c.To - c.From) * t;
            if (c.Bound)
                c.Plate.Swatch = KeyboardMapLook.Blend(KeyboardMapLook.Bound, KeyboardMapLook.Lit, c.Amount);
            return c.Amount != c.To;
        }

        /// <summary>Ends every motion at once, leaving each cap at its target shade.</summary>
        public void Settle()
        {
            for (int i = 0; i < _board.Count; i++)
                Finish(_board[i]);
            for (int i = 0; i < _tray.Count; i++)
                Finish(_tray[i]);
            for (int i = 0; i < 3; i++)
                Finish(_mouse[i]);
            _moving = false;
        }

        private static void Finish(Cap c)
        {
            c.Amount = c.To;
            if (c.Bound)
                c.Plate.Swatch = KeyboardMapLook.Blend(KeyboardMapLook.Bound, KeyboardMapLook.Lit, c.Amount);
        }

        private void Update()
        {
            Tick(Time.unscaledTime);
        }

        /// <summary>The map's root transform.</summary>
        public RectTransform Rect => _rect;

        /// <summary>The control whose row is shown, or null when none is. Diagnostics only.</summary>
        public string Shown => _shown;

        /// <summary>How many keys are placed in the tray.</summary>
        public int TrayCount => _tray.Count;

        /// <summary>
        /// Bound keys off the board that the tray had no room for. They still bind; they are just not drawn.
        /// </summary>
        public int TrayDropped => _trayDropped;

        /// <summary>Whether <paramref name="key"/> has a cap, on the board or in the tray. For tests.</summary>
        public bool Shows(Key key) => CapOf(key) != null;

        /// <summary>
        /// Whether <paramref name="key"/> is a tray cap rather than a board cap. <see cref="Shows"/> does
        /// not tell them apart.
        /// </summary>
        public bool InTray(Key key)
        {
            Cap cap = CapOf(key);
            return cap != null && cap.Tray;
        }

        /// <summary>Whether <paramref name="key"/>'s cap carries a binding. For tests.</summary>
        public bool IsBound(Key key)
        {
            Cap cap = CapOf(key);
            return cap != null && cap.Bound;
        }

        /// <summary>
        /// The text on <paramref name="key"/>'s cap, or "" when it has none or is unbound. For tests.
        /// </summary>
        public string LabelOf(Key key)
        {
            Cap cap = CapOf(key);
            if (cap == null || !cap.Bound || cap.Label == null || !cap.Label.enabled)
                return "";
            return cap.Label.text;
        }

        /// <summary>
        /// The text drawn on <paramref name="key"/>'s cap, bound or not, or "" when none is drawn.
        /// </summary>
        public string DrawnTextOf(Key key)
        {
            Cap cap = CapOf(key);
            if (cap == null || cap.Label == null || !cap.Label.enabled)
                return "";
            return cap.Label.text;
        }

        /// <summary>
        /// The outline under <paramref name="key"/>, or null when it has none. For tests: it is active
        /// only while the key is unbound.
        /// </summary>
        public Image RingOf(Key key)
        {
            Cap cap = CapOf(key);
            return cap == null ? null : cap.Ring;
        }

        /// <summary>
        /// The text on <paramref name="part"/>'s glyph, "" for none, which is true of
        /// <see cref="KeyboardMapMouse.None"/> and of any <see cref="KeyboardMapMouse"/> this map lacks.
        /// For tests.
        /// </summary>
        public string LabelOf(KeyboardMapMouse part)
        {
            Cap cap = MouseCap(part);
            if (cap == null || cap.Label == null || !cap.Label.enabled)
                return "";
            return cap.Label.text;
        }

        /// <summary>
        /// The glyph on <paramref name="key"/>'s cap, or null when it has none. For tests.
        /// </summary>
        public TextMeshProUGUI LabelTextOf(Key key)
        {
            Cap cap = CapOf(key);
            return cap == null ? null : cap.Label;
        }

        /// <summary>
        /// The plate <paramref name="key"/>'s cap is drawn with, or null when it has none. For tests.
        /// </summary>
        public BlockPlate PlateOf(Key key)
        {
            Cap cap = CapOf(key);
            return cap == null ? null : cap.Plate;
        }

        /// <summary>The plate drawn as <paramref name="part"/>, or null when this map has none. For tests.</summary>
        public BlockPlate PlateOf(KeyboardMapMouse part)
        {
            Cap cap = MouseCap(part);
            return cap == null ? null : cap.Plate;
        }

        /// <summary>
        /// Whether <paramref name="key"/>'s cap is currently lit as part of the focused panel.
        /// For tests.
        /// </summary>
        public bool IsLit(Key key)
        {
            Cap cap = CapOf(key);
            return cap != null && cap.Target;
        }

        /// <summary>
        /// Whether <paramref name="button"/> is lit as part of the focused panel. For tests.
        /// </summary>
        public bool IsLit(KeyboardMapMouse button)
        {
            Cap cap = MouseCap(button);
            return cap != null && cap.Mouse != KeyboardMapMouse.None && cap.Target;
        }

        /// <summary>
        /// Where <paramref name="key"/> is between its two shades, 0 to 1: 0 is "not lit" and 1 is
        /// "lit". Unlike <see cref="IsLit"/>, which turns true as soon as a fade starts, this follows
        /// the fade. 0 when <paramref name="key"/> has no cap. For tests.
        /// </summary>
        public float LitAmount(Key key)
        {
            Cap cap = CapOf(key);
            return cap == null ? 0f : cap.Amount;
        }

        /// <summary>
        /// How many caps are lit across the board and the tray, including mouse buttons. For tests.
        /// </summary>
        public int LitCount
        {
            get
            {
                int lit = 0;
                for (int i = 0; i < _board.Count; i++)
                    if (_board[i].Target)
                        lit++;
                for (int i = 0; i < _tray.Count; i++)
                    if (_tray[i].Target)
                        lit++;
                for (int i = 0; i < 3; i++)
                    if (_mouse[i].Target)
                        lit++;
                return lit;
            }
        }

        /// <summary>The plates this map draws. For tests: lets one check every part, not just one.</summary>
        public void Plates(List<BlockPlate> into)
        {
            into.Clear();
            for (int i = 0; i < _board.Count; i++)
                into.Add(_board[i].Plate);
            for (int i = 0; i < _tray.Count; i++)
                into.Add(_tray[i].Plate);
            for (int i = 0; i < _mouse.Length; i++)
                into.Add(_mouse[i].Plate);
        }

        private Cap MouseCap(KeyboardMapMouse part)
        {
            switch (part)
            {
                case KeyboardMapMouse.Left:
                    return _mouse[0];
                case KeyboardMapMouse.Right:
                    return _mouse[1];
                case KeyboardMapMouse.Wheel:
                    return _mouse[2];
                case KeyboardMapMouse.None:
                    return _mouse[3];
                default:
                    return null;
            }
        }

        private static void Register(KeyboardMap map)
        {
            if (!_subscribed)
            {
                KeyBindings.Changed += OnBindingsChanged;
                _subscribed = true;
            }
            Live.Add(map);
        }

        private static void OnBindingsChanged(string id)
        {
            // Every live map, not just the shown one.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                KeyboardMap map = Live[i];
                if (map == null)
                {
                    Live.RemoveAt(i);
                    continue;
                }
                map.Refresh();
            }
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        private static void DestroySafe(GameObject go)
        {
            if (Application.isPlaying)
                Destroy(go);
            else
                DestroyImmediate(go);
        }

        /// <summary>
        /// One key's part in the map: its plate, its optional glyph and outline, and where it is in its
        /// fade between the bound and lit shades.
        /// </summary>
        private sealed class Cap
        {
            public RectTransform Rect;
            public BlockPlate Plate;
            public TextMeshProUGUI Label;
            public Image Ring;
            public string Fixed;
            public Key Key;
            public KeyboardMapMouse Mouse;
            public bool Tray;
            public bool Bound;
            public bool Target;
            public float From;
            public float To;
            public float Start;
            public float Amount;
        }
    }
}
