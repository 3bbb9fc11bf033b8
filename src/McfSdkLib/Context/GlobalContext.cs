/*
 * Process-wide holder of the app identity, the core instance and the device map, created lazily on
 * first access to Instance.
 */
using McfSdkLib.Core;
using McfSdkLib.Discovery;
using McfSdkLib.Models.Enums;
using McfSdkLib.Support;

namespace McfSdkLib.Context
{
    internal class GlobalContext
    {
        private GlobalContext() {
            DeviceHelper = new DeviceMap();
        }

        private static GlobalContext instance = null;
        private static readonly object padlock = new object();
        internal static GlobalContext Instance
        {
            get
            {
                // Every read of Instance takes the lock, so concurrent first calls create only one
                // GlobalContext.
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new GlobalContext();
                    }

                    return instance;
                }
            }
        }

        internal AppId AppId { get; set; }
        /// <summary>
        /// The enum value as an int, e.g. AppId.QuickShare gives 3.
        /// </summary>
        internal int AppIdNumber => (int)AppId;
        internal IMcfCore Core { get; set; }

        internal DeviceMap DeviceHelper
        {
            get; set;
        }
    }
}
