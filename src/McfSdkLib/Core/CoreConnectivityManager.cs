/*
 * Keeps the single shared snapshot of core info that the other managers read, refreshed by
 * UpdateMcfInfo. The refresh checks in order that the service is installed and that it is running,
 * and only then asks the core for its info; any exception marks the core down. Reset drops the
 * instance, so the next access starts with null Info.
 */
using System;
using System.Threading.Tasks;
using McfSdkLib.Logging;
using McfSdkLib.Models;

namespace McfSdkLib.Core
{
    internal class CoreConnectivityManager
    {
        private static CoreConnectivityManager instance;

        internal static CoreConnectivityManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new CoreConnectivityManager();
                    Logger.LogInfo($"Created Core Connectivity Manager instance: {instance.GetHashCode()}");
                }

                return instance;
            }
        }


        internal static void Reset()
        {
            if (instance != null)
            {
                instance = null;
            }
        }

        internal MCFInfo Info { get; set; }

        internal async Task<MCFInfo> UpdateMcfInfo(IMcfCore core)
        {
            try
            {
                if (!await core.IsServiceInstalledAsync())
                {
                    Info = MCFInfo.NotInstalled;
                    return Info;
                }
                if (!core.IsServiceRunning())
                {
                    Info = MCFInfo.CoreDown;
                    return Info;
                }
                var info = core.GetMCFInfo();
                // Replaced only when status or version differ, so an unchanged result keeps the
                // existing object; with Info null, any result is stored.
                if (Info?.Status != info.Status || Info?.Version != info.Version)
                {
                    Info = info;
                }
            }
            catch (Exception ex)
            {
                Info = MCFInfo.CoreDown;
                Logger.LogException(ex);
            }
            Logger.LogInfo($"Core status = {Info.Status}");
            return Info;
        }
    }
}
