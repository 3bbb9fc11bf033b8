/*
 * Read-only Wi-Fi interface snapshot of type, status and frequency; only library code can create
 * it or set its values.
 */
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using System;

namespace McfSdkLib.Models
{
    public class ContinuityWifiInfo
    {
        internal ContinuityWifiInfo()
        {
        }

        public WifiNetworkInterface Type { get; internal set; }

        public ContinuityWifiInfoStatus Status { get; internal set; }

        public int Frequency { get; internal set; }
    }
}
