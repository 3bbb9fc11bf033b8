/*
 * Manages the app's session: it holds the session state (Closed or Opened) and passes per-device
 * connection work to a ConnectionManager. Both share one SessionContext, which holds the
 * connections, the cancel manager, QoS and the validator. The constructor subscribes to the core's
 * session events, so the core must already be in GlobalContext. UnregisterCoreEvents is the only
 * way to detach again. Peer status changes from the ConnectionManager event and from the
 * ISessionManagerHandler path both go through OnPeerStatusChanged. There a disconnected connection
 * is removed before the app hears of it. Most public calls first check the core's connectivity
 * info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using McfSdkLib.Context;
using McfSdkLib.Core;
using McfSdkLib.Interface;
using McfSdkLib.Logging;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using McfSdkLib.Session.Connections;
using McfSdkLib.Session.Connections.States;
using McfSdkLib.Session.IO;
using McfSdkLib.Session.States;

namespace McfSdkLib.Session
{
    /// <summary>
    /// The app's entry to sessions: opens the session, connects peers through the core and hands out their connections.
    /// </summary>
    internal class SessionManager : ISessionManager, ISessionManagerHandler
    {
        /// <summary>
        /// The ConnectionManager events are relayed through lambdas in the constructor, without a
        /// sender. StateChanged and PeerStatusChanged use this manager as the sender.
        /// </summary>
        public event EventHandler<SessionStateChangedEventArgs> StateChanged;
        public event EventHandler<PeerStatusChangedEventArgs> PeerStatusChanged;
        public event PreConnectionStatusChangedReceivedHandler PreConnectionStatusChanged;
        public event ConnectionRequestReceivedHandler ConnectionRequestReceived;
        public event SessionErrorOccurredHandler SessionErrorOccurred;

        /// <summary>
        /// The session part of the core is captured once at construction. If GlobalContext later
        /// gets a new core, this manager still talks to the old one.
        /// </summary>
        private readonly ICoreSession core;

        /// <summary>
        /// Shared with ConnectionManager. It is built with this manager so the connections can
        /// report back through ISessionManagerHandler.
        /// </summary>
        internal SessionContext Context { get; }
        internal ConnectionManager ConnectionManager { get; }

        /// <summary>
        /// Changes only through ChangeState, in OpenSession and CloseSession.
        /// </summary>
        public SessionState State { get; private set; } = SessionState.Closed;
        public WifiNetworkInterface ConnectedWifiInterface => Context.ConnectedWifiInterface;
        public NetworkTopology ConnectedTopology => Context.ConnectedTopology;

        internal SessionManager()
        {
            core = GlobalContext.Instance.Core.Session;
            core.SessionErrorOccurred += OnSessionErrorOccurred;
            core.DeviceDisconnected += OnDeviceDisconnected;

            // Context must exist before ConnectionManager, which takes it in its constructor.
            Context = new SessionContext(this);
            ConnectionManager = new ConnectionManager(Context);
            ConnectionManager.PeerStatusChanged += OnPeerStatusChanged;
            ConnectionManager.PreConnectionStatusChanged += (btMac, networkType, status) => PreConnectionStatusChanged?.Invoke(btMac, networkType, status);
            ConnectionManager.ConnectionRequestReceived += (device, policy) => ConnectionRequestReceived?.Invoke(device, policy);
        }

        /// <summary>
        /// Order: check preconditions, have the core open the session, then start accepting
        /// connections. State becomes Opened only if accepting also succeeds; otherwise that step's
        /// error is returned.
        /// </summary>
        public int OpenSession()
        {
            ErrorCode error = CheckCoreConnectivityPreConditions();
            if (error.Failed())
            {
                return (int)error;
            }

            if (!core.OpenSession())
            {
                Logger.LogError("Core could not open the session");
                return (int)ErrorCode.McfCoreError;
            }

            error = ConnectionManager.StartAcceptingConnections();
            if (error.Succeeded())
            {
                ChangeState(SessionState.Opened);
            }

            return (int)error;
        }

        /// <summary>
        /// Pending messages are cancelled first, then each connection is dropped by app request.
        /// Accepting stops before the core closes the session. The state becomes Closed whatever
        /// the core returns, and the core's code is the result.
        /// </summary>
        public int CloseSession()
        {
            ErrorCode error = CheckCoreConnectivityPreConditions();
            if (error.Failed())
            {
                return (int)error;
            }

            Context.CancelManager.CancelAllMessages();
            foreach (Connection connection in Context.Connections.Values)
            {
                DisconnectByApp(connection);
            }

            ConnectionManager.StopAcceptingConnections();
            error = core.CloseSession();
            ChangeState(SessionState.Closed);

            return (int)error;
        }

        public IConnectionResult Connect(Device device, ContinuityNetworkPolicy continuityNetworkPolicy)
        {
            // The device and the policy go to the validator before the device's DeviceId is read.
            ErrorCode error = CheckCoreConnectivityPreConditions(nameof(Connect), device, continuityNetworkPolicy);
            if (error.Failed())
            {
                return ConnectionResult.WithError(error);
            }

            return ConnectionManager.Connect(device.DeviceId, continuityNetworkPolicy);
        }

        public int Disconnect(Device device)
        {
            ErrorCode error = CheckCoreConnectivityPreConditions(nameof(Disconnect), device);
            if (error.Failed())
            {
                return (int)error;
            }

            // If the device has no tracked connection, SessionNotFoundError is returned and the
            // core is not called.
            Connection connection = ConnectionManager.GetConnection(device.DeviceId);
            if (connection == null)
            {
                Logger.LogError($"No connection with {device.MaskedDeviceId}");
                return (int)ErrorCode.SessionNotFoundError;
            }

            return (int)DisconnectByApp(connection);
        }

        /// <summary>
        /// The local connection is dropped first, with SessionDeviceDisconnectedByApp. The core is
        /// asked to disconnect only if that succeeds.
        /// </summary>
        private static ErrorCode DisconnectByApp(Connection connection)
        {
            ErrorCode error = connection.Disconnect(ErrorCode.SessionDeviceDisconnectedByApp);
            if (error.Succeeded())
            {
                connection.CallCoreDisconnect(ErrorCode.SessionDeviceDisconnectedByApp);
            }

            return error;
        }

        /// <summary>
        /// Acquire and release share PreConnection and differ only in the core method they pass in.
        /// </summary>
        public int AcquirePreConnection(string deviceId)
        {
            return PreConnection(deviceId, core.AcquirePreConnection);
        }

        public int ReleasePreConnection(string deviceId)
        {
            return PreConnection(deviceId, core.ReleasePreConnection);
        }

        /// <summary>
        /// CallerMemberName gives the validator the public method's name, such as
        /// "AcquirePreConnection". A device id with no Bluetooth MAC gives
        /// SessionDeviceNotFoundError.
        /// </summary>
        private int PreConnection(string deviceId, Func<string, ErrorCode> coreCall, [CallerMemberName] string member = "")
        {
            ErrorCode error = CheckCoreConnectivityPreConditions(member, deviceId);
            if (error.Failed())
            {
                return (int)error;
            }

            string btMac = GlobalContext.Instance.DeviceHelper.GetBluetoothMac(deviceId);
            if (string.IsNullOrEmpty(btMac))
            {
                return (int)ErrorCode.SessionDeviceNotFoundError;
            }

            return (int)coreCall(btMac);
        }

        public int ResponseConnection(ConnectionResponseStatus response, string deviceId)
        {
            // No precondition check here; the ConnectionManager handles the response itself.
            return ConnectionManager.ResponseConnection(response, deviceId);
        }

        public int Cancel(int id)
        {
            ErrorCode error = CheckCoreConnectivityPreConditions();
            if (error.Failed())
            {
                return (int)error;
            }

            // The id is the one used to register a message with the cancel manager, and its result
            // is returned as an int.
            return (int)Context.CancelManager.CancelMessage(id);
        }

        /// <summary>
        /// No precondition check. Builds a new list of only the connections whose IsConnected is
        /// true.
        /// </summary>
        public List<Device> GetConnectedPeerList()
        {
            return Context.Connections.Values.Where(connection => connection.IsConnected()).Select(connection => connection.Device).ToList();
        }

        /// <summary>
        /// Always returns true. The policy is keyed by message type and traffic type together with
        /// its DSCP byte.
        /// </summary>
        public bool ApplyQoSPolicy(MessageType messageType, TrafficType trafficType, byte dscp)
        {
            Context.QoSManager.AddPolicy(messageType, trafficType, dscp);
            return true;
        }

        public Task<bool> ApplyQoSPolicyAsync(MessageType messageType, TrafficType trafficType, byte dscp)
        {
            // Runs the synchronous call on the thread pool, so the result is always true as well.
            return Task.Run(() => ApplyQoSPolicy(messageType, trafficType, dscp));
        }

        public bool RemoveQoSPolicy(MessageType messageType, TrafficType trafficType)
        {
            Context.QoSManager.RemovePolicy(messageType, trafficType);
            return true;
        }

        public Task<bool> RemoveQoSPolicyAsync(MessageType messageType, TrafficType trafficType)
        {
            return Task.Run(() => RemoveQoSPolicy(messageType, trafficType));
        }

        internal Connection GetConnection(Device device)
        {
            // A null device gives null rather than throwing.
            return device == null ? null : ConnectionManager.GetConnection(device.DeviceId);
        }

        /// <summary>
        /// The connections report through this path and reach the same handler as the
        /// ConnectionManager event, so both are handled the same way.
        /// </summary>
        void ISessionManagerHandler.PeerStatusChanged(object sender, PeerStatusChangedEventArgs e)
        {
            OnPeerStatusChanged(sender, e);
        }

        private void OnPeerStatusChanged(object sender, PeerStatusChangedEventArgs e)
        {
            // a disconnected connection leaves first: the app may connect that device again as it hears of it
            if (e.NewStatus == PeerState.Disconnected)
            {
                ConnectionManager.OnDisconnected(e.Connection.Device.DeviceId);
            }

            PeerStatusChanged?.Invoke(this, e);
        }

        /// <summary>
        /// The core dropped the device. Only the local connection is disconnected, with the core's
        /// reason, and nothing is sent back to the core. Unknown ids are ignored.
        /// </summary>
        private void OnDeviceDisconnected(string deviceId, ErrorCode disconnectReason)
        {
            Logger.LogWarn($"Core disconnected {Support.StringMasker.MaskDeviceId(deviceId)}: {disconnectReason.ToLongString()}");
            ConnectionManager.GetConnection(deviceId)?.Disconnect(disconnectReason);
        }

        /// <summary>
        /// Leaves the core's events (Finalize): the core holds its handlers, so this manager would live on with it.
        /// </summary>
        internal void UnregisterCoreEvents()
        {
            // Removes the same methods that the constructor added, so the core no longer calls
            // into this manager.
            core.SessionErrorOccurred -= OnSessionErrorOccurred;
            core.DeviceDisconnected -= OnDeviceDisconnected;
            ConnectionManager.UnregisterCoreEvents();
        }

        private void OnSessionErrorOccurred(CoreResult coreResult)
        {
            // Logged first, then passed to the app unchanged.
            Logger.LogError($"Session error: {coreResult.ToLongString()}");
            SessionErrorOccurred?.Invoke(coreResult);
        }

        /// <summary>
        /// Raises the event even when the state does not change. For example, a second CloseSession
        /// reports Closed to Closed.
        /// </summary>
        private void ChangeState(SessionState newState)
        {
            SessionState oldState = State;
            State = newState;
            StateChanged?.Invoke(this, new SessionStateChangedEventArgs(oldState, newState));
        }

        private ErrorCode CheckCoreConnectivityPreConditions([CallerMemberName] string member = "", params object[] parameters)
        {
            // Uses the shared validator with the global core info, not the info of the core this
            // manager captured.
            return Context.CommonValidator.CheckPreConditions(member, CoreConnectivityManager.Instance.Info, parameters);
        }
    }
}
