namespace McfSdkLib.Session.Packet.Streaming;

/// <summary>
/// The TYPE of a streaming command; 0 is no command (a packet without TYPE).
/// </summary>
internal enum RtpCommandType
{
    StreamInfo = 1,
    Decline,
    ServerStatus,
    ServerInfoRequest,
    ServerInfoResponse,
    ClientInfoRequest,
    ClientInfoResponse,
    MultiStreamInfo,
    UrlStreamInfo,
}

public enum EnableOptionType
{
    Audio = 1,
    Video = 2,
    Both = 3,
}

internal enum StreamingModeSupport
{
    Single,
    Multi,
}
