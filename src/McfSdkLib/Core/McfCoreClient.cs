/*
 * Keeps one TCP link to the MCF Core and carries the SDK's requests and the core's pushed events
 * over it. Connect opens a Link and starts two background threads: ReadLoop parses incoming lines,
 * completing the waiting call with the matching id or queueing events, and DispatchLoop raises
 * queued events in order and acknowledges them. Call registers a waiter under a fresh id, sends,
 * and blocks up to CallTimeout; Command wraps it into an ErrorCode. InitializeAsync stores the
 * registration that TryRecoveryFaultedState reuses, and Register keeps the Bluetooth MAC the core
 * assigns so that later registrations ask for the same one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using McfSdkLib.Context;
using McfSdkLib.Core.Events;
using McfSdkLib.Logging;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.WifiDirect;

namespace McfSdkLib.Core
{
    /// <summary>
    /// A failure of the link between the SDK and the MCF Core: no core to connect to, the link lost, no answer in time
    /// </summary>
    internal class McfCoreException : Exception
    {
        /// <summary>
        /// The inner exception keeps the socket, timeout or write error behind the failure.
        /// </summary>
        internal McfCoreException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The SDK's client of the MCF Core. One JSON object a line over TCP: each call {"id":n,"method":"...","args":{...}}
    /// waits for the answer line with the same id ({"id":n,"result":"&lt;CoreResult name&gt;",...}); the lines the core pushes
    /// ({"event":"...",...}) are raised, in order, as the events of IMcfCore and of its Discovery, SimpleMessage and Session
    /// parts (McfCoreClient.Radio.cs). An event with "ack":k is answered {"ack":k} once its handlers have run.
    /// </summary>
    internal partial class McfCoreClient : IMcfCore
    {
        /// <summary>
        /// Environment variables that override where the core is reached and which executable
        /// StartAsync launches; an empty value counts as unset (see Setting).
        /// </summary>
        private const string HostVariable = "MCF_CORE_HOST";
        private const string PortVariable = "MCF_CORE_PORT";
        private const string ExecutableVariable = "MCF_CORE_EXE";
        /// <summary>
        /// Bounds both the TCP connect and each call's wait for its answer.
        /// </summary>
        private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// How long StartAsync keeps probing, every 200 ms, for the launched core to accept
        /// connections.
        /// </summary>
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Parsed once, when the type is first used; its host and port are the defaults behind
        /// CoreHost and CorePort.
        /// </summary>
        private static readonly Uri CoreAddress = new Uri(CoreProperties.ServiceMetadataAddress);

        /// <summary>
        /// Guards swapping the link field in Detach and Reconnect, so that reading the old link and
        /// storing the new one happen as one step; Call reads the field without the lock, and
        /// volatile keeps that read current.
        /// </summary>
        private readonly object linkLock = new object();
        private volatile Link link;
        /// <summary>
        /// One counter for call ids across all links, bumped with Interlocked so concurrent callers
        /// never share an id.
        /// </summary>
        private int lastCallId;
        /// <summary>
        /// Set by SetAppId; while null, InitializeAsync takes the app id from GlobalContext.
        /// </summary>
        private AppId? appId;
        /// <summary>
        /// The Initialize arguments as a JSON string, from which Register parses a fresh object
        /// each time; null until InitializeAsync has run, which TryRecoveryFaultedState reads as
        /// nothing to register.
        /// </summary>
        private string registration;
        /// <summary>
        /// The MAC the core answered to the last successful Initialize; sent back on the next
        /// registration and null before the first one.
        /// </summary>
        private string myBluetoothMac;

        public ICoreDiscovery Discovery => this;
        public ICoreSimpleMessage SimpleMessage => this;
        public ICoreSession Session => this;

        public bool IsInitialized { get; private set; }
        public string McfCoreProcessName => "McfCore";
        public TimeSpan KeepAliveTimeout => TimeSpan.FromSeconds(5);

        public event CoreEvents.InitCompletedEventHandler InitCompleted;
        public event CoreEvents.ErrorOccurredEventHandler ErrorOccurred;
        public event CoreEvents.WifiInfoUpdatedEventHandler WifiInfoUpdated;
        public event CoreEvents.SetResourceInfoStatusEventHandler SetResourceInfoStatus;
        public event CoreEvents.AppActionChangedEventHandler AppActionChanged;

        private static string PackageFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", CoreProperties.PackageName);

        // MCF_CORE_HOST / MCF_CORE_PORT, when set, name another address than CoreProperties' (a core beyond a network namespace)
        private static string CoreHost => Setting(HostVariable, CoreAddress.Host);
        /// <summary>
        /// Read from the environment on every use, so changing the variable affects the next
        /// Connect.
        /// </summary>
        private static int CorePort => int.Parse(Setting(PortVariable, CoreAddress.Port.ToString()));

        public void SetAppId(AppId appId)
        {
            this.appId = appId;
        }

        public Task<ErrorCode> InitializeAsync(string mcfSdkVersion, ApplicationInfo applicationInfo)
        {
            // Runs on the thread pool because Connect and Call block for up to CallTimeout each.
            return Task.Run(() =>
            {
                // Built before connecting, so the registration is still stored for
                // TryRecoveryFaultedState when the connect below fails.
                registration = new JsonObject
                {
                    ["appId"] = (int)(appId ?? GlobalContext.Instance.AppId),
                    ["sdkVersion"] = mcfSdkVersion,
                    ["app"] = new JsonObject
                    {
                        ["name"] = applicationInfo?.Name,
                        ["version"] = applicationInfo?.Version,
                        ["packageFamilyName"] = applicationInfo?.PackageFamilyName
                    },
                    ["name"] = Environment.MachineName,
                    ["type"] = DeviceType.Pc.ToString()
                }.ToJsonString();

                try
                {
                    // Reconnect replaces any existing link and clears IsInitialized; Register sets
                    // it again only when the core accepts.
                    Reconnect();
                    ErrorCode result = Register();
                    Logger.LogInfo($"Core initialized: {result.ToLongString()}");
                    return result;
                }
                catch (McfCoreException e)
                {
                    Logger.LogError(e.Message);
                    // Link failures map to McfCoreError; refusals by the core come back through
                    // Register's ToErrorCode instead.
                    return ErrorCode.McfCoreError;
                }
            });
        }

        public bool IsRunning()
        {
            // Needs both a registration and an open link; when the read thread closes the link,
            // this turns false even though IsInitialized stays true.
            return IsInitialized && link is { Closed: false };
        }

        public Task<bool> IsServiceInstalledAsync()
        {
            // Installed means only that the package folder exists under LocalApplicationData.
            return Task.FromResult(Directory.Exists(PackageFolder));
        }

        public bool IsServiceRunning()
        {
            // Only the count matters, so each matched Process is disposed at once.
            Process[] processes = GetProcessesNamed(McfCoreProcessName);
            foreach (Process process in processes)
            {
                process.Dispose();
            }

            return processes.Length > 0;
        }

        /// <summary>
        /// The processes of that name. Mono names a process that this one started by its full path (GetProcessesByName
        /// misses it) and any other by its file name: both are compared by file name.
        /// </summary>
        internal static Process[] GetProcessesNamed(string name)
        {
            // Processes that exit while being checked are dropped; non-matching ones are disposed
            // here, and matching ones go to the caller, who must dispose them.
            return Process.GetProcesses().Where(process =>
            {
                try
                {
                    if (Path.GetFileName(process.ProcessName) == name)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // it exited meanwhile
                }

                process.Dispose();
                return false;
            }).ToArray();
        }

        /// <summary>
        /// Launches the core: the executable named by MCF_CORE_EXE, else the one the core's package records in its
        /// ServiceLauncher file, with the launch argument "key.mcfcore.launch=mcfcore.launch".
        /// Returns when the core accepts connections (or StartTimeout passed).
        /// </summary>
        public async Task StartAsync()
        {
            // A core that already accepts connections is not launched a second time.
            if (IsReachable())
            {
                return;
            }

            string executable = Environment.GetEnvironmentVariable(ExecutableVariable);
            string launcher = Path.Combine(PackageFolder, CoreProperties.ServiceLauncher);
            // MCF_CORE_EXE takes precedence over the launcher file, whose content is trimmed so a
            // trailing newline does not spoil the path.
            if (string.IsNullOrEmpty(executable) && File.Exists(launcher))
            {
                executable = File.ReadAllText(launcher).Trim();
            }

            // With no usable executable, this logs and returns without throwing; callers learn of
            // it through later connection failures.
            if (string.IsNullOrEmpty(executable) || !File.Exists(executable))
            {
                Logger.LogError($"MCF Core executable not found (set {ExecutableVariable} or install the core)");
                return;
            }

            var startInfo = new ProcessStartInfo(executable, $"{CoreProperties.LaunchKey}={CoreProperties.LaunchValue}")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            try
            {
                // The using disposes only this process handle; the launched core keeps running.
                using (Process process = Process.Start(startInfo))
                {
                    // the launched core logs to its own file: its standard streams are not kept
                    process.StandardInput.Close();
                    process.StandardOutput.Close();
                    process.StandardError.Close();
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Could not launch the MCF Core: {e.Message}");
                return;
            }

            Stopwatch watch = Stopwatch.StartNew();
            // Each probe opens and closes a full connection, threads included, until one succeeds;
            // running out of time is logged and returns normally, like the launch failures above.
            while (!IsReachable())
            {
                if (watch.Elapsed > StartTimeout)
                {
                    Logger.LogError("The MCF Core did not start in time");
                    return;
                }

                await Task.Delay(200);
            }

            Logger.LogInfo("MCF Core started");
        }

        public void Deinitialize()
        {
            // The link is detached first, so new calls through the field fail at once, while
            // Deinitialize still goes over the old link passed explicitly.
            Link old = Detach();
            if (old != null && IsInitialized)
            {
                try
                {
                    // Sent only when registered; a failure is just a warning, since the link is
                    // closed right after in any case.
                    Call("Deinitialize", null, old);
                }
                catch (McfCoreException e)
                {
                    Logger.LogWarn(e.Message);
                }
            }

            IsInitialized = false;
            old?.Close();
        }

        public bool CanCheckCoreProcess()
        {
            return true;
        }

        public bool IsCoreException(Exception e)
        {
            // Also matches an McfCoreException wrapped, for example, in the AggregateException of
            // a faulted task; a null exception gives false.
            return e is McfCoreException || e?.GetBaseException() is McfCoreException;
        }

        /// <summary>
        /// The core's version and status, asked on the current link, or on a link of its own when there is none
        /// (that link registers nothing)
        /// </summary>
        public MCFInfo GetMCFInfo()
        {
            try
            {
                Link current = link;
                // A temporary link is opened when there is no usable current one; the using closes
                // it once the answer is in, and a null in a using is allowed.
                bool ownLink = current == null || current.Closed;
                JsonObject answer;
                using (Link on = ownLink ? Connect() : null)
                {
                    answer = Call("GetInfo", null, on ?? current);
                }

                return new MCFInfo
                {
                    Status = ToEnum(answer["status"], McfCoreStatus.Down),
                    Version = answer["version"]?.ToString() ?? string.Empty
                };
            }
            catch (McfCoreException e)
            {
                Logger.LogError(e.Message);
                return MCFInfo.CoreDown;
            }
        }

        public string GetMyBluetoothMacAddress()
        {
            // Until a registration succeeds, MacAddress.Default is returned.
            return myBluetoothMac ?? MacAddress.Default;
        }

        public Task KeepAliveAsync()
        {
            return Task.Run(() =>
            {
                // Link failures propagate out of the task as McfCoreException, and a failed result
                // is turned into one too, so callers can tell both apart from other errors with
                // IsCoreException.
                CoreResult result = ResultOf(Call("Ping"));
                if (result.Failed())
                {
                    throw new McfCoreException($"Ping answered {result.ToLongString()}");
                }
            });
        }

        public ErrorCode SetWifiDirectStatus(WifiDirectConnectionInfo connectionInfo)
        {
            if (connectionInfo == null)
            {
                return ErrorCode.UtilityIllegalArgumentError;
            }

            var devices = new JsonArray();
            // A null device list sends an empty "devices" array.
            foreach (WifiDirectDeviceInfo device in connectionInfo.DevicesInfo ?? new WifiDirectDeviceInfo[0])
            {
                devices.Add(new JsonObject
                {
                    ["role"] = device.DeviceRole.ToString(),
                    ["status"] = device.Status.ToString(),
                    ["p2pMac"] = device.RemoteP2PMacAddress,
                    ["ip"] = device.RemoteIPAddress
                });
            }

            return Command("SetWifiDirectStatus", new JsonObject
            {
                ["groupOwner"] = connectionInfo.GroupOwnerStatus.ToString(),
                ["groupClient"] = connectionInfo.GroupClientStatus.ToString(),
                ["devices"] = devices
            });
        }

        public WifiDirectConnectionInfo GetWifiDirectStatus(AppId appId)
        {
            try
            {
                JsonObject answer = Call("GetWifiDirectStatus", new JsonObject { ["appId"] = (int)appId });
                CoreResult result = ResultOf(answer);
                if (result.Failed())
                {
                    // A refusal comes back as an info object carrying only the mapped error.
                    return WifiDirectConnectionInfo.WithError(ToErrorCode(result));
                }

                WifiDirectDeviceInfo[] devices = (answer["devices"] as JsonArray ?? new JsonArray())
                    .Select(device => new WifiDirectDeviceInfo(
                        ToEnum(device["role"], WifiDirectDeviceRole.GroupClient),
                        ToEnum(device["status"], WifiDirectConnectionStatus.Disconnected),
                        device["p2pMac"]?.ToString(),
                        device["ip"]?.ToString()))
                    .ToArray();
                return new WifiDirectConnectionInfo(
                    ToEnum(answer["groupOwner"], WifiDirectConnectionStatus.Disconnected),
                    ToEnum(answer["groupClient"], WifiDirectConnectionStatus.Disconnected),
                    devices);
            }
            catch (McfCoreException e)
            {
                Logger.LogError(e.Message);
                return WifiDirectConnectionInfo.WithError(ErrorCode.McfCoreError);
            }
        }

        public void StartNetworkInfoListener()
        {
            // The result is discarded; failures are only logged by Command.
            Command("StartNetworkInfoListener");
        }

        /// <summary>
        /// Drops the link to the core at once, without deregistering
        /// </summary>
        public void AbortCore()
        {
            // Unlike Deinitialize, nothing is sent to the core before the old link is closed.
            Link old = Detach();
            IsInitialized = false;
            old?.Close();
        }

        public CoreUpdateType EvaluateCoreInstalled()
        {
            // IsServiceInstalledAsync returns an already completed task, so Result does not wait.
            if (!IsServiceInstalledAsync().Result)
            {
                return CoreUpdateType.CoreNotInstalled;
            }

            MCFInfo info = GetMCFInfo();
            // An unreachable core gives CoreDown from GetMCFInfo and lands here, as does a version
            // string that Version.TryParse rejects.
            if (info.Status != McfCoreStatus.Running || !Version.TryParse(info.Version, out Version version))
            {
                return CoreUpdateType.UnableToCheckCoreVersion;
            }

            // The newest core feature the SDK uses
            return version < CoreCompatibilityChecker.HotspotCoreVersion ? CoreUpdateType.MustUpdate : CoreUpdateType.UpToDate;
        }

        public ErrorCode SetResourceInfo(int resourceId, string resourceValue)
        {
            return Command("SetResourceInfo", new JsonObject { ["resourceId"] = resourceId, ["value"] = resourceValue });
        }

        public (ErrorCode, string) GetResourceInfo(string btMac, int resourceId)
        {
            try
            {
                JsonObject answer = Call("GetResourceInfo", new JsonObject { ["btMac"] = btMac, ["resourceId"] = resourceId });
                // The core's result and value come back together; the value is null when absent,
                // even on success.
                return (ToErrorCode(ResultOf(answer)), answer["value"]?.ToString());
            }
            catch (McfCoreException e)
            {
                Logger.LogError(e.Message);
                return (ErrorCode.McfCoreError, null);
            }
        }

        /// <summary>
        /// Reconnects to the core and registers this app again, then updates the core's info (CoreDown when that fails)
        /// </summary>
        public void TryRecoveryFaultedState()
        {
            Logger.LogWarn("Reconnecting to the MCF Core");
            try
            {
                Reconnect();
                // A null registration means InitializeAsync never ran, so only the link is renewed
                // and the info is still fetched.
                bool registered = registration == null || Register().Succeeded();
                CoreConnectivityManager.Instance.Info = registered ? GetMCFInfo() : MCFInfo.CoreDown;
            }
            catch (McfCoreException e)
            {
                Logger.LogError(e.Message);
                CoreConnectivityManager.Instance.Info = MCFInfo.CoreDown;
            }
        }

        public void RegisterAppActionListener(int state)
        {
            // The result is discarded; failures are only logged by Command.
            Command("RegisterAppActionListener", new JsonObject { ["state"] = state });
        }

        public void InvokeAction(string btMac, ActionInfo actionInfo)
        {
            Command("InvokeAction", new JsonObject
            {
                ["btMac"] = btMac,
                ["targetAppId"] = (int)(actionInfo?.TargetAppId ?? 0),
                ["data"] = ToBase64(actionInfo?.ActionData)
            });
        }

        /// <summary>
        /// The core pushes the session events of every registered device: nothing to register
        /// </summary>
        public void RegisterResponseConnectionCallback()
        {
            Logger.LogDebug("Response connection events come with the core link");
        }

        //------------------------------------------------------------------------------

        private ErrorCode Register()
        {
            // Parsing the stored string gives a fresh object, so adding btMac here never changes
            // the stored registration.
            JsonObject args = JsonNode.Parse(registration).AsObject();
            if (myBluetoothMac != null)
            {
                // come back as the same device
                args["btMac"] = myBluetoothMac;
            }

            JsonObject answer = Call("Initialize", args);
            CoreResult result = ResultOf(answer);
            if (result.Succeeded())
            {
                // An answer without btMac stores null, so the next registration sends none.
                myBluetoothMac = answer["btMac"]?.ToString();
                IsInitialized = true;
            }

            return ToErrorCode(result);
        }

        private Link Detach()
        {
            lock (linkLock)
            {
                // The caller owns the returned link and must close it.
                Link old = link;
                link = null;
                return old;
            }
        }

        private bool IsReachable()
        {
            try
            {
                Connect().Close();
                return true;
            }
            catch (McfCoreException)
            {
                return false;
            }
        }

        private void Reconnect()
        {
            // Connecting happens before the lock: when it throws, the old link and IsInitialized
            // are left as they were.
            Link fresh = Connect();
            Link old;
            lock (linkLock)
            {
                old = link;
                link = fresh;
            }

            // The new link has not registered yet; Register sets IsInitialized again.
            IsInitialized = false;
            // Closing the old link fails its pending calls and ends its two threads.
            old?.Close();
        }

        private Link Connect()
        {
            var tcpClient = new TcpClient();
            try
            {
                // The connect wait is bounded by CallTimeout; a timeout becomes a
                // TimeoutException, wrapped below like socket errors.
                if (!tcpClient.ConnectAsync(CoreHost, CorePort).Wait(CallTimeout))
                {
                    throw new TimeoutException("connection timed out");
                }
            }
            catch (Exception e)
            {
                // The client is closed on failure so that a connect finishing late does not leave
                // an open socket.
                tcpClient.Close();
                throw new McfCoreException($"Could not connect to the MCF Core at {CoreHost}:{CorePort}: {e.GetBaseException().Message}", e);
            }

            // Disables Nagle batching so each short line goes out at once.
            tcpClient.NoDelay = true;
            var newLink = new Link(tcpClient);
            // Each link gets its own pair of threads, started before the link is returned; as
            // background threads they do not keep the process alive, and both end when the link
            // closes.
            new Thread(() => ReadLoop(newLink)) { IsBackground = true, Name = "McfCore link" }.Start();
            new Thread(() => DispatchLoop(newLink)) { IsBackground = true, Name = "McfCore events" }.Start();
            return newLink;
        }

        private void ReadLoop(Link from)
        {
            try
            {
                // UTF-8 without a byte order mark, matching the link's writer.
                var reader = new StreamReader(from.Client.GetStream(), new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Lines that parse to something other than an object are skipped; a line that
                    // is not JSON throws, which ends the loop and closes the link.
                    if (!(JsonNode.Parse(line) is JsonObject message))
                    {
                        continue;
                    }

                    // A line with an "event" field is queued as an event even if it also has an
                    // id.
                    if (message["event"] != null)
                    {
                        from.Events.Add(message);
                    }
                    else if (message["id"] != null && from.Calls.TryRemove(message["id"].GetValue<int>(), out var call))
                    {
                        // An answer whose id has no waiting call, because that call timed out and
                        // removed itself, is dropped.
                        call.TrySetResult(message);
                    }
                }
            }
            catch (Exception e)
            {
                // After Close the read error is expected, since the socket was closed under it, so
                // it is not logged.
                if (!from.Closed)
                {
                    Logger.LogError($"MCF Core link failed: {e.Message}");
                }
            }
            finally
            {
                // End of stream or a read error closes the link, which completes the event queue
                // and fails pending calls.
                from.Close();
            }
        }

        private void DispatchLoop(Link from)
        {
            // Blocks until an event arrives; the loop ends once Close has marked the queue
            // complete and the remaining events are raised.
            foreach (JsonObject message in from.Events.GetConsumingEnumerable())
            {
                try
                {
                    // Handler exceptions are logged so that one failing handler neither stops
                    // dispatch nor skips the ack.
                    Raise(message);
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                }

                // The ack goes out only after the handlers returned, so {"event":"X","ack":7} is
                // answered {"ack":7} once X was handled.
                if (message["ack"] != null)
                {
                    try
                    {
                        // A failed send has already closed the link; the failure is only logged.
                        from.Send(new JsonObject { ["ack"] = message["ack"].GetValue<int>() });
                    }
                    catch (McfCoreException e)
                    {
                        Logger.LogError(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Sends a call on the link (the current one by default) and waits for its answer
        /// </summary>
        private JsonObject Call(string method, JsonObject args = null, Link on = null)
        {
            // An explicit link lets Deinitialize and GetMCFInfo use links that are not in the
            // field.
            Link current = on ?? link;
            if (current == null || current.Closed)
            {
                throw new McfCoreException($"{method}: not connected to the MCF Core");
            }

            int id = Interlocked.Increment(ref lastCallId);
            // Continuations run asynchronously so that completing the call from ReadLoop does not
            // run the caller's code on the read thread.
            var call = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending, so an answer arriving at once finds its entry.
            current.Calls[id] = call;
            try
            {
                // Checked again after registering: if Close ran between the first check and the
                // registration, its sweep of Calls missed this entry, and the call would otherwise
                // wait the full CallTimeout.
                if (current.Closed)
                {
                    throw new McfCoreException($"{method}: the link to the MCF Core is closed");
                }

                current.Send(new JsonObject { ["id"] = id, ["method"] = method, ["args"] = args ?? new JsonObject() });
                // When Close fails the waiter, Wait throws an AggregateException, which is caught
                // below and rewrapped around its base exception.
                if (!call.Task.Wait(CallTimeout))
                {
                    throw new McfCoreException($"{method}: no answer from the MCF Core");
                }

                return call.Task.Result;
            }
            catch (AggregateException e)
            {
                throw new McfCoreException($"{method}: {e.GetBaseException().Message}", e.GetBaseException());
            }
            finally
            {
                // Always removed, so timed-out calls do not pile up; their late answers are then
                // dropped by ReadLoop.
                current.Calls.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// A call whose answer is only its result
        /// </summary>
        private ErrorCode Command(string method, JsonObject args = null)
        {
            try
            {
                CoreResult result = ResultOf(Call(method, args));
                if (result.Failed())
                {
                    Logger.LogError($"{method}: core result = {result.ToLongString()}");
                }

                return ToErrorCode(result);
            }
            catch (McfCoreException e)
            {
                Logger.LogError(e.Message);
                return ErrorCode.McfCoreError;
            }
        }

        private static CoreResult ResultOf(JsonObject answer)
        {
            // A missing or unknown result counts as UnknownError.
            return ToEnum(answer["result"], CoreResult.UnknownError);
        }

        /// <summary>
        /// The SDK's code for a core result: the one of the same name (or the same with "Core" before it), else McfCoreError
        /// </summary>
        private static ErrorCode ToErrorCode(CoreResult result)
        {
            if (result.Succeeded())
            {
                return ErrorCode.Success;
            }

            // A result named Foo maps to ErrorCode.Foo when that exists, else to
            // ErrorCode.CoreFoo, else to McfCoreError.
            if (Enum.TryParse(result.ToString(), out ErrorCode code) || Enum.TryParse("Core" + result, out code))
            {
                return code;
            }

            return ErrorCode.McfCoreError;
        }

        private static T ToEnum<T>(JsonNode node, T fallback) where T : struct, Enum
        {
            // Enum.TryParse is case-sensitive and also accepts digit strings; a null node fails to
            // parse and gives the fallback.
            return Enum.TryParse(node?.ToString(), out T value) ? value : fallback;
        }

        private static string Setting(string variable, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        private static string ToBase64(byte[] data)
        {
            return data == null ? null : Convert.ToBase64String(data);
        }

        private static byte[] FromBase64(JsonNode node)
        {
            string text = node?.ToString();
            // A null or empty field gives null, not an empty array; text that is not base64 throws
            // FormatException.
            return string.IsNullOrEmpty(text) ? null : Convert.FromBase64String(text);
        }

        /// <summary>
        /// One TCP connection to the core: its pending calls and the events it received, raised in order by one thread
        /// </summary>
        private sealed class Link : IDisposable
        {
            internal Link(TcpClient client)
            {
                Client = client;
                // One writer per link, shared by calls and acks and serialized in Send.
                Writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
            }

            internal TcpClient Client { get; }
            internal StreamWriter Writer { get; }
            /// <summary>
            /// Pending calls by id: ReadLoop completes and removes answered ones, Call removes its
            /// own in finally, and Close fails the rest.
            /// </summary>
            internal ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> Calls { get; } = new ConcurrentDictionary<int, TaskCompletionSource<JsonObject>>();
            /// <summary>
            /// Filled by ReadLoop and drained in order by DispatchLoop.
            /// </summary>
            internal BlockingCollection<JsonObject> Events { get; } = new BlockingCollection<JsonObject>();
            internal volatile bool Closed;

            internal void Send(JsonObject message)
            {
                try
                {
                    // Locking the writer keeps lines from concurrent calls and acks from
                    // interleaving.
                    lock (Writer)
                    {
                        Writer.WriteLine(message.ToJsonString());
                        Writer.Flush();
                    }
                }
                catch (Exception e)
                {
                    // A write failure closes the whole link, which also fails every other pending
                    // call.
                    Close();
                    throw new McfCoreException($"Could not write to the MCF Core: {e.Message}", e);
                }
            }

            internal void Close()
            {
                // Repeated calls return early after the first.
                if (Closed)
                {
                    return;
                }

                Closed = true;
                // Lets DispatchLoop finish once the queued events are raised.
                Events.CompleteAdding();
                foreach (var call in Calls.Values)
                {
                    // Waiting callers are woken with an exception instead of waiting out
                    // CallTimeout.
                    call.TrySetException(new McfCoreException("The link to the MCF Core was closed"));
                }

                // Closing the client ends ReadLoop's blocking read.
                Client.Close();
            }

            public void Dispose()
            {
                Close();
            }
        }
    }
}
