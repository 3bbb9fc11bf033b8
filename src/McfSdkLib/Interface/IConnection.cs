/*
 * One established connection to a peer device, with its RTP stream, message and file transfer
 * calls, and events for sent and received messages, transfer requests and progress.
 */
using McfSdkLib.Session.IO;
using McfSdkLib.Stream;
using System;
using System.IO;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Interface
{
    public interface IConnection
    {
        Device Device { get; }
        IRtpStream RtpStream { get; }

        event EventHandler<MessageSentEventArgs> MessageSent;
        event EventHandler<MessageReceivedEventArgs> MessageReceived;
        event EventHandler<FileTransferRequestReceivedEventArgs> FileTransferRequestReceived;
        event EventHandler<FileProgressChangedEventArgs> FileProgressChanged;

        Message SendMessage(MessageType messageType, byte[] message, TrafficType tcpTrafficType, EncryptOption encryptOption = EncryptOption.EncryptEnabled);

        /// <summary>
        /// Stream is fully qualified because, inside McfSdkLib, the bare name resolves to the
        /// McfSdkLib.Stream namespace.
        /// </summary>
        Message SendFile(byte[] fileInfo, System.IO.Stream fileStream);
    }
}
