namespace Solrivio.Sim.Net
{
    // One seat of the match as the Welcome lists it.
    public struct RosterEntry
    {
        public byte Id;
        public string Name;
        public sbyte Team;
        public byte ClassIndex;
        public bool IsBot;
        public bool Present;
    }
}
