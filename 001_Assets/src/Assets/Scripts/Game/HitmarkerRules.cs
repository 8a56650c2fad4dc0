using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>The hitmarker group's tuning: the same-kind restart scale, the kill mark's timings and the
    /// outline's alpha. Reset restores the defaults.</summary>
    public static class HitmarkerTuning
    {
        public static float SameKindRestartScale = 1.08f;
        public static float KillHoldSeconds = 0.12f;
        public static float KillFadeSeconds = 0.2f;
        /// <summary>The outline's opacity.</summary>
        public static float OutlineAlpha = HitmarkerRules.DefaultOutlineAlpha;

        public static void Reset()
        {
            SameKindRestartScale = 1.08f;
            KillHoldSeconds = 0.12f;
            KillFadeSeconds = 0.2f;
            OutlineAlpha = HitmarkerRules.DefaultOutlineAlpha;
        }
    }

    /// <summary>One hitmarker kind's mark, in reference px from the centre.</summary>
    public struct HitmarkerStyle
    {
        /// <summary>How far from the centre the strokes start.</summary>
        public float Offset;
        /// <summary>Along-stroke length, also across for the dot.</summary>
        public float Length;
        /// <summary>Cross-stroke weight.</summary>
        public float Thickness;
        /// <summary>Filled square instead of strokes.</summary>
        public bool Dot;
        /// <summary>How large the mark starts before settling.</summary>
        public float StartScale;
        /// <summary>How long the mark holds still before it starts to fade.</summary>
        public float HoldSeconds;
        /// <summary>How long the fade takes once the hold is over.</summary>
        public float FadeSeconds;
        /// <summary>Stroke colour role: Text for the body mark, Accent for the head, Danger for a kill, Shield
        /// for a blocked hit.</summary>
        public HitmarkerTint Tint;
        /// <summary>How far the mark's ink reaches from the centre at its start scale.</summary>
        public float Reach
        {
            get { return (Offset + Length * 0.5f) * StartScale; }
        }
    }

    public static class HitmarkerRules
    {
        /// <summary>A body/head chevron's size.</summary>
        public const float BodyLength = 14f;
        public const float BodyThickness = 3f;
        /// <summary>A kill's X.</summary>
        public const float KillLength = 18f;
        public const float KillThickness = 5f;
        /// <summary>The dot's size.</summary>
        public const float DotSize = 4f;
        /// <summary>Floor for every stroke, in device pixels, so a stroke never renders sub-pixel.</summary>
        public const float StrokeMinRealPx = 2f;
        /// <summary>How far each outline stroke reaches past the mark, in reference px, floored at one device
        /// pixel.</summary>
        public const float OutlineRef = 1f;
        public const float OutlineMinRealPx = 1f;
        public const float DefaultOutlineAlpha = 0.85f;
        public const float SameKindRestartScale = 1.08f;

        /// <summary>The outline's colour: black at the tuned outline alpha.</summary>
        public static Color OutlineColour
        {
            get { return new Color(0f, 0f, 0f, Mathf.Clamp01(HitmarkerTuning.OutlineAlpha)); }
        }

        /// <summary>The width of a stroke in reference px: never below StrokeMinRealPx device pixels at the
        /// canvas's scale.</summary>
        public static float StrokeWidthFor(float thicknessRef, float pixelsPerUnit)
        {
            float ppu = pixelsPerUnit > 0f && !float.IsInfinity(pixelsPerUnit) ? pixelsPerUnit : 1f;
            return Mathf.Max(thicknessRef, HitmarkerRules.StrokeMinRealPx / ppu);
        }

        /// <summary>How far a stroke's outline reaches, in reference px, at the canvas's scale: never below one
        /// device pixel.</summary>
        public static float OutlineFor(float pixelsPerUnit)
        {
            float ppu = pixelsPerUnit > 0f && !float.IsInfinity(pixelsPerUnit) ? pixelsPerUnit : 1f;
            return Mathf.Max(OutlineRef, OutlineMinRealPx / ppu);
        }

        /// <summary>How large a restart may start from: a new or upgraded mark starts at the style's StartScale,
        /// a same-kind restart steps a little, never from zero.</summary>
        public static float RestartScale(bool currentAlive, bool upgraded, HitmarkerStyle style)
        {
            if (!currentAlive || upgraded)
            {
                return style.StartScale;
            }
            return Mathf.Clamp(HitmarkerTuning.SameKindRestartScale, 1f, Mathf.Max(1f, style.StartScale));
        }

        /// <summary>The restart from the frame actually being drawn: the stepped start, floored at where the
        /// showing mark sits now, so a restart never snaps a growing mark inward. Clamped to 1..StartScale.</summary>
        public static float RestartScale(bool currentAlive, bool upgraded, HitmarkerStyle style, float shownScale)
        {
            float floor = RestartScale(currentAlive, upgraded, style);
            if (currentAlive)
            {
                floor = Mathf.Max(floor, shownScale);
            }
            return Mathf.Clamp(floor, 1f, Mathf.Max(1f, style.StartScale));
        }

        /// <summary>The mark's scale: the pop settles from popScale to 1 over its own short duration, then holds.</summary>
        public static float ScaleAt(float popScale, float seconds)
        {
            const float pop = 0.06f;
            if (!(seconds < pop))
            {
                return 1f;
            }
            // Out-cubic settle, from UiMotion.
            return popScale + (1f - popScale) * UiMotion.OutCubic(Mathf.Max(0f, seconds) / pop);
        }

        /// <summary>The fade phase's alpha: full until the fade begins, then an in-quad fall across the fade,
        /// gone at its end.</summary>
        public static float FadeAlpha(float t)
        {
            if (!(t > 0f))
            {
                return 1f;
            }
            if (t >= 1f)
            {
                return 0f;
            }
            return 1f - UiMotion.InQuad(t);
        }

        /// <summary>The kind a hit's result plays as. Shield outranks a lethal hit.</summary>
        public static HitmarkerKind Classify(bool killed, bool headshot, bool shielded, bool flashed)
        {
            if (shielded)
            {
                return HitmarkerKind.Shield;
            }
            if (killed)
            {
                return headshot ? HitmarkerKind.HeadKill : HitmarkerKind.Kill;
            }
            if (headshot)
            {
                return HitmarkerKind.Head;
            }
            return flashed ? HitmarkerKind.Flash : HitmarkerKind.Body;
        }

        /// <summary>One kind's rank for Resolve; a tie goes to the incoming kind so rapid hits still flash.</summary>
        public static int Rank(HitmarkerKind kind)
        {
            switch (kind)
            {
                case HitmarkerKind.Body: return 1;
                case HitmarkerKind.Head: return 2;
                case HitmarkerKind.Kill: return 3;
                case HitmarkerKind.HeadKill: return 4;
                default: return 0;
            }
        }

        /// <summary>Whether a kind is a finisher.</summary>
        public static bool IsKill(HitmarkerKind kind)
        {
            return kind == HitmarkerKind.Kill || kind == HitmarkerKind.HeadKill;
        }

        /// <summary>What the mark shows for a hit: a refresh never downgrades a live mark
        /// (body, body, head shows head); with no live mark, or nothing incoming, the incoming kind stands.</summary>
        public static HitmarkerKind Resolve(HitmarkerKind current, bool currentAlive, HitmarkerKind incoming)
        {
            if (!currentAlive || incoming == HitmarkerKind.None)
            {
                return incoming;
            }
            return Rank(current) <= Rank(incoming) ? incoming : current;
        }

        /// <summary>The mark each kind draws, in reference px: the body chevron as the base, the head further out
        /// with a dot, the kill with the longer, thicker X and a held, fading pop.</summary>
        public static HitmarkerStyle StyleOf(HitmarkerKind kind)
        {
            var s = new HitmarkerStyle { Offset = HudFeedback.MarkerOffsetBody, Length = BodyLength, Thickness = BodyThickness, Dot = false, StartScale = HudFeedback.MarkerStartScale, HoldSeconds = HudFeedback.MarkerHoldSeconds, FadeSeconds = HudFeedback.MarkerFadeSeconds, Tint = HitmarkerTint.Text };
            switch (kind)
            {
                case HitmarkerKind.Shield: s.Tint = HitmarkerTint.Shield; break;
                case HitmarkerKind.Flash: s.Tint = HitmarkerTint.FlashCue; break;
                case HitmarkerKind.Head:
                    s.Offset = HudFeedback.MarkerOffsetHead;
                    s.Dot = true;
                    s.Tint = HitmarkerTint.Accent;
                    break;
                case HitmarkerKind.Kill:
                    s.Length = KillLength;
                    s.Thickness = KillThickness;
                    s.StartScale = KillStartScale;
                    s.HoldSeconds = KillHold;
                    s.FadeSeconds = KillFade;
                    s.Tint = HitmarkerTint.Danger;
                    break;
                case HitmarkerKind.HeadKill:
                    s.Offset = HudFeedback.MarkerOffsetHead;
                    s.Thickness = KillThickness;
                    s.Dot = true;
                    s.HoldSeconds = KillHold;
                    s.FadeSeconds = KillFade;
                    s.Tint = HitmarkerTint.Danger;
                    break;
            }
            return s;
        }

        /// <summary>The kill mark's start scale, above the body chevron's 1.25 so a kill slams harder.</summary>
        public const float KillStartScale = 1.4f;
        public const float KillHoldSeconds = 0.12f;
        /// <summary>How long a kill mark's fade runs once its hold is over.</summary>
        public const float KillFadeSeconds = 0.2f;

        /// <summary>The live hold, read from the tuning fields on every use.</summary>
        private static float KillHold { get { return Mathf.Max(0f, HitmarkerTuning.KillHoldSeconds); } }
        /// <summary>The live fade; it never goes below a hundredth of a second.</summary>
        private static float KillFade { get { return Mathf.Max(0.01f, HitmarkerTuning.KillFadeSeconds); } }
    }
}
