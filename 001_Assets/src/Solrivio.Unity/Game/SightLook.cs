using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>Which optic a player's rifle should draw.</summary>
    public static class SightLook
    {
        /// <summary>
        /// For the weapon currently sitting in the slot's body-side record. A missing body
        /// gets the irons.
        /// </summary>
        public static SightKind For(GameRunner runner, CombatantState body, int slot)
        {
            GameConfig cfg = runner != null ? runner.Config : null;
            return For(cfg, body, slot, IsOwn(runner, body));
        }

        /// <summary>
        /// The testable core: own against somebody else's, preference against forced, sealed
        /// kit against open.
        /// </summary>
        public static SightKind For(GameConfig cfg, CombatantState body, int slot, bool own)
        {
            if (body == null || slot < 0 || slot >= body.Loadout.Length || slot >= body.Attach.Length)
            {
                return SightKind.Irons;
            }

            int weapon = body.Loadout[slot];
            if (weapon < 0)
            {
                return SightKind.Irons;
            }

            // An out-of-range weapon index gets the irons rather than throwing inside the
            // per-slot rig loop.
            if (cfg != null && cfg.Weapons != null && weapon >= cfg.Weapons.Length)
            {
                return SightKind.Irons;
            }

            WeaponId id = AttachmentDefs.IdAt(cfg, weapon);

            // cfg may be null before a config is handed over; the kit is then resolved by
            // AttachmentDefs.KitOf's own rules.
            return ForKit(cfg, id, AttachmentDefs.KitOf(cfg, weapon, body.Attach[slot]), own);
        }

        /// <summary>
        /// Whether the viewer's own preferences count under this config. A null cfg has no
        /// forcing to obey, so it falls through to the ordinary preference path.
        /// </summary>
        public static bool PrefsApply(GameConfig cfg)
        {
            return cfg == null || !cfg.AttachmentsLocked;
        }

        /// <summary>
        /// The testable core with the config's forcing collapsed into a flag.
        /// </summary>
        public static SightKind ForKit(GameConfig cfg, WeaponId id, int kit, bool own)
        {
            return ForKit(id, kit, own && PrefsApply(cfg));
        }

        /// <summary>
        /// own says whether the viewer's own SightPrefs count at this seat.
        /// </summary>
        public static SightKind ForKit(WeaponId id, int kit, bool own)
        {
            int mask = kit < 0 ? AttachmentDefs.DefaultMask(id) : kit & AttachmentDefs.AllowMask(id);
            if ((mask & (byte)AttachmentBits.Optic) == 0)
            {
                // The kit carries no optic, so the weapon keeps its irons.
                return SightKind.Irons;
            }

            if (!own)
            {
                return SightKind.RedDot;
            }

            return SightPrefs.Get(id);
        }

        /// <summary>
        /// True when the body is the runner's local player, by reference or by id.
        /// </summary>
        public static bool IsOwn(GameRunner runner, CombatantState body)
        {
            if (runner == null || body == null)
            {
                return false;
            }

            CombatantState local = runner.LocalPlayer;
            return local != null && (ReferenceEquals(local, body) || local.Id == body.Id);
        }
    }
}
