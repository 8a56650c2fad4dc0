/*
 * Decides how team colours are shown to the local player: whether sides are renumbered relative to
 * the viewer (friend/foe) and whether the red-green palette is used. The saved preferences come
 * from a replaceable source and are latched while the match source keeps returning the same
 * object, so a setting change shows at the next match; with no match they are read on every call.
 * Team queries map teams 0 and 1 through the viewer's team, and the results drive swatches, side
 * names, a HUD tint and a packed stamp. Each source call is guarded, falling back to the last good
 * read, defaults or -1.
 */
using System;
using Solrivio.Game.Net;
using UnityEngine;

namespace Solrivio.Game
{
    public static class ColourVision
    {
        public static readonly Color RedGreenWarm = new Color(1f, 0.85882354f, 0.21960784f, 1f);
        /// <summary>
        /// Fraction of the way from RedGreenWarm toward white. It is clamped to the Min/Max range
        /// on each read, so values outside that range add nothing.
        /// </summary>
        public static float RedGreenHudLift = 0.85f;
        public const float RedGreenHudLiftMin = 0.82f;
        public const float RedGreenHudLiftMax = 0.9f;
        public static Color RedGreenHudTint
        {
            get
            {
                // With the default lift of 0.85 the tint is 85% white and 15% warm colour; a lift
                // of 0.5 is raised to 0.82.
                Color c = Color.Lerp(RedGreenWarm, Color.white, Mathf.Clamp(RedGreenHudLift, RedGreenHudLiftMin, RedGreenHudLiftMax));
                c.a = 1f;
                return c;
            }
        }

        /// <summary>
        /// A null viewer source yields -1, and a null match source means no match, so preferences
        /// are read live.
        /// </summary>
        public static Func<int> ViewerTeamSource = DefaultViewerTeam;
        public static Func<object> MatchSource = DefaultMatch;

        public struct SavedModes
        {
            public TeamColourMode TeamColours;
            public ColourVisionMode Vision;

            public SavedModes(TeamColourMode teamColours, ColourVisionMode vision)
            {
                TeamColours = teamColours;
                Vision = vision;
            }
        }

        public static Func<SavedModes> SavedModesSource = DefaultSavedModes;

        /// <summary>
        /// The first two fields hold the modes fixed for one match object. The last two keep the
        /// most recent successful read for use when the reader fails.
        /// </summary>
        private static object _latchedMatch;
        private static SavedModes _latched;
        private static bool _lastGoodKnown;
        private static SavedModes _lastGood;

        public static SavedModes Defaults
        {
            get
            {
                return new SavedModes(TeamColourMode.FriendFoe, ColourVisionMode.Standard);
            }
        }

        public static TeamColourMode TeamColours
        {
            get
            {
                return Current().TeamColours;
            }
        }

        public static ColourVisionMode Mode
        {
            get
            {
                return Current().Vision;
            }
        }

        public static bool FriendFoe
        {
            get
            {
                return TeamColours == TeamColourMode.FriendFoe;
            }
        }

        public static bool RedGreen
        {
            get
            {
                return Mode == ColourVisionMode.RedGreen;
            }
        }

        /// <summary>
        /// Latched modes are returned only when the match is the very same reference as at latch
        /// time. Only a successful read inside a match latches, so a failed read is retried on the
        /// next call.
        /// </summary>
        private static SavedModes Current()
        {
            object match = CurrentMatch();
            if (match != null && match == _latchedMatch)
            {
                return _latched;
            }

            SavedModes m;
            bool read = ReadSaved(out m);
            if (match != null && read)
            {
                _latched = m;
                _latchedMatch = match;
            }
            return m;
        }

        /// <summary>
        /// Returns true only when the reader ran without throwing. On false, modes are the last
        /// successful read if there is one, otherwise Defaults.
        /// </summary>
        private static bool ReadSaved(out SavedModes modes)
        {
            Func<SavedModes> reader = SavedModesSource;
            if (reader != null)
            {
                try
                {
                    modes = reader();
                    _lastGood = modes;
                    _lastGoodKnown = true;
                    return true;
                }
                catch (Exception)
                {
                }
            }
            modes = _lastGoodKnown ? _lastGood : Defaults;
            return false;
        }

        public static SavedModes DefaultSavedModes()
        {
            return new SavedModes(PlayerUiPrefs.TeamColours, PlayerUiPrefs.ColourVision);
        }

        /// <summary>
        /// A null source and a throwing source both count as no match. The throw is logged once,
        /// until IsolateForTests or a Scope dispose resets the flag.
        /// </summary>
        private static object CurrentMatch()
        {
            Func<object> src = MatchSource;
            if (src == null)
            {
                return null;
            }
            try
            {
                return src();
            }
            catch (Exception e)
            {
                if (!_matchThrowLogged)
                {
                    _matchThrowLogged = true;
                    Debug.LogError("[Solrivio] ColourVision: the match source threw; reading the preferences live (logged once): " + e.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Field initializers snapshot every source, latch, fallback and log flag at construction.
        /// Dispose writes them back once, and later calls do nothing.
        /// </summary>
        private sealed class Scope : IDisposable
        {
            private readonly Func<int> _viewer = ViewerTeamSource;
            private readonly Func<object> _match = MatchSource;
            private readonly Func<SavedModes> _saved = SavedModesSource;
            private readonly object _latchedMatchWas = _latchedMatch;
            private readonly SavedModes _latchedWas = _latched;
            private readonly bool _lastGoodKnownWas = _lastGoodKnown;
            private readonly SavedModes _lastGoodWas = _lastGood;
            private readonly bool _viewerLoggedWas = _viewerThrowLogged;
            private readonly bool _matchLoggedWas = _matchThrowLogged;
            private bool _done;

            public void Dispose()
            {
                if (_done)
                {
                    return;
                }
                _done = true;
                ViewerTeamSource = _viewer;
                MatchSource = _match;
                SavedModesSource = _saved;
                _latchedMatch = _latchedMatchWas;
                _latched = _latchedWas;
                _lastGoodKnown = _lastGoodKnownWas;
                _lastGood = _lastGoodWas;
                _viewerThrowLogged = _viewerLoggedWas;
                _matchThrowLogged = _matchLoggedWas;
            }
        }

        public static object DefaultMatch()
        {
            GameRunner runner = GameRunner.Instance;
            return runner != null ? (object)runner : null;
        }

        /// <summary>
        /// Looks first at the runner's local player, then at the sim combatant at the session's
        /// local id. It returns -1 when there is no runner or sim, the id falls outside the list,
        /// or the slot is null or a bot.
        /// </summary>
        public static int DefaultViewerTeam()
        {
            GameRunner runner = GameRunner.Instance;
            if (runner == null)
            {
                return -1;
            }

            Solrivio.Sim.CombatantState own = runner.LocalPlayer;
            if (own != null)
            {
                return own.Team;
            }

            Solrivio.Sim.Sim sim = runner.Sim;
            if (sim == null)
            {
                return -1;
            }

            int id = NetSession.LocalCombatantId;
            if (id < 0 && !NetSession.Active && !NetSession.IsDedicated)
            {
                id = 0; // solo: combatant 0 is the player by construction
            }

            if (id < 0 || id >= sim.Combatants.Count)
            {
                return -1;
            }

            Solrivio.Sim.CombatantState cs = sim.Combatants[id];
            return cs == null || cs.IsBot ? -1 : cs.Team;
        }

        /// <summary>
        /// The Scope is built before anything changes, so disposing it restores the prior state.
        /// The saved-modes source is kept, but the latch and last-good are cleared, so the first
        /// query reads afresh.
        /// </summary>
        public static IDisposable IsolateForTests(Func<int> viewerTeam, Func<object> match)
        {
            Scope scope = new Scope();
            ViewerTeamSource = viewerTeam;
            MatchSource = match;
            _latchedMatch = null;
            _lastGoodKnown = false;
            _viewerThrowLogged = false;
            _matchThrowLogged = false;
            return scope;
        }

        private static bool _viewerThrowLogged;
        private static bool _matchThrowLogged;

        public static int ViewerTeam
        {
            get
            {
                Func<int> src = ViewerTeamSource;
                if (src == null)
                {
                    return -1;
                }
                try
                {
                    int r = src();
                    // Only 0 and 1 are viewer teams; any other value, such as 2, is treated as no
                    // viewer.
                    return r == 0 || r == 1 ? r : -1;
                }
                catch (Exception e)
                {
                    if (!_viewerThrowLogged)
                    {
                        _viewerThrowLogged = true;
                        Debug.LogError("[Solrivio] ColourVision: the viewer-team source threw; colouring by team (logged once): " + e.Message);
                    }
                    return -1;
                }
            }
        }

        /// <summary>
        /// In friend/foe mode teams 0 and 1 are renumbered so the viewer's side is 0 and the other
        /// side is 1. With viewer 1, team 1 gives 0 and team 0 gives 1. Other teams, other modes or
        /// no valid viewer return the team unchanged.
        /// </summary>
        public static int ViewTeam(int team)
        {
            if (team != 0 && team != 1 || !FriendFoe)
            {
                return team;
            }
            int self = ViewerTeam;
            if (self != 0 && self != 1)
            {
                return team;
            }
            return team == self ? 0 : 1;
        }

        /// <summary>
        /// Any non-negative team not shown as side 0 counts as warm, including teams above 1.
        /// </summary>
        public static bool WarmSide(int team)
        {
            if (team < 0)
            {
                return false;
            }
            return ViewTeam(team) != 0;
        }

        public static bool TryRedGreenHudTint(int team, out Color tint)
        {
            tint = default(Color);
            if (!WarmSide(team) || !RedGreen)
            {
                return false;
            }
            tint = RedGreenHudTint;
            return true;
        }

        public static bool TeamFacesFilled
        {
            get
            {
                return !RedGreen;
            }
        }

        /// <summary>
        /// In red-green mode every team gets the Slate swatch instead of a filled team face.
        /// </summary>
        public static BlockSwatch TeamFace(int team, int combatantId = 0)
        {
            if (!TeamFacesFilled)
            {
                return BlockStyle.Slate;
            }
            return BlockStyle.TeamFace(team, combatantId);
        }

        public static string SideColourName(int team)
        {
            if (team != 0 && team != 1)
            {
                return "";
            }
            // Side 0 as shown is BLUE; the other side is YELLOW in red-green mode and ORANGE
            // otherwise.
            return ViewTeam(team) == 0 ? "BLUE" : (RedGreen ? "YELLOW" : "ORANGE");
        }

        /// <summary>
        /// Bit 0 is red-green, bit 1 is friend/foe, and bits 2–3 hold ViewerTeam+1 (0 to 2).
        /// Red-green with friend/foe and viewer 1 gives 1|2|8 = 11, and equal stamps mean equal
        /// inputs.
        /// </summary>
        public static int Stamp
        {
            get
            {
                int s = RedGreen ? 1 : 0;
                if (FriendFoe)
                {
                    s |= 1 << 1;
                }
                s |= (ViewerTeam + 1) << 2;
                return s;
            }
        }
    }
}
