using System;

namespace Solrivio.Sim
{
    /// <summary>
    /// The stat bars over a weapon.
    ///
    /// Every bar is <b>fraction_of_reference x 100</b>, clamped to 0..100. Damage, fire rate, range and magazine
    /// are measured against a rated reference; mobility spans the rated slowest-to-fastest move speed.
    ///
    /// Two properties:
    /// <list type="bullet">
    /// <item>Damage is compared at <b>point-blank</b>, averaging the <b>chest</b> and <b>head</b> multipliers
    /// as a fraction of a full health bar.</item>
    /// <item>Accuracy prices the cone **scaled by the ADS multiplier**, the hip cone and the **average kick**.
    /// A knife has no cone and a flat 100.</item>
    /// </list>
    /// </summary>
    public static class WeaponStats
    {
        public const int BarTop = 100;
        public const int BarCount = 6;

        // ---- 100-percent references ----
        /// <summary>Fire rate that fills the bar.</summary>
        public const float RatedRpm = 1200f;

        /// <summary>Falloff end that fills the range bar.</summary>
        public const float RatedFalloffEnd = 200f;
        /// <summary>Move speed at the bottom of the mobility bar.</summary>
        public const float RatedSlowestSpeed = 4.3f;
        /// <summary>Move speed at the top of the mobility bar.</summary>
        public const float RatedFastestSpeed = 5.25f;
        /// <summary>Magazine size that fills the bar.</summary>
        public const int RatedMagazine = 32;

        const float AimedConeScale = 0.5f;  // aimed cone, in degrees, that scores half
        const float HipConeScale   = 2f;    // hip cone, in degrees, that scores half
        const float RecoilScale    = 1f;    // average kick, in degrees, that scores half
        const float AimedWeight = .65f, HipWeight = .15f, RecoilWeight = .20f;
        const float ShotEpsilon = 1e-4f;

        public static readonly string[] BarNames =
        {
            "DAMAGE", "FIRE RATE", "RANGE", "ACCURACY", "MOBILITY", "MAGAZINE"
        };

        /// <summary>
        /// One stat as a 0-100 bar.
        ///
        /// The optional <paramref name="cfg"/> prices a build at its own health and spread multiplier;
        /// without it the base game's tuning is used.
        /// </summary>
        public static int Bar(WeaponDef w, WeaponStatBar bar)
        { return Bar(w, bar, null); }

        public static int Bar(WeaponDef w, WeaponStatBar bar, GameConfig cfg)
        {
            if (w == null) return 0;
            switch (bar)
            {
                case WeaponStatBar.Damage:   return DamageBar(w, cfg);
                case WeaponStatBar.FireRate: return FireRateBar(w);
                case WeaponStatBar.Range:    return RangeBar(w);
                case WeaponStatBar.Accuracy: return AccuracyBar(w, cfg);
                case WeaponStatBar.Mobility: return MobilityBar(w);
                default:                    return MagazineBar(w);
            }
        }

        // ================================================================ bars

        /// <summary>Point-blank damage at the chest and at the head, averaged, each as a fraction of a full health bar.</summary>
        public static int DamageBar(WeaponDef w, GameConfig cfg = null)
        {
            if (w == null) return 0;
            GameConfig data = cfg ?? Reference;
            float body = data.MaxHealth > 0f ? data.MaxHealth : 1f;
            float torso = w.Mode == FireMode.Melee
                ? w.MeleeDamage / body
                : w.DamageNear * PelletCount(w) * w.ChestMult / body;
            float head = w.Mode == FireMode.Melee
                ? torso
                : w.DamageNear * PelletCount(w) * w.HeadMultiplier / body;
            return Scale((SimMath.Clamp01(torso) + SimMath.Clamp01(head)) * 0.5f);
        }

        /// <summary>A knife without a cooldown scores the rated rate.</summary>
        public static int FireRateBar(WeaponDef w)
        {
            if (w == null) return 0;
            float rate = w.Mode == FireMode.Melee
                ? (w.MeleeCooldown > 0f ? 60f / w.MeleeCooldown : RatedRpm)
                : w.Rpm;
            return Scale(rate / RatedRpm);
        }

        /// <summary>
        /// sqrt of the falloff end against the rated one. Falloff is what makes a gun win at a distance.
        /// </summary>
        public static int RangeBar(WeaponDef w)
        {
            if (w == null) return 0;
            float range = w.Mode == FireMode.Melee ? w.MeleeRange : w.FalloffEnd;
            return Scale(MathF.Sqrt(SimMath.Clamp01(range / RatedFalloffEnd)));
        }

        public static int AccuracyBar(WeaponDef w, GameConfig cfg = null)
        {
            if (w == null) return 0;
            if (w.Mode == FireMode.Melee) return BarTop;
            GameConfig data = cfg ?? Reference;

            float mult = w.AdsSpreadMult >= 0f ? w.AdsSpreadMult : data.AdsSpreadMult;
            float aimed = w.BaseSpread * mult;
            float hip = w.BaseSpread;
            float kick = AverageKick(w) + (w.RecoilRandom > 0f ? w.RecoilRandom : 0f);

            return Scale(AimedWeight * Softness(aimed, AimedConeScale)
                       + HipWeight * Softness(hip, HipConeScale)
                       + RecoilWeight * Softness(kick, RecoilScale));
        }

        /// <summary>Move speed placed between the rated slowest and fastest speeds.</summary>
        public static int MobilityBar(WeaponDef w)
        {
            if (w == null) return 0;
            float span = RatedFastestSpeed - RatedSlowestSpeed;
            if (span <= 0f) return 0;
            return Scale((w.MoveSpeed - RatedSlowestSpeed) / span);
        }

        public static int MagazineBar(WeaponDef w)
        {
            if (w == null) return 0;
            return Scale(w.MagSize / (float)RatedMagazine);
        }

        // ================================================================ time-to-kill

        /// <summary>
        /// Clean shots to kill at point blank. Damage that divides health exactly can land within epsilon of a
        /// whole number, so the <c>ceiling</c> allows that much slack.
        /// </summary>
        public static int ShotsToKill(WeaponDef w, BodyPart part, GameConfig cfg = null)
        {
            if (w == null) return 0;
            GameConfig data = cfg ?? Reference;
            float per = w.Mode == FireMode.Melee
                ? w.MeleeDamage
                : w.DamageNear * PelletCount(w) * data.BodyPartMultiplier(part, w);
            if (per <= 0f) return 0;

            float body = data.MaxHealth > 0f ? data.MaxHealth : 1f;
            return (int)MathF.Ceiling(body / per - ShotEpsilon);
        }

        public static int ShotsToChest(WeaponDef w, GameConfig cfg = null)
        {
            return ShotsToKill(w, BodyPart.UpperTorso, cfg);
        }

        public static int ShotsToHead(WeaponDef w, GameConfig cfg = null)
        {
            return ShotsToKill(w, BodyPart.Head, cfg);
        }

        /// <summary>Seconds from the first clean shot to the killing one.</summary>
        public static float TimeToKill(WeaponDef w, BodyPart part, GameConfig cfg = null)
        {
            if (w == null) return 0f;
            int shots = ShotsToKill(w, part, cfg);
            if (shots <= 1) return 0f;

            float interval = w.Mode == FireMode.Melee ? w.MeleeCooldown : w.SecondsPerShot;
            return (shots - 1) * interval;
        }

        public static float TimeToKillChest(WeaponDef w, GameConfig cfg = null)
        {
            return TimeToKill(w, BodyPart.UpperTorso, cfg);
        }

        public static float TimeToKillHead(WeaponDef w, GameConfig cfg = null)
        {
            return TimeToKill(w, BodyPart.Head, cfg);
        }

        // ================================================================ readouts

        /// <summary>Whether a bar reads as a number at all — accuracy is a ratio, so it does not.</summary>
        public static bool HasUnit(WeaponStatBar bar)
        {
            return bar != WeaponStatBar.Accuracy;
        }

        /// <summary>
        /// The bar as the number it is priced on. Damage is **per shot at the chest**, all pellets together.
        /// Accuracy has no unit. Knife damage is the swing, not the chest.
        /// </summary>
        public static float UnitValue(WeaponDef w, WeaponStatBar bar, GameConfig cfg = null)
        {
            if (w == null) return 0f;
            GameConfig data = cfg ?? Reference;
            bool melee = w.Mode == FireMode.Melee;
            switch (bar)
            {
                case WeaponStatBar.Damage:
                    return melee ? w.MeleeDamage
                        : w.DamageNear * PelletCount(w) * data.BodyPartMultiplier(BodyPart.UpperTorso, w);
                case WeaponStatBar.FireRate:
                    if (!melee) return w.Rpm;
                    return w.MeleeCooldown > 0f ? 60f / w.MeleeCooldown : 0f;
                case WeaponStatBar.Range:    return melee ? w.MeleeRange : w.FalloffEnd;
                case WeaponStatBar.Accuracy: return AccuracyBar(w, cfg);
                case WeaponStatBar.Mobility: return w.MoveSpeed;
                default:                    return w.MagSize;
            }
        }

        /// <summary>The unit <see cref="UnitValue"/> is in, empty where it is an index.</summary>
        public static string UnitSuffix(WeaponStatBar bar)
        {
            switch (bar)
            {
                case WeaponStatBar.FireRate: return " RPM";
                case WeaponStatBar.Range:    return " m";
                case WeaponStatBar.Mobility: return " m/s";
                default:                    return "";
            }
        }

        /// <summary>
        /// Decimals <see cref="Readout"/> rounds to. Move speed spans less than one whole unit, so it shows two
        /// decimals. Everything else is whole.
        /// </summary>
        public static int ReadoutDecimals(WeaponStatBar bar)
        {
            return bar == WeaponStatBar.Mobility ? 2 : 0;
        }

        /// <summary>
        /// <b>The number the card shows</b> — <see cref="UnitValue"/> at its display precision, so a caption,
        /// a delta and the chevron beside them cannot disagree. The bar still prices the unrounded value.
        /// </summary>
        public static string Readout(WeaponDef w, WeaponStatBar bar, GameConfig cfg = null)
        {
            return Format(Shown(UnitValue(w, bar, cfg), bar), bar) + UnitSuffix(bar);
        }

        /// <summary>
        /// +5 m, -0.45 m/s: the signed difference between two kits' shown values, empty when there is none or
        /// either kit is missing. The difference is of **shown values**, so the delta always restates the two
        /// captions beside it.
        /// </summary>
        public static string ReadoutDelta(WeaponDef stock, WeaponDef kit, WeaponStatBar bar, GameConfig cfg = null)
        {
            double d = ShownDelta(stock, kit, bar, cfg);
            if (d == 0d) return "";
            return (d > 0d ? "+" : "-") + Format(Math.Abs(d), bar);
        }

        /// <summary>
        /// <b>Which way the shown value moves</b>: +1 up, -1 down, 0 when it does not change or either kit is
        /// missing. It reads the same shown values <see cref="ReadoutDelta"/> prints, so the glyph beside
        /// a delta cannot contradict it.
        /// </summary>
        public static int ReadoutSign(WeaponDef stock, WeaponDef kit, WeaponStatBar bar, GameConfig cfg = null)
        {
            double d = ShownDelta(stock, kit, bar, cfg);
            if (d > 0d) return 1;
            if (d < 0d) return -1;
            return 0;
        }

        /// <summary>The <see cref="UnitValue"/> rounded the way <see cref="Readout"/> prints it, so nothing
        /// agrees with itself two different ways.</summary>
        static double Shown(float value, WeaponStatBar bar)
        {
            double scale = Math.Pow(10d, ReadoutDecimals(bar));
            return Math.Round(value * scale, MidpointRounding.AwayFromZero) / scale;
        }

        /// <summary>The shown difference, or 0 when either kit is missing.</summary>
        static double ShownDelta(WeaponDef stock, WeaponDef kit, WeaponStatBar bar, GameConfig cfg)
        {
            if (stock == null || kit == null) return 0d;
            double scale = Math.Pow(10d, ReadoutDecimals(bar));
            double d = Shown(UnitValue(kit, bar, cfg), bar) - Shown(UnitValue(stock, bar, cfg), bar);
            return Math.Round(d * scale) / scale;
        }

        static string Format(double value, WeaponStatBar bar)
        {
            return value.ToString(ReadoutDecimals(bar) == 2 ? "0.00" : "0",
                                  System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string DisplayName(WeaponId id)
        {
            switch (id)
            {
                case WeaponId.Ak47:       return "AK-47";
                case WeaponId.Ar15:       return "AR-15";
                case WeaponId.Glock:      return "Glock 17";
                case WeaponId.Usp:        return "USP";
                case WeaponId.DesertEagle:return "Desert Eagle";
                case WeaponId.Awp:        return "AWP";
                case WeaponId.Shotgun:    return "M870";
                case WeaponId.Mp5:        return "MP5";
                case WeaponId.Mac10:      return "MAC-10";
                case WeaponId.Mp9:        return "MP9";
                default:                  return "Knife";
            }
        }

        /// <summary>
        /// One sentence per kit, describing the shipped numbers.
        /// </summary>
        public static string Description(WeaponId id)
        {
            switch (id)
            {
                case WeaponId.Ak47:        return "Heavy rifle. Three to the chest, one click to the head at any range.";
                case WeaponId.Ar15:        return "Faster and lighter. Four to the chest, and still a one-click head.";
                case WeaponId.Glock:       return "Seventeen rounds and quick to raise. Dies past thirty metres.";
                case WeaponId.Usp:         return "Twelve heavier rounds. Three to the chest if you place them.";
                case WeaponId.DesertEagle: return "Seven rounds. Two to the chest, one to the head down the map.";
                case WeaponId.Awp:         return "One shot to the head or body; arms and legs need two.";
                case WeaponId.Shotgun:     return "One shell fills a doorway. An insult past twenty metres.";
                case WeaponId.Mp5:         return "Eight hundred rounds a minute. Wins everything inside fourteen metres.";
                case WeaponId.Mac10:       return "The fastest thing here. Deletes people close, useless far.";
                case WeaponId.Mp9:         return "Tiny and quick to the shoulder. Nine hundred a minute; a magazine is gone in two seconds.";
                default:                   return "Everybody carries it. One stab, and nothing to reload.";
            }
        }

        static int PelletCount(WeaponDef w) => w.Pellets > 1 ? w.Pellets : 1;

        /// <summary>Mean absolute vertical kick over the pattern.</summary>
        static float AverageKick(WeaponDef w)
        {
            RecoilPattern r = w.Recoil;
            if (r == null || r.Steps == null || r.Steps.Length == 0) return 0f;
            float sum = 0f;
            for (int i = 0; i < r.Steps.Length; i++) sum += MathF.Abs(r.Steps[i].Pitch);
            return sum / r.Steps.Length;
        }

        /// <summary>
        /// scale / (scale + °): 1 at 0°, half at <b>scale</b>, never 0 — so a small change still moves the bar.
        /// </summary>
        static float Softness(float degrees, float scale)
        {
            if (scale <= 0f) return 0f;
            float d = degrees > 0f ? degrees : 0f;
            return scale / (scale + d);
        }

        static int Scale(float fraction)
        {
            return (int)MathF.Round(SimMath.Clamp01(fraction) * BarTop);
        }

        /// <summary>The base game's tuning, built once — what the stock comparison is measured against.</summary>
        static readonly GameConfig Reference = GameConfig.Default();
    }
}
