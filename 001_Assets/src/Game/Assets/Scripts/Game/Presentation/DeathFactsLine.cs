namespace Solrivio.Game
{
    /// <summary>The figures for the death banner's second line: who killed the local player and what they had done to him.</summary>
    public struct DeathFactsLine
    {
        public int KillerId;
        public int Hits;
        public int Damage;
        public int TimesKilledYou;

        public static DeathFactsLine None
        {
            get
            {
                DeathFactsLine line;
                line.KillerId = -1;
                line.Hits = 0;
                line.Damage = 0;
                line.TimesKilledYou = 0;
                return line;
            }
        }

        public bool HasKiller => KillerId >= 0;

        public bool Nemesis => TimesKilledYou >= DeathFacts.NemesisFrom;

        public bool HasWords => HasKiller && (Hits > 0 || Nemesis);
    }
}
