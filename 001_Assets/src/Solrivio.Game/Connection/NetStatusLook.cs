using System;

namespace Solrivio.Game;

/// <summary>How the connection label looks: the word, the warning glyph beside it and their placement.</summary>
public static class NetStatusLook
{
    public const string Word = "CONNECTION";

    public const float LabelTracking = 2f;

    /// <summary>The widest measured label width that is still trusted.</summary>
    public const float LabelBoxWidth = 200f;
    /// <summary>The clear air kept between the row and a showing score readout.</summary>
    public const float PerfGap = 16f;

    /// <summary>The width used when the label measured no usable width.</summary>
    public const float LabelWidthFallback = 125f;

    /// <summary>The word-to-icon gap.</summary>
    public const float IconGap = 3f;
    /// <summary>The glyph side in pixels.</summary>
    public const float IconSide = 21f;
    public const float IconDrop = 1f;

    /// <summary>The row's right edge: the margin, plus the score readout's width and gap when it shows,
    /// rounded to whole pixels.</summary>
    public static float RightEdge(float margin, bool perfShowing, float perfWidth)
    {
        float right = margin;
        if (perfShowing && perfWidth > 0f && !float.IsInfinity(perfWidth)) right += perfWidth + PerfGap;
        return -(float)Math.Round((double)right, MidpointRounding.AwayFromZero);
    }

    /// <summary>The glyph's top, centred on the label and floored to a whole pixel.</summary>
    public static float IconTop(float labelTop, float labelHeight)
    {
        return (float)Math.Floor(labelTop + (labelHeight - IconSide) * 0.5f);
    }

    /// <summary>The glyph's left offset: the label width plus the gap.</summary>
    public static float IconRight(float labelWidth)
    {
        return LabelWidth(labelWidth) + IconGap;
    }

    /// <summary>The span from the word's left edge to the icon's right edge.</summary>
    public static float RowWidth(float labelWidth)
    {
        return IconRight(labelWidth) + IconSide;
    }

    /// <summary>The measured label width, or the fallback when it is not positive or not under
    /// <see cref="LabelBoxWidth"/>.</summary>
    public static float LabelWidth(float measured)
    {
        if (!(measured > 0f) || !(measured < LabelBoxWidth)) return LabelWidthFallback;
        return measured;
    }
}
