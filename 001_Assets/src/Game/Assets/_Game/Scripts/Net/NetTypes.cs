/*
 * Enums and one status struct in the Solrivio.Game.Net namespace, covering join transports, launch
 * join outcomes, host or client role, server reachability states and welcome-map choices.
 */
namespace Solrivio.Game.Net
{
    public enum JoinTransport
    {
        Udp,
        WebSocket,
        SecureWebSocket,
    }

    public enum LaunchJoinAction
    {
        None,
        JoinNow,
        Confirm,
        NotConfigured,
        Invalid,
    }

    public enum NetRole
    {
        None,
        Host,
        Client,
    }

    public enum ServerState
    {
        /// <summary>
        /// Checking is zero, so a ServerState that was never assigned reads as Checking.
        /// </summary>
        Checking,
        Online,
        Offline,
        NotSetUp,
        Problem,
    }

    public struct ServerStatusInfo
    {
        public bool Online;
        public int Humans;
        public int Cap;
        public string Map;
        public string Mode;
        public int SecondsLeft;
        public string NextMap;
        public string NextMode;
        public int Protocol;
        public string Version;
        /// <summary>
        /// A default ServerStatusInfo has Online and Stale false, every count zero and every string
        /// null.
        /// </summary>
        public bool Stale;
    }

    public enum WelcomeMapAction
    {
        Stay,
        Load,
        Leave,
    }
}
