/*
 * Sends and receives user payloads for one connection. Files travel over a fresh authenticated TCP
 * socket to the peer, and short messages go over UDP as encrypted protobuf packets. Each transfer
 * gets an id from a counter shared by all instances, plus a cancellation source stored in
 * MessageCancellationTokens under that id; Cancel looks the id up there and completion paths
 * remove it. Work runs on thread-pool tasks, so send methods return the id at once and report the
 * outcome later through a callback. Incoming file requests go to OnFileTransferRequestReceived and
 * proceed only once its handler calls back with a decision.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Session.Connections.Authentication;
using McfSdkLib.Session.Connections.Authentication.Packet;
using McfSdkLib.Session.Connections.Sockets;
using McfSdkLib.Session.Encryptions;
using McfSdkLib.Session.Helpers;
using McfSdkLib.Session.IO;
using McfSdkLib.Session.IO.FileTransfer;
using McfSdkLib.Session.Packet;

namespace McfSdkLib.Session.Connections
{
    internal class MessageManager
    {
        private SessionContext Context;
        /// <summary>
        /// Holds no value of its own; getting or setting it reads or writes the progress callback
        /// of the file manager.
        /// </summary>
        public Action<FileProgressChangedEventArgs> OnFileProgressChanged {
            get => _fileManager.fileTransferProgressManager.OnFileProgressChanged;
            set => _fileManager.fileTransferProgressManager.OnFileProgressChanged = value;
        }

        internal readonly FileTransferManager _fileManager;
        private ConnectionContext ConnectionContext;
        internal ConnectionLogger Logger => ConnectionContext.Logger;

        public Action<MessageManager, FileTransferRequestReceivedEventArgs> OnFileTransferRequestReceived { get; set; }
            = (e, i) => { };
        public Action<MessageReceivedEventArgs> OnMessageReceived { get; set; } = (e) => { };

        /// <summary>
        /// One shared registry for file transfers and UDP messages alike. Cancel can only find ids
        /// that are still present here.
        /// </summary>
        internal readonly ConcurrentDictionary<int, CancellationTokenSource> MessageCancellationTokens =
            new ConcurrentDictionary<int, CancellationTokenSource>();
        
        public MessageManager(ConnectionContext connectionContext, SessionContext sessionContext)
        {
            Context = sessionContext;
            ConnectionContext = connectionContext;
            _fileManager = new FileTransferManager();
        }

        /// <summary>
        /// Static, so ids are unique across all MessageManager instances; the first id handed out
        /// is 1.
        /// </summary>
        private static int messageCounter;

        internal int NextMessageId()
        {
            return Interlocked.Increment(ref messageCounter);
        }

        internal void CloseFileManager() {
            _fileManager.Close();
        }

        internal Message SendFile(byte[] fileInfo, System.IO.Stream fileStream,
                                  Action<MessageSentEventArgs> messageSentCallback,
                                  LowDelayConnectionSocket LowDelay)
        {
            // Without a low-delay socket there is no peer address to connect to, so the error code
            // is returned cast to Message instead of an id.
            if (LowDelay?.Socket?.Client == null) {
                return (Message)ErrorCode.SessionIllegalStateError;
            }

            var fileId = this.NextMessageId();

            var tokenSource = new CancellationTokenSource();
            // Registered before the task starts, so Cancel(fileId) can stop the transfer from the
            // moment the id is returned.
            MessageCancellationTokens[fileId] = tokenSource;

            // Wraps the caller's callback so that every completion path (success, authentication
            // failure or fault) unregisters and disposes the token before reporting.
            Action<MessageSentEventArgs> sendFileCompleteCallback = e => {
                tokenSource.Dispose();
                MessageCancellationTokens.TryRemove(fileId, out _);
                messageSentCallback(e);
            };
            
            var endpoint = LowDelay.Socket.Client.RemoteEndPoint as IPEndPoint;
            // Keeps the peer's IP from the low-delay socket but uses the port from
            // ConnectionContext.EndPoint.
            endpoint = new IPEndPoint(endpoint.Address, ConnectionContext.EndPoint.Port);
            Task.Run(async () =>
            {
                using var tcpClient = new TcpClient();
                tcpClient.Connect(endpoint);

                // A new IV is made for each transfer and passed both to authentication and to the
                // file sender.
                var nonceB = CryptographyHelper.CreateIvBytes();
                EncryptionType encryptionType = EncryptionType.CTRDiffIV;

                Logger.LogInfo($"FileId: {fileId} Send file authentication.");
                var deviceInfo = new AuthenticationData(23, Context.UDPServerPort, (int)TrafficType.MaxThroughput, (int)encryptionType, (int)Context.ConnectedTopology);
                var authResult = await AuthenticationHelper.AuthenticateConnectSocketAsync(
                    tcpClient, ConnectionContext.SessionKey, nonceB, deviceInfo);

                if (authResult.ErrorCode.Failed()) {
                    var msg = $"FileId: {fileId} Authentication error when trying to send file";
                    Logger.LogError(msg);
                    var error = ErrorCode.SessionAuthenticationError;
                    sendFileCompleteCallback(new MessageSentEventArgs(fileId, false, error, msg));
                    return;
                }

                // The type returned by authentication replaces the requested CTRDiffIV.
                encryptionType = authResult.EncryptionType;

                await _fileManager.SendFileAsync(fileId, fileInfo, fileStream, tcpClient,
                    ConnectionContext.SessionKey, nonceB, encryptionType, sendFileCompleteCallback,
                    tokenSource.Token);
            }).ContinueWith(task =>
            {
                // Runs only if the task faulted, for example when Connect throws; the exception is
                // logged and reported as a socket error.
                Logger.LogException(task.Exception?.InnerException);
                sendFileCompleteCallback(new MessageSentEventArgs(fileId, false, ErrorCode.SessionSocketError, task.Exception?.InnerException.ToString()));
            }, TaskContinuationOptions.OnlyOnFaulted);

            // Returned before the transfer finishes; the outcome arrives only through
            // messageSentCallback.
            return (Message)fileId;
        }

        internal void RunReceiveFile(TcpClient tcpClient, bool fileAccepted,
            FileTransferRequestReceivedEventArgs requestInfo, byte[] nonce, EncryptionType encryptionType)
        {
            // Offloads reception so that the decision callback in OnFileRequestPacketReceived
            // returns without waiting for the transfer.
            Task.Run(() =>
            {
                Logger.LogInfo($"Running file reception on managed thread Id: {Thread.CurrentThread.ManagedThreadId}");
                ReceiveFile(tcpClient, fileAccepted, requestInfo, nonce, encryptionType);
            });
        }

        internal void OnFileRequestPacketReceived(int id, byte[] fileInfo, TcpClient tcpClient, byte[] rcvNonce, EncryptionType encryptionType)
        {
            Logger.LogInfo($"File transfer request received.");

            // A local id, distinct from the peer's id, which is kept as PeerFileId. Token
            // registration and local cancellation both use this FileId.
            var messageId = NextMessageId();

            // The handler runs on the thread pool. Nothing is received until it invokes the
            // supplied callback, which starts RunReceiveFile with this socket, nonce and
            // encryption type.
            Task.Run(() =>
            {
                OnFileTransferRequestReceived(this,
                    new FileTransferRequestReceivedEventArgs( (accepted, stream) =>
                    {
                        RunReceiveFile(tcpClient, accepted, stream, rcvNonce, encryptionType);
                    })
                    {
                        // fileInfo starts with an 8-byte size in network byte order, followed by
                        // the payload passed on as FileInfo. On a little-endian host, bytes 00 00
                        // 00 00 00 00 04 00 give a FileSize of 1024.
                        SenderDeviceId = ConnectionContext.DeviceId,
                        FileId = messageId,
                        PeerFileId = id,
                        FileInfo = fileInfo.Skip(8).ToArray(),
                        FileSize = IPAddress.NetworkToHostOrder(BitConverter.ToInt64(fileInfo, 0))
                    });
            });
        }

        internal void ReceiveFile(TcpClient tcpClient, bool fileAccepted,
            FileTransferRequestReceivedEventArgs requestInfo, byte[] nonce, EncryptionType encryptionType)
        {
            var tokenSource = new CancellationTokenSource();
            // Keyed by the local FileId so that Cancel with that id reaches this transfer.
            MessageCancellationTokens[requestInfo.FileId] = tokenSource;

            _fileManager.ReceiveFileAsync(tcpClient, fileAccepted,
                    ConnectionContext.SessionKey, nonce, encryptionType, requestInfo, tokenSource.Token)
                .ContinueWith((task) =>
                {
                    // Runs whatever the task's outcome, so the token is unregistered and disposed
                    // after success, failure or cancellation.
                    MessageCancellationTokens.TryRemove(requestInfo.FileId, out _);
                    tokenSource.Dispose();
                });
        }

        internal Message SendMessageUDP(LowDelayConnectionSocket lowDelay, UdpClient udpClient, byte[] message,
                                         Action<MessageSentEventArgs> messageSentCallback)
        {
            var messageId = NextMessageId();

            var tokenSource = new CancellationTokenSource();
            MessageCancellationTokens[messageId] = tokenSource;

            // Encrypts with the session key and the nonce and encryption type held by the
            // low-delay socket.
            var encryptedMsg = Cryptography.SessionKeyEncrypt(message, ConnectionContext.SessionKey,
                lowDelay.nonce, lowDelay.encryptionType);

            var contPacket = new ContinuityPacket
            {
                Id = messageId,
                Type = (int)PacketType.Message,
                Payload = ByteString.CopyFrom(encryptedMsg)
            };

            var data = contPacket.ToByteArray();

            // The token stops the send only if it is cancelled before the task starts; a send
            // already running is not interrupted. The continuation always calls
            // messageSentCallback.
            Task.Run(() => udpClient.Send(data, data.Length), tokenSource.Token).ContinueWith((task) =>
            {
                var error = ErrorCode.Success;

                // A cancelled task was already unregistered and disposed by Cancel, so its cleanup
                // is skipped here.
                if (!task.IsCanceled)
                {
                    tokenSource.Dispose();
                    MessageCancellationTokens.TryRemove(messageId, out _);
                }

                if (task.IsFaulted)
                {
                    tokenSource.Dispose();
                    MessageCancellationTokens.TryRemove(messageId, out _);                    
                    // Any send failure is reported as a datagram-size error.
                    error = ErrorCode.SessionDatagramSizeLimitExceededError;
                    Logger.LogException(task.Exception?.InnerException);
                }

                // The exception text is null when the send did not fault.
                messageSentCallback(new MessageSentEventArgs(messageId, true, error, task.Exception?.InnerException.ToString()));
            });
            // Returned immediately; the callback reports the outcome.
            return (Message)messageId;
        }

        /// <summary>
        /// Works for any id in MessageCancellationTokens, whether file or UDP. An id that has
        /// already completed or been cancelled gives not-found.
        /// </summary>
        internal ErrorCode Cancel(int id)
        {
            if (!MessageCancellationTokens.TryGetValue(id, out var tokenSource))
                return ErrorCode.SessionNotFoundError;

            // Signals first so the running work sees the cancellation, then disposes and
            // unregisters, so a second Cancel returns not-found.
            tokenSource.Cancel();
            tokenSource.Dispose();
            MessageCancellationTokens.TryRemove(id, out _);

            Logger.LogWarn($"Message with id = {id} was canceled.");
            return ErrorCode.Success;
        }
    }
}
