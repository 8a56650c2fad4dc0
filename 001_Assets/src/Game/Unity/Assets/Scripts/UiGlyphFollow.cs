using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// Ornament chevrons placed on the measured ink of a label rather than on its layout edge:
    /// the chevron sits beside the text bounds, vertically centred on them, <see cref="Gap"/> away.
    /// </summary>
    public sealed class UiGlyphFollow : MonoBehaviour
    {
        /// <summary>Ink to chevron, each side.</summary>
        public const float Gap = 0f;

        [System.NonSerialized] public TMP_Text Label;
        public bool Trailing;

        private string _text;
        private Vector2 _size;
        private TextAlignmentOptions _align;
        private float _fontSize;
        private bool _placed;

        /// <summary>
        /// The label was restyled after the last <see cref="Place"/>: forces the next frame to place
        /// the chevron again.
        /// </summary>
        public void Invalidate()
        {
            _placed = false;
        }

        private void LateUpdate()
        {
            if (Label == null) return;
            // Re-placed only when the inputs the placement reads have changed.
            var n = Label.text;
            if (_placed && ReferenceEquals(n, _text) && Label.rectTransform.rect.size == _size
                && Label.alignment == _align && Mathf.Approximately(Label.fontSize, _fontSize)) return;
            Place();
        }

        /// <summary>Anchor this object's pivot at the ink edge plus <see cref="Gap"/>, vertically centred.</summary>
        public void Place()
        {
            if (Label == null) return;
            _text = Label.text;
            _size = Label.rectTransform.rect.size;
            _align = Label.alignment;
            _placed = true;
            var me = transform as RectTransform;
            if (me == null) return;
            Label.ForceMeshUpdate();
            _fontSize = Label.fontSize; // read after the mesh update, so an auto-sized label reports its fitted size
            // Empty text is no ink: the chevron is hidden rather than placed on stale bounds.
            bool blank = Label.textInfo == null || Label.textInfo.characterCount == 0;
            var g = GetComponent<Graphic>();
            if (g != null) g.enabled = !blank;
            if (blank) return;

            Bounds ink = Label.textBounds;
            var p = Label.rectTransform.pivot;
            me.anchorMin = p;
            me.anchorMax = p;
            me.pivot = new Vector2(Trailing ? 0f : 1f, 0.5f);
            me.anchoredPosition = new Vector2(Trailing ? ink.max.x + Gap : ink.min.x - Gap,
                ink.center.y);
        }
    }
}
