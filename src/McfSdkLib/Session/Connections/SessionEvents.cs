/*
 * Delegate types for session events: pre-connection status keyed by Bluetooth MAC and network
 * type, incoming connection requests with their network policy, and session errors carried as a
 * CoreResult.
 */
using McfSdkLib.Models;
using McfSdkLib.Models.Connection;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;

namespace McfSdkLib.Session.Connections
{
    public delegate void PreConnectionStatusChangedReceivedHandler(string deviceBtMac, NetworkType networkType, PreConnectionStatus status);
    public delegate void ConnectionRequestReceivedHandler(Device device, ContinuityNetworkPolicy continuityNetworkPolicy);
    public delegate void SessionErrorOccurredHandler(CoreResult coreResult);
}
