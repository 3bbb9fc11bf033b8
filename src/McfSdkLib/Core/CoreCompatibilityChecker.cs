using System;

namespace McfSdkLib.Core
{
    /// <summary>
    /// Gates core features by comparing the connected core's reported version against the release
    /// that introduced each feature.
    /// </summary>
    internal class CoreCompatibilityChecker
    {
        // Multi connection / Caching system was introduced in version 1.3.6 of core
        internal static Version MultiConnectionCoreVersion = new Version("1.3.6.0");

        //TryRecoverSession was introduced in version 1.5.7 of core
        internal static Version TryRecoverySessionCoreVersion = new Version("1.5.7.0");

        //AP/Hotspot switching was introduced in version 1.6.10 of core
        internal static Version ApSwitchingCoreVersion = new Version("1.6.10.0");

        //InitService was introduced in version 1.6.12 of core
        internal static Version InitServiceVersion = new Version("1.6.12.0");

        //GetResourceInfo was introduced in version 1.7.21 of core
        internal static Version GetResourceInfoVersion = new Version("1.7.21.0");

        //Extended Discovery was introduced in version 1.8.2 of core
        internal static Version ExtendedDiscovery = new Version("1.8.2.0");
        // Acquire Pre Connection was introduced in version 1.8.5 of core
        internal static Version AcquirePreConnection = new Version("1.8.5.0");

        //Fast Discovery and Changed Device Event was introduced in version 1.10.5 of core
        internal static Version FastDiscovery = new Version("1.10.5.0");

        //SetResourceInfo was introduced in version 1.10.16 of core
        internal static Version SetResourceInfoVersion = new Version("1.10.16.0");

        //InvokeAction was introduced in version 1.11.28 of core
        internal static Version InvokeActionVersion = new Version("1.11.28.0");

        //Hotspot was introduced in version 1.12.4 of core
        internal static Version HotspotCoreVersion = new Version("1.12.4.0");

        internal static Version InitializedCoreVersion { get; set; } = new Version("0.0.0.0");

        // check has version compatibility && check multiconnection is supported
        internal static bool HasMultipleConnections()
        {
            // The >= means the release that introduced a feature counts as supporting it. The
            // version is read again on every call, so results follow the current connection info.
            return GetCurrentCoreVersion() >= MultiConnectionCoreVersion;
        }

        internal static bool HasTryRecoverySession()
        {
            return GetCurrentCoreVersion() >= TryRecoverySessionCoreVersion;
        }

        internal static bool HasApSwitching()
        {
            return GetCurrentCoreVersion() >= ApSwitchingCoreVersion;
        }

        internal static bool HasInitService()
        {
            return GetCurrentCoreVersion() >= InitServiceVersion;
        }

        internal static bool HasGetResourceInfo()
        {
            return GetCurrentCoreVersion() >= GetResourceInfoVersion;
        }

        internal static bool HasExtendedDiscovery()
        {
            return GetCurrentCoreVersion() >= ExtendedDiscovery;
        }

        internal static bool HasAcquirePreConnection()
        {
            return GetCurrentCoreVersion() >= AcquirePreConnection;
        }

        internal static bool HasStartFastDiscovery()
        {
            return GetCurrentCoreVersion() >= FastDiscovery;
        }

        internal static bool HasSetResourceInfo()
        {
            return GetCurrentCoreVersion() >= SetResourceInfoVersion;
        }

        internal static bool HasInvokeAction()
        {
            return GetCurrentCoreVersion() >= InvokeActionVersion;
        }

        internal static bool HasHotspot()
        {
            return GetCurrentCoreVersion() >= HotspotCoreVersion;
        }

        private static Version GetCurrentCoreVersion()
        {
            var versionString = CoreConnectivityManager.Instance.Info?.Version;
            return string.IsNullOrEmpty(versionString) ? InitializedCoreVersion : new Version(versionString);
        }
    }
}
