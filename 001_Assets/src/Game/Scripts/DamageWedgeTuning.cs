/*
 * Works out how a directional damage wedge looks and how it animates around a ring.
 * DamageWedgeTuning holds mutable static values seeded from its constants, and Reset restores
 * them. DamageWedgeRules reads those values on every call, so a change takes effect on the next
 * query. For each Hit event, SourcePoint finds a world point and a slot key. RelativeDegrees turns
 * that point into an angle against the player's yaw, damage picks a width tier and a peak alpha,
 * and Envelope and RadiusAt drive the arrive, hold and fade phases by age.
 */
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    public static class DamageWedgeTuning
    {
        public const float DefaultRingRadius = 200f;
        public const float DefaultThickness = 24f;
        public const float DefaultArriveExtra = 24f;
        public const float DefaultArriveSeconds = 0.08f;
        public const float DefaultHoldSeconds = 0.5f;
        public const float DefaultFadeSeconds = 0.9f;
        public const float DefaultNarrowDegrees = 36f;
        public const float DefaultMidDegrees = 48f;
        public const float DefaultWideDegrees = 60f;
        public const float DefaultMidDamage = 20f;
        public const float DefaultWideDamage = 40f;
        public const float DefaultTaperShare = 0.25f;
        public const float DefaultRimAlpha = 1f;

        /// <summary>
        /// Live copies of the defaults; DamageWedgeRules reads these rather than the constants, so
        /// edits apply on the next call without a rebuild.
        /// </summary>
        public static float RingRadius = DefaultRingRadius;
        public static float Thickness = DefaultThickness;
        public static float ArriveExtra = DefaultArriveExtra;
        public static float ArriveSeconds = DefaultArriveSeconds;
        public static float HoldSeconds = DefaultHoldSeconds;
        public static float FadeSeconds = DefaultFadeSeconds;
        public static float NarrowDegrees = DefaultNarrowDegrees;
        public static float MidDegrees = DefaultMidDegrees;
        public static float WideDegrees = DefaultWideDegrees;
        public static float MidDamage = DefaultMidDamage;
        public static float WideDamage = DefaultWideDamage;
        public static float TaperShare = DefaultTaperShare;
        public static float RimAlpha = DefaultRimAlpha;

        /// <summary>
        /// Puts every live value back to its constant default.
        /// </summary>
        public static void Reset()
        {
            RingRadius = DefaultRingRadius;
            Thickness = DefaultThickness;
            ArriveExtra = DefaultArriveExtra;
            ArriveSeconds = DefaultArriveSeconds;
            HoldSeconds = DefaultHoldSeconds;
            FadeSeconds = DefaultFadeSeconds;
            NarrowDegrees = DefaultNarrowDegrees;
            MidDegrees = DefaultMidDegrees;
            WideDegrees = DefaultWideDegrees;
            MidDamage = DefaultMidDamage;
            WideDamage = DefaultWideDamage;
            TaperShare = DefaultTaperShare;
            RimAlpha = DefaultRimAlpha;
        }
    }

    public static class DamageWedgeRules
    {
        public const int SlotCount = 4;

        public const float MinPeak = 0.6f;
        public const float FullDamage = 50f;
        public const float FrontWeight = 0.55f;
        public const float FrontDegrees = 15f;
        public const float SideDegrees = 75f;

        public static Color LightRimColour
        {
            get { return BlockStyle.LightFace.Face; }
        }

        public const float LightRimRef = 1f;
        public const float LightRimMinRealPx = 1f;

        /// <summary>
        /// Divides the reference width by the real-per-reference scale and floors it at
        /// LightRimMinRealPx. Zero, negative, NaN or infinite scales count as 1: 0.5 gives 2 and 4
        /// gives 0.25, which is raised to 1.
        /// </summary>
        public static float LightRimWidthFor(float realPerRef)
        {
            float per = realPerRef > 0f && !float.IsInfinity(realPerRef) ? realPerRef : 1f;
            return Mathf.Max(LightRimMinRealPx, LightRimRef / per);
        }

        public static Color FillColour
        {
            get { return UiTheme.Danger; }
        }

        /// <summary>
        /// Opaque base RGB; RimColour copies it and replaces alpha with the tuning RimAlpha clamped
        /// to 0..1.
        /// </summary>
        public static readonly Color RimRgb = new Color(0.07058824f, 0.015686275f, 0.015686275f, 1f);

        public static Color RimColour
        {
            get
            {
                Color c = RimRgb;
                c.a = Mathf.Clamp01(DamageWedgeTuning.RimAlpha);
                return c;
            }
        }

        public const float RimRef = 2f;
        public const float RimMinRealPx = 2f;

        /// <summary>
        /// Sum of the three phases, each floored at zero, so a negative tuning value cannot shorten
        /// or invert the lifetime.
        /// </summary>
        public static float LifeSeconds
        {
            get { return ArriveSeconds + HoldSeconds + FadeSeconds; }
        }

        private static float ArriveSeconds
        {
            get { return Mathf.Max(0f, DamageWedgeTuning.ArriveSeconds); }
        }

        private static float HoldSeconds
        {
            get { return Mathf.Max(0f, DamageWedgeTuning.HoldSeconds); }
        }

        private static float FadeSeconds
        {
            get { return Mathf.Max(0f, DamageWedgeTuning.FadeSeconds); }
        }

        public static float WidthFor(float damage)
        {
            return WidthOfTier(TierFor(damage));
        }

        /// <summary>
        /// Thresholds are inclusive. With the defaults, 19.9 gives tier 0 (36°), 20 gives tier 1
        /// (48°) and 40 or more gives tier 2 (60°). NaN fails both comparisons and lands in tier 0.
        /// </summary>
        public static int TierFor(float damage)
        {
            if (damage >= DamageWedgeTuning.WideDamage) return 2;
            if (damage >= DamageWedgeTuning.MidDamage) return 1;
            return 0;
        }

        public static float WidthOfTier(int tier)
        {
            if (tier >= 2) return DamageWedgeTuning.WideDegrees;
            if (tier == 1) return DamageWedgeTuning.MidDegrees;
            return DamageWedgeTuning.NarrowDegrees;
        }

        /// <summary>
        /// Rises linearly from 0.6 at zero damage to 1 at 50 or more; 25 damage gives 0.8, and
        /// negative damage stays at 0.6.
        /// </summary>
        public static float PeakAlpha(float damage)
        {
            return Mathf.Lerp(MinPeak, 1f, Mathf.Clamp01(damage / FullDamage));
        }

        /// <summary>
        /// Holds 0.55 within 15° of straight ahead and rises by smoothstep to 1 at 75° off-axis.
        /// DeltaAngle wraps 350° to 10°. For example, 45° gives a = 0.5, which smooths to 0.5, so
        /// the weight is 0.775.
        /// </summary>
        public static float DirectionWeight(float relativeDegrees)
        {
            float a = Mathf.Clamp01((Mathf.Abs(Mathf.DeltaAngle(0f, relativeDegrees))
                - FrontDegrees) / 60f);
            a = a * a * (3f - 2f * a);
            return Mathf.Lerp(FrontWeight, 1f, a);
        }

        /// <summary>
        /// Returns 0 for NaN or negative age, an OutCubic rise during arrive (1 at once if
        /// HudAnim.Settled), 1 through hold, then a linear fall. A zero arrive or fade phase never
        /// reaches its division. With the defaults, age 1.03 is 0.45 s into the fade, giving 0.5.
        /// </summary>
        public static float Envelope(float age)
        {
            if (float.IsNaN(age) || age < 0f) return 0f;
            float arrive = ArriveSeconds;
            float hold = HoldSeconds;
            float fade = FadeSeconds;
            if (age < arrive)
            {
                return HudAnim.Settled ? 1f : UiMotion.OutCubic(age / arrive);
            }
            if (age < arrive + hold) return 1f;
            if (age >= arrive + hold + fade) return 0f;
            return 1f - (age - arrive - hold) / fade;
        }

        /// <summary>
        /// Starts ArriveExtra outside the ring and eases inward, so with the defaults age 0 gives
        /// 224. The negated comparisons also return the plain radius for NaN age and when arrive is
        /// zero.
        /// </summary>
        public static float RadiusAt(float age)
        {
            float r = DamageWedgeTuning.RingRadius;
            float arrive = ArriveSeconds;
            if (HudAnim.Settled || UiMotion.Reduced || !(age < arrive) || !(age >= 0f)) return r;
            return r + DamageWedgeTuning.ArriveExtra * (1f - UiMotion.OutCubic(age / arrive));
        }

        public static float RotationFor(float relativeDegrees)
        {
            return -relativeDegrees;
        }

        /// <summary>
        /// Atan2(dx, dz) makes 0° point along +Z and 90° along +X. The bearing is then wrapped
        /// against yaw into -180..180: a source straight along +X with yaw 0 gives 90.
        /// </summary>
        public static float RelativeDegrees(float sourceX, float sourceZ,
            float playerX, float playerZ, float yaw)
        {
            float bearing = Mathf.Atan2(sourceX - playerX, sourceZ - playerZ) * Mathf.Rad2Deg;
            return Mathf.DeltaAngle(yaw, bearing);
        }

        public static float RimWidthFor(float realPerRef)
        {
            float per = realPerRef > 0f && !float.IsInfinity(realPerRef) ? realPerRef : 1f;
            return Mathf.Max(RimMinRealPx, RimRef / per);
        }

        public const float PreviewRelativeDegrees = -90f;

        /// <summary>
        /// Reuses an active slot that already has this key first, then the first inactive slot,
        /// then the slot with the earliest start (the lowest index wins ties). The three arrays
        /// must be at least keys.Length long; empty arrays return 0.
        /// </summary>
        public static int PickSlot(int[] keys, bool[] active, float[] starts, int key)
        {
            int n = keys.Length;
            for (int i = 0; i < n; i++)
                if (active[i] && keys[i] == key) return i;
            for (int i = 0; i < n; i++)
                if (!active[i]) return i;
            int oldest = 0;
            for (int i = 1; i < n; i++)
                if (starts[i] < starts[oldest]) oldest = i;
            return oldest;
        }

        /// <summary>
        /// Built on first use and then cached.
        /// </summary>
        private static WeaponDef[] _shippedCatalogue;

        public static WeaponDef[] ShippedCatalogue
        {
            get { return _shippedCatalogue ?? (_shippedCatalogue = WeaponDefs.Catalogue()); }
        }

        /// <summary>
        /// A null config or a null weapon list falls back to the cached shipped catalogue.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<WeaponDef> CatalogueOf(GameConfig config)
        {
            return config == null || config.Weapons == null
                ? ShippedCatalogue
                : config.Weapons;
        }

        /// <summary>
        /// Slot -2 and streak tags never count as pellets. An out-of-range weapon index or a null
        /// entry returns false; otherwise a weapon is a pellet weapon when it fires more than one
        /// pellet.
        /// </summary>
        public static bool IsPellet(in SimEvent hit,
            System.Collections.Generic.IReadOnlyList<WeaponDef> weapons)
        {
            if (hit.Slot == -2 || Killstreaks.IsStreakTag(hit.Slot)) return false;
            int w = hit.Weapon;
            if (weapons == null || w < 0 || w >= weapons.Count) return false;
            WeaponDef def = weapons[w];
            return def != null && def.Pellets > 1;
        }

        /// <summary>
        /// Blast keys are even negatives (-2, -4, …) and strike keys odd negatives (-3, -5, …), so
        /// neither collides with the other or with actor keys of 0 and up. Projectile 3 gives -8
        /// and strike 3 gives -9; negative ids count as 0.
        /// </summary>
        public static int BlastKey(int projectile)
        {
            return -2 - 2 * (projectile < 0 ? 0 : projectile);
        }

        public static int StrikeKey(int strike)
        {
            return -3 - 2 * (strike < 0 ? 0 : strike);
        }

        /// <summary>
        /// Returns false, with a zero point and key, for a bad index or any event that is not a
        /// Hit.
        /// </summary>
        public static bool SourcePoint(
            System.Collections.Generic.IReadOnlyList<SimEvent> events, int count,
            int index, System.Collections.Generic.IReadOnlyList<CombatantState> roster,
            out Vector3 point, out int key)
        {
            point = Vector3.zero;
            key = 0;
            if (events == null || index < 0 || index >= count || index >= events.Count) return false;
            SimEvent hit = events[index];
            if (hit.Kind != SimEventKind.Hit) return false;

            if (hit.Slot == -2)
            {
                // Walks back to the nearest earlier explosion by the same actor, so the blast
                // centre is used rather than the thrower. The explosion must precede its hits in
                // the list.
                for (int i = index - 1; i >= 0; i--)
                {
                    SimEvent e = events[i];
                    if (e.Kind == SimEventKind.GrenadeExploded && e.Actor == hit.Actor
                        && e.Slot == -2)
                    {
                        point = new Vector3(e.Point.X, e.Point.Y, e.Point.Z);
                        key = BlastKey(e.Projectile);
                        return true;
                    }
                }
                return false;
            }

            if (Killstreaks.IsStreakTag(hit.Slot))
            {
                // Same backward search for streak strikes, matched on the same streak tag.
                for (int i = index - 1; i >= 0; i--)
                {
                    SimEvent e = events[i];
                    if (e.Kind == SimEventKind.StrikeImpact && e.Actor == hit.Actor
                        && e.Slot == hit.Slot)
                    {
                        point = new Vector3(e.Point.X, e.Point.Y, e.Point.Z);
                        key = StrikeKey(e.Projectile);
                        return true;
                    }
                }
                return false;
            }

            // A direct hit uses the attacker's position and roster index. Self-hits and actors
            // outside the roster give no source.
            int source = hit.Actor;
            if (source < 0 || source == hit.Target
                || roster == null || source >= roster.Count) return false;
            CombatantState actor = roster[source];
            if (actor == null) return false;
            point = new Vector3(actor.Position.X, actor.Position.Y, actor.Position.Z);
            key = source;
            return true;
        }
    }
}
