/*
 * Describes one Wi-Fi Direct peer: its role, connection status, peer-to-peer MAC and IP address,
 * all of which can be changed after construction.
 */
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Models.WifiDirect
{
    public class WifiDirectDeviceInfo
    {
        public WifiDirectDeviceInfo(WifiDirectDeviceRole deviceRole,
            WifiDirectConnectionStatus status,
            string remoteMacAddress,
            string remoteIPAddress
            )
        {
            DeviceRole = deviceRole;
            Status = status;
            // The remoteMacAddress parameter feeds RemoteP2PMacAddress; all values are stored as
            // given, with no format check.
            RemoteP2PMacAddress = remoteMacAddress;
            RemoteIPAddress = remoteIPAddress;
        }

        public WifiDirectDeviceRole DeviceRole
        {
            get;
            set;
        }

        public WifiDirectConnectionStatus Status
        {
            get;
            set;
        }

        public string RemoteP2PMacAddress
        {
            get;
            set;
        }

        public string RemoteIPAddress
        {
            get;
            set;
        }

        public override string ToString()
        {
            // A single-line form listing every field, in which null strings print as empty.
            return $"RemoteP2PMacAddress: {RemoteP2PMacAddress} RemoteIPAddress: {RemoteIPAddress} Status: {Status} Role: {DeviceRole}";
        }
    }
}
