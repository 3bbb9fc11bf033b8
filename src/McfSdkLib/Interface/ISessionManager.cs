/*
 * Public session API: open or close the session, connect to or disconnect devices, hold
 * pre-connections, answer incoming connection requests, list connected peers and manage QoS
 * policies. State and peer changes arrive through its events, and Connect hands back an
 * IConnectionResult holding an error code and the connection.
 */
using McfSdkLib.Models;
using McfSdkLib.Session.Connections.States;
using McfSdkLib.Models.Policy;
using McfSdkLib.Session;
using McfSdkLib.Session.States;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using McfSdkLib.Session.Connections;
using McfSdkLib.Session.IO;

namespace McfSdkLib.Interface
{
    public interface ISessionManager
    {
        event EventHandler<SessionStateChangedEventArgs> StateChanged;
        event EventHandler<PeerStatusChangedEventArgs> PeerStatusChanged;
        event PreConnectionStatusChangedReceivedHandler PreConnectionStatusChanged;
        event ConnectionRequestReceivedHandler ConnectionRequestReceived;
        event SessionErrorOccurredHandler SessionErrorOccurred;

        SessionState State { get; }
        WifiNetworkInterface ConnectedWifiInterface { get; }
        NetworkTopology ConnectedTopology { get; }

        int OpenSession();
        int CloseSession();

        /// <summary>
        /// Takes a Device, while the pre-connection and response calls take a device id string.
        /// </summary>
        IConnectionResult Connect(Device device
            , ContinuityNetworkPolicy continuityNetworkPolicy);
        int Disconnect(Device device);
        int AcquirePreConnection(string deviceId);
        int ReleasePreConnection(string deviceId);
        int ResponseConnection(ConnectionResponseStatus response, string deviceId);
        int Cancel(int id);

        List<Device> GetConnectedPeerList();
        /// <summary>
        /// QoS rules are keyed by message type and traffic type; the remove calls take the same
        /// pair without the dscp byte.
        /// </summary>
        bool ApplyQoSPolicy(MessageType messageType, TrafficType trafficType, byte dscp);
        Task<bool> ApplyQoSPolicyAsync(MessageType messageType, TrafficType trafficType, byte dscp);
        bool RemoveQoSPolicy(MessageType messageType, TrafficType trafficType);
        Task<bool> RemoveQoSPolicyAsync(MessageType messageType, TrafficType trafficType);
    }
}
