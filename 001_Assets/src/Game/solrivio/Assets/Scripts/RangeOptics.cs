using Solrivio.Sim;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    // Laser readout. The switch comes from the command source when there is
    // one, else from the stored preference. The prompt and the wall board
    // render its state as text.
    public static class RangeOptics
    {
        // Marker names of the laser console and sign props.
        public const string LaserConsoleMarker = "optics.console.laser";
        public const string LaserSignMarker = "sign.optics.laser";

        // The stored switch, on when nothing is stored.
        public static bool StoredLaserOn()
        {
            return Prefs.GetInt("solrivio.laser", 1) != 0;
        }

        // Flips the switch: through the source when there is one, else the
        // stored preference directly. The new state is returned. The catalog
        // setting is written when it exists; otherwise the preference is set
        // and the write is announced.
        public static bool Flip(PlayerCommandSource source)
        {
            if (source != null) return source.ToggleLaser();
            bool on = !StoredLaserOn();
            SettingDef def = SettingsCatalog.Find("solrivio.laser");
            if (def != null && def.Write != null) def.Write(on ? 1f : 0f);
            else
            {
                Prefs.SetInt("solrivio.laser", on ? 1 : 0);
                PlayerCommandSource.LaserPreferenceWritten();
            }
            return on;
        }

        // The switch from the source, else the stored one.
        public static bool CurrentLaserOn(PlayerCommandSource source)
        {
            return source == null ? StoredLaserOn() : source.LaserOn;
        }

        // With the held weapon known, a weapon that takes the optic reports
        // the laser on only while its kit carries it.
        public static bool CurrentLaserOn(PlayerCommandSource source, GameConfig cfg, CombatantState local)
        {
            bool on = CurrentLaserOn(source);
            if (!on || cfg == null || local == null || local.Loadout == null) return on;
            int s = local.CurrentSlot;
            if (s < 0 || s >= local.Loadout.Length || local.Loadout[s] < 0
                || cfg.Weapons == null || local.Loadout[s] >= cfg.Weapons.Length) return on;
            return LaserFitted(cfg.Weapons[local.Loadout[s]].Id, local.Kit(cfg, s), on);
        }

        public static bool LaserFitted(WeaponId id, int kit, bool switchOn)
        {
            if ((AttachmentDefs.AllowMask(id) & 8) == 0) return switchOn;
            return switchOn && (kit & 8) != 0;
        }

        public static string LaserKey()
        {
            string key = ControlsCatalog.KeyText("laser");
            return string.IsNullOrEmpty(key) ? "T" : key.ToUpperInvariant();
        }

        // The interaction prompt with the switch state.
        public static string Prompt(string interactKey, bool on)
        {
            string k = string.IsNullOrEmpty(interactKey) ? "F" : interactKey.ToUpperInvariant();
            return k + "  LASER: " + (on ? "ON" : "OFF");
        }

        // The wall board text for one switch state: state, what to press, and
        // where the laser shows.
        public static string BoardText(bool on, string interactKey, string laserKey)
        {
            string key = string.IsNullOrEmpty(interactKey) ? "F" : interactKey.ToUpperInvariant();
            string laser = string.IsNullOrEmpty(laserKey) ? "T" : laserKey.ToUpperInvariant();
            string action = key == laser ? key : key + " OR " + laser;
            return "LASER: " + (on ? "ON" : "OFF") + "\n" + action + " TO CHANGE\nSHOWS AT THE HIP";
        }

        public static string[] BoardTexts(string interactKey, string laserKey)
        {
            return new[] { BoardText(true, interactKey, laserKey), BoardText(false, interactKey, laserKey) };
        }
    }

    // A wall board with a single TextMeshPro readout and its state.
    public sealed class ReadoutBoard
    {
        public string Marker;          // the map prop this board answers to
        public TextMeshPro Text;       // its standing readout
        public Vector2 Rect;           // quad half size
        public float Distance;
        public string StaticLine1;
        public Transform OwnCue;
        internal float KilledUntil = -1f;
        internal string Line1;
        internal bool HasHit;
        internal float HitDamage;
        internal BodyPart HitPart;
        internal string KillLine;
        internal bool TooFar;
        internal string Shown;
        internal bool DrawnValid;
        internal bool DrawnKilled;
        internal bool DrawnTooFar;
        internal bool DrawnHasHit;
        internal int DrawnDamage;
        internal BodyPart DrawnPart;
        internal string DrawnLine1;
        internal int DrawnRest;
        internal string DrawnKillLine;

        public string ShownText { get { return Shown; } }
    }
}
