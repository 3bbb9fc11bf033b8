/*
 * Holds four audio stream settings as strings and maps them to and from a JSON object under short
 * keys. FromJson and ToJson share the same key constants, so a round trip keeps every field.
 */
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet.Streaming;

internal class AudioConfigureOption
{
    private const string AudioCodecKey = "AC";
    private const string AudioSampleRateKey = "AS";
    private const string AudioEncoderNameKey = "AE";
    private const string AudioChannelKey = "CH";
    public string Codec { get; set; }
    public string SampleRate { get; set; }
    public string EncoderName { get; set; }
    public string Channel { get; set; }

    /// <summary>
    /// Every key must be present, since a missing key gives null and the ToString call then throws.
    /// A numeric value such as 48000 is stored as the text "48000".
    /// </summary>
    internal static AudioConfigureOption FromJson(JsonObject json)
        => new AudioConfigureOption
        {
            Codec = json[AudioCodecKey].ToString(),
            SampleRate = json[AudioSampleRateKey].ToString(),
            EncoderName = json[AudioEncoderNameKey].ToString(),
            Channel = json[AudioChannelKey].ToString(),
        };

    /// <summary>
    /// A null property is written as a JSON null under its key.
    /// </summary>
    internal JsonObject ToJson()
        => new JsonObject
        {
            [AudioCodecKey] = Codec,
            [AudioSampleRateKey] = SampleRate,
            [AudioEncoderNameKey] = EncoderName,
            [AudioChannelKey] = Channel,
        };
}
