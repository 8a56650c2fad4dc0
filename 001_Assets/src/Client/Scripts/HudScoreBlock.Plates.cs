using UnityEngine;

namespace Solrivio.Game
{
    public sealed partial class HudScoreBlock
    {
        // The side bar each plate wears under the red-green rule, where both
        // plates are slate and only the bar tells the teams apart.
        private readonly AmmoPipDraw[] _sideBarBuf = new AmmoPipDraw[1];
        private bool _leftBarOn;
        private bool _rightBarOn;
        private Color _leftBarColour;
        private Color _rightBarColour;

        /// <summary>
        /// Paint one team's plate: its swatch, the numeral in the ink that
        /// reads on it, and (under the red-green rule, for a team) the side
        /// bar in the team's colour. PlaceTeam draws the bar where the plate
        /// ends up.
        /// </summary>
        private void StylePlate(TeamPlate team, BlockSwatch swatch, bool sideBar,
            int teamIndex, bool left)
        {
            team.Plate.Swatch = swatch;
            team.Digits.Swatch = BlockSwatch.From(ScoreBlockRules.NumeralColour(swatch));
            bool bar = sideBar && teamIndex >= 0;
            Color colour = bar ? ScoreBlockRules.SideBarColour(teamIndex) : Color.clear;
            if (left) { _leftBarOn = bar; _leftBarColour = colour; }
            else { _rightBarOn = bar; _rightBarColour = colour; }
            HudWrite.Active(team.SideBar.gameObject, bar);
            if (!bar) team.SideBar.SetPips(_sideBarBuf, 0);
        }

        /// <summary>
        /// Place one team's plate at x (its left edge from the strip's
        /// centre): the plate at the team width, the numeral inset by the
        /// team pad from the edge nearest the clock, and the side bar on the
        /// outer edge.
        /// </summary>
        private void PlaceTeam(TeamPlate team, float x, in ScoreBlockGeometry g, bool left)
        {
            const float height = 60f;
            var pos = new Vector2(x, 0f);
            var size = new Vector2(g.TeamWidth, height);
            if (team.Root.anchoredPosition != pos) team.Root.anchoredPosition = pos;
            if (team.Root.sizeDelta != size) team.Root.sizeDelta = size;

            float numeralWidth = Mathf.Max(0f, g.TeamWidth - 2f * g.TeamPad);
            team.Numeral.anchoredPosition = new Vector2(left ? -g.TeamPad : g.TeamPad, 0f);
            team.Numeral.sizeDelta = new Vector2(numeralWidth, height);

            bool bar = left ? _leftBarOn : _rightBarOn;
            if (!bar) return;
            float w = Mathf.Min(ScoreBlockTuning.SideBarWidth, g.TeamWidth);
            _sideBarBuf[0] = AmmoPipDraw.At(left ? 0f : g.TeamWidth - w, 0f, w, height,
                left ? _leftBarColour : _rightBarColour, 0f, 1f);
            team.SideBar.SetPips(_sideBarBuf, 1);
        }
    }
}
