using System;
using McfSdkLib.Logging;
using Microsoft.Win32;

namespace McfSdkLib.Support
{
    /// <summary>
    /// Tells when the display comes on (true) or goes off (false), as seen through the system's power events:
    /// resuming from sleep turns it on, suspending turns it off. Where the system raises no power events
    /// (e.g. Mono on Linux) the event is only raised through <see cref="OnDisplayStateChanged"/>.
    /// </summary>
    internal static class PowerSettingsNotification
    {
        internal static event EventHandler<bool> DisplayStateChanged;

        static PowerSettingsNotification()
        {
            try
            {
                SystemEvents.PowerModeChanged += OnPowerModeChanged;
            }
            catch (Exception ex)
            {
                // No power events on this system: the display state is only given by OnDisplayStateChanged
                Logger.LogInfo($"Power events unavailable: {ex.Message}");
            }
        }

        internal static void OnDisplayStateChanged(bool isDisplayOn)
        {
            DisplayStateChanged?.Invoke(null, isDisplayOn);
        }

        private static void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume || e.Mode == PowerModes.Suspend)
            {
                OnDisplayStateChanged(e.Mode == PowerModes.Resume);
            }
        }
    }
}
