using System;

namespace McfSdkLib.Support
{
    /// <summary>
    /// TCP keep-alive settings in the 12-byte SIO_KEEPALIVE_VALS (tcp_keepalive) layout that
    /// Socket.IOControl(IOControlCode.KeepAliveValues, ...) takes: on/off, time and interval in ms,
    /// each a little-endian uint.
    /// </summary>
    internal class TcpKeepAlive
    {
        internal const int Size = 12;

        internal bool IsOn { get; set; }

        /// <summary>Idle time before the first keep-alive probe</summary>
        internal TimeSpan KeepAliveTime { get; set; }

        /// <summary>Time between probes that get no answer</summary>
        internal TimeSpan KeepAliveInterval { get; set; }

        internal byte[] ToBytes()
        {
            byte[] bytes = new byte[Size];
            Write(bytes, 0, IsOn ? 1u : 0u);
            Write(bytes, 4, ToMilliseconds(KeepAliveTime));
            Write(bytes, 8, ToMilliseconds(KeepAliveInterval));
            return bytes;
        }

        private static uint ToMilliseconds(TimeSpan time)
        {
            return (uint)Math.Max(0, Math.Min(uint.MaxValue, time.TotalMilliseconds));
        }

        private static void Write(byte[] bytes, int offset, uint value)
        {
            for (int i = 0; i < 4; i++)
            {
                bytes[offset + i] = (byte)(value >> (8 * i));
            }
        }
    }
}
