/*
 * Hardware-info attribute group, cluster number 1 in its profile, that exposes the device type
 * both as a number and as text.
 */
using System.Text.Json.Nodes;
using McfSdkLib.Models;
using McfSdkLib.ResourceSharing.Common;

namespace McfSdkLib.ResourceSharing.DeviceInfo
{
    internal sealed class HardwareInfoCluster : Cluster
    {
        private const int HardwareInfoClusterId = 1;

        private const int DeviceTypeId = 1;
        private const int DeviceTypeStringId = 2;

        public HardwareInfoCluster(int profileId) : base(profileId)
        {
        }

        internal override byte InternalId => HardwareInfoClusterId;

        /// <summary>
        /// Both attributes sit in the common set 0, and a fresh descriptor is built on each read.
        /// </summary>
        internal ResourceAttribute<int> DeviceType => new ResourceAttribute<int>(Id, DeviceTypeId);
        
        internal ResourceAttribute<string> DeviceTypeString => new ResourceAttribute<string>(Id, DeviceTypeStringId);
    }
}
