/*
 * Tracks the host's wifi, ethernet and Bluetooth state and the health of the core service, and
 * raises events when any of them changes. A process-wide relay of network address changes, a
 * watcher on a Bluetooth settings registry key and display power notifications feed handlers that
 * recompute state. Wifi and ethernet readings are compared with the last ones, so only real
 * changes are reported. Once started, a keep-alive loop refreshes core info each round, and
 * NotifyCoreIsUp starts a process-exit monitor; these and the wake-up check all take one semaphore
 * before touching core info. Any path that finds the core down calls NotifyCoreIsDown, whose
 * TearDown removes every subscription and stops both workers, and Reset discards the instance so
 * the next Instance access builds and subscribes a fresh one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Net.Bluetooth;
using McfSdkLib.Context;
using McfSdkLib.Logging;
using McfSdkLib.Models;
using McfSdkLib.Models.Connection;
using McfSdkLib.Models.Enums;
using McfSdkLib.Support;
using Microsoft.Win32;

namespace McfSdkLib.Core
{
    internal class ConnectivityManager
    {
        /// <summary>
        /// Replaced by a new monitor on the same key whenever the current one reports an error.
        /// </summary>
        private RegistryMonitor bluetoothStatusMonitor;
        private static ConnectivityManager instance;
        /// <summary>
        /// Last wifi and ethernet results reported; both start Off, so a first reading of Off on
        /// both raises nothing.
        /// </summary>
        private ConnectivityStatus ethernetStatus = ConnectivityStatus.Off;
        /// <summary>
        /// Non-null only while KeepLiveRunning is true; StopKeepAlive cancels, disposes and clears
        /// it.
        /// </summary>
        private CancellationTokenSource keepAliveToken;
        /// <summary>
        /// Stays null when no core process was found at start, which lets the next StartCoreMonitor
        /// try again.
        /// </summary>
        private Task mcfCoreProcessMonitorTask;
        private CancellationTokenSource mcfCoreProcessMonitorToken;
        private ConnectivityStatus wifiStatus = ConnectivityStatus.Off;
        /// <summary>
        /// One permit: the keep-alive round, the wake-up check and the process-exit handler each
        /// take it, so only one of them reads or replaces core info, or runs NotifyCoreIsDown, at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim mcfInfoSemaphore = new SemaphoreSlim(1, 1);

        // Event to generate when the connection to bluetooth, wifi, ethernet changed
        internal event EventHandler<ConnectivityStatusEventArgs> ConnectivityStatusChanged;

        // Event to generate when users toggle bluetooth connection on or off
        internal event EventHandler<ConnectivityStatusEventArgs> BluetoothConnectivityStatusChanged;

        // Event to generate when Continuity Core connection changes
        internal event EventHandler<ConnectivityStatusEventArgs> CoreConnectivityStatusChanged;

        // Mono closes its netlink socket when the last NetworkAddressChanged handler is removed, and closes that descriptor
        // again when the socket is finalized: whatever file or socket of the process has the number by then is closed.
        // So one handler stays for the process's lifetime and passes the changes on to the managers that listen.
        private static event EventHandler NetworkAddressChanged;

        /// <summary>
        /// Runs once per process, before the first instance exists; the lambda is never detached,
        /// and instances only add and remove handlers on the static relay event.
        /// </summary>
        static ConnectivityManager()
        {
            NetworkChange.NetworkAddressChanged += (sender, e) => NetworkAddressChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Starts the Bluetooth watcher, subscribes to the network relay, takes a first wifi and
        /// ethernet reading, then listens for display changes. No handler can be attached to this
        /// instance's events yet, so that first reading only sets the stored statuses.
        /// </summary>
        private ConnectivityManager()
        {
            this.bluetoothStatusMonitor = CreateBluetoothMonitor();
            this.bluetoothStatusMonitor.Start();
            CreateConnectivityStatusCheck();
            CreatePowerSettingsMonitor();
        }

        /// <summary>
        /// Set by StartKeepAlive and cleared by StopKeepAlive; it is what makes repeated calls to
        /// either one do nothing.
        /// </summary>
        internal bool KeepLiveRunning { get; private set; }

        /// <summary>
        /// Reads through to the CoreConnectivityManager singleton, so it is null after that manager
        /// is Reset until something assigns Info again.
        /// </summary>
        internal MCFInfo Info => CoreConnectivityManager.Instance.Info;

        internal static ConnectivityManager Instance
        {
            get
            {
                // Created on first access; construction starts every watcher, so merely reading
                // Instance subscribes to system events.
                if (instance == null)
                {
                    instance = new ConnectivityManager();
                    Logger.LogInfo($"Created ConnectivityManager instance: {instance.GetHashCode()}");
                }

                return instance;
            }
        }

        /// <summary>
        /// Unsubscribes and stops everything through TearDown, then drops the reference so the next
        /// Instance access constructs and subscribes a new manager.
        /// </summary>
        internal static void Reset()
        {
            if (instance != null)
            {
                instance.TearDown();
                instance = null;
            }
        }

        private void CreatePowerSettingsMonitor()
        {
            PowerSettingsNotification.DisplayStateChanged += PowerSettingsNotification_DisplayStateChanged;
        }

        /// <summary>
        /// The caller owns the returned Process and must dispose it; every other matching process
        /// is disposed here. No match in the current session, or any exception, gives null.
        /// </summary>
        private Process GetCoreProcess()
        {
            try
            {
                var processes = McfCoreClient.GetProcessesNamed(this.core.McfCoreProcessName);

                // Only take the Core process running in the current session
                using Process current = Process.GetCurrentProcess();
                int currentSessionId = current.SessionId;
                // Example: matching processes in sessions 0 and 1 while this process runs in
                // session 1 → the session-1 process is returned and the session-0 one disposed.
                Process coreProcess = processes.FirstOrDefault(p => p.SessionId == currentSessionId);
                foreach (Process other in processes.Where(p => p != coreProcess))
                {
                    other.Dispose();
                }
                return coreProcess;
            }
            catch (Exception)
            {
                Logger.LogError("Could not get " + this.core.McfCoreProcessName + " process!");
                return null;
            }
        }

        /// <summary>
        /// True only when the stored info says Running, the core allows a process check, and no
        /// core process is found in this session; null info counts as not Running and gives false.
        /// </summary>
        private bool HasCoreGoneDown()
        {
            if (Info?.Status != McfCoreStatus.Running || !core.CanCheckCoreProcess())
            {
                return false;
            }

            using Process coreProcess = GetCoreProcess();
            return coreProcess == null;
        }

        /// <summary>
        /// The check runs only when the display turns on, and under the semaphore, so it cannot
        /// overlap a keep-alive round or the exit monitor.
        /// </summary>
        private async void PowerSettingsNotification_DisplayStateChanged(object sender, bool isDisplayOn)
        {
            Logger.LogInfo($"Display state changed: {isDisplayOn}");
            try
            {
                await mcfInfoSemaphore.WaitAsync();
                if (isDisplayOn && HasCoreGoneDown())
                {
                    Logger.LogWarn("Core is down after wake-up!");
                    NotifyCoreIsDown();
                }
            }
            finally
            {
                mcfInfoSemaphore.Release();
            }
        }

        /// <summary>
        /// Detaches this manager's handlers so a discarded monitor can no longer call back; a null
        /// monitor is ignored.
        /// </summary>
        private void TearDownBluetoothMonitor(RegistryMonitor monitor)
        {
            if (monitor == null)
            {
                return;
            }

            monitor.RegistryChanged -= BluetoothStatusChanged;
            monitor.ErrorOccurred -= BluetoothMonitorError;
        }

        /// <summary>
        /// Watches the Bluetooth control-panel key under the local machine hive, which OpenSubKey
        /// opens read-only. Handlers are attached here; the caller must call Start.
        /// </summary>
        private RegistryMonitor CreateBluetoothMonitor()
        {
            RegistryKey bluetoothRegistryKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\bthserv\Parameters\BluetoothControlPanelTasks");
            RegistryMonitor newMonitor = new RegistryMonitor(bluetoothRegistryKey);
            newMonitor.RegistryChanged += BluetoothStatusChanged;
            newMonitor.ErrorOccurred += BluetoothMonitorError;
            return newMonitor;
        }

        // BluetoothStatusMonitor can fail when connection to Bluetooth is removed when computer is waking up from sleep/hibernate mode.
        // On error the monitor is recreated and restarted
        private void BluetoothMonitorError(object sender, ErrorEventArgs e)
        {
            // A sender that is not a RegistryMonitor skips the teardown and disposal, but a fresh
            // monitor is still created and started.
            var errorMonitor = sender as RegistryMonitor;
            TearDownBluetoothMonitor(errorMonitor);
            errorMonitor?.Dispose();
            bluetoothStatusMonitor = CreateBluetoothMonitor();
            bluetoothStatusMonitor.Start();
        }

        // Bluetooth status changed callback
        private void BluetoothStatusChanged(object sender, RegisterChangedEvent e)
        {
            // Reads the State value of the changed key and raises the Bluetooth event on every
            // registry change, without comparing it to a previous value.
            NotifyBluetoothStatusChanged(RegistryValueToConnectivityStatus(e.Key.GetValue("State")));
        }

        // Raise the BluetoothConnectivityStatusChanged event
        private void NotifyBluetoothStatusChanged(ConnectivityStatus status)
        {
            BluetoothConnectivityStatusChanged?.Invoke(this, new ConnectivityStatusEventArgs { Status = status });
        }

        // Convert bluetooth registry value to ConnectivityStatus
        private ConnectivityStatus RegistryValueToConnectivityStatus(object value)
        {
            // Only a boxed int equal to 1 maps to On: a DWORD of 1 gives On, while 0, a missing
            // value (null) or a string "1" gives Off.
            return value is 1 ? ConnectivityStatus.On : ConnectivityStatus.Off;
        }

        // Declare a handler to get connectivity status when network changed
        private void CreateConnectivityStatusCheck()
        {
            NetworkAddressChanged += NetworkStatusChanged;
            UpdateConnectivityStatus();
        }

        // Callback when network is changed
        private void NetworkStatusChanged(object sender, EventArgs e)
        {
            Logger.LogInfo("Network status changed.");
            UpdateConnectivityStatus();
        }

        /// <summary>
        /// Polls both interface types afresh each time and lets OnConnectivityStatusChanged decide
        /// whether anything changed.
        /// </summary>
        private void UpdateConnectivityStatus()
        {
            ConnectivityStatus newWifiStatus = GetWifiConnectivityStatus();
            ConnectivityStatus newEthernetStatus = GetEthernetConnectivityStatus();
            OnConnectivityStatusChanged(newWifiStatus, newEthernetStatus);
        }

        private void OnConnectivityStatusChanged(ConnectivityStatus wifiStatus, ConnectivityStatus ethernetStatus)
        {
            Logger.LogDebug("[+]");

            // Nothing is raised when both match the stored values, so repeated address-change
            // notifications with the same outcome stay silent.
            if (ethernetStatus == this.ethernetStatus && wifiStatus == this.wifiStatus)
            {
                Logger.LogDebug("[-]");
                return;
            }
            this.ethernetStatus = ethernetStatus;
            this.wifiStatus = wifiStatus;

            // The overall Status is On when either link is On. Example: wifi Off and ethernet On →
            // Status On; both Off → Status Off.
            var status = new ConnectivityStatusEventArgs
            {
                WifiStatus = wifiStatus,
                EthernetStatus = ethernetStatus,
                Status = wifiStatus == ConnectivityStatus.On || ethernetStatus == ConnectivityStatus.On ? ConnectivityStatus.On : ConnectivityStatus.Off
            };
            Logger.LogInfo($"WifiStatus = {wifiStatus} EthernetStatus = {ethernetStatus}");

            ConnectivityStatusChanged?.Invoke(this, status);
            Logger.LogDebug("[-]");
        }

        internal ConnectivityStatus GetConnectivityStatus()
        {
            // Uses the stored statuses, not a fresh poll: On if wifi is On, otherwise whatever
            // ethernet is, so the result is On when either link is On.
            return wifiStatus == ConnectivityStatus.On ? wifiStatus : ethernetStatus;
        }

        internal ConnectivityStatus GetEthernetConnectivityStatus()
        {
            return GetConnectivityStatusByInterfaceType(NetworkInterfaceType.Ethernet);
        }

        internal ConnectivityStatus GetWifiConnectivityStatus()
        {
            return GetConnectivityStatusByInterfaceType(NetworkInterfaceType.Wireless80211);
        }

        /// <summary>
        /// On when at least one interface of the given type is Up; no interface of that type, or
        /// any exception, gives Off.
        /// </summary>
        private static ConnectivityStatus GetConnectivityStatusByInterfaceType(NetworkInterfaceType interfaceType)
        {
            try
            {
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces().Where(networkInterface => networkInterface.NetworkInterfaceType == interfaceType);
                return networkInterfaces.Any((networkInterface) => networkInterface.OperationalStatus == OperationalStatus.Up) ? ConnectivityStatus.On : ConnectivityStatus.Off;
            }
            catch (NetworkInformationException)
            {
                Logger.LogError("Failed getting network interfaces.");
                return ConnectivityStatus.Off;
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
                return ConnectivityStatus.Off;
            }
        }

        /// <summary>
        /// Off when there is no default radio, when its mode is PowerOff, or when reading it
        /// throws; any other mode gives On.
        /// </summary>
        internal ConnectivityStatus GetBluetoothConnectivityStatus()
        {
            bool result = false;
            try
            {
                // Stream the bluetooth adaptor informations
                result = BluetoothRadio.Default != null && !BluetoothRadio.Default.Mode.Equals(RadioMode.PowerOff);
                BluetoothRadio.Default?.Dispose();
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }

            return result == false ? ConnectivityStatus.Off : ConnectivityStatus.On;
        }

        /// <summary>
        /// Reverses the constructor's subscriptions and stops both workers. It also resets
        /// CoreConnectivityManager, so Info reads null afterwards until it is reassigned. The
        /// static network relay stays attached.
        /// </summary>
        private void TearDown()
        {
            CoreConnectivityManager.Reset();
            NetworkAddressChanged -= NetworkStatusChanged;
            PowerSettingsNotification.DisplayStateChanged -= PowerSettingsNotification_DisplayStateChanged;
            TearDownBluetoothMonitor(bluetoothStatusMonitor);
            bluetoothStatusMonitor?.Dispose();
            StopKeepAlive();
            StopCoreMonitor();
        }

        /// <summary>
        /// Looked up on every access, so it follows whichever core GlobalContext currently holds.
        /// </summary>
        private IMcfCore core => GlobalContext.Instance.Core;

        internal void StartKeepAlive()
        {
            if (KeepLiveRunning)
                return;

            // The token is passed as StartNew's state argument, which is why the worker casts its
            // parameter back to a CancellationToken.
            keepAliveToken = new CancellationTokenSource();
            Task.Factory.StartNew(KeepCoreAliveWorker, keepAliveToken.Token, TaskCreationOptions.LongRunning);
            KeepLiveRunning = true;
        }

        internal void StopKeepAlive()
        {
            if (!KeepLiveRunning)
                return;

            keepAliveToken.Cancel();
            keepAliveToken.Dispose();
            keepAliveToken = null;
            KeepLiveRunning = false;
        }

        /// <summary>
        /// Repeats rounds until one returns false, which happens only when a round sees
        /// cancellation.
        /// </summary>
        private async void KeepCoreAliveWorker(object obj)
        {
            var cancelToken = (CancellationToken)obj;

            // Stop looping KeepAlive when cancellation is requested
            while (await RunKeepCoreAliveAsync(cancelToken))
                ;
        }

        private async Task<bool> RunKeepCoreAliveAsync(CancellationToken cancelToken)
        {
            try
            {
                // Waits out the core's keep-alive interval before taking the semaphore, so the
                // wait does not hold up other users of core info.
                Thread.Sleep(core.KeepAliveTimeout);
                await mcfInfoSemaphore.WaitAsync();

                // Cancellation is checked after each awaited step; a cancel lands in the
                // OperationCanceledException catch and ends the loop.
                cancelToken.ThrowIfCancellationRequested();

                Logger.LogInfo("KeepCoreAlive");
                await core.KeepAliveAsync();

                cancelToken.ThrowIfCancellationRequested();

                // compare core status before and after KeepAlive
                McfCoreStatus oldStatus = Info.Status;
                await CoreConnectivityManager.Instance.UpdateMcfInfo(core);
                McfCoreStatus newStatus = Info.Status;
                CompareStatuses(oldStatus, newStatus);

                cancelToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                Logger.LogInfo("Keep alive worker exit");
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure treats the core as down. NotifyCoreIsDown's TearDown cancels
                // this loop's token, so the next round exits at its first cancellation check.
                Logger.LogException(ex);
                NotifyCoreIsDown();
            }
            finally
            {
                ReleaseMcfInfoSemaphore();
            }
            return true;
        }

        /// <summary>
        /// Nothing happens when the status is unchanged. Example: Down → Running raises Core On and
        /// starts the exit monitor; Running → Down tries one recovery and raises Core Off only if
        /// Info is still not Running afterwards, a successful recovery only logging; a change to
        /// any other status raises Core Off.
        /// </summary>
        private void CompareStatuses(McfCoreStatus oldStatus, McfCoreStatus newStatus)
        {
            if (oldStatus != newStatus)
            {
                Logger.LogWarn($"Core status changed: {oldStatus} -> {newStatus}");

                if (newStatus == McfCoreStatus.Running)
                {
                    NotifyCoreIsUp();
                }
                // Core is down, so try to recover core connection once
                else if (newStatus == McfCoreStatus.Down)
                {
                    if (TryRecoveryCoreDown() == McfCoreStatus.Running)
                    {
                        Logger.LogWarn("Core recovered successfuly");
                        Logger.LogWarn($"Core status changed: {newStatus} -> {McfCoreStatus.Running}");
                    }
                    else
                    {
                        NotifyCoreIsDown();
                    }
                }
                else
                {
                    NotifyCoreIsDown();
                }
            }
        }

        /// <summary>
        /// Returns whatever CoreConnectivityManager's Info holds after the recovery call, so the
        /// outcome depends on that call updating Info.
        /// </summary>
        private McfCoreStatus TryRecoveryCoreDown()
        {
            Logger.LogError("Core is Down. Trying to recover communication once");
            core.TryRecoveryFaultedState();
            Logger.LogWarn($"Core Status after trying to recover: {Info.Status}");
            return Info.Status;
        }

        /// <summary>
        /// Releases only when the permit is taken; with the count already at 1, Release on a
        /// SemaphoreSlim(1, 1) would throw SemaphoreFullException.
        /// </summary>
        private void ReleaseMcfInfoSemaphore()
        {
            if (mcfInfoSemaphore.CurrentCount == 0)
                mcfInfoSemaphore.Release();
        }

        /// <summary>
        /// Builds a new token and monitor unless the current task is in the Running state; a null
        /// task, left when no core process was found last time, also leads to a new attempt.
        /// </summary>
        internal void StartCoreMonitor()
        {
            if (mcfCoreProcessMonitorTask == null || !mcfCoreProcessMonitorTask.Status.Equals(TaskStatus.Running))
            {
                mcfCoreProcessMonitorToken = new CancellationTokenSource();
                mcfCoreProcessMonitorTask = CreateMcfCoreProcessMonitor();
            }
        }

        internal void StopCoreMonitor()
        {
            mcfCoreProcessMonitorToken?.Cancel();
        }

        /// <summary>
        /// Hands the found process to MonitorProcessExit, which then owns and disposes it. With no
        /// core process it logs and returns null.
        /// </summary>
        private Task CreateMcfCoreProcessMonitor()
        {
            Task newTask = Task.CompletedTask;
            Process coreProcess = GetCoreProcess();
            if (coreProcess != null)
            {
                try
                {
                    CancellationToken token = mcfCoreProcessMonitorToken.Token;
                    newTask = Task.Run(() => MonitorProcessExit(coreProcess, token), token);
                }
                catch (TaskCanceledException)
                {
                    Logger.LogDebug("MCF Core monitor stopped.");
                }
                return newTask;
            }
            Logger.LogError("Could not create MCF Core status monitor: Core not running");
            return null;
        }

        // Wait until the Core process exits, then notify that Core is down
        private void MonitorProcessExit(Process process, CancellationToken token)
        {
            Logger.LogDebug("[+]");
            // Mono's WaitForExit returns at once for a process this one did not start: poll HasExited instead, until
            // StopCoreMonitor (else a monitor of an earlier Initialize would take the core of a later one down)
            while (!process.HasExited)
            {
                // WaitOne returns true as soon as StopCoreMonitor cancels, otherwise after one
                // second, so a stop is noticed within about a second and exits without raising
                // Core Off.
                if (token.WaitHandle.WaitOne(1000))
                {
                    process.Dispose();
                    Logger.LogDebug("MCF Core monitor stopped.");
                    return;
                }
            }
            process.Dispose();
            try
            {
                // A blocking wait, since this runs on a pool thread outside any async flow;
                // holding the permit keeps the down handling from overlapping a keep-alive round.
                mcfInfoSemaphore.Wait();
                Logger.LogWarn("CORE DOWN");
                NotifyCoreIsDown();
            }
            finally
            {
                mcfInfoSemaphore.Release();
                Logger.LogDebug("[-]");
            }
        }

        /// <summary>
        /// Order: mark the info down, deinitialize the core, raise Core Off, clear the device
        /// helper, then TearDown. TearDown then resets CoreConnectivityManager, after which Info
        /// reads null.
        /// </summary>
        internal void NotifyCoreIsDown()
        {
            CoreConnectivityManager.Instance.Info = MCFInfo.CoreDown;
            core?.Deinitialize();
            OnCoreConnectivityStatusChanged(ConnectivityStatus.Off);
            GlobalContext.Instance.DeviceHelper?.Clear();
            TearDown();
        }

        /// <summary>
        /// Raises Core On, then starts the process-exit monitor so that a later exit of the core
        /// process is reported.
        /// </summary>
        internal void NotifyCoreIsUp()
        {
            OnCoreConnectivityStatusChanged(ConnectivityStatus.On);
            StartCoreMonitor();
        }

        private void OnCoreConnectivityStatusChanged(ConnectivityStatus status)
        {
            Logger.LogWarn($"Notify Core is {status}!");
            CoreConnectivityStatusChanged?.Invoke(this, new ConnectivityStatusEventArgs { Status = status });
        }
    }
}
