/*
 * Connects the SDK to the MCF Core service and hands out the managers the app works through.
 * Initialize must run first: it stores the app id and a new core client in GlobalContext, starts
 * the logger, and forwards core events. It then checks that the core is installed, running and
 * initialized, starts the connectivity keep-alive, and only then creates the managers. Finalize
 * undoes this in reverse order and clears the managers. The other calls are checked against the
 * current MCFInfo before they reach the core.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using McfSdkLib.Common;
using McfSdkLib.Context;
using McfSdkLib.Core;
using McfSdkLib.Discovery;
using McfSdkLib.Interface;
using McfSdkLib.Logging;
using McfSdkLib.Models;
using McfSdkLib.Models.Connection;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.WifiDirect;
using McfSdkLib.ResourceSharing;
using McfSdkLib.Session;
using McfSdkLib.SimpleMessage;
using McfSdkLib.Stream;
using McfSdkLib.Utility;

namespace McfSdkLib
{
    /// <summary>
    /// The SDK's entry class: initializes the MCF Core connection and hands out the managers.
    /// </summary>
    public class McfSdk : IMcfSdk
    {
        /// <summary>
        /// Each event is raised by a forwarding lambda attached in Initialize, and each uses this
        /// SDK object as the sender.
        /// </summary>
        public event EventHandler CoreStatusChanged;
        public event EventHandler<ConnectivityStatusEventArgs> ConnectivityStatusChanged;
        public event EventHandler<ConnectivityStatusEventArgs> BluetoothConnectivityStatusChanged;
        public event EventHandler<CoreResult> CoreErrorOccurred;
        public event UtilityEvents.InitCompletedEventHandler InitCompleted;
        public event UtilityEvents.AppActionChangedEventHandler AppActionChanged;

        /// <summary>
        /// Each API call uses this validator to test its arguments and the core's MCFInfo before
        /// doing any work.
        /// </summary>
        private readonly CommonValidator validator = new CommonValidator(new UtilityCommonErrors());

        /// <summary>
        /// Read from GlobalContext on every access, so it always returns the client that the latest
        /// Initialize stored.
        /// </summary>
        private IMcfCore Core => GlobalContext.Instance.Core;

        public MCFInfo Info => CoreConnectivityManager.Instance.Info;

        public ISessionManager SessionManager { get; private set; }
        public IDiscoveryManager DiscoveryManager { get; private set; }
        public ISimpleMessageManager SimpleMessageManager { get; private set; }
        public IResourceSharing ResourceSharing { get; private set; }
        public IStreamServer StreamServer { get; private set; }

        /// <summary>
        /// Returns an int ErrorCode. If it fails before the end, the managers keep their previous
        /// values, which are null on a first call.
        /// </summary>
        public async Task<int> Initialize(AppId appId, bool runCore, ApplicationInfo applicationInfo)
        {
            GlobalContext.Instance.AppId = appId;
            Logger.Initialize(appId, applicationInfo?.PackageFamilyName);
            Logger.LogWarn($"Public API: Initialize ({appId}, runCore: {runCore}, {applicationInfo})");

            // a manager left torn down by an earlier core-down goes before this start makes a new one
            ConnectivityManager.Reset();
            // Each call makes a new client and puts it in GlobalContext before any check, so even
            // a failed Initialize replaces the core that Finalize and Core will use.
            IMcfCore core = new McfCoreClient();
            GlobalContext.Instance.Core = core;
            core.SetAppId(appId);
            core.InitCompleted += (result, bgPermissionStatus) => InitCompleted?.Invoke(result, bgPermissionStatus);
            core.ErrorOccurred += result => CoreErrorOccurred?.Invoke(this, result);
            // The core reports the peer by Bluetooth MAC, and the app receives the device id made
            // from that MAC.
            core.AppActionChanged += (btMac, actionInfo) => AppActionChanged?.Invoke(new MacAddress(btMac).ToDeviceId(), actionInfo);

            // If the core is not installed, Info becomes NotInstalled so later precondition checks
            // fail, and the call returns ShouldUpdateCore.
            if (!await core.IsServiceInstalledAsync())
            {
                CoreConnectivityManager.Instance.Info = MCFInfo.NotInstalled;
                Logger.LogError("MCF Core is not installed");
                return (int)ErrorCode.ShouldUpdateCore;
            }

            // The core is started only when runCore is true. Otherwise a core that is stopped
            // leads straight to the CoreIsDead path below.
            if (runCore && !core.IsServiceRunning())
            {
                await core.StartAsync();
            }

            // Checked again after StartAsync, because the start may not leave the service running.
            if (!core.IsServiceRunning())
            {
                CoreConnectivityManager.Instance.Info = MCFInfo.CoreDown;
                Logger.LogError("MCF Core is not running");
                return (int)ErrorCode.CoreIsDead;
            }

            // The SDK version sent here is the assembly version from GetSdkVersion.
            ErrorCode error = await core.InitializeAsync(GetSdkVersion(), applicationInfo);
            if (error.Failed())
            {
                Logger.LogError($"Core initialization failed: {error.ToLongString()}");
                return (int)error;
            }

            // Info must be current before the managers are created, because their precondition
            // checks read it.
            await CoreConnectivityManager.Instance.UpdateMcfInfo(core);
            core.RegisterResponseConnectionCallback();
            core.StartNetworkInfoListener();

            ConnectivityManager connectivity = ConnectivityManager.Instance;
            connectivity.ConnectivityStatusChanged += (sender, e) => ConnectivityStatusChanged?.Invoke(this, e);
            connectivity.BluetoothConnectivityStatusChanged += (sender, e) => BluetoothConnectivityStatusChanged?.Invoke(this, e);
            connectivity.CoreConnectivityStatusChanged += (sender, e) => CoreStatusChanged?.Invoke(this, e);
            // Handlers are attached before the keep-alive and NotifyCoreIsUp run, so a status
            // change they raise reaches the SDK events.
            connectivity.StartKeepAlive();
            connectivity.NotifyCoreIsUp();

            // Created last, after the core is initialized. The SessionManager constructor reads
            // the session part of the core from GlobalContext. StreamServer needs the concrete
            // SessionManager, hence the cast.
            SessionManager = new SessionManager();
            DiscoveryManager = new DiscoveryManager();
            SimpleMessageManager = new SimpleMessageManager();
            ResourceSharing = new ResourceSharingManager();
            StreamServer = new Stream.Server.StreamServer((SessionManager)SessionManager);

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Teardown order: close streaming and the open session first, then release the managers,
        /// then the connectivity manager and the core. The logger closes last so that lines logged
        /// earlier in the teardown are still written.
        /// </summary>
        public int Finalize()
        {
            Logger.LogWarn("Public API: Finalize");

            // If either is null, nothing is torn down and FinalizeUnavailableError is returned.
            if (Info == null || Core == null)
            {
                return (int)ErrorCode.FinalizeUnavailableError;
            }

            StreamServer?.Close();

            if (SessionManager?.State == Session.States.SessionState.Opened)
            {
                SessionManager.CloseSession();
            }

            (SessionManager as Session.SessionManager)?.UnregisterCoreEvents();
            SessionManager = null;
            DiscoveryManager = null;
            SimpleMessageManager = null;
            ResourceSharing = null;
            StreamServer = null;

            ConnectivityManager.Reset();
            Core.Deinitialize();
            Logger.FinalizeLogger();

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Taken from the version of the assembly that holds McfSdk.
        /// </summary>
        public string GetSdkVersion()
        {
            return typeof(McfSdk).Assembly.GetName().Version.ToString();
        }

        public Device GetMyDevice()
        {
            // On failure the error goes back inside a Device rather than as a return code.
            ErrorCode error = CheckPreConditions();
            if (error.Failed())
            {
                return Device.WithError(error);
            }

            return Device.FromMyDevice(Core.GetMyBluetoothMacAddress());
        }

        public ConnectivityStatus GetConnectivityStatus()
        {
            // No precondition check; this reads the connectivity manager as it currently is.
            return ConnectivityManager.Instance.GetConnectivityStatus();
        }

        public ConnectivityStatus GetBluetoothConnectivityStatus()
        {
            return ConnectivityManager.Instance.GetBluetoothConnectivityStatus();
        }

        public CoreUpdateType CheckCoreVersion()
        {
            // Before any core exists this gives UnableToCheckCoreVersion instead of throwing.
            return Core?.EvaluateCoreInstalled() ?? CoreUpdateType.UnableToCheckCoreVersion;
        }

        public ErrorCode SetWifiDirectStatus(WifiDirectConnectionInfo connectionInfo)
        {
            // When parameters are passed, the member name must be given by hand. The
            // CallerMemberName default applies only when no argument fills that slot.
            ErrorCode error = CheckPreConditions(nameof(SetWifiDirectStatus), connectionInfo);
            return error.Failed() ? error : Core.SetWifiDirectStatus(connectionInfo);
        }

        public WifiDirectConnectionInfo GetWifiDirectStatus(AppId appId)
        {
            ErrorCode error = CheckPreConditions();
            return error.Failed() ? WifiDirectConnectionInfo.WithError(error) : Core.GetWifiDirectStatus(appId);
        }

        public ErrorCode RegisterAppActionListener(int state)
        {
            // Called with no arguments, so CallerMemberName supplies "RegisterAppActionListener"
            // as the member.
            ErrorCode error = CheckAppActionPreConditions();
            if (error.Failed())
            {
                return error;
            }

            Core.RegisterAppActionListener(state);
            return ErrorCode.Success;
        }

        public ErrorCode InvokeAction(string deviceId, ActionInfo actionInfo)
        {
            ErrorCode error = CheckAppActionPreConditions(nameof(InvokeAction), deviceId, actionInfo);
            if (error.Failed())
            {
                return error;
            }

            // The core addresses peers by Bluetooth MAC. An id that maps to no MAC gives
            // UtilityIllegalArgumentError.
            string btMac = GlobalContext.Instance.DeviceHelper.GetBluetoothMac(deviceId);
            if (string.IsNullOrEmpty(btMac))
            {
                return ErrorCode.UtilityIllegalArgumentError;
            }

            Core.InvokeAction(btMac, actionInfo);
            return ErrorCode.Success;
        }

        /// <summary>
        /// The general check runs first, and the core-compatibility check runs only if it passes.
        /// If the core info is bad, that error is returned, not ShouldUpdateCore.
        /// </summary>
        private ErrorCode CheckAppActionPreConditions([CallerMemberName] string member = "", params object[] parameters)
        {
            ErrorCode error = CheckPreConditions(member, parameters);
            if (error.Succeeded() && !CoreCompatibilityChecker.HasInvokeAction())
            {
                Logger.LogError("App actions are not supported. Please, update the MCF Core version.");
                return ErrorCode.ShouldUpdateCore;
            }

            return error;
        }

        private ErrorCode CheckPreConditions([CallerMemberName] string member = "", params object[] parameters)
        {
            // Checks the arguments and the current Info. The member name is what the caller passed
            // or what CallerMemberName filled in.
            return validator.CheckPreConditions(member, Info, parameters);
        }
    }
}
