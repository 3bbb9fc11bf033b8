/*
 * Delegate signatures for the session events of ICoreSession. Request and response completion
 * share one shape: a device id, a session key as bytes and a ConnectionInfoResponse. Disconnection
 * carries an ErrorCode reason, while session errors carry a CoreResult.
 */
using McfSdkLib.Models;
using McfSdkLib.Models.Connection;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;

namespace McfSdkLib.Core.Events
{
    internal class CoreSessionEvents
    {
        /// <summary>
        /// Receives the app id as a plain int, not as AppId.
        /// </summary>
        internal delegate void PreRequestConnectionReceivedEventHandler(int appId, string deviceBtMac, NetworkType networkType, PreConnectionStatus status);
        internal delegate void RequestConnectionReceivedEventHandler(string deviceId, byte[] sessionKey, ConnectionInfoResponse connectionInfoResponse);
        internal delegate void ConnectionRequestReceivedEventHandler(Device device, ContinuityNetworkPolicy continuityNetworkPolicy);
        internal delegate void ResponseConnectionReceivedEventHandler(string deviceId, byte[] sessionKey, ConnectionInfoResponse connectionInfoResponse);
        internal delegate void SessionErrorOccurredEventHandler(CoreResult coreResult);
        internal delegate void DeviceDisconnectedEventHandler(string deviceId, ErrorCode disconnectReason);
    }
}
