namespace Solrivio.Game
{
    /// <summary>
    /// The medals one kill earned: whom it killed, the medal bits (see
    /// <see cref="MedalRules.Bit"/>), how far it flew (for the longshot caption) and
    /// when it landed. The bits are walked in <see cref="MedalRules.ShowOrder"/>.
    /// </summary>
    public struct MedalAward
    {
        public int Victim;
        public int Bits;
        public float Metres;
        public float Time;

        /// <summary>Whether the kill earned any medal.</summary>
        public bool Any => Bits != 0;

        /// <summary>How many medals the kill earned.</summary>
        public int Count
        {
            get
            {
                int n = 0;
                while (MedalRules.NthOf(Bits, n, out MedalId _)) n++;
                return n;
            }
        }

        /// <summary>The i-th medal in show order; false past the last.</summary>
        public bool Nth(int i, out MedalId medal) => MedalRules.NthOf(Bits, i, out medal);
    }
}
