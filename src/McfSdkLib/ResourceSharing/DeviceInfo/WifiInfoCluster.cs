/*
 * Wi-Fi info attribute group, cluster number 4, spread over three attribute sets. The common set
 * holds the MAC text, set 17 holds the country code and set 18 holds five boolean band flags.
 * Because the set number is part of the packed id, attribute numbers can repeat across sets
 * without clashing.
 */
namespace McfSdkLib.ResourceSharing.DeviceInfo
{
    using McfSdkLib.ResourceSharing.Common;

    internal sealed class WifiInfoCluster : Cluster
    {
        // WifiInfo cluster ids.
        private const int WifiInfoClusterId = 4;

        // Attribute set ids.
        private const int CommonSetId = 0;
        private const int StandardPlusCommonSetId = 17;
        private const int StandardPlusBandSetId = 18;

        // Attribute ids.
        private const int MacId = 1;
        /// <summary>
        /// Number 1 also appears as MacId and Band1GId, and only the set distinguishes these
        /// attributes.
        /// </summary>
        private const int CountryCodeId = 1;
        private const int Band1GId = 1;
        private const int Band2GId = 2;
        private const int Band5GId = 3;
        private const int Band6GId = 4;
        private const int BandOver60GId = 5;

        public WifiInfoCluster(int profileId) : base(profileId)
        {
        }

        internal override byte InternalId => WifiInfoClusterId;

        /// <summary>
        /// Mac and CountryCode share attribute number 1 but use sets 0 and 17, so their ids differ
        /// by 17 &lt;&lt; 8 = 4352.
        /// </summary>
        internal ResourceAttribute<string> Mac =>
            new ResourceAttribute<string>(Id, CommonSetId, MacId);

        internal ResourceAttribute<string> CountryCode =>
            new ResourceAttribute<string>(Id, StandardPlusCommonSetId, CountryCodeId);

        /// <summary>
        /// The band flags all share set 18 and differ only in the low byte, 1 through 5.
        /// </summary>
        internal ResourceAttribute<bool> Band1G =>
            new ResourceAttribute<bool>(Id, StandardPlusBandSetId, Band1GId);
        internal ResourceAttribute<bool> Band2G =>
            new ResourceAttribute<bool>(Id, StandardPlusBandSetId, Band2GId);
        internal ResourceAttribute<bool> Band5G =>
            new ResourceAttribute<bool>(Id, StandardPlusBandSetId, Band5GId);
        internal ResourceAttribute<bool> Band6G =>
            new ResourceAttribute<bool>(Id, StandardPlusBandSetId, Band6GId);
        internal ResourceAttribute<bool> BandOver60G =>
            new ResourceAttribute<bool>(Id, StandardPlusBandSetId, BandOver60GId);
    }
}
