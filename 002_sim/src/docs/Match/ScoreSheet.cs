/*
 * Breaks a combatant's points into numbered rows, each pairing a count from CombatantState with a
 * per-unit value from GameConfig and a label. The first four rows apply in every mode, and modes
 * that use tags get all six through RowCountFor. Total forms the weighted sum over all six counts,
 * and PointsForKill prices a single kill.
 */
namespace Solrivio.Sim
{
    public static class ScoreSheet
    {
        public const int RowKills = 0;

        public const int RowHeadshots = 1;

        public const int RowGrenadeKills = 2;

        public const int RowAssists = 3;

        /// <summary>
        /// Equals the index of RowConfirms, so looping from 0 to RowCount - 1 shows only the four
        /// base rows and AllRowCount extends it to confirms and denies.
        /// </summary>
        public const int RowCount = 4;

        public const int RowConfirms = 4;

        public const int RowDenies = 5;

        public const int AllRowCount = 6;

        private static readonly string LabelKills = "KILLS";
        private static readonly string LabelHeadshots = "HEADSHOTS";
        private static readonly string LabelGrenadeKills = "GRENADES";
        private static readonly string LabelAssists = "ASSISTS";
        private static readonly string LabelConfirms = "CONFIRMS";
        private static readonly string LabelDenies = "DENIES";
        private static readonly string LabelTotal = "TOTAL";
        private static readonly string LabelUnknown = "";

        public static int RowCountFor(ModeRules rules)
        {
            // A null ModeRules gets the four base rows.
            return rules != null && rules.UsesTags ? AllRowCount : RowCount;
        }

        public static int PointsForKill(GameConfig cfg, bool headshot, bool grenade)
        {
            if (cfg == null)
            {
                return 0;
            }

            int points = cfg.ScoreKill;
            // A grenade kill takes the grenade bonus instead of the headshot bonus; with ScoreKill
            // 100 and ScoreHeadshot 50, a non-grenade headshot kill is worth 150.
            if (grenade)
            {
                points += cfg.ScoreGrenadeKill;
            }
            else if (headshot)
            {
                points += cfg.ScoreHeadshot;
            }

            return points;
        }

        public static int PointsForAssist(GameConfig cfg)
        {
            return cfg != null ? cfg.ScoreAssist : 0;
        }

        public static int Total(GameConfig cfg, int kills, int headshotKills,
                                int grenadeKills, int assists)
        {
            // Confirms and denies count as zero in this overload.
            return Total(cfg, kills, headshotKills, grenadeKills, assists, 0, 0);
        }

        public static int Total(GameConfig cfg, int kills, int headshotKills,
                                int grenadeKills, int assists, int confirms, int denies)
        {
            if (cfg == null)
            {
                return 0;
            }

            // Headshot and grenade counts are priced as bonuses, so this matches PointsForKill
            // when each headshot or grenade kill is also included in kills.
            return kills * cfg.ScoreKill
                 + headshotKills * cfg.ScoreHeadshot
                 + grenadeKills * cfg.ScoreGrenadeKill
                 + assists * cfg.ScoreAssist
                 + confirms * cfg.ScoreConfirm
                 + denies * cfg.ScoreDeny;
        }

        public static int Total(GameConfig cfg, CombatantState c)
        {
            if (cfg == null || c == null)
            {
                return 0;
            }

            return Total(cfg, c.Kills, c.HeadshotKills, c.GrenadeKills, c.Assists,
                c.Confirms, c.Denies);
        }

        /// <summary>
        /// Any row outside 0 to 5 is worth 0.
        /// </summary>
        public static int PointsEach(GameConfig cfg, int row)
        {
            if (cfg == null)
            {
                return 0;
            }

            switch (row)
            {
                case RowKills: return cfg.ScoreKill;
                case RowHeadshots: return cfg.ScoreHeadshot;
                case RowGrenadeKills: return cfg.ScoreGrenadeKill;
                case RowAssists: return cfg.ScoreAssist;
                case RowConfirms: return cfg.ScoreConfirm;
                case RowDenies: return cfg.ScoreDeny;
                default: return 0;
            }
        }

        /// <summary>
        /// Any row outside 0 to 5 counts 0.
        /// </summary>
        public static int CountOf(CombatantState c, int row)
        {
            if (c == null)
            {
                return 0;
            }

            switch (row)
            {
                case RowKills: return c.Kills;
                case RowHeadshots: return c.HeadshotKills;
                case RowGrenadeKills: return c.GrenadeKills;
                case RowAssists: return c.Assists;
                case RowConfirms: return c.Confirms;
                case RowDenies: return c.Denies;
                default: return 0;
            }
        }

        public static int RowPoints(GameConfig cfg, CombatantState c, int row)
        {
            // For example 3 headshot kills at 50 points each give 150 for that row.
            return CountOf(c, row) * PointsEach(cfg, row);
        }

        public static string LabelOf(int row)
        {
            switch (row)
            {
                case RowKills: return LabelKills;
                case RowHeadshots: return LabelHeadshots;
                case RowGrenadeKills: return LabelGrenadeKills;
                case RowAssists: return LabelAssists;
                case RowConfirms: return LabelConfirms;
                case RowDenies: return LabelDenies;
                // Unknown rows get an empty label.
                default: return LabelUnknown;
            }
        }

        public static string TotalLabel()
        {
            return LabelTotal;
        }
    }
}
