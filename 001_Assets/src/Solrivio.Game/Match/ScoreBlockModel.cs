/*
 * Turns successive HUD readouts into score kicks and clock ticks by comparing each readout with a
 * stored baseline. In Observe, an invalid readout clears everything, and a new body, kind or mode
 * re-baselines without animating. Otherwise changed scores fire kick animations, and the return
 * value says whether the shown clock ticked. Stage re-baselines without firing, and LeftScale and
 * RightScale read the kicks.
 */
namespace Solrivio.Game
{
    public sealed class ScoreBlockModel
    {
        bool _seen;
        int _bodyId = int.MinValue;
        ScoreBlockKind _kind;
        Solrivio.Sim.MatchMode _mode;
        int _left;
        int _right;
        /// <summary>
        /// -1 marks that no clock has been seen; Baseline overwrites it.
        /// </summary>
        int _clockShown = -1;

        HudPop _leftKick;
        HudPop _rightKick;

        public int Kicks { get; private set; }
        public int Ticks { get; private set; }

        public ScoreBlockModel()
        {
            Reset();
        }

        public void Reset()
        {
            _seen = false;
            _bodyId = int.MinValue;
            _kind = ScoreBlockKind.FreeForAll;
            _mode = default(Solrivio.Sim.MatchMode);
            _left = 0;
            _right = 0;
            _clockShown = -1;
            _leftKick.Clear();
            _rightKick.Clear();
            Kicks = 0;
            Ticks = 0;
        }

        public bool Observe(in HudReadout r)
        {
            if (!r.Valid)
            {
                Reset();
                return false;
            }

            ScoreBlockKind kind = ScoreBlockRules.KindOf(in r);
            int left = ScoreBlockRules.LeftValue(in r);
            int right = ScoreBlockRules.RightValue(in r);

            // A first readout or a switch of body, kind or mode would look like a score jump, so
            // it is taken as a fresh start with no kicks and no tick.
            if (!_seen || r.BodyId != _bodyId || kind != _kind || r.Mode != _mode)
            {
                Baseline(in r, kind, left, right);
                return false;
            }

            float now = r.Now;
            // Range blocks never kick, but their values are still stored.
            if (kind != ScoreBlockKind.Range)
            {
                if (left != _left) { _leftKick.Fire(now, UiMotion.Kick); Kicks++; }
                if (right != _right) { _rightKick.Fire(now, UiMotion.Kick); Kicks++; }
            }
            _left = left;
            _right = right;

            bool counting = r.IsRange || !r.MatchEnabled;
            // No tick is reported once the match is over, yet the shown clock is stored either way
            // so the next comparison starts from this frame.
            bool ticked = !r.MatchOver && HudCoreMotion.ClockTicks(_clockShown, r.ClockShown, counting);
            _clockShown = r.ClockShown;
            if (ticked) Ticks++;
            return ticked;
        }

        public void Stage(in HudReadout r)
        {
            Reset();
            if (!r.Valid) return;
            Baseline(in r, ScoreBlockRules.KindOf(in r), ScoreBlockRules.LeftValue(in r), ScoreBlockRules.RightValue(in r));
        }

        void Baseline(in HudReadout r, ScoreBlockKind kind, int left, int right)
        {
            _seen = true;
            _bodyId = r.BodyId;
            _kind = kind;
            _mode = r.Mode;
            _left = left;
            _right = right;
            _clockShown = r.ClockShown;
            _leftKick.Clear();
            _rightKick.Clear();
        }

        public float LeftScale(float now) { return UiMotion.Instant ? 1f : _leftKick.Scale(now); }
        public float RightScale(float now) { return UiMotion.Instant ? 1f : _rightKick.Scale(now); }

        public int ClockShown { get { return _clockShown; } }
    }
}
