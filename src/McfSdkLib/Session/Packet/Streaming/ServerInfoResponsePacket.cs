/*
 * Reads and writes the server's reply to an info request, which carries its streaming port and a
 * FEATURES object.
 */
using McfSdkLib.Extensions;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet.Streaming;

/// <summary>
/// The server's answer to ServerInfoRequest: its streaming port and what it supports.
/// </summary>
internal class ServerInfoResponsePacket : StreamingPacket
{
    private const string PortKey = "PORT";

    internal override RtpCommandType Type => RtpCommandType.ServerInfoResponse;
    internal int Port { get; set; }
    internal SupportedFeatures Features { get; set; }

    internal static ServerInfoResponsePacket FromBytes(byte[] data)
    {
        if (!JsonPacket.TryParse(data, out var json)) return null;
        return new ServerInfoResponsePacket
        {
            Port = (int)json.GetNumber(PortKey),
            Features = SupportedFeatures.FromJson(json),
        };
    }

    protected override JsonObject ToJson()
    {
        var json = base.ToJson();
        json[PortKey] = Port;
        // A null Features writes JSON null under FEATURES. SupportedFeatures.FromJson reads a
        // non-object FEATURES as empty, so after a round trip this becomes empty arrays rather
        // than null.
        json[SupportedFeatures.Key] = Features?.ToJson();
        return json;
    }
}
