/*
 * Decides whether and how kill-tag pips are drawn over the world. Mutable tuning statics feed pure
 * rule functions that gate visibility, fade by distance, blink near expiry and lay each pip out as
 * axis-aligned rectangles. KillTagPipTracker keeps per-slot state across frames for up to MaxPips
 * slots. The caller reports each slot's activity through Observe and records screen placement with
 * Place. Observe then uses the last placement to decide whether a disappearing tag bursts. Tuning
 * fields are read on every call, so edits apply at once, and ResetTuning restores the initial
 * values.
 */
using System;

namespace Solrivio.Game
{
    public static class KillTagHudTuning
    {
        /// <summary>
        /// Restores every field to the same value as its initializer below, so a new field must be
        /// added in both places.
        /// </summary>
        public static void ResetTuning()
        {
            // NearMetres and FarMetres are the inclusive bounds used by InRange; FarMetres also
            // ends the DistanceAlpha ramp.
            NearMetres = 5f;
            FarMetres = 35f;
            // Distance up to which DistanceAlpha returns full opacity.
            FullAlphaMetres = 10f;
            // Opacity at and beyond FarMetres; clamped to 0..1 where it is used.
            FarAlpha = 0.55f;
            // Extra gap above the anchor used by Raise; negative values count as 0.
            LiftPx = 4f;
            // Length of the final part of a tag's lifetime during which BlinkAlpha pulses.
            BlinkWindowSeconds = 5f;
            // Capped at KillTagHudRules.MaxBlinkHz by BlinkRate; zero or negative turns blinking
            // off.
            BlinkHz = 2f;
            // Lowest opacity reached by the blink, clamped to 0..1, with NaN treated as 1 (no
            // visible blink).
            BlinkLow = 0.35f;
            // A tag bursts on leaving only if its last recorded distance is at most this many
            // metres.
            BurstMetres = 3f;
            BurstScale = 1.8f;
            BurstSeconds = 0.22f;
            // Tags that vanish within this many seconds of their lifetime's end are treated as
            // expiring and do not burst.
            ExpirySlackSeconds = 0.5f;
            // Time Approach takes to cross the whole 0..1 range; zero or less makes it snap.
            FadeSeconds = 0.15f;
        }

        public static float NearMetres = 5f;
        public static float FarMetres = 35f;
        public static float FullAlphaMetres = 10f;
        public static float FarAlpha = 0.55f;
        public static float LiftPx = 4f;
        public static float BlinkWindowSeconds = 5f;
        public static float BlinkHz = 2f;
        public static float BlinkLow = 0.35f;
        public static float BurstMetres = 3f;
        public static float BurstScale = 1.8f;
        public static float BurstSeconds = 0.22f;
        public static float ExpirySlackSeconds = 0.5f;
        public static float FadeSeconds = 0.15f;
    }

    /// <summary>
    /// One axis-aligned rectangle of a pip in pixels relative to the pip centre with y pointing up,
    /// from lower-left (X0, Y0) to upper-right (X1, Y1); Parts places Drop pieces at negative y,
    /// below the shape.
    /// </summary>
    public struct KillTagPipPart
    {
        public KillTagPipInk Ink;
        public string Name;
        public float X0;
        public float Y0;
        public float X1;
        public float Y1;

        public KillTagPipPart(KillTagPipInk ink, string name, float x0, float y0, float x1, float y1)
        {
            Ink = ink; Name = name; X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
        }

        public float Width { get { return X1 - X0; } }
        public float Height { get { return Y1 - Y0; } }
        public float CentreX { get { return (X0 + X1) * 0.5f; } }
        public float CentreY { get { return (Y0 + Y1) * 0.5f; } }
    }

    public static class KillTagHudRules
    {
        /// <summary>
        /// Sizes every per-slot array in KillTagPipTracker; valid slots are 0..11.
        /// </summary>
        public const int MaxPips = 12;
        public const float DiamondSize = 18f;
        public const float SquareSize = 16f;
        public const float BarWidth = 25f;
        public const float BarHeight = 4f;
        public const float OutlinePx = 2f;
        public const float DropPx = 2f;
        public const float DenyPlateShare = 0.86f;
        public const float MaxBlinkHz = 2f;

        /// <summary>
        /// Matches the Square layout, which writes 6 Drop, 12 Rim, 2 Face and 1 Bar part; Parts
        /// refuses any buffer shorter than this, even for the 6-part diamond.
        /// </summary>
        public const int MaxParts = 21;

        public static bool PipsOn(bool usesTags, bool hardcore, bool inKillcam,
                                  bool photo, bool holding, bool matchOver, bool scoped)
        {
            // True only when the mode uses tags and none of the six suppressing states is set.
            return usesTags && !hardcore && !inKillcam
                && !photo && !holding && !matchOver && !scoped;
        }

        public static bool InRange(float distance)
        {
            return distance >= KillTagHudTuning.NearMetres
                && distance <= KillTagHudTuning.FarMetres;
        }

        public static bool PipInPicture(float x, float y, float depth,
                                        float canvasWidth, float canvasHeight)
        {
            // Rejects points at or behind the camera plane and a NaN depth; x and y are
            // canvas-centred, as produced by ViewportToLocal.
            if (!(depth > 0f)) return false;
            float halfWidth = canvasWidth * 0.5f;
            float halfHeight = canvasHeight * 0.5f;
            return x >= -halfWidth && x <= halfWidth
                && y >= -halfHeight && y <= halfHeight;
        }

        public static float DistanceAlpha(float distance)
        {
            // Linear fade from 1 at FullAlphaMetres to FarAlpha at FarMetres. With the defaults,
            // 22.5 m gives 1 + (0.55 - 1) * 12.5 / 25 = 0.775.
            float near = KillTagHudTuning.FullAlphaMetres;
            float far = KillTagHudTuning.FarMetres;
            float farAlpha = Clamp01(KillTagHudTuning.FarAlpha);
            if (distance <= near) return 1f;
            // A distance at or past far, a NaN distance, or a range where far is not above near
            // all yield the far opacity instead of dividing by a non-positive span.
            if (!(distance < far) || !(far > near)) return farAlpha;
            return 1f + (farAlpha - 1f) * (distance - near) / (far - near);
        }

        /// <summary>
        /// Moves current toward target by dt / FadeSeconds per call without overshooting. With
        /// FadeSeconds 0.15 and dt 0.03 the step is 0.2, so going from 0 to 1 takes five calls.
        /// </summary>
        public static float Approach(float current, float target, float dt)
        {
            // Both values are clamped to 0..1 first, with NaN becoming 0, so a bad input cannot
            // stick the fade.
            if (!(target > 0f)) target = 0f;
            else if (target > 1f) target = 1f;
            if (!(current >= 0f)) current = 0f;
            else if (current > 1f) current = 1f;

            float span = KillTagHudTuning.FadeSeconds;
            // No fade time means jump straight to the target; no elapsed time returns the clamped
            // current value.
            if (!(span > 0f)) return target;
            if (!(dt > 0f)) return current;
            float step = dt / span;
            if (current < target)
                return current + step >= target ? target : current + step;
            return current - step <= target ? target : current - step;
        }

        public static KillTagPipShape ShapeFor(bool deny)
        {
            return deny ? KillTagPipShape.Square : KillTagPipShape.Diamond;
        }

        /// <summary>
        /// Side of a square whose tip-to-tip diagonal is given: 18 gives about 12.73. A
        /// non-positive or NaN input gives 0.
        /// </summary>
        public static float DiamondSide(float tipToTip)
        {
            if (!(tipToTip > 0f)) return 0f;
            return (float)(tipToTip / Math.Sqrt(2d));
        }

        public static float HalfHeight(KillTagPipShape shape)
        {
            // Diamond: side 12.73 plus the drop on both sides is 16.73, and times √2/2 that gives
            // a half-height of about 11.83. Square: 8 + 2 = 10.
            if (shape == KillTagPipShape.Diamond)
            {
                float side = DiamondSide(DiamondSize);
                return (float)((side + 2d * DropPx) * Math.Sqrt(2d) * 0.5d);
            }
            if (shape == KillTagPipShape.Square)
            {
                return SquareSize * 0.5f + OutlinePx;
            }
            return 0f;
        }

        public static float Raise(KillTagPipShape shape)
        {
            if (shape == KillTagPipShape.None) return 0f;
            float lift = KillTagHudTuning.LiftPx;
            if (!(lift >= 0f)) lift = 0f;
            // Height of the pip centre above its anchor: with the defaults, 4 + 11.83 + 2 ≈ 17.83
            // for a diamond and 4 + 10 + 2 = 16 for a square.
            return lift + HalfHeight(shape) + OutlinePx;
        }

        public static float PlateTop(KillTagPipShape shape, float plateLift,
                                     float bobAmplitude, float plateSize, float backingRim)
        {
            // Only a positive bob amplitude raises the plate. A square uses DenyPlateShare of the
            // plate size plus the rim, and other shapes use the half-diagonal of the plate with
            // the rim on both sides.
            double liftBase = plateLift + (bobAmplitude > 0f ? bobAmplitude : 0f);
            if (shape == KillTagPipShape.Square)
                return (float)(liftBase + plateSize * DenyPlateShare * 0.5d + backingRim);
            return (float)(liftBase + (plateSize + 2d * backingRim) * Math.Sqrt(2d) * 0.5d);
        }

        public static int Parts(KillTagPipShape shape, KillTagPipPart[] into)
        {
            // Returns 0 for a null or short buffer and for shape None; otherwise it writes Drop
            // parts, then Rim, then Face or Bar parts from index 0 and returns how many it wrote.
            if (into == null || into.Length < MaxParts) return 0;
            int count = 0;
            float outline = OutlinePx;
            float drop = DropPx;

            if (shape == KillTagPipShape.Diamond)
            {
                // Diamond pieces are laid out unrotated. With the defaults, facet ≈ 6.36,
                // silhouette ≈ 8.36 and the drop strip is ≈ 2.83 tall. The top and bottom rims
                // span the full width, while the left and right rims only span ±facet, so the
                // corners are not covered twice.
                float facet = DiamondSide(DiamondSize) * 0.5f;
                float silhouette = facet + outline;
                float diagonalDrop = (float)(drop * Math.Sqrt(2d));
                into[count++] = new KillTagPipPart(KillTagPipInk.Drop, "Drop",
                    -silhouette, -silhouette - diagonalDrop, silhouette, -silhouette);
                into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Top",
                    -silhouette, facet, silhouette, silhouette);
                into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Bottom",
                    -silhouette, -silhouette, silhouette, -facet);
                into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Left",
                    -silhouette, -facet, -facet, facet);
                into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Right",
                    facet, -facet, silhouette, facet);
                into[count++] = new KillTagPipPart(KillTagPipInk.Face, "Face",
                    -facet, -facet, facet, facet);
                return count;
            }

            if (shape != KillTagPipShape.Square) return 0;

            // Defaults give halfSquare 8, earEnd 12.5, square 10, earSilhouette 14.5 and overhang
            // 4. The ears and bar occupy the band between y = ±trench (±2), and their rims reach
            // ±overhang.
            float halfSquare = SquareSize * 0.5f;
            float earEnd = BarWidth * 0.5f;
            float trench = outline;
            float square = halfSquare + outline;
            float earSilhouette = earEnd + outline;
            float overhang = trench + outline;

            // Drop pieces are shifted right and down by DropPx and trace the bottom and right
            // edges of the silhouette, including the undersides of both ears.
            into[count++] = new KillTagPipPart(KillTagPipInk.Drop, "Drop Under",
                -square + drop, -square - drop, square + drop, -square);
            into[count++] = new KillTagPipPart(KillTagPipInk.Drop, "Drop Right Upper",
                square, overhang, square + drop, square - drop);
            into[count++] = new KillTagPipPart(KillTagPipInk.Drop, "Drop Right Lower",
                square, -square, square + drop, -overhang);
            into[count++] = new KillTagPipPart(KillTagPipInk.Drop, "Drop Left Ear",
                -earSilhouette + drop, -overhang - drop, -square, -overhang);
            into[count++] = new KillTagPipPart(KillTagPipInk.Drop, "Drop Right Ear",
                square + drop, -overhang - drop, earSilhouette + drop, -overhang);
            into[count++] = new KillTagPipPart(KillTagPipInk.Drop, "Drop Ear End",
                earSilhouette, -overhang, earSilhouette + drop, overhang - drop);

            // The side rims stop at ±overhang so that the ear rims can join them. The ear rims
            // close around each ear out to earSilhouette.
            into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Top",
                -square, halfSquare, square, square);
            into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Bottom",
                -square, -square, square, -halfSquare);
            into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Left Upper",
                -square, overhang, -halfSquare, halfSquare);
            into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Left Lower",
                -square, -halfSquare, -halfSquare, -overhang);
            into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Right Upper",
                halfSquare, overhang, square, halfSquare);
            into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Right Lower",
                halfSquare, -halfSquare, square, -overhang);
            into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Left Ear Top",
                -earSilhouette, trench, -halfSquare, overhang);
            into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Left Ear Bottom",
                -earSilhouette, -overhang, -halfSquare, -trench);
            into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Left Ear End",
                -earSilhouette, -trench, -earEnd, trench);
            into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Right Ear Top",
                halfSquare, trench, earSilhouette, overhang);
            into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Right Ear Bottom",
                halfSquare, -overhang, earSilhouette, -trench);
            into[count++] = new KillTagPipPart(KillTagPipInk.Rim, "Rim Right Ear End",
                earEnd, -trench, earSilhouette, trench);

            // The face is split above and below the bar band, and the Bar fills that band from ear
            // end to ear end.
            into[count++] = new KillTagPipPart(KillTagPipInk.Face, "Face Top",
                -halfSquare, trench, halfSquare, halfSquare);
            into[count++] = new KillTagPipPart(KillTagPipInk.Face, "Face Bottom",
                -halfSquare, -halfSquare, halfSquare, -trench);
            into[count++] = new KillTagPipPart(KillTagPipInk.Bar, "Bar",
                -earEnd, -trench, earEnd, trench);
            return count;
        }

        public static float BlinkRate()
        {
            // Zero, negative or NaN rates give 0, which BlinkAlpha treats as no blinking.
            float hz = KillTagHudTuning.BlinkHz;
            if (!(hz > 0f)) return 0f;
            return hz > MaxBlinkHz ? MaxBlinkHz : hz;
        }

        /// <summary>
        /// Opacity is 1 until the last BlinkWindowSeconds of the lifetime, then follows a raised
        /// cosine between 1 and BlinkLow. With lifetime 30, window 5 and 2 Hz, blinking starts at
        /// 25 s, reaches 0.35 at 25.25 s and returns to 1 at 25.5 s.
        /// </summary>
        public static float BlinkAlpha(float ageSeconds, float lifetime)
        {
            if (!(lifetime > 0f)) return 1f;
            float window = KillTagHudTuning.BlinkWindowSeconds;
            if (!(window > 0f)) return 1f;
            if (!(ageSeconds >= 0f)) ageSeconds = 0f;

            double blinkStart = lifetime - window;
            if (ageSeconds < blinkStart) return 1f;

            float hz = BlinkRate();
            if (hz <= 0f) return 1f;
            // When the lifetime is shorter than the window, blinkStart is negative and the phase
            // counts from age 0 instead.
            double phaseAge = ageSeconds - (blinkStart > 0d ? blinkStart : 0d);
            double low = KillTagHudTuning.BlinkLow;
            if (double.IsNaN(low)) low = 1d;
            else if (low < 0d) low = 0d;
            else if (low > 1d) low = 1d;

            // The wave is 0 at phase 0, so the blink begins at full opacity with no jump.
            double wave = 0.5d - 0.5d * Math.Cos(2d * Math.PI * hz * phaseAge);
            return (float)((1d - (1d - low) * wave));
        }

        /// <summary>
        /// Converts elapsed ticks to seconds, falling back to 128 ticks per second for an invalid
        /// rate: 64 ticks at 128 gives 0.5 s. The same tick or an earlier one gives 0.
        /// </summary>
        public static float AgeSeconds(int nowTick, int firstTick, float tickRate)
        {
            if (!(tickRate > 0f)) tickRate = 128f;
            int delta = nowTick - firstTick;
            return delta <= 0 ? 0f : delta / tickRate;
        }

        public static bool BurstsOnLeave(bool placed, bool inPicture, float lastDistance,
                                         float ageSeconds, float lifetime)
        {
            // Bursts only if the tag was last placed on screen, was within BurstMetres (a NaN
            // distance fails), and was not about to expire. With lifetime 30 and slack 0.5, age
            // 29.4 bursts and age 29.6 does not. A non-positive lifetime skips the expiry check.
            if (!placed || !inPicture) return false;
            if (!(lastDistance <= KillTagHudTuning.BurstMetres)) return false;
            if (lifetime > 0f)
            {
                float slack = KillTagHudTuning.ExpirySlackSeconds;
                if (!(slack >= 0f)) slack = 0f;
                if (ageSeconds >= lifetime - slack) return false;
            }
            return true;
        }

        public static float ViewportToLocal(float viewport, float canvasExtent)
        {
            // Maps a 0..1 viewport coordinate to a centred canvas offset: 0.25 on a 1920-wide
            // canvas gives -480.
            return (viewport - 0.5f) * canvasExtent;
        }

        public static float Snap(float v, float canvasScale)
        {
            // Rounds to the nearest physical pixel: with scale 1.5, 10.2 becomes round(15.3) / 1.5
            // = 10. Math.Round on a double rounds exact halves to even. An invalid scale returns v
            // unchanged.
            if (!(canvasScale > 0f) || float.IsInfinity(canvasScale)) return v;
            return (float)Math.Round(v * canvasScale) / canvasScale;
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }
    }

    /// <summary>
    /// Parallel arrays indexed by slot: id is 0 while inactive, first holds the tick at which the
    /// slot last changed, and the placement fields describe the most recent Place call since that
    /// change.
    /// </summary>
    public sealed class KillTagPipTracker
    {
        private readonly bool[] _active = new bool[KillTagHudRules.MaxPips];
        private readonly int[] _id = new int[KillTagHudRules.MaxPips];
        private readonly int[] _first = new int[KillTagHudRules.MaxPips];
        private readonly bool[] _placed = new bool[KillTagHudRules.MaxPips];
        private readonly bool[] _inPicture = new bool[KillTagHudRules.MaxPips];
        private readonly float[] _dist = new float[KillTagHudRules.MaxPips];
        private readonly float[] _x = new float[KillTagHudRules.MaxPips];
        private readonly float[] _y = new float[KillTagHudRules.MaxPips];

        /// <summary>
        /// Same id while active, or inactive again, reports None. Any other change first computes
        /// the burst from the old placement, then restarts the slot's first tick and clears its
        /// placement. Changing this order would make bursts read the cleared values.
        /// </summary>
        public KillTagSlotChange Observe(int slot, bool active, int id, int tick,
                                         float tickRate, float lifetime, out bool burst)
        {
            burst = false;
            if (slot < 0 || slot >= KillTagHudRules.MaxPips) return KillTagSlotChange.None;

            bool wasActive = _active[slot];
            if (wasActive && active && _id[slot] == id) return KillTagSlotChange.None;
            if (!wasActive && !active) return KillTagSlotChange.None;

            if (wasActive)
            {
                float age = KillTagHudRules.AgeSeconds(tick, _first[slot], tickRate);
                burst = KillTagHudRules.BurstsOnLeave(_placed[slot], _inPicture[slot],
                                                      _dist[slot], age, lifetime);
            }

            _active[slot] = active;
            _id[slot] = active ? id : 0;
            _first[slot] = tick;
            _placed[slot] = false;
            _inPicture[slot] = false;

            if (!wasActive) return KillTagSlotChange.New;
            // Returns New when a slot becomes active, Replaced when a different id takes an active
            // slot, and Gone when it empties.
            return active ? KillTagSlotChange.Replaced : KillTagSlotChange.Gone;
        }

        public void Place(int slot, float distance, bool inPicture, float x, float y)
        {
            // Ignored for inactive or out-of-range slots, so a placement is only ever attached to
            // a live tag.
            if (slot < 0 || slot >= KillTagHudRules.MaxPips || !_active[slot]) return;
            _placed[slot] = true;
            _inPicture[slot] = inPicture;
            _dist[slot] = distance;
            _x[slot] = x;
            _y[slot] = y;
        }

        public void Unplace(int slot)
        {
            // Clearing placed means a later Gone or Replaced on this slot will not burst; the last
            // coordinates are kept.
            if (slot >= 0 && slot < KillTagHudRules.MaxPips) _placed[slot] = false;
        }

        public float AgeSeconds(int slot, int tick, float tickRate)
        {
            if (slot < 0 || slot >= KillTagHudRules.MaxPips || !_active[slot]) return 0f;
            return KillTagHudRules.AgeSeconds(tick, _first[slot], tickRate);
        }

        public int FirstSeenTick(int slot)
        {
            return (slot < 0 || slot >= KillTagHudRules.MaxPips) ? 0 : _first[slot];
        }

        public float LastX(int slot) { return (slot < 0 || slot >= KillTagHudRules.MaxPips) ? 0f : _x[slot]; }
        public float LastY(int slot) { return (slot < 0 || slot >= KillTagHudRules.MaxPips) ? 0f : _y[slot]; }
        public bool IsActive(int slot) { return slot >= 0 && slot < KillTagHudRules.MaxPips && _active[slot]; }

        /// <summary>
        /// Clears activity without reporting Gone, so no bursts result; distance and coordinates
        /// stay, but placed is false until the next Place.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; i < KillTagHudRules.MaxPips; i++)
            {
                _active[i] = false;
                _id[i] = 0;
                _first[i] = 0;
                _placed[i] = false;
                _inPicture[i] = false;
            }
        }
    }
}
