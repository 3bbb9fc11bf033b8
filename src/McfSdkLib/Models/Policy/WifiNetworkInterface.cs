/*
 * Bit flags. Any ORs all four interface bits into 15, and Invalid means no bit is set.
 */
using System;

namespace McfSdkLib.Models.Policy
{
    [Flags]
    public enum WifiNetworkInterface
    {
        Invalid = 0,
        P2P = 1,
        Ap = 2,
        ApSwitching = 4,
        HotspotAp = 8,
        Any = P2P | Ap | ApSwitching | HotspotAp
    }
}
