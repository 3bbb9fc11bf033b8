/*
 * Tests McfSdk jobs end to end against a core process and, for most jobs, a TestPeer process
 * driven by command lines through Device.Call and Device.Expect. CoreFixture keeps one core per
 * test class and restarts it only when a test stopped it or asked for other arguments. Each test
 * instance owns a fresh McfSdk and optionally one peer. SDK events go into Events queues so the
 * test thread waits for each with a timeout. Tests that change environment variables, registry
 * keys or the logger file restore them in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using McfSdkLib.Interface;
using McfSdkLib.Models;
using McfSdkLib.Models.Connection;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.WifiDirect;
using Microsoft.Win32;
using Xunit;
using SdkDevice = McfSdkLib.Models.Device;

namespace McfSdkLib.Tests
{
    /// <summary>The stand-in core that the tests of a class share; Start restarts it when a test stopped it or ran another version.</summary>
    public sealed class CoreFixture : IDisposable
    {
        /// <summary>
        /// The folder is named after this process id, so test processes running at the same time
        /// keep separate registry stores.
        /// </summary>
        private readonly string registry = Path.Combine(Path.GetTempPath(), $"mcf-registry-{Process.GetCurrentProcess().Id}");
        private Device core;
        private string arguments;

        public CoreFixture()
        {
            // A registry store of this process's own for the Bluetooth key (taken when nothing in this process read the registry yet)
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        internal void Start(string args = "")
        {
            if (core == null || arguments != args)
            {
                Stop();
                core = Device.StartCore(args);
                arguments = args;
            }
        }

        internal void Stop()
        {
            // Clearing the field makes the next Start create a core even when the arguments are
            // equal.
            core?.Dispose();
            core = null;
        }

        public void Dispose()
        {
            Stop();
            // Deletes this process's registry store recursively once the class's tests are done.
            if (Directory.Exists(registry))
            {
                Directory.Delete(registry, true);
            }
        }
    }

    /// <summary>
    /// Jobs 1-10 and 21 through McfSdk as an app uses it: this test process is one device, a TestPeer process the other.
    /// The SDK watches the first process named McfCore it finds: where other test runs start and stop cores on the same
    /// machine, run these in a PID namespace of their own (unshare --pid --fork --mount-proc dotnet test ...).
    /// </summary>
    public sealed class CoreJobsTests : IClassFixture<CoreFixture>, IDisposable
    {
        private const int Ok = (int)ErrorCode.Success;
        /// <summary>
        /// The Bluetooth test writes its "State" value under this path and deletes the key
        /// afterwards.
        /// </summary>
        private const string BluetoothKey = @"SYSTEM\CurrentControlSet\Services\bthserv\Parameters\BluetoothControlPanelTasks";
        private readonly CoreFixture core;
        /// <summary>
        /// xUnit builds one class instance per test, so each test gets its own SDK object.
        /// </summary>
        private readonly McfSdk sdk = new McfSdk();
        private Device peer;

        public CoreJobsTests(CoreFixture core)
        {
            this.core = core;
            // Runs before each test and brings back a core that an earlier test stopped.
            core.Start();
        }

        public void Dispose()
        {
            try
            {
                // Finalize runs even when the test never initialized, and its result is ignored.
                // The finally still disposes the peer when Finalize throws.
                sdk.Finalize();
            }
            finally
            {
                peer?.Dispose();
            }
        }

        private IDiscoveryManager Discovery => sdk.DiscoveryManager;

        private async Task Initialize(string appName = "CoreJobsTests")
        {
            Assert.Equal(Ok, await sdk.Initialize(AppId.Test, false, new ApplicationInfo(appName, "1.2.3", null)));
        }

        /// <summary>The other device advertises, this one discovers it and returns it as GetMyNearbyDevices gives it</summary>
        private SdkDevice Discover(Device other)
        {
            // The other device advertises before this side starts discovering. Assert.Single fails
            // when that id is missing or listed twice.
            Assert.Equal("advertise Success", other.Call("advertise"));
            Assert.Equal(Ok, Discovery.StartDiscovery());
            string id = other.Id;
            return Assert.Single(Discovery.GetMyNearbyDevices(), device => device.DeviceId == id);
        }

        private string[] Nearby() => Discovery.GetMyNearbyDevices().Select(device => device.DeviceId).ToArray();

        /// <summary>
        /// Event handlers fill the collection on SDK threads and the test thread drains it. Next
        /// waits up to the given seconds and fails the test with a message on timeout.
        /// </summary>
        private sealed class Events<T> : BlockingCollection<T>
        {
            internal T Next(int seconds = 10)
            {
                Assert.True(TryTake(out T item, seconds * 1000), $"no event in {seconds} s");
                return item;
            }
        }

        // ---------------------------------------------------------------- job 1

        [Fact]
        public async Task InitializeReachesTheCoreAndFinalizeEndsIt()
        {
            // Before Initialize these calls return UtilityInitializationError instead of throwing.
            Assert.Equal((int)ErrorCode.UtilityInitializationError, sdk.GetMyDevice().Error);
            Assert.Equal(ErrorCode.UtilityInitializationError, sdk.SetWifiDirectStatus(new WifiDirectConnectionInfo()));
            Assert.Equal(ErrorCode.UtilityInitializationError, sdk.RegisterAppActionListener(1));

            var initCompleted = new Events<(CoreResult, CoreResult)>();
            sdk.InitCompleted += (result, background) => initCompleted.Add((result, background));
            await Initialize();
            Assert.Equal((CoreResult.Success, CoreResult.Success), initCompleted.Next());
            Assert.Equal(McfCoreStatus.Running, sdk.Info.Status);
            Assert.Equal("1.13.0.0", sdk.Info.Version);
            // The string from GetSdkVersion must parse as a version equal to that of the interface
            // assembly.
            Assert.Equal(typeof(IMcfSdk).Assembly.GetName().Version, Version.Parse(sdk.GetSdkVersion()));
            SdkDevice me = sdk.GetMyDevice();
            Assert.Equal(Ok, me.Error);
            Assert.NotEmpty(me.DeviceId);

            // After Finalize the SDK is uninitialized again, and a second Finalize reports
            // FinalizeUnavailableError.
            Assert.Equal(Ok, sdk.Finalize());
            Assert.Equal((int)ErrorCode.UtilityInitializationError, sdk.GetMyDevice().Error);
            Assert.Equal((int)ErrorCode.FinalizeUnavailableError, sdk.Finalize());
        }

        [Fact]
        public async Task InitializeFailsWhileTheCoreIsNotRunning()
        {
            core.Stop();
            // The SDK looks for the core by its process name: another McfCore on this machine counts as running, and
            // then it is the connection to this test's core that fails
            ErrorCode expected = Core.McfCoreClient.GetProcessesNamed("McfCore").Length == 0 ? ErrorCode.CoreIsDead : ErrorCode.McfCoreError;
            Assert.Equal((int)expected, await sdk.Initialize(AppId.Test, false, new ApplicationInfo("CoreJobsTests", "1.2.3", null)));

            // The same SDK object initializes successfully after its failed attempt once the core
            // runs again.
            core.Start();
            await Initialize();
        }

        // ---------------------------------------------------------------- job 2

        [Fact]
        public async Task CoreStatusChangesWhenTheCoreGoesDownAndComesBack()
        {
            var status = new Events<ConnectivityStatus>();
            // The cast assumes the event arguments are ConnectivityStatusEventArgs; other
            // arguments would throw InvalidCastException inside the handler.
            sdk.CoreStatusChanged += (sender, e) => status.Add(((ConnectivityStatusEventArgs)e).Status);
            await Initialize();
            Assert.Equal(ConnectivityStatus.On, status.Next());
            Assert.Equal(CoreUpdateType.UpToDate, sdk.CheckCoreVersion());

            core.Stop();
            // Going down is given 15 seconds instead of the default 10.
            Assert.Equal(ConnectivityStatus.Off, status.Next(15));
            // Info may be null once the core is down; the null-conditional then compares null,
            // which also differs from Running.
            Assert.NotEqual(McfCoreStatus.Running, sdk.Info?.Status);
            Assert.NotEqual(Ok, Discovery.StartDiscovery());

            core.Start();
            await Initialize();
            Assert.Equal(ConnectivityStatus.On, status.Next());
            Assert.Equal(Ok, Discovery.StartDiscovery());

            // after Finalize the core is no longer watched
            Assert.Equal(Ok, sdk.Finalize());
            // Drains events queued before Finalize, so only an event raised after it would be
            // counted.
            while (status.TryTake(out _))
            {
            }
            core.Stop();
            // Waits 2.5 seconds; any status arriving in that time fails the test with its value.
            Assert.False(status.TryTake(out ConnectivityStatus late, 2500), $"CoreStatusChanged {late} after Finalize");
        }

        // ---------------------------------------------------------------- job 3

        [Fact]
        public async Task BluetoothStatusFollowsTheRadioAndItsRegistryKey()
        {
            // The previous value, possibly null, is restored in finally; null leaves the variable
            // unset.
            string radio = Environment.GetEnvironmentVariable("MCF_BLUETOOTH_RADIO");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(BluetoothKey))
            {
                // The key starts at 0 before Initialize, so the first write of 1 is a change the
                // SDK reports.
                key.SetValue("State", 0);
            }

            try
            {
                var bluetooth = new Events<ConnectivityStatus>();
                sdk.BluetoothConnectivityStatusChanged += (sender, e) => bluetooth.Add(e.Status);
                await Initialize();
                foreach (int state in new[] { 1, 0 })
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BluetoothKey, true))
                    {
                        key.SetValue("State", state);
                    }
                    // Each write must raise exactly one event: 1 gives On and 0 gives Off.
                    Assert.Equal(state == 1 ? ConnectivityStatus.On : ConnectivityStatus.Off, bluetooth.Next());
                }

                // The variable is changed between calls without waiting, and "PowerOff" and the
                // unknown "none" both read as Off.
                foreach ((string setting, ConnectivityStatus expected) in new[] { ("PowerOn", ConnectivityStatus.On), ("PowerOff", ConnectivityStatus.Off), ("none", ConnectivityStatus.Off) })
                {
                    Environment.SetEnvironmentVariable("MCF_BLUETOOTH_RADIO", setting);
                    Assert.Equal(expected, sdk.GetBluetoothConnectivityStatus());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("MCF_BLUETOOTH_RADIO", radio);
                // Passing false keeps the delete from throwing when the key is already gone.
                Registry.LocalMachine.DeleteSubKey(BluetoothKey, false);
            }
        }

        /// <summary>A device in a network namespace of its own (with a core of its own): loopback only, then a veth pair comes up</summary>
        [Fact]
        public void ConnectivityStatusFollowsTheNetworkInterfaces()
        {
            // The namespace name includes the core port, so runs on different ports use different
            // namespaces; 45823 is used when the variable is unset.
            string ns = "mcfcore" + (Environment.GetEnvironmentVariable("MCF_CORE_PORT") ?? "45823");
            // With check false only the exit code is ignored; the command must still exit within
            // 10 seconds. Standard error is read before WaitForExit, so a full pipe cannot block
            // the child.
            void Ip(string arguments, bool check = true)
            {
                using (Process ip = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false, RedirectStandardError = true }))
                {
                    string error = ip.StandardError.ReadToEnd();
                    Assert.True(ip.WaitForExit(10000) && (ip.ExitCode == 0 || !check), $"ip {arguments}: {error}");
                }
            }

            // Deletes a namespace left by an earlier run; failure here is ignored.
            Ip($"netns del {ns}", check: false);
            Ip($"netns add {ns}");
            try
            {
                // Only loopback is up at this point, which the peer must report as Off.
                Ip($"-n {ns} link set lo up");
                // The prefix runs both the core and the peer inside the namespace.
                using (Device.StartCore("", $"ip netns exec {ns}"))
                using (Device device = Device.StartPeer($"ip netns exec {ns}"))
                {
                    Assert.Equal("connectivity Off", device.Call("connectivity"));
                    // A veth pair with an address on one end, and both ends then up, is the change
                    // expected to turn connectivity On.
                    Ip($"-n {ns} link add {ns}a type veth peer name {ns}b");
                    Ip($"-n {ns} addr add 10.254.254.1/30 dev {ns}a");
                    Ip($"-n {ns} link set {ns}a up");
                    Ip($"-n {ns} link set {ns}b up");
                    Assert.Equal("connectivity-changed On", device.Expect("connectivity-changed", 10));
                    Assert.Equal("connectivity On", device.Call("connectivity"));
                }
            }
            finally
            {
                Ip($"netns del {ns}", check: false);
            }
        }

        // ---------------------------------------------------------------- job 4

        [Fact]
        public async Task WifiDirectStatusIsKeptPerApp()
        {
            await Initialize();
            // One group-client device, so the read-back status can be compared device by device.
            var status = new WifiDirectConnectionInfo(WifiDirectConnectionStatus.Connected, WifiDirectConnectionStatus.Disconnected,
                new[] { new WifiDirectDeviceInfo(WifiDirectDeviceRole.GroupClient, WifiDirectConnectionStatus.Connected, "02:00:00:00:00:01", "192.168.49.2") });
            Assert.Equal(ErrorCode.Success, sdk.SetWifiDirectStatus(status));

            WifiDirectConnectionInfo read = sdk.GetWifiDirectStatus(AppId.Test);
            Assert.Equal(ErrorCode.Success, read.Error);
            // The two objects are compared through their ToString text.
            Assert.Equal(status.ToString(), read.ToString());
            Assert.Equal(status.DevicesInfo[0].ToString(), Assert.Single(read.DevicesInfo).ToString());
            // Status is stored per app id, so another app id reads no devices.
            Assert.Empty(sdk.GetWifiDirectStatus(AppId.QuickShare).DevicesInfo);
            Assert.Equal(ErrorCode.UtilityIllegalArgumentError, sdk.SetWifiDirectStatus(null));
        }

        // ---------------------------------------------------------------- job 5 (and CoreErrorOccurred of job 2)

        [Fact]
        public async Task AnActionReachesTheAppThatListensAndOtherwiseIsACoreError()
        {
            peer = Device.StartPeer();
            await Initialize();
            SdkDevice target = Discover(peer);
            var errors = new Events<CoreResult>();
            sdk.CoreErrorOccurred += (sender, result) => errors.Add(result);
            var action = new ActionInfo { TargetAppId = AppId.Test, ActionData = Encoding.UTF8.GetBytes("open-settings") };

            // InvokeAction succeeds although the peer has no listener yet; the failure arrives
            // later as CoreErrorOccurred.
            Assert.Equal(ErrorCode.Success, sdk.InvokeAction(target.DeviceId, action));
            Assert.Equal(CoreResult.Failure, errors.Next());

            Assert.Equal("actions Success", peer.Call("actions"));
            Assert.Equal(ErrorCode.Success, sdk.InvokeAction(target.DeviceId, action));
            // Once the peer listens, the action arrives carrying this device's id as its sender.
            Assert.Equal($"action {sdk.GetMyDevice().DeviceId} open-settings", peer.Expect("action "));
            // An id that was not discovered is refused at once.
            Assert.Equal(ErrorCode.UtilityIllegalArgumentError, sdk.InvokeAction("unknown", action));
        }

        // ---------------------------------------------------------------- job 6

        [Fact]
        public async Task EachKindOfDiscoveryFindsTheAdvertisingDevice()
        {
            peer = Device.StartPeer();
            Assert.Equal("advertise Success", peer.Call("advertise"));
            string peerId = peer.Id;
            await Initialize();
            var status = new Events<CoreResult>();
            var changed = new Events<bool>();
            Discovery.DiscoveryStatusChanged += (result, background) => status.Add(result);
            Discovery.DeviceChanged += () => changed.Add(true);
            // The peer already advertises, yet nothing is listed before a discovery starts.
            Assert.Empty(Nearby());

            // Each start and stop must raise one status event and one device change; the list
            // holds just the peer while running and is empty after the stop.
            foreach ((Func<int> start, Func<int> stop) in new (Func<int>, Func<int>)[]
            {
                (Discovery.StartDiscovery, Discovery.StopDiscovery),
                (() => Discovery.StartFastDiscovery(500, new[] { DeviceType.Pc }), Discovery.StopDiscovery),
                (Discovery.StartExtendedDiscovery, Discovery.StopExtendedDiscovery),
            })
            {
                Assert.Equal(Ok, start());
                Assert.Equal(CoreResult.Success, status.Next());
                // Only waits for the event; its value carries no information.
                changed.Next();
                Assert.Equal(new[] { peerId }, Nearby());

                Assert.Equal(Ok, stop());
                Assert.Equal(CoreResult.Success, status.Next());
                changed.Next();
                Assert.Empty(Nearby());
            }

            // fast discovery finds only the device types asked for
            Assert.Equal(Ok, Discovery.StartFastDiscovery(500, new[] { DeviceType.Phone }));
            // Checked right after the start, without waiting for an event.
            Assert.Empty(Nearby());
        }

        // ---------------------------------------------------------------- job 7

        [Fact]
        public async Task AdvertisementMakesThisDeviceFoundWithItsPacket()
        {
            peer = Device.StartPeer();
            // The peer discovers first, so this device's advertisements show up in its list.
            Assert.Equal("discover Success", peer.Call("discover"));
            await Initialize();
            string myId = sdk.GetMyDevice().DeviceId;
            var status = new Events<CoreResult>();
            Discovery.AdvertisementStatusChanged += result => status.Add(result);

            // Each step pairs a call with the expected nearby line: an empty packet after plain
            // advertising, no device after the stop, and the packet text after advertising with
            // data.
            foreach ((Func<int> call, string found) in new (Func<int>, string)[]
            {
                (Discovery.StartAdvertisement, $"{myId}="),
                (Discovery.StopAdvertisement, ""),
                (() => Discovery.StartAdvertisement(Encoding.UTF8.GetBytes("context-42")), $"{myId}=context-42"),
            })
            {
                Assert.Equal(Ok, call());
                Assert.Equal(CoreResult.Success, status.Next());
                // Waits for the peer's device change before asking for its list, so the list
                // reflects this step.
                peer.Expect("device-changed");
                Assert.Equal($"nearby {found}", peer.Call("nearby"));
            }

            // A null packet is refused with an argument error.
            Assert.Equal((int)ErrorCode.DiscoveryIllegalArgumentError, Discovery.StartAdvertisement((byte[])null));
        }

        // ---------------------------------------------------------------- job 8

        [Fact]
        public async Task ApAndVersionChecksAnswerWithTheirEvents()
        {
            peer = Device.StartPeer();
            await Initialize();
            SdkDevice target = Discover(peer);
            var ap = new Events<(string, bool, bool)>();
            var versions = new Events<(string, long, long)>();
            Discovery.ApStatus += (deviceId, success, sameAp) => ap.Add((deviceId, success, sameAp));
            Discovery.CheckVersionResult += (deviceId, app, coreVersion) => versions.Add((deviceId, app, coreVersion));

            Assert.Equal(Ok, Discovery.CheckApStatus(target.DeviceId));
            Assert.Equal((target.DeviceId, true, true), ap.Next()); // both devices are on 127.0.0.1

            Assert.Equal(Ok, Discovery.CheckVersion(target.DeviceId));
            (string id, long appVersion, long coreVersion) = versions.Next();
            Assert.Equal(target.DeviceId, id);
            Assert.Equal((ErrorCode.Success, appVersion), sdk.ResourceSharing.GetAppVersion(target));
            Assert.Equal((ErrorCode.Success, coreVersion), sdk.ResourceSharing.GetCoreVersion(target));
        }

        // ---------------------------------------------------------------- job 9

        [Fact]
        public async Task SimpleMessagesReachAListeningDeviceUpToTheSizeLimit()
        {
            // both devices log at Info level, where each message sent and received is logged, without its payload
            await Initialize();
            Assert.Equal(Ok, sdk.Finalize());
            // The original text is kept in warn, so the finally block restores the file once the
            // peer and this SDK have started.
            string config = Path.Combine(Device.LocalState, "common-logger.json"), warn = File.ReadAllText(config);
            // Replace changes the file only when this exact text is present.
            File.WriteAllText(config, warn.Replace("\"MinLevel\": \"Warn\"", "\"MinLevel\": \"Info\""));
            try
            {
                peer = Device.StartPeer();
                await Initialize();
            }
            finally
            {
                File.WriteAllText(config, warn);
            }
            SdkDevice target = Discover(peer);
            string myId = sdk.GetMyDevice().DeviceId;
            var sent = new Events<CoreResult>();
            sdk.SimpleMessageManager.MessageSent += (messageId, result) => sent.Add(result);
            Message Send(string text) => sdk.SimpleMessageManager.SendSimpleMessage(target.DeviceId, Encoding.UTF8.GetBytes(text));

            Assert.Equal("listen Success", peer.Call("listen"));
            string secret = "hello " + Guid.NewGuid().ToString("N");
            // The log length now marks where the lines of this test begin, so only later lines are
            // searched.
            int logged = Device.ReadLog().Length;
            // A short unique text, then one of 20000 characters, the largest size the next check
            // shows is accepted.
            foreach (string text in new[] { secret, new string('x', 20000) })
            {
                Assert.Equal(Ok, Send(text).Error);
                Assert.Equal(CoreResult.Success, sent.Next());
                Assert.Equal($"simple {myId} {text}", peer.Expect("simple "));
            }
            string log = Device.ReadLog().Substring(logged);
            // The payload text must not appear, but its length must appear in both the sending and
            // the receiving log line.
            Assert.DoesNotContain(secret, log);
            Assert.Contains($"| Message length = {secret.Length}", log);
            Assert.Contains($"; message length = {secret.Length}", log);

            // One character over the limit is refused at once, with no MessageSent event.
            Assert.Equal((int)ErrorCode.SimpleMessageSizeLimitExceededError, Send(new string('x', 20001)).Error);

            Assert.Equal("unlisten Success", peer.Call("unlisten"));
            // After the peer stops listening, sending still succeeds locally; the failure arrives
            // through MessageSent.
            Assert.Equal(Ok, Send("unheard").Error);
            Assert.Equal(CoreResult.SimpleMessageUnavailableError, sent.Next());
        }

        // ---------------------------------------------------------------- job 10

        [Fact]
        public async Task ResourcesOfTheOtherDeviceAreReadAndAppDataIsShared()
        {
            peer = Device.StartPeer();
            await Initialize();
            SdkDevice target = Discover(peer);
            IResourceSharing resources = sdk.ResourceSharing;

            // No app data exists until the peer sets some.
            Assert.Equal(ErrorCode.CoreResourceNotFound, resources.GetAppData(target).Item1);
            Assert.Equal("appdata Success", peer.Call("appdata {\"theme\":\"dark\"}"));
            (ErrorCode error, JsonObject data) = resources.GetAppData(target);
            Assert.Equal(ErrorCode.Success, error);
            // The stored object gains an MCF_SEQ field holding the sequence number 1 that TestPeer
            // passes.
            Assert.Equal("{\"theme\":\"dark\",\"MCF_SEQ\":1}", data.ToJsonString());

            var status = new Events<CoreResult>();
            resources.SetResourceInfoStatus += (sender, e) => status.Add(e.CoreResult);
            var appData = new JsonObject { ["layout"] = 2 };
            foreach (int sequence in new[] { 7, 8 }) // the app updates its data with the same object
            {
                Assert.Equal(ErrorCode.Success, resources.SetAppData(appData, sequence));
                Assert.Equal(CoreResult.Success, status.Next());
            }
            // The object passed in is left as it was: SetAppData adds no MCF_SEQ field to the
            // caller's object.
            Assert.Equal("{\"layout\":2}", appData.ToJsonString());

            // The stand-in codes a version a.b.c.d as a*10^9 + b*10^6 + c*10^3 + d; the peer's app is 4.5.6, the core 1.13.0.0, SEP 15.0
            Assert.Equal((ErrorCode.Success, 4005006000L), resources.GetAppVersion(target));
            Assert.Equal((ErrorCode.Success, 1013000000L), resources.GetCoreVersion(target));
            Assert.Equal((ErrorCode.Success, new Version(6, 0, 0, 0)), resources.GetOneUIVersion(target));
            Assert.Equal((ErrorCode.Success, true), resources.IsExtendedBleSupported(target));
            Assert.Equal((ErrorCode.Success, true), resources.IsInstantMessageSupported(target));
            Assert.Equal((ErrorCode.Success, false), resources.IsCdcpSupported(target));
        }

        [Fact]
        public async Task AnOlderCoreRefusesWhatItLacks()
        {
            // The fixture replaces the default core with one started with an older version
            // argument.
            core.Start("--version 1.8.0.0");
            peer = Device.StartPeer();
            await Initialize();
            // Features the older core lacks are refused with ShouldUpdateCore.
            Assert.Equal(CoreUpdateType.MustUpdate, sdk.CheckCoreVersion());
            Assert.Equal((int)ErrorCode.ShouldUpdateCore, Discovery.StartExtendedDiscovery());
            Assert.Equal(ErrorCode.ShouldUpdateCore, sdk.ResourceSharing.SetAppData(new JsonObject(), 1));
            Assert.Equal(ErrorCode.ShouldUpdateCore, sdk.RegisterAppActionListener(1));

            // without fast discovery the SDK discovers normally: the peer, a PC, is found though only phones were asked for
            Assert.Equal("advertise Success", peer.Call("advertise"));
            Assert.Equal(Ok, Discovery.StartFastDiscovery(500, new[] { DeviceType.Phone }));
            // The PC peer is listed although only phones were asked for.
            Assert.Equal(new[] { peer.Id }, Nearby());
        }

        // ---------------------------------------------------------------- job 21

        [Fact]
        public async Task TheLogFileGetsTheSdkLines()
        {
            // the user's own app data folder is taken, though the default profile's is found first among all profiles'
            const string ShellFolders = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
            // Each tuple names a hive, a subkey path and the folder written as "Local AppData"
            // under it.
            foreach ((RegistryKey hive, string key, string folder) in new[] { (Registry.Users, @".DEFAULT\" + ShellFolders, Path.GetTempPath()),
                (Registry.CurrentUser, ShellFolders, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) })
            {
                using (RegistryKey shellFolders = hive.CreateSubKey(key))
                {
                    shellFolders.SetValue("Local AppData", folder);
                }
            }
            // A unique app name lets Assert.Single find exactly this run's line, even in a log
            // holding earlier runs.
            string app = "CoreJobsTests-" + Guid.NewGuid().ToString("N");
            try
            {
                await Initialize(app);
                Assert.Equal(Ok, sdk.Finalize());
            }
            finally
            {
                // Passing false keeps the delete from throwing when a key is already gone.
                Registry.Users.DeleteSubKey(@".DEFAULT\" + ShellFolders, false);
                Registry.CurrentUser.DeleteSubKey(ShellFolders, false);
            }

            // Exactly one log line must hold the Initialize call with this app name.
            string line = Assert.Single(Device.ReadLog().Split('\n'), l => l.Contains($"Public API: Initialize (Test, runCore: False, {app} Version: 1.2.3"));
            // The line carries the WARN level, then app id, level, class and method tags in
            // brackets.
            Assert.Contains("|WARN|", line);
            Assert.Contains("[Test] [WARN] [McfSdk] [Initialize:", line);
        }
    }
}
