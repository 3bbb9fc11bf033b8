/*
 * Manages one peer device's link: a low-delay TCP socket, a max-throughput TCP socket and a UDP
 * client, with a peer state (Disconnected, Connecting, Connected, Disconnecting) whose transitions
 * raise PeerStatusChanged. On the dialing side, RequestConnect asks the core session for a
 * connection, and Connect then opens and authenticates the low-delay socket, sets up UDP, and
 * briefly waits for the peer's max-throughput socket to arrive through
 * ProcessIncomingConnectionAsync. On the accepting side, ProcessIncomingConnectionAsync routes
 * each accepted socket by the waiting flag, the guest list and the current state. Sends pick a
 * socket by traffic type and redial closed ones on demand, and packets from either socket pass
 * through OnDataReceived into PacketReceivedHandler. ForceDisconnect closes everything between the
 * Disconnecting and Disconnected transitions, and MessageManager callbacks come back out as the
 * public events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using McfSdkLib.Context;
using McfSdkLib.Core;
using McfSdkLib.Interface;
using McfSdkLib.Models;
using McfSdkLib.Models.Connection;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using McfSdkLib.Session.Configuration;
using McfSdkLib.Session.Connections.Authentication;
using McfSdkLib.Session.Connections.Helpers;
using McfSdkLib.Session.Connections.Packets;
using McfSdkLib.Session.Connections.Sockets;
using McfSdkLib.Session.Connections.States;
using McfSdkLib.Session.Packet;
using McfSdkLib.Session.Encryptions;
using McfSdkLib.Session.IO;
using McfSdkLib.Stream;
using McfSdkLib.Support;
using Message = McfSdkLib.Models.Message;

namespace McfSdkLib.Session.Connections
{
    /// <summary>
    /// One instance per peer Device; ConnectionContext carries the endpoint, session key and peer
    /// UDP port that every socket operation below reads.
    /// </summary>
    [SuppressMessage("ReSharper", "LocalizableElement")]
    [SuppressMessage("ReSharper", "SwitchStatementHandlingAllKnownCases")]
    internal class Connection : IConnection
    {
        /// <summary>
        /// Named values for the constructor's withAHost argument.
        /// </summary>
        public const bool WithHost = true;
        public const bool WithGuest = false;
        /// <summary>
        /// Milliseconds. WaitForMaxThroughput and GetMaxThroughput both use it, so each waits at
        /// most one second for the peer's max-throughput socket.
        /// </summary>
        private const int RECEIVE_MAX_THROUGHPUT_TIMEOUT = 1000;
        /// <summary>
        /// Passed to QoSManager.AddPolicy whenever a low-delay TCP socket is set up, on both the
        /// dialing and the accepting path.
        /// </summary>
        private const int TCP_LOW_DELAY_DSCP_VALUE = 40;

        /// <summary>
        /// When true, this side acts like the host: a lost low-delay socket ends the connection in
        /// OnDataReceived, and GetLowDelay returns null instead of redialing.
        /// </summary>
        internal readonly bool WithAHost;

        public Device Device { get; private set; }
        private IRtpStream rtpStream;
        /// <summary>
        /// Built lazily because CloseAllSocketConnections disposes and nulls the stream; the next
        /// read after a disconnect gets a fresh instance.
        /// </summary>
        public IRtpStream RtpStream
        {
            get
            {
                if (rtpStream == null)
                {
                    rtpStream = new RtpStream(this);
                }
                return rtpStream;
            }
        }

        /// <summary>
        /// MessageReceived is raised both for packets routed through MessageManager and for UDP
        /// datagrams handled in HandleReceivedDatagram.
        /// </summary>
        public event EventHandler<MessageSentEventArgs> MessageSent;
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler<FileProgressChangedEventArgs> FileProgressChanged;
        public event EventHandler<FileTransferRequestReceivedEventArgs> FileTransferRequestReceived;
        /// <summary>
        /// Raised by DispatchPeerStatusChanged on every State transition, including rollbacks, with
        /// the reason and core result of that transition.
        /// </summary>
        internal event EventHandler<PeerStatusChangedEventArgs> PeerStatusChanged;

        /// <summary>
        /// Set by Connect from the connection info and copied into every
        /// PeerStatusChangedEventArgs.
        /// </summary>
        internal WifiNetworkInterface SelectedWifiInterface { get; private set; } = WifiNetworkInterface.Invalid;
        /// <summary>
        /// Accepted sockets still under authentication. HandleMaxThroughputSocketConnectionAsync
        /// leaves its socket here, while ProcessIncomingConnectionWhenConnectedAsync removes its
        /// own in a finally block; CloseAllSocketConnections closes whatever remains.
        /// </summary>
        internal List<Socket> AcceptSockets { get; } = new List<Socket>();
        internal ConnectionState State { get; } = new ConnectionState(PeerState.Disconnected);
        /// <summary>
        /// Taken from the network policy or forced to Star. It is sent in the authentication
        /// handshakes, decides whether Connect updates the peer list, and is reported in status
        /// events.
        /// </summary>
        internal NetworkTopology SelectedNetworkTopology { get; private set; } = NetworkTopology.NotSelected;
        internal LowDelayConnectionSocket LowDelay { get; }
        internal MaxThroughputConnectionSocket MaxThroughput { get; }
        internal Socket AcceptingSocket { get; set; }
        internal ConnectionContext Context { get; private set; }
        internal MessageManager MessageManager { get; private set; }
        internal ConnectionLogger Logger => Context.Logger;

        /// <summary>
        /// Set by OpenSocketConnection once the low-delay socket is up; while set, the next
        /// accepted socket is treated as the peer's max-throughput socket.
        /// </summary>
        internal bool isWaitingForMaxThroughput;
        internal UdpClient udpClient = null;
        /// <summary>
        /// Cancelled when the peer's max-throughput socket has been authenticated, which ends both
        /// WaitForMaxThroughput and the wait in GetMaxThroughput early. It is created only in the
        /// constructor, and a cancelled token's wait handle stays signalled, so later waits return
        /// at once.
        /// </summary>
        internal CancellationTokenSource maxThroughputTokenSource;
        internal readonly PacketReceivedHandler packetReceivedHandler;
        internal readonly ConnectionRequestRetryManager connectionRequestRetryManager;
        internal IPeerListUpdate peerListUpdate;
        /// <summary>
        /// Captured once at construction and used only by CallCoreDisconnect; the other core calls
        /// read GlobalContext.Instance.Core.Session at call time.
        /// </summary>
        private ICoreSession coreSession = GlobalContext.Instance.Core.Session;

        internal Connection(Device device, SessionContext sessionContext, bool withAHost = false)
        {
            Device = device;

            // Must be created before CreateMessageManager, which passes Context to the
            // MessageManager and subscribes to it.
            Context = new ConnectionContext(sessionContext, device);

            MessageManager = CreateMessageManager(sessionContext);

            LowDelay = new LowDelayConnectionSocket(sessionContext);
            MaxThroughput = new MaxThroughputConnectionSocket(sessionContext);
            LowDelay.DataReceived += OnLowDelayDataReceived;
            MaxThroughput.DataReceived += OnMaxThroughputDataReceived;

            // Needs both Context and MessageManager, so it comes after both exist; every received
            // TCP packet ends up here.
            packetReceivedHandler = new PacketReceivedHandler(Context, MessageManager);
            rtpStream = new RtpStream(this); // listens from the start: a StreamInfo may come before the app reads RtpStream
            // The retry manager is given CallCoreRequestConnect as the call it repeats; when it
            // gives up, MaxRetryCountReached forces a disconnect.
            connectionRequestRetryManager = new ConnectionRequestRetryManager(CallCoreRequestConnect);
            connectionRequestRetryManager.MaxRetryCountReached += ConnectionRequestRetryManager_MaxRetryCountReached;
            maxThroughputTokenSource = new CancellationTokenSource();

            WithAHost = withAHost;
        }

        /// <summary>
        /// Subscribes the three MessageManager callbacks that this class turns into its public
        /// events.
        /// </summary>
        private MessageManager CreateMessageManager(SessionContext sessionContext)
        {
            var messageManager = new MessageManager(Context, sessionContext);
            messageManager.OnMessageReceived += OnMessageReceived;
            messageManager.OnFileTransferRequestReceived += OnFileRequestReceived;
            messageManager.OnFileProgressChanged += OnFileProgressChanged;

            return messageManager;
        }

        private void ConnectionManager_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            MessageReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Tears down every channel: the RTP stream, both TCP sockets, file transfers, pending
        /// connection retries, QoS registrations, UDP and accepted sockets. ForceDisconnect calls
        /// it between the Disconnecting and Disconnected transitions. It returns Success on every
        /// path.
        /// </summary>
        internal ErrorCode CloseAllSocketConnections()
        {
            // Nulled so that the RtpStream getter builds a new stream for the next connection.
            rtpStream?.Dispose();
            rtpStream = null;

            CloseLowDelay();
            CloseMaxThroughput();

            MessageManager.CloseFileManager();
            // Stops scheduled connection-request retries, so a disconnected peer is not asked to
            // connect again.
            connectionRequestRetryManager.Cancel();
            Context.SessionContext.QoSManager.UnmanageAll(this);
            udpClient?.Dispose();

            // Iterates over a copy, so a removal from AcceptSockets during the loop, such as the
            // finally block in ProcessIncomingConnectionWhenConnectedAsync, cannot break the
            // enumeration.
            foreach (var socket in AcceptSockets.ToArray())
            {
                socket.Close();
                socket.Dispose();
            }

            AcceptSockets.Clear();

            Logger.LogInfo("CloseAllSocketConnections");

            return ErrorCode.Success;
        }

        /// <summary>
        /// Unsubscribing before Close means nothing DataReceived raises while the socket shuts down
        /// reaches OnDataReceived. CloseLowDelay below follows the same order.
        /// </summary>
        internal void CloseMaxThroughput()
        {
            if (MaxThroughput == null) return;

            Logger.LogInfo("Dispose MaxThroughput");

            MaxThroughput.DataReceived -= OnMaxThroughputDataReceived;
            MaxThroughput.Close();
        }

        internal void CloseLowDelay()
        {
            if (LowDelay == null) return;

            Logger.LogInfo("Dispose LowDelay");

            LowDelay.DataReceived -= OnLowDelayDataReceived;
            LowDelay.Close();
        }

        internal bool IsConnecting()
        {
            return State.IsConnecting;
        }

        /// <summary>
        /// Retries are exhausted, so the attempt ends with UnknownError as the core result.
        /// Exceptions are logged here so they do not escape into the retry manager that raised the
        /// event.
        /// </summary>
        private void ConnectionRequestRetryManager_MaxRetryCountReached(object sender, EventArgs eventArgs)
        {
            try
            {
                ForceDisconnect(CoreResult.UnknownError);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// Dialing side, after the core has supplied connection info. It opens and authenticates
        /// the low-delay socket through OpenSocketConnection. On failure it disconnects locally and
        /// tells the core; on success it moves to Connected and, in Star topology, asks for a peer
        /// list update.
        /// </summary>
        internal async void Connect(ConnectionInfoResponse connectionInfo, byte[] sessionKey)
        {
            ErrorCode result;

            // Stored before opening sockets because OpenSocketConnection dials Context.EndPoint
            // and authenticates with Context.SessionKey.
            Context.EndPoint = connectionInfo.IpEndPoint;
            Context.SessionKey = sessionKey;

            LowDelay.IsKeepAliveEnabled = connectionInfo.SelectedWifiInterface.IsKeepAliveEnabled();
            SelectedWifiInterface = connectionInfo.SelectedWifiInterface;

            Logger.LogInfo("Connecting from " + StringMasker.MaskIpAddress(connectionInfo.LocalIP?.Address?.ToString()) + " with peer...");

            // Without a local address, the OS picks the local endpoint; with one, the TCP and UDP
            // clients are bound to the selected interface.
            if (connectionInfo.LocalIP == null)
            {
                result = await OpenSocketConnection();
            }
            else
            {
                result = await OpenSocketConnection(connectionInfo.LocalIP);
            }

            if (result.Failed())
            {
                Disconnect(result);

                CallCoreDisconnect(result);

                Logger.LogError("Could not connect!");
                return;
            }

            // The state may have changed during the awaits, for example by a disconnect, so
            // Connected is entered only if the state is still Connecting.
            if (State.IsConnecting)
            {
                State.GoToConnected(DispatchPeerStatusChanged);

                Logger.LogInfo("Connected!");
            }

            if (SelectedNetworkTopology == NetworkTopology.Star)
            {
                await UpdatePeerListAsync(true);
            }
        }

        /// <summary>
        /// Guest path in Star topology. State is not changed here; GuestStatusConnected performs
        /// the Connecting-to-Connected transitions separately.
        /// </summary>
        internal async Task ConnectGuestAsync()
        {
            SelectedNetworkTopology = NetworkTopology.Star;

            ErrorCode result = await OpenSocketConnection();
            if (result.Failed())
            {
                Disconnect(result);

                Logger.LogError("Could not connect!");
            }
        }

        /// <summary>
        /// Answers a connection request from the peer through the core. EnsureIsDisconnected throws
        /// NotDisconnectedStateException if the peer is not disconnected, which becomes
        /// SessionNotFoundError. The state enters Connecting before the core call, so a core
        /// failure can roll it back. Any answer other than Accept disconnects again; for example,
        /// Reject with a successful core call goes Connecting, Disconnecting, Disconnected and
        /// returns Disconnect's Success.
        /// </summary>
        internal ErrorCode ResponseConnection(ConnectionResponseStatus response, int serverListenerPort, ContinuityNetworkPolicy continuityNetwork)
        {
            try
            {
                State.EnsureIsDisconnected();

                State.GoToConnecting(DispatchPeerStatusChanged);

                ResponseConnectionInfo responseConnectionInfo = new ResponseConnectionInfo
                {
                    DeviceBtMac = Context.BluetoothMac,
                    Port = serverListenerPort,
                    Status = (int)response,
                    NetworkType = (int)continuityNetwork.Type,
                    RequiredWifiInterface = (int)continuityNetwork.RequiredWifiInterface,
                };

                ErrorCode result = GlobalContext.Instance.Core.Session.ResponseConnection(responseConnectionInfo);
                if (result.Failed())
                {
                    State.RollbackToDisconnectedIfConnecting(DispatchPeerStatusChanged);

                    return result;
                }

                if (!response.Equals(ConnectionResponseStatus.Accept))
                {
                    result = Disconnect();
                }

                // Recorded even when the request was rejected, so the disconnect event above
                // carries the previous topology and later events carry this one.
                SelectedNetworkTopology = continuityNetwork.Topology;

                return result;
            }
            catch (NotDisconnectedStateException)
            {
                return ErrorCode.SessionNotFoundError;
            }
        }

        /// <summary>
        /// Two transitions, each dispatching PeerStatusChanged, so listeners see Disconnected to
        /// Connecting and then Connecting to Connected.
        /// </summary>
        internal void GuestStatusConnected()
        {
            State.GoToConnecting(DispatchPeerStatusChanged);
            State.GoToConnected(DispatchPeerStatusChanged);
        }

        /// <summary>
        /// Same socket setup as the accepting side, but the topology is taken from the session's
        /// network policy first, because authentication sends it.
        /// </summary>
        internal async Task<ErrorCode> GuestSDKConnect(Socket socket, byte[] sessionKey, int udpServerPort)
        {
            SelectedNetworkTopology = Context.SessionContext.ContinuityNetworkPolicy.Topology;
            return await IncomingConnectionLowDelayMaxThroughput(socket, sessionKey, udpServerPort);
        }

        /// <summary>
        /// Routes an accepted socket, and the order of the checks matters. A pending max-throughput
        /// wait wins over everything, then guest membership, then the state. For example, right
        /// after OpenSocketConnection sets isWaitingForMaxThroughput, the next socket becomes
        /// MaxThroughput whatever the state is. A Disconnected or Disconnecting peer gets
        /// SessionSocketError, and the socket is left untouched.
        /// </summary>
        internal async Task<ErrorCode> ProcessIncomingConnectionAsync(Socket socket, byte[] sessionKey, int udpServerPort)
        {
            if (isWaitingForMaxThroughput)
            {
                return await HandleMaxThroughputSocketConnectionAsync(socket, sessionKey, udpServerPort);
            }
            if (Context.SessionContext.PeerListUpdate.GuestPeerConnectingListCheck(Context.DeviceId))
            {
                return await GuestSDKConnect(socket, sessionKey, udpServerPort);
            }
            else if (State.IsConnecting)
            {
                return await ProcessIncomingConnectionWhenConnectingAsync(socket, sessionKey, udpServerPort);
            }
            else if (State.IsConnected)
            {
                return await ProcessIncomingConnectionWhenConnectedAsync(socket, udpServerPort);
            }

            return ErrorCode.SessionSocketError;
        }

        /// <summary>
        /// Completes the dialing side's pair: the peer's max-throughput socket arrives here.
        /// </summary>
        internal async Task<ErrorCode> HandleMaxThroughputSocketConnectionAsync(Socket socket, byte[] sessionKey, int udpServerPort)
        {
            // Cleared before the first await, so a second socket arriving during authentication is
            // routed by state instead of also being treated as max-throughput.
            isWaitingForMaxThroughput = false;

            Logger.LogInfo("Authenticating MaxThroughput");

            AcceptSockets.Add(socket);

            // Authentication
            TcpClient tcpClient = new TcpClient
            {
                Client = socket
            };

            AuthenticationResult auth = await AuthenticationHelper.AuthenticateAcceptSocket(tcpClient, sessionKey, udpServerPort);
            if (auth.ErrorCode.Failed())
            {
                Logger.LogError($"Authentication error. Current State: {State}");

                tcpClient.Close();
                tcpClient.Dispose();

                // A failed max-throughput handshake ends the whole connection, not just this
                // socket.
                ForceDisconnect(auth.ErrorCode, CoreResult.Success);

                return ErrorCode.SessionAuthenticationError;
            }

            // The nonce and encryption type from the handshake are kept on the socket wrapper and
            // used to decrypt that socket's traffic; LowDelay's pair also decrypts UDP datagrams.
            MaxThroughput.nonce = auth.NonceB;
            MaxThroughput.encryptionType = auth.EncryptionType;
            MaxThroughput.SetSocket(tcpClient);

            // Releases WaitForMaxThroughput and any sender blocked in GetMaxThroughput.
            maxThroughputTokenSource?.Cancel();

            Logger.LogInfo("Cancelling wait for MaxThroughput");

            return ErrorCode.Success;
        }

        /// <summary>
        /// Accepting side while this peer is Connecting: sets up every channel, then moves to
        /// Connected.
        /// </summary>
        internal async Task<ErrorCode> ProcessIncomingConnectionWhenConnectingAsync(Socket socket, byte[] sessionKey, int udpServerPort)
        {
            Logger.LogInfo($"Processing incoming connection. Current state: {State}");

            ErrorCode result = await IncomingConnectionLowDelayMaxThroughput(socket, sessionKey, udpServerPort);
            if (result.Failed())
            {
                return result;
            }

            // A false result means the state was no longer Connecting after the awaits, for
            // example after a disconnect, and the call reports SessionIllegalStateError instead of
            // connecting.
            if (!State.EnsureIsConnecting(() => State.GoToConnected(DispatchPeerStatusChanged), false))
            {
                return ErrorCode.SessionIllegalStateError;
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Mirrors OpenSocketConnection from the other end. The accepted socket becomes LowDelay,
        /// then this side dials MaxThroughput back to Context.EndPoint and authenticates it as the
        /// client. Finally, it opens UDP to the peer port learned from the low-delay handshake.
        /// </summary>
        internal async Task<ErrorCode> IncomingConnectionLowDelayMaxThroughput(Socket socket, byte[] sessionKey, int udpServerPort)
        {
            TcpClient tcpClient = new TcpClient
            {
                Client = socket
            };

            AuthenticationResult result = await AuthenticationHelper.AuthenticateAcceptSocket(tcpClient, sessionKey, udpServerPort);
            if (result.ErrorCode.Failed())
            {
                tcpClient.Dispose();
                tcpClient.Close();
                return ErrorCode.SessionAuthenticationError;
            }

            Logger.LogDebug($"Result: {result}");

            LowDelay.nonce = result.NonceB;
            LowDelay.encryptionType = result.EncryptionType;
            LowDelay.SetSocket(tcpClient);

            // Low-delay processing starts before dialing MaxThroughput, so packets on the first
            // channel are handled while the second connects.
            LowDelay.StartProcessing();

            Context.SessionContext.QoSManager.ManageSocket(MessageType.TCP, TrafficType.LowDelay, LowDelay.Socket.Client);
            Logger.LogWarn("Applying policy for TCP Low Delay");
            Context.SessionContext.QoSManager.AddPolicy(MessageType.TCP, TrafficType.LowDelay, TCP_LOW_DELAY_DSCP_VALUE);

            // Each attempt uses a fresh TcpClient; a null Socket afterwards means the client could
            // not be prepared and is treated like a connection timeout.
            MaxThroughput.SetSocketProperties(new TcpClient());
            Logger.LogDebug("Connecting MaxThroughput...");

            if (MaxThroughput.Socket == null || 
                !await MaxThroughput.ConnectAsync(Context.EndPoint, ConnectionConfiguration.ConnectionTimeoutInMilliseconds))
            {
                Logger.LogError($"Connection timeout after {ConnectionConfiguration.ConnectionTimeoutInMilliseconds} milliseconds!");

                MaxThroughput.Close();

                Logger.LogDebug(ErrorCode.SessionSocketError.ToLongString());

                return ErrorCode.SessionSocketError;
            }

            Context.SessionContext.QoSManager.ManageSocket(MessageType.TCP, TrafficType.MaxThroughput, MaxThroughput.Socket.Client);

            Logger.LogInfo("MaxThroughput authentication.");

            AuthenticationResult auth = await MaxThroughput.AuthenticateSocketAsync(Context.SessionKey, Context.SessionContext.UDPServerPort, DataType.Message, SelectedNetworkTopology);

            if (auth.ErrorCode.Failed())
            {
                MaxThroughput.Close();

                Logger.LogError("Authentication error. " + auth.ErrorCode.ToLongString());

                return ErrorCode.SessionAuthenticationError;
            }

            MaxThroughput.nonce = auth.NonceB;
            MaxThroughput.encryptionType = auth.EncryptionType;

            MaxThroughput.StartProcessing();

            // The UDP port comes from the low-delay handshake result, not from the max-throughput
            // one.
            Context.PeerUdpPort = result.PeerUdpPort;

            var endpoint = Context.EndPoint.Address.ToString();

            udpClient?.Dispose();
            // This UdpClient constructor also connects the client to the peer address and port, so
            // later sends need no destination.
            udpClient = new UdpClient(endpoint, Context.PeerUdpPort);
            Context.SessionContext.QoSManager.ManageSocket(MessageType.UDP, TrafficType.LowDelay, udpClient.Client);

            return ErrorCode.Success;

        }

        /// <summary>
        /// Extra socket after the connection is up: a re-established low-delay or max-throughput
        /// channel, or a file-transfer socket. It authenticates with the stored session key, reads
        /// exactly one packet and hands it to the packet handler. The packet type then decides what
        /// happens to the socket.
        /// </summary>
        internal async Task<ErrorCode> ProcessIncomingConnectionWhenConnectedAsync(Socket socket, int udpServerPort)
        {
            Logger.LogInfo($"Processing incoming connection. Current state: {State}");

            AcceptSockets.Add(socket);

            TcpClient tcpClient = new TcpClient
            {
                Client = socket
            };

            try
            {
                AuthenticationResult auth = await AuthenticationHelper.AuthenticateAcceptSocket(tcpClient, Context.SessionKey, udpServerPort);
                if (auth.ErrorCode.Failed())
                {
                    Logger.LogError($"Authentication error. Current State: {State}");

                    socket.Close();
                    tcpClient.Close();
                    tcpClient.Dispose();

                    return ErrorCode.SessionAuthenticationError;
                }

                byte[] rcvNonce = auth.NonceB;
                EncryptionType encryptionType = auth.EncryptionType;
                TrafficType trafficType = auth.TrafficType;

                // Blocks until the first packet is parsed; null means no stream or nothing
                // parsable, and the socket is closed.
                ContinuityPacket packet = await ReadSocketOnce(tcpClient);

                if (packet == null)
                {
                    tcpClient.Close();
                    tcpClient.Dispose();

                    Logger.LogError($"Error reading first packet on new connection. Current State: {State}");

                    return ErrorCode.SessionSocketError;
                }

                // The handler gets the first packet and the TcpClient before any channel is
                // replaced, so a file-transfer request can take over the socket.
                HandleReceivedPacket(tcpClient, packet, rcvNonce, encryptionType);

                switch ((PacketType)packet.Type)
                {
                    case PacketType.Message:
                        // The handshake's traffic type decides which channel the new socket
                        // replaces.
                        if (trafficType.Equals(TrafficType.MaxThroughput))
                        {
                            MaxThroughput.nonce = rcvNonce;
                            MaxThroughput.encryptionType = encryptionType;
                            MaxThroughput.SetSocket(tcpClient);
                        }
                        else
                        {
                            LowDelay.nonce = rcvNonce;
                            LowDelay.encryptionType = encryptionType;
                            LowDelay.SetSocket(tcpClient);
                        }

                        break;
                    // The socket is left open here; the packet handler already received it with
                    // the request.
                    case PacketType.FileTransferRequest:
                        break;
                    default:
                        socket.Close();
                        tcpClient.Close();
                        tcpClient.Dispose();

                        return ErrorCode.SessionSocketError;
                }
            }
            catch (TaskSchedulerException)
            {
                socket.Close();
                tcpClient.Close();
                tcpClient.Dispose();

                return ErrorCode.SessionSocketError;
            }
            finally
            {
                AcceptSockets.Remove(socket);
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Connects only from Disconnected; in any other state the guarded call is skipped and
        /// SessionNotFoundError is returned.
        /// </summary>
        internal ErrorCode RequestConnect(int serverListenerPort, ContinuityNetworkPolicy continuityNetworkPolicy)
        {
            return State.EnsureIsDisconnected(() => RequestConnect(serverListenerPort, Context.BluetoothMac, continuityNetworkPolicy), ErrorCode.SessionNotFoundError);
        }

        /// <summary>
        /// Enters Connecting, checks the core, and asks it to connect. Any failure after the
        /// transition rolls back to Disconnected, with a reason that shows in the status event. On
        /// success, retries are scheduled in the background.
        /// </summary>
        private ErrorCode RequestConnect(int serverListenerPort, string btMac, ContinuityNetworkPolicy continuityNetworkPolicy)
        {
            Logger.LogDebug("[+]");

            try
            {
                SelectedNetworkTopology = continuityNetworkPolicy.Topology;

                IMcfCore core = GlobalContext.Instance.Core;
                MCFInfo mcfInfo = CoreConnectivityManager.Instance.Info;

                // A false result means a request is already pending; this returns before touching
                // the state, so the ongoing attempt is unaffected.
                if (!connectionRequestRetryManager.RequestConnect())
                {
                    ErrorCode errorCode = ErrorCode.SessionIllegalStateError;

                    Logger.LogError("Already requesting connection: return " + errorCode.ToLongString());
                    Logger.LogDebug("[-]");

                    return errorCode;
                }

                State.GoToConnecting(DispatchPeerStatusChanged);

                // Any topology other than one-to-one needs an installed core that supports
                // multiple connections.
                if (continuityNetworkPolicy.Topology != NetworkTopology.OneOne)
                {
                    switch (core.EvaluateCoreInstalled())
                    {
                        case CoreUpdateType.UnableToCheckCoreVersion:
                        case CoreUpdateType.CoreNotInstalled:
                            // The lambda replaces the default reason, so listeners see CoreIsDead
                            // on the rollback event.
                            State.RollbackToDisconnectedIfConnecting(
                                (o, n) => DispatchPeerStatusChanged(o, n, ErrorCode.CoreIsDead)
                            );

                            Logger.LogDebug("[-]");

                            return ErrorCode.CoreIsDead;
                        default:
                            if (CoreCompatibilityChecker.HasMultipleConnections())
                            {
                                break;
                            }
                            State.RollbackToDisconnectedIfConnecting(
                                (o, n) => DispatchPeerStatusChanged(o, n, ErrorCode.SessionCoreNotSupport1ToNConnection)
                            );

                            Logger.LogDebug("[-]");

                            return ErrorCode.SessionCoreNotSupport1ToNConnection;
                    }
                }

                if (mcfInfo.Status == McfCoreStatus.Running)
                {
                    if (CallCoreRequestConnect(serverListenerPort, btMac, continuityNetworkPolicy).Failed())
                    {
                        State.RollbackToDisconnectedIfConnecting(DispatchPeerStatusChanged);

                        Logger.LogDebug("[-]");

                        return ErrorCode.McfCoreError;
                    }
                }
                else
                {
                    Logger.LogError("Core is not running!");
                    State.RollbackToDisconnectedIfConnecting(DispatchPeerStatusChanged);

                    Logger.LogDebug("[-]");

                    return ErrorCode.McfCoreError;
                }
            }
            catch (Exception e)
            {
                // Unexpected failures roll back with CoreIsDead as the event reason, while the
                // caller gets SessionExecutionError.
                State.RollbackToDisconnectedIfConnecting(
                    (o, n) => DispatchPeerStatusChanged(o, n, ErrorCode.CoreIsDead)
                );

                Logger.LogException(e);
                Logger.LogDebug("[-]");

                return ErrorCode.SessionExecutionError;
            }

            // Fire and forget: the retry manager repeats CallCoreRequestConnect and raises
            // MaxRetryCountReached if it gives up.
            Task.Run(() => connectionRequestRetryManager.ScheduleConnectionRequestRetry(Context.DeviceId, serverListenerPort, btMac, continuityNetworkPolicy));

            Logger.LogDebug("[-]");

            return ErrorCode.Success;
        }

        private ErrorCode CallCoreRequestConnect(int serverListenerPort, string btMac, ContinuityNetworkPolicy continuityNetworkPolicy)
        {
            return GlobalContext.Instance.Core.Session.RequestConnect(btMac, serverListenerPort, continuityNetworkPolicy);
        }

        /// <summary>
        /// Dialing side: connects and authenticates LowDelay, then connects UDP to the peer port
        /// from that handshake. Processing starts only after all of that succeeds. Every failure
        /// closes LowDelay and returns an error; nothing here changes State.
        /// </summary>
        internal async Task<ErrorCode> OpenSocketConnection(IPEndPoint localIP = null)
        {
            Logger.LogDebug("[+]");

            try
            {
                TcpClient tcpClient = localIP == null ? new TcpClient() : new TcpClient(localIP);

                LowDelay.SetSocketProperties(tcpClient);

                Logger.LogDebug("[+] ConnectAsync");

                // A null Socket means SetSocketProperties could not prepare the client; a false
                // ConnectAsync means the configured timeout passed.
                if (LowDelay.Socket == null || !await LowDelay.ConnectAsync(Context.EndPoint, ConnectionConfiguration.ConnectionTimeoutInMilliseconds))
                {
                    LowDelay.Close();

                    Logger.LogDebug("[-] ConnectAsync");

                    return ErrorCode.SessionSocketError;
                }

                Context.SessionContext.QoSManager.ManageSocket(MessageType.TCP, TrafficType.LowDelay, LowDelay.Socket.Client);
                Logger.LogWarn("Applying policy for TCP Low Delay");
                Context.SessionContext.QoSManager.AddPolicy(MessageType.TCP, TrafficType.LowDelay, TCP_LOW_DELAY_DSCP_VALUE);

                Logger.LogDebug("[-] ConnectAsync");

                // Set before authentication, because the peer may open its max-throughput socket
                // before the low-delay handshake finishes here.
                isWaitingForMaxThroughput = true;
                Task.Run(() =>
                {
                    Logger.LogInfo("Wait for MaxThroughput.");

                    WaitForMaxThroughput();
                });

                Logger.LogInfo("LowDelay authentication.");

                AuthenticationResult result = await LowDelay.AuthenticateSocketAsync(Context.SessionKey, Context.SessionContext.UDPServerPort, DataType.Message, SelectedNetworkTopology);

                if (result.ErrorCode.Failed())
                {
                    LowDelay.Close();

                    Logger.LogError("Authentication error. " + result.ErrorCode.ToLongString());
                    Logger.LogDebug("[-]");

                    return result.ErrorCode;
                }

                string endpoint = Context.EndPoint.Address.ToString();
                Context.PeerUdpPort = result.PeerUdpPort;

                // Unregistered before disposal, so QoS does not keep tracking a disposed socket.
                Context.SessionContext.QoSManager.UnmanageSocket(udpClient?.Client);

                udpClient?.Dispose();
                // When a local address is given, UDP binds to the same local endpoint as the TCP
                // client.
                udpClient = localIP == null ? new UdpClient() : new UdpClient(localIP);

                udpClient.Connect(endpoint, Context.PeerUdpPort);
                Context.SessionContext.QoSManager.ManageSocket(MessageType.UDP, TrafficType.LowDelay, udpClient.Client);
            }
            catch (ArgumentOutOfRangeException e)
                {
                LowDelay.Close();

                Logger.LogError($"ArgumentOutOfRangeException happened. UdpClient port: {Context?.PeerUdpPort} ({IPEndPoint.MinPort}-{IPEndPoint.MaxPort})");

                Logger.LogException(e);
                Logger.LogDebug("[-]");

                return ErrorCode.SessionSocketError;
            }
            catch (Exception e)
            {
                LowDelay.Close();

                Logger.LogException(e);
                Logger.LogDebug("[-]");

                return ErrorCode.SessionSocketError;
            }

            LowDelay.StartProcessing();

            Logger.LogDebug("[-]");

            return ErrorCode.Success;
        }

        /// <summary>
        /// Local disconnect: the reason is reported in the status events, and the core result is
        /// always Success.
        /// </summary>
        internal ErrorCode Disconnect(ErrorCode reason = ErrorCode.Success)
        {
            Logger.LogInfo($"Disconnecting: current peer state {State}, Reason: {reason.ToLongString()}");

            return ForceDisconnect(reason, CoreResult.Success);
        }

        /// <summary>
        /// Disconnect triggered by a core result. One result maps to a specific SDK error; every
        /// other one keeps Success as the reason and still reports the core result in the events.
        /// </summary>
        internal ErrorCode ForceDisconnect(CoreResult coreError)
        {
            Logger.LogInfo($"Force Disconnecting: current peer state {State}, CoreError: {coreError.ToLongString()}");
            switch (coreError)
            {
                case CoreResult.ResponseRejectPeerSDKStarTopologyUnsupported:
                    return ForceDisconnect(ErrorCode.SessionPeerSdkNotSupport1toN, coreError);

                default:
                    return ForceDisconnect(ErrorCode.Success, coreError);
            }
        }

        /// <summary>
        /// Safe to call repeatedly: Disconnected returns SessionNotFoundError and Disconnecting
        /// returns Success without a second teardown. Otherwise there are two transitions with the
        /// same reason. For example, Disconnect(SessionDisconnectedByPeer) from Connected raises
        /// Connected to Disconnecting, closes everything, then raises Disconnecting to
        /// Disconnected, and returns CloseAllSocketConnections' Success.
        /// </summary>
        private ErrorCode ForceDisconnect(ErrorCode reason, CoreResult coreError)
        {
            if (State.IsDisconnected)
            {
                Logger.LogWarn("Peer already disconnected!");

                return ErrorCode.SessionNotFoundError;
            }

            if (State.IsDisconnecting)
            {
                Logger.LogWarn("Peer already disconnecting!");

                return ErrorCode.Success;
            }

            Logger.LogWarn("Disconnecting...");

            State.GoToDisconnecting((o, n) => DispatchPeerStatusChanged(o, n, reason, coreError));

            ErrorCode result = CloseAllSocketConnections();

            State.GoToDisconnected((o, n) => DispatchPeerStatusChanged(o, n, reason, coreError));

            Logger.LogWarn("Disconnected!");

            return result;
        }

        /// <summary>
        /// Default callback for State transitions that carry no error.
        /// </summary>
        private void DispatchPeerStatusChanged(PeerState oldState, PeerState newState)
        {
            DispatchPeerStatusChanged(oldState, newState, ErrorCode.Success);
        }

        /// <summary>
        /// Logged as an error if either code failed. The event args take SelectedWifiInterface and
        /// SelectedNetworkTopology as they are at dispatch time.
        /// </summary>
        private void DispatchPeerStatusChanged(PeerState oldState, PeerState newState, ErrorCode reason, CoreResult coreError = CoreResult.Success)
        {
            if (reason.Succeeded() && coreError.Succeeded())
            {
                Logger.LogWarn($"{oldState} -> {newState} (ErrorCode {reason.ToLongString()}, CoreError {coreError.ToLongString()})");
            }
            else
            {
                Logger.LogError($"{oldState} -> {newState} (ErrorCode {reason.ToLongString()}, CoreError {coreError.ToLongString()})");
            }

            PeerStatusChangedEventArgs e = new PeerStatusChangedEventArgs(this, oldState, newState, SelectedWifiInterface, coreError, reason, SelectedNetworkTopology);

            PeerStatusChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Replaces a UDP client whose socket reports not connected, or a missing one. The new
        /// client is connected to the peer address and the current PeerUdpPort and registered with
        /// QoS.
        /// </summary>
        private UdpClient GetOrReconnectUdpClient()
        {
            if (udpClient?.Client != null && !udpClient.Client.Connected)
            {
                Context.SessionContext.QoSManager.UnmanageSocket(udpClient.Client);
                udpClient.Dispose();
                udpClient = null;
            }

            if (udpClient == null)
            {
                Logger.LogDebug("UDP Client not valid. Setting up a new one");

                udpClient = new UdpClient();
                udpClient.Connect(Context.EndPoint.Address.ToString(), Context.PeerUdpPort);
                Context.SessionContext.QoSManager.ManageSocket(MessageType.UDP, TrafficType.LowDelay, udpClient.Client);
            }

            return udpClient;
        }

        /// <summary>
        /// Redials a closed TCP channel synchronously. It connects to Context.EndPoint,
        /// authenticates, refreshes PeerUdpPort, restarts processing and registers with QoS.
        /// Authentication failure returns null, and exceptions from Connect propagate to the
        /// sender.
        /// </summary>
        private ConnectionSocket GetOrReconnect(ConnectionSocket connection)
        {
            if (connection.Socket != null &&
                !connection.Socket.Connected)
            {
                connection.Close();
            }

            //If not yet connected (or just been disconnected), check for information to connect/reconnect
            //If didn't have this information: User should manually reconnect
            //Otherwise: Connect and authenticate the connection
            if (connection.Socket == null)
            {
                // Processing is stopped before a new socket is attached, so nothing keeps reading
                // on behalf of the closed one.
                connection.StopProcessing();

                connection.SetSocketProperties(new TcpClient());
                connection.Socket.Connect(Context.EndPoint);

                Logger.LogInfo("Authenticating Socket");

                AuthenticationResult auth = connection.AuthenticateSocket(Context.SessionKey, Context.SessionContext.UDPServerPort, DataType.Message, SelectedNetworkTopology);

                if (auth.ErrorCode.Failed())
                {
                    Logger.LogError("Authentication failed");
                    connection.Close();
                    return null;
                }

                Context.PeerUdpPort = auth.PeerUdpPort;

                connection.StartProcessing();
                Context.SessionContext.QoSManager.ManageSocket(MessageType.TCP, connection.GetTrafficType(), connection.Socket.Client);
            }

            return connection;
        }

        /// <summary>
        /// A closed low-delay channel is redialed only when this side is neither the host nor
        /// marked WithAHost; otherwise null is returned, which senders report as an error.
        /// </summary>
        private ConnectionSocket GetLowDelay()
        {
            Logger.LogInfo("Get Low Delay Connection");

            if ((LowDelay.IsDisconnected()) &&
                ((Context.SessionContext.IsHost) || (WithAHost)))
            {
                return null;
            }

            return GetOrReconnect(LowDelay);
        }

        private ConnectionSocket GetMaxThroughput()
        {
            Logger.LogInfo("Get Max Throughput Connection");

            // the peer's max-throughput socket is still on its way: a socket of our own now would cross it
            if (isWaitingForMaxThroughput)
            {
                // Blocks the sender for at most RECEIVE_MAX_THROUGHPUT_TIMEOUT and returns early
                // once the peer's socket is authenticated.
                maxThroughputTokenSource.Token.WaitHandle.WaitOne(RECEIVE_MAX_THROUGHPUT_TIMEOUT);
            }

            return GetOrReconnect(MaxThroughput);
        }

        /// <summary>
        /// Traffic types other than the two TCP ones yield SessionIllegalArgumentError, converted
        /// to a Message result.
        /// </summary>
        private Message SendMessageTCP(TrafficType trafficType, byte[] message, Action<MessageSentEventArgs> messageSentCallback, EncryptOption encryptOption)
        {
            switch (trafficType)
            {
                case TrafficType.LowDelay:
                    return SendMessageLowDelay(message, messageSentCallback, encryptOption);
                case TrafficType.MaxThroughput:
                    return SendMessageMaxThroughput(message, messageSentCallback, encryptOption);
                default:
                    return ErrorCode.SessionIllegalArgumentError;
            }
        }

        /// <summary>
        /// Requires Connected; otherwise NotConnectedStateException is mapped by
        /// HandleNotConnectedStateException. UDP sends also need a usable low-delay channel,
        /// because MessageManager sends UDP through LowDelay. Message types with no case here, such
        /// as UDPNotAckReq, return the initial SessionIllegalArgumentError.
        /// </summary>
        internal Message SendMessage(MessageType messageType, byte[] message, TrafficType tcpTrafficType, Action<MessageSentEventArgs> messageSentCallback, EncryptOption encryptOption = EncryptOption.EncryptEnabled)
        {
            try
            {
                State.EnsureIsConnected();

                Message result = ErrorCode.SessionIllegalArgumentError;
                // Used only for the log line; the encryption option itself goes to the socket.
                PacketType type = encryptOption.Equals(EncryptOption.EncryptEnabled) ? PacketType.Message : PacketType.RawMessage;

                switch (messageType)
                {
                    case MessageType.TCP:
                        result = SendMessageTCP(tcpTrafficType, message, messageSentCallback, encryptOption);
                        Logger.LogWarn($"TCP {tcpTrafficType} {type} | ID: {result.MessageId} | Message size: {message.Length}");
                        break;
                    case MessageType.UDP:
                        if (GetLowDelay() == null)
                        {
                            return ErrorCode.SessionSocketError;
                        }

                        var udpClient = GetOrReconnectUdpClient();

                        result = MessageManager.SendMessageUDP(LowDelay, udpClient, message, messageSentCallback);
                        Logger.LogInfo($"UDP Message | ID: {result.MessageId} | Message size: {message.Length}");
                        break;
                }

                return result;
            }
            catch (NotConnectedStateException)
            {
                return HandleNotConnectedStateException(messageType);
            }
        }

        /// <summary>
        /// While not connected, UDP kinds report a missing session and every other kind reports an
        /// illegal argument.
        /// </summary>
        private static Message HandleNotConnectedStateException(MessageType messageType)
        {
            switch (messageType)
            {
                case MessageType.UDP:
                case MessageType.UDPNotAckReq:

                    return ErrorCode.SessionNotFoundError;

                default:

                    return ErrorCode.SessionIllegalArgumentError;
            }
        }

        /// <summary>
        /// Each send takes a new id from MessageManager, which is the id reported back through the
        /// callback and the cancel manager.
        /// </summary>
        internal Message SendMessageLowDelay(byte[] message, Action<MessageSentEventArgs> messageSentCallback, EncryptOption encryptOption = EncryptOption.EncryptEnabled)
        {
            ConnectionSocket connection = GetLowDelay();

            if (connection == null)
            {
                return ErrorCode.SessionSocketError;
            }

            return
                connection.SendMessage(
                    message,
                    messageSentCallback,
                    Context.SessionKey,
                    MessageManager.NextMessageId(),
                    encryptOption
                );
        }

        internal Message SendMessageMaxThroughput(byte[] message, Action<MessageSentEventArgs> messageSentCallback, EncryptOption encryptOption = EncryptOption.EncryptEnabled)
        {
            ConnectionSocket connection = GetMaxThroughput();

            // A missing max-throughput channel reports SessionIllegalStateError, while a missing
            // low-delay one above reports SessionSocketError.
            if (connection == null)
            {
                return ErrorCode.SessionIllegalStateError;
            }

            return connection.SendMessage(message, messageSentCallback, Context.SessionKey, MessageManager.NextMessageId(), encryptOption);
        }

        /// <summary>
        /// Files are sent through MessageManager with LowDelay as the channel; a not-connected peer
        /// yields SessionNotFoundError.
        /// </summary>
        internal Message SendFile(byte[] fileInfo, System.IO.Stream fileStream, Action<MessageSentEventArgs> messageSentCallback)
        {
            try
            {
                State.EnsureIsConnected();

                Message result = MessageManager.SendFile(fileInfo, fileStream, messageSentCallback, LowDelay);

                Logger.LogInfo($"SendFile [{result.MessageId}]");

                return result;
            }
            catch (NotConnectedStateException)
            {
                return ErrorCode.SessionNotFoundError;
            }
        }

        internal ErrorCode Cancel(int id)
        {
            return MessageManager.Cancel(id);
        }

        /// <summary>
        /// Parses a single packet on the thread pool, so the caller's await does not block on the
        /// socket read; returns null when no network stream is available.
        /// </summary>
        internal async Task<ContinuityPacket> ReadSocketOnce(TcpClient tcpClient = null)
        {
            NetworkStream stream = ConnectionHelper.GetNetworkStream(tcpClient);
            if (stream == null)
            {
                return null;
            }

            Logger.LogInfo("Listening for message ...");

            var packet = await Task.Run(() => ConnectionHelper.TryParseContinuityPacket(stream));

            Logger.LogInfo("Packet received from " + Context.DeviceId);

            return packet;
        }

        /// <summary>
        /// Shared handler for both TCP channels. A null packet is treated as the end of that
        /// socket, and only the low-delay channel on a host or WithAHost side turns it into a
        /// disconnect; in other cases GetOrReconnect redials on the next send. Real packets are
        /// decrypted with that socket's nonce and encryption type.
        /// </summary>
        private void OnDataReceived(ConnectionSocket sender, ContinuityPacket packet)
        {
            if (packet == null)
            {
                if (LowDelay != null && sender.Socket == LowDelay.Socket)
                {
                    if ((Context.SessionContext.IsHost) || (WithAHost))
                    {
                        HandleDisconnection(ErrorCode.SessionDisconnectedByPeer);
                    }
                }

                return;
            }

            HandleReceivedPacket(sender.Socket, packet, sender.nonce, sender.encryptionType);
        }

        /// <summary>
        /// The core is told only if the local disconnect succeeded, not when the peer was already
        /// disconnected. If this device is the session host in Star topology, every guest is then
        /// disconnected through the ConnectionManager.
        /// </summary>
        internal void HandleDisconnection(ErrorCode result)
        {
            if (Disconnect(result).Succeeded())
            {
                CallCoreDisconnect(ErrorCode.SessionDeviceDisconnectedByRemotePeer);
            }

            if ((Device.DeviceId == Context.SessionContext.HostDeviceId) &&
                (Context.SessionContext.ConnectedTopology == NetworkTopology.Star))
            {
                Logger.LogWarn("Host disconnected. Disconnecting guest devices");

                (Context.SessionContext.Session as SessionManager).ConnectionManager.HandleHostDisconnection();
            }
        }

        /// <summary>
        /// Asks the core to drop the peer by its Bluetooth address. When the core is not running,
        /// it only logs and returns Success.
        /// </summary>
        internal ErrorCode CallCoreDisconnect(ErrorCode reason)
        {
            ErrorCode result = ErrorCode.Success;

            if (CoreConnectivityManager.Instance.Info?.Status == McfCoreStatus.Running)
            {
                result = coreSession.Disconnect(Context.BluetoothMac, reason);
                if (result.Succeeded())
                {
                    Logger.LogWarn("Core disconnected successfuly.");
                }
                else
                {
                    Logger.LogError($"Core disconnect error: {result}");
                }
            }
            else
            {
                Logger.LogError("Core is not running!");
            }

            return result;
        }

        /// <summary>
        /// Exceptions from the handler are logged and swallowed, so a bad packet does not stop the
        /// caller's receive path.
        /// </summary>
        internal void HandleReceivedPacket(TcpClient tcpClient, ContinuityPacket packet, byte[] rcvNonce, EncryptionType encryptionType)
        {
            try
            {
                var localEndPoint = tcpClient?.Client?.LocalEndPoint as IPEndPoint;
                var remoteEndPoint = tcpClient?.Client?.RemoteEndPoint as IPEndPoint;
                string localEndpoint = localEndPoint.MaskIpAddress();
                string remoteEndpoint = remoteEndPoint.MaskIpAddress();

                Logger.LogWarn($"Packet Received | Type: {(PacketType)packet.Type} | Id: {packet.Id}");
                Logger.LogDebug($"Local: {localEndpoint} | Remote: {remoteEndpoint}");

                packetReceivedHandler.HandleReceivedPacket(tcpClient, packet, rcvNonce, encryptionType);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// Registers this device for the session-key map before sending the update request, which
        /// may use that map.
        /// </summary>
        internal async Task UpdatePeerListAsync(bool shouldAddStartConnection)
        {
            Logger.LogInfo("Updating Peer List...");
            Context.SessionContext.PeerListUpdate.AddDeviceForSessionKeyMap(Context.DeviceId);
            await Context.SessionContext.PeerListUpdate.SendUpdateRequestAsync(shouldAddStartConnection);
        }

        /// <summary>
        /// Runs on the thread pool from OpenSocketConnection and blocks for up to
        /// RECEIVE_MAX_THROUGHPUT_TIMEOUT. Cancellation means the socket arrived. A timeout only
        /// ends the wait: isWaitingForMaxThroughput stays set until
        /// HandleMaxThroughputSocketConnectionAsync clears it.
        /// </summary>
        internal void WaitForMaxThroughput()
        {
            Logger.LogInfo("[+]");

            try
            {
                Task.Delay(RECEIVE_MAX_THROUGHPUT_TIMEOUT).Wait(maxThroughputTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                Logger.LogInfo("MaxThroughput received.");
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            Logger.LogInfo("[-]");
        }

        internal bool IsConnected()
        {
            return State.IsConnected;
        }

        private void OnMaxThroughputDataReceived(ConnectionSocket sender, ContinuityPacket packet)
        {
            Logger.LogInfo("MaxThroughput packet received!");
            OnDataReceived(sender, packet);
        }

        private void OnLowDelayDataReceived(ConnectionSocket sender, ContinuityPacket packet)
        {
            Logger.LogInfo("LowDelay packet received!");
            OnDataReceived(sender, packet);
        }

        public override string ToString()
        {
            return Context.ToString();
        }

        #region Wrappers

        /// <summary>
        /// Public entry: validates the device id, message type and payload, then sends with
        /// OnMessageSent as the completion callback.
        /// </summary>
        public Message SendMessage(MessageType messageType, byte[] message, TrafficType tcpTrafficType, EncryptOption encryptOption = EncryptOption.EncryptEnabled)
        {
            ErrorCode checkResult = CheckCoreConnectivityPreConditions(parameters: new object[] { Device.DeviceId, messageType, message });
            if (checkResult.Failed())
            {
                return checkResult;
            }

            return SendMessage(
                messageType,
                message,
                tcpTrafficType,
                OnMessageSent,
                encryptOption
            );
        }

        /// <summary>
        /// The stream belongs to the connection once passed in: it is disposed here on a failed
        /// precondition and otherwise handed to MessageManager. fileInfo is decoded as ASCII only
        /// for logging.
        /// </summary>
        public Message SendFile(byte[] fileInfo, System.IO.Stream fileStream)
        {
            string fileInfoString = fileInfo == null ? string.Empty : System.Text.Encoding.ASCII.GetString(fileInfo);
            Logger.LogInfo("Starting to send file to " + Device.DeviceId + "; fileInfo = " + fileInfoString);

            ErrorCode checkResult = CheckCoreConnectivityPreConditions(parameters: new object[] { Device.DeviceId, fileInfo, fileStream });
            if (checkResult.Failed())
            {
                fileStream.Dispose();
                return checkResult;
            }

            Message result = SendFile(fileInfo, fileStream, OnMessageSent);

            // Registered so the transfer can be cancelled by id; OnMessageSent or
            // OnFileProgressChanged later removes it.
            Context.SessionContext.CancelManager.AddProcessingMessage(result.MessageId, MessageManager);

            Logger.LogInfo("Sending file to " + Device.DeviceId + "...");

            return result;
        }

        /// <summary>
        /// CallerMemberName supplies the name of the calling wrapper, for example SendFile, so the
        /// validator can check per operation.
        /// </summary>
        internal ErrorCode CheckCoreConnectivityPreConditions([CallerMemberName] string member = "", params object[] parameters)
        {
            MCFInfo mcfInfo = CoreConnectivityManager.Instance.Info;
            return Context.CommonValidator.CheckPreConditions(member, mcfInfo, parameters);
        }

        /// <summary>
        /// The cancel bookkeeping is finished before listeners run, so a listener sees the id as no
        /// longer in progress.
        /// </summary>
        private void OnMessageSent(MessageSentEventArgs e)
        {
            Context.SessionContext.CancelManager.FinishedProcessingMessage(e.Id);

            MessageSent?.Invoke(this, e);

            if (e.Error.Failed())
            {
                Logger.LogError($"ID: {e.Id} | Error: {e.Error} | Information:{e.FailureInformation}");
            }
        }

        /// <summary>
        /// Incoming requests are registered with the sending MessageManager, so they can be
        /// cancelled by id like outgoing transfers.
        /// </summary>
        internal void OnFileRequestReceived(MessageManager sender, FileTransferRequestReceivedEventArgs args)
        {
            Logger.LogInfo($"OnFileRequestReceived(); FileInfo = {args.FileInfo}");

            Context.SessionContext.CancelManager.AddProcessingMessage(args.FileId, sender);
            FileTransferRequestReceived?.Invoke(this, args);
        }

        /// <summary>
        /// Maps terminal states to cancel-manager bookkeeping. Canceled, Denied and Failed cancel
        /// the entry, TimeOut cancels the transfer through MessageManager, and Success marks it
        /// finished; other states only raise the event.
        /// </summary>
        internal void OnFileProgressChanged(FileProgressChangedEventArgs e)
        {
            FileProgressChanged?.Invoke(this, e);

            if (e.State == FileTransferState.Canceled ||
                e.State == FileTransferState.Denied ||
                e.State == FileTransferState.Failed)
            {
                Context.SessionContext.CancelManager.CancelMessage(e.Id);
            }

            if (e.State == FileTransferState.TimeOut)
            {
                Logger.LogError($"FileId: {e.Id} File Transfer TimeOut");
                Cancel(e.Id);
            }

            if (e.State == FileTransferState.Success)
            {
                Context.SessionContext.CancelManager.FinishedProcessingMessage(e.Id);
            }
        }

        /// <summary>
        /// Datagrams are not tied to a TCP channel; encrypted ones use the session key with
        /// LowDelay's nonce and encryption type, so they are only readable after a low-delay
        /// handshake. Raw messages pass through unchanged, and any other type is logged and
        /// dropped.
        /// </summary>
        internal void HandleReceivedDatagram(ContinuityPacket packet)
        {
            switch ((PacketType)packet.Type)
            {
                case PacketType.Message:
                    Logger.LogDebug("[" + Device.DeviceId + "] UDP Message received");
                    OnMessageReceived(new MessageReceivedEventArgs()
                    {
                        IsMessage = true,
                        Payload = Cryptography.SessionKeyDecrypt(packet.Payload.ToByteArray(), Context.SessionKey, LowDelay.nonce, LowDelay.encryptionType)
                    }
                    );

                    break;

                case PacketType.RawMessage:
                    Logger.LogDebug("[" + Device.DeviceId + "] UDP Message received");
                    OnMessageReceived(new MessageReceivedEventArgs()
                    {
                        IsMessage = true,
                        Payload = packet.Payload.ToByteArray()
                    }
                    );

                    break;

                default:
                    Logger.LogError($"Wrong datagram type ({(PacketType)packet.Type}).");
                    break;
            }
        }

        private void OnMessageReceived(MessageReceivedEventArgs e)
        {
            MessageReceived?.Invoke(this, e);
        }

        #endregion Wrappers
    }
}
