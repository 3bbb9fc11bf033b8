/*
 * Base for attribute groups; it combines the owning profile id with the subclass's one-byte id to
 * form a cluster id.
 */
namespace McfSdkLib.ResourceSharing.Common
{
    internal abstract class Cluster
    {
        private readonly int profileId;

        internal abstract byte InternalId
        {
            get;
        }

        /// <summary>
        /// For example, profile 3 with internal id 2 gives (3 &lt;&lt; 8) | 2 = 0x302 = 770.
        /// </summary>
        internal int Id => (profileId << 8) | InternalId;

        internal Cluster(int profileId)
        {
            this.profileId = profileId;
        }
    }
}
