/*
 * Reads and writes the client's refusal of a stream. ToJson adds ENABLE_OPTION, as an int, and
 * ERROR after the TYPE that the base class writes, and FromBytes reads both back.
 */
using McfSdkLib.Extensions;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet.Streaming;

/// <summary>
/// The client's refusal of the offered stream, with its tracks and error code.
/// </summary>
internal class DeclinePacket : StreamingPacket
{
    private const string EnableOptionKey = "ENABLE_OPTION";
    private const string ErrorKey = "ERROR";

    internal override RtpCommandType Type => RtpCommandType.Decline;
    internal EnableOptionType EnableOption { get; set; }
    internal int Error { get; set; }

    /// <summary>
    /// Returns null when the bytes do not parse as JSON. ENABLE_OPTION is cast from a number
    /// through int, so a value other than 1, 2 or 3 still becomes an EnableOptionType value without
    /// any error.
    /// </summary>
    internal static DeclinePacket FromBytes(byte[] data)
    {
        if (!JsonPacket.TryParse(data, out var json)) return null;
        return new DeclinePacket
        {
            EnableOption = (EnableOptionType)(int)json.GetNumber(EnableOptionKey),
            Error = (int)json.GetNumber(ErrorKey),
        };
    }

    protected override JsonObject ToJson()
    {
        var json = base.ToJson();
        json[EnableOptionKey] = (int)EnableOption;
        json[ErrorKey] = Error;
        return json;
    }
}
