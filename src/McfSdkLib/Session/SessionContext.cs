/*
 * Holds the shared state of one session: host identity, server ports, network policy, the
 * connection collection, and helpers for QoS, message cancellation and argument validation. The
 * constructor builds every helper, so the properties that read through Connections work once
 * construction finishes. Whether this device is the host is derived from HostDeviceId rather than
 * stored.
 */
using McfSdkLib.Common;
using McfSdkLib.Interface;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using McfSdkLib.Session.Connections;
using McfSdkLib.Session.Connections.Sockets;

namespace McfSdkLib.Session
{
    internal class SessionContext
    {
        internal string HostDeviceId { get; set; }

        /// <summary>
        /// A null or empty HostDeviceId means no remote host is known, so this device counts as
        /// host; setting any non-empty id makes it a client.
        /// </summary>
        internal bool IsHost { get { return string.IsNullOrEmpty(HostDeviceId); } }

        internal int TCPServerPort { get; set; }

        internal int UDPServerPort { get; set; }

        internal ContinuityNetworkPolicy ContinuityNetworkPolicy { get; set; }

        internal ConnectionsCollection Connections { get; private set; }

        internal WifiNetworkInterface ConnectedWifiInterface { get { return Connections.ConnectedWifiInterface; } }

        internal IPeerListUpdate PeerListUpdate { get; set; }

        internal NetworkTopology ConnectedTopology { get { return Connections.ConnectedTopology; } }

        internal QoSManager QoSManager { get; private set; } = new QoSManager();

        internal readonly ISessionManagerHandler Session;

        internal CommonValidator CommonValidator { get; private set; }

        internal MessageCancellationManager CancelManager { get; private set; }

        public SessionContext(ISessionManagerHandler sessionManager, int tcpServerPort = 0, int udpServerPort = 0)
        {
            this.Session = sessionManager;
            
            this.TCPServerPort = tcpServerPort;
            this.UDPServerPort = udpServerPort;

            // Default policy until a caller replaces it: Wi-Fi, one-to-one topology and any Wi-Fi
            // interface, with the third argument left null.
            this.ContinuityNetworkPolicy = new ContinuityNetworkPolicy(NetworkType.Wifi, NetworkTopology.OneOne, null, WifiNetworkInterface.Any);
            
            this.Connections = new ConnectionsCollection();
            this.PeerListUpdate = new PeerListUpdate(this);
            this.CommonValidator = new CommonValidator(new SessionCommonErrors());
            this.CancelManager = new MessageCancellationManager();
        }
    }
}
