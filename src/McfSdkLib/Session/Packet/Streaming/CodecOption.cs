/*
 * Holds the audio and video encoder names of a stream under the JSON keys AE and VE. FromJson and
 * ToJson use the same two keys, so a round trip keeps both strings. ToString prints them as "audio
 * / video".
 */
using McfSdkLib.Extensions;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet.Streaming;

public class CodecOption
{
    private const string AudioEncoderKey = "AE";
    private const string VideoEncoderKey = "VE";

    public string AudioEncoder { get; set; }
    public string VideoEncoder { get; set; }

    internal static CodecOption FromJson(JsonObject json)
        => new CodecOption
        {
            AudioEncoder = json.GetString(AudioEncoderKey),
            VideoEncoder = json.GetString(VideoEncoderKey),
        };

    internal JsonObject ToJson()
        => new JsonObject
        {
            [AudioEncoderKey] = AudioEncoder,
            [VideoEncoderKey] = VideoEncoder,
        };

    public override string ToString()
        => $"{AudioEncoder} / {VideoEncoder}";
}
