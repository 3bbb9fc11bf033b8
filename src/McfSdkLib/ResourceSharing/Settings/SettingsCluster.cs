/*
 * Defines the settings cluster, with internal id 1, and two bool attributes, ContinuityOn and
 * MultiControlOn. Each attribute is built anew on every access from the cluster's Id and its own
 * attribute number.
 */
using McfSdkLib.ResourceSharing.Common;

namespace McfSdkLib.ResourceSharing.Settings
{
    internal sealed class SettingsCluster : Cluster
    {
        private const int SettingsClusterId = 0x01;
        private const int ContinuityOnId = 0x01;
        private const int MultiControlOnId = 0x02;

        public SettingsCluster(int profileId)
           : base(profileId) {}

        internal override byte InternalId => SettingsClusterId;

        internal ResourceAttribute<bool> ContinuityOn => new ResourceAttribute<bool>(Id, ContinuityOnId);

        internal ResourceAttribute<bool> MultiControlOn => new ResourceAttribute<bool>(Id, MultiControlOnId);
    }
}
