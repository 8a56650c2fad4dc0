using System;
using System.Collections.Generic;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// The match the menu negotiated: map, mode, class, bots and the player's
    /// name. GameRunner reads it on Awake when Applied is set; map, mode, class
    /// and name persist in the prefs between launches.
    public static class MatchSettings
    {
        public const string MapKey = "solrivio.map";
        public const string ModeKey = "solrivio.mode";
        public const string ClassKey = "solrivio.class";
        public const string NameKey = "solrivio.name";

        /// Set once the menu has started a match from these settings.
        public static bool Applied;
        /// Set while the match is a network session rather than a local one.
        public static bool Networked;

        public static string Map = SanitiseMap(Prefs.GetString(MapKey, ""));
        /// Canonical mode code (ModeRules.Code).
        public static string Mode = SanitiseMode(Prefs.GetString(ModeKey, ""));
        public static int ClassIndex = SanitiseClass(Prefs.GetInt(ClassKey, 0));
        /// A player who never picked a name goes by this install's callsign; an unattended run on the
        /// real settings does not keep its seed.
        public static string PlayerName = Prefs.GetString(NameKey, Callsigns.ForInstall(!(VideoSettings.IsUnattendedRun && Prefs.IsDefaultNamespace)));
        public static string Difficulty = "Normal";
        public static int BotCount = 8;
        /// The team the local body asks for in a team match: 0 or 1.
        public static int TeamPreference;

        /// True once the player has saved a name of their own.
        public static bool HasSavedName => Prefs.HasKey(NameKey) && Prefs.GetString(NameKey, "").Trim().Length > 0;

        /// The codes of the modes the menu offers, in menu order.
        public static string[] ModeCodes
        {
            get
            {
                IReadOnlyList<ModeRules> offered = ModeRules.OfferedModes;
                var codes = new string[offered.Count];
                for (int i = 0; i < codes.Length; i++) codes[i] = offered[i].Code;
                return codes;
            }
        }

        /// The rules a mode code (or word) names; free-for-all for anything else.
        public static ModeRules RulesFor(string mode)
        {
            return ModeRules.ForCode(mode) ?? ModeRules.ForWord(mode) ?? ModeRules.Default;
        }

        public static MatchMode ToMatchMode(string mode) => RulesFor(mode).Mode;

        public static string FromMatchMode(MatchMode mode) => ModeRules.For(mode).Code;

        /// A class index in range; anything else is the first class.
        public static int SanitiseClass(int classIndex)
        {
            return classIndex >= 0 && classIndex < ClassCatalog.Count ? classIndex : 0;
        }

        /// A catalog map as it is; anything else is the first map.
        public static string SanitiseMap(string map)
        {
            return MapCatalog.IndexOf(map) >= 0 ? map : MapCatalog.Scenes[0];
        }

        /// An offered mode's code as it is; anything else is the default mode.
        public static string SanitiseMode(string mode)
        {
            ModeRules rules = ModeRules.ForCode(mode);
            return rules != null && rules.Offered ? rules.Code : ModeRules.Default.Code;
        }

        /// Writes map, mode and class to the prefs.
        public static void Save()
        {
            Prefs.SetString(MapKey, SanitiseMap(Map));
            Prefs.SetString(ModeKey, SanitiseMode(Mode));
            Prefs.SetInt(ClassKey, SanitiseClass(ClassIndex));
            Prefs.Save();
        }

        /// Takes and stores the player's name; a blank name clears the saved one.
        public static void SaveName(string name)
        {
            string trimmed = name == null ? "" : name.Trim();
            PlayerName = trimmed;
            if (trimmed.Length == 0) Prefs.DeleteKey(NameKey);
            else Prefs.SetString(NameKey, trimmed);
            Prefs.Save();
        }
    }
}
