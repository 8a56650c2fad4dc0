using System;

namespace Solrivio.Sim.Net
{
    // A packet link to peers. Peer 0 is the host. Received fires from inside Poll with
    // (peer, buffer, length); the buffer is only valid during the call. PeerJoined and PeerLeft
    // fire from inside Poll too: on the host for each client, on a client for the host (peer 0).
    public interface INetChannel
    {
        event Action<int, byte[], int> Received;
        event Action<int> PeerJoined;
        event Action<int> PeerLeft;

        // This end's own peer id: 0 on the host.
        int LocalPeer { get; }

        bool IsHost { get; }

        void Send(int peer, byte[] data, int length, bool reliable);

        // To every connected client; the host does not send to itself.
        void Broadcast(byte[] data, int length, bool reliable);

        void Poll();
    }
}
