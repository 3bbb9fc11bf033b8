/*
 * A read-only view of one decoded audio frame: its receive time, timestamp, decoded bytes and
 * their format.
 */
using System;

namespace McfSdkLib.Stream.Frames
{
    public interface IDecodedAudioFrame
    {
        DateTime TimeReceived { get; }

        DateTime Timestamp { get; }

        ArraySegment<byte> DecodedBytes { get; }

        AudioFrameFormat Format { get; }
    }
}
