/*
 * Groups the resource attributes of one application, using the application id as the cluster's
 * internal id under the given profile. Each property builds a fresh attribute whose id combines
 * this cluster's id with a fixed attribute number, covering name, package, version and app data.
 */
using System.Text.Json.Nodes;
using McfSdkLib.Models.Enums;
using McfSdkLib.ResourceSharing.Common;

namespace McfSdkLib.ResourceSharing.Application
{
    internal class ApplicationCluster : Cluster
    {
        private const byte AppNameId = 1;
        private const byte PackageNameId = 2;
        private const byte VersionId = 3;
        private const byte AppDataId = 4;

        internal override byte InternalId { get; }

        public ApplicationCluster(int profileId, byte appId) : base(profileId)
        {
            // The byte app id becomes the low byte of Cluster.Id.
            InternalId = appId;
        }

        /// <summary>
        /// A new descriptor is created on each access, and it has the same Id every time.
        /// </summary>
        internal ResourceAttribute<string> AppName => new ResourceAttribute<string>(Id, AppNameId);

        internal ResourceAttribute<string> PackageName => new ResourceAttribute<string>(Id, PackageNameId);

        internal ResourceAttribute<long> Version => new ResourceAttribute<long>(Id, VersionId);

        internal ResourceAttribute<JsonObject> AppData => new ResourceAttribute<JsonObject>(Id, AppDataId);
    }
}
