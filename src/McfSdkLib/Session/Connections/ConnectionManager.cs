/*
 * Keeps one Connection per remote device in SessionContext.Connections, keyed by device id, and
 * drives those connections from core session events and from a TCP server listener and a UDP
 * datagram listener. Outgoing requests start in Connect and complete in
 * OnRequestConnectionCompletedReceived. Incoming requests create a Connection in
 * OnConnectionRequestReceived, are answered through ResponseConnection, and complete when both the
 * core's response and the peer's TCP socket have arrived. Whichever of those two arrives first is
 * stored on the Connection, and the second one runs ProcessIncomingConnectionAsync. Datagrams and
 * sockets are matched to a device by comparing their IP with each connection's stored endpoint.
 * OnDisconnected removes entries and applies the star-topology cleanup.
 */
using McfSdkLib.Context;
using McfSdkLib.Core;
using McfSdkLib.Core.Events;
using McfSdkLib.Models;
using McfSdkLib.Models.Connection;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using McfSdkLib.Session.Connections.States;
using McfSdkLib.Session.Packet;
using McfSdkLib.Support;
using static McfSdkLib.Logging.Logger;
using static McfSdkLib.Session.Connections.States.PeerState;
using McfSdkLib.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace McfSdkLib.Session.Connections
{
    /// <summary>
    /// Component in charge of handling all kind of connections with the application peers.
    /// </summary>
    internal class ConnectionManager
    {

        /// <summary>
        /// The session context this instance belongs to.
        /// </summary>
        private readonly SessionContext SessionContext = null;

        /// <summary>
        /// Server socket for this session.
        /// </summary>
        internal SessionServerListener ServerListener = null;

        /// <summary>
        /// UDP server socket for this session.
        /// </summary>
        private readonly SessionDatagramListener DatagramListener = null;

        /// <summary>
        /// 接続先端末とWIFIを介して通信するときに使用するネットワークインターフェイス
        /// </summary>
        internal WifiNetworkInterface SelectedWifiInterface { get; private set; } = WifiNetworkInterface.Invalid;

        /// <summary>
        /// 選択済みのネットワークトポロジー
        /// </summary>
        internal NetworkTopology SelectedNetworkTopology { get; private set; } = NetworkTopology.NotSelected;

        /// <summary>
        /// Bluetooth経由で近接通信が確立したdeviceIdのリスト
        /// </summary>
        internal List<string> PreConnectionsWithBtType { get; } = new List<string>();

        /// <summary>
        /// 近接通信の状態変更の通知
        /// </summary>
        public event PreConnectionStatusChangedReceivedHandler PreConnectionStatusChanged;

        /// <summary>
        /// 接続要求受信の通知
        /// </summary>
        public event ConnectionRequestReceivedHandler ConnectionRequestReceived;

        /// <summary>
        /// PeerStateの変更の通知
        /// </summary>
        public event EventHandler<PeerStatusChangedEventArgs> PeerStatusChanged;

        /// <summary>
        /// サーバーソケットのエラーの通知
        /// </summary>
        public event EventHandler ServerError;

        /// <summary>
        /// <see cref="McfSdkLib.Context.GlobalContext"/>
        /// </summary>
        private readonly GlobalContext ContextGlobal = GlobalContext.Instance;

        /// <summary>
        /// Connection manager constructor.
        /// </summary>
        /// <param name="sessionContext"></param>
        internal ConnectionManager(SessionContext sessionContext)
        {
            SessionContext = sessionContext;
            // CreateDatagramListener writes UDPServerPort into SessionContext, so the context has
            // to be assigned before it.
            DatagramListener = CreateDatagramListener();
            ServerListener = CreateSessionListener();
            // Core events are subscribed last, so no core callback can reach this instance before
            // both listeners exist.
            RegisterCoreEvents();
        }

        /// <summary>
        /// UnregisterCoreEvents
        /// </summary>
        ~ConnectionManager()
        {
            // UnregisterCoreEvents checks Core and Session for null, so this call does nothing if
            // the core has already gone away.
            UnregisterCoreEvents();
        }

        /// <summary>
        /// (拒否された場合通知されない)
        /// 複数の端末と通信が可能なネットワークトポロジーの場合、新しい端末との通信接続を受け付ける設定をする.
        /// </summary>
        /// <returns><see cref="McfSdkLib.Models.Enums.ErrorCode"/></returns>
        internal ErrorCode StartAcceptingConnections()
        {
            LogInfo("OpenServerSocket()");

            try
            {
                // The handler is attached before Start, so listener errors are forwarded as
                // ServerError from the moment the listener runs.
                ServerListener.OnError += SessionServerListener_OnError;
                ServerListener.Start(ProtocolType.Tcp, 100);
                // The TCP port is read only after Start. It is published in the session context
                // and later sent to peers through RequestConnect and ResponseConnection.
                SessionContext.TCPServerPort = ServerListener.Port;
                DatagramListener.Start();
                LogInfo($"Open server socket port: {SessionContext.TCPServerPort}");
            }
            catch (Exception ex)
            {
                LogException(ex);
                // The handler is detached on failure as well. A later successful call then leaves
                // one subscription and not two.
                ServerListener.OnError -= SessionServerListener_OnError;
                ServerListener.Stop();
                return ErrorCode.SessionExecutionError;
            }
            return ErrorCode.Success;
        }

        private void SessionServerListener_OnError()
        {
            // ServerError is raised with this manager as sender and null event arguments.
            ServerError?.Invoke(this, null);
        }

        /// <summary>
        /// 複数の端末と通信が可能なネットワークトポロジーのとき、新しい端末との通信接続を拒否する設定をする.
        /// 既に確立されている通信は切断されない.
        /// </summary>
        /// <returns><see cref="McfSdkLib.Models.Enums.ErrorCode"/></returns>
        internal ErrorCode StopAcceptingConnections()
        {
            LogInfo("CloseServerSocket()");

            LogInfo("Stop listeners");
            // The handler is detached here to mirror StartAcceptingConnections, so repeated
            // start/stop cycles keep at most one subscription.
            ServerListener.OnError -= SessionServerListener_OnError;
            ServerListener.Stop();
            DatagramListener.Stop();
            return ErrorCode.Success;
        }

        #region core event

        internal void OnPreConnectionStatusChanged(
            int appId,
            string deviceBtMac,
            NetworkType networkType,
            PreConnectionStatus status)
        {
            // Only Bluetooth pre-connections are tracked. They are stored as device ids derived
            // from the MAC so that Connection_PeerStatusChanged can match them against
            // Connection.Device.DeviceId. A repeated Connected adds a duplicate entry, and each
            // Disconnected removes one entry. Other statuses leave the list unchanged, and
            // subscribers are notified for every network type.
            if (networkType == NetworkType.Bluetooth)
            {
                if (status == PreConnectionStatus.Connected)
                {
                    PreConnectionsWithBtType.Add(new MacAddress(deviceBtMac).ToDeviceId());
                }
                else if (status == PreConnectionStatus.Disconnected)
                {
                    PreConnectionsWithBtType.Remove(new MacAddress(deviceBtMac).ToDeviceId());
                }
            }
            PreConnectionStatusChanged?.Invoke(deviceBtMac, networkType, status);
            LogDebug($"appId: {appId}, deviceBtMac: {StringMasker.MaskMacAddress(deviceBtMac)}, networkType: {networkType}, status: {status}");
        }

        /// <summary>
        /// Handles the core's answer to a request started by Connect. It then either completes the
        /// connection, retries after reopening the core session, or forces the connection down.
        /// </summary>
        internal void OnRequestConnectionCompletedReceived(string deviceId, byte[] sessionKey, ConnectionInfoResponse connectionInfoResponse)
        {
            var connection = GetConnection(deviceId);
            if (connection == null)
            {
                LogWarn($"[{StringMasker.MaskDeviceId(deviceId)}] Connection does not exist");
                return;
            }

            LogWarn(
                $"[{connection.Device.MaskedDeviceId}] On Request Connection Completed Received " +
                $"({connectionInfoResponse.SelectedWifiInterface})");

            // If not currently connecting and if it can't cancel connection retry, abort this operation
            if (!connection.connectionRequestRetryManager.Cancel())
            {
                // The retry could not be cancelled here. A connection that is not connecting gets
                // the core disconnect, and in every such case the method stops.
                if (!connection.State.IsConnecting)
                {
                    LogInfo("Called while connection was not requested");

                    // Disconnect device as this was not requested to us
                    ContextGlobal.Core.Session.Disconnect(
                        ContextGlobal.DeviceHelper.GetBluetoothMac(deviceId),
                        ErrorCode.SessionDeviceDisconnectedNotSupported);
                }
                return;
            }

            if (connectionInfoResponse.CoreResult == CoreResult.SessionNotCreated)
            {
                LogError($"Received error status: {nameof(CoreResult.SessionNotCreated)} ({StringMasker.MaskDeviceId(deviceId)})");

                // This request ends here (its connection leaves): a new one is made if the session opens
                connection.ForceDisconnect(connectionInfoResponse.CoreResult);

                // Discard operation if cannot open session
                if (ContextGlobal.Core.Session.OpenSession())
                {
                    // The new attempt reuses the network policy already stored in the session
                    // context. It goes through all of Connect's validations again.
                    Connect(deviceId, this.SessionContext.ContinuityNetworkPolicy);
                }
                else
                {
                    LogInfo($"OpenCoreSession failed. Aborting {StringMasker.MaskDeviceId(deviceId)} connection request.");
                }
                return;
            }

            LogWarn($"Checking core answer {connectionInfoResponse.CoreResult}");
            // A refusal from the peer or a missing session key ends the attempt with the core's
            // result code.
            if (!CheckConnectionParameters(sessionKey, connectionInfoResponse))
            {
                connection.ForceDisconnect(connectionInfoResponse.CoreResult);
                if (connectionInfoResponse.CoreResult == CoreResult.ResponseRejectAlreadyConnected)
                {
                    // 切断要求にApplicationエラーで返しているため、デバイス側の接続情報に変更はない
                    // 新たにToC設定された、切断を要求したアプリは0xDXXX_XXXで例外となる
                    // それ以外のアプリは無事にConnectionStatus.Connectedを受信する

                    LogError($"Disconnecting device from core");
                    if (ContextGlobal.Core.Session.Disconnect(ContextGlobal.DeviceHelper.GetBluetoothMac(deviceId), ErrorCode.SessionDeviceDisconnectedByApp).Failed())
                    {
                        LogError($"Couldn't disconnect");
                    }
                }
                return;
            }

            // The connection proceeds with the core's response and session key. HostDeviceId is
            // cleared on this requesting side, so OnDisconnected does not treat a peer from this
            // path as the star host.
            connection.Connect(connectionInfoResponse, sessionKey);
            SessionContext.HostDeviceId = string.Empty;
        }

        /// <summary>
        /// Answers a connection request received through OnConnectionRequestReceived and returns an
        /// ErrorCode as an int. It checks, in order, the core preconditions, a known Bluetooth MAC
        /// for the device, and an existing Connection.
        /// </summary>
        public int ResponseConnection(ConnectionResponseStatus response, string deviceId)
        {
            LogWarn($"Response connect to {StringMasker.MaskDeviceId(deviceId)} with {response} response");
            // The member name is passed explicitly here, so CallerMemberName does not supply
            // "ResponseConnection".
            ErrorCode error = CheckCoreConnectivityPreConditions("ResponseConnected", new object[] { response, deviceId });
            if (error.Failed())
            {
                LogError(error.ToLongString());
                return (int)error;
            }

            if (string.IsNullOrEmpty(ContextGlobal.DeviceHelper.GetBluetoothMac(deviceId)))
            {
                error = ErrorCode.SessionNotFoundError;
                LogError($"Could not found a device for {StringMasker.MaskDeviceId(deviceId)}: return {error.ToLongString()}");
                return (int)error;
            }

            Connection connection = GetConnection(deviceId);
            if (connection == null)
            {
                LogError($"No connection found with this deviceId {StringMasker.MaskDeviceId(deviceId)}.");
                return (int)ErrorCode.SessionIllegalStateError;
            }

            // The requester is recorded as host before responding. If this peer later disconnects
            // in a star topology, OnDisconnected calls HandleHostDisconnection.
            SessionContext.HostDeviceId = deviceId;
            return (int)connection.ResponseConnection(response, ServerListener.Port, SessionContext.ContinuityNetworkPolicy);
        }

        /// <summary>
        /// 接続の通知
        /// </summary>
        /// <param name="device"><see cref="McfSdkLib.Models.Device"/></param>
        /// <param name="networkPolicy">接続ポリシー <see cref="McfSdkLib.Models.Policy.ContinuityNetworkPolicy"/></param>
        internal void OnConnectionRequestReceived(Device device, ContinuityNetworkPolicy networkPolicy)
        {
            LogWarn($"Connection request received from {device?.MaskedDeviceId} with {networkPolicy}");
            LogDebug(device?.ToLongString() ?? "");
            LogDebug(networkPolicy?.HostInformationToString() ?? "");
            LogDebug(networkPolicy?.GuestInformationToString() ?? "");
            // The policy is stored even when device is null. In that case no connection is created
            // and no event is raised.
            SessionContext.ContinuityNetworkPolicy = networkPolicy;

            if (device != null)
            {
                // The true argument marks this as a connection requested by the peer, while
                // Connect passes false. TryAdd keeps any existing entry for the id. The new object
                // is still subscribed and reported.
                Connection newConnection = new Connection(device, SessionContext, true);
                SessionContext.Connections.TryAdd(device.DeviceId, newConnection);
                newConnection.PeerStatusChanged += Connection_PeerStatusChanged;
                ConnectionRequestReceived?.Invoke(device, networkPolicy);
            }
        }

        /// <summary>
        /// PeerStateの通知
        /// </summary>
        /// <param name="sender">子</param>
        /// <param name="e"><see cref="PeerStatusChangedEventArgs"/></param>
        internal void Connection_PeerStatusChanged(object sender, PeerStatusChangedEventArgs e)
        {
            // Once a peer reached over a Bluetooth pre-connection is fully Connected, the core
            // pre-connection is released. The id stays in PreConnectionsWithBtType until a
            // Disconnected pre-connection status removes it.
            if (e.NewStatus == Connected && PreConnectionsWithBtType.Contains(e.Connection.Device.DeviceId))
            {
                ErrorCode result = ContextGlobal.Core.Session.ReleasePreConnection(e.Connection.Device.BtMac);
                LogWarn("PreConnection is Bt: Release PreConnection" +
                    " - deviceId: " + e.Connection.Device.MaskedDeviceId +
                    ", Result: " + result.ToLongString());
            }
            // The event is re-raised with this manager as sender, so subscribers see one source
            // for all connections.
            PeerStatusChanged?.Invoke(this, e);
        }
        #endregion

        /// <summary>
        /// The caller's member name is filled in by the compiler unless a value is given. It is
        /// validated together with the core info and the parameters.
        /// </summary>
        internal ErrorCode CheckCoreConnectivityPreConditions([CallerMemberName] string member = "", params object[] parameters)
        {
            MCFInfo coreInfo = CoreConnectivityManager.Instance.Info;
            return SessionContext.CommonValidator.CheckPreConditions(member, coreInfo, parameters);
        }

        #region Busines

        /// <summary>
        /// Validates and then starts an outgoing connection. The checks run in this order: a known
        /// device id, no existing entry for the device, the desired Wi-Fi interface in the policy,
        /// and topology compatibility. Each check returns a result with only an error.
        /// </summary>
        internal IConnectionResult Connect(string deviceId, ContinuityNetworkPolicy continuityNetworkPolicy)
        {
            // Error check
            LogInfo("Continuity network policy = " + continuityNetworkPolicy.HostInformationToString());
            ErrorCode error;
            if (!ContextGlobal.DeviceHelper.IsValidDeviceId(deviceId))
            {
                error = ErrorCode.SessionDeviceNotFoundError;
                LogError($"Could not found a device for deviceId {StringMasker.MaskDeviceId(deviceId)}: return {error.ToLongString()}");
                return ConnectionResult.WithError(error);
            }

            // One entry per device id is kept, so a second Connect for a device already present is
            // refused whatever state that connection is in.
            if (SessionContext.Connections.ContainsKey(deviceId))
            {
                error = ErrorCode.SessionIllegalStateError;
                LogError($"Device {StringMasker.MaskDeviceId(deviceId)} is {SessionContext.Connections[deviceId].State}: return {error.ToLongString()}");
                return ConnectionResult.WithError(error);
            }

            error = continuityNetworkPolicy.CheckDesiredWifiInterface();
            if (error.Failed())
            {
                return ConnectionResult.WithError(error);
            }

            LogInfo("Continuity network policy after validations = " + continuityNetworkPolicy.HostInformationToString());

            // The topology check runs only when other connections exist. The first connection of
            // the session is not constrained by an existing topology.
            if (SessionContext.Connections.Any())
            {
                error = continuityNetworkPolicy.CheckNetworkTopology(SessionContext.ConnectedTopology);
                if (error.Failed())
                {
                    return ConnectionResult.WithError(error);
                }
            }

            Device device = ContextGlobal.DeviceHelper.GetDevice(deviceId);
            if (device != null)
            {
                // Calls to core
                this.SessionContext.ContinuityNetworkPolicy = continuityNetworkPolicy;
                // The connection is added and subscribed before RequestConnect, so status changes
                // raised during the request already reach Connection_PeerStatusChanged. The result
                // carries the connection even when RequestConnect returns a failure code.
                Connection newConnection = new Connection(device, SessionContext, false);
                SessionContext.Connections.TryAdd(deviceId, newConnection);
                newConnection.PeerStatusChanged += Connection_PeerStatusChanged;
                error = newConnection.RequestConnect(ServerListener.Port, continuityNetworkPolicy);
                return new ConnectionResult
                {
                    Connection = newConnection,
                    Error = (int)error
                };
            }
            else
            {
                return ConnectionResult.WithError(ErrorCode.SessionDeviceNotFoundError);
            }
        }

        /// <summary>
        /// Returns null for an unknown id instead of throwing, and most callers rely on that null
        /// check.
        /// </summary>
        internal Connection GetConnection(string deviceId)
        {
            return SessionContext.Connections.ContainsKey(deviceId) ? SessionContext.Connections[deviceId] : null;
        }

        /// <summary>
        /// Acceptance is checked before the key. A refused answer therefore logs the refusal even
        /// when the key is also null.
        /// </summary>
        internal bool CheckConnectionParameters(byte[] sessionKey, ConnectionInfoResponse connectionInfoResponse)
        {
            if (!connectionInfoResponse.Accept)
            {
                LogWarn($"Connection refused by the other device");
                return false;
            }

            if (sessionKey == null)
            {
                LogInfo($"SessionKey is null");
                return false;
            }

            return true;
        }


        /// <summary>
        /// Scans all connections and skips those with no endpoint yet. It returns the key of the
        /// first whose endpoint address equals ip, or null when none matches.
        /// </summary>
        internal string GetDeviceIdFromIp(IPAddress ip)
        {
            return (from x in SessionContext.Connections where x.Value.Context.EndPoint != null && x.Value.Context.EndPoint.Address.Equals(ip) select x.Key).FirstOrDefault();
        }

        /// <summary>
        /// Runs for each socket accepted by the TCP listener. The socket is mapped to a connection
        /// through its remote IP, so the connection's endpoint must already be set.
        /// </summary>
        private async void OnNewConnection(SessionServerListener listener, Socket socket)
        {
            LogDebug("[+]");

            IPAddress ip = (socket?.RemoteEndPoint as IPEndPoint)?.Address;

            // Without a remote endpoint the socket cannot be matched, so the method logs and
            // returns.
            if (ip == null)
            {
                LogInfo("Socket RemoteEndPoint is null");
                LogDebug("[-]");
                return;
            }

            var deviceId = GetDeviceIdFromIp(ip);
            if (string.IsNullOrEmpty(deviceId))
            {
                LogInfo($"{ip} does not correspond with any device id");
                socket.Close();
                LogDebug("[-]");
                return;
            }

            var connection = this.GetConnection(deviceId);
            if (connection == null)
            {
                LogInfo($"MessageManager with deviceId {StringMasker.MaskDeviceId(deviceId)} not found");
                socket.Close();
                LogDebug("[-]");
                return;
            }

            // The socket may arrive before the core's response. It is then kept on the connection,
            // and OnResponseConnectionCompletedReceived finishes the handshake with it once the
            // key arrives.
            if (connection.Context.SessionKey == null)
            {
                LogInfo($"{connection.Context.Device.MaskedDeviceId} socket connected. Waiting for SessionKey (OnResponseConnectionCompleted...)");
                connection.AcceptingSocket = socket;
            }
            else
            {
                // Both socket and key are present, so the handshake runs now with the local UDP
                // port. A failure disconnects the connection with that error.
                var error = await connection.ProcessIncomingConnectionAsync(socket, connection.Context.SessionKey, SessionContext.UDPServerPort);
                if (error.Failed())
                {
                    connection.Disconnect(error);
                }
            }

            LogDebug("[-]");
        }

        /// <summary>
        /// Handles the core's completion of a ResponseConnection answer and pairs it with the
        /// peer's TCP socket.
        /// </summary>
        internal async void OnResponseConnectionCompletedReceived(string deviceId, byte[] sessionKey, ConnectionInfoResponse connectionInfoResponse)
        {
            string maskedDeviceId = StringMasker.MaskDeviceId(deviceId);
            LogWarn($"OnResponseConnectionCompleted received from {maskedDeviceId} with {connectionInfoResponse}");

            // Unlike the request path, only the core session is reopened here. The response is not
            // repeated, and no connection is disconnected at this point.
            if (connectionInfoResponse.CoreResult == CoreResult.SessionNotCreated)
            {
                LogError($"Received error status: {nameof(CoreResult.SessionNotCreated)} ({maskedDeviceId})");

                // Discard operation if cannot open session
                if (!ContextGlobal.Core.Session.OpenSession())
                {
                    LogInfo($"OpenCoreSession failed. Aborting {maskedDeviceId} response connect.");
                }
                return;
            }

            Connection connection = GetConnection(deviceId);
            if (connection == null)
            {
                LogError($"Connection with deviceId {maskedDeviceId} not found");
                return;
            }

            if (!CheckConnectionParameters(sessionKey, connectionInfoResponse))
            {
                connection.ForceDisconnect(connectionInfoResponse.CoreResult);
                return;
            }

            // No socket has arrived yet. The key and endpoint are stored, and the endpoint is what
            // lets OnNewConnection map the socket's IP to this device.
            if (connection.AcceptingSocket == null)
            {
                LogInfo($"{maskedDeviceId} session key received. Waiting for socket connection (OnNewConnection)...");
                connection.Context.SessionKey = sessionKey;
                connection.Context.EndPoint = connectionInfoResponse.IpEndPoint;
            }
            else
            {
                var error = await connection.ProcessIncomingConnectionAsync(connection.AcceptingSocket, sessionKey, SessionContext.UDPServerPort);
                if (error.Failed())
                {
                    connection.Disconnect(error);
                }
                // The stored socket is cleared after processing, whether or not the handshake
                // succeeded.
                connection.AcceptingSocket = null;
            }
        }

        /// <summary>
        /// The new-connection handler is attached here. Listening itself starts only in
        /// StartAcceptingConnections.
        /// </summary>
        private SessionServerListener CreateSessionListener()
        {
            var sessionListener = new SessionServerListener();
            sessionListener.OnNewConnection += OnNewConnection;
            return sessionListener;
        }

        private SessionDatagramListener CreateDatagramListener()
        {
            var datagramListener = new SessionDatagramListener();
            // The UDP port is available as soon as the listener object exists, before Start. The
            // TCP port, by contrast, is read after Start.
            SessionContext.UDPServerPort = datagramListener.Port;
            datagramListener.DatagramReceived += OnDatagramReceived;
            return datagramListener;
        }
        #endregion

        /// <summary>
        /// Subscribes the four core session events. UnregisterCoreEvents removes exactly these four
        /// handlers.
        /// </summary>
        private void RegisterCoreEvents()
        {
            ContextGlobal.Core.Session.PreConnectionStatusChanged += OnPreConnectionStatusChanged;
            ContextGlobal.Core.Session.RequestConnectionCompletedReceived += OnRequestConnectionCompletedReceived;
            ContextGlobal.Core.Session.ConnectionRequestReceived += OnConnectionRequestReceived;
            ContextGlobal.Core.Session.ResponseConnectionCompletedReceived += OnResponseConnectionCompletedReceived;
        }

        internal void UnregisterCoreEvents()
        {
            if (ContextGlobal.Core?.Session != null)
            {
                ContextGlobal.Core.Session.PreConnectionStatusChanged -= OnPreConnectionStatusChanged;
                ContextGlobal.Core.Session.RequestConnectionCompletedReceived -= OnRequestConnectionCompletedReceived;
                ContextGlobal.Core.Session.ConnectionRequestReceived -= OnConnectionRequestReceived;
                ContextGlobal.Core.Session.ResponseConnectionCompletedReceived -= OnResponseConnectionCompletedReceived;
            }
        }

        /// <summary>
        /// Handles each received UDP datagram. The sender's IP is mapped to a device, the datagram
        /// is parsed as a ContinuityPacket, and the packet is passed to that device's connection.
        /// </summary>
        private void OnDatagramReceived(IPEndPoint sender, byte[] datagram)
        {
            try
            {
                string deviceId = GetDeviceIdFromIp(sender.Address);

                // A lookup that yields MacAddress.Default is rejected before the empty-id check.
                if (deviceId == MacAddress.Default)
                {
                    LogError("Datagram received from invalid address.");
                    return;
                }
                if (string.IsNullOrEmpty(deviceId))
                {
                    LogError("IP received does not correspond with any device id");
                    return;
                }

                // Parse errors and handler exceptions are caught below and only logged. A packet
                // whose device has no connection is dropped by the null-conditional call.
                var continuityPacket = ContinuityPacket.Parser.ParseFrom(datagram);
                GetConnection(deviceId)?.HandleReceivedDatagram(continuityPacket);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        /// <summary>
        /// Removes a device's connection after disconnection and applies star-topology cleanup. On
        /// the host it updates the peer list, and on a guest it reacts to losing the host.
        /// </summary>
        internal void OnDisconnected(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                LogError($"DeviceId {StringMasker.MaskDeviceId(deviceId)} not found");
                return;
            }
            // The topology is read before TryRemove, while the device's entry is still in the
            // collection.
            NetworkTopology networkTopology = SessionContext.Connections.GetNetworkTopology(deviceId);
            Connection connection = GetConnection(deviceId);
            if (connection != null)
            {
                // The manager's handler is detached so the removed connection no longer raises
                // PeerStatusChanged through this manager.
                connection.PeerStatusChanged -= Connection_PeerStatusChanged;
            }
            SessionContext.Connections.TryRemove(deviceId, out Connection _);

            if (networkTopology == NetworkTopology.Star && SessionContext.IsHost)
            {
                SessionContext.PeerListUpdate.RemoveDeviceForSessionKeyMap(deviceId);
                // The peer list update is sent on a background task, and this method does not wait
                // for it.
                _ = Task.Run(async () =>
                {
                    await SessionContext.PeerListUpdate.SendUpdateRequestAsync(false);
                });
            }
            else if (networkTopology == NetworkTopology.Star && deviceId == SessionContext.HostDeviceId)
            {
                HandleHostDisconnection();
            }
        }

        /// <summary>
        /// Disconnects every remaining connection that is connected or connecting with
        /// SessionDisconnectedByPeer, and leaves others untouched. OnDisconnected calls it when the
        /// star host is lost.
        /// </summary>
        internal void HandleHostDisconnection()
        {
            LogDebug("[+]");

            foreach (Connection connection in SessionContext.Connections.Values)
            {
                if (connection.IsConnected() || connection.IsConnecting())
                {
                    connection.Disconnect(ErrorCode.SessionDisconnectedByPeer);
                }
            }

            LogDebug("[-]");
        }
    }
}
