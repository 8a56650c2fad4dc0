using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Pure geometry of the pre-match "deploy" card. No MonoBehaviour, no scene
    /// reference, no Unity Canvas type: it is the decision core
    /// <see cref="DeployCard"/> draws from, so the way the card sizes can be read
    /// one function at a time without standing up a scene or a match.
    ///
    /// Changing what the card shows or how big it is becomes a change to values in
    /// <see cref="DeployCardTuning"/> and a recalculation here.
    /// </summary>
    public static class DeployCardLayout
    {
        // A default card width when the canvas rect reads zero (an editor/test
        // stub). Never an on-device width.
        public const float FallbackCanvasWidth = 1920f;

        // Every key the strip shows is the strip size — held as a named fact so a
        // control default and the wiring that builds each control's style read the
        // same value, not two copies of it.
        public const BlockKeycapSize KeySize = BlockKeycapSize.Strip;

        // A size floored at the on-device gameplay glyph floor.
        public static float Floored(float size, float pixelsPerUnit) => Mathf.Max(size, HudTextStyle.GameplayFloorFor(pixelsPerUnit));

        /// <summary>The on-device floor in canvas units at this scale.</summary>
        public static float FloorPx(float pixelsPerUnit) => HudTextStyle.FloorPxFor(pixelsPerUnit);

        /// <summary>The strip-word label's size at the on-device floor.</summary>
        public static float LabelSizeFor(float pixelsPerUnit) => Floored(DeployCardTuning.LabelSize, pixelsPerUnit);

        /// <summary>
        /// A strip word's measured width at that size, less the per-letter spacing
        /// the measured label includes for every letter.
        /// </summary>
        public static float MeasureWord(string word, float size)
        {
            if (string.IsNullOrEmpty(word) || !(size > 0f)) return 0f;
            return BlockKeycapLook.MeasureLabel(word, size) - BlockKeycapLook.BoldSpacingEm * size * word.Length;
        }

        /// <summary>One strip item's width: its key caps with
        /// <see cref="DeployCardTuning.CapGap"/> between consecutive caps, then
        /// <see cref="DeployCardTuning.LabelGap"/> and its word — no trailing gap
        /// when there is no word.</summary>
        public static float ItemWidth(float capsWidth, int capCount, float wordWidth)
        {
            var capGaps = capCount > 1 ? (capCount - 1) * DeployCardTuning.CapGap : 0f;
            var word = wordWidth > 0f ? DeployCardTuning.LabelGap + wordWidth : 0f;
            return Mathf.Max(0f, capsWidth) + capGaps + word;
        }

        /// <summary>The keycap the strip draws for one label, at
        /// <see cref="KeySize"/> and the on-device floor.</summary>
        public static BlockKeycapLayout KeyLayout(string label, float pixelsPerUnit) =>
            BlockKeycapLook.Layout(label, KeySize, pixelsPerUnit, FloorPx(pixelsPerUnit));

        /// <summary>Fills <paramref name="widths"/> with each label's items'
        /// widths and reports the tallest of their caps.</summary>
        public static void ItemWidths(IList<DeployControl> controls, float pixelsPerUnit, float[] widths, out float capHeight)
        {
            capHeight = 0f;
            if (controls == null || widths == null) return;
            var wordSize = LabelSizeFor(pixelsPerUnit);
            for (var i = 0; i < controls.Count && i < widths.Length; i++)
            {
                var control = controls[i];
                var capsWidth = 0f;
                var capCount = control.Keys != null ? control.Keys.Length : 0;
                for (var k = 0; k < capCount; k++)
                {
                    var cap = KeyLayout(control.Keys[k].Label, pixelsPerUnit);
                    capsWidth += cap.Width;
                    if (cap.Height > capHeight) capHeight = cap.Height;
                }
                widths[i] = ItemWidth(capsWidth, capCount, MeasureWord(control.Word, wordSize));
            }
        }

        /// <summary>One strip line's height: the caps' height plus their depth, or
        /// the label's line box if taller, floored at
        /// <see cref="DeployCardTuning.LineHeight"/> so short caps still read as one
        /// row.</summary>
        public static float LineHeightFor(float capHeight, float labelSize) =>
            Mathf.Max(DeployCardTuning.LineHeight,
                Mathf.Max(capHeight + BlockKeycapLook.Depth, labelSize * DeployCardTuning.LineBoxFactor));

        /// <summary>The card width to use on a canvas of this width — the fixed
        /// <see cref="DeployCardTuning.CardWidth"/>, clamped to
        /// <see cref="DeployCardTuning.SideMargin"/> of width on each side.</summary>
        public static float CardWidthFor(float canvasWidth)
        {
            var width = canvasWidth > 0f ? canvasWidth : FallbackCanvasWidth;
            return Mathf.Max(0f, Mathf.Min(DeployCardTuning.CardWidth, width - 2f * DeployCardTuning.SideMargin));
        }

        /// <summary>Greedy wrap: fills indices [0, count) in order into
        /// lines of total width at most <paramref name="maxWidth"/>; a single item
        /// always fits its own line even past it. Fills <paramref name="lineStarts"/>
        /// and returns the line count.</summary>
        public static int Wrap(float[] widths, int count, float gap, float maxWidth, int[] lineStarts)
        {
            if (widths == null || lineStarts == null || count <= 0) return 0;
            var natural = Greedy(widths, count, gap, maxWidth, null);
            var widest = 0f;
            for (var i = 0; i < count; i++) if (widths[i] > widest) widest = widths[i];
            // Balance: the narrowest width that keeps the same line count as the
            // natural wrap, bisected to a quarter unit, so the lines come out near
            // equal instead of one being full and the other a sliver. At most 40
            // halvings.
            var lo = widest;
            var hi = Mathf.Max(widest, maxWidth);
            if (Greedy(widths, count, gap, lo, null) <= natural) hi = lo;
            for (var i = 0; i < 40 && (hi - lo) > 0.25f; i++)
            {
                var mid = 0.5f * (lo + hi);
                if (Greedy(widths, count, gap, mid, null) <= natural) hi = mid;
                else lo = mid;
            }
            return Greedy(widths, count, gap, hi, lineStarts);
        }

        static int Greedy(float[] widths, int count, float gap, float limit, int[] lineStarts)
        {
            var lines = 1;
            if (lineStarts != null) lineStarts[0] = 0;
            var width = widths[0];
            for (var i = 1; i < count; i++)
            {
                var next = width + gap + widths[i];
                if (next <= limit + 0.01f) { width = next; continue; }
                if (lineStarts != null && lines < lineStarts.Length) lineStarts[lines] = i;
                lines++;
                width = widths[i];
            }
            return lines;
        }

        /// <summary>One item line's natural width: widths plus
        /// <paramref name="gap"/> between consecutive items of the
        /// <paramref name="lines"/>-way wrap described by <paramref name="lineStarts"/>.</summary>
        public static float LineWidth(float[] widths, int count, float gap, int[] lineStarts, int lines, int line)
        {
            if (widths == null || lineStarts == null || line < 0 || line >= lines) return 0f;
            var start = lineStarts[line];
            var end = line + 1 < lines ? lineStarts[line + 1] : count;
            var total = 0f;
            for (var i = start; i < end; i++) total += (i > start ? gap : 0f) + widths[i];
            return total;
        }

        /// <summary>
        /// The card's whole geometry: its box size, and the top of every band
        /// stacked top-down inside it. The width comes from
        /// <see cref="CardWidthFor"/>; only a full card with items reserves a
        /// wrapped keys strip between the goal and the CTA.
        /// </summary>
        public static DeployCardPlan Plan(
            bool full, float canvasWidth, float pixelsPerUnit,
            float[] widths, int count, float capHeight, int[] lineStarts)
        {
            var plan = new DeployCardPlan();
            plan.Full = full;
            plan.Width = CardWidthFor(canvasWidth);
            plan.InnerWidth = Mathf.Max(0f, plan.Width - 2f * DeployCardTuning.PadX);
            plan.LabelSize = LabelSizeFor(pixelsPerUnit);
            plan.GoalHeight = Mathf.Max(
                DeployCardTuning.GoalHeight,
                Floored(DeployCardTuning.GoalMinSize, pixelsPerUnit) * DeployCardTuning.LineBoxFactor);
            // Uniform line pitch sized by the caps it actually holds, floored at the
            // authored LineHeight so short caps stay one proper row.
            plan.LineHeight = LineHeightFor(capHeight, plan.LabelSize);
            plan.Fits = true;

            var y = full ? DeployCardTuning.PadTopFull : DeployCardTuning.PadTopCompact;

            plan.TitleTop = y;
            y += DeployCardTuning.TitleHeight + (full ? DeployCardTuning.TitleGoalGapFull : DeployCardTuning.TitleGoalGapCompact);
            plan.GoalTop = y;
            y += plan.GoalHeight;
            if (full && count > 0 && widths != null && lineStarts != null)
            {
                y += DeployCardTuning.GoalStripGap;
                plan.StripTop = y;
                // The strip wraps within the card's inner width; Fits reports
                // whether its widest line still fits there.
                plan.Lines = Wrap(widths, count, DeployCardTuning.ItemGap, plan.InnerWidth, lineStarts);
                for (var line = 0; line < plan.Lines; line++)
                    plan.Widest = Mathf.Max(
                        plan.Widest,
                        LineWidth(widths, count, DeployCardTuning.ItemGap, lineStarts, plan.Lines, line));
                plan.Fits = plan.Widest <= plan.InnerWidth + 0.01f;
                plan.StripHeight = plan.Lines * plan.LineHeight
                                 + Mathf.Max(0, plan.Lines - 1) * DeployCardTuning.LineGap;
                y += plan.StripHeight + DeployCardTuning.StripCtaGap;
            }
            else
            {
                plan.StripTop = y;
                y += full ? DeployCardTuning.StripCtaGap : DeployCardTuning.GoalCtaGapCompact;
            }

            plan.CtaTop = y;
            y += DeployCardTuning.CtaHeight + (full ? DeployCardTuning.PadBottomFull : DeployCardTuning.PadBottomCompact);
            plan.Height = y;
            return plan;
        }

        // The bottom edge of the hero-sized count, in canvas units.
        public static float CountBottomY(float pixelsPerUnit)
        {
            var scale = PixelSnap.SaneScale(pixelsPerUnit);
            var countHalf = 0.5f * (BlockGlyphs.Height(PixelSnap.CellPixels(BlockStyle.Hero.Cell, scale)) / scale);
            return DeployCardTuning.CountY - countHalf;
        }

        /// <summary>The deploy card's centre: lowered by the card's own height so
        /// the body stays clear of the count, but never above
        /// <see cref="DeployCardTuning.CentreY"/>, so a roomy card still lands
        /// where it did.</summary>
        public static float CentreYFor(float height, float pixelsPerUnit)
        {
            var countBottom = CountBottomY(pixelsPerUnit);
            var byCard = countBottom - DeployCardTuning.CountGap - 0.5f * height;
            return Mathf.Min(DeployCardTuning.CentreY, byCard);
        }

        public static float TopY(float height, float pixelsPerUnit) => CentreYFor(height, pixelsPerUnit) + 0.5f * height;

        // The drop shadow the frame adds behind its bottom edge.
        public static float BottomY(float height, float pixelsPerUnit) =>
            CentreYFor(height, pixelsPerUnit) - 0.5f * height - DeployCardTuning.Depth;

        // Shorthands at a scale of one pixel per unit.
        public static float TopY(float height) => TopY(height, 1f);

        public static float BottomY(float height) => BottomY(height, 1f);
    }
}
