/*
 * Wraps one TCP connection of a session. It configures the TcpClient, authenticates it, writes
 * protobuf length-delimited ContinuityPacket frames and reads them back. Sends run on tasks and
 * share one lock, so frames written by SendMessage and SendCommand do not interleave on the
 * stream. Receiving runs as two loops that StartProcessing starts together: a long-running reader
 * parses frames into a BufferBlock, and an async consumer drains it and raises DataReceived, where
 * a null packet signals a read failure. Authentication must complete before encrypted sends,
 * because it sets the nonce and encryption type that every encrypting call uses, and subclasses
 * choose the socket options and the task factory.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using McfSdkLib.Logging;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using McfSdkLib.Session.Configuration;
using McfSdkLib.Session.Connections.Authentication;
using McfSdkLib.Session.Connections.Authentication.Packet;
using McfSdkLib.Session.Connections.Helpers;
using McfSdkLib.Session.Encryptions;
using McfSdkLib.Session.Helpers;
using McfSdkLib.Session.IO;
using McfSdkLib.Session.Packet;
using McfSdkLib.Session.Packet.PeerList;
using McfSdkLib.Session.Packet.Streaming;
using McfSdkLib.Support;
using McfSdkLib.Threading;
using Google.Protobuf;

namespace McfSdkLib.Session.Connections.Sockets
{
    internal abstract class ConnectionSocket
    {
        /// <summary>
        /// Raised with each packet read from the socket, or with null when the stream could not be
        /// opened, a frame could not be parsed, or the reader failed.
        /// </summary>
        internal delegate void DataReceivedEventHandler(ConnectionSocket connectionSocket, ContinuityPacket continuityPacket);

        internal DataReceivedEventHandler DataReceived;

        /// <summary>
        /// Guards every write to the network stream so the frames of concurrent sends stay whole;
        /// the send-completion callback also runs under it.
        /// </summary>
        private object lockObj = new object();

        // Bufferblock designed for asynchronous message handling by client (ReceivePacketAsync in this class)
        // Asynchronous by design means that this bufferblock always receives all packets successfully, however the handling by client may not be immediately -> there might be a delay
        private BufferBlock<ContinuityPacket> bufferOfPackets = new BufferBlock<ContinuityPacket>();

        /// <summary>
        /// Non-null only while the receive loops run; StartProcessing uses it as its
        /// already-running check, and StopProcessing cancels and clears it.
        /// </summary>
        private CancellationTokenSource tokenSource;

        /// <summary>
        /// Used for both the keep-alive idle time and the probe interval in SetKeepAlive.
        /// </summary>
        private const int KeepAliveInternal = 15;   // in seconds
        /// <summary>
        /// Byte count applied to both the send and receive buffers in SetWindowSize.
        /// </summary>
        private const int WindowSize = 66816;
        /// <summary>
        /// IV for session-key encryption: a fresh one is created when this side connects, or the
        /// peer's NonceB is taken when it accepts.
        /// </summary>
        internal byte[] nonce;
        /// <summary>
        /// Replaced by the type negotiated in authentication, and passed to every encrypting call.
        /// </summary>
        internal EncryptionType encryptionType;

        internal abstract TrafficType GetTrafficType();

        protected abstract TaskFactory GetTaskFactory();

        /// <summary>
        /// Implementations must assign Socket from the argument, because SetSocket and the receive
        /// loop read Socket afterwards.
        /// </summary>
        internal abstract void SetSocketProperties(TcpClient socket);

        public TcpClient Socket { get; protected set; }
        internal bool IsKeepAliveEnabled { get; set; }
        internal SessionContext SessionContext { get; }

        internal ConnectionSocket(SessionContext sessionContext)
        {
            SessionContext = sessionContext;
        }

        /// <summary>
        /// Swaps in a new TcpClient. The old receive loops are stopped and the old socket's QoS
        /// entry dropped before Socket is replaced. Then the loops restart on the new stream, and
        /// the new socket is registered for QoS as TCP with this class's traffic type.
        /// </summary>
        internal void SetSocket(TcpClient tcpClient)
        {
            StopProcessing();
            SessionContext.QoSManager.UnmanageSocket(Socket?.Client);
            SetSocketProperties(tcpClient);
            StartProcessing();
            SessionContext.QoSManager.ManageSocket(MessageType.TCP, GetTrafficType(), Socket.Client);
        }

        /// <summary>
        /// Races the connect against a delay of timeout milliseconds; the result is true only if
        /// the delay has not finished and the socket reports connected. Exceptions other than
        /// NullReferenceException, such as a connect failure, reach the caller.
        /// </summary>
        internal async Task<bool> ConnectAsync(IPEndPoint endPoint, int timeout)
        {
            Task connectTask;
            Task timeoutTask;

            try
            {
                // A null Socket throws here and is reported as false.
                connectTask = Socket.ConnectAsync(endPoint.Address.ToString(), endPoint.Port);
                timeoutTask = Task.Delay(timeout);
            }
            catch (NullReferenceException)
            {
                Logger.LogError("Failed to connect: socket is null.");
                return false;
            }

            bool success = false;
            try
            {
                // The outer await yields whichever task finished first, and the inner await
                // rethrows that task's exception.
                await await Task.WhenAny(timeoutTask, connectTask);

                // Evaluated after the await, so a connect that finished just as the delay also
                // ended still counts as a timeout.
                success = !timeoutTask.IsCompleted && Socket.Connected;

                if (timeoutTask.IsCompleted)
                {
                    Logger.LogError($"Connection timeout after {ConnectionConfiguration.ConnectionTimeoutInMilliseconds} milliseconds!");
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.LogInfo(ex.Message + " - App tried to send a message while connecting. No action required.");
            }
            return success;
        }

        /// <summary>
        /// Returns at once with the message id as a Message, or with the stream error code cast to
        /// Message. The packet is built and written later on the subclass's task factory, and
        /// messageSentCallback reports the outcome, with SessionSocketError when the write task
        /// faulted. Encrypted messages go as PacketType.Message and use the nonce and encryption
        /// type from authentication; the others go unencrypted as RawMessage.
        /// </summary>
        internal Message SendMessage(byte[] message, Action<MessageSentEventArgs> messageSentCallback, byte[] sessionKey, int messageId, EncryptOption encryptOption)
        {
            // The stream is taken now, on the caller's thread, so a missing socket is reported
            // synchronously.
            ErrorCode errorCode = TryGetNetworkStream(out NetworkStream stream);
            if (errorCode.Failed())
            {
                return (Message)errorCode;
            }

            Action sendMessageAction = () =>
            {
                ContinuityPacket continuityPacket;
                if (encryptOption == EncryptOption.EncryptEnabled)
                {
                    byte[] encryptedMessage = Cryptography.SessionKeyEncrypt(message, sessionKey, nonce, encryptionType);
                    continuityPacket = new ContinuityPacket { Id = messageId, Type = (int)PacketType.Message, Payload = ByteString.CopyFrom(encryptedMessage) };
                }
                else
                {
                    continuityPacket = new ContinuityPacket { Id = messageId, Type = (int)PacketType.RawMessage, Payload = ByteString.CopyFrom(message) };
                }

                continuityPacket.WriteDelimitedTo(stream);
            };

            GetTaskFactory().StartNew(() =>
            {
                lock(lockObj)
                {
                    sendMessageAction();
                }
            })
            .ContinueWith(task =>
            {
                // The callback runs under the same lock, so it cannot overlap a write in progress.
                lock(lockObj)
                { 
                    ErrorCode error = ErrorCode.Success;
                    if (task.IsFaulted)
                    {
                        error = ErrorCode.SessionSocketError;
                        Logger.LogException(task.Exception?.InnerException);
                    }
                    messageSentCallback(new MessageSentEventArgs(messageId, true, error, task.Exception?.InnerException.ToString()));
                }
            });

            return (Message)messageId;
        }

        /// <summary>
        /// The peer-list senders serialize their packet with the session key, nonce and encryption
        /// type, and use the sequence number as the frame id.
        /// </summary>
        internal bool SendUpdatePeerListCommand(UpdateRequestPacket updateRequestPacket, byte[] sessionKey, int updatePeerListSequence)
        {
            byte[] packetBytes = updateRequestPacket.ToBytes(sessionKey, nonce, encryptionType);
            return SendCommand(PacketType.CommandPeerListUpdateRequest, packetBytes, updatePeerListSequence);
        }

        internal bool SendUpdatePeerListResponseCommand(UpdateResponsePacket updateResponsePacket, byte[] sessionKey, int updatePeerListSequence)
        {
            byte[] packetBytes = updateResponsePacket.ToBytes(sessionKey, nonce, encryptionType);
            return SendCommand(PacketType.CommandPeerListUpdateResponse, packetBytes, updatePeerListSequence);
        }

        internal bool SendGetPeerListResponseCommand(GetResponsePacket getResponsePacket, byte[] sessionKey, int getPeerListSequence)
        {
            byte[] packetBytes = getResponsePacket.ToBytes(sessionKey, nonce, encryptionType);
            return SendCommand(PacketType.CommandPeerListGetResponse, packetBytes, getPeerListSequence);
        }

        /// <summary>
        /// Streaming frames always carry id 0.
        /// </summary>
        internal bool SendStreamingCommand(StreamingPacket streamingPacket, byte[] sessionKey)
        {
            Logger.LogWarn($"Send RTP Command; Type: {streamingPacket.Type}");
            byte[] packetBytes = streamingPacket.ToBytes(sessionKey, nonce, encryptionType);
            return SendCommand(PacketType.Streaming, packetBytes, 0);
        }

        /// <summary>
        /// Writes one delimited frame on the thread pool under the write lock. True only means a
        /// stream was available: the write runs after this method returns, and its outcome is not
        /// seen here.
        /// </summary>
        private bool SendCommand(PacketType packetType, byte[] payload, int id)
        {
            Logger.LogInfo($"Command: {id} - {packetType}");

            if (TryGetNetworkStream(out NetworkStream stream).Failed())
            {
                return false;
            }

            Task.Run(() =>
            {
                lock (lockObj)
                {
                    new ContinuityPacket { Id = id, Type = (int)packetType, Payload = ByteString.CopyFrom(payload) }.WriteDelimitedTo(stream);
                }
            });
            return true;
        }

        /// <summary>
        /// Creates a fresh IV for this connection and sends it with the auth data (data type, UDP
        /// port, traffic type, current encryption type and topology). On success the encryption
        /// type switches to the one in the result; otherwise the new nonce stays and the encryption
        /// type is unchanged.
        /// </summary>
        internal async Task<AuthenticationResult> AuthenticateSocketAsync(byte[] sessionKey, int udpServerPort, DataType dataType, NetworkTopology topology)
        {
            nonce = CryptographyHelper.CreateIvBytes();
            var authData = new AuthenticationData((int)dataType, udpServerPort, (int)GetTrafficType(), (int)encryptionType, (int)topology);

            AuthenticationResult result = await AuthenticationHelper.AuthenticateConnectSocketAsync(Socket, sessionKey, nonce, authData);
            if (result.ErrorCode.Succeeded())
            {
                encryptionType = result.EncryptionType;
            }
            return result;
        }

        internal bool IsConnected()
        {
            return Socket != null && Socket.Connected;
        }

        internal bool IsDisconnected()
        {
            return Socket == null || !Socket.Connected;
        }

        /// <summary>
        /// Blocks the calling thread until the async authentication finishes; an exception inside
        /// it surfaces wrapped in an AggregateException.
        /// </summary>
        internal AuthenticationResult AuthenticateSocket(byte[] sessionKey, int udpServerPort, DataType dataType, NetworkTopology topology)
        {
            return AuthenticateSocketAsync(sessionKey, udpServerPort, dataType, topology).Result;
        }

        /// <summary>
        /// Accepting side: on success the nonce becomes the result's NonceB and its encryption type
        /// is adopted; on failure both keep their previous values.
        /// </summary>
        internal async Task<AuthenticationResult> AuthenticateAcceptSocketAsync(byte[] sessionKey, int udpServerPort)
        {
            AuthenticationResult result = await AuthenticationHelper.AuthenticateAcceptSocket(Socket, sessionKey, udpServerPort);

            if (result.ErrorCode.Succeeded())
            {
                nonce = result.NonceB;
                encryptionType = result.EncryptionType;
            }
            return result;
        }

        /// <summary>
        /// Blocks like AuthenticateSocket, with exceptions wrapped in an AggregateException.
        /// </summary>
        internal AuthenticationResult AuthenticateAcceptSocket(byte[] sessionKey, int udpServerPort)
        {
            return AuthenticateAcceptSocketAsync(sessionKey, udpServerPort).Result;
        }

        protected void SetNoDelay()
        {
            if (Socket == null)
                return;

            Socket.NoDelay = true;
        }

        /// <summary>
        /// Applies TCP keep-alive through IOControl using the bytes from TcpKeepAlive.
        /// IsKeepAliveEnabled must be set before SetSocketProperties runs, because it is read here.
        /// </summary>
        protected void SetKeepAlive()
        {
            if(Socket?.Client == null)
                return;

            var keepAlive = new TcpKeepAlive
            {
                IsOn = IsKeepAliveEnabled,
                KeepAliveTime = TimeSpan.FromSeconds(KeepAliveInternal),
                KeepAliveInterval = TimeSpan.FromSeconds(KeepAliveInternal)
            };

            Socket.Client.IOControl(IOControlCode.KeepAliveValues, keepAlive.ToBytes(), null);
        }

        protected void SetMaxThroughput()
        {
            if (Socket?.Client == null)
                return;

            Socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, 8);     // enum: IpTypeOfService.Throughput      
        }

        protected void SetWindowSize()
        {
            if (Socket == null)
                return;

            Socket.ReceiveBufferSize = Socket.SendBufferSize = WindowSize;
        }
                
        /// <summary>
        /// Does nothing while a token source exists. A new buffer is created on each start because
        /// StopProcessing completes the old one, which then accepts no more posts. The token goes
        /// to Task.Run, and to StartNew as the state object that DoProcess unboxes.
        /// </summary>
        internal void StartProcessing()
        {
            if (tokenSource != null)
                return;

            tokenSource = new CancellationTokenSource();
            bufferOfPackets = new BufferBlock<ContinuityPacket>();
            _ = Task.Run(async () => await ReceivePacketAsync(), tokenSource.Token);

            _ = Task.Factory.StartNew(DoProcess, tokenSource.Token, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Completing the buffer lets ReceivePacketAsync deliver what is already queued and then
        /// exit, while cancelling stops the reader at its next check. Clearing the source lets
        /// StartProcessing run again. Called from the reader itself on errors, as well as from
        /// SetSocket and Close.
        /// </summary>
        internal void StopProcessing()
        {
            bufferOfPackets?.Complete();
            tokenSource?.Cancel();
            tokenSource = null;
        }

        private void InvokeDataReceived(ContinuityPacket packet)
        {
            DataReceived?.Invoke(this, packet);
        }

        private void InvokeDataReceivedWithError()
        {
            InvokeDataReceived(null);
        }

        /// <summary>
        /// Runs on a long-running task and parses frames until RunDoProcess returns false, then
        /// disposes the stream. If no stream can be opened, it raises DataReceived with null and
        /// stops.
        /// </summary>
        internal void DoProcess(object obj)
        {
            var cancelToken = (CancellationToken)obj;

            using (NetworkStream stream = ConnectionHelper.GetNetworkStream(Socket))
            {
                if (stream == null)
                {
                    Logger.LogError("Stream is not opened.");
                    InvokeDataReceivedWithError();
                    StopProcessing();
                    return;
                }

				while (RunDoProcess(stream, cancelToken))
                {}
            }
        }

		/// <summary>
		/// Returns false after cancellation or an unparsable frame, which ends the loop. For any
		/// other exception it raises the error, stops processing and still returns true;
		/// StopProcessing has cancelled this token, so the next pass throws at
		/// ThrowIfCancellationRequested and returns false.
		/// </summary>
		private bool RunDoProcess(NetworkStream stream, CancellationToken cancelToken)
        {
			try
			{
				Logger.LogInfo("Listening for message ...");

				cancelToken.ThrowIfCancellationRequested();

				// The ports are gathered only for the parse-failure log message.
				Socket socket = Socket?.Client;
				string localPort = $"Local port = {((IPEndPoint)socket?.LocalEndPoint)?.Port}";
				string remotePort = $"Remote port = {((IPEndPoint)socket?.RemoteEndPoint)?.Port}";
				string socketString = socket == null ? string.Empty : $"{localPort}; {remotePort}.";

				var packet = ConnectionHelper.TryParseContinuityPacket(stream);
				if (packet == null)
				{
					Logger.LogError($"{GetTrafficType()} packet was not parsed properly. {socketString}");
					InvokeDataReceivedWithError();
					StopProcessing();
					return false;
				}

				// Hands the packet to ReceivePacketAsync, so DataReceived handlers run off this
				// reader thread and a slow handler does not stall parsing.
				bufferOfPackets.Post(packet);
			}
			catch (OperationCanceledException)
			{
				Logger.LogInfo("Start Processing canceled.");
				StopProcessing();
				return false;
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
				InvokeDataReceivedWithError();
				StopProcessing();
            }

			return true;
        }

        /// <summary>
        /// Stops the loops before closing so the reader ends. Socket is null afterwards, so later
        /// sends get SessionIllegalStateError.
        /// </summary>
        internal void Close()
        {
            StopProcessing();
			Socket?.Close();
			Socket?.Dispose();
			Socket = null;
        }

        /// <summary>
        /// Raises DataReceived for each packet in arrival order, and returns once the buffer is
        /// completed and empty.
        /// </summary>
        private async Task ReceivePacketAsync()
        {
            BufferBlock<ContinuityPacket> buffer = bufferOfPackets; // a restart gives the next loop its own buffer
            while (await buffer.OutputAvailableAsync())
            {
                InvokeDataReceived(await buffer.ReceiveAsync());
            }
        }

        /// <summary>
        /// Gives SessionIllegalStateError when there is no socket, when GetStream throws an
        /// invalid-state or disposed error, or when no stream comes back; otherwise gives Success
        /// with the stream set.
        /// </summary>
        private ErrorCode TryGetNetworkStream(out NetworkStream stream)
        {
            stream = null;
            if (Socket == null)
            {
                Logger.LogError(ErrorCode.SessionIllegalStateError.ToLongString());
                return ErrorCode.SessionIllegalStateError;
            }
            try
            {
                stream = Socket.GetStream();
            }
            catch (Exception e) when (e is InvalidOperationException || e is ObjectDisposedException)
            {
                //this exception shouldn't happen now, since we test if Socket==null, but just in case.
                Logger.LogException(e);
                return ErrorCode.SessionIllegalStateError;
            }
            if (stream == null)
            {
                return ErrorCode.SessionIllegalStateError;
            }
            return ErrorCode.Success;
        }
    }
}
