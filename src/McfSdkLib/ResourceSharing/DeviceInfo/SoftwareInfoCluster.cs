/*
 * Software-info attribute group, cluster number 2, with an int attribute 1 and a long attribute 2
 * in the common set.
 */
namespace McfSdkLib.ResourceSharing.DeviceInfo
{
    using McfSdkLib.ResourceSharing.Common;

    internal sealed class SoftwareInfoCluster : Cluster
    {
        private const int SoftwareInfoClusterId = 2;

        private const int SepVersionId = 1;
        private const int McfVersionId = 2;

        public SoftwareInfoCluster(int profileId) : base(profileId)
        {
        }

        internal override byte InternalId => SoftwareInfoClusterId;

        internal ResourceAttribute<int> SepVersion => new ResourceAttribute<int>(Id, SepVersionId);

        /// <summary>
        /// Written under the Long type code and read back through double, then narrowed to long by
        /// ChangeType.
        /// </summary>
        internal ResourceAttribute<long> McfVersion => new ResourceAttribute<long>(Id, McfVersionId);
    }
}
