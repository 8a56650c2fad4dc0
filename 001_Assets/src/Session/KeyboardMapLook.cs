using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Solrivio.Game
{
    /// One cap on the keyboard board: the key it stands for, its row,
    /// and its column and width in whole key UNITS.
    public struct KeyboardMapCell
    {
        public readonly Key Key;
        public readonly int Row;
        public readonly float Column;
        public readonly float Units;

        public KeyboardMapCell(Key key, int row, float column, float units)
        {
            Key = key;
            Row = row;
            Column = column;
            Units = units;
        }
    }

    /// Every dimension of the keyboard drawing: a compact board with
    /// a mouse to its right, centred in a Width x Height canvas, and a
    /// tray of pills on the ESC row. The cells, row by row:
    ///
    /// ```
    ///   ESC
    ///   ` 1 2 3 4 5 6 7 8 9 0
    ///   TAB Q W E R T Y U I O
    ///   CAPS A S D F G H J K L
    ///   SHIFT Z X C V B N M ,
    ///   CTRL WIN ALT SPACE
    /// ```
    ///
    /// Every row below ESC ends at BoardUnits.
    public static class KeyboardMapLook
    {
        public const float Width = 440f;
        public const float Height = 220f;
        public const float MinSideInset = 6f;
        public const float BoardUnits = 11.5f;
        public const string MouseLeftLabel = "L";
        public const string MouseRightLabel = "R";

        public static float Unit = 26f;   // one key unit, and every cap's height
        public static float Gap = 3f; // the space between neighbouring caps
        public static float Depth = 2f; // the bevelled strip under each face
        public static float Lip = 2f;
        public static float EscRowGap = 6f; // extra space between the ESC row and the rest
        public static float LabelSize = 18f; // key label font size
        public static float TrayPad = 2f; // a tray pill's inner margin on each side
        public static float TrayLead = 0.25f; // units between ESC's right edge and the tray
        public static float UnboundAlpha = 0.03f; // opacity of a cap with nothing bound
        public static float UnboundOutline = 1f;
        public static float LitMix = 0.22f; // how far the accent is mixed into a lit cap
        public static float MouseWidth = 64f;
        public static float MouseGap = 18f; // between the board and the mouse
        public static float MouseHeight = 112f;
        public static float MouseButtonHeight = 44f;
        public static float MouseWheelWidth = 10f;
        public static float MouseWheelHeight = 24f;
        public static float MouseWheelTop = 8f;
        public static float MouseSplit = 3f; // the gap around the buttons and the wheel

        /// The board's cells, left to right, top row first.
        public static readonly KeyboardMapCell[] Board = BuildBoard();

        private static KeyboardMapCell[] BuildBoard()
        {
            var c = new System.Collections.Generic.List<KeyboardMapCell>(48);
            c.Add(new KeyboardMapCell(Key.Escape, 0, 0f, 2f));
            c.Add(new KeyboardMapCell(Key.Backquote, 1, 0f, 1.5f));
            Key[] numRow = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5,
                Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9, Key.Digit0 };
            for (int i = 0; i < numRow.Length; i++)
                c.Add(new KeyboardMapCell(numRow[i], 1, 1.5f + i, 1f));
            c.Add(new KeyboardMapCell(Key.Tab, 2, 0f, 2.5f));
            Row(c, 2, 2.5f, Key.Q, Key.W, Key.E, Key.R, Key.T, Key.Y, Key.U, Key.I, Key.O);
            c.Add(new KeyboardMapCell(Key.CapsLock, 3, 0f, 2.5f));
            Row(c, 3, 2.5f, Key.A, Key.S, Key.D, Key.F, Key.G, Key.H, Key.J, Key.K, Key.L);
            c.Add(new KeyboardMapCell(Key.LeftShift, 4, 0f, 3.5f));
            Row(c, 4, 3.5f, Key.Z, Key.X, Key.C, Key.V, Key.B, Key.N, Key.M, Key.Comma);
            c.Add(new KeyboardMapCell(Key.LeftCtrl, 5, 0f, 2.5f));
            c.Add(new KeyboardMapCell(Key.LeftMeta, 5, 2.5f, 1.75f));
            c.Add(new KeyboardMapCell(Key.LeftAlt, 5, 4.25f, 1.75f));
            c.Add(new KeyboardMapCell(Key.Space, 5, 6f, 5.5f));
            return c.ToArray();
        }

        /// How far a row reaches, in units: the right edge of its
        /// last cap.
        public static float RowUnits(int row)
        {
            float units = 0f;
            for (int i = 0; i < Board.Length; i++)
                if (Board[i].Row == row)
                    units = Mathf.Max(units, Board[i].Column + Board[i].Units);
            return units;
        }

        /// Adds one-unit caps for `keys` side by side from `start`.
        private static void Row(System.Collections.Generic.List<KeyboardMapCell> c,
            int row, float start, params Key[] keys)
        {
            for (int i = 0; i < keys.Length; i++)
                c.Add(new KeyboardMapCell(keys[i], row, start + i, 1f));
        }

        /// The index of `key`'s cell on the board, or -1.
        public static int BoardIndexOf(Key key)
        {
            for (int i = 0; i < Board.Length; i++)
            {
                if (Board[i].Key == key)
                    return i;
            }
            return -1;
        }

        public static bool IsOnBoard(Key key)
        {
            return BoardIndexOf(key) >= 0;
        }

        /// The width of a cap `units` wide.
        public static float KeyWidth(float units)
        {
            return units * Pitch - Gap;
        }

        public static float Pitch
        {
            get { return Unit + Gap; }
        }

        /// The width of the keyboard region: the widest row and the
        /// depth strip to its right.
        public static float BoardWidth
        {
            get
            {
                float units = 0f;
                for (int i = 0; i < Board.Length; i++)
                    units = Mathf.Max(units, Board[i].Column + Board[i].Units);
                return KeyWidth(units) + Depth;
            }
        }

        public static float DrawingWidth
        {
            get { return BoardWidth + MouseGap + MouseWidth + Depth; }
        }

        /// Left edge of the whole drawing, centred in Width and
        /// snapped to a whole pixel.
        public static float BoardLeft
        {
            get { return Mathf.Floor((Width - DrawingWidth) * 0.5f); }
        }

        /// The smaller of the drawing's left and right margins.
        public static float SideInset
        {
            get { return Mathf.Min(BoardLeft, Width - (MouseRect.xMax + Depth)); }
        }

        /// Top of the board, centred in Height and snapped to a whole
        /// pixel.
        public static float BoardTop
        {
            get { return Mathf.Floor((Height - BoardHeight) * 0.5f); }
        }

        public static float RowTop(int row)
        {
            return BoardTop + row * Pitch + (row >= 1 ? EscRowGap : 0f);
        }

        public static float BoardHeight
        {
            get { return 5f * Pitch + EscRowGap + Unit + Depth; }
        }

        /// One cap's face.
        public static Rect FaceOf(KeyboardMapCell c)
        {
            return new Rect(BoardLeft + c.Column * Pitch, RowTop(c.Row),
                KeyWidth(c.Units), Unit);
        }

        /// The width of one tray pill: its label plus padding, at
        /// least one Unit.
        public static float TrayWidth(string label)
        {
            float glyphs = BlockKeycapLook.MeasureLabel(label,
                UiTextFloor.RoomFor(LabelSize)) + 2f * TrayPad;
            return Mathf.Max(Unit, Mathf.Ceil(glyphs));
        }

        public static Rect MouseRect
        {
            get
            {
                // Right of the board past MouseGap, on a whole pixel.
                float left = Mathf.Ceil(BoardLeft + BoardWidth + MouseGap);
                // Vertically centred on the rows below ESC.
                float center = (RowTop(1) + RowTop(5) + Unit) * 0.5f;
                return new Rect(left, Mathf.Floor(center - MouseHeight * 0.5f),
                    MouseWidth, MouseHeight);
            }
        }

        /// One part of the mouse: the two buttons at the top, split
        /// around the wheel, the wheel between them, and the body
        /// below.
        public static Rect MousePart(KeyboardMapMouse part)
        {
            Rect r = MouseRect;
            float middle = (MouseWidth - MouseWheelWidth) * 0.5f;
            float face = middle - MouseSplit;
            switch (part)
            {
                case KeyboardMapMouse.Left:
                    return new Rect(r.x, r.y, face, MouseButtonHeight);
                case KeyboardMapMouse.Right:
                    return new Rect(r.x + MouseWidth - face, r.y, face, MouseButtonHeight);
                case KeyboardMapMouse.Wheel:
                    return new Rect(r.x + middle, r.y + MouseWheelTop,
                        MouseWheelWidth, MouseWheelHeight);
                default:
                    float bodyTop = MouseButtonHeight + MouseSplit;
                    return new Rect(r.x, r.y + bodyTop,
                        MouseWidth, MouseHeight - bodyTop);
            }
        }

        /// Left edge of the tray: TrayLead units right of ESC.
        public static float TrayLeft
        {
            get { return BoardLeft + (Board[0].Column + Board[0].Units + TrayLead) * Pitch; }
        }

        /// Right edge of the tray: the mouse's right edge.
        public static float TrayRight
        {
            get { return MouseRect.xMax; }
        }

        /// Right edge of the board's keys.
        public static float BoardRight
        {
            get { return BoardLeft + KeyWidth(BoardUnits); }
        }

        /// The board column, in units, that a function key's tray pill
        /// sits over: F1..F12 in three groups of four spread across
        /// the digit row. -1 for any other key.
        public static float FunctionColumn(Key key)
        {
            if (key < Key.F1 || key > Key.F12)
                return -1f;
            int index = key - Key.F1;
            float slot = index < 4 ? 2f + index
                : index < 8 ? 6.5f + (index - 4)
                : 11f + (index - 8);
            float start = Board[1].Column + Board[1].Units;
            return start + (slot - 1f) * (BoardUnits - start) / 14f;
        }

        /// Lays the tray pills out on the ESC row, one face per key.
        /// A function key's pill sits over its column, pushed right of
        /// the pill before it and dropped if it cannot fit left of the
        /// board's right edge; every other pill takes the first free
        /// place from TrayLeft. A pill that does not fit keeps a zero
        /// width. Returns the number of pills placed.
        public static int LayTray(IList<Key> keys, IList<string> labels, List<Rect> faces)
        {
            faces.Clear();
            int count = Mathf.Min(keys.Count, labels.Count);
            float top = RowTop(0);
            float left = TrayLeft;
            for (int i = 0; i < count; i++)
                faces.Add(new Rect(0f, top, 0f, Unit));

            float right = BoardRight;
            int first = -1, last = -1;
            float previousEnd = float.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                float column = FunctionColumn(keys[i]);
                if (column < 0f)
                    continue;
                float width = TrayWidth(labels[i]);
                float x = Mathf.Max(left, BoardLeft + column * Pitch);
                x = Mathf.Min(x, right - width);
                if (x < previousEnd + Gap)
                    x = previousEnd + Gap;
                faces[i] = new Rect(x, top, width, Unit);
                previousEnd = x + width;
                if (first < 0)
                    first = i;
                last = i;
            }

            // Right to left, pull overflowing pills back inside the
            // board and drop those that no longer fit.
            float limit = right;
            for (int i = last; i >= 0 && i >= first; i--)
            {
                if (FunctionColumn(keys[i]) < 0f)
                    continue;
                Rect face = faces[i];
                if (face.xMax > limit)
                    face.x = limit - face.width;
                if (face.x < left)
                    face.width = 0f;
                faces[i] = face;
                if (face.width > 0f)
                    limit = face.x - Gap;
            }

            for (int i = 0; i < count; i++)
            {
                if (FunctionColumn(keys[i]) >= 0f)
                    continue;
                float width = TrayWidth(labels[i]);
                float x = left;
                bool moved = true;
                while (moved)
                {
                    moved = false;
                    for (int j = 0; j < count; j++)
                    {
                        Rect other = faces[j];
                        if (j == i || other.width <= 0f)
                            continue;
                        if (x < other.xMax + Gap && x + width > other.xMin - Gap)
                        {
                            x = other.xMax + Gap;
                            moved = true;
                        }
                    }
                }
                if (x + width <= TrayRight + 0.001f)
                    faces[i] = new Rect(x, top, width, Unit);
            }

            int placed = 0;
            for (int i = 0; i < count; i++)
            {
                if (faces[i].width > 0f)
                    placed++;
            }
            return placed;
        }

        /// Lays the pills side by side from TrayLeft until one no
        /// longer fits. Returns the number placed.
        public static int LayTray(IList<string> labels, List<Rect> faces)
        {
            faces.Clear();
            float x = TrayLeft;
            float top = RowTop(0);
            for (int i = 0; i < labels.Count; i++)
            {
                float width = TrayWidth(labels[i]);
                if (x + width > TrayRight + 0.001f)
                    break;
                faces.Add(new Rect(x, top, width, Unit));
                x += width + Gap;
            }
            return faces.Count;
        }

        /// A cap with an action bound to it.
        public static BlockSwatch Bound
        {
            get { return BlockStyle.SlateMenu; }
        }

        /// A cap with nothing bound to it: faint white throughout.
        public static BlockSwatch Unbound
        {
            get
            {
                Color face = new Color(1f, 1f, 1f, UnboundAlpha);
                return new BlockSwatch(face, face, face, face);
            }
        }

        /// Being rebound: the shared accent mixed over the Bound cap
        /// (LitMix of the way).
        public static BlockSwatch Lit
        {
            get
            {
                Color face = Color.Lerp(Bound.Face, UiTheme.Accent, LitMix);
                face.a = 1f;
                BlockSwatch idle = BlockStyle.Accent;
                return new BlockSwatch(face, UiTheme.Accent, idle.SideRight, idle.SideBottom);
            }
        }

        /// Linear blend of two swatches.
        public static BlockSwatch Blend(BlockSwatch a, BlockSwatch b, float t)
        {
            if (t <= 0f) return a;
            if (t >= 1f) return b;
            return new BlockSwatch(Color.Lerp(a.Face, b.Face, t),
                Color.Lerp(a.Lip, b.Lip, t),
                Color.Lerp(a.SideRight, b.SideRight, t),
                Color.Lerp(a.SideBottom, b.SideBottom, t));
        }

        public static Color LabelColour
        {
            get { return UiTheme.Text; }
        }

        public static Color UnboundLabelColour
        {
            get { return UiTheme.TextMute; }
        }

        /// The ring drawn around an unbound cap.
        public static Color UnboundRing
        {
            get { return UiTheme.StrokeStrong; }
        }
    }
}
