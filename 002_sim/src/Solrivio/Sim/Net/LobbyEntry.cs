namespace Solrivio.Sim.Net
{
    // One seat of the pre-game lobby (LobbyState).
    public struct LobbyEntry
    {
        public byte Id;
        public string Name;
        public sbyte Team;
        public byte ClassIndex;
        public bool IsBot;
        public bool Ready;
        public bool IsHost;
        // Round trip in units of 4 ms.
        public byte PingMs4;
    }
}
