// A second SDK device for the tests: one process = one device. It reads one command a line from
// standard input, calls McfSdk as an app does, and prints each result and event as one line.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using McfSdkLib;
using McfSdkLib.Interface;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using McfSdkLib.Session.Connections;
using McfSdkLib.Session.IO;
using McfSdkLib.Session.Packet.Streaming;
using McfSdkLib.Stream;

/// <summary>
/// Holds all per-process state in static fields: one McfSdk, the answers set by the "respond" and
/// "files" commands, and the connections and RTP streams that already have handlers. Each command
/// line therefore acts on what earlier lines set up.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The SDK object is also the lock object for Print, so lines written from SDK event threads
    /// and from the command loop never interleave.
    /// </summary>
    private static readonly McfSdk sdk = new McfSdk();
    private static string respond = "accept";
    private static string files = "deny";
    private static string fileFolder = ".";
    private static IStreamServer streamServer;
    private static readonly System.Collections.Generic.HashSet<IRtpStream> rtpStreams = new System.Collections.Generic.HashSet<IRtpStream>();
    private static bool connectivityWatched;

    /// <summary>
    /// Flushes after each line, so a test reading this process's standard output sees each result
    /// as soon as it is printed, not when a buffer fills.
    /// </summary>
    private static void Print(string line)
    {
        lock (sdk)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Returns null when the id is not among the discovered devices, and Connect or RequestJoin
    /// then receives null.
    /// </summary>
    private static Device Nearby(string deviceId) =>
        sdk.DiscoveryManager.GetMyNearbyDevices().FirstOrDefault(d => d.DeviceId == deviceId);

    /// <summary>
    /// Looks up the connection that Watch recorded for a peer the session manager lists as
    /// connected. An id that is not connected yields null, so the member access that follows
    /// throws. A peer that is connected but was never watched makes the indexer throw
    /// KeyNotFoundException. Main prints either failure as an exception line.
    /// </summary>
    private static IConnection Connection(string deviceId) =>
        sdk.SessionManager.GetConnectedPeerList().Where(d => d.DeviceId == deviceId).Select(d => lastConnections[d.DeviceId]).FirstOrDefault();

    /// <summary>
    /// Keyed by device id and written only by Watch. It is concurrent because PeerStatusChanged
    /// handlers can run on SDK threads while a command reads it.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, IConnection> lastConnections =
        new System.Collections.Concurrent.ConcurrentDictionary<string, IConnection>();

    private static void Main()
    {
        string line;
        // Reads until standard input closes, so closing the input ends the process.
        while ((line = Console.ReadLine()) != null)
        {
            // The line is split into at most four words, so the fourth keeps its spaces: for "send
            // X tcp hello world", w[3] is "hello world".
            string[] words = line.Split(new[] { ' ' }, 4);
            try
            {
                Run(words);
            }
            catch (Exception e)
            {
                // Any failing command becomes one "exception" line, including one with a missing
                // argument word, and the loop goes on with the next line.
                Print($"exception {e.GetType().Name} {e.Message}");
            }
        }
    }

    private static void Run(string[] w)
    {
        switch (w[0])
        {
            case "init":
                // Blocks on the task. Handlers are subscribed only after success, so a failed init
                // leaves none, and a second successful init would subscribe them again.
                int result = sdk.Initialize(AppId.Test, false, new ApplicationInfo("TestPeer", "4.5.6", null)).Result;
                if (result == (int)ErrorCode.Success)
                {
                    Subscribe();
                }
                Print($"init {(ErrorCode)result}");
                break;
            case "myid":
                Print($"myid {sdk.GetMyDevice().DeviceId}");
                break;
            case "advertise":
                Print($"advertise {(ErrorCode)sdk.DiscoveryManager.StartAdvertisement()}");
                break;
            case "discover":
                Print($"discover {(ErrorCode)sdk.DiscoveryManager.StartDiscovery()}");
                break;
            case "listen":
                Print($"listen {(ErrorCode)sdk.SimpleMessageManager.StartMessageListener()}");
                break;
            case "appdata":
                // Only w[1] is parsed, so the JSON must contain no spaces. The sequence number is
                // always 1.
                Print($"appdata {sdk.ResourceSharing.SetAppData(JsonNode.Parse(w[1]).AsObject(), 1)}");
                break;
            case "actions":
                Print($"actions {sdk.RegisterAppActionListener(1)}");
                break;
            case "session":
                Print($"session {(ErrorCode)sdk.SessionManager.OpenSession()}");
                break;
            case "respond":
                // Only the exact word "accept" makes later connection requests accepted; any other
                // word rejects them.
                respond = w[1];
                break;
            case "files":
                files = w[1];
                // The folder word is optional; without it the previous folder is kept.
                fileFolder = w.Length > 2 ? w[2] : fileFolder;
                break;
            case "connect":
                // Only "star" selects the star topology; a missing or different third word gives
                // one-to-one.
                var policy = new ContinuityNetworkPolicy(topology: w.Length > 2 && w[2] == "star" ? NetworkTopology.Star : NetworkTopology.OneOne);
                IConnectionResult connectResult = sdk.SessionManager.Connect(Nearby(w[1]), policy);
                if (connectResult.Connection != null)
                {
                    // The connection is watched before "connect" is printed, so its handlers are
                    // in place when the test reads that line.
                    Watch(connectResult.Connection);
                }
                Print($"connect {(ErrorCode)connectResult.Error}");
                break;
            case "send":
                // One mode word picks both values: "max" gives max-throughput TCP, "udp" gives
                // low-delay UDP, and any other word gives low-delay TCP.
                var trafficType = w[2] == "max" ? TrafficType.MaxThroughput : TrafficType.LowDelay;
                var messageType = w[2] == "udp" ? MessageType.UDP : MessageType.TCP;
                // A payload beginning with "raw" is sent unencrypted, and the prefix stays part of
                // the bytes sent.
                var encrypt = w[3].StartsWith("raw") ? EncryptOption.EncryptDisabled : EncryptOption.EncryptEnabled;
                Message sent = Connection(w[1]).SendMessage(messageType, Encoding.UTF8.GetBytes(w[3]), trafficType, encrypt);
                Print($"send {(ErrorCode)sent.Error}");
                break;
            case "disconnect":
                Print($"disconnect {(ErrorCode)sdk.SessionManager.Disconnect(Connection(w[1]).Device)}");
                break;
            case "stream": // stream open|close|join <id>
                // streamServer is set only in Subscribe, so this throws before a successful init.
                // Any first word other than "open" or "join" closes the stream.
                ErrorCode streamResult = w[1] == "open" ? streamServer.Open() : w[1] == "join" ? streamServer.RequestJoin(Nearby(w[2])) : streamServer.Close();
                Print($"stream {streamResult}");
                break;
            case "rtp": // rtp <id> res <width> <height>|connect|play|pause|stop|decline <error>|dispose
                IRtpStream rtp = RtpStream(Connection(w[1]));
                if (w[2] == "dispose")
                {
                    rtp.Dispose();
                    Print("rtp disposed");
                    break;
                }
                // For "rtp X res 640 480", w[3] is "640 480" and splits into the two numbers; the
                // other sub-commands use at most a[0].
                string[] a = w.Length > 3 ? w[3].Split(' ') : new string[0];
                // Any sub-command word not listed here falls through to Decline with both options
                // and the error number taken from a[0].
                Print("rtp " + (w[2] == "res" ? rtp.SetVideoOutputResolution(int.Parse(a[0]), int.Parse(a[1])) : w[2] == "connect" ? rtp.Connect()
                    : w[2] == "play" ? rtp.Play() : w[2] == "pause" ? rtp.Pause() : w[2] == "stop" ? rtp.Stop() : rtp.Decline(EnableOptionType.Both, int.Parse(a[0]))));
                break;
            case "nearby":
                Print("nearby " + string.Join(" ", sdk.DiscoveryManager.GetMyNearbyDevices()
                    .Select(d => $"{d.DeviceId}={(d.AppData == null ? "" : Encoding.UTF8.GetString(d.AppData))}")));
                break;
            case "unlisten":
                Print($"unlisten {(ErrorCode)sdk.SimpleMessageManager.StopMessageListener()}");
                break;
            case "connectivity":
                // The flag keeps a repeated command from adding a second handler, which would
                // print each change twice.
                if (!connectivityWatched)
                {
                    connectivityWatched = true;
                    sdk.ConnectivityStatusChanged += (sender, e) => Print($"connectivity-changed {e.Status}");
                }
                Print($"connectivity {sdk.GetConnectivityStatus()}");
                break;
            case "finalize":
                Print($"finalize {(ErrorCode)sdk.Finalize()}");
                break;
            case "exit":
                Environment.Exit(0);
                break;
        }
    }

    /// <summary>
    /// Called after a successful init. Most handlers only print a line. The exceptions are the
    /// connection-request handler, which answers at once with the current respond setting, and the
    /// first PeerStatusChanged handler, which watches new connections.
    /// </summary>
    private static void Subscribe()
    {
        sdk.DiscoveryManager.DeviceChanged += () => Print("device-changed");
        streamServer = sdk.StreamServer;
        streamServer.StatusChanged += (sender, e) => Print($"stream-status {e.OldStatus} {e.NewStatus} {e.Device?.DeviceId ?? "-"} {e.ErrorCode}");
        streamServer.RequestRejected += (sender, e) => Print($"stream-rejected {e.Connection.Device.DeviceId} {e.EnableOption} {e.ErrorCode}");
        sdk.SimpleMessageManager.MessageReceived += (deviceId, message) => Print($"simple {deviceId} {Encoding.UTF8.GetString(message)}");
        sdk.AppActionChanged += (deviceId, actionInfo) => Print($"action {deviceId} {Encoding.UTF8.GetString(actionInfo.ActionData)}");
        sdk.SessionManager.PreConnectionStatusChanged += (btMac, networkType, status) => Print($"preconnection {networkType} {status}");
        sdk.SessionManager.ConnectionRequestReceived += (device, policy) =>
        {
            Print($"request {device.DeviceId} {policy.Topology}");
            var response = respond == "accept" ? ConnectionResponseStatus.Accept : ConnectionResponseStatus.Reject;
            Print($"respond {(ErrorCode)sdk.SessionManager.ResponseConnection(response, device.DeviceId)}");
        };
        sdk.SessionManager.PeerStatusChanged += (sender, e) =>
        {
            // Watches a connection when it becomes connected, unless that same object is already
            // recorded. A connection made by "connect" thus gets its handlers once, while a new
            // connection object for the same device replaces the old entry.
            if (e.NewStatus == McfSdkLib.Session.Connections.States.PeerState.Connected && !(lastConnections.TryGetValue(e.Connection.Device.DeviceId, out IConnection known) && known == e.Connection))
            {
                Watch(e.Connection);
            }
        };
        // printed after the connection is watched: a command that follows the line finds it
        sdk.SessionManager.PeerStatusChanged += (sender, e) => Print($"peer {e.Connection.Device.DeviceId} {e.NewStatus} {e.Reason}");
    }

    // The app first reads connection.RtpStream when it acts on the stream (after the server's offer).
    private static IRtpStream RtpStream(IConnection connection)
    {
        IRtpStream rtp = connection.RtpStream;
        // HashSet.Add returns false for a stream already seen, so each stream object gets its
        // handlers once.
        if (rtpStreams.Add(rtp))
        {
            rtp.RtpStatusChanged += (sender, e) => Print($"rtp-status {e.OldStatus} {e.NewStatus} {e.Reason} {e.EnableOption} {e.ConfigureOption?.VideoCodec}");
            rtp.VideoFrameReceived += (sender, frame) => Print($"rtp-video {frame.GetByteArray().Length}");
            rtp.AudioFrameReceived += (sender, frame) => Print("rtp-audio");
        }
        return rtp;
    }

    private static void Watch(IConnection connection)
    {
        // Recorded before the handlers are attached; Connection and the PeerStatusChanged handler
        // read this entry.
        lastConnections[connection.Device.DeviceId] = connection;
        connection.MessageReceived += (sender, e) => Print($"message {connection.Device.DeviceId} {Encoding.UTF8.GetString(e.Payload)}");
        connection.FileProgressChanged += (sender, e) => Print($"file-progress {e.Id} {e.State}");
        connection.FileTransferRequestReceived += (sender, e) =>
        {
            Print($"file-request {connection.Device.DeviceId} {Encoding.UTF8.GetString(e.FileInfo)}");
            // Any setting other than "deny" accepts, "retry" included.
            bool accept = files != "deny";
            if (files == "retry") // confirms with no stream first, then answers again with one
            {
                // The first answer's error code is printed, then the regular answer follows with a
                // file stream.
                Print($"file-answer {(ErrorCode)e.ResponseFileTransferRequest(true, null)}");
            }
            // The received file info text is used as the file name inside fileFolder, and
            // File.Create overwrites an existing file of that name.
            e.ResponseFileTransferRequest(accept, accept ? File.Create(Path.Combine(fileFolder, Encoding.UTF8.GetString(e.FileInfo))) : null);
        };
    }
}
