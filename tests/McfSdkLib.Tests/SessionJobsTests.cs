/*
 * Drives the SDK's session features end to end: this test process is one device, and a TestPeer
 * process driven by text commands over its standard input is the other, both attached to a core
 * process started anew for each test. The constructor starts both processes, initializes the SDK
 * and turns every session event into a one-line string in a queue. `Next` takes lines from that
 * queue by prefix, keeping unmatched lines for later calls. Helpers such as `FindPeer`, `Connect`
 * and `PeerConnects` set up the two roles, and each test then asserts on the SDK's return codes,
 * this device's event lines and the peer's output lines. `Dispose` finalizes the SDK before it
 * kills both processes and deletes the temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using McfSdkLib.Context;
using McfSdkLib.Interface;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using McfSdkLib.Session.Connections;
using McfSdkLib.Session.Connections.States;
using McfSdkLib.Session.IO;
using McfSdkLib.Session.Packet.Streaming;
using McfSdkLib.Session.States;
using Xunit;

namespace McfSdkLib.Tests
{
    /// <summary>
    /// Jobs 11-17, and job 20 with this device standing in for a stream server of another kind: this test process
    /// is one device (McfSdk as an app uses it), a TestPeer process the other, both through a stand-in core started for each test.
    /// </summary>
    public sealed class SessionJobsTests : IDisposable
    {
        /// <summary>
        /// Success as an int, because most SDK calls here return an int code or a result whose
        /// Error is an int.
        /// </summary>
        private const int Ok = (int)ErrorCode.Success;
        /// <summary>
        /// As a parenthesized group, it stays one alternative when PeerStates wraps the reason in
        /// its anchored `^...$` pattern.
        /// </summary>
        private const string ByPeerOrApp = "(SessionDisconnectedByPeer|SessionDeviceDisconnectedByApp)"; // the socket or the core tells first
        /// <summary>
        /// Expression-bodied, so each use builds a fresh default policy; Connect expects the peer
        /// to report its topology as OneOne.
        /// </summary>
        private static ContinuityNetworkPolicy OneOne => new ContinuityNetworkPolicy();
        /// <summary>
        /// Per-instance processes; xunit builds a new instance for each test, so no test reuses
        /// another's core or peer.
        /// </summary>
        private readonly Device core, peer;
        private readonly McfSdk sdk = new McfSdk();
        /// <summary>
        /// Each SDK event handler from the constructor adds one space-separated line here, such as
        /// "peer &lt;id&gt; Connected Success"; Next consumes these lines.
        /// </summary>
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();
        /// <summary>
        /// Lines already taken from the queue but not yet matched by any Next call, kept in arrival
        /// order.
        /// </summary>
        private readonly List<string> seen = new List<string>();
        /// <summary>
        /// A unique temp folder per instance, deleted recursively in Dispose along with any files
        /// the tests received into it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "SessionJobsTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The answer the ConnectionRequestReceived handler gives; a test sets it before the peer
        /// asks to connect.
        /// </summary>
        private ConnectionResponseStatus respond = ConnectionResponseStatus.Accept;
        /// <summary>
        /// Set by the PeerStatusChanged handler when a peer connects and left set after a
        /// disconnect, so a test can still call it once the link is down.
        /// </summary>
        private IConnection connection;
        /// <summary>
        /// peerId is filled by FindPeer or PeerConnects from the peer's myid answer.
        /// </summary>
        private string myId, peerId;

        public SessionJobsTests()
        {
            // Created before anything can fail, so the recursive delete in Dispose has a folder to
            // remove even if startup throws.
            Directory.CreateDirectory(folder);
            try
            {
                // The core goes first: StartPeer asserts "init Success", which needs the core
                // listening, and StartCore returns only after the core's first output line.
                core = Device.StartCore();
                peer = Device.StartPeer();
                // Blocks on the Initialize task's result so the SDK is ready before any handler is
                // attached.
                Assert.Equal(Ok, sdk.Initialize(AppId.Test, false, new ApplicationInfo("SessionJobsTests", "1.0.0", null)).Result);
            }
            catch
            {
                Dispose(); // xunit disposes only what it has constructed
                throw;
            }
            // Read once after initialization; expected peer lines embed it.
            myId = sdk.GetMyDevice().DeviceId;
            ISessionManager session = sdk.SessionManager;
            session.StateChanged += (s, e) => events.Add($"state {e.OldState} {e.NewState}");
            session.PreConnectionStatusChanged += (btMac, type, status) => events.Add($"preconnection {btMac} {type} {status}");
            session.SessionErrorOccurred += result => events.Add($"session-error {result}");
            // Answers inside the event with the current respond value; "request" is added before
            // "respond", so a test can read both in that order.
            session.ConnectionRequestReceived += (device, policy) =>
            {
                events.Add($"request {device.DeviceId} {policy.Topology}");
                events.Add($"respond {(ErrorCode)session.ResponseConnection(respond, device.DeviceId)}");
            };
            session.PeerStatusChanged += (s, e) =>
            {
                // The message and file handlers are attached only on Connected; the peer line is
                // added after them, so once a test sees "peer ... Connected", the connection field
                // is set.
                if (e.NewStatus == PeerState.Connected)
                {
                    connection = e.Connection;
                    connection.MessageReceived += (sender, m) => events.Add($"message {Encoding.UTF8.GetString(m.Payload)}");
                    connection.FileProgressChanged += (sender, f) => events.Add($"file-progress {f.Id} {f.State}");
                }
                // Format "peer <deviceId> <status> <reason>", which PeerStates matches.
                events.Add($"peer {e.Connection.Device.DeviceId} {e.NewStatus} {e.Reason}");
            };
        }

        public void Dispose()
        {
            try
            {
                // In a try so that both processes are killed and the folder is deleted even if
                // finalizing throws.
                sdk.Finalize();
            }
            finally
            {
                // Null-conditional because the constructor may call Dispose before both processes
                // have been assigned.
                peer?.Dispose();
                core?.Dispose();
                Directory.Delete(folder, true);
            }
        }

        /// <summary>Takes the first event of this device not taken yet that starts with the prefix (the others stay).</summary>
        private string Next(string prefix, int seconds = 20)
        {
            // One deadline for the whole search, not for each take, so skipping many unrelated
            // lines cannot extend the wait.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            for (int i = 0; ; i++)
            {
                // Once every kept line has been scanned, one more line is pulled from the queue;
                // the wait is the remaining time, clamped at zero once the deadline has passed.
                if (i == seen.Count)
                {
                    if (!events.TryTake(out string line, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
                    {
                        // The message lists every unmatched line seen so far to show what did
                        // arrive.
                        throw new TimeoutException($"no event starting with '{prefix}' in: {string.Join(" | ", seen)}");
                    }
                    seen.Add(line);
                }
                // Example: seen holds "state Closed Opened" and the queue yields "request X
                // OneOne"; Next("request ") skips index 0, pulls the request into index 1, removes
                // it and returns it, and the state line waits for a later Next("state ").
                if (seen[i].StartsWith(prefix))
                {
                    string found = seen[i];
                    seen.RemoveAt(i);
                    return found;
                }
            }
        }

        /// <summary>This device's next PeerStatusChanged events for the peer are these.</summary>
        private void PeerStates(string reason, params string[] states)
        {
            // Each state consumes the next "peer " line in order, so the listed sequence has to
            // match exactly; e.g. ("Success", "Connecting", "Connected") expects "peer <peerId>
            // Connecting Success" and then "... Connected Success". The arguments are inserted
            // into the pattern as regex text.
            foreach (string state in states)
            {
                Assert.Matches($"^peer {peerId} {state} {reason}$", Next("peer "));
            }
        }

        /// <summary>
        /// Calls the probe every 100 ms for up to 15 seconds and returns its first non-null result;
        /// the class constraint lets null mean not yet.
        /// </summary>
        private static T Poll<T>(Func<T> probe, string what) where T : class
        {
            for (DateTime end = DateTime.Now.AddSeconds(15); DateTime.Now < end; Thread.Sleep(100))
            {
                T found = probe();
                if (found != null)
                {
                    return found;
                }
            }
            throw new TimeoutException(what);
        }

        /// <summary>Gives the peer a setting (a command with no answer) and waits until it has read it.</summary>
        private void PeerSetting(string command)
        {
            // Send writes the setting without waiting for any reply.
            peer.Send(command);
            // The myid round trip returns only after the peer answers a later line, which shows
            // that it has read the setting if it handles its input in order.
            peer.Call("myid");
        }

        /// <summary>The state that ends the peer's next file transfer.</summary>
        private string PeerFileEnd()
        {
            string line;
            // Receiving lines are skipped until some other state arrives.
            while ((line = peer.Expect("file-progress ")).EndsWith(" Receiving"))
            {
            }
            // Example: "file-progress 7 Success" splits into three words, and index 2 gives
            // "Success".
            return line.Split(' ')[2];
        }

        /// <summary>The peer (advertising, session open) as this device (session open, discovering) finds it.</summary>
        private Models.Device FindPeer()
        {
            // The peer advertises and opens its session before this device discovers, so discovery
            // can find it.
            Assert.Equal("advertise Success", peer.Call("advertise"));
            Assert.Equal("session Success", peer.Call("session"));
            peerId = peer.Id;
            // Both this device's session and its discovery have to be running before the peer
            // shows up in the nearby list.
            Assert.Equal(Ok, sdk.SessionManager.OpenSession());
            Assert.Equal(Ok, sdk.DiscoveryManager.StartDiscovery());
            return Poll(() => sdk.DiscoveryManager.GetMyNearbyDevices().FirstOrDefault(d => d.DeviceId == peerId), "the peer is not nearby");
        }

        /// <summary>This device connects to the peer, which accepts: both sides end Connected.</summary>
        private void Connect(Models.Device device, ContinuityNetworkPolicy policy = null)
        {
            // Error is only the immediate result of the call; the connection's outcome arrives as
            // events.
            Assert.Equal(Ok, sdk.SessionManager.Connect(device, policy ?? OneOne).Error);
            PeerStates("Success", "Connecting", "Connected");
            // The peer logs the request with the topology it received, so a policy whose topology
            // is not OneOne would fail this assertion.
            Assert.Equal($"request {myId} OneOne", peer.Expect("request "));
            Assert.Equal($"peer {myId} Connected Success", peer.Expect($"peer {myId} Connected"));
        }

        /// <summary>The peer (discovering, session open) asks to connect to this device (advertising, session open).</summary>
        private void PeerConnects()
        {
            // The opposite roles to FindPeer: here the peer discovers and this device advertises.
            Assert.Equal("discover Success", peer.Call("discover"));
            Assert.Equal("session Success", peer.Call("session"));
            peerId = peer.Id;
            Assert.Equal(Ok, sdk.DiscoveryManager.StartAdvertisement());
            // Waits until the peer's discovery reports a device change, then sends connect without
            // waiting for an answer; the tests read the outcome from events.
            peer.Expect("device-changed");
            peer.Send($"connect {myId}");
        }

        [Fact]
        public void SessionOpenAndCloseChangeStateDropConnectionsAndRefuseRequests()
        {
            // The constructor's state handler reports the change as old state, then new state.
            Assert.Equal(Ok, sdk.SessionManager.OpenSession());
            Assert.Equal("state Closed Opened", Next("state "));
            Assert.Equal(SessionState.Opened, sdk.SessionManager.State);
            PeerConnects();
            Assert.Equal($"request {peerId} OneOne", Next("request "));
            // The request is accepted because respond starts as Accept.
            PeerStates("Success", "Connecting", "Connected");

            Assert.Equal(Ok, sdk.SessionManager.CloseSession());
            // Closing the session takes down the live connection with the by-app reason before the
            // state changes to Closed.
            PeerStates("SessionDeviceDisconnectedByApp", "Disconnecting", "Disconnected");
            Assert.Equal("state Opened Closed", Next("state "));
            Assert.Equal(SessionState.Closed, sdk.SessionManager.State);
            Assert.Matches($"peer {myId} Disconnected {ByPeerOrApp}", peer.Expect($"peer {myId} Disconnected"));

            // the core refuses the peer's request: this device's session is closed
            peer.Send($"connect {myId}");
            // With this device's session closed, the peer's attempt ends as Disconnected with
            // reason Success.
            Assert.Equal($"peer {myId} Disconnected Success", peer.Expect($"peer {myId} Disconnected"));
            // A one-second wait that has to time out, showing that no request reached the app.
            Assert.Throws<TimeoutException>(() => Next("request ", 1));
        }

        [Fact]
        public void ConnectRejectedThenAcceptedGivesBothSidesTheConnection()
        {
            Models.Device device = FindPeer();
            // Both bad calls fail at once, one for an unknown device and one for an invalid Wi-Fi
            // interface, before any connection events.
            Assert.Equal((int)ErrorCode.SessionDeviceNotFoundError, sdk.SessionManager.Connect(Models.Device.GetTestDevice("123456", "12:34:56:78:9A:BC"), OneOne).Error);
            var invalid = new ContinuityNetworkPolicy(desiredConnectedWifiInterface: WifiNetworkInterface.Invalid);
            Assert.Equal((int)ErrorCode.SessionWifiInterfaceInvalidError, sdk.SessionManager.Connect(device, invalid).Error);

            // rejected, and rejected again when the app tries again as it hears of it
            PeerSetting("respond reject");
            // Counts Disconnected events so the handler retries only on the first one.
            int tries = 0;
            // Added after the constructor's handler, so each Disconnected is logged first and the
            // retry comes after it.
            sdk.SessionManager.PeerStatusChanged += (s, e) =>
            {
                if (e.NewStatus == PeerState.Disconnected && tries++ == 0)
                {
                    events.Add($"retry {(ErrorCode)sdk.SessionManager.Connect(device, OneOne).Error}");
                }
            };
            Assert.Equal(Ok, sdk.SessionManager.Connect(device, OneOne).Error);
            // Two full attempts: the original Connect and the retry, each rejected by the peer.
            PeerStates("Success", "Connecting", "Disconnecting", "Disconnected", "Connecting", "Disconnecting", "Disconnected");
            Assert.Equal("retry Success", Next("retry "));
            Assert.Equal($"request {myId} OneOne", peer.Expect("request "));
            Assert.Equal($"request {myId} OneOne", peer.Expect("request "));
            Assert.Empty(sdk.SessionManager.GetConnectedPeerList());

            // the core has lost this device's session (as when it restarts): that request ends, the SDK opens the session and asks again
            PeerSetting("respond accept");
            // The policy allows only P2P, which ConnectedWifiInterface is later checked against.
            GlobalContext.Instance.Core.Session.CloseSession();
            Assert.Equal(Ok, sdk.SessionManager.Connect(device, new ContinuityNetworkPolicy(availableWifiInterfaceList: new List<WifiNetworkInterface> { WifiNetworkInterface.P2P })).Error);
            PeerStates("Success", "Connecting", "Disconnecting", "Disconnected", "Connecting", "Connected");
            Assert.Equal($"request {myId} OneOne", peer.Expect("request "));
            Assert.Equal($"peer {myId} Connected Success", peer.Expect($"peer {myId} Connected"));
            Assert.Equal(new[] { peerId }, sdk.SessionManager.GetConnectedPeerList().Select(d => d.DeviceId));
            Assert.Equal(WifiNetworkInterface.P2P, sdk.SessionManager.ConnectedWifiInterface);
            Assert.Equal(NetworkTopology.OneOne, sdk.SessionManager.ConnectedTopology);
            // Connecting again to a peer that is already connected gives SessionIllegalStateError.
            Assert.Equal((int)ErrorCode.SessionIllegalStateError, sdk.SessionManager.Connect(device, OneOne).Error);
        }

        [Fact]
        public void ConnectionRequestRejectedThenAcceptedByTheApp()
        {
            Assert.Equal(Ok, sdk.SessionManager.OpenSession());
            // The constructor's handler will refuse the first request and log the result of the
            // refusal as "respond ...".
            respond = ConnectionResponseStatus.Reject;
            PeerConnects();
            Assert.Equal($"request {peerId} OneOne", Next("request "));
            Assert.Equal("respond Success", Next("respond "));
            PeerStates("Success", "Connecting", "Disconnecting", "Disconnected");
            Assert.Equal($"peer {myId} Disconnected Success", peer.Expect($"peer {myId} Disconnected"));
            Assert.Empty(sdk.SessionManager.GetConnectedPeerList());

            // The same handler accepts the peer's next attempt once respond is set back to Accept.
            respond = ConnectionResponseStatus.Accept;
            peer.Send($"connect {myId}");
            Assert.Equal($"request {peerId} OneOne", Next("request "));
            Assert.Equal("respond Success", Next("respond "));
            PeerStates("Success", "Connecting", "Connected");
            Assert.Equal($"peer {myId} Connected Success", peer.Expect($"peer {myId} Connected"));
            Assert.Equal(new[] { peerId }, sdk.SessionManager.GetConnectedPeerList().Select(d => d.DeviceId));
        }

        [Fact]
        public void MessagesOnEachChannelEncryptedAndRawArriveIntact()
        {
            Connect(FindPeer());
            // Each entry is the channel name the peer's send command takes, the message type and
            // the traffic type.
            var channels = new[] { ("low", MessageType.TCP, TrafficType.LowDelay), ("max", MessageType.TCP, TrafficType.MaxThroughput), ("udp", MessageType.UDP, TrafficType.LowDelay) };
            // Each channel gets two texts of over 1000 characters: an encrypted one and a "raw-"
            // one, six in all.
            var texts = channels.SelectMany(c => new[] { (c, $"{c.Item1}-{new string('x', 1000)}-end"), (c, $"raw-{c.Item1}-{new string('y', 1000)}-end") }).ToArray();
            foreach (var ((name, type, traffic), text) in texts)
            {
                // Texts beginning with "raw" go unencrypted; the others go encrypted.
                EncryptOption encrypt = text.StartsWith("raw") ? EncryptOption.EncryptDisabled : EncryptOption.EncryptEnabled;
                Assert.Equal(Ok, connection.SendMessage(type, Encoding.UTF8.GetBytes(text), traffic, encrypt).Error);
            }
            var sent = texts.Select(t => t.Item2).OrderBy(t => t);
            // Compared sorted, since messages on different channels need not arrive in order; the
            // peer's lines carry the sender id, which is removed before the comparison.
            Assert.Equal(sent, texts.Select(t => peer.Expect("message ").Substring($"message {myId} ".Length)).OrderBy(t => t));

            foreach (var ((name, type, traffic), text) in texts)
            {
                // The peer sends each text back on the same channel, encrypted or raw as that side
                // chooses.
                Assert.Equal("send Success", peer.Call($"send {myId} {name} {text}"));
            }
            // This device's message lines have no sender id, only "message " and the text.
            Assert.Equal(sent, texts.Select(t => Next("message ").Substring("message ".Length)).OrderBy(t => t));
        }

        [Fact]
        public void FileAcceptedArrivesWholeAndFileDeniedIsDenied()
        {
            Connect(FindPeer());
            // 3 MiB of random bytes from a fixed seed, so every run sends the same content.
            var bytes = new byte[3 << 20];
            new Random(14).NextBytes(bytes);
            string file = Path.Combine(folder, "photo.bin");
            File.WriteAllBytes(file, bytes);
            string received = Directory.CreateDirectory(Path.Combine(folder, "received")).FullName;

            PeerSetting($"files accept {received}");
            Message sent = connection.SendFile(Encoding.UTF8.GetBytes("copy.bin"), File.OpenRead(file));
            Assert.Equal(Ok, sent.Error);
            // Next's full prefix with Success skips any intermediate states, such as Sending.
            Assert.Equal($"file-progress {sent.MessageId} Requesting", Next("file-progress "));
            Assert.Equal($"file-request {myId} copy.bin", peer.Expect("file-request "));
            Assert.Equal($"file-progress {sent.MessageId} Success", Next($"file-progress {sent.MessageId} Success"));
            Assert.Equal("Success", PeerFileEnd());
            // Byte-for-byte comparison of what the peer wrote with the source.
            Assert.True(bytes.SequenceEqual(File.ReadAllBytes(Path.Combine(received, "copy.bin"))));

            PeerSetting($"files deny {received}");
            sent = connection.SendFile(Encoding.UTF8.GetBytes("denied.bin"), File.OpenRead(file));
            // The peer's output and this device's events are separate streams, so their relative
            // order does not matter here.
            Assert.Equal($"file-request {myId} denied.bin", peer.Expect("file-request "));
            Assert.Equal($"file-progress {sent.MessageId} Requesting", Next("file-progress "));
            Assert.Equal($"file-progress {sent.MessageId} Denied", Next("file-progress "));
            Assert.False(File.Exists(Path.Combine(received, "denied.bin")));

            // a confirmation with no stream to write to is refused, and the app's second answer takes the file
            PeerSetting($"files retry {received}");
            sent = connection.SendFile(Encoding.UTF8.GetBytes("again.bin"), File.OpenRead(file));
            // The peer reports the rejection of its first answer here.
            Assert.Equal("file-answer SessionIllegalArgumentError", peer.Expect("file-answer "));
            Assert.Equal($"file-progress {sent.MessageId} Success", Next($"file-progress {sent.MessageId} Success"));
            Assert.Equal("Success", PeerFileEnd());
            Assert.True(bytes.SequenceEqual(File.ReadAllBytes(Path.Combine(received, "again.bin"))));
        }

        [Fact]
        public void CancelStopsAFileInFlight()
        {
            Connect(FindPeer());
            string file = Path.Combine(folder, "large.bin");
            using (FileStream stream = File.Create(file))
            {
                // Extending the length gives a 512 MiB file without writing any data, large enough
                // to still be in flight when it is canceled.
                stream.SetLength(512L << 20);
            }
            string received = Directory.CreateDirectory(Path.Combine(folder, "received")).FullName;

            PeerSetting($"files accept {received}");
            Message sent = connection.SendFile(Encoding.UTF8.GetBytes("large.bin"), File.OpenRead(file));
            Assert.Equal($"file-progress {sent.MessageId} Requesting", Next("file-progress "));
            // Waits for Sending so that the cancel hits a transfer in progress.
            Assert.Equal($"file-progress {sent.MessageId} Sending", Next("file-progress "));
            Assert.Equal(Ok, sdk.SessionManager.Cancel(sent.MessageId));
            Assert.Equal($"file-progress {sent.MessageId} Canceled", Next("file-progress ", 10));
            Assert.Equal("Canceled", PeerFileEnd());
            // The peer's copy stops short of the full length.
            Assert.True(new FileInfo(Path.Combine(received, "large.bin")).Length < new FileInfo(file).Length);
            // Canceling the same id again gives SessionNotFoundError.
            Assert.Equal((int)ErrorCode.SessionNotFoundError, sdk.SessionManager.Cancel(sent.MessageId));
        }

        [Fact]
        public void DisconnectByTheAppIsSeenByThePeer()
        {
            Models.Device device = FindPeer();
            Connect(device);
            Assert.Equal(Ok, sdk.SessionManager.Disconnect(device));
            PeerStates("SessionDeviceDisconnectedByApp", "Disconnecting", "Disconnected");
            Assert.Matches($"peer {myId} Disconnected {ByPeerOrApp}", peer.Expect($"peer {myId} Disconnected"));
            Assert.Empty(sdk.SessionManager.GetConnectedPeerList());
            Assert.Equal((int)ErrorCode.SessionNotFoundError, sdk.SessionManager.Disconnect(device));
            // After the disconnect, the retained connection refuses a TCP send with
            // SessionIllegalArgumentError and a UDP send with SessionNotFoundError.
            Assert.Equal((int)ErrorCode.SessionIllegalArgumentError, connection.SendMessage(MessageType.TCP, new byte[] { 1 }, TrafficType.LowDelay).Error);
            Assert.Equal((int)ErrorCode.SessionNotFoundError, connection.SendMessage(MessageType.UDP, new byte[] { 1 }, TrafficType.LowDelay).Error);
        }

        [Fact]
        public void DisconnectByThePeer()
        {
            Connect(FindPeer());
            // The peer starts the disconnect, so the reason may come from the socket or the core.
            Assert.Equal("disconnect Success", peer.Call($"disconnect {myId}"));
            PeerStates(ByPeerOrApp, "Disconnecting", "Disconnected");
            Assert.Empty(sdk.SessionManager.GetConnectedPeerList());
        }

        [Fact]
        public void DisconnectByTheCore()
        {
            Models.Device device = FindPeer();
            Connect(device);

            // another link to the core claims the peer's Bluetooth MAC: the core drops the peer's link and its session
            using (var intruder = new TcpClient("127.0.0.1", int.Parse(Environment.GetEnvironmentVariable("MCF_CORE_PORT") ?? "45823")))
            {
                // One JSON line calling Initialize with the test app id and the peer's Bluetooth
                // MAC.
                new StreamWriter(intruder.GetStream()) { AutoFlush = true }.WriteLine(
                    $"{{\"id\":1,\"method\":\"Initialize\",\"args\":{{\"appId\":{(int)AppId.Test},\"btMac\":\"{device.BtMac}\"}}}}");
                PeerStates("SessionDeviceDisconnectedByCoreNetworkError", "Disconnecting", "Disconnected");
            }
            Assert.Empty(sdk.SessionManager.GetConnectedPeerList());
        }

        [Fact]
        public void PreConnectionAcquireAndReleaseReachBothSides()
        {
            Models.Device device = FindPeer();
            // An id that is not nearby fails with SessionDeviceNotFoundError.
            Assert.Equal((int)ErrorCode.SessionDeviceNotFoundError, sdk.SessionManager.AcquirePreConnection("123456"));
            // Acquire, release, acquire: each step has to show up on both sides; only this
            // device's line includes the MAC.
            foreach (string status in new[] { "Connected", "Disconnected", "Connected" })
            {
                Assert.Equal(Ok, status == "Connected" ? sdk.SessionManager.AcquirePreConnection(peerId) : sdk.SessionManager.ReleasePreConnection(peerId));
                Assert.Equal($"preconnection {device.BtMac} Bluetooth {status}", Next("preconnection "));
                Assert.Equal($"preconnection Bluetooth {status}", peer.Expect("preconnection "));
            }

            // a Bluetooth pre-connection is released once the connection is up
            Assert.Equal(Ok, sdk.SessionManager.Connect(device, OneOne).Error);
            // The peer reports the release when the connection comes up; this device sees
            // Connected first, then its own release.
            Assert.Equal("preconnection Bluetooth Disconnected", peer.Expect("preconnection "));
            Assert.Equal($"peer {peerId} Connected Success", Next($"peer {peerId} Connected"));
            Assert.Equal($"preconnection {device.BtMac} Bluetooth Disconnected", Next("preconnection "));

            // the core fails the call for a device that has left it
            Assert.Equal("finalize Success", peer.Call("finalize"));
            // After the peer finalizes, acquiring fails with McfCoreError and a session-error
            // event.
            Assert.Equal((int)ErrorCode.McfCoreError, sdk.SessionManager.AcquirePreConnection(peerId));
            Assert.Equal("session-error RemoteBluetoothDeviceNotFound", Next("session-error "));
        }

        /// <summary>
        /// Job 20: a server of another kind (this device stands in for it) offers several configurations, and
        /// enables both tracks with video ones only: the peer sets up and plays the video track alone.
        /// </summary>
        [Fact]
        public void Job20_ClientSetsUpTheTracksOfAMultiStreamOfferThatItSupports()
        {
            Connect(FindPeer());
            // Open returns an ErrorCode, not an int, so it is compared with the enum.
            Assert.Equal(ErrorCode.Success, sdk.StreamServer.Open());
            // One H264 video configuration, with both tracks enabled.
            var offer = new MultiStreamInfoPacket { Port = 8086, EnableOption = EnableOptionType.Both,
                VideoConfigureOptions = new[] { new VideoConfigureOption { Codec = "H264", Resolution = "720p", EncoderName = "OMX.google.h264.encoder" } } };
            // Sent straight over the low-delay channel with the session key, which needs the
            // concrete Connection type.
            Assert.True(((Connection)connection).LowDelay.SendStreamingCommand(offer, ((Connection)connection).Context.SessionKey));
            Assert.Equal("rtp Success", peer.Call($"rtp {myId} res 160 90"));
            // the command is written by a task of its own (a message sent after it may come first): the peer connects once it has it
            string answer = null;
            // answer starts as null, so the loop runs at least once and retries every 100 ms for
            // up to 10 seconds.
            for (DateTime end = DateTime.Now.AddSeconds(10); answer != "rtp Success" && DateTime.Now < end; Thread.Sleep(100))
            {
                answer = peer.Call($"rtp {myId} connect");
            }
            Assert.Equal("rtp Success", answer);
            // The expected status line names Both and H264 from the offer.
            StreamingJobsTests.Call(peer, $"rtp {myId} play", "rtp Success", "rtp-status Connect Play Success Both H264");
            peer.Expect("rtp-video", 10);
            // No audio line within two seconds: the peer played only the video track.
            Assert.Throws<TimeoutException>(() => peer.Expect("rtp-audio", 2));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task QoSPoliciesReachPowerShellAndAreRemoved(bool requester)
        {
            // Saved here so the finally block can restore it after the stubs folder has been put
            // in front of PATH.
            string path = Environment.GetEnvironmentVariable("PATH");
            string log = Path.Combine(folder, "powershell.log");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Device.Root, "stubs") + Path.PathSeparator + path);
            // The test reads the PowerShell commands back from this log.
            Environment.SetEnvironmentVariable("MCF_POWERSHELL_LOG", log);
            try
            {
                // requester decides which side starts the connection; the policies are applied the
                // same way in both cases.
                if (requester)
                {
                    Connect(FindPeer());
                }
                else
                {
                    Assert.Equal(Ok, sdk.SessionManager.OpenSession());
                    PeerConnects();
                    // Waits for the Connected event so the connection field is set before the
                    // casts below.
                    Next($"peer {peerId} Connected");
                }
                // 46 and 10 are the DSCP values, which AwaitCommand looks for in the log.
                Assert.True(sdk.SessionManager.ApplyQoSPolicy(MessageType.TCP, TrafficType.MaxThroughput, 46));
                Assert.True(await sdk.SessionManager.ApplyQoSPolicyAsync(MessageType.UDP, TrafficType.LowDelay, 10));
                // Group 1 is the policy name and group 2 the source port in each matched command.
                Match tcp = AwaitCommand("TCP", 46), udp = AwaitCommand("UDP", 10);
                var connected = (Connection)connection;
                // Each policy has to target this connection's own socket: the local port of the
                // max-throughput TCP socket and of the UDP client.
                Assert.Equal(((IPEndPoint)connected.MaxThroughput.Socket.Client.LocalEndPoint).Port.ToString(), tcp.Groups[2].Value);
                Assert.Equal(((IPEndPoint)connected.udpClient.Client.LocalEndPoint).Port.ToString(), udp.Groups[2].Value);

                Assert.True(sdk.SessionManager.RemoveQoSPolicy(MessageType.TCP, TrafficType.MaxThroughput));
                Assert.True(await sdk.SessionManager.RemoveQoSPolicyAsync(MessageType.UDP, TrafficType.LowDelay));
                foreach (string policy in new[] { tcp.Groups[1].Value, udp.Groups[1].Value })
                {
                    // the last command that names the policy removes it and makes it no more
                    Poll(() => File.ReadAllLines(log).Last(line => line.Contains($"'{policy}'")) is string last
                        && last.Contains($"Remove-NetQosPolicy -Name '{policy}'") && !last.Contains("New-NetQosPolicy") ? last : null, $"{policy} not removed");
                }
            }
            finally
            {
                // Restores PATH and clears the log variable so later tests in this process start
                // without them.
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("MCF_POWERSHELL_LOG", null);
            }

            // the command that made a policy (name, source port) for the protocol's socket with the DSCP value
            Match AwaitCommand(string protocol, int dscp) => Poll(() =>
                new Regex($"New-NetQosPolicy -Name '(pol_-?[0-9]+)' [^;]*-IPProtocolMatchCondition {protocol} -IPSrcPortMatchCondition ([0-9]+) [^;]*-DSCPAction {dscp} ")
                    .Match(File.Exists(log) ? File.ReadAllText(log) : string.Empty) is Match m && m.Success ? m : null, $"no {protocol} policy with DSCP {dscp}");
        }
    }
}
