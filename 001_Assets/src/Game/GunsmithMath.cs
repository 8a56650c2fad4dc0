using System;
using System.Globalization;
using System.Text;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    // Pure math behind the loadout screen, split out so the gunsmith can be checked without a scene.
    public static class GunsmithMath
    {
        public const string ReticleLabel = "RETICLE";
        public const float DefaultFov = 110;
        public const string NotOnThisGun = "NOT ON THIS GUN";
        public const float RangeStep = 0.1f;

        // The slots in mask bit order: optic at bit 0, muzzle 1, underbarrel 2, laser 3.
        public readonly static AttachmentBits[] Slots =
        {
            AttachmentBits.Optic, AttachmentBits.Suppressor, AttachmentBits.Grip, AttachmentBits.Laser,
        };
        // Same order as `Slots`.
        public readonly static string[] SlotLabels = { "OPTIC", "MUZZLE", "UNDERBARREL", "LASER" };
        // The untoggled word first, then the fitted one.
        public readonly static string[][] SlotWords =
        {
            new[] { "IRONS",   "RED DOT"      },
            new[] { "NONE",    "SUPPRESSOR"   },
            new[] { "NONE",    "GRIP"         },
            new[] { "OFF",     "FITTED"       },
        };

        // Whether the gun offers the given slot at all.
        public static bool SlotAllowed(WeaponId id, int slot) =>
            (AttachmentDefs.AllowMask(id) & (byte)Slots[slot]) != 0;

        // Set or clear the slot's bit, then intersect with what the gun offers.
        public static int WithSlot(WeaponId id, int mask, int slot, bool on)
        {
            int bit = (byte)Slots[slot];
            return ((on ? mask | bit : mask & ~bit) & AttachmentDefs.AllowMask(id));
        }

        // The sim's own math, never a second copy.
        public static WeaponDef Effective(GameConfig cfg, int weaponIndex, int mask) =>
            cfg.Effective(weaponIndex, mask);

        // Per-bar change in the WeaponStatBar order, attachments fitted against the stock gun.
        public static int[] BarDeltas(GameConfig cfg, int weaponIndex, int mask)
        {
            WeaponDef eff = Effective(cfg, weaponIndex, mask);
            var d = new int[6];
            for (int bar = 0; bar < d.Length; bar++)
                d[bar] = WeaponStats.Bar(eff, (WeaponStatBar)bar, cfg)
                       - WeaponStats.Bar(cfg.Weapons[weaponIndex], (WeaponStatBar)bar, cfg);
            return d;
        }

        // Longest distance (metres, in `RangeStep` steps) at which the weapon still kills in `shots` chest
        // shots, found by walking the sim's own damage curve instead of inverting it. 0 when not even the
        // muzzle distance makes it.
        public static float ShotRange(WeaponDef w, GameConfig cfg, int shots)
        {
            if (w == null || cfg == null || shots <= 0) return 0;
            float max = cfg.MaxHealth > 0 ? cfg.MaxHealth : 1;
            int pellets = Math.Max(1, w.Pellets);
            float chest = cfg.BodyPartMultiplier(BodyPart.UpperTorso, w);
            float reach = w.Range > 0 ? w.Range : 200;
            float last = 0;
            for (float x = 0; x <= reach; x += RangeStep)
            {
                float damage = w.DamageAt(x) * pellets * chest;
                if (damage <= 0) break;                                  // past the last falloff point
                if ((float)Math.Ceiling(max / damage - 0.0001f) > shots) return last;
                last = x;
            }
            return last;
        }

        // Sum of |pitch| over the authored recoil steps — the reference the SPRAY row is a percentage of.
        public static float SprayPitch(WeaponDef w)
        {
            if (w == null || w.Recoil == null || w.Recoil.Steps == null) return 0;
            float sum = 0;
            for (int i = 0; i < w.Recoil.Steps.Length; i++) sum += Math.Abs(w.Recoil.Steps[i].Pitch);
            return sum;
        }

        // The stat numbers block: old → new per row; a row whose two ends round to the same text is shown
        // as one number. "" on a melee weapon.
        public static string NumbersText(GameConfig cfg, int weaponIndex, int mask) =>
            NumbersText(cfg, weaponIndex, mask, (mask & (byte)AttachmentBits.Optic) != 0 ? SightKind.RedDot : SightKind.Irons, DefaultFov);

        public static string NumbersText(GameConfig cfg, int weaponIndex, int mask, SightKind sight, float horizontalFov)
        {
            WeaponDef baseW = cfg.Weapons[weaponIndex];
            if (baseW == null || baseW.Mode == FireMode.Melee) return "";
            WeaponDef eff = Effective(cfg, weaponIndex, mask);
            var sb = new StringBuilder(160);

            Pair(sb, "ADS TIME ", baseW.AdsTime, eff.AdsTime, "0.00", " s");
            sb.Append('\n');

            int shots = WeaponStats.ShotsToKill(baseW, BodyPart.UpperTorso, cfg);
            float before = ShotRange(baseW, cfg, shots);
            float after = ShotRange(eff, cfg, shots);
            string rangeLabel = shots + "-SHOT RANGE ";
            if (before >= baseW.Range - RangeStep && after >= eff.Range - RangeStep)
                sb.Append(rangeLabel).Append("FULL");
            else Pair(sb, rangeLabel, before, after, "0.0", " m");
            sb.Append('\n');

            int stock = AttachmentDefs.DefaultMask(baseW.Id);
            SightKind from = (stock & (byte)AttachmentBits.Optic) != 0 ? SightKind.RedDot : SightKind.Irons;
            Pair(sb, "ZOOM ", TrueZoom(cfg, baseW, stock, from, horizontalFov), TrueZoom(cfg, eff, mask, sight, horizontalFov), "0.00", "X");
            sb.Append('\n');

            Pair(sb, "AIMED WALK ", baseW.AdsMoveMult * 100f, eff.AdsMoveMult * 100f, "0", " %");
            sb.Append('\n');

            // Recoil as a percentage of the stock gun's total pitch.
            float stockSpray = SprayPitch(baseW);
            float spray = stockSpray > 0 ? SprayPitch(eff) / stockSpray * 100f : 100f;
            Pair(sb, "SPRAY ", 100f, spray, "0", " %");
            return sb.ToString();
        }

        // 1 / AdsFovScale, or 1 when the weapon has no scale.
        public static float Zoom(WeaponDef w) => w != null && w.AdsFovScale > 0 ? 1f / w.AdsFovScale : 1f;

        // The magnification the aimed field of view actually shows at the given horizontal FOV.
        public static float TrueZoom(GameConfig cfg, WeaponDef effective, int mask, SightKind sight, float horizontalFov) =>
            SightDefs.TrueMagnification(SightDefs.AdsFovScale(effective, mask, sight, horizontalFov, cfg), horizontalFov);

        public static float PlayerFov() => Mathf.Clamp(Prefs.GetFloat(PlayerCamera.FovPref, DefaultFov), PlayerCamera.MinFov, PlayerCamera.MaxFov);

        public static int WithSight(WeaponId id, int mask, SightKind sight) =>
            WithSlot(id, mask, 0, sight != SightKind.Irons);

        // The OPTIC help text, with the sight's current magnification.
        public static string OpticHelp(GameConfig cfg, int weaponIndex, int mask, SightKind sight, float horizontalFov)
        {
            int m = WithSight(AttachmentDefs.IdAt(cfg, weaponIndex), mask, sight);
            WeaponDef eff = Effective(cfg, weaponIndex, m);
            return SightDefs.Help(cfg, sight, TrueZoom(cfg, eff, m, sight, horizontalFov));
        }

        // One row of the NUMBERS block: the pair when the two ends differ, the single value when they round
        // to the same (1.30 → 1.30 is "ZOOM 1.30X", never two equal numbers behind an arrow).
        static void Pair(StringBuilder sb, string label, float was, float now, string format, string unit)
        {
            string a = was.ToString(format, CultureInfo.InvariantCulture);
            string b = now.ToString(format, CultureInfo.InvariantCulture);
            sb.Append(label);
            if (a == b) sb.Append(b).Append(unit);
            else sb.Append(a).Append(" \u2192 ").Append(b).Append(unit);
        }

        // "+3" / "-2" / "" for no change.
        public static string DeltaText(int delta) =>
            delta == 0 ? "" :
            (delta > 0 ? "+" : "-") + Math.Abs(delta).ToString(CultureInfo.InvariantCulture);
    }
}
