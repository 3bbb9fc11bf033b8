/*
 * Keeps the peer list shared across a session's connections in sync, both as sender and as
 * receiver. Outgoing rounds go through SendUpdateRequestAsync, which allows one round at a time,
 * skips a round when the connected device set has not changed, and sends to each connection in
 * turn. After each send it waits until ReceiveResponse or a peer disconnect cancels the shared
 * token source, or until a timeout expires. Incoming lists go to ReceiveRequest, which drops guest
 * connections missing from the list, and to ConnectGuestPeers, which adds the new ones. The
 * outcome is stored in result and reported later by SendUpdatePeerListResponse, so the fields
 * source, response, result and the sequence number are shared state that depends on that call
 * order.
 */
namespace McfSdkLib.Session.Connections
{
    using global::McfSdkLib.Logging;
    using global::McfSdkLib.Models;
    using global::McfSdkLib.Models.Enums;
    using global::McfSdkLib.Session.Configuration;
    using global::McfSdkLib.Session.Helpers;
    using global::McfSdkLib.Session.Packet.PeerList;
    using McfSdkLib.Session.Connections.States;
    using McfSdkLib.Support;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    internal class PeerListUpdate : IPeerListUpdate
    {
        /// <summary>
        /// Starts with one free slot, so only one update round runs at a time; the shared source,
        /// response and sequence fields rely on that.
        /// </summary>
        private readonly SemaphoreSlim semaphoreToSendRequest = new SemaphoreSlim(1);

        private readonly SessionContext SessionContext;

        /// <summary>
        /// Replaced for each connection in a round. Cancelling it ends the wait early, either
        /// because a matching response arrived or because the peer disconnected.
        /// </summary>
        private CancellationTokenSource source;

        /// <summary>
        /// Last response value, written by ReceiveResponse and read by the waiting sender after its
        /// wait is cancelled.
        /// </summary>
        private bool response = false;

        /// <summary>
        /// Outcome of the last ReceiveRequest, sent back by SendUpdatePeerListResponse; it stays
        /// false until a request has been handled without error.
        /// </summary>
        internal bool result = false;

        internal PeerSessionKeysMap peerSessionKeysMap;

        /// <summary>
        /// Connected device ids as they were when the last round finished without an exception;
        /// ShouldSkipPeerListUpdate compares against it.
        /// </summary>
        internal List<string> lastConnectedDeviceIds;

        /// <summary>
        /// Incremented once per round, not per connection, so every connection in a round gets the
        /// same number; ReceiveResponse matches replies against it.
        /// </summary>
        internal int updatePeerListSequenceNumber = 0;

        /// <summary>
        /// Ids of guest connections added without being started; GuestPeerConnectingListCheck
        /// removes an id the first time it is checked.
        /// </summary>
        internal List<string> GuestPeerConnectingList = new List<string>();

        public PeerListUpdate(SessionContext sessionContext)
        {
            this.SessionContext = sessionContext;
            this.peerSessionKeysMap = new PeerSessionKeysMap();
            this.lastConnectedDeviceIds = new List<string>();
        }

        /// <summary>
        /// Only the peer list decides what gets disconnected here. Any exception sets result to
        /// false, and that value is what the later response reports.
        /// </summary>
        public void ReceiveRequest(PeerInformation[] peerInformations, StartConnection[] startConnections, int sequence)
        {
            try
            {
                Logger.LogInfo("Checking if any guest peers disconneted");
                var guestPeers = this.GetGuestPeers(peerInformations);
                var connectionsToDisconnect = this.GetConnectionsToDisconnect(guestPeers);
                this.DisconnectGuestPeers(connectionsToDisconnect);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                this.result = false;
                return;
            }
            this.result = true;
        }

        /// <summary>
        /// Picks connecting or connected connections that are not the host and whose device is
        /// absent from the list. Example: host H with A and B connected, and a list holding only A,
        /// yields B. Matching uses List.Contains, so it follows how Device defines equality.
        /// </summary>
        private List<Connection> GetConnectionsToDisconnect(List<Device> guestPeers)
        {
            return this.SessionContext.Connections.Values.Where(c =>
            {
                bool isNotHost = c.Device.DeviceId != this.SessionContext.HostDeviceId;
                bool isConnectingOrConnected = c.IsConnecting() || c.IsConnected();
                bool notFound = !guestPeers.Contains(c.Device);
                return isConnectingOrConnected && isNotHost && notFound;
            }).ToList();
        }

        private List<Device> GetGuestPeers(PeerInformation[] peerInformations)
        {
            List<Device> guestPeers = new List<Device>();
            // A null or empty list returns no devices, which makes every active non-host
            // connection a disconnect candidate.
            if (peerInformations == null || peerInformations.Count() == 0)
            {
                return guestPeers;
            }
            foreach (PeerInformation peer in peerInformations)
            {
                Device device = peer.GetDevice();
                guestPeers.Add(device);
            }
            return guestPeers;
        }

        private void DisconnectGuestPeers(List<Connection> connections)
        {
            // Nothing to disconnect, so nothing is logged.
            if (connections == null || connections.Count == 0)
            {
                return;
            }
            Logger.LogWarn($"{connections.Count()} peer device(s) disconnected");
            foreach (Connection connection in connections)
            {
                // Each connection is closed with SessionDisconnectedByPeer so listeners can tell
                // this disconnect came from the peer list.
                connection.Disconnect(ErrorCode.SessionDisconnectedByPeer);
            }
        }

        /// <summary>
        /// Creates and registers a guest connection for each peer not yet in Connections. When
        /// startConnection is true it awaits the connect; otherwise it records the id for later.
        /// Either way the connection is marked with GuestStatusConnected. An exception stops the
        /// loop, but peers already added stay registered.
        /// </summary>
        public async Task ConnectGuestPeers(PeerInformation[] peerInformations, bool startConnection)
        {
            Logger.LogDebug("[+]");
            try
            {
                if (peerInformations == null || peerInformations.Count() == 0)
                {
                    Logger.LogInfo("There is no device to connect");
                    Logger.LogDebug("[-]");
                    return;
                }
                foreach (PeerInformation peer in peerInformations)
                {
                    Device device = peer.GetDevice();
                    // Device ids already known are skipped, so receiving the same list again adds
                    // no duplicates.
                    if (!this.SessionContext.Connections.ContainsKey(device.DeviceId))
                    {
                        Connection guestConnection = this.CreateGuestConnection(device, peer);
                        this.SessionContext.Connections.TryAdd(device.DeviceId, guestConnection);
                        if (startConnection == true)
                        {
                            await guestConnection.ConnectGuestAsync();
                        }
                        else
                        {
                            // GuestPeerConnectingListCheck consumes this entry later.
                            this.GuestPeerConnectingList.Add(device.DeviceId);
                        }
                        guestConnection.GuestStatusConnected();
                        Logger.LogInfo($"Deviceid - {device.MaskedDeviceId} - added in connetions");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                Logger.LogDebug("[-]");
                return;
            }
            Logger.LogDebug("[-]");
        }

        private Connection CreateGuestConnection(Device device, PeerInformation peer)
        {
            // No host flag is set here: these are peer-to-peer guest links.
            var guestConnection = new Connection(device, this.SessionContext, withAHost: false);

            bool isParseSuccess = IPAddress.TryParse(peer.Ip, out IPAddress ipAddress);
            // The endpoint is null when the IP does not parse, for example the empty string
            // GetPeerInformation writes for a peer without an endpoint.
            guestConnection.Context.EndPoint = isParseSuccess ? new IPEndPoint(ipAddress, peer.TcpPort) : null;
            byte[] sessionKey = ByteArrayHelper.FromHexString(peer.SessionKey);

            // Forwards this connection's status changes to the session-level handler.
            guestConnection.PeerStatusChanged += this.SessionContext.Session.PeerStatusChanged;

            guestConnection.Context.SessionKey = sessionKey;
            return guestConnection;
        }

        /// <summary>
        /// The response value is stored whatever the sequence is, but only a matching sequence
        /// cancels the wait. A mismatched reply leaves the sender waiting until its timeout.
        /// </summary>
        public void ReceiveResponse(bool response, int sequence)
        {
            this.response = response;
            Logger.LogInfo($"Sequence number received: {sequence}");
            Logger.LogInfo($"Sequence number expected: {updatePeerListSequenceNumber}");
            if (sequence == this.updatePeerListSequenceNumber)
            {
                Logger.LogInfo("Sequence number matched");
                this.source?.Cancel();
            }
            else
            {
                Logger.LogError("Sequence number did not match");
            }
        }

        /// <summary>
        /// Runs one update round under the semaphore. Exceptions are logged and not rethrown, and
        /// the semaphore is always released.
        /// </summary>
        public async Task SendUpdateRequestAsync(bool shouldAddStartConnection = true)
        {
            Logger.LogDebug("[+]");
            await this.semaphoreToSendRequest.WaitAsync();
            try
            {
                if (this.ShouldSkipPeerListUpdate())
                {
                    Logger.LogInfo("There were no changes from last peer list sent");
                    Logger.LogWarn("SendUpdatePeerList not called");
                    Logger.LogDebug("[-]");
                    return;
                }
                Logger.LogDebug($"Connections count before sending peer list: {this.SessionContext.Connections.Count}");
                // The snapshot is taken before sending, so ids that connect during the round
                // differ from the stored list and the next call will not skip.
                var connectedDeviceIds = this.peerSessionKeysMap.ConnectedDeviceIds.ToList();
                await SendUpdateRequestForEachConnectionAsync(shouldAddStartConnection);
                // Skipped when an exception is thrown, so a failed round is retried on the next
                // call instead of being treated as unchanged.
                this.lastConnectedDeviceIds = connectedDeviceIds;
                Logger.LogDebug($"Connections count after sending peer list: {this.SessionContext.Connections.Count}");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally
            {
                this.semaphoreToSendRequest.Release();
            }
            Logger.LogDebug("[-]");
        }

        /// <summary>
        /// Returns true only when both lists exist, have the same count and every current id is in
        /// the last snapshot; order is ignored. Example: last [A,B] and now [B,A] means skip; now
        /// [A,C] means send.
        /// </summary>
        private bool ShouldSkipPeerListUpdate()
        {
            if (this.lastConnectedDeviceIds == null ||
                this.peerSessionKeysMap.ConnectedDeviceIds == null ||
                this.peerSessionKeysMap.ConnectedDeviceIds.Count != this.lastConnectedDeviceIds.Count)
            {
                return false;
            }
            foreach (var item in this.peerSessionKeysMap.ConnectedDeviceIds)
            {
                if (!this.lastConnectedDeviceIds.Contains(item))
                {
                    return false;
                }
            }
            return true;
        }

        private async Task SendUpdateRequestForEachConnectionAsync(bool shouldAddStartConnection)
        {
            if (!this.SessionContext.Connections.Values.Any())
            {
                Logger.LogWarn("There is no connection to send the Update Peer List request");
                return;
            }

            // Incremented before the connection checks, so the number advances even when no
            // connection is connected.
            this.updatePeerListSequenceNumber++;
            // Sends to a copy of the ordered connections. The first failure disconnects that
            // connection and ends the round, so the remaining connections get nothing this time.
            foreach (var connection in this.SessionContext.Connections.OrderedConnections.ToList())
            {
                Logger.LogWarn($"Sending Update Peer List ({this.updatePeerListSequenceNumber}) to {connection}");
                if (!connection.State.IsConnected)
                {
                    Logger.LogWarn($"Could not send the Peer List to {connection}, it is not connected.");
                    continue;
                }

                // The IsConnected check after a failed send avoids handling a connection that
                // already dropped during the wait.
                if (!await SendUpdatePeerListRequestAsyncTo(connection, shouldAddStartConnection) && connection.State.IsConnected)
                {
                    connection.HandleDisconnection(ErrorCode.SessionFailedToUpdatePeerList);
                    break;
                }
            }
        }

        /// <summary>
        /// Wraps SendGetPeerListResponse, turning any exception into SessionFailedToUpdatePeerList.
        /// </summary>
        public ErrorCode SendGetResponse(int sequenceNumber, string deviceId)
        {
            Logger.LogDebug("[+]");
            ErrorCode errorCode;
            try
            {
                errorCode = this.SendGetPeerListResponse(sequenceNumber, deviceId);
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
                errorCode = ErrorCode.SessionFailedToUpdatePeerList;
            }
            Logger.LogDebug("[-]");
            return errorCode;
        }

        /// <summary>
        /// Returns true only when a matching response arrives before the timeout and its value is
        /// true.
        /// </summary>
        private async Task<bool> SendUpdatePeerListRequestAsyncTo(Connection connection, bool shouldAddStartConnection)
        {
            var connectionContext = connection?.Context;
            if (connectionContext == null)
            {
                Logger.LogError("Couldn't send the request.");
                Logger.LogDebug("[-]");
                return false;
            }

            try
            {
                connectionContext.Logger.LogDebug("[+]");
                // This is the source that ReceiveResponse and Connection_PeerStatusChanged cancel
                // for the connection now awaited.
                this.source = new CancellationTokenSource();
                // The subscription lets a disconnect during the wait end it at once. It is removed
                // in finally so handlers do not pile up across rounds.
                connection.PeerStatusChanged += Connection_PeerStatusChanged;
                var updateRequest = new UpdateRequestPacket();
                updateRequest.PeerInformations = this.GetPeersInformation(connectionContext);
                if(shouldAddStartConnection)
                {
                    updateRequest.StartConnections = this.GetPeersStartConnection(connection);
                }
                else
                {
                    updateRequest.StartConnections = new StartConnection[0];
                }
                if (!connection.LowDelay.SendUpdatePeerListCommand(updateRequest, connectionContext.SessionKey, updatePeerListSequenceNumber))
                {
                    connectionContext.Logger.LogError("Couldn't send the request.");
                    connectionContext.Logger.LogDebug("[-]");
                    return false;
                }

                connectionContext.Logger.LogInfo("Waiting response...");
                // If the delay finishes normally, the timeout has expired and the result is false;
                // cancellation instead raises OperationCanceledException into the catch below.
                await Task.Delay(ConnectionConfiguration.UpdatePeerListTimeoutInMilliseconds, this.source.Token);
                connectionContext.Logger.LogError(
                    $"Didn't receive the response within {ConnectionConfiguration.UpdatePeerListTimeoutInMilliseconds}ms. - [Thread id: {Thread.CurrentThread.ManagedThreadId}]");
                connectionContext.Logger.LogDebug("[-]");
                return false;
            }
            catch (OperationCanceledException)
            {
                // Cancellation has two sources, so the connection state tells a disconnect apart
                // from a received response.
                if (connection.State.IsDisconnected)
                {
                    connectionContext.Logger.LogError("Could not receive the response, this device is already disconnected.");
                    connectionContext.Logger.LogDebug("[-]");
                    return false;
                }

                connectionContext.Logger.LogInfo($"Response received: {this.response}");
                connectionContext.Logger.LogDebug("[-]");
                return this.response;
            }
            finally
            {
                connection.PeerStatusChanged -= Connection_PeerStatusChanged;
            }
        }

        /// <summary>
        /// Only a transition to Disconnected cancels the wait; other status changes are ignored.
        /// </summary>
        private void Connection_PeerStatusChanged(object sender, PeerStatusChangedEventArgs e)
        {
            if (e.NewStatus == PeerState.Disconnected)
            {
                this.source.Cancel();
            }
        }

        /// <summary>
        /// Reports the result stored by the last ReceiveRequest. It echoes the caller's sequence
        /// number so the requester can match the reply.
        /// </summary>
        public ErrorCode SendUpdatePeerListResponse(int sequenceNumber, string deviceId)
        {
            Logger.LogDebug("[+]");
            if (!this.SessionContext.Connections.TryGetValue(deviceId, out Connection connection))
            {
                Logger.LogError($"Device ID {StringMasker.MaskDeviceId(deviceId)} not found");
                return ErrorCode.SessionDeviceNotFoundError;
            }
            var response = new UpdateResponsePacket();
            response.ReturnValue = this.result;
            Logger.LogInfo($"Sending UpdatePeerList response to {connection.Device.MaskedDeviceId}");
            // The send outcome is not checked; Success means only that the connection was found.
            connection.LowDelay.SendUpdatePeerListResponseCommand(response, connection.Context.SessionKey, sequenceNumber);
            Logger.LogDebug("[-]");
            return ErrorCode.Success;
        }

        private ErrorCode SendGetPeerListResponse(int sequenceNumber, string deviceId)
        {
            Logger.LogDebug("[+]");
            if (!this.SessionContext.Connections.TryGetValue(deviceId, out Connection connection))
            {
                Logger.LogError($"Device ID {StringMasker.MaskDeviceId(deviceId)} not found");
                return ErrorCode.SessionDeviceNotFoundError;
            }
            var connectionContext = connection.Context;
            var response = new GetResponsePacket();
            response.PeerInformations = this.GetPeersInformation(connectionContext);
            Logger.LogWarn($"Sending to {connection}");
            connection.LowDelay.SendGetPeerListResponseCommand(response, connection.Context.SessionKey, sequenceNumber);
            Logger.LogDebug("[-]");
            return ErrorCode.Success;
        }

        /// <summary>
        /// Returns every connected connection other than the one being updated. Example: A, B and C
        /// connected and updating B gives A and C.
        /// </summary>
        private Connection[] GetPeers(ConnectionContext connectionContext)
        {
            return this.SessionContext.Connections.Where(
                other => connectionContext.DeviceId != other.Key)
                .Where(other => other.Value.State.IsConnected)
                .Select(other => other.Value)
                .ToArray();
        }

        internal PeerInformation[] GetPeersInformation(ConnectionContext connectionContext)
        {
            var peers = this.GetPeers(connectionContext);
            return peers
                .Select(
                    peer => this.GetPeerInformation(peer.Context.DeviceId, connectionContext.DeviceId)).ToArray();
        }

        internal StartConnection[] GetPeersStartConnection(Connection connection)
        {
            var startConnections = new StartConnection[] { };
            // Start connections go only to the device last in ConnectedDeviceIds; every other
            // connection gets an empty array.
            if (connection.Device.DeviceId == this.peerSessionKeysMap.ConnectedDeviceIds.LastOrDefault())
            {
                var peers = this.GetPeers(connection.Context);
                startConnections = peers
                    .Select(
                        peer => this.GetStartConnection(peer.Context.DeviceId)).ToArray();
            }
            return startConnections;
        }

        private PeerInformation GetPeerInformation(string peerDeviceId, string updatingDeviceId)
        {
            // The indexer has no fallback, but the ids come from GetPeers, which reads them from
            // the same dictionary.
            var connection = this.SessionContext.Connections[peerDeviceId];
            var peerConnectionContext = connection.Context;
            // The session key belongs to this peer pair, so each recipient gets the key for its
            // own link to the peer.
            var sessionKey = this.peerSessionKeysMap.GetSessionKey(peerDeviceId, updatingDeviceId);

            return new PeerInformation()
            {
                BluetoothMacAddress = connection.Context.BluetoothMac,
                Ip = peerConnectionContext.EndPoint?.Address?.ToString() ?? string.Empty,
                TcpPort = peerConnectionContext.EndPoint?.Port ?? 0,
                SessionKey = ByteArrayHelper.ToHexString(sessionKey),
                DeviceName = connection.Device.DisplayName,
                DeviceType = (int)connection.Device.DeviceType,
                ModelName = connection.Device.ModelName,
                ModelCode = connection.Device.ModelCode
            };
        }

        private StartConnection GetStartConnection(string deviceId)
        {
            var connection = this.SessionContext.Connections[deviceId];
            return new StartConnection()
            {
                BluetoothMacAddress = connection.Device.BtMac
            };
        }

        void IPeerListUpdate.AddDeviceForSessionKeyMap(string deviceId)
        {
            this.peerSessionKeysMap.AddPeer(deviceId);
        }

        void IPeerListUpdate.RemoveDeviceForSessionKeyMap(string deviceId)
        {
            this.peerSessionKeysMap.RemovePeer(deviceId);
        }

        /// <summary>
        /// A one-shot check: it returns true only the first time for an id added without starting,
        /// and removes the id.
        /// </summary>
        bool IPeerListUpdate.GuestPeerConnectingListCheck(string deviceId)
        {
            if (this.GuestPeerConnectingList.Contains(deviceId))
            {
                this.GuestPeerConnectingList.Remove(deviceId);
                return true;
            }
            return false;
        }
    }
}
