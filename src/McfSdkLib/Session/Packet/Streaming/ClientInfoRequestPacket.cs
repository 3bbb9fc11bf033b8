/*
 * Streaming packet whose only content is the ClientInfoRequest command type.
 */
namespace McfSdkLib.Session.Packet.Streaming;

internal class ClientInfoRequestPacket : StreamingPacket
{
    internal override RtpCommandType Type => RtpCommandType.ClientInfoRequest;
}
