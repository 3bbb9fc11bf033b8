using McfSdkLib.Discovery;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Interface
{
    /// <summary>
    /// Public discovery API. Results are ints rather than ErrorCode, and calls take device ids
    /// rather than Bluetooth MACs.
    /// </summary>
    public interface IDiscoveryManager
    {
        event DiscoveryStatusChangedEventHandler DiscoveryStatusChanged;
        event DeviceChangedEventHandler DeviceChanged;
        event AdvertisementStatusChangedEventHandler AdvertisementStatusChanged;
        event DiscoveryErrorOccurredHandler DiscoveryErrorOccurred;
        event ApStatusHandler ApStatus;
        event CheckVersionHandler CheckVersionResult;

        int StartDiscovery();
        /// <summary>
        /// This interface fixes no unit for sampleInterval. deviceTypes selects the DeviceType
        /// values to look for.
        /// </summary>
        int StartFastDiscovery(int sampleInterval, DeviceType[] deviceTypes);
        int StopDiscovery();
        int StartExtendedDiscovery();
        int StopExtendedDiscovery();

        /// <summary>
        /// Return nearby devices which are advertising using MCF
        /// </summary>
        Device[] GetMyNearbyDevices();

        /// <summary>
        /// Start advertisement
        /// </summary>
        int StartAdvertisement();

        /// <summary>
        /// Start advertisement with specific packet.
        /// </summary>
        /// <param name="packet">Packet to be attached for advertisement.</param>
        int StartAdvertisement(byte[] packet);

        /// <summary>
        /// Stop advertisement.
        /// </summary>
        int StopAdvertisement();

        /// <summary>
        /// Check whether the peer device is connected to the same wifi ap as oneself or not.
        /// </summary>
        /// <param name="deviceId">The target peer device id</param>
        int CheckApStatus(string deviceId);

        /// <summary>
        /// Check whether the peer device have same core version as me.
        /// </summary>
        /// <param name="deviceId">The target peer device id</param>
        int CheckVersion(string deviceId);
    }
}
