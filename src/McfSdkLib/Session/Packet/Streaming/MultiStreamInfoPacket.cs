/*
 * Reads and writes the server's offer of several audio and video configurations together with a
 * port. Its static helpers read and write the ENABLE_OPTION, AUDIO_OPTIONS and VIDEO_OPTIONS keys.
 * UrlStreamInfoPacket reuses the same helpers, so both offers share one layout for these keys.
 * Each option array holds one JSON object per configuration, converted by AudioConfigureOption and
 * VideoConfigureOption.
 */
using McfSdkLib.Extensions;
using System.Linq;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet.Streaming;

/// <summary>
/// The server's offer with several audio and video configurations, of which the client picks one it supports.
/// </summary>
internal class MultiStreamInfoPacket : StreamingPacket
{
    private const string PortKey = "PORT";
    /// <summary>
    /// These keys are internal rather than private because UrlStreamInfoPacket reads and writes
    /// them through the helpers below.
    /// </summary>
    internal const string EnableOptionKey = "ENABLE_OPTION";
    internal const string AudioConfigureOptionsKey = "AUDIO_OPTIONS";
    internal const string VideoConfigureOptionsKey = "VIDEO_OPTIONS";

    internal override RtpCommandType Type => RtpCommandType.MultiStreamInfo;
    internal int Port { get; set; }
    internal EnableOptionType EnableOption { get; set; }
    /// <summary>
    /// Both arrays start empty, so ToJson on a new packet writes empty JSON arrays instead of
    /// failing on null.
    /// </summary>
    internal AudioConfigureOption[] AudioConfigureOptions { get; set; } = new AudioConfigureOption[0];
    internal VideoConfigureOption[] VideoConfigureOptions { get; set; } = new VideoConfigureOption[0];

    internal static MultiStreamInfoPacket FromBytes(byte[] data)
    {
        if (!JsonPacket.TryParse(data, out var json)) return null;
        return new MultiStreamInfoPacket
        {
            Port = (int)json.GetNumber(PortKey),
            EnableOption = (EnableOptionType)(int)json.GetNumber(EnableOptionKey),
            AudioConfigureOptions = ReadAudioOptions(json),
            VideoConfigureOptions = ReadVideoOptions(json),
        };
    }

    protected override JsonObject ToJson()
    {
        var json = base.ToJson();
        json[PortKey] = Port;
        WriteOptions(json, EnableOption, AudioConfigureOptions, VideoConfigureOptions);
        return json;
    }

    /// <summary>
    /// Converts each element of AUDIO_OPTIONS with AsObject, so an element that is not a JSON
    /// object makes this call throw.
    /// </summary>
    internal static AudioConfigureOption[] ReadAudioOptions(JsonObject json)
        => json.GetArray(AudioConfigureOptionsKey).Select(o => AudioConfigureOption.FromJson(o.AsObject())).ToArray();

    internal static VideoConfigureOption[] ReadVideoOptions(JsonObject json)
        => json.GetArray(VideoConfigureOptionsKey).Select(o => VideoConfigureOption.FromJson(o.AsObject())).ToArray();

    /// <summary>
    /// Writes the three shared keys in place on the given object, so callers add them to the JSON
    /// that already holds TYPE.
    /// </summary>
    internal static void WriteOptions(JsonObject json, EnableOptionType enableOption, AudioConfigureOption[] audio, VideoConfigureOption[] video)
    {
        json[EnableOptionKey] = (int)enableOption;
        // Each option's JSON is cast to JsonNode so that the array is built from JsonNode
        // elements.
        json[AudioConfigureOptionsKey] = new JsonArray(audio.Select(o => (JsonNode)o.ToJson()).ToArray());
        json[VideoConfigureOptionsKey] = new JsonArray(video.Select(o => (JsonNode)o.ToJson()).ToArray());
    }
}
