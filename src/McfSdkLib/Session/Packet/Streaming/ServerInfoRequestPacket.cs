/*
 * A streaming command with no fields of its own; its JSON holds only TYPE.
 */
namespace McfSdkLib.Session.Packet.Streaming;

internal class ServerInfoRequestPacket : StreamingPacket
{
    internal override RtpCommandType Type => RtpCommandType.ServerInfoRequest;
}
