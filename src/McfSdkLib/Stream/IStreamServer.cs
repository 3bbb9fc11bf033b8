using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Events;
using System;

namespace McfSdkLib.Stream
{
    /// <summary>
    /// The stream server: Open it, RequestJoin a connected device (which gets the stream info), Close it.
    /// </summary>
    public interface IStreamServer
    {
        event EventHandler<StreamServerStatusChangedEventArgs> StatusChanged;
        event EventHandler<RequestRejectedEventArgs> RequestRejected;

        ErrorCode Open(bool streamVideo = true, bool streamAudio = true);
        ErrorCode RequestJoin(Device device);
        ErrorCode Close();
    }
}
