using System;
using System.Globalization;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// MATCH RULES as a name carrying the values.
    /// STANDARD is every row at DEFAULT, so it reads exactly as a game that was never handed a value.
    /// HARDCORE is the one named bundle: low health, regen on, no spawn protection, friendly fire and the
    /// minimal HUD. CUSTOM is any set of rows that names no bundle and carries no values of its own.
    /// </summary>
    public sealed class RulesPreset
    {
        public const string StandardName = "STANDARD";
        public const string HardcoreName = "HARDCORE";
        public const string CustomName = "CUSTOM";
        public static readonly string[] Names = { StandardName, HardcoreName, CustomName };

        public const byte WireStandard = 0;
        public const byte WireHardcore = 1;
        public const byte WireCustom = 2;

        public string Name { get; }

        /// <summary>
        /// Respawn delay in tenths of a second. -1 = DEFAULT. Tenths, not seconds, so the value fits a byte
        /// without rounding; up to 255 tenths.
        /// </summary>
        public int RespawnTenths { get; }

        /// <summary>Max health. -1 = DEFAULT. A player's whole pool, up to 255.</summary>
        public int MaxHealth { get; }

        /// <summary>Regen OVERRIDE: -1 = DEFAULT, 1 = ON, 0 = OFF.</summary>
        public int Regen { get; }

        /// <summary>Spawn protection in tenths of a second. -1 = DEFAULT. Up to 25.5 s.</summary>
        public int SpawnProtectionTenths { get; }

        /// <summary>Friendly fire OVERRIDE: -1 = DEFAULT, 1 = ON, 0 = OFF.</summary>
        public int FriendlyFire { get; }

        /// <summary>HUD override: -1 = DEFAULT, 1 = MINIMAL.</summary>
        public int Hud { get; }

        public RulesPreset(string name, int respawnTenths, int maxHealth, int regen,
                           int spawnProtectionTenths, int friendlyFire, int hud)
        {
            Name = name ?? CustomName;
            RespawnTenths = respawnTenths;
            MaxHealth = maxHealth;
            Regen = regen;
            SpawnProtectionTenths = spawnProtectionTenths;
            FriendlyFire = friendlyFire;
            Hud = hud;
        }

        /// <summary>Shown under the strip; says plainly what each bundle turns on and off.</summary>
        public static string DescriptionFor(string name)
        {
            if (name == StandardName) return StandardDescription;
            if (name == HardcoreName) return HardcoreDescription;
            return CustomDescription;
        }

        public const string StandardDescription =
            "The game as it is tuned: full health, health regen, a spawn shield and the full HUD.";
        public const string HardcoreDescription =
            "Low health, no spawn shield, friendly fire in team modes and almost no HUD.";
        public const string CustomDescription =
            "Rules set by hand. A marked row plays differently from STANDARD.";

        /// <summary>STANDARD returns <see cref="Standard"/>, HARDCORE returns <see cref="Hardcore"/>.</summary>
        public static RulesPreset ForName(string name)
        {
            if (name == StandardName) return Standard;
            if (name == HardcoreName) return Hardcore;
            return null;                                        // CUSTOM and unknown names have no values
        }

        /// <summary>STANDARD=0 · HARDCORE=1 · CUSTOM=2. Anything else falls to STANDARD.</summary>
        public static byte WireFor(string name)
        {
            if (name == HardcoreName) return 1;
            if (name == CustomName) return 2;
            return 0;
        }

        public static string NameForWire(byte wire)
        {
            if (wire == 0) return StandardName;
            if (wire == 1) return HardcoreName;
            return CustomName;
        }

        /// <summary>
        /// Full-row value equality, Name excluded.
        /// </summary>
        public bool SameRows(RulesPreset other)
        {
            return other != null
                   && RespawnTenths == other.RespawnTenths
                   && MaxHealth == other.MaxHealth
                   && Regen == other.Regen
                   && SpawnProtectionTenths == other.SpawnProtectionTenths
                   && FriendlyFire == other.FriendlyFire
                   && Hud == other.Hud;
        }

        /// <summary>
        /// Every row DEFAULT, so it reads as a game that was never handed a value.
        /// </summary>
        public static readonly RulesPreset Standard = new RulesPreset(
            StandardName, MatchRulesChoice.Default, MatchRulesChoice.Default, MatchRulesChoice.Default,
            MatchRulesChoice.Default, MatchRulesChoice.Default, MatchRulesChoice.Default);

        public static readonly RulesPreset Hardcore = new RulesPreset(
            HardcoreName, MatchRulesChoice.Default, 30, 1,
            0, 1, 1);
    }

    /// <summary>
    /// The match rules the player has chosen, row by row: the current values, the preset they name,
    /// their saved form and the labels the menu shows for them.
    /// </summary>
    public static class MatchRulesChoice
    {
        // A setting left as the game decides.
        public const int Default = -1;
        // How a boolean is carried: OFF/ON, HUD MINIMAL.
        public const int Off = 0;
        public const int On = 1;
        public const int HudMinimal = 1;

        // PlayerPrefs keys.
        public const string PresetKey     = "solrivio.rules.preset";
        public const string RespawnKey    = "solrivio.rules.respawn";
        public const string MaxHealthKey  = "solrivio.rules.maxhealth";
        public const string RegenKey      = "solrivio.rules.regen";
        public const string SpawnProtectionKey = "solrivio.rules.protection";
        public const string FriendlyFireKey    = "solrivio.rules.ff";
        public const string HudKey        = "solrivio.rules.hud";

        // The friendly-fire toggle's old key. Load still reads a set value out of it on a first run and
        // seeds the new row from it.
        public const string LegacyFriendlyFireKey = "solrivio.opt.friendlyfire";

        // The shortest respawn the row will write; shorter values are raised to it.
        public const int MinRespawnTenths = 10;

        public const bool FriendlyFireDefault = false;

        // The six settings. Setting any of them to a new value names the state CUSTOM.
        public static int RespawnTenths
        {
            get { return _respawnTenths; }
            set { SetRow(ref _respawnTenths, SanitiseRespawnTenths(value)); }
        }

        public static int MaxHealth
        {
            get { return _maxHealth; }
            set { SetRow(ref _maxHealth, SanitiseHealth(value)); }
        }

        public static int Regen
        {
            get { return _regen; }
            set { SetRow(ref _regen, SanitiseSwitch(value)); }
        }

        public static int SpawnProtectionTenths
        {
            get { return _spawnProtectionTenths; }
            set { SetRow(ref _spawnProtectionTenths, SanitiseTenths(value)); }
        }

        public static int FriendlyFire
        {
            get { return _friendlyFire; }
            set { SetRow(ref _friendlyFire, SanitiseSwitch(value)); }
        }

        public static int Hud
        {
            get { return _hud; }
            set { SetRow(ref _hud, SanitiseHud(value)); }
        }

        /// <summary>
        /// The promotion rule, one place. Changing a setting away from its current value names the state
        /// CUSTOM; loading a bundle goes through <see cref="SetPreset"/> instead.
        /// </summary>
        private static void SetRow(ref int row, int value)
        {
            if (row == value) return;
            row = value;
            PresetName = RulesPreset.CustomName;
        }

        /// <summary>Copy a known bundle's sanitised values in. STANDARD is all-Default.</summary>
        public static void SetPreset(RulesPreset preset)
        {
            if (preset == null || RulesPreset.ForName(preset.Name) == null) return;
            Restore(preset);
        }

        /// <summary>Load a bundle by name — the button's one verb. Unknown names do nothing.</summary>
        public static void SetPresetByName(string name)
        {
            SetPreset(RulesPreset.ForName(name));
        }

        /// <summary>The current rows and name as a value.</summary>
        public static RulesPreset Current()
        {
            return new RulesPreset(PresetName, _respawnTenths, _maxHealth, _regen,
                                   _spawnProtectionTenths, _friendlyFire, _hud);
        }

        /// <summary>
        /// Put saved rows AND their name back, sanitised. An out-of-range value falls to DEFAULT; a name
        /// other than STANDARD or HARDCORE to CUSTOM.
        /// </summary>
        public static void Restore(RulesPreset state)
        {
            if (state == null) return;
            _respawnTenths         = SanitiseRespawnTenths(state.RespawnTenths);
            _maxHealth             = SanitiseHealth(state.MaxHealth);
            _regen                 = SanitiseSwitch(state.Regen);
            _spawnProtectionTenths = SanitiseTenths(state.SpawnProtectionTenths);
            _friendlyFire          = SanitiseSwitch(state.FriendlyFire);
            _hud                   = SanitiseHud(state.Hud);
            string n = state.Name;
            PresetName = n == RulesPreset.StandardName || n == RulesPreset.HardcoreName
                       ? n : RulesPreset.CustomName;
        }

        /// <summary>Every row at DEFAULT right now.</summary>
        public static bool AllDefault { get { return Current().SameRows(RulesPreset.Standard); } }

        /// <summary>
        /// Write each chosen value onto the config; a DEFAULT row leaves the config's own value standing.
        /// Friendly fire is always written.
        /// </summary>
        public static void ApplyTo(GameConfig cfg)
        {
            if (cfg == null) return;

            if (_respawnTenths != Default) cfg.RespawnDelay = _respawnTenths / 10f;
            if (_maxHealth != Default) cfg.MaxHealth = _maxHealth;
            if (_regen != Default) cfg.RegenEnabled = _regen == On;
            if (_spawnProtectionTenths != Default) cfg.SpawnProtection = _spawnProtectionTenths / 10f;
            cfg.FriendlyFire = EffectiveFriendlyFire;
            if (_hud != Default) cfg.HardcoreHud = _hud == HudMinimal;
        }

        /// <summary>
        /// The friendly-fire value that will actually reach the config: ON only when the row says ON.
        /// </summary>
        public static bool EffectiveFriendlyFire
        {
            get { return _friendlyFire != Default && _friendlyFire == On; }
        }

        // ---------------------------------------------------------------- persistence

        private static readonly string[] RowKeys =
        {
            PresetKey, RespawnKey, MaxHealthKey, RegenKey, SpawnProtectionKey, FriendlyFireKey, HudKey,
        };

        /// <summary>True once any of these are on disk.</summary>
        public static bool HasSavedRules()
        {
            for (int i = 0; i < RowKeys.Length; i++)
                if (Prefs.HasKey(RowKeys[i])) return true;
            return false;
        }

        /// <summary>
        /// If a bundle was saved by name, restore it. Otherwise restore the saved rows as they are, under
        /// the CUSTOM name.
        /// </summary>
        public static void Load()
        {
            if (!HasSavedRules())                                // first run: the game's own values
            {
                Restore(RulesPreset.Standard);
                // Carry over the old friendly-fire toggle, only when it was set.
                if (Prefs.GetInt(LegacyFriendlyFireKey, 0) != 0) FriendlyFire = On;
                return;
            }

            RulesPreset named = RulesPreset.ForName(Prefs.GetString(PresetKey, RulesPreset.CustomName));
            if (named != null) { Restore(named); return; }

            Restore(new RulesPreset(
                RulesPreset.CustomName,
                Prefs.GetInt(RespawnKey, Default),
                Prefs.GetInt(MaxHealthKey, Default),
                Prefs.GetInt(RegenKey, Default),
                Prefs.GetInt(SpawnProtectionKey, Default),
                Prefs.GetInt(FriendlyFireKey, Default),
                Prefs.GetInt(HudKey, Default)));
        }

        public static void Save()
        {
            Prefs.SetString(PresetKey, PresetName);
            Prefs.SetInt(RespawnKey, _respawnTenths);
            Prefs.SetInt(MaxHealthKey, _maxHealth);
            Prefs.SetInt(RegenKey, _regen);
            Prefs.SetInt(SpawnProtectionKey, _spawnProtectionTenths);
            Prefs.SetInt(FriendlyFireKey, _friendlyFire);
            Prefs.SetInt(HudKey, _hud);
        }

        // ---------------------------------------------------------------- sanitise

        private static int SanitiseTenths(int v)
        {
            if (v < 0) return Default;
            return v > 255 ? 255 : v;
        }

        /// <summary>
        /// Like <see cref="SanitiseTenths"/>, but a set value below <see cref="MinRespawnTenths"/> is raised to it.
        /// </summary>
        private static int SanitiseRespawnTenths(int v)
        {
            int t = SanitiseTenths(v);
            return t != Default && t < MinRespawnTenths ? MinRespawnTenths : t;
        }

        /// <summary>1..255. 0 is not a health pool.</summary>
        private static int SanitiseHealth(int v)
        {
            if (v <= 0) return Default;
            return v > 255 ? 255 : v;
        }

        /// <summary>OFF and ON; anything else is DEFAULT.</summary>
        private static int SanitiseSwitch(int v)
        {
            return v == On || v == Off ? v : Default;
        }

        /// <summary>MINIMAL; anything else is DEFAULT.</summary>
        private static int SanitiseHud(int v)
        {
            return v == HudMinimal ? HudMinimal : Default;
        }

        // ---------------------------------------------------------------- stepping

        // The values each row steps through, DEFAULT first.
        public static readonly int[] RespawnTenthsOptions = { Default, 10, 20, 30, 50, 100 };
        public static readonly int[] MaxHealthOptions = { Default, 30, 50, 75, 100, 150, 200 };
        public static readonly int[] RegenOptions = { Default, On, Off };
        public static readonly int[] SpawnProtectionTenthsOptions = { Default, 0, 5, 10, 20, 30 };
        public static readonly int[] FriendlyFireOptions = { Default, On, Off };
        public static readonly int[] HudOptions = { Default, HudMinimal };

        private static int _respawnTenths = Default;
        private static int _maxHealth = Default;
        private static int _regen = Default;
        private static int _spawnProtectionTenths = Default;
        private static int _friendlyFire = Default;
        private static int _hud = Default;

        /// <summary>The name of the loaded bundle, or CUSTOM once a row was set by hand.</summary>
        public static string PresetName { get; private set; } = RulesPreset.StandardName;

        /// <param name="options">The row's values, DEFAULT included.</param>
        public static int Step(int[] options, int current, int dir)
        {
            if (options == null || options.Length == 0) return current;
            int i = Array.IndexOf(options, current);
            if (i < 0) i = 0;
            int n = options.Length;
            return options[((i + (dir >= 0 ? 1 : -1)) % n + n) % n];
        }

        /// <summary>One decimal, the invariant point.</summary>
        public static string SecondsText(float seconds)
        {
            return seconds.ToString("0.0", CultureInfo.InvariantCulture) + " S";
        }

        public static string OnOffText(bool on) { return on ? "ON" : "OFF"; }

        public static string HudText(bool minimal) { return minimal ? "MINIMAL" : "FULL"; }

        // A DEFAULT row shows the loaded config's value; any other row shows its own.
        public static string RespawnLabel(int row, GameConfig loaded)
        {
            return row == Default ? SecondsText(loaded != null ? loaded.RespawnDelay : 0f) : SecondsText(row / 10f);
        }

        public static string MaxHealthLabel(int row, GameConfig loaded)
        {
            return ((int)Math.Round(row == Default ? (loaded != null ? loaded.MaxHealth : 0f) : row))
                .ToString(CultureInfo.InvariantCulture);
        }

        public static string RegenLabel(int row, GameConfig loaded)
        {
            return row == Default ? OnOffText(loaded == null || loaded.RegenEnabled) : OnOffText(row == On);
        }

        public static string SpawnProtectionLabel(int row, GameConfig loaded)
        {
            return row == Default ? SecondsText(loaded != null ? loaded.SpawnProtection : 0f) : SecondsText(row / 10f);
        }

        /// <summary>
        /// A DEFAULT row reads OFF.
        /// </summary>
        public static string FriendlyFireLabel(int row, GameConfig loaded)
        {
            return row == Default ? OnOffText(false) : OnOffText(row == On);
        }

        public static string HudLabel(int row, GameConfig loaded)
        {
            return row == Default ? HudText(loaded != null && loaded.HardcoreHud) : HudText(row == HudMinimal);
        }
    }
}
