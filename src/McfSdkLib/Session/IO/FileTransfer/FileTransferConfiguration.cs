/*
 * Constants shared by the transfer code: confirm codes, the socket timeout and ring-buffer
 * timeouts in ms, the ring size, the chunk size and the empty end-of-stream payload.
 */
using Google.Protobuf;

namespace McfSdkLib.Session.IO.FileTransfer
{
    internal static class FileTransferConfiguration
    {
        internal const int CONFIRM_ACCEPT = 0;
        internal const int CONFIRM_DENY = 1;

        internal const int TIMEOUT = 120000;
        internal const int PACKET_RINGBUFFER_SIZE = 100;
        internal const int RINGBUFFER_TIMEOUT = 1000; // in ms

        internal const int PROGRESS_NOTIFIER_TIMEOUT = 1000; // in ms

        internal static readonly ByteString PACKET_EOS = ByteString.Empty;
        internal const int MAX_BUFFER_SIZE = 524288; // 0.5MB
    }
}
