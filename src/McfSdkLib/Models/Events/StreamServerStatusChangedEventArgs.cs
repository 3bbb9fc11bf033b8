/*
 * Payload for a stream server status change on one Device: the previous and new StreamServerStatus
 * plus the ErrorCode tied to the change. All four values come from the public constructor and
 * cannot be reset.
 */
using McfSdkLib.Models.Enums;
using McfSdkLib.Session;
using System;

namespace McfSdkLib.Models.Events
{
    public class StreamServerStatusChangedEventArgs : EventArgs
    {
        public StreamServerStatus OldStatus { get; private set; }
        public StreamServerStatus NewStatus { get; private set; }
        public ErrorCode ErrorCode { get; private set; }
        public Device Device { get; private set; }
        public StreamServerStatusChangedEventArgs(StreamServerStatus oldStatus, StreamServerStatus newStatus, ErrorCode errorCode, Device device)
        {
            OldStatus = oldStatus;
            NewStatus = newStatus;
            ErrorCode = errorCode;
            Device = device;
        }
    }
}
