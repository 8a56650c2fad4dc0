// Stand-in for Unity's immediate-mode GUI (UnityEngine): styles and skins keep their settings;
// the GUI calls draw nothing. The player loop sends each frame's event to every OnGUI; GUILayout
// stacks its controls in a plain layout (character-count widths, a fixed line height) and keeps
// this frame's controls in GUI.laidOut. A button is pressed by a mouse release inside its rect, a
// slider moves to a mouse press inside its rect; a window keeps its rect.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight,
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextClipping { Overflow, Clip }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    public class Event
    {
        // Set only while the GUI handles an event (an OnGUI call).
        public static Event current { get; set; }
        public EventType type { get; set; }
        // In GUI space: y runs down from the top of the screen.
        internal Vector2 mousePosition;
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public Material material { get; set; }
    }

    public class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            contentOffset = other.contentOffset;
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
            onNormal = Copy(other.onNormal);
            onHover = Copy(other.onHover);
            onActive = Copy(other.onActive);
            onFocused = Copy(other.onFocused);
            margin = Copy(other.margin);
            padding = Copy(other.padding);
            border = Copy(other.border);
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public Vector2 contentOffset { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalSlider { get; set; } = new GUIStyle { name = "verticalslider" };
        public GUIStyle verticalSliderThumb { get; set; } = new GUIStyle { name = "verticalsliderthumb" };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar" };
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle { name = "horizontalscrollbarthumb" };
        public GUIStyle horizontalScrollbarLeftButton { get; set; } = new GUIStyle { name = "horizontalscrollbarleftbutton" };
        public GUIStyle horizontalScrollbarRightButton { get; set; } = new GUIStyle { name = "horizontalscrollbarrightbutton" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle { name = "verticalscrollbarthumb" };
        public GUIStyle verticalScrollbarUpButton { get; set; } = new GUIStyle { name = "verticalscrollbarupbutton" };
        public GUIStyle verticalScrollbarDownButton { get; set; } = new GUIStyle { name = "verticalscrollbardownbutton" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
        internal string Kind { get; }
        internal float Value { get; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_skin;
        private static GUISkin s_default;

        public static GUISkin skin
        {
            get { return s_skin ?? (s_default ?? (s_default = ScriptableObject.CreateInstance<GUISkin>())); }
            set { s_skin = value; }
        }

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>The controls laid out this frame, in order: their text ("" for a slider) and screen rect.</summary>
        public static readonly List<(string text, Rect rect)> laidOut = new List<(string, Rect)>();

        internal const float LineHeight = 24f;
        // The window being drawn (the whole screen outside one): GUI rects are relative to it and clicks land only inside it.
        internal static Rect s_window;

        // The frame's event: a press or release of the mouse's left button this frame at its position, else a repaint.
        internal static Event FrameEvent()
        {
            laidOut.Clear();
            Mouse mouse = Mouse.current;
            Vector2 at = mouse.position.ReadValue();
            EventType type = mouse.leftButton.wasPressedThisFrame ? EventType.MouseDown
                : mouse.leftButton.wasReleasedThisFrame ? EventType.MouseUp : EventType.Repaint;
            return new Event { type = type, mousePosition = new Vector2(at.x, Screen.height - at.y) };
        }

        // Before each OnGUI call: layout starts at the screen's top left.
        internal static void BeginOnGUI()
        {
            s_window = new Rect(0f, 0f, Screen.width, Screen.height);
            GUILayout.Begin(s_window, new RectOffset());
        }

        internal static Rect Place(string text, Rect local)
        {
            var r = new Rect(s_window.x + local.x, s_window.y + local.y, local.width, local.height);
            laidOut.Add((text, r));
            return r;
        }

        internal static bool Hit(Rect r, EventType type)
        {
            Event e = Event.current;
            return e != null && e.type == type && r.Contains(e.mousePosition) && s_window.Contains(e.mousePosition);
        }

        public static void Label(Rect position, string text) { Place(text, position); }
        public static void Label(Rect position, string text, GUIStyle style) { Place(text, position); }
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// Does nothing in this stub, so a window cannot be dragged; in Unity, a mouse drag that
        /// starts inside this rect moves the window.
        /// </summary>
        public static void DragWindow(Rect position) { }
    }

    public static class GUIUtility
    {
        // Rotates the GUI's matrix about a point, in screen space, onto its present value.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 rotate = Matrix4x4.TRS(new Vector3(pivotPoint.x, pivotPoint.y, 0f), Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(new Vector3(-pivotPoint.x, -pivotPoint.y, 0f), Quaternion.identity, Vector3.one);
            GUI.matrix = rotate * GUI.matrix;
        }

        // The clipboard: kept in the process, as there is no desktop to share it with.
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUILayout
    {
        const float SliderWidth = 160f;
        // The layout cursor in screen space: the column's left edge and width, the next line's top, the row's next x.
        static float s_left, s_width, s_y, s_x;
        static bool s_row;

        internal static void Begin(Rect area, RectOffset padding)
        {
            s_left = area.x + padding.left;
            s_width = area.width - padding.left - padding.right;
            s_y = area.y + padding.top;
            s_row = false;
        }

        // The next control's screen rect: its Width option, else its natural width in a row or the column's width.
        static Rect Next(string text, float natural, GUILayoutOption[] options)
        {
            float w = s_row ? natural : s_width;
            foreach (GUILayoutOption o in options) if (o.Kind == "width") w = o.Value;
            var r = new Rect(s_row ? s_x : s_left, s_y, w, GUI.LineHeight);
            if (s_row) s_x += w; else s_y += GUI.LineHeight;
            GUI.laidOut.Add((text, r));
            return r;
        }

        static float TextWidth(string text, GUIStyle style)
        {
            if (style.fixedWidth > 0f) return style.fixedWidth;
            // Unity measures the font's glyphs, but this stub counts characters: "Hello" at the
            // default size 13 with no padding is 5 × 13 × 0.6 = 39 wide.
            return (text ?? "").Length * (style.fontSize > 0 ? style.fontSize : 13) * 0.6f + style.padding.left + style.padding.right;
        }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption("width", width); }
        public static void Label(string text, params GUILayoutOption[] options) { Label(text, GUI.skin.label, options); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Next(text, TextWidth(text, style), options); }
        public static bool Button(string text, params GUILayoutOption[] options) { return Button(text, GUI.skin.button, options); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            // Any left release inside the rect counts here, even one whose press began elsewhere;
            // Unity's button returns true only when the press also began on it.
            return GUI.Hit(Next(text, TextWidth(text, style), options), EventType.MouseUp);
        }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            Rect r = Next("", SliderWidth, options);
            // Only a press moves the value in this stub, with the whole rect width as the track;
            // Unity's slider also follows a drag.
            if (!GUI.Hit(r, EventType.MouseDown)) return value;
            return Mathf.Lerp(leftValue, rightValue, (Event.current.mousePosition.x - r.x) / r.width);
        }
        public static void Space(float pixels) { if (s_row) s_x += pixels; else s_y += pixels; }
        /// <summary>
        /// Empty in this stub, so it adds no room; in Unity it takes up the leftover space and
        /// pushes the controls after it to the far end.
        /// </summary>
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { s_row = true; s_x = s_left; }
        public static void EndHorizontal() { s_row = false; s_y += GUI.LineHeight; }
        /// <summary>
        /// Returns the position unchanged and neither clips nor scrolls the controls that follow;
        /// Unity's version returns the position as the user scrolled it and clips the content to
        /// the view.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }

        // Runs the window's function with the layout inside its rect, below the window style's top padding.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            Rect outer = GUI.s_window;
            GUI.laidOut.Add((text, screenRect));
            GUI.s_window = screenRect;
            Begin(screenRect, GUI.skin.window.padding);
            try { func(id); }
            finally { GUI.s_window = outer; }
            // Hands back the rect it was given; Unity's layout window grows or shrinks the
            // returned rect to fit the controls laid out in it.
            return screenRect;
        }
    }
}
