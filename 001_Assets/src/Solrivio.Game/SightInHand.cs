using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The sight a body's held gun wears as this screen draws it (<see cref="SightLook"/>: the
    /// viewer's own preference on its own gun, the kit's sight on anyone else's), worked out
    /// again only when the weapon, its attachments, the owner or the preferences change.
    /// </summary>
    public sealed class SightInHand
    {
        private bool _valid;
        private int _epoch;
        private int _body;
        private int _weapon;
        private int _attach;
        private bool _own;
        private GameConfig _cfg;
        private SightKind _kind;

        public SightKind For(GameRunner runner, CombatantState body)
        {
            if (body == null) return SightKind.Irons;
            GameConfig cfg = runner != null ? runner.Config : null;
            int slot = body.CurrentSlot;
            if (slot < 0 || slot >= body.Loadout.Length || slot >= body.Attach.Length)
                return SightLook.For(runner, body, slot);
            int weapon = body.Loadout[slot];
            int attach = body.Attach[slot];
            bool own = SightLook.IsOwn(runner, body);
            int epoch = SightPrefs.Epoch;
            if (_valid && body.Id == _body && weapon == _weapon && attach == _attach && own == _own
                && epoch == _epoch && ReferenceEquals(cfg, _cfg))
                return _kind;
            _kind = SightLook.For(cfg, body, slot, own);
            _valid = true;
            _body = body.Id;
            _weapon = weapon;
            _attach = attach;
            _own = own;
            _epoch = epoch;
            _cfg = cfg;
            return _kind;
        }
    }
}
