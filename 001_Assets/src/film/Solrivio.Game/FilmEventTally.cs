using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Counts what happens to the subject during a shot — hits the subject lands,
    /// kills the subject makes, deaths he suffers — and writes them as one row
    /// per frame.
    /// </summary>
    public sealed class FilmEventTally
    {
        /// <summary>
        /// The file's name.
        /// </summary>
        public const string FileName = "events.csv";

        /// <summary>
        /// The file's first line.
        /// </summary>
        public const string Header = "frame,t,kills,hits,deaths,health,ammo,subject";

        /// <summary>Kills the subject has made so far this round.</summary>
        public int Kills;

        /// <summary>Hits the subject has landed on others so far this round.</summary>
        public int Hits;

        /// <summary>Deaths the subject has suffered so far this round.</summary>
        public int Deaths;

        /// <summary>Clear what has happened, ready for a new round.</summary>
        public void Reset()
        {
            Kills = 0;
            Hits = 0;
            Deaths = 0;
        }

        /// <summary>
        /// Observe one event, if and only if it involves the subject — a hit
        /// the subject lands with damage, a kill of the subject, a kill of
        /// another combatant the subject lands.
        /// </summary>
        public void Observe(SimEventKind kind, int actor, int target, float damage)
        {
            // -1 until a subject is chosen: nothing is counted before that
            if (Subject < 0) return;
            if (kind == SimEventKind.Death)
            {
                if (target == Subject) Deaths++;
                else if (actor == Subject && target >= 0) Kills++;
            }
            else if (kind == SimEventKind.Hit && actor == Subject &&
                target >= 0 && target != Subject && damage > 0f) Hits++;
        }

        public void Observe(in SimEvent e)
        {
            Observe(e.Kind, e.Actor, e.Target, e.Damage);
        }

        /// <summary>
        /// The subject the tallies above count for, <c>-1</c> while none is chosen.
        /// </summary>
        public int Subject = -1;

        /// <summary>
        /// The subject's state this frame as one comma-joined row, in the same
        /// order as <see cref="Header"/>.
        /// </summary>
        public string Row(int frame, float t, int health, int ammo)
        {
            return RowText(frame, t, Kills, Hits, Deaths, health, ammo, Subject);
        }

        /// <summary>
        /// The same row, from the numbers themselves.
        /// </summary>
        public static string RowText(int frame, float t, int kills, int hits, int deaths,
            int health, int ammo, int subject)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return frame.ToString(inv) + "," + t.ToString("0.000", inv) + "," +
                kills.ToString(inv) + "," + hits.ToString(inv) + "," +
                deaths.ToString(inv) + "," + health.ToString(inv) + "," +
                ammo.ToString(inv) + "," + subject.ToString(inv);
        }

        /// <summary>
        /// The health column: rounded to whole and clamped to 0…100.
        /// </summary>
        public static int HealthColumn(float health)
        {
            int h = Mathf.RoundToInt(health);
            return h < 0 ? 0 : h > 100 ? 100 : h;
        }

        /// <summary>
        /// The ammunition column for a combatant: its current weapon's rounds, or
        /// <c>-1</c> for a melee weapon, no current weapon, or a missing config.
        /// </summary>
        public static int AmmoColumn(CombatantState s, GameConfig cfg)
        {
            if (s == null || cfg == null) return -1;
            int slot = s.CurrentSlot;
            if (slot < 0 || slot >= s.Weapons.Length || slot >= s.Loadout.Length ||
                s.Weapons[slot] == null) return -1;
            int w = s.Loadout[slot];
            if (cfg.Weapons == null || w < 0 || w >= cfg.Weapons.Length ||
                cfg.Weapons[w] == null) return -1;
            return cfg.Weapons[w].Mode == FireMode.Melee
                ? -1 : s.Weapons[slot].Rounds;
        }
    }
}
