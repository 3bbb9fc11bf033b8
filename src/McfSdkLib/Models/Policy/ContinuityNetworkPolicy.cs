/*
 * Holds a device's network policy for a continuity connection and checks it against what the
 * installed MCF Core supports. Host-side settings come from the constructor: type, topology,
 * available Wi-Fi interfaces and the desired connected interface. Guest-side keep-alive, SSID,
 * disconnect and MCC values are filled in later through setters. CheckDesiredWifiInterface runs
 * three checks in order and prunes AvailableWifiInterfaceList in place, so the caller's list
 * changes too. WifiNetworkInterfaceExtensions supplies the Core-dependent allowed set and the bit
 * masks applied to interface values combined with bitwise operators.
 */
using McfSdkLib.Core;
using McfSdkLib.Logging;
using McfSdkLib.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace McfSdkLib.Models.Policy
{
    /// <summary>
    /// Continuity network policy
    /// </summary>
    public sealed class ContinuityNetworkPolicy
    {
        /// <summary>
        /// A null or empty list becomes a one-item list holding Invalid, which every allowed
        /// candidate set includes. A non-empty list is stored by reference, not copied.
        /// </summary>
        public ContinuityNetworkPolicy(NetworkType type = NetworkType.Wifi, NetworkTopology topology = NetworkTopology.OneOne, List<WifiNetworkInterface>? availableWifiInterfaceList = null, WifiNetworkInterface desiredConnectedWifiInterface = WifiNetworkInterface.Any)
        {
            if (availableWifiInterfaceList == null || availableWifiInterfaceList.Count == 0)
            {
                availableWifiInterfaceList = new List<WifiNetworkInterface>() { WifiNetworkInterface.Invalid };
            }

            Type = type;
            Topology = topology;
            AvailableWifiInterfaceList = availableWifiInterfaceList;
            DesiredConnectedWifiInterface = desiredConnectedWifiInterface;
        }

        /// <summary>
        /// Network type (Wifi, NASN, ...)
        /// </summary>
        public NetworkType Type { get; set; }

        /// <summary>
        /// Network topology (MxN)
        /// </summary>
        public NetworkTopology Topology { get; set; }

        /// <summary>
        /// The device desires to be connected with one Wi-Fi interface of the Wi-Fi interfaces of this list.
        /// </summary>
        public List<WifiNetworkInterface> AvailableWifiInterfaceList { get; set; }

        /// <summary>
        /// The device desires to be connected with a Wi-Fi interface determined by the result of the AND operation of each value fo this list.
        /// </summary>
        public WifiNetworkInterface DesiredConnectedWifiInterface { get; set; }

        // Keep alive triggers
        public WifiNetworkInterface RequiredWifiInterface { get; internal set; }
        public bool IsEnableWifiRequested { get; internal set; }

        // Keep alive statuses
        public bool IsWifiInterfaceConnected { get; internal set; }
        public string? WifiApSsid { get; internal set; }

        // Wi-Fi disconnection
        public WifiNetworkInterface NeedToDisconnectInterface { get; set; } = WifiNetworkInterface.Invalid;

        // MCC
        public int ExpectedMccResult { get; set; }

        /// <summary>
        /// Compact summary, for example "Host: P2P,Ap/Any, Guest: P2P".
        /// </summary>
        public override string ToString()
        {
            var info = new StringBuilder();
            info.Append($"Host: {string.Join(",", AvailableWifiInterfaceList)}/{DesiredConnectedWifiInterface}, ");
            info.Append($"Guest: {RequiredWifiInterface}");
            return info.ToString();
        }

        /// <summary>
        /// Covers only host-side fields; the guest-side values are printed by
        /// GuestInformationToString.
        /// </summary>
        internal string HostInformationToString()
        {
            var info = new StringBuilder();
            info.Append("Network Policy (Host) -> ");
            info.Append($"{nameof(Type)}: {Type}, ");
            info.Append($"{nameof(Topology)}: {Topology}, ");
            info.Append($"Wi-Fi Interface: {string.Join(",", AvailableWifiInterfaceList)}/{DesiredConnectedWifiInterface}");
            return info.ToString();
        }

        internal string GuestInformationToString()
        {
            var info = new StringBuilder();
            info.Append("Network Policy (Guest) -> ");
            info.Append($"Required: {RequiredWifiInterface}, ");
            info.Append($"IsEnabled: {IsEnableWifiRequested}, ");
            info.Append($"IsConnected: {IsWifiInterfaceConnected}, ");
            // A null WifiApSsid is concatenated as empty text.
            info.Append("Ssid: " + WifiApSsid + ", ");
            info.Append($"NeedToDisconnect: {NeedToDisconnectInterface}, ");
            info.Append($"Mcc: {ExpectedMccResult}");
            return info.ToString();
        }

        /// <summary>
        /// Stops at the first failing check and returns its code. Steps one and three can remove
        /// entries from AvailableWifiInterfaceList even when the overall result is Success.
        /// </summary>
        internal ErrorCode CheckDesiredWifiInterface()
        {
            // 1. Check the allowance of every available Wi-Fi interface.
            ErrorCode result = CheckDesiredAvailableWifiInterfaceAllowed();
            if (result.Failed())
            {
                return result;
            }

            result = CheckDesiredConnectedWifiInterfaceAllowed();
            if (result.Failed())
            {
                return result;
            }

            result = CheckWhetherConnectedIsSupersetOfAvailableWifiInterface();
            if (result.Failed())
            {
                return result;
            }

            return ErrorCode.Success;
        }

        private ErrorCode CheckDesiredAvailableWifiInterfaceAllowed()
        {
            WifiNetworkInterface[] allowedWifiInterfaceCandidate = WifiNetworkInterfaceExtensions.GetAvailableWifiNetworkInterfacesAllowed();

            WifiNetworkInterface[] hotspotApWifiInterfaces = { WifiNetworkInterface.HotspotAp };
            bool hasHotspotInterface = AvailableWifiInterfaceList.Intersect(hotspotApWifiInterfaces).Any();

            WifiNetworkInterface[] wfdApWifiInterfaces = { WifiNetworkInterface.Ap, WifiNetworkInterface.ApSwitching };
            bool hasWfdInterface = AvailableWifiInterfaceList.Intersect(wfdApWifiInterfaces).Any();

            // Missing Core support for a requested hotspot or AP-switching interface fails at once
            // with ShouldUpdateCore, before any pruning. Hotspot is tested first, so a list
            // holding both reports the hotspot error.
            if (!CoreCompatibilityChecker.HasHotspot() && hasHotspotInterface)
            {
                Logger.LogError("Hotspot Wi-Fi Interface is not allowed. Please, update the MCF Core version.");
                return ErrorCode.ShouldUpdateCore;
            }
            else if (!CoreCompatibilityChecker.HasApSwitching() && hasWfdInterface)
            {
                Logger.LogError("ApSwitching Wi-Fi Interface is not allowed. Please, update the MCF Core version.");
                return ErrorCode.ShouldUpdateCore;
            }

            // Iterates over a copy, because removing from the list being enumerated would throw; a
            // duplicate entry is removed once per occurrence. For example, with both Core features
            // present the candidates are P2P, Invalid, Ap, ApSwitching and HotspotAp, so only
            // values outside those five are dropped.
            foreach (WifiNetworkInterface availableWifiInterface in AvailableWifiInterfaceList.ToList())
            {
                if (!allowedWifiInterfaceCandidate.Contains(availableWifiInterface))
                {
                    string candidates = string.Join(", ", allowedWifiInterfaceCandidate);
                    Logger.LogError($"{availableWifiInterface} is not allowed. Removing it from AvailableWifiInterfaceList. The candidates for the current Core version are: {candidates}");
                    AvailableWifiInterfaceList.Remove(availableWifiInterface);
                }
            }

            // Pruning every entry turns this check into a failure.
            if (AvailableWifiInterfaceList.Count == 0)
            {
                return ErrorCode.SessionWifiInterfaceInvalidError;
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Only the Invalid value is rejected; any other value passes.
        /// </summary>
        private ErrorCode CheckDesiredConnectedWifiInterfaceAllowed()
        {
            if (DesiredConnectedWifiInterface == WifiNetworkInterface.Invalid)
            {
                Logger.LogError("Not allowed wifi interface 'Invalid' for DesiredConnectedWifiInterface.");
                return ErrorCode.SessionWifiInterfaceInvalidError;
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Keeps an entry only when all of its bits are set in DesiredConnectedWifiInterface. For
        /// example, with desired P2P | Ap, entry P2P gives (P2P | Ap) &amp; P2P == P2P and stays,
        /// while an entry with a bit outside that union is removed.
        /// </summary>
        private ErrorCode CheckWhetherConnectedIsSupersetOfAvailableWifiInterface()
        {
            foreach (WifiNetworkInterface availableWifiInterface in AvailableWifiInterfaceList.ToList())
            {
                if ((DesiredConnectedWifiInterface & availableWifiInterface) != availableWifiInterface)
                {
                    Logger.LogError($"{availableWifiInterface} is not a superset of every AvailableWifiInterfaceList. Removing it from AvailableWifiInterfaceList");
                    AvailableWifiInterfaceList.Remove(availableWifiInterface);
                }
            }

            if (AvailableWifiInterfaceList.Count == 0)
            {
                return ErrorCode.SessionWifiInterfaceInvalidError;
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// A connected OneOne topology is refused whatever this policy's Topology is; any other
        /// value must equal Topology exactly.
        /// </summary>
        internal ErrorCode CheckNetworkTopology(NetworkTopology connectedTopology)
        {
            if (connectedTopology == NetworkTopology.OneOne)
            {
                Logger.LogError("New connections are not allowed when using 1:1 topology.");
                return ErrorCode.SessionUnableToConnectWithMultipleDevicesError;
            }
            else if (connectedTopology != Topology)
            {
                Logger.LogError($"Requested topology mismatch: {connectedTopology} != {Topology}");
                return ErrorCode.SessionTopologyMismatchError;
            }

            return ErrorCode.Success;
        }
    }

    internal static class WifiNetworkInterfaceExtensions
    {
        /// <summary>
        /// Uses Equals rather than a bit test, so only the exact value P2P qualifies; a combination
        /// such as P2P | Ap returns false.
        /// </summary>
        internal static bool IsKeepAliveEnabled(this WifiNetworkInterface wifiNetworkInterface)
        {
            return wifiNetworkInterface.Equals(WifiNetworkInterface.P2P);
        }

        /// <summary>
        /// Built fresh on each call from the Core capability checks. P2P and Invalid are always
        /// included, Ap and ApSwitching only with AP-switching support, and HotspotAp only with
        /// hotspot support.
        /// </summary>
        internal static WifiNetworkInterface[] GetAvailableWifiNetworkInterfacesAllowed()
        {
            List<WifiNetworkInterface> wifiInterfaces = new List<WifiNetworkInterface>()
            {
                WifiNetworkInterface.P2P,
                WifiNetworkInterface.Invalid
            };

            if (CoreCompatibilityChecker.HasApSwitching())
            {
                wifiInterfaces.Add(WifiNetworkInterface.Ap);
                wifiInterfaces.Add(WifiNetworkInterface.ApSwitching);
            }

            if (CoreCompatibilityChecker.HasHotspot())
            {
                wifiInterfaces.Add(WifiNetworkInterface.HotspotAp);
            }

            return wifiInterfaces.ToArray();
        }

        /// <summary>
        /// Keeps only the bits shared with the four connectable interfaces and clears all others.
        /// </summary>
        internal static WifiNetworkInterface FilterConnectedWifiInterfaces(this WifiNetworkInterface wifiNetworkInterface)
        {
            WifiNetworkInterface ConnectedInterfaceMask = WifiNetworkInterface.Ap
                                                        | WifiNetworkInterface.P2P
                                                        | WifiNetworkInterface.HotspotAp
                                                        | WifiNetworkInterface.ApSwitching;

            return wifiNetworkInterface & ConnectedInterfaceMask;
        }

        /// <summary>
        /// Same as the connected mask but without HotspotAp, so only bits shared with Ap, P2P or
        /// ApSwitching survive.
        /// </summary>
        internal static WifiNetworkInterface FilterAvailableWifiInterfaces(this WifiNetworkInterface wifiNetworkInterface)
        {
            WifiNetworkInterface AvailableInterfaceMask = WifiNetworkInterface.Ap
                                                        | WifiNetworkInterface.P2P
                                                        | WifiNetworkInterface.ApSwitching;

            return wifiNetworkInterface & AvailableInterfaceMask;
        }
    }
}
