namespace Solrivio.Sim
{
    /// Per-weapon attachment masks. Bits: 1 optic, 2 suppressor, 4 grip, 8
    /// laser. A player loadout slot is a 64-bit table of four-bit masks, one
    /// nibble per weapon index, packed by `Pack` and read back by `Nibble`.
    /// A mask of zero is every attachment off. Some weapons allow none.
    public static class AttachmentDefs
    {
        /// Player sentinel: use the weapon default.
        public const int DefaultKit = -1;
        /// All 16 combinations are representable by the nibble encoding.
        public const int MaskCount = 16;

        /// Per-weapon attachment table width: 16 nibbles in 64 bits.
        public const int TableSlots = 16;

        public const int AllBits = 0x0f;

        /// Which attachments may appear combined with the given weapon index.
        public static int AllowMask(WeaponId id)
        {
            switch (id)
            {
                case WeaponId.Ak47: return 0x0f;
                case WeaponId.Ar15: return 0x0f;
                case WeaponId.Mp5: return 0x0f;
                case WeaponId.Mac10: return 0x0b;
                case WeaponId.Mp9: return 0x0f;
                case WeaponId.Glock: return 0x0a;
                case WeaponId.Usp: return 0x0a;
                case WeaponId.DesertEagle: return 0x08;
                case WeaponId.Awp: return 0x08;
                case WeaponId.Shotgun: return 0x08;
                default: return 0;
            }
        }

        /// Which attachments a gun loads with when the player has chosen none.
        public static int DefaultMask(WeaponId id)
        {
            switch (id)
            {
                // Optic; no gun loads with its laser on.
                case WeaponId.Ar15:
                case WeaponId.Mp5:
                case WeaponId.Mac10:
                case WeaponId.Mp9:
                    return 0x01;
                // Bare.
                case WeaponId.Ak47:
                case WeaponId.Glock:
                case WeaponId.Usp:
                case WeaponId.DesertEagle:
                case WeaponId.Awp:
                case WeaponId.Shotgun:
                    return 0x00;
                default:
                    return 0x00;
            }
        }

        /// The identity used by defaults and attachment effects. Custom data
        /// may replace a slot but must provide the same built-in index so the
        /// compatibility rules remain unchanged.
        public static WeaponId IdAt(GameConfig cfg, int weaponIndex)
        {
            if (cfg != null && cfg.Weapons != null &&
                weaponIndex >= 0 && weaponIndex < cfg.Weapons.Length &&
                cfg.Weapons[weaponIndex] != null)
                return cfg.Weapons[weaponIndex].Id;
            return (WeaponId)weaponIndex;
        }

        /// The kit a slot actually uses: the player's choice if any, and
        /// whatever that weapon allows, falling back to the default masks.
        public static int KitOf(GameConfig cfg, int weaponIndex, int kit)
        {
            WeaponId id = IdAt(cfg, weaponIndex);
            if (kit < 0) return DefaultMask(id);
            return kit & AllowMask(id);
        }

        /// Whatever a client asked for, clamped to what its weapon allows.
        /// When attachments are locked every weapon keeps its default.
        public static int Sanitise(GameConfig cfg, int weaponIndex, int wanted)
        {
            WeaponId id = IdAt(cfg, weaponIndex);
            if (wanted < 0 || (cfg != null && cfg.AttachmentsLocked)) return DefaultMask(id);
            return wanted & AllowMask(id);
        }

        /// Every built-in weapon with its default loadout.
        public static ulong DefaultTableBits
        {
            get
            {
                ulong t = 0;
                for (int i = 0; i < WeaponDefs.CatalogueCount && i < TableSlots; i++) t = WithNibble(t, i, DefaultMask((WeaponId)i));
                return t;
            }
        }

        /// The default table for a configuration.
        public static ulong DefaultTable(GameConfig cfg)
        {
            ulong t = 0;
            int count = (cfg != null && cfg.Weapons != null) ? cfg.Weapons.Length : WeaponDefs.CatalogueCount;
            for (int i = 0; i < count && i < TableSlots; i++)
                t = WithNibble(t, i, DefaultMask(IdAt(cfg, i)));
            return t;
        }

        /// One weapon's nibble.
        public static int Nibble(ulong table, int weaponIndex)
        {
            if (weaponIndex < 0 || weaponIndex >= TableSlots) return 0;
            return (int)((table >> (weaponIndex * 4)) & 0xfUL);
        }

        /// One weapon's nibble replaced.
        public static ulong WithNibble(ulong table, int weaponIndex, int mask)
        {
            if (weaponIndex < 0 || weaponIndex >= TableSlots) return table;
            int sh = weaponIndex * 4;
            return (table & ~(0xfUL << sh)) | (((ulong)(mask & AllBits)) << sh);
        }

        /// Per-gun masks to a table. A negative entry loads that weapon's
        /// default; a null array loads the whole default table.
        public static ulong Pack(GameConfig cfg, int[] perGun)
        {
            ulong t = 0;
            if (perGun == null) return DefaultTable(cfg);
            for (int i = 0; i < perGun.Length && i < TableSlots; i++)
                t = WithNibble(t, i, perGun[i] < 0 ? DefaultMask(IdAt(cfg, i)) : perGun[i]);
            return t;
        }

        /// The masks out, in weapon index order; entries past the table get -1.
        public static void Unpack(ulong table, int[] into)
        {
            if (into == null) return;
            for (int i = 0; i < into.Length; i++) into[i] = i < TableSlots ? Nibble(table, i) : -1;
        }

        /// What an attachment mask does to a weapon: a copy of the base weapon
        /// with the changes each chosen attachment makes, measured against
        /// the slot's default mask.
        public static WeaponDef Apply(WeaponDef baseDef, int defaultMask, int mask,
                                      GameConfig cfg)
        {
            if (baseDef == null) return null;
            WeaponDef d = baseDef.Clone();
            if (cfg == null) return d;

            // Changes from the slot's default rather than from the bare gun, so
            // the scope a rifle never lost is not read as one it gained.
            int added = mask & ~defaultMask;
            int removed = defaultMask & ~mask;

            // optic
            if ((added & 1) != 0)
            {
                d.AdsTime += cfg.AttachOpticAdsTimeAdd;
                d.AdsFovScale *= cfg.AttachOpticAdsFovMult;
            }
            else if ((removed & 1) != 0)
            {
                d.AdsTime -= cfg.AttachOpticAdsTimeAdd;
                if (cfg.AttachOpticAdsFovMult > 0f) d.AdsFovScale /= cfg.AttachOpticAdsFovMult;
            }

            // suppressor
            if ((added & 2) != 0)
            {
                d.FalloffStart *= cfg.AttachSuppressorFalloffMult;
                d.FalloffEnd *= cfg.AttachSuppressorFalloffMult;
                d.AdsTime += cfg.AttachSuppressorAdsTimeAdd;
            }
            else if ((removed & 2) != 0)
            {
                if (cfg.AttachSuppressorFalloffMult > 0f)
                {
                    d.FalloffStart /= cfg.AttachSuppressorFalloffMult;
                    d.FalloffEnd /= cfg.AttachSuppressorFalloffMult;
                }
                d.AdsTime -= cfg.AttachSuppressorAdsTimeAdd;
            }

            // grip
            if ((added & 4) != 0)
            {
                ScaleRecoil(d, cfg.AttachGripRecoilMult);
                d.AdsTime += cfg.AttachGripAdsTimeAdd;
                d.AdsMoveMult *= cfg.AttachGripAdsMoveMult;
            }
            else if ((removed & 4) != 0)
            {
                if (cfg.AttachGripRecoilMult > 0f) ScaleRecoil(d, 1f / cfg.AttachGripRecoilMult);
                d.AdsTime -= cfg.AttachGripAdsTimeAdd;
                if (cfg.AttachGripAdsMoveMult > 0f) d.AdsMoveMult /= cfg.AttachGripAdsMoveMult;
            }

            // Config values cannot drive the ADS time below zero.
            if (d.AdsTime < 0f) d.AdsTime = 0f;
            return d;
        }

        static void ScaleRecoil(WeaponDef d, float k)
        {
            if (d.Recoil != null && d.Recoil.Steps != null)
            {
                RecoilStep[] s = d.Recoil.Steps;
                for (int i = 0; i < s.Length; i++)
                    s[i] = new RecoilStep(s[i].Pitch * k, s[i].Yaw * k);
            }
            d.RecoilRandom *= k;
        }

    }
}
