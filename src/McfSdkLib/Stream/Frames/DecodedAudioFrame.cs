/*
 * Immutable decoded audio frame that keeps the sample bytes as a segment over an existing array,
 * along with their format, source timestamp and arrival time, all fixed at construction.
 */
using System;

namespace McfSdkLib.Stream.Frames
{
    internal class DecodedAudioFrame : IDecodedAudioFrame
    {
        public DateTime TimeReceived { get; }

        public DateTime Timestamp { get; }

        public ArraySegment<byte> DecodedBytes { get; }

        public AudioFrameFormat Format { get; }

        public DecodedAudioFrame(DateTime timestamp, ArraySegment<byte> decodedData, AudioFrameFormat format, DateTime timeReceived)
        {
            Timestamp = timestamp;
            DecodedBytes = decodedData;
            Format = format;
            TimeReceived = timeReceived;
        }
    }
}
