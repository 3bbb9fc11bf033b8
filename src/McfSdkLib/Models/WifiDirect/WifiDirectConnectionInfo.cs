/*
 * Summarizes a Wi-Fi Direct link: group-owner and group-client status, per-peer details and an
 * error code. The parameterless constructor defaults to success with an empty device array. The
 * three-argument constructor chains to it and then overwrites those values. WithError builds an
 * instance that differs from the default only in its error.
 */
using McfSdkLib.Models.Enums;
using System.Text;

namespace McfSdkLib.Models.WifiDirect
{
    public class WifiDirectConnectionInfo
    {
        public WifiDirectConnectionStatus GroupOwnerStatus
        {
            get;
            set;
        }

        public WifiDirectConnectionStatus GroupClientStatus
        {
            get;
            set;
        }

        public WifiDirectDeviceInfo[] DevicesInfo
        {
            get;
            set;
        }

        public ErrorCode Error
        {
            get;
            internal set;
        }

        public WifiDirectConnectionInfo()
        {
            Error = ErrorCode.Success;
            // Starts empty rather than null so callers can iterate without a check; the public
            // setter or the other constructor can still store null.
            DevicesInfo = new WifiDirectDeviceInfo[0];
        }

        public WifiDirectConnectionInfo(WifiDirectConnectionStatus groupOwnerStatus,
            WifiDirectConnectionStatus groupClientStatus,
            WifiDirectDeviceInfo[] devicesInfo) : this()
        {
            GroupOwnerStatus = groupOwnerStatus;
            GroupClientStatus = groupClientStatus;
            DevicesInfo = devicesInfo;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append($"Wi-Fi Direct Connection Info => ");
            stringBuilder.Append($"GO: {GroupOwnerStatus} ");
            stringBuilder.Append($"GC: {GroupClientStatus} ");
            // A null array is reported as 0 devices instead of throwing.
            stringBuilder.Append($"Devices: {(DevicesInfo?.Length ?? 0)}");
            return stringBuilder.ToString();
        }

        internal static WifiDirectConnectionInfo WithError(ErrorCode error)
        {
            // The statuses keep their enum defaults and the device list stays empty.
            return new WifiDirectConnectionInfo()
            {
                Error = error
            };
        }
    }
}
