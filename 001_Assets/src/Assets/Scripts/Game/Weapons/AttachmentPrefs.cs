using System.Text;
using Solrivio.Sim;

namespace Solrivio.Game
{
    // The player's own kit: one attachment mask per gun, each stored under its
    // own Prefs key. A gun with no saved key uses its default mask.
    public static class AttachmentPrefs
    {
        // Per weapon, so a new gun never inherits another's saved kit.
        public const string KeyPrefix = "solrivio.attach.v1.";

        const int SightBit = 1;
        const int SuppressorBit = 2;
        const int GripBit = 4;
        const int LaserBit = 8;

        public static string KeyFor(WeaponId id)
        {
            return KeyPrefix + id.ToString().ToLowerInvariant();
        }

        // A stored value can outlive its cap: only the bits the gun allows are
        // kept, and a negative value falls back to the default.
        public static int Sanitise(WeaponId id, int stored)
        {
            if (stored < 0) return AttachmentDefs.DefaultMask(id);
            return stored & AttachmentDefs.AllowMask(id);
        }

        public static int Get(WeaponId id)
        {
            string key = KeyFor(id);
            if (!Prefs.HasKey(key)) return AttachmentDefs.DefaultMask(id);
            return Sanitise(id, Prefs.GetInt(key, -1));
        }

        // The sanitised mask comes back so the caller redraws exactly what was
        // saved.
        public static int Set(WeaponId id, int mask)
        {
            int clamped = Sanitise(id, mask);
            string key = KeyFor(id);
            // The default needs no key: it already falls out of DefaultMask.
            if (clamped == AttachmentDefs.DefaultMask(id)) Prefs.DeleteKey(key);
            else Prefs.SetInt(key, clamped);
            Prefs.Save();
            return clamped;
        }

        // Back to the gun's own default kit.
        public static void Reset(WeaponId id)
        {
            Prefs.DeleteKey(KeyFor(id));
            Prefs.Save();
        }

        public static void ResetAll()
        {
            for (int i = 0; i < 11; i++) Prefs.DeleteKey(KeyFor((WeaponId)i));
            Prefs.Save();
        }

        // Every weapon's mask as one 64-bit value, a nibble per weapon, at
        // most 16 weapons.
        public static ulong Table(GameConfig cfg)
        {
            int n = cfg != null && cfg.Weapons != null ? cfg.Weapons.Length : 11;
            if (n > 16) n = 16;
            ulong table = 0;
            for (int i = 0; i < n; i++)
                table = AttachmentDefs.WithNibble(table, i, Get(AttachmentDefs.IdAt(cfg, i)));
            return table;
        }

        // This player's kit as one table, for the default weapons.
        public static ulong LocalTable()
        {
            return Table(null);
        }

        // The kit in words, with the sight the kit resolves to.
        public static string KitText(WeaponId id, int mask)
        {
            return KitText(id, mask, SightLook.ForKit(id, mask, true));
        }

        // The kit in words: the default kit with its default sight reads
        // STOCK, a kit with nothing on it BARE.
        public static string KitText(WeaponId id, int mask, SightKind sight)
        {
            int allow = AttachmentDefs.AllowMask(id);
            int m = mask & allow;
            bool reflex = (m & SightBit) != 0;
            SightKind shown = reflex
                ? (sight == SightKind.Irons ? SightKind.RedDot : SightPrefs.Sanitise(id, (byte)sight))
                : SightKind.Irons;
            bool dot = shown == SightKind.Irons || shown == SightKind.RedDot;
            if (m == AttachmentDefs.DefaultMask(id) && dot) return "STOCK";
            StringBuilder sb = new StringBuilder(32);
            AppendPart(sb, reflex, SightDefs.Tag(shown));
            AppendPart(sb, (m & SuppressorBit) != 0, "SUPP");
            AppendPart(sb, (m & GripBit) != 0, "GRIP");
            AppendPart(sb, (allow & LaserBit) != 0 && (m & LaserBit) == 0, "NO LASER");
            if (sb.Length == 0 && (m & LaserBit) != 0) return "LASER ONLY";
            if (sb.Length != 0) return sb.ToString();
            return "BARE";
        }

        // The strip wall's line for one gun: its name and its kit.
        public static string KitLine(WeaponId id, int mask)
        {
            string text = KitText(id, mask);
            return WeaponStats.DisplayName(id) + "  ·  " + text;
        }

        public static string KitLine(WeaponId id, int mask, SightKind sight)
        {
            return WeaponStats.DisplayName(id) + "  ·  " + KitText(id, mask, sight);
        }

        static void AppendPart(StringBuilder sb, bool on, string word)
        {
            if (!on) return;
            if (sb.Length > 0) sb.Append("  ·  ");
            sb.Append(word);
        }
    }
}
