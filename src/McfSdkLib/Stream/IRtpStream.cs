using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Events;
using McfSdkLib.Session.Packet.Streaming;
using McfSdkLib.Stream.Frames;
using System;

namespace McfSdkLib.Stream
{
    /// <summary>
    /// The RTP stream client of a connection (IConnection.RtpStream): set up by the peer's stream info,
    /// then Connect, Play, Pause and Stop, or Decline the offer.
    /// </summary>
    public interface IRtpStream : IDisposable
    {
        event EventHandler<RtpStateChangedEventArgs> RtpStatusChanged;
        event EventHandler<IDecodedVideoFrame> VideoFrameReceived;
        event EventHandler<IDecodedAudioFrame> AudioFrameReceived;

        RtpPacketLossStrategy PacketLossStrategy { get; set; }

        ErrorCode SetVideoOutputResolution(int width, int height);
        ErrorCode Connect(bool enableSaveReceivedVideoToFile = false, string path = "");
        ErrorCode Play(bool videoTrack = true, bool audioTrack = true);
        ErrorCode Pause(bool videoTrack = true, bool audioTrack = true);
        ErrorCode Stop();
        ErrorCode Decline(EnableOptionType enableOption, int errorCode);
    }
}
