using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
/// <summary>
/// Draws the ammo block's pips as beveled panel blocks, one set of quads per pip.
/// SetPips compares the whole list — count + values — before dirtying; Rebuild
/// builds the quads from the committed pips, which OnPopulateMesh emits.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class AmmoStripGraphic : MaskableGraphic
{
    public int Count => _count;

    /// <summary>Pip i of the set last committed, in the model's vocabulary.</summary>
    public AmmoPipDraw Pip(int i)
        => i < 0 || i >= _count ? default : _pips[i];

    public int Changes { get; private set; }

    /// <summary>The geometry the graphic emits from.</summary>
    public IReadOnlyList<BlockQuad> Quads => _quads;

    public bool SetPips(AmmoPipDraw[] pips, int count)
    {
        if (count < 0) count = 0;
        if (pips == null) count = 0;
        if (count > _pips.Length)
        {
            int n = _pips.Length;
            while (n < count) n *= 2;
            Array.Resize(ref _pips, n);
        }
        bool same = count == _count;
        for (int i = 0; same && i < count; i++) same = _pips[i].SameAs(pips[i]);
        if (same) return false;
        for (int i = 0; i < count; i++) _pips[i] = pips[i];
        _count = count;
        Changes++;
        SetVerticesDirty();
        return true;
    }

    /// <summary>Build the beveled-panel quads for every committed pip into
    /// <see cref="Quads"/>. Separate from OnPopulateMesh so the structure is measurable
    /// headless; no pips → no quads.</summary>
    public void Rebuild(PixelGrid grid)
    {
        _grid = grid;
        _builtScale = grid.Scale;
        _quads.Clear();
        Rect rect = rectTransform.rect;
        for (int i = 0; i < _count; i++)
        {
            AmmoPipDraw p = _pips[i];
            // A pip with no visibility or no size is simply absent.
            if (!(p.Alpha > 0f && p.W > 0f && p.H > 0f)) continue;
            Color colour = p.Face;
            colour.a *= Mathf.Clamp01(p.Alpha);
            var sw = BlockSwatch.From(colour, colour);
            BlockPlateMesh.Build(_scratch,
                new Rect(rect.xMin + p.X, rect.yMin + p.Y, p.W, p.H),
                sw, p.Depth, 0f, Vector2.zero, grid);
            for (int q = 0; q < _scratch.Count; q++) _quads.Add(_scratch[q]);
        }
    }

    protected override void Awake()
    {
        base.Awake();
        // The strip is not interactive.
        raycastTarget = false;
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        Rebuild(PixelSnap.GridFor(this));
        BlockQuads.Emit(vh, _quads, _grid, color);
    }

    private void LateUpdate()
    {
        // A screen-size change moves the pips with no SetVerticesDirty of the strip's.
        if (_builtScale < 0f) return;   // never populated yet
        if (PixelSnap.ScaleFor(this) != _builtScale) SetVerticesDirty();
    }

    private AmmoPipDraw[] _pips = new AmmoPipDraw[AmmoBlockModel.BaseCapacity];

    private int _count;
    private readonly List<BlockQuad> _quads = new List<BlockQuad>(192);
    private readonly List<BlockQuad> _scratch = new List<BlockQuad>(4);
    private PixelGrid _grid = PixelGrid.Unit;
    private float _builtScale = -1f;
}
}
