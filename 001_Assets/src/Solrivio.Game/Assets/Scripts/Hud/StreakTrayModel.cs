/*
 * Holds one StreakTileMotion per streak kind and passes each HudReadout to all three tiles,
 * keeping the life's kill count and the streaks-on flag beside them. There are three entry points:
 * Baseline paints a readout with no transition, Observe feeds a frame and reports changes, and
 * Stage installs a state as if it had been entered a while ago. Each tile is picked by the kind's
 * integer value through the stateIn and fractionIn switches.
 */
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Presentation values for all three tiles, plus the life's kill count and whether
    /// streaks are on.
    /// </summary>
    public sealed class StreakTrayModel
    {
        /// <summary>
        /// The array index is the StreakKind's integer value, and it must match the switches in
        /// stateIn and fractionIn.
        /// </summary>
        private readonly StreakTileMotion[] _tiles =
        {
            new StreakTileMotion(),
            new StreakTileMotion(),
            new StreakTileMotion(),
        };

        /// <summary>
        /// No bounds check is made: a slot outside 0..2 throws IndexOutOfRangeException.
        /// </summary>
        public StreakTileMotion Tile(int slot) { return _tiles[slot]; }

        public StreakTileMotion Tile(StreakKind kind) { return _tiles[(int)kind]; }

        public int LifeKills { get; private set; }

        /// <summary>Whether streaks were on at the last read.</summary>
        public bool On { get; private set; }

        public void Reset()
        {
            for (int i = 0; i < _tiles.Length; i++)
            {
                _tiles[i].Reset();
            }

            LifeKills = 0;
            On = false;
        }

        private static StreakTileState stateIn(in HudReadout r, int k)
        {
            switch (k)
            {
                case (int)StreakKind.Airstrike:
                    return r.Airstrike;
                case (int)StreakKind.Mortar:
                    return r.Mortar;
                // Any index other than Airstrike or Mortar reads the UAV fields.
                default:
                    return r.Uav;
            }
        }

        private static float fractionIn(in HudReadout r, int k)
        {
            switch (k)
            {
                case (int)StreakKind.Airstrike:
                    return r.AirstrikeFrac;
                case (int)StreakKind.Mortar:
                    return r.MortarFrac;
                default:
                    return r.UavFrac;
            }
        }

        /// <summary>Paint the readout with no transition.</summary>
        public void Baseline(in HudReadout r)
        {
            for (int i = 0; i < _tiles.Length; i++)
            {
                _tiles[i].Baseline(stateIn(in r, i), fractionIn(in r, i), r.Alive, r.Now);
            }

            LifeKills = r.LifeKills;
            On = r.StreaksOn;
        }

        /// <summary>Feed one read. True when something the readouts draw changed.</summary>
        public bool Observe(in HudReadout r)
        {
            bool changed = false;
            // Every tile's Observe runs even after one has reported a change, so the pops, bursts
            // and start times stay current on all three tiles.
            for (int i = 0; i < _tiles.Length; i++)
            {
                if (_tiles[i].Observe(stateIn(in r, i), fractionIn(in r, i), r.Alive, r.Now))
                {
                    changed = true;
                }
            }

            // Changes to the kill count and the streaks-on flag also count as changes, since the
            // tray's labels and visibility are drawn from them.
            if (r.LifeKills != LifeKills)
            {
                LifeKills = r.LifeKills;
                changed = true;
            }

            if (r.StreaksOn != On)
            {
                On = r.StreaksOn;
                changed = true;
            }

            return changed;
        }

        /// <summary>True when any tile is ready or active.</summary>
        public bool AnyReadyOrActive
        {
            get
            {
                for (int i = 0; i < _tiles.Length; i++)
                {
                    // This reads the state stored at the last Baseline, Observe or Stage, not the
                    // live sim.
                    StreakTileState s = _tiles[i].State;
                    if (s == StreakTileState.Ready || s == StreakTileState.Active)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>Install the readout on every tile as if it had been entered
        /// <paramref name="momentAgo"/> seconds ago.</summary>
        public void Stage(in HudReadout r, float momentAgo)
        {
            for (int i = 0; i < _tiles.Length; i++)
            {
                _tiles[i].Stage(stateIn(in r, i), fractionIn(in r, i), momentAgo, r.Now);
            }

            LifeKills = r.LifeKills;
            On = r.StreaksOn;
        }
    }
}
