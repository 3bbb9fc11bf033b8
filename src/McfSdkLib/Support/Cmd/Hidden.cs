using System;
using System.Diagnostics;
using McfSdkLib.Logging;

namespace McfSdkLib.Support.Cmd
{
    /// <summary>
    /// Runs a PowerShell command with no window: powershell -NoProfile -NonInteractive -Command "...".
    /// Its output and errors go to the log.
    /// </summary>
    internal static class Hidden
    {
        internal const string Shell = "powershell";
        internal const int WaitTimeoutInMilliseconds = 60000;

        /// <param name="command">the PowerShell command line</param>
        /// <param name="wait">true: wait for the command to end (at most <see cref="WaitTimeoutInMilliseconds"/>)</param>
        /// <returns>the exit code when waited for, 0 when started without waiting, -1 when it could not run or did not end in time</returns>
        internal static int Run(string command, bool wait)
        {
            var startInfo = new ProcessStartInfo(Shell, "-NoProfile -NonInteractive -Command \"" + command.Replace("\"", "\\\"") + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            Process process = new Process { StartInfo = startInfo, EnableRaisingEvents = !wait };
            process.OutputDataReceived += (sender, e) => { if (!string.IsNullOrEmpty(e.Data)) Logger.LogDebug($"{Shell}: {e.Data}"); };
            process.ErrorDataReceived += (sender, e) => { if (!string.IsNullOrEmpty(e.Data)) Logger.LogWarn($"{Shell}: {e.Data}"); };
            if (!wait)
            {
                process.Exited += (sender, e) => process.Dispose();
            }

            try
            {
                Logger.LogInfo($"{Shell}: {command}");
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not run {Shell}: {ex.Message}");
                process.Dispose();
                return -1;
            }

            if (!wait)
            {
                return 0;
            }

            using (process)
            {
                if (!process.WaitForExit(WaitTimeoutInMilliseconds))
                {
                    Logger.LogError($"{Shell} did not end within {WaitTimeoutInMilliseconds} ms");
                    return -1;
                }

                process.WaitForExit(); // lets the redirected output be read to its end
                Logger.LogInfo($"{Shell} exited with {process.ExitCode}");
                return process.ExitCode;
            }
        }
    }
}
