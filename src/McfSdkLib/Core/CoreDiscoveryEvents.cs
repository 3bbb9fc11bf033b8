/*
 * Declares only delegate signatures for core discovery callbacks, which carry core results,
 * per-device access-point and version-check outcomes, or nothing; no events are declared or raised
 * here.
 */
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Core
{
    internal class CoreDiscoveryEvents
    {
        internal delegate void AdvertisementStatusChangedEventHandler(CoreResult result);

        internal delegate void ApStatusChangedEventHandler(string deviceId, bool success, bool isSameWifiAp);

        internal delegate void CheckVersionResultEventHandler(string deviceId, long appVersionCode, long coreVersionCode);

        internal delegate void DeviceChangedEventHandler();

        internal delegate void DiscoveryStatusChangedEventHandler(CoreResult result, CoreResult bgPermissionStatus);
    }
}
