namespace Solrivio.Sim.Net
{
    // The first byte of every packet.
    public enum MessageKind : byte
    {
        Join = 1,
        Welcome = 2,
        ClientInput = 3,
        Snapshot = 4,
        Leave = 5,
        Refused = 6,
        LobbyState = 7,
        Ready = 8,
    }
}
