/*
 * Answers resource-sharing queries about a peer device and lets the local app publish its own
 * data. Each public getter picks a ResourceAttribute from a profile cluster and passes it to
 * GetAttributeValue. That method checks connectivity preconditions through CommonValidator, then
 * confirms that the installed Core supports the call, then asks Core for the raw string and
 * converts it with the attribute. SetAppData goes through SetAttributeValue in the same order.
 * Core's SetResourceInfoStatus event is re-raised to this manager's own subscribers.
 */
using McfSdkLib.Common;
using McfSdkLib.Context;
using McfSdkLib.Core;
using McfSdkLib.Core.Events;
using McfSdkLib.Interface;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.ResourceSharing.Application;
using McfSdkLib.ResourceSharing.Common;
using McfSdkLib.ResourceSharing.DeviceInfo;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace McfSdkLib.ResourceSharing
{
    internal class ResourceSharingManager : IResourceSharing
    {
        /// <summary>
        /// SetAppData stores the caller's sequence number under this JSON key, beside the app data.
        /// </summary>
        private const string McfSequence = "MCF_SEQ";

        private readonly IMcfCore core;
        private readonly CommonValidator commonValidator;

        /// <summary>
        /// SetResourceInfoStatus event
        /// </summary>
        public event EventHandler<CoreResultEventArgs>? SetResourceInfoStatus;

        internal ResourceSharingManager()
        {
            // Core is read from the global context only once, here, so it must be set up before
            // the manager is built. A null Core would make the subscription below throw.
            core = GlobalContext.Instance.Core;
            // Because of this subscription, every SetResourceInfoStatus that Core raises reaches
            // this manager's event for as long as the manager lives.
            core.SetResourceInfoStatus += Core_SetResourceInfoStatus;

            commonValidator = new CommonValidator(new ResourceSharingCommonErrors());
        }

        private void Core_SetResourceInfoStatus(CoreResult result)
        {
            // Wraps the Core result and re-raises it with this manager as the sender. Nothing
            // happens if no one has subscribed.
            SetResourceInfoStatus?.Invoke(this, new CoreResultEventArgs { CoreResult = result });
        }

        /// <summary>
        /// Gets the version of the application in the other device
        /// </summary>
        /// <param name="device"></param>
        public (ErrorCode, long) GetAppVersion(Device device)
        {
            Logging.Logger.LogWarn($"Public API: GetAppVersion({device})");

            // The application cluster is chosen by the local app's id, so the peer is asked about
            // the same app.
            ResourceAttribute<long> attribute = ApplicationProfile.GetApplicationCluster(GlobalContext.Instance.AppId).Version;
            return GetAttributeValue(device, attribute);
        }

        /// <summary>
        /// Gets the One UI version in the other device
        /// </summary>
        /// <param name="device"></param>
        public (ErrorCode, Version?) GetOneUIVersion(Device device)
        {
            Logging.Logger.LogWarn($"Public API: GetOneUIVersion({device})");

            ResourceAttribute<int> attribute = DeviceInfoProfile.Software.SepVersion;
            (ErrorCode getResult, int sepVersion) = GetAttributeValue(device, attribute);
            // On failure the version is returned as null rather than converted from a zero.
            if (getResult.Failed())
            {
                return (getResult, null);
            }

            // Converts the peer's raw integer; SepToOneUIVersion shows the mapping.
            Version oneUIVersion = SepToOneUIVersion(sepVersion);
            Logging.Logger.LogDebug($"SepToOneUIVersion: {sepVersion} -> {oneUIVersion}");
            return (getResult, oneUIVersion);
        }

        /// <summary>
        /// Gets the Core version in the other device
        /// </summary>
        /// <param name="device"></param>
        public (ErrorCode, long) GetCoreVersion(Device device)
        {
            Logging.Logger.LogWarn($"Public API: GetCoreVersion({device})");

            ResourceAttribute<long> attribute = DeviceInfoProfile.Software.McfVersion;
            return GetAttributeValue(device, attribute);
        }

        /// <summary>
        /// Checks whether the other device supports CDCP
        /// </summary>
        /// <param name="device"></param>
        public (ErrorCode, bool) IsCdcpSupported(Device device)
        {
            Logging.Logger.LogWarn($"Public API: IsCdcpSupported({device})");

            ResourceAttribute<bool> attribute = DeviceInfoProfile.Mcf.Cdcp;
            return GetAttributeValue(device, attribute);
        }

        /// <summary>
        /// Checks whether the other device supports Extended BLE
        /// </summary>
        /// <param name="device"></param>
        public (ErrorCode, bool) IsExtendedBleSupported(Device device)
        {
            Logging.Logger.LogWarn($"Public API: IsExtendedBleSupported({device})");

            ResourceAttribute<bool> attribute = DeviceInfoProfile.Bluetooth.ExtendedBLESupport;
            return GetAttributeValue(device, attribute);
        }
      
        /// <summary>
        /// Checks whether the other device supports Instant Message
        /// </summary>
        /// <param name="device"></param>
        public (ErrorCode, bool) IsInstantMessageSupported(Device device)
        {
            Logging.Logger.LogWarn($"Public API: IsInstantMessageSupported({device})");

            ResourceAttribute<bool> attribute = DeviceInfoProfile.Mcf.InstantMessage;
            return GetAttributeValue(device, attribute);
        }

        /// <summary>
        /// Gets the data of the application in the other device
        /// </summary>
        /// <param name="device"></param>
        public (ErrorCode, JsonObject) GetAppData(Device device)
        {
            Logging.Logger.LogWarn($"Public API: GetAppData({device})");

            // Uses the same cluster as GetAppVersion. The JsonObject comes from the attribute's
            // conversion of the raw string that Core returns.
            ResourceAttribute<JsonObject> attribute = ApplicationProfile.GetApplicationCluster(GlobalContext.Instance.AppId).AppData;
            return GetAttributeValue(device, attribute);
        }

        /// <summary>
        /// Sets the data of the application in this device and will be accessible from the other device
        /// </summary>
        /// <param name="appData"></param>
        /// <param name="appDataSequence"></param>
        public ErrorCode SetAppData(JsonObject appData, int appDataSequence)
        {
            // Works on a deep copy, so adding the sequence key never changes the caller's object.
            JsonObject data = (JsonObject)appData.DeepClone();
            // The indexer replaces any value the caller already stored under this key.
            data[McfSequence] = appDataSequence;

            ResourceAttribute<JsonObject> attribute = ApplicationProfile.GetApplicationCluster(GlobalContext.Instance.AppId).AppData;
            return SetAttributeValue(attribute, data);
        }

        /// <summary>
        /// Sets the data of the corresponding attribute into Core
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="attribute"></param>
        /// <param name="value"></param>
        /// <param name="attributeName"></param>
        private ErrorCode SetAttributeValue<T>(ResourceAttribute<T> attribute, T value, [CallerMemberName] string attributeName = "")
        {
            Logging.Logger.LogDebug("[+]");

            // Passes its own method name instead of the caller's, along with the attribute and the
            // value, so the validator receives this name.
            ErrorCode checkResult = CheckCoreConnectivityPreConditions(nameof(SetAttributeValue), attribute, value);
            if (checkResult.Failed())
            {
                Logging.Logger.LogDebug("[-]");
                return checkResult;
            }

            // Runs after the connectivity preconditions, so a precondition failure is reported
            // ahead of ShouldUpdateCore.
            if (CoreCompatibilityChecker.HasSetResourceInfo() == false)
            {
                Logging.Logger.LogError("Current Core Version does not support SetResourceInfo");
                Logging.Logger.LogDebug("[-]");
                return ErrorCode.ShouldUpdateCore;
            }

            // The attribute turns the typed value into the form Core stores under attribute.Id.
            return core.SetResourceInfo(attribute.Id, attribute.GetResourceValue(value));
        }

        /// <summary>
        /// Gets the data of the corresponding attribute from Core
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="device"></param>
        /// <param name="attribute"></param>
        /// <param name="attributeName"></param>
        private (ErrorCode, T?) GetAttributeValue<T>(Device device, ResourceAttribute<T> attribute, [CallerMemberName] string attributeName = "")
        {
            Logging.Logger.LogDebug("[+]");

            // As in SetAttributeValue, the validator receives this method's name together with the
            // device and the attribute.
            ErrorCode checkResult = CheckCoreConnectivityPreConditions(nameof(GetAttributeValue), device, attribute);
            if (checkResult.Failed())
            {
                Logging.Logger.LogDebug("[-]");
                return (checkResult, default);
            }

            // The version check comes second, so a connectivity failure takes priority over
            // ShouldUpdateCore.
            if (CoreCompatibilityChecker.HasGetResourceInfo() == false)
            {
                Logging.Logger.LogError("Current Core Version does not support GetResourceInfo");
                Logging.Logger.LogDebug("[-]");
                return (ErrorCode.ShouldUpdateCore, default);
            }

            (ErrorCode getResult, string? data) = core.GetResourceInfo(device.BtMac, attribute.Id);

            // The peer is addressed by its BtMac. On failure the typed value stays at default and
            // Core's error is passed on unchanged.
            if (getResult.Failed())
            {
                Logging.Logger.LogError($"Failed to get resource {attributeName}; Id = {attribute.Id}; Result = {getResult}; Device = {device.MaskedDeviceId}");
                Logging.Logger.LogDebug("[-]");
                return (getResult, default);
            }

            // By its type, data may be null; how null is converted is left to the attribute.
            T value = attribute.GetValue(data);

            // Through CallerMemberName, attributeName holds the public method that called in, such
            // as GetCoreVersion.
            Logging.Logger.LogWarn($"Attribute = {attributeName}; Value = {value}; Device = {device.MaskedDeviceId}");
            Logging.Logger.LogDebug("[-]");
            return (ErrorCode.Success, value);
        }

        /// <summary>
        /// Performs the MCF SDK validations for Core connectivity
        /// </summary>
        /// <param name="member"></param>
        /// <param name="parameters"></param>
        private ErrorCode CheckCoreConnectivityPreConditions([CallerMemberName] string member = "", params object[] parameters)
        {
            // Reads the connection info fresh on every call, so the checks reflect the state at
            // that moment.
            var info = ConnectivityManager.Instance.Info;
            return commonValidator.CheckPreConditions(member, info, parameters);
        }

        private Version SepToOneUIVersion(int sepVersion)
        {
            int major = sepVersion / 10000; // 10
            int minor = (sepVersion / 100) - major * 100; // 0, 1
            int uiMajor = major - 9; // 1

            if (minor == 0)
            {
                return new Version(uiMajor,0,0,0);
            }
            else if (minor == 1)
            {
                return new Version(uiMajor, 1, 0, 0);
            }
            else if (minor == 5)
            {
                // Minor 5 becomes a third component of 1, with minor 1.
                return new Version(uiMajor, 1, 1, 0);
            }
            else
            {
                // Any other minor is kept as it is, so 130200 gives 4.2.0.0.
                return new Version(uiMajor, minor, 0, 0);
            }
        }
    }
}
