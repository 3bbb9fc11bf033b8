/*
 * Receives one incoming file over a TCP connection. It first sends an encrypted accept or deny
 * confirmation packet. If the transfer was accepted, two concurrent tasks are joined through a
 * ring buffer of protobuf packets: one parses length-delimited packets from the network stream
 * into the buffer, and the other decrypts each payload, writes it to the request's file stream and
 * reports progress. A per-transfer flag in a shared dictionary lets the writer tell the receiver
 * it has finished, and its keys let cancellation reach every transfer still in its data phase. On
 * every path the file stream is disposed, the connection closed and a final state reported.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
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
    /// <summary>
    /// Class that handles receiving the files.
    /// </summary>
    internal class FileReceiver
    {
        /// <summary>
        /// Connections in use by this receiver. A client is closed in CloseFileStream only if it is
        /// still in this list, so removal decides who closes it.
        /// </summary>
        internal List<TcpClient> ActiveClients { get; } = new List<TcpClient>();

        /// <summary>
        /// Keyed by transfer id. The value is false while the writer runs and true once its loop
        /// exits. An entry exists only while GetFileTransferDataAsync runs, so the keys are the
        /// transfers currently in their data phase.
        /// </summary>
        private ConcurrentDictionary<int, bool> decryptionAndWriterRunnerEnded;
        private FileTransferProgressManager fileTransferProgressManager;

        public FileReceiver(FileTransferProgressManager fileTransferProgressManager)
        {
            this.fileTransferProgressManager = fileTransferProgressManager;
            this.decryptionAndWriterRunnerEnded = new ConcurrentDictionary<int, bool>();
        }

        /// <summary>
        /// Cancel all receiving file transfers.
        /// </summary>
        internal void CancelReceivingFiles()
        {
            // Locks the shared progress manager instance, so this loop is serialized with any
            // other code that locks the same object.
            lock (fileTransferProgressManager)
            {
                Logger.LogDebug($"Cancel receiving {this.decryptionAndWriterRunnerEnded.Keys.Count} files.");
                // ConcurrentDictionary.Keys returns a snapshot, so transfers added or removed
                // during the loop do not break the enumeration.
                foreach (int transferId in this.decryptionAndWriterRunnerEnded.Keys)
                {
                    Logger.LogDebug($"Cancel receiving id = {transferId}");
                    this.fileTransferProgressManager.SetAsCanceled(transferId);
                }
            }
        }

        /// <summary>
        /// Receives the incoming file from the server.
        /// </summary>
        /// <param name="tcpClient">TCP client.</param>
        /// <param name="accept">Flag that tells whether file transfer should be accepted or not.</param>
        /// <param name="requestInfo">The request information.</param>
        /// <param name="cancellationToken">Cancellation token, used to cancel the file transfer.</param>
        /// <returns>Returns the result of the file transfer.</returns>
        internal async Task ReceiveFileAsync(TcpClient tcpClient, bool accept, byte[] sessionKey, byte[] nonce, EncryptionType encryptionType, FileTransferRequestReceivedEventArgs requestInfo, CancellationToken cancellationToken)
        {
            if (tcpClient == null)
            {
                //there is nothing to do here if the TCP connection is not alive
                return;
            }
            if (accept)
            {
                // Only an accepted transfer needs a destination stream. A denied one carries on so
                // the deny response can still be sent.
                if (requestInfo?.FileStream == null)
                {
                    //drop this transfer if there is no stream to write the file to
                    return;
                }
            }

            // Stays false unless the data phase succeeds. The finally block reads it to decide
            // whether to report Success.
            bool transferComplete = false;
            FileStream fileStream = requestInfo.FileStream as FileStream;

            try
            {
                // Keep track of the connection to be able to cancel it.
                ActiveClients.Add(tcpClient);

                // Set the timeout.
                tcpClient.ReceiveTimeout = tcpClient.SendTimeout = FileTransferConfiguration.TIMEOUT;
                // Disposing the network stream ends this block only; the TcpClient itself is
                // closed in CloseFileStream.
                using (NetworkStream networkStream = tcpClient.GetStream())
                {
                    // A cancellation thrown here or below lands in the OperationCanceledException
                    // handler, which reports Canceled.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Sent in both cases and tagged with the peer's id for the file, while local
                    // progress tracking uses FileId.
                    SendFileTransferResponse(requestInfo.PeerFileId, accept, sessionKey, nonce, encryptionType, networkStream);

                    cancellationToken.ThrowIfCancellationRequested();
                    if (accept)
                    { //accept the file transfer
                        // Blocks until both runner tasks have been handled by the progress
                        // manager's RunTransfer.
                        ErrorCode received = await GetFileTransferDataAsync(requestInfo.FileId, requestInfo.FileSize,
                            fileStream, sessionKey, nonce, encryptionType, networkStream, cancellationToken);
                        transferComplete = received.Succeeded();
                        if (!transferComplete)
                        {
                            Logger.LogInfo($"File transfer [{requestInfo.FileId}] ended before the whole file: {received}");
                            fileTransferProgressManager.OnFileProgressChanged(new FileProgressChangedEventArgs(
                                id: requestInfo.FileId, state: FileTransferState.Canceled));
                        }
                    }
                    else
                    {
                        Logger.LogInfo($"File transfer [{requestInfo.FileId}] not accepted.");
                        fileTransferProgressManager.OnFileProgressChanged(new FileProgressChangedEventArgs(
                            id: requestInfo.FileId, state: FileTransferState.Canceled));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Logger.LogInfo($"File transfer [{requestInfo.FileId}] canceled.");
                fileTransferProgressManager.OnFileProgressChanged(new FileProgressChangedEventArgs(
                            id: requestInfo.FileId, state: FileTransferState.Canceled));
            }
            catch (IOException ex)
            {
                // Socket errors inside the IOException decide whether the transfer is reported as
                // Canceled or Failed.
                HandleIoException(requestInfo, ex);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                this.fileTransferProgressManager.OnFileProgressChanged(new FileProgressChangedEventArgs(
                    id: requestInfo.FileId, state: FileTransferState.Failed));
            }
            finally
            {
                Logger.LogInfo($"Close file stream Id = {requestInfo.FileId}");
                // Runs after every outcome, including a denied transfer, so the request's stream
                // and the connection are always released here.
                CloseFileStream(tcpClient, requestInfo, transferComplete);
            }
        }

        /// <summary>
        /// Releases the request's stream and the connection, then reports Success only for a
        /// completed transfer. Success comes after the stream has been disposed, so a FileStream
        /// has flushed its data by the time it is reported.
        /// </summary>
        private void CloseFileStream(TcpClient tcpClient, FileTransferRequestReceivedEventArgs requestInfo, bool transferComplete)
        {
            if (requestInfo.FileStream != null)
            {
                requestInfo.FileStream.Dispose();
            }

            // Remove returns true only for the first caller, so the client is closed at most once
            // through this method.
            if (ActiveClients.Remove(tcpClient))
            {
                // The underlying socket is closed and disposed before the TcpClient wrapper.
                tcpClient.Client?.Close();
                tcpClient.Client?.Dispose();
                tcpClient.Close();
                tcpClient.Dispose();
            }

            if (transferComplete)
            {
                fileTransferProgressManager.OnFileProgressChanged(new FileProgressChangedEventArgs(
                    id: requestInfo.FileId, state: FileTransferState.Success, progress: 100));
            }
        }

        /// <summary>
        /// Maps an I/O failure to a final state. ConnectionReset counts as a peer cancellation.
        /// TimedOut comes from the ReceiveTimeout and SendTimeout set before the stream is opened.
        /// Any other error, or one without a socket cause, is logged in full and reported as
        /// Failed.
        /// </summary>
        internal void HandleIoException(FileTransferRequestReceivedEventArgs requestInfo, IOException ex)
        {
            if (ex.InnerException is SocketException socketException)
            {
                switch (socketException.SocketErrorCode)
                {
                    case SocketError.ConnectionReset:
                        Logger.LogInfo($"File transfer [{requestInfo.FileId}] canceled by peer.");
                        this.fileTransferProgressManager.OnFileProgressChanged(new FileProgressChangedEventArgs(
                            id: requestInfo.FileId, state: FileTransferState.Canceled));
                        break;
                    case SocketError.TimedOut:
                        Logger.LogInfo($"Timeout reached when trying to send file with Id {requestInfo.FileId}");
                        this.fileTransferProgressManager.OnFileProgressChanged(new FileProgressChangedEventArgs(
                            id: requestInfo.FileId, state: FileTransferState.Failed));
                        break;
                    default:
                        Logger.LogException(ex);
                        this.fileTransferProgressManager.OnFileProgressChanged(new FileProgressChangedEventArgs(
                            id: requestInfo.FileId, state: FileTransferState.Failed));
                        break;
                }
            }
            else
            {
                Logger.LogException(ex);
                this.fileTransferProgressManager.OnFileProgressChanged(new FileProgressChangedEventArgs(
                    id: requestInfo.FileId, state: FileTransferState.Failed));
            }
        }

        /// <summary>
        /// Converts the confirm or deny constant to bytes with BitConverter, which uses the
        /// platform byte order. The bytes are encrypted with the session key and nonce and wrapped
        /// in a FileConfirm packet. The packet is written length-delimited, meaning a varint size
        /// is followed by the message, so the peer can read it with ParseDelimitedFrom.
        /// </summary>
        private void SendFileTransferResponse(int id, bool accept, byte[] sessionKey, byte[] nonce, EncryptionType encryptionType, NetworkStream networkStream)
        {
            byte[] responseArray = BitConverter.GetBytes(accept ? FileTransferConfiguration.CONFIRM_ACCEPT : FileTransferConfiguration.CONFIRM_DENY);
            Logger.LogInfo($"File transfer response: Accept? {accept}, ID {id}");

            byte[] encryptedResponseData = Cryptography.SessionKeyEncrypt(responseArray, sessionKey, nonce, encryptionType);
            ContinuityPacket responsePacket = new ContinuityPacket()
            {
                Id = id,
                Type = ContinuityPacketType.PacketTypeFileConfirm,
                Payload = ByteString.CopyFrom(encryptedResponseData)
            };
            responsePacket.WriteDelimitedTo(networkStream);
        }

        /// <summary>
        /// Validates the crypto parameters, then registers the transfer with the progress manager
        /// and in the flag dictionary before starting the two runners. The flag entry is removed
        /// only after RunTransfer returns, so CancelReceivingFiles can reach this id for the whole
        /// data phase.
        /// </summary>
        private async Task<ErrorCode> GetFileTransferDataAsync(int id, long fileSize, FileStream fileStream, byte[] sessionKey, byte[] nonce, EncryptionType encryptionType, NetworkStream networkStream, CancellationToken cancellationToken)
        {
            Logger.LogWarn($"Receiving file | ID: {id} | FileSize: {fileSize}");

            if (!Cryptography.IsValid(sessionKey, encryptionType))
            {
                Logger.LogError($"Invalid cryptography parameters");
                return ErrorCode.SessionIllegalArgumentError;
            }

            RingBuffer<ContinuityPacket> packetRingBuffer = new RingBuffer<ContinuityPacket>(FileTransferConfiguration.PACKET_RINGBUFFER_SIZE);
            this.fileTransferProgressManager.SetupNewTransfer(id);
            // If the id is already registered, TryAdd leaves the existing flag unchanged.
            this.decryptionAndWriterRunnerEnded.TryAdd(id, false);

            Task<ErrorCode>[] transferTasks = new Task<ErrorCode>[2];
            transferTasks[0] = StartDecryptionAndWriterRunner(id, packetRingBuffer, fileSize, fileStream, sessionKey, nonce, encryptionType, cancellationToken);
            transferTasks[1] = StartDataReceiverRunner(packetRingBuffer, id, networkStream, cancellationToken);
            ErrorCode errorCode = await fileTransferProgressManager.RunTransfer(id, transferTasks, fileSize, cancellationToken);

            this.decryptionAndWriterRunnerEnded.TryRemove(id, out bool _);

            return errorCode;
        }

        /// <summary>
        /// The writer side. The lambda captures chunkSize and position, where position is the
        /// number of decrypted bytes written before the current chunk.
        /// </summary>
        internal Task<ErrorCode> StartDecryptionAndWriterRunner(int id, RingBuffer<ContinuityPacket> packetRingBuffer, long fileSize, FileStream fileStream, byte[] sessionKey, byte[] nonce, EncryptionType encryptionType, CancellationToken cancellationToken)
        {
            int chunkSize = 0;
            long position = 0;
            ICryptography cryptography = Cryptography.CreateCryptography(encryptionType, nonce);

            return Task.Factory.StartNew(() =>
            {
                Logger.LogInfo($"{id}: Decription and writer runner started");
                position = 0L;
                //consume packages
                for (; position < fileSize; position += chunkSize)
                {
                    byte[] data = null;

                    // A null slot is treated as a ring-buffer timeout.
                    ref ContinuityPacket packet = ref packetRingBuffer.AcquireReadBuffer(FileTransferConfiguration.RINGBUFFER_TIMEOUT);
                    if (packet == null)
                    {
                        Logger.LogInfo($"Ring Buffer timeout");
                        // On a timeout with cancellation requested, data stays null, and the code
                        // below releases the slot and leaves the loop.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            Logger.LogInfo($"Operation canceled");
                        }
                        else
                        {
                            // Without cancellation the timeout is retried. A zero chunk leaves
                            // position unchanged, and continue skips the release because nothing
                            // was acquired.
                            chunkSize = 0;
                            //check if transfer ended
                            continue;
                        }
                    }
                    else
                    {
                        // ByteString's == compares contents, so an end-of-stream marker from the
                        // receiver leaves data null and stops the loop.
                        if (packet.Payload == FileTransferConfiguration.PACKET_EOS)
                        {
                            Logger.LogInfo($"End-of-stream received");
                        }
                        else
                        {
                            // The payload is copied out before the slot is released, because the
                            // receiver may overwrite the slot afterwards.
                            data = packet.Payload.ToByteArray();
                        }
                    }
                    packetRingBuffer.ReleaseReadBuffer();
                    if (data == null)
                    {
                        break;
                    }
                    // A null result from decryption ends the loop, and the transfer is then
                    // reported as incomplete.
                    byte[] decryptedData = cryptography.Decrypt(data, sessionKey);

                    if (decryptedData == null)
                    {
                        Logger.LogInfo($"Decrypted data is null - aborting");
                        break;
                    }

                    chunkSize = decryptedData.Length;
                    fileStream.Write(decryptedData, 0, chunkSize);

                    //update progress
                    fileTransferProgressManager.UpdateProgress(id, (double)position / (double)fileSize * 100, FileTransferState.Receiving);

                    if (cancellationToken.IsCancellationRequested)
                    {
                        Logger.LogInfo($"Operation canceled");
                        break;
                    }
                }
                // Changes only false to true. It tells the receiver to stop, and stops it from
                // sending an end-of-stream marker.
                this.decryptionAndWriterRunnerEnded.TryUpdate(id, true, false);

                Logger.LogInfo($"{id}: Decription and writer runner ended");
                // Success only when the written bytes reach fileSize. Any early exit, such as
                // end-of-stream, decryption failure or cancellation, returns the canceled error
                // code.
                return position < fileSize ? ErrorCode.SessionSendFileCanceledError : ErrorCode.Success; // the stream ended early
            });
        }

        /// <summary>
        /// The reader side. It loops until the stream ends, a parse or I/O error occurs,
        /// cancellation is requested or the writer reports it has finished. Each parsed packet is
        /// placed in a ring-buffer slot for the writer.
        /// </summary>
        internal Task<ErrorCode> StartDataReceiverRunner(RingBuffer<ContinuityPacket> packetRingBuffer, int id, NetworkStream networkStream, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() =>
            {
                Logger.LogInfo("Data receiver runner started");
                ErrorCode errorCode = ErrorCode.Success;
                bool end = false;
                // Using "DataAvailable" to see if there is data on the stream is unreliable.
                // In case the end of the file is reached (the server closed the file stream)
                // and no data has been read. It's basically a catch all and avoid sending all received packets to protobuf.
                while (!end && !cancellationToken.IsCancellationRequested)
                {
                    bool decriptionAndWriterEndedFlag;
                    // A missing id leaves the flag false, so the loop continues.
                    this.decryptionAndWriterRunnerEnded.TryGetValue(id, out decriptionAndWriterEndedFlag);
                    if (decriptionAndWriterEndedFlag)
                    {
                        break;
                    }
                    // A null slot means no free slot was available in time, and the loop retries
                    // after checking the writer flag again.
                    ref ContinuityPacket packet = ref packetRingBuffer.AcquireWriteBuffer(FileTransferConfiguration.RINGBUFFER_TIMEOUT);
                    if (packet != null)
                    {
                        try
                        {
                            // Get the block of packet -always ready to receive packets (protobuf)
                            packet = ContinuityPacket.Parser.ParseDelimitedFrom(networkStream);
                        }
                        catch (InvalidProtocolBufferException protobufException)
                        {
                            // A parse failure with no data pending is taken as the peer closing
                            // the stream, which is a normal end. With data still pending it is an
                            // error.
                            if (networkStream.DataAvailable)
                            {
                                Logger.LogException(protobufException);
                                errorCode = ErrorCode.SessionExecutionError;
                            }
                            else
                            {
                                Logger.LogInfo($"Stream ended");
                            }
                            end = true;
                        }
                        catch (IOException ioEx)
                        {
                            // Interrupted socket errors are reported as Canceled, and all other
                            // I/O errors as Failed. Both return an execution error.
                            if (ioEx.InnerException is SocketException socketException && socketException.SocketErrorCode == SocketError.Interrupted)
                            {
                                Logger.LogWarn($"File transfer failed by interrupted connection");
                                this.fileTransferProgressManager.SetAsCanceled(id);
                            }
                            else
                            {
                                Logger.LogException(ioEx);
                                this.fileTransferProgressManager.SetAsFailed(id);
                            }
                            errorCode = ErrorCode.SessionExecutionError;
                            end = true;
                        }
                        catch (Exception general)
                        {
                            Logger.LogException(general);
                            errorCode = ErrorCode.SessionExecutionError;
                            end = true;
                            this.fileTransferProgressManager.SetAsFailed(id);
                        }

                        // The slot is released after every acquire, including when parsing failed.
                        packetRingBuffer.ReleaseWriteBuffer();


                        if (cancellationToken.IsCancellationRequested)
                        {
                            Logger.LogInfo($"Operation canceled");
                            end = true;
                        }
                    }
                }
                bool writerEnded;
                this.decryptionAndWriterRunnerEnded.TryGetValue(id, out writerEnded);
                // If the writer is still waiting, it gets an end-of-stream marker so it stops now
                // instead of retrying ring-buffer timeouts.
                if (!writerEnded)
                {
                    //send EOS if writer is still waiting
                    ref ContinuityPacket packet = ref packetRingBuffer.AcquireWriteBuffer(FileTransferConfiguration.RINGBUFFER_TIMEOUT);
                    if (packet != null)
                    {
                        // Sets the payload on the packet already in the slot rather than
                        // allocating a new one. The marker is sent only if a slot became free
                        // within the timeout.
                        packet.Payload = FileTransferConfiguration.PACKET_EOS;
                        packetRingBuffer.ReleaseWriteBuffer();
                    }
                }
                Logger.LogInfo($"{id}: Data receiver runner ended");
                return errorCode;
            });
        }
    }
}
