/*
 * Keeps one-shot flags so that each event kind, and each weapon index being held, fired, carried
 * at death or dropped in a given slot, yields a text line only the first time it is reported.
 * Every tracker method checks its index range and flag, returns null when the index is out of
 * range or already seen, and otherwise sets the flag, increments Count and returns the line.
 * HitchRecorder keeps the latest such line with its time and, for frames over the threshold after
 * the start-up window, records a line naming that first use and how long before the frame it
 * happened.
 */
using System;
using System.Text;
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Reports the first occurrence of each event kind, and of each weapon being
    /// held, fired, carried at death or dropped per slot; later ones return null.
    /// </summary>
    public sealed class FirstUseTracker
    {
        /// <summary>
        /// Indexed by the SimEventKind value; the entry at Length - 2 marks the flash grenade
        /// throw.
        /// </summary>
        readonly bool[] _events;
        readonly bool[] _held;
        readonly bool[] _fired;
        readonly bool[] _deathWith;
        /// <summary>
        /// Rows are drop slots and columns weapon indexes; all four weapon tables share the same
        /// 11-entry range.
        /// </summary>
        readonly bool[,] _drops;

        /// <summary>
        /// Total of first uses across all five categories; it rises by one for each non-null
        /// return.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// The event table holds every SimEventKind plus two extra entries for the
        /// grenade kinds fired with slot -3.
        /// </summary>
        public FirstUseTracker(int dropSlots)
        {
            _events = new bool[Enum.GetValues(typeof(SimEventKind)).Length + 2];
            _held = new bool[11];
            _fired = new bool[11];
            _deathWith = new bool[11];
            // A non-positive dropSlots still gives one row, so slot 0 is then the only valid slot.
            _drops = new bool[dropSlots > 0 ? dropSlots : 1, 11];
        }

        public string Event(SimEventKind kind, int slot)
        {
            int index = (int)kind;
            bool tagged = kind == SimEventKind.GrenadeThrown;
            // Slot -3 on a grenade throw moves the flag to the extra entry, so flash and frag
            // throws are each reported once; any other slot uses the kind's own entry and is
            // labelled frag.
            if (tagged && slot == -3)
            {
                index = _events.Length - 2;
            }
            // Kinds whose value falls outside the table return null rather than throw.
            if (index < 0 || index >= _events.Length || _events[index])
            {
                return null;
            }
            _events[index] = true;
            Count++;
            return tagged
                ? "first " + kind + (slot == -3 ? " flash" : " frag")
                : "first " + kind;
        }

        public string Held(int weaponIndex)
        {
            if (weaponIndex < 0 || weaponIndex >= _held.Length || _held[weaponIndex])
            {
                return null;
            }
            _held[weaponIndex] = true;
            Count++;
            // The cast makes the line show the WeaponId member for the index.
            return "first held " + (WeaponId)weaponIndex;
        }

        public string Fired(int weaponIndex)
        {
            if (weaponIndex < 0 || weaponIndex >= _fired.Length || _fired[weaponIndex])
            {
                return null;
            }
            _fired[weaponIndex] = true;
            Count++;
            return "first shot " + (WeaponId)weaponIndex;
        }

        public string DeathWith(int weaponIndex)
        {
            if (weaponIndex < 0 || weaponIndex >= _deathWith.Length || _deathWith[weaponIndex])
            {
                return null;
            }
            _deathWith[weaponIndex] = true;
            Count++;
            return "first corpse " + (WeaponId)weaponIndex;
        }

        public string Drop(int slot, int weaponIndex)
        {
            // Either index out of range, or a pair already seen, yields null; for example Drop(1,
            // 3) reports once, and a later Drop(0, 3) reports again because the slot differs.
            if (slot < 0 || slot >= _drops.GetLength(0)
                || weaponIndex < 0 || weaponIndex >= _drops.GetLength(1)
                || _drops[slot, weaponIndex])
            {
                return null;
            }
            _drops[slot, weaponIndex] = true;
            Count++;
            return "first drop slot " + slot + " " + (WeaponId)weaponIndex;
        }
    }

    /// <summary>
    /// Records frames over the hitch threshold, each with the last first use before it.
    /// </summary>
    public sealed class HitchRecorder
    {
        public const float HitchMs = 25f;
        public const float IgnoreBeforeSeconds = 2f;
        public const int MaxLines = 24;

        /// <summary>
        /// At most MaxLines lines are kept; hitches past that are counted but not described.
        /// </summary>
        readonly System.Collections.Generic.List<string> _lines =
            new System.Collections.Generic.List<string>(MaxLines);
        string _lastEvent;
        /// <summary>
        /// Time of the latest first use in seconds; read only once _lastEvent is set.
        /// </summary>
        float _lastEventAt = -1f;

        public int Hitches { get; private set; }
        public System.Collections.Generic.IReadOnlyList<string> Lines { get { return _lines; } }

        /// <summary>
        /// A null argument, which the tracker returns for repeats, leaves the previous first use in
        /// place.
        /// </summary>
        public void NoteFirstUse(string what, float seconds)
        {
            if (what == null)
            {
                return;
            }
            _lastEvent = what;
            _lastEventAt = seconds;
        }

        public bool Frame(float seconds, float frameMs, int gcRuns)
        {
            // A frame of exactly 25 ms counts as a hitch; frames in the first two seconds never
            // do.
            if (seconds < IgnoreBeforeSeconds || frameMs < HitchMs)
            {
                return false;
            }
            Hitches++;
            if (_lines.Count >= MaxLines)
            {
                // Still true, so the caller learns of the hitch even when the line list is full.
                return true;
            }
            StringBuilder b = new StringBuilder(96);
            b.Append("hitch at ").Append(Mathf.RoundToInt(seconds * 1000f))
                .Append(" ms ").Append(frameMs.ToString("F1", System.Globalization.CultureInfo.InvariantCulture))
                .Append(" after ");
            if (_lastEvent == null)
            {
                b.Append("no first use");
            }
            else
            {
                // Example: a 31.27 ms frame at 3.5 s after a first use at 3.4 s reads "hitch at
                // 3500 ms 31.3 after <line> 100 ms earlier"; Max clamps to 0 when the first use
                // carries a later time than the frame.
                b.Append(_lastEvent).Append(' ')
                    .Append(Mathf.Max(0, Mathf.RoundToInt((seconds - _lastEventAt) * 1000f)))
                    .Append(" ms earlier");
            }
            b.Append(" gc ").Append(gcRuns);
            _lines.Add(b.ToString());
            return true;
        }

        public string Report(int firstUses)
        {
            StringBuilder r = new StringBuilder(128 + _lines.Count * 96);
            // The header reads like "hitches 3 over 25 ms after 2 s, first_uses 7", followed by
            // one kept line per row; the invariant culture keeps the number format the same in
            // every locale.
            r.Append("hitches ").Append(Hitches)
                .Append(" over ").Append(HitchMs.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)).Append(" ms after ")
                .Append(IgnoreBeforeSeconds.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)).Append(" s, first_uses ")
                .Append(firstUses);
            for (int i = 0; i < _lines.Count; i++)
            {
                r.Append('\n').Append(_lines[i]);
            }
            return r.ToString();
        }
    }
}
