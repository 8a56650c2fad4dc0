/*
 * A Unity UI graphic that shows either a string or an icon as cube text. It holds the content,
 * cell, swatch, alignment and reveal, and hands them to a BlockTextMesh when the canvas asks for
 * vertices. Each setter returns early when nothing changed, dirties vertices on a visible change,
 * and dirties layout only when the measured size can change. OnPopulateMesh rebuilds through the
 * memoised mesh at the current pixel grid. LateUpdate dirties the vertices again when the grid's
 * scale differs from the last build. The preferred size comes from the mesh's own width and height
 * math.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    /// <summary>
    /// A string or an icon drawn as cubes.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class BlockText : MaskableGraphic, ILayoutElement
    {
        [SerializeField] string _text = string.Empty;
        BlockCell _cell = BlockStyle.Num;
        BlockSwatch _swatch = BlockSwatch.From(BlockStyle.Text);
        TextAnchor _alignment = TextAnchor.MiddleCenter;

        float _reveal = 1f;

        readonly BlockTextMesh _mesh = new BlockTextMesh();
        /// <summary>
        /// -1 means never built; LateUpdate does nothing until the first Rebuild records a scale.
        /// </summary>
        float _builtScale = -1f;
        public string Text
        {
            get { return _hasIcon ? string.Empty : _text; }
            set { SetText(value); }
        }

        /// <summary>Switches the content to a string; an unchanged string changes nothing.</summary>
        public bool SetText(string s)
        {
            if (s == null)
            {
                s = string.Empty;
            }

            if (!_hasIcon && string.Equals(s, _text))
            {
                return false;
            }

            // Layout is dirtied only when the column count differs or an icon was showing, since
            // strings of equal column count measure the same.
            bool width = _hasIcon || BlockGlyphs.Columns(s) != BlockGlyphs.Columns(_text);
            _text = s;
            _hasIcon = false;
            if (width)
            {
                SetLayoutDirty();
            }

            SetVerticesDirty();
            return true;
        }

        public bool SetIcon(BlockIcon icon)
        {
            if (_hasIcon && _icon == icon)
            {
                return false;
            }

            // Icons are square, so only a change of size, or a switch from text, alters the
            // layout.
            bool size = !_hasIcon || BlockIcons.Size(icon) != BlockIcons.Size(_icon);
            _hasIcon = true;
            _icon = icon;
            if (size)
            {
                SetLayoutDirty();
            }

            SetVerticesDirty();
            return true;
        }

        bool _hasIcon;
        BlockIcon _icon;
        public bool HasIcon { get { return _hasIcon; } }
        public BlockIcon Icon { get { return _icon; } }

        public BlockCell Cell
        {
            get { return _cell; }
            set
            {
                // The new cell is stored either way; only a change in cell, depth or lip dirties
                // layout and vertices.
                bool sameSize = value.Cell == _cell.Cell && value.Depth == _cell.Depth && value.Lip == _cell.Lip;
                _cell = value;
                if (sameSize)
                {
                    return;
                }

                SetLayoutDirty();
                SetVerticesDirty();
            }
        }

        public BlockSwatch Swatch
        {
            get { return _swatch; }
            set
            {
                if (value.Face == _swatch.Face && value.Lip == _swatch.Lip
                    && value.SideRight == _swatch.SideRight && value.SideBottom == _swatch.SideBottom)
                {
                    return;
                }

                _swatch = value;
                SetVerticesDirty();
            }
        }

        public void SetFace(Color face)
        {
            Swatch = BlockSwatch.From(face);
        }

        bool _onWorld;

        /// <summary>In world space the sides are drawn in the translucent ink drop shade.</summary>
        public bool OnWorld
        {
            get { return _onWorld; }
            set
            {
                if (_onWorld == value)
                {
                    return;
                }

                _onWorld = value;
                SetVerticesDirty();
            }
        }

        public TextAnchor Alignment
        {
            get { return _alignment; }
            set
            {
                if (_alignment == value)
                {
                    return;
                }

                _alignment = value;
                SetVerticesDirty();
            }
        }

        public float Reveal
        {
            get { return _reveal; }
            set
            {
                float clamped = float.IsNaN(value) ? 1f : Mathf.Clamp01(value);
                if (_reveal == clamped)
                {
                    return;
                }

                _reveal = clamped;
                SetVerticesDirty();
            }
        }

        public void SetStampAge(float age)
        {
            // Text is timed by its character count, spaces included, and an icon as one glyph;
            // these are the same counts the mesh uses for Glyphs.
            float span = UiMotion.StampAssemblySeconds(_hasIcon ? 1 : _text.Length);
            if (!(age > 0f))
            {
                Reveal = 0f;
                return;
            }

            // Age becomes a fraction of the span, clamped by the Reveal setter. For example, 0.25
            // s into a 0.5 s span gives 0.5. A zero span shows everything at once.
            Reveal = span > 0f ? age / span : 1f;
        }

        public float PreferredWidth
        {
            get
            {
                PixelGrid grid = PixelSnap.GridFor(this);
                return _hasIcon ? BlockTextMesh.WidthOf(_icon, _cell, grid) : BlockTextMesh.WidthOf(_text, _cell, grid);
            }
        }

        public float PreferredHeight
        {
            get
            {
                PixelGrid grid = PixelSnap.GridFor(this);
                // An icon is square, so its width also serves as its height.
                return _hasIcon ? BlockTextMesh.WidthOf(_icon, _cell, grid) : BlockTextMesh.HeightOf(_cell, grid);
            }
        }

        /// <summary>How many times the mesh was actually rebuilt - the number a test reads to
        /// prove an idle HUD is idle.</summary>
        public int RebuildCount { get { return _mesh.Rebuilds; } }

        public IReadOnlyList<BlockQuad> Quads { get { return _mesh.Quads; } }

        /// <summary>The pixel grid this text was last built at.</summary>
        public PixelGrid Grid { get { return _mesh.Pixels; } }

        public bool Rebuild(PixelGrid grid)
        {
            // The scale is recorded before building so LateUpdate can compare the current scale
            // against it.
            _builtScale = grid.Scale;
            Rect rect = rectTransform.rect;
            // Returns false when the memoised mesh found nothing changed.
            return _hasIcon
                ? _mesh.BuildIcon(_icon, _cell, _swatch, _onWorld, _alignment, rect, grid, _reveal)
                : _mesh.Build(_text, _cell, _swatch, _onWorld, _alignment, rect, grid, _reveal);
        }

        /// <summary>Marks the vertices dirty; the mesh itself rebuilds only when the text, cell,
        /// swatch, world flag, alignment, rect or pixel grid changed.</summary>
        public void Resnap()
        {
            SetVerticesDirty();
        }

        protected override void Awake()
        {
            base.Awake();
            // Cube text does not take pointer raycasts, so it does not block UI behind it.
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Rebuild(PixelSnap.GridFor(this));
            // Rebuild returns early when inputs match, so repopulating an unchanged text reuses
            // the stored quads; the graphic's color is passed to Emit.
            BlockQuads.Emit(vh, _mesh.Quads, _mesh.Pixels, color);
        }

        protected virtual void LateUpdate()
        {
            if (_builtScale < 0f)
            {
                return;
            }

            // When the pixel scale has moved since the last build, the vertices are dirtied so the
            // next populate rebuilds on the new grid.
            if (PixelSnap.ScaleFor(this) != _builtScale)
            {
                SetVerticesDirty();
            }
        }

        // Width is the cube grid; height is the body alone.
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        /// <summary>
        /// Neither axis is flexible: layout gets no minimum, the measured preferred size, and -1
        /// for both flexible sizes.
        /// </summary>
        public virtual float minWidth { get { return 0f; } }
        public virtual float preferredWidth { get { return PreferredWidth; } }
        public virtual float flexibleWidth { get { return -1f; } }
        public virtual float minHeight { get { return 0f; } }
        public virtual float preferredHeight { get { return PreferredHeight; } }
        public virtual float flexibleHeight { get { return -1f; } }
        public virtual float maxWidth { get { return float.PositiveInfinity; } }
        public virtual float maxHeight { get { return float.PositiveInfinity; } }
        public virtual int layoutPriority { get { return 0; } }
    }
}
