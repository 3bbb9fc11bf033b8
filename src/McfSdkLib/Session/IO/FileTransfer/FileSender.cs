/*
 * Sends one file over an already connected TCP socket in three phases: an encrypted file-info
 * request, a blocking wait for the peer's encrypted confirm, and a streamed data phase. In the
 * data phase a reader task reads chunks of up to 512 KiB, encrypts them and fills slots of a
 * 100-packet ring buffer, while a sender task drains the ring buffer onto the socket and reports
 * progress. The two tasks coordinate through the ring buffer, an empty end-of-stream payload and a
 * per-id flag the sender sets when it stops. Each outcome maps to an ErrorCode that the caller's
 * handler receives once, after the stream and socket are released.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using McfSdkLib.Logging;
using McfSdkLib.Models.Enums;
using McfSdkLib.Session.Encryptions;
using McfSdkLib.Session.Packet;
using McfSdkLib.Support;

namespace McfSdkLib.Session.IO.FileTransfer
{
    internal class FileSender
    {
        private FileTransferProgressManager fileTransferProgressManager;
        /// <summary>
        /// Per transfer id, true once the sender task has stopped; the reader polls it to stop
        /// producing and to skip writing the end-of-stream packet.
        /// </summary>
        private ConcurrentDictionary<int, bool> dataSenderRunnerEnded;

        /// <summary>
        /// Sockets of transfers in progress; FileTransferManager.Close closes all of them, and
        /// CloseFileStream closes a client only if it can still remove it from this list.
        /// </summary>
        internal List<TcpClient> ActiveClients { get; } = new List<TcpClient>();

        public FileSender(FileTransferProgressManager fileTransferProgressManager)
        {
            this.fileTransferProgressManager = fileTransferProgressManager;
            dataSenderRunnerEnded = new ConcurrentDictionary<int, bool>();
        }

        internal async Task SendFileAsync(
            int fileId, byte[] fileInfo, System.IO.Stream stream, TcpClient tcpClient, byte[] sessionKey,
            byte[] nonceB, EncryptionType encryptionType, Action<MessageSentEventArgs> messageSentHandler,
            CancellationToken cancellationToken)
        {
            // Stays SessionExecutionError unless the data phase returns something else, so a
            // denied request or an unexpected exception reaches the handler as an execution error.
            ErrorCode error = ErrorCode.SessionExecutionError;
            string errorMessage = null;

            // The stream must be a FileStream; any other type leaves this null, the Length access
            // below throws, and the transfer ends in the general catch as Failed.
            FileStream fileStream = stream as FileStream;
            try
            {
                // Both timeouts are 120000 ms and apply to the blocking request write and response
                // read as well as to the data writes.
                tcpClient.ReceiveTimeout = tcpClient.SendTimeout = FileTransferConfiguration.TIMEOUT;
                // Registering before any I/O lets FileTransferManager.Close shut this socket from
                // another thread, which surfaces here as an IOException.
                ActiveClients.Add(tcpClient);
                using (NetworkStream networkStream = tcpClient.GetStream())
                {
                    // REQUESTING
                    fileTransferProgressManager.OnFileProgressChanged.Invoke(new FileProgressChangedEventArgs(
                        fileId, FileTransferState.Requesting
                    ));
                    // The request must precede the blocking response read; the size sent is the
                    // full file length.
                    SendFileTransferRequest(
                        fileId, fileInfo, sessionKey, nonceB, encryptionType, (ulong)fileStream.Length, networkStream
                    );
                    cancellationToken.ThrowIfCancellationRequested();
                    // Only a matching, decryptable FileConfirm whose value is CONFIRM_ACCEPT
                    // starts the data phase; anything else, including an empty response, is
                    // reported as Denied.
                    if (GetFileTransferResponse(fileId, sessionKey, nonceB, encryptionType, networkStream))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        error = await SendFileTransferDataAsync(
                            fileId, fileStream, sessionKey, nonceB, encryptionType, networkStream, cancellationToken
                        );
                    }
                    else
                    {
                        fileTransferProgressManager.OnFileProgressChanged.Invoke(new FileProgressChangedEventArgs(
                            fileId, FileTransferState.Denied
                        ));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation can come from the checks above or from FileTransferProgress.Run
                // rethrowing after the tasks finish.
                errorMessage = string.Format("File transfer [{0}] canceled.", fileId);
                Logger.LogWarn(errorMessage);
                error = ErrorCode.SessionSendFileCanceledError;
                fileTransferProgressManager.OnFileProgressChanged.Invoke(new FileProgressChangedEventArgs(
                    fileId, FileTransferState.Canceled
                ));
            }
            catch (IOException ex)
            {
                // Socket resets and aborts become SessionSendFileCanceledError; other I/O errors
                // keep the current error.
                error = HandleIoException(fileId, error, ex);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                errorMessage = ex.ToString();
                fileTransferProgressManager.OnFileProgressChanged.Invoke(new FileProgressChangedEventArgs(
                    fileId, FileTransferState.Failed
                ));
            }
            finally
            {
                Logger.LogInfo(string.Format("Close file stream Id = {0}", fileId));
                // Runs on every path, so the stream is always disposed and the handler always gets
                // exactly one result.
                CloseFileStream(fileId, stream, tcpClient, error);
                messageSentHandler.Invoke(new MessageSentEventArgs(
                    fileId, false, error, errorMessage
                ));
            }
        }

        /// <summary>
        /// Releases the file and socket, then emits the final Success at 100 percent only when the
        /// data phase succeeded; failure states were already reported by whoever detected them.
        /// </summary>
        private void CloseFileStream(int fileId, System.IO.Stream stream, TcpClient tcpClient, ErrorCode error)
        {
            stream.Dispose();
            // Remove returns false when FileTransferManager.Close already closed and cleared the
            // client, so the socket is not closed twice here.
            if (ActiveClients.Remove(tcpClient))
            {
                tcpClient.Close();
                tcpClient.Dispose();
            }

            if (error == ErrorCode.Success)
            {
                fileTransferProgressManager.OnFileProgressChanged.Invoke(new FileProgressChangedEventArgs(
                    fileId, FileTransferState.Success, 100
                ));
            }
        }

        /// <summary>
        /// Maps an IOException to a progress state and returns the error to use. Only
        /// ConnectionReset and ConnectionAborted change the error, to SessionSendFileCanceledError
        /// with state Canceled; timeouts, other socket errors and non-socket errors report Failed
        /// and return the incoming error unchanged.
        /// </summary>
        internal ErrorCode HandleIoException(int fileId, ErrorCode error, IOException ex)
        {
            if (ex.InnerException is SocketException innerSocketException)
            {
                switch (innerSocketException.SocketErrorCode)
                {
                    case SocketError.ConnectionReset:
                    case SocketError.ConnectionAborted:
                        Logger.LogInfo(string.Format("File transfer [{0}] canceled by peer.", fileId));
                        error = ErrorCode.SessionSendFileCanceledError;
                        fileTransferProgressManager.OnFileProgressChanged.Invoke(new FileProgressChangedEventArgs(
                            fileId, FileTransferState.Canceled
                        ));
                        break;
                    case SocketError.TimedOut:
                        Logger.LogInfo(string.Format("Timeout reached when trying to send file with Id {0}", fileId));
                        fileTransferProgressManager.OnFileProgressChanged.Invoke(new FileProgressChangedEventArgs(
                            fileId, FileTransferState.Failed
                        ));
                        break;
                    default:
                        Logger.LogException(ex);
                        fileTransferProgressManager.OnFileProgressChanged.Invoke(new FileProgressChangedEventArgs(
                            fileId, FileTransferState.Failed
                        ));
                        break;
                }
            }
            else
            {
                Logger.LogException(ex);
                fileTransferProgressManager.OnFileProgressChanged.Invoke(new FileProgressChangedEventArgs(
                    fileId, FileTransferState.Failed
                ));
            }

            return error;
        }

        /// <summary>
        /// The plaintext is the 8-byte file size followed by the caller's file info, encrypted with
        /// the session key and nonce and written as one length-delimited protobuf packet.
        /// </summary>
        private void SendFileTransferRequest(
            int id, byte[] fileInfo, byte[] sessionKey, byte[] nonce, EncryptionType encryptionType,
            ulong fileSize, NetworkStream networkStream)
        {
            // Reversing before GetBytes makes the size big-endian on a little-endian host, e.g. a
            // size of 1 becomes bytes 00 00 00 00 00 00 00 01.
            byte[] encryptedData = Cryptography.SessionKeyEncrypt(
                    BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(fileSize))
                        .Concat(fileInfo).ToArray(), sessionKey, nonce, encryptionType
                );
            ContinuityPacket msg = new ContinuityPacket
            {
                Id = id,
                Type = ContinuityPacketType.PacketTypeFileInfo,
                Payload = ByteString.CopyFrom(encryptedData),
            };
            msg.WriteDelimitedTo(networkStream);
        }

        /// <summary>
        /// Reads exactly one length-delimited packet and accepts only if the id matches, the type
        /// is FileConfirm, the payload decrypts, and its first four bytes read as an int equal
        /// CONFIRM_ACCEPT (0).
        /// </summary>
        private bool GetFileTransferResponse(
            int id, byte[] sessionKey, byte[] nonce, EncryptionType encryptionType, NetworkStream networkStream)
        {
            ContinuityPacket responsePacket =
                ContinuityPacket.Parser.ParseDelimitedFrom(networkStream);
            if (responsePacket == null)
                return false;

            if (id != responsePacket.Id)
            {
                Logger.LogInfo(string.Format("Expected file id {0}, received {1}", id, responsePacket.Id));
                return false;
            }

            if (responsePacket.Type != ContinuityPacketType.PacketTypeFileConfirm)
            {
                Logger.LogError("Wrong packet type received");
                return false;
            }

            byte[] encryptedData =
                Cryptography.SessionKeyDecrypt(
                    responsePacket.Payload.ToByteArray(), sessionKey, nonce, encryptionType
                );
            if (encryptedData == null)
            {
                Logger.LogError("Could not decrypt");
                return false;
            }

            // BitConverter reads in host byte order, so a payload starting 00 00 00 00 means
            // accept and anything else, such as CONFIRM_DENY, means deny.
            return BitConverter.ToInt32(encryptedData, 0) == FileTransferConfiguration.CONFIRM_ACCEPT;
        }

        /// <summary>
        /// Runs the producer and consumer tasks for one transfer and returns the first non-success
        /// result, with the sender's result taking precedence.
        /// </summary>
        private async Task<ErrorCode> SendFileTransferDataAsync(
            int id, FileStream fileStream, byte[] sessionKey, byte[] nonce, EncryptionType encryptionType,
            NetworkStream networkStream, CancellationToken cancellationToken)
        {
            Logger.LogWarn(string.Format("Sending file | ID: {0} | File size: {1} B", id, fileStream.Length));

            RingBuffer<ContinuityPacket> packetRingBuffer =
                new RingBuffer<ContinuityPacket>(FileTransferConfiguration.PACKET_RINGBUFFER_SIZE);

            // Must run before the tasks start, because the sender's UpdateProgress and the failure
            // paths look up this id in the progress manager.
            fileTransferProgressManager.SetupNewTransfer(id);
            // Starts false; the sender flips it to true when it stops, which tells the reader to
            // stop.
            dataSenderRunnerEnded.TryAdd(id, false);
            // Array order matters: FileTransferProgress.Run treats index 0 as the sender's result
            // when deciding whether to rethrow cancellation and when picking the error to return.
            var tasks = new Task<ErrorCode>[]
            {
                // StartDataSenderRunner has own try-catch because the socket is on this thread
                StartDataSenderRunner(
                    id, packetRingBuffer, networkStream, fileStream.Length, cancellationToken
                ),
                StartReaderAndEncryptionRunner(
                    packetRingBuffer, id, fileStream, sessionKey, nonce, encryptionType, cancellationToken
                )
            };

            ErrorCode error = await fileTransferProgressManager.RunTransfer(
                id, tasks, fileStream.Length, cancellationToken
            );
            // Removing the flag lets the same id be used again for a later transfer.
            dataSenderRunnerEnded.TryRemove(id, out _);

            return error;
        }
        /// <summary>
        /// Producer: reads the file sequentially, encrypts each chunk with a single ICryptography
        /// instance built from the nonce, and publishes it as a FileData packet. It ends after the
        /// last byte, on encryption failure, on cancellation or when the sender has stopped, then
        /// writes the end-of-stream marker unless the sender is already gone.
        /// </summary>
        private Task<ErrorCode> StartReaderAndEncryptionRunner(
            RingBuffer<ContinuityPacket> packetRingBuffer,
            int id, FileStream fileStream, byte[] sessionKey, byte[] nonce, EncryptionType encryptionType,
            CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() =>
            {
                Logger.LogInfo(string.Format("{0}: Data reader and encryption runner started", id));

                long maxByteCount = fileStream.Length;
                byte[] fileStreamBuffer = new byte[FileTransferConfiguration.MAX_BUFFER_SIZE];
                int bytesRead = 0;

                ICryptography encryption = Cryptography.CreateCryptography(encryptionType, nonce);
                bool senderEnded = false;
                ErrorCode error = ErrorCode.Success;

                for (long totalBytesRead = 0; totalBytesRead < maxByteCount;)
                {
                    // A missing id reads as false, so the reader keeps going until the sender
                    // explicitly marks itself ended.
                    dataSenderRunnerEnded.TryGetValue(id, out var isDataSenderRunnerEnded);
                    if (isDataSenderRunnerEnded)
                    {
                        break;
                    }

                    // For a 1,200,000-byte file the reads are 524288, 524288 and then 151424
                    // bytes.
                    int bytesToRead = (int)Math.Min(FileTransferConfiguration.MAX_BUFFER_SIZE, maxByteCount - totalBytesRead);
                    bytesRead = fileStream.Read(fileStreamBuffer, 0, bytesToRead);

                    // Only the first bytesRead bytes of the reused buffer are encrypted.
                    byte[] encryptedData = encryption.Encrypt(fileStreamBuffer, bytesRead, sessionKey);
                    if (encryptedData == null)
                    {
                        // the sender still gets the end-of-stream below
                        error = ErrorCode.SessionAuthenticationError;
                        fileTransferProgressManager.SetAsFailed(id);
                        break;
                    }

                    // A ref to the slot lets the packet be filled in place before it is released
                    // to the reader side; a null slot means no space became free within 1000 ms.
                    ref ContinuityPacket newPacket =
                        ref packetRingBuffer.AcquireWriteBuffer(FileTransferConfiguration.RINGBUFFER_TIMEOUT);

                    if (newPacket != null)
                    {
                        newPacket.Id = id;
                        newPacket.Type = ContinuityPacketType.PacketTypeFileData;
                        newPacket.Payload = ByteString.CopyFrom(encryptedData);
                        packetRingBuffer.ReleaseWriteBuffer();
                    }
                    else
                    {
                        // On timeout the file is rewound to the start of this chunk and bytesRead
                        // is zeroed, so the next pass reads and encrypts the same chunk again
                        // instead of skipping it.
                        fileStream.Seek(totalBytesRead, SeekOrigin.Begin);
                        bytesRead = 0;
                    }

                    // Checked after the chunk is published, so a chunk already in the ring buffer
                    // can still be sent before the sender notices the cancellation.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        Logger.LogInfo("Operation canceled");
                        break;
                    }

                    totalBytesRead += bytesRead;
                }

                dataSenderRunnerEnded.TryGetValue(id, out senderEnded);
                // When the sender has stopped nobody would consume the marker, and the ring buffer
                // could stay full, so it is skipped.
                if (!senderEnded)
                {
                    ref ContinuityPacket newPacket =
                        ref packetRingBuffer.AcquireWriteBuffer(FileTransferConfiguration.RINGBUFFER_TIMEOUT);

                    // If the packet is still null then something went wrong
                    if (newPacket != null)
                    {
                        // An empty payload is the end-of-stream marker the sender compares
                        // against.
                        newPacket.Payload = FileTransferConfiguration.PACKET_EOS;
                        packetRingBuffer.ReleaseWriteBuffer();
                    }
                }

                Logger.LogInfo(string.Format("{0}: Data reader and encryption runner ended", id));
                return error;
            });
        }

        /// <summary>
        /// Consumer: takes packets from the ring buffer, writes each to the socket and updates
        /// progress. It stops on the end-of-stream marker, on reaching the file size, on
        /// cancellation or on any write error, then sets the per-id ended flag.
        /// </summary>
        private Task<ErrorCode> StartDataSenderRunner(
            int id, RingBuffer<ContinuityPacket> packetRingBuffer, NetworkStream networkStream,
            long fileSize, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() =>
            {
                Logger.LogInfo(string.Format("{0}: Data sender runner started", id));

                bool eos = false;
                long totalWrite = 0;
                ErrorCode error = ErrorCode.Success;
                // A cancellation ends the loop without an end-of-stream, and the reader then sees
                // the ended flag and stops too.
                while (!eos && !cancellationToken.IsCancellationRequested)
                {
                    ref ContinuityPacket packet = ref packetRingBuffer.AcquireReadBuffer(FileTransferConfiguration.RINGBUFFER_TIMEOUT);
                    if (packet == null)
                    {
                        // Timeout, just skip to make sure the data encryption and reading thread is complete
                        Logger.LogInfo("Ring Buffer timeout");
                        // Nothing was acquired, so the loop retries without releasing a slot.
                        continue;
                    }

                    // ByteString compares contents, so any empty payload matches the marker.
                    if (packet.Payload == FileTransferConfiguration.PACKET_EOS)
                    {
                        Logger.LogInfo("End-of-stream received");
                        eos = true;
                        continue; // ignore empty packet
                    }

                    try
                    {
                        packet.WriteDelimitedTo(networkStream);
                        // Progress counts full 512 KiB chunks, not encrypted sizes: for 1,200,000
                        // bytes it goes 43.7%, 87.4%, then 1,572,864 exceeds the size, clamps to
                        // 100% and ends the loop.
                        totalWrite += FileTransferConfiguration.MAX_BUFFER_SIZE;
                        if (totalWrite > fileSize)
                        {
                            totalWrite = fileSize;
                            eos = true;
                        }
                        fileTransferProgressManager.UpdateProgress(
                            id, (((double)totalWrite / (double)fileSize) * 100.0), FileTransferState.Sending
                        );
                    }
                    catch (IOException ex)
                    {
                        // Peer resets and aborts are reported as Canceled, an interrupted socket
                        // and other I/O errors as Failed; every write error ends the loop.
                        if (ex.InnerException is SocketException socketEx &&
                        (socketEx.SocketErrorCode == SocketError.ConnectionAborted ||
                        socketEx.SocketErrorCode == SocketError.ConnectionReset))
                        {
                            Logger.LogWarn("File transfer canceled by peer.");
                            error = ErrorCode.SessionSendFileCanceledError;
                            fileTransferProgressManager.SetAsCanceled(id);
                        }
                        else if (ex.InnerException is SocketException interruptedSocketEx &&
                        (interruptedSocketEx.SocketErrorCode == SocketError.Interrupted))
                        {
                            Logger.LogWarn("File transfer failed by interrupted connection");
                            error = ErrorCode.SessionExecutionError;
                            fileTransferProgressManager.SetAsFailed(id);
                        }
                        else
                        {
                            Logger.LogException(ex);
                            error = ErrorCode.SessionExecutionError;
                            fileTransferProgressManager.SetAsFailed(id);
                        }
                        eos = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                        fileTransferProgressManager.SetAsFailed(id);
                        error = ErrorCode.SessionExecutionError;
                        eos = true;
                    }

                    // Frees the slot so the reader can reuse it for the next chunk.
                    packetRingBuffer.ReleaseReadBuffer();
                }
                networkStream.FlushAsync();

                // Sets the flag only if it is still present and false; the reader checks it before
                // each chunk and before writing the end-of-stream marker.
                dataSenderRunnerEnded.TryUpdate(id, true, false);

                Logger.LogInfo(string.Format("{0}: Data sender runner ended", id));
                return error;
            });
        }
    }
}
