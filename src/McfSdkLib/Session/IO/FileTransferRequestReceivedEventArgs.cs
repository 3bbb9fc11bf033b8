/*
 * Hands a received file transfer request to the application and routes its accept or reject answer
 * back through a callback supplied when the object was built. The answer stores the destination
 * stream on this object before the callback runs, so the callback can read it.
 */
using System;
using System.IO;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Session.IO
{
    public class FileTransferRequestReceivedEventArgs
    {
        public string SenderDeviceId { get; internal set; }
        public int FileId { get; internal set; }
        public byte[] FileInfo { get; internal set; }
        private readonly Action<bool, FileTransferRequestReceivedEventArgs> ResponseCallback;

        internal int PeerFileId { get; set; }

        internal long FileSize { get; set; }

        internal System.IO.Stream FileStream { get; set; }

        internal FileTransferRequestReceivedEventArgs(Action<bool, FileTransferRequestReceivedEventArgs> responseCallback)
        {
            ResponseCallback = responseCallback;
        }

        public int ResponseFileTransferRequest(bool confirm, System.IO.Stream outputStream)
        {
            // Accepting needs a stream to write into; rejecting may pass null, which then becomes
            // the stored stream.
            if (confirm && outputStream == null)
            {
                return (int)ErrorCode.SessionIllegalArgumentError;
            }

            FileStream = outputStream;

            // The callback gets this instance so it can read the stream just stored along with the
            // internal file fields.
            ResponseCallback(confirm, this);

            return (int)ErrorCode.Success;
        }
    }
}
