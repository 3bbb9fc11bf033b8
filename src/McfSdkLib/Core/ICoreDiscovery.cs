/*
 * Core-level discovery and advertisement contract; its methods return ErrorCode and address peers
 * by Bluetooth MAC. CheckApStatus and CheckVersion return only an ErrorCode, so their outcomes
 * arrive through ApStatusChanged and CheckVersionResult.
 */
using McfSdkLib.Core.Events;
using McfSdkLib.Discovery;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Core
{
    internal interface ICoreDiscovery
    {
        event CoreDiscoveryEvents.DiscoveryStatusChangedEventHandler DiscoveryStatusChanged;
        event CoreDiscoveryEvents.DeviceChangedEventHandler DeviceChanged;
        event CoreDiscoveryEvents.AdvertisementStatusChangedEventHandler AdvertisementStatusChanged;
        event CoreEvents.ErrorOccurredEventHandler ErrorOccurred;
        event CoreDiscoveryEvents.ApStatusChangedEventHandler ApStatusChanged;
        event CoreDiscoveryEvents.CheckVersionResultEventHandler CheckVersionResult;

        ErrorCode StartAdvertisement();
        /// <summary>
        /// Overload that attaches caller-supplied contextData to the advertisement.
        /// </summary>
        ErrorCode StartAdvertisement(byte[] contextData);
        ErrorCode StartDiscovery();
        /// <summary>
        /// Takes a sample interval and the set of device types to discover.
        /// </summary>
        ErrorCode StartFastDiscovery(int sampleInterval, DeviceType[] deviceTypes);
        ErrorCode StopAdvertisement();
        ErrorCode StopDiscovery();
        ErrorCode StartExtendedDiscovery();
        ErrorCode StopExtendedDiscovery();
        Device[] GetMyNearbyDevices();

        ErrorCode CheckApStatus(string bluetoothMac);
        ErrorCode CheckVersion(string bluetoothMac);
        byte GetFrameVersion(string bluetoothMac);
    }
}
