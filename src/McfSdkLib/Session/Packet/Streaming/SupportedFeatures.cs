/*
 * Holds the lists of codecs, sample rates and resolutions that one side supports. FromJson takes
 * the whole packet and reads only its FEATURES object. ToJson returns just the inner object, which
 * the caller stores under Key. A packet with no FEATURES object reads as four empty lists.
 */
using McfSdkLib.Extensions;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet.Streaming;

/// <summary>
/// The codecs, sample rates and resolutions a side supports: the FEATURES object of the info responses.
/// </summary>
internal class SupportedFeatures
{
    internal const string Key = "FEATURES";
    private const string AudioCodecKey = "AC";
    private const string AudioSamplingKey = "AS";
    private const string VideoCodecKey = "VC";
    private const string VideoResolutionKey = "VR";

    /// <summary>
    /// All four lists start empty rather than null, so ToJson and ToString work on a new instance
    /// without any checks.
    /// </summary>
    internal string[] AudioCodecSupported { get; set; } = new string[0];
    internal string[] AudioSamplingSupported { get; set; } = new string[0];
    internal string[] VideoCodecSupported { get; set; } = new string[0];
    internal string[] VideoResolutionSupported { get; set; } = new string[0];

    /// <summary>Reads the FEATURES object of a packet.</summary>
    internal static SupportedFeatures FromJson(JsonObject packetJson)
    {
        // Anything under FEATURES that is not a JSON object, including null or a missing key, is
        // treated as an empty object.
        var json = packetJson[Key] as JsonObject ?? new JsonObject();
        return new SupportedFeatures
        {
            AudioCodecSupported = json.GetStringArray(AudioCodecKey),
            AudioSamplingSupported = json.GetStringArray(AudioSamplingKey),
            VideoCodecSupported = json.GetStringArray(VideoCodecKey),
            VideoResolutionSupported = json.GetStringArray(VideoResolutionKey),
        };
    }

    internal JsonObject ToJson()
        => new JsonObject
        {
            [AudioCodecKey] = AudioCodecSupported.ToJsonArray(),
            [AudioSamplingKey] = AudioSamplingSupported.ToJsonArray(),
            [VideoCodecKey] = VideoCodecSupported.ToJsonArray(),
            [VideoResolutionKey] = VideoResolutionSupported.ToJsonArray(),
        };

    /// <summary>
    /// For example, audio codecs ["aac"] and an empty sampling list print as "AC [aac] AS [] VC
    /// [...] VR [...]".
    /// </summary>
    public override string ToString()
        => $"AC [{string.Join(", ", AudioCodecSupported)}] AS [{string.Join(", ", AudioSamplingSupported)}] " +
           $"VC [{string.Join(", ", VideoCodecSupported)}] VR [{string.Join(", ", VideoResolutionSupported)}]";
}
