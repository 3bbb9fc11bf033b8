/*
 * Wraps a native pointer and a byte length for a decoded video frame, recording the arrival time
 * as local time at construction. Both accessors copy exactly length bytes out of that memory and
 * nothing here frees it, so the pointer must stay valid until they are called.
 */
using System.Runtime.InteropServices;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace McfSdkLib.Stream.Frames
{
    internal class DecodedVideoFrame : IDecodedVideoFrame
    {
        public DateTime TimeReceived { get; private set; }

        private IntPtr dataPointer;

        private int length;

        public DecodedVideoFrame(IntPtr dataPointer, int length)
        {
            this.dataPointer = dataPointer;
            this.length = length;
            this.TimeReceived = DateTime.Now;
        }

        public byte[] GetByteArray()
        {
            var bytes = new byte[length];
            Marshal.Copy(dataPointer, bytes, 0, length);
            return bytes;
        }

        public unsafe void WriteDataTo(IntPtr buffer)
        {
            Buffer.MemoryCopy((void*)dataPointer, (void*)buffer, length, length);
        }
    }
}
