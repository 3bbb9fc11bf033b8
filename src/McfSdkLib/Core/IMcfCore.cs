/*
 * Top-level contract for the connectivity core process, exposing discovery, simple-message and
 * session sub-interfaces alongside lifecycle, health and resource calls. Lifecycle calls cover
 * setting the app id, asynchronous initialization with the SDK version and application info,
 * starting and deinitialization. GetMCFInfo supplies the MCFInfo whose Status CommonValidator
 * requires to be Running.
 */
using System;
using System.Threading.Tasks;
using McfSdkLib.Core.Events;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.WifiDirect;

namespace McfSdkLib.Core
{
    internal interface IMcfCore
    {
        ICoreDiscovery Discovery { get; }
        ICoreSimpleMessage SimpleMessage { get; }
        ICoreSession Session { get; }

        bool IsInitialized { get; }
        string McfCoreProcessName { get; }
        TimeSpan KeepAliveTimeout { get; }

        void SetAppId(AppId appId);
        Task<ErrorCode> InitializeAsync(string mcfSdkVersion, ApplicationInfo applicationInfo);
        bool IsRunning();
        Task<bool> IsServiceInstalledAsync();
        bool IsServiceRunning();
        Task StartAsync();
        void Deinitialize();
        bool CanCheckCoreProcess();
        /// <summary>
        /// Lets callers tell exceptions raised by the core apart from others.
        /// </summary>
        bool IsCoreException(Exception e);

        MCFInfo GetMCFInfo();
        string GetMyBluetoothMacAddress();
        Task KeepAliveAsync();

        event CoreEvents.InitCompletedEventHandler InitCompleted;
        event CoreEvents.ErrorOccurredEventHandler ErrorOccurred;
        event CoreEvents.WifiInfoUpdatedEventHandler WifiInfoUpdated;
        event CoreEvents.SetResourceInfoStatusEventHandler SetResourceInfoStatus;
        event CoreEvents.AppActionChangedEventHandler AppActionChanged;

        ErrorCode SetWifiDirectStatus(WifiDirectConnectionInfo connectionInfo);
        WifiDirectConnectionInfo GetWifiDirectStatus(AppId appId);
        void StartNetworkInfoListener();
        void AbortCore();
        CoreUpdateType EvaluateCoreInstalled();
        ErrorCode SetResourceInfo(int resourceId, string resourceValue);
        (ErrorCode, string) GetResourceInfo(string btMac, int resourceId);
        void TryRecoveryFaultedState();

        void RegisterAppActionListener(int state);
        void InvokeAction(string btMac, ActionInfo actionInfo);

        void RegisterResponseConnectionCallback();
    }
}
