using System.Text;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The facts about the player who killed the local player, held in one fixed slot
    /// until cleared, and written out as the death card's line.
    /// </summary>
    public struct KillerLineFacts
    {
        private int _killerPlusOne;   // killer id + 1; 0 when no killer is held
        private string _name;
        private int _team;
        private bool _frag;
        private string _gun;
        private int _distance;
        private bool _headshot;
        private int _hp;

        public int KillerId { get { return _killerPlusOne - 1; } }
        /// <summary>The killer's health as last set; 0 once the killer has fallen.</summary>
        public int Hp { get { return _hp; } }

        public void Set(int killerId, string name, int team, bool frag, string gun,
                        int distance, bool headshot, int hp)
        {
            _killerPlusOne = killerId >= 0 ? killerId + 1 : 0;
            _name = name;
            _team = team;
            _frag = frag;
            _gun = gun;
            _distance = distance;
            _headshot = headshot;
            _hp = hp;
        }

        public void Clear() { this = default; }

        /// <summary>A feed event aimed at the held killer drops their health to zero.
        /// True when the held health changed.</summary>
        public bool KillerFell(in SimEvent e)
        {
            if (e.Kind != SimEventKind.Death) return false;
            if (KillerId < 0 || e.Target != KillerId || _frag || _hp <= 0) return false;
            _hp = 0;
            return true;
        }

        public void Append(StringBuilder sb)
        {
            HudDeathCard.AppendLine(sb, _name, _team, _frag, _gun, _distance, _headshot, _hp);
        }
    }

    /// <summary>
    /// Whether to mark the killer while the local player is dead. The killer is forgotten
    /// on the first living tick after a death has been seen.
    /// </summary>
    public struct KillerMarkerState
    {
        /// <summary>Killer id + 1; 0 when there is no killer.</summary>
        private int _killerPlusOne;
        private bool _deadSeen;

        public static KillerMarkerState None => default;
        public int KillerId => _killerPlusOne - 1;

        /// <summary>A death fact. A self-kill names no killer; a later death replaces the earlier one.</summary>
        public void OnDeath(int actor, int target)
        {
            _killerPlusOne = actor >= 0 && actor != target ? actor + 1 : 0;
            _deadSeen = false;
        }

        /// <summary>
        /// One presentation tick. True = mark the killer this frame.
        /// </summary>
        public bool Step(bool localAlive, bool killerStanding, bool viewIsLocal, bool hidden)
        {
            if (localAlive)
            {
                if (_deadSeen) { _killerPlusOne = 0; _deadSeen = false; }
                return false;
            }
            _deadSeen = true;
            return KillerId >= 0 && killerStanding && viewIsLocal && !hidden;
        }
    }
}
