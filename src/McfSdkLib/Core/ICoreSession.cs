/*
 * Core-level session contract: open or close the session; connect, answer and disconnect peers by
 * Bluetooth MAC; and hold or release pre-connections. Connect and response outcomes are reported
 * through the completion events, which identify peers by device id.
 */
using McfSdkLib.Core.Events;
using McfSdkLib.Models;
using McfSdkLib.Models.Connection;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using McfSdkLib.Session.Connections;

namespace McfSdkLib.Core
{
    internal interface ICoreSession
    {
        event CoreSessionEvents.PreRequestConnectionReceivedEventHandler PreConnectionStatusChanged;
        event CoreSessionEvents.RequestConnectionReceivedEventHandler RequestConnectionCompletedReceived;
        event CoreSessionEvents.ConnectionRequestReceivedEventHandler ConnectionRequestReceived;
        event CoreSessionEvents.ResponseConnectionReceivedEventHandler ResponseConnectionCompletedReceived;
        event CoreSessionEvents.SessionErrorOccurredEventHandler SessionErrorOccurred;
        event CoreSessionEvents.DeviceDisconnectedEventHandler DeviceDisconnected;

        /// <summary>
        /// Returns bool, unlike the other calls, which return an ErrorCode.
        /// </summary>
        bool OpenSession();
        ErrorCode CloseSession();
        ErrorCode Disconnect(string btMac, ErrorCode error);
        ErrorCode RequestConnect(string btMac, int port, ContinuityNetworkPolicy continuityNetworkPolicy);
        ErrorCode ResponseConnection(ResponseConnectionInfo responseInfo);
        /// <summary>
        /// Paired with ReleasePreConnection for the same btMac.
        /// </summary>
        ErrorCode AcquirePreConnection(string btMac);
        ErrorCode ReleasePreConnection(string btMac);
    }
}
