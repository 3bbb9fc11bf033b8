/*
 * Holds one audio and video configuration as four strings under the short JSON keys AC, AS, VC and
 * VR. FromJson and ToJson use the same keys, so a round trip keeps each string.
 */
using McfSdkLib.Extensions;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet.Streaming;

public class StreamingConfigureOption
{
    private const string AudioCodecKey = "AC";
    private const string AudioSampleRateKey = "AS";
    private const string VideoCodecKey = "VC";
    private const string VideoResolutionKey = "VR";

    public string AudioCodec { get; set; }
    public string AudioSampleRate { get; set; }
    public string VideoCodec { get; set; }
    public string VideoResolution { get; set; }

    internal static StreamingConfigureOption FromJson(JsonObject json)
        => new StreamingConfigureOption
        {
            AudioCodec = json.GetString(AudioCodecKey),
            AudioSampleRate = json.GetString(AudioSampleRateKey),
            VideoCodec = json.GetString(VideoCodecKey),
            VideoResolution = json.GetString(VideoResolutionKey),
        };

    internal JsonObject ToJson()
        => new JsonObject
        {
            [AudioCodecKey] = AudioCodec,
            [AudioSampleRateKey] = AudioSampleRate,
            [VideoCodecKey] = VideoCodec,
            [VideoResolutionKey] = VideoResolution,
        };

    /// <summary>
    /// For example, codecs "aac" and "h264", rate "48000" and resolution "1280x720" print as "aac
    /// 48000 / h264 1280x720".
    /// </summary>
    public override string ToString()
        => $"{AudioCodec} {AudioSampleRate} / {VideoCodec} {VideoResolution}";
}
