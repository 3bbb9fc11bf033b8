/*
 * Describes an RTP status transition on one connection: the old and new status, an ErrorCode for
 * the change, and the enable, configure and codec options in effect. The constructor is public,
 * but every property has a private setter, so the values are fixed once created.
 */
using McfSdkLib.Interface;
using McfSdkLib.Models.Enums;
using McfSdkLib.Session.Packet.Streaming;
using System;

namespace McfSdkLib.Models.Events
{
    public class RtpStateChangedEventArgs : EventArgs
    {
        public RtpStateChangedEventArgs(IConnection connection, RtpStatus oldStatus, RtpStatus newStatus, ErrorCode errorCode, EnableOptionType enableOption, StreamingConfigureOption configureOption, CodecOption codec)
        {
            Connection = connection;
            OldStatus = oldStatus;
            NewStatus = newStatus;
            // The errorCode parameter is exposed under the name Reason.
            Reason = errorCode;
            EnableOption = enableOption;
            ConfigureOption = configureOption;
            CodecOption = codec;
        }
        public IConnection Connection { get; private set; }
        public RtpStatus OldStatus { get; private set; }
        public RtpStatus NewStatus { get; private set; }
        public ErrorCode Reason { get; private set; }
        public EnableOptionType EnableOption { get; private set; }
        public StreamingConfigureOption ConfigureOption { get; private set; }
        public CodecOption CodecOption { get; private set; }
    }
}
