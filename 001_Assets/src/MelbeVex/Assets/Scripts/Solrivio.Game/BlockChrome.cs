/*
 * Three non-interactive UI graphics that draw themselves from lists of BlockQuad rectangles. The
 * first is a hazard-striped panel, the second a burst of fading cubes driven by an age value, and
 * the third a set of nested glow rings around the rect edge. Each keeps its quads in a reused
 * list. Inside OnPopulateMesh it rebuilds that list from its RectTransform rect and the current
 * PixelGrid, then hands the list to BlockQuads.Emit with the graphic's colour. The stripe and glow
 * graphics also record the grid scale they were built at, and mark their vertices dirty from
 * LateUpdate when that scale changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class HazardStripes : MaskableGraphic
    {
        private readonly List<BlockQuad> _quads = new List<BlockQuad>(96);
        private PixelGrid _grid = PixelGrid.Unit;
        /// <summary>
        /// -1 means no mesh has been built yet, so LateUpdate skips the scale check until the first
        /// Rebuild stores a real scale.
        /// </summary>
        private float _builtScale = -1f;

        public IReadOnlyList<BlockQuad> Quads => _quads;

        /// <summary>
        /// Static, so the quad list can be built without a live graphic. The output is a full-rect
        /// Ink face followed by stripe quads drawn over it. The list is left empty when the snapped
        /// rect has no area, and holds only the background when stripe length or step rounds to
        /// zero pixels.
        /// </summary>
        public static void Build(List<BlockQuad> quads, Rect r, PixelGrid grid)
        {
            quads.Clear();
            int x0 = grid.SnapX(r.xMin);
            int x1 = grid.SnapX(r.xMax);
            int y0 = grid.SnapY(r.yMin);
            int y1 = grid.SnapY(r.yMax);
            if (x1 <= x0 || y1 <= y0) return;

            quads.Add(BlockQuad.Rect(x0, y0, x1, y1, BlockStyle.Ink, BlockPart.Face));
            int length = PixelSnap.LengthPixels(CalloutBannerTuning.HazardStripe, grid.Scale);
            int step = PixelSnap.LengthPixels(CalloutBannerTuning.HazardStep, grid.Scale);
            if (length <= 0 || step <= 0) return;

            // A period of twice the stripe length makes stripes and gaps equally wide.
            int period = 2 * length;
            Color32 stripe = BlockStyle.Danger.Face;
            int band = 0;
            // Bands are step pixels tall and run from the top down; the last band is clipped at
            // y0, so it may be shorter.
            for (int top = y1; top > y0; top -= step, band++)
            {
                int bot = top - step < y0 ? y0 : top - step;
                // Parsed as period - ((band * step) % period), giving a shift in 1..period, so
                // each lower band's stripes start step pixels further left, which slants them.
                // Example: with length 4 and step 3 (period 8), band 0 starts at x0, band 1 at x0
                // - 3 and band 2 at x0 - 6.
                int shift = period - band * step % period;
                for (int left = x0 - period + shift; left < x1; left += period)
                {
                    // Stripes are clipped to the rect horizontally, and slivers left with no width
                    // are skipped.
                    int x = left < x0 ? x0 : left;
                    int e = left + length > x1 ? x1 : left + length;
                    if (e > x) quads.Add(BlockQuad.Rect(x, bot, e, top, stripe, BlockPart.Face));
                }
            }
        }

        public void Rebuild(PixelGrid grid)
        {
            _grid = grid;
            _builtScale = grid.Scale;
            Build(_quads, rectTransform.rect, grid);
        }

        /// <summary>
        /// Only marks the mesh dirty; the grid is read again in the next OnPopulateMesh.
        /// </summary>
        public void Resnap() => SetVerticesDirty();

        protected override void Awake()
        {
            base.Awake();
            // Decorative graphic, so it is excluded from UI raycasts and does not catch pointer
            // input.
            raycastTarget = false;
        }

        /// <summary>
        /// Rebuilds on every mesh population, so the quads always match the current rect and grid.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Rebuild(PixelSnap.GridFor(this));
            BlockQuads.Emit(vh, _quads, _grid, color);
        }

        private void LateUpdate()
        {
            if (_builtScale < 0f) return;
            if (PixelSnap.ScaleFor(this) != _builtScale) SetVerticesDirty();
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class BlockBurst : MaskableGraphic
    {
        public const int PoolSize = 12;
        public const float CubeDepth = 2f;
        public const float CubeLip = 1f;

        private readonly List<BlockQuad> _quads = new List<BlockQuad>(48);
        private readonly List<BlockQuad> _one = new List<BlockQuad>(4);
        private PixelGrid _grid = PixelGrid.Unit;
        /// <summary>
        /// -1 starts the age unset, so the first SetAge with any other value dirties the mesh.
        /// </summary>
        private float _age = -1f;

        public IReadOnlyList<BlockQuad> Quads => _quads;
        public int CubesDrawn { get; private set; }

        public void SetAge(float age)
        {
            // Skipping equal ages avoids re-meshing while the burst age is unchanged.
            if (_age == age) return;
            _age = age;
            SetVerticesDirty();
        }

        /// <summary>
        /// Returns how many cubes got geometry. scratch receives each cube's plate quads in turn
        /// and is reused, so its contents only matter within one iteration.
        /// </summary>
        public static int Build(List<BlockQuad> quads, List<BlockQuad> scratch, Rect r, float age, PixelGrid grid)
        {
            quads.Clear();
            if (!HudBlockWords.BurstLive(age)) return 0;
            // The tuning count is clamped to 0..PoolSize (12).
            int n = Mathf.Clamp(CalloutBannerTuning.BurstCubes, 0, PoolSize);
            int drawn = 0;
            for (int i = 0; i < n; i++)
            {
                HudBlockWords.BurstCube(i, n, age, r.width, r.height, out Vector2 offset, out float size, out float a);
                // Written as !(a > 0f), so a NaN alpha is skipped along with zero and negative
                // ones.
                if (!(a > 0f)) continue;
                Vector2 c = r.center + offset;
                Rect cr = new Rect(c.x - size * 0.5f, c.y - size * 0.5f, size, size);
                // Even-indexed cubes use Accent and odd ones LightFace.
                BlockSwatch colour = (i % 2 == 0) ? BlockStyle.Accent : BlockStyle.LightFace;

                BlockPlateMesh.Build(scratch, cr, colour, CubeDepth, CubeLip, Vector2.zero, grid);
                for (int q = 0; q < scratch.Count; q++)
                {
                    BlockQuad b = scratch[q];
                    // Each plate quad is faded by its cube's alpha before it is appended.
                    b.Colour = BlockQuads.Fade(b.Colour, a);
                    quads.Add(b);
                }
                drawn++;
            }
            return drawn;
        }

        public void Rebuild(PixelGrid grid)
        {
            _grid = grid;
            CubesDrawn = Build(_quads, _one, rectTransform.rect, _age, grid);
        }

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Rebuild(PixelSnap.GridFor(this));
            BlockQuads.Emit(vh, _quads, _grid, color);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class BlockEdgeGlow : MaskableGraphic
    {
        /// <summary>
        /// Alpha for each concentric ring, outermost first; the array length is the most rings
        /// drawn.
        /// </summary>
        public static readonly float[] BandShares = { 1f, 0.55f, 0.25f };

        private readonly List<BlockQuad> _quads = new List<BlockQuad>(12);
        private PixelGrid _grid = PixelGrid.Unit;
        private float _builtScale = -1f;

        public IReadOnlyList<BlockQuad> Quads => _quads;

        /// <summary>
        /// Builds up to three nested rings, each band pixels thick and inset one band from the
        /// previous ring. Each ring is four non-overlapping quads: full-width top and bottom
        /// strips, plus left and right strips between them. Example: a snapped rect 0..100 by 0..40
        /// with band 4 gives rings whose outer edges are 0..100/0..40, 4..96/4..36 and 8..92/8..32.
        /// </summary>
        public static void Build(List<BlockQuad> quads, Rect r, PixelGrid grid)
        {
            quads.Clear();
            int x0 = grid.SnapX(r.xMin);
            int x1 = grid.SnapX(r.xMax);
            int y0 = grid.SnapY(r.yMin);
            int y1 = grid.SnapY(r.yMax);
            int band = PixelSnap.LengthPixels(CalloutBannerTuning.GlowBand, grid.Scale);
            if (x1 <= x0 || y1 <= y0 || band <= 0) return;

            Color cyan = UiTheme.Accent;
            for (int d = 0; d < BandShares.Length; d++)
            {
                int o = x0 + d * band, i = x1 - d * band, b = y0 + d * band, t = y1 - d * band;
                int io = o + band, ii = i - band, ib = b + band, it = t - band;
                // Stops once a ring's inner edges would meet or cross, so small rects get fewer
                // rings.
                if (ii <= io || it <= ib) break;

                Color c = cyan;
                c.a = BandShares[d];
                Color32 colour = c;
                quads.Add(BlockQuad.Rect(o, it, i, t, colour, BlockPart.Face));
                quads.Add(BlockQuad.Rect(o, b, i, ib, colour, BlockPart.Face));
                quads.Add(BlockQuad.Rect(o, ib, io, it, colour, BlockPart.Face));
                quads.Add(BlockQuad.Rect(ii, ib, i, it, colour, BlockPart.Face));
            }
        }

        public void Rebuild(PixelGrid grid)
        {
            _grid = grid;
            _builtScale = grid.Scale;
            Build(_quads, rectTransform.rect, grid);
        }

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
            // Starts the graphic's own tint at white with zero alpha; that tint is what
            // OnPopulateMesh passes to BlockQuads.Emit alongside the per-ring cyan colours.
            Color c = Color.white;
            c.a = 0f;
            color = c;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Rebuild(PixelSnap.GridFor(this));
            BlockQuads.Emit(vh, _quads, _grid, color);
        }

        private void LateUpdate()
        {
            if (_builtScale < 0f) return;
            if (PixelSnap.ScaleFor(this) != _builtScale) SetVerticesDirty();
        }
    }
}
