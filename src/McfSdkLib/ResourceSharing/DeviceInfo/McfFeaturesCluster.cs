/*
 * Attribute group with cluster number 5, exposing six boolean attributes numbered 1 to 6 in the
 * common set.
 */
namespace McfSdkLib.ResourceSharing.DeviceInfo
{
    using McfSdkLib.ResourceSharing.Common;

    internal sealed class McfFeaturesCluster : Cluster
    {
        private const int McfFeaturesClusterId = 5;
        private const int ExtendedBLEAdvId = 1;
        private const int InstantMessageId = 2;
        private const int Session1ToNId = 3;
        private const int SessionApSwitchId = 4;
        private const int ExtendedBLEScanId = 5;
        private const int CDCPId = 6;

        public McfFeaturesCluster(int profileId) : base(profileId)
        {
        }

        /// <summary>
        /// The int constant converts to byte implicitly only because it is a constant within 0 to
        /// 255; a larger value would not compile.
        /// </summary>
        internal override byte InternalId => McfFeaturesClusterId;

        /// <summary>
        /// Each flag is serialized as a JSON boolean under the Boolean type code, and a new
        /// descriptor is built on every read.
        /// </summary>
        internal ResourceAttribute<bool> ExtendedBLEAdv => new ResourceAttribute<bool>(Id, ExtendedBLEAdvId);

        internal ResourceAttribute<bool> InstantMessage => new ResourceAttribute<bool>(Id, InstantMessageId);

        internal ResourceAttribute<bool> Session1ToN => new ResourceAttribute<bool>(Id, Session1ToNId);

        internal ResourceAttribute<bool> SessionApSwitch => new ResourceAttribute<bool>(Id, SessionApSwitchId);

        internal ResourceAttribute<bool> ExtendedBLEScan => new ResourceAttribute<bool>(Id, ExtendedBLEScanId);

        internal ResourceAttribute<bool> Cdcp => new ResourceAttribute<bool>(Id, CDCPId);
    }
}
