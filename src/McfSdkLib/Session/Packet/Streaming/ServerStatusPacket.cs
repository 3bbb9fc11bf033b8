/*
 * Reads and writes the server's status command, which carries a single STATUS_CODE number next to
 * TYPE.
 */
using McfSdkLib.Extensions;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet.Streaming;

/// <summary>
/// The server's status sent to its client; 3000 (StreamServerStatus.Closed) stops the client.
/// </summary>
internal class ServerStatusPacket : StreamingPacket
{
    private const string StatusCodeKey = "STATUS_CODE";

    internal override RtpCommandType Type => RtpCommandType.ServerStatus;
    internal int StatusCode { get; set; }

    internal static ServerStatusPacket FromBytes(byte[] data)
    {
        if (!JsonPacket.TryParse(data, out var json)) return null;
        // Returns null for bytes that are not JSON. The code is cast to int as read, and its
        // meaning is left to the receiver.
        return new ServerStatusPacket { StatusCode = (int)json.GetNumber(StatusCodeKey) };
    }

    protected override JsonObject ToJson()
    {
        var json = base.ToJson();
        json[StatusCodeKey] = StatusCode;
        return json;
    }
}
