/*
 * Reads and builds the client info response packet, a JSON object holding the command type,
 * supported features and a numeric stream mode. FromBytes expects already decrypted bytes. ToBytes
 * serializes the packet and encrypts it with the session key.
 */
using McfSdkLib.Extensions;
using McfSdkLib.Logging;
using McfSdkLib.Models.Enums;
using McfSdkLib.Session.Encryptions;
using McfSdkLib.Stream;
using System.Text;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet.Streaming;

internal class ClientInfoResponsePacket : StreamingPacket
{
    internal override RtpCommandType Type => RtpCommandType.ClientInfoResponse;
    internal SupportedFeatures Features { get; set; }

    // STREAM_MODE (number) „StreamingModeSupport“
    private const string StreamModeKey = "STREAM_MODE";
    /// <summary>
    /// This default applies only to packets built locally, because FromBytes overwrites it with the
    /// received value.
    /// </summary>
    internal StreamingModeSupport StreamMode { get; set; } = StreamCompatibility.StreamModeSupport;

    internal static ClientInfoResponsePacket FromBytes(byte[] data)
    {
        ClientInfoResponsePacket packet = null;
        // When parsing fails, the method returns null rather than a partial packet.
        if(JsonPacket.TryParse(data, out var json))
        {
            packet = new ClientInfoResponsePacket
            {
                Features = SupportedFeatures.FromJson(json)
            };
            // STREAM_MODE (number) „StreamingModeSupport“
            packet.StreamMode = (StreamingModeSupport)json.GetNumber(StreamModeKey);
            Logger.LogDebug($"ClientInfoResponsePacket => {packet}");
        }
        return packet;
    }

    internal override byte[] ToBytes(byte[] sessionKey, byte[] nonce, EncryptionType encryptionType)
    {
        // Enums are written as integers, so both ends must agree on their numeric values.
        JsonObject json = new()
        {
            [TypeKey] = (int)Type,
            [SupportedFeatures.Key] = Features.ToJson(),
            // STREAM_MODE (number) „StreamingModeSupport“
            [StreamModeKey] = (int)StreamMode,
        };
        Logger.LogDebug($"ClientInfoResponsePacket => {this}");
        return JsonPacket.ToBytes(json, sessionKey, nonce, encryptionType);
    }

    /// <summary>
    /// Only the features are shown, so the debug logs omit the stream mode.
    /// </summary>
    public override string ToString()
    {
        StringBuilder sb = new();
        sb.Append($"FEATURES: {Features}");
        return sb.ToString();
    }
}
