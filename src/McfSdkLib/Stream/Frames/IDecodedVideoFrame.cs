using System;

namespace McfSdkLib.Stream.Frames
{
    /// <summary>
    /// A decoded video frame at the output resolution; its data is valid while the event that hands it out runs.
    /// </summary>
    public interface IDecodedVideoFrame
    {
        DateTime TimeReceived { get; }

        byte[] GetByteArray();

        void WriteDataTo(IntPtr buffer);
    }
}
