using UnityEngine;

namespace Solrivio.Game
{
/// <summary>
/// One reload block's place and colours, resolved for the frame by
/// <see cref="AmmoBlockModel.FillStrip"/>. It feeds
/// <see cref="AmmoStripGraphic.SetPips"/> unchanged, so the strip draws the same way
/// on the base graphic and the live one above it.
/// </summary>
public struct AmmoPipDraw
{
    public float X;
    public float Y;
    public float W;
    public float H;
    public Color Face;
    public float Depth;
    public float Alpha;

    public static AmmoPipDraw At(float x, float y, float w, float h, Color face,
                                 float depth, float alpha)
    {
        AmmoPipDraw d;
        d.X = x;
        d.Y = y;
        d.W = w;
        d.H = h;
        d.Face = face;
        d.Depth = depth;
        d.Alpha = alpha;
        return d;
    }

    /// <summary>Equal after quantising offsets and alpha — the graphic's dirty test.</summary>
    public bool SameAs(AmmoPipDraw o)
        => HudWrite.QuantiseOffset(X) == HudWrite.QuantiseOffset(o.X) &&
           HudWrite.QuantiseOffset(Y) == HudWrite.QuantiseOffset(o.Y) &&
           W == o.W && H == o.H && Depth == o.Depth && Face == o.Face &&
           HudWrite.QuantiseAlpha(Alpha) == HudWrite.QuantiseAlpha(o.Alpha);
}

/// <summary>The ammunition block's fixed structure, in overlay artwork units.</summary>
public static class AmmoBlockLayout
{
    public const float Width = 318f;
    public const float Height = 120f;
    public const float Inset = 12f;

    public static float StripRoom => Width - 2f * Inset;
    public static float LabelRoom => Width - 2f * Inset;

    public const float NumeralRightX = Width - 75f;
    public const float ReserveRightX = Width - Inset;
    public const float NumeralBoxWidth = 120f;

    public static float NumeralHeight => BlockStyle.Num.GlyphHeight;
    public static float NumeralBottom => Row2Middle - NumeralHeight * 0.5f;

    public const float Row1Bottom = 87f;
    public const float Row1Top = 111f;
    public const float Row1Middle = 99f;
    public const float Row2Bottom = 33f;
    public const float Row2Top = 81f;
    public const float Row2Middle = 57f;

    /// <summary>Room the row's side label gets beside a silhouette of iconWidth.</summary>
    public static float LabelWidthBeside(float iconWidth)
    {
        float w = LabelRoom;
        if (iconWidth > 0f) w -= iconWidth + AmmoBlockTuning.SilhouetteGap;
        return w > 0f ? w : 0f;
    }

    /// <summary>Whether a label of labelWidthAtMin (at the label minimum size) sits
    /// beside an icon of iconWidth without running off the row.</summary>
    public static bool LabelFitsBeside(float labelWidthAtMin, float iconWidth)
        => labelWidthAtMin <= LabelWidthBeside(iconWidth) + 0.5f;

    /// <summary>The ammo strip's vertical extent.</summary>
    public const float StripBottom = 12f;
    public const float StripTop = 27f;

    /// <summary>The side silhouette's bottom: Row1Bottom, lifted by half (floored) of
    /// the room left when heightRef is below the silhouette height.</summary>
    public static float SilhouetteBottom(float heightRef)
    {
        float lift = AmmoBlockTuning.SilhouetteHeight - heightRef;
        if (!(lift > 0f)) lift = 0f;
        return Row1Bottom + Mathf.Floor(lift * 0.5f);
    }

    /// <summary>Rounds a point inside a frame to whole physical pixels and returns it
    /// relative to the frame again.</summary>
    public static Vector2 SnapToPixels(PixelGrid grid, Vector2 frameMin, Vector2 point)
    {
        float px = PixelSnap.Round(grid.ToPhysicalX(frameMin.x + point.x));
        float py = PixelSnap.Round(grid.ToPhysicalY(frameMin.y + point.y));
        return new Vector2(grid.ToLocalX(px) - frameMin.x, grid.ToLocalY(py) - frameMin.y);
    }

    /// <summary>Width of one reload row block when the strip room holds
    /// <paramref name="blocks"/> of them, separated by the pip gap.</summary>
    public static float ReloadBlockWidth(int blocks)
    {
        if (blocks <= 0) return 0f;
        float gap = HudCoreTuning.PipGap;
        return Mathf.Floor((StripRoom - (blocks - 1) * gap) / blocks);
    }
}
}
