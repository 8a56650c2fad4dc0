/*
 * Pure timing functions for the kill card. PoseAt combines the entrance fade, swipe and flash, an
 * exit fade that starts a window after the last update, and a name roll into one pose per frame.
 * Separate curves drive count-up numbers, the slam and kick scales, and the width of the total.
 * Each curve returns its resting value when HudAnim.Settled. Under UiMotion.Reduced, motion curves
 * also return their resting value, while fades shorten to at most 0.12 s.
 */
using System;
using System.Text;

namespace Solrivio.Game
{
    public static class KillCardRules
    {
        public static bool ShouldShow(bool replaying, bool photo)
        {
            return !replaying && !photo;
        }

        public static int CaptionBits(bool isRange, int bits)
        {
            // Range awards never produce caption bits.
            return isRange ? 0 : bits;
        }

        public static int AppendCaption(StringBuilder sb, in MedalAward award, bool isRange)
        {
            if (sb == null) return 0;
            // Writes nothing and returns 0 without a builder or when there are no caption bits;
            // otherwise the return value comes from MedalRules.
            if (CaptionBits(isRange, award.Bits) == 0) return 0;
            return MedalRules.AppendCaption(sb, in award);
        }

        public static KillCardPose PoseAt(float now, float startedAt, float lastAt,
                                          float rollAt, bool hold)
        {
            KillCardPose pose = default(KillCardPose);
            // An invalid start time or one still in the future gives an invisible pose with every
            // other field at its default.
            if (float.IsNaN(startedAt) || float.IsInfinity(startedAt) || now < startedAt)
            {
                pose.Visible = false;
                return pose;
            }

            float age = now - startedAt;
            pose.Alpha = EnterAlpha(age);
            pose.OffsetX = EnterOffsetX(age);
            pose.Flash = FlashAlpha(age);

            if (!hold)
            {
                // Without hold, the exit fade begins KillCardTuning.Window seconds after lastAt.
                // For example, with a 0.3 s exit duration, opacity is halved 0.15 s into the exit,
                // and the card hides at 0.3 s.
                float sinceLast = now - (lastAt + KillCardTuning.Window);
                float exitDur = ExitDuration();
                if (sinceLast > 0f)
                {
                    if (!(exitDur > 0f) || sinceLast >= exitDur)
                    {
                        pose.Visible = false;
                        pose.Alpha = 0f;
                        return pose;
                    }
                    float t = sinceLast / exitDur;
                    pose.Alpha *= 1f - t;
                    if (!UiMotion.Reduced && !HudAnim.Settled)
                        pose.OffsetX += Math.Max(0f, KillCardTuning.ExitDrift) * t;
                }
            }

            // The name roll runs only once a roll time after the start has been reached; otherwise
            // the incoming name sits at rest, fully shown, and the outgoing name is hidden.
            if (!float.IsNaN(rollAt) && rollAt > startedAt && now >= rollAt)
            {
                float d = now - rollAt;
                pose.NameInY = RollInY(d);
                pose.NameInAlpha = RollInAlpha(d);
                pose.NameOutY = RollOutY(d);
                pose.NameOutAlpha = 1f - pose.NameInAlpha;
                pose.RollTravel = RollTravel(d);
            }
            else
            {
                pose.NameInY = 0f;
                pose.NameInAlpha = 1f;
                pose.NameOutY = 0f;
                pose.NameOutAlpha = 0f;
                pose.RollTravel = 1f;
            }

            pose.Visible = true;
            // True only when every channel is at its final value.
            pose.AtRest = pose.Alpha >= 1f
                       && pose.OffsetX == 0f
                       && pose.Flash <= 0f
                       && pose.NameInY == 0f
                       && pose.NameInAlpha >= 1f
                       && pose.NameOutAlpha <= 0f
                       && pose.RollTravel >= 1f;
            return pose;
        }

        public static float EnterAlpha(float age)
        {
            if (HudAnim.Settled) return 1f;
            // Linear 0 to 1 over AlphaInSeconds, or 0.12 s under reduced motion; a zero span jumps
            // to 1 at age 0.
            float span = UiMotion.Reduced ? 0.12f : KillCardTuning.AlphaInSeconds;
            if (!(span > 0f)) return age >= 0f ? 1f : 0f;
            return Clamp01(age / span);
        }

        public static float EnterOffsetX(float age)
        {
            if (HudAnim.Settled || UiMotion.Reduced) return 0f;
            float distance = Math.Max(0f, KillCardTuning.SwipeDistance);
            float span = KillCardTuning.SwipeSeconds;
            if (distance == 0f || !(span > 0f) || age >= span) return 0f;
            if (!(age > 0f)) return -distance;
            // The card starts SwipeDistance to the left and eases to 0 with OutCubic.
            return -distance * (1f - UiMotion.OutCubic(age / span));
        }

        public static float FlashAlpha(float age)
        {
            if (HudAnim.Settled || UiMotion.Reduced) return 0f;
            float peak = Clamp01(KillCardTuning.FlashPeak);
            float span = KillCardTuning.FlashSeconds;
            if (peak <= 0f || !(span > 0f) || age >= span || age < 0f) return 0f;
            // Falls linearly from the clamped peak at age 0 to 0 at FlashSeconds.
            return peak * (1f - age / span);
        }

        public static float RollInY(float age)
        {
            if (HudAnim.Settled || UiMotion.Reduced) return 0f;
            float seconds = KillCardTuning.RollSeconds;
            float offset = Math.Max(0f, KillCardTuning.RollDistance);
            if (offset == 0f || !(seconds > 0f) || age >= seconds) return 0f;
            if (!(age > 0f)) return -offset;
            // The incoming name starts at -RollDistance and eases to 0.
            return -offset * (1f - UiMotion.OutCubic(age / seconds));
        }

        public static float RollOutY(float age)
        {
            if (HudAnim.Settled || UiMotion.Reduced) return 0f;
            float seconds = KillCardTuning.RollSeconds;
            float offset = Math.Max(0f, KillCardTuning.RollDistance);
            if (offset == 0f || !(seconds > 0f)) return 0f;
            // The outgoing name moves from 0 to +RollDistance and stays there after the roll ends,
            // so its alpha, not its position, hides it.
            if (age >= seconds) return offset;
            if (!(age > 0f)) return 0f;
            return offset * UiMotion.OutCubic(age / seconds);
        }

        public static float RollTravel(float age)
        {
            if (HudAnim.Settled || UiMotion.Reduced) return 1f;
            float seconds = KillCardTuning.RollSeconds;
            if (!(seconds > 0f) || float.IsNaN(age) || age >= seconds) return 1f;
            if (!(age > 0f)) return 0f;
            return UiMotion.OutCubic(age / seconds);
        }

        public static float RollInAlpha(float age)
        {
            if (HudAnim.Settled) return 1f;
            float seconds = KillCardTuning.RollSeconds;
            // Under reduced motion the fade lasts at most 0.12 s and is linear; otherwise it
            // follows OutCubic over RollSeconds.
            if (UiMotion.Reduced && seconds > 0.12f) seconds = 0.12f;
            if (!(seconds > 0f) || age >= seconds) return 1f;
            if (!(age > 0f)) return 0f;
            if (UiMotion.Reduced) return Clamp01(age / seconds);
            return UiMotion.OutCubic(age / seconds);
        }

        public static float ExitDuration()
        {
            return UiMotion.FadeSeconds(KillCardTuning.ExitSeconds);
        }

        public static float SlamScale(float age)
        {
            if (HudAnim.Settled || UiMotion.Reduced) return 1f;
            float peak = KillCardTuning.TotalSlamPeak;
            float seconds = KillCardTuning.TotalSlamSeconds;
            if (!(seconds > 0f) || float.IsNaN(age) || age >= seconds || !(peak > 0f)) return 1f;
            if (age < 0f) age = 0f;
            float e = UiMotion.OutBack(age / seconds, 1.70158f);
            // Blends from TotalSlamPeak at age 0 to 1 at TotalSlamSeconds as e goes from 0 to 1.
            return peak + (1f - peak) * e;
        }

        /// <summary>
        /// Counts from from toward to and truncates toward zero. It holds back one step so the
        /// exact target appears only once the time is up: 0 to 100 at t = 0.999 shows 99. Long
        /// arithmetic keeps to - from from overflowing.
        /// </summary>
        public static int CountUpValue(int from, int to, float age, float seconds)
        {
            if (HudAnim.Settled || from == to) return to;
            float s = seconds;
            if (UiMotion.Reduced && s > 0.12f) s = 0.12f;
            if (!(s > 0f) || float.IsNaN(age) || age >= s) return to;
            if (!(age > 0f)) return from;

            float t = UiMotion.Ease(UiEase.OutQuart, age / s, 1.70158f);
            long delta = (long)to - (long)from;
            long p = (long)Math.Truncate(delta * (double)t);
            if (p == delta) p -= delta > 0 ? 1 : -1;
            return (int)(from + p);
        }

        public static float CountUpDuration(float seconds)
        {
            // Gives the duration CountUpValue actually uses, with the same settled and
            // reduced-motion clamps.
            if (HudAnim.Settled) return 0f;
            float s = seconds;
            if (UiMotion.Reduced && s > 0.12f) s = 0.12f;
            return s > 0f ? s : 0f;
        }

        public static float KickScale(float age)
        {
            if (HudAnim.Settled || UiMotion.Reduced) return 1f;
            UiRecipe recipe = UiMotion.Kick;
            if (recipe == null) return 1f;
            float seconds = recipe.Seconds;
            // Outside 0..Seconds, or with no recipe, the scale is 1; inside, it interpolates
            // ScaleFrom to ScaleTo by the recipe's ease.
            if (!(seconds > 0f) || float.IsNaN(age) || age < 0f || age >= seconds) return 1f;
            float t = UiMotion.Ease(recipe.Ease, age / seconds, recipe.BackS);
            return recipe.ScaleFrom + (recipe.ScaleTo - recipe.ScaleFrom) * t;
        }

        public static int TotalWidth(int total, int cell)
        {
            // Negative totals count as one digit. 1234 gives 4 digits, each 6 cells wide, plus the
            // '+' glyph's cells, all multiplied by cell.
            int digits = 1;
            int v = total > 0 ? total : 0;
            while (v >= 10) { v /= 10; digits++; }
            return (BlockGlyphs.CellsWide('+') + digits * 6) * cell;
        }

        private static float Clamp01(float v)
        {
            // NaN and negative values give 0.
            if (!(v > 0f)) return 0f;
            return v < 1f ? v : 1f;
        }
    }
}
