/*
 * Packet type numbers of a session: the authentication handshake is 1 to 3, messages 11 and 12,
 * file transfer 21 to 23, streaming 31 and peer list commands 41 to 44. FileTransferRequest takes
 * its value, 21, from PacketTypeFileInfo, so the two names always agree.
 */
namespace McfSdkLib.Session.Packet
{
    internal enum PacketType
    {
        AuthInit = 1,
        AuthAck = 2,
        AuthFin = 3,
        Message = 11,
        RawMessage = 12,
        FileTransferRequest = ContinuityPacketType.PacketTypeFileInfo,
        Streaming = 31,
        CommandPeerListUpdateRequest = 41,
        CommandPeerListUpdateResponse = 42,
        CommandPeerListGetRequest = 43,
        CommandPeerListGetResponse = 44
    }

    internal static class ContinuityPacketType
    {
        internal const int PacketTypeFileInfo = 21;
        internal const int PacketTypeFileConfirm = 22;
        internal const int PacketTypeFileData = 23;
    }
}
