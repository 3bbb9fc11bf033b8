/*
 * Groups the device-information clusters under profile id 1, and builds every cluster with that
 * id.
 */
namespace McfSdkLib.ResourceSharing.DeviceInfo
{
    internal static class DeviceInfoProfile
    {
        internal const int Id = 0x01;

        /// <summary>
        /// Mcf is a property, so it builds a new cluster on each access. The fields below are
        /// created once, when the class initializes.
        /// </summary>
        internal static McfFeaturesCluster Mcf => new McfFeaturesCluster(Id);

        internal static HardwareInfoCluster Hardware = new HardwareInfoCluster(Id);

        internal static SoftwareInfoCluster Software = new SoftwareInfoCluster(Id);

        internal static BluetoothInfoCluster Bluetooth = new BluetoothInfoCluster(Id);

        internal static WifiInfoCluster WiFi = new WifiInfoCluster(Id);
    }
}
