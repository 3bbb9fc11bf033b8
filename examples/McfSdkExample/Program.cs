// McfSdkLib's example: one device accepts a connection, another connects to it, each in its own process, both through
// the MCF Core (the stand-in of stubs/McfCore on this machine).
//   McfSdkExample.exe accept <folder>   initializes, opens a session, advertises, accepts the first connection request,
//                                       prints each message it receives and saves each file it is offered into <folder>
//   McfSdkExample.exe connect <file>    initializes, discovers, connects to the first nearby device, sends a message on
//                                       each channel (TCP low-delay, TCP max-throughput, UDP), sends <file>, prints what
//                                       comes back, disconnects and finalizes
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using McfSdkLib;
using McfSdkLib.Interface;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;
using McfSdkLib.Models.Policy;
using McfSdkLib.Session.Connections;
using McfSdkLib.Session.Connections.States;
using McfSdkLib.Session.IO;

internal static class Program
{
    /// <summary>
    /// The one McfSdk instance used by Main, Accept and Connect. Main calls Initialize before
    /// either mode touches its managers, and calls Finalize in its finally block.
    /// </summary>
    private static readonly McfSdk sdk = new McfSdk();
    /// <summary>
    /// Bounds three waits in Connect: discovery polling, the wait for the connection to settle, and
    /// the wait for the file reply. Accept waits with no limit.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private static int Main(string[] args)
    {
        // Exit codes used throughout: 2 for bad usage, 1 for a failed initialize, connect or file
        // reply, and 0 otherwise.
        if (args.Length != 2 || (args[0] != "accept" && args[0] != "connect"))
        {
            Console.Error.WriteLine("usage: McfSdkExample accept <folder> | connect <file>");
            return 2;
        }

        // Blocks on the Initialize task through Result, then casts the raw result to ErrorCode so
        // it can be printed and compared.
        var result = (ErrorCode)sdk.Initialize(AppId.Test, false, new ApplicationInfo("McfSdkExample", "1.0.0", null)).Result;
        Console.WriteLine($"initialize: {result}");
        if (result != ErrorCode.Success)
        {
            return 1;
        }

        // Finalize runs after either mode returns or throws. A failed initialize returns before
        // this try, so Finalize is skipped then.
        try
        {
            // The accept folder is made absolute, so every saved path printed is a full path. The
            // connect file is used as given.
            return args[0] == "accept" ? Accept(Path.GetFullPath(args[1])) : Connect(args[1]);
        }
        finally
        {
            Console.WriteLine($"finalize: {(ErrorCode)sdk.Finalize()}");
        }
    }

    private static int Accept(string folder)
    {
        Directory.CreateDirectory(folder);
        ISessionManager session = sdk.SessionManager;
        var done = new ManualResetEventSlim();
        // requests counts connection requests through Interlocked, so exactly one request sees 1
        // even if handlers overlap. connected keeps a Disconnected status seen before any
        // connection from ending the wait.
        int requests = 0;
        bool connected = false;

        session.ConnectionRequestReceived += (device, policy) =>
        {
            // The first request makes the count 1 and is accepted; a second makes it 2 and is
            // rejected.
            var response = Interlocked.Increment(ref requests) == 1 ? ConnectionResponseStatus.Accept : ConnectionResponseStatus.Reject;
            Console.WriteLine($"request from {device.DisplayName} ({device.DeviceId}): {response}");
            Console.WriteLine($"respond: {(ErrorCode)session.ResponseConnection(response, device.DeviceId)}");
        };
        session.PeerStatusChanged += (sender, e) =>
        {
            Console.WriteLine($"peer {e.Connection.Device.DeviceId}: {e.NewStatus}");
            if (e.NewStatus == PeerState.Connected)
            {
                connected = true;
                // Hooks message and file handling onto the connection as soon as it reports
                // Connected.
                Receive(e.Connection, folder);
            }
            else if (e.NewStatus == PeerState.Disconnected && connected)
            {
                // done is set only after a Connected status was seen, so Accept returns when the
                // accepted peer leaves.
                done.Set();
            }
        };

        // The handlers are attached before the session opens and advertising starts, so a request
        // arriving right after advertising already has a handler.
        Console.WriteLine($"open session: {(ErrorCode)session.OpenSession()}");
        Console.WriteLine($"advertise: {(ErrorCode)sdk.DiscoveryManager.StartAdvertisement()}");
        Console.WriteLine($"waiting as {sdk.GetMyDevice().DeviceId} (until the peer disconnects)");
        // Waits with no timeout, until the connected peer disconnects.
        done.Wait();
        return 0;
    }

    // Prints each message, saves each offered file into the folder and tells the sender
    private static void Receive(IConnection connection, string folder)
    {
        // Payloads are decoded as UTF-8, matching how the connect side encodes its texts.
        connection.MessageReceived += (sender, e) => Console.WriteLine($"message: {Encoding.UTF8.GetString(e.Payload)}");
        connection.FileTransferRequestReceived += (sender, e) =>
        {
            // The file info bytes are read as a UTF-8 name, and Path.GetFileName drops any
            // directories. For example, an offered name of sub/dir/report.txt is saved as
            // <folder>/report.txt.
            string path = Path.Combine(folder, Path.GetFileName(Encoding.UTF8.GetString(e.FileInfo)));
            Console.WriteLine($"file offered: {path}");
            // Each offer adds its own progress handler and filters on its FileId, so it reports
            // only its own transfer. Receiving updates are skipped, so only the other states are
            // printed and sent back.
            connection.FileProgressChanged += (s, progress) =>
            {
                if (progress.Id == e.FileId && progress.State != FileTransferState.Receiving)
                {
                    Console.WriteLine($"file {Path.GetFileName(path)}: {progress.State}");
                    // The reply starts with "file ", which is the prefix the connect side waits
                    // for. On Success it also appends the size of the saved file.
                    string reply = $"file {Path.GetFileName(path)}: {progress.State}" + (progress.State == FileTransferState.Success ? $" ({new FileInfo(path).Length} bytes)" : "");
                    connection.SendMessage(MessageType.TCP, Encoding.UTF8.GetBytes(reply), TrafficType.LowDelay);
                }
            };
            // Accepts the offer and hands over a stream from File.Create, which overwrites any
            // file already at that path.
            e.ResponseFileTransferRequest(true, File.Create(path));
        };
    }

    private static int Connect(string file)
    {
        ISessionManager session = sdk.SessionManager;
        Console.WriteLine($"open session: {(ErrorCode)session.OpenSession()}");
        Console.WriteLine($"discover: {(ErrorCode)sdk.DiscoveryManager.StartDiscovery()}");
        Device device = null;
        // Polls the nearby devices every 200 ms until one appears or Timeout passes, which is
        // about 150 polls for 30 seconds. The first device listed is taken.
        for (DateTime end = DateTime.Now + Timeout; device == null && DateTime.Now < end; Thread.Sleep(200))
        {
            device = sdk.DiscoveryManager.GetMyNearbyDevices().FirstOrDefault();
        }
        if (device == null)
        {
            Console.WriteLine("no device nearby");
            return 1;
        }

        var connected = new ManualResetEventSlim();
        var fileReply = new ManualResetEventSlim();
        // Holds the last status reported. It starts as Disconnected, so if no status event arrives
        // the check below fails.
        PeerState state = PeerState.Disconnected;
        session.PeerStatusChanged += (sender, e) =>
        {
            Console.WriteLine($"peer {e.Connection.Device.DeviceId}: {e.NewStatus}");
            state = e.NewStatus;
            // Setting the event on Disconnected as well ends the wait early on a failed connect.
            // state then tells success apart from failure.
            if (e.NewStatus == PeerState.Connected || e.NewStatus == PeerState.Disconnected)
            {
                connected.Set();
            }
        };

        Console.WriteLine($"connecting to {device.DisplayName} ({device.DeviceId})");
        IConnectionResult result = session.Connect(device, new ContinuityNetworkPolicy());
        // The checks short-circuit in order: first the immediate Connect error, then up to Timeout
        // for a Connected or Disconnected status, then which status it was.
        if ((ErrorCode)result.Error != ErrorCode.Success || !connected.Wait(Timeout) || state != PeerState.Connected)
        {
            Console.WriteLine($"connect: {(ErrorCode)result.Error}, {state}");
            return 1;
        }

        IConnection connection = result.Connection;
        connection.MessageSent += (sender, e) => Console.WriteLine($"sent {e.Id}: {e.Error}");
        connection.FileProgressChanged += (sender, e) => Console.WriteLine($"file {e.Id}: {e.State} {e.Progress:0}%");
        connection.MessageReceived += (sender, e) =>
        {
            string reply = Encoding.UTF8.GetString(e.Payload);
            Console.WriteLine($"reply: {reply}");
            // Only replies with the "file " prefix, sent by the accept side after a transfer, end
            // the file wait. The hello messages do not.
            if (reply.StartsWith("file "))
            {
                fileReply.Set();
            }
        };

        // Sends one text on each channel: TCP low-delay, TCP max-throughput and UDP low-delay.
        // MessageSent then reports each message's outcome by its id.
        Send(connection, MessageType.TCP, TrafficType.LowDelay, "hello over TCP low-delay");
        Send(connection, MessageType.TCP, TrafficType.MaxThroughput, "hello over TCP max-throughput");
        Send(connection, MessageType.UDP, TrafficType.LowDelay, "hello over UDP");

        // The bare file name, encoded as UTF-8, goes as the file info. The accept side decodes it
        // to choose the save path.
        Message sent = connection.SendFile(Encoding.UTF8.GetBytes(Path.GetFileName(file)), File.OpenRead(file));
        Console.WriteLine($"send file {file} as {sent.MessageId}: {(ErrorCode)sent.Error}");
        if (!fileReply.Wait(Timeout))
        {
            Console.WriteLine("no answer about the file");
        }

        Console.WriteLine($"disconnect: {(ErrorCode)session.Disconnect(device)}");
        // Returns 0 only if a file reply arrived before Timeout.
        return fileReply.IsSet ? 0 : 1;
    }

    /// <summary>
    /// Encodes the text as UTF-8, sends it, and prints the message id and error that the send
    /// returns.
    /// </summary>
    private static void Send(IConnection connection, MessageType type, TrafficType traffic, string text)
    {
        Message sent = connection.SendMessage(type, Encoding.UTF8.GetBytes(text), traffic);
        Console.WriteLine($"send \"{text}\" as {sent.MessageId}: {(ErrorCode)sent.Error}");
    }
}
