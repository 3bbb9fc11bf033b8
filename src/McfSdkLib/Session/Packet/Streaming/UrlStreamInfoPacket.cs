using McfSdkLib.Extensions;
using System;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet.Streaming;

/// <summary>
/// An offer of a stream at a URL (host, port and the path given to the client as its options),
/// with the same audio and video configurations as MultiStreamInfo.
/// </summary>
internal class UrlStreamInfoPacket : StreamingPacket
{
    private const string UrlKey = "URL";

    internal override RtpCommandType Type => RtpCommandType.UrlStreamInfo;
    internal Uri Url { get; set; }
    internal EnableOptionType EnableOption { get; set; }
    internal AudioConfigureOption[] AudioConfigureOptions { get; set; } = new AudioConfigureOption[0];
    internal VideoConfigureOption[] VideoConfigureOptions { get; set; } = new VideoConfigureOption[0];

    internal static UrlStreamInfoPacket FromBytes(byte[] data)
    {
        if (!JsonPacket.TryParse(data, out var json)) return null;
        if (!Uri.TryCreate(json.GetString(UrlKey), UriKind.Absolute, out var url)) return null;
        return new UrlStreamInfoPacket
        {
            Url = url,
            EnableOption = (EnableOptionType)(int)json.GetNumber(MultiStreamInfoPacket.EnableOptionKey),
            AudioConfigureOptions = MultiStreamInfoPacket.ReadAudioOptions(json),
            VideoConfigureOptions = MultiStreamInfoPacket.ReadVideoOptions(json),
        };
    }

    protected override JsonObject ToJson()
    {
        var json = base.ToJson();
        json[UrlKey] = Url?.ToString();
        MultiStreamInfoPacket.WriteOptions(json, EnableOption, AudioConfigureOptions, VideoConfigureOptions);
        return json;
    }
}
