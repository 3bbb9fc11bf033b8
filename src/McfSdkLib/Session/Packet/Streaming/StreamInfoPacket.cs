/*
 * Reads and writes the server's single-stream offer: port, enabled tracks, one configuration and
 * the encoders. The configuration and the codecs are nested JSON objects under CONFIGURE_OPTION
 * and CODEC_OPTION.
 */
using McfSdkLib.Extensions;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet.Streaming;

/// <summary>
/// The server's offer: the stream's port, tracks, configuration and encoders.
/// </summary>
internal class StreamInfoPacket : StreamingPacket
{
    private const string PortKey = "PORT";
    private const string EnableOptionKey = "ENABLE_OPTION";
    private const string ConfigureOptionKey = "CONFIGURE_OPTION";
    private const string CodecOptionKey = "CODEC_OPTION";

    internal override RtpCommandType Type => RtpCommandType.StreamInfo;
    internal int Port { get; set; }
    internal EnableOptionType EnableOption { get; set; }
    internal StreamingConfigureOption ConfigureOption { get; set; }
    internal CodecOption CodecOption { get; set; }

    internal static StreamInfoPacket FromBytes(byte[] data)
    {
        if (!JsonPacket.TryParse(data, out var json)) return null;
        return new StreamInfoPacket
        {
            Port = (int)json.GetNumber(PortKey),
            EnableOption = (EnableOptionType)(int)json.GetNumber(EnableOptionKey),
            ConfigureOption = StreamingConfigureOption.FromJson(json[ConfigureOptionKey] as JsonObject ?? new JsonObject()),
            CodecOption = CodecOption.FromJson(json[CodecOptionKey] as JsonObject ?? new JsonObject()),
        };
    }

    protected override JsonObject ToJson()
    {
        var json = base.ToJson();
        json[PortKey] = Port;
        json[EnableOptionKey] = (int)EnableOption;
        // A null option is written as JSON null. FromBytes reads that back as an empty object, not
        // as null.
        json[ConfigureOptionKey] = ConfigureOption?.ToJson();
        json[CodecOptionKey] = CodecOption?.ToJson();
        return json;
    }
}
