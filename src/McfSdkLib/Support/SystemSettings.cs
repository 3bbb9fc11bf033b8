using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using McfSdkLib.Logging;

namespace McfSdkLib.Support
{
    /// <summary>
    /// Keeps the system from suspending while a file transfer runs (Windows SetThreadExecutionState).
    /// Transfers may overlap, so the request is counted: it is made by the first and withdrawn by the last.
    /// The state belongs to the thread that sets it, so one background thread sets and clears it.
    /// Where the call is absent (not Windows) this does nothing and never disturbs the transfer.
    /// </summary>
    internal static class SystemSettings
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        private static readonly object lockObj = new object();
        private static BlockingCollection<uint> requests;
        private static int transfers;
        private static volatile bool unavailable = Environment.OSVersion.Platform != PlatformID.Win32NT;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint esFlags);

        internal static void PreventSystemSuspension()
        {
            lock (lockObj)
            {
                if (++transfers == 1)
                {
                    Request(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
                }
            }
        }

        internal static void AllowSystemSuspension()
        {
            lock (lockObj)
            {
                if (transfers > 0 && --transfers == 0)
                {
                    Request(ES_CONTINUOUS);
                }
            }
        }

        private static void Request(uint state)
        {
            if (unavailable)
            {
                return;
            }

            if (requests == null)
            {
                requests = new BlockingCollection<uint>();
                new Thread(ApplyRequests) { IsBackground = true, Name = "McfSdk SystemSettings" }.Start();
            }
            requests.Add(state);
        }

        private static void ApplyRequests()
        {
            foreach (uint state in requests.GetConsumingEnumerable())
            {
                try
                {
                    if (SetThreadExecutionState(state) == 0)
                    {
                        Logger.LogWarn($"SetThreadExecutionState(0x{state:X8}) failed: {Marshal.GetLastWin32Error()}");
                    }
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
                {
                    Logger.LogInfo($"System suspension cannot be controlled here: {ex.Message}");
                    unavailable = true;
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }
        }
    }
}
