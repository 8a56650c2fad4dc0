using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The one rule the foley ears share: whose steps and sights are heard. Offline every watched
    /// body is voiced; on a LAN client only the local body is.
    /// </summary>
    public static class FoleyEars
    {
        /// <summary>True when this body is someone the foley should be voiced for.</summary>
        public static bool Voiced(CombatantState ears, CombatantState local, bool netClient)
        {
            if (ears == null) return false;
            if (!netClient) return true;
            return local != null && ears.Id == local.Id;
        }

        /// <summary>The held weapon's kind; a rifle when nothing can be read.</summary>
        public static WeaponKind HeldKind(GameConfig cfg, CombatantState s)
        {
            if (cfg == null || cfg.Weapons == null || s == null) return WeaponKind.Rifle;
            int slot = s.CurrentSlot;
            if (slot < 0 || slot >= s.Loadout.Length) return WeaponKind.Rifle;
            WeaponDef d = s.Def(cfg, slot);
            return d != null ? d.Kind : WeaponKind.Rifle;
        }
    }
}
