/*
 * Public entry point of the SDK. It covers initialization and finalization, local device and
 * connectivity status, core version checks, Wi-Fi Direct status and app actions, and gives access
 * to the session, discovery, simple-message, resource-sharing and stream-server managers. Status
 * and error changes are pushed through its events.
 */
using McfSdkLib.Models;
using McfSdkLib.Models.Connection;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.WifiDirect;
using McfSdkLib.Stream;
using System;
using System.Threading.Tasks;
using McfSdkLib.Utility;

namespace McfSdkLib.Interface
{
    public interface IMcfSdk
    {
        event EventHandler CoreStatusChanged;
        event EventHandler<ConnectivityStatusEventArgs> ConnectivityStatusChanged;
        event EventHandler<ConnectivityStatusEventArgs> BluetoothConnectivityStatusChanged;
        event EventHandler<CoreResult> CoreErrorOccurred;
        event UtilityEvents.InitCompletedEventHandler InitCompleted;
        event UtilityEvents.AppActionChangedEventHandler AppActionChanged;

        MCFInfo Info { get; }

        ISessionManager SessionManager { get; }
        IDiscoveryManager DiscoveryManager { get; }
        ISimpleMessageManager SimpleMessageManager { get; }
        IResourceSharing ResourceSharing { get; }
        IStreamServer StreamServer { get; }

        Task<int> Initialize(AppId appId, bool runCore, ApplicationInfo applicationInfo);
        int Finalize();
        string GetSdkVersion();
        Device GetMyDevice();
        ConnectivityStatus GetConnectivityStatus();
        ConnectivityStatus GetBluetoothConnectivityStatus();
        /// <summary>
        /// Returns a CoreUpdateType such as CoreNotInstalled or MustUpdate rather than an error
        /// code.
        /// </summary>
        CoreUpdateType CheckCoreVersion();
        ErrorCode SetWifiDirectStatus(WifiDirectConnectionInfo connectionInfo);
        WifiDirectConnectionInfo GetWifiDirectStatus(AppId appId);

        ErrorCode RegisterAppActionListener(int state);
        /// <summary>
        /// Addresses the peer by device id, while IMcfCore.InvokeAction takes a Bluetooth MAC.
        /// </summary>
        ErrorCode InvokeAction(string deviceId, ActionInfo actionInfo);
    }
}
