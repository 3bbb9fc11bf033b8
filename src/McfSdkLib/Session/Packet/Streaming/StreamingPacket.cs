using McfSdkLib.Extensions;
using McfSdkLib.Session.Encryptions;
using System.Text.Json.Nodes;

namespace McfSdkLib.Session.Packet.Streaming;

/// <summary>
/// A streaming command: a JSON object whose TYPE is its RtpCommandType, sent as PacketType.Streaming.
/// </summary>
internal abstract class StreamingPacket
{
    protected const string TypeKey = "TYPE";

    internal abstract RtpCommandType Type { get; }

    internal static RtpCommandType GetCommandType(byte[] payload)
        => JsonPacket.TryParse(payload, out var json) ? (RtpCommandType)(int)json.GetNumber(TypeKey) : 0;

    internal virtual byte[] ToBytes(byte[] sessionKey, byte[] nonce, EncryptionType encryptionType)
        => JsonPacket.ToBytes(ToJson(), sessionKey, nonce, encryptionType);

    protected virtual JsonObject ToJson()
        => new JsonObject { [TypeKey] = (int)Type };
}
