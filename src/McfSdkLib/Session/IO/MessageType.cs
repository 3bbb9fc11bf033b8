/*
 * Message transports, used with TrafficType as the key of a QoS policy.
 */
namespace McfSdkLib.Session.IO
{
    public enum MessageType
    {
        TCP,
        UDP,
        UDPNotAckReq
    }
}
