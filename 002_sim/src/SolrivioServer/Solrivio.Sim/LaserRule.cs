namespace Solrivio.Sim;

/// <summary>
/// Laser visible iff laserOn && has-attachment(LASER) && !sprint && !ads &&
/// alive && phase==LIVE && !MELEE && !hardcoreHud, computed in one place.
///
/// Attachments are weapon SLOT state: the laser is visible while the slot carrying the weapon
/// has it (kit → default mask fallback).
/// </summary>
public static class LaserRule
{
    public const float AdsCutoff = 0.5f;

    private const int LaserBit = 8;

    public static bool Visible(GameConfig cfg, CombatantState s)
    {
        if (cfg == null || s == null) return false;
        return Visible(cfg, s, HeldDef(cfg, s));
    }

    /// <summary><paramref name="w"/> is the weapon whose kit counts; null → false (nothing to display).</summary>
    public static bool Visible(GameConfig cfg, CombatantState s, WeaponDef w)
    {
        if (cfg == null || s == null || w == null) return false;
        if (cfg.HardcoreHud) return false;
        if (!s.Alive || !s.Present) return false;
        if (!s.LaserOn) return false;
        if (s.Sprinting) return false;
        if (s.AdsBlend >= AdsCutoff) return false;     // aiming down sights hides the laser
        if (w.Mode == FireMode.Melee) return false;
        if ((KitFor(cfg, s, w) & LaserBit) == 0) return false;
        return true;
    }

    /// <summary>The KIT OF THE HELD SLOT: the slot carrying a gun with <paramref name="w"/>'s def
    /// id (CurrentSlot first); no loadout wired → the default-attachment mask.</summary>
    private static int KitFor(GameConfig cfg, CombatantState s, WeaponDef w)
    {
        if (s.Loadout != null && cfg.Weapons != null)
        {
            int slot = s.CurrentSlot;
            if (slot >= 0 && slot < s.Loadout.Length && CarriesGun(cfg, s, slot, w))
                return s.Kit(cfg, slot);
            for (int i = 0; i < s.Loadout.Length; i++)
                if (CarriesGun(cfg, s, i, w)) return s.Kit(cfg, i);
        }
        return AttachmentDefs.DefaultMask(w.Id);
    }

    private static bool CarriesGun(GameConfig cfg, CombatantState s, int slot, WeaponDef w)
    {
        int gun = s.Loadout[slot];
        return gun >= 0 && gun < cfg.Weapons.Length && cfg.Weapons[gun] != null
            && cfg.Weapons[gun].Id == w.Id;
    }

    private static WeaponDef HeldDef(GameConfig cfg, CombatantState s)
    {
        if (cfg.Weapons == null || s.Loadout == null) return null;
        int slot = s.CurrentSlot;
        if (slot < 0 || slot >= s.Loadout.Length) return null;
        int gun = s.Loadout[slot];
        return (gun < 0 || gun >= cfg.Weapons.Length) ? null : cfg.Weapons[gun];
    }
}
