using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// One corner of the Settings body that shows what a setting does. The arts are a
    /// crosshair, a reticle, an FOV frame, a sensitivity strip (hip or aimed), the quality
    /// preset frame and a keyboard with the row's keys lit. At most one is visible at a time,
    /// and swapping between them crossfades.
    ///
    /// The slot glides its top to sit under the help text while a row is focused and back to
    /// its resting top otherwise. When no art is shown, the tab's jump list takes the slot's
    /// place and glides between the slot and the body's foot.
    /// </summary>
    public sealed class SettingsPreview : MonoBehaviour
    {
        /// <summary>The crossfade between two panes.</summary>
        public static readonly UiRecipe CrossFade = new UiRecipe("PreviewCrossFade")
        { Seconds = 0.12f, Ease = UiEase.OutCubic, Fades = true, Exit = false };

        /// <summary>The slot or a jump list gliding to a new top.</summary>
        public static readonly UiRecipe Glide = new UiRecipe("PreviewGlide")
        { Seconds = 0.12f, Ease = UiEase.OutCubic, Fades = false, Exit = false };

        private const float KeyboardFrameHeight = 248f;

        /// <summary>The art on screen, or none while the jump list stands in for it.</summary>
        public SettingsPreviewKind Shown { get; private set; }
        /// <summary>Whether an art is on screen.</summary>
        public bool Covers { get { return Shown != SettingsPreviewKind.None; } }
        /// <summary>Whether any crossfade has not landed yet.</summary>
        public bool Fading
        {
            get
            {
                for (int i = 0; i < _fades.Count; i++)
                {
                    if (_fades[i].Moving) { return true; }
                }
                return false;
            }
        }
        /// <summary>Whether a move on the view is still running (the slot or the jump list).</summary>
        public bool Gliding { get { return _slotGliding || _listGliding; } }
        /// <summary>Whether the current tab's list was scrolled, as last reported.</summary>
        public bool ListScrolled { get { return _listScrolled; } }

        // The panes the arts are made of. Filled on first use so a tab that never shows one pays
        // nothing for it.
        /// <summary>Crosshair, shown on General.</summary>
        public CrosshairArt Crosshair { get; private set; }
        /// <summary>The reticle art.</summary>
        public ReticleArt Reticle { get; private set; }
        /// <summary>The FOV frame.</summary>
        public FovArt Fov { get; private set; }
        /// <summary>The sensitivity strip, shared by the hip and aimed rows.</summary>
        public SensitivityArt Sensitivity { get; private set; }
        /// <summary>The quality preset frame, shown on Video.</summary>
        public PresetArt Preset { get; private set; }
        /// <summary>The frame around the keyboard, with its one note.</summary>
        public PreviewPane KeyboardPane { get; private set; }
        /// <summary>The keyboard itself, shown on Controls.</summary>
        public KeyboardMap Keyboard { get; private set; }

        /// <summary>The tallest pane any art builds, for screens that reserve room for it.</summary>
        public static float TallestPane { get { return Mathf.Max(PreviewLook.PaneHeight(KeyboardFrameHeight), PreviewLook.PaneHeight(PreviewLook.PresetFrameHeight)); } }

        /// <summary>The slot the panes are built in.</summary>
        public RectTransform Slot { get { return _slot; } }
        /// <summary>The slot's height at its resting top.</summary>
        public float SlotHeight { get { return _slotHeight; } }
        /// <summary>Where the slot's top is right now.</summary>
        public float SlotTop { get { return _slotTop; } }
        /// <summary>Where the slot's top is headed.</summary>
        public float SlotTarget { get { return _slotTo; } }

        /// <summary>The art a setting key shows, or none.</summary>
        public static SettingsPreviewKind KindFor(string key)
        {
            if (key == null) { return SettingsPreviewKind.None; }
            if (key == "solrivio.fov") { return SettingsPreviewKind.Fov; }
            if (key == "solrivio.sens") { return SettingsPreviewKind.Sensitivity; }
            if (key == "solrivio.adsmult" || key == "solrivio.ads.match") { return SettingsPreviewKind.AdsSensitivity; }
            if (key == "solrivio.crosshair.style" || key == "solrivio.crosshair.colour" || key == "solrivio.ui.crosshairSize")
            {
                return SettingsPreviewKind.Crosshair;
            }
            if (key == "solrivio.reticle.v1") { return SettingsPreviewKind.Reticle; }
            if (key == "solrivio.quality") { return SettingsPreviewKind.Preset; }
            return SettingsPreviewKind.None;
        }

        /// <summary>The art a tab shows when nothing on it is pointed at.</summary>
        public static SettingsPreviewKind HeroFor(SettingsTab tab, SettingPlatforms platform)
        {
            switch (tab)
            {
                case SettingsTab.General:
                    return SettingsPreviewKind.Crosshair;
                case SettingsTab.Controls:
                    return SettingsPreviewKind.Keyboard;
                case SettingsTab.Video:
                    SettingDef quality = SettingsCatalog.Find("solrivio.quality");
                    if (quality == null || !quality.AvailableOn(platform)) { return SettingsPreviewKind.None; }
                    return SettingsPreviewKind.Preset;
                default:
                    return SettingsPreviewKind.None;
            }
        }

        /// <summary>
        /// The tab's resting art, given way to the jump list once the list is scrolled. The
        /// keyboard always stays.
        /// </summary>
        public static SettingsPreviewKind RestingFor(SettingsTab tab, SettingPlatforms platform, bool listScrolled, bool hasJumpList)
        {
            SettingsPreviewKind hero = HeroFor(tab, platform);
            if (hero == SettingsPreviewKind.None || hero == SettingsPreviewKind.Keyboard) { return hero; }
            if (!(listScrolled && hasJumpList)) { return hero; }
            return SettingsPreviewKind.None;
        }

        /// <summary>The art to show for the focused row's key, or the tab's resting art.</summary>
        public static SettingsPreviewKind ShownFor(string key, bool rowFocused, SettingsTab tab, SettingPlatforms platform, bool listScrolled, bool hasJumpList)
        {
            SettingsPreviewKind kind = rowFocused ? KindFor(key) : SettingsPreviewKind.None;
            if (kind == SettingsPreviewKind.Preset && HeroFor(SettingsTab.Video, platform) == SettingsPreviewKind.None)
            {
                kind = SettingsPreviewKind.None;
            }
            if (kind != SettingsPreviewKind.None) { return kind; }
            SettingsPreviewKind resting = RestingFor(tab, platform, listScrolled, hasJumpList);
            if (rowFocused && resting != SettingsPreviewKind.Keyboard) { return SettingsPreviewKind.None; }
            return resting;
        }

        /// <summary>The slot's top: its resting top, or just under the help text when that reaches higher.</summary>
        public static float AnchoredTop(float staticTop, bool rowFocused, float bodyTextBottom)
        {
            if (!rowFocused || bodyTextBottom <= 0f) { return staticTop; }
            return Mathf.Min(staticTop, Mathf.Ceil(bodyTextBottom + 16f));
        }

        /// <summary>Asks the pane for one art, building it on first use.</summary>
        public RectTransform PaneFor(SettingsPreviewKind kind)
        {
            int at = (int)kind;
            if (kind == SettingsPreviewKind.None || at < 0 || at >= _panes.Length) { return null; }
            if (_panes[at] != null) { return _panes[at]; }
            RectTransform root = null;
            switch (kind)
            {
                case SettingsPreviewKind.Crosshair:
                    Crosshair = CrosshairArt.Build(_ui, _slot);
                    root = Crosshair.Pane.Root;
                    break;
                case SettingsPreviewKind.Reticle:
                    Reticle = ReticleArt.Build(_ui, _slot);
                    root = Reticle.Pane.Root;
                    break;
                case SettingsPreviewKind.Fov:
                    Fov = FovArt.Build(_ui, _slot);
                    root = Fov.Pane.Root;
                    break;
                case SettingsPreviewKind.Sensitivity:
                case SettingsPreviewKind.AdsSensitivity:
                    if (Sensitivity == null) { Sensitivity = SensitivityArt.Build(_ui, _slot); }
                    root = Sensitivity.Pane.Root;
                    _panes[(int)SettingsPreviewKind.Sensitivity] = root;
                    _panes[(int)SettingsPreviewKind.AdsSensitivity] = root;
                    break;
                case SettingsPreviewKind.Preset:
                    Preset = PresetArt.Build(_ui, _slot, PreviewLook.PresetFrameHeightFor(_slotHeight));
                    root = Preset.Pane.Root;
                    break;
                case SettingsPreviewKind.Keyboard:
                    KeyboardPane = PreviewArt.MakePane(_ui, _slot, "Keyboard", KeyboardFrameHeight, "POINT AT A ROW TO LIGHT ITS KEYS");
                    Keyboard = KeyboardMap.Create(KeyboardPane.Frame);
                    Keyboard.Rect.anchoredPosition = new Vector2(0f, -Mathf.Floor(14f));
                    root = KeyboardPane.Root;
                    break;
            }
            if (root == null) { return null; }
            Fit(root, root.rect.height > 0f ? root.rect.height : root.sizeDelta.y);
            root.gameObject.SetActive(false);
            _panes[at] = root;
            FadeOf(root);
            return root;
        }

        private void Fit(RectTransform root, float paneHeight)
        {
            float fit = FitScale(paneHeight, _slotHeight);
            root.localScale = new Vector3(fit, fit, 1f);
        }

        /// <summary>
        /// The scale that fits a pane into the slot: 1 unless the pane is taller than the slot,
        /// then the ratio of the two.
        /// </summary>
        public static float FitScale(float paneHeight, float slotHeight)
        {
            if (paneHeight <= 0f || slotHeight <= 0f || paneHeight <= slotHeight + 0.5f) { return 1f; }
            return slotHeight / paneHeight;
        }

        // ---- Panes ------------------------------------------------------------

        [NonSerialized] private MenuUi _ui;
        [NonSerialized] private SettingsScreen _screen;
        [NonSerialized] private RectTransform _slot;
        [NonSerialized] private readonly RectTransform[] _panes = new RectTransform[8];
        [NonSerialized] private float _slotHeight;
        [NonSerialized] private float _staticTop;
        [NonSerialized] private float _slotBottom;

        // Where the slot is and where it is going.
        [NonSerialized] private float _slotTop;
        [NonSerialized] private float _slotTo;
        [NonSerialized] private float _slotFrom;
        [NonSerialized] private float _slotStart;
        [NonSerialized] private bool _slotGliding;

        // The jump list standing in for the art, and its glide.
        [NonSerialized] private RectTransform _list;
        [NonSerialized] private float _listFrom;
        [NonSerialized] private float _listTo;
        [NonSerialized] private float _listStart;
        [NonSerialized] private bool _listGliding;
        // Where the list goes: true settles it on the body's foot, false on the slot's top.
        [NonSerialized] private bool _listToFoot;

        // The help text's last measured bottom, and what it was measured for.
        [NonSerialized] private SettingDef _measuredDef;
        [NonSerialized] private bool _measured;
        [NonSerialized] private SettingsTab _measuredTab;
        [NonSerialized] private bool _measuredEnabled;
        [NonSerialized] private float _measuredWidth;
        [NonSerialized] private float _measuredBottom;

        [NonSerialized] private bool _rowFocused;
        [NonSerialized] private bool _listScrolled;
        [NonSerialized] private bool _started;
        // The tab the block showed last, for judging whether an arrival snaps.
        [NonSerialized] private SettingsTab _tab;
        [NonSerialized] private RectTransform _visible;
        [NonSerialized] private SettingDef _def;

        /// <summary>
        /// When the shown art's resting glow began: reset every time the art changes.
        /// </summary>
        [NonSerialized] private float _breatheFrom;

        [NonSerialized] private readonly List<Fade> _fades = new List<Fade>(12);

        /// <summary>
        /// The time everything here reads, overridable so the motion can be tested at chosen
        /// moments without playing them out.
        /// </summary>
        public static Func<float> ClockForTests;
        /// <summary>Now.</summary>
        public static float Now { get { return ClockForTests != null ? ClockForTests() : Time.unscaledTime; } }

        /// <summary>Builds the preview into a slot of the settings body.</summary>
        public static SettingsPreview Create(MenuUi ui, SettingsScreen screen, RectTransform body, float top, float height)
        {
            RectTransform slot = ui.MakeGroup(body, "Settings Preview");
            MenuUi.Row(slot, top, height, 0f);

            SettingsPreview p = slot.gameObject.AddComponent<SettingsPreview>();
            p._ui = ui;
            p._screen = screen;
            p._slot = slot;
            p._slotHeight = height;
            p._staticTop = top;
            p._slotTop = top;
            p._slotTo = top;
            p._slotBottom = top + height;
            return p;
        }

        private void Update() { Tick(Now); }

        /// <summary>One frame's work. Separate from Update so the motion can be tested at chosen moments.</summary>
        public void Tick(float now)
        {
            for (int i = 0; i < _fades.Count; i++)
            {
                Fade f = _fades[i];
                if (!f.Moving || f.Rect == null) { continue; }
                float elapsed = now - f.Start;
                if (UiMotion.Done(CrossFade, elapsed) || UiMotion.Instant)
                {
                    f.Moving = false;
                    f.Group.alpha = f.To;
                    if (f.To <= 0f && f.Rect.gameObject.activeSelf) { f.Rect.gameObject.SetActive(false); }
                    if (f.To <= 0f) { Settle(f.Rect); }
                }
                else
                {
                    f.Group.alpha = f.From + (f.To - f.From) * UiMotion.Progress(CrossFade, elapsed);
                }
            }

            if (_slotGliding)
            {
                float elapsed = now - _slotStart;
                if (UiMotion.Done(Glide, elapsed) || UiMotion.Instant)
                {
                    _slotGliding = false;
                    PlaceSlot(_slotTo);
                }
                else
                {
                    PlaceSlot(_slotFrom + (_slotTo - _slotFrom) * UiMotion.Progress(Glide, elapsed));
                }
            }

            if (_listGliding)
            {
                float elapsed = now - _listStart;
                if (_list == null)
                {
                    _listGliding = false;
                }
                else if (UiMotion.Done(Glide, elapsed) || UiMotion.Instant)
                {
                    _listGliding = false;
                    PutList(_list, _listTo, _listToFoot);
                }
                else
                {
                    MenuUi.Row(_list, _listFrom + (_listTo - _listFrom) * UiMotion.Progress(Glide, elapsed), _list.sizeDelta.y, 0f);
                }
            }

            if (Shown == SettingsPreviewKind.Crosshair) { HoldOrBreathe(now); }
            else if (Shown == SettingsPreviewKind.Fov && Fov != null) { Fov.Paint(Fov.Fov); }
        }

        // ---- Showing a row's art ----------------------------------------------

        /// <summary>Called when the help line changes to a def, or to none.</summary>
        public void OnHelpShown(SettingDef def)
        {
            if (_screen == null) { return; }

            SettingsTab tab = _screen.CurrentTab;
            bool arrived = !_started || tab != _tab;
            _started = true;
            _tab = tab;
            if (arrived) { _listScrolled = _screen.ListScrolled(tab); }
            _rowFocused = def != null;
            SettingsPreviewKind kind = ShownFor(def != null ? def.Key : null, _rowFocused, tab, _screen.Platform, _listScrolled, _screen.JumpList(tab) != null);
            bool still = arrived || UiMotion.Instant || UiMotion.Reduced;
            bool hintShown = _screen.HelpHint != null && _screen.HelpHint.gameObject.activeSelf;
            GlideSlotTo(AnchoredTop(_staticTop, !hintShown, HelpTextBottom(def)), still);
            if (KindFor(def != null ? def.Key : null) != kind) { def = null; }
            if (arrived) { SettleJumpLists(); }
            bool wasUp = ListUp(kind);
            Swap(def, kind, arrived);
            PlaceJumpList(wasUp, still);
        }

        /// <summary>The help text's bottom in the body, measured once per def, tab, state and width.</summary>
        private float HelpTextBottom(SettingDef def)
        {
            TextMeshProUGUI body = _screen != null ? _screen.HelpBody : null;
            if (body == null) { return 0f; }
            float width = body.rectTransform.rect.width;
            if (width <= 0f) { return 0f; }
            bool enabled = def == null || def.IsEnabled;
            if (_measured && def == _measuredDef && (def != null || _tab == _measuredTab)
                && enabled == _measuredEnabled && width == _measuredWidth)
            {
                return _measuredBottom;
            }
            float top = -body.rectTransform.anchoredPosition.y;
            float height = Mathf.Min(body.GetPreferredValues(body.text, width, 0f).y, body.rectTransform.rect.height);
            _measured = true;
            _measuredTab = _tab;
            _measuredDef = def;
            _measuredEnabled = enabled;
            _measuredWidth = width;
            _measuredBottom = top + height;
            return _measuredBottom;
        }

        private void GlideSlotTo(float to, bool still)
        {
            if (still)
            {
                _slotGliding = false;
                _slotTo = to;
                PlaceSlot(to);
                return;
            }
            if (Mathf.Approximately(to, _slotTo)) { return; }
            _slotTo = to;
            if (Mathf.Approximately(to, _slotTop))
            {
                _slotGliding = false;
                PlaceSlot(to);
                return;
            }
            _slotFrom = _slotTop;
            _slotStart = Now;
            _slotGliding = true;
        }

        private void PlaceSlot(float top)
        {
            if (Mathf.Approximately(top, _slotTop)) { return; }
            _slotTop = top;
            MenuUi.Row(_slot, top, _slotBottom - top, 0f);
        }

        // ---- The jump list ----------------------------------------------------

        /// <summary>Whether the tab's jump list would stand in for this kind and is already up.</summary>
        private bool ListUp(SettingsPreviewKind kind)
        {
            RectTransform list = kind == SettingsPreviewKind.None ? _screen.JumpList(_tab) : null;
            return list != null && list.gameObject.activeSelf;
        }

        private void PlaceJumpList(bool wasUp, bool still)
        {
            RectTransform next = Shown == SettingsPreviewKind.None ? _screen.JumpList(_tab) : null;
            RectTransform prior = _list;
            if (next != prior) { _listGliding = false; }
            _list = next;
            if (prior != null && prior != next && !prior.gameObject.activeSelf) { Settle(prior); }
            if (next == null) { return; }

            bool foot = !_rowFocused;
            float to = foot ? FootTopOf(next) : _slotTo;
            float from = TopOf(next);
            if (still || !wasUp || Mathf.Approximately(from, to))
            {
                _listGliding = false;
                PutList(next, to, foot);
                return;
            }
            if (_listGliding && _listToFoot == foot && Mathf.Approximately(to, _listTo)) { return; }
            _listFrom = from;
            _listTo = to;
            _listToFoot = foot;
            _listStart = Now;
            _listGliding = true;
            MenuUi.Row(next, from, next.sizeDelta.y, 0f);
        }

        private static void PutList(RectTransform list, float top, bool foot)
        {
            if (foot)
            {
                StandOnFoot(list);
                return;
            }
            MenuUi.Row(list, top, list.sizeDelta.y, 0f);
        }

        /// <summary>Anchors the list to its parent's bottom edge, keeping its height.</summary>
        private static void StandOnFoot(RectTransform list)
        {
            float height = list.sizeDelta.y;
            list.anchorMin = new Vector2(0f, 0f);
            list.anchorMax = new Vector2(1f, 0f);
            list.pivot = new Vector2(0.5f, 0f);
            list.offsetMin = Vector2.zero;
            list.offsetMax = new Vector2(0f, height);
        }

        /// <summary>The list's top, measured down from its parent's top, whichever edge it is anchored to.</summary>
        private static float TopOf(RectTransform list)
        {
            if (list.anchorMin.y > 0.5f) { return -list.anchoredPosition.y; }
            RectTransform parent = list.parent as RectTransform;
            return (parent != null ? parent.rect.height : 0f) - list.anchoredPosition.y - list.sizeDelta.y;
        }

        /// <summary>The list's top when it stands on its parent's foot.</summary>
        private static float FootTopOf(RectTransform list)
        {
            RectTransform parent = list.parent as RectTransform;
            return (parent != null ? parent.rect.height : 0f) - list.sizeDelta.y;
        }

        /// <summary>Whether rt is one of the screen's jump lists, including those of other tabs.</summary>
        private bool IsJumpList(RectTransform rt)
        {
            if (_screen == null || rt == null) { return false; }
            for (int i = 0; i < SettingsScreen.TabLabels.Length; i++)
            {
                if (_screen.JumpList((SettingsTab)i) == rt) { return true; }
            }
            return false;
        }

        /// <summary>Puts a jump list that is no longer in use back on its foot.</summary>
        private void Settle(RectTransform rt)
        {
            if (rt == null || rt == _list || rt.anchorMin.y <= 0.5f || !IsJumpList(rt)) { return; }
            StandOnFoot(rt);
        }

        private void SettleJumpLists()
        {
            _list = null;
            _listGliding = false;
            for (int i = 0; i < SettingsScreen.TabLabels.Length; i++)
            {
                RectTransform list = _screen.JumpList((SettingsTab)i);
                if (list != null && list.anchorMin.y > 0.5f) { StandOnFoot(list); }
            }
        }

        /// <summary>
        /// Called when the tab's list scrolls past or back over its top, so the resting art can
        /// give way to the jump list or come back. A def's own art is left as it is.
        /// </summary>
        public void OnListScrolled(bool scrolled)
        {
            if (scrolled == _listScrolled) { return; }
            _listScrolled = scrolled;
            if (_screen == null || !_started || _def != null || _screen.CurrentTab != _tab) { return; }
            SettingsPreviewKind kind = ShownFor(null, _rowFocused, _tab, _screen.Platform, scrolled, _screen.JumpList(_tab) != null);
            bool wasUp = ListUp(kind);
            Swap(null, kind, false);
            PlaceJumpList(wasUp, UiMotion.Instant || UiMotion.Reduced);
        }

        /// <summary>
        /// Shows the one art the thing being pointed at is made of, or the jump list when there
        /// is none, and lets the crossfade carry from whatever was up. <paramref name="snap"/>
        /// lands it at once.
        /// </summary>
        private void Swap(SettingDef def, SettingsPreviewKind kind, bool snap)
        {
            RectTransform next = kind == SettingsPreviewKind.None ? _screen.JumpList(_tab) : PaneFor(kind);
            SettingsPreviewKind was = Shown;
            Shown = kind;
            _def = def;
            SwapTo(next, snap);
            if (kind != was) { _breatheFrom = Now; }
            if (was == SettingsPreviewKind.Keyboard && kind != SettingsPreviewKind.Keyboard) { KeyboardMap.Focus(null); }
            Paint();
        }

        // ---- The crossfade ----------------------------------------------------

        private Fade FadeOf(RectTransform rt)
        {
            for (int i = 0; i < _fades.Count; i++)
            {
                if (_fades[i].Rect == rt) { return _fades[i]; }
            }
            Fade f = new Fade();
            f.Rect = rt;
            f.Group = rt.GetComponent<CanvasGroup>();
            if (f.Group == null) { f.Group = rt.gameObject.AddComponent<CanvasGroup>(); }
            _fades.Add(f);
            return f;
        }

        private void SwapTo(RectTransform incoming, bool snap)
        {
            if (incoming == _visible && !snap && (incoming == null || incoming.gameObject.activeSelf)) { return; }
            bool instant = snap || UiMotion.Instant;
            float now = Now;
            if (incoming != null) { FadeOf(incoming); }
            for (int i = 0; i < _fades.Count; i++)
            {
                Fade f = _fades[i];
                if (f.Rect == null) { continue; }
                bool isIncoming = f.Rect == incoming;
                if (instant)
                {
                    f.Moving = false;
                    f.Group.alpha = isIncoming ? 1f : 0f;
                    if (f.Rect.gameObject.activeSelf != isIncoming) { f.Rect.gameObject.SetActive(isIncoming); }
                    if (!isIncoming) { Settle(f.Rect); }
                }
                else
                {
                    bool active = f.Rect.gameObject.activeSelf;
                    if (isIncoming)
                    {
                        if (!active)
                        {
                            f.Group.alpha = 0f;
                            f.Rect.gameObject.SetActive(true);
                        }
                        Begin(f, 1f, now);
                    }
                    else if (active)
                    {
                        Begin(f, 0f, now);
                    }
                }
            }
            _visible = incoming;
        }

        private static void Begin(Fade f, float to, float now)
        {
            if (f.Group.alpha == to)
            {
                f.Moving = false;
                return;
            }
            f.From = f.Group.alpha;
            f.To = to;
            f.Start = now;
            f.Moving = true;
        }

        // ---- Painting ---------------------------------------------------------

        /// <summary>Repaints the shown art. Called whenever a def's value changes, since the art is the value.</summary>
        public void Refresh() { Paint(); }

        private void Paint()
        {
            switch (Shown)
            {
                case SettingsPreviewKind.Crosshair:
                    PaintCrosshair();
                    break;
                case SettingsPreviewKind.Reticle:
                    PaintReticle();
                    break;
                case SettingsPreviewKind.Fov:
                    Fov.Paint(Read("solrivio.fov", 110f));
                    break;
                case SettingsPreviewKind.Sensitivity:
                    PaintSensitivity(false);
                    break;
                case SettingsPreviewKind.AdsSensitivity:
                    PaintSensitivity(true);
                    break;
                case SettingsPreviewKind.Preset:
                    Preset.Paint(PreviewLook.PresetColumn(QualityTiers.StoredTier(), QualityTiers.CurrentRows()));
                    break;
            }
        }

        private void PaintCrosshair()
        {
            CrosshairStyle style = CrosshairLook.StyleFor(Mathf.RoundToInt(Read("solrivio.crosshair.style", 0f)));
            Color colour = CrosshairLook.ColourFor(Mathf.RoundToInt(Read("solrivio.crosshair.colour", 0f)));
            // A minimal match HUD hides the crosshair, so the art says so.
            string note = CrosshairLook.HiddenByMatch ? "This match's HUD is MINIMAL: no crosshair until it ends." : null;
            Crosshair.Paint(style, colour, PlayerUiPrefs.CrosshairSizeFactor, note);
            HoldOrBreathe(Now);
        }

        private void PaintReticle()
        {
            SettingDef def = SettingsCatalog.Find("solrivio.reticle.v1");
            int index = def != null ? Mathf.RoundToInt(def.Read()) : 0;
            Reticle.Paint(index, def == null || def.IsEnabled);
        }

        private void PaintSensitivity(bool aimed)
        {
            float sens = Read("solrivio.sens", 2f);
            float yours = SettingsCatalog.CmPer360(sens);
            if (!aimed)
            {
                Sensitivity.Paint(yours, yours, false, null);
                return;
            }
            float defaultFov = Read("solrivio.fov", 110f);
            int reference = Mathf.RoundToInt(Read("solrivio.ads.match", 2f));
            float aimedCm = PreviewLook.AimedCmPer360(sens, Read("solrivio.adsmult", 1f), reference, defaultFov);
            Sensitivity.Paint(yours, aimedCm, true, PreviewLook.AimedCaption(defaultFov));
        }

        private static float Read(string key, float fallback)
        {
            SettingDef def = SettingsCatalog.Find(key);
            return def != null ? def.Read() : fallback;
        }

        /// <summary>The classic crosshair breathes unless motion is stilled; other styles hold their gap.</summary>
        private void HoldOrBreathe(float now)
        {
            if (Crosshair == null) { return; }
            float gap = Crosshair.Style == CrosshairStyle.Dynamic && !UiMotion.Still
                ? PreviewLook.BreatheGap(Crosshair.SizeFactor, now - _breatheFrom)
                : PreviewLook.StaticGap(Crosshair.SizeFactor);
            Crosshair.PlaceGap(gap);
        }

        /// <summary>Releases what the reticle art holds.</summary>
        private void OnDestroy()
        {
            if (Reticle != null) { Reticle.Release(); }
        }

        /// <summary>One pane's crossfade state.</summary>
        private sealed class Fade
        {
            public RectTransform Rect;
            public CanvasGroup Group;
            public float From;
            public float To;
            public float Start;
            public bool Moving;
        }
    }
}
