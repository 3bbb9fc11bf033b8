/*
 * Public delegates for the discovery events exposed by IDiscoveryManager. Status changes pair a
 * result with a second CoreResult named bgPermissionStatus, and version checks report app and core
 * version codes as longs.
 */
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Discovery
{
    public delegate void DiscoveryStatusChangedEventHandler(CoreResult result, CoreResult bgPermissionStatus);
    public delegate void DeviceChangedEventHandler();
    public delegate void AdvertisementStatusChangedEventHandler(CoreResult result);
    public delegate void DiscoveryErrorOccurredHandler(CoreResult coreResult);
    public delegate void ApStatusHandler(string deviceId, bool success, bool isSameWifiAp);
    public delegate void CheckVersionHandler(string deviceId, long appVersionCode, long coreVersionCode);
}
