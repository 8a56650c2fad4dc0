/*
 * Exposes the class kits, class titles and weapon names held in a GameConfig, either from a config
 * the caller passes or from a lazily built default one. It also builds title and description
 * tables once from GameConfig.Default() when the class is first used. An out-of-range class index
 * falls back to the first class, and weapon lookups give "?" for any index without a weapon.
 */
using System;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The built-in class kits. Titles and kits are read from GameConfig classes.
    /// </summary>
    public static class ClassCatalog
    {
        public static readonly string[] Titles = BuildTitles();

        static GameConfig _defaultConfig;

        public static int Count => 7;

        /// <summary>
        /// This must stay below Titles, because static fields initialise in textual order and
        /// cloning before BuildTitles runs would clone a null array.
        /// </summary>
        public static readonly string[] ShortTitles = (string[])Titles.Clone();

        public static readonly string[] Descriptions = BuildDescriptions();

        /// <summary>Authored kit — GameConfig classes are the sole owner of what each class carries.</summary>
        public static ClassKit KitFor(int classIndex)
        {
            return KitFor(DefaultConfig, classIndex);
        }

        public static ClassKit KitFor(GameConfig cfg, int classIndex)
        {
            ClassDef def = ClassAt(cfg, classIndex);
            // With no class available, ResolveSlot still fills the three weapon slots and is
            // handed a null def, and both grenade counts are zero.
            return new ClassKit
            {
                Primary = ClassDefs.ResolveSlot(cfg, def, 0, 0),
                Secondary = ClassDefs.ResolveSlot(cfg, def, 1, 0),
                Melee = ClassDefs.ResolveSlot(cfg, def, 2, 0),
                Lethals = def != null ? def.Lethals : 0,
                Tacticals = def != null ? def.Tacticals : 0,
            };
        }

        public static string TitleFor(GameConfig cfg, int classIndex)
        {
            // Indices past Count give "?" even if the config holds more classes. Indices inside
            // Count but past the config's classes fall back to class 0, so with three classes,
            // index 5 shows class 0's name.
            if (classIndex < 0 || classIndex >= Count)
            {
                return "?";
            }
            ClassDef def = ClassAt(cfg, classIndex);
            string n = def != null ? def.Name : null;
            return !string.IsNullOrEmpty(n) ? n.ToUpperInvariant() : "CLASS " + (classIndex + 1);
        }

        public static string WeaponTitle(int catalogueIndex)
        {
            return WeaponTitle(DefaultConfig, catalogueIndex);
        }

        public static string WeaponTitle(GameConfig cfg, int catalogueIndex)
        {
            WeaponDef[] w = cfg != null ? cfg.Weapons : null;
            if (w == null || catalogueIndex < 0 || catalogueIndex >= w.Length || w[catalogueIndex] == null)
            {
                return "?";
            }
            string n = w[catalogueIndex].Name ?? "";
            return n.ToUpperInvariant();
        }

        static GameConfig DefaultConfig =>
            _defaultConfig ?? (_defaultConfig = GameConfig.Default());

        static ClassDef ClassAt(GameConfig cfg, int classIndex)
        {
            ClassDef[] cl = cfg != null ? cfg.Classes : null;
            if (cl == null || cl.Length == 0)
            {
                return null;
            }
            int i = classIndex >= 0 && classIndex < cl.Length ? classIndex : 0;
            return i < cl.Length ? cl[i] : null;
        }

        static string[] BuildTitles()
        {
            GameConfig cfg = GameConfig.Default();
            var t = new string[Count];
            for (int i = 0; i < Count; i++)
            {
                t[i] = TitleFor(cfg, i);
            }
            return t;
        }

        static string[] BuildDescriptions()
        {
            GameConfig cfg = GameConfig.Default();
            var d = new string[Count];
            for (int i = 0; i < Count; i++)
            {
                ClassKit kit = KitFor(cfg, i);
                // A kit whose primary and secondary are named Rifle and Pistol, with 2 lethals and
                // 1 tactical, gives "RIFLE + PISTOL.  2 frag, 1 flash.".
                d[i] = WeaponTitle(cfg, kit.Primary) + " + " + WeaponTitle(cfg, kit.Secondary)
                    + ".  " + kit.Lethals + " frag, " + kit.Tacticals + " flash.";
            }
            return d;
        }
    }

}
