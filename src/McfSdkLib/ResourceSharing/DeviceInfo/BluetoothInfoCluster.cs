/*
 * Describes the Bluetooth cluster of a resource profile, with internal id 3. Each property builds
 * a ResourceAttribute from the cluster's Id and a fixed attribute number. Through these attributes
 * the resource-sharing calls can reach a MAC string and three bool flags.
 */
using McfSdkLib.ResourceSharing.Common;

namespace McfSdkLib.ResourceSharing.DeviceInfo
{
    internal sealed class BluetoothInfoCluster : Cluster
    {
        private const int BluetoothInfoClusterId = 0x03;
        private const int MacId = 0x01;
        private const int CoCSupportId = 0x02;
        private const int ExtendedBLESupportId = 0x03;
        private const int RandomMacUsedId = 0x04;

        public BluetoothInfoCluster(int profileId)
          : base(profileId) { }

        internal override byte InternalId => BluetoothInfoClusterId;

        /// <summary>
        /// This property is expression-bodied, so every access creates a new attribute object and
        /// none is cached.
        /// </summary>
        internal ResourceAttribute<string> Mac => new ResourceAttribute<string>(Id, MacId);

        internal ResourceAttribute<bool> CoCSupport => new ResourceAttribute<bool>(Id, CoCSupportId);

        internal ResourceAttribute<bool> ExtendedBLESupport => new ResourceAttribute<bool>(Id, ExtendedBLESupportId);

        internal ResourceAttribute<bool> RandomMacUsed => new ResourceAttribute<bool>(Id, RandomMacUsedId);
    }
}
