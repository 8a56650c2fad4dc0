/*
 * Draws the scoreboard while it is wanted. Each frame, Update reads GameRunner.Instance and
 * combines the forced flag, the held key and whether input is enabled into an open request.
 * ScoreboardLook.Advance eases that request into an open state, whose Showing, Alpha and OffsetY
 * place and fade the table. While showing, Fill rewrites the band and rows from the sim every
 * frame. Team modes gather the local team into _order, then leave a divider row, then gather the
 * other team. Other modes gather everyone present and show the local player's standing. Build
 * creates a fixed pool of TdmRows rows once; Fill only shows, hides and rewrites them.
 */
using System.Collections.Generic;
using Solrivio.Sim;
using TMPro;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The Tab scoreboard: held open by the scoreboard key (or the touch HUD's button through
    /// ForceVisible), it slides in over the match with the mode's band (title, map and goal,
    /// the team scores or your standing) and one row per fighter, best first: name, score,
    /// kills, deaths. Team modes list your team, a divider, then theirs. ScoreboardLook is
    /// its look.
    /// </summary>
    public sealed class HudScoreboard : MonoBehaviour
    {
        /// <summary>Holds the board open whatever the keyboard says (the touch HUD's TAB).</summary>
        public static bool ForceVisible;

        public const float ScoreColumnX = 880f;
        public const float KillsColumnX = 990f;
        public const float DeathsColumnX = 1080f;
        public const float ColumnWidth = 80f;
        public const float RowTextSize = 20f;

        /// <summary>
        /// Resetting at subsystem registration clears a forced board left over from an earlier play
        /// session when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { ForceVisible = false; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Removing before adding keeps one Attach subscription however often this runs.
            HudRoot.Built -= Attach;
            HudRoot.Built += Attach;
        }

        public static void Attach(HudRoot hud, GameRunner runner)
        {
            if (hud == null || runner == null) return;
            var board = runner.GetComponent<HudScoreboard>();
            if (board == null) board = runner.gameObject.AddComponent<HudScoreboard>();
            // The board is not bound to the runner; Update looks up GameRunner.Instance each frame
            // instead.
            board.Build(hud);
        }

        sealed class Row
        {
            public RectTransform Root;
            public TextMeshProUGUI Name, Score, Kills, Deaths;
        }

        HudRoot _hud;
        RectTransform _table;
        CanvasGroup _group;
        TextMeshProUGUI _title, _subtitle, _teams, _caption, _divider;
        readonly List<Row> _rows = new List<Row>(ScoreboardLook.TdmRows);
        /// <summary>
        /// Rows and the order buffer are both sized to TdmRows, which caps the lines laid out,
        /// divider included.
        /// </summary>
        readonly CombatantState[] _order = new CombatantState[ScoreboardLook.TdmRows];
        ScoreboardLook.OpenState _open;

        public bool Showing => _open.Showing;
        public float Alpha => _open.Alpha;
        public int RowsShown { get; private set; }
        public string TitleText => _title != null ? _title.text : "";
        public string TeamsText => _teams != null ? _teams.text : "";
        public string RowName(int i) => i >= 0 && i < _rows.Count ? _rows[i].Name.text : "";
        public string RowScore(int i) => i >= 0 && i < _rows.Count ? _rows[i].Score.text : "";

        public void Build(HudRoot hud)
        {
            if (_table != null || hud == null) return;
            _hud = hud;
            _table = hud.CreateGroup(hud.Layer(HudLayer.Overlay), "Scoreboard");
            var mid = new Vector2(0.5f, 0.5f);
            HudRoot.Anchor(_table, mid, mid, new Vector2(0.5f, 1f), Vector2.zero,
                new Vector2(ScoreboardLook.TableWidth, ScoreboardLook.TableHeight(ScoreboardLook.TdmRows)));
            _group = _table.gameObject.AddComponent<CanvasGroup>();
            _group.interactable = false;
            _group.blocksRaycasts = false;
            var back = hud.CreateImage(_table, "Backing", hud.ColorPanel);
            HudRoot.Stretch(back.rectTransform);

            _title = Text(hud, "Title", ScoreboardLook.BandLeftX, ScoreboardLook.BandTitleTop,
                ScoreboardLook.BandTitleWidth, ScoreboardLook.BandTitleHeight, ScoreboardLook.BandTitleSize,
                TextAlignmentOptions.Left, hud.ColorText);
            _subtitle = Text(hud, "Subtitle", ScoreboardLook.BandLeftX, ScoreboardLook.BandLineTop,
                ScoreboardLook.BandTitleWidth, ScoreboardLook.BandLineHeight, ScoreboardLook.BandLineSize,
                TextAlignmentOptions.Left, ScoreboardLook.Dim);
            _teams = Text(hud, "Teams", ScoreboardLook.BandCentreX - ScoreboardLook.BandTitleWidth * 0.5f,
                ScoreboardLook.BandNumberTop, ScoreboardLook.BandTitleWidth, ScoreboardLook.BandNumberHeight,
                ScoreboardLook.BandTitleSize, TextAlignmentOptions.Center, hud.ColorText);
            _teams.richText = true;
            _caption = Text(hud, "Caption", ScoreboardLook.BandLeftX, ScoreboardLook.CaptionTop,
                ScoreboardLook.TableWidth - 2f * ScoreboardLook.BandLeftX, ScoreboardLook.CaptionTextHeight,
                ScoreboardLook.BandLabelSize, TextAlignmentOptions.Left, ScoreboardLook.Dim);
            _caption.SetText("NAME");
            Column(hud, "SCORE", ScoreColumnX, ScoreboardLook.CaptionTop);
            Column(hud, "K", KillsColumnX, ScoreboardLook.CaptionTop);
            Column(hud, "D", DeathsColumnX, ScoreboardLook.CaptionTop);
            _divider = Text(hud, "Divider", ScoreboardLook.BandLeftX, 0f, ScoreboardLook.TableWidth,
                ScoreboardLook.RowTextHeight, ScoreboardLook.DividerTextSize, TextAlignmentOptions.Left, ScoreboardLook.Dim);
            _divider.gameObject.SetActive(false);

            // Every row is built up front at its fixed RowTop and hidden, so Fill never creates
            // rows.
            for (int i = 0; i < ScoreboardLook.TdmRows; i++)
            {
                var row = new Row { Root = hud.CreateGroup(_table, "Row " + i) };
                HudRoot.Anchor(row.Root, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(0f, -ScoreboardLook.RowTop(i)), new Vector2(ScoreboardLook.TableWidth, ScoreboardLook.RowPitch));
                row.Name = RowText(hud, row.Root, "Name", ScoreboardLook.BandLeftX, 600f, TextAlignmentOptions.Left);
                row.Score = RowText(hud, row.Root, "Score", ScoreColumnX, ColumnWidth, TextAlignmentOptions.Right);
                row.Kills = RowText(hud, row.Root, "Kills", KillsColumnX, ColumnWidth, TextAlignmentOptions.Right);
                row.Deaths = RowText(hud, row.Root, "Deaths", DeathsColumnX, ColumnWidth, TextAlignmentOptions.Right);
                row.Root.gameObject.SetActive(false);
                _rows.Add(row);
            }
            _group.alpha = 0f;
            _table.gameObject.SetActive(false);
        }

        TextMeshProUGUI Text(HudRoot hud, string name, float x, float top, float w, float h, float size,
            TextAlignmentOptions align, Color colour)
        {
            var t = hud.CreateText(_table, name, size, align, colour);
            // Positions are measured from the table's top-left corner, so the top distance is
            // negated to move down.
            HudRoot.Anchor(t.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x, -top), new Vector2(w, h));
            return t;
        }

        void Column(HudRoot hud, string word, float x, float top)
        {
            var t = Text(hud, word + " Caption", x, top, ColumnWidth, ScoreboardLook.CaptionTextHeight,
                ScoreboardLook.BandLabelSize, TextAlignmentOptions.Right, ScoreboardLook.Dim);
            t.SetText(word);
        }

        static TextMeshProUGUI RowText(HudRoot hud, RectTransform row, string name, float x, float w,
            TextAlignmentOptions align)
        {
            var t = hud.CreateText(row, name, RowTextSize, align, ScoreboardLook.NumberColour);
            HudRoot.Anchor(t.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x, -ScoreboardLook.RowTextTop), new Vector2(w, ScoreboardLook.RowTextHeight));
            return t;
        }

        void OnDestroy()
        {
            if (_table != null && Application.isPlaying) Destroy(_table.gameObject);
        }

        /// <summary>Whether the board is asked for: the touch button, or the scoreboard key held.</summary>
        public static bool Wanted(bool forced, bool keyHeld, bool inputEnabled)
        {
            // The touch button opens the board even with input disabled; the key counts only while
            // input is enabled.
            return forced || (keyHeld && inputEnabled);
        }

        void Update()
        {
            if (_table == null || HudPreviews.Holding) return;
            var runner = GameRunner.Instance;
            var sim = runner != null ? runner.Sim : null;
            bool input = runner != null && runner.Input != null && runner.Input.Enabled;
            // The board also needs a sim, and HudHardcore must allow this piece.
            bool open = sim != null && HudHardcore.Shows(HudPiece.Scoreboard, runner.Config)
                && Wanted(ForceVisible, KeyBindings.Held(KeyBindings.Scoreboard), input);
            // The table's active state follows the eased Showing value, not the raw request.
            ScoreboardLook.Advance(ref _open, open, FrameClock.Delta);
            HudWrite.Active(_table.gameObject, _open.Showing);
            if (!_open.Showing) return;
            // The height depends on the HUD's applied scale plus the open animation's slide; with
            // no HUD the scale is taken as 1.
            float scale = _hud != null ? _hud.AppliedScale : 1f;
            _table.anchoredPosition = new Vector2(0f, ScoreboardLook.TopPageY(scale) + _open.OffsetY);
            HudWrite.Alpha(_group, _open.Alpha);
            // Fill runs on every frame the board shows, so scores update live while it is open.
            Fill(sim, runner.LocalPlayer, runner.MapName);
        }

        /// <summary>Writes the band and the rows from the sim.</summary>
        public void Fill(Sim.Sim sim, CombatantState me, string mapTitle)
        {
            if (_table == null || sim == null) return;
            bool match = sim.MatchEnabled;
            var rules = ModeRules.For(sim.Match.Mode);
            _title.SetText(ScoreboardLook.Title(rules, match, mapTitle));
            _subtitle.SetText(ScoreboardLook.Subtitle(mapTitle, rules, rules.ScoreLimit(sim.Config), match));
            bool teams = match && rules.HasTeams;
            // The local team index is 1 only for a player on team 1. Any other team, or no local
            // player, counts as 0, and 1 - us is the other team.
            int us = me != null && me.Team == 1 ? 1 : 0;
            int n;
            int dividerAt = -1;
            if (teams)
            {
                var line = ScoreboardLook.Team(sim.Match.TeamKills[us], sim.Match.TeamKills[1 - us]);
                _teams.SetText(ScoreboardLook.UsLabel + "  " + ScoreboardLook.Number(line.Left) + " "
                    + ScoreboardLook.ScoreDash + " " + ScoreboardLook.Number(line.Right) + "  " + ScoreboardLook.ThemLabel);
                // The local team may take up to half of the buffer less one slot; with 13 entries,
                // half would be 6.
                int half = (_order.Length - 1) / 2;
                n = ScoreboardLook.Gather(sim.Combatants, us, _order, 0, half);
                // The divider goes in the row right after the last teammate gathered.
                dividerAt = n;
                // The other team fills on from there, bounded one short of the buffer so the
                // fighters and the divider fit in the same number of rows.
                n = ScoreboardLook.Gather(sim.Combatants, 1 - us, _order, n, _order.Length - 1);
            }
            else
            {
                n = ScoreboardLook.Gather(sim.Combatants, ScoreboardLook.AnyTeam, _order, 0, _order.Length);
                // best starts at int.MinValue so the first opponent's score replaces it; with no
                // opponents it stays there.
                int mine = me != null ? me.Score : 0, best = int.MinValue, above = 0, equal = 0, opponents = 0;
                for (int i = 0; i < sim.Combatants.Count; i++)
                {
                    var c = sim.Combatants[i];
                    // Absent fighters and the local player are not counted as opponents.
                    if (c == null || !c.Present || c == me) continue;
                    opponents++;
                    if (c.Score > best) best = c.Score;
                    // For a score of 10 against opponents on 12, 10 and 5, best is 12, above is 1,
                    // equal is 1 and opponents is 3.
                    if (c.Score > mine) above++; else if (c.Score == mine) equal++;
                }
                // With no local player the standing line is empty.
                _teams.SetText(me != null ? ScoreboardLook.FfaLine(ScoreboardLook.Ffa(mine, best, above, equal, opponents)) : "");
            }

            RowsShown = n;
            int slot = 0;
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                // The divider takes a row without consuming a fighter, because slot does not
                // advance. With the divider at 3, rows 0 to 2 show _order[0] to _order[2] and row
                // 4 shows _order[3].
                if (i == dividerAt && dividerAt >= 0)
                {
                    _divider.rectTransform.anchoredPosition = new Vector2(ScoreboardLook.BandLeftX, -ScoreboardLook.RowTop(i));
                    // The divider text carries the other team's kill total through EnemyFormat.
                    _divider.SetText(string.Format(ScoreboardLook.EnemyFormat, ScoreboardLook.Number(sim.Match.TeamKills[1 - us])));
                    HudWrite.Active(row.Root.gameObject, false);
                    continue;
                }
                // Rows past the gathered fighters are hidden.
                if (slot >= n) { HudWrite.Active(row.Root.gameObject, false); continue; }
                var c = _order[slot++];
                // Reference equality picks out the local player's row for its name colour.
                bool you = c == me;
                HudWrite.Active(row.Root.gameObject, true);
                row.Name.SetText(PlayerNameText.Clean(c.Name));
                row.Name.color = ScoreboardLook.NameColour(you, teams, c.Team);
                row.Score.SetText(ScoreboardLook.Number(c.Score));
                row.Kills.SetText(ScoreboardLook.Number(c.Kills));
                row.Deaths.SetText(ScoreboardLook.Number(c.Deaths));
                // All four cells of a row share one alpha from RowAlpha, which takes whether that
                // fighter is alive.
                float a = ScoreboardLook.RowAlpha(c.Alive);
                row.Name.alpha = a; row.Score.alpha = a; row.Kills.alpha = a; row.Deaths.alpha = a;
            }
            // The divider shows only when a team mode placed it; elsewhere dividerAt stays -1.
            HudWrite.Active(_divider.gameObject, dividerAt >= 0);
        }
    }
}
