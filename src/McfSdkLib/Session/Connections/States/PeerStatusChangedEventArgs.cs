using System;
using McfSdkLib.Interface;
using McfSdkLib.Models.Connection;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;

namespace McfSdkLib.Session.Connections.States
{
    /// <summary>
    /// Status changed event argument
    /// </summary>
    public class PeerStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Status changed event argument
        /// </summary>
        /// <param name="connection">connected peer</param>
        /// <param name="oldStatus">old status</param>
        /// <param name="newStatus">new status</param>
        internal PeerStatusChangedEventArgs(IConnection connection,
            PeerState oldStatus,
            PeerState newStatus)
            : this(connection, oldStatus, newStatus, WifiNetworkInterface.Invalid, CoreResult.Success, ErrorCode.Success)
        { }

        /// <summary>
        /// Status changed event argument
        /// </summary>
        /// <param name="connection">connected peer</param>
        /// <param name="oldStatus">old status</param>
        /// <param name="newStatus">new status</param>
        /// <param name="connectionInfoResponse">connection info response</param>
        internal PeerStatusChangedEventArgs(IConnection connection,
            PeerState oldStatus,
            PeerState newStatus,
            ConnectionInfoResponse connectionInfoResponse)
            : this(connection, oldStatus, newStatus, connectionInfoResponse.SelectedWifiInterface, connectionInfoResponse.CoreResult, ErrorCode.Success)
        { }

        /// <summary>
        /// Selected network topology
        /// </summary>
        public NetworkTopology SelectedNetworkTopology { get; private set; } = NetworkTopology.OneOne;

        /// <summary>
        /// Status changed event argument
        /// </summary>
        /// <param name="connection">connected peer</param>
        /// <param name="oldStatus">old status</param>
        /// <param name="newStatus">new status</param>
        /// <param name="selectedWifiInterface">wifi interface that selected for this new connection</param>
        /// <param name="coreResult">return type from core</param>
        /// <param name="reason">reason of disconnect</param>
        internal PeerStatusChangedEventArgs(IConnection connection,
            PeerState oldStatus,
            PeerState newStatus,
            WifiNetworkInterface selectedWifiInterface,
            CoreResult coreResult,
            ErrorCode reason,
            NetworkTopology selectedNetworkTopology = NetworkTopology.OneOne)
        {
            // Setters are private, so these values are fixed once constructed and handlers can
            // only read them. Connection is stored without a null check.
            Connection = connection;
            OldStatus = oldStatus;
            NewStatus = newStatus;
            // The shortest constructor passes Invalid here, with Success for both codes. The
            // response constructor reads the interface and core result from the response before
            // this body runs, so a null response throws there.
            SelectedWifiInterface = selectedWifiInterface;
            CoreResult = coreResult;
            // Only this full constructor sets a non-Success reason; both shorter ones always
            // report ErrorCode.Success.
            Reason = reason;
            // The shorter constructors never pass a topology, so they always report OneOne,
            // matching the property initializer.
            SelectedNetworkTopology = selectedNetworkTopology;
        }

        /// <summary>
        /// Old status
        /// </summary>
        public PeerState OldStatus
        {
            get;
            private set;
        }

        /// <summary>
        /// New status
        /// </summary>
        public PeerState NewStatus
        {
            get;
            private set;
        }

        /// <summary>
        /// Peer with updated status
        /// </summary>
        public IConnection Connection
        {
            get;
            private set;
        }

        /// <summary>
        /// Reason of disconnect
        /// </summary>
        public ErrorCode Reason
        {
            get;
            private set;
        }

        /// <summary>
        /// Return type from core.
        /// ConnectionError: disconnect then return to "connect again"
        /// Success: base on error code return from connection establisher (no error && selected network topology)
        /// Others: disconnect
        /// </summary>
        public CoreResult CoreResult
        {
            get;
            private set;
        }

        /// <summary>
        /// Selected wifi interface if status changed to "Connected"
        /// </summary>
        public WifiNetworkInterface SelectedWifiInterface
        {
            get;
            private set;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Always prints both codes, so a transition that reports Success for Reason still
            // shows its core result.
            return $"{OldStatus} -> {NewStatus} (ErrorCode {Reason.ToLongString()}, CoreError {CoreResult.ToLongString()})";
        }
    }
}
