// Stand-in for Unity Transport (UTP) as Netcode uses it: the transport component with its
// connection data, and the driver, pipeline and settings types the game names. Datagrams travel
// over a plain UDP socket; a WebSocket or encrypted choice rides the same UDP link here.
using System;
using Unity.Netcode;
using Unity.Networking.Transport;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Empty here, whereas Netcode's NetworkTransport declares abstract members for starting a
    /// server or client, sending data and polling events.
    /// </summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
    }

    public sealed class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public bool EnableSceneManagement = true;
        public GameObject PlayerPrefab;
        public bool ConnectionApproval;
        // What a client hands the server's approval check.
        public byte[] ConnectionData = new byte[0];
        public int ClientConnectionBufferTimeout = 10;
        public uint TickRate = 50;
        public bool EnsureNetworkVariableLengthSafety;
        public bool ForceSamePrefabs = true;
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public interface INetworkStreamDriverConstructor
    {
        void CreateDriver(UnityTransport transport, out NetworkDriver driver,
            out NetworkPipeline unreliableFragmentedPipeline, out NetworkPipeline unreliableSequencedFragmentedPipeline,
            out NetworkPipeline reliableSequencedPipeline);
    }

    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public const int DefaultResendMilliseconds = 100;

        public static INetworkStreamDriverConstructor s_DriverConstructor;

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };
        public bool UseWebSockets;
        public bool UseEncryption;
        public int DisconnectTimeoutMS = 30000;
        public int MaxPacketQueueSize = 128;
        string _serverCommonName = "";

        /// <summary>
        /// The flag is ignored here, and the call only forwards to the overload below.
        /// </summary>
        public void SetConnectionData(bool forceOverrideCommandLineArgs, string ipv4Address, ushort port, string listenAddress = null)
        {
            SetConnectionData(ipv4Address, port, listenAddress);
        }

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }

        public void SetClientSecrets(string serverCommonName)
        {
            _serverCommonName = serverCommonName ?? "";
        }

        public NetworkSettings GetDefaultNetworkSettings()
        {
            return new NetworkSettings { MinimumResendTime = DefaultResendMilliseconds, MaximumResendTime = DefaultResendMilliseconds * 10, WindowSize = 32 };
        }

        public void GetDefaultPipelineConfigurations(ref NetworkDriver driver, out Type[] unreliableFragmented,
            out Type[] unreliableSequencedFragmented, out Type[] reliableSequenced)
        {
            unreliableFragmented = new[] { typeof(FragmentationPipelineStage) };
            unreliableSequencedFragmented = new[] { typeof(FragmentationPipelineStage), typeof(UnreliableSequencedPipelineStage) };
            reliableSequenced = new[] { typeof(ReliableSequencedPipelineStage) };
        }

        // How long an unacknowledged reliable datagram waits before it is sent again: the
        // driver constructor's settings when one is set, else the default.
        internal int ResendMilliseconds()
        {
            if (s_DriverConstructor == null) return DefaultResendMilliseconds;
            s_DriverConstructor.CreateDriver(this, out NetworkDriver driver, out _, out _, out _);
            return driver.Settings.MinimumResendTime > 0 ? driver.Settings.MinimumResendTime : DefaultResendMilliseconds;
        }
    }
}

namespace Unity.Networking.Transport
{
    public interface INetworkInterface
    {
    }

    public struct WebSocketNetworkInterface : INetworkInterface
    {
    }

    public struct UDPNetworkInterface : INetworkInterface
    {
    }

    public sealed class FragmentationPipelineStage { }
    public sealed class UnreliableSequencedPipelineStage { }
    public sealed class ReliableSequencedPipelineStage { }

    public struct NetworkSettings
    {
        public int WindowSize;
        public int MinimumResendTime;
        public int MaximumResendTime;
    }

    public struct NetworkPipeline
    {
        public int Id;
    }

    public struct NetworkDriver
    {
        public INetworkInterface Interface;
        public NetworkSettings Settings;
        int _pipelines;

        /// <summary>
        /// Only stores the interface and settings, whereas Unity Transport's Create also
        /// initialises the network interface and allocates the driver's native state.
        /// </summary>
        public static NetworkDriver Create<T>(T networkInterface, NetworkSettings settings) where T : INetworkInterface
        {
            return new NetworkDriver { Interface = networkInterface, Settings = settings };
        }

        /// <summary>
        /// The stage types are ignored, and each call only returns the next number from this
        /// driver's counter, so two pipelines on one driver get 1 and 2.
        /// </summary>
        public NetworkPipeline CreatePipeline(params Type[] stages)
        {
            return new NetworkPipeline { Id = ++_pipelines };
        }
    }
}

namespace Unity.Networking.Transport.Utilities
{
    public static class ReliableStageSettings
    {
        public static ref NetworkSettings WithReliableStageParameters(this ref NetworkSettings settings,
            int windowSize = 32, int minimumResendTime = 64, int maximumResendTime = 200)
        {
            settings.WindowSize = windowSize;
            settings.MinimumResendTime = minimumResendTime;
            settings.MaximumResendTime = maximumResendTime;
            return ref settings;
        }
    }
}
