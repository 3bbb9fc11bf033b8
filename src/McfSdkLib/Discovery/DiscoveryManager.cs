using System;
using System.Linq;
using System.Runtime.CompilerServices;
using McfSdkLib.Common;
using McfSdkLib.Context;
using McfSdkLib.Core;
using McfSdkLib.Interface;
using McfSdkLib.Logging;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Support;

namespace McfSdkLib.Discovery
{
    /// <summary>
    /// Handles discovery, advertisement and device checks through the core
    /// </summary>
    internal class DiscoveryManager : IDiscoveryManager
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the constructor reads whatever
        /// core the global context holds at that moment and keeps it for the life of this instance.
        /// </summary>
        private GlobalContext Context = GlobalContext.Instance;
        private ICoreDiscovery core;
        private CommonValidator commonValidator;
        /// <summary>
        /// Starts empty, so a first result that is also empty counts as unchanged and logs at
        /// DEBUG, while a first non-empty result logs at WARN.
        /// </summary>
        private Device[] lastDiscoveredDevices = new Device[0];

        public event DiscoveryStatusChangedEventHandler DiscoveryStatusChanged;
        public event DeviceChangedEventHandler DeviceChanged;
        public event AdvertisementStatusChangedEventHandler AdvertisementStatusChanged;
        public event DiscoveryErrorOccurredHandler DiscoveryErrorOccurred;
        public event ApStatusHandler ApStatus;
        public event CheckVersionHandler CheckVersionResult;

        /// <summary>
        /// Don't let outsiders to create new instances of this class
        /// </summary>
        internal DiscoveryManager()
        {
            // Every core discovery event is forwarded under this manager's own event, so callers
            // subscribe here and not on the core.
            this.core = Context.Core.Discovery;
            core.AdvertisementStatusChanged += OnAdvertisementStatusChanged;
            core.ApStatusChanged += OnApStatus;
            core.CheckVersionResult += OnCheckVersionResult;
            core.DeviceChanged += OnDeviceChanged;
            core.DiscoveryStatusChanged += OnDiscoveryStatusChanged;
            core.ErrorOccurred += OnDiscoveryErrorOccurred;

            // Precondition failures are reported using the error set passed in here.
            this.commonValidator = new CommonValidator(new DiscoveryCommonErrors());
        }

        /// <summary>
        /// Start the discovery, only if the pre-conditions are met
        /// </summary>
        /// <returns>error code</returns>
        public int StartDiscovery()
        {
            Logger.LogDebug("[+]");
            // The core is only called when the preconditions pass; otherwise the validator's code
            // is returned unchanged.
            ErrorCode result = CheckCoreConnectivityPreConditions();
            if (result.Failed())
            {
                Logger.LogError("Core connectivity preconditions failed. Couldn't start discovery");
                Logger.LogDebug("[-]");
                return (int)result;
            }

            result = core.StartDiscovery();
            // The core result is logged at WARN whether it succeeded or failed.
            Logger.LogWarn(result.ToLongString());
            Logger.LogDebug("[-]");
            return (int)result;
        }

        /// <summary>
        /// Start the fast discovery, only if the pre-conditions are met and the core version supports it
        /// </summary>
        /// <param name="sampleInterval">how often should devices be checked</param>
        /// <param name="deviceTypes">list of devices that should be checked</param>
        /// <returns>error code</returns>
        public int StartFastDiscovery(int sampleInterval, DeviceType[] deviceTypes)
        {
            // The support check runs before the precondition check. When fast discovery is
            // unsupported, sampleInterval and deviceTypes are dropped, and StartDiscovery does its
            // own precondition check.
            if (!CoreCompatibilityChecker.HasStartFastDiscovery())
            {
                // if start fast discovery isn't supported - call start discovery
                Logger.LogWarn("StartFastDiscovery not supported. Calling StartDiscovery.");
                return StartDiscovery();
            }

            Logger.LogDebug("[+]");
            ErrorCode result = CheckCoreConnectivityPreConditions();
            if (result.Failed())
            {
                Logger.LogError("Core connectivity preconditions failed. Couldn't start discovery");
                Logger.LogDebug("[-]");
                return (int)result;
            }

            result = core.StartFastDiscovery(sampleInterval, deviceTypes);
            Logger.LogWarn(result.ToLongString());
            Logger.LogDebug("[-]");
            return (int)result;
        }

        /// <summary>
        /// Stop the discovery
        /// </summary>
        /// <returns>error code</returns>
        public int StopDiscovery()
        {
            Logger.LogDebug("[+]");
            ErrorCode result = CheckCoreConnectivityPreConditions();
            if (result.Failed())
            {
                Logger.LogError("Core connectivity preconditions failed. Couldn't stop discovery");
                Logger.LogDebug("[-]");
                return (int)result;
            }

            result = core.StopDiscovery();
            Logger.LogWarn(result.ToLongString());
            Logger.LogDebug("[-]");
            return (int)result;
        }

        /// <summary>
        /// Start extended discovery, only if the pre-conditions are met and the core version supports it
        /// </summary>
        /// <returns>error code</returns>
        public int StartExtendedDiscovery()
        {
            Logger.LogDebug("[+]");
            // Covers core connectivity first and the core version second, so a disconnected core
            // is reported ahead of ShouldUpdateCore.
            ErrorCode result = CheckExtendedDiscoveryPreConditions();
            if (result.Failed())
            {
                Logger.LogError("Start extended discovery preconditions failed");
                Logger.LogDebug("[-]");
                return (int)result;
            }

            result = core.StartExtendedDiscovery();
            Logger.LogWarn(result.ToLongString());
            Logger.LogDebug("[-]");
            return (int)result;
        }

        /// <summary>
        /// Stop extended discovery, only if the pre-conditions are met and the core version supports it
        /// </summary>
        /// <returns>error code</returns>
        public int StopExtendedDiscovery()
        {
            Logger.LogDebug("[+]");
            ErrorCode result = CheckExtendedDiscoveryPreConditions();
            if (result.Failed())
            {
                Logger.LogDebug("Stop extended discovery preconditions failed");
                return (int)result;
            }

            result = core.StopExtendedDiscovery();
            Logger.LogWarn(result.ToLongString());
            Logger.LogDebug("[-]");
            return (int)result;
        }

        /// <summary>
        /// Get my nearby devices, only if the pre-conditions are met
        /// </summary>
        /// <returns>potential devices, empty device array if none found, a device with an error code if something went wrong</returns>
        public Device[] GetMyNearbyDevices()
        {
            Logger.LogDebug("[+]");
            ErrorCode result = CheckCoreConnectivityPreConditions();
            if (result.Failed())
            {
                Logger.LogError(result.ToLongString());
                Logger.LogDebug("[-]");
                // A one-element array holding an error device, never an empty one, so an empty
                // array always means no devices were found.
                return this.GetDeviceError(result);
            }

            // get discovered devices
            Device[] discoveredDevices;
            try
            {
                // The device map is filled before logging, so later id-to-MAC lookups through the
                // same DeviceHelper see these devices even if logging throws.
                discoveredDevices = core.GetMyNearbyDevices();

                // save the discovered devices to the device helper, so it can be used later
                this.Context.DeviceHelper.AddToDeviceMap(discoveredDevices);

                // log the discovered devices
                this.LogDiscoveredDevices(discoveredDevices);
            }
            catch (Exception ex) when (this.Context.Core.IsCoreException(ex))
            {
                Logger.LogException(ex);
                Logger.LogDebug("[-]");
                return this.GetDeviceError(ErrorCode.McfCoreError);
            }

            // Must stay after LogDiscoveredDevices, which compares against the previous result.
            // Assigning earlier would make every comparison equal and always log at DEBUG.
            this.lastDiscoveredDevices = discoveredDevices;
            Logger.LogDebug("[-]");
            return discoveredDevices;
        }

        /// <summary>
        /// Log the discovered devices, if the found devices are different than the last time GetMyNearby was successfully called,
        /// the log level is elevated from DEBUG to WARN.
        /// Implementation detail: using SequenceEqual which compares the items one by one, so if the order of the devices changes, this method may log as the devices are different.
        /// cases - will print just one WARN: [], [1], [1, 2]
        /// cases - will print always WARN: [1, 2], [2]
        /// </summary>
        /// <param name="devices">the devices to log</param>
        private void LogDiscoveredDevices(Device[] devices)
        {
            string prefixString = $"Devices found: {devices.Length}";

            // SequenceEqual compares by position using Device's default equality, so a previous
            // [A, B] against a current [B, A] logs at WARN.
            if (devices.SequenceEqual(this.lastDiscoveredDevices))
            {
                Logger.LogDebug(prefixString);
            }
            else
            {
                // if found different devices than the last time GetMyNearby was called, log as warning
                Logger.LogWarn(prefixString);
            }

            // log each one of the found devices as debug
            foreach (Device device in devices)
            {
                // Only masked id and model name are written, never the raw values.
                Logger.LogDebug("Device: " + device.MaskedDeviceId + " (" + device.MaskedModelName + ")");
            }
        }

        /// <summary>
        /// Start advertisement, only if the pre-conditions are met
        /// </summary>
        /// <returns>error code</returns>
        public int StartAdvertisement()
        {
            Logger.LogDebug("[+]");
            ErrorCode result = CheckCoreConnectivityPreConditions();
            if (result.Failed())
            {
                Logger.LogError(result.ToLongString());
                Logger.LogDebug("[-]");
                return (int)result;
            }

            result = core.StartAdvertisement();
            Logger.LogWarn(result.ToLongString());
            Logger.LogDebug("[-]");
            return (int)result;
        }

        /// <summary>
        /// Start advertisement, only if the pre-conditions are met
        /// </summary>
        /// <param name="packet">advertisement packet</param>
        /// <returns>error code</returns>
        public int StartAdvertisement(byte[] packet)
        {
            Logger.LogDebug("[+]");
            // The packet is passed so the validator can check it. Because parameters are given,
            // the member name has to be supplied explicitly.
            ErrorCode result = CheckCoreConnectivityPreConditions(nameof(StartAdvertisement), packet);
            if (result.Failed())
            {
                Logger.LogError(result.ToLongString());
                Logger.LogDebug("[-]");
                return (int)result;
            }

            result = core.StartAdvertisement(packet);
            Logger.LogWarn(result.ToLongString());
            Logger.LogDebug("[-]");
            return (int)result;
        }

        /// <summary>
        /// Stop advertisement, only if the pre-conditions are met
        /// </summary>
        /// <returns>error code</returns>
        public int StopAdvertisement()
        {
            Logger.LogDebug("[+]");
            ErrorCode result = CheckCoreConnectivityPreConditions();
            if (result.Failed())
            {
                Logger.LogDebug("[-]");
                return (int)result;
            }

            result = core.StopAdvertisement();
            Logger.LogWarn(result.ToLongString());
            Logger.LogDebug("[-]");
            return (int)result;
        }

        /// <summary>
        /// Check Ap Status, only if the pre-conditions are met
        /// </summary>
        /// <param name="deviceId">device id which should be checked</param>
        /// <returns>error code</returns>
        public int CheckApStatus(string deviceId)
        {
            Logger.LogDebug("[+]");
            ErrorCode result = CheckCoreConnectivityPreConditions();
            if (result.Failed())
            {
                Logger.LogDebug("[-]");
                return (int)result;
            }

            // convert device id to its bluetooth mac address
            string bluetoothMac = this.Context.DeviceHelper.GetBluetoothMac(deviceId);
            // The id is converted through the same DeviceHelper that GetMyNearbyDevices fills.
            result = core.CheckApStatus(bluetoothMac);
            Logger.LogInfo(result.ToLongString());
            Logger.LogDebug("[-]");
            return (int)result;
        }

        /// <summary>
        /// Core Discovery Manager's device changed event handler
        /// </summary>
        private void OnDeviceChanged()
        {
            Logger.LogDebug("[+]");
            // With no subscribers the event is dropped.
            this.DeviceChanged?.Invoke();
            Logger.LogDebug("[-]");
        }

        /// <summary>
        /// Core Discovery Manager's advertisement status changed event handler
        /// </summary>
        private void OnAdvertisementStatusChanged(CoreResult result)
        {
            this.AdvertisementStatusChanged?.Invoke(result);
        }

        /// <summary>
        /// Core Discovery Manager's discovery status changed event handler
        /// </summary>
        private void OnDiscoveryStatusChanged(CoreResult result, CoreResult bgPermissionStatus)
        {
            this.DiscoveryStatusChanged?.Invoke(result, bgPermissionStatus);
        }

        /// <summary>
        /// Core Discovery Manager's discovery error occurred event handler
        /// </summary>
        private void OnDiscoveryErrorOccurred(CoreResult result)
        {
            // Errors are the only relayed event that is also logged here.
            Logger.LogError("Core result = " + result.ToLongString());
            this.DiscoveryErrorOccurred?.Invoke(result);
        }

        /// <summary>
        /// Core Discovery Manager's ap status event handler
        /// </summary>
        private void OnApStatus(string deviceId, bool success, bool isSameWifiAp)
        {
            // Only the log line is masked; subscribers receive the raw deviceId.
            Logger.LogInfo($"OnApStatus(); deviceId = {StringMasker.MaskDeviceId(deviceId)}, success = {success}; isSameWifiAp {isSameWifiAp}");
            this.ApStatus?.Invoke(deviceId, success, isSameWifiAp);
        }

        /// <summary>
        /// Core Discovery Manager's check version result event handler
        /// </summary>
        private void OnCheckVersionResult(string deviceId, long appVersionCode, long coreVersionCode)
        {
            Logger.LogInfo($"OnCheckVersionResult(); deviceId = {StringMasker.MaskDeviceId(deviceId)}, appVersionCode = {appVersionCode}; coreVersionCode = {coreVersionCode}");
            this.CheckVersionResult?.Invoke(deviceId, appVersionCode, coreVersionCode);
        }

        /// <summary>
        /// Check the connectivity pre-conditions with the Common Validator
        /// </summary>
        /// <param name="member">parent member name, from which this method was called, default value will determine the calling method's name</param>
        /// <param name="parameters">the parent method's parameters</param>
        /// <returns>OK error code if all pre-conditions are met, other error codes otherwise</returns>
        private ErrorCode CheckCoreConnectivityPreConditions([CallerMemberName] string member = "", params object[] parameters)
        {
            // Connectivity info is read on every call, so status changes after construction are
            // seen.
            MCFInfo mcfInfo = CoreConnectivityManager.Instance.Info;
            return this.commonValidator.CheckPreConditions(member, mcfInfo, parameters);
        }

        /// <summary>
        /// Check extended discovery pre-conditions
        /// </summary>
        /// <param name="member">parent method's name - to see from which method error occurred</param>
        /// <param name="parameters">parent method's parameters</param>
        /// <returns>OK error code if all pre-conditions are met, other error codes otherwise</returns>
        private ErrorCode CheckExtendedDiscoveryPreConditions([CallerMemberName] string member = "", params object[] parameters)
        {
            // The caller's member name is passed on, so errors name the public method rather than
            // this helper.
            ErrorCode result = this.CheckCoreConnectivityPreConditions(member, parameters);
            if (result.Failed())
            {
                Logger.LogError(result.ToLongString());
                return result;
            }

            // extended discovery pre-condition
            if (!CoreCompatibilityChecker.HasExtendedDiscovery())
            {
                Logger.LogError("Core's version doesn't support extended discovery");
                return ErrorCode.ShouldUpdateCore;
            }

            return result;
        }

        /// <summary>
        /// Get a list of length 1, containing device with error code
        /// </summary>
        /// <returns>the array</returns>
        private Device[] GetDeviceError(ErrorCode error)
        {
            Device[] devices = new Device[1];
            devices[0] = Device.WithError(error);
            return devices;
        }

        /// <summary>
        /// Check core/app versions, only if the pre-conditions are met
        /// </summary>
        /// <param name="deviceId">device id which should be checked</param>
        /// <returns>error code</returns>
        public int CheckVersion(string deviceId)
        {
            Logger.LogDebug("[+]");
            ErrorCode result = this.CheckCoreConnectivityPreConditions();
            // On a failed precondition the core is not called and the validator's code is
            // returned.
            if (result.Succeeded())
            {
                // convert device id to its bluetooth mac address
                string bluetoothMac = this.Context.DeviceHelper.GetBluetoothMac(deviceId);
                result = core.CheckVersion(bluetoothMac);
                Logger.LogInfo(result.ToLongString());
            }

            Logger.LogDebug("[-]");
            return (int)result;
        }
    }
}
