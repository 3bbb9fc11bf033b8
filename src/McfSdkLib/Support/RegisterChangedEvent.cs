using System;
using Microsoft.Win32;

namespace McfSdkLib.Support
{
    /// <summary>
    /// Arguments of <see cref="RegistryMonitor.RegistryChanged"/>: the monitored key, whose values changed.
    /// </summary>
    internal class RegisterChangedEvent : EventArgs
    {
        internal RegisterChangedEvent(RegistryKey key)
        {
            Key = key;
        }

        internal RegistryKey Key { get; }
    }
}
