using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using System.Net;

namespace McfSdkLib.Models.Connection
{
    /// <summary>
    /// Host device information to connect.
    /// </summary>
    public class ConnectionInfoResponse
    {
        /// <summary>
        /// Guest's IP address and port
        /// </summary>
        public IPEndPoint? IpEndPoint { get; set; }
        internal IPEndPoint? LocalIP { get; private set; }

        /// <summary>
        /// Whether Host accept the connection from guest
        /// </summary>
        public bool Accept { get; set; }

        /// <summary>
        /// Code from the MCF Core indicating raw information for the established connection.
        /// </summary>
        public CoreResult CoreResult { get; set; }

        /// <summary>
        /// Wi-Fi role for the connection
        /// </summary>
        public NetworkRole NetworkRole { get; internal set; }

        /// <summary>
        /// Agreed Wi-Fi Interface for the connection
        /// </summary>
        public WifiNetworkInterface SelectedWifiInterface { get; internal set; }

        internal ConnectionInfoResponse(IPEndPoint endPoint)
            : this(endPoint, accept: true, coreResult: CoreResult.Success)
        {
            // default accept method was changed to 'true' to keep prepare connection flow after the SDK removed accept mode on server side
        }

        public ConnectionInfoResponse(IPEndPoint endPoint, bool accept, CoreResult coreResult)
        {
            IpEndPoint = endPoint;
            Accept = accept;
            CoreResult = coreResult;
            NetworkRole = NetworkRole.NotSelected;
            SelectedWifiInterface = WifiNetworkInterface.Invalid;
        }

        public override string ToString()
        {
            return $"{{Ip: \"{IpEndPoint?.Address?.ToString()}\", Port: \"{IpEndPoint?.Port}\", SelectedWifiInterface: \"{SelectedWifiInterface}\"}}";
        }
    }
}
