using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Solrivio.Sim.Net;

namespace Solrivio.Game
{
    /// <summary>
    /// One line of the credits in the MAIN MENU: ABOUT AND CREDITS.
    /// </summary>
    public struct CreditsLine
    {
        public string Text;
        public bool Dim;

        public CreditsLine(string text, bool dim)
        {
            Text = text;
            Dim = dim;
        }
    }

    /// <summary>One heading and its lines, in the order they are shown.</summary>
    public sealed class CreditsSection
    {
        public string Header;
        public readonly List<CreditsLine> Lines = new List<CreditsLine>(8);

        public CreditsSection(string header)
        {
            Header = header;
        }

        public CreditsSection Add(string text, bool dim = false)
        {
            Lines.Add(new CreditsLine(text, dim));
            return this;
        }
    }

    /// <summary>
    /// The ABOUT AND CREDITS overlay, opened as a modal window over a menu.
    ///
    /// Sound and font credits are read from Resources/Credits. The parser skips
    /// lines it cannot use, and when the file is absent the sections fall back to
    /// fixed lines, so the screen always credits something.
    ///
    /// The list sits in a scroll view, so the wheel, click and drag work, and the
    /// keyboard and gamepad scroll it through CreditsScrollKeys. The window is
    /// 960 wide by 720 tall and is rebuilt from scratch on every open.
    /// </summary>
    public sealed class CreditsModal
    {
        public const string Title = "ABOUT AND CREDITS";
        public const string GameName = "SOLRIVIO";
        public const string CloseLabel = "CLOSE";
        public const string MadeBy = "Designed and directed by Obnozo Belbelia. Code written with Claude Code under his direction.";
        public const string FanNotice = "Shipment, Rust and Nuketown are fan recreations of Call of Duty maps. Solrivio is not affiliated with or endorsed by Activision.";
        public const string InspiredBy = "Inspired by Call of Duty's Shipment, Rust and Nuketown, and rebuilt by hand from blocks. The Firing Range is Solrivio's own.";
        public const string SoundLead = "Recorded sounds, every one CC0 1.0 (public domain):";
        public const string SoundSynth = "Many interface and hit sounds are synthesised in code.";
        public const string SoundMissing = "The sound credits are missing from this build. Every recording is CC0 1.0.";
        public const string Engine = "Unity 6";

        public const string HeaderMadeBy = "MADE BY";
        public const string HeaderMaps = "MAPS";
        public const string HeaderSound = "SOUND";
        public const string HeaderFonts = "FONTS";
        public const string HeaderEngine = "ENGINE";

        public const string ResourceName = "Credits";

        public const string KindSound = "sound";
        public const string KindFont = "font";
        public const string KindFontDisplay = "font-display";

        public const string FallbackFont = "Liberation Sans";
        public const string FallbackFontUse = "body and label text";

        public const float Width = 960f;
        public const float Height = 720f;
        public const float NameHeight = 56f;
        public const float VersionHeight = 32f;
        public const float HeaderHeight = 36f;
        public const float SectionGap = 32f;
        public const float LineGap = 12f;
        public const float DimLineGap = 4f;
        public const float EndPad = 48f;

        public UiModal Modal;
        public MenuScroll Scroll;
        public MenuButton CloseButton;
        public readonly List<TextMeshProUGUI> Texts = new List<TextMeshProUGUI>(48);
        public List<CreditsSection> Sections;

        static CreditsModal _open;

        /// <summary>Supplies the menu OpenOnMenu opens on, when set.</summary>
        public static Func<MenuUi> MenuSource;

        /// <summary>Scroll speed of held keys and sticks, in units per second.</summary>
        public static float KeyScrollSpeed = 900f;
        public static float StickDeadZone = 0.25f;

        public bool IsOpen { get { return Modal != null && Modal.IsOpen; } }

        public static CreditsModal Current
        {
            get
            {
                if (_open == null || !_open.IsOpen || _open.Modal.Root == null) return null;
                return _open;
            }
        }

        /// <summary>Open the screen under a menu, reusing the one already open.</summary>
        public static CreditsModal Open(MenuUi ui)
        {
            return Open(ui, LoadRows(), UiTheme.HasDisplayFont);
        }

        /// <summary>Open with explicit rows, for layout tests.</summary>
        public static CreditsModal Open(MenuUi ui, IList<CreditsRow> rows, bool displayFont)
        {
            if (ui == null) return null;
            var already = Current; if (already != null) return already;

            var modal = UiModal.Open(ui, ResourceName, Title, new Vector2(Width, Height));
            if (modal == null) return null;
            EnsurePanelBlock(ui, modal);

            var screen = new CreditsModal { Modal = modal };
            screen.Sections = BuildSections(rows, displayFont);
            screen.BuildList(ui, VersionLine("1.1 · 2026-10-19", BuildInfo.Commit));

            screen.CloseButton = modal.AddFooterButton("Close", CloseLabel, UiButtonStyle.Secondary,
                delegate { modal.Dismiss(); });
            if (screen.CloseButton != null)
            {
                screen.CloseButton.ClickSound = SoundId.UiBack;
                screen.CloseButton.Help = "CLOSE THE CREDITS";
            }
            modal.DefaultButton = screen.CloseButton;
            modal.FocusDefault();
            modal.Root.gameObject.AddComponent<CreditsScrollKeys>().Owner = screen;

            _open = screen;
            modal.OnClosed = delegate { if (ReferenceEquals(_open, screen)) _open = null; };
            return screen;
        }

        /// <summary>Open on the menu from MenuSource, else the focused menu, else the top menu.</summary>
        public static CreditsModal OpenOnMenu()
        {
            MenuUi ui = MenuSource != null ? MenuSource() : null;
            if (ui == null) ui = FocusedMenu();
            if (ui == null) ui = TopMenu();
            return Open(ui);
        }

        /// <summary>Drop the cache without closing anything, so a test starts clean.</summary>
        public static void Clear()
        {
            _open = null;
        }

        /// <summary>
        /// Read Resources/Credits into rows.
        /// </summary>
        public static List<CreditsRow> LoadRows()
        {
            var text = Resources.Load<TextAsset>(ResourceName);
            return Parse(text != null ? text.text : null);
        }

        /// <summary>Parse the file into rows. Never returns null. Skips what it cannot use.</summary>
        public static List<CreditsRow> Parse(string text)
        {
            var rows = new List<CreditsRow>(16);
            if (string.IsNullOrEmpty(text)) return rows;
            var lines = text.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('|');
                if (f.Length != 4) continue;
                var row = new CreditsRow
                {
                    Kind = f[0].Trim(), Name = f[1].Trim(),
                    Licence = f[2].Trim(), What = f[3].Trim(),
                };
                if (row.Kind.Length == 0 || row.Name.Length == 0) continue;
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>The licence id, spelled out for a screen.</summary>
        public static string LicenceName(string id)
        {
            if (id == "CC0-1.0") return "CC0 1.0";
            if (id == "OFL-1.1") return "SIL Open Font License 1.1";
            return id ?? "";
        }

        /// <summary>
        /// The credits version line, with the short commit when it is known.
        /// </summary>
        public static string VersionLine(string version, string commit)
        {
            var line = "VERSION " + version;
            if (!string.IsNullOrEmpty(commit) && commit != "unknown")
                line += "  ·  BUILD " + (commit.Length > 7 ? commit.Substring(0, 7) : commit);
            return line;
        }

        /// <summary>
        /// The actual content, as data, so the layout tests can read it too. With no rows, the
        /// sound and font sections still carry fixed lines.
        /// </summary>
        public static List<CreditsSection> BuildSections(IList<CreditsRow> rows, bool displayFont)
        {
            var sections = new List<CreditsSection>(5);
            sections.Add(new CreditsSection(HeaderMadeBy)
                .Add(MadeBy));

            sections.Add(new CreditsSection(HeaderMaps)
                .Add(InspiredBy)
                .Add(FanNotice, true));

            var sound = new CreditsSection(HeaderSound);
            var fonts = new CreditsSection(HeaderFonts);

            // Sounds are listed once each, in file order.
            var soundNames = new HashSet<string>();
            var leadWritten = false;
            var synthNoted = false;
            if (rows != null)
                for (var i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    if (row.Kind == KindSound)
                    {
                        if (!soundNames.Add(row.Name)) continue;
                        if (!leadWritten) { sound.Add(SoundLead, true); leadWritten = true; }
                        sound.Add(row.Name);
                        if (!string.IsNullOrEmpty(row.What))
                            sound.Add(row.Licence == "CC0-1.0" ? row.What
                                : row.What + "  ·  " + LicenceName(row.Licence), true);
                    }
                    else if (row.Kind == KindFont || (row.Kind == KindFontDisplay && displayFont))
                    {
                        synthNoted = true;
                        fonts.Add(row.Name);
                        fonts.Add(LicenceName(row.Licence) +
                            (string.IsNullOrEmpty(row.What) ? "" : "  ·  " + row.What), true);
                    }
                }
            if (!leadWritten) sound.Add(SoundMissing, true);
            sound.Add(SoundSynth, true);
            if (!synthNoted)
            {
                fonts.Add(FallbackFont);
                fonts.Add(LicenceName("OFL-1.1") + "  ·  " + FallbackFontUse, true);
            }
            sections.Add(sound);
            sections.Add(fonts);

            sections.Add(new CreditsSection(HeaderEngine)
                .Add(Engine));
            return sections;
        }

        void BuildList(MenuUi ui, string version)
        {
            Scroll = ui.MakeScroll(Modal.Body, ResourceName);
            MenuUi.Stretch(Scroll.Rect);
            Scroll.SetFadeColor(UiTheme.Kit == KitStyle.Block ? BlockStyle.Panel.Face : UiTheme.PanelRaised);
            var content = Scroll.Content;
            var column = content.rect.width;

            var y = 0f;
            var name = ui.MakeDisplayText(content, "Name", EndPad, TextAlignmentOptions.Left, UiTheme.Text, GameName);
            MenuUi.Row(name.rectTransform, y, NameHeight, 0f);
            Texts.Add(name);
            y += NameHeight;

            var ver = ui.MakeDisplayText(content, "Version", 22f, TextAlignmentOptions.Left,
                UiTheme.TextDim, version);
            ver.characterSpacing = 8f;
            ver.richText = false;
            MenuUi.Row(ver.rectTransform, y, VersionHeight, 0f);
            Texts.Add(ver);
            y += VersionHeight;

            for (var s = 0; s < Sections.Count; s++)
            {
                var sec = Sections[s];
                y += SectionGap;

                var head = ui.MakeDisplayText(content, "Header " + sec.Header, 22f,
                    TextAlignmentOptions.Left, UiTheme.TextDim, sec.Header);
                head.characterSpacing = 8f;
                MenuUi.Row(head.rectTransform, y, HeaderHeight, 0f);
                Texts.Add(head);
                y += HeaderHeight;

                for (var l = 0; l < sec.Lines.Count; l++)
                {
                    var line = sec.Lines[l];
                    if (l > 0) y += line.Dim ? DimLineGap : LineGap;

                    var text = ui.MakeText(content, (line.Dim ? "Note " : "Line ") + sec.Header + " " + l,
                        24f, TextAlignmentOptions.TopLeft,
                        line.Dim ? UiTheme.TextDim : UiTheme.Text, line.Text);
                    text.richText = false;
                    text.textWrappingMode = TextWrappingModes.Normal;
                    // The height of the text wrapped at the column width.
                    var wrapped = Mathf.Max(1f, column);
                    var wrappedH = text.GetPreferredValues(line.Text, wrapped, 100000f).y;
                    var h = Mathf.Ceil(wrappedH);
                    MenuUi.Row(text.rectTransform, y, h, 0f);
                    Texts.Add(text);
                    y += h;
                }
            }

            y += EndPad;
            Scroll.SetContentHeight(y);
            Scroll.ScrollToTop();
        }

        /// <summary>Give the modal a block skin plate, when the block skin is on.</summary>
        static void EnsurePanelBlock(MenuUi ui, UiModal m)
        {
            if (UiTheme.Kit != KitStyle.Block || m.Rect == null) return;
            if (m.Rect.GetComponentInChildren<BlockPlate>(true) != null) return;

            var bg = m.Rect.Find("Background");
            var outline = m.Rect.Find("Outline");
            var shadow = m.Rect.Find("Shadow");
            var fill = bg != null ? bg.GetComponent<Image>() : null;
            if (fill != null)
            {
                var c = fill.color;
                c.a = 0f;
                fill.color = c;
            }
            if (outline != null)
            {
                var o = outline.GetComponent<Image>();
                if (o != null) o.enabled = false;
            }
            if (shadow != null)
            {
                var s = shadow.GetComponent<Image>();
                if (s != null) s.enabled = false;
            }
            var plateRect = ui.MakeGroup(m.Rect, "Block");
            MenuUi.Stretch(plateRect);
            plateRect.SetSiblingIndex(bg != null ? bg.GetSiblingIndex() + 1 : 0);
            var plate = plateRect.gameObject.AddComponent<BlockPlate>();
            plate.raycastTarget = false;
            plate.Set(BlockStyle.Panel, 9f, 3f);
        }

        /// <summary>One page of scrolling: the height of the window, minus the gap kept at the end.</summary>
        public float PageStep
        {
            get
            {
                if (Scroll == null || Scroll.Viewport == null) return 0f;
                return Mathf.Max(EndPad, Scroll.Viewport.rect.height - EndPad);
            }
        }

        /// <summary>Scroll by an amount either way, from the current offset.</summary>
        public void ScrollBy(float delta)
        {
            if (Scroll == null || Scroll.Content == null) return;
            ScrollTo(Scroll.Offset + delta);
        }

        public void ScrollTo(float offset)
        {
            if (Scroll == null || Scroll.Content == null) return;
            if (Scroll.ScrollRect != null) Scroll.ScrollRect.StopMovement();
            var p = Scroll.Content.anchoredPosition;
            Scroll.Content.anchoredPosition = new Vector2(p.x,
                Mathf.Clamp(offset, 0f, Scroll.MaxOffset));
            Scroll.UpdateFades();
        }

        static MenuUi FocusedMenu()
        {
            var es = EventSystem.current;
            var go = es != null ? es.currentSelectedGameObject : null;
            return go != null ? go.GetComponentInParent<MenuUi>() : null;
        }

        /// <summary>The live menu with the highest sorting order, up to 300.</summary>
        static MenuUi TopMenu()
        {
            MenuUi best = null;
            var bestOrder = int.MinValue;
            var menus = UnityEngine.Object.FindObjectsByType<MenuUi>(FindObjectsInactive.Exclude);
            for (var i = 0; i < menus.Length; i++)
            {
                var m = menus[i];
                if (m == null || m.IsTestCanvas || m.Canvas == null || !m.Canvas.isActiveAndEnabled) continue;
                var order = m.Canvas.sortingOrder;
                if (order > 300 || order <= bestOrder) continue;
                best = m;
                bestOrder = order;
            }
            return best;
        }
    }

    /// <summary>
    /// Keyboard and gamepad scrolling for the CREDITS window. Home and End jump to
    /// the ends, Page Up and Page Down and the shoulders move a page, and the arrow
    /// keys, sticks and d-pad scroll while held. Runs only while this screen is the
    /// top modal.
    /// </summary>
    public sealed class CreditsScrollKeys : MonoBehaviour
    {
        [NonSerialized] public CreditsModal Owner;

        void Update()
        {
            var m = Owner;
            if (m == null || !m.IsOpen || m.Modal.Ui == null || m.Modal.Ui.TopModal != m.Modal) return;
            var dt = Time.unscaledDeltaTime;
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.homeKey.wasPressedThisFrame) { m.ScrollTo(0f); return; }
                if (kb.endKey.wasPressedThisFrame) { m.ScrollTo(float.MaxValue); return; }
                if (kb.pageDownKey.wasPressedThisFrame) m.ScrollBy(m.PageStep);
                if (kb.pageUpKey.wasPressedThisFrame) m.ScrollBy(-m.PageStep);
                if (kb.downArrowKey.isPressed) m.ScrollBy(CreditsModal.KeyScrollSpeed * dt);
                if (kb.upArrowKey.isPressed) m.ScrollBy(-CreditsModal.KeyScrollSpeed * dt);
            }
            var pad = Gamepad.current;
            if (pad != null)
            {
                if (pad.rightShoulder.wasPressedThisFrame) m.ScrollBy(m.PageStep);
                if (pad.leftShoulder.wasPressedThisFrame) m.ScrollBy(-m.PageStep);
                var stick = pad.leftStick.ReadValue().y + pad.rightStick.ReadValue().y;
                if (pad.dpad.down.isPressed) stick -= 1f;
                if (pad.dpad.up.isPressed) stick += 1f;
                stick = Mathf.Clamp(stick, -1f, 1f);
                if (Mathf.Abs(stick) >= CreditsModal.StickDeadZone)
                    m.ScrollBy(-stick * CreditsModal.KeyScrollSpeed * dt);
            }
        }
    }
}
