using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Stacks rows top to bottom inside a parent, with side padding, top padding and a gap between
    /// rows. It places children but never changes how they size themselves.
    /// </summary>
    public struct UiStack
    {
        private RectTransform _parent;
        private float _padX, _padTop, _gap;
        private float _y; // distance already used from the top — advanced only AFTER a row is placed

        private int _count;

        public static UiStack Begin(RectTransform parent, float padX = 0f, float padTop = 0f, float gap = 8f)
        {
            return new UiStack { _parent = parent, _padX = padX, _padTop = padTop, _gap = gap, _y = padTop };
        }

        public RectTransform Parent { get { return _parent; } }

        /// <summary>
        /// Total distance from the top after the rows so far — directly usable as a screen's
        /// total <c>preferredHeight</c>. Zero rows measure exactly the top padding.
        /// </summary>
        public float Height { get { return _count == 0 ? _padTop : _y - _gap; } }

        /// <summary>
        /// Place a row at the current extent. Returns the child untouched when it is null (the
        /// optional-column pattern) so callers can keep a single return path.
        /// </summary>
        public RectTransform Add(RectTransform child, float height)
        {
            if (child != null) MenuUi.Row(child, _y, height, _padX);
            Advance(height);
            return child;
        }

        /// <summary>
        /// Top-centred child of fixed width: width is authored, height stacks.
        /// </summary>
        public RectTransform AddCentered(RectTransform child, float width, float height)
        {
            if (child != null)
                MenuUi.At(child, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -_y), new Vector2(width, height));
            Advance(height);
            return child;
        }

        public void Space(float height) { _y += height; }

        private void Advance(float height) { _y += height + _gap; _count++; }
    }
}
