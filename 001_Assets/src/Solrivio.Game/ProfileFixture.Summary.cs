/*
 * Turns one fixture row into a MatchSummary as if the match had been played. Summary splits the
 * row's gun kills and headshots across the class's primary and secondary, tallies each weapon into
 * MatchStats, and then derives the match totals from those per-weapon tallies. The class arrays
 * carry the whole match only at the row's class index.
 */
using System;
using Solrivio.Sim;

namespace Solrivio.Game
{
    public static partial class ProfileFixture
    {
        /// <summary>
        /// One row as a finished match: the row's class carries the match, its gun kills split
        /// between the class's primary (<see cref="PrimaryShare"/>) and secondary, frags and knife
        /// kills apart; headshots land on the primary first. The score is the config's ledger,
        /// and row <see cref="LongestRow"/> holds the longest rifle kill.
        /// </summary>
        private static MatchSummary Summary(Row r, int row, GameConfig cfg, ClassDef[] classes)
        {
            var st = new MatchStats(cfg.Weapons.Length);
            // Kills left after grenades and knife; clamped so a row with more of those than kills
            // gives 0, not a negative count.
            int gunKills = Math.Max(0, r.Kills - r.Frags - r.Knife);
            // Rounds half up: with 7 gun kills and a share of 0.6, 4.2 + 0.5 floors to 4, leaving
            // 3 for the secondary.
            int primaryKills = (int)MathF.Floor(gunKills * PrimaryShare + 0.5f);
            int secondaryKills = gunKills - primaryKills;
            // The primary takes headshots up to its kill count and the secondary gets the rest: 5
            // headshots over 4 primary kills gives 4 and 1.
            int primaryHeads = Math.Min(r.Headshots, primaryKills);
            WeaponId primary = Gun(classes, r.Class, true);
            Tally(st, primary, primaryKills, primaryHeads, r.Map, row);
            Tally(st, Gun(classes, r.Class, false), secondaryKills, r.Headshots - primaryHeads, r.Map, row);
            Tally(st, WeaponId.Knife, r.Knife, 0, r.Map, row);
            // The longest-kill record is set only on LongestRow, and only when that row's primary
            // is the Awp.
            if (row == LongestRow && primary == WeaponId.Awp)
                st.ByWeapon[(int)WeaponId.Awp].LongestKill = LongestAwpKill;

            st.Kills = r.Kills;
            st.Deaths = r.Deaths;
            st.Assists = r.Assists;
            st.Headshots = r.Headshots;
            st.GrenadeKills = r.Frags;
            st.FragsThrown = r.Frags;
            st.BestStreak = r.Streak;
            // The totals are summed after every Tally and the longest-kill record are in place, so
            // the sums include them.
            for (int i = 0; i < st.ByWeapon.Length; i++)
            {
                st.BulletsFired += st.ByWeapon[i].BulletsFired;
                st.BulletsHit += st.ByWeapon[i].BulletsHit;
                st.LongestKill = Math.Max(st.LongestKill, st.ByWeapon[i].LongestKill);
            }
            // The score is the sum of each event count times its config weight.
            st.Score = r.Kills * cfg.ScoreKill + r.Headshots * cfg.ScoreHeadshot + r.Frags * cfg.ScoreGrenadeKill
                + r.Assists * cfg.ScoreAssist + r.Confirms * cfg.ScoreConfirm + r.Denies * cfg.ScoreDeny;

            // Without a class list, the arrays take their length from ClassDefs.Count.
            int classCount = classes != null ? classes.Length : ClassDefs.Count;
            var s = new MatchSummary
            {
                Map = r.Map,
                Mode = ModeCode(r.Mode),
                Result = r.Result,
                Seconds = r.Seconds,
                UtcTicks = FirstMatchUtc.AddHours(row * HoursApart).Ticks,
                ClassIndex = r.Class,
                Networked = false,
                Stats = st,
                ClassSeconds = new float[classCount],
                ClassKills = new int[classCount],
                ClassDeaths = new int[classCount],
                Confirms = r.Confirms,
                Denies = r.Denies,
            };
            // A class index outside the arrays leaves every per-class entry at zero.
            if (r.Class >= 0 && r.Class < classCount)
            {
                s.ClassSeconds[r.Class] = r.Seconds;
                s.ClassKills[r.Class] = r.Kills;
                s.ClassDeaths[r.Class] = r.Deaths;
            }
            return s;
        }
    }
}
