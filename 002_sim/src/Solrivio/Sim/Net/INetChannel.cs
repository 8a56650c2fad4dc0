using System;

namespace Solrivio.Sim.Net
{
    // A packet link to peers. Peer 0 is the host. Received fires from inside Poll with
    // (peer, buffer, length); the buffer is only valid during the call.
    public interface INetChannel
    {
        event Action<int, byte[], int> Received;

        void Send(int peer, byte[] data, int length, bool reliable);

        void Poll();
    }
}
